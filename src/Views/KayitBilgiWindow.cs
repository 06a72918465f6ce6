/*
 * Shows a text summary of recording state, output files, free disk space, settings and levels,
 * rebuilt by Yaz every 500 ms and after each start/stop action. The start/stop button calls the
 * same mixer method in both states. Yaz sets the button's label and colour from the mixer's
 * reported state.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>
/// Kayıt bilgisi: durum, süre, yazılan dosyalar ve boyutları, klasördeki boş alan, kayıt ayarlarının
/// özeti ve kayıt düzeyi; yarım saniyede bir yenilenir. Kaydı başlatıp durdurur, klasörü ve kayıt
/// ayarlarını açar.
/// </summary>
public sealed class KayitBilgiWindow : KoyuAracPenceresi
{
    private readonly MixerMotoru _m;
    private readonly TextBlock _yazi = new() { FontFamily = new FontFamily("Consolas"), FontSize = 13, TextWrapping = TextWrapping.Wrap };
    private readonly Button _basla;

    public KayitBilgiWindow(MixerMotoru m) : base(Dil.T("kayit"), 560, 380, "kayitBilgi")
    {
        _m = m;
        // Yaz runs after the await, so the label and text reflect the new state without waiting
        // for the next timer tick.
        _basla = Dugme(Dil.T("basla"), "kayitBaslaDurdur", async (_, _) => { await m.KayitAsync(null); Yaz(); }, 110);
        var klasor = Dugme(Dil.T("kayit_klasoru"), "kayitKlasorAc", (_, _) => KlasorAc());
        var ayar = Dugme(Dil.T("ayarlar"), "kayitAyarAc", (_, _) => new KayitAyarWindow(m) { Owner = this }.ShowDialog());
        var kok = new DockPanel { Margin = new Thickness(14) };
        var alt = DugmeSirasi(_basla, klasor, ayar, Dugme(Dil.T("kapat"), "kayitBilgiKapat", (_, _) => Close(), 110));
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(alt);
        kok.Children.Add(new ScrollViewer { Content = _yazi, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = kok;
        Zamanla(500, Yaz);
    }

    /// <summary>Tepe değerini dB yazar; 1e-5 ve altı "-inf".</summary>
    private static string Db(double g) => g <= 1e-5 ? "-inf" : (20 * Math.Log10(g)).ToString("0.0");

    /// <summary>
    /// Size in MiB (1048576 bytes) with one decimal, so 52428800 bytes gives "50.0 MB". It returns
    /// "-" for a null or missing path, or when reading the file fails with an IOException.
    /// </summary>
    private static string Boyut(string? yol)
    {
        try { return yol != null && File.Exists(yol) ? $"{new FileInfo(yol).Length / 1048576.0:0.0} MB" : "-"; }
        catch (IOException) { return "-"; }
    }

    /// <summary>
    /// Rebuilds the whole text on every call from the current state and settings.
    /// </summary>
    private void Yaz()
    {
        var d = _m.Durum;
        var a = _m.Ayarlar;
        var s = new StringBuilder();
        s.AppendLine(d.Kayit ? $"● REC  {d.KayitSuresi:hh\\:mm\\:ss}" : Dil.T("pf_kapali"));
        s.AppendLine();
        // The file names stay after a recording stops, so the last files remain visible.
        foreach (var dosya in new[] { d.SonKayitDosyasi, d.SonKayitDosyasi2 }.Where(x => x != null))
            s.AppendLine($"{Path.GetFileName(dosya)}  ({Boyut(dosya)})");
        s.AppendLine($"{Dil.T("kayit_klasoru")}: {a.KayitKlasoru}");
        try
        {
            // The drive is found from the root of the folder's full path; an invalid or
            // inaccessible path only leaves out the free-space line.
            var surucu = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(a.KayitKlasoru))!);
            s.AppendLine($"{Ceviri.Y("Free Space")}: {surucu.AvailableFreeSpace / 1073741824.0:0.0} GB");
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException) { }
        s.AppendLine();
        // The split length and WAV are appended only when they are enabled.
        s.AppendLine($"{a.KayitBicimi} · {a.KayitKodlayici} · {a.KayitBitrateMbps} Mbps · {a.KayitCozunurluk} · {a.KayitSesKbps} kbps"
            + (a.KayitBolDakika > 0 ? $" · {a.KayitBolDakika} min" : "") + (a.KayitWav ? " · WAV" : ""));
        if (a.Kayit2Etkin) s.AppendLine($"2: {a.Kayit2Bicimi} · {a.Kayit2Kodlayici} · {a.Kayit2BitrateMbps} Mbps");
        s.AppendLine();
        // For example, a peak of 0.5 prints -6.0 dB, and 1e-5 or below prints -inf.
        s.AppendLine($"L {Db(d.KayitSeviyeSol)} dB   R {Db(d.KayitSeviyeSag)} dB");
        _yazi.Text = s.ToString();
        _basla.Content = Dil.T(d.Kayit ? "durdur" : "basla");
        _basla.Background = (Brush)Application.Current.FindResource(d.Kayit ? "Canli" : "DugmeZemin");
    }

    /// <summary>Son kayıt dosyası seçili olarak, yoksa kayıt klasörü Gezgin'de açılır.</summary>
    private void KlasorAc()
    {
        // If the last file exists, Explorer's /select argument highlights it; otherwise the folder
        // is created if needed and opened through the shell. Any failure is shown in a message
        // box.
        var dosya = _m.Durum.SonKayitDosyasi;
        try
        {
            if (dosya != null && File.Exists(dosya)) Process.Start("explorer.exe", $"/select,\"{dosya}\"");
            else { Directory.CreateDirectory(_m.Ayarlar.KayitKlasoru); Process.Start(new ProcessStartInfo(_m.Ayarlar.KayitKlasoru) { UseShellExecute = true }); }
        }
        catch (Exception e) { KoyuMesaj.Goster(this, e.Message, Dil.T("kayit"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
