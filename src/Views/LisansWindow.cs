/*
 * Builds a WPF dialog that shows and changes the license held by the static Lisans type. The
 * constructor flag picks one of two modes: at startup, DialogResult tells the caller whether the
 * program may open, and otherwise the window just closes. All controls are made in code, and
 * Yenile rereads Lisans to update the card, the button visibility and the captions after every
 * change. Key activation, license release and the connection recheck are async handlers that
 * disable their button, await a Lisans call, report through Mesaj and refresh. Gorunum and
 * EngelMetni are static and need no window instance.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Selvabex.Arayuz;
using CynoBex.Core;
using CynoBex.Views;

namespace CynoBex.Views
{
    /// <summary>
    /// ObroTro lisans penceresi.
    /// </summary>
    public sealed class LisansWindow : Window
    {
        /// <summary>
        /// Startup mode flag, fixed for the window's lifetime; it decides how closing sets
        /// DialogResult and whether the trial button and the exit/continue caption are used.
        /// </summary>
        private readonly bool _baslangic;
        /// <summary>
        /// The summary card, refilled from Gorunum on every Yenile call.
        /// </summary>
        private readonly LisansKarti _kart = new() { Margin = new Thickness(0, 6, 0, 14) };
        /// <summary>
        /// Holds the key label, the input row and the hint; Yenile hides it while licensed, and the
        /// _degistir button can show it again.
        /// </summary>
        private readonly StackPanel _anahtarPaneli = new();
        private readonly TextBox _anahtar;
        private readonly TextBlock _mesaj;
        private readonly ListView _makineler;
        private readonly Button _etkinlestir, _tasi, _yeniden, _denetle, _birak, _degistir, _deneme, _kapat;
        /// <summary>
        /// Move address from the last "dolu" activation reply; null until then, and _tasi stays
        /// hidden while it is null.
        /// </summary>
        private string _tasimaAdresi;

        /// <summary>
        /// Sets an automation id on each interactive control, which lets UI automation find it by a
        /// stable name.
        /// </summary>
        private static void Kimlik(UIElement e, string id) => AutomationProperties.SetAutomationId(e, id);

        /// <summary>
        /// Shared button factory: it sets the fixed height and padding, adds a right gap of 8 for
        /// the next button, and sets the automation id.
        /// </summary>
        private static Button Dugme(string t, string id)
        {
            var b = new Button { Content = t, Height = 32, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 8, 0) };
            Kimlik(b, id);
            return b;
        }

        /// <summary>
        /// Builds the whole layout top to bottom, wires the handlers, then calls Yenile once so the
        /// first frame already matches the license state.
        /// </summary>
        public LisansWindow(bool baslangic)
        {
            _baslangic = baslangic;
            Title = "cynoBex — " + Core.Dil.T("ls_baslik");
            Style = (Style)Application.Current.FindResource("KoyuPencere");
            Width = 660;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            // At startup there is no owner window, so the dialog centres on screen and gets its
            // own taskbar entry; otherwise it centres on its owner.
            WindowStartupLocation = baslangic
                ? System.Windows.WindowStartupLocation.CenterScreen
                : System.Windows.WindowStartupLocation.CenterOwner;
            ShowInTaskbar = baslangic;

            // Upper casing turns typed key characters into capitals as they are entered.
            Kimlik(_anahtar = new TextBox { Height = 32, FontSize = 16, FontFamily = new FontFamily("Consolas"), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, CharacterCasing = System.Windows.Controls.CharacterCasing.Upper }, "ls-anahtar");
            Kimlik(_mesaj = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) }, "ls-mesaj");
            Kimlik(_makineler = new ListView { Height = 110, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed }, "ls-makineler");
            _makineler.View = new GridView { Columns =
            {
                new GridViewColumn { Header = Core.Dil.T("ls_bilgisayar"), DisplayMemberBinding = new System.Windows.Data.Binding("Ad"), Width = 300 },
                new GridViewColumn { Header = Core.Dil.T("ls_son_gorulme"), DisplayMemberBinding = new System.Windows.Data.Binding("Son"), Width = 200 },
            } };

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = "cynoBex", FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(_kart);

            _anahtarPaneli.Children.Add(new TextBlock { Text = Core.Dil.T("ls_anahtar"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            var satir = new DockPanel();
            // The button is docked right and added before the text box, so the box, as the
            // DockPanel's last child, fills the rest of the row.
            _etkinlestir = Dugme(Core.Dil.T("ls_etkinlestir"), "ls-etkinlestir"); _etkinlestir.Margin = new Thickness(8, 0, 0, 0); DockPanel.SetDock(_etkinlestir, System.Windows.Controls.Dock.Right);
            satir.Children.Add(_etkinlestir);
            satir.Children.Add(_anahtar);
            _anahtarPaneli.Children.Add(satir);
            _anahtarPaneli.Children.Add(new TextBlock { Text = Core.Dil.T("ls_anahtar_ipucu"), FontSize = 12, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Text2"), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            panel.Children.Add(_anahtarPaneli);

            panel.Children.Add(_mesaj);
            panel.Children.Add(_makineler);

            var tasimaSatiri = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            _tasi = Dugme(Core.Dil.T("ls_tasi"), "ls-tasi"); _yeniden = Dugme(Core.Dil.T("ls_yeniden"), "ls-yeniden");
            // The move and retry buttons start hidden and appear only after a "dolu" reply in
            // EtkinlestirAsync.
            _tasi.Visibility = _yeniden.Visibility = Visibility.Collapsed;
            _denetle = Dugme(Core.Dil.T("ls_yeniden"), "ls-denetle");
            tasimaSatiri.Children.Add(_tasi); tasimaSatiri.Children.Add(_yeniden); tasimaSatiri.Children.Add(_denetle);
            panel.Children.Add(tasimaSatiri);

            // Alt kısım: solda bırak ve değiştir, sağda deneme ve kapat düğmeleri.
            var alt = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
            _birak = Dugme(Core.Dil.T("ls_birak"), "ls-birak");
            _deneme = Dugme("", "ls-deneme");
            _kapat = Dugme(Core.Dil.T(baslangic ? "ls_cikis" : "kapat"), "ls-kapat");
            _kapat.Margin = new Thickness(0);
            DockPanel.SetDock(_kapat, System.Windows.Controls.Dock.Right);
            var saglar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            saglar.Children.Add(_deneme);
            saglar.Children.Add(_kapat);
            DockPanel.SetDock(saglar, System.Windows.Controls.Dock.Right);
            _degistir = Dugme(Selvabex.Arayuz.OrtakMetin.T("ls_degistir"), "ls-degistir");
            // Lets a licensed user bring back the key panel to enter another key; the next Yenile
            // hides it again while the license holds.
            _degistir.Click += (_, _) => { _anahtarPaneli.Visibility = Visibility.Visible; _degistir.Visibility = Visibility.Collapsed; _anahtar.Focus(); _anahtar.SelectAll(); };
            var solar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            solar.Children.Add(_birak);
            solar.Children.Add(_degistir);
            // saglar is docked right and added first, so solar, as the last child, takes the
            // remaining width on the left.
            alt.Children.Add(saglar);
            alt.Children.Add(solar);
            panel.Children.Add(alt);

            Content = panel;

            // Prefills the stored key, or an empty box when none is stored.
            _anahtar.Text = Lisans.KayitliAnahtar ?? "";
            _etkinlestir.Click += async (_, _) => await EtkinlestirAsync();
            _yeniden.Click += async (_, _) => await EtkinlestirAsync();
            // Recheck: reruns Lisans.AcilisAsync, then at startup closes with true once licensed;
            // otherwise the message is cleared, or shows the unreachable text if the trial is
            // still blocked by the internet or clock condition.
            _denetle.Click += async (_, _) =>
            {
                _denetle.IsEnabled = false;
                Mesaj(Core.Dil.T("ls_baglaniyor"), false);
                await Lisans.AcilisAsync(false);
                _denetle.IsEnabled = true;
                Yenile();
                if (Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.Lisansli && _baslangic) { DialogResult = true; return; }
                Mesaj(Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.DenemeBitti && Lisans.Engel is Selvabex.Lisanslama.DenemeEngeli.InternetGerekli or Selvabex.Lisanslama.DenemeEngeli.SaatYanlis ? Core.Dil.T("ls_ulasilamadi") : "", true);
            };
            _anahtar.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await EtkinlestirAsync(); };
            // Opens the move address with the shell's default handler; any failure to start it is
            // swallowed.
            _tasi.Click += (_, _) => { if (_tasimaAdresi != null) try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_tasimaAdresi) { UseShellExecute = true }); } catch { } };
            _birak.Click += async (_, _) =>
            {
                // Release happens only after an explicit Yes in the confirmation box.
                if (KoyuMesaj.Goster(this, Core.Dil.T("ls_birak_onay"), "cynoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                _birak.IsEnabled = false;
                var s = await Lisans.BirakAsync();
                _birak.IsEnabled = true;
                // Only a "birakildi" reply counts as success; any other status shows the server
                // message as an error.
                Mesaj(s.Durum == "birakildi" ? Core.Dil.T("ls_birakildi") : Core.Dil.T("ls_hata", s.Mesaj), s.Durum != "birakildi");
                Yenile();
            };
            _deneme.Click += (_, _) => { DialogResult = true; };
            _kapat.Click += (_, _) =>
            {
                // At startup the result is true only when licensed, so a caller that checks it
                // opens the program only then; setting DialogResult closes the dialog.
                if (_baslangic) DialogResult = Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.Lisansli;
                else Close();
            };
            // Açılışta sağ üstten (X) kapatılırsa: deneme bitmişse program açılmaz.
            Closing += (_, e) =>
            {
                // Only a startup close that has set no result is decided here; buttons that
                // already set DialogResult keep their value. Closing with X still lets the program
                // open during a trial or while licensed.
                // The state is reloaded so a trial that ran out while the dialog stayed open is seen by the caller.
                if (_baslangic) Lisans.Yukle();
                if (_baslangic && DialogResult is null)
                    DialogResult = Lisans.Durum != Selvabex.Lisanslama.LisansDurumu.DenemeBitti;
            };

            Yenile();
            Loaded += (_, _) =>
            {
                // Activating the window and briefly making it topmost brings it to the front
                // without leaving it always on top.
                Activate();
                Topmost = true;
                Topmost = false;
                // When unlicensed, the key box gets focus with its text selected, so typing
                // replaces the prefilled key.
                if (Lisans.Durum != Selvabex.Lisanslama.LisansDurumu.Lisansli) { _anahtar.Focus(); _anahtar.SelectAll(); }
            };
        }

        /// <summary>Lisansın güncel görünümü.</summary>
        public static LisansGorunumu Gorunum()
        {
            // Collects the fields the card needs; fields from Gecerli fall back to empty text or
            // null when there is no valid license, and the seat row is added only when Gecerli is
            // present.
            var engel = EngelMetni(Lisans.Engel);
            return new LisansGorunumu(Lisans.Durum, engel, Lisans.DenemeKalanGun,
                Lisans.Gecerli?.Sahip ?? "", Lisans.KayitliAnahtar ?? "",
                Lisans.Gecerli?.LisansBitis, Lisans.GuncellemeBitis, Lisans.GuncellemeHakkiVar,
                Lisans.Gecerli?.BelirtecBitis, Lisans.BilgisayarAdi,
                Lisans.Gecerli is { } b ? [(Selvabex.Arayuz.OrtakMetin.T("ls_koltuk"), b.Koltuk.ToString())] : []);
        }

        /// <summary>
        /// Maps a trial block to its text key; any value other than the three listed gets the
        /// trial-ended text.
        /// </summary>
        public static string EngelMetni(Selvabex.Lisanslama.DenemeEngeli e) => Core.Dil.T(e switch
        {
            Selvabex.Lisanslama.DenemeEngeli.InternetGerekli => "ls_internet_gerekli",
            Selvabex.Lisanslama.DenemeEngeli.SaatYanlis => "ls_saat_yanlis",
            Selvabex.Lisanslama.DenemeEngeli.SanalMakine => "ls_sanal",
            _ => "ls_deneme_bitti",
        });

        /// <summary>
        /// Single place that syncs the UI with the current Lisans state; call it after every
        /// operation that may change the license.
        /// </summary>
        private void Yenile()
        {
            _kart.Yenile(Gorunum());
            bool lisansli = Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.Lisansli;
            _anahtarPaneli.Visibility = lisansli ? Visibility.Collapsed : Visibility.Visible;
            _degistir.Visibility = lisansli ? Visibility.Visible : Visibility.Collapsed;
            _birak.Visibility = Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.Lisansli ? Visibility.Visible : Visibility.Collapsed;
            // The continue-trial button exists only in startup mode and only while the trial is
            // running; its caption carries the remaining day count.
            _deneme.Visibility = _baslangic && Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.Deneme ? Visibility.Visible : Visibility.Collapsed;
            // Recheck is offered only when the trial has ended because the internet was needed or
            // the clock was wrong.
            _denetle.Visibility = Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.DenemeBitti && Lisans.Engel is Selvabex.Lisanslama.DenemeEngeli.InternetGerekli or Selvabex.Lisanslama.DenemeEngeli.SaatYanlis
                ? Visibility.Visible : Visibility.Collapsed;
            _deneme.Content = Core.Dil.T("ls_deneme_devam", Lisans.DenemeKalanGun);
            // At startup the close button reads continue when licensed and exit otherwise, which
            // matches what _kapat returns.
            if (_baslangic) _kapat.Content = Core.Dil.T(Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.Lisansli ? "ls_devam" : "ls_cikis");
        }

        /// <summary>
        /// Shows one status line, coloured with the error or success brush from the application
        /// resources.
        /// </summary>
        private void Mesaj(string s, bool hata)
        {
            _mesaj.Text = s;
            _mesaj.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(hata ? "HataYazi" : "BasariYazi");
        }

        private async Task EtkinlestirAsync()
        {
            // A key shorter than 8 characters after trimming, such as "AB12", is rejected locally
            // and no request is made.
            var anahtar = _anahtar.Text.Trim();
            if (anahtar.Length < 8) { Mesaj(Core.Dil.T("ls_anahtar_gerekli"), true); return; }
            // Both activate buttons stay disabled while the request is pending.
            _etkinlestir.IsEnabled = _yeniden.IsEnabled = false;
            Mesaj(Core.Dil.T("ls_baglaniyor"), false);
            var s = await Lisans.EtkinlestirAsync(anahtar);
            _etkinlestir.IsEnabled = _yeniden.IsEnabled = true;
            // Hides the move controls before each result, so a machine list from an earlier
            // attempt does not stay visible.
            _tasi.Visibility = _yeniden.Visibility = _makineler.Visibility = Visibility.Collapsed;
            switch (s.Durum)
            {
                case "tamam":
                    Mesaj(Core.Dil.T("ls_etkinlesti"), false);
                    Yenile();
                    // At startup the success text stays visible for 900 ms before the dialog
                    // closes with true.
                    if (_baslangic) { await Task.Delay(900); DialogResult = true; }
                    break;
                case "dolu":
                    Mesaj(Core.Dil.T("ls_dolu", s.Mesaj), true);
                    // Each machine becomes an object with Ad and Son to match the column bindings;
                    // an empty label shows "?", and the last-seen time uses the day.month.year
                    // hour:minute format.
                    _makineler.ItemsSource = s.Makineler.Select(m => new { Ad = m.Etiket.Length > 0 ? m.Etiket : "?", Son = m.SonGorulme.ToString("dd.MM.yyyy HH:mm") }).ToList();
                    _tasimaAdresi = s.TasimaAdresi;
                    _makineler.Visibility = _yeniden.Visibility = Visibility.Visible;
                    _tasi.Visibility = _tasimaAdresi != null ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case "gecersiz": Mesaj(Core.Dil.T("ls_gecersiz"), true); break;
                case "suresi-doldu": Mesaj(Core.Dil.T("ls_suresi_doldu"), true); break;
                default: Mesaj(Core.Dil.T("ls_hata", s.Mesaj), true); break;
            }
        }
    }
}
