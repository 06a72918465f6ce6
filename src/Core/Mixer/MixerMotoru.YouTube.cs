/*
 * Turns a browser input into a playable stream input. For a YouTube page it runs yt-dlp with a
 * 45-second limit, takes the first http line after the title as the stream address, caches it per
 * page and adds a Stream input marked for HLS. For other pages it polls the browser source for a
 * media address and prefers an .m3u8 playlist over other media files. It adds that address as a
 * Video input when it names an existing local file and as a Stream input otherwise.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CynoBex.Core.Mixer;

/// <summary>
/// YouTube ve tarayıcı girdileri: yt-dlp ile çözülen ya da tarayıcıda bulunan medya adresi akış girdisi olarak eklenir.
/// </summary>
public sealed partial class MixerMotoru
{
    /// <summary>yt-dlp ile sayfa adresini çözer; akış adresini ve başlığı döndürür.</summary>
    private static async Task<(string? Url, string? Baslik, string? Hata)> YouTubeCozAsync(string sayfa, CancellationToken iptal)
    {
        if (!File.Exists(YtDlpYolu)) return (null, null, Dil.T("m_ytdlp_yok"));
        var psi = new ProcessStartInfo(YtDlpYolu)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // Format choice falls back from HLS video at most 1080 pixels high, to the best HLS
        // format, to the best of any kind. The three --print fields come out as separate lines in
        // title, manifest, url order. The -- stops a page address that starts with a dash from
        // being read as an option.
        foreach (var a in new[] { "--no-playlist", "--no-warnings", "--encoding", "utf-8",
            "-f", "bv*[height<=1080][protocol^=m3u8]/b[protocol^=m3u8]/b",
            "--print", "%(title)s", "--print", "%(manifest_url)s", "--print", "%(url)s", "--", sayfa })
            psi.ArgumentList.Add(a);
        psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
        psi.StandardErrorEncoding = System.Text.Encoding.UTF8;
        try
        {
            using var p = Process.Start(psi);
            if (p == null) return (null, null, Dil.T("m_ytdlp_baslamadi"));
            // Both pipes are drained before the wait, so a full output buffer cannot stall the
            // child while this method waits for it to exit.
            var cikti = p.StandardOutput.ReadToEndAsync();
            var hata = p.StandardError.ReadToEndAsync();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(iptal);
            cts.CancelAfter(TimeSpan.FromSeconds(45));
            // Caller cancellation and the timeout end the same way: the process tree is killed and
            // the timeout message is returned.
            try { await p.WaitForExitAsync(cts.Token); }
            catch { try { p.Kill(true); } catch { } return (null, null, Dil.T("m_ytdlp_zaman")); }
            var satir = (await cikti).Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            string? baslik = satir.Length >= 1 ? satir[0] : null;
            // %(manifest_url)s bildirilmezse  %(url)s HLS linki döndürebilir; her iki durumda da oynat.
            string? akisAdresi = satir.Skip(1).FirstOrDefault(s => s.StartsWith("http", StringComparison.OrdinalIgnoreCase));
            if (akisAdresi == null)
            {
                var hataCiktisi = await hata;
                // When there is no usable address, the last stderr line containing ERROR becomes
                // the message, or a generic message if no line does.
                var hataSatiri = hataCiktisi.Split('\n').LastOrDefault(s => s.Contains("ERROR")) ?? Dil.T("m_adres_cozulemedi");
                return (null, null, hataSatiri.Trim());
            }
            return (akisAdresi, baslik, null);
        }
        catch (Exception e) { return (null, null, e.Message); }
    }

    /// <summary>
    /// Tarayıcı girdisinin adresini akış girdisi olarak ekler. YouTube adresi yt-dlp ile çözülür;
    /// diğer adreslerde tarayıcıda bulunan medya adresi beklenir.
    /// </summary>
    public async Task<(Girdi? Girdi, string? Hata)> GirdiEkleYtHlsAsync(Girdi tarayici)
    {
        var sayfa = tarayici.Kaynak;
        if (YouTubeKimligi(sayfa) == null)
        {
            // YouTube değil: tarayıcı kaynağında medya adresi yoklanır.
            var src = SrcL(tarayici);
            await K("CALL " + src + " PROBE");
            string? medyaAdresi = null;
            // Polls with MEDIA calls every 500 ms, up to 16 times, so for about 8 seconds at most,
            // and stops at the first match.
            for (int d = 0; d < 16 && medyaAdresi == null; d++)
            {
                await Task.Delay(500);
                var medyaYaniti = await K("CALL " + src + " MEDIA");
                // Candidates must start with http or file: and pass ReklamAdresi. If an answer
                // lists an .mp4 address before an .m3u8 one, the .m3u8 wins.
                medyaAdresi = medyaYaniti.Split(new[] { '|', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(s => (s.StartsWith("http", StringComparison.OrdinalIgnoreCase) || s.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) && !ReklamAdresi(s))
                    .FirstOrDefault(s => System.Text.RegularExpressions.Regex.IsMatch(s, @"\.m3u8(\?|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    ?? medyaYaniti.Split(new[] { '|', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(s => (s.StartsWith("http", StringComparison.OrdinalIgnoreCase) || s.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) && !ReklamAdresi(s))
                    .FirstOrDefault(s => System.Text.RegularExpressions.Regex.IsMatch(s, @"\.(mpd|mp4|webm|mov|m4v|ts)(\?|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
            }
            // Runs after the loop whether or not an address was found.
            await K("CALL " + src + " PROBE 0");
            if (medyaAdresi == null)
                return (null, Dil.T("tarayici_medya_yok"));
            if (medyaAdresi.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) medyaAdresi = new Uri(medyaAdresi).LocalPath;   // dosya akışı konumu
            var ad = (string.IsNullOrWhiteSpace(tarayici.Baslik) ? TarayiciBasligi(sayfa) : tarayici.Baslik) + " (stream)";
            bool hls = System.Text.RegularExpressions.Regex.IsMatch(medyaAdresi, @"\.m3u8(\?|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var g = await GirdiEkleAsync(System.IO.File.Exists(medyaAdresi) ? GirdiTuru.Video : GirdiTuru.Stream, medyaAdresi, ad,
                ekle: hls ? g => SecenekYaz(g, "selvabex_hls", "1") : null);
            return (g, g == null ? "Could not add input" : null);
        }

        // The default token leaves the 45-second limit as the only bound.
        var (url, baslik, err) = await YouTubeCozAsync(sayfa, default);
        if (url == null) return (null, err);
        _ytOnbellek[sayfa] = (url, DateTime.UtcNow);
        var yg = await GirdiEkleAsync(GirdiTuru.Stream, url, baslik ?? "YouTube", ekle: g =>
        {
            SecenekYaz(g, "selvabex_hls", "1");
        });
        return (yg, yg == null ? "Could not add input" : null);
    }
}
