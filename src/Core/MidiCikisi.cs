using System.Runtime.InteropServices;
using System.Windows.Threading;
using CynoBex.Core.Api;

namespace CynoBex.Core;

/// <summary>Windows MIDI çıkış portu — aktivatörlerin değerlerini MIDI CC ya da Note mesajı olarak dışa
/// aktarır. Eşlemeler uygulanınca ya da aktivatörlerin numarası değişince tüm eşlemeler tek seferde
/// gönderilir (Senkronla); aynı değer art arda iki kez gönderilmez.</summary>
public sealed class MidiCikisi : IDisposable
{
    public const string TurNote = "Note";
    public const string TurCc = "ControlChange";

    private readonly object _kilit = new();
    private List<AktivatorEslemesi> _eslemeler = [];
    private readonly Dictionary<AktivatorEslemesi, int> _son =
        new(ReferenceEqualityComparer.Instance);

    #region midiOut

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MIDIOUTCAPS
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public ushort wTechnology, wVoices, wNotes, wChannelMask;
        public uint dwSupport;
    }

    [DllImport("winmm.dll")] private static extern uint midiOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint midiOutGetDevCaps(nuint id, out MIDIOUTCAPS caps, uint boyut);
    [DllImport("winmm.dll")] private static extern uint midiOutOpen(out nint h, uint id, nint cb, nint ornek, uint bayrak);
    [DllImport("winmm.dll")] private static extern uint midiOutShortMsg(nint h, uint mesaj);
    [DllImport("winmm.dll")] private static extern uint midiOutReset(nint h);
    [DllImport("winmm.dll")] private static extern uint midiOutClose(nint h);

    private nint _h;

    /// <summary>Windows'un bildiği MIDI çıkış portları.</summary>
    public static List<string> Aygitlar()
    {
        var l = new List<string>();
        try
        {
            var n = midiOutGetNumDevs();
            for (uint i = 0; i < n; i++)
                if (midiOutGetDevCaps(i, out var c, (uint)Marshal.SizeOf<MIDIOUTCAPS>()) == 0)
                    l.Add(c.szPname);
        }
        catch { }
        return l;
    }

    #endregion

    private CynoBex.Core.Api.Aktivatorler? _akt;
    private bool _senkronBekliyor;

    /// <summary>Eşlemeleri ve çıkış portunu uygular; aygıt aynıysa ve açıksa port yeniden açılmaz.
    /// Aktivatörlerin numarası değiştiğinde tüm eşlemeler bir kez yeniden gönderilir.</summary>
    public bool Uygula(CynoBex.Core.Api.Aktivatorler akt, string aygit, IEnumerable<AktivatorEslemesi> eslemeler)
    {
        // A null device name is treated like an empty one, which means no output port is opened.
        aygit ??= "";
        // Unsubscribe from the previous source first so that repeated calls never leave two
        // OlayGeldi handlers attached.
        Birak();
        _akt = akt;
        lock (_kilit)
        {
            // Mappings whose event name is unknown are dropped, and the rest are copied. The
            // copies are what _son keys on by reference, so clearing _son and rebuilding the list
            // must happen together under the lock.
            _eslemeler = [.. eslemeler.Where(e => CynoBex.Core.Api.Aktivatorler.Var(e.Olay)).Select(e => e.Kopya())];
            _son.Clear();
        }
        // The port is reopened only when the device name changes or the handle is closed, so
        // reapplying the same device keeps the open port.
        if (!aygit.Equals(Aygit, StringComparison.OrdinalIgnoreCase) || _h == nint.Zero)
        {
            Kapat();
            if (aygit.Length > 0)
                Ac(aygit);
        }
        if (_h == nint.Zero || _eslemeler.Count == 0)
            return _h != nint.Zero || aygit.Length == 0;
        akt.Olay += OlayGeldi;
        akt.NumaraDegisti += NumaraDegisti;
        Senkronla();
        return true;
    }

    private void Birak()
    {
        if (_akt == null) return;
        _akt.Olay -= OlayGeldi;
        _akt.NumaraDegisti -= NumaraDegisti;
        _akt = null;
    }

    private void NumaraDegisti()
    {
        // Several number changes in a row collapse into a single Senkronla, which runs later at
        // Background priority on the current thread's dispatcher.
        if (_senkronBekliyor) return;
        _senkronBekliyor = true;
        Dispatcher.CurrentDispatcher.BeginInvoke(() => { _senkronBekliyor = false; Senkronla(); },
            DispatcherPriority.Background);
    }

    private void Ac(string ad)
    {
        var liste = Aygitlar();
        var indis = liste.FindIndex(x => x.Equals(ad, StringComparison.OrdinalIgnoreCase));
        if (indis < 0) { Gunluk.Yaz("MIDI çıkışı bulunamadı: " + ad); return; }
        var r = midiOutOpen(out var h, (uint)indis, nint.Zero, nint.Zero, 0);
        if (r != 0) { Gunluk.Yaz($"MIDI çıkışı açılamadı ({r}): {ad}"); return; }
        // Aygit takes the name exactly as Windows lists it, not the caller's spelling, so the
        // case-insensitive comparison in Uygula stays stable.
        lock (_kilit) { _h = h; Aygit = liste[indis]; }
    }

    /// <summary>Her eşlemenin hedef aktivatörünün anlık değerini okur ve MIDI'ye gönderir — bir sonraki
    /// olayı beklemeden. Giriş gerektiren ve girişi seçilmemiş eşlemeler atlanır.</summary>
    public void Senkronla()
    {
        if (_akt == null) return;
        List<AktivatorEslemesi> eslemeler;
        // Iterate over a snapshot so that a concurrent Uygula can replace the list without
        // breaking this loop; the last-sent values are forgotten so every mapping goes out.
        lock (_kilit) { eslemeler = [.. _eslemeler]; _son.Clear(); }
        foreach (var e in eslemeler)
        {
            string? g = CynoBex.Core.Api.Aktivatorler.GirdiGerekir(e.Olay) ? e.Girdi : null;
            if (g is not null && g.Trim().Length == 0) continue;   // henüz seçilmemiş
            var o = _akt.Simdiki(e.Olay, g, out _);
            // A missing current value is sent as 0, which maps to the off value.
            Gonder(e, o?.MidiDeger ?? 0);
        }
    }

    private void OlayGeldi(CynoBex.Core.Api.AktivatorOlayi o)
    {
        List<AktivatorEslemesi> eslemeler;
        // The list is replaced, never changed in place, so holding a reference to it is enough
        // here.
        lock (_kilit) { if (_h == nint.Zero) return; eslemeler = _eslemeler; }
        foreach (var e in eslemeler)
        {
            if (!e.Olay.Equals(o.Ad, StringComparison.OrdinalIgnoreCase)) continue;
            if (!GirdiEslesir(e.Girdi, o)) continue;
            Gonder(e, o.MidiDeger);
        }
    }

    /// <summary>Eşlemedeki giriş seçimi olayın kaynağıyla eşleşiyor mu — girdisi olmayan olaylar her
    /// eşlemeye uyar; girdili olaylarda boş seçim eşleşmez. Seçim sayıysa girdi numarasına, GUID ise
    /// kimliğine, yoksa başlığa göre eşleşir.</summary>
    public static bool GirdiEslesir(string? esleme, AktivatorOlayi o)
    {
        if (o.Girdi == null) return true;
        var e = (esleme ?? "").Trim();
        if (e.Length == 0) return false;
        if (int.TryParse(e, out var no)) return o.GirdiNo == no;
        if (Guid.TryParse(e, out var k)) return o.Girdi.Anahtar == k;
        return string.Equals(o.Girdi.Baslik, e, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Aktivatör değeri (0‥1) kapalı/açık değerleri arasında bir MIDI değerine çevrilir. Tür CC
    /// ise Control Change; değilse değer 0 ve kapalı değer 0 iken Note off, aksi hâlde Note on.</summary>
    public static int Mesaj(AktivatorEslemesi e, double deger)
    {
        // Channels 1‥16 become the 0‥15 low nibble of the status byte.
        var kanal = Math.Clamp(e.Kanal, 1, 16) - 1;
        int numara = Math.Clamp(e.Numara, 0, 127);
        int kapali = Math.Clamp(e.KapaliDeger, 0, 127);
        int acik = Math.Clamp(e.AcikDeger, 0, 127);
        var d = double.IsNaN(deger) ? 0 : Math.Clamp(deger, 0, 1);
        // The value is interpolated between off and on. For example, off 10, on 110 and value 0.5
        // give 60.
        int deger7 = Math.Clamp((int)Math.Round(kapali + d * (acik - kapali), MidpointRounding.AwayFromZero), 0, 127);
        // The packed short message is status | data1 << 8 | data2 << 16, as midiOutShortMsg
        // expects.
        if (e.Tur.Equals(TurCc, StringComparison.OrdinalIgnoreCase) || e.Tur.Equals("CC", StringComparison.OrdinalIgnoreCase))
            return 0xB0 | kanal | (numara << 8) | (deger7 << 16);                 // Control change
        if (d <= 0 && kapali == 0)
            return 0x80 | kanal | (numara << 8);                                   // Note off
        return 0x90 | kanal | (numara << 8) | (deger7 << 16);                      // Note on (key velocity)
    }

    private void Gonder(AktivatorEslemesi e, double deger)
    {
        var m = Mesaj(e, deger);
        lock (_kilit)
        {
            if (_h == nint.Zero) return;
            // Identical consecutive messages are suppressed per mapping. Because _son is cleared
            // on apply and on close, everything is sent again after those.
            if (_son.TryGetValue(e, out var son) && son == m) return;
            _son[e] = m;
            try { midiOutShortMsg(_h, (uint)m); } catch { }
        }
    }

    public string Aygit { get; private set; } = "";

    public void Kapat()
    {
        lock (_kilit)
        {
            // The reset before the close releases any notes still sounding on the device.
            if (_h != nint.Zero) { try { midiOutReset(_h); midiOutClose(_h); } catch { } }
            _h = nint.Zero; Aygit = "";
            _son.Clear();
        }
    }

    public void Dispose() { Birak(); Kapat(); }
}
