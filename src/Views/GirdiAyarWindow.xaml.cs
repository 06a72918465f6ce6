/*
 * Builds the position panel and the layer panel of the input settings window, and keeps their
 * controls in step with the selected target. Each slider or box writes its value to KonumHedefi
 * and then calls KonumUygulaAsync. Refills run the closures collected in _konumDoldurucular and
 * _katmanDoldurucular. KonumDoldur and KatmanDoldur call them with _konumYukleniyor set, so
 * setting a control during a refill does not write back. The position target comes from
 * _konumHedef: index 0 is the main position and 1 to 10 are layers, kept in _konumKatman. The
 * layer panel lists ten layers and a gallery of preset and saved layouts that can be applied to
 * them.
 */
using CynoBex.Core;
using CynoBex.Core.Mixer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CynoBex.Views;

public partial class GirdiAyarWindow : Window
{
    private void KonumPaneli()
    {
        var g = PanelEkle(new Grid { Margin = new Thickness(6, 4, 10, 6) });
        // KonumDoldur returns early until this is set, so refills before the panel exists do
        // nothing.
        _pKonum = g;
        g.ColumnDefinitions.Add(new() { Width = new GridLength(470) });
        g.ColumnDefinitions.Add(new());
        var sol = new StackPanel(); var sag = new StackPanel { Margin = new Thickness(10, 30, 0, 0) };
        Grid.SetColumn(sag, 1);
        g.Children.Add(sol); g.Children.Add(sag);

        // Konum hedefi: Ana + 1..10 (Main ve Layer 1..10)
        var satir = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // Item 0 is the main position and items 1 to 10 are the layers, so the selected index is
        // used directly as the layer number in _konumKatman.
        _konumHedef = new ComboBox
        {
            Width = 258,
            Height = 22,
            ItemsSource = new[] { Y("Main") }.Concat(Enumerable.Range(1, 10).Select(i => i.ToString())).ToList(),
            SelectedIndex = 0
        };
        _konumHedef.SetValue(AutomationProperties.AutomationIdProperty, "kmHedef");
        var kopyalaBtn = Dugme(Dil.T("kopyala"), "kmKopya", 76, 23);
        kopyalaBtn.Margin = new Thickness(6, 0, 0, 0); kopyalaBtn.Padding = new Thickness(2, 0, 2, 0);
        var yapistirBtn = Dugme(Dil.T("yapistir"), "kmYapistir", 76, 23);
        yapistirBtn.Margin = new Thickness(2, 0, 0, 0); yapistirBtn.Padding = new Thickness(2, 0, 2, 0);
        satir.Children.Add(_konumHedef); satir.Children.Add(kopyalaBtn); satir.Children.Add(yapistirBtn);
        sol.Children.Add(satir);
        // Zoom X/Y
        void Kaydirici(string ad, double min, double max, double varsayilan, string yol, bool kalinla,
            Func<double> al, Action<double> yaz, string bicim)
        {
            // The getter and setter read KonumHedefi when they run, not when the slider is built.
            // After a refill the same slider therefore follows whichever target is selected.
            var ck = new VKaydirici(ad, min, max, varsayilan, bicim, true,
                (Brush)Application.Current.Resources["Text1"], true, 100, 240, yol, null, null);
            // The _konumYukleniyor check keeps a refill from writing the value back and
            // re-applying it.
            ck.Degisti += v => { if (!_konumYukleniyor) { yaz(v); _ = KonumUygulaAsync(); } };
            _konumDoldurucular.Add(() =>
            {
                // The cast assumes the slider's first child is its label TextBlock.
                // The label weight follows the kalinla flag.
                ck.Deger = al();
                ((TextBlock)ck.Children[0]).FontWeight = kalinla ? FontWeights.Bold : FontWeights.Normal;
            });
            sol.Children.Add(ck);
        }
        // The zoom sliders range 0 to 2 with default 1. The Zoom row shows a bold label and the
        // per-axis rows a normal one.
        Kaydirici(Y("Zoom:"), 0, 2, 1.0, "kmZoom", true, () => KonumHedefi.ZoomX, v => KonumHedefi.Zoom = v, "0.###");
        Kaydirici(Y("Zoom X:"), 0, 2, 1.0, "kmZoomX", false, () => KonumHedefi.ZoomX, v => KonumHedefi.ZoomX = v, "0.###");
        Kaydirici(Y("Zoom Y:"), 0, 2, 1.0, "kmZoomY", false, () => KonumHedefi.ZoomY, v => KonumHedefi.ZoomY = v, "0.###");
        sol.Children.Add(new Border { Height = 6 });
        // Panx/Pany
        Kaydirici(Y("Pan X:"), -2, 2, 0, "kmPanX", true, () => KonumHedefi.PanX, v => KonumHedefi.PanX = v, "0.###");
        Kaydirici(Y("Pan Y:"), -2, 2, 0, "kmPanY", true, () => KonumHedefi.PanY, v => KonumHedefi.PanY = v, "0.###");
        // Döndürme (+ eksen butonu: Z/X/Y döner) + 90°
        var donmeSatir = new Grid();
        // This slider is built directly rather than through Kaydirici. Its value goes through
        // DonmeOku and DonmeYaz, which pick the rotation of the axis shown on _eksenDugme. The
        // range is -180 to 180.
        _donmeK = new VKaydirici(Y("Rotate:"), -180, 180, 0, "0.#", true,
            (Brush)Application.Current.Resources["Text1"], true, 100, 240, "kmDonme", null, null);
        _donmeK.Degisti += v => { if (!_konumYukleniyor) { DonmeYaz(v); _ = KonumUygulaAsync(); } };
        _konumDoldurucular.Add(() => _donmeK.Deger = DonmeOku());
        ((TextBlock)_donmeK.Children[0]).Margin = new Thickness(0, 0, 46, 4);
        _eksenDugme = Dugme(Y("Z"), "kmEksen", 31, 29);
        _eksenDugme.HorizontalAlignment = HorizontalAlignment.Left;
        _eksenDugme.Margin = new Thickness(62, 0, 0, 4);
        _eksenDugme.FontWeight = FontWeights.Bold;
        _eksenDugme.ToolTip = Dil.T("km_eksen");
        // Changing the axis applies nothing to the target; it only shows the stored rotation of
        // the next axis.
        _eksenDugme.Click += (_, _) =>
        {
            // Cycles Z to X to Y and back to Z; any other value also moves to Z.
            _eksen = _eksen == "Z" ? "X" : _eksen == "X" ? "Y" : "Z";
            _eksenDugme.Content = _eksen;
            // eksen değişince çubuğu yeni değere oturt
            _donmeK.Deger = DonmeOku();
        };
        donmeSatir.Children.Add(_donmeK); donmeSatir.Children.Add(_eksenDugme);
        sol.Children.Add(donmeSatir);
        // The button stacks a glyph from the Simge font resource with a small bold 90 label
        // centred over it.
        var donBtn = new Button
        {
            Content = new Grid { Children = {
                          new TextBlock { Text = "\uE7AD", FontFamily = (FontFamily)FindResource("Simge"), FontSize = 20 },
                          new TextBlock { Text = "90", FontSize = 8, FontWeight = FontWeights.Bold,
                                          HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                        }
            },
            Width = 38,
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(60, 0, 0, 0),
            ToolTip = Dil.T("km_90"),
            Padding = new Thickness(0)
        };
        donBtn.SetValue(AutomationProperties.AutomationIdProperty, "km90");
        // Adds 90 to the rotation of the current axis and stores the sum as is, so 170 becomes
        // 260. KonumDoldur then sets the slider from the stored value.
        donBtn.Click += (_, _) => { DonmeYaz(DonmeOku() + 90); _ = KonumUygulaAsync(); KonumDoldur(); };
        sol.Children.Add(donBtn);

        // Kesme (Crop)
        var kirpAcik = Kutucuk(Y("Cropping"), "kmKirpAcik");
        kirpAcik.VerticalAlignment = VerticalAlignment.Top;
        kirpAcik.Margin = new Thickness(0, 8, 0, 0);
        // Cropping is switched per layer; the crop sliders work only while it is on.
        Degisince(kirpAcik, () => { KonumHedefi.KirpAcik = kirpAcik.IsChecked == true; KonumDoldur(); return KonumUygulaAsync(); });
        var kirp = new StackPanel();
        // Each edge stays at least 0.001 inside its opposite edge, so left stays below right and
        // top below bottom.
        KirpmaKaydiricisi(kirp, Y("Crop X1:"), "kmKirpX1", 0, true, () => KonumHedefi.KirpX1, v => KonumHedefi.KirpX1 = Math.Min(v, KonumHedefi.KirpX2 - 0.001));
        KirpmaKaydiricisi(kirp, Y("Crop Y1:"), "kmKirpY1", 0, false, () => KonumHedefi.KirpY1, v => KonumHedefi.KirpY1 = Math.Min(v, KonumHedefi.KirpY2 - 0.001));
        // Example: with KirpX1 at 0.3, dragging X2 to 0.1 stores 0.301.
        KirpmaKaydiricisi(kirp, Y("Crop X2:"), "kmKirpX2", 1, true, () => KonumHedefi.KirpX2, v => KonumHedefi.KirpX2 = Math.Max(v, KonumHedefi.KirpX1 + 0.001));
        KirpmaKaydiricisi(kirp, Y("Crop Y2:"), "kmKirpY2", 1, false, () => KonumHedefi.KirpY2, v => KonumHedefi.KirpY2 = Math.Max(v, KonumHedefi.KirpY1 + 0.001));
        var kirpSatiri = new Grid();
        // The first column holds the crop switch; the crop sliders fill the second column beside
        // it.
        kirpSatiri.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        kirpSatiri.ColumnDefinitions.Add(new ColumnDefinition());
        kirpSatiri.Children.Add(kirpAcik);
        Grid.SetColumn(kirp, 1);
        kirpSatiri.Children.Add(kirp);
        sag.Children.Add(kirpSatiri);

        // Small numeric entry box with an automation id, used for border thickness and radius.
        static TextBox Sayi(string id)
        {
            var o = new TextBox { Width = 42, Height = 21 };
            o.SetValue(AutomationProperties.AutomationIdProperty, id); return o;
        }
        static TextBlock Etiket(string t) => new TextBlock
        {
            Text = t,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };

        // Kenarlık + Sıfırla
        var kenar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var kAcik = Kutucuk(Y("Border"), "kmKenar");
        // Same width as the crop switch column, so the crop and border switches line up.
        kAcik.Width = 96;
        var renk = new Border
        {
            Width = 28,
            Height = 24,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Margin = new Thickness(46, 0, 18, 0)
        }; renk.SetValue(AutomationProperties.AutomationIdProperty, "kmKenarRenk");
        TextBox kalin = Sayi("kmKenarKalinlik"), yari = Sayi("kmKenarYaricap");
        kenar.Children.Add(kAcik); kenar.Children.Add(Etiket(Y("Colour:"))); kenar.Children.Add(renk);
        kenar.Children.Add(Etiket(Y("Thickness:"))); kenar.Children.Add(kalin);
        var lr = Etiket(Y("Radius:")); lr.Margin = new Thickness(18, 0, 6, 0);
        kenar.Children.Add(lr); kenar.Children.Add(yari);
        sag.Children.Add(kenar);
        // Writes the border controls to the target; thickness and radius are free numbers 0–200,
        // text that does not parse leaves its value unchanged. Turning the border on with no
        // width sets it to 4, so the border can be seen.
        async Task KenarYazAsync()
        {
            KonumHedefi.Kenarlik = kAcik.IsChecked == true;
            // Commas become dots and parsing uses the invariant culture, so both 2,5 and 2.5 give
            // 2.5. A value of 350 is clamped to 200 and -3 to 0.
            if (double.TryParse(kalin.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var k))
                KonumHedefi.KenarlikKalinlik = Math.Clamp(k, 0, 200);
            if (double.TryParse(yari.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
                KonumHedefi.KenarlikYaricap = Math.Clamp(y, 0, 200);
            if (KonumHedefi.Kenarlik && KonumHedefi.KenarlikKalinlik <= 0) KonumHedefi.KenarlikKalinlik = 4;
            await KonumUygulaAsync();
        }
        // Toggling the switch refills afterwards, so the colour, thickness and radius boxes become
        // enabled or disabled with it.
        Degisince(kAcik, async () => { await KenarYazAsync(); KonumDoldur(); });
        // Text is written on Enter or when focus leaves. These paths do not refill, so the box
        // keeps exactly what was typed.
        kalin.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = KenarYazAsync(); };
        kalin.LostKeyboardFocus += (_, _) => _ = KenarYazAsync();
        yari.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = KenarYazAsync(); };
        yari.LostKeyboardFocus += (_, _) => _ = KenarYazAsync();

        renk.MouseLeftButtonUp += async (_, _) =>
        {
            // When Sec gives null, the handler returns and the colour stays as it was.
            if (RenkSeciciWindow.Sec(this, KonumHedefi.KenarlikRengi) is not { } yeni) return;
            KonumHedefi.KenarlikRengi = yeni;
            await KenarYazAsync(); KonumDoldur();
        };
        // The main position (layer 0) has no crop switch, its crop always applies, and it has no
        // border; layers show both.
        void KenarDoldur()
        {
            bool katman = _konumKatman > 0;
            // Hidden rather than Collapsed keeps the switch's space on the main position, so the
            // crop sliders stay in place; the border row is collapsed instead.
            kirpAcik.Visibility = katman ? Visibility.Visible : Visibility.Hidden;
            kirpAcik.IsChecked = KonumHedefi.KirpAcik;
            // On the main position the crop sliders are always enabled; on a layer only while its
            // crop switch is on.
            kirp.IsEnabled = !katman || KonumHedefi.KirpAcik;
            kenar.Visibility = katman ? Visibility.Visible : Visibility.Collapsed;
            kAcik.IsChecked = KonumHedefi.Kenarlik;
            foreach (UIElement x in new UIElement[] { renk, kalin, yari }) x.IsEnabled = KonumHedefi.Kenarlik;
            // A colour string the converter cannot read shows as white instead of throwing out of
            // the refill.
            try { renk.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(KonumHedefi.KenarlikRengi)); }
            catch { renk.Background = Brushes.White; }
            // Thickness and radius are shown rounded to whole numbers, though the stored values
            // may have decimals.
            kalin.Text = KonumHedefi.KenarlikKalinlik.ToString("0");
            yari.Text = KonumHedefi.KenarlikYaricap.ToString("0");
        }

        var sifirla = Dugme(Y("Reset All"), "kmResetAll", 160, 32);
        sifirla.HorizontalAlignment = HorizontalAlignment.Right;
        sifirla.Margin = new Thickness(0, 12, 6, 0);
        // KonumSifirla resets the current target only, which is then applied before the controls
        // are refilled.
        sifirla.Click += async (_, _) => { KonumHedefi.KonumSifirla(); await KonumUygulaAsync(); KonumDoldur(); };
        sag.Children.Add(sifirla);
        // Added after every slider filler, so the crop and border state is loaded last in each
        // refill.
        _konumDoldurucular.Add(KenarDoldur);
        // SelectedIndex is -1 when nothing is selected, and Math.Max turns that into 0, the main
        // position. The refill then loads every control from the new target.
        _konumHedef.SelectionChanged += (_, _) => { _konumKatman = Math.Max(0, _konumHedef.SelectedIndex); KonumDoldur(); };
        // Copy keeps a copy of position, crop and border, so later edits do not change what gets
        // pasted; paste before any copy does nothing.
        kopyalaBtn.Click += (_, _) => _konumPanosu = KonumHedefi.Kopya();
        yapistirBtn.Click += async (_, _) =>
        {
            if (_konumPanosu is null) return;
            // KonumAl takes the copied values into the current target. Here the controls are
            // refilled before the change is applied.
            KonumHedefi.KonumAl(_konumPanosu);
            KonumDoldur();
            await KonumUygulaAsync();
        };
    }

