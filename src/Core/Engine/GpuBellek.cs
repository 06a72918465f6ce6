/*
 * Reports this process's current local video memory use, in MB, on the first DXGI adapter. It
 * calls COM methods through raw vtable slots. The first call creates a factory, takes adapter 0,
 * queries IDXGIAdapter3 and caches it; any failure makes that call and every later one return 0.
 */
using System.Runtime.InteropServices;

namespace CynoBex.Core.Engine;

public static class GpuBellek
{
    [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);
    // IDXGIFactory1 / IDXGIAdapter3 arayüz kimlikleri (dxgi.h).
    private static readonly Guid IidFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid IidAdapter3 = new("645967a4-1392-4310-a798-8053ce3e93fd");

    /// <summary>
    /// The adapter reference is cached for the life of the process and is never released here.
    /// </summary>
    private static IntPtr _adaptor;
    private static bool _denendi;

    /// <summary>Bu sürecin birincil GPU'daki yerel video belleği kullanımı (MB); ölçülemezse 0.</summary>
    public static unsafe double SurecMb()
    {
        try
        {
            if (!_denendi)
            {
                // Set before any work, so setup is attempted only once even if it fails.
                _denendi = true;
                var iid = IidFactory1;
                if (CreateDXGIFactory1(ref iid, out var fabrika) < 0) return 0;
                // The first pointer-sized field of a COM object points to its vtable.
                var vt = *(void***)fabrika;
                // IDXGIFactory1::EnumAdapters1 (12), ardından IUnknown::QueryInterface (0) ile IDXGIAdapter3.
                IntPtr adaptor1;
                int hr = ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)vt[12])(fabrika, 0, &adaptor1);
                Marshal.Release(fabrika);
                if (hr < 0) return 0;
                hr = Marshal.QueryInterface(adaptor1, IidAdapter3, out _adaptor);
                Marshal.Release(adaptor1);
                if (hr < 0) _adaptor = IntPtr.Zero;
            }
            if (_adaptor == IntPtr.Zero) return 0;
            // IDXGIAdapter3::QueryVideoMemoryInfo (14), düğüm 0, yerel bellek: Budget, CurrentUsage, …
            var bilgi = stackalloc ulong[4];
            var sorgu = (delegate* unmanaged[Stdcall]<IntPtr, uint, int, ulong*, int>)(*(void***)_adaptor)[14];
            // A negative HRESULT means failure and gives 0; otherwise bytes are converted to MB,
            // e.g. 524288000 / 1048576 = 500.0.
            return sorgu(_adaptor, 0, 0, bilgi) < 0 ? 0 : bilgi[1] / 1048576.0;
        }
        catch (DllNotFoundException) { return 0; }
        catch (EntryPointNotFoundException) { return 0; }
    }
}
