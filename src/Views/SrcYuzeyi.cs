/*
 * Runs a background thread that reads a small shared-memory header, opened by a name built from
 * Ad, opens the three GPU textures it lists, and copies the texture the header currently marks
 * into a composition swap chain's back buffer before presenting. The UI thread sends layout
 * through YerlesimVer as a whole Yerlesim reference, and the loop rebuilds its per-card visuals
 * only when that reference changes. A new header identity, a failed setup or a failed Present
 * tears down all composition objects through Birak, and they are rebuilt on a later pass. Dispose
 * only signals the loop and waits up to one second for it.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Windows;

namespace CynoBex.Views;

/// <summary>
/// DirectComposition SRC yüzeyi. Önizleme kanalının paylaşılan belleğinde duyurulan
/// 3'lü doku halkasının EN YENİ karesini GPU içinde swap zincirine kopyalar ve
/// DirectComposition ile ana pencerenin üzerine yerleştirir. CPU bitmap'i veya
/// WPF bitmap dönüştürmesi kullanmaz. IDXGISwapChain1::Present dönüşü hata
/// olursa zincir yeniden kurulur.
/// </summary>
public sealed class SrcYuzeyi : System.IDisposable
{
    /// <summary>
    /// Window handle given to CreateTargetForHwnd in Kur; the composition tree is attached to this
    /// window.
    /// </summary>
    private readonly nint _hwnd;
    private readonly Thread _is;
    /// <summary>
    /// Volatile because Dispose writes it on one thread and the worker reads it on every pass.
    /// </summary>
    private volatile bool _dur;
    /// <summary>
    /// Replaced as a whole reference, so the worker sees either the old layout object or the new
    /// one, never a mix.
    /// </summary>
    private volatile Yerlesim _yerlesim = new();
    /// <summary>
    /// Count of successful presents, changed only by the worker through Interlocked and read
    /// through Interlocked.Read, so the 64-bit value is not torn.
    /// </summary>
    private long _sunulan;

    public string Ad { get; }
    /// <summary>
    /// Set by the worker when the device cannot be opened or an exception leaves the loop; it is
    /// never reset.
    /// </summary>
    public bool Hata { get; private set; }
    /// <summary>Bu yaşamda en az bir kare sunuldu mu.</summary>
    public bool Calisiyor => Interlocked.Read(ref _sunulan) > 0;

    public SrcYuzeyi(string ad, nint anaPencere)
    {
        Ad = ad;
        _hwnd = anaPencere;
        _is = new Thread(Calis) { IsBackground = true, Name = "selvabex SRC yüzeyi", Priority = ThreadPriority.AboveNormal };
        _is.Start();
    }

    /// <summary>Kartların yerleşimini verir; iş parçacığının bir sonraki
    /// turunda uygulanır.</summary>
    public void YerlesimVer(Yerlesim y) => _yerlesim = y;

    public void Dispose()
    {
        _dur = true;
        _is.Join(1000);
    }

    private void Calis()
    {
        // Raises the system timer resolution so the short Sleep(2) waits below stay close to their
        // requested length.
        GpuOnizlemeHost.timeBeginPeriod(1);
        nint aygit = 0, baglam = 0;
        nint zincir = 0, arka = 0, dcAygit = 0, hedef = 0, kok = 0;
        var dokular = new nint[3];
        var gorseller = new List<(nint Kirpma, nint Icerik)>();
        MemoryMappedFile? harita = null;
        MemoryMappedViewAccessor? gorunum = null;
        // Starts at ulong.MaxValue so the first valid header always triggers setup; the same value
        // is set again after failures to force a rebuild.
        ulong kimlik = ulong.MaxValue;
        // -1 means no frame has been presented yet for the current identity.
        long sayaci = -1;
        int g = 0, y = 0;
        Yerlesim? uygulanan = null;

        // Releases composition objects and textures but keeps the D3D device, context and mapping,
        // which outlive rebuilds; clearing uygulanan makes new visuals receive the layout again.
        void Birak()
        {
            foreach (var (kirpmaGorseli, icerikGorseli) in gorseller)
            {
                var v = kirpmaGorseli;
                var d = icerikGorseli;
                GpuOnizlemeHost.Serbest(ref d);
                GpuOnizlemeHost.Serbest(ref v);
            }
            gorseller.Clear();
            for (int i = 0; i < 3; i++) GpuOnizlemeHost.Serbest(ref dokular[i]);
            GpuOnizlemeHost.Serbest(ref arka);
            GpuOnizlemeHost.Serbest(ref kok);
            GpuOnizlemeHost.Serbest(ref hedef);
            GpuOnizlemeHost.Serbest(ref zincir);
            GpuOnizlemeHost.Serbest(ref dcAygit);
            uygulanan = null;
        }

        try
        {
            if (!GpuOnizlemeHost.AygitAc(out aygit, out baglam))
            {
                Hata = true;
                Gunluk.Yaz("SRC yüzeyi: D3D11 aygıtı açılamadı");
                return;
            }
            while (!_dur)
            {
                // The mapping may not exist yet, so opening is retried every 250 ms.
                if (gorunum == null)
                {
                    try
                    {
                        harita = MemoryMappedFile.OpenExisting(
                            @"Local\SelvabexEngine.GpuPreview." + Ad, MemoryMappedFileRights.Read);
                        // The 64-byte view covers every offset read below; the last field starts
                        // at 56.
                        gorunum = harita.CreateViewAccessor(0, 64, MemoryMappedFileAccess.Read);
                    }
                    catch { gorunum?.Dispose(); harita?.Dispose(); gorunum = null; harita = null; Thread.Sleep(250); continue; }
                }
                if (gorunum.ReadUInt32(0) != 0x50474B49)
                { Thread.Sleep(50); continue; }

                // The identity joins the values at 28 (high half) and 20 (low half); any change
                // discards all textures and visuals and rebuilds them at the new size.
                ulong yeniKimlik = ((ulong)gorunum.ReadUInt32(28) << 32) | gorunum.ReadUInt32(20);
                if (yeniKimlik != kimlik)
                {
                    Birak();
                    kimlik = yeniKimlik;
                    sayaci = -1;
                    g = gorunum.ReadInt32(8); y = gorunum.ReadInt32(12);
                    // The three handles at 40, 48 and 56 are passed to DokulariAc, which fills
                    // dokular in the same order.
                    var mevcut = new[] { gorunum.ReadUInt64(40), gorunum.ReadUInt64(48), gorunum.ReadUInt64(56) };
                    if (g <= 0 || y <= 0 || !GpuOnizlemeHost.DokulariAc(ref aygit, ref baglam, mevcut, dokular) ||
                        !Kur(aygit, g, y, out zincir, out arka, out dcAygit, out hedef, out kok))
                    {
                        // Resetting the identity makes the next pass retry even if the header is
                        // unchanged, with a one-second wait between attempts.
                        Birak(); Thread.Sleep(1000); kimlik = ulong.MaxValue; continue;
                    }
                }
                // Yerleşim yalnız değiştiğinde bir kez uygulanır; her
                // karede değil.
                var yer = _yerlesim;
                if (!ReferenceEquals(yer, uygulanan))
                {
                    YerlesimUygula(yer, dcAygit, kok, zincir, g, y, gorseller);
                    uygulanan = yer;
                }

                // Reads the counter, then the index, then the counter again; if the counter moved,
                // the index may belong to another frame, so the pass is skipped. Example: 41 is
                // read, then index 2, then 42, so the loop waits 2 ms and tries again.
                long seq = gorunum.ReadInt64(32);
                int dokuSirasi = gorunum.ReadInt32(24);
                if (gorunum.ReadInt64(32) != seq || seq == sayaci
                    || dokuSirasi < 0 || dokuSirasi > 2 || dokular[dokuSirasi] == 0)
                { Thread.Sleep(2); continue; }
                sayaci = seq;

                // The copy stays on the GPU, and Flush submits it before Present reads the back
                // buffer.
                GpuOnizlemeHost.Cagir<GpuOnizlemeHost.CopyResourceF>(baglam, 47)(baglam, arka, dokular[dokuSirasi]);
                GpuOnizlemeHost.Cagir<GpuOnizlemeHost.FlushF>(baglam, 111)(baglam);
                // A negative Present result tears everything down and rebuilds it after 200 ms.
                if (GpuOnizlemeHost.Cagir<GpuOnizlemeHost.PresentF>(zincir, 8)(zincir, 1, 0) < 0)
                { Birak(); kimlik = ulong.MaxValue; Thread.Sleep(200); continue; }
                Interlocked.Increment(ref _sunulan);
                Thread.Sleep(2);
            }
        }
        catch (System.Exception e)
        {
            Hata = true;
            Gunluk.Yaz("SRC yüzeyi hata: " + e.Message);
        }
        finally
        {
            // Composition objects are released first, then the context and device, then the view
            // and mapping.
            Birak();
            GpuOnizlemeHost.Serbest(ref baglam);
            GpuOnizlemeHost.Serbest(ref aygit);
            gorunum?.Dispose();
            harita?.Dispose();
        }
    }

    /// <summary>
    /// Builds the chain device → DXGI device → adapter → factory, creates a g×y composition swap
    /// chain, a DirectComposition device, a target and a root visual, then fetches the back buffer
    /// and commits. Objects created before a failure stay in the out parameters, and the caller's
    /// Birak releases them.
    /// </summary>
    private unsafe bool Kur(nint aygit, int g, int y, out nint zincir, out nint arka,
        out nint dcAygit, out nint hedef, out nint kok)
    {
        zincir = arka = dcAygit = hedef = kok = 0;
        var iid = GpuOnizlemeHost.IID_DxgiDevice;
        nint adapter = 0, factory = 0;
        if (Marshal.QueryInterface(aygit, in iid, out nint dxgiAygit) < 0) return false;
        try
        {
            if (GpuOnizlemeHost.Cagir<GpuOnizlemeHost.GetAdapterF>(dxgiAygit, 7)(dxgiAygit, out adapter) < 0) return false;
            var fiid = GpuOnizlemeHost.IID_Factory2;
            if (GpuOnizlemeHost.Cagir<GpuOnizlemeHost.GetParentF>(adapter, 6)(adapter, &fiid, out factory) < 0) return false;
            // BGRA8; alfa yok sayılır, yüzey opak birleştirilir.
            var desc = new GpuOnizlemeHost.SwapChainDesc1
            {
                Width = (uint)g, Height = (uint)y, Format = 87u, SampleCount = 1,
                BufferUsage = 0x20, BufferCount = 2, Scaling = 0,
                SwapEffect = 3, AlphaMode = 3
            };
            var dcompIid = GpuOnizlemeHost.IID_DcompDevice;
            // topmost=1: yüzey pencere içeriğinin üstünde birleştirilir.
            if (GpuOnizlemeHost.Cagir<GpuOnizlemeHost.CreateSwapChainForCompositionF>(factory, 24)(factory, aygit, &desc, 0, out zincir) < 0 ||
                GpuOnizlemeHost.DCompositionCreateDevice(dxgiAygit, &dcompIid, out dcAygit) < 0 ||
                GpuOnizlemeHost.Cagir<GpuOnizlemeHost.CreateTargetForHwndF>(dcAygit, 6)(dcAygit, _hwnd, 1, out hedef) < 0 ||
                GpuOnizlemeHost.Cagir<GpuOnizlemeHost.CreateVisualF>(dcAygit, 7)(dcAygit, out kok) < 0)
            { Gunluk.Yaz("SRC yüzeyi: DirectComposition kurulamadı"); return false; }

            // The root visual is set on the target before the first commit.
            GpuOnizlemeHost.Cagir<GpuOnizlemeHost.SetPtrF>(hedef, 3)(hedef, kok);
            var iidT = GpuOnizlemeHost.IID_Texture2D;
            if (GpuOnizlemeHost.Cagir<GpuOnizlemeHost.GetBufferF>(zincir, 9)(zincir, 0, &iidT, out arka) < 0) return false;
            GpuOnizlemeHost.Cagir<GpuOnizlemeHost.CommitF>(dcAygit, 3)(dcAygit);
            return true;
        }
        finally
        {
            // The intermediate DXGI interfaces are released on both success and failure.
            GpuOnizlemeHost.Serbest(ref factory);
            GpuOnizlemeHost.Serbest(ref adapter);
            GpuOnizlemeHost.Serbest(ref dxgiAygit);
        }
    }

    /// <summary>
    /// Hucre is multiplied by the source width and height in YerlesimUygula, so it is a fraction of
    /// the frame; Tam is the destination rectangle and Kirpma the clip rectangle.
    /// </summary>
    public readonly record struct Kart(Rect Hucre, Rect Tam, Rect Kirpma);

    /// <summary>
    /// The loop compares layouts by reference, not with Ayni, so even an equal new instance is
    /// applied again.
    /// </summary>
    public sealed class Yerlesim
    {
        /// <summary>Kartlar öbür yerleşimdekilerle aynı mı.</summary>
        public bool Ayni(Yerlesim o)
            => o != null && Kartlar.AsSpan().SequenceEqual(o.Kartlar);
        /// <summary>Yerleştirilecek SRC kartları.</summary>
        public Kart[] Kartlar { get; init; } = System.Array.Empty<Kart>();
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AddVisualF(nint self, nint visual, int insertAbove, nint reference);

    /// <summary>Her kart için bir kırpma görseli ile bir içerik görseli tutar;
    /// fazlaları kaldırır, eksikleri oluşturur, ardından her kartın kırpma
    /// dikdörtgenini ve içeriğin ölçek/öteleme dönüşümünü ayarlayıp onaylar.</summary>
    private static unsafe void YerlesimUygula(Yerlesim yer, nint dc, nint kok, nint zincir,
        int g, int y, List<(nint Kirpma, nint Icerik)> gorseller)
    {
        // Surplus pairs are removed from the end, and each clip visual is detached from the root
        // before it is released.
        while (gorseller.Count > yer.Kartlar.Length)
        {
            var (kirpmaGorseli, icerikGorseli) = gorseller[^1];
            gorseller.RemoveAt(gorseller.Count - 1);
            GpuOnizlemeHost.Cagir<GpuOnizlemeHost.SetPtrF>(kok, 17)(kok, kirpmaGorseli);
            GpuOnizlemeHost.Serbest(ref icerikGorseli);
            GpuOnizlemeHost.Serbest(ref kirpmaGorseli);
        }
        // If creating a visual fails, the loop stops with fewer pairs than cards, and the
        // positioning loop below only covers the pairs that exist.
        while (gorseller.Count < yer.Kartlar.Length)
        {
            if (GpuOnizlemeHost.Cagir<GpuOnizlemeHost.CreateVisualF>(dc, 7)(dc, out nint kirpmaGorseli) < 0) break;
            if (GpuOnizlemeHost.Cagir<GpuOnizlemeHost.CreateVisualF>(dc, 7)(dc, out nint icerikGorseli) < 0) { GpuOnizlemeHost.Serbest(ref kirpmaGorseli); break; }
            GpuOnizlemeHost.Cagir<GpuOnizlemeHost.SetIntF>(icerikGorseli, 11)(icerikGorseli, 1);
            // Every content visual shows the same swap chain; only its transform differs.
            GpuOnizlemeHost.Cagir<GpuOnizlemeHost.SetPtrF>(icerikGorseli, 15)(icerikGorseli, zincir);
            GpuOnizlemeHost.Cagir<AddVisualF>(kirpmaGorseli, 16)(kirpmaGorseli, icerikGorseli, 0, 0);
            GpuOnizlemeHost.Cagir<AddVisualF>(kok, 16)(kok, kirpmaGorseli, 0, 0);
            gorseller.Add((kirpmaGorseli, icerikGorseli));
        }
        // These buffers are reused for each card and passed to the calls by pointer.
        float* kirpma = stackalloc float[4];
        float* affine = stackalloc float[6];
        for (int i = 0; i < gorseller.Count; i++)
        {
            var (hucre, tam, kirp) = yer.Kartlar[i];
            var (kirpmaGorseli, icerikGorseli) = gorseller[i];
            // left, top, right, bottom
            *kirpma = (float)kirp.Left; kirpma[1] = (float)kirp.Top; kirpma[2] = (float)kirp.Right; kirpma[3] = (float)kirp.Bottom;
            GpuOnizlemeHost.Cagir<GpuOnizlemeHost.SetPtrF>(kirpmaGorseli, 14)(kirpmaGorseli, (nint)kirpma);
            // Maps the cell's pixel size to the destination size. Example: g=1920, Width 0.5 gives
            // 960 px; Tam width 480 gives sx=0.5. A zero-size cell falls back to scale 1.
            double sx = hucre.Width > 0 ? tam.Width / (hucre.Width * g) : 1;
            double sy = hucre.Height > 0 ? tam.Height / (hucre.Height * y) : 1;
            *affine = (float)sx; affine[1] = 0; affine[2] = 0; affine[3] = (float)sy;
            // Moves the scaled cell origin onto Tam. Example: hucre.X=0.5, tam.X=100 gives
            // 100−0.5·1920·0.5 = −380.
            affine[4] = (float)(tam.X - hucre.X * g * sx); affine[5] = (float)(tam.Y - hucre.Y * y * sy);
            GpuOnizlemeHost.Cagir<GpuOnizlemeHost.SetPtrF>(icerikGorseli, 8)(icerikGorseli, (nint)affine);
        }
        // One commit applies all visual changes together.
        GpuOnizlemeHost.Cagir<GpuOnizlemeHost.CommitF>(dc, 3)(dc);
    }
}
