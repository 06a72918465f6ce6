/*
 * Shows one Girdi in a GirdiOnizlemePaneli inside a dark window whose content area starts at
 * 960x540 and is held at 16:9 during edge drags by a Win32 WM_SIZING hook added once the window
 * has loaded. Right-clicking the panel hands the Girdi to the static GirdiMenusu callback. For
 * Browser inputs the constructor hands over to Etkilesim, which turns mouse and keyboard events
 * into text commands sent through MixerMotoru.TarayiciOlayAsync; for every other type a single
 * click closes the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>
/// Tek bir girdinin büyük, yeniden boyutlandırılabilir önizlemesi.
/// Yeniden boyutlandırılırken WM_SIZING ile 16:9 oranı korunur.
/// </summary>
public sealed class BuyukOnizlemeWindow : Window
{
    /// <summary>
    /// Static, so one callback is shared by all preview windows; when it is null the right-click
    /// and menu-key paths only mark the event handled.
    /// </summary>
    public static Action<Girdi, UIElement?>? GirdiMenusu { get; set; }
    public Girdi Girdi { get; }
    /// <summary>
    /// Set in OraniKur from the loaded window size minus the panel size, then read by the sizing
    /// hook, so the 16:9 ratio applies to the panel rather than to the whole window.
    /// </summary>
    double _ekGen, _ekYuk;   // pencere çerçevesinin payı (DIP)

    public BuyukOnizlemeWindow(MixerMotoru m, Girdi g)
    {
        Girdi = g;
        Style = (Style)Application.Current.FindResource("KoyuPencere");
        Title = $"{Dil.T("buyuk_onizleme")}: {g.Numara} {g.Baslik}";
        Width = 960;
        Height = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = true;
        Background = Brushes.Black;

        var panel = new GirdiOnizlemePaneli(m, g);
        Content = panel;
        AutomationProperties.SetAutomationId(this, "buyukOnizleme");
        Loaded += (_, _) => OraniKur();
        panel.MouseRightButtonUp += (_, e) => { GirdiMenusu?.Invoke(g, panel); e.Handled = true; };
        if (g.Tur == GirdiTuru.Browser) { Etkilesim(m, g, panel); return; }
        bool basildi = false;
        // Only a first click arms closing; the second press of a double-click sets the flag false,
        // so a double-click leaves the window open.
        panel.MouseLeftButtonDown += (_, e) => basildi = e.ClickCount == 1;
        panel.MouseLeftButtonUp += (_, _) => { if (basildi) Close(); basildi = false; };
        MouseLeave += (_, _) => basildi = false;
        ToolTip = Dil.T("buyuk_onizleme_kapat");
    }

    // Gerçek pencere çerçevesini ölçer, içerik alanını 960x540 yapar ve
    // WM_SIZING sırasında içerik alanını 16:9 oranında tutar.
    void OraniKur()
    {
        if (PresentationSource.FromVisual(this) is not System.Windows.Interop.HwndSource hs) return;
        // Only the horizontal device scale is read, and it is applied to both axes when converting
        // frame sizes to physical pixels.
        double olcek = hs.CompositionTarget.TransformToDevice.M11;
        var panel = (FrameworkElement)Content!;
        _ekGen = Math.Max(0, ActualWidth - panel.ActualWidth);
        _ekYuk = Math.Max(0, ActualHeight - panel.ActualHeight);
        Width = 960 + _ekGen;
        Height = 540 + _ekYuk;
        hs.AddHook(BoyutlandirmaKancasi);

        // wParam = sürüklenen kenar (1=sol 2=sağ 3=üst 4=sol üst 5=sağ üst 6=alt 7=sol alt 8=sağ alt),
        // lParam = pencere dikdörtgeni (fiziksel piksel).
        nint BoyutlandirmaKancasi(nint h, int msg, nint w, nint l, ref bool islendi)
        {
            if (msg != 0x0214) return 0;
            var r = Marshal.PtrToStructure<RECT>(l);
            // Trace: at scale 1.5 with a 16x39 DIP frame, ekG is 24 and ekY 58.5; dragging the
            // right edge to a 1000 px wide rectangle gives gen 976 and yuk 549, so the bottom
            // becomes top plus round(607.5) = 608.
            double ekG = _ekGen * olcek, ekY = _ekYuk * olcek;
            int kenar = w.ToInt32();
            double gen = r.R - r.L - ekG, yuk = r.B - r.T - ekY;
            // Only a pure top or bottom drag lets height decide; side and corner drags let width
            // decide and derive the height.
            if (kenar == 3 || kenar == 6) gen = yuk * 16.0 / 9.0; else yuk = gen * 9.0 / 16.0;
            // Left-side edges keep the right side fixed and move the left; the others keep the
            // left fixed. Top versus bottom works the same way below.
            if (kenar is 1 or 4 or 7) r.L = r.R - (int)Math.Round(gen + ekG);
            else r.R = r.L + (int)Math.Round(gen + ekG);
            if (kenar is 3 or 4 or 5) r.T = r.B - (int)Math.Round(yuk + ekY);
            else r.B = r.T + (int)Math.Round(yuk + ekY);
            // The adjusted rectangle is written back into the message buffer, and handling it with
            // a return of 1 makes Windows use it.
            Marshal.StructureToPtr(r, l, false);
            islendi = true;
            return 1;
        }
    }
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }

    /// <summary>Tarayıcı girdisinde fare ve klavye olaylarını girdiye iletir.</summary>
    void Etkilesim(MixerMotoru m, Girdi g, GirdiOnizlemePaneli panel)
    {
        Title += " — " + Dil.T("tarayici_etkilesim_ipucu");
        Focusable = true;                               // klavye olaylarını alabilmek için
        DateTime sonHareket = DateTime.MinValue;

        // Returns false, leaving the event unforwarded and unhandled, when mouse passthrough is
        // off for this Girdi or the panel gives no normalized point; otherwise converts that point
        // to browser pixels through TarayiciPikseli.
        bool Koordinat(MouseEventArgs e, out int x, out int y)
        {
            x = y = 0;
            if (!g.TarayiciFare || panel.Normallestir(e) is not Point p) return false;
            (x, y) = m.TarayiciPikseli(g, p.X, p.Y);
            return true;
        }
        panel.PreviewMouseMove += (_, e) =>
        {
            // Moves closer than 30 ms apart are dropped, so at most about 33 move messages go out
            // per second.
            if ((DateTime.UtcNow - sonHareket).TotalMilliseconds < 30 || !Koordinat(e, out int x, out int y)) return;
            sonHareket = DateTime.UtcNow;
            m.TarayiciOlayAsync(g, $"MOUSE MOVE {x} {y} 0 0 {DegistiriciBayraklari(e)}");
        };
        panel.PreviewMouseDown += (_, e) =>
        {
            Focus();
            // The right button stays local so MouseRightButtonUp can still open the Girdi menu.
            if (e.ChangedButton == MouseButton.Right) return;
            if (!Koordinat(e, out int x, out int y)) return;
            m.TarayiciOlayAsync(g, $"MOUSE DOWN {x} {y} {Dugme(e.ChangedButton)} {Math.Max(1, e.ClickCount)} {DegistiriciBayraklari(e)}");
            e.Handled = true;
        };
        panel.PreviewMouseUp += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Right) return;
            if (!Koordinat(e, out int x, out int y)) return;
            m.TarayiciOlayAsync(g, $"MOUSE UP {x} {y} {Dugme(e.ChangedButton)} 1 {DegistiriciBayraklari(e)}");
            m.TarayiciCssPlanla(g);
            e.Handled = true;
        };
        panel.PreviewMouseWheel += (_, e) =>
        {
            if (!Koordinat(e, out int x, out int y)) return;
            m.TarayiciOlayAsync(g, $"WHEEL {x} {y} 0 {e.Delta} {DegistiriciBayraklari(null)}");
            e.Handled = true;
        };
        panel.MouseLeave += (_, _) => { if (g.TarayiciFare) m.TarayiciOlayAsync(g, "MOUSE LEAVE 0 0 0 0 0"); };

        // Menü tuşu veya Shift+F10 girdi menüsünü açar; diğer tuşlar tarayıcıya iletilir.
        PreviewKeyDown += (_, e) =>
        {
            if (!g.TarayiciKlavye) return;
            var k = e.Key == Key.System ? e.SystemKey : e.Key;
            if (k == Key.Apps || (k == Key.F10 && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))) { GirdiMenusu?.Invoke(g, panel); e.Handled = true; return; }
            m.TarayiciOlayAsync(g, $"KEY DOWN {KeyInterop.VirtualKeyFromKey(k)} 0 {DegistiriciBayraklari(null)}");
            // Only Tab, the keys from PageUp to Down and F1 to F12 are marked handled here, so the
            // window does not act on them itself; other keys stay unhandled so text input still
            // fires and sends KEY CHAR.
            e.Handled = k == Key.Tab || (k >= Key.PageUp && k <= Key.Down) || (k >= Key.F1 && k <= Key.F12);
        };
        PreviewKeyUp += (_, e) =>
        {
            if (!g.TarayiciKlavye) return;
            var k = e.Key == Key.System ? e.SystemKey : e.Key;
            if (k == Key.Apps || (k == Key.F10 && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))) { e.Handled = true; return; }
            m.TarayiciOlayAsync(g, $"KEY UP {KeyInterop.VirtualKeyFromKey(k)} 0 {DegistiriciBayraklari(null)}");
            e.Handled = true;
        };
        TextCompositionManager.AddPreviewTextInputHandler(this, (_, e) =>
        {
            if (!g.TarayiciKlavye) return;
            string s = e.Text;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Each UTF-16 unit is sent separately by its numeric code, so a surrogate pair
                // becomes two KEY CHAR messages.
                m.TarayiciOlayAsync(g, $"KEY CHAR {(int)ch} 0 {DegistiriciBayraklari(null)}");
            }
            e.Handled = true;
        });
        Loaded += (_, _) => Focus();
    }

    /// <summary>Değiştirici bayrakları (2=Shift 4=Ctrl 8=Alt) + basılı düğme bayrakları (16=sol 32=orta 64=sağ).</summary>
    static int DegistiriciBayraklari(MouseEventArgs? e = null)
    {
        // Example: Ctrl held while dragging with the left button gives 4 | 16 = 20.
        int s = 0;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) s |= 2;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) s |= 4;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) s |= 8;
        if (e is not null)
        {
            if (e.LeftButton == MouseButtonState.Pressed) s |= 16;
            if (e.MiddleButton == MouseButtonState.Pressed) s |= 32;
            if (e.RightButton == MouseButtonState.Pressed) s |= 64;
        }
        return s;
    }
    /// <summary>Değişen düğme: 1=orta, diğerleri 0.</summary>
    static int Dugme(MouseButton b) => b == MouseButton.Middle ? 1 : 0;
}
