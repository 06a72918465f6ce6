/*
 * Edits the settings of several numbered broadcast targets through one shared set of controls, and
 * starts or stops their broadcasts. Goster copies a target's values into the controls and marks
 * its button; Sakla writes the controls back into the selected target, then copies target 1's
 * quality values into each target set to follow it. Every action that leaves or acts on a target
 * calls Sakla first, so edits survive switching, starting, stopping and closing.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>
/// Çok hedefli yayın ayar penceresi; hedefler üstteki düğmelerle seçilir.
/// </summary>
public partial class YayinAyarWindow : Window
{
    public static readonly string[] Cozunurlukler =
        { "1920x1080", "1280x720", "1024x576", "854x480", "3840x2160" };
    public static readonly string[] Kodlayicilar =
        { "auto", "h264_nvenc", "hevc_nvenc", "av1_nvenc", "libx264", "libx265" };
    private static readonly string[] Profiller = { "high", "main", "baseline" };
    /// <summary>
    /// The empty first entry means automatic; the constructor shows it as the localized auto text,
    /// keeping indexes aligned with the Hiz list.
    /// </summary>
    private static readonly string[] Hizlar =
        { "", "p1", "p2", "p3", "p4", "p5", "p6", "p7", "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow" };
    private static readonly (string Ad, string Cozunurluk, int Bitrate, int Ses)[] HazirKaliteler =
    {
        ("1080p · 6000 kbps", "1920x1080", 6000, 160),
        ("1080p · 4500 kbps", "1920x1080", 4500, 128),
        ("720p · 3500 kbps", "1280x720", 3500, 128),
        ("720p · 2500 kbps", "1280x720", 2500, 128),
        ("480p · 1200 kbps", "854x480", 1200, 96),
        ("2160p · 20000 kbps", "3840x2160", 20000, 192),
    };

    private readonly MixerMotoru _m;
    /// <summary>
    /// Number of the target whose values the controls currently hold.
    /// </summary>
    private int _secili = 1;

    public YayinAyarWindow(MixerMotoru m)
    {
        InitializeComponent();
        _m = m;
        Cozunurluk.ItemsSource = Cozunurlukler;
        Kodlayici.ItemsSource = Kodlayicilar;
        Profil.ItemsSource = Profiller;
        Hiz.ItemsSource = Hizlar.Select(x => x.Length == 0 ? Dil.T("v_auto") : x).ToList();
        VideoKaynagi.ItemsSource = new[] { Dil.T("v_auto"), "Output 1", "Output 2", "Output 3", "Output 4" };
        KaliteHazir.ItemsSource = HazirKaliteler.Select(x => x.Ad).ToList();
        Goster(1);
    }

    /// <summary>
    /// First throws if no target has this number.
    /// </summary>
    private YayinHedefi HedefAl(int n) => _m.Ayarlar.YayinHedefleri.First(h => h.Numara == n);

    private void Goster(int n)
    {
        _secili = n;
        foreach (ToggleButton d in Hedefler.Children)
            d.IsChecked = d.Tag?.ToString() == n.ToString();
        var h = HedefAl(n);
        // Target 1 with no URL is shown as enabled.
        Etkin.IsChecked = h.Etkin || (n == 1 && string.IsNullOrEmpty(h.Url));
        // Index 1 for SRT, 2 for UDP, 0 for anything else.
        HedefTuru.SelectedIndex = h.Hedef.StartsWith("SRT") ? 1 : h.Hedef.StartsWith("UDP") ? 2 : 0;
        Url.Text = h.Url;
        Anahtar.Password = h.Anahtar;
        Cozunurluk.SelectedItem = h.Cozunurluk;
        Bitrate.Text = h.BitrateKbps.ToString();
        SesBitrate.Text = h.SesKbps.ToString();
        Kodlayici.SelectedItem = h.Kodlayici;
        Yayin1Kalite.IsChecked = h.Yayin1Kalitesi;
        Yayin1Kalite.IsEnabled = n > 1;
        Profil.SelectedItem = Profiller.Contains(h.Profil) ? h.Profil : "high";
        // A speed missing from Hizlar gives IndexOf -1, which Math.Max turns into 0, the automatic
        // entry.
        Hiz.SelectedIndex = Math.Max(0, Array.IndexOf(Hizlar, h.Hiz ?? ""));
        AnahtarKare.Text = h.AnahtarKareSn.ToString();
        Cbr.IsChecked = h.Cbr;
        VideoKaynagi.SelectedIndex = Math.Clamp(h.VideoKaynagi, 0, 4);
        Kullanici.Text = h.Kullanici;
        Parola.Password = h.Parola;
        DurumMetni.Text = _m.Durum.YayinAcik.Contains(n) ? "● " + Dil.T("yayin") + " " + n : "";
    }

    private void Sakla()
    {
        var h = HedefAl(_secili);
        h.Etkin = Etkin.IsChecked == true;
        // Fields keep their previous value when nothing is selected or the text does not parse;
        // numbers are clamped, so a bitrate of 80000 becomes 60000.
        h.Hedef = (HedefTuru.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? h.Hedef;
        h.Url = Url.Text.Trim();
        h.Anahtar = Anahtar.Password.Trim();
        h.Cozunurluk = Cozunurluk.SelectedItem as string ?? h.Cozunurluk;
        if (int.TryParse(Bitrate.Text, out var b)) h.BitrateKbps = Math.Clamp(b, 200, 60000);
        if (int.TryParse(SesBitrate.Text, out var s)) h.SesKbps = Math.Clamp(s, 32, 512);
        h.Kodlayici = Kodlayici.SelectedItem as string ?? "auto";
        // Target 1 cannot follow itself, so the flag is forced off for it.
        h.Yayin1Kalitesi = _secili > 1 && Yayin1Kalite.IsChecked == true;
        h.Profil = Profil.SelectedItem as string ?? "high";
        h.Hiz = Hizlar[Math.Max(0, Hiz.SelectedIndex)];
        if (int.TryParse(AnahtarKare.Text, out var ak)) h.AnahtarKareSn = Math.Clamp(ak, 1, 10);
        h.Cbr = Cbr.IsChecked == true;
        h.VideoKaynagi = Math.Max(0, VideoKaynagi.SelectedIndex);
        h.Kullanici = Kullanici.Text.Trim();
        h.Parola = Parola.Password;
        // Hedef 1 kalite profili, onu izleyen hedeflere uygulansın.
        var kalite = HedefAl(1);
        // Runs after the selected target is stored, so edits to target 1 reach its followers in
        // the same call.
        foreach (var t in _m.Ayarlar.YayinHedefleri.Where(x => x.Numara > 1 && x.Yayin1Kalitesi))
        {
            t.Cozunurluk = kalite.Cozunurluk;
            t.BitrateKbps = kalite.BitrateKbps;
            t.SesKbps = kalite.SesKbps;
            t.Kodlayici = kalite.Kodlayici;
            t.Profil = kalite.Profil;
            t.Hiz = kalite.Hiz;
            t.AnahtarKareSn = kalite.AnahtarKareSn;
            t.Cbr = kalite.Cbr;
        }
    }

    /// <summary>
    /// Fills only the resolution, bitrate and audio bitrate controls, e.g. "720p · 3500 kbps" sets
    /// 1280x720, 3500 and 128; the target changes on the next Sakla.
    /// </summary>
    private void KaliteHazir_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (KaliteHazir.SelectedIndex < 0) return;
        var (_, c, b, s) = HazirKaliteler[KaliteHazir.SelectedIndex];
        Cozunurluk.SelectedItem = c;
        Bitrate.Text = b.ToString();
        SesBitrate.Text = s.ToString();
    }

    private void DurumGor_Click(object sender, RoutedEventArgs e) =>
        TekPencere.Goster("yayin-durum", () => new YayinDurumWindow(_m) { Owner = this });

    private void Hedef_Click(object sender, RoutedEventArgs e)
    {
        // Stores the outgoing target before Goster overwrites the controls with the new one.
        Sakla();
        if (int.TryParse((sender as FrameworkElement)?.Tag?.ToString(), out int n)) Goster(n);
    }

    private async void Basla_Click(object sender, RoutedEventArgs e)
    {
        Sakla();
        // Settings reach disk before starting; Goster afterwards refreshes the status line.
        _m.Ayarlar.Kaydet();
        await _m.YayinAsync(true, _secili);
        Goster(_secili);
    }

    private async void Durdur_Click(object sender, RoutedEventArgs e)
    {
        Sakla();
        // Stopping keeps edits in memory but does not save settings to disk.
        await _m.YayinAsync(false, _secili);
        Goster(_secili);
    }

    private async void TumunuBaslat_Click(object sender, RoutedEventArgs e)
    {
        Sakla();
        _m.Ayarlar.Kaydet();
        // Without a target number the call covers all targets.
        await _m.YayinAsync(true);
        Goster(_secili);
    }

    /// <summary>
    /// Storing and saving happen in OnClosing.
    /// </summary>
    private void KaydetKapat_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel) return; // iptal edilen kapatmada kaydedilmez
        Sakla();
        _m.Ayarlar.Kaydet();
    }
}
