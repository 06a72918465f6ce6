/*
 * Shows the newest frame that another process publishes through a named shared-memory block by
 * copying that GPU texture into a DirectComposition swap chain bound to a child window.
 * BuildWindowCore creates the child window and starts a background thread running Calis.
 * DestroyWindowCore sets _dur and joins that thread before destroying the window. Calis polls the
 * block header and rebuilds the shared textures and swap chain whenever the header's identity
 * changes. It also rescales when the window size or Yakinlik changes, and presents each new
 * sequence number.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace CynoBex.Views;

/// <summary>
/// GPU önizleme sunumu: motorun "Local\SelvabexEngine.GpuPreview.&lt;ad&gt;" halkasındaki en yeni
/// dokuyu kendi alt penceresindeki DirectComposition swap zincirine GPU içinde kopyalar (SrcYuzeyi'nin
/// tek görüntülük ikizi). Alt pencere "STATIC" sınıfındadır; tıklamalar WPF'e geçer. Statik üyeler
/// SrcYuzeyi'nin de kullandığı D3D11/DXGI/DirectComposition çağrılarıdır.
/// </summary>
public sealed class GpuOnizlemeHost : HwndHost
{
    /// <summary>
    /// The first 32 bits of the header must equal this before any other field is read; until then
    /// the loop waits 50 ms and retries.
    /// </summary>
    private const uint Sihir = 0x50474B49; // "IKGP"

    /// <summary>
    /// Suffix of the shared-memory name, also used in the thread name and in log lines.
    /// </summary>
    public string Ad { get; }
    /// <summary>
    /// Set only from the render thread, when the device cannot be created or an exception ends the
    /// loop; the shown code never clears it.
    /// </summary>
    public bool Hata { get; private set; }
    /// <summary>Bu yaşamda en az bir kare sunuldu mu.</summary>
    public bool Calisiyor => Interlocked.Read(ref _sunulan) > 0;
    /// <summary>Merkezden yakınlaştırma (1–4×); bir sonraki turda uygulanır.</summary>
    public double Yakinlik { get => _yakinlik; set => _yakinlik = Math.Clamp(value, 1, 4); }

    /// <summary>
    /// Read once per loop pass by the render thread without locking, so a change from the UI thread
    /// takes effect on the next pass. The setter clamps values, so 0.5 becomes 1 and 10 becomes 4.
    /// </summary>
    private double _yakinlik = 1;
    /// <summary>
    /// Count of successful presents, incremented with Interlocked on the render thread and read
    /// through Calisiyor.
    /// </summary>
    private long _sunulan;
    /// <summary>
    /// Child window handle, used by the render thread for sizing and as the DirectComposition
    /// target; zeroed after the thread has been asked to stop.
    /// </summary>
    private nint _hwnd;
    private Thread? _is;
    /// <summary>
    /// Volatile so that the loop condition sees the stop request written by DestroyWindowCore on
    /// another thread.
    /// </summary>
    private volatile bool _dur;

    public GpuOnizlemeHost(string ad) => Ad = ad;

    protected override HandleRef BuildWindowCore(HandleRef ust)
    {
        // WS_CHILD | WS_VISIBLE; a STATIC control without SS_NOTIFY is transparent to hit-testing.
        _hwnd = CreateWindowEx(0, "STATIC", "", 0x50000000, 0, 0, 1, 1, ust.Handle, 0, 0, 0);
        // Cleared before the thread starts, so a host whose window is rebuilt after
        // DestroyWindowCore runs its loop again.
        _dur = false;
        // As a background thread it cannot keep the process alive; the AboveNormal priority
        // favours its short sleep-and-present cycle.
        _is = new Thread(Calis) { IsBackground = true, Name = "selvabex önizleme sunumu " + Ad, Priority = ThreadPriority.AboveNormal };
        _is.Start();
        return new HandleRef(this, _hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        _dur = true;
        // The join is bounded to 1000 ms, so window destruction proceeds even if the thread has
        // not yet left its loop.
        _is?.Join(1000);
        DestroyWindow(hwnd.Handle);
        _hwnd = 0;
    }

    /// <summary>
    /// Render-thread body: every COM pointer is a local owned by this thread and released in the
    /// finally block, and the device and context outlive ring changes while the textures and swap
    /// chain do not.
    /// </summary>
    private void Calis()
    {
        // Sets the system timer resolution to 1 ms, so the Thread.Sleep(2) pauses below stay close
        // to 2 ms.
        timeBeginPeriod(1);
        nint aygit = 0, baglam = 0, zincir = 0, arka = 0, dcAygit = 0, hedef = 0, kok = 0;
        // One slot for each shared texture; the slot index read from the header selects an entry
        // here.
        var dokular = new nint[3];
        MemoryMappedFile? harita = null;
        MemoryMappedViewAccessor? gorunum = null;
        // ulong.MaxValue means no ring has been set up yet, so the first identity read normally
        // differs from it and triggers a full setup.
        ulong kimlik = ulong.MaxValue;
        // Last presented sequence number; reset to -1 for each new identity so the first frame
        // after setup is shown.
        long sayaci = -1;
        int g = 0, y = 0;
        (int G, int Y, double Z) uygulanan = default;

        // Releases everything tied to one ring identity while keeping the device and context;
        // clearing uygulanan forces Olcekle to run again on the next swap chain.
        void Birak()
        {
            for (int i = 0; i < 3; i++) Serbest(ref dokular[i]);
            Serbest(ref arka); Serbest(ref kok); Serbest(ref hedef); Serbest(ref zincir); Serbest(ref dcAygit);
            uygulanan = default;
        }

        try
        {
            // A failure to create the device is final: Hata is set and the thread exits without
            // ever polling the mapping.
            if (!AygitAc(out aygit, out baglam))
            {
                Hata = true;
                Gunluk.Yaz($"GPU önizleme {Ad}: D3D11 aygıtı açılamadı");
                return;
            }
            while (!_dur)
            {
                // The mapping is opened lazily and retried every 250 ms until the producer has
                // created it; only the first 64 header bytes are mapped, read-only.
                if (gorunum == null)
                {
                    try
                    {
                        harita = MemoryMappedFile.OpenExisting(@"Local\SelvabexEngine.GpuPreview." + Ad, MemoryMappedFileRights.Read);
                        gorunum = harita.CreateViewAccessor(0, 64, MemoryMappedFileAccess.Read);
                    }
                    catch { gorunum?.Dispose(); harita?.Dispose(); gorunum = null; harita = null; Thread.Sleep(250); continue; }
                }
                if (gorunum.ReadUInt32(0) != Sihir) { Thread.Sleep(50); continue; }

                // The identity combines the 32-bit values at offset 28 (high half) and offset 20
                // (low half); when it changes, every per-ring resource is rebuilt.
                ulong yeniKimlik = ((ulong)gorunum.ReadUInt32(28) << 32) | gorunum.ReadUInt32(20);
                if (yeniKimlik != kimlik)
                {
                    Birak();
                    kimlik = yeniKimlik;
                    sayaci = -1;
                    g = gorunum.ReadInt32(8); y = gorunum.ReadInt32(12);
                    // The three shared texture handles at offsets 40, 48 and 56, in slot order.
                    ulong[] mevcut = [gorunum.ReadUInt64(40), gorunum.ReadUInt64(48), gorunum.ReadUInt64(56)];
                    // Any failure releases partial state, waits one second and resets kimlik so
                    // that the next pass retries the whole setup. DokulariAc takes the device and
                    // context by ref because it may replace them.
                    if (g <= 0 || y <= 0 || !DokulariAc(ref aygit, ref baglam, mevcut, dokular) ||
                        !Kur(aygit, g, y, out zincir, out arka, out dcAygit, out hedef, out kok))
                    { Birak(); Thread.Sleep(1000); kimlik = ulong.MaxValue; continue; }
                }

                // Ölçek yalnız pencere boyu ya da yakınlık değişince yeniden ayarlanır.
                GetClientRect(_hwnd, out var r);
                // The client size and zoom are compared as a tuple with the last applied values; a
                // zero-width or zero-height client area is skipped.
                var olcu = (G: r.R - r.L, Y: r.B - r.T, Z: _yakinlik);
                if (olcu != uygulanan && olcu.G > 0 && olcu.Y > 0)
                {
                    Olcekle(dcAygit, kok, g, y, olcu.G, olcu.Y, olcu.Z);
                    uygulanan = olcu;
                }

                // The sequence at offset 32 is read before and after the slot index at offset 24;
                // if it changed in between, the index may belong to another frame, so the pass is
                // skipped. An unchanged sequence, a slot outside 0–2 or an unopened slot also only
                // sleeps 2 ms.
                long seq = gorunum.ReadInt64(32);
                int dokuSirasi = gorunum.ReadInt32(24);
                if (gorunum.ReadInt64(32) != seq || seq == sayaci || dokuSirasi < 0 || dokuSirasi > 2 || dokular[dokuSirasi] == 0)
                { Thread.Sleep(2); continue; }
                sayaci = seq;
                // Copies on the GPU from the chosen shared texture into the swap chain's back
                // buffer through context vtable slot 47, then flushes through slot 111.
                Cagir<CopyResourceF>(baglam, 47)(baglam, arka, dokular[dokuSirasi]);
                Cagir<FlushF>(baglam, 111)(baglam);
                // Presents with sync interval 1; a negative HRESULT drops all per-ring resources
                // and forces a full rebuild after 200 ms.
                if (Cagir<PresentF>(zincir, 8)(zincir, 1, 0) < 0)
                { Birak(); kimlik = ulong.MaxValue; Thread.Sleep(200); continue; }
                // Only a successful present counts toward Calisiyor.
                Interlocked.Increment(ref _sunulan);
                Thread.Sleep(2);
            }
        }
        catch (Exception e)
        {
            // Any exception ends the thread for good; the window stays up with nothing presented.
            Hata = true;
            Gunluk.Yaz($"GPU önizleme {Ad} hata: " + e.Message);
        }
        finally
        {
            // Per-ring resources are released first, then the context before the device, then the
            // view and the mapping.
            Birak();
            Serbest(ref baglam);
            Serbest(ref aygit);
            gorunum?.Dispose();
            harita?.Dispose();
        }
    }

    /// <summary>
    /// Builds the chain for one frame size: DXGI device, adapter, factory and composition swap
    /// chain, then a DirectComposition device, a target on _hwnd and a root visual whose content is
    /// the swap chain. Buffer 0 is fetched as the copy destination. All out values are zeroed
    /// first, so the caller's Birak can release whatever succeeded before a failure.
    /// </summary>
    private unsafe bool Kur(nint aygit, int g, int y, out nint zincir, out nint arka,
        out nint dcAygit, out nint hedef, out nint kok)
    {
        zincir = arka = dcAygit = hedef = kok = 0;
        var iid = IID_DxgiDevice;
        nint adapter = 0, factory = 0;
        if (Marshal.QueryInterface(aygit, in iid, out nint dxgiAygit) < 0) return false;
        try
        {
            var fiid = IID_Factory2;
            // Two buffers sized to the source frame, so the back buffer has the same dimensions as
            // the shared textures it receives.
            var desc = new SwapChainDesc1
            {
                Width = (uint)g, Height = (uint)y, Format = 87u, SampleCount = 1,
                BufferUsage = 0x20, BufferCount = 2, Scaling = 0, SwapEffect = 3, AlphaMode = 3
            };
            var dcompIid = IID_DcompDevice;
            var iidT = IID_Texture2D;
            // The || chain stops at the first failing step; objects already created stay in the
            // out parameters for the caller to release.
            if (Cagir<GetAdapterF>(dxgiAygit, 7)(dxgiAygit, out adapter) < 0 ||
                Cagir<GetParentF>(adapter, 6)(adapter, &fiid, out factory) < 0 ||
                Cagir<CreateSwapChainForCompositionF>(factory, 24)(factory, aygit, &desc, 0, out zincir) < 0 ||
                DCompositionCreateDevice(dxgiAygit, &dcompIid, out dcAygit) < 0 ||
                Cagir<CreateTargetForHwndF>(dcAygit, 6)(dcAygit, _hwnd, 1, out hedef) < 0 ||
                Cagir<CreateVisualF>(dcAygit, 7)(dcAygit, out kok) < 0 ||
                Cagir<GetBufferF>(zincir, 9)(zincir, 0, &iidT, out arka) < 0)
            { Gunluk.Yaz($"GPU önizleme {Ad}: DirectComposition kurulamadı"); return false; }
            Cagir<SetIntF>(kok, 11)(kok, 1);       // doğrusal ölçekleme
            Cagir<SetPtrF>(kok, 15)(kok, zincir);  // içerik = swap zinciri
            // Attaches the root visual to the window target; none of this is shown until Commit.
            Cagir<SetPtrF>(hedef, 3)(hedef, kok);
            Cagir<CommitF>(dcAygit, 3)(dcAygit);
            return true;
        }
        finally
        {
            // Only the intermediate objects are released here; the swap chain, back buffer and
            // composition objects go to the caller.
            Serbest(ref factory);
            Serbest(ref adapter);
            Serbest(ref dxgiAygit);
        }
    }

    /// <summary>Kareyi pencereye sığdırır; yakınlık merkezden büyütür, taşan kısmı alt pencere kırpar.</summary>
    private static unsafe void Olcekle(nint dc, nint kok, int g, int y, int pg, int py, double yakinlik)
    {
        // Scales each axis separately to fill the window, without keeping the aspect ratio,
        // multiplies by the zoom and recentres. Example: a 1920×1080 frame in a 960×540 window at
        // zoom 2 gives sx = sy = 1.0 and offsets (960 − 1920)/2 = −480 and (540 − 1080)/2 = −270,
        // so the middle quarter is shown.
        double sx = (double)pg / g * yakinlik, sy = (double)py / y * yakinlik;
        // Six floats in 3×2 matrix order (M11, M12, M21, M22, dx, dy), passed by pointer to the
        // visual's transform setter at slot 8.
        float* m = stackalloc float[6];
        m[0] = (float)sx; m[1] = 0; m[2] = 0; m[3] = (float)sy;
        m[4] = (float)((pg - g * sx) / 2); m[5] = (float)((py - y * sy) / 2);
        Cagir<SetPtrF>(kok, 8)(kok, (nint)m);
        Cagir<CommitF>(dc, 3)(dc);
    }

    // ---- D3D11 / DXGI / DirectComposition (SrcYuzeyi de kullanır) ----

    public static readonly Guid IID_DxgiDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    public static readonly Guid IID_Factory2 = new("50c83a1c-e072-4c48-87b0-3630fa36a6d0");
    public static readonly Guid IID_DcompDevice = new("c37ea93a-e7aa-450d-b16f-9746cb0407f3");
    public static readonly Guid IID_Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    /// <summary>
    /// Passed by pointer to swap chain creation, so the field order and sizes must match the native
    /// descriptor exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SwapChainDesc1
    {
        public uint Width, Height, Format;
        public int Stereo;
        public uint SampleCount, SampleQuality, BufferUsage, BufferCount, Scaling, SwapEffect, AlphaMode, Flags;
    }

    /// <summary>
    /// Each vtable delegate takes the COM object pointer as its explicit first argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void CopyResourceF(nint self, nint hedef, nint kaynak);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void FlushF(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int PresentF(nint self, uint esitleme, uint bayrak);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetAdapterF(nint self, out nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] public unsafe delegate int GetParentF(nint self, Guid* iid, out nint ust);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] public unsafe delegate int CreateSwapChainForCompositionF(nint self, nint aygit, SwapChainDesc1* desc, nint cikis, out nint zincir);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateTargetForHwndF(nint self, nint hwnd, int enUstte, out nint hedef);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CreateVisualF(nint self, out nint gorsel);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int SetPtrF(nint self, nint deger);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int SetIntF(nint self, int deger);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] public unsafe delegate int GetBufferF(nint self, uint sira, Guid* iid, out nint yuzey);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int CommitF(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private unsafe delegate int OpenSharedResourceF(nint self, nint tutamac, Guid* iid, out nint kaynak);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDeviceRemovedReasonF(nint self);

    [DllImport("winmm.dll")] public static extern uint timeBeginPeriod(uint ms);
    [DllImport("dcomp.dll")] public static extern unsafe int DCompositionCreateDevice(nint dxgiAygit, Guid* iid, out nint aygit);
    [DllImport("d3d11.dll")] private static extern int D3D11CreateDevice(nint adapter, int surucu, nint yazilim, uint bayrak,
        nint seviyeler, uint seviyeSayisi, uint sdk, out nint aygit, out int seviye, out nint baglam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateWindowEx(int exStil, string sinif, string ad, int stil,
        int x, int y, int gen, int yuk, nint ust, nint menu, nint ornek, nint param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint h, out RECT r);
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int L, T, R, B; }

    /// <summary>COM nesnesinin sanal tablosundaki <paramref name="sira"/>. yöntemi.</summary>
    public static unsafe T Cagir<T>(nint nesne, int sira) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>((*(nint**)nesne)[sira]);

    /// <summary>
    /// Releases one COM reference and zeroes the variable, so a second call, or a call on 0, does
    /// nothing.
    /// </summary>
    public static void Serbest(ref nint p)
    {
        if (p != 0) Marshal.Release(p);
        p = 0;
    }

    /// <summary>Donanım D3D11 aygıtı (BGRA desteğiyle) ve anlık bağlamı.</summary>
    public static bool AygitAc(out nint aygit, out nint baglam)
    {
        baglam = 0;
        // Returns false when the call fails or yields no device; a missing DLL or entry point
        // throws instead, and that exception is logged here.
        try { return D3D11CreateDevice(0, 1, 0, 0x20, 0, 0, 7, out aygit, out _, out baglam) >= 0 && aygit != 0; }
        catch (Exception e) { aygit = 0; Gunluk.Yaz("D3D11 yüklenemedi: " + e.Message); return false; }
    }

    /// <summary>Motorun paylaştığı üç dokuyu açar. Aygıt kaybolduysa aygıt ve bağlam yeniden kurulup
    /// bir kez daha denenir; başarısızlıkta açılanlar bırakılır.</summary>
    public static unsafe bool DokulariAc(ref nint aygit, ref nint baglam, ulong[] tutamaclar, nint[] dokular)
    {
        // Opens the slots in order and stops at the first zero handle or failed open; success
        // needs every slot filled. For example, if handle 2 fails on a healthy device, slots 0 and
        // 1 are released and false is returned. Only a removed device leads to recreating the
        // device and one more attempt.
        var iid = IID_Texture2D;
        for (int deneme = 0; deneme < 2; deneme++)
        {
            int i = 0;
            while (i < dokular.Length && tutamaclar[i] != 0
                   && Cagir<OpenSharedResourceF>(aygit, 28)(aygit, (nint)tutamaclar[i], &iid, out dokular[i]) >= 0) i++;
            if (i == dokular.Length) return true;
            for (int j = 0; j < dokular.Length; j++) Serbest(ref dokular[j]);
            if (Cagir<GetDeviceRemovedReasonF>(aygit, 39)(aygit) >= 0) return false;
            Serbest(ref baglam);
            Serbest(ref aygit);
            // The new device and context replace the caller's through ref, so later swap chains
            // are built on them.
            if (!AygitAc(out aygit, out baglam)) return false;
        }
        return false;
    }
}
