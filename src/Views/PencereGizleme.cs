using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace CynoBex.Views;

/// <summary>
/// Kapanan pencereyi animasyonsuz ve hemen gizler, odağı sahibine döndürür.
/// Ana pencereye uygulanmaz; her pencere yalnızca bir kez bağlanır.
/// </summary>
internal static class PencereGizleme
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    // ShowWindow(SW_HIDE = 0)
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

    /// <summary>
    /// The weak table marks hooked windows without keeping closed windows alive, so each window is
    /// hooked only once.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> _bagli = new();

    public static void Bagla(Window w)
    {
        if (w == null || w == Application.Current?.MainWindow || _bagli.TryGetValue(w, out _)) return;
        _bagli.Add(w, new object());

        w.Closing += (_, e) =>
        {
            // A close already cancelled by an earlier handler is left alone.
            if (e.Cancel) return;

            var h = new WindowInteropHelper(w).Handle;
            // With no native handle there is nothing to hide.
            if (h == IntPtr.Zero) return;

            w.ToolTip = null;                                           // açık ipucu kalmasın
            int devreDisi = 1; DwmSetWindowAttribute(h, 3, ref devreDisi, 4);   // DWMWA_TRANSITIONS_FORCEDISABLED: kapanış animasyonu olmasın
            // The owner is activated before hiding so focus does not jump to another application.
            if (w.IsActive) w.Owner?.Activate();                         // odak sahibe dönsün
            ShowWindow(h, 0);                                          // SW_HIDE: pencereyi hemen gizle
        };
    }
}
