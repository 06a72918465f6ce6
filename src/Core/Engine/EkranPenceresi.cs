/*
 * Locates the visible window of a given process whose title has a fixed prefix and contains
 * "[channel|", then sets its icon, position and z-order through user32 calls. UsteAlAsync polls
 * Bul until the window appears and then applies the changes. Ekranlar orders the monitors by the
 * digits in their device names. The icon handles are loaded once, lazily, and shared by every
 * window that receives them.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace CynoBex.Core.Engine;

/// <summary>
/// Ekran kanallarının "üstte kalma" mantığı: maximize etmek yerine her kanal
/// kendi ekranının üzerinde sınırsız tam ekran pencere olur. Böylece başka
/// uygulamaya geçince de görünür kalır.
/// </summary>
public static class EkranPenceresi
{
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc f, nint l);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int hh, uint f);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint h, uint m, nint w, nint l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint inst, string ad, uint tur, int cx, int cy, uint bayrak);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? ad);
    private delegate bool EnumProc(nint h, nint l);

    /// <summary>
    /// Combined with | in SetWindowPos calls; with NOMOVE and NOSIZE the x, y, w and h arguments
    /// are ignored and only the z-order changes.
    /// </summary>
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004,
        SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;
    private const uint WM_SETICON = 0x0080;
    private static readonly nint HWND_TOPMOST = -1, HWND_NOTOPMOST = -2;

    /// <summary>
    /// Ekranları aygıt adındaki numaraya (DISPLAYn) göre sıralar; numarası
    /// okunamayan ekranlar sona düşer.
    /// </summary>
    public static System.Windows.Forms.Screen[] Ekranlar() =>
        System.Windows.Forms.Screen.AllScreens
            .OrderBy(s => int.TryParse(new string(s.DeviceName.Where(char.IsDigit).ToArray()), out var n) ? n : 99)
            .ToArray();

    /// <summary>
    /// Returns the first matching window, or Zero if none matches. Enumeration stops as soon as the
    /// callback returns false.
    /// </summary>
    public static nint Bul(int pid, int kanal)
    {
        nint bulunan = nint.Zero;
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out uint p);
            // Windows of other processes and hidden windows are skipped; the pid is compared
            // against the unsigned value from the API.
            if (p != pid || !IsWindowVisible(h)) return true;
            var sb = new StringBuilder(256);
            // Only the first 255 characters of the title are read, so the channel tag must appear
            // within them.
            GetWindowText(h, sb, 256);
            var baslik = sb.ToString();
            // The '[' before the number keeps channels apart: for channel 2, "[2|" matches but
            // "[12|" does not.
            if (baslik.StartsWith("selvabex Ekran", StringComparison.OrdinalIgnoreCase)
                && baslik.Contains($"[{kanal}|"))
            { bulunan = h; return false; }
            return true;
        }, nint.Zero);
        return bulunan;
    }

    /// <summary>
    /// Pencereyi üstte tut. <paramref name="konum"/> verilirse o konuma/boyuta taşı.
    /// </summary>
    public static async Task<bool> UsteAlAsync(int pid, int kanal,
        bool enUst = true, bool oneGetir = false, System.Drawing.Rectangle? konum = null)
    {
        // 30 tries with 100 ms waits give the window roughly 3 s to appear; if it never does, the
        // method returns false without changing anything.
        for (int t = 0; t < 30; t++)
        {
            var h = Bul(pid, kanal);
            if (h != nint.Zero)
            {
                IkonVer(h);
                // Moves and resizes only when the rectangle has a positive size. NOZORDER leaves
                // stacking to the next call.
                if (konum is { Width: > 0, Height: > 0 } r)
                    SetWindowPos(h, nint.Zero, r.X, r.Y, r.Width, r.Height, SWP_NOZORDER | SWP_NOACTIVATE);
                // NOACTIVATE lets the window become topmost or non-topmost without taking focus
                // from the current application.
                SetWindowPos(h, enUst ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
                // Activation happens only in non-topmost mode: this call omits NOACTIVATE, and
                // SetForegroundWindow then gives the window focus.
                if (oneGetir && !enUst)
                {
                    // Normal pencere modunda pencereyi öne getirip odak ver.
                    SetWindowPos(h, nint.Zero, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                    SetForegroundWindow(h);
                }
                return true;
            }
            await Task.Delay(100);
        }
        return false;
    }

    /// <summary>
    /// Does nothing if no large icon could be loaded. The small slot falls back to the large
    /// handle. The messages are posted, so this does not wait on the window's thread.
    /// </summary>
    private static void IkonVer(nint h)
    {
        var (buyuk, kucuk) = _ikon.Value;
        if (buyuk == nint.Zero) return;
        PostMessage(h, WM_SETICON, 1, buyuk);
        PostMessage(h, WM_SETICON, 0, kucuk != nint.Zero ? kucuk : buyuk);
    }

    // --- Pencere simgesi: ekran penceresine uygulamanın simgesini ver.
    private static readonly Lazy<(nint buyuk, nint kucuk)> _ikon = new(() =>
    {
        // Runs once per process; GetModuleHandle(null) refers to the running executable's module.
        // Icons of 32 and 16 pixels are requested.
        var mod = GetModuleHandle(null);
        nint b = SimgeYukle(32, mod), k = SimgeYukle(16, mod);
        // The executable's associated icon is used only when the 32-pixel load failed; a 16-pixel
        // handle that did load is kept.
        if (b == nint.Zero)
        {
            var yol = Environment.ProcessPath;
            if (yol != null)
                try
                {
                    _yedek = System.Drawing.Icon.ExtractAssociatedIcon(yol);
                    b = _yedek?.Handle ?? nint.Zero; // exe simgesi
                }
                catch { /* simge yoksa sistemin kendi simgesi kalır */ }
        }
        return (b, k);
    });
    /// <summary>
    /// Holds the extracted Icon so the object that owns the posted handle stays reachable.
    /// </summary>
    private static System.Drawing.Icon? _yedek;
    private static nint SimgeYukle(int boy, nint mod) => LoadImage(mod, "#32512" /*IDI_APPLICATION*/, 1, boy, boy, 0);
}
