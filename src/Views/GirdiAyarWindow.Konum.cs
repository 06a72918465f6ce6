/*
 * Builds the position panel of the input settings window. It holds zoom, axis ratio, pan and
 * rotation sliders, four crop edges, a border toggle with colour, thickness and radius, and
 * reset/copy/paste buttons. Each control writes into KonumHedefi and then awaits KonumUygulaAsync
 * to apply the change. Each control also adds a delegate to _konumDoldurucular, so KonumDoldur can
 * reload every control from the current target. Picking an entry in _konumHedef sets _konumKatman
 * and reloads, and layer 0 hides the crop and border controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CynoBex.Core.Kaynak;
using CynoBex.Core.Mixer;
using MColor = System.Windows.Media.Color;

namespace CynoBex.Views;

public partial class GirdiAyarWindow : Window
{
    // ───── Konum ─────

    private void KonumPaneliKur()
    {
        var kirpAcik = new CheckBox { Content = "Kırp" };
        var kirp = new StackPanel();
        var kAcik = new CheckBox { Content = "Kenarlık" };
        var renk = new Border { Width = 24, Height = 16 };
        var kalin = new TextBox();
        var yari = new TextBox();
        var kenar = new StackPanel();

        VKaydirici Kaydirici(Panel p, string ad, double min, double max, double vars,
            string id, bool kalin, Func<double> al, Action<double> ver, string bicim = "0.###")
        {
            // Local helper for the plain sliders: a change runs the setter and then applies, and
            // the added refresher copies the getter's value back into the slider.
            var k = new VKaydirici(ad, min, max, vars, bicim, true,
                (Brush)Application.Current.Resources["Text1"], kalin, 100, 240, id);
            k.Degisti += async v => { ver(v); await KonumUygulaAsync(); };
            _konumDoldurucular.Add(() => k.Deger = al());
            p.Children.Add(k);
            return k;
        }

        // Zoom/konum: iki kolon; her biri kendi dar sütunu.
        var z = new StackPanel();
        var p = new StackPanel();

        var zoom = Kaydirici(z, "Yakınlaştırma", 0.2, 5, 1, "konum.zoom", true, () => KonumHedefi.ZoomX,
            v => KonumHedefi.Zoom = v, "0.00");
        // A zoom change also reloads the whole panel, so the ratio sliders show the values
        // KonumHedefi holds after Zoom is set.
        zoom.Degisti += _ => KonumDoldur();
        Kaydirici(z, "X Oranı", 0.2, 5, 1, "konum.zxoran", true, () => KonumHedefi.ZoomX,
            v => KonumHedefi.ZoomX = v, "0.00");
        Kaydirici(z, "Y Oranı", 0.2, 5, 1, "konum.zyoran", true, () => KonumHedefi.ZoomY,
            v => KonumHedefi.ZoomY = v, "0.00");
        // Pan runs from −3 to 3. The format shows an explicit sign for positive and negative
        // values and a bare 0 at zero.
        Kaydirici(p, "X Konumu", -3, 3, 0, "konum.panx", true, () => KonumHedefi.PanX,
            v => KonumHedefi.PanX = v, "+0;−0;0");
        Kaydirici(p, "Y Konumu", -3, 3, 0, "konum.pany", true, () => KonumHedefi.PanY,
            v => KonumHedefi.PanY = v, "+0;−0;0");

        // Rotation reads and writes through DonmeOku/DonmeYaz for the axis in _eksen. It is kept
        // in _donmeK so the axis button and the +90° button can update it.
        _donmeK = Kaydirici(DonmeKonum, "Dönme", -600, 600, 0, "konum.donme", true, () => DonmeOku(), async v =>
        {
            DonmeYaz(v);
            await KonumUygulaAsync();
        }, "+0;−0;0");
        _eksenDugme.Content = _eksen;
        _konumDoldurucular.Add(() => _donmeK.Deger = DonmeOku());

        _eksenDugme.Click += (_, _) =>
        {
            // Cycles Z → X → Y → Z, and any other value falls back to Z.
            _eksen = _eksen == "Z" ? "X" : _eksen == "X" ? "Y" : "Z";
            _eksenDugme.Content = _eksen;
            // Switching axis only reloads the slider for the new axis; nothing is applied.
            _donmeK.Deger = DonmeOku();
        };

        var cevir = new Button { Content = "+90°" };
        cevir.Click += async (_, _) =>
        {
            var v = DonmeOku() + 90;
            // A single wrap keeps a turn past 180 inside the signed range, for example 120 + 90 =
            // 210 → −150.
            if (v > 180) v -= 360;
            DonmeYaz(v);
            _donmeK.Deger = v;
            await KonumUygulaAsync();
        };
        DonmeKonum.Children.Add(cevir);

        async Task KirpAcikDegisti()
        {
            // An indeterminate checkbox (null) counts as off.
            KonumHedefi.KirpAcik = kirpAcik.IsChecked.GetValueOrDefault();
            KonumDoldur();
            await KonumUygulaAsync();
        }
        kirpAcik.Click += async (_, _) => await KirpAcikDegisti();

        // Kırp: dört sınır; 0..1 (ekran oranı), piksel olarak gösterilir.
        VKaydirici Kirp(string ad, string id, double vars, bool yatay,
            Func<double> al, Action<double> ver)
        {
            // Crop edges are stored as 0..1 fractions but shown in pixels of a 1920×1080 frame.
            // For example, 0.25 on a horizontal edge shows 480, and typing 540 on a vertical edge
            // stores 0.5.
            var boy = yatay ? 1920.0 : 1080.0;
            var k = new VKaydirici(ad, 0, 1, vars, "0", false,
                (Brush)Application.Current.Resources["Text1"], true, 76, 170, id,
                x => Math.Round(x * boy), x => x / boy);
            k.Degisti += async v =>
            {
                ver(v);
                await KonumUygulaAsync();
            };
            _konumDoldurucular.Add(() => k.Deger = al());
            kirp.Children.Add(k);
            return k;
        }

        // Each setter keeps near edges at least 0.001 below far edges, so the crop box can never
        // collapse or invert. For example, with KirpX2 = 0.5, setting Sol to 0.7 stores 0.499.
        Kirp("Sol", "konum.kirp.sol", 0, true, () => KonumHedefi.KirpX1,
            v => KonumHedefi.KirpX1 = Math.Min(v, KonumHedefi.KirpX2 - 0.001));
        Kirp("Üst", "konum.kirp.ust", 0, false, () => KonumHedefi.KirpY1,
            v => KonumHedefi.KirpY1 = Math.Min(v, KonumHedefi.KirpY2 - 0.001));
        Kirp("Sağ", "konum.kirp.sag", 1, true, () => KonumHedefi.KirpX2,
            v => KonumHedefi.KirpX2 = Math.Max(v, KonumHedefi.KirpX1 + 0.001));
        Kirp("Alt", "konum.kirp.alt", 1, false, () => KonumHedefi.KirpY2,
            v => KonumHedefi.KirpY2 = Math.Max(v, KonumHedefi.KirpY1 + 0.001));

        async Task KenarDegisti()
        {
            KonumHedefi.Kenarlik = kAcik.IsChecked.GetValueOrDefault();
            // Turning the border on with zero or negative thickness gives a default of 4, so the
            // border is visible at once.
            if (KonumHedefi.Kenarlik && KonumHedefi.KenarlikKalinlik <= 0)
                KonumHedefi.KenarlikKalinlik = 4;
            KonumDoldur();
            await KonumUygulaAsync();
        }
        kAcik.Click += async (_, _) => await KenarDegisti();

        // Kenarlık kalınlığı/yarıçapı serbest sayı (0–200).
        async void KenarSayiYaz(TextBox t, Action<double> ver)
        {
            // Accepts a comma or a dot as the decimal mark and clamps the value to 0..200. For
            // example, "12,5" becomes 12.5 and "350" becomes 200.
            if (double.TryParse(t.Text.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v))
            {
                ver(Math.Clamp(v, 0, 200));
                await KonumUygulaAsync();
            }
            // Runs even when parsing fails, so invalid text is replaced by the stored value.
            KonumDoldur();
        }

        kalin.KeyDown += (_, e) =>
        {
            // Enter or leaving the box commits the typed value.
            if (e.Key == Key.Enter) KenarSayiYaz(kalin, v => KonumHedefi.KenarlikKalinlik = v);
        };
        kalin.LostKeyboardFocus += (_, _) => KenarSayiYaz(kalin, v => KonumHedefi.KenarlikKalinlik = v);
        yari.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) KenarSayiYaz(yari, v => KonumHedefi.KenarlikYaricap = v);
        };
        yari.LostKeyboardFocus += (_, _) => KenarSayiYaz(yari, v => KonumHedefi.KenarlikYaricap = v);

        renk.MouseLeftButtonUp += async (_, _) =>
        {
            var s = RenkSeciciWindow.Sec(this, KonumHedefi.KenarlikRengi);
            // A null result means the picker was closed without a choice, so nothing changes.
            if (s == null) return;
            KonumHedefi.KenarlikRengi = s;
            KonumDoldur();
            await KonumUygulaAsync();
        };

        var sifirla = new Button { Content = "SIFIRLA", Width = 80 };
        sifirla.Click += async (_, _) =>
        {
            KonumHedefi.KonumSifirla();
            // Only layer 0 clears the view-wide mirror flag.
            if (_konumKatman == 0)
                _g.Gorunum.Ayna = false;   // bölgelerin aynası vardır
            KonumDoldur();
            await KonumUygulaAsync();
        };

        void KenarDoldur()
        {
            // Crop and border controls apply only to layers above 0. The crop checkbox is hidden
            // but keeps its space, while the border row collapses.
            var kirpVar = _konumKatman > 0;
            kirpAcik.Visibility = kirpVar ? Visibility.Visible : Visibility.Hidden;
            // On layer 0 the crop sliders stay enabled. On other layers they follow the crop
            // checkbox.
            kirp.IsEnabled = !kirpVar || KonumHedefi.KirpAcik;
            kenar.Visibility = kirpVar ? Visibility.Visible : Visibility.Collapsed;
            kirpAcik.IsChecked = KonumHedefi.KirpAcik;
            kAcik.IsChecked = KonumHedefi.Kenarlik;
            foreach (UIElement x in new UIElement[] { renk, kalin, yari })
                x.IsEnabled = KonumHedefi.Kenarlik;
            try
            {
                // An unparsable colour string shows a white swatch instead of throwing.
                renk.Background = new SolidColorBrush((MColor)ColorConverter.ConvertFromString(
                    KonumHedefi.KenarlikRengi));
            }
            catch { renk.Background = Brushes.White; }
            kalin.Text = KonumHedefi.KenarlikKalinlik.ToString("0");
            yari.Text = KonumHedefi.KenarlikYaricap.ToString("0");
        }
        _konumDoldurucular.Add(KenarDoldur);

        _konumHedef.SelectionChanged += (_, _) =>
        {
            // A SelectedIndex of −1 (no selection) is treated as layer 0.
            _konumKatman = Math.Max(0, _konumHedef.SelectedIndex);
            KonumDoldur();
        };

        var kopyala = new Button { Content = "KOPYALA", Width = 80 };
        // Copy keeps a snapshot of the current target for later pasting.
        kopyala.Click += (_, _) => _konumPanosu = KonumHedefi.Kopya();

        var yapistir = new Button { Content = "YAPIŞTIR", Width = 80 };
        yapistir.Click += async (_, _) =>
        {
            // Paste does nothing until something has been copied.
            if (_konumPanosu == null) return;
            KonumHedefi.KonumAl(_konumPanosu);
            KonumDoldur();
            await KonumUygulaAsync();
        };

        p.Children.Add(sifirla);
        p.Children.Add(kopyala);
        p.Children.Add(yapistir);
        kenar.Children.Add(kAcik);
        kenar.Children.Add(renk);
        kenar.Children.Add(kalin);
        kenar.Children.Add(yari);
        // The final layout order inside KonumIzgara is zoom column, pan column, crop toggle, crop
        // sliders, then the border row.
        KonumIzgara.Children.Add(z);
        KonumIzgara.Children.Add(p);
        KonumIzgara.Children.Add(kirpAcik);
        KonumIzgara.Children.Add(kirp);
        KonumIzgara.Children.Add(kenar);
    }
}
