/*
 * Builds a recording-settings dialog from the mixer's settings object and, on OK, writes every
 * control back into that object and saves it. Choice boxes map to fixed arrays by index. Typed
 * numbers are parsed and clamped, and text that cannot be parsed keeps the old value. Cancel
 * leaves the settings object untouched, because only the OK handler writes to it.
 */
using System.Windows;
using System.Windows.Controls;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>
/// Kayıt ayarları: klasör, kap biçimi, kodlayıcı, çözünürlük, kare hızı, bit hızları, bölme, parçalı
/// MP4, ses gecikmesi, ayrı WAV ve ikinci kayıt dosyası. Tamam'da kaydedilir; süren kayıt bir sonraki
/// başlatmada yeni ayarları kullanır.
/// </summary>
public sealed class KayitAyarWindow : KoyuAracPenceresi
{
    /// <summary>Kayıt kapları; KayitKomutu bunların uzantısını ve biçimini bilir.</summary>
    public static readonly string[] Bicimleri = { "MP4", "MOV", "MKV", "TS", "MXF", "AVI" };
    /// <summary>
    /// 0 means the channel's own frame rate; the list position is what maps the chosen entry back
    /// to a value.
    /// </summary>
    private static readonly int[] KareHizlari = { 0, 24, 25, 30, 50, 60 };
    /// <summary>
    /// Shown with a " kbps" suffix, so the saved value is taken from this array by index, not from
    /// the text.
    /// </summary>
    private static readonly int[] SesHizlari = { 128, 192, 256, 320, 384 };

    public KayitAyarWindow(MixerMotoru m) : base(Dil.T("kayit") + " · " + Dil.T("ayarlar"), 560, 680, "kayitAyar")
    {
        var a = m.Ayarlar;
        // "auto" is forced to the front and duplicates are removed, so the index-0 fallback on OK
        // resolves to "auto".
        var kodlar = new[] { "auto" }.Concat(Core.Engine.Kodlayici.KayitKodlayicilari).Distinct().ToArray();
        static int Sira<T>(T[] dizi, T deger) => Array.IndexOf(dizi, deger);
        // Trims, parses and clamps to [en, cok]; with a 1–400 range, " 500 " gives 400, while
        // "abc" keeps the previous value.
        static int Sayi(string t, int varsayilan, int en, int cok) => int.TryParse(t.Trim(), out var v) ? Math.Clamp(v, en, cok) : varsayilan;
        var p = new StackPanel { Margin = new Thickness(16) };

        var klasor = Kutu(a.KayitKlasoru, "kayitKlasor");
        // The picker starts from whatever the box currently holds and overwrites it only when the
        // user confirms.
        var gozat = Dugme(Dil.T("gozat"), "kayitGozat", (_, _) =>
        {
            var d = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = klasor.Text };
            if (d.ShowDialog(this) == true) klasor.Text = d.FolderName;
        }, 80);
        // The dock is set so the button sits on the right and the folder box, added last, fills
        // the rest.
        DockPanel.SetDock(gozat, Dock.Right);
        p.Children.Add(EtiketliSatir(Dil.T("kayit_klasoru"), new DockPanel { Children = { gozat, klasor } }));
        // The stored format defaults to MP4 when null and is upper-cased to match the array
        // entries.
        var bicim = MultiCorderWindow.SecimKutusu("kayitBicim", Bicimleri, Sira(Bicimleri, (a.KayitBicimi ?? "MP4").ToUpperInvariant()), 120);
        p.Children.Add(EtiketliSatir(Dil.T("bicim"), bicim));
        var kod = MultiCorderWindow.SecimKutusu("kayitKodlayici", kodlar, Sira(kodlar, a.KayitKodlayici), 220);
        p.Children.Add(EtiketliSatir(Dil.T("kodlayici"), kod));
        var coz = MultiCorderWindow.SecimKutusu("kayitCozunurluk", YayinAyarWindow.Cozunurlukler, Sira(YayinAyarWindow.Cozunurlukler, a.KayitCozunurluk), 160);
        p.Children.Add(EtiketliSatir(Dil.T("cozunurluk"), coz));
        // 0 = the channel's own frame rate.
        var fps = MultiCorderWindow.SecimKutusu("kayitKareHizi", KareHizlari.Select(f => f == 0 ? Dil.T("mc_kanal", Math.Round(m.Motor.KareHizi, 2)) : f.ToString()),
            Sira(KareHizlari, a.KayitKareHizi), 160);
        p.Children.Add(EtiketliSatir(Dil.T("kare_hizi"), fps));
        var mbps = Kutu(a.KayitBitrateMbps.ToString(), "kayitMbps", 80);
        p.Children.Add(EtiketliSatir(Dil.T("bitrate") + " (Mbps)", mbps));
        var ses = MultiCorderWindow.SecimKutusu("kayitSesKbps", SesHizlari.Select(s => s + " kbps"), Sira(SesHizlari, a.KayitSesKbps), 120);
        p.Children.Add(EtiketliSatir(Dil.T("ses_bitrate"), ses));
        var bol = Kutu(a.KayitBolDakika.ToString(), "kayitBol", 80);
        bol.ToolTip = Dil.T("dakika_0_kapali");
        p.Children.Add(EtiketliSatir(Dil.T("kayit_bol"), bol));
        var gecikme = Kutu(a.KayitSesGecikmeMs.ToString(), "kayitSesGecikme", 80);
        p.Children.Add(EtiketliSatir(Ceviri.Y("Audio Delay (ms)"), gecikme));
        var parcali = Onay(Dil.T("kayit_parcali"), "kayitParcali", a.KayitParcali);
        var wav = Onay(Ceviri.Y("Separate WAV file"), "kayitWav", a.KayitWav);
        p.Children.Add(EtiketliSatir("", new StackPanel { Children = { parcali, wav } }));

