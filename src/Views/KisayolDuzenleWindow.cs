/*
 * Builds, entirely in code, a modal dialog that creates or edits one keyboard or MIDI shortcut and
 * returns it through Sonuc. The user captures a key or a MIDI message name, picks a function from
 * FonksiyonKatalogu through a category list and a search box, and fills in input, value and
 * duration. The chosen catalog entry decides which of those fields are enabled. _seciliFonksiyon
 * carries the chosen function name across list refreshes, and Tamam validates the fields and turns
 * them into a Kisayol.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Core.Api;
using CynoBex.Core.Mixer;
using MW = CynoBex.Views.MainWindow;

namespace CynoBex.Views;

/// <summary>
/// Kısayol tanımı penceresi.
/// </summary>
/// <remarks>
/// <para>Bu pencere fonksiyonu katalogdan <b>seçtirir</b>; her fonksiyonun parametreleri,
/// girdi ve değer alıp almadığı ve süre desteği gösterilir.</para>
/// </remarks>
public sealed class KisayolDuzenleWindow : Window
{
    /// <summary>
    /// One row of the function list, holding the display strings that the row template binds to.
    /// </summary>
    sealed record FonksiyonSatiri(string Ad, string Kategori, string Parametre)
    {
        /// <summary>
        /// Returning Ad means the row reads as the function name wherever it is shown as plain
        /// text.
        /// </summary>
        public override string ToString() => Ad;
    }

    readonly MixerMotoru _m;
    readonly TextBox _tus = new()
    {
        Height = 28, IsReadOnly = true, FontSize = 14,
        VerticalContentAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
    };
    readonly TextBox _ara = new() { Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
    readonly ListBox _kategori = new() { Width = 170 };
    readonly ListBox _fonksiyon = new();
    readonly TextBlock _parametre = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    readonly ComboBox _girdi = new() { Height = 26, IsEditable = true };
    readonly TextBox _deger = new() { Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
    readonly TextBox _sure = new()
    {
        Height = 26, Width = 90, HorizontalAlignment = HorizontalAlignment.Left,
        VerticalContentAlignment = VerticalAlignment.Center,
    };
    readonly TextBlock _girdiNot = Not();
    readonly TextBlock _degerNot = Not();
    readonly TextBlock _sureNot = Not();
    readonly TextBlock _hata = Not();
    readonly CheckBox _genel = new() { VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Name of the chosen function, kept apart from the list selection so it survives filtering
    /// that hides the row; Tamam reads this field, not the ListBox.
    /// </summary>
    string _seciliFonksiyon = "";
    /// <summary>
    /// True while a MIDI learn is waiting for its first message.
    /// </summary>
    bool _midiBekliyor;
    /// <summary>
    /// Row template shared by every instance of the window, built once by Sablon.
    /// </summary>
    static DataTemplate? _sablon;

    static TextBlock Not() => new()
    {
        TextWrapping = TextWrapping.Wrap, FontSize = 12,
        Margin = new Thickness(0, 3, 0, 0), Foreground = (Brush)Application.Current.FindResource("Text2"),
    };

    static TextBlock Etiket(string t) => new()
    {
        Text = t, VerticalAlignment = VerticalAlignment.Center,
        FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 10, 0),
    };

    /// <summary>
    /// Gives a control a fixed UI Automation id.
    /// </summary>
    static void Kimlik(UIElement e, string id) => AutomationProperties.SetAutomationId(e, id);

    /// <summary>Tamamlanınca tanımlanan kısayol; iptalde <c>null</c>.</summary>
    public Kisayol? Sonuc { get; private set; }

    /// <summary>
    /// When mevcut is null every field starts empty, the duration shows "0" and no function is
    /// chosen; yeni only picks the window title.
    /// </summary>
    public KisayolDuzenleWindow(MixerMotoru m, Kisayol? mevcut, bool yeni)
    {
        _m = m;
        Title = Dil.T(yeni ? "ky_baslik_ekle" : "ky_baslik_duzenle");
        Style = (Style)Application.Current.FindResource("KoyuPencere");
        Width = 860; Height = 720; MinWidth = 700; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Kimlik(_tus, "kd-tus");
        Kimlik(_ara, "kd-ara");
        Kimlik(_kategori, "kd-kategori");
        Kimlik(_fonksiyon, "kd-fonksiyon");
        Kimlik(_girdi, "kd-girdi");
        Kimlik(_deger, "kd-deger");
        Kimlik(_sure, "kd-sure");
        Kimlik(_genel, "kd-genel");

        var kok = new Grid { Margin = new Thickness(16) };
        // Rows are: 0 key, 1 search, 2 lists (the only star row, so it absorbs resizing), 3
        // parameter text, 4 fields, 6 buttons.
        for (int s = 0; s < 7; s++) kok.RowDefinitions.Add(new RowDefinition { Height = s == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        kok.ColumnDefinitions.Add(new ColumnDefinition());
        // Yerlestir places an element in the root grid at the given cell and column span.
        void Yerlestir(UIElement e, int satir, int sutun, int yayil = 1)
        {
            Grid.SetRow(e, satir); Grid.SetColumn(e, sutun); Grid.SetColumnSpan(e, yayil);
            kok.Children.Add(e);
        }

        // Tuş
        var tusGiris = new DockPanel();
        var midi = new Button { Content = Dil.T("ky_midi_ogren"), Height = 28, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(8, 0, 0, 0) };
        Kimlik(midi, "kd-midi");
        DockPanel.SetDock(midi, Dock.Right);
        tusGiris.Children.Add(midi);
        tusGiris.Children.Add(_tus);
        _tus.ToolTip = Dil.T("ky_tus_bas_ipucu");
        _tus.GotKeyboardFocus += (_, _) => { if (_tus.Text.Length == 0) _tus.Tag = "bos"; };
        // Tab ve yalnız başına basılan değiştirici tuşlar kısayol olarak kaydedilmez.
        _tus.PreviewKeyDown += (_, e) =>
        {
            // While Alt is held WPF reports Key.System and puts the real key in SystemKey, so Alt
            // combinations are read correctly.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key is Key.Tab or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
            // Modifiers are taken from the current keyboard state, so Ctrl then S is stored as one
            // combined name built by MainWindow.KisayolAdi.
            _tus.Text = MainWindow.KisayolAdi(Keyboard.Modifiers, key);
            // Marking the key handled keeps it from typing into the box or firing other window
            // commands such as the default or cancel button.
            e.Handled = true;
            _hata.Text = "";
        };
        midi.Click += (_, _) =>
        {
            // A second click while learning would add another mesajGeldi handler, and both would write
            // the next message.
            if (_midiBekliyor) return;     // iki abonelik kayıtlara çift yazardı
            _midiBekliyor = true;
            midi.Content = Dil.T("ky_midi_bekle");
            // MIDI kapalıysa dinleyici öğrenme için başlatılır.
            if (!_m.Ayarlar.MidiEtkin)
                MW.Midi.Baslat(_m.Ayarlar.MidiAygiti ?? "");
            // mesajGeldi is declared first and assigned afterwards so the lambda can refer to itself
            // when it unsubscribes after the first message.
            Action<string, int>? mesajGeldi = null;
            // Only the message name is kept; the value argument is ignored.
            mesajGeldi = (ad, deger) =>
            {
                // The UI changes go through the dispatcher because the handler runs on whatever
                // thread raises Mesaj.
                Dispatcher.BeginInvoke(() =>
                {
                    _tus.Text = ad;          // kayıt sırasında eşlenecek ad o
                    midi.Content = Dil.T("ky_midi_ogren");
                    _midiBekliyor = false;
                });
                MW.Midi.Mesaj -= mesajGeldi;
            };
            MW.Midi.Mesaj += mesajGeldi;
            // Removes the handler if the window closes before any message arrives.
            Closed += (_, _) => MW.Midi.Mesaj -= mesajGeldi;
        };
        Yerlestir(Etiket(Dil.T("ky_tus")), 0, 0);
        var tusSatiri = new StackPanel();
        tusSatiri.Children.Add(tusGiris);
        tusSatiri.Children.Add(new TextBlock { Text = Dil.T("ky_tus_bas_ipucu"), FontSize = 12, Foreground = (Brush)Application.Current.FindResource("Text2"), Margin = new Thickness(0, 3, 0, 10), TextWrapping = TextWrapping.Wrap });
        Yerlestir(tusSatiri, 0, 1);

        // Fonksiyon listesi
        Yerlestir(Etiket(Dil.T("ky_fonksiyon")), 1, 0);
        _ara.ToolTip = Dil.T("ky_ara");
        var arama = new Grid();
        var araIpucu = new TextBlock
        {
            Text = Dil.T("ky_ara"), IsHitTestVisible = false, Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)Application.Current.FindResource("Text2"),
        };
        arama.Children.Add(_ara);
        arama.Children.Add(araIpucu);
        // The hint overlay shows only while the search box is empty; every keystroke rebuilds the
        // list.
        _ara.TextChanged += (_, _) => { araIpucu.Visibility = _ara.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; ListeyiDoldur(); };
        Yerlestir(arama, 1, 1);

        var liste = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        liste.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        liste.ColumnDefinitions.Add(new ColumnDefinition());
        _kategori.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(_fonksiyon, 1);
        liste.Children.Add(_kategori); liste.Children.Add(_fonksiyon);
        // The first entry has an empty key, which ListeyiDoldur treats as all categories; the
        // other labels come from "fk_" plus the category key.
        var kategoriOgeleri = new List<KeyValuePair<string, string>> { new("", Dil.T("ky_tumu")) };
        kategoriOgeleri.AddRange(FonksiyonKatalogu.Kategoriler.Select(k => new KeyValuePair<string, string>(k, Dil.T("fk_" + k))));
        _kategori.ItemsSource = kategoriOgeleri;
        _kategori.DisplayMemberPath = nameof(KeyValuePair<string, string>.Value);
        _kategori.SelectionChanged += (_, _) => ListeyiDoldur();
        _fonksiyon.SelectionChanged += (_, _) =>
        {
            // A null or cleared selection, as when ItemsSource is replaced, does not match the
            // pattern, so the chosen function is not reset.
            if (_fonksiyon.SelectedItem is FonksiyonSatiri s) FonksiyonSec(s.Ad);
        };
        // Double-click confirms only when a row is actually selected.
        _fonksiyon.MouseDoubleClick += (_, _) => { if (_fonksiyon.SelectedItem is FonksiyonSatiri) Tamam(); };
        Yerlestir(liste, 2, 0, 2);

        Yerlestir(_parametre, 3, 1);

        // Alanlar
        var alanlar = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        alanlar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        alanlar.ColumnDefinitions.Add(new ColumnDefinition());
        for (int s = 0; s < 4; s++) alanlar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var girdiler = new List<string> { Dil.T("ky_girdi_bos") };
        // Items read "number — title", the same form that Tamam cuts back to the number.
        girdiler.AddRange(_m.Girdiler.Select(g => $"{g.Numara} — {g.Baslik}"));
        _girdi.ItemsSource = girdiler;
        void Alan(int satir, string etiket, UIElement denetim, TextBlock not)
        {
            var e = Etiket(etiket);
            e.VerticalAlignment = VerticalAlignment.Top; e.Margin = new Thickness(0, 5, 10, 0);
            Grid.SetRow(e, satir); alanlar.Children.Add(e);
            var dikey = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            dikey.Children.Add(denetim); dikey.Children.Add(not);
            Grid.SetRow(dikey, satir); Grid.SetColumn(dikey, 1); alanlar.Children.Add(dikey);
        }
        Alan(0, Dil.T("v_input"), _girdi, _girdiNot);
        Alan(1, Dil.T("v_value"), _deger, _degerNot);
        Alan(2, Dil.T("sure_ms"), _sure, _sureNot);

        _genel.Content = Dil.T("ky_genel_etiket");
        _genel.ToolTip = Dil.T("ky_genel_ipucu");
        Grid.SetRow(_genel, 3); Grid.SetColumn(_genel, 1);
        alanlar.Children.Add(_genel);
        Yerlestir(alanlar, 4, 0, 2);

        _hata.Foreground = (Brush)Application.Current.FindResource("HataYazi");
        var cubuk = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = true };
        var tamam = new Button { Content = Dil.T("tamam"), Width = 112, Height = 32, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var iptal = new Button { Content = Dil.T("iptal"), Width = 112, Height = 32, IsCancel = true };
        Kimlik(tamam, "kd-tamam");
        Kimlik(iptal, "kd-iptal");
        var alt = new StackPanel { Orientation = Orientation.Horizontal };
        alt.Children.Add(tamam); alt.Children.Add(iptal);
        DockPanel.SetDock(alt, Dock.Right);
        cubuk.Children.Add(alt);
        cubuk.Children.Add(_hata);
        tamam.Click += (_, _) => Tamam();
        Yerlestir(cubuk, 6, 0, 2);

        Content = kok;

        // Existing SureMs of zero or below is shown as "0".
        _tus.Text = mevcut?.Tus ?? ""; _deger.Text = mevcut?.Deger ?? "";
        _sure.Text = mevcut is { SureMs: > 0 } ? mevcut.SureMs.ToString() : "0";
        _genel.IsChecked = mevcut?.Genel ?? false;
        var girdi = mevcut?.Girdi ?? "";
        var gercek = girdi.Length == 0 ? null : _m.Bul(girdi);
        // A stored input such as "3" that _m.Bul resolves is shown as "3 — title", matching a
        // combo item.
        _girdi.Text = girdi.Length == 0 ? Dil.T("ky_girdi_bos")
            : gercek != null ? $"{gercek.Numara} — {gercek.Baslik}" : girdi;              // numarasız/okunamaz ad da TEXT'e gelsin
        // Selecting index 0 (all categories) raises SelectionChanged and fills the list; the
        // explicit ListeyiDoldur call below then reapplies the stored function.
        _kategori.SelectedIndex = 0;
        _seciliFonksiyon = mevcut?.Fonksiyon ?? "";
        ListeyiDoldur();
        // Sets the parameter text and enables the fields for the stored function, or shows the
        // select prompt when there is none.
        FonksiyonSec(_seciliFonksiyon);

        // With no key yet, focus goes to the key box so the first keystroke is captured; otherwise
        // it goes to search.
        Loaded += (_, _) =>
        {
            if (_tus.Text.Length == 0) _tus.Focus();
            else _ara.Focus();
        };
    }

    /// <summary>
    /// Rebuilds the function list from the catalog using the category and search filters, then
    /// reselects the chosen function if it is still visible.
    /// </summary>
    void ListeyiDoldur()
    {
        // Any item that is not a category pair, such as no selection, counts as all categories.
        var kat = _kategori.SelectedItem is KeyValuePair<string, string> k ? k.Key : "";
        var ara = _ara.Text.Trim();
        // Search matches only the function name, as a case-insensitive substring, and rows are
        // sorted by name; for example "vol" keeps any name containing "Vol" or "VOL".
        var satirlar = FonksiyonKatalogu.Tum
            .Where(f => kat.Length == 0 || f.Kategori == kat)
            .Where(f => ara.Length == 0 || f.Ad.Contains(ara, StringComparison.OrdinalIgnoreCase))
            .Select(f => new FonksiyonSatiri(f.Ad, Dil.T("fk_" + f.Kategori), f.Parametre))
            .OrderBy(f => f.Ad, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _fonksiyon.ItemsSource = satirlar;
        _fonksiyon.ItemTemplate = Sablon();

        // If the chosen function was filtered out nothing is selected, but _seciliFonksiyon keeps
        // its value, so Tamam still saves it.
        var secili = satirlar.FirstOrDefault(s => s.Ad.Equals(_seciliFonksiyon, StringComparison.OrdinalIgnoreCase));
        // Setting SelectedItem raises SelectionChanged and runs FonksiyonSec again with the same
        // name, which only redraws the same state.
        if (secili != null) { _fonksiyon.SelectedItem = secili; _fonksiyon.ScrollIntoView(secili); }
    }

    /// <summary>Fonksiyon listesinin satır şablonu: ad solda, kategori ve parametre sağda.</summary>
    static DataTemplate Sablon()
    {
        // The template is built on first use and then returned from the static cache.
        if (_sablon != null) return _sablon;
        var kok = new FrameworkElementFactory(typeof(DockPanel));
        var sag = new FrameworkElementFactory(typeof(TextBlock));
        sag.SetValue(DockPanel.DockProperty, Dock.Right);
        sag.SetValue(TextBlock.ForegroundProperty, Application.Current.FindResource("Text2"));
        sag.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 0, 0));
        // Right text reads "category   ·   parameters".
        sag.SetBinding(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0}   ·   {1}",
            Bindings = { new Binding(nameof(FonksiyonSatiri.Kategori)), new Binding(nameof(FonksiyonSatiri.Parametre)) },
        });
        var ad = new FrameworkElementFactory(typeof(TextBlock));
        ad.SetBinding(TextBlock.TextProperty, new Binding(nameof(FonksiyonSatiri.Ad)));
        ad.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        // The right-docked block is added first, so the name, as the last child of the DockPanel,
        // fills the remaining width on the left.
        kok.AppendChild(sag); kok.AppendChild(ad);
        return _sablon = new DataTemplate { VisualTree = kok };
    }

    /// <summary>
    /// Records the function name and configures the parameter line and the three fields from its
    /// catalog entry.
    /// </summary>
    void FonksiyonSec(string ad)
    {
        _seciliFonksiyon = ad;
        var f = FonksiyonKatalogu.Bul(ad);
        if (f is null)
        {
            // A name not found in the catalog, such as one stored in an older shortcut, is shown
            // as raw text, and all fields stay editable so nothing can be lost; an empty name
            // disables them.
            _parametre.Text = ad.Length == 0 ? Dil.T("ky_fonksiyon_sec") : ad;
            _girdi.IsEnabled = _deger.IsEnabled = _sure.IsEnabled = ad.Length > 0;
            _girdiNot.Text = Dil.T("ky_girdi_aciklama"); _degerNot.Text = Dil.T("ky_deger_genel"); _sureNot.Text = Dil.T("ky_sure_aciklama");
            return;
        }
        // Setting Text above replaces the inlines, so on this path they are cleared and rebuilt
        // explicitly.
        _parametre.Inlines.Clear();
        _parametre.Inlines.Add(new Run(f.Ad + "   ") { FontWeight = FontWeights.Bold, FontSize = 14 });
        // A parameter of "-" means the function takes none.
        _parametre.Inlines.Add(new Run(f.Parametre == "-" ? Dil.T("ky_parametre_yok") : Dil.T("ky_parametreler", f.Parametre))
        { Foreground = (Brush)Application.Current.FindResource("Text2") });
        // Yalnız GirdiAlir değil: parametresinde "Mix" geçen fonksiyonlar da
        // hedef girdi seçtirir.
        bool girdiHedef = f.GirdiAlir || f.Parametre.Contains("Mix", StringComparison.OrdinalIgnoreCase);
        _girdi.IsEnabled = girdiHedef;
        _girdiNot.Text = girdiHedef ? Dil.T("ky_girdi_aciklama") : Dil.T("ky_girdi_yok");
        _deger.IsEnabled = f.DegerAlir;
        // For the value field, the note is a not-accepted message, the function's own description,
        // or the general hint when the description is empty.
        _degerNot.Text = !f.DegerAlir ? Dil.T("ky_deger_yok")
            : f.DegerAciklamasi.Length > 0 ? Dil.T("ky_deger_aciklama", f.DegerAciklamasi) : Dil.T("ky_deger_genel");
        _sure.IsEnabled = f.SureAlir; _sureNot.Text = f.SureAlir ? Dil.T("ky_sure_aciklama") : Dil.T("ky_sure_yok");
    }

    /// <summary>
    /// Validates the form, builds Sonuc, and closes the dialog; on a missing key or function it
    /// shows an error, moves focus to the field to fix and returns without closing.
    /// </summary>
    void Tamam()
    {
        if (_tus.Text.Trim().Length == 0) { _hata.Text = Dil.T("ky_tus_gerekli"); _tus.Focus(); return; }
        if (_seciliFonksiyon.Trim().Length == 0) { _hata.Text = Dil.T("ky_fonksiyon_sec"); _ara.Focus(); return; }
        // "numara — başlık" biçimindeki girdi satırından yalnız numara kalır.
        var girdi = (_girdi.Text ?? "").Trim();
        // The placeholder item and a disabled input both mean no input.
        if (girdi == Dil.T("ky_girdi_bos") || !_girdi.IsEnabled) girdi = "";
        // "3 — Vocal" gives index 1, and "3" parses, so "3" is stored; a text whose part before
        // the dash is not a number, or a name typed by hand, is kept whole.
        if (girdi.IndexOf(" — ", StringComparison.Ordinal) is int t and > 0
            && int.TryParse(girdi[..t], out _)) girdi = girdi[..t];
        // Fields the function does not accept are stored empty or 0, so the shortcut carries only
        // what its function uses.
        Sonuc = new Kisayol
        {
            Tus = _tus.Text.Trim(),
            Fonksiyon = _seciliFonksiyon.Trim(),
            Girdi = girdi,
            Deger = _deger.IsEnabled ? _deger.Text.Trim() : "",
            SureMs = _sure.IsEnabled && int.TryParse(_sure.Text.Trim(), out var sn) ? Math.Max(0, sn) : 0,
            Genel = _genel.IsChecked == true,
        };
        // Setting DialogResult closes the dialog with a true result, after Sonuc is already set.
        DialogResult = true;
    }
}
