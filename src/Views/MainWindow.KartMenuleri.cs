/*
 * Builds the category editor dialog and the context menus behind the main window's buttons and
 * input cards. The category editor works on local copies of names, colours and an old-to-new index
 * map; settings are written only when OK is clicked, and then KategoriSirasiniUygula moves inputs
 * to their category's new index. Menus are built fresh on every click with the Menu and Oge
 * helpers and opened by setting IsOpen, and most items call async methods on _m. A browser input
 * tied to a call room gets the call menu from AramaMenusu instead of the browser controls.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using CynoBex.Core;
using CynoBex.Core.Engine;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Moves every input and the category filter to the new index of their category; sira holds,
    /// for each new index, the category's old index (-1 for added ones). A deleted category falls
    /// back to 0.
    /// </summary>
    private void KategoriSirasiniUygula(List<int> sira)
    {
        // sira.IndexOf turns an old index into the new one, and -1 (a deleted category) becomes 0.
        // Example: with sira = [0, 2, -1], an input in old category 2 moves to 1, and one in old
        // category 1 falls to 0.
        foreach (var g in _m.Girdiler) g.Kategori = Math.Max(0, sira.IndexOf(g.Kategori));
        // The category filter goes through the same remap, so it keeps pointing at the same
        // category.
        _m.Durum.Kategori = Math.Max(0, sira.IndexOf(_m.Durum.Kategori));
    }

    /// <summary>
    /// Modal editor that changes only the local lists adlar, ekRenk and sira until OK is clicked,
    /// so closing any other way saves nothing.
    /// </summary>
    private void KategoriAdlari()
    {
        // The window is owned by the main window and shown with ShowDialog at the end, so this
        // method returns only after it closes.
        var pencere = new Window { Style = (Style)Application.Current.FindResource("KoyuPencere"), Title = Dil.T("kategori_adlari"), Width = 520, Height = 560, FontSize = 13,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ShowInTaskbar = false, ResizeMode = ResizeMode.CanResizeWithGrip };
        AutomationProperties.SetAutomationId(pencere, "kategoriAdlari");
        // Editing starts from the saved names for every colour slot; a slot with none starts empty.
        var adlar = Enumerable.Range(0, Kategoriler.Renkler.Length).Select(n => n < _ayarlar.KategoriAdlari.Count ? _ayarlar.KategoriAdlari[n] ?? "" : "").ToList();
        // ekRenk is kept index-aligned with adlar: the built-in categories get empty entries, and
        // the saved extra colours follow them.
        var ekRenk = Enumerable.Repeat("", Kategoriler.Temel.Length).Concat(_ayarlar.EkKategoriRenkleri.Select(x => x ?? "")).ToList();   // #RRGGBB, boş = yerleşik renk
        // Each row's category index when the window opened (-1 for added rows), so inputs follow
        // their category when an earlier one is deleted.
        var sira = Enumerable.Range(0, adlar.Count).ToList();
        // Swatches for each row's right-click menu; a chosen string is stored as it is.
        var hazir = new[] { "#E53935", "#F4511E", "#FDD835", "#7CB342", "#00897B", "#039BE5",
            "#3949AB", "#8E24AA", "#D81B60", "#6D4C41", "#757575", "#ECEFF1" };

        // Yenile rebuilds every row from adlar, ekRenk and sira after each structural change, so a
        // row's controls hold no state apart from the name box writing back.
        var liste = new StackPanel();
        void Yenile()
        {
            liste.Children.Clear();
            for (int k = 0; k < adlar.Count; k++)
            {
                // Each pass gets its own copy of the index, so every row's lambdas capture their
                // own row and not the final loop value.
                int n = k;
                // The built-in colour wraps by modulo, so rows past the end of Kategoriler.Renkler
                // reuse it from the start.
                var yerleşik = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Kategoriler.Renkler[n % Kategoriler.Renkler.Length]);
                var hex = n < ekRenk.Count ? ekRenk[n] : "";
                // Only a 7-character string starting with '#' counts as a custom colour, and it is
                // read as two hex digits per channel. Example: "#102030" gives r=16, g=32, b=48;
                // any other value shows the built-in colour.
                bool özel = hex is { Length: 7 } && hex[0] == '#';
                var r = özel ? byte.Parse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber) : (byte)0;
                var g = özel ? byte.Parse(hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber) : (byte)0;
                var b = özel ? byte.Parse(hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber) : (byte)0;
                // yuvarlak renk kutusu + Windows’un yerleşik renk iletişimi
                var kutu = new Button { IsEnabled = n >= Kategoriler.Temel.Length, Width = 22, Height = 22, Margin = new Thickness(4, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
                    BorderThickness = new Thickness(1), Background = new System.Windows.Media.SolidColorBrush(
                        özel ? System.Windows.Media.Color.FromRgb(r, g, b) : System.Windows.Media.Color.FromRgb(yerleşik.R, yerleşik.G, yerleşik.B)) };
                AutomationProperties.SetAutomationId(kutu, "renk");
                // The colour box is enabled only for added rows, and it opens the Windows Forms
                // colour dialog seeded with the row's current colour; cancelling leaves everything
                // unchanged.
                kutu.Click += (_, _) =>
                {
                    var d = new System.Windows.Forms.ColorDialog { FullOpen = true,
                        Color = özel ? System.Drawing.Color.FromArgb(r, g, b) : System.Drawing.Color.FromArgb(yerleşik.R, yerleşik.G, yerleşik.B) };
                    if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return;
                    // ekRenk can be shorter than the row count, so it is padded before writing to
                    // index n, which would otherwise throw.
                    while (ekRenk.Count <= n)
                        ekRenk.Add("");
                    // Written with X2 as uppercase #RRGGBB, which is the 7-character form the
                    // check above accepts.
                    ekRenk[n] = $"#{d.Color.R:X2}{d.Color.G:X2}{d.Color.B:X2}";
                    Yenile();
                };
                // The right-click menu offers the swatches plus a reset item, and the reset is
                // checked while the row has no custom colour.
                var menü = new ContextMenu();
                foreach (var h in hazir)
                    menü.Items.Add(Oge($"■ {h}", () =>
                    {
                        while (ekRenk.Count <= n)
                            ekRenk.Add("");
                        ekRenk[n] = h;
                        Yenile();
                    }));
                menü.Items.Add(new Separator());
                menü.Items.Add(Oge(Dil.T("kategori_renk_sifirla"), () =>
                {
                    while (ekRenk.Count <= n)
                        ekRenk.Add("");
                    // An empty entry shows the built-in colour, and on OK it is replaced with that
                    // colour before saving.
                    ekRenk[n] = "";
                    Yenile();
                }, secili: !özel));
                kutu.ContextMenu = menü;

                var adKutusu = new TextBox { Text = adlar[n] };
                AutomationProperties.SetAutomationId(adKutusu, "ad");
                // Every keystroke updates adlar[n] without calling Yenile, so the box keeps focus
                // while typing.
                adKutusu.TextChanged += (_, _) => adlar[n] = adKutusu.Text;
                // Built-in categories cannot be removed or recoloured; only added ones (stored
                // after Kategoriler.Temel in EkKategoriRenkleri) can.
                var sil = new Button { Content = "✕", Width = 28, Height = 26, Margin = new Thickness(4, 0, 0, 0), IsEnabled = n >= Kategoriler.Temel.Length, ToolTip = Dil.T("izgaralari_sil") };
                AutomationProperties.SetAutomationId(sil, "sil");
                // Row 0 is never removed. Removing from adlar and sira together keeps the index
                // map aligned, and Yenile then renumbers the rows that shifted up.
                sil.Click += (_, _) =>
                {
                    if (n == 0)
                        return;
                    if (n < adlar.Count)
                    {
                        adlar.RemoveAt(n);
                        sira.RemoveAt(n);
                    }
                    if (n < ekRenk.Count)
                        ekRenk.RemoveAt(n);
                    Yenile();
                };
                // Number, colour box and delete button are docked first; the name box is added
                // last, so it fills the remaining width.
                var satir = new DockPanel { Margin = new Thickness(0, 3, 0, 0) };
                satir.Children.Add(new TextBlock { Text = (n + 1).ToString(), Width = 26, Foreground = (System.Windows.Media.Brush)FindResource("Text2"), VerticalAlignment = VerticalAlignment.Center });
                DockPanel.SetDock(kutu, Dock.Left);
                satir.Children.Add(kutu);
                DockPanel.SetDock(sil, Dock.Right);
                satir.Children.Add(sil);
                satir.Children.Add(adKutusu);
                liste.Children.Add(satir);
            }
        }

        // The hint is docked at the top and the buttons at the bottom, and the scroll viewer is
        // added last so it fills the space between them.
        var panel = new DockPanel { Margin = new Thickness(16) };
        var ipucu = new TextBlock { Text = Dil.T("kategori_ipucu_pencere"), TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)FindResource("Text2"), Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(ipucu, Dock.Top);
        panel.Children.Add(ipucu);
        var alt = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(alt, Dock.Bottom);
        var ekle = new Button { Height = 30, Padding = new Thickness(12, 0, 12, 0), Content = "+  " + Dil.T("kategori_ekle") };
        AutomationProperties.SetAutomationId(ekle, "kategoriEkle");
        // A new row gets a default name with its 1-based number and -1 in sira, so no existing
        // input maps to it. ekRenk is padded so the new row starts with the built-in colour.
        ekle.Click += (_, _) => { adlar.Add($"{Dil.T("izgara")} {adlar.Count + 1}"); sira.Add(-1); while (ekRenk.Count < adlar.Count) ekRenk.Add(""); Yenile(); };
        alt.Children.Add(ekle);
        // IsDefault makes Enter click OK, and IsCancel makes Esc close the dialog without saving.
        var tamam = new Button { Content = Dil.T("tamam"), Width = 100, Height = 30, IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
        var iptal = new Button { Content = Dil.T("iptal"), Width = 100, Height = 30, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        AutomationProperties.SetAutomationId(tamam, "kategoriTamam");
        var düğmeler = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        düğmeler.Children.Add(tamam);
        düğmeler.Children.Add(iptal);
        alt.Children.Add(düğmeler);
        panel.Children.Add(alt);
        panel.Children.Add(new ScrollViewer { Content = liste, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        tamam.Click += (_, _) =>
        {
            // son boşluklar atılır — ardışık izlrk* anahtarları bozulmaz
            var temiz = new List<string>();
            // Names are trimmed and trailing empty names dropped. Example: ["A", "B", " ", ""]
            // becomes ["A", "B"].
            foreach (var a in adlar)
                temiz.Add(a.Trim());
            while (temiz.Count > 0 && temiz[^1].Length == 0)
                temiz.RemoveAt(temiz.Count - 1);
            // renk listesi de aynı uzunlukta — arada boş soldan yerleşik renge düşer
            while (ekRenk.Count < temiz.Count)
                ekRenk.Add("");
            // Extra colours beyond the kept names are discarded, so ekRenk ends the same length as
            // temiz.
            while (ekRenk.Count > temiz.Count)
                ekRenk.RemoveAt(ekRenk.Count - 1);
            // Padding back up to the built-in category count with empty (default) names, so the
            // saved list is never shorter than the fixed category count even after deletes.
            while (temiz.Count < Kategoriler.Temel.Length)
                temiz.Add("");
            // Both settings lists are replaced as a whole, not merged.
            _ayarlar.KategoriAdlari.Clear();
            _ayarlar.KategoriAdlari.AddRange(temiz);
            _ayarlar.EkKategoriRenkleri.Clear();
            // Only colours after the built-in categories are saved, and each empty one is filled
            // with the built-in colour for its absolute index j + Temel.Length. Example: if Temel
            // had 8 entries, the first saved colour (j=0) would fall back to Renkler[8 %
            // Renkler.Length].
            _ayarlar.EkKategoriRenkleri.AddRange(ekRenk.Skip(Kategoriler.Temel.Length).Select((h, j) => h.Length > 0 ? h : Kategoriler.Renkler[(j + Kategoriler.Temel.Length) % Kategoriler.Renkler.Length]));
            // Inputs and the category filter move to their category's new index; a deleted
            // category falls back to 0.
            KategoriSirasiniUygula(sira);
            // Settings are saved before the windows close and the categories are redrawn with
            // KategorileriCiz.
            _ayarlar.Kaydet();
            TekPencere.Kapat<AyarlarWindow>();
            KategorileriCiz();
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            pencere.DialogResult = true;
        };
        Yenile();
        pencere.Content = panel;
        pencere.ShowDialog();
    }

    /// <summary>
    /// A context menu anchored to the given element, placed below it unless another placement is
    /// passed; callers show it by setting IsOpen.
    /// </summary>
    static ContextMenu Menu(UIElement hedef, PlacementMode yer = PlacementMode.Bottom) =>
        new() { PlacementTarget = hedef, Placement = yer };

    /// <summary>
    /// secili shows a check mark, and etkin false disables the item; the call menu uses that for
    /// its read-only end-time line.
    /// </summary>
    static MenuItem Oge(string ad, Action tik, bool secili = false, bool etkin = true)
    {
        var oge = new MenuItem { Header = ad, IsChecked = secili, IsEnabled = etkin };
        oge.Click += (_, _) => tik();
        return oge;
    }

    private void PresetAcOk_Click(object sender, RoutedEventArgs e)
    {
        var m = Menu(BtnPresetAc);
        // Missing files are filtered out before Take(10), so they do not use up any of the ten
        // slots.
        foreach (var yol in _ayarlar.SonPresetler.Where(File.Exists).Take(10))
        {
            var oge = Oge(Path.GetFileNameWithoutExtension(yol) + "    " + Path.GetDirectoryName(yol),
                async () => await PresetAcSorarakAsync(yol, false));
            oge.Icon = new TextBlock { Text = "\uE81C", FontFamily = (System.Windows.Media.FontFamily)FindResource("Simge"), FontSize = 13 };
            m.Items.Add(oge);
        }
        // The separator appears only when at least one recent preset was listed.
        if (m.Items.Count > 0)
            m.Items.Add(new Separator());
        m.Items.Add(Oge(Dil.T("preset_ekle"), async () => { if (PresetSec(false) is { } y) await PresetAcSorarakAsync(y, true); }));
        m.Items.Add(new Separator());
        // Clearing the recent list saves settings at once.
        m.Items.Add(Oge(Dil.T("temizle"), () => { _ayarlar.SonPresetler.Clear(); _ayarlar.Kaydet(); }));
        m.IsOpen = true;
    }

    private void PresetFarkliOk_Click(object sender, RoutedEventArgs e)
    {
        var m = Menu(BtnPresetFarkli);
        // This menu has a single item, which saves a package.
        m.Items.Add(Oge(Dil.T("paket_kaydet"), PaketKaydetSorarak));
        m.IsOpen = true;
    }

    private async void GirdiGeriGetir_Click(object sender, RoutedEventArgs e)
    {
        // When nothing has been closed, only a status message is shown.
        if (_m.SonKapatilan == null)
        {
            DurumMesaj.Text = Dil.T("geri_getir_yok");
            return;
        }
        await _m.SonKapatilaniGeriGetirAsync();
    }

    void GeriGetirIpucu()
    {
        var g = _m.SonKapatilan;
        // Hidden rather than Collapsed, so the button keeps its place in the layout.
        BtnGeriGetir.Visibility = g != null ? Visibility.Visible : Visibility.Hidden;
        BtnGeriGetir.ToolTip = g != null ? Dil.T("geri_getir", g.Baslik) : Dil.T("geri_getir_yok");
    }

    private void TamEkranOk_Click(object sender, RoutedEventArgs e)
    {
        var m = Menu(BtnTamEkran);
        var ekranlar = EkranPenceresi.Ekranlar();
        for (int i = 0; i < ekranlar.Length; i++)
        {
            // Screens are numbered from 1, and that number is what TamEkranEkrani stores and is
            // compared against for the check mark.
            int no = i + 1;
            var dal = new MenuItem { Header = $"{Dil.T("ekran")} {no}  ({ekranlar[i].Bounds.Width}x{ekranlar[i].Bounds.Height})", IsChecked = _ayarlar.TamEkranEkrani == no };
            // Açıkken başka ekran seçilirse pencere kapatılıp o ekranda yeniden açılır.
            async void Ac(string kaynak, Girdi? g)
            {
                // If fullscreen is open on another screen, it is closed first. The screen number
                // is then stored, the source set and fullscreen reopened, in that order. Example:
                // open on screen 1, then Output chosen under screen 2: close, TamEkranEkrani=2,
                // source "output", open.
                if (_m.Durum.TamEkran && _ayarlar.TamEkranEkrani != no) await _m.TamEkranAsync(false);
                _ayarlar.TamEkranEkrani = no; await _m.TamEkranKaynagiAsync(kaynak, g, true); await _m.TamEkranAsync(true);
            }
            // Each screen's submenu lists the three fixed sources, and after a separator, one item
            // per input.
            foreach (var (ad, kaynak) in new[] { ("Output", "output"), ("Preview", "preview"), ("MultiView", "multiview") })
                dal.Items.Add(Oge(ad, () => Ac(kaynak, null)));
            dal.Items.Add(new Separator());
            foreach (var g in _m.Girdiler)
                dal.Items.Add(Oge($"{g.Numara}  {g.Baslik}", () => Ac("input", g)));
            m.Items.Add(dal);
        }
        m.Items.Add(new Separator());
        // The close item is disabled while fullscreen is not active.
        m.Items.Add(Oge(Dil.T("tam_ekran") + " ✕", async () => await _m.TamEkranAsync(false), etkin: _m.Durum.TamEkran));
        m.Items.Add(Oge(Dil.T("tam_ekran2"), async () => await _m.TamEkran2Async(), secili: _m.Durum.TamEkran2));
        m.IsOpen = true;
    }

    private async void GirdileriDuraklat_Click(object sender, RoutedEventArgs e)
    {
        await _m.GirdileriDuraklatAsync();
    }

    private void Temel_Click(object sender, RoutedEventArgs e) => TemelUygula(!_model.Temel);

    /// <summary>
    /// Collapsed lets the layout close up around the hidden advanced controls. The button label
    /// names the mode a click would switch to.
    /// </summary>
    private void TemelUygula(bool temel)
    {
        _model.Temel = temel;
        foreach (var el in new FrameworkElement[] { BtnYeni, BtnPresetSon, TamEkranKutusu, BtnGirdileriDuraklat, GecisGelismis, AltGelismis, AltSagGelismis })
            el.Visibility = temel ? Visibility.Collapsed : Visibility.Visible;
        BtnTemel.Content = Dil.T(temel ? "gelismis_kisa" : "temel");
    }

    private void AyarlarOk_Click(object sender, RoutedEventArgs e)
    {
        var m = Menu(BtnAyarlar);
        // One item per settings tab, each opening the settings window on that tab.
        foreach (var (anahtar, ad) in AyarlarWindow.SekmeListesi)
            m.Items.Add(Oge(Dil.T(ad), () => AyarlarAc(anahtar)));
        m.IsOpen = true;
    }
    async void AyarlarAc(string sekme)
    {
        var w = new AyarlarWindow(_m) { Owner = this };
        w.SekmeSec(sekme);
        w.ShowDialog();
        // A restart happens only when OK was clicked and a restart is needed. Otherwise, including
        // after cancel, the language choice, categories, basic mode, buses, card size and
        // transition view are reapplied from the current settings.
        if (w.DialogResult == true && w.YenidenBaslatGerekli)
            await YenidenBaslatAsync();
        else
        {
            // FindIndex returns -1 when the current language code is not listed, which leaves the
            // combo box with no selection.
            DilSecim.SelectedIndex = Array.FindIndex(Dil.Diller, d => d.Kod == Dil.Kod);
            KategorileriCiz(); TemelUygula(_model.Temel);
            _model.BuslariYenile();
            _model.KartBoyutunuUygula();
            GecisGorunumuUygula();
        }
    }

    // --- yardım: dilin sayfası yoksa yerel sunucu açılır ---

    private void Yardim_Click(object sender, RoutedEventArgs e)
    {
        // A help page is looked up per language code; when there is none, the local server root on
        // the API port is opened through the shell instead.
        var sayfa = Path.Combine(AppContext.BaseDirectory, "Yardim", Dil.Kod + ".html");
        try
        {
            // Failures from Process.Start are swallowed, so the click does nothing visible.
            Process.Start(new ProcessStartInfo(File.Exists(sayfa) ? sayfa : $"http://127.0.0.1:{_ayarlar.ApiPort}/") { UseShellExecute = true });
        }
        catch { }
    }

    // --- girdi kartları ---

    private void OnizlemeBuyuk_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no input is in preview.
        if (_m.Durum.Onizleme is { } g)
            BuyukOnizlemeAc(g);
    }

    private void OnizlemeRenk_Click(object sender, RoutedEventArgs e)
    {
        if (_m.Durum.Onizleme is not { } g)
            return;
        // Windows are keyed by the input's Anahtar, so each input has its own entry, and both
        // callbacks select the colour-correction tab.
        TekPencere.Goster<GirdiAyarWindow>("girdi:" + g.Anahtar, () =>
        {
            var w = new GirdiAyarWindow(_m, g) { Owner = this };
            w.SekmeSec("ga_colourcorrection");
            return w;
        }, w => w.SekmeSec("ga_colourcorrection"));
    }

    private void KartBaslik_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (G(sender) is { } g)
        {
            // Right-clicking the header toggles the card's collapsed state, and Handled stops the
            // event from going further up the tree.
            g.Daraltik = !g.Daraltik;
            e.Handled = true;
        }
    }

    private async void KartDar_Click(object sender, MouseButtonEventArgs e)
    {
        // A click on the card takes the input into preview.
        if (G(sender) is { } g)
            await _m.OnizlemeyeAlAsync(g);
    }

    private void KartResim_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (G(sender) is not { } g)
            return;
        GirdiGoruntuMenusu(g, (UIElement)sender);
        e.Handled = true;
    }

    void GirdiGoruntuMenusu(Girdi g, UIElement hedef)
    {
        var m = Menu(hedef, PlacementMode.MousePoint);
        // Items depend on the input type: a speed bar toggle for media, a browser or call menu, a
        // title menu, a mix menu, or the drawing window for a telestrator.
        if (g.Tur is GirdiTuru.Video or GirdiTuru.Audio or GirdiTuru.List)
            m.Items.Add(Oge(Dil.T("hiz_cubugu"), () => g.HizCubugu = !g.HizCubugu, g.HizCubugu));
        if (g.Tur == GirdiTuru.Browser)
            TarayiciMenusu(m, g);
        if (g.Tur == GirdiTuru.Title)
            BaslikMenusu(m, g);
        if (g.Tur == GirdiTuru.Mix)
            MixMenusu(m, g);
        if (g.Tur == GirdiTuru.Telestrator)
            m.Items.Add(Oge(Dil.T("gt_telestrator"), () => TekPencere.Goster("cizim:" + g.Anahtar, () => new CizimWindow(_m, g, () => GirdiAyarAc(g)) { Owner = this })));
        // All() is true on an empty menu too, so the menu does not open when it has no items or
        // only disabled ones.
        if (m.Items.OfType<MenuItem>().All(x => !x.IsEnabled))
            return;
        m.IsOpen = true;
    }

    private void KartAyar_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (G(sender) is not { } g)
            return;
        var m = Menu((UIElement)sender, PlacementMode.MousePoint);
        // The card's settings area offers a virtual copy, a snapshot to file and a submenu for
        // moving the input.
        m.Items.Add(Oge(Dil.T("sanal_girdi_olustur"), async () => await _m.SanalGirdiAsync(g)));
        m.Items.Add(Oge(Dil.T("anlik_girdi_olustur"), async () =>
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG|*.png|JPEG|*.jpg|BMP|*.bmp",
                FileName = $"{Path.GetFileNameWithoutExtension(g.Baslik)}-{DateTime.Now:yyyyMMdd-HHmmss}.png"
            };
            // The status bar is updated only when the capture returns a saved path.
            if (dlg.ShowDialog(this) == true && await _m.GoruntuYakalaAsync(g, dlg.FileName) is { } kaydedilen)
                DurumMesaj.Text = Dil.T("bilgi_goruntu") + " " + kaydedilen;
        }));
        var tasi = new MenuItem { Header = Dil.T("girdi_tasi") };
        // The move submenu lists positions 1 to Girdiler.Count and checks the input's current
        // number; n is a per-iteration copy for the lambda.
        for (int no = 1; no <= _m.Girdiler.Count; no++)
        {
            int n = no;
            tasi.Items.Add(Oge(n.ToString(), async () => await _m.GirdiTasiAsync(g, n), secili: g.Numara == n));
        }
        m.Items.Add(tasi);
        m.IsOpen = true;
        e.Handled = true;
    }

    private void AramaMenusu(System.Windows.Controls.ContextMenu m, Girdi g, string oda)
    {
        var link = _m.Odalar.Link(oda);
        // A separator is added only when the menu already has items.
        if (m.Items.Count > 0)
            m.Items.Add(new Separator());
        int okunmamış = _m.AramaKonugu(oda).Okunmamis;
        // The unread count is appended only when it is above zero.
        m.Items.Add(Oge(Dil.T("arama_konuk_penceresi") + (okunmamış > 0 ? "  " + Dil.T("arama_okunmamis", okunmamış) : ""),
            () => AramaKonukWindow.Ac(this, _m, g, oda)));
        if (link is not null)
        {
            m.Items.Add(Oge(Dil.T("call_link_kopyala"), () =>
            {
                try { System.Windows.Clipboard.SetText(link); _m.BilgiBildir(Dil.T("call_link_panoda")); }
                catch { }
            }));
            // This relies on Bul finding the room whenever Link returned a link. The end time is
            // converted to local time in the short "g" format, and the item is disabled because it
            // only shows information.
            m.Items.Add(Oge(Dil.T("call_bitis", _m.Odalar.Bul(oda)!.Bitis.ToLocalTime().ToString("g")), () => { }, false, false));
        }
        m.Items.Add(Oge(Dil.T("call_link_yeni", _m.Ayarlar.AramaSuresiSaat), async () =>
        {
            // Confirmation is asked only when an existing link would be replaced.
            if (link is not null && KoyuMesaj.Goster(this, Dil.T("call_yeni_onay"), "cynoBex", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // A non-null result is an error text, which is reported before returning.
            var hata = await _m.AramaYeniLinkAsync(g, _m.Ayarlar.AramaSuresiSaat);
            if (hata is not null)
            {
                _m.HataBildir(hata);
                return;
            }
            // The link is read again by room name because the captured link still holds the old
            // one; clipboard errors are ignored.
            try { System.Windows.Clipboard.SetText(_m.Odalar.Link(AramaOdalari.OdaAdi(g)!) ?? ""); _m.BilgiBildir(Dil.T("call_link_panoda")); }
            catch { }
        }));
        // The kill item appears only when a link exists, and it asks for confirmation first.
        if (link is not null)
            m.Items.Add(Oge(Dil.T("call_link_oldur"), async () =>
            {
                if (KoyuMesaj.Goster(this, Dil.T("call_oldur_onay"), "cynoBex", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    await _m.AramaOldurAsync(g);
            }));
    }

    void TarayiciMenusu(System.Windows.Controls.ContextMenu m, Girdi g)
    {
        // A browser input with a call room shows only the call menu.
        if (AramaOdalari.OdaAdi(g) is { } oda)
        {
            AramaMenusu(m, g, oda);
            return;
        }

        // The menu is cleared so that only the browser controls follow.
        m.Items.Clear();
        // The mouse and keyboard items send the opposite of the current state and are checked
        // while it is on.
        m.Items.Add(Oge(Dil.T("tarayici_fare"), async () => await _m.TarayiciAsync(g, g.TarayiciFare ? "mouseoff" : "mouseon"), g.TarayiciFare));
        m.Items.Add(Oge(Dil.T("tarayici_klavye"), async () => await _m.TarayiciAsync(g, g.TarayiciKlavye ? "keyoff" : "keyon"), g.TarayiciKlavye));
        m.Items.Add(Oge(Dil.T("tarayici_geri"), async () => await _m.TarayiciAsync(g, "back")));
        m.Items.Add(Oge(Dil.T("tarayici_ileri"), async () => await _m.TarayiciAsync(g, "forward")));
        m.Items.Add(Oge(Dil.T("tarayici_yenile"), async () => await _m.TarayiciAsync(g, "reload")));
        m.Items.Add(Oge(Dil.T("tarayici_ozellikler"), () => TekPencere.Goster<TarayiciOzellikleriWindow>("tarayici:" + g.Anahtar, () => new TarayiciOzellikleriWindow(_m, g) { Owner = this })));
        m.Items.Add(new Separator());
        m.Items.Add(Oge(Dil.T("tarayici_etkilesimli"), () => BuyukOnizlemeAc(g)));
        m.Items.Add(Oge(Dil.T("tarayici_video_oynat"), async () => await _m.OynatAsync(g)));
        m.Items.Add(Oge(Dil.T("tarayici_video_duraklat"), async () => await _m.DuraklatAsync(g)));
        // The ad-block state is read once when the menu is built, and the item sends its opposite.
        var reklam = MixerMotoru.ReklamEngelAcik(g);
        m.Items.Add(Oge(Dil.T("tarayici_reklam"), async () => await _m.TarayiciReklamAsync(g, !reklam), reklam));
        m.Items.Add(Oge(Dil.T("tarayici_dogrudan"), async () =>
        {
            DurumMesaj.Text = Dil.T("tarayici_dogrudan") + "…";
            var (tamam, hata) = await _m.GirdiEkleYtHlsAsync(g);
            // The status bar shows progress, then either the new input's number and title or a
            // warning with the error.
            DurumMesaj.Text = tamam != null ? Dil.T("tarayici_dogrudan_tamam", tamam.Numara, tamam.Baslik) : "⚠ " + hata;
        }));
    }
}
