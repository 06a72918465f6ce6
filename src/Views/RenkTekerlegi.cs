/*
 * Draws a hue ring around a dark disc with a movable dot, and converts between the dot position
 * and three R, G, B offsets that sum to zero. The dot is a point inside the unit circle with y
 * pointing up. Dragging sets it through Tasi and raises Degisti, while setting Nokta from code
 * only redraws. Kayma turns a dot into offsets scaled by olcek, and Noktaya maps offsets back,
 * clamping the result to the unit circle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace CynoBex.Views;

// Renk tekerleği (ton halkası + nokta)
public sealed class RenkTekerlegi : FrameworkElement
{
    private static readonly Brush TekerZemin = Donmus(new SolidColorBrush(Color.FromRgb(27, 30, 33)));
    private static readonly Pen InceKalem = Donmus(new Pen(Donmus(new SolidColorBrush(Color.FromArgb(160, 255, 255, 255))), 1));
    private static readonly Pen NoktaKalem = Donmus(new Pen(Brushes.White, 2.5));
    private Point _nokta;
    public event Action<Point>? Degisti;
    public Point Nokta { get => _nokta; set { _nokta = value; InvalidateVisual(); } }

    public RenkTekerlegi()
    {
        Width = Height = 140;
        Cursor = System.Windows.Input.Cursors.Hand;
        Focusable = false;
    }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(this);

    private static T Donmus<T>(T f) where T : Freezable { f.Freeze(); return f; }

    // Ton halkası — önbellekte tutulur, yalnız boyut değişince yeniden kurulur
    private DrawingGroup? _halka;
    private double _halkaW = -1, _halkaH = -1;
    private DrawingGroup HalkaKur(Point m, double r)
    {
        Point P(double a, double rr) => new(m.X + rr * Math.Cos(a), m.Y - rr * Math.Sin(a));
        var dg = new DrawingGroup();
        for (int d = 0; d < 360; d += 2)
        {
            // Each segment spans 2.5 degrees while the loop steps by 2, so neighbours overlap by
            // half a degree and leave no gaps.
            double a0 = d * Math.PI / 180, a1 = (d + 2.5) * Math.PI / 180;
            var renk = TonRengi(d - 90);   // 0 derece = yukarı = kırmızı
            var geo = new StreamGeometry();
            using (var c = geo.Open())
            {
                c.BeginFigure(P(a0, r * 0.8), isFilled: true, isClosed: true);
                c.LineTo(P(a0, r), false, false);
                c.LineTo(P(a1, r), false, false);
                c.LineTo(P(a1, r * 0.8), false, false);
            }
            geo.Freeze();
            dg.Children.Add(new GeometryDrawing(Donmus(new SolidColorBrush(renk)), null, geo));
        }
        dg.Freeze();
        return dg;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        double r = Math.Min(w, h) / 2 - 1;
        var m = new Point(w / 2, h / 2);
        dc.DrawEllipse(TekerZemin, null, m, r, r);

        // The ring is rebuilt only when the size differs from the one it was built for; the
        // initial -1 values force the first build.
        if (_halka == null || w != _halkaW || h != _halkaH) { _halka = HalkaKur(m, r); _halkaW = w; _halkaH = h; }
        dc.DrawDrawing(_halka);

        // Eksenler + nokta
        dc.DrawLine(InceKalem, new Point(m.X - r * 0.8, m.Y), new Point(m.X + r * 0.8, m.Y));
        dc.DrawLine(InceKalem, new Point(m.X, m.Y - r * 0.8), new Point(m.X, m.Y + r * 0.8));
        // Maps the unit-circle dot to pixels with y flipped; the 0.78 factor matches the radius
        // Tasi divides by, so the clicked spot and the drawn dot line up.
        var p = new Point(m.X + _nokta.X * r * 0.78, m.Y - _nokta.Y * r * 0.78);
        dc.DrawEllipse(null, NoktaKalem, p, 8, 8);
    }

    public static Color TonRengi(double derece)
    {
        // Hue wraps into 0..360 and is split into six 60-degree sectors. Example: -90 becomes 270,
        // h = 4.5, x = 0.5, giving (0.5, 0, 1), that is RGB 127, 0, 255.
        double h = ((derece % 360) + 360) % 360 / 60.0;
        double x = 1 - Math.Abs(h % 2 - 1);
        var (r, g, b) = h < 1 ? (1.0, x, 0.0) : h < 2 ? (x, 1.0, 0.0) : h < 3 ? (0.0, 1.0, x) : h < 4 ? (0.0, x, 1.0) : h < 5 ? (x, 0.0, 1.0) : (1.0, 0.0, x);
        return Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    { CaptureMouse(); Tasi(e.GetPosition(this)); e.Handled = true; }
    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e) { if (IsMouseCaptured) Tasi(e.GetPosition(this)); }
    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e) => ReleaseMouseCapture();

    private void Tasi(Point p)
    {
        double r = Math.Min(ActualWidth, ActualHeight) / 2 * 0.78;
        double x = (p.X - ActualWidth / 2) / r;
        double y = -(p.Y - ActualHeight / 2) / r;
        double len = Math.Sqrt(x * x + y * y);
        // Points outside the circle are pulled back onto its edge. Example on a 140 by 140 wheel:
        // r = 54.6, and a click at (140, 70) gives x ≈ 1.28, y = 0, normalised to (1, 0).
        if (len > 1) { x /= len; y /= len; }
        Nokta = new Point(x, y);
        Degisti?.Invoke(Nokta);
    }

    // Noktadan 3 renk kaydırması (R, G, B); olcek kullanıcı ölçeği
    public static double[] Kayma(Point n, double olcek)
    {
        // Rotating by -90 degrees makes the top of the wheel (0, 1) give aci = 0, so ex = mag and
        // ey = 0, yielding R = 2/3 and G = B = -1/3 of mag: up means more red, as on the ring.
        double aci = Math.Atan2(n.Y, n.X) - Math.PI / 2;
        double mag = Math.Sqrt(n.X * n.X + n.Y * n.Y) * olcek;
        double ex = mag * Math.Cos(aci), ey = mag * Math.Sin(aci);
        // Toplamı sıfır olan R, G, B ofsetleri
        return [2 * ex / 3, -ex / 3 + ey / Math.Sqrt(3), -ex / 3 - ey / Math.Sqrt(3)];
    }

    // Kayma'nın tersi: R, G, B ofsetlerinden nokta
    public static Point Noktaya(double r, double g, double b, double olcek)
    {
        double m = (r + g + b) / 3;
        r -= m; g -= m; b -= m;
        // Removing the mean first makes any common shift irrelevant; with R = 2/3 and G = B = -1/3
        // this gives ex = 1 and ey = 0, undoing Kayma.
        double ex = r - (g + b) / 2, ey = (g - b) * Math.Sqrt(3) / 2;
        double mag = Math.Sqrt(ex * ex + ey * ey) / olcek;
        double aci = Math.Atan2(ey, ex) + Math.PI / 2;
        mag = Math.Min(1, mag);
        return new Point(mag * Math.Cos(aci), mag * Math.Sin(aci));
    }
}
