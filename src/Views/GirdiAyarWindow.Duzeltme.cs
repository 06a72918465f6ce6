/*
 * Builds two panels of the input settings window and fills them from the current settings. The
 * colour panel creates one TeknikAlan per Lift, Gamma and Gain row, each owning a wheel, a
 * brightness bar, three R/G/B bars and three number boxes, plus Hue/Sat rows, an ON toggle, a
 * display switch, a presets menu and an auto-correct button. The effects panel lists the input's
 * effect slots with move, add and remove buttons and Properties/Crop tabs. Both panels register
 * refresh delegates in _renkDoldurucular, and edits are pushed through UygulaAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>Bir girdinin ayar penceresi: renk ve efekt yuvaları. Her değişiklik canlı olarak sinyale girer.</summary>
public partial class GirdiAyarWindow : Window
{
    // ---------------- Custom paneli ----------------

    /// <summary>Custom paneli — tekerlekler + sayı kutuları + Hue/Sat.</summary>
    private void DuzeltmePaneli()
    {
        // The panel is stored in _pDuzeltme so other parts of the window can reach it after
        // construction.
        var p = PanelEkle(new Grid { Background = Koyu });
        _pDuzeltme = p;
        var s = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        p.Children.Add(s);

        // ON · [Görünüm] · [Hazır▾]
        var ust = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        // The ON toggle's checked state and caption are set by the panel-wide filler added at the
        // end of this method, not here.
        var on = new ToggleButton { Content = Y("ON"), Width = 44, Height = 26, Style = (Style)FindResource("AcKapa"), FontWeight = FontWeights.Bold };
        AutomationProperties.SetAutomationId(on, "ccAcik");
        var gorunum = new Button { Width = 428, Height = 26, Margin = new Thickness(4, 0, 4, 0), FontWeight = FontWeights.Bold };
        AutomationProperties.SetAutomationId(gorunum, "ccGorunum");
        var hazir = new Button { Width = 113, Height = 26, Content = Y("Presets") + "  ▾" };
        AutomationProperties.SetAutomationId(hazir, "ccHazir");
        ust.Children.Add(on); ust.Children.Add(gorunum); ust.Children.Add(hazir);
        s.Children.Add(ust);

        // Tekerlekler + kutular/çubuklar
        var teker = new StackPanel { Orientation = Orientation.Horizontal };
        s.Children.Add(teker);
        // Collects each wheel area's GorunumGuncelle so the panel-wide filler can switch every
        // area between wheels and bars in one pass.
        var tekerlekler = new List<Action>();
        // Each tuple gives a name, a getter for the matching array in R, the neutral value and a
        // scale. The getter is a lambda, so TeknikAlan reads R's array when it needs it rather
        // than holding one array from build time.
        foreach (var (ad, dizi, notr, olcek) in new (string, Func<double[]> dizi, double notr, double olcek)[]
                 { ("Lift", () => R.CcLift, 0, 0.5), ("Gamma", () => R.CcGamma, 0, 0.5),
                   ("Gain", () => R.CcGain, 1, 0.5) })
        {
            var a = new TeknikAlan(this, dizi, notr, olcek);
            // Sıra: başlık → tekerlek+çubuk → R/G/B kutuları.
            var alan = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
            // Başlık: Reset sağa yaslanır, ad ortalanır
            var baslik = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            // The reset button's automation id is built from the name, for example ccLiftReset,
            // and it calls the area's own Sifirla.
            var reset = VmixDugme.Sifirla("cc" + ad + "Reset", a.Sifirla);
            DockPanel.SetDock(reset, Dock.Right);
            baslik.Children.Add(reset);
            baslik.Children.Add(new TextBlock { Text = Y(ad), Foreground = Brushes.White, FontWeight = FontWeights.Bold,
                                                  HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            alan.Children.Add(baslik);

            // Tekerlek + parlaklık çubuğu
            var kap = new Grid { Height = 140 };
            a.tekerlekGrubu = new StackPanel { Orientation = Orientation.Horizontal };
            a.tek = new RenkTekerlegi();
            AutomationProperties.SetAutomationId(a.tek, "cc" + ad + "Tekerlek");
            // The range is centred on the neutral value: Lift and Gamma (neutral 0) run from -1 to
            // 1, and Gain (neutral 1) runs from 0 to 2.
            a.parlak = new DikeyCubuk { Width = 20, Min = a.notr - 1, Max = a.notr + 1, Margin = new Thickness(8, 1, 0, 1) };
            AutomationProperties.SetAutomationId(a.parlak, "cc" + ad + "Y");
            a.tekerlekGrubu.Children.Add(a.tek);
            a.tekerlekGrubu.Children.Add(a.parlak);

            // R/G/B çubukları: başta gizli
            a.cubukGrubu = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
            a.cubuklar = new DikeyCubuk[3];
            a.kutu = new TextBox[3];
            Color[] renk = { Color.FromRgb(224, 32, 32), Color.FromRgb(16, 176, 16), Color.FromRgb(32, 64, 240) };
            for (int u = 0; u < 3; u++)
            {
                // The loop variable is copied because a C# for-loop variable is shared across
                // iterations. Without the copy, every Degisti lambda would see u == 3 and index
                // past the array.
                int k = u;
                // The bars take the same neutral-centred range as the brightness bar, each with
                // its own channel colour, and every bar after the first is spaced 10 to the right.
                a.cubuklar[k] = new DikeyCubuk { Width = 40, Min = a.notr - 1, Max = a.notr + 1, Renk = renk[k], Margin = new Thickness(k == 0 ? 0 : 10, 1, 0, 1) };
                AutomationProperties.SetAutomationId(a.cubuklar[k], $"cc{ad}Cubuk{k}");
                a.cubuklar[k].Degisti += v => a.Cubuktan(k, v);
                a.cubukGrubu.Children.Add(a.cubuklar[k]);
            }
            kap.Children.Add(a.tekerlekGrubu);
            kap.Children.Add(a.cubukGrubu);
            alan.Children.Add(kap);

            // R/G/B kutuları
            var kutular = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            for (int x = 0; x < 3; x++) // R, G, B
            {
                // This is a per-iteration copy for the same closure reason as above, so the
                // KeyDown and focus handlers of each box read their own channel.
                int k = x;
                a.kutu[k] = VmixDugme.KoyuKutu(40);
                a.kutu[k].Margin = new Thickness(k == 0 ? 0 : 10, 0, 0, 0);
                // Indexing the string gives ids such as ccLiftR, ccGammaG and ccGainB.
                AutomationProperties.SetAutomationId(a.kutu[k], $"cc{ad}{"RGB"[k]}");
                // A typed value is committed either by Enter or by leaving the box, so an edit is
                // never lost when the user tabs or clicks away.
                a.kutu[k].KeyDown += (_, ke) => { if (ke.Key == Key.Enter) a.KutuOku(k); };
                a.kutu[k].LostKeyboardFocus += (_, __) => a.KutuOku(k);
                kutular.Children.Add(a.kutu[k]);
            }
            alan.Children.Add(kutular);
            teker.Children.Add(alan);

            // The wheel and brightness handlers are attached only after all the controls are built
            // and configured, so setting Min, Max and other properties above cannot invoke
            // Tekerlekten or Parlaktan.
            a.dolduruluyor = false;                              // artık kullanıcı değişikliği say
            a.tek.Degisti += a.Tekerlekten;
            a.parlak.Degisti += a.Parlaktan;
            // Doldur is queued before the panel-wide filler below, so each area is filled from R
            // before the display mode is applied.
            _renkDoldurucular.Add(a.Doldur);
            tekerlekler.Add(a.GorunumGuncelle);
        }

        // Hue / Sat + Basic Auto Correct
        var alt = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 14, 0, 0) };
        // Hue and Sat each get a getter and setter pair, so the row reads and writes R directly.
        HueSatSatiri(alt, "Hue", () => R.CcHue, v => R.CcHue = v);
        HueSatSatiri(alt, "Sat", () => R.CcSaturation, v => R.CcSaturation = v);
        var oto = Dugme(Y("Basic Auto Correct"), "ccOto", 0, 26);
        oto.MinWidth = 134;
        oto.Margin = new Thickness(8, 0, 0, 0);
        oto.FontWeight = FontWeights.Bold;
        oto.Click += TemelOtoDuzelt;
        alt.Children.Add(oto);
        s.Children.Add(alt);

        // Added after the three wheel fillers, so the panel-wide filler runs last: ON state, the
        // display label (wheels or bars), and each wheel area shown in that display.
        _renkDoldurucular.Add(() =>
        {
            on.IsChecked = R.CcAcik;
            on.Content = Y(R.CcAcik ? "ON" : "OFF");
            gorunum.Content = Y("Display") + ": " + Y(R.CcCubuk ? "Colour Bars" : "Colour Wheels");
            foreach (var t in tekerlekler) t();
        });
        // Turning the toggle writes R.CcAcik and updates its caption immediately, then applies the
        // change.
        Degisince(on, () => { R.CcAcik = on.IsChecked == true; on.Content = Y(R.CcAcik ? "ON" : "OFF"); return UygulaAsync(false); });
        // The display button switches between colour wheels and R/G/B bars; nothing is sent.
        gorunum.Click += (_, __) => { R.CcCubuk = !R.CcCubuk; RenkDoldur(); };
        // The presets menu is anchored to its own button.
        hazir.Click += (_, __) => HazirMenusu(hazir);
    }

    /// <summary>Önizleme karesinden örnek al; kanal başına %1/%99 noktalarından Lift ve Gain değerlerini
    /// hesaplayıp tekerlekleri doldur.</summary>
    private async Task TemelOtoDuzeltAsync()
    {
        // Up to 4000 samples are requested from the preview. With no preview or no samples, an
        // error is shown and the method returns before any setting is touched.
        var ornek = _onizleme?.KareOrnekleri(4000);
        if (ornek == null || ornek.Count == 0) { _m.HataBildir(Dil.T("ga_kare_yok")); return; }
        // These selectors pick the first, second and third component of each sample, one per
        // colour channel, in the same order as the indices of CcLift and CcGain.
        var kanallar = new Func<(double, double, double), double>[]
        {
            c => c.Item1, c => c.Item2, c => c.Item3
        };
        // Colour settings are reset first, so the result depends only on the computed Lift and
        // Gain, and correction is switched on.
        R.RenkSifirla();
        R.CcAcik = true;
        for (int k = 0; k < 3; k++)
        {
            // Each channel's sample values are sorted so that percentiles can be read by index.
            var v = ornek.Select(kanallar[k]).OrderBy(x => x).ToList();
            // For 4000 samples the indices are 40 and 3960. The upper point is kept at least 0.1
            // above the lower one, so a flat channel cannot give a tiny divisor. For example,
            // a0=0.5 with a 99% value of 0.55 gives b0=0.6.
            double a0 = v[(int)(v.Count * 0.01)], b0 = Math.Max(a0 + 0.1, v[(int)(v.Count * 0.99)]);
            // Gain stretches the 99% point toward 1: b0=0.8 gives 1.25, and the result is clamped
            // to 0.5–2.0.
            R.CcGain[k] = Math.Clamp(1.0 / b0, 0.5, 2.0);
            // Lift pulls the 1% point down by 1.2 times its value, and it is never positive:
            // a0=0.05 gives -0.06, clamped to -0.5–0.
            R.CcLift[k] = Math.Clamp(-a0 * 1.2, -0.5, 0);
        }
        // The wheels are refreshed from the new values before they are applied.
        RenkDoldur();
        await UygulaAsync(false);
    }

    // ---------------- Effects paneli ----------------

    /// <summary>Efekt paneli: ızgara (liste + yukarı/aşağı butonları + altta +/-) ve sağda PROPERTIES/CROP
    /// sekmeleri ile seçili yuvanın özellik ve kırpma alanları.</summary>
    private void EfektPaneli()
    {
        // The panel is stored in _pEfekt for access elsewhere in the window.
        var p = PanelEkle(new Grid { Background = Koyu });
        _pEfekt = p;

        // Efekt listesi + yukarı/aşağı butonları (ızgaranın sol sütunu)
        var izgara = new Grid { Margin = new Thickness(4, 30, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        // The list column is 470 wide and the move-button column is 46, with a 180-high list row
        // and an auto-height row for the add and remove buttons.
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        izgara.RowDefinitions.Add(new RowDefinition { Height = new GridLength(180) });
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _efektListe = new ListBox { Background = KoyuListeZemini, BorderThickness = new Thickness(0), Foreground = Brushes.White };
        AutomationProperties.SetAutomationId(_efektListe, "efListe");
        _efektListe.ItemContainerStyle = EfektSatirStili();
        // Any change in the selected slot refills the property area for that slot.
        _efektListe.SelectionChanged += (_, __) => EfektOzellikDoldur();
        izgara.Children.Add(_efektListe);

        var sagButonlar = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        var yukari = SimgeDugmeKoyu("\uE70E", "efYukari");
        var asagi = SimgeDugmeKoyu("\uE70D", "efAsagi");
        asagi.Margin = new Thickness(0, 4, 0, 0);
        // Moving by -1 or +1 shifts the selected slot up or down in the order.
        yukari.Click += (_, __) => EfektTasi(-1);
        asagi.Click += (_, __) => EfektTasi(1);
        sagButonlar.Children.Add(yukari);
        sagButonlar.Children.Add(asagi);
        Grid.SetColumn(sagButonlar, 1);
        izgara.Children.Add(sagButonlar);

        // Alttaki "+" (ekle) ve "-" (sil) düğmeleri listenin hemen altında
        var altButonlar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var arti = SimgeDugmeKoyu("\uE710", "efEkle");
        var eksi = SimgeDugmeKoyu("\uE738", "efSil");
        eksi.Margin = new Thickness(2, 0, 0, 0);
        arti.Click += (_, __) => EfektMenusu();
        eksi.Click += async (_, __) => await EfektSilAsync();
        altButonlar.Children.Add(arti);
        altButonlar.Children.Add(eksi);
        Grid.SetRow(altButonlar, 1);
        izgara.Children.Add(altButonlar);
        p.Children.Add(izgara);

        // Sağda: sekmeler + seçili yuvanın özellik paneli
        var ozellik = new StackPanel { Margin = new Thickness(530, 34, 10, 0), HorizontalAlignment = HorizontalAlignment.Left, Width = 400 };

        var sekme = new StackPanel { Orientation = Orientation.Horizontal };
        _ozellikSekme = new ToggleButton { Content = Y("Properties"), Width = 110, Height = 30, Style = (Style)FindResource("AcKapa"), IsChecked = true, FontWeight = FontWeights.Bold };
        _kirpSekme = new ToggleButton { Content = Y("Crop"), Width = 118, Height = 30, Style = (Style)FindResource("AcKapa"), Margin = new Thickness(6, 0, 0, 0), FontWeight = FontWeights.Bold };
        AutomationProperties.SetAutomationId(_ozellikSekme, "efOzellik");
        AutomationProperties.SetAutomationId(_kirpSekme, "efKirp");
        // Each tab is linked with the other as its partner, so the call is made in both
        // directions.
        SekmeBagla(_ozellikSekme, _kirpSekme);
        SekmeBagla(_kirpSekme, _ozellikSekme);
        sekme.Children.Add(_ozellikSekme);
        sekme.Children.Add(_kirpSekme);
        ozellik.Children.Add(sekme);

        _efektOzellik = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The crop area starts collapsed, matching the Properties tab being checked at start.
        _efektKirp = new StackPanel { Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        ozellik.Children.Add(_efektOzellik);
        ozellik.Children.Add(_efektKirp);
        p.Children.Add(ozellik);

        // The effects list is registered with the same fillers as the colour panel, so a refresh
        // rebuilds this list too.
        _renkDoldurucular.Add(EfektListeDoldur);
    }

    /// <summary>Small square dark-icon button (up/down/+/−).</summary>
    private Button SimgeDugmeKoyu(string simge, string id)
    {
        // The icon glyph is drawn in the "Simge" font resource, and the caller supplies both the
        // glyph and the automation id.
        var dugme = new Button
        {
            Content = new TextBlock { Text = simge, FontFamily = (FontFamily)FindResource("Simge"), FontSize = 16, Foreground = Brushes.White },
            Width = 36, Height = 36, Padding = new Thickness(0),
            // Opak koyu zemin: küçük işlem düğmeleri her zeminde okunur kalsın.
            Background = new SolidColorBrush(Color.FromRgb(58, 70, 82))
        };
        AutomationProperties.SetAutomationId(dugme, id);
        return dugme;
    }

    /// <summary>Effects listesinde düz, kompakt satır üslubu.</summary>
    private Style EfektSatirStili()
    {
        var stil = new Style(typeof(ListBoxItem));
        stil.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        // The template replaces the default item chrome with a single Border named "b" around the
        // content.
        var sablon = new ControlTemplate(typeof(ListBoxItem));
        var kutu = new FrameworkElementFactory(typeof(Border), "b");
        kutu.SetValue(Border.PaddingProperty, new Thickness(6, 6, 6, 6));
        kutu.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        kutu.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        sablon.VisualTree = kutu;
        var seciliTetik = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        // The setter targets "b" by name, so the selected background from the "Program" resource
        // is painted on the Border rather than on the item itself.
        seciliTetik.Setters.Add(new Setter(Border.BackgroundProperty, FindResource("Program"), "b"));
        sablon.Triggers.Add(seciliTetik);
        stil.Setters.Add(new Setter(Control.TemplateProperty, sablon));
        return stil;
    }

    /// <summary>Efekt listesini girdinin yuvalarından yeniden kurar; önceki seçimi korur, yoksa son
    /// yuvayı seçer.</summary>
    private void EfektListeDoldur()
    {
        if (_efektListe == null) return;
        // The current selection is read before the items are cleared. Its Tag still points to the
        // slot object, so the selection can be matched again after the rebuild.
        var r = _efektListe.SelectedItem;
        // Unnamed slots are removed from the model itself before rows are built. This keeps row
        // indices equal to indices in EfektYuvalari, which the selection restore below depends on.
        _g.EfektYuvalari.RemoveAll(y => y.Ad.Length == 0);
        _efektListe.Items.Clear();
        foreach (var y in _g.EfektYuvalari)
        {
            // The slot is kept in Tag on both the row content and the row.
            var sag = new StackPanel { Orientation = Orientation.Horizontal, Tag = y };
            var gozYazi = new TextBlock { Text = y.Acik ? "\uE890" : "\uED1A", FontFamily = (FontFamily)FindResource("Simge"), FontSize = 15, Foreground = Brushes.White };
            var goz = new Button { Content = gozYazi, Width = 26, Height = 20, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, ToolTip = Dil.T("ef_goz") };
            AutomationProperties.SetAutomationId(goz, "efGoz-" + y.NormalAd);
            // The eye button flips the slot's enabled flag, updates its glyph and applies at once,
            // without needing the row to be selected.
            goz.Click += async (_, _) =>
            {
                y.Acik = !y.Acik;
                gozYazi.Text = y.Acik ? "\uE890" : "\uED1A";
                await UygulaAsync(true);   // açık/kapalı anında sinyale girsin
            };
            sag.Children.Add(goz);
            sag.Children.Add(new TextBlock { Text = Y(y.GorunenAd), Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });

            var satir = new ListBoxItem { Content = sag, Tag = y };
            AutomationProperties.SetAutomationId(satir, "ef-" + y.NormalAd);
            AutomationProperties.SetName(satir, y.GorunenAd);
            _efektListe.Items.Add(satir);
        }
        // The earlier slot is found by reference. If it no longer exists, the last slot is
        // selected. With three slots and the second previously selected, the index is 1. With an
        // empty list, Count-1 gives -1, so nothing is selected.
        _efektListe.SelectedIndex = _g.EfektYuvalari.IndexOf((r as ListBoxItem)?.Tag as EfektYuvasi) is var d && d >= 0 ? d : _g.EfektYuvalari.Count - 1;
        // The property area is refilled explicitly, since it should not depend on SelectionChanged
        // firing when the index happens to stay the same.
        EfektOzellikDoldur();
    }
}