        p.Children.Add(Bolum(Ceviri.Y("Second Recording")));
        var iki = Onay(Ceviri.Y("On"), "kayit2", a.Kayit2Etkin);
        p.Children.Add(iki);
        // The second recording's format defaults to MOV when unset.
        var bicim2 = MultiCorderWindow.SecimKutusu("kayit2Bicim", Bicimleri, Sira(Bicimleri, (a.Kayit2Bicimi ?? "MOV").ToUpperInvariant()), 120);
        p.Children.Add(EtiketliSatir(Dil.T("bicim"), bicim2));
        // The stored second encoder is appended, so a value missing from the current encoder list
        // still appears and survives a save.
        var kodlar2 = kodlar.Append(a.Kayit2Kodlayici).Distinct().ToArray();
        var kod2 = MultiCorderWindow.SecimKutusu("kayit2Kodlayici", kodlar2, Sira(kodlar2, a.Kayit2Kodlayici), 220);
        p.Children.Add(EtiketliSatir(Dil.T("kodlayici"), kod2));
        var mbps2 = Kutu(a.Kayit2BitrateMbps.ToString(), "kayit2Mbps", 80);
        p.Children.Add(EtiketliSatir(Dil.T("bitrate") + " (Mbps)", mbps2));
        // Checked once when the window is built; the notice does not appear or vanish if recording
        // changes while the dialog is open.
        if (m.Durum.Kayit)
            p.Children.Add(new TextBlock { Text = Ceviri.Y("Changes apply to the next recording."), Margin = new Thickness(0, 10, 0, 0),
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Text2") });

        // An empty folder box keeps the previous folder. For a choice box left with no selection,
        // Math.Max writes the first array entry.
        var tamam = Dugme(Dil.T("tamam"), "kayitTamam", (_, _) =>
        {
            if (klasor.Text.Trim().Length > 0) a.KayitKlasoru = klasor.Text.Trim();
            a.KayitBicimi = Bicimleri[Math.Max(0, bicim.SelectedIndex)];
            a.KayitKodlayici = kodlar[Math.Max(0, kod.SelectedIndex)];
            a.KayitCozunurluk = YayinAyarWindow.Cozunurlukler[Math.Max(0, coz.SelectedIndex)];
            a.KayitKareHizi = KareHizlari[Math.Max(0, fps.SelectedIndex)];
            // The main bitrate is limited to 1–400 Mbps, while the second recording's limit below
            // is 1–2000.
            a.KayitBitrateMbps = Sayi(mbps.Text, a.KayitBitrateMbps, 1, 400);
            a.KayitSesKbps = SesHizlari[Math.Max(0, ses.SelectedIndex)];
            // Ranges from 0 to 1440 minutes, where 0 switches splitting off.
            a.KayitBolDakika = Sayi(bol.Text, a.KayitBolDakika, 0, 1440);
            a.KayitSesGecikmeMs = Sayi(gecikme.Text, a.KayitSesGecikmeMs, 0, 5000);
            a.KayitParcali = parcali.IsChecked == true;
            a.KayitWav = wav.IsChecked == true;
            a.Kayit2Etkin = iki.IsChecked == true;
            a.Kayit2Bicimi = Bicimleri[Math.Max(0, bicim2.SelectedIndex)];
            a.Kayit2Kodlayici = kodlar2[Math.Max(0, kod2.SelectedIndex)];
            a.Kayit2BitrateMbps = Sayi(mbps2.Text, a.Kayit2BitrateMbps, 1, 2000);
            // Saved before DialogResult is set, which closes the dialog.
            a.Kaydet();
            DialogResult = true;
        }, 100);
        tamam.IsDefault = true;
        // With no handler and IsCancel set, this button only closes the dialog.
        var iptal = Dugme(Dil.T("iptal"), "kayitIptal", null, 100);
        iptal.IsCancel = true;
        p.Children.Add(DugmeSirasi(tamam, iptal));
        Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
