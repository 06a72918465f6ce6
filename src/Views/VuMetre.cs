/*
 * Draws two level bars, left and right, on a dark background, mapping each amplitude to a 0–1
 * ratio on a 60 dB scale. Setting Sol or Sag runs Degisti, which asks for a redraw only when the
 * new ratio differs from the last drawn one. OnRender records those ratios and paints both bars
 * with one cached gradient brush; Yatay lays the bars horizontally and Sonuk dims them.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CynoBex.Views;

/// <summary>
/// dB tabanlı ikili VU metre.
/// </summary>
public sealed class VuMetre : FrameworkElement
{
    /// <summary>
    /// Sol and Sag hold raw amplitudes, not ratios; the callback passes bar index 0 or 1 to
    /// Degisti.
    /// </summary>
    public static readonly DependencyProperty SolProperty =
        DependencyProperty.Register(nameof(Sol), typeof(double), typeof(VuMetre),
            new FrameworkPropertyMetadata(0.0, (d, e) => ((VuMetre)d).Degisti(0, (double)e.NewValue)));
    public static readonly DependencyProperty SagProperty =
        DependencyProperty.Register(nameof(Sag), typeof(double), typeof(VuMetre),
            new FrameworkPropertyMetadata(0.0, (d, e) => ((VuMetre)d).Degisti(1, (double)e.NewValue)));
    public static readonly DependencyProperty YatayProperty =
        DependencyProperty.Register(nameof(Yatay), typeof(bool), typeof(VuMetre),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty SonukProperty =
        DependencyProperty.Register(nameof(Sonuk), typeof(bool), typeof(VuMetre),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Brush Zemin = Dondur(new SolidColorBrush(Color.FromRgb(11, 13, 15)));
    /// <summary>
    /// Last drawn ratio per bar index; NaN never compares equal, so the first level change always
    /// forces a redraw.
    /// </summary>
    private readonly double[] _cizilenOran = { double.NaN, double.NaN };

    /// <summary>RMS genliği → 0–1 dB oranı. –60 dB altı 0.</summary>
    public static double Oran(double genlik) =>
        genlik <= 0 ? 0 : Math.Clamp((20 * Math.Log10(genlik) + 60) / 60, 0, 1);

    public double Sol { get => (double)GetValue(SolProperty); set => SetValue(SolProperty, value); }
    public double Sag { get => (double)GetValue(SagProperty); set => SetValue(SagProperty, value); }
    public bool Yatay { get => (bool)GetValue(YatayProperty); set => SetValue(YatayProperty, value); }
    public bool Sonuk { get => (bool)GetValue(SonukProperty); set => SetValue(SonukProperty, value); }

    private static Brush Dondur(Brush b) { b.Freeze(); return b; }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() =>
        new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(this);

    /// <summary>
    /// Level changes that leave the ratio unchanged are skipped, e.g. any amplitudes at or below
    /// 0.001 all map to 0.
    /// </summary>
    private void Degisti(int k, double v)
    {
        if (Oran(v) != _cizilenOran[k]) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Ratios are stored before the size check, so Degisti compares against current levels even
        // when nothing is drawn.
        _cizilenOran[0] = Oran(Sol);
        _cizilenOran[1] = Oran(Sag);
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        dc.DrawRectangle(Zemin, null, new Rect(0, 0, w, h));
        double soluk = Sonuk ? 0.45 : 1.0;
        // The 0.45 opacity wraps both bars, so this Push and the Pop below must stay paired.
        if (soluk < 1) dc.PushOpacity(soluk);
        // Tek doku fırçası: WPF çubuk başına yerel doku üretip siliyordu.
        var firca = Firca(Yatay ? w : h);
        Cubuk(dc, 0, _cizilenOran[0], w, h, firca);
        Cubuk(dc, 1, _cizilenOran[1], w, h, firca);
        if (soluk < 1) dc.Pop();
    }

    private double _fircaBoy = -1;

    /// <summary>
    /// The frozen brush is rebuilt only when the length or orientation changed since the last call.
    /// </summary>
    private Brush Firca(double boy)
    {
        if (_firca is not null && _fircaBoy == boy && _fircaYatay == Yatay) return _firca;
        // Absolute mapping stretches the gradient over the whole control length, so a bar at ratio
        // 0.5 shows only green and red appears only near full scale.
        LinearGradientBrush f = new() { MappingMode = BrushMappingMode.Absolute };
        if (Yatay) { f.StartPoint = new Point(0, 0); f.EndPoint = new Point(boy, 0); }
        else { f.StartPoint = new Point(0, boy); f.EndPoint = new Point(0, 0); }
        // On the 60 dB scale these stops sit near -27 dB, -12 dB, -5.4 dB and 0 dB.
        f.GradientStops.Add(new GradientStop(Color.FromRgb(4, 191, 106), 0.0));
        f.GradientStops.Add(new GradientStop(Color.FromRgb(4, 191, 106), 0.55));
        f.GradientStops.Add(new GradientStop(Color.FromRgb(232, 197, 58), 0.80));
        f.GradientStops.Add(new GradientStop(Color.FromRgb(240, 138, 36), 0.91));
        f.GradientStops.Add(new GradientStop(Color.FromRgb(224, 58, 46), 1.0));
        f.Freeze();
        _firca = f; _fircaBoy = boy; _fircaYatay = Yatay;
        return f;
    }

    private bool _fircaYatay;
    private Brush? _firca;

    /// <summary>
    /// Splits the cross axis into two halves with a 1-pixel gap: at width 21, cw is 10, bar 0
    /// starts at x=0 and bar 1 at x=11. Vertical bars grow up from the bottom edge.
    /// </summary>
    private void Cubuk(DrawingContext dc, int k, double o, double w, double h, Brush f)
    {
        if (o <= 0) return;
        if (!Yatay)
        {
            double cw = Math.Max(1, (w - 1) / 2);
            double x = k == 0 ? 0 : cw + 1;
            dc.DrawRectangle(f, null, new Rect(x, h * (1 - o), cw, h * o));
        }
        else
        {
            double ch = Math.Max(1, (h - 1) / 2);
            double y = k == 0 ? 0 : ch + 1;
            dc.DrawRectangle(f, null, new Rect(0, y, w * o, ch));
        }
    }
}
