/*
 * Turns a Slider with range 0–1 into a self-drawn timeline. The default template is replaced by
 * one transparent Border, so the whole area takes clicks and none of the stock visuals appear.
 * OnRender paints, in order: tick marks, track, progress fill, the marked in/out region, the
 * flags, then the playhead on top. Value, Giris, Cikis and Uyari all have AffectsRender metadata,
 * so a change to any of them redraws the control. Giris and Cikis use −1 to mean unset.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CynoBex.Views;

// Montaj / dönüştürme sihirbazının zaman çubuğu. Her iki yanda 6 px kenar boşluğu var.
// 0 sol kenara, 1 sağ kenara denk gelir. Çizimi kontrolün kendisi yapar.
public sealed class ZamanCubugu : Slider
{
    /// <summary>
    /// The horizontal mapping is Kenar + v * usable width, so 0 and 1 land this far from each edge.
    /// </summary>
    public const double Kenar = 6;

    // ── GİRİŞ / ÇIKIŞ (0–1 normalize, −1 = işaretsiz) ──
    public double Giris { get => (double)GetValue(GirisProperty); set => SetValue(GirisProperty, value); }
    public double Cikis { get => (double)GetValue(CikisProperty); set => SetValue(CikisProperty, value); }
    public bool Uyari { get => (bool)GetValue(UyariProperty); set => SetValue(UyariProperty, value); }

    public static readonly DependencyProperty GirisProperty =
        DependencyProperty.Register(nameof(Giris), typeof(double), typeof(ZamanCubugu),
            new FrameworkPropertyMetadata(-1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault
                | FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CikisProperty =
        DependencyProperty.Register(nameof(Cikis), typeof(double), typeof(ZamanCubugu),
            new FrameworkPropertyMetadata(-1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault
                | FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty UyariProperty =
        DependencyProperty.Register(nameof(Uyari), typeof(bool), typeof(ZamanCubugu),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault
                | FrameworkPropertyMetadataOptions.AffectsRender));

    // ── Fırça/kalem önbelleği: sabitler tek sefer oluşturulup donduruluyor ──
    private static readonly Brush Iz = Dondur(new SolidColorBrush(Color.FromRgb(42, 48, 54)));
    private static readonly Brush Dolu = Dondur(new SolidColorBrush(Color.FromRgb(216, 149, 73)));
    private static readonly Brush DoluUyari = Dondur(new SolidColorBrush(Color.FromRgb(224, 58, 46)));
    private static readonly Brush Bolge = Dondur(new SolidColorBrush(Color.FromArgb(85, 38, 184, 255)));
    private static readonly Brush GirisRenk = Dondur(new SolidColorBrush(Color.FromRgb(38, 184, 255)));
    private static readonly Brush CikisRenk = Dondur(new SolidColorBrush(Color.FromRgb(240, 160, 32)));
    private static readonly Brush Centik = Dondur(new SolidColorBrush(Color.FromRgb(74, 82, 90)));
    private static readonly Pen BasKalem = Dondur(new Pen(Brushes.White, 2.5));
    private static readonly Typeface Yazi = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
        FontWeights.Bold, FontStretches.Normal);

    /// <summary>
    /// Freezing makes the shared static brushes and pen read-only, which lets every instance and
    /// thread use them.
    /// </summary>
    private static T Dondur<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }

    /// <summary>
    /// Overriding Value's metadata here adds two-way default binding and a repaint on each value
    /// change.
    /// </summary>
    static ZamanCubugu()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ZamanCubugu),
            new FrameworkPropertyMetadata(typeof(ZamanCubugu)));
        // ── Value varsayılan olarak iki yönlü bağlanır ──
        ValueProperty.OverrideMetadata(typeof(ZamanCubugu),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault
                | FrameworkPropertyMetadataOptions.AffectsRender));
    }

    public ZamanCubugu()
    {
        // ── Değer aralığı [0,1] ──
        Minimum = 0;
        Maximum = 1;
        Focusable = false;
        Cursor = Cursors.Hand;
        // Şablon yalnız saydam bir Border; saydam arka plan sayesinde tüm alan
        // tıklamayı alır, çizim OnRender'da yapılır.
        Background = Brushes.Transparent;
        FrameworkElementFactory zemin = new(typeof(Border));
        zemin.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        // The template is built in code, so no resource dictionary is needed for the control to
        // render.
        Template = new ControlTemplate(typeof(ZamanCubugu)) { VisualTree = zemin };
        MinHeight = 26;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        // Usable width is at least 1, which keeps the mapping valid on very narrow controls; e.g.
        // width 212 gives w = 200, and v = 0.25 maps to 6 + 50 = 56.
        double w = Math.Max(1, ActualWidth - 2 * Kenar);
        double X(double v) => Kenar + Math.Clamp(v, 0, 1) * w;
        // Vertical centre line of the track; the track spans ±4 around it and the ticks start 6
        // below it.
        double satirM = Math.Round(ActualHeight / 2) + 2;

        // ── ÇENTİKLER: 0.1 aralıkla; 0, 0.5 ve 1'de daha uzun ──
        for (int i = 0; i <= 10; i++)
        {
            // A 1 px rectangle centred on the rounded x; indices 0, 5 and 10 (0, 0.5 and 1) get 5
            // px height, the rest 3 px.
            dc.DrawRectangle(Centik, null, new Rect(Math.Round(X(i / 10.0)) - 0.5, satirM + 6,
                1, i % 5 == 0 ? 5 : 3));
        }

        dc.DrawRoundedRectangle(Iz, null, new Rect(Kenar, satirM - 4, w, 8), 4, 4);
        double v = Math.Clamp(Value, 0, 1);
        // At zero no fill is drawn; otherwise the fill is at least 8 px wide so the 4 px corner
        // radii fit.
        if (v > 0)
        {
            dc.DrawRoundedRectangle(Uyari ? DoluUyari : Dolu, null,
                new Rect(Kenar, satirM - 4, Math.Max(8, X(v) - Kenar), 8), 4, 4);
        }

        double gx = Giris, cx = Cikis;
        bool gVar = gx >= 0, cVar = cx >= 0;
        // With only one end marked, the missing end falls back to 0 or 1; e.g. Giris 0.3 with
        // Cikis −1 shades 0.3 to 1.
        if (gVar || cVar)
        {
            // ── İŞARETLENMİŞ BÖLGE şeridi ──
            double px0 = X(gVar ? gx : 0), px1 = X(cVar ? cx : 1);
            // A reversed pair draws no strip, but each flag is still drawn at its own position.
            if (px1 > px0)
            {
                dc.DrawRectangle(Bolge, null, new Rect(px0, satirM - 7, px1 - px0, 14));
            }
        }
        // Giriş/çıkış bayrakları bölge şeridinden sonra çizilir.
        if (gVar) Bayrak(dc, X(gx), satirM, GirisRenk, "I", false);
        if (cVar) Bayrak(dc, X(cx), satirM, CikisRenk, "O", true);

        // ── OYNATMA BAŞI: dikey çizgi ve tepesinde yuvarlak ──
        double px = Math.Round(X(v));
        dc.DrawLine(BasKalem, new Point(px, satirM - 9), new Point(px, satirM + 9));
        dc.DrawEllipse(Brushes.White, null, new Point(px, satirM - 9), 3.5, 3.5);
    }

    /// <summary>
    /// Draws a 20 px stem centred on y, with a 12 px tab above the stem's top end; the tab is the
    /// letter's width plus 6.
    /// </summary>
    private void Bayrak(DrawingContext dc, double x, double y, Brush renk, string harf, bool sola)
    {
        // 3px sap ve üstünde harfli bayrakçık: Giriş sağa, Çıkış sola açılır.
        x = Math.Round(x);
        dc.DrawRectangle(renk, null, new Rect(x - 1.5, y - 10, 3, 20));
        FormattedText f = new(harf, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Yazi,
            9.5, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        double bayrakcikGenisligi = f.Width + 6;
        // A left-opening tab ends at the stem's right edge (x + 1.5); a right-opening tab starts
        // at the stem's left edge.
        double bayrakcikSol = sola ? x - bayrakcikGenisligi + 1.5 : x - 1.5;
        dc.DrawRoundedRectangle(renk, null,
            new Rect(bayrakcikSol, y - 10 - 12, bayrakcikGenisligi, 12), 2, 2);
        // The letter sits 3 px inside the tab and is centred vertically within its 12 px height.
        dc.DrawText(f, new Point(bayrakcikSol + 3, y - 10 - 12 + (12 - f.Height) / 2));
    }
}
