/*
 * Builds the Settings and Keying tabs of the input settings window in code. Each control writes
 * straight into the settings object R and then calls UygulaAsync to apply the change. For each
 * control a filler lambda goes into _renkDoldurucular so that RenkDoldur can copy R back onto the
 * controls. Handlers that change R in code call RenkDoldur afterwards so the sliders and boxes
 * follow. The automatic buttons sample the preview through _onizleme as RGB tuples, which the code
 * scales by 255 and so treats as 0–1 fractions. Every key colour is written through
 * AnahtarRengiYaz so that R.ChromaHue stays in step with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

public partial class GirdiAyarWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
{
    // ---------- Ayarlar Sekmesi ----------
    private void AyarPaneli()
    {
        // The grid is kept in _pAyar. The left column is fixed at 440 pixels for the colour
        // sliders, and the right column takes the rest.
        var p = PanelEkle(new Grid { Margin = new Thickness(20, 30, 10, 10) });
        _pAyar = p;
        p.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(440) });
        p.ColumnDefinitions.Add(new ColumnDefinition());
        var sol = new StackPanel(); var sag = new StackPanel();
        Grid.SetColumn(sag, 1); p.Children.Add(sol); p.Children.Add(sag);
        // R stores the colour offsets as fractions while the sliders work in percent, so a stored
        // 0.25 becomes 25 and 25 becomes 0.25 again.
        Func<double, double> toYuz = x => x * 100, fromYuz = x => x / 100;
        // sol: renk ayarları (yüzde, 0 merkez)
        Renk(sol, Y("Red"), -1, 1, 0, Firca("#FF7070"), "caKirmizi", () => R.AyarR, x => R.AyarR = x, toYuz, fromYuz);
        Renk(sol, Y("Green"), -1, 1, 0, Firca("#5BD27A"), "caYesil", () => R.AyarG, x => R.AyarG = x, toYuz, fromYuz);
        Renk(sol, Y("Blue"), -1, 1, 0, Firca("#7AA8FF"), "caMavi", () => R.AyarB, x => R.AyarB = x, toYuz, fromYuz);
        // Saturation alone may go up to 3, which is 300% on the percent scale, while the channel
        // offsets stop at ±1.
        Renk(sol, Y("Saturation"), -1, 3, 0, Firca("#D08AF0"), "caDoygunluk", () => R.AyarDoygunluk, x => R.AyarDoygunluk = x, toYuz, fromYuz);
        var wb = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(125, 10, 0, 0) };
        var bOtoBeyaz = Dugme(Y("Auto White Balance"), "caOtoBeyaz", 0, 27); bOtoBeyaz.MinWidth = 140;
        var bReset = Dugme(Y("Reset"), "caReset", 80, 27); bReset.Margin = new Thickness(12, 0, 0, 0);
        bOtoBeyaz.Click += async (_, __) => await OtomatikBeyazDengesiAsync();
        // The values are zeroed in R first, then RenkDoldur moves the sliders back to 0, and only
        // then is the result applied.
        bReset.Click += async (_, __) => { R.AyarR = R.AyarG = R.AyarB = R.AyarDoygunluk = 0; RenkDoldur(); await UygulaAsync(false); };
        wb.Children.Add(bOtoBeyaz); wb.Children.Add(bReset);
        sol.Children.Add(wb);

        // sağ: gerdirme / alfa
        Renk(sag, Y("Black Stretch"), 0, 255, 0, (System.Windows.Media.Brush)Application.Current.Resources["Text1"], "caSiyah", () => R.SiyahGerdirme, x => R.SiyahGerdirme = x);
        // The defaults of 0 and 255 are the same pair the "0-255" button sets below.
        Renk(sag, Y("White Stretch"), 0, 255, 255, (System.Windows.Media.Brush)Application.Current.Resources["Text1"], "caBeyaz", () => R.BeyazGerdirme, x => R.BeyazGerdirme = x);
        var rb = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(125, 2, 0, 6) };
        var bAuto = Dugme(Y("Auto"), "caOtoGerdir", 100, 27);
        var bTam = Dugme("0-255", "caTamAralik", 60, 27); bTam.Margin = new Thickness(12, 0, 4, 0);
        var bYasal = Dugme("16-235", "caYasalAralik", 60, 27);
        bAuto.Click += async (_, __) => await OtomatikGerdirmeAsync();
        bTam.Click += async (_, __) => { R.SiyahGerdirme = 0; R.BeyazGerdirme = 255; RenkDoldur(); await UygulaAsync(false); };
        // The 16–235 button sets legal video levels, while the 0–255 button restores the full
        // range.
        bYasal.Click += async (_, __) => { R.SiyahGerdirme = 16; R.BeyazGerdirme = 235; RenkDoldur(); await UygulaAsync(false); };
        rb.Children.Add(bAuto); rb.Children.Add(bTam); rb.Children.Add(bYasal);
        sag.Children.Add(rb);
        Renk(sag, Y("Alpha"), 0, 255, 255, (System.Windows.Media.Brush)Application.Current.Resources["Text2"], "caAlfa", () => R.Alfa, x => R.Alfa = x);
        var chk = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(125, 6, 0, 0) };
        var pre = Kutucuk(Y("Premultiplied Alpha"), "caOnCarpim", false);
        var rec = Kutucuk(Y("Rec. 601 to 709"), "caRec", false);
        rec.Margin = new Thickness(20, 0, 0, 0);
        // After the premultiplied flag is applied, the mixer is also asked to refresh alpha for
        // this input (_g).
        Degisince(pre, async () => { R.OnCarpimliAlfa = pre.IsChecked == true; await UygulaAsync(false); await _m.AlfaYenileAsync(_g); });
        Degisince(rec, async () => { R.Rec601709 = rec.IsChecked == true; await UygulaAsync(false); });
        // Only the checkboxes need this filler, because both are built here and not by Renk.
        _renkDoldurucular.Add(() => { pre.IsChecked = R.OnCarpimliAlfa; rec.IsChecked = R.Rec601709; });
        chk.Children.Add(pre); chk.Children.Add(rec);
        sag.Children.Add(chk);
    }
    private async System.Threading.Tasks.Task OtomatikBeyazDengesiAsync()
    {
        // There is no sample list when there is no preview or no frame. An empty or missing list
        // reports an error and leaves every setting as it was.
        List<(double r, double g, double b)>? tumOrnekler = _onizleme?.KareOrnekleri(4000);
        if (tumOrnekler == null || tumOrnekler.Count == 0)
        {
            _m.HataBildir(Dil.T("ga_kare_yok")); return;
        }
        // parlak piksellerin (beyaza yakın) ortalamasına göre gri denge
        var ornek = tumOrnekler.Where(c => (c.r + c.g + c.b) / 3.0 > 0.35).ToList();
        if (ornek.Count < 20) ornek = tumOrnekler;
        double r = ornek.Average(c => c.r), g = ornek.Average(c => c.g), b = ornek.Average(c => c.b);
        // The target is the grey these averages would give, and each offset pulls one channel onto
        // it. For example, averages of r=0.6, g=0.5 and b=0.4 give a target of 0.5, so AyarR
        // becomes -0.1, AyarG 0 and AyarB +0.1. Each offset is clamped to the slider range of ±1.
        double hedef = (r + g + b) / 3.0;
        R.AyarR = Math.Clamp(hedef - r, -1, 1);
        R.AyarG = Math.Clamp(hedef - g, -1, 1);
        R.AyarB = Math.Clamp(hedef - b, -1, 1);
        RenkDoldur(); await UygulaAsync(false);
    }

    private async System.Threading.Tasks.Task OtomatikGerdirmeAsync()
    {
        List<(double r, double g, double b)>? ornek = _onizleme?.KareOrnekleri(4000);
        if (ornek == null || ornek.Count == 0)
        {
            _m.HataBildir(Dil.T("ga_kare_yok")); return;
        }
        // yüzdelik degerler: %1 siyah, %99 beyaz
        var lum = ornek.Select(c => 0.2126 * c.r + 0.7152 * c.g + 0.0722 * c.b).OrderBy(x => x).ToList();
        // The index is floor(count × 0.01), so 4000 samples give index 40 for black and index 3960
        // for white. Since 0.99 × count is always below count, even a single sample stays in
        // range, and then both percentiles read index 0.
        R.SiyahGerdirme = Math.Round(lum[(int)(lum.Count * 0.01)] * 255);
        // White is kept at least 16 above black. For example, black 100 with a measured white of
        // 105 gives white 116.
        R.BeyazGerdirme = Math.Max(R.SiyahGerdirme + 16, Math.Round(lum[(int)(lum.Count * 0.99)] * 255));
        RenkDoldur(); await UygulaAsync(false);
    }
    // ---------- Anahtarlama Sekmesi ----------
    private void AnahtarPaneli()
    {
        var p = PanelEkle(new StackPanel { Margin = new Thickness(12, 10, 12, 6) }); _pAnahtar = p;

        var ustSatir = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 6) };
        var acik = Kutucuk(Y("Colour Key"), "ckAcik", false);
        // A swatch shows the current key colour, and clicking it opens the palette in the same way
        // as the palette button.
        _anahtarKutusu = new Border { Width = 32, Height = 32, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(20, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand };
        System.Windows.Automation.AutomationProperties.SetAutomationId(_anahtarKutusu, "ckRenk");
        var bDamla = SimgeDugme("\uEF3C", "ckDamlalik", Dil.T("ck_damlalik"));
        var bPalet = SimgeDugme("\uE790", "ckPalet", Dil.T("ck_palet")); bPalet.Margin = new Thickness(6, 0, 0, 0);
        ustSatir.Children.Add(acik); ustSatir.Children.Add(_anahtarKutusu); ustSatir.Children.Add(bDamla); ustSatir.Children.Add(bPalet);
        p.Children.Add(ustSatir);

        // This border holds every chroma control. It is disabled while Colour Key is off and
        // hidden while a luma key is active.
        var grup = new Border { BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("AlanKenar"), BorderThickness = new Thickness(1), Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 8) };
        var ic = new Grid(); grup.Child = ic;
        ic.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });
        ic.ColumnDefinitions.Add(new ColumnDefinition());
        var sol = new StackPanel(); var sag = new StackPanel();
        Grid.SetColumn(sag, 1); ic.Children.Add(sol); ic.Children.Add(sag);

        Renk(sol, Y("Chroma Key"), 0, 1, 0.18, "ckTolerans", () => R.ChromaGenislik, x => R.ChromaGenislik = x, etiketG: 185);
        var filtreSatir = new Grid { Height = 36 };
        filtreSatir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(185) });
        filtreSatir.ColumnDefinitions.Add(new ColumnDefinition());
        var fAcik = Kutucuk(Y("Chroma Key Filter"), "ckFiltreAcik", false);
        fAcik.HorizontalAlignment = HorizontalAlignment.Right; fAcik.Margin = new Thickness(0, 0, 10, 0);
        // The filter slider runs from 0 to 1 with a default of 0.5. Its value box is shown only
        // while the filter checkbox is on.
        var fK = new VKaydirici("", 0, 1, 0.5, "0.00", false, null, false, 0, 270, "ckFiltre", null, null);
        fK.Kutu.Visibility = Visibility.Collapsed;
        Grid.SetColumn(fK, 1);
        filtreSatir.Children.Add(fAcik); filtreSatir.Children.Add(fK);
        Degisince(fAcik, async () => { R.ChromaFiltreAcik = fAcik.IsChecked == true; fK.Kutu.Visibility = R.ChromaFiltreAcik ? Visibility.Visible : Visibility.Collapsed; await UygulaAsync(); });
        // Moving the filter slider only stores the value in R. The new value is applied on the
        // next UygulaAsync call.
        fK.Degisti += v => R.ChromaFiltre = v;
        _renkDoldurucular.Add(() => { fAcik.IsChecked = R.ChromaFiltreAcik; fK.Kutu.Visibility = R.ChromaFiltreAcik ? Visibility.Visible : Visibility.Collapsed; fK.Deger = R.ChromaFiltre; });
        sol.Children.Add(filtreSatir);
        var aaSatir = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(185, 4, 0, 6) };
        var aaAcik = Kutucuk(Y("Anti Aliasing"), "ckAntiAlias", false);
        // The item texts are translated through Y, so the handlers below map list positions, not
        // strings, back to the fixed "Low", "Medium" and "High" values.
        var aaSev = new ComboBox { Width = 120, Height = 22, Margin = new Thickness(10, 0, 0, 0), ItemsSource = new[] { "Low", "Medium", "High" }.Select(Y).ToList() };
        System.Windows.Automation.AutomationProperties.SetAutomationId(aaSev, "ckAntiAliasSeviye");
        Degisince(aaAcik, async () => { R.AntiAlias = aaAcik.IsChecked == true; aaSev.IsEnabled = R.AntiAlias; await UygulaAsync(); });
        // Position 0 is Low and position 2 is High. Every other position, including -1 when
        // nothing is selected, falls back to Medium.
        aaSev.SelectionChanged += async (_, __) => { R.AntiAliasSeviye = aaSev.Items.IndexOf(aaSev.SelectedItem) switch { 0 => "Low", 2 => "High", _ => "Medium" }; await UygulaAsync(); };
        // Any stored level other than Low or High selects Medium, which mirrors the mapping in the
        // handler.
        _renkDoldurucular.Add(() => { aaAcik.IsChecked = R.AntiAlias; aaSev.IsEnabled = R.AntiAlias; aaSev.SelectedIndex = R.AntiAliasSeviye == "Low" ? 0 : R.AntiAliasSeviye == "High" ? 2 : 1; });
        aaSatir.Children.Add(aaAcik); aaSatir.Children.Add(aaSev);
        sol.Children.Add(aaSatir);
        // Otomatik ayarlar
        var hazirSatir = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        hazirSatir.Children.Add(new TextBlock { Text = Y("Auto Chroma Key Presets"), Width = 185, VerticalAlignment = VerticalAlignment.Center });
        for (int n = 1; n <= 3; n++)
        {
            // The loop variable is copied because a for-loop variable is shared by every closure.
            // Without the copy, all three buttons would see 4.
            int hazirN = n;
            var hb = Dugme(hazirN.ToString(), "ckHazir" + hazirN, 36, 27); hb.Margin = new Thickness(0, 0, 6, 0);
            hb.Click += async (_, __) => await AnahtarHazirAsync(hazirN);
            hazirSatir.Children.Add(hb);
        }
        var bAnahtarReset = Dugme(Y("Reset"), "ckReset", 86, 27); bAnahtarReset.Margin = new Thickness(70, 0, 0, 0);
        // Resetting the key also repaints the swatch, because the key colour in R may have
        // changed.
        bAnahtarReset.Click += async (_, __) => { R.AnahtarSifirla(); RenkDoldur(); AnahtarKutusuBoya(); await UygulaAsync(false); };
        hazirSatir.Children.Add(bAnahtarReset);
        sol.Children.Add(hazirSatir);
        // These sliders hold the key's separate red, green and blue offsets from -1 to 1, with
        // narrower labels than the left column.
        Renk(sag, Y("Red"), -1, 1, 0, "ckR", () => R.AnahtarR, x => R.AnahtarR = x, etiketG: 80);
        Renk(sag, Y("Green"), -1, 1, 0, "ckG", () => R.AnahtarG, x => R.AnahtarG = x, etiketG: 80);
        Renk(sag, Y("Blue"), -1, 1, 0, "ckB", () => R.AnahtarB, x => R.AnahtarB = x, etiketG: 80);
        p.Children.Add(grup);

        // Luma Key + Key ve Fill Giris Kanali (orta panel)
        var luGrup = new Border { BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("AlanKenar"), BorderThickness = new Thickness(1), Padding = new Thickness(6) };
        var luIc = new StackPanel(); luGrup.Child = luIc;
        // The luma threshold slider runs from 0 to 1 and starts at 0, which means off.
        var lk = new VKaydirici(Y("Luma Key"), 0, 1, 0, "0.00", false, (System.Windows.Media.Brush)Application.Current.Resources["Text1"], false, 160, 270, "ckLuma", null, null);
        lk.Kutu.Visibility = Visibility.Collapsed;
        // A luma key above 0 hides the whole colour-key group, so only one keying mode can be
        // edited at a time. The filler below repeats this rule so a reload shows the same layout.
        // Luma keying is on only above 0.001; while it is off the slider shows 0, whatever threshold is stored.
        lk.Degisti += async v => { R.LumaEsik = v; R.LumaAcik = v > 0.001; lk.Kutu.Visibility = R.LumaAcik ? Visibility.Visible : Visibility.Collapsed; if (grup != null) grup.Visibility = R.LumaAcik ? Visibility.Collapsed : Visibility.Visible; await UygulaAsync(false); };
        _renkDoldurucular.Add(() => { lk.Deger = R.LumaAcik ? R.LumaEsik : 0; lk.Kutu.Visibility = R.LumaAcik ? Visibility.Visible : Visibility.Collapsed; if (grup != null) grup.Visibility = R.LumaAcik ? Visibility.Collapsed : Visibility.Visible; });
        luIc.Children.Add(lk);
        var kfSatir = new StackPanel { Orientation = Orientation.Horizontal };
        kfSatir.Children.Add(new TextBlock { Text = Y("Key/Fill Input"), Width = 150, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        var kfK = new ComboBox { Width = 272, Height = 22 };
        System.Windows.Automation.AutomationProperties.SetAutomationId(kfK, "ckKeyFill");
        var secenek = new List<Girdi>();
        kfK.DropDownOpened += (_, __) =>
        {
            // The list is rebuilt each time it opens so that added or removed inputs show up.
            // Index 0 is always "None", so list positions are one above those in secenek. The
            // input being edited is left out: it cannot be its own key source.
            kfK.Items.Clear(); secenek.Clear();
            kfK.Items.Add(Dil.T("None"));
            for (int i = 0; i < _m.GirdiSayisi; i++)
            {
                var g = _m.ListedekiGirdi(i);
                if (g == _g) continue;
                kfK.Items.Add(g.Baslik); secenek.Add(g);
            }
            // The stored source's position plus one is selected; an input no longer listed gives
            // -1 + 1 = 0, which is "None". Setting the index raises SelectionChanged, which writes
            // the same source back, or clears it when the input is missing.
            kfK.SelectedIndex = secenek.FindIndex(g => g.Anahtar == R.KeyFillGirdi) + 1;
        };
        kfK.SelectionChanged += async (_, __) =>
        {
            // A cleared selection (-1, while the list is rebuilt) changes nothing; index 0 ("None")
            // clears the key/fill source. The composite is rebuilt with the new source.
            if (kfK.SelectedIndex < 0) return;
            int i = kfK.SelectedIndex - 1;
            R.KeyFillGirdi = i >= 0 && i < secenek.Count ? secenek[i].Anahtar : Guid.Empty;
            await UygulaAsync();
        };
        // On a reload the combo box uses the same position-plus-one mapping as when it opens,
        // based on the list from the last time it was opened.
        _renkDoldurucular.Add(() => kfK.SelectedIndex = secenek.FindIndex(g => g.Anahtar == R.KeyFillGirdi) + 1);
        kfSatir.Children.Add(kfK);
        luIc.Children.Add(kfSatir);
        p.Children.Add(luGrup);

        // Toggling Colour Key enables or disables the whole chroma group and repaints the swatch.
        Degisince(acik, async () => { R.ChromaAcik = acik.IsChecked == true; grup.IsEnabled = R.ChromaAcik; AnahtarKutusuBoya(); await UygulaAsync(false); });
        _renkDoldurucular.Add(() => { acik.IsChecked = R.ChromaAcik; grup.IsEnabled = R.ChromaAcik; AnahtarKutusuBoya(); });
        _anahtarKutusu.MouseLeftButtonUp += (_, __) => PaletAc();
        bPalet.Click += (_, __) => PaletAc();
        // The next click on the preview picks the key colour (alpha dropped) and turns chroma on.
        bDamla.Click += (_, __) => _onizleme?.RenkSec(async c =>
        {
            // The picked colour is written as #RRGGBB with its alpha dropped, then the key is
            // refilled, repainted and applied.
            AnahtarRengiYaz($"#{c.R:X2}{c.G:X2}{c.B:X2}"); R.ChromaAcik = true;
            RenkDoldur(); AnahtarKutusuBoya(); await UygulaAsync(false);
        });
    }

    private Button SimgeDugme(string simge, string id, string? ipucu = null)
    {
        // The icon uses the "Simge" font resource at 32 by 32 pixels. The id lets UI automation
        // find the button.
        var b = new Button { Content = new TextBlock { Text = simge, FontFamily = (System.Windows.Media.FontFamily)FindResource("Simge"), FontSize = 16 }, Width = 32, Height = 32, ToolTip = ipucu, Padding = new Thickness(0) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(b, id);
        return b;
    }
    private void AnahtarKutusuBoya()
    {
        if (_anahtarKutusu == null) return;
        // If ColorConverter cannot parse the stored colour string, the swatch turns white instead
        // of an exception being thrown.
        try { _anahtarKutusu.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(R.AnahtarRengi)); }
        catch { _anahtarKutusu.Background = Brushes.White; }
    }
    /// <summary>Anahtar rengi, motorun CHROMA komutunda kullandığı renk tonuyla birlikte yazılır.</summary>
    private void AnahtarRengiYaz(string renk)
    {
        R.AnahtarRengi = renk;
        var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(renk);
        // System.Drawing's GetHue returns degrees from 0 to 360. For example, #00B140 (0, 177, 64)
        // gives about 141.7.
        R.ChromaHue = System.Drawing.Color.FromArgb(c.R, c.G, c.B).GetHue();
    }
    private async void PaletAc()
    {
        // A null result means the picker was cancelled, and in that case nothing changes.
        var s = RenkSeciciWindow.Sec(this, R.AnahtarRengi);
        if (s == null) return;
        AnahtarRengiYaz(s); RenkDoldur(); await UygulaAsync(false);
    }
    private async System.Threading.Tasks.Task AnahtarHazirAsync(int n)
    {
        // Every preset starts from reset key settings and switches chroma on before adding its own
        // values.
        R.AnahtarSifirla(); R.ChromaAcik = true;
        // Presets 1 and 2 differ only in their fixed key colour, green or blue. Both use a
        // tolerance of 0.35, the filter at 0.5 and anti-aliasing on.
        if (n == 1) { AnahtarRengiYaz("#00B140"); R.ChromaGenislik = .35; R.ChromaFiltreAcik = true; R.ChromaFiltre = .5; R.AntiAlias = true; }
        else if (n == 2) { AnahtarRengiYaz("#0047BB"); R.ChromaGenislik = .35; R.ChromaFiltreAcik = true; R.ChromaFiltre = .5; R.AntiAlias = true; }
        else
        {
            // The third preset samples the frame edges, where the background is expected, rather
            // than the whole frame.
            List<(double r, double g, double b)>? ornek = _onizleme?.KenarOrnekleri(2000);
            if (ornek == null || ornek.Count == 0) { _m.HataBildir(Dil.T("ga_kare_yok")); return; }
            // arka plan rengi: 7^3'luk kutularda en cok dolu olan ortalamasi
            var grup = ornek.GroupBy(x => ((int)(x.r * 6), (int)(x.g * 6), (int)(x.b * 6))).OrderByDescending(x => x.Count()).First();
            // The key colour is the mean of the winning bin's samples, with each channel scaled to
            // a byte and written in hex.
            AnahtarRengiYaz($"#{(byte)(grup.Average(x => x.r) * 255):X2}{(byte)(grup.Average(x => x.g) * 255):X2}{(byte)(grup.Average(x => x.b) * 255):X2}");
            // Unlike presets 1 and 2, this one uses a tolerance of 0.3 and leaves the filter value
            // at its reset value.
            R.ChromaGenislik = .3; R.ChromaFiltreAcik = true; R.AntiAlias = true; R.AntiAliasSeviye = "Medium";
        }
        // Refilling before applying keeps the tolerance, filter and anti-aliasing controls showing
        // the preset's values.
        RenkDoldur(); await UygulaAsync(false);
    }
}
