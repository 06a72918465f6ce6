/*
 * A WPF window for one call guest, found by room, built entirely in code: it shows connection
 * status, the chat, push-to-talk, a talkback microphone choice and, when the guest allows it,
 * remote device controls. Yenile is the single redraw routine. It runs on load, after a talk
 * change and whenever the AramaKonukDegisti event names this room, and is posted to the dispatcher
 * in that last case. User actions go out through Komut, AramaKonusAsync or AramaMesaj. The
 * _dolduruyor flag is set while code fills the lists and slider, so their change handlers don't
 * send those values back as commands.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CynoBex.Core;
using CynoBex.Core.Mixer;
using Mixer = CynoBex.Core.Mixer;
namespace CynoBex.Views;

/// <summary>
/// Sealed, with a private constructor, so it can only be opened through Ac.
/// </summary>
public sealed class AramaKonukWindow : KoyuAracPenceresi
{
    private readonly MixerMotoru _m;
    private readonly Girdi _g;
    private readonly string _oda;
    private readonly AramaKonuk _k;

    private readonly TextBlock _durum;
    private readonly StackPanel _satirlar;
    private readonly ScrollViewer _kaydir;
    private readonly TextBox _metin;

    private readonly StackPanel _aygitlar;
    private readonly TextBlock _yonetimYok;
    private readonly ComboBox _kam, _mik, _hop, _ses;
    private readonly ComboBox _tbMik;
    private readonly Button _mikDugme, _kamDugme, _cevir, _odak, _fener, _yenile;
    private readonly Button _konus;
    private readonly CheckBox _surekli;
    private readonly Slider _zoom;
    private readonly FrameworkElement _kamSatir, _mikSatir, _hopSatir, _zoomSatir;
    /// <summary>
    /// Debounce timer for the zoom slider: each value change restarts it, and the command is sent
    /// only after 250 ms without further change.
    /// </summary>
    private readonly DispatcherTimer _zoomZaman;

    /// <summary>
    /// True while code, not the user, is changing list selections or the slider. Every selection
    /// and value handler returns early while it is set.
    /// </summary>
    private bool _dolduruyor;
    /// <summary>
    /// Fingerprint of the chat last drawn. Yenile rebuilds the chat rows only when the fingerprint
    /// differs.
    /// </summary>
    private string _sohbetIz = "";
    /// <summary>
    /// Talkback microphones in the same order as _tbMik's items. The combo holds display names
    /// only, so the selected index maps back to an Id through this list.
    /// </summary>
    private List<(string Ad, string Id)> _tbListe = new();

    /// <summary>
    /// Passes a per-room key and a factory to TekPencere.Goster; the factory only builds the window
    /// and sets its owner.
    /// </summary>
    public static void Ac(Window sahip, MixerMotoru m, Girdi g, string oda) =>
        TekPencere.Goster($"arama-konuk:{oda}", () => new AramaKonukWindow(m, g, oda) { Owner = sahip });

    /// <summary>
    /// Looks up a brush in the application resources and falls back to the given brush when it is
    /// absent or is not a Brush.
    /// </summary>
    private static Brush Firca(string ad, Brush yedek) =>
        Application.Current.TryFindResource(ad) as Brush ?? yedek;

    /// <summary>
    /// Fixed-height combo with an automation id, so UI automation can find each list by name.
    /// </summary>
    private static ComboBox Liste(string id)
    {
        var c = new ComboBox { Height = 28 };
        AutomationProperties.SetAutomationId(c, id);
        return c;
    }

    /// <summary>
    /// Two-column row: a 110-pixel label, trimmed with an ellipsis, and the control stretching over
    /// the rest.
    /// </summary>
    private static FrameworkElement Satir(string etiket, FrameworkElement denetim)
    {
        var s = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        s.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        s.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var t = new TextBlock { Text = etiket, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(denetim, 1);
        s.Children.Add(t);
        s.Children.Add(denetim);
        return s;
    }

    /// <summary>
    /// Fetches first, then fills under the _dolduruyor guard, so restoring the saved choice does
    /// not trigger TbMikSecildi to save it again.
    /// </summary>
    private async Task MikrofonlariDoldurAsync()
    {
        // A failed fetch leaves an empty list, and the combo ends up empty.
        try { _tbListe = await _m.TalkbackMikrofonlariAsync(); }
        catch { _tbListe = new(); }
        _dolduruyor = true;
        _tbMik.Items.Clear();
        foreach (var p in _tbListe)
            _tbMik.Items.Add(p.Ad.StartsWith("WASAPI: ", StringComparison.Ordinal) ? p.Ad[8..] : p.Ad);
        // FindIndex returns -1 when the saved Id is not in the list, which leaves nothing
        // selected.
        _tbMik.SelectedIndex = _tbListe.FindIndex(x => x.Id == _m.Ayarlar.AramaTalkbackMikrofon);
        _dolduruyor = false;
    }

    /// <summary>
    /// Sends the talk start (ac) or stop request. A non-null result is an error text shown in
    /// orange.
    /// </summary>
    private async Task KonusAsync(bool ac)
    {
        var hata = await _m.AramaKonusAsync(_oda, ac);
        if (hata != null)
        {
            _durum.Text = hata;
            _durum.Foreground = Firca("Orange", Brushes.Orange);
            // If starting fails, the continuous box is unticked so the UI does not claim a latched
            // talk that never began.
            if (ac && _surekli.IsChecked == true) _surekli.IsChecked = false;
        }
        else
        {
            Yenile();
        }
    }

    /// <summary>
    /// Whitespace-only input is ignored, but the text is sent as typed, untrimmed. The box is then
    /// cleared and refocused for the next message.
    /// </summary>
    private void Gonder()
    {
        if (_metin.Text.Trim().Length == 0) return;
        _m.AramaMesaj(_oda, _metin.Text);
        _metin.Clear();
        _metin.Focus();
    }

    /// <summary>
    /// Sends a named command to the guest, with an optional value wrapped as a JSON value. For
    /// example, FenerTik passes a bool, and ZoomZamanDoldu passes a double rounded to 2 places.
    /// Errors show in orange in the status line.
    /// </summary>
    private void Komut(string ad, object? deger = null)
    {
        var hata = _m.AramaKomut(_oda, ad, deger == null ? null : System.Text.Json.Nodes.JsonValue.Create(deger));
        if (hata != null)
        {
            _durum.Text = hata;
            _durum.Foreground = Firca("Orange", Brushes.Orange);
        }
    }

    /// <summary>
    /// True only when the device object has this key as a JSON boolean true. A missing key, a null
    /// device object or a non-bool value all give false.
    /// </summary>
    private bool Acik(string ad) => _k.Aygit?[ad] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Sends the Id stored in the chosen item's Tag. It is skipped while Doldur is setting the
    /// selection from the guest's own report.
    /// </summary>
    private void Aygit(ComboBox c, string komut)
    {
        if (_dolduruyor) return;
        if (c.SelectedItem is ComboBoxItem ci && ci.Tag is string id) Komut(komut, id);
    }

    /// <summary>
    /// The whole UI is derived from the current guest state. Running it twice with unchanged state
    /// changes nothing visible, and the chat is not rebuilt.
    /// </summary>
    private void Yenile()
    {
        Visibility G(bool b) => b ? Visibility.Visible : Visibility.Collapsed;
        _dolduruyor = true;
        // Falls back to the arama_konuk_ad text when the guest has no name. This name is also used
        // in the chat headers and fingerprint.
        var ad = _k.Ad.Length > 0 ? _k.Ad : Dil.T("arama_konuk_ad");
        if (!_k.Bagli)
        {
            _durum.Text = Dil.T("arama_bagli_degil");
            _durum.Foreground = Brushes.Gray;
        }
        else
        {
            // Status parts are joined with " · ". For example, a connected guest with device
            // "Pixel", mode "foto" and Yayinda set gives four parts: the connected text, Pixel,
            // the foto mode text and the live text. Any Kip other than "ses" or "foto" counts as
            // video.
            var parca = new List<string> { Dil.T("arama_bagli", ad) };
            if (_k.Cihaz.Length > 0) parca.Add(_k.Cihaz);
            parca.Add(Dil.T(_k.Kip == "ses" ? "arama_kip_ses" : _k.Kip == "foto" ? "arama_kip_foto" : "arama_kip_video"));
            if (_k.Yayinda) parca.Add(Dil.T("arama_yayinda"));
            if (_k.Konusuyor) parca.Add(Dil.T("arama_konusuyor"));
            _durum.Text = string.Join("  ·  ", parca);
            _durum.Foreground = _k.Konusuyor ? Firca("Orange", Brushes.Orange) : Brushes.White;
        }

        // Device controls need a connected guest that allows control and has reported a device
        // object. Otherwise the placeholder text shows instead.
        var yonetilebilir = _k.Bagli && _k.Yonetilebilir && _k.Aygit != null;
        _yonetimYok.Text = Dil.T(_k.Bagli ? "arama_yonetim_bekleniyor" : "arama_bagli_degil");
        _yonetimYok.Visibility = yonetilebilir ? Visibility.Collapsed : Visibility.Visible;
        _aygitlar.Visibility = yonetilebilir ? Visibility.Visible : Visibility.Collapsed;
        if (yonetilebilir && _k.Aygit is { } a)
        {
            Doldur(_kam, a["kam"], a["kamSecili"]?.ToString() ?? "");
            Doldur(_mik, a["mik"], a["mikSecili"]?.ToString() ?? "");
            Doldur(_hop, a["hop"], a["hopSecili"]?.ToString() ?? "");
            // A row is hidden when its list came back empty.
            _kamSatir.Visibility = G(_kam.Items.Count > 0);
            _mikSatir.Visibility = G(_mik.Items.Count > 0);
            _hopSatir.Visibility = G(_hop.Items.Count > 0);
            _mikDugme.Content = Dil.T(Acik("mikAcik") ? "arama_mik_kapat" : "arama_mik_ac");
            _kamDugme.Content = Dil.T(Acik("kamAcik") ? "arama_kam_kapat" : "arama_kam_ac");
            // Index 1 means "muzik"; any other or missing value selects index 0.
            _ses.SelectedIndex = a["sesKipi"]?.ToString() == "muzik" ? 1 : 0;
            // Flip is offered only with more than one camera and a device name that matches a
            // mobile OS, case-insensitively.
            _cevir.Visibility = G(_kam.Items.Count > 1
                && Regex.IsMatch(_k.Cihaz, "Android|iPhone|iPad|iOS", RegexOptions.IgnoreCase));
            _odak.Visibility = G(Acik("odak"));
            _fener.Visibility = G(Acik("fener"));
            _zoomSatir.Visibility = G(a["zoom"] is System.Text.Json.Nodes.JsonObject);
            // A missing or non-numeric zoom field reads as 1.
            static double Sayi(System.Text.Json.Nodes.JsonObject o, string n) =>
                o[n] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<double>(out var d) ? d : 1d;
            // The slider is left alone while the user drags it or while a debounced send is still
            // pending. Otherwise the guest's older value would snap it back.
            if (a["zoom"] is System.Text.Json.Nodes.JsonObject z &&
                !_zoom.IsMouseCaptureWithin && !_zoomZaman.IsEnabled)
            {
                // Değeri sürmenin içinde olan birine dokunma: imlecin altındaki denetim
                // kullanıcı çekerken kendiliğinden yeniden değer alırsa çalışmaz.
                _zoom.Minimum = Sayi(z, "en"); _zoom.Maximum = Sayi(z, "cok");
                _zoom.SmallChange = Sayi(z, "adim"); _zoom.Value = Sayi(z, "deger");
            }
        }

        // ClearValue drops the local orange so the button returns to its styled background once
        // talking stops.
        if (_k.Konusuyor) _konus.Background = Firca("Orange", Brushes.Orange);
        else _konus.ClearValue(Control.BackgroundProperty);

        AramaSohbetSatiri[] satirlar;
        // Copies the chat while holding the list's lock, so the loop below works on a fixed
        // snapshot.
        lock (_k.Sohbet) satirlar = _k.Sohbet.ToArray();
        // Fingerprint of name, line count and the last line's ticks, e.g. "Ayşe|3|638…". A new
        // message, or a change of the guest name, triggers a rebuild.
        var iz = $"{ad}|{satirlar.Length}|{satirlar.LastOrDefault()?.Zaman.Ticks}";
        if (iz != _sohbetIz)
        {
            _sohbetIz = iz;
            _satirlar.Children.Clear();
            // An empty chat gets a single centred placeholder line. The loop below then adds
            // nothing.
            if (satirlar.Length == 0)
            {
                _satirlar.Children.Add(new TextBlock
                {
                    Text = Dil.T("arama_sohbet_bos"), TextWrapping = TextWrapping.Wrap, Opacity = .7,
                    TextAlignment = TextAlignment.Center, Margin = new Thickness(6, 14, 6, 0),
                });
            }
            // Studio lines are right-aligned with a 24-pixel left inset; guest lines are
            // left-aligned with a 24-pixel right inset. Each header shows the sender and the local
            // time as HH:mm.
            foreach (var s in satirlar)
            {
                var icerik = new StackPanel();
                icerik.Children.Add(new TextBlock
                {
                    Text = $"{(s.Studyo ? Dil.T("arama_studyo") : ad)}  ·  {s.Zaman.ToLocalTime():HH:mm}",
                    FontSize = 11, Opacity = .7,
                });
                icerik.Children.Add(new TextBlock
                    { Text = s.Metin, TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 2, 0, 0) });
                _satirlar.Children.Add(new Border
                {
                    Background = new SolidColorBrush(s.Studyo ? Color.FromRgb(43, 61, 82) : Color.FromRgb(51, 51, 51)),
                    CornerRadius = new CornerRadius(3), Margin = new Thickness(s.Studyo ? 24 : 0, 0, s.Studyo ? 0 : 24, 7),
                    Padding = new Thickness(9, 5, 9, 6),
                    HorizontalAlignment = s.Studyo ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    Child = icerik,
                });
            }
            // Marks the chat read only if the window is active. Otherwise Etkinlesti does it on
            // the next activation.
            if (IsActive) _m.AramaSohbetOkundu(_oda);
            // Queued at Loaded priority so scrolling happens after the new rows are laid out and
            // the full height is known.
            Dispatcher.BeginInvoke(_kaydir.ScrollToEnd, DispatcherPriority.Loaded);
        }
        _dolduruyor = false;
    }

    /// <summary>
    /// Rebuilds a device list only when its contents change. The combo's own Tag holds the
    /// fingerprint, and each item's Tag holds its Id.
    /// </summary>
    private static void Doldur(ComboBox c, System.Text.Json.Nodes.JsonNode? liste, string secili)
    {
        var dizi = liste as System.Text.Json.Nodes.JsonArray ?? new();
        // Missing ids or names become empty strings, so the fingerprint and selection still work.
        var satirlar = dizi.Select(x => (Id: x?["id"]?.ToString() ?? "", Ad: x?["ad"]?.ToString() ?? "")).ToList();
        var iz = string.Join("|", satirlar);
        // Returns before any change, selection included, so a refresh that arrives while the user
        // browses the dropdown cannot rebuild the open list.
        if (c.IsDropDownOpen) return; // Açık listeyi gözlemciden gelen yenilemeyle çökertme.
        if (c.Tag as string != iz)
        {
            c.Tag = iz;
            c.Items.Clear();
            for (var i = 0; i < satirlar.Count; i++)
                c.Items.Add(new ComboBoxItem { Content = satirlar[i].Ad.Length > 0 ? satirlar[i].Ad : (i + 1).ToString(), Tag = satirlar[i].Id });
        }
        // Selects by Id. If no item has that Id, the selection becomes null.
        c.SelectedItem = c.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == secili);
    }

    private void MetinTus(object sender, KeyEventArgs e) { if (e.Key == Key.Return) Gonder(); }
    private void GonderTik(object sender, RoutedEventArgs e) => Gonder();
    /// <summary>
    /// The label and the command both follow the reported state: when mikAcik is true, the click
    /// sends mikKapat.
    /// </summary>
    private void MikDugmeTik(object sender, RoutedEventArgs e) => Komut(Acik("mikAcik") ? "mikKapat" : "mikAc");
    private void KamDugmeTik(object sender, RoutedEventArgs e) => Komut(Acik("kamAcik") ? "kamKapat" : "kamAc");
    private void CevirTik(object sender, RoutedEventArgs e) => Komut("cevir");
    private void OdakTik(object sender, RoutedEventArgs e) => Komut("odak");
    /// <summary>
    /// The flash button's visibility follows the "fener" key, but the toggle reads "fenerAcik" and
    /// sends its negation as the value.
    /// </summary>
    private void FenerTik(object sender, RoutedEventArgs e) => Komut("fener", !Acik("fenerAcik"));
    private void YenileTik(object sender, RoutedEventArgs e) => Komut("yenile");
    private void KamSecildi(object sender, SelectionChangedEventArgs e) => Aygit(_kam, "kamera");
    private void MikSecildi(object sender, SelectionChangedEventArgs e) => Aygit(_mik, "mikrofon");
    private void HopSecildi(object sender, SelectionChangedEventArgs e) => Aygit(_hop, "hoparlor");
    private void SesSecildi(object sender, SelectionChangedEventArgs e)
    {
        // Index -1 occurs while the list is empty or being reset and sends nothing.
        if (!_dolduruyor && _ses.SelectedIndex >= 0) Komut("sesKipi", _ses.SelectedIndex == 1 ? "muzik" : "konusma");
    }
    private void ZoomDegisti(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_dolduruyor) return;
        // Restarting the timer on every change means a drag sends only its settled value.
        _zoomZaman.Stop();
        _zoomZaman.Start();
    }
    /// <summary>
    /// Stops first so one pause sends one command. Moving from 1.0 to 2.347 and pausing sends 2.35.
    /// </summary>
    private void ZoomZamanDoldu(object sender, EventArgs e) { _zoomZaman.Stop(); Komut("zoom", Math.Round(_zoom.Value, 2)); }

    private async void KonusBasildi(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Capturing the mouse makes the release arrive here even if the pointer leaves the button
        // first.
        _konus.CaptureMouse();
        await KonusAsync(true);
    }
    private async void KonusBirakildi(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _konus.ReleaseMouseCapture();
        // With continuous ticked, releasing keeps talking on; only unticking and a later release
        // stops it.
        if (_surekli.IsChecked != true) await KonusAsync(false);
    }
    /// <summary>
    /// The same start and stop logic is wired through Altyapi.BasiliTutmaKur, with an empty
    /// keyboard handler.
    /// </summary>
    private async void KonusBasla(object sender, RoutedEventArgs e) => await KonusAsync(true);
    private async void KonusBitir(object sender, RoutedEventArgs e) { if (_surekli.IsChecked != true) await KonusAsync(false); }

    private void TbMikSecildi(object sender, SelectionChangedEventArgs e)
    {
        // Ignores code-driven fills, an empty selection and any index outside _tbListe before
        // saving the chosen Id.
        if (_dolduruyor || _tbMik.SelectedIndex < 0 || _tbMik.SelectedIndex >= _tbListe.Count) return;
        _m.Ayarlar.AramaTalkbackMikrofon = _tbListe[_tbMik.SelectedIndex].Id;
        _m.Ayarlar.Kaydet();
    }
    private void KapatTik(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Only events for this room are handled. BeginInvoke moves the redraw onto the window's UI
    /// thread, whatever thread raised the event.
    /// </summary>
    private void KonukDegisti(string o) { if (o == _oda) Dispatcher.BeginInvoke(Yenile); }
    private void Etkinlesti(object sender, EventArgs e) => _m.AramaSohbetOkundu(_oda);
    private async void Yuklendi(object sender, RoutedEventArgs e)
    {
        // Draws the state first, then waits for the microphone list, so the window isn't blank
        // while the list loads.
        Yenile();
        await MikrofonlariDoldurAsync();
        _metin.Focus();
    }

    private AramaKonukWindow(MixerMotoru m, Girdi g, string oda)
    {
        _m = m; _g = g; _oda = oda;
        // A guest with this room must already exist; First throws InvalidOperationException if
        // none does.
        _k = m.AramaKonuklari.First(x => x.Oda == oda);

        Title = Dil.T("arama_konuk_baslik");
        Width = 340; Height = 460; MinWidth = 280; MinHeight = 320;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        TusKisayollariTasiyici = true;
        Duyarli.Uygula(this, 60, 18);

        _durum = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
        _satirlar = new StackPanel { Margin = new Thickness(4) };
        _kaydir = new ScrollViewer { Content = _satirlar, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _metin = new TextBox { MaxLength = 500, Height = 30, Margin = new Thickness(0, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(_metin, "AramaKonukMesaj");
        _metin.PreviewKeyDown += MetinTus;
        var gonder = new Button { Content = Dil.T("arama_konuk_gonder"), Width = 64, Height = 30 };
        gonder.Click += GonderTik;

        _mikDugme = new Button { Content = Dil.T("arama_mik_kapat"), MinWidth = 92, Height = 28, Margin = new Thickness(0, 0, 6, 4) };
            _mikDugme.Click += MikDugmeTik;
        _kamDugme = new Button { Content = Dil.T("arama_kam_kapat"), MinWidth = 92, Height = 28, Margin = new Thickness(0, 0, 6, 4) };
            _kamDugme.Click += KamDugmeTik;
        _cevir = new Button { Content = Dil.T("arama_cevir"), MinWidth = 92, Height = 28, Margin = new Thickness(0, 0, 6, 4) };
            _cevir.Click += CevirTik;
        _odak = new Button { Content = Dil.T("arama_odak_dokun"), MinWidth = 92, Height = 28, Margin = new Thickness(0, 0, 6, 4) };
            _odak.Click += OdakTik;
        _fener = new Button { Content = Dil.T("arama_fener_ac"), MinWidth = 92, Height = 28, Margin = new Thickness(0, 0, 6, 4) };
            _fener.Click += FenerTik;
        _yenile = new Button { Content = Dil.T("arama_kisiler_yenile"), MinWidth = 70, Height = 24 };
            _yenile.Click += YenileTik;

        _kam = Liste("AramaKonukKamera"); _kam.SelectionChanged += KamSecildi;
        _mik = Liste("AramaKonukMik"); _mik.SelectionChanged += MikSecildi;
        _hop = Liste("AramaKonukHop"); _hop.SelectionChanged += HopSecildi;
        _ses = Liste("AramaKonukSes");
        _ses.ItemsSource = new[] { Dil.T("arama_ses_konusma"), Dil.T("arama_ses_muzik") };
        _ses.SelectionChanged += SesSecildi;

        _zoom = new Slider { Minimum = 1, Maximum = 5, SmallChange = .1, LargeChange = .5 };
        _zoom.ValueChanged += ZoomDegisti;
        _zoomZaman = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _zoomZaman.Tick += ZoomZamanDoldu;

        _kamSatir = Satir(Dil.T("arama_kamera"), _kam);
        _mikSatir = Satir(Dil.T("arama_mikrofon"), _mik);
        _hopSatir = Satir(Dil.T("arama_hoparlor"), _hop);
        _zoomSatir = Satir(Dil.T("arama_zoom"), _zoom);
        _aygitlar = new StackPanel { Visibility = Visibility.Collapsed };
        _aygitlar.Children.Add(new TextBlock { Text = Dil.T("arama_aygitlar"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
        _aygitlar.Children.Add(_kamSatir);
        _aygitlar.Children.Add(_mikSatir);
        _aygitlar.Children.Add(_hopSatir);
        _aygitlar.Children.Add(Satir(Dil.T("arama_ses_kipi"), _ses));
        _aygitlar.Children.Add(_zoomSatir);
        var butonlar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var b in new[] { _mikDugme, _kamDugme, _cevir, _odak, _fener, _yenile }) butonlar.Children.Add(b);
        _aygitlar.Children.Add(butonlar);

        var konusSatir = new Grid
        {
            Children =
            {
                new Button { IsHitTestVisible = false, Content = Dil.T("arama_konus"),
                    Background = FindResource("YesilBg") as Brush },
                new TextBox { AcceptsReturn = true, IsReadOnly = true, Text = "", Visibility = Visibility.Collapsed },
                new TextBlock { Text = Dil.T("arama_konus"), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center, MinWidth = 112, TextAlignment = TextAlignment.Center },
            },
        };
        AutomationProperties.SetAutomationId(konusSatir, "AramaKonukKonus");
        // The first child of the grid is the button that push-to-talk drives and Yenile recolours.
        _konus = (Button)konusSatir.Children[0];
        _konus.PreviewMouseLeftButtonDown += KonusBasildi;
        _konus.PreviewMouseLeftButtonUp += KonusBirakildi;
        Altyapi.BasiliTutmaKur(_konus,
            basinca: KonusBasla,
            birakinca: KonusBitir,
            klavye: (_, _) => { });
        _surekli = new CheckBox
        {
            Content = Dil.T("arama_konus_surekli"),
            ToolTip = Dil.T("arama_konus_surekli_ipucu"),
            Margin = new Thickness(8, 4, 0, 0),
        };

        _tbMik = Liste("AramaKonukTalkback");
        _tbMik.SelectionChanged += TbMikSecildi;

        var kapat = new Button { Content = Dil.T("dugme_iptal"), MinWidth = 92, Height = 28 };
        kapat.Click += KapatTik;
        var alt = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(kapat, Dock.Right);
        var gonderKapat = new StackPanel { Orientation = Orientation.Horizontal };
        gonderKapat.Children.Add(gonder);
        gonderKapat.Children.Add(kapat);
        alt.Children.Add(gonderKapat);
        alt.Children.Add(_metin);

        // Dock order sets the layout: controls at the bottom, status and talk area at the top, and
        // the chat, added last, fills the remaining space.
        var duzen = new DockPanel { Margin = new Thickness(6) };
        DockPanel.SetDock(alt, Dock.Bottom);
        duzen.Children.Add(alt);
        DockPanel.SetDock(_durum, Dock.Top);
        duzen.Children.Add(_durum);
        DockPanel.SetDock(_aygitlar, Dock.Bottom);
        _aygitlar.Margin = new Thickness(0, 6, 0, 0);
        duzen.Children.Add(_aygitlar);
        var konusTalkback = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        konusTalkback.Children.Add(konusSatir);
        konusTalkback.Children.Add(_surekli);
        var talkbackSatir = Satir(Dil.T("arama_talkback_mikrofonu"), _tbMik);
        talkbackSatir.Margin = new Thickness(0, 6, 0, 4);
        konusTalkback.Children.Add(talkbackSatir);
        DockPanel.SetDock(konusTalkback, Dock.Top);
        duzen.Children.Add(konusTalkback);
        _yonetimYok = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .7, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_yonetimYok, Dock.Top);
        duzen.Children.Add(_yonetimYok);
        duzen.Children.Add(_kaydir);
        Content = duzen;

        // The delegate is kept in a variable so the same instance is removed when the window
        // closes.
        Action<string> degisti = KonukDegisti;
        _m.AramaKonukDegisti += degisti;
        // Unsubscribing here stops Yenile from being posted for a closed window.
        Closed += async (_, _) =>
        {
            _m.AramaKonukDegisti -= degisti;
            // Konuşurken pencereyi kapatırsa düğmenin basılı kalması tüm odayı susturuyordu.
            if (_k.Konusuyor) await _m.AramaKonusAsync(_oda, false);
        };
        Activated += Etkinlesti;
        // Yenile and the microphone fill wait for Loaded, so the first draw happens once the
        // window content is ready.
        Loaded += Yuklendi;
    }
}
