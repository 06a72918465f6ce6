/*
 * Backs the tally and PTZ sections of an input settings window with small helper classes. Each
 * helper keeps references to its controls and to the owning window, and turns control events into
 * writes on pencere._g and calls through pencere._m or pencere.Ptz. PTZ handlers copy the trimmed
 * address box into _g.PtzAdres before sending, so commands use whatever address is typed at that
 * moment. Loading code sets control selections, and the flags dolduruyor and _konumYukleniyor keep
 * the resulting change events from writing back half-loaded values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

public partial class GirdiAyarWindow : Window
{
    /// <summary>
    /// A layer counts as filled when its Girdi is anything other than Guid.Empty.
    /// </summary>
    private static bool KatmanDolu(GirdiKatmani k) => k.Girdi != Guid.Empty;

    private static Gorunum GorunumKopyala(GirdiKatmani k) => k.Gorunum.Kopya();

    // ---- Arduino tally bölümü ----------------------------------------------

    private sealed class ArduinoTallyBolumu
    {
        public Grid g = null!;
        /// <summary>
        /// True only while Doldur runs. Setting com or no there raises SelectionChanged, which
        /// calls Kaydet, and this flag makes Kaydet return instead of saving half-filled
        /// selections.
        /// </summary>
        public bool dolduruyor;
        public ComboBox com = null!;
        public GirdiAyarWindow pencere = null!;
        public ComboBox no = null!;
        public TextBlock durum = null!;
        public string url = "";

        /// <summary>
        /// Adds a right-aligned label to row satir of g, so g must be assigned before the first
        /// call.
        /// </summary>
        public TextBlock Etiket(string metin, int satir)
        {
            var etiket = new TextBlock
            {
                Text = metin,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            Grid.SetRow(etiket, satir);
            g.Children.Add(etiket);
            return etiket;
        }

        public void Doldur()
        {
            dolduruyor = true;
            // Index 0 is always the placeholder entry, so real serial ports start at index 1.
            var portlar = new[] { Y("None") }.Concat(MixerMotoru.SeriPortlar()).ToList();
            com.ItemsSource = portlar;
            // An empty TallyCom gives 0. A stored "COM3" that is no longer listed gives IndexOf =
            // -1, which Math.Max turns into 0. A port found at position 2 selects 2.
            com.SelectedIndex = Math.Max(0, pencere._g.TallyCom.Length == 0
                ? 0
                : portlar.IndexOf(pencere._g.TallyCom));
            if (com.SelectedIndex < 0)
            {
                com.SelectedIndex = 0;
            }
            no.SelectedItem = pencere._g.TallyNo;
            durum.Text = Y(pencere._m.ArduinoTallyDurumu(pencere._g));
            dolduruyor = false;
        }

        public void Kaydet()
        {
            if (dolduruyor)
            {
                return;
            }
            // Both index 0 (placeholder) and -1 (nothing selected) save an empty port string.
            string port = com.SelectedIndex <= 0 ? "" : (string)com.SelectedItem;
            // Falls back to 1 when no's selection is not a boxed int, for example when nothing is
            // selected.
            int numara = no.SelectedItem is int n ? n : 1;
            pencere._m.ArduinoTallyAyarla(pencere._g, port, numara);
            // Re-reads the status after applying, so the label shows the result of the new port
            // and number.
            durum.Text = Y(pencere._m.ArduinoTallyDurumu(pencere._g));
        }

        /// <summary>
        /// Rebuilds the list each time the dropdown opens, so ports plugged in since the last fill
        /// appear.
        /// </summary>
        public void PortlarAcildi(object? sender, EventArgs e) => Doldur();

        public void ComDegisti(object sender, SelectionChangedEventArgs e) => Kaydet();

        public void NoDegisti(object sender, SelectionChangedEventArgs e) => Kaydet();

        public void UrlKopyala(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from the clipboard is swallowed, so a failed copy leaves the
                // window unchanged.
                Clipboard.SetText(url);
            }
            catch
            {
            }
        }
    }

    // ---- PTZ bölümü --------------------------------------------------------

    private sealed class PtzBolumu
    {
        public GirdiAyarWindow pencere = null!;
        public TextBox adr = null!;
        public Slider hiz = null!;
        public Slider kol = null!;
        public ComboBox tip = null!;
        public StackPanel adrSat = null!;
        public Grid govde = null!;
        public StackPanel hizSat = null!;
        public Button odak = null!;
        public Button sanal = null!;
        public Button baglan = null!;
        public CheckBox tally = null!;
        public CheckBox kucuk = null!;
        public TextBlock bagDurum = null!;

        public async void EveDon(object sender, RoutedEventArgs e)
        {
            pencere._g.PtzAdres = adr.Text.Trim();
            await pencere.Ptz("home", hiz.Value);
        }

        public async void Durdur(object sender, MouseButtonEventArgs e)
        {
            await pencere.Ptz("stop", hiz.Value);
        }

        public async void ZoomDurdur(object sender, MouseButtonEventArgs e)
        {
            await pencere.Ptz("zoomstop", hiz.Value);
        }

        /// <summary>
        /// Treats kol as a spring-loaded lever: the sign picks the direction and the magnitude
        /// becomes the speed. For example, 0.4 sends zoomin at 0.4, -0.4 sends zoomout at 0.4, and
        /// 0.03 counts as centred and sends zoomstop.
        /// </summary>
        public async void ZoomDegisti(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (Math.Abs(e.NewValue) < 0.05)
            {
                await pencere.Ptz("zoomstop", 0);
                return;
            }
            pencere._g.PtzAdres = adr.Text.Trim();
            await pencere.Ptz(e.NewValue > 0 ? "zoomin" : "zoomout", Math.Abs(e.NewValue));
        }

        public void ZoomBirak(object sender, MouseButtonEventArgs e)
        {
            // Resetting to 0 raises ValueChanged, so ZoomDegisti sends the zoomstop.
            kol.Value = 0;
        }

        public async void OtoOdak(object sender, RoutedEventArgs e)
        {
            await pencere.Ptz("focusauto", 0);
        }

        public async void SanalGirdiOlustur(object sender, RoutedEventArgs e)
        {
            pencere._g.PtzAdres = adr.Text.Trim();
            // A null result means success; any returned text is reported with a "PTZ: " prefix.
            string? hata = await pencere._m.PtzSanalGirdiAsync(pencere._g);
            if (hata != null)
            {
                pencere._m.HataBildir("PTZ: " + hata);
            }
        }

        /// <summary>
        /// Index 0 dims and disables all five controls but leaves baglan usable. Index 1 enables
        /// everything. Index 2 enables body and speed but disables address, focus, virtual and
        /// connect.
        /// </summary>
        public void EtkinlikGuncelle()
        {
            bool acik = tip.SelectedIndex > 0;
            bool sanalMi = tip.SelectedIndex == 2;
            foreach (UIElement f in new UIElement[] { adrSat, govde, hizSat, odak, sanal })
            {
                f.IsEnabled = acik;
                f.Opacity = acik ? 1 : 0.75;
            }
            baglan.IsEnabled = true;
            baglan.Opacity = 1;
            foreach (UIElement f in new UIElement[] { adrSat, odak, sanal, baglan })
            {
                if (sanalMi)
                {
                    f.IsEnabled = false;
                    f.Opacity = 0.75;
                }
            }
        }

        public void TurDegisti(object sender, SelectionChangedEventArgs e)
        {
            // Skips saving while the window loads its values, so the programmatic selection from
            // Yukle does not overwrite PtzTur.
            if (pencere._konumYukleniyor)
            {
                return;
            }
            // The index order must match Yukle and EtkinlikGuncelle: 1 is VISCA over IP, 2 is
            // Virtual, and anything else is None.
            pencere._g.PtzTur = tip.SelectedIndex switch
            {
                1 => "VISCA over IP",
                2 => "Virtual",
                _ => "None",
            };
            EtkinlikGuncelle();
        }

        public void AdresKaydet(object sender, RoutedEventArgs e)
        {
            pencere._g.PtzAdres = adr.Text.Trim();
        }

        /// <summary>
        /// Completes synchronously; the Task return only fits callers that await a handler.
        /// </summary>
        public Task TallyDegisti()
        {
            pencere._g.PtzTally = tally.IsChecked.GetValueOrDefault();
            return Task.CompletedTask;
        }

        public Task KucukResimDegisti()
        {
            pencere._g.PtzKucukResim = kucuk.IsChecked.GetValueOrDefault();
            return Task.CompletedTask;
        }

        public async void BaglantiSina(object sender, RoutedEventArgs e)
        {
            pencere._g.PtzAdres = adr.Text.Trim();
            // Shows a placeholder while the query is pending; the brush keeps its previous colour
            // until the answer arrives.
            bagDurum.Text = "…";
            bool bagli = await ViscaSorgulaAsync(pencere._g.PtzAdres);
            bagDurum.Text = Y(bagli ? "Connected" : "Not responding");
            // The result picks both the text and a brush resource, BasariYazi or HataYazi, from
            // the window's resources.
            bagDurum.Foreground = (Brush)pencere.FindResource(bagli ? "BasariYazi" : "HataYazi");
        }

        public void Yukle()
        {
            int secim;
            // A virtual setup gives 2. PtzTur "None" with an empty address gives 0. Anything else,
            // including "None" with an address still stored, gives 1.
            if (MixerMotoru.SanalPtzMi(pencere._g))
            {
                secim = 2;
            }
            else if (pencere._g.PtzTur == "None" && pencere._g.PtzAdres.Length <= 0)
            {
                secim = 0;
            }
            else
            {
                secim = 1;
            }
            tip.SelectedIndex = secim;
            if (tip.SelectedIndex < 0)
            {
                tip.SelectedIndex = 0;
            }
            tally.IsChecked = pencere._g.PtzTally;
            kucuk.IsChecked = pencere._g.PtzKucukResim;
            // Called directly because TurDegisti may return early during loading and skip the
            // enable update.
            EtkinlikGuncelle();
        }
    }

    /// <summary>
    /// One instance per direction button: k holds the command sent when the button is pressed, and
    /// ptz supplies the address box and speed slider.
    /// </summary>
    private sealed class YonKomutu
    {
        public string k = "";
        public PtzBolumu ptz = null!;

        public async void Basildi(object sender, MouseButtonEventArgs e)
        {
            ptz.pencere._g.PtzAdres = ptz.adr.Text.Trim();
            await ptz.pencere.Ptz(k, ptz.hiz.Value);
        }
    }

    /// <summary>
    /// The same pattern as YonKomutu, with the command held in kom.
    /// </summary>
    private sealed class AyarKomutu
    {
        public string kom = "";
        public PtzBolumu ptz = null!;

        public async void Basildi(object sender, MouseButtonEventArgs e)
        {
            ptz.pencere._g.PtzAdres = ptz.adr.Text.Trim();
            await ptz.pencere.Ptz(kom, ptz.hiz.Value);
        }
    }

    // ---- Kırpma / kenar bölümü ---------------------------------------------

    private sealed partial class KirpKenarBolumu
    {
        public GirdiAyarWindow pencere = null!;
        public CheckBox kirpAcik = null!;
        public StackPanel kirp = null!;
        public CheckBox kAcik = null!;
        public TextBox kalin = null!;
        public TextBox yari = null!;
        public StackPanel kenar = null!;
        public Border renk = null!;
        public Action<double> solAyarla = null!;
        public Action<double> ustAyarla = null!;
        public Action<double> sagAyarla = null!;
        public Action<double> altAyarla = null!;
    }
}
