/*
 * Lets the user edit the playlists stored in the engine's settings and drive playback of the
 * current one. The editable combo box picks and renames the current list, and three check boxes
 * hold its options. `_ogeler` holds one row per item, and each row edit writes straight into that
 * item. `Sakla` copies the name box and check boxes into the current list, which is why it runs
 * before switching, starting or closing. `Doldur` refills the combo box and then calls
 * `OgeleriCiz`, which rebuilds the rows and reloads the check boxes. Playback goes through
 * `PlayListBaslatAsync` with command strings, and the engine's order event redraws the rows.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>PlayList: adıyla bağımsız saklanan, dizisi ve seçeneği kendininki olan
/// oynatma listeleri. Yeniden adlandırma, silme, seçili öğeden başlatma,
/// yukarı/aşağı taşıma, ileri/geri ve döngü desteği.</summary>
public sealed class PlayListWindow : Window
{
    private readonly MixerMotoru _m;
    private readonly ComboBox _listeler = new() { Width = 220, Height = 24, IsEditable = true };
    private readonly StackPanel _ogeler = new();
    private readonly Button _basla = new() { Width = 120, Height = 34 };
    private readonly CheckBox _dongu = new(), _elle = new(), _temizle = new();
    /// <summary>
    /// Index of the highlighted row, or -1 for none; row clicks set it, the arrow buttons move it,
    /// and starting from the selected row reads it.
    /// </summary>
    private int _seciliSira = -1;
    /// <summary>
    /// Set only while `Doldur` replaces the combo box items, so the `SelectionChanged` handler
    /// skips those changes.
    /// </summary>
    private bool _dolduruyor;

    public PlayListWindow(MixerMotoru m)
    {
        _m = m;
        Title = Dil.T("playlist");
        Width = 940; Height = 560; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)Application.Current.FindResource("KoyuPencere");
        AutomationProperties.SetAutomationId(this, "playListPenceresi");

        var kok = new DockPanel { Margin = new Thickness(12) };
        var ust = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        AutomationProperties.SetAutomationId(_listeler, "plListe");
        ust.Children.Add(_listeler);
        var yeni = Dugme("+", "plYeni", 34);
        // Sakla runs before the new list becomes current, so text typed into the name box and the
        // three check boxes are written to the old list, not the new one. The name is the first
        // unused number from the list count plus one, so with three lists the new one is
        // "PlayList 4", or "PlayList 5" when a list already has that name.
        yeni.Click += (_, _) => { Sakla(); int n = m.Ayarlar.PlayListler.Count + 1; while (m.Ayarlar.PlayListler.Any(x => x.Ad == "PlayList " + n)) n++; var t = new PlayListTanimi { Ad = "PlayList " + n }; m.Ayarlar.PlayListler.Add(t); m.Ayarlar.SeciliPlayList = t.Ad; Doldur(); };
        ust.Children.Add(yeni);
        var sil = Dugme(Dil.T("pl_sil"), "plSil", 110);
        sil.Click += (_, _) =>
        {
            // Deletes only after the user confirms the Yes/No prompt.
            var t = Secili(); if (t == null) return;
            if (KoyuMesaj.Goster(this, Dil.T("pl_sil_onay", t.Ad), Dil.T("playlist"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The stop call is not awaited, so the list is removed while the engine is still
            // stopping.
            if (m.Durum.PlayList) _ = m.PlayListBaslatAsync("stop");
            m.Ayarlar.PlayListler.Remove(t);
            // Deleting the last list adds a fresh default one, so at least one list remains to
            // select.
            if (m.Ayarlar.PlayListler.Count == 0) m.Ayarlar.PlayListler.Add(new PlayListTanimi());
            m.Ayarlar.SeciliPlayList = m.Ayarlar.PlayListler[0].Ad; Doldur();
        };
        ust.Children.Add(sil);
        var ekle = Dugme(Dil.T("girdi_ekle"), "plGirdiEkle", 120);
        ekle.Margin = new Thickness(16, 0, 0, 0);
        ekle.Click += (_, _) =>
        {
            var t = Secili(); if (t == null) return;
            // A new item uses the first input's number, or "1" when there are no inputs, and lasts
            // 10 seconds.
            t.Ogeler.Add(new PlayListOgesi { Girdi = m.Girdiler.FirstOrDefault()?.Numara.ToString() ?? "1", SureSn = 10 });
            OgeleriCiz();
        };
        ust.Children.Add(ekle);
        // The local `SecenekEkle` appends each box to the top bar after the add button.
        SecenekEkle(_dongu, "dongu", "plDongu"); SecenekEkle(_elle, "pl_elle", "plElle"); SecenekEkle(_temizle, "pl_overlay_temizle", "plOverlayTemizle");
        DockPanel.SetDock(ust, Dock.Top);
        kok.Children.Add(ust);

        // Başlıklar
        var bas = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 4, 2) };
        // Header widths match where the row controls start, because each row box after the input
        // has an 8 left margin; for example, the duration header starts at 24 + 268 = 292, and its
        // row box at 24 + 260 + 8 = 292.
        foreach (var (t, w) in new[] { ("#", 24.0), (Dil.T("v_input"), 268.0), (Dil.T("sure") + " (sn)", 68.0), (Dil.T("pl_baslangic") + " (sn)", 98.0), (Dil.T("efekt"), 128.0), (Dil.T("efekt_suresi") + " (ms)", 120.0) })
            bas.Children.Add(new TextBlock { Text = t, Width = w, Foreground = (Brush)Application.Current.FindResource("Text2") });
        DockPanel.SetDock(bas, Dock.Top);
        kok.Children.Add(bas);

        // Alt araç çubuğu
        var alt = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var once = Dugme("⏮ " + Dil.T("pl_onceki"), "plOnceki", 110);
        // After previous or next, `Yenile` updates the start button to the engine's new state.
        once.Click += async (_, _) => { await m.PlayListBaslatAsync("previous"); Yenile(); };
        var sonra = Dugme(Dil.T("pl_sonraki") + " ⏭", "plSonraki", 110);
        sonra.Click += async (_, _) => { await m.PlayListBaslatAsync("next"); Yenile(); };
        var seciliden = Dugme(Dil.T("pl_seciliden"), "plSeciliden", 150);
        // Saves the options and stops any running playback, awaiting the stop, then starts at the
        // highlighted row, or at 0 when `_seciliSira` is -1.
        seciliden.Click += async (_, _) => { Sakla(); if (m.Durum.PlayList) await m.PlayListBaslatAsync("stop"); await m.PlayListBaslatAsync("start", Math.Max(0, _seciliSira)); Yenile(); };
        AutomationProperties.SetAutomationId(_basla, "plBaslat");
        // The command is chosen from the engine state before the call, so the button toggles
        // between start and stop.
        _basla.Click += async (_, _) => { Sakla(); await m.PlayListBaslatAsync(m.Durum.PlayList ? "stop" : "start"); Yenile(); };
        var kaydet = Dugme(Dil.T("kaydet_kapat"), "plKaydet", 150);
        // Only this button calls `Kaydet`; closing any other way runs `Sakla` through `Closed`, so
        // changes stay in memory only.
        kaydet.Click += (_, _) => { Sakla(); m.Ayarlar.Kaydet(); Close(); };
        foreach (UIElement e in new UIElement[] { once, sonra, seciliden, _basla, kaydet })
            alt.Children.Add(e);
        _basla.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(alt);

        // Added last without a dock, so the DockPanel gives the rows all space left between the
        // top and bottom bars.
        kok.Children.Add(new ScrollViewer { Content = _ogeler, Background = (Brush)Application.Current.FindResource("Bg2") });
        Content = kok;

        _listeler.SelectionChanged += (_, _) =>
        {
            // Skips refills and any moment when `SelectedItem` is not a string, such as while a
            // name is being typed.
            if (_dolduruyor || _listeler.SelectedItem is not string ad) return;
            // `Sakla` runs while the old list is still current, so its options are stored before
            // the rows reload from the new one.
            Sakla(); m.Ayarlar.SeciliPlayList = ad; OgeleriCiz();
        };
        if (m.Ayarlar.PlayListler.Count == 0) m.Ayarlar.PlayListler.Add(new PlayListTanimi());
        // The handler is removed in `Closed`, so the engine stops calling into a closed window.
        m.PlayListSiraDegisti += SiraDegisti;
        Closed += (_, _) => { m.PlayListSiraDegisti -= SiraDegisti; Sakla(); };
        Doldur();

        // A local function, so it can add the boxes to the `ust` panel of the constructor.
        void SecenekEkle(CheckBox c, string dil, string id)
        {
            c.Content = Dil.T(dil);
            c.Margin = new Thickness(16, 4, 0, 0);
            AutomationProperties.SetAutomationId(c, id);
            ust.Children.Add(c);
        }
    }

    private static Button Dugme(string t, string id, double w)
    {
        // Every toolbar button shares height 28 and a 6 left margin; only the width varies.
        var b = new Button { Content = t, Width = w, Height = 28, Margin = new Thickness(6, 0, 0, 0) };
        AutomationProperties.SetAutomationId(b, id);
        return b;
    }

    private PlayListTanimi? Secili() => _m.SeciliPlayList;

    /// <summary>
    /// Queues the rebuild on the window's dispatcher instead of running it inside the engine's
    /// event call.
    /// </summary>
    private void SiraDegisti() => Dispatcher.BeginInvoke(OgeleriCiz);

    private void Doldur()
    {
        // Refilling must not run Sakla: the boxes still hold the previous list's options.
        _dolduruyor = true;
        // Names are copied into a new list, so later renames show only after the next `Doldur`.
        _listeler.ItemsSource = _m.Ayarlar.PlayListler.Select(p => p.Ad).ToList();
        _listeler.SelectedItem = Secili()?.Ad;
        _dolduruyor = false;
        OgeleriCiz(); Yenile();
    }

    /// <summary>Arayüzdeki seçenekleri geçerli PlayList nesnesine yazar.</summary>
    private void Sakla()
    {
        var t = Secili(); if (t == null) return;
        // A rename is accepted only if the trimmed text is non-blank and not used by another list;
        // typing "Intro" while another list has that name keeps the old name.
        if (!string.IsNullOrWhiteSpace(_listeler.Text) && _listeler.Text != t.Ad && !_m.Ayarlar.PlayListler.Any(x => x != t && x.Ad == _listeler.Text.Trim()))
        {
            t.Ad = _listeler.Text.Trim();
            // The settings' selected name follows the rename, so the renamed list stays selected.
            _m.Ayarlar.SeciliPlayList = t.Ad;
        }
        t.Dongu = _dongu.IsChecked == true;
        t.ElleKip = _elle.IsChecked == true;
        t.OverlaylariTemizle = _temizle.IsChecked == true;
    }

    /// <summary>
    /// Commas become dots before an invariant parse, so "2,5" gives 2.5; "1,000.5" becomes
    /// "1.000.5", fails, and returns the fallback.
    /// </summary>
    private static double Sayi(string s, double vars) => double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : vars;

    private void OgeleriCiz()
    {
        _ogeler.Children.Clear();
        var t = Secili(); if (t == null) return;
        // The check boxes are reloaded from the list here, so any unsaved box changes are lost
        // unless `Sakla` ran first.
        _dongu.IsChecked = t.Dongu; _elle.IsChecked = t.ElleKip; _temizle.IsChecked = t.OverlaylariTemizle;
        // Input numbers in the same order as each row's combo items, so a `SelectedIndex` maps
        // directly to a `Girdi` value.
        var girdiler = _m.Girdiler.Select(g => $"{g.Numara}").ToList();
        for (int i = 0; i < t.Ogeler.Count; i++)
        {
            var o = t.Ogeler[i];
            int sira = i;
            // A row counts as playing only while the engine runs and its index equals
            // `PlayListSirasi`.
            bool oynuyor = _m.Durum.PlayList && _m.PlayListSirasi == i;
            var satir = new Border
            {
                Margin = new Thickness(2, 1, 2, 1), Padding = new Thickness(2), CornerRadius = new CornerRadius(2),
                Background = oynuyor ? new SolidColorBrush(Color.FromArgb(90, 224, 58, 46)) : i == _seciliSira ? new SolidColorBrush(Color.FromArgb(70, 47, 123, 232)) : Brushes.Transparent
            };
            satir.MouseLeftButtonDown += (_, _) => { _seciliSira = sira; OgeleriCiz(); };
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            var gir = new ComboBox { Width = 260, Height = 22, ItemsSource = _m.Girdiler.Select(g => $"{g.Numara}  {g.Baslik}").ToList() };
            AutomationProperties.SetAutomationId(gir, $"plGirdi{i + 1}");
            // An item whose input is not listed gets -1, which shows as the first entry, but
            // `o.Girdi` keeps its value until the user picks one.
            gir.SelectedIndex = Math.Max(0, girdiler.IndexOf(o.Girdi));
            // An index of -1 gives null from `ElementAtOrDefault`, which keeps the old input.
            gir.SelectionChanged += (_, _) => o.Girdi = girdiler.ElementAtOrDefault(gir.SelectedIndex) ?? o.Girdi;
            TextBox Kutu(double v, double w, string id, Action<double> yaz)
            {
                var b = new TextBox { Width = w, Height = 22, Text = v.ToString(CultureInfo.InvariantCulture), Margin = new Thickness(8, 0, 0, 0) };
                AutomationProperties.SetAutomationId(b, id);
                // Values are written only when focus leaves the box, and unparsable text falls
                // back to the value the row was built with.
                b.LostFocus += (_, _) => yaz(Sayi(b.Text, v));
                return b;
            }
            var sure = Kutu(o.SureSn, 60, $"plSure{i + 1}", d => o.SureSn = Math.Max(0, d));
            var bas = Kutu(o.BaslangicSn, 90, $"plBaslangic{i + 1}", d => o.BaslangicSn = Math.Max(0, d));
            var ef = new ComboBox { Width = 120, Height = 22, Margin = new Thickness(8, 0, 0, 0), ItemsSource = MainWindow.Efektler, SelectedItem = o.Efekt };
            ef.SelectionChanged += (_, _) => o.Efekt = ef.SelectedItem as string ?? "Fade";
            // Effect time is clamped to 0–60000 ms and truncated, so 90000 becomes 60000 and 250.7
            // becomes 250.
            var efs = Kutu(o.EfektMs, 70, $"plEfektSure{i + 1}", d => o.EfektMs = (int)Math.Clamp(d, 0, 60000));
            var yukari = new Button { Content = "▲", Width = 26, Height = 22, Margin = new Thickness(14, 0, 0, 0), IsEnabled = i > 0 };
            // The arrows are disabled at the ends, so `sira - 1` and `sira + 1` always stay inside
            // the list.
            var asagi = new Button { Content = "▼", Width = 26, Height = 22, Margin = new Thickness(2, 0, 0, 0), IsEnabled = i < t.Ogeler.Count - 1 };
            // A tuple swap exchanges the two items, and the highlight follows the moved item.
            yukari.Click += (_, _) => { (t.Ogeler[sira - 1], t.Ogeler[sira]) = (t.Ogeler[sira], t.Ogeler[sira - 1]); _seciliSira = sira - 1; OgeleriCiz(); };
            asagi.Click += (_, _) => { (t.Ogeler[sira + 1], t.Ogeler[sira]) = (t.Ogeler[sira], t.Ogeler[sira + 1]); _seciliSira = sira + 1; OgeleriCiz(); };
            var sil = new Button { Content = "✕", Width = 26, Height = 22, Margin = new Thickness(8, 0, 0, 0) };
            sil.Click += (_, _) => { t.Ogeler.RemoveAt(sira); OgeleriCiz(); };
            // The playing row shows ▶ instead of its 1-based number.
            p.Children.Add(new TextBlock { Text = oynuyor ? "▶" : $"{i + 1}", Width = 24, VerticalAlignment = VerticalAlignment.Center });
            foreach (UIElement e in new UIElement[] { gir, sure, bas, ef, efs, yukari, asagi, sil })
                p.Children.Add(e);
            satir.Child = p;
            _ogeler.Children.Add(satir);
        }
        Yenile();
    }

    private void Yenile()
    {
        _basla.Content = _m.Durum.PlayList ? Dil.T("durdur") : Dil.T("basla");
        // The button's text and background resource both follow the engine's running state.
        _basla.Background = (Brush)Application.Current.FindResource(_m.Durum.PlayList ? "Canli" : "DugmeZemin");
    }
}