    /// <summary>
    /// Any axis value other than X or Y reads the Z rotation, Dondurme.
    /// </summary>
    private double DonmeOku() => _eksen == "X" ? KonumHedefi.DondurmeX : _eksen == "Y" ? KonumHedefi.DondurmeY : KonumHedefi.Dondurme;
    /// <summary>
    /// Uses the same axis choice as DonmeOku, so a read after a write on the same axis returns the
    /// written value.
    /// </summary>
    private void DonmeYaz(double v) { if (_eksen == "X") KonumHedefi.DondurmeX = v; else if (_eksen == "Y") KonumHedefi.DondurmeY = v; else KonumHedefi.Dondurme = v; }

    /// <summary>
    /// Runs every position filler. The previous flag value is saved and restored rather than
    /// cleared, so a refill nested inside another refill leaves the outer one still guarded.
    /// </summary>
    private void KonumDoldur()
    {
        if (_pKonum is null) return;
        bool eski = _konumYukleniyor; _konumYukleniyor = true;
        foreach (var d in _konumDoldurucular) d();
        _konumYukleniyor = eski;
    }

    private void RenkPanelleriniKur()
    {
        if (_pAyar is not null) return;   // bir kez kurulur
        // Only _pAyar is tested by the guard, so all four panels are built together on the first
        // call.
        AyarPaneli(); AnahtarPaneli(); DuzeltmePaneli(); EfektPaneli();
    }

