/*
 * Keeps a borderless, transparent, non-activating window sitting exactly over a target element on
 * screen, showing content above it. Both the Istenen setter and the target's visibility changes go
 * through Guncelle, which shows the window only when it is requested and the target is visible,
 * attaching the target's window as owner the first time it is shown. Konumla does the placement
 * and is driven by the target's layout updates, the owner's move, resize and state changes, and
 * each show. It converts the target's corners from device pixels to WPF units and skips the update
 * when the rectangle has not changed.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace CynoBex.Views;

/// <summary>
/// Önizleme üst katmanı. Hedef öğenin ekrandaki konumunda ve boyutunda duran, sahibine bağlı şeffaf pencere.
/// </summary>
public sealed class OnizlemeUstKatmani : Window
{
    /// <summary>
    /// The element whose on-screen rectangle this window copies; it is fixed for the life of the
    /// window.
    /// </summary>
    private readonly FrameworkElement _hedef;
    /// <summary>
    /// Set once, on the first show where the target is inside a window; later shows reuse it.
    /// </summary>
    private Window? _sahip;
    private bool _istenen;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern nint GetWindowLongPtr(nint h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern nint SetWindowLongPtr(nint h, int i, nint v);

    /// <summary>
    /// The last rectangle applied, kept so that repeated layout passes that produce the same bounds
    /// do not reassign Left, Top, Width and Height.
    /// </summary>
    private Rect _son = Rect.Empty;

    /// <summary>etkilesimli = true → pencere fareyle kullanılabilir; değilse tıklamalar alttaki pencereye geçer.</summary>
    public OnizlemeUstKatmani(FrameworkElement hedef, UIElement icerik, bool etkilesimli = false)
    {
        _hedef = hedef;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = etkilesimli;       // etkilesimli → üzerinde çalışılır; değilse hit-test görünmez
        ResizeMode = ResizeMode.NoResize;
        Content = icerik;

        // WS_EX_NOACTIVATE + WS_EX_TOOLWINDOW (görev çubuğu/alt+tab gizli)  +  etkilesim yoksa TRANSPARENT (tıklama aşağıya geçsin)
        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The no-activate and tool-window bits are always added, and the transparent bit only
            // when the window is not interactive.
            long eklenen = 0x08000080 | (etkilesimli ? 0 : 0x20);
            // The current extended style is read first and OR-ed, so bits already set on the
            // window are kept.
            SetWindowLongPtr(h, -20, GetWindowLongPtr(h, -20) | (nint)eklenen);
        };

        // Konum: hedefin yerleşimi değiştikçe izlenir
        _hedef.LayoutUpdated += (_, _) => { if (_istenen) Konumla(); };
        _hedef.IsVisibleChanged += (_, _) => Guncelle();
    }

    /// <summary>Canlı görünürlük — hedef görünmüyorken pencere gösterilmez.</summary>
    public bool Istenen
    {
        get => _istenen;
        set { if (_istenen == value) return; _istenen = value; Guncelle(); }
    }

    private void Guncelle()
    {
        // Both conditions are needed, so a requested overlay stays hidden while its target is
        // collapsed or off screen.
        bool goster = _istenen && _hedef.IsVisible;
        if (goster)
        {
            if (_sahip == null)
            {
                // Returns null while the target is not yet in a window; the method then returns
                // without showing and tries again on the next call.
                var s = Window.GetWindow(_hedef);
                if (s != null)
                {
                    _sahip = s; Owner = s;
                    s.LocationChanged += (_, _) => Konumla();
                    s.SizeChanged += (_, _) => Konumla();
                    s.StateChanged += (_, _) => Konumla();
                }
            }
            if (_sahip == null) return;
            // Clearing the cached rectangle makes the following Konumla apply its bounds even if
            // they match those from before the window was hidden.
            if (!IsVisible) { _son = Rect.Empty; Show(); }
            Konumla();
        }
        else
        {
            if (IsVisible) Hide();
        }
    }

    private void Konumla()
    {
        if (!_istenen || !IsVisible || _sahip == null) return;
        // PointToScreen throws when the element is not connected to a presentation source, so
        // placement waits until it is.
        if (PresentationSource.FromVisual(_hedef) == null) return;     // henüz hazır değil
        var ustSol = _hedef.PointToScreen(new Point(0, 0));
        var altSag = _hedef.PointToScreen(new Point(_hedef.ActualWidth, _hedef.ActualHeight));
        // Uses this window's own source once it exists, and the target's source before that.
        var kaynak = PresentationSource.FromVisual(this) ?? PresentationSource.FromVisual(_hedef);
        // TransformFromDevice turns physical pixels into WPF units; at 150% scaling, screen point
        // (300,150) becomes (200,100).
        var m = kaynak?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        var a = m.Transform(ustSol);
        var b = m.Transform(altSag);
        var r = new Rect(a, b);
        if (r == _son) return;
        _son = r;
        Left = r.X; Top = r.Y;
        // A collapsed target of size zero still gives a 1×1 window.
        Width = Math.Max(1, r.Width);
        Height = Math.Max(1, r.Height);
    }
}
