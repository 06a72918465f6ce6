/*
 * Builds small, frozen preview thumbnails for NDI and OMT network sources and for screen
 * rectangles. The native NDI and OMT entry points are resolved once per process from libraries in
 * the engine folder and stored in static delegates. If a load fails, those delegates stay null and
 * the matching frame method returns null. Receivers for each source are created lazily under one
 * lock, reused on later calls, and destroyed either by Temizle for names no longer listed or by
 * Dispose. After Dispose, frame requests return null. Network frames pass through Kucult, while
 * screen captures are scaled directly to a fixed 384×216.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CynoBex.Core.Engine;

// NDI ve OMT ağ kaynakları ile ekran bölgeleri için küçük önizleme kareleri üretir.
// Kütüphaneler motor klasöründen dinamik yüklenir. Yoksa o ailenin küçük resimleri boş kalır.
public sealed class AgKaynakOnizleyici : IDisposable
{
    /// <summary>
    /// Engine folder used as the base path for every native library load; set once by the
    /// constructor.
    /// </summary>
    readonly string _klasor;
    /// <summary>
    /// Receivers are cached per source name so each frame reuses one connection; Temizle and
    /// Dispose destroy them. A capture holds _kilit until its frame is released, so no receiver
    /// is destroyed while it is in use.
    /// </summary>
    readonly Dictionary<string, nint> _ndi = new();
    /// <summary>
    /// OMT counterpart of _ndi, keyed by the same name string that is passed to omt_receive_create.
    /// </summary>
    readonly Dictionary<string, nint> _omt = new();
    /// <summary>
    /// One lock guards both receiver maps, _kapandi and every native capture, so NDI and OMT
    /// captures on one instance run one at a time.
    /// </summary>
    readonly object _kilit = new();
    /// <summary>
    /// Set by Dispose; once true, NdiKare and OmtKare return null instead of creating receivers
    /// that would never be destroyed.
    /// </summary>
    bool _kapandi;

    public AgKaynakOnizleyici(string motorKlasoru) => _klasor = motorKlasoru;

    // ---------------- NDI (dinamik yükleme; kütüphane yüklenemezse boş) ----------------
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate bool NdiBaslat();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate nint NdiAliciOlustur(nint ayar);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int NdiYakala(nint alici, nint video, nint ses, nint meta, uint ms);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void NdiVideoBirak(nint alici, nint video);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void NdiAliciKapat(nint alici);

    /// <summary>
    /// Resolves the named export from a loaded library handle and wraps it as a delegate of type T;
    /// a missing export throws, and the loaders catch and log that.
    /// </summary>
    static T Delegat<T>(string ad, nint lib) =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, ad));

    void NdiYukle()
    {
        // The flag is static and is set before the attempt, so loading happens at most once per
        // process and a failed load is not retried; later calls just see null delegates.
        if (_ndiDenendi) return;
        _ndiDenendi = true;
        try
        {
            nint lib = NativeLibrary.Load(Path.Combine(_klasor, "Processing.NDI.Lib.x64.dll"));
            // If initialization reports false, every NDI delegate stays null and NdiKare returns
            // null.
            if (!Delegat<NdiBaslat>("NDIlib_initialize", lib)()) return;
            _ndiOlustur = Delegat<NdiAliciOlustur>("NDIlib_recv_create_v3", lib);
            _ndiYakala = Delegat<NdiYakala>("NDIlib_recv_capture_v2", lib);
            _ndiBirak = Delegat<NdiVideoBirak>("NDIlib_recv_free_video_v2", lib);
            _ndiKapat = Delegat<NdiAliciKapat>("NDIlib_recv_destroy", lib);
        }
        catch (Exception ex) { Gunluk.Yaz("NDI küçük resim: kütüphane yüklenemedi: " + ex.Message); }
    }

    /// <summary>
    /// Static, so all instances share one set of resolved entry points.
    /// </summary>
    static NdiAliciOlustur? _ndiOlustur;
    static NdiYakala? _ndiYakala;
    static NdiVideoBirak? _ndiBirak;
    static NdiAliciKapat? _ndiKapat;
    static bool _ndiDenendi;

    /// <summary>
    /// Returns null when the library is missing, the instance is disposed, the receiver cannot be
    /// created, no video frame arrives or the capture throws.
    /// </summary>
    public unsafe BitmapSource? NdiKare(string ad)
    {
        NdiYukle();
        if (_ndiOlustur is null || _ndiYakala is null || _ndiBirak is null) return null;

        nint alici;
        // Marks a receiver created in this call; it lengthens the first wait and lets a first
        // non-video result be retried once.
        bool yeni = false;
        lock (_kilit)
        {
            if (_kapandi) return null;
            if (!_ndi.TryGetValue(ad, out alici))
            {
                // NDIlib_recv_create_v3_t: kaynak adı, BGRX/BGRA renk, en düşük bant, alıcı adı.
                nint ayar = Marshal.AllocHGlobal(64);
                nint kaynakAdi = Marshal.StringToCoTaskMemUTF8(ad);
                nint aliciAdi = Marshal.StringToCoTaskMemUTF8("cynoBex önizleme");
                try
                {
                    // Zeroes the whole 64-byte block first, so every field not written below is
                    // zero.
                    for (int i = 0; i < 64; i += 8) Marshal.WriteInt64(ayar, i, 0);
                    Marshal.WriteIntPtr(ayar, 0, kaynakAdi);     // NDIlib_source_t.p_ndi_name
                    Marshal.WriteInt32(ayar, 16, 0);                  // BGRX/BGRA
                    Marshal.WriteInt32(ayar, 20, 0);                  // en düşük bant
                    Marshal.WriteByte(ayar, 24, 0);                   // video alanları kapalı
                    Marshal.WriteIntPtr(ayar, 32, aliciAdi); // p_ndi_recv_name
                    alici = _ndiOlustur(ayar);
                }
                finally { Marshal.FreeHGlobal(ayar); Marshal.FreeCoTaskMem(kaynakAdi); Marshal.FreeCoTaskMem(aliciAdi); }
                // A zero handle means creation failed; nothing is cached, so the next call tries
                // again.
                if (alici == 0) return null;
                _ndi[ad] = alici;
                yeni = true;
            }
            // NDIlib_video_frame_v2_t: xres +0, yres +4, p_data +40, line_stride_in_bytes +48.
            nint cerceve = Marshal.AllocHGlobal(128);
            // kopya keeps the newest video frame descriptor while cerceve receives the next
            // capture, so older frames can be released as newer ones arrive.
            nint kopya = Marshal.AllocHGlobal(128);
            BitmapSource? sonuc = null;
            try
            {
                // Bekleyen kareler boşaltılır, en yenisi tutulur; yeni alıcıda ilk kare için 1,5 sn beklenir.
                bool sonKopya = false;
                // Trace: on a new receiver, kare 0 waits 1500 ms; if that yields no video, kare 1
                // polls with 0 ms and breaks on no video. On a reused receiver, kare 0 waits 120
                // ms and any non-video result ends the loop. Later iterations drain queued frames
                // with 0 ms polls, up to 12 captures.
                for (int kare = 0; kare < 12; kare++)
                {
                    // Cleared before each capture so that fields from an earlier frame are not
                    // read.
                    for (int i = 0; i < 128; i += 8) Marshal.WriteInt64(cerceve, i, 0);
                    int kareTuru = _ndiYakala(alici, cerceve, 0, 0, (uint)(kare == 0 && yeni ? 1500 : kare == 0 ? 120 : 0));
                    if (kareTuru != 1)  // 1: video karesi
                    {
                        if (kare > 0) break;
                        if (yeni) continue;
                        break;
                    }
                    // The previously kept frame is freed before its descriptor is overwritten, so
                    // at most one captured frame is held at a time.
                    if (sonKopya) _ndiBirak(alici, kopya);
                    Buffer.MemoryCopy((void*)cerceve, (void*)kopya, 128, 128);
                    sonKopya = true;
                }
                if (sonKopya)
                {
                    int en = Marshal.ReadInt32(kopya, 0);
                    int boy = Marshal.ReadInt32(kopya, 4);
                    int satir = Marshal.ReadInt32(kopya, 48);
                    nint veri = Marshal.ReadIntPtr(kopya, 40);
                    // A row shorter than width × 4 bytes cannot hold Bgr32 pixels; for example,
                    // width 1920 needs a stride of at least 7680.
                    if (en > 0 && boy > 0 && veri != 0 && satir >= en * 4)
                        sonuc = Kucult(BitmapSource.Create(en, boy, 96, 96, PixelFormats.Bgr32, null, veri, satir * boy, satir));
                    // Released only after Kucult has produced its own copy of the pixels, because
                    // the frame memory belongs to the NDI receiver.
                    _ndiBirak(alici, kopya);
                }
            }
            catch (Exception ex) { Gunluk.Yaz($"NDI küçük resim ({ad}): {ex.Message}"); }
            finally { Marshal.FreeHGlobal(cerceve); Marshal.FreeHGlobal(kopya); }
            return sonuc;
        }
    }

    // ---------------- OMT (libomt + libvmx; kütüphane yüklenemezse boş) ----------------
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate nint OmtAliciOlustur([MarshalAs(UnmanagedType.LPUTF8Str)] string adres, int turler, int bicim, int bayrak);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate nint OmtAl(nint alici, int turler, int ms);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void OmtAliciKapat(nint alici);

    void OmtYukle()
    {
        // Same once-per-process rule as NdiYukle: a failed load leaves the OMT delegates null for
        // good.
        if (_omtDenendi) return;
        _omtDenendi = true;
        try
        {
            // libvmx varsa libomt'tan önce yüklenir.
            string vmx = Path.Combine(_klasor, "libvmx.dll");
            if (File.Exists(vmx)) NativeLibrary.Load(vmx);
            var omtLib = NativeLibrary.Load(Path.Combine(_klasor, "libomt.dll"));
            _omtOlustur = Delegat<OmtAliciOlustur>("omt_receive_create", omtLib);
            _omtAl = Delegat<OmtAl>("omt_receive", omtLib);
            _omtKapat = Delegat<OmtAliciKapat>("omt_receive_destroy", omtLib);
        }
        catch (Exception ex) { Gunluk.Yaz("OMT küçük resim: kütüphane yüklenemedi: " + ex.Message); }
    }

    static OmtAliciOlustur? _omtOlustur;
    static OmtAl? _omtAl;
    static OmtAliciKapat? _omtKapat;
    static bool _omtDenendi;

    /// <summary>
    /// Frames are either used directly as 32-bit pixels or decoded from UYVY into a fresh buffer;
    /// returns null on any missing library, disposal, timeout, bad frame or exception.
    /// </summary>
    public unsafe BitmapSource? OmtKare(string ad)
    {
        OmtYukle();
        if (_omtOlustur is null || _omtAl is null) return null;

        nint alici;
        bool yeni = false;
        lock (_kilit)
        {
            if (_kapandi) return null;
            if (!_omt.TryGetValue(ad, out alici))
            {
                // The receiver is cached before any frame arrives; a zero handle is not cached, so
                // a later call retries.
                alici = _omtOlustur(ad, 2, 2, 1);
                if (alici == 0) return null;
                _omt[ad] = alici;
                yeni = true;
            }
            try
            {
                // Yeni alıcıda ilk kare için 1,5 sn, sonrasında 200 ms beklenir.
                nint t = _omtAl(alici, 2, yeni ? 1500 : 200);
                // No frame within the wait; the receiver stays cached for the next call.
                if (t == 0) return null;

                const int FourCCUYVY = 1498831189; // 'UYVY' fourcc
                int kodek = Marshal.ReadInt32(t, 16), genislik = Marshal.ReadInt32(t, 20);
                int yukseklik = Marshal.ReadInt32(t, 24), satir = Marshal.ReadInt32(t, 28);
                nint veri = Marshal.ReadIntPtr(t, 64);
                int boyut = Marshal.ReadInt32(t, 72);
                // Example: a 1920×1080 frame with stride 3840 needs a buffer of at least 4147200
                // bytes.
                if (genislik <= 0 || yukseklik <= 0 || veri == 0 || boyut < satir * yukseklik) return null;

                // Piksel başına 4 bayt ve UYVY değilse kare doğrudan BGRX olarak alınır.
                if (satir >= genislik * 4 && kodek != FourCCUYVY)
                    return Kucult(BitmapSource.Create(genislik, yukseklik, 96, 96, PixelFormats.Bgr32, null, veri, satir * yukseklik, satir));
                // Frames that reach this point are decoded as UYVY, which needs at least 2 bytes
                // per pixel in each row, for example stride 3840 for width 1920.
                if (satir < genislik * 2) return null;

                // Output is width × height × 4 bytes; for example, 1920×1080 gives 8294400.
                byte[] bgra = new byte[genislik * yukseklik * 4];
                fixed (byte* d = bgra)
                {   // UYVY: U Y0 V Y1, 2 px/4 bayt; Rec.709 dönüşümü.
                    for (int y = 0; y < yukseklik; y++)
                    {
                        // Source rows advance by the frame's stride and output rows by width × 4;
                        // the long casts keep large offsets from overflowing int.
                        byte* s = (byte*)veri + (long)y * satir;
                        byte* o = d + (long)y * genislik * 4;
                        // Each step decodes two horizontal pixels that share one U/V pair and
                        // advances 4 source bytes and 8 output bytes.
                        for (int x = 0; x + 1 < genislik; x += 2)
                        {
                            // Example: U=V=128 and Y=235 give u=v=0 and y0=1.164×219≈254.9, so Kis
                            // yields 254 for all three channels.
                            double u = s[0] - 128, v = s[2] - 128;
                            double y0 = 1.164 * (s[1] - 16), y1 = 1.164 * (s[3] - 16);
                            double cr = 1.793 * v, cg = -0.213 * u - 0.533 * v, cb = 2.112 * u;
                            o[0] = Kis(y0 + cb); o[1] = Kis(y0 + cg);
                            o[2] = Kis(y0 + cr); o[3] = 255;
                            o[4] = Kis(y1 + cb); o[5] = Kis(y1 + cg);
                            o[6] = Kis(y1 + cr); o[7] = 255;
                            s += 4; o += 8;
                        }
                    }
                }
                return Kucult(BitmapSource.Create(genislik, yukseklik, 96, 96, PixelFormats.Bgr32, null, bgra, genislik * 4));
            }
            catch (Exception ex) { Gunluk.Yaz($"OMT küçük resim ({ad}): {ex.Message}"); return null; }
        }
    }

    // ---------------- Ekran bölgesi: 384×216 küçük resim ----------------
    public static BitmapSource? EkranKare(Rectangle sinir)
    {
        try
        {
            // Copies the screen rectangle at full size, then redraws it into a 384×216 bitmap, so
            // regions with other aspect ratios are stretched.
            using var tam = new Bitmap(sinir.Width, sinir.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(tam)) g.CopyFromScreen(sinir.X, sinir.Y, 0, 0, sinir.Size);
            using var kck = new Bitmap(384, 216, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(kck))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                g.DrawImage(tam, 0, 0, 384, 216);
            }
            // Locked read-only so BitmapSource.Create can copy from Scan0 using the bitmap's own
            // stride; UnlockBits runs in finally after the copy.
            var d = kck.LockBits(new Rectangle(0, 0, 384, 216),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, kck.PixelFormat);
            try
            {
                var kare = BitmapSource.Create(384, 216, 96, 96, PixelFormats.Bgr32, null,
                    d.Scan0, d.Stride * 216, d.Stride);
                // Frozen so the image can be used from threads other than the one that created it.
                kare.Freeze();
                return kare;
            }
            finally { kck.UnlockBits(d); }
        }
        catch { return null; } // kilitli ekran / geçersiz bölge: kare yok
    }

    /// <summary>
    /// Clamps a converted channel to 0..255 and truncates; for example, -12.3 gives 0, 300 gives
    /// 255 and 127.9 gives 127.
    /// </summary>
    static byte Kis(double v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;

    // 384 pikselden geniş kareler oranı korunarak 384 genişliğe küçültülür; sonuç dondurulur.
    static BitmapSource Kucult(BitmapSource b)
    {
        // Narrow frames are still copied into a WriteableBitmap, so the result no longer refers to
        // the caller's pixel memory.
        if (b.PixelWidth <= 384)
        {
            var kopya = new WriteableBitmap(b);
            kopya.Freeze();
            return kopya;
        }
        // The same factor on both axes keeps the aspect ratio: 1920×1080 scales by 0.2 to 384×216.
        var olcekli = new TransformedBitmap(b, new ScaleTransform(384.0 / b.PixelWidth, 384.0 / b.PixelWidth));
        var w = new WriteableBitmap(olcekli);
        w.Freeze();
        return w;
    }

    // ---------------- Temizleme ----------------
    // Artık listede olmayan kaynakların alıcılarını bırak.
    public void Temizle(IEnumerable<string> ndiAdlari, IEnumerable<string> omtAdlari)
    {
        // Except leaves the cached names absent from the current list; ToList snapshots them so
        // the dictionary can be modified inside the loop.
        lock (_kilit)
        {
            foreach (var eksik in _ndi.Keys.Except(ndiAdlari).ToList())
            { _ndiKapat?.Invoke(_ndi[eksik]); _ndi.Remove(eksik); }
            foreach (var eksik in _omt.Keys.Except(omtAdlari).ToList())
            { _omtKapat?.Invoke(_omt[eksik]); _omt.Remove(eksik); }
        }
    }

    public void Dispose()
    {
        // Handles are destroyed while holding the lock, so this waits for any running capture to
        // finish first.
        lock (_kilit)
        {
            _kapandi = true;
            foreach (var t in _ndi.Values) _ndiKapat?.Invoke(t);
            foreach (var t in _omt.Values) _omtKapat?.Invoke(t);
            _ndi.Clear(); _omt.Clear();
        }
    }
}
