/*
 * Two small bar controls that show a value between Min and Max and let the user set it by clicking
 * or dragging. DikeyCubuk draws a horizontal marker whose height follows the value, with Max at
 * the top. YatayCubuk draws either a fill from the left or a thin marker, with Max at the right.
 * Both clamp every value into the range and capture the mouse while the left button is held. They
 * raise Degisti only for pointer changes, not when Deger is set from code.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace CynoBex.Views;

// Dikey çubuk
public sealed class DikeyCubuk : FrameworkElement
{
    /// <summary>
    /// Also used as YatayCubuk's background.
    /// </summary>
    internal static readonly Brush KoyuZemin = Donmus(new SolidColorBrush(Color.FromRgb(11, 14, 16)));
    private static readonly Pen KenarKalem = Donmus(new Pen(Donmus(new SolidColorBrush(Color.FromRgb(43, 47, 51))), 1));

    private double _deger;
    public double Min { get; init; } = -1;
    public double Max { get; init; } = 1;
    public Color Renk { get; init; } = Colors.White;
    public event Action<double>? Degisti;

    public double Deger { get => _deger; set { _deger = Math.Clamp(value, Min, Max); InvalidateVisual(); } }

    public DikeyCubuk() { Width = 40; Height = 138; Cursor = System.Windows.Input.Cursors.SizeNS; }
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(this);

    private static T Donmus<T>(T f) where T : Freezable { f.Freeze(); return f; }

    private Brush? _renkFircasi;
    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(KoyuZemin, KenarKalem, new Rect(0, 0, ActualWidth, ActualHeight));
        // Example: Min -1, Max 1, value 0 and height 138 put the marker at y = 69.
        double y = ActualHeight - (_deger - Min) / (Max - Min) * ActualHeight;
        // The brush is created on first render and cached; Renk is init-only, so the cached brush
        // cannot go stale.
        dc.DrawRectangle(_renkFircasi ??= Donmus(new SolidColorBrush(Renk)), null, new Rect(ActualWidth * 0.12, y - 1, ActualWidth * 0.76, 2));
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    { CaptureMouse(); Tasi(e.GetPosition(this)); e.Handled = true; }
    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e) { if (IsMouseCaptured) Tasi(e.GetPosition(this)); }
    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e) => ReleaseMouseCapture();

    private void Tasi(Point p)
    {
        // Pointer position is clamped to the bar, and the top maps to Max: y = 0 gives Max and y =
        // ActualHeight gives Min.
        Deger = Min + (1 - Math.Clamp(p.Y / ActualHeight, 0, 1)) * (Max - Min);
        Degisti?.Invoke(_deger);
    }
}

public sealed class YatayCubuk : FrameworkElement
{
    private double _deger;
    public double Min { get; init; } = -1;
    public double Max { get; init; } = 1;
    public bool Dolgu { get; init; }   // true: soldan dolu çubuk; false: ince işaret çizgisi
    public event Action<double>? Degisti;

    public double Deger { get => _deger; set { _deger = Math.Clamp(value, Min, Max); InvalidateVisual(); } }

    public YatayCubuk() { Height = 20; Cursor = System.Windows.Input.Cursors.SizeWE; }
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(this);

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(DikeyCubuk.KoyuZemin, null, new Rect(0, 0, ActualWidth, ActualHeight));
        // Example: Min -1, Max 1 and value 0.5 on a 200-wide bar give x = 150.
        double x = (_deger - Min) / (Max - Min) * ActualWidth;
        if (Dolgu) dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, x, ActualHeight));
        else dc.DrawRectangle(Brushes.White, null, new Rect(x - 1, 2, 2, ActualHeight - 4));
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    { CaptureMouse(); Tasi(e.GetPosition(this)); e.Handled = true; }
    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e) { if (IsMouseCaptured) Tasi(e.GetPosition(this)); }
    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e) => ReleaseMouseCapture();

    private void Tasi(Point p)
    {
        // Pointer x is clamped to the bar before mapping, so dragging past either end stops at Min
        // or Max.
        Deger = Min + Math.Clamp(p.X / ActualWidth, 0, 1) * (Max - Min);
        Degisti?.Invoke(_deger);
    }
}