    #region Katman panelleri
    /// <summary>
    /// Opens the position tab with target n: 0 is the main position, 1 to 10 are layers. If the
    /// index changes, the SelectionChanged handler from KonumPaneli refills the controls.
    /// </summary>
    private void KatmanDuzenle(int n)
    {
        SekmeSec("ga_position");
        _konumHedef.SelectedIndex = n;
    }

    /// <summary>
    /// Builds the layer panel. The left side has ten rows, each backed by a KatmanSatiri that fills
    /// it and handles its events. The right side has the layout gallery and its buttons.
    /// </summary>
    private void KatmanPaneli()
    {
        var g = PanelEkle(new Grid
        {
            Background = Koyu
        }); _pKatman = g;
        g.ColumnDefinitions.Add(new() { Width = new GridLength(400) });
        g.ColumnDefinitions.Add(new());
        var sol = new StackPanel { Margin = new Thickness(6, 4, 0, 0) };
        g.Children.Add(sol);
        for (int n = 0; n < 10; n++)
        {
            int i = n; // index
            var row = new StackPanel { Orientation = Orientation.Horizontal, Height = 28 };
            row.Children.Add(new Border
            {
                Width = 24,
                Height = 24,
                Background = Brushes.Black,
                Child = new TextBlock
                {
                    Text = (n + 1).ToString(),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            var acik = new CheckBox { Margin = new Thickness(8, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            acik.SetValue(AutomationProperties.AutomationIdProperty, $"ktAcik{n + 1}");
            var gir = new ComboBox
            {
                Width = 252,
                Height = 21,
                VerticalAlignment = VerticalAlignment.Center
            };
            gir.SetValue(AutomationProperties.AutomationIdProperty, $"ktGirdi{n + 1}");
            var edit = new Button { Content = Y("Edit"), Width = 77, Height = 23, Margin = new Thickness(5, 0, 0, 0) };
            edit.SetValue(AutomationProperties.AutomationIdProperty, $"ktEdit{n + 1}");
            row.Children.Add(acik); row.Children.Add(gir); row.Children.Add(edit);
            sol.Children.Add(row);
            // The row object is numbered from 1, so loop pass 0 is layer 1, matching the badge and
            // the automation ids.
            var satir = new KatmanSatiri { n = i + 1, gir = gir, acik = acik, sahip = this };
            _katmanDoldurucular.Add(satir.Doldur);
            // The source list is read again each time it opens, so added inputs show up.
            gir.DropDownOpened += satir.DoldurOlayi;
            gir.SelectionChanged += satir.SecimDegisti;
            // The on/off box writes through the row's async handler when it changes.
            Degisince(acik, satir.AcikDegistiAsync);
            edit.Click += satir.DuzenleClick;
        }
        // Galeri: katman düzenleri
        var sag = new Grid { Margin = new Thickness(6, 4, 8, 0) };
        Grid.SetColumn(sag, 1); g.Children.Add(sag);
        // The gallery row is fixed at 231 high and scrolls; the button row below it sizes to its
        // content.
        sag.RowDefinitions.Add(new() { Height = new GridLength(231) });
        sag.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _galeri = new WrapPanel();
        var galeri = new ScrollViewer
        {
            Content = _galeri,
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            Padding = new Thickness(4)
        };
        galeri.SetValue(AutomationProperties.AutomationIdProperty, "ktGaleri");
        sag.Children.Add(galeri);
        var butonlar = new DockPanel
        {
            Margin = new Thickness(0, 10, 0, 0),
            LastChildFill = false
        };
        Grid.SetRow(butonlar, 1); sag.Children.Add(butonlar);
        // With LastChildFill off, left-docked buttons stack from the left and right-docked ones
        // from the right. Remove ends up rightmost, with Add to its left.
        Button Btn(string t, string id, Dock d)
        {
            var b = new Button { Content = t, Width = 125, Height = 27 };
            b.SetValue(AutomationProperties.AutomationIdProperty, id);
            DockPanel.SetDock(b, d); butonlar.Children.Add(b); return b;
        }
        var iceAktar = Btn(Y("Import"), "ktImport", Dock.Left);
        var disaAktar = Btn(Y("Export"), "ktExport", Dock.Left);
        var sil = Btn(Y("Remove"), "ktRemove", Dock.Right); sil.Width = 125;
        var ekle = Btn(Y("Add"), "ktAdd", Dock.Right); ekle.Width = 125;
        // Add saves the current layer positions as a new layout; Remove deletes the selected
        // saved layout; Import/Export read and write the saved layouts.
        ekle.Click += DuzenEkleClick;
        sil.Click += DuzenSilClick;
        disaAktar.Click += DuzenDisaAktarClick;
        iceAktar.Click += DuzenIceAktarClick;
        // GaleriDoldur is a layer filler, so every KatmanDoldur also rebuilds the gallery.
        _katmanDoldurucular.Add(GaleriDoldur);
    }

    /// <summary>
    /// Rebuilds every card from scratch: preset layouts from KatmanDuzeni.Hazir first, then the
    /// saved layouts from the settings. Each card is a 160 by 90 preview with one coloured shape
    /// and one number per position.
    /// </summary>
    private void GaleriDoldur()
    {
        if (_galeri is null) return;
        _galeri.Children.Clear();
        foreach (var d in KatmanDuzeni.Hazir.Concat(_m.Ayarlar.KatmanDuzenleri))
        {
            var onizleme = new Canvas
            {
                Width = 160,
                Height = 90,
                Background = Brushes.Black,
                ClipToBounds = true
            };
            for (int i = 0; i < d.Konumlar.Count; i++)
            {
                var s = d.Konumlar[i];
                // The rectangle is in 0 to 1 layout units, scaled by 160 and 90 to reach the
                // preview canvas.
                var dik = s.Dikdortgen();
                // Köşeler Perspektif()'ten (TL, TR, BR, BL).
                double[] p = s.Perspektif() ?? new[] { 0.0, 0, 1, 0, 1, 1, 0, 1 };
                // Düzen koordinatından önizleme kanvasına çevrilmiş nokta
                Point Nokta(double a, double b) => new((dik.X + a * dik.Width) * 160, (dik.Y + b * dik.Height) * 90);
                // Example: a rectangle at X 0.5 with width 0.5 and the default corner (1, 0) maps
                // to x = (0.5 + 1 × 0.5) × 160 = 160, the right edge. Colours cycle through
                // KatmanRenkleri by position index.
                var katmanSekli = new Polygon { Points = { Nokta(p[0], p[1]), Nokta(p[2], p[3]), Nokta(p[4], p[5]), Nokta(p[6], p[7]) }, Fill = new SolidColorBrush(KatmanRenkleri[i % KatmanRenkleri.Length]) };
                onizleme.Children.Add(katmanSekli);
                var no = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = 16
                };
                // The number sits 6 and 3 pixels inside the rectangle's top-left corner, whatever
                // the perspective corners are.
                Canvas.SetLeft(no, dik.X * 160 + 6); Canvas.SetTop(no, dik.Y * 90 + 3);
                onizleme.Children.Add(no);
            }
            var kart = new Button
            {
                Content = onizleme,
                Margin = new Thickness(3),
                Padding = new Thickness(0),
                Background = Brushes.Black,
                BorderThickness = new Thickness(2),
                BorderBrush = d == _seciliDuzen ? (Brush)FindResource("Program") : Brushes.Transparent,
                ToolTip = d.Ad
            };
            kart.SetValue(AutomationProperties.AutomationIdProperty, "ktDuzen-" + d.Ad);
            kart.SetValue(AutomationProperties.NameProperty, d.Ad);
            // Copies positions in order into the layers, stopping at the layout's count or at 10,
            // so layers past the count keep their own positions. The gallery is rebuilt to move
            // the highlight, and then the layers are applied.
            kart.Click += async (_, _) => { _seciliDuzen = d; for (int i = 0; i < d.Konumlar.Count && i < 10; i++) _g.Katmanlar[i].Gorunum.KonumAl(d.Konumlar[i]); GaleriDoldur(); await KatmanUygulaAsync(); };
            _galeri.Children.Add(kart);
        }
    }

    /// <summary>
    /// Runs every layer filler under the same save-and-restore flag as KonumDoldur, but without a
    /// check that the panel exists.
    /// </summary>
    private void KatmanDoldur() { bool e = _konumYukleniyor; _konumYukleniyor = true; foreach (var d in _katmanDoldurucular) d(); _konumYukleniyor = e; }
    #endregion
    #region Yardımcılar
    private Gorunum R => _g.Gorunum;
    private T PanelEkle<T>(T p) where T : FrameworkElement { p.Visibility = Visibility.Collapsed; PanelKabi.Children.Add(p); return p; }                   // gösterim sekmeyi seçince

    /// <summary>
    /// A width of 0 or less leaves Width unset, so the button sizes to its text.
    /// </summary>
    private static Button Dugme(string t, string id, double w = 0, double h = 27)
    {
        var b = new Button { Content = t, Height = h, Padding = new Thickness(10, 0, 10, 0) };
        if (w > 0) b.Width = w;
        b.SetValue(AutomationProperties.AutomationIdProperty, id); return b;
    }
    private static CheckBox Kutucuk(string t, string id, bool koyu = false)
    {
        var k = new CheckBox
        {
            Content = t,
            Foreground = (Brush)Application.Current.Resources["Text1"],
            VerticalAlignment = VerticalAlignment.Center
        };
        k.SetValue(AutomationProperties.AutomationIdProperty, id); return k;
    }
    /// <summary>
    /// ColorConverter throws for a string it cannot read. The brush is frozen, so it cannot be
    /// changed afterwards and can be shared.
    /// </summary>
    private static SolidColorBrush Firca(string renk) { var f = new SolidColorBrush((Color)ColorConverter.ConvertFromString(renk)); f.Freeze(); return f; }
    #endregion
}
