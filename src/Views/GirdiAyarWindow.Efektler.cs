/*
 * Builds and edits the effect slots of the input being configured. Removing a slot updates
 * `_g.EfektYuvalari`, refills the list, selects the neighbouring slot and applies the change.
 * Showing a slot rebuilds both settings tabs from scratch. Every slot gets four crop sliders;
 * Alpha Mask adds only a file row, while other effects add a strength slider plus LUT file or
 * shadow controls. Each control writes into the selected slot through a setter lambda and then
 * calls `UygulaAsync`, so each edit reaches the output immediately.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Views;
using static CynoBex.Core.Dil;
using CynoBex.Core.Mixer;
namespace CynoBex.Views
{
    // Girdi yönetimi penceresi (vMix InputSettingsWindow benzeri: soldaki efekt listesi + sağda
    // efekt ve kırpma ayarları). Efekt ayarları değiştikçe uygulanır.
    public partial class GirdiAyarWindow : Window 
    {
        // Sil işlemi
        private async Task EfektSilAsync ()
        {
            var secili = SeciliEfekt;
            if (secili == null)
                return;
            // The index is taken before removal so the selection can land on the slot that moves
            // into its place. For example, removing index 2 of 3 leaves Count 2, and Math.Min(2,
            // 1) selects index 1, the new last slot.
            int idx = _g.EfektYuvalari.IndexOf(secili);
            _g.EfektYuvalari.Remove(secili);
            _efektListe.SelectedItem = null;
            EfektListeDoldur();
            // When the last slot is removed, nothing is selected and the list stays empty.
            if (_g.EfektYuvalari.Count > 0)
                _efektListe.SelectedIndex = Math.Min(idx, _g.EfektYuvalari.Count - 1);
            // The removed effect is applied at once, so the output drops it without waiting for
            // another change.
            await UygulaAsync();
        }

        // Seçili efektin ayarlarını doldurur.
        private void EfektOzellikDoldur()
        {
            // Rows of both tabs (properties and crop) are rebuilt from scratch on every call; with
            // no selected effect they are left empty.
            _efektOzellik.Children.Clear();
            _efektKirp.Children.Clear();
            var y = SeciliEfekt;
            if (y == null) return;
            // Crop values are stored as 0..1 fractions of the frame. The two lambdas map a
            // fraction to a pixel count and back, using 1920 for horizontal edges and 1080 for
            // vertical ones. For example, KirpX1 = 0.25 maps to 480 and KirpY2 = 0.5 maps to 540.
            void KirpKaydirici(string ad, string id, double vars, bool yatay, Func<double> al, Action<double> ver)
            {
                double boy = yatay ? 1920 : 1080;
                var kaydirici = new VKaydirici(ad, 0, 1, vars, "0", false, (Brush)Application.Current.Resources["Text1"], true,
                    90, 230, id,
                    x => Math.Round(x * boy),
                    x => x / boy);
                kaydirici.Deger = al();
                // Each new value goes through the setter, which may clamp it against the opposite
                // edge, before the effect is reapplied.
                kaydirici.Degisti += async v => { ver(v); await UygulaAsync(); };
                _efektKirp.Children.Add(kaydirici);
            }
            // Every slot gets the four crop edges on the crop tab. KirpX1 is capped at KirpX2 - 0.01
            // so the left edge always stays at least 0.01 of the width (about 19 px at 1920) left
            // of the right edge; the other three edges keep the same minimum gap.
            KirpKaydirici("Left:", "maskL", 0, true, () => y.KirpX1, v => y.KirpX1 = Math.Min(v, y.KirpX2 - 0.01));
            KirpKaydirici("Top:", "maskU", 0, false, () => y.KirpY1, v => y.KirpY1 = Math.Min(v, y.KirpY2 - 0.01));
            KirpKaydirici("Right:", "maskR", 1, true, () => y.KirpX2, v => y.KirpX2 = Math.Max(v, y.KirpX1 + 0.01));
            KirpKaydirici("Bottom:", "maskB", 1, false, () => y.KirpY2, v => y.KirpY2 = Math.Max(v, y.KirpY1 + 0.01));
            // Alpha Mask shows only the mask file row, then returns before the generic slider
            // helpers are used.
            if (y.NormalAd == "AlphaMask")
            {
                // Alpha Mask takes its mask file from a localized dialog filter. Returning here
                // means this effect gets no strength slider.
                DosyaSatir(T("selvabexMaskeFiltre"), "maskPng");
                return;
            }
            // Builds one row with a bold label, a bar, a value box and a reset button. All three
            // controls write through `ver` and then reapply. `bicim` uses invariant culture, so
            // 0.5 is shown as "0.5" on every locale.
            void Kaydirici(string ad, string id, double min, double max, double vars, Func<double> al, Action<double> ver, string bicim = "0.##")
            {
                var satir = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 4, 0, 4)
                };
                satir.Children.Add(new TextBlock
                {
                    Text = Y(ad),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    Width = 76,
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(0, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                var kaydirici = new YatayCubuk
                {
                    Width = 274,
                    Min = min,
                    Max = max,
                    Dolgu = true,
                    Deger = al()
                };
                AutomationProperties.SetAutomationId(kaydirici, id);
                var kutu = VmixDugme.KoyuKutu(44);
                kutu.Text = al().ToString(bicim, System.Globalization.CultureInfo.InvariantCulture);
                kutu.Margin = new Thickness(2, 0, 2, 0);
                AutomationProperties.SetAutomationId(kutu, id + "Deger");
                // Reset puts the default `vars` into the slot, the bar and the box together so the
                // three stay in step.
                var sifirla = VmixDugme.Sifirla(id + "Reset", async () =>
                {
                    ver(vars);
                    kaydirici.Deger = vars;
                    kutu.Text = vars.ToString(bicim, System.Globalization.CultureInfo.InvariantCulture);
                    await UygulaAsync();
                });
                kaydirici.Degisti += async v =>
                {
                    ver(v);
                    kutu.Text = v.ToString(bicim, System.Globalization.CultureInfo.InvariantCulture);
                    await UygulaAsync();
                };
                // Only Enter commits typed text. A comma is turned into a dot, so "0,5" reads as
                // 0.5. The parsed value is clamped to min..max, so typing 80 for shadow X stores
                // 50. Text that does not parse leaves the slot unchanged.
                kutu.KeyDown += async (_, e) =>
                {
                    if (e.Key == Key.Enter && double.TryParse(
                            kutu.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var d))
                    {
                        d = Math.Clamp(d, min, max);
                        ver(d);
                        kaydirici.Deger = d;
                        await UygulaAsync();
                    }
                };
                satir.Children.Add(kaydirici);
                satir.Children.Add(kutu);
                satir.Children.Add(sifirla);
                _efektOzellik.Children.Add(satir);
            }
            // Shows only the file name of `y.Dosya`, or the translated "None" when it is empty,
            // and puts the full path in the tooltip. The LUT row and the mask row both read and
            // write the same `Dosya` field.
            void DosyaSatir(string filtre, string id)
            {
                var satir = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(80, 6, 0, 0)
                };
                var yol = new TextBlock
                {
                    Text = string.IsNullOrEmpty(y.Dosya) ? Y("None") : System.IO.Path.GetFileName(y.Dosya),
                    Width = 214,
                    Background = KoyuListeZemini,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(2),
                    ToolTip = y.Dosya
                };
                AutomationProperties.SetAutomationId(yol, id + "Yol");
                var goz = new Button
                {
                    Content = T("gozat"),
                    Width = 100,
                    Height = 26,
                    Margin = new Thickness(6, 0, 0, 0),
                    FontWeight = FontWeights.Bold
                };
                AutomationProperties.SetAutomationId(goz, id + "Gozat");
                // A cancelled dialog changes nothing. After a pick, the path is stored and
                // applied, and then the whole panel is rebuilt, because the name label is only set
                // when the row is created.
                goz.Click += async (_, _) =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = filtre,
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
                    };
                    if (dlg.ShowDialog() == true)
                    {
                        y.Dosya = dlg.FileName;
                        await UygulaAsync();
                        EfektOzellikDoldur();
                    }
                };
                satir.Children.Add(yol);
                satir.Children.Add(goz);
                _efektOzellik.Children.Add(satir);
            }
            // Every other effect has a strength (0..1, reset to the effect's default); the LUT also
            // takes its .cube file and the shadow its offset and blur (P1..P3).
            Kaydirici("Strength:", "efGuc", 0, 1, EfektYuvasi.Yeni(y.NormalAd).Guc, () => y.Guc, v => y.Guc = v);
            // Effects other than LUT and Shadow get the strength slider only.
            switch (y.NormalAd)
            {
                case "LUT":
                    DosyaSatir("LUT (*.cube)|*.cube", "lutDosya");
                    break;
                case "Shadow":
                    // The shadow offsets range from -50 to 50 and reset to 10. Blur ranges from 0
                    // to 50 and resets to 8.
                    Kaydirici("X:", "golgeX", -50, 50, 10, () => y.P1, v => y.P1 = v);
                    Kaydirici("Y:", "golgeY", -50, 50, 10, () => y.P2, v => y.P2 = v);
                    Kaydirici("Blur:", "golgeBulaniklik", 0, 50, 8, () => y.P3, v => y.P3 = v);
                    break;
            }
        }
    }
}
