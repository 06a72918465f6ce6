/*
 * Shows frames that the engine writes into three shared D3D textures, through a WPF D3DImage. A
 * 64-byte read-only mapped header named after Ad supplies a magic value, the frame size, a
 * generation, the current frame number, the index of the newest texture and three shared handles.
 * A single static thread (Izle) polls every instance and raises draw requests, then posts one
 * TopluCiz at Render priority that draws all pending instances in one dispatcher turn. On the UI
 * thread, Ciz reopens the textures when the generation changes, copies the chosen shared surface
 * into a private back buffer and marks the image dirty. Dispose takes the instance out of polling
 * and releases its COM references.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace CynoBex.Core.Engine;

/// <summary>
/// selvabex Engine.dll'in GPU preview paylaşım ABI'si.
/// </summary>
public sealed partial class GpuOnizlemeKaynagi : IDisposable
{
    /// <summary>
    /// Compared with the header's first 32 bits; any other value makes Ciz skip the round.
    /// </summary>
    private const uint Sihir = 0x50474B49; // "IKGP"

    public string Ad { get; }
    public D3DImage Goruntu { get; } = new();
    public bool Bagli { get; private set; }
    public bool Hata { get; private set; }

    // Önizleme teşhisi: SELVABEX_ONIZLEME_OLC=1 iken sayaçlar 10 sn'de bir günlüğe
    // yazılır. Varsayılanda kapalı.
    private static readonly bool Olc = Environment.GetEnvironmentVariable("SELVABEX_ONIZLEME_OLC") == "1";
    /// <summary>
    /// Counted on the UI thread and reset by IstatistikYaz at the end of each 10 s window.
    /// </summary>
    public long Basilan, Atlanan, BosTur, UzunAra, KilitBekledi;
    /// <summary>
    /// MinValue means the first frame number the watcher reads always counts as new, so a draw is
    /// requested immediately.
    /// </summary>
    private long _izlenenKare = long.MinValue;
    private DateTime _olcBas = DateTime.UtcNow;
    private double _enUzunAra;
    private long _sonTurTik;
    // Teşhis/deney: SELVABEX_ONIZLEME_KOPYALAMA=0 → kare tüketilir ama arka tampona
    // kopyalanmaz.
    private static readonly bool KopyalamaKapali =
        Environment.GetEnvironmentVariable("SELVABEX_ONIZLEME_KOPYALAMA") == "0";
    public long KareSayisi { get; private set; }
    /// <summary>
    /// A false return makes Ciz do nothing; null counts as "draw".
    /// </summary>
    public Func<bool>? KopyalaGerekli { get; set; }
    public event Action? Baglandi;

    private void IstatistikYaz()
    {
        if (!Olc || DateTime.UtcNow - _olcBas < TimeSpan.FromSeconds(10)) return;
        // Counts are turned into per-second rates over the real elapsed time, e.g. 600 printed
        // over 10.2 s gives 58.8/sn.
        var sn = (DateTime.UtcNow - _olcBas).TotalSeconds;
        Gunluk.Yaz($"Önizleme {Ad}: basılan {Basilan / sn:0.0}/sn, atlanan motor karesi {Atlanan / sn:0.00}/sn, boş tur {BosTur / sn:0.0}/sn, 30 ms'den uzun tur arası {UzunAra / sn:0.0}/sn, en uzun {_enUzunAra:0} ms, kilitte 4 ms+ bekleme {KilitBekledi / sn:0.0}/sn");
        Basilan = Atlanan = BosTur = UzunAra = KilitBekledi = 0;
        _enUzunAra = 0;
        _olcBas = DateTime.UtcNow;
    }

    private DateTime _sonDeneme = DateTime.MinValue;
    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _acc;
    /// <summary>
    /// MaxValue ensures the first header read differs and triggers Kur.
    /// </summary>
    private ulong _nesil = ulong.MaxValue;
    private int _g, _y;
    /// <summary>
    /// One slot per shared handle in the header; the header's index picks the slot to copy from.
    /// </summary>
    private readonly IntPtr[] _dokular = new IntPtr[3];
    private readonly IntPtr[] _yuzeyler = new IntPtr[3];
    /// <summary>
    /// _arka is the private surface handed to the D3DImage; the shared surfaces are only copied
    /// from.
    /// </summary>
    private IntPtr _arkaDoku, _arka;
    /// <summary>
    /// -1 means nothing has been shown yet, so the next valid frame is always copied.
    /// </summary>
    private long _sonKare = -1;
    /// <summary>
    /// -1 means the back buffer is not yet attached to the D3DImage.
    /// </summary>
    private int _gosterilen = -1;

    public GpuOnizlemeKaynagi(string ad)
    {
        Ad = ad;
        // The constructor has to run on the UI thread that owns Goruntu, because batches are
        // posted to the captured dispatcher.
        _disp = Dispatcher.CurrentDispatcher;
        Goruntu.IsFrontBufferAvailableChanged += (_, _) =>
        {
            // Yeni sunum nesnesi boş arka tampondan başlar; aynı Engine karesi geri
            // gelse bile mevcut D3D yüzeyi yeniden bağlanmalıdır.
            _sonKare = -1;
            _gosterilen = -1;
            Gonder();
        };

        // The first instance starts the shared watcher; it loops for the life of the process as a
        // background thread.
        lock (_izlenenler)
        {
            _izlenenler.Add(this);
            if (_izleyici == null)
            {
                _izleyici = new Thread(Izle) { IsBackground = true, Name = "selvabex önizleme izleyici", Priority = ThreadPriority.AboveNormal };
                _izleyici.Start();
            }
        }
    }

    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    private static Thread? _izleyici;
    private static void Izle()
    {
        // Zamanlayıcı çözünürlüğünü 1 ms'ye çeker; aksi hâlde bekleme çoğu
        // makinede 15,6 ms sınırında takılır.
        timeBeginPeriod(1);
        while (true)
        {
            GpuOnizlemeKaynagi[] liste;
            // Works on a snapshot so instances can be added or removed under the lock while the
            // loop runs.
            lock (_izlenenler) liste = _izlenenler.ToArray();
            var simdi = Environment.TickCount64;
            var topluCizimGerekli = false;
            foreach (var p in liste)
            {
                if (!p.Yokla(simdi)) continue;
                // Lider (pgm/pvw) önizleme açıkken diğerleri 40 ms'ye kadar
                // liderin toplu çizimini bekler.
                if (!p.Lider && liste.Any(x => x.Lider && !x._kapandi && x._acc != null)
                    && simdi - p._istekZamani < 40)
                    continue;
                topluCizimGerekli = true;
            }
            // 40 ms'den uzun bekleyen bir istek varsa yine toplu çizim yapılır.
            if (!topluCizimGerekli && liste.Any(p => Volatile.Read(ref p._istek) == 1 && simdi - p._istekZamani >= 40))
                topluCizimGerekli = true;
            if (topluCizimGerekli)
            {
                // Waits 2 ms and polls again so frames that land just afterwards join the same
                // batch.
                Thread.Sleep(2);
                simdi = Environment.TickCount64;
                foreach (var p in liste) p.Yokla(simdi);
                // The flag lets at most one TopluCiz be queued; TopluCiz clears it when it starts.
                if (Interlocked.Exchange(ref _topluBekliyor, 1) == 0 && liste.Length > 0)
                    liste[0]._disp.BeginInvoke(DispatcherPriority.Render, TopluCiz);
            }
            Thread.Sleep(1);
        }
    }
    private static void TopluCiz()
    {
        // Cleared first, so requests raised while this batch draws schedule another one.
        Volatile.Write(ref _topluBekliyor, 0);
        GpuOnizlemeKaynagi[] liste;
        lock (_izlenenler) liste = _izlenenler.ToArray();
        // Bekleyen istekler tek Dispatcher turunda çizilir.
        foreach (var p in liste)
        {
            // Exchange takes the request atomically, so a request is drawn once even if the
            // watcher sets it again meanwhile.
            if (Interlocked.Exchange(ref p._istek, 0) == 1 && !p._kapandi)
                p.Ciz(null!, EventArgs.Empty);
        }
    }
    // İzleyici iş parçacığında çalışır: çizim isteği bıraktıysa true döner.
    private bool Yokla(long simdi)
    {
        // Without a header, asks every 500 ms so Ciz can call Ac. With an unchanged frame, the
        // request is refreshed every 1000 ms. A new frame number asks immediately. Any read error
        // skips the round.
        if (_kapandi) return false;
        var acc = _acc;
        if (acc == null)
        {
            if (simdi - _sonYoklama < 500) return false;
            _sonYoklama = simdi;
            return Iste();
        }

        long karesi;
        try { karesi = acc.ReadInt64(32); } catch { return false; }
        if (karesi == _izlenenKare)
        {
            if (simdi - _sonYoklama < 1000) return false;
            _sonYoklama = simdi;
            return Iste();
        }
        _izlenenKare = karesi;
        _sonYoklama = simdi;
        return Iste();
    }

    private long _sonYoklama;

    private bool _sonrakiTurBekliyor;
    private volatile bool _kapandi;
    private readonly Dispatcher _disp;
    private static readonly List<GpuOnizlemeKaynagi> _izlenenler = [];
    private static int _topluBekliyor;
    private int _istek;
    private long _istekZamani;
    /// <summary>
    /// The timestamp is set only when no request was pending, so _istekZamani measures the age of
    /// the oldest one for the 40 ms rule.
    /// </summary>
    private bool Iste()
    {
        if (_kapandi) return false;
        if (Interlocked.Exchange(ref _istek, 1) == 0) _istekZamani = Environment.TickCount64;
        return true;
    }
    private bool Lider => Ad.EndsWith("-pgm", StringComparison.Ordinal) || Ad.EndsWith("-pvw", StringComparison.Ordinal);

    /// <summary>
    /// Used after a front buffer change: raises a request and posts a batch unless one is already
    /// queued or the instance is disposed.
    /// </summary>
    private void Gonder()
    {
        if (!Iste() || Interlocked.Exchange(ref _topluBekliyor, 1) == 1) return;
        _disp.BeginInvoke(DispatcherPriority.Render, TopluCiz);
    }

    /// <summary>
    /// At most one attempt every 500 ms. Only the first 64 bytes are mapped, read-only; on failure
    /// both objects are disposed and cleared, so a null _acc always means "no header".
    /// </summary>
    private void Ac()
    {
        if (DateTime.UtcNow - _sonDeneme < TimeSpan.FromMilliseconds(500)) return;
        _sonDeneme = DateTime.UtcNow;
        try
        {
            _mmf = MemoryMappedFile.OpenExisting(
                "Local\\SelvabexEngine.GpuPreview." + Ad,
                MemoryMappedFileRights.Read);
            _acc = _mmf.CreateViewAccessor(0, 64, MemoryMappedFileAccess.Read);
        }
        catch
        {
            _acc?.Dispose();
            _mmf?.Dispose();
            _acc = null;
            _mmf = null;
        }
    }

    // D3D9Ex aygıtı (SharedHandle ile doku açılması için)
    private static partial class D3d9
    {
        private static IntPtr _aygit;
        private static bool _denendi;
        [DllImport("d3d9.dll")] private static extern int Direct3DCreate9Ex(uint sdk, out IntPtr d3d);
        [DllImport("user32.dll")] private static extern IntPtr GetDesktopWindow();

        [StructLayout(LayoutKind.Sequential)]
        private struct SunumParametreleri
        {
            public uint BackBufferWidth, BackBufferHeight;
            public int BackBufferFormat;
            public uint BackBufferCount;
            public int MultiSampleType;
            public uint MultiSampleQuality;
            public int SwapEffect;
            public IntPtr hDeviceWindow;
            public int Windowed, EnableAutoDepthStencil, AutoDepthStencilFormat;
            public uint Flags, FullScreen_RefreshRateInHz, PresentationInterval;
        }
    }

    private void Ciz(object? s, EventArgs e)
    {
        // Once Hata is set, no further drawing happens for this instance.
        if (Hata || KopyalaGerekli?.Invoke() == false) return;
        if (_acc == null)
        {
            Ac();
            if (_acc == null) return;
        }
        var acc = _acc;
        if (acc.ReadUInt32(0) != Sihir) return;
        // The generation is built from a high half at offset 28 and a low half at offset 20.
        // _nesil is updated before Kur, so a failed setup is not retried until the generation
        // changes again.
        var nesil = ((ulong)acc.ReadUInt32(28) << 32) | acc.ReadUInt32(20);
        if (nesil != _nesil)
        {
            _nesil = nesil;
            if (!Kur(acc.ReadInt32(8), acc.ReadInt32(12),
                     acc.ReadUInt64(40), acc.ReadUInt64(48), acc.ReadUInt64(56))) return;
        }

        var kare = acc.ReadInt64(32);
        IstatistikYaz();
        if (Olc)
        {
            var t = Stopwatch.GetTimestamp();
            if (_sonTurTik > 0)
            {
                var ms = (t - _sonTurTik) * 1000.0 / Stopwatch.Frequency;
                if (ms > 30) UzunAra++;
                if (ms > _enUzunAra) _enUzunAra = ms;
            }
            _sonTurTik = t;
        }
        // The same frame as last time counts as an empty round and does nothing.
        if (kare == _sonKare) { BosTur++; return; } // aynı kare: zaten iyi
        var n = acc.ReadInt32(24);
        // The index must be 0 to 2, and that slot must have an opened surface.
        if (n is < 0 or > 2 || _yuzeyler[n] == IntPtr.Zero) return;
        // While the front buffer is unavailable, nothing is drawn; the handler set in the
        // constructor resets the state and redraws when it returns.
        if (!Goruntu.IsFrontBufferAvailable) return;

        // İki kare birden ilerlediyse önce aradaki kare gösterilir, en yenisi
        // bir sonraki WPF render turunda çizilir.
        var gosterilecekKare = kare;
        // If the frame jumped by exactly two, the previous ring slot is shown first. For example,
        // with _sonKare 10, kare 12 and n 1, slot (1+2)%3 = 0 shows frame 11, and SonrakiTur draws
        // frame 12 on the next render.
        if (_sonKare >= 0 && kare == _sonKare + 2)
        {
            var eski = (n + 2) % 3;
            if (_yuzeyler[eski] != IntPtr.Zero)
            {
                gosterilecekKare = kare - 1;
                n = eski;
                if (!_sonrakiTurBekliyor)
                {
                    _sonrakiTurBekliyor = true;
                    CompositionTarget.Rendering += SonrakiTur;
                }
            }
        }
        // With copying disabled, the frame still advances and Baglandi still fires, but no surface
        // is touched.
        if (KopyalamaKapali) { _sonKare = gosterilecekKare; if (!Bagli) { Bagli = true; Baglandi?.Invoke(); } return; }

        var t0 = Stopwatch.GetTimestamp();
        Goruntu.Lock();
        if (Olc && (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency > 4) KilitBekledi++;
        // Counts frames that were never shown, e.g. going from 10 to 14 adds 3.
        if (_sonKare >= 0 && gosterilecekKare > _sonKare + 1) Atlanan += gosterilecekKare - _sonKare - 1;
        Basilan++;
        _sonKare = gosterilecekKare;
        KareSayisi = gosterilecekKare;
        try
        {
            // The back buffer is attached once after each Kur or front-buffer reset; the true
            // argument enables software fallback.
            if (_gosterilen < 0) { Goruntu.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _arka, true); _gosterilen = 0; }
            // If the copy fails, the image is unlocked without a dirty rect, and the frame still
            // counts as shown.
            if (!D3d9.Kopyala(D3d9.Aygit(), _yuzeyler[n], _arka)) return;
            Goruntu.AddDirtyRect(new Int32Rect(0, 0, _g, _y));
        }
        finally { Goruntu.Unlock(); }
        // Reached only after a successful copy, so Baglandi fires on the first frame actually
        // drawn.
        if (!Bagli) { Bagli = true; Baglandi?.Invoke(); }
    }

    /// <summary>
    /// Releases the old set first and accepts sizes from 1 to 8192. It then opens the three shared
    /// textures and creates a private back buffer of the same size. An open failure releases
    /// everything and sets Hata for good; a bad size only returns false. On success _sonKare is
    /// reset so the next frame is copied.
    /// </summary>
    private bool Kur(int g, int y, ulong t0, ulong t1, ulong t2)
    {
        Birak();
        if (g <= 0 || y <= 0 || g > 8192 || y > 8192) return false;
        var aygit = D3d9.Aygit();
        if (aygit == IntPtr.Zero)
        {
            Hata = true;
            Gunluk.Yaz("GPU önizleme: D3D9Ex aygıtı açılamadı, CPU önizlemesine dönülüyor");
            return false;
        }
        ulong[] tutamaclar = [t0, t1, t2];
        for (int i = 0; i < 3; i++)
        {
            var h = (IntPtr)tutamaclar[i];
            if (h == IntPtr.Zero || !D3d9.PaylasimliDokuAc(aygit, g, y, h, out _dokular[i], out _yuzeyler[i], false))
            {
                Birak();
                Hata = true;
                Gunluk.Yaz($"GPU önizleme {Ad}: paylaşımlı doku açılamadı, CPU önizlemesine dönülüyor");
                return false;
            }
        }
        if (!D3d9.PaylasimliDokuAc(aygit, g, y, IntPtr.Zero, out _arkaDoku, out _arka, true))
        {
            Birak();
            Hata = true;
            Gunluk.Yaz($"GPU önizleme {Ad}: arka tampon oluşturulamadı");
            return false;
        }
        _g = g; _y = y; _sonKare = -1;
        return true;
    }

    private void Birak()
    {
        // The surface is detached from the D3DImage before the COM references are released.
        if (_gosterilen >= 0)
        {
            Goruntu.Lock();
            try { Goruntu.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero); }
            finally { Goruntu.Unlock(); }
            _gosterilen = -1;
        }
        if (_arka != IntPtr.Zero) Marshal.Release(_arka);
        if (_arkaDoku != IntPtr.Zero) Marshal.Release(_arkaDoku);
        _arka = _arkaDoku = IntPtr.Zero;
        for (int i = 0; i < 3; i++)
        {
            if (_yuzeyler[i] != IntPtr.Zero) Marshal.Release(_yuzeyler[i]);
            if (_dokular[i] != IntPtr.Zero) Marshal.Release(_dokular[i]);
            _yuzeyler[i] = _dokular[i] = IntPtr.Zero;
        }
    }

    /// <summary>
    /// One-shot handler: it unhooks itself and draws the newer frame that was held back.
    /// </summary>
    private void SonrakiTur(object? s, EventArgs e)
    {
        CompositionTarget.Rendering -= SonrakiTur;
        _sonrakiTurBekliyor = false;
        if (!_kapandi) Ciz(null, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Set first so the watcher and TopluCiz stop requesting draws for this instance; Rendering
        // is unhooked in case a held-back frame was pending.
        _kapandi = true;
        lock (_izlenenler) _izlenenler.Remove(this);
        CompositionTarget.Rendering -= SonrakiTur;
        _sonrakiTurBekliyor = false;
        Birak();
        _acc?.Dispose();
        _mmf?.Dispose();
    }
}
