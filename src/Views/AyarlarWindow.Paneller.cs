/*
 * Builds the controls for the remaining settings panels (performance, decoder, MIDI, about,
 * subtitle and dub), saves their values, and writes a support zip of recent logs. Two styles of
 * control are used. Directly created fields such as _perfUyari are read back one at a time in
 * EkKaydet. Controls made by Onay, SayiKutusu and Secim instead register a loader and a saver
 * closure in _alanYukleyiciler and _alanKaydediciler, and SekmeAlanlariniDoldur runs the loaders.
 * KonusmaKaydet compares a signature string captured when the subtitle panel was built with a
 * fresh one, and calls _m only on a difference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CynoBex.Core;
using CynoBex.Core.Engine;
using CynoBex.Core.Mixer;
using Microsoft.Win32;

namespace CynoBex.Views;

public partial class AyarlarWindow
{
    private void KalanPanelIcerikleriniKur()
    {
        _perfUyari = new CheckBox { Content = Dil.T("pf_uyari"), IsChecked = A.PerformansUyarisi, Margin = new Thickness(0, 10, 0, 4) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(_perfUyari, "perf-uyari");
        _pPerformans.Children.Add(_perfUyari);
        var satir = Satir();
        satir.Children.Add(SatirEtiketi(Dil.T("pf_onizleme_atla")));
        // The clamp keeps the stored value a valid index, and the index equals the item's number:
        // stored 7 selects "4", and stored -1 selects "0".
        _onizlemeAtla = new ComboBox { Width = 100, Height = 24, ItemsSource = new[] { "0", "1", "2", "3", "4" },
            SelectedIndex = Math.Clamp(A.OnizlemeAtla, 0, 4) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(_onizlemeAtla, "perf-onizleme-atla");
        satir.Children.Add(_onizlemeAtla);
        _pPerformans.Children.Add(satir);
        // kod çözücü: donanım hızlandırma, deinterlace, özel filtre
        var satirD = Satir();
        satirD.Children.Add(SatirEtiketi(Dil.T("dc_deinterlace")));
        // Only the exact string "off" selects index 1. Any other stored value, including an empty
        // one, shows automatic, and EkKaydet then saves it back as "auto".
        _deinterlace = new ComboBox { Width = 240, Height = 24,
            ItemsSource = new[] { Dil.T("dc_otomatik"), Dil.T("ki_kapali") }, SelectedIndex = A.Deinterlace == "off" ? 1 : 0 };
        System.Windows.Automation.AutomationProperties.SetAutomationId(_deinterlace, "dc-deinterlace");
        satirD.Children.Add(_deinterlace);
        _pKodCozucu.Children.Add(satirD);
        var satir2 = Satir();
        satir2.Children.Add(SatirEtiketi(Dil.T("dc_donanim")));
        // As with deinterlace, only "none" selects the second item; every other value is shown and
        // later saved as "auto".
        _donanimCozucu = new ComboBox { Width = 360, Height = 24,
            ItemsSource = new[] { Dil.T("dc_cozucu_oto"), Dil.T("dc_islemci") }, SelectedIndex = A.DonanimCozucu == "none" ? 1 : 0 };
        System.Windows.Automation.AutomationProperties.SetAutomationId(_donanimCozucu, "dc-donanim");
        satir2.Children.Add(_donanimCozucu);
        _pKodCozucu.Children.Add(satir2);
        _pKodCozucu.Children.Add(Not(Dil.T("dc_donanim_not")));
        _gpuOnizleme = new CheckBox { Content = Dil.T("dc_gpu_onizleme"), IsChecked = A.GpuOnizleme,
            Margin = new Thickness(0, 8, 0, 2) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(_gpuOnizleme, "dc-gpu-onizleme");
        _pKodCozucu.Children.Add(_gpuOnizleme);
        _pKodCozucu.Children.Add(Not(Dil.T("dc_gpu_onizleme_not")));
        _pKodCozucu.Children.Add(Baslik("dc_uzantilar"));
        // Each semicolon in the filter string is shown as two spaces so the parts read as separate
        // items.
        _pKodCozucu.Children.Add(Yazi(MixerMotoru.VideoFiltresi.Replace(";", "  "), kalin: false));
        _pAktivator.Children.Add(Yazi(Dil.T("ak_midi_aygitlar"), kalin: true));
        // The device list is read once when the panel is built, so devices connected later do not
        // appear in this text.
        var aygitlar = MidiGirisi.Aygitlar();
        _pAktivator.Children.Add(Yazi(aygitlar.Count == 0 ? Dil.T("ak_midi_yok")
            : string.Join("\n", aygitlar.Select(a => "• " + a))));
        _pAktivator.Children.Add(Yazi(Dil.T("ak_midi_bilgi")));
        AktivatorMidiKur();
        P_about.Children.Add(new TextBlock { Text = Dil.T("hakkinda_lisans"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 6) });
        var rapor = new Button { Content = Dil.T("destek_raporu"), Height = 30, Padding = new Thickness(12, 0, 12, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Yeri değişebilir; otomasyon adı kararlı.
        System.Windows.Automation.AutomationProperties.SetAutomationId(rapor, "destekRaporu");
        // The button only starts DestekRaporu; any error is reported inside that method.
        rapor.Click += (_, _) => DestekRaporu();
        P_about.Children.Add(rapor);
    }

    private void DestekRaporu()
    {
        try
        {
            // The name has one-second resolution. ZipArchiveMode.Create refuses an existing file,
            // so a second report in the same second throws, and the catch below shows the message.
            var dosya = global::System.IO.Path.Combine(global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.DesktopDirectory),
                $"CynoBex-destek-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            using (var zip = global::System.IO.Compression.ZipFile.Open(dosya, global::System.IO.Compression.ZipArchiveMode.Create))
            {
                // Zip içine UTF-8, BOM'suz yazılır.
                var enc = new global::System.Text.UTF8Encoding(false);
                // Two log folders under the data root are collected; a folder that does not exist
                // is skipped.
                foreach (var kok in new[] { global::System.IO.Path.Combine(Ayarlar.VeriKoku, "log"),
                         global::System.IO.Path.Combine(Ayarlar.VeriKoku, "motor", "log") })
                    if (global::System.IO.Directory.Exists(kok))
                        foreach (var f in new global::System.IO.DirectoryInfo(kok).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).Take(5))
                        {
                            // FileShare.ReadWrite allows reading logs that another process still
                            // has open for writing; a byte order mark, if present, overrides the
                            // UTF-8 default.
                            using var okuyucu = new global::System.IO.StreamReader(new global::System.IO.FileStream(
                                f.FullName, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read,
                                global::System.IO.FileShare.ReadWrite), global::System.Text.Encoding.UTF8, true);
                            // The entry name is the folder's path relative to the data root with
                            // forward slashes, for example "motor/log/x.log". The reader and
                            // writer are disposed at the end of each loop pass, and this matters
                            // because a Create-mode archive accepts a new entry only after the
                            // previous one is closed.
                            using var yazici = new global::System.IO.StreamWriter(zip.CreateEntry(
                                global::System.IO.Path.GetRelativePath(Ayarlar.VeriKoku, kok).Replace('\\', '/') + "/" + f.Name).Open(), enc);
                            // Each line passes through Amcp.Maskele and then CikisAyari.GizliAdres
                            // before it is written. ReadLine/WriteLine rewrite line endings to the
                            // platform's newline.
                            string? satir;
                            // Log aktarılırken gizli adresler maskelenir.
                            while ((satir = okuyucu.ReadLine()) != null) yazici.WriteLine(CikisAyari.GizliAdres(Amcp.Maskele(satir)));
                        }
                // The settings file is added byte for byte with no masking, and only if it exists.
                var ayar = global::System.IO.Path.Combine(Ayarlar.VeriKoku, "ayarlar.json");
                if (global::System.IO.File.Exists(ayar))
                    global::System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, ayar, "ayarlar.json");
                KoyuMesaj.Goster(this, Dil.T("destek_raporu_hazir", dosya));
            }
        }
        catch (Exception ex) { KoyuMesaj.Goster(this, ex.Message); }
    }

    /// <summary>
    /// Builds a new list from each entry's Kopya() result and passes it to
    /// _m.VeriTanimlariniUygula.
    /// </summary>
    private void VeriAktar() => _m.VeriTanimlariniUygula(_veriler.Select(v => v.Kopya()).ToList());

    private void EkKaydet()
    {
        // A null _pTally means the panel controls were never built, so nothing is read from them.
        if (_pTally is null) return;
        A.Kisayollar = _kisayollar.ToList();
        A.Betikler = _betikler.ToList();
        VeriAktar();
        A.TcpApiEtkin = _tcpEtkin.IsChecked == true;
        A.TcpApiPort = Sayi(_tcpPort.Text, 8199, 1025, 65535);
        A.UyariSesli = _uyariSes.IsChecked == true;
        A.UyariDisk = _uyariDisk.IsChecked == true;
        A.UyariDiskGb = Sayi(_diskGb.Text, 5, 1, 1000);
        A.TallyTakas = _tallyTakas.IsChecked == true;
        A.UyariKayitYok = _uyariKayit.IsChecked == true;
        A.UyariFtb = _uyariFtb.IsChecked == true;
        A.UyariSes = _uyariSesDusuk.IsChecked == true;
        // A failed parse leaves the old value unchanged. Parsing uses the invariant culture
        // without replacing commas, so "-12,5" fails here; "-12.5" succeeds and is clamped to the
        // range -120..0.
        if (double.TryParse(_uyariDb.Text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var ud))
            A.UyariSesDb = Math.Clamp(ud, -120, 0);
        A.UyariSesSn = Sayi(_uyariSn.Text, 10, 1, 600);
        A.PerformansUyarisi = _perfUyari.IsChecked == true;
        // An empty selection gives -1, which Math.Max turns into 0.
        if (_onizlemeAtla is not null) A.OnizlemeAtla = Math.Max(0, _onizlemeAtla.SelectedIndex);
        A.Deinterlace = _deinterlace.SelectedIndex == 1 ? "off" : "auto";
        if (_donanimCozucu is not null)
            A.DonanimCozucu = _donanimCozucu.SelectedIndex == 1 ? "none" : "auto";
        if (_gpuOnizleme is not null) A.GpuOnizleme = _gpuOnizleme.IsChecked == true;
        A.MidiEtkin = _midiEtkin.IsChecked == true;
        // The first item and an empty selection both store an empty device name; any other item
        // stores its text.
        A.MidiAygiti = _midiAygit.SelectedIndex <= 0 ? "" : (_midiAygit.SelectedItem as string ?? "");
        AktivatorKaydet();
    }

    /// <summary>
    /// Joins the nine speech and subtitle settings with '|' using default formatting, so changing
    /// any one of them changes the string.
    /// </summary>
    private string KonusmaImzasi() => $"{A.AltyaziGoster}|{A.AltyaziDili}|{A.Dublaj}|{A.DublajDili}|{A.DublajSesi}|{A.DublajKismaDb}|{A.AltyaziBoyut}|{A.AltyaziAltYuzde}|{A.KonusmaSesPortu}";

    private StackPanel PanelEki(Panel hedef) { var p = new StackPanel(); hedef.Children.Add(p); return p; }

    private void AltyaziKur()
    {
        // The subtitle panel becomes a collapsed sibling in the Grid that holds P_display; the
        // cast throws if that parent is not a Grid.
        var dok = (Grid)P_display.Parent;
        _pAltyazi = new StackPanel { Visibility = Visibility.Collapsed };
        dok.Children.Add(_pAltyazi);
        var p = _pAltyazi;
        p.Children.Add(Not(Dil.T("oa_bilgi")));
        p.Children.Add(Baslik("oa_altyazi_baslik"));
        Onay(p, "oa_altyazi_goster", "oaAltyaziGoster", () => A.AltyaziGoster, v => A.AltyaziGoster = v);
        var altyaziDilleri = MixerMotoru.AltyaziDilleri;
        Secim(p, "oa_altyazi_dili", "oaAltyaziDili", altyaziDilleri.Select(d => Dil.T(d)).ToList(), altyaziDilleri,
            () => A.AltyaziDili, v => A.AltyaziDili = v);
        SayiKutusu(p, "oa_altyazi_boyut", "oaAltyaziBoyut", AltyaziBoyutOku, AltyaziBoyutYaz, 16, 120, "px");
        SayiKutusu(p, "oa_altyazi_alt", "oaAltyaziAlt", AltyaziAltYuzdeOku, AltyaziAltYuzdeYaz, 0, 45, "%");
        p.Children.Add(Baslik("oa_dublaj_baslik"));
        Onay(p, "oa_dublaj", "oaDublaj", () => A.Dublaj, v => A.Dublaj = v);
        var dublajDilleri = MixerMotoru.DublajDilleri;
        Secim(p, "oa_dublaj_dili", "oaDublajDili", dublajDilleri.Select(d => Dil.T(d)).ToList(), dublajDilleri,
            () => A.DublajDili, v => A.DublajDili = v);
        // Voices are displayed by their localized language name but stored by Id.
        var sesler = Selvabex.Konusma.DublajSesi.Hepsi;
        Secim(p, "oa_dublaj_sesi", "oaDublajSesi", sesler.Select(s => Dil.T(s.dil)).ToList(), sesler.Select(s => s.Id).ToList(),
            () => A.DublajSesi, v => A.DublajSesi = v, 360);
        SayiKutusu(p, "oa_kisma", "oaKisma", DublajKismaDbOku, DublajKismaDbYaz, -40, 0, "dB");
        p.Children.Add(Not(Dil.T("oa_dublaj_not")));
        p.Children.Add(Baslik("oa_gelismis"));
        SayiKutusu(p, "oa_ses_portu", "oaSesPortu", KonusmaSesPortuOku, KonusmaSesPortuYaz, 1025, 65535);
        p.Children.Add(Not(Dil.T("oa_uzak_not")));
        // The snapshot is taken from the current settings, not the controls, so it is the baseline
        // KonusmaKaydet compares against.
        _ilkKonusmaImzasi = KonusmaImzasi();
    }

    private void KonusmaKaydet()
    {
        // Sekme hiç gösterilmediyse kurulmadı.
        if (_pAltyazi is null || KonusmaImzasi() == _ilkKonusmaImzasi) return;
        // The returned task is not awaited; this method returns before the change is handled.
        _m.KonusmaAyarlariDegistiAsync();
    }

    private static TextBlock Baslik(string dil) => new()
    { Text = Dil.T(dil), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 4) };

    /// <summary>
    /// Literal backslash-n pairs in localized text become real line breaks. FindResource throws if
    /// the "Text2" brush resource is absent.
    /// </summary>
    private static TextBlock Not(string metin) => new()
    { Text = metin.Replace("\\n", "\n"), Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Text2"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };

    /// <summary>
    /// The checkbox only registers load and save actions; its value is filled when SekmeAlanlariniDoldur runs
    /// the load list.
    /// </summary>
    private CheckBox Onay(Panel p, string dil, string id, Func<bool> al, Action<bool> yaz)
    {
        var cb = new CheckBox { Content = Dil.T(dil), Margin = new Thickness(0, 3, 16, 3) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(cb, id);
        // The closures capture this checkbox. An indeterminate (null) IsChecked is saved as false.
        _alanYukleyiciler.Add(() => cb.IsChecked = al());
        _alanKaydediciler.Add(() => yaz(cb.IsChecked == true));
        p.Children.Add(cb);
        return cb;
    }

    private TextBox SayiKutusu(Panel p, string dil, string id, Func<double> al, Action<double> yaz, double min, double max, string birim = "")
    {
        var satir = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        satir.Children.Add(new TextBlock { Text = Dil.T(dil), Width = 230, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        var tb = new TextBox { Width = 80, Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
        System.Windows.Automation.AutomationProperties.SetAutomationId(tb, id);
        satir.Children.Add(tb);
        if (birim.Length > 0) satir.Children.Add(new TextBlock { Text = " " + birim, VerticalAlignment = VerticalAlignment.Center });
        // The loader formats the value in the current culture. The saver turns commas into dots
        // and parses invariantly, so in a comma-decimal culture -6.5 shows as "-6,5" and reads
        // back as -6.5, then is clamped to [min, max].
        _alanYukleyiciler.Add(() => tb.Text = al().ToString(System.Globalization.CultureInfo.CurrentCulture));
        _alanKaydediciler.Add(() =>
        {
            // Text that fails to parse leaves the setting unchanged instead of writing a default.
            if (double.TryParse(tb.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d))
                yaz(Math.Clamp(d, min, max));
        });
        p.Children.Add(satir);
        return tb;
    }

    private ComboBox Secim(Panel p, string dil, string id, IList<string> gorunen, IList<string> degerler,
        Func<string> al, Action<string> yaz, double genislik = 240)
    {
        var satir = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        satir.Children.Add(new TextBlock { Text = Dil.T(dil), Width = 230, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        var cb = new ComboBox { Width = genislik, Height = 24, ItemsSource = gorunen };
        System.Windows.Automation.AutomationProperties.SetAutomationId(cb, id);
        satir.Children.Add(cb);
        // A stored value missing from degerler gives IndexOf = -1, which shows the first item;
        // saving then writes that first value.
        _alanYukleyiciler.Add(() => cb.SelectedIndex = Math.Max(0, degerler.IndexOf(al())));
        // The value is written only when the selection maps to an entry in degerler.
        _alanKaydediciler.Add(() => { if (cb.SelectedIndex >= 0 && cb.SelectedIndex < degerler.Count) yaz(degerler[cb.SelectedIndex]); });
        p.Children.Add(satir);
        return cb;
    }

    private void SekmeAlanlariniDoldur()
    {
        // Tab fields are built and their closures registered only once. The loaders run on every
        // call, so each visit shows the current settings.
        if (!_sekmeAlanlariKuruldu) { SekmeAlanlariniKur(); _sekmeAlanlariKuruldu = true; }
        foreach (var y in _alanYukleyiciler) y();
    }
}
