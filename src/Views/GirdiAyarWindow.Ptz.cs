/*
 * Builds two panes of the input settings window: PTZ camera control and an advanced pane with
 * frame delay and capture filters. PTZ buttons, the zoom lever and the checkboxes send named
 * commands through _m.PtzAsync for the current input _g, mostly as press-to-move and
 * release-to-stop pairs. Handlers change _g or the window field _ptzBagli and then call
 * RenkDoldur, and a callback added to _renkDoldurucular derives the connect button text, status
 * line and control enablement from that state. The flag _zoomKoluSifirlaniyor keeps the zoom
 * lever's handler quiet while code resets the lever, and layer application is coalesced through
 * _katmanUygulaniyor and _katmanBekliyor.
 */
using System;
using System.IO;
using System.Management;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Windows.Documents;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

public partial class GirdiAyarWindow : Window
{
    void PtzPaneli()
    {
        // The root grid is kept in _pPtz, and every handler below closes over local controls (tip,
        // adr, hiz, kol, baglan), so those controls live only as long as these closures.
        var kok = PanelEkle(new Grid { Margin = new Thickness(20, 12, 20, 6) });
        _pPtz = kok;
        var panel = new StackPanel();
        kok.Children.Add(panel);

        var tipSatır = new StackPanel { Orientation = Orientation.Horizontal };
        tipSatır.Children.Add(new TextBlock { Text = Y("Device Type"), Width = 110, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        ComboBox tip;
        // The initial SelectedIndex relies on this order (0 none, 1 VISCA over IP, 2 virtual),
        // while SelectionChanged compares the item strings themselves.
        tipSatır.Children.Add(tip = new ComboBox { Width = 240, Height = 22, ItemsSource = new[] { Y("None"), PtzTuru.ViscaIp, "Virtual PTZ" } });
        AutomationProperties.SetAutomationId(tip, "ptzTur");
        panel.Children.Add(tipSatır);

        var adrSat = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        adrSat.Children.Add(new TextBlock { Text = Y("IP : Port"), Width = 110, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center, ToolTip = Dil.T("ptz_adres") });
        TextBox adr;
        // The address is written back to _g only on LostFocus, trimmed, or when choosing a device
        // type fills in a default.
        adrSat.Children.Add(adr = new TextBox { Width = 240, Height = 22, Text = _g.PtzAdres });
        AutomationProperties.SetAutomationId(adr, "ptz-adres");
        panel.Children.Add(adrSat);

        // Three columns hold the connect button, status text and direction pad (124 px), then the
        // zoom buttons and the zoom lever; Kilit later walks this grid to enable or disable
        // everything inside it.
        var kontrolIzgarasi = new Grid { Margin = new Thickness(120, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        kontrolIzgarasi.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124) });
        kontrolIzgarasi.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        kontrolIzgarasi.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.Children.Add(kontrolIzgarasi);

        var baglan = Dugme(Y("Connect"), "ptzBaglan", 110, 28);
        var bagDurum = new TextBlock { Foreground = Brushes.Gray, Margin = new Thickness(0, 2, 0, 4), FontSize = 11 };
        AutomationProperties.SetAutomationId(bagDurum, "ptzDurum");

        var tus = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        for (int i = 0; i < 3; i++)
        {
            tus.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
            tus.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        }
        // komutlar and glifler are parallel 3x3 tables indexed [row, column], so r=0, c=2 gives
        // the command "upright" with the glyph ↗, and the centre cell is "home".
        var komutlar = new[,] { { "upleft", "up", "upright" }, { "left", "home", "right" }, { "downleft", "down", "downright" } };
        var glifler = new[,] { { "↖", "↑", "↗" }, { "←", "●", "→" }, { "↙", "↓", "↘" } };
        // One speed slider is shared by the direction and zoom buttons, and each press reads
        // hiz.Value at that moment; at the default it sends 0.5.
        var hiz = new Slider { Minimum = 0, Maximum = 1, Value = 0.5, Width = 150, TickPlacement = System.Windows.Controls.Primitives.TickPlacement.BottomRight,
            TickFrequency = 0.1, Style = new Style(typeof(Slider)) };
        AutomationProperties.SetAutomationId(hiz, "ptz-hiz");
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
            {
                // The command is copied into a per-iteration local because r and c are shared loop
                // variables, and lambdas capturing them would all see their final values.
                string k = komutlar[r, c];
                var ikon = new TextBlock { Text = glifler[r, c], FontFamily = new FontFamily("Segoe UI Symbol"), FontSize = 16,
                                           FontWeight = FontWeights.Bold, Foreground = Brushes.White };
                var düğme = new Button { Content = ikon, Width = 32, Height = 32, Padding = new Thickness(0),
                                         Background = new SolidColorBrush(Color.FromRgb(58, 70, 82)) };
                AutomationProperties.SetAutomationId(düğme, "ptz-" + k);
                // Home is a single click, while every other cell is hold-to-move: press sends the
                // direction at the current speed and release sends "stop"; Preview events are used
                // because Button handles the bubbling mouse-down itself.
                if (k == "home")
                    düğme.Click += (_, _) => _ = Ptz("home", 0);
                else
                {
                    düğme.PreviewMouseLeftButtonDown += (_, _) => _ = Ptz(k, hiz.Value);
                    düğme.PreviewMouseLeftButtonUp += (_, _) => _ = Ptz("stop", 0);
                }
                Grid.SetRow(düğme, r);
                Grid.SetColumn(düğme, c);
                tus.Children.Add(düğme);
            }
        var solSütun = new StackPanel();
        solSütun.Children.Add(baglan);
        solSütun.Children.Add(bagDurum);
        solSütun.Children.Add(tus);
        kontrolIzgarasi.Children.Add(solSütun);

        // Zoom: yakınlaştır/uzaklaştır düğmeleri ve kol.
        var zoomSütun = new StackPanel { Margin = new Thickness(14, 36, 8, 0), MinWidth = 56 };
        zoomSütun.Children.Add(new TextBlock { Text = Y("Zoom"), Foreground = (Brush)FindResource("Text2"),
                                               FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
        // Each tuple gives the glyph, the command sent while held and the automation id; releasing
        // either button sends "zoomstop" rather than "stop".
        foreach (var (ikon, ad, kimlik) in new[] { ("\uE710", "zoomin", "ptz-zoomin"), ("\uE738", "zoomout", "ptz-zoomout") })
        {
            var düğme = new Button { Content = new TextBlock { Text = ikon, FontFamily = (FontFamily)FindResource("Simge"),
                                                               FontSize = 14, Foreground = Brushes.White },
                                     Width = 32, Height = 32, Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(0),
                                     Background = new SolidColorBrush(Color.FromRgb(58, 70, 82)) };
            AutomationProperties.SetAutomationId(düğme, kimlik);
            düğme.PreviewMouseLeftButtonDown += (_, _) => _ = Ptz(ad, hiz.Value);
            düğme.PreviewMouseLeftButtonUp += (_, _) => _ = Ptz("zoomstop", 0);
            zoomSütun.Children.Add(düğme);
        }
        Grid.SetColumn(zoomSütun, 1);
        kontrolIzgarasi.Children.Add(zoomSütun);

        // The sign of the lever picks the direction and its magnitude becomes the speed: -0.4
        // sends "zoomout" at 0.4, 0.6 sends "zoomin" at 0.6, and exactly 0 sends "zoomin" at 0.
        var kol = new Slider { Orientation = Orientation.Vertical, Minimum = -1, Maximum = 1, Value = 0, Height = 96,
                           Margin = new Thickness(0, 30, 0, 0), TickPlacement = System.Windows.Controls.Primitives.TickPlacement.BottomRight,
                           TickFrequency = 0.2, Style = new Style(typeof(Slider)) };
        AutomationProperties.SetAutomationId(kol, "ptz-zoomkol");
        // Every value change issues a command, so a drag sends a stream of zoom commands; the
        // "atla" result is not reported as an error.
        kol.ValueChanged += async (_, _) =>
        {
            if (_zoomKoluSifirlaniyor) return;
            double v = kol.Value;
            string? hata = await _m.PtzAsync(_g, v < 0 ? "zoomout" : "zoomin", Math.Abs(v));
            if (hata != null && hata != "atla") _m.HataBildir("PTZ: " + hata);
        };
        // On release the lever sends "zoomstop" only after a 160 ms delay, then snaps back to 0.
        kol.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // Declared before assignment so the Tick handler can capture the timer and stop it,
            // making it fire once.
            DispatcherTimer? birakmaZamanlayicisi = null;
            birakmaZamanlayicisi = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
            birakmaZamanlayicisi.Tick += async (_, _) =>
            {
                birakmaZamanlayicisi!.Stop();
                await _m.PtzAsync(_g, "zoomstop", 0);
                // The flag is raised around the reset so the ValueChanged handler returns instead
                // of sending "zoomin" at speed 0.
                _zoomKoluSifirlaniyor = true;
                kol.Value = 0;
                _zoomKoluSifirlaniyor = false;
            };
            birakmaZamanlayicisi.Start();
        };
        Grid.SetColumn(kol, 2);
        kontrolIzgarasi.Children.Add(kol);

        var hizSat = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(80, 6, 0, 0) };
        hizSat.Children.Add(new TextBlock { Text = Y("Speed"), Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        hizSat.Children.Add(hiz);
        var tally = Kutucuk(Y("Tally"), "ptzTally");
        tally.IsChecked = _g.PtzTally;
        tally.Margin = new Thickness(60, 0, 0, 0);
        hizSat.Children.Add(tally);
        panel.Children.Add(hizSat);

        var sağ = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 10, 4) };
        var odak = Dugme(Dil.T("ptz_otoodak"), "ptz-focusauto");
        odak.HorizontalAlignment = HorizontalAlignment.Right;
        odak.Click += (_, _) => _ = _m.PtzAsync(_g, "focusauto", 0);
        var sanal = Dugme(Dil.T("ptz_sanal"), "ptz-sanal");
        sanal.Margin = new Thickness(0, 6, 0, 6);
        sanal.HorizontalAlignment = HorizontalAlignment.Right;
        sanal.Click += async (_, _) =>
        {
            // The returned preset index is stored and settings are saved even when it is negative;
            // the confirmation shows it one-based, so index 0 appears as 1.
            _g.PtzPreset = await _m.SanalKaydetAsync(_g); _m.AyarlariKaydet();
            if (_g.PtzPreset >= 0)
                MessageBox.Show(Dil.T("ptz_sanal_ok", _g.Baslik, _g.PtzPreset + 1), Dil.T("ptz_ekle_baslik"), MessageBoxButton.OK, MessageBoxImage.Information);
        };
        var kucuk = Kutucuk(Y("Always show thumbnail in input preview"), "ptzKucuk");
        kucuk.IsChecked = _g.PtzKucukResim;
        sağ.Children.Add(odak);
        sağ.Children.Add(sanal);
        sağ.Children.Add(kucuk);
        // This is evaluated once while building the panel; saving a preset with the button above
        // does not add the line.
        if (_g.PtzPreset >= 0)
            sağ.Children.Add(GYazi(Dil.T("ptz_sanal_bilgi", _g.PtzPreset + 1)));
        kok.Children.Add(sağ);

        // The virtual check comes first, so an input for which SanalPtzMi is true shows index 2
        // whatever PtzTur holds; it is set before SelectionChanged is attached, so this initial
        // selection writes nothing back to _g.
        tip.SelectedIndex = MixerMotoru.SanalPtzMi(_g) ? 2 : _g.PtzTur == PtzTuru.ViscaIp ? 1 : 0;
        tip.SelectionChanged += (_, _) =>
        {
            string secim = tip.SelectedItem as string ?? "";
            // Any item other than the two known strings, including the translated "None", maps to
            // PtzTuru.Yok.
            _g.PtzTur = secim == PtzTuru.ViscaIp ? PtzTuru.ViscaIp : secim == "Virtual PTZ" ? PtzTuru.Sanal : PtzTuru.Yok;
            // Choosing a real or virtual device with an empty or blank address fills in
            // VarsayilanPtzAdresi, which the text box then mirrors.
            if (_g.PtzTur != PtzTuru.Yok && string.IsNullOrWhiteSpace(_g.PtzAdres))
                _g.PtzAdres = VarsayilanPtzAdresi();
            adr.Text = _g.PtzAdres;
            RenkDoldur();
        };
        adr.LostFocus += (_, _) => { _g.PtzAdres = adr.Text.Trim(); RenkDoldur(); };
        Degisince(tally, async () =>
        {
            if (_zoomKoluSifirlaniyor) return;
            _g.PtzTally = tally.IsChecked == true;
            string? hata = await _m.PtzAsync(_g, _g.PtzTally ? "tallyon" : "tallyoff", 0);
            if (hata != null && hata != "atla") _m.HataBildir("PTZ: " + hata);
        });
        Degisince(kucuk, async () =>
        {
            if (_zoomKoluSifirlaniyor) return;
            // Returns when the value is unchanged, so neither a settings save nor a thumbnail
            // command is sent.
            bool yeni = kucuk.IsChecked == true; if (_g.PtzKucukResim == yeni) return;
            _g.PtzKucukResim = yeni; _m.AyarlariKaydet();
            string? hata = await _m.PtzAsync(_g, yeni ? "thumbnailon" : "thumbnailoff", 0);
            if (hata != null && hata != "atla") _m.HataBildir("PTZ: " + hata);
        });
        baglan.Click += async (_, _) =>
        {
            // Only VISCA over IP uses an explicit connection, so the button does nothing for the
            // virtual or none types.
            if (_g.PtzTur != PtzTuru.ViscaIp) return;
            // When already connected the button disconnects: it clears the connected state and
            // updates status, without any network check.
            if (_ptzBagli) { _ptzBagli = false; RenkDoldur(); return; }
            // The button stays disabled during the probe, and the refresh callback returns early
            // while it is disabled, so "Connecting…" is not overwritten.
            baglan.IsEnabled = false; bagDurum.Text = Y("Connecting…");
            bool ok = await ViscaSorgulaAsync(_g.PtzAdres.Trim());
            bagDurum.Text = "";
            _ptzBagli = ok;
            // The button must be re-enabled before RenkDoldur; otherwise the refresh callback
            // would return early and leave the old label and status.
            baglan.IsEnabled = true;
            RenkDoldur();
        };

        _renkDoldurucular.Add(() =>
        {
            bool ok = _ptzBagli;
            if (!baglan.IsEnabled) return; // bağlanma sürerken durum metniyle uğraşma
            baglan.Content = Y(ok ? "Disconnect" : "Connect");
            // When connected this shows "Connected  —  " followed by the address; otherwise it
            // shows the not-connected message only for VISCA, and nothing for other types.
            bagDurum.Text = ok ? Y("Connected") + "  —  " + _g.PtzAdres
                                  : (_g.PtzTur == PtzTuru.ViscaIp ? Y("Device is not connected.") : "");
            bagDurum.Foreground = ok ? (Brush)FindResource("BasariYazi") : Brushes.Gray;
            // Recursively enables or disables every control in the control grid to match the
            // connection state (a virtual PTZ needs no connection), except the connect button,
            // which must stay usable to connect or disconnect.
            void Kilit(System.Windows.Controls.Panel p)
            {
                foreach (var ch in p.Children)
                    if (ch is Panel ic) Kilit(ic);
                    else if (ch is Control k && ReferenceEquals(k, baglan) == false) k.IsEnabled = ok || MixerMotoru.SanalPtzMi(_g);
            }
            // Kilit skips the connect button, and the next line re-enables it explicitly.
            Kilit(kontrolIzgarasi);
            baglan.IsEnabled = true;
        });
    }

    /// <summary>VISCA over IP cihazına bir sorgu paketi yollar; 600 ms içinde yanıt gelirse cihaz bağlı sayılır.</summary>
    static async Task<bool> ViscaSorgulaAsync(string adres)
    {
        // An empty or blank address fails at once, without opening a socket.
        if (string.IsNullOrWhiteSpace(adres)) return false;
        try
        {
            // The host is the text before the first colon; the port comes from the second part if
            // it parses, so "host:abc" falls back to 52381.
            var parçalar = adres.Split(':');
            using var u = new System.Net.Sockets.UdpClient();
            // Connecting the UDP client fixes the remote endpoint, so SendAsync needs no address
            // and the receive only accepts datagrams from that peer.
            u.Connect(parçalar[0], parçalar.Length > 1 && int.TryParse(parçalar[1], out int port) ? port : 52381);
            byte[] komut = { 0x81, 0x09, 0x04, 0x00, 0xFF };
            // The packet is an 8-byte header followed by the 5-byte command, 13 bytes in all; byte
            // 3 holds the command length, and the header bytes not set here stay zero.
            var paket = new byte[8 + komut.Length];
            paket[0] = 0x01;
            paket[1] = 0x10;
            paket[3] = (byte)komut.Length;
            komut.CopyTo(paket, 8);
            await u.SendAsync(paket, paket.Length);
            var al = u.ReceiveAsync();
            // Any datagram arriving within 600 ms counts as connected; its content is not checked.
            return await Task.WhenAny(al, Task.Delay(600)) == al;
        }
        catch { return false; }
    }

    void GelismisPaneli()
    {
        var gövde = PanelEkle(new StackPanel { Margin = new Thickness(16, 8, 16, 6) });
        _pGelismis = gövde;
        // This one flag sets the heading colour, enables or disables the delay row and text box,
        // and picks whether the explanatory tooltip appears.
        bool gecikmeli = MixerMotoru.GecikmeDestekli(_g);
        gövde.Children.Add(new TextBlock { Text = Y("Delay"), FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.Resources[gecikmeli ? "Text1" : "Text2"] });
        var satır = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), IsEnabled = gecikmeli };
        var kare = new TextBox { Width = 67, Height = 21, Text = _g.KareGecikmesi.ToString(), IsEnabled = gecikmeli };
        AutomationProperties.SetAutomationId(kare, "glGecikme");
        var uygula = Dugme(Y("Apply"), "glUygula", 112, 27);
        uygula.Margin = new Thickness(90, 0, 0, 0);
        satır.Children.Add(kare);
        satır.Children.Add(new TextBlock { Text = Y("frames"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        satır.Children.Add(uygula);
        if (!gecikmeli) satır.ToolTip = Dil.T("gl_gecikme_yok");
        uygula.Click += async (_, _) =>
        {
            // Non-numeric text is sent as 0, and afterwards the box is rewritten from
            // _g.KareGecikmesi, so it shows whatever value the engine kept.
            string? hata = await _m.KareGecikmesiAsync(_g, int.TryParse(kare.Text, out int k) ? k : 0);
            if (hata != null) _m.HataBildir(hata);
            kare.Text = _g.KareGecikmesi.ToString();
        };
        gövde.Children.Add(satır);

        gövde.Children.Add(new TextBlock { Text = Y("Filters"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 14, 0, 0) });
        var liste = new ListBox { Height = 134, Width = 739, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        AutomationProperties.SetAutomationId(liste, "glFiltreler");
        // The list holds at most one entry, for camera or audio inputs; other input types leave it
        // empty, which also disables the Properties button.
        if (_g.Tur == GirdiTuru.Camera) liste.Items.Add(_g.Kaynak + " (Video Capture)");
        if (_g.Tur == GirdiTuru.AudioInput) liste.Items.Add(_g.Kaynak + " (Audio Capture)");
        if (liste.Items.Count > 0) liste.SelectedIndex = 0;
        gövde.Children.Add(liste);
        var ozellik = Dugme(Y("Properties"), "glOzellik", 134, 30);
        ozellik.HorizontalAlignment = HorizontalAlignment.Left;
        ozellik.Margin = new Thickness(0, 10, 0, 0);
        ozellik.IsEnabled = liste.Items.Count > 0;
        ozellik.Click += (_, _) => AygitOzellikleri();
        gövde.Children.Add(ozellik);

        gövde.Children.Add(GYazi(Dil.T("gl_bilgi", _g.Tur, _g.Kaynak, _g.Anahtar, _g.Katman)));
    }

    /// <summary>DirectShow'un kendi ayar penceresini açar</summary>
    void AygitOzellikleri()
    {
            // The tool is expected in the engine folder; if it is missing, the method returns
            // without any message.
            string yol = Path.Combine(_m.Motor.MotorKlasoru, "ffmpeg.exe");
        if (!File.Exists(yol)) return;
        string tur = _g.Tur == GirdiTuru.Camera ? "video" : "audio";
        var psi = new System.Diagnostics.ProcessStartInfo(yol) { UseShellExecute = false, CreateNoWindow = true };
        // Arguments are added one by one through ArgumentList, so a source name with spaces needs
        // no manual quoting; the process reads 0.1 s into a null output and is not waited on.
        foreach (var arg in new[] { "-hide_banner", "-f", "dshow", "-show_" + tur + "_device_dialog", "true",
                         "-i", tur + "=" + _g.Kaynak, "-t", "0.1", "-f", "null", "-" })
            psi.ArgumentList.Add(arg);
        // Only a failure to start the process is reported, not its exit code or output.
        try { System.Diagnostics.Process.Start(psi); } catch (Exception ex) { _m.HataBildir(ex.Message); }
    }

    /// <summary>PTZ cihazını sürer; hatayı bildirir</summary>
    async Task Ptz(string komut, double hız)
    {
        // Callers discard the returned task, so failures surface only through HataBildir.
        string? hata = await _m.PtzAsync(_g, komut, hız);
        if (hata != null) _m.HataBildir("PTZ: " + hata);
    }

    /// <summary>Konum çubuğu artık ya girdinin kendi pozisyonunu ya da seçili katmanın pozisyonunu
    /// sürer.</summary>
    Gorunum KonumHedefi => _konumKatman == 0 ? _g.Gorunum : _g.Katmanlar[_konumKatman - 1].Gorunum;

    /// <summary>Konum hedefi girdinin kendisiyse tam uygulama yolu, değilse katman uygulaması
    /// kullanılır.</summary>
    async Task KonumUygulaAsync()
    {
        // Layer 0 is the input's own view and gets the full apply path; layer n maps to
        // Katmanlar[n - 1], so _konumKatman = 2 edits Katmanlar[1].
        if (_konumKatman == 0) await UygulaAsync(false);
        else await KatmanUygulaAsync();
    }

    async Task KatmanUygulaAsync()
    {
        // Calls are coalesced: a request made while an apply is running only sets the pending
        // flag, so three requests during one pass cause exactly one more pass.
        if (_katmanUygulaniyor) { _katmanBekliyor = true; return; }
        _katmanUygulaniyor = true;
        try
        {
            do
            {
                // The flag is cleared before the await, so a request arriving during
                // KatmanlariUygulaAsync triggers another loop pass instead of being lost.
                _katmanBekliyor = false;
                await _m.KatmanlariUygulaAsync(_g);
            } while (_katmanBekliyor);
        }
        finally { _katmanUygulaniyor = false; }
    }

    void KonumPanelleriniKur()
    {
        // Skips building when _pKonum already holds a panel, so repeated calls do not add the
        // position and layer panels twice.
        if (_pKonum != null) return;
        KonumPaneli(); // temel Gorunum — katman 0
        KatmanPaneli(); // çok katmanlı
    }
}
