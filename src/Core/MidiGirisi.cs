using System.Runtime.InteropServices;

namespace CynoBex.Core;

/// <summary>MIDI kontrolcü dinleme — harici bir kontrolcü uygulamaya komut verir. Note-on (tuşa basınca),
/// CC (fader/düğme) ve Program Change "MIDI Note n" biçiminde bir etikete dönüştürülüp yayınlanır.</summary>
public sealed class MidiGirisi : IDisposable
{
    private const uint MIM_DATA = 0x3C3;
    private const uint CALLBACK_FUNCTION = 0x00030000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MIDIINCAPS
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwSupport;
    }

    [DllImport("winmm.dll")]
    private static extern uint midiInGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern uint midiInGetDevCaps(nuint id, out MIDIINCAPS caps, uint boyut);

    private delegate void MidiGeriCagri(nint h, uint mesaj, nint ornek, nint p1, nint p2);

    [DllImport("winmm.dll")]
    private static extern uint midiInOpen(out nint h, uint id, MidiGeriCagri cb, nint ornek, uint bayrak);

    [DllImport("winmm.dll")]
    private static extern uint midiInStart(nint h);

    [DllImport("winmm.dll")]
    private static extern uint midiInStop(nint h);

    [DllImport("winmm.dll")]
    private static extern uint midiInClose(nint h);

    /// <summary>Etiket ve değer (0‥127). Herhangi bir iş parçacığından gelir.</summary>
    public event Action<string, int>? Mesaj;

    /// <summary>Her gelen ham mesaj: durum baytı (kanal dahil), numara, değer — etikete
    /// dönüştürülmeyenler de dahil, her mesaj geçer.</summary>
    public event Action<int, int, int>? Ham;

    private readonly MidiGeriCagri _cb;
    private readonly List<nint> _acik = [];

    public MidiGirisi()
    {
        // The delegate is kept in a field so the garbage collector does not collect it while winmm
        // still calls the native callback.
        _cb = GeriCagri;
    }

    /// <summary>Windows'un MIDI giriş aygıtları (ad listesi).</summary>
    public static List<string> Aygitlar()
    {
        var liste = new List<string>();
        try
        {
            uint n = midiInGetNumDevs();
            for (uint i = 0; i < n; i++)
                if (midiInGetDevCaps(i, out var c, (uint)Marshal.SizeOf<MIDIINCAPS>()) == 0)
                    liste.Add(c.szPname);
        }
        catch { }
        return liste;
    }

    /// <summary>Seçili aygıt (boş = hepsi) üzerinde dinlemeyi başlat. Açılan port sayısını döner.</summary>
    public int Baslat(string aygit)
    {
        Durdur();
        var aygitlar = Aygitlar();
        for (int i = 0; i < aygitlar.Count; i++)
        {
            // An empty name opens every input device. A device that fails to open is skipped
            // silently, and the count returned shows how many opened.
            if (aygit.Length > 0 && !aygitlar[i].Equals(aygit, StringComparison.OrdinalIgnoreCase))
                continue;
            if (midiInOpen(out var h, (uint)i, _cb, 0, CALLBACK_FUNCTION) == 0)
            {
                midiInStart(h);
                _acik.Add(h);
            }
        }
        return _acik.Count;
    }

    public void Durdur()
    {
        foreach (var h in _acik)
        {
            try { midiInStop(h); midiInClose(h); } catch { }
        }
        _acik.Clear();
    }

    // Bu geri çağrı herhangi bir iş parçacığından gelir; burada yalnız olay fırlatılır.
    private void GeriCagri(nint h, uint mesaj, nint ornek, nint p1, nint p2)
    {
        // Only short data messages are handled. Open, close and system-exclusive notifications are
        // ignored.
        if (mesaj != MIM_DATA) return;
        // The low three bytes are status, data1 and data2. The 0x7F masks keep the data bytes in
        // 0‥127.
        var baytlar = (int)(p1.ToInt64() & 0x00FFFFFF);
        var durum = baytlar & 0xF0;
        var no = (baytlar >> 8) & 0x7F;
        var deger = (baytlar >> 16) & 0x7F;
        Ham?.Invoke(baytlar & 0xFF, no, deger);   // her zaman
        var etiket = durum switch
        {
            0x90 when deger > 0 => $"MIDI Note {no}",        // NoteOn, hız > 0 (0 = nota off)
            0xB0 => $"MIDI CC {no}",                         // ControlChange (fader)
            0xC0 => $"MIDI Program {no}",                    // ProgramChange
            _ => null,
        };
        if (etiket != null)
            Mesaj?.Invoke(etiket, durum == 0xC0 ? 127 : deger);
    }

    public void Dispose() => Durdur();
}
