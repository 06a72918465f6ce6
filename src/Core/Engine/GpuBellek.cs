using System.Runtime.InteropServices;

namespace CynoBex.Core.Engine;

public static class GpuBellek
{
    [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);
    // IDXGIFactory1 / IDXGIAdapter3 arayüz kimlikleri (dxgi.h).
    private static readonly Guid IidFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid IidAdapter3 = new("645967a4-1392-4310-a798-8053ce3e93fd");

    private static IntPtr _adaptor;
    private static bool _denendi;
}
