/*
 * Backs the settings window's output rows, tab switching and dialog buttons. CikislariCiz builds
 * one row of controls per output: source, NDI/OMT/SRT and the settings button take effect through
 * _m right away, while each description box is saved on focus loss and read again by Tamam_Click
 * through its automation id. Tamam_Click copies the controls into the settings object A, runs the
 * other save helpers, persists through _m.AyarlariKaydet and closes the dialog with a true result.
 * Export writes A as JSON, and import copies a loaded copy's properties onto A by reflection and
 * then refills the controls with Doldur.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Core.Mixer;
using MessageBox = System.Windows.MessageBox;

namespace CynoBex.Views;

public partial class AyarlarWindow : Window
{
    /// <summary>
    /// Tabs in display order; keys with a fixed panel are matched in Sekmeler_SelectionChanged, and
    /// every other key is resolved through EkPanel.
    /// </summary>
    private static readonly Sekme[] Tum =
    {
        new("display",     "st_display"),   new("outputs",  "st_outputs"),   new("options", "st_options"),
        new("performance", "st_performance"), new("decoders", "st_decoders"), new("recording", "st_recording"),
        new("external",    "st_external"),  new("audio",    "st_audio"),     new("audiooutputs", "st_audiooutputs"),
        new("web",         "st_web"),       new("tally",    "st_tally"),     new("shortcuts", "st_shortcuts"),
        new("activators",  "st_activators"),new("scripting", "st_scripting"),new("datasources", "st_datasources"),
        new("alerts",      "st_alerts"),    new("captions", "st_captions"), new("about", "st_about"),
    };

    /// <summary>
    /// Tamam_Click maps KartBoyutu.SelectedIndex into this array, so the combo items must keep the
    /// same order.
    /// </summary>
    private static readonly string[] KartBoyutlari = { "Small", "Medium", "Large" };

    public static readonly string[] Bicimler =
    {
        "1080p5000", "1080p2500", "1080i5000", "1080p5994", "1080p6000",
        "1080p2997", "1080p3000", "720p5000", "2160p2500", "2160p5000",
    };

    /// <summary>
    /// Clears and rebuilds every row, so calling it again gives no duplicate rows.
    /// </summary>
    private void CikislariCiz()
    {
        CikisSatirlari.Children.Clear();
        foreach (var c in _m.Cikislar)
        {
            var g = new Grid { Height = 30 };
            // Seven fixed columns, 0 to 6, matching the Grid.SetColumn calls below; the label
            // stays in column 0.
            foreach (var genislik in new[] { 80, 200, 60, 60, 60, 170, 40 })
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(genislik) });
            g.Children.Add(new TextBlock { Text = "Output " + c.Numara, VerticalAlignment = VerticalAlignment.Center, FontWeight = System.Windows.FontWeights.Bold });

            var kaynak = new ComboBox { Height = 22 };
            // Output 1 cannot change its source, so its combo is disabled and gets an explanatory
            // tooltip.
            kaynak.IsEnabled = c.Numara > 1;
            System.Windows.Automation.AutomationProperties.SetAutomationId(kaynak, $"cikisKaynak{c.Numara}");
            if (c.Numara == 1) kaynak.ToolTip = Dil.T("cikis1_sabit");
            // Output 1 — her zaman Program; 2-10 takas havuzu (Program/Preview/MultiView + girdiler)
            var secenek = new List<(string, string)>
            {
                (c.Numara == 1 ? Dil.T("cikis1_program") : "Output", "Output"),
                ("Preview", "Preview"), ("MultiView", "MultiView"),
            };
            // Each option pairs display text with a stored value, and inputs are stored as
            // "Input:" plus their key; ItemsSource is built from the same list, so a combo index
            // is also an index into secenek.
            secenek.AddRange(_m.Girdiler.Select(x => ($"Input {x.Numara} - {x.Baslik}", "Input:" + x.Anahtar)));
            kaynak.ItemsSource = secenek.Select(x => x.Item1).ToList();
            // FindIndex gives -1 when c.Kaynak matches no option, and Math.Max turns that into 0
            // so the first entry is selected.
            kaynak.SelectedIndex = Math.Max(0, secenek.FindIndex(o => o.Item2 == c.Kaynak));
            // Local copy of the output number for the lambdas below to capture.
            int n = c.Numara;
            // Does nothing until _acildi is true. A stored value like "Input:abc" is sent as
            // "input" together with the input whose key is abc; "Preview" is sent as is, with no
            // matching input, so null.
            kaynak.SelectionChanged += (_, _) => { if (!_acildi) return; var k = secenek[kaynak.SelectedIndex].Item2;
                // The returned task is not awaited, so the handler returns before the change
                // finishes.
                _ = _m.CikisKaynagiAsync(n, k.StartsWith("Input:") ? "input" : k, _m.Girdiler.FirstOrDefault(x => "Input:" + x.Anahtar == k)); };
            Grid.SetColumn(kaynak, 1);
            g.Children.Add(kaynak);

            // Adds one checkbox in the given column with automation id "cikis" + title + n, for
            // example cikisNdi3 for the NDI box of output 3.
            void OzellikKutusu(int kolon, string baslik, bool deger, Func<bool, Task> kaydet)
            {
                var t = new CheckBox { Content = baslik.ToUpperInvariant(), IsChecked = deger, VerticalAlignment = VerticalAlignment.Center };
                System.Windows.Automation.AutomationProperties.SetAutomationId(t, $"cikis{baslik}{n}");
                // An indeterminate (null) state counts as false.
                t.Click += async (_, _) => { await kaydet(t.IsChecked == true); };
                Grid.SetColumn(t, kolon);
                g.Children.Add(t);
            }
            // Each click applies the box's new state at once (Cancel puts it back, KapanirkenGeriAl);
            // the slots 0, 1 and 2 select NDI, OMT and SRT for output n.
            OzellikKutusu(2, "Ndi", c.Ndi, v => _m.CikisOzelligiKaydetAsync(n, 0, true, v));
            OzellikKutusu(3, "Omt", c.Omt, v => _m.CikisOzelligiKaydetAsync(n, 1, true, v));
            OzellikKutusu(4, "Srt", c.Srt, v => _m.CikisOzelligiKaydetAsync(n, 2, true, v));

            // The starting text is read from the stored settings for output n.
            var aciklama = new TextBox { Text = A.CikisAyari(n).Aciklama, Height = 22, Margin = new Thickness(6, 0, 4, 0) };
            System.Windows.Automation.AutomationProperties.SetAutomationId(aciklama, $"cikisAciklama{n}");
            // Tamam_Click also collects these boxes by their automation id, so the text is saved
            // again on OK.
            aciklama.LostFocus += (_, _) => A.Kaydet();
            Grid.SetColumn(aciklama, 5);
            g.Children.Add(aciklama);

            // ⚙ — bu çıkışın mod & kalite ayarları.
            var ayar = new Button
            {
                Content = "\uE713", FontFamily = (System.Windows.Media.FontFamily)FindResource("Simge"),
                Width = 30, Height = 24, ToolTip = Dil.T("ayarlar"),
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(ayar, $"cikisAyar{n}");
            // Only when the dialog returns true is the description box reloaded from the stored
            // settings for this output.
            ayar.Click += (_, _) => { if (new CikisAyarWindow(_m, n) { Owner = this }.ShowDialog() == true) aciklama.Text = A.CikisAyari(n).Aciklama; };
            Grid.SetColumn(ayar, 6);
            g.Children.Add(ayar);
            CikisSatirlari.Children.Add(g);
        }
    }

    /// <summary>
    /// Hides every fixed panel and those from EkPaneller, then shows only the one for the selected
    /// tab.
    /// </summary>
    private void Sekmeler_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (Sekmeler.SelectedItem is not Sekme s) { return; }
        foreach (var p in new FrameworkElement[] { P_display, P_outputs, P_audiooutputs, P_options, P_recording, P_external,
            P_audio, P_web, P_about, P_faz }.Concat(EkPaneller()))
        { p.Visibility = Visibility.Collapsed; }
        var h = s.Anahtar switch
        {
            "display" => P_display, "outputs" => P_outputs, "audiooutputs" => P_audiooutputs, "options" => P_options,
            "recording" => P_recording, "external" => P_external, "audio" => P_audio, "web" => P_web,
            "about" => P_about, _ => EkPanel(s.Anahtar),
        };
        // When neither the switch nor EkPanel yields a panel, the placeholder panel is shown with
        // text built from s.Faz, a null Faz becoming an empty string.
        if (h is null) { FazMetni.Text = Dil.T("faz_gelecek", s.Faz ?? ""); P_faz.Visibility = Visibility.Visible; return; }
        h.Visibility = Visibility.Visible;
    }

    /// <summary>Dosya-adı biçiminin canlı önizlemesi.</summary>
    private void DosyaAdiBicimi_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // {0} becomes "capture" and {1} the current time, so "{0}-{1:HHmm}" shows capture-
        // followed by the hour and minute; an invalid pattern makes string.Format throw and the
        // preview shows "?".
        try { DosyaAdiOrnek.Text = Dil.T("ornek") + " - " + string.Format(DosyaAdiBicimi.Text, "capture", DateTime.Now); }
        catch { DosyaAdiOrnek.Text = "?"; }
    }

    private void KlasorSec_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens at the folder currently typed in the box.
        var d = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = KayitKlasoru.Text };
        if (d.ShowDialog(this) == true) { KayitKlasoru.Text = d.FolderName; }
    }

    /// <summary>
    /// Returns the clamped value when the text is an integer, otherwise the default; for example
    /// "70000" with max 60000 gives 60000, and "abc" gives varsayilan.
    /// </summary>
    private static int Sayi(string s, int varsayilan, int min, int max) =>
        int.TryParse(s, out var v) ? Math.Clamp(v, min, max) : varsayilan;

    private void Tamam_Click(object sender, RoutedEventArgs e)
    {
        // Video modu
        A.VideoBicimi = VideoBicimi.SelectedItem as string ?? A.VideoBicimi;
        // The stored screen number is one-based: index 0 gives 1, and no selection (-1) gives 0.
        A.TamEkranEkrani = TamEkranEkrani.SelectedIndex + 1;
        A.TamEkranImlecGizle = ImlecGizle.IsChecked == true;
        // Ortam
        A.KartBoyutu = KartBoyutu.SelectedIndex >= 0 ? KartBoyutlari[KartBoyutu.SelectedIndex] : "Medium";
        A.CikisOnayi = OnayCikis.IsChecked == true;
        A.GirdiKapatmaOnayi = OnayGirdi.IsChecked == true;
        var oto = OtoOynat.IsChecked == true; var basaSar = OtoBasaSar.IsChecked == true; var duraklat = OtoDuraklat.IsChecked == true;
        // Inputs are overwritten only for a default the user changed in this dialog, so per-input
        // values stay when the box is left as it was; this must run before A's defaults are
        // updated below.
        foreach (var g in _m.Girdiler)
        {
            if (A.OtomatikOynat != oto) g.OtomatikOynat = oto;
            if (A.OtomatikDuraklat != duraklat) g.OtomatikDuraklat = duraklat;
            if (A.OtomatikBasaSar != basaSar) g.OtomatikBasaSar = basaSar;
        }
        A.OtomatikOynat = oto; A.OtomatikBasaSar = basaSar; A.OtomatikDuraklat = duraklat;
        A.QuickPlayEfekt = QpEfekt.SelectedItem as string ?? "Fade";
        // Empty or non-numeric text gives 500, and values are clamped to 0..60000.
        A.QuickPlaySureMs = Sayi(QpSure.Text, 500, 0, 60000);
        A.FtbSureMs = Sayi(FtbSure.Text, 500, 0, 60000);
        A.FtbSesDahil = FtbSes.IsChecked == true;
        // Kayıt
        A.KayitKlasoru = KayitKlasoru.Text.Trim();
        A.DosyaAdiBicimi = DosyaAdiBicimi.Text;
        // Harici
        A.HariciDeckLink = Sayi(new string(DeckLink.Text.Trim().TakeWhile(char.IsDigit).ToArray()), 0, 0, 64);
        // A blank name leaves the previous NDI name in place.
        if (NdiAdi.Text.Trim().Length > 0) A.NdiAdi = NdiAdi.Text.Trim();
        A.SrtPortTaban = Sayi(SrtPort.Text, 10001, 1025, 65000);
        // Çıkış tanımları
        foreach (var kutu in CikisSatirlari.Children.OfType<Grid>().SelectMany(x => x.Children.OfType<TextBox>()))
        {
            // Etiket değil Automation Id — id sabit kalır
            var id = System.Windows.Automation.AutomationProperties.GetAutomationId(kutu);
            // "cikisAciklama" is 13 characters long, so id[13..] is the output number;
            // cikisAciklama4 stores its text for output 4.
            if (id is not null && id.StartsWith("cikisAciklama") && int.TryParse(id[13..], out var no))
            { A.CikisAyari(no).Aciklama = kutu.Text.Trim(); }
        }
        // Ses
        A.SistemSesi = SistemSesi.IsChecked == true;
        // Each checked box contributes its char Tag in child order; boxes tagged 'A' and 'C'
        // checked give "AC".
        A.EtkinBuslar = string.Concat(BusKutulari.Children.OfType<CheckBox>()
            .Where(c => c.IsChecked == true).Select(c => (char)c.Tag!));
        // Web
        A.ApiEtkin = ApiEtkin.IsChecked == true;
        A.ApiPort = Sayi(ApiPort.Text, 8188, 1025, 65535);
        A.ApiYalnizBuBilgisayar = ApiYerel.IsChecked == true;
        // Dil (General)
        if (DilKutusu.SelectedItem is { } di)
        {
            // The item's Kod property is read by reflection; the language is applied at once only
            // when it differs from the current one.
            var kod = (string)di.GetType().GetProperty("Kod")!.GetValue(di)!;
            if (kod != Dil.Kod) Dil.Uygula(kod);
            A.Dil = kod;
        }
        SekmeAlanlariniKaydet();
        EkKaydet();
        KonusmaKaydet();
        A.GuncellemeDenetle = GuncellemeDenetle.IsChecked == true;
        // Persists A after the helper saves above have run.
        _m.AyarlariKaydet();
        // Ad/port değiştiyse kalıcı durumu uygula.
        if (!string.Equals(A.NdiAdi, _ilkNdiAdi, StringComparison.Ordinal) || A.SrtPortTaban != _ilkSrtTaban)
            _ = _m.KaliciDurumuUygulaAsync();
        // A restart is flagged when the signature differs from the one taken when the window was
        // set up.
        YenidenBaslatGerekli = YenidenBaslatImzasi() != _ilkYenidenBaslatImzasi;
        // Setting DialogResult closes the dialog with a true result.
        DialogResult = true;
    }

    /// <summary>Tüm ayarları tek dosyaya.</summary>
    private void DisaAktar_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same Ayarlar.Js options that IceAktar_Click reads with.
        var d = new Microsoft.Win32.SaveFileDialog { FileName = "CynoBex-ayarlar.json", Filter = "JSON|*.json" };
        if (d.ShowDialog(this) == true)
            File.WriteAllText(d.FileName, System.Text.Json.JsonSerializer.Serialize(A, Ayarlar.Js));
    }

    private void IceAktar_Click(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = "JSON|*.json" };
        if (d.ShowDialog(this) != true) { return; }
        try
        {
            // A file holding JSON null returns without changing anything.
            var alinan = System.Text.Json.JsonSerializer.Deserialize<Ayarlar>(File.ReadAllText(d.FileName), Ayarlar.Js);
            if (alinan is null) { return; }
            // Tüm okunur/yazılır ayarları aktar (JsonIgnore olanlar hariç).
            foreach (var pr in typeof(Ayarlar).GetProperties())
            {
                // Skips properties that cannot be both read and written, indexers, and any marked
                // JsonIgnore; the rest are set on the existing A, so code holding A sees the new
                // values.
                if (!pr.CanRead || !pr.CanWrite || pr.GetIndexParameters().Length != 0 ||
                    pr.GetCustomAttributes(typeof(System.Text.Json.Serialization.JsonIgnoreAttribute), true).Length != 0) { continue; }
                pr.SetValue(A, pr.GetValue(alinan));
            }
            // Yansıtmayla toplu kopyalama sonrası kalıcı durum buradan uygulanır.
            _m.KaliciDurumuUygulaAsync();
            // Saves A, refills the controls from it and tells the user that a restart is needed;
            // any error in reading, parsing or copying is shown as its message instead.
            A.Kaydet();
            Doldur();
            KoyuMesaj.Goster(this, Dil.T("yeniden_baslat"), "cynoBex");
        }
        catch (Exception ex) { KoyuMesaj.Goster(this, ex.Message, "cynoBex"); }
    }

    private void Varsayilan_Click(object sender, RoutedEventArgs e) => TumAyarlariSifirla();

    private void LisansOzetiYaz()
    {
        var kart = LisansAlani.Content as Selvabex.Arayuz.LisansKarti;
        // The card is created on first use and reused afterwards.
        if (kart is null) LisansAlani.Content = kart = new Selvabex.Arayuz.LisansKarti();
        kart.Yenile(LisansWindow.Gorunum());
        BtnLisans.Content = Selvabex.Arayuz.OrtakMetin.T("ls_yonet");
    }

    private void Lisans_Click(object sender, RoutedEventArgs e)
    {
        new LisansWindow(false) { Owner = this }.ShowDialog();
        // Refreshes the summary after the license dialog closes.
        LisansOzetiYaz();
    }

    private async void Guncelle_Click(object sender, RoutedEventArgs e)
    {
        // Güncelleme denetimi yalnız sahibi ana pencere olduğunda.
        if (Owner is not MainWindow m) return;
        // The button stays disabled during the check; finally re-enables it even when the check
        // throws.
        BtnGuncelle.IsEnabled = false;
        GuncellemeDurumu.Text = Dil.T("gn_denetleniyor");
        try { GuncellemeDurumu.Text = await m.GuncellemeDenetleAsync(false); }
        finally { BtnGuncelle.IsEnabled = true; }
    }
}
