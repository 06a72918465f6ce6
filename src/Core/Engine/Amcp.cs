using System.Globalization;
using System.Text.RegularExpressions;

namespace CynoBex.Core.Engine;

// AMCP komut yardımcıları: temizleme, tırnaklama, cevap denetimi ve günlük için maskeleme.
public static class Amcp
{
    // Komuttan satır sonlarını (CR, LF) ve NUL karakterini ayıklar.
    public static string Temizle(string komut) =>
        (komut ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace("\0", "").Trim();

    // Değeri AMCP için tırnak içine alır: CR/LF/NUL atılır, ters bölü ve tırnak kaçırılır.
    public static string Tirnak(string deger)
    {
        // CR, LF and NUL are dropped rather than escaped, so a value can never end the command
        // line.
        var temiz = (deger ?? "").Replace("\r", "").Replace("\n", "").Replace("\0", "");
        // Backslashes are escaped before quotes; in the other order the backslashes added for
        // quotes would be doubled again.
        return "\"" + temiz.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Backslashes become forward slashes before quoting, so Windows paths are not turned into
    /// escapes.
    /// </summary>
    public static string Yol(string yol) => Tirnak(yol.Replace('\\', '/'));

    // 200, 201 ve 202 ile başlayan cevaplar başarılıdır.
    public static bool Basarili(string cevap)
    {
        var ilk = (cevap ?? "").TrimStart();
        // Only the start is checked: "201 PLAY OK" passes, while a 4xx or 5xx reply or an empty
        // string fails.
        return ilk.StartsWith("200") || ilk.StartsWith("201") || ilk.StartsWith("202");
    }

    // Kültürden bağımsız ondalık gösterim.
    public static string Sayi(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);

    // Günlük için akış adreslerindeki anahtar ve sorgu bilgisini maskeler.
    public static string Maskele(string komut) =>
        Regex.Replace(komut, @"(?i)\b(rtmp[a-z]*|srt|udp|rtsp|rist|https?)://[^\s""]+", m =>
        {
            var adres = m.Value;
            var http = m.Groups[1].Value.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            var soru = adres.IndexOf('?');
            // Everything after the first '?' is hidden, including any other parameters.
            if (soru > 0) adres = adres.Substring(0, soru) + "?****"; // ?key=, ?ident= tokenı
            if (http) return adres;                                   // http'de yalnız sorgu maskelenir
            var son = adres.LastIndexOf('/');
            if (son > 8) adres = adres.Substring(0, son + 1) + "****"; // rtmp(s)://host/yol/ANAHTAR
            return adres;
        });
}
