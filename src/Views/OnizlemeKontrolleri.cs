/*
 * Shows template drawer items with a preview image found beside the template file, and a panel
 * that displays a live preview of one input with safe-area or grid lines and optional scope
 * images. On Loaded the panel asks the mixer engine to open the input's preview. With the returned
 * path it builds an OnizlemeKaynagi and then either hosts a GpuOnizlemeHost or copies each new
 * bitmap into an Image. Yerlestir fits a 16:9 area into the control, splitting the width with the
 * scopes when a "Preview" scope is chosen, and then redraws the guide lines. A 200 ms timer
 * redraws the scopes while a scope type is set, and Unloaded closes everything in reverse order.
 * Pixel picking and sampling lock the last bitmap and undo premultiplied alpha.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using CynoBex.Core.Engine;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>Şablon çekmecesindeki bir öğe: önizleme görseli + dosya adı.</summary>
public sealed class SablonOgesi
{
    /// <summary>Önizleme görseli, varsa.</summary>
    public ImageSource? Resim { get; init; }

    public string Simge => "\uE8D2";
    /// <summary>
    /// The icon is shown only when no preview image could be loaded, so the card falls back to the
    /// glyph.
    /// </summary>
    public Visibility SimgeGorunur => Resim is null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Returns Ad, so any control that shows the item as text shows its name.
    /// </summary>
    public override string ToString() => Ad;

    /// <summary>
    /// Tries the candidates in order and keeps the first that loads, e.g. for "a/b.tpl": "a/b.png",
    /// then "a/b.jpg", then "a/onizleme.png"; if none loads, Resim stays null.
    /// </summary>
    public static SablonOgesi Olustur(string dosya, string ad)
    {
        ImageSource? kaynak = null;
        foreach (var aday in new[]
        {
            System.IO.Path.ChangeExtension(dosya, ".png"),
            System.IO.Path.ChangeExtension(dosya, ".jpg"),
            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dosya) ?? "", "onizleme.png"),
        })
        {
            // An exception from any candidate is swallowed and the next candidate is tried.
            try
            {
                if (!System.IO.File.Exists(aday)) continue;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(aday);
                // Decodes at 320 pixels wide to keep memory small; with only the width set, the
                // height follows the image's aspect ratio.
                bmp.DecodePixelWidth = 320;
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // Freezing makes the bitmap read-only so it can be shared with any thread.
                bmp.Freeze();
                kaynak = bmp;
                break;
            }
            catch
            {
                // Bozuk görsel kartı da yazmasın; simge yeterli.
            }
        }
        return new SablonOgesi { Dosya = dosya, Ad = ad, Resim = kaynak };
    }

    public string Dosya { get; init; } = "";
    public string Ad { get; init; } = "";
}

/// <summary>
/// Bir girdinin canlı önizlemesi + güvenli alan/kapsam üst katmanı.
/// Önizleme alanı pencereye sığan 16:9 dikdörtgendir.
/// </summary>
public sealed class GirdiOnizlemePaneli : Border
{
    /// <summary>
    /// These names must match the case labels in GuvenliAlanCiz exactly; "None" turns the lines
    /// off.
    /// </summary>
    public static readonly string[] GuvenliAlanlar =
        ["None", "SMPTE/EBU", "SMPTE/EBU with 4:3", "90% / 80%", "90% / 80% with 4:3",
         "GRID 3", "GRID 4", "GRID 8 16:9", "GRID 16", "GRID 32", "Square 1:1", "Vertical 9:16"];

    /// <summary>
    /// Yerlestir reads these names only by "None" and by whether they contain "Preview", which
    /// decides the side-by-side layout.
    /// </summary>
    public static readonly string[] Kapsamlar =
        ["None", "Waveform RGB + Preview", "Waveform RGB", "Waveform Y + Preview", "Waveform Y",
         "Parade RGB + Preview", "Parade RGB", "Vectorscope + Preview", "Vectorscope",
         "Vectorscope + Waveform Y", "Vectorscope + Waveform Y + Preview"];

    /// <summary>
    /// One fully transparent pixel, used as the Image source in GPU mode so the Image still
    /// stretches over the area and has a non-zero size for Normallestir and the click handler.
    /// </summary>
    static readonly BitmapSource Seffaf = BitmapSource.Create(
        1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);

    readonly MixerMotoru _m;
    readonly Girdi _g;
    /// <summary>Görüntü + çizgi katmanı.</summary>
    readonly UiaKap _alan;
    readonly Image _resim;
    readonly Canvas _cizgi;

    /// <summary>Dalga/parade/vectorscope; iki görsel yan yana gösterilebilir.</summary>
    readonly Grid _kapsamKabi;
    readonly Image _kapsam1, _kapsam2;
    /// <summary>
    /// Shared by _alan and _ustCizgi so one zoom value scales both the image and the overlay lines.
    /// </summary>
    readonly ScaleTransform _olcek;
    readonly DispatcherTimer _kapsamZaman;

    OnizlemeKaynagi? _kaynak;
    GpuOnizlemeHost? _sunum;
    /// <summary>GPU sunumunun barındırıldığı kap.</summary>
    readonly Border _sunumKabi;
    OnizlemeUstKatmani? _ust;
    readonly Canvas _ustCizgi;
    /// <summary>
    /// Set before the first await in AcAsync so a second Loaded cannot open twice; KapatAsync
    /// clears it, which AcAsync checks after its await.
    /// </summary>
    bool _acik;
    string _guvenli = "None";
    string _kapsamTur = "None";
    bool _vektorYakin;
    /// <summary>
    /// One-shot callback; the next click on the image consumes it.
    /// </summary>
    Action<Color>? _renkSecici;
    readonly KapsamCizici _cizici = new();

    public GirdiOnizlemePaneli(MixerMotoru m, Girdi g)
    {
        _m = m; _g = g;
        Background = System.Windows.Media.Brushes.Black;
        ClipToBounds = true;

        _resim = new Image { Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(_resim, BitmapScalingMode.HighQuality);
        _cizgi = new Canvas { IsHitTestVisible = false };
        _alan = new UiaKap();
        _alan.Children.Add(_resim);
        _alan.Children.Add(_cizgi);
        _olcek = new ScaleTransform(1, 1);
        _alan.RenderTransformOrigin = new Point(0.5, 0.5);
        _alan.RenderTransform = _olcek;
        _kapsamKabi = new Grid { Visibility = Visibility.Collapsed };
        _kapsamKabi.ColumnDefinitions.Add(new ColumnDefinition());
        _kapsamKabi.ColumnDefinitions.Add(new ColumnDefinition());
        _kapsam1 = new Image { Stretch = Stretch.Fill };
        _kapsam2 = new Image { Stretch = Stretch.Fill };
        Grid.SetColumn(_kapsam2, 1);
        _kapsamKabi.Children.Add(_kapsam1);
        _kapsamKabi.Children.Add(_kapsam2);

        // Children stack in order: preview area at the bottom, GPU host above it, scopes on top.
        // The GPU host ignores hit tests so clicks still reach _resim.
        var kok = new Grid();
        kok.Children.Add(_alan);
        _sunumKabi = new Border { IsHitTestVisible = false };
        kok.Children.Add(_sunumKabi);
        kok.Children.Add(_kapsamKabi);
        // Not added to kok; AcAsync places it inside the GPU overlay's grid.
        _ustCizgi = new Canvas { IsHitTestVisible = false };
        _ustCizgi.RenderTransformOrigin = new Point(0.5, 0.5);
        _ustCizgi.RenderTransform = _olcek;
        Child = kok;

        AutomationProperties.SetAutomationId(_resim, "onizlemeResim");
        AutomationProperties.SetAutomationId(_alan, "onizlemeAlan");

        SizeChanged += (_, _) => Yerlestir();
        // The window hookup runs before opening, once the control has a window.
        Loaded += async (_, _) =>
        {
            PencereGizleme.Bagla(Window.GetWindow(this));
            await AcAsync();
        };
        Unloaded += async (_, _) => await KapatAsync();

        // This DispatcherTimer constructor starts the timer at once, so the next line stops it
        // until a scope type is set or the preview opens.
        _kapsamZaman = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background,
            (_, _) => KapsamCiz(), Dispatcher);
        _kapsamZaman.Stop();

        // Color-pick click: needs a pending callback and a bitmap, and maps the click to 0–1
        // coordinates for Piksel.
        _resim.MouseLeftButtonUp += (_, e) =>
        {
            if (_renkSecici is null || _kaynak?.Bitmap is null) return;
            var p = e.GetPosition(_resim);
            var c = Piksel(p.X / _resim.ActualWidth, p.Y / _resim.ActualHeight);
            var s = _renkSecici;
            // The callback is cleared and the cursor reset before it runs; if Piksel returns null
            // it is dropped without being called.
            _renkSecici = null;
            Cursor = null;
            if (c is { } renk) s(renk);
        };
    }

    /// <summary>Önizleme yakınlaştırması (1–4×).</summary>
    public double Yakinlik
    {
        get => _olcek.ScaleX;
        set
        {
            // Clamps both axes alike, e.g. 5 becomes 4 and 0.5 becomes 1.
            _olcek.ScaleX = _olcek.ScaleY = Math.Clamp(value, 1, 4);
            if (_sunum is not null) _sunum.Yakinlik = _olcek.ScaleX;
        }
    }

    /// <summary>GPU sunumunun üzerindeki çizgi katmanı yalnız güvenli alan açıkken
    /// ve sunum görünürken istenir.</summary>
    void UstKatmanGuncelle()
    {
        // The overlay is wanted only when a safe area is chosen and the GPU host is visible.
        if (_ust is not null)
            _ust.Istenen = _guvenli != "None" && _sunumKabi.Visibility == Visibility.Visible;
    }

    /// <summary>Fare konumu → önizlemenin normalize 0–1 kapalı aralık uzayı.
    /// Görsel alan dışındaysa <c>null</c>.</summary>
    public Point? Normallestir(MouseEventArgs e)
    {
        if (_resim.ActualWidth <= 0 || _resim.ActualHeight <= 0) return null;
        var p = e.GetPosition(_resim);
        double u = p.X / _resim.ActualWidth, v = p.Y / _resim.ActualHeight;
        // Example: a click at X = 960 on a 640-wide image gives u = 1.5, so null is returned.
        return u is >= 0 and <= 1 && v is >= 0 and <= 1 ? new Point(u, v) : null;
    }

    public string GuvenliAlan { get => _guvenli; set { _guvenli = value; CizgileriCiz(); } }
    /// <summary>
    /// Lays out first so the scope container is visible, then starts or stops the timer and draws
    /// once at once instead of waiting 200 ms.
    /// </summary>
    public string Kapsam { get => _kapsamTur; set { _kapsamTur = value; Yerlestir(); if (value == "None") _kapsamZaman.Stop(); else { _kapsamZaman.Start(); KapsamCiz(); } } }
    public bool VektorYakin { get => _vektorYakin; set { _vektorYakin = value; KapsamCiz(); } }

    public void RenkSec(Action<Color> sonuc) { _renkSecici = sonuc; Cursor = Cursors.Cross; }

    void Yerlestir()
    {
        // Runs from SizeChanged, from the Kapsam setter and after opening; with no size yet it
        // leaves the layout as it is.
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        bool kapsamVar = _kapsamTur != "None";
        bool yalnizKapsam = kapsamVar && !_kapsamTur.Contains("Preview");
        bool eslik = kapsamVar && _kapsamTur.Contains("Preview"); // kapsam + önizleme yan yana
        double pw = eslik ? w / 2 : w;               // önizleme şeridi
        // Example: 1200×500 with no scope gives min(1200, 888.9) = 888.9 × 500; with a "Preview"
        // scope pw is 600, giving 600 × 337.5 on the left half.
        double genislik = Math.Min(pw, h * 16d / 9d);
        double yukseklik = genislik * 9 / 16;
        _alan.Width = genislik;
        _alan.Height = yukseklik;
        _alan.HorizontalAlignment = eslik ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        _alan.Visibility = yalnizKapsam ? Visibility.Collapsed : Visibility.Visible;
        _sunumKabi.Width = genislik;
        _sunumKabi.Height = yukseklik;
        _sunumKabi.HorizontalAlignment = _alan.HorizontalAlignment;
        _sunumKabi.Visibility = _alan.Visibility;
        _kapsamKabi.Visibility = kapsamVar ? Visibility.Visible : Visibility.Collapsed;
        // Side by side, the scopes start at half width; otherwise they cover the whole control.
        _kapsamKabi.Margin = eslik ? new Thickness(w / 2, 0, 0, 0) : new Thickness(0);
        CizgileriCiz();
    }

    void CizgileriCiz()
    {
        // The same lines are drawn twice: into _cizgi above the CPU image and into _ustCizgi for
        // the overlay above the GPU host. Width is NaN until the first Yerlestir, so nothing is
        // drawn before that.
        _cizgi.Children.Clear();
        _ustCizgi.Children.Clear();
        double w = _alan.Width, h = _alan.Height;
        if (!double.IsNaN(w) && w > 0 && _guvenli != "None") { GuvenliAlanCiz(_cizgi, w, h, _guvenli); _ustCizgi.Width = w; _ustCizgi.Height = h; GuvenliAlanCiz(_ustCizgi, w, h, _guvenli); }
        UstKatmanGuncelle();
    }

    /// <summary>Güvenli alan çerçevelerini veya ızgarayı verilen tuvale çizer.
    /// SMPTE türlerinde iki iç dikdörtgen ve merkez artı işareti çizilir.</summary>
    public static void GuvenliAlanCiz(Canvas c, double w, double h, string tur)
    {
        // Coordinates in the helpers below are fractions 0–1 of w and h; the stroke is white with
        // alpha 200.
        c.Children.Clear();
        if (tur == "None") return;
        var firca = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
        void Dortgen(double x0, double y0, double x1, double y1)
        {
            var r = new Rectangle { Width = (x1 - x0) * w, Height = (y1 - y0) * h, Stroke = firca, StrokeThickness = 1 };
            Canvas.SetLeft(r, x0 * w); Canvas.SetTop(r, y0 * h);
            c.Children.Add(r);
        }
        void Cizgi(double x0, double y0, double x1, double y1)
        {
            c.Children.Add(new Line { X1 = x0 * w, Y1 = y0 * h, X2 = x1 * w, Y2 = y1 * h, Stroke = firca, StrokeThickness = 1 });
        }
        void SmpteIsaret() // merkez artı işareti; dikey kol 16:9 oranına göre düzeltilir
        {
            Cizgi(0.48, 0.5, 0.52, 0.5);
            // The vertical arm is 0.02·16/9 ≈ 0.0356 of the height, which on a 16:9 area equals
            // the horizontal arm's 0.02 of the width.
            Cizgi(0.5, 0.5 - 0.02 * 16 / 9, 0.5, 0.5 + 0.02 * 16 / 9);
        }
        void OrtaDortgen(double oran) // ortada, kenarları verilen oran kadar küçültülmüş dikdörtgen
        {
            // Example: oran 0.90 gives a rectangle from 0.05 to 0.95 on both axes.
            double y = (1 - oran) / 2;
            Dortgen(y, y, 1 - y, 1 - y);
        }
        void DortUcteDortgen(double oran) // 4:3 alan içinde verilen oran kadarlık dikdörtgen
        {
            // 0.75 of a 16:9 width is a 4:3 width; example: oran 0.90 gives width 0.675, x =
            // 0.1625, y = 0.05.
            double gen = 0.75 * oran, x = (1 - gen) / 2, y = (1 - oran) / 2;
            Dortgen(x, y, 1 - x, 1 - y);
        }
        void Izgara(int sutun, int satir)
        {
            // Draws only the inner lines, e.g. 3 columns give lines at 1/3 and 2/3.
            for (int i = 1; i < sutun; i++) Cizgi((double)i / sutun, 0, (double)i / sutun, 1);
            for (int i = 1; i < satir; i++) Cizgi(0, (double)i / satir, 1, (double)i / satir);
        }
        switch (tur)
        {
            case "SMPTE/EBU":
                OrtaDortgen(0.93); OrtaDortgen(0.90); SmpteIsaret(); break;
            case "SMPTE/EBU with 4:3":
                OrtaDortgen(0.93); OrtaDortgen(0.90);
                // 0.125 and 0.875 bound the central 0.75 width, the 4:3 area.
                Cizgi(0.125, 0, 0.125, 1); // 4:3 alanın kenarları
                Cizgi(0.875, 0, 0.875, 1);
                DortUcteDortgen(0.93); DortUcteDortgen(0.90);
                SmpteIsaret();
                break;
            case "90% / 80%":
                OrtaDortgen(0.90); OrtaDortgen(0.80); SmpteIsaret(); break;
            case "90% / 80% with 4:3":
                OrtaDortgen(0.90); OrtaDortgen(0.80);
                Cizgi(0.125, 0, 0.125, 1);
                Cizgi(0.875, 0, 0.875, 1);
                DortUcteDortgen(0.90); DortUcteDortgen(0.80);
                SmpteIsaret();
                break;
            case "GRID 3": Izgara(3, 3); break;
            case "GRID 4": Izgara(4, 4); break;
            // This entry draws 16 columns by 9 rows.
            case "GRID 8 16:9": Izgara(16, 9); break;
            case "GRID 16": Izgara(16, 16); break;
            case "GRID 32": Izgara(32, 32); break;
            case "Square 1:1": // 16:9 içinde tam yükseklikte kare
            {
                // A full-height square is 9/16 of the width, so x = 0.21875.
                const double x = (1 - 9d / 16) / 2;
                Dortgen(x, 0, 1 - x, 1);
                break;
            }
            case "Vertical 9:16":
            {
                // A full-height 9:16 box is (9/16)² ≈ 0.316 of the width, so x ≈ 0.342.
                const double s = 9d / 16 * 9 / 16;
                double x = (1 - s) / 2;
                Dortgen(x, 0, 1 - x, 1);
                break;
            }
        }
    }

    async Task AcAsync()
    {
        if (_acik) return;
        _acik = true;
        var yol = await _m.GirdiOnizlemeAcAsync(_g);
        // If KapatAsync ran during the await, the preview that just opened is closed again and
        // nothing is built.
        if (!_acik) { if (yol is not null) await _m.GirdiOnizlemeKapatAsync(_g); return; }
        if (yol is null) { _acik = false; return; }
        _kaynak = new OnizlemeKaynagi(yol);
        if (_m.GpuOnizlemeEtkin)
        {
            _resim.Source = Seffaf;
            _sunum = new GpuOnizlemeHost(yol) { Yakinlik = _olcek.ScaleX };
            _sunumKabi.Child = _sunum;
            (_ustCizgi.Parent as Panel)?.Children.Remove(_ustCizgi);
            _ust = new OnizlemeUstKatmani(_sunumKabi, new Grid { ClipToBounds = true, Children = { _ustCizgi } }, false);
        }
        else
        {
            // CPU path: every new bitmap from the source replaces the Image source.
            _kaynak.BitmapDegisti += () => _resim.Source = _kaynak!.Bitmap;
        }
        Yerlestir();
        if (_kapsamTur != "None") _kapsamZaman.Start();
    }

    async Task KapatAsync()
    {
        if (!_acik) return;
        _acik = false;
        // The timer stops before the source is disposed and cleared.
        _kapsamZaman.Stop();
        _kaynak?.Dispose();
        _kaynak = null;
        if (_ust is not null)
        {
            // The overlay's content is detached before closing; a later open takes the shared
            // _ustCizgi canvas out of that detached grid before parenting it again.
            _ust.Content = null;
            _ust.Close();
            _ust = null;
        }
        if (_sunum is not null)
        {
            // The host is detached from its container before it is disposed.
            _sunumKabi.Child = null;
            _sunum.Dispose();
            _sunum = null;
        }
        // The engine-side preview is closed last, after every local user of it is gone.
        await _m.GirdiOnizlemeKapatAsync(_g);
    }

    /// <summary>Son karede (u,v) konumundaki piksel rengi; ön-çarpımlı alfa geri açılır.</summary>
    unsafe Color? Piksel(double u, double v)
    {
        var bmp = _kaynak?.Bitmap;
        if (bmp is null || u < 0 || v < 0 || u > 1 || v > 1) return null;
        // Example: u = 1.0 on a 1920-wide bitmap gives 1920, clamped to 1919.
        int x = Math.Clamp((int)(u * bmp.PixelWidth), 0, bmp.PixelWidth - 1);
        int y = Math.Clamp((int)(v * bmp.PixelHeight), 0, bmp.PixelHeight - 1);
        bmp.Lock();
        try
        {
            // Reads 4 bytes per pixel in B, G, R, A order; the stride product is widened to long
            // before adding to the pointer.
            byte* p = (byte*)bmp.BackBuffer + y * (long)bmp.BackBufferStride + x * 4;
            var a = p[3] / 255.0;
            // A fully transparent pixel returns black.
            if (a <= 0) return Colors.Black;
            // Undoes premultiplied alpha, e.g. alpha 0.5 and stored red 100 give 200, clamped to
            // 255.
            return Color.FromRgb(
                (byte)Math.Min(255, p[2] / a),
                (byte)Math.Min(255, p[1] / a),
                (byte)Math.Min(255, p[0] / a));
        }
        finally { bmp.Unlock(); }
    }

    /// <summary>En fazla yaklaşık <paramref name="n"/> örneklik ızgara (rgb, 0–1).</summary>
    public List<(double, double, double)> KareOrnekleri(int n) => Ornekle(n, false);
    /// <summary>
    /// Same sampling grid, but only points in the outer border band are kept.
    /// </summary>
    public List<(double, double, double)> KenarOrnekleri(int n) => Ornekle(n, true);

    unsafe List<(double, double, double)> Ornekle(int n, bool kenar)
    {
        var sonuc = new List<(double, double, double)>();
        var bmp = _kaynak?.Bitmap;
        if (bmp is null) return sonuc;
        // The step is √(W·H/n); e.g. 1920×1080 with n = 100 gives 144, so x takes 13 values and y
        // 8, yielding 104 points.
        int adim = Math.Max(1, (int)Math.Sqrt((double)bmp.PixelWidth * bmp.PixelHeight / n));
        bmp.Lock();
        try
        {
            for (int y = adim / 2; y < bmp.PixelHeight; y += adim)
            for (int x = adim / 2; x < bmp.PixelWidth; x += adim)
            {
                // Points inside the central 12%–88% box on both axes are skipped.
                if (kenar && x > bmp.PixelWidth * 0.12 && x < bmp.PixelWidth * 0.88
                       && y > bmp.PixelHeight * 0.12 && y < bmp.PixelHeight * 0.88)
                    continue; // ortadaki objeyi atla, yalnız çerçeveyi al
                byte* p = (byte*)bmp.BackBuffer + y * (long)bmp.BackBufferStride + x * 4;
                var a = p[3] / 255.0;
                // Nearly transparent pixels are skipped because dividing by a tiny alpha gives
                // unstable colors.
                if (a < 0.05) continue;
                // Channels are un-premultiplied into 0–1 and capped at 1.
                sonuc.Add((Math.Min(1, p[2] / 255.0 / a), Math.Min(1, p[1] / 255.0 / a), Math.Min(1, p[0] / 255.0 / a)));
            }
        }
        finally { bmp.Unlock(); }
        return sonuc;
    }

    void KapsamCiz()
    {
        var (k1, k2, yaniYana, ikisi) = _cizici.Ciz(_kaynak?.Bitmap, _kapsamTur, _vektorYakin);
        // With no first image, the scope images already shown stay as they are.
        if (k1 is null)
        {
            return;
        }
        _kapsam1.Source = k1;
        // Uniform stretch keeps the first image's shape when the side-by-side flag is set.
        _kapsam1.Stretch = yaniYana ? Stretch.Uniform : Stretch.Fill;
        _kapsam2.Source = k2;
        // When two images come back, the first takes one column and the second shows in the other;
        // otherwise the first spans both columns.
        Grid.SetColumnSpan(_kapsam1, ikisi ? 1 : 2);
        _kapsam2.Visibility = ikisi ? Visibility.Visible : Visibility.Collapsed;
    }
}
