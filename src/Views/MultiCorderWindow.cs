/*
 * Builds, entirely in code, a dialog for choosing which mixer inputs are flagged for MultiCorder
 * and for setting its own folder, format, codec, resolution, frame rate, bitrates and splitting.
 * The constructor reads current values from the mixer engine's settings object into the controls
 * and stores a closure in _sakla that writes them back and calls Kaydet. That closure runs before
 * every start/stop click and again when the window closes. Input checkboxes write each input's
 * flag at once, outside _sakla, and Yenile mirrors the engine's recording state on the button and
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CynoBex.Core;

namespace CynoBex.Views
{
    /// <summary>
    /// Seçili girdileri aynı anda ayrı dosyalara kaydeden MultiCorder penceresi:
    /// girdi seçimi + bağımsız kayıt ayarları + Başlat/Durdur.
    /// </summary>
    public sealed class MultiCorderWindow : Window
    {
        /// <summary>
        /// Looks up a brush by key in the application resources; WPF's FindResource throws when the
        /// key is missing, so every key passed here must exist in the app's resource dictionaries.
        /// </summary>
        static Brush Kaynak(string ad) => (Brush)Application.Current.FindResource(ad);
        readonly Core.Mixer.MixerMotoru _m;
        readonly Button _basla;
        readonly TextBlock _durum = new()
        {
            FontSize = 15, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0)
        };
        readonly TextBlock _sayac = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        /// <summary>
        /// Pairs each input with its checkbox in list order; Say, Yenile and the two selection
        /// buttons all walk this list.
        /// </summary>
        readonly List<(Core.Mixer.Girdi g, CheckBox cb)> _secimler = new();
        /// <summary>
        /// Saving closure assigned near the end of the constructor; until then it is null, which is
        /// why its callers use a null-conditional invoke.
        /// </summary>
        Action? _sakla;

        public MultiCorderWindow(Core.Mixer.MixerMotoru m)
        {
            _m = m;
            Title = Dil.T("multicorder");
            Width = 900;
            Height = 600;
            MinWidth = 760;
            MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            FontSize = 13;
            Style = (Style)Application.Current.FindResource("KoyuPencere");
            var a = m.Ayarlar;

            var kok = new Grid { Background = Kaynak("Bg") };
            // Three rows: a 76-pixel header band, the body taking the remaining height, and a
            // 58-pixel footer holding the close button.
            kok.RowDefinitions.Add(new RowDefinition { Height = new GridLength(76) });
            kok.RowDefinitions.Add(new RowDefinition());
            kok.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });

            // Başlık bandı
            var baslik = new DockPanel { Background = Kaynak("Alan"), LastChildFill = false };
            baslik.Children.Add(new TextBlock
            {
                Text = "\uE7C8",
                FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("Simge"), FontSize = 24, Foreground = Kaynak("Vurgu"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 10, 0)
            });
            baslik.Children.Add(new TextBlock
            {
                Text = Dil.T("multicorder"), FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
            });
            baslik.Children.Add(_durum);
            // One button serves as both start and stop; its text and background are set only in
            // Yenile, from the engine's recording state.
            _basla = new Button
            {
                Width = 170, Height = 48, FontSize = 16, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(_basla, "mcBaslat");
            // Settings are saved before the engine call, so the recording uses what is on screen.
            // Yenile runs only after the awaited call returns, reading Durum.MultiCorder to decide
            // whether the button now says stop or start.
            _basla.Click += async (_, _) => { _sakla?.Invoke(); await m.MultiCorderAsync(); Yenile(); };
            DockPanel.SetDock(_basla, Dock.Right);
            baslik.Children.Add(_basla);
            kok.Children.Add(baslik);

            // Gövde: sol girdi listesi, sağ ayarlar.
            var govde = new Grid { Margin = new Thickness(14, 14, 14, 6) };
            // Body columns: a fixed 320-pixel input list, an 18-pixel gap, and the settings grid
            // filling the rest.
            govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            govde.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(govde, 1);
            kok.Children.Add(govde);

            var sol = new DockPanel();
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(ust, Dock.Top);
            var hicbiriDugmesi = new Button { Content = Dil.T("mc_hicbiri"), Padding = new Thickness(10, 0, 10, 0), Height = 26, Margin = new Thickness(6, 0, 0, 0) };
            var hepsiDugmesi = new Button { Content = Dil.T("mc_hepsi"), Padding = new Thickness(10, 0, 10, 0), Height = 26 };
            AutomationProperties.SetAutomationId(hepsiDugmesi, "mcHepsi");
            AutomationProperties.SetAutomationId(hicbiriDugmesi, "mcHicbiri");
            DockPanel.SetDock(hicbiriDugmesi, Dock.Right);
            DockPanel.SetDock(hepsiDugmesi, Dock.Right);
            ust.Children.Add(hicbiriDugmesi);
            ust.Children.Add(hepsiDugmesi);
            ust.Children.Add(new TextBlock { Text = Dil.T("mc_girdiler"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            sol.Children.Add(ust);

            // The counter is docked to the bottom before the scroll area is added, so the list
            // fills whatever height remains between header and counter.
            DockPanel.SetDock(_sayac, Dock.Bottom);
            _sayac.Foreground = Kaynak("Text2");
            sol.Children.Add(_sayac);

            var liste = new StackPanel();
            // One row per input in the engine's order: a category-coloured badge with the input
            // number, the title trimmed with an ellipsis, and the type on the right.
            foreach (var g in m.Girdiler)
            {
                var satir = new DockPanel();
                // Kategori renkli rozet + girdi numarası.
                var rozet = new Border
                {
                    Width = 26, Height = 20, CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(0, 0, 8, 0),
                    Background = BaslikRengi.KategoriFircasi(g.Kategori)
                };
                rozet.Child = new TextBlock
                {
                    Text = g.Numara.ToString(), FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                satir.Children.Add(rozet);
                var tur = new TextBlock
                {
                    Text = g.Tur.ToString(), Foreground = Kaynak("Text2"), FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0)
                };
                DockPanel.SetDock(tur, Dock.Right);
                satir.Children.Add(tur);
                satir.Children.Add(new TextBlock { Text = g.Baslik, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                var cb = new CheckBox
                {
                    Content = satir, IsChecked = g.MultiCorder,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(8, 5, 8, 5)
                };
                // Automation id combines "mc" with the input number, so input 3 gets "mc3"; the
                // accessible name repeats number and title.
                AutomationProperties.SetAutomationId(cb, $"mc{g.Numara}");
                AutomationProperties.SetName(cb, $"{g.Numara}  {g.Baslik}");
                // Checking or unchecking writes the input's MultiCorder flag immediately and
                // refreshes the counter; this does not go through _sakla or Kaydet.
                cb.Checked += (_, _) => { g.MultiCorder = true; Say(); };
                cb.Unchecked += (_, _) => { g.MultiCorder = false; Say(); };
                _secimler.Add((g, cb));
                liste.Children.Add(new Border
                {
                    BorderBrush = Kaynak("AlanKenar"), BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = cb
                });
            }
            // The "all" button checks only the first eight rows in list order; any rows after the
            // eighth keep their current state. Each change fires Checked, so flags and counter
            // update per box.
            hepsiDugmesi.Click += (_, _) => { foreach (var (_, cb) in _secimler.Take(8)) cb.IsChecked = true; };
            // Unchecks every row, with no limit on the count.
            hicbiriDugmesi.Click += (_, _) => { foreach (var (_, cb) in _secimler) cb.IsChecked = false; };
            sol.Children.Add(new Border
            {
                Background = Kaynak("Alan"), BorderBrush = Kaynak("AlanKenar"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Child = new ScrollViewer { Content = liste, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            });
            govde.Children.Add(sol);

            // Sağ: ayarlar
            _ayar = new Grid();
            Grid.SetColumn(_ayar, 2);
            _ayar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            _ayar.ColumnDefinitions.Add(new ColumnDefinition());
            int satirNo = 0;
            var ayarBasligi = new TextBlock
            {
                Text = Dil.T("mc_ayarlar"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8)
            };
            // Row 0 is an auto-height header spanning both columns; satirNo then starts at 1 for
            // the rows Satir adds.
            _ayar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumnSpan(ayarBasligi, 2);
            _ayar.Children.Add(ayarBasligi);
            satirNo++;
            // Adds one 38-pixel row with the label in column 0 and the control in column 1, then
            // advances satirNo, so settings appear in the order Satir is called.
            void Satir(string etiket, UIElement e)
            {
                _ayar.RowDefinitions.Add(new RowDefinition { Height = new GridLength(38) });
                var t = new TextBlock { Text = etiket, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
                Grid.SetRow(t, satirNo);
                _ayar.Children.Add(t);
                Grid.SetRow(e, satirNo);
                Grid.SetColumn(e, 1);
                _ayar.Children.Add(e);
                satirNo++;
            }

            // An empty or whitespace MultiCorder folder falls back to the general recording
            // folder; _sakla stores an empty value again when the two match.
            _klasor = new TextBox { Text = string.IsNullOrWhiteSpace(a.McKlasor) ? a.KayitKlasoru : a.McKlasor };
            AutomationProperties.SetAutomationId(_klasor, "mcKlasor");
            var goz = new Button { Content = Dil.T("gozat"), Width = 80, Height = 26, Margin = new Thickness(6, 0, 0, 0) };
            AutomationProperties.SetAutomationId(goz, "mcGozat");
            goz.Click += (_, _) =>
            {
                var d = new OpenFolderDialog { InitialDirectory = _klasor.Text };
                // ShowDialog returns a nullable bool, and only an explicit true replaces the text;
                // cancelling keeps the typed path.
                if (d.ShowDialog(this) == true) _klasor.Text = d.FolderName;
            };
            DockPanel.SetDock(goz, Dock.Right);
            var kl = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
            kl.Children.Add(goz);
            kl.Children.Add(_klasor);
            Satir(Dil.T("kayit_klasoru"), kl);

            // Biçimler kayıt ayarındakilerle aynı listeden seçilir; boş = kayıt ayarıyla aynı.
            var bicimler = KayitAyarWindow.Bicimleri;
            // A missing format defaults to MP4, and the comparison ignores case. A format not in
            // the list gives -1, which SecimKutusu turns into the first entry.
            _bicim = SecimKutusu("mcBicim", bicimler, Array.IndexOf(bicimler, (a.McBicim ?? "MP4").ToUpperInvariant()), 120);
            Satir(Dil.T("bicim"), _bicim);
            // Entry 0 means "same as recording" and shows the current recording codec; real codecs
            // follow, shifted by one. A stored codec at array index 2 appears at index 3, and an
            // unknown name gives -1 + 1 = 0, the "same as recording" entry.
            var kodl = new List<string> { Dil.T("mc_kayit_gibi") + " (" + a.KayitKodlayici + ")" };
            kodl.AddRange(Core.Engine.Kodlayici.KayitKodlayicilari);
            _kodlayici = SecimKutusu("mcKodlayici", kodl, string.IsNullOrWhiteSpace(a.McKodlayici) ? 0 : Array.IndexOf(Core.Engine.Kodlayici.KayitKodlayicilari, a.McKodlayici) + 1, 220);
            Satir(Dil.T("kodlayici"), _kodlayici);
            // Same one-slot offset as the codec list: entry 0 is "same as recording" with the
            // recording resolution in brackets, then YayinAyarWindow.Cozunurlukler.
            var cozler = new List<string> { Dil.T("mc_kayit_gibi") + " (" + a.KayitCozunurluk + ")" };
            cozler.AddRange(YayinAyarWindow.Cozunurlukler);
            _coz = SecimKutusu("mcCozunurluk", cozler, string.IsNullOrWhiteSpace(a.McCozunurluk) ? 0 : Array.IndexOf(YayinAyarWindow.Cozunurlukler, a.McCozunurluk) + 1, 220);
            Satir(Dil.T("cozunurluk"), _coz);
            // 0 = kanalın kare hızı.
            var khz = KareHizlari.Select(f => f == 0 ? Dil.T("mc_kanal", Math.Round(m.Motor.KareHizi, 2)) : f.ToString()).ToList();
            // The stored frame rate is matched against KareHizlari. A value not in the array gives
            // -1, and SecimKutusu turns that into 0, the channel-rate entry.
            _fps = SecimKutusu("mcKareHizi", khz, Array.IndexOf(KareHizlari, a.McKareHizi), 140);
            Satir(Dil.T("kare_hizi"), _fps);
            var mb = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Shows the MultiCorder bitrate when it is above 0, otherwise the recording bitrate;
            // left unchanged, the recording value is then saved as the MultiCorder value.
            _mbps = new TextBox { Width = 70, Text = (a.McBitrateMbps > 0 ? a.McBitrateMbps : a.KayitBitrateMbps).ToString() };
            AutomationProperties.SetAutomationId(_mbps, "mcMbps");
            mb.Children.Add(_mbps);
            mb.Children.Add(new TextBlock { Text = " Mbps", VerticalAlignment = VerticalAlignment.Center });
            Satir(Dil.T("bitrate"), mb);
            _sesler = new[] { 128, 192, 256, 320, 384 };
            // An unset audio bitrate (0 or less) defaults to 192. A stored value that is not in
            // the list falls to the first entry, 128, through SecimKutusu's clamp.
            _ses = SecimKutusu("mcSesKbps", _sesler.Select(s => s + " kbps"), Array.IndexOf(_sesler, a.McSesKbps > 0 ? a.McSesKbps : 192), 140);
            Satir(Dil.T("ses_bitrate"), _ses);
            var bol = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _bol = new TextBox { Width = 70, Text = a.McBolDakika.ToString() };
            AutomationProperties.SetAutomationId(_bol, "mcBol");
            bol.Children.Add(_bol);
            bol.Children.Add(new TextBlock { Text = " " + Dil.T("dakika_0_kapali"), VerticalAlignment = VerticalAlignment.Center });
            Satir(Dil.T("kayit_bol"), bol);
            // Only an explicit true is saved as true; an indeterminate state counts as false.
            _parcali = new CheckBox { Content = Dil.T("kayit_parcali"), IsChecked = a.McParcali, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(_parcali, "mcParcali");
            Satir("", _parcali);

            govde.Children.Add(_ayar);

            _sakla = () =>
            {
                // Trims the folder text; a path equal to the recording folder is stored as empty,
                // so with recording folder D:\Rec, typing " D:\Rec " saves "".
                a.McKlasor = _klasor.Text.Trim() == a.KayitKlasoru ? "" : _klasor.Text.Trim();
                a.McBicim = _bicim.SelectedItem as string ?? "MP4";
                // Undoes the one-slot offset: index 0 (or none) stores empty for "same as
                // recording", index 3 stores KayitKodlayicilari[2].
                a.McKodlayici = _kodlayici.SelectedIndex <= 0 ? "" : Core.Engine.Kodlayici.KayitKodlayicilari[_kodlayici.SelectedIndex - 1];
                a.McCozunurluk = _coz.SelectedIndex <= 0 ? "" : YayinAyarWindow.Cozunurlukler[_coz.SelectedIndex - 1];
                // Maps the selected index back through KareHizlari, so index 3 stores 30 and index
                // 0 stores 0, the channel rate; a missing selection is treated as 0.
                a.McKareHizi = KareHizlari[Math.Max(0, _fps.SelectedIndex)];
                // Text that does not parse as an integer leaves the stored bitrate as it was;
                // parsed values are clamped, so 500 becomes 400 and 0 becomes 1.
                if (int.TryParse(_mbps.Text, out var v)) a.McBitrateMbps = Math.Clamp(v, 1, 400);
                a.McSesKbps = _sesler[Math.Max(0, _ses.SelectedIndex)];
                // Same rule for the split length: unparseable text keeps the old value, and parsed
                // values are clamped to 0 through 1440.
                if (int.TryParse(_bol.Text, out var d)) a.McBolDakika = Math.Clamp(d, 0, 1440);
                a.McParcali = _parcali.IsChecked == true;
                a.Kaydet();
            };

            // Closing the window by any route saves the settings again, including after the close
            // button or Esc, which IsCancel maps to this button.
            Closed += (_, _) => _sakla?.Invoke();

            var alt = new DockPanel { Background = Kaynak("Alan"), LastChildFill = false };
            Grid.SetRow(alt, 2);
            var kapat = new Button
            {
                Content = Dil.T("kapat"), Width = 140, Height = 34, Margin = new Thickness(0, 0, 14, 0),
                IsCancel = true, VerticalAlignment = VerticalAlignment.Center
            };
            kapat.Click += (_, _) => Close();
            DockPanel.SetDock(kapat, Dock.Right);
            alt.Children.Add(kapat);
            kok.Children.Add(alt);

            Content = kok;
            // Sets the initial counter and button state from the checkboxes and the engine before
            // the window is shown.
            Say();
            Yenile();
        }

        /// <summary>
        /// Counts checked boxes and passes that count and 8 as the two arguments of the localized
        /// "mc_secili" text.
        /// </summary>
        void Say() => _sayac.Text = Dil.T("mc_secili", _secimler.Count(s => s.cb.IsChecked == true), 8);

        /// <summary>
        /// Refreshes the start/stop button and status text from the engine's MultiCorder flag.
        /// While it is true, every input checkbox is disabled, so the selection cannot change until
        /// recording stops.
        /// </summary>
        void Yenile()
        {
            var kayitta = _m.Durum.MultiCorder;
            _basla.Content = kayitta ? Dil.T("durdur") : Dil.T("basla");
            _basla.Background = Kaynak(kayitta ? "Canli" : "DugmeZemin");
            _durum.Text = kayitta ? "● " + Dil.T("mc_kayitta") : "";
            _durum.Foreground = Kaynak("Canli");
            foreach (var (_, cb) in _secimler) cb.IsEnabled = !kayitta;
        }

        /// <summary>
        /// Shared helper that also serves other windows: copies the items into a list and clamps a
        /// negative index to 0, so an IndexOf miss selects the first entry. Indexes past the end
        /// are not clamped here.
        /// </summary>
        internal static ComboBox SecimKutusu(string id, IEnumerable<string> ogeler, int secili, double genislik = 220)
        {
            var c = new ComboBox
            {
                ItemsSource = ogeler.ToList(), SelectedIndex = Math.Max(0, secili),
                Width = genislik, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(c, id);
            return c;
        }

        /// <summary>
        /// Slot 0 stands for the channel's own rate; the others are fixed rates shown and stored as
        /// they are.
        /// </summary>
        static readonly int[] KareHizlari = { 0, 24, 25, 30, 50, 60 };
        readonly Grid _ayar;
        /// <summary>
        /// These controls are assigned in the constructor before any handler can read them; the
        /// null-forgiving initializers only satisfy nullable checks.
        /// </summary>
        TextBox _klasor = null!;
        ComboBox _bicim = null!, _kodlayici = null!, _coz = null!, _fps = null!, _ses = null!;
        TextBox _mbps = null!, _bol = null!;
        CheckBox _parcali = null!;
        /// <summary>
        /// Filled in the constructor with the offered audio bitrates; _sakla indexes it with the
        /// combo box selection, so both must stay in the same order.
        /// </summary>
        int[] _sesler = Array.Empty<int>();

    }
}
