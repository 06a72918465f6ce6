/*
 * Controls access to a line-based API that also has to cope with browsers and HTTP clients. It
 * filters client addresses by allow list or local range, locks out addresses after repeated
 * failures, and checks Basic credentials with a constant-time compare. It also rejects cross-site
 * browser calls by comparing the Host, Origin, Referer and Sec-Fetch headers. Header lines go into
 * a Basliklar through BaslikEkle, which TarayiciDenetimi and CorsBasligi then read. Failure counts
 * live in one shared concurrent dictionary that HataKaydet, BasariKaydet and Kilitli all use.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CynoBex.Core.Api;

public static class ApiGuvenlik
{
    public const int EnCokSatir = 65536;
    public const int EnCokBaslik = 100;
    /// <summary>
    /// An address is locked after 10 failures inside a 300,000 ms (5 minute) window.
    /// </summary>
    private const int EnCokHata = 10;
    private const long HataPenceresiMs = 300_000;

    /// <summary>
    /// Keyed by the address text; the value holds the failure count and the tick at which the
    /// current window began.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (int Sayi, long Zaman)> _hatalar = new();
    private static readonly Regex HttpSatiri = new(@"^(GET|POST|PUT|HEAD|OPTIONS|DELETE|PATCH|CONNECT|TRACE)\s+\S+\s+HTTP/\d", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HttpBasligi = new(@"^(Host|Origin|Referer|User-Agent|Content-Type|Content-Length|Accept|Sec-Fetch-[A-Za-z]+|Connection)\s*:", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Maps ::ffff:a.b.c.d to plain IPv4, so rules and ranges match whichever form the socket
    /// reports.
    /// </summary>
    public static IPAddress? Normal(IPAddress? ip) => ip != null && ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

    public static bool YerelAg(IPAddress? ip)
    {
        ip = Normal(ip);
        if (IPAddress.IsLoopback(ip!)) return true;
        var b = ip!.GetAddressBytes();
        // The ranges are 10/8, 172.16/12 (mask 0xF0 accepts 172.16 to 172.31), 192.168/16,
        // link-local 169.254/16 and 100.64/10 (mask 0xC0 equal to 64 accepts 100.64 to 100.127).
        if (ip.AddressFamily == AddressFamily.InterNetwork)
            return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && (b[1] & 0xC0) == 64);
        // fc00::/7 covers the unique-local addresses and fe80::/10 the link-local ones.
        return ip.AddressFamily == AddressFamily.InterNetworkV6
            && ((b[0] & 0xFE) == 0xFC || (b[0] == 0xFE && (b[1] & 0xC0) == 0x80));
    }

    /// <summary>
    /// Null or empty input gives an empty list.
    /// </summary>
    public static List<string> Liste(string? s) =>
        (s ?? "").Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public static bool Eslesir(string kural, IPAddress ip)
    {
        ip = Normal(ip)!;
        var slash = kural.IndexOf('/');
        if (!IPAddress.TryParse(slash < 0 ? kural : kural[..slash], out var ag)) return false;
        ag = Normal(ag)!;
        if (ag.AddressFamily != ip.AddressFamily) return false;
        var a = ag.GetAddressBytes();
        var b = ip.GetAddressBytes();
        int bit = a.Length * 8;
        // A prefix that is not a number or lies outside 0..32 (IPv4) or 0..128 (IPv6) rejects the
        // rule. A prefix of 0 skips the loop and matches every address of that family.
        if (slash >= 0 && (!int.TryParse(kural[(slash + 1)..], out bit) || bit < 0 || bit > a.Length * 8)) return false;
        for (int i = 0; i < a.Length && bit > 0; i++, bit -= 8)
        {
            // A partial byte keeps its high bits: with 4 bits left, 0xFF << 4 is 0xFF0, which &
            // 0xFF makes 0xF0.
            int mask = bit >= 8 ? 0xFF : (0xFF << (8 - bit) & 0xFF);
            if ((a[i] & mask) != (b[i] & mask)) return false;
        }
        return true;
    }

    public static bool AdresIzinli(Ayarlar a, IPAddress? ip)
    {
        ip = Normal(ip);
        if (ip == null) return false;
        if (IPAddress.IsLoopback(ip)) return true; // makine içinde güvenilen ön yüz/komut satırı
        var liste = Liste(a.ApiIzinliAdresler);
        // A non-empty allow list decides alone, and ApiYalnizYerelAg is then ignored.
        if (liste.Count > 0) return liste.Any(k => Eslesir(k, ip));
        return !a.ApiYalnizYerelAg || YerelAg(ip);
    }

    /// <summary>
    /// The lockout runs from the first failure of the window, not the last.
    /// </summary>
    public static bool Kilitli(IPAddress? ip) =>
        ip != null && _hatalar.TryGetValue(ip.ToString(), out var h) && h.Sayi >= EnCokHata && Environment.TickCount64 - h.Zaman < HataPenceresiMs;

    public static void HataKaydet(IPAddress? ip)
    {
        if (ip == null) return;
        // Clearing the whole table keeps memory bounded, but it also resets every address's count.
        if (_hatalar.Count > 10_000) _hatalar.Clear();
        var simdi = Environment.TickCount64;
        // A window older than 5 minutes restarts at 1; otherwise the count goes up and the start
        // tick is kept.
        _hatalar.AddOrUpdate(ip.ToString(), _ => (1, simdi), (_, h) => simdi - h.Zaman > HataPenceresiMs ? (1, simdi) : (h.Sayi + 1, h.Zaman));
    }

    public static void BasariKaydet(IPAddress? ip)
    {
        if (ip != null) _hatalar.TryRemove(ip.ToString(), out _);
    }

    /// <summary>
    /// Each side is compared as "user:password". FixedTimeEquals takes the same time wherever the
    /// bytes differ.
    /// </summary>
    public static bool KimlikDogru(Ayarlar a, string kullanici, string parola) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(a.ApiKullanici + ":" + a.ApiParola),
            Encoding.UTF8.GetBytes(kullanici + ":" + parola));

    public static bool BasicDogru(Ayarlar a, string? yetki)
    {
        if (yetki == null || !yetki.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            // Bad Base64 throws, and the catch turns that into false. The split is at the first
            // colon, so the password may itself contain colons.
            var cozum = Encoding.UTF8.GetString(Convert.FromBase64String(yetki[6..].Trim()));
            var k = cozum.IndexOf(':');
            return k >= 0 && KimlikDogru(a, cozum[..k], cozum[(k + 1)..]);
        }
        catch { return false; }
    }

    public sealed class Basliklar
    {
        public string? Host, Origin, Referer, SecFetchSite, SecFetchMode, SecFetchDest, Yetki, UserAgent;
        /// <summary>
        /// Counts every line passed to BaslikEkle, including lines that are not valid headers.
        /// </summary>
        public int Sayi;
    }

    public static void BaslikEkle(Basliklar b, string satir)
    {
        b.Sayi++;
        var k = satir.IndexOf(':');
        // A line with no colon, or one that starts with a colon, is counted but not stored.
        if (k <= 0) return;
        var ad = satir[..k].Trim();
        var deger = satir[(k + 1)..].Trim();
        // Names are matched case-insensitively, and a repeated header overwrites the earlier
        // value. Sec-Fetch values are lowercased so the later comparisons can be exact.
        switch (ad.ToLowerInvariant())
        {
            case "authorization": b.Yetki = deger; break;
            case "host": b.Host = deger; break;
            case "origin": b.Origin = deger; break;
            case "referer": b.Referer = deger; break;
            case "sec-fetch-site": b.SecFetchSite = deger.ToLowerInvariant(); break;
            case "sec-fetch-mode": b.SecFetchMode = deger.ToLowerInvariant(); break;
            case "sec-fetch-dest": b.SecFetchDest = deger.ToLowerInvariant(); break;
            case "user-agent": b.UserAgent = deger; break;
        }
    }

    private static (string Ad, int Port)? AdPort(string? s, bool kokenMi)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (!s.Contains("://")) s = "http://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Host)) return null;
        return (u.Host.Trim('[', ']').ToLowerInvariant(), u.Port);
    }

    private static bool AyniKoken(string koken, string? host)
    {
        // The opaque origin "null" never counts as same-origin.
        if (koken == "null") return false;
        var a = AdPort(koken, true);
        var b = AdPort(host, false);
        return a != null && b != null && a.Value.Ad == b.Value.Ad && a.Value.Port == b.Value.Port;
    }

    /// <summary>
    /// An entry matches its exact text ignoring case. An entry that has a scheme also matches by
    /// host and port. "null" passes only through an entry that is literally "null".
    /// </summary>
    private static bool KokenIzinli(string koken, List<string> izinli) =>
        izinli.Any(x =>
        {
            if (x.Equals(koken, StringComparison.OrdinalIgnoreCase)) return true;
            if (koken != "null" && x.Contains("://"))
            {
                var a = AdPort(x, true);
                var b = AdPort(koken, true);
                return a != null && b != null && a.Value == b.Value;
            }
            return false;
        });

    private static string? MakineFqdn()
    {
        try
        {
            var p = IPGlobalProperties.GetIPGlobalProperties();
            return string.IsNullOrEmpty(p.DomainName) ? null : p.HostName + "." + p.DomainName;
        }
        catch { return null; }
    }

    /// <summary>
    /// A missing Host header passes, as do IP literals, localhost names and this machine's own
    /// names. Any other name passes only if it is a host in the allowed origins, so requests that
    /// arrive under a foreign host name are refused.
    /// </summary>
    private static bool HostBilinen(string? host, List<string> izinli)
    {
        if (string.IsNullOrWhiteSpace(host)) return true;
        var parsed = AdPort(host, false);
        if (parsed == null) return false;
        var ad = parsed.Value.Ad;
        if (IPAddress.TryParse(ad, out _)) return true;
        if (ad == "localhost" || ad.EndsWith(".localhost")) return true;
        var makine = Environment.MachineName.ToLowerInvariant();
        if (ad == makine || ad == makine + ".local" || ad == Dns.GetHostName().ToLowerInvariant()
            || ad == MakineFqdn()?.ToLowerInvariant()) return true;
        return izinli.Any(x => AdPort(x, x.Contains("://")) is { } v && v.Ad == ad);
    }

    /// <summary>
    /// Returns null to allow the request, or a reason text to reject it. Authenticated callers skip
    /// the Host check, and an allowed origin ends the checks early.
    /// </summary>
    public static string? TarayiciDenetimi(Ayarlar a, Basliklar b, string yol, bool kimlikli)
    {
        if (!a.ApiCsrfKorumasi) return null;
        var soru = yol.IndexOf('?');
        var basYol = (soru >= 0 ? yol[..soru] : yol).TrimEnd('/').ToLowerInvariant();
        // A JSON function call is the path /api with a non-empty function= query parameter.
        var jsonFonksiyon = basYol == "/api" && Regex.IsMatch(soru >= 0 ? yol[soru..] : "", @"[?&]function=[^&]", RegexOptions.IgnoreCase);
        var izinli = Liste(a.ApiIzinliKokenler);

        if (!kimlikli && !HostBilinen(b.Host, izinli))
            return "Host not allowed";

        var koken = b.Origin;
        if (koken == null && b.Referer != null && Uri.TryCreate(b.Referer, UriKind.Absolute, out var r))
            koken = r.GetLeftPart(UriPartial.Authority);
        if (koken != null && KokenIzinli(koken, izinli)) return null;
        // Öndeki hangi adresten açıldıysa (Host) aynı kökten gelen çağrılara izin verilir.
        var ayniKoken = koken != null && AyniKoken(koken, b.Host);
        // Only a real Origin header is rejected here. A mismatch from a Referer-derived origin is
        // handled by the checks below.
        if (b.Origin != null && !ayniKoken)
            return "Cross-origin request blocked";

        // Tarayıcının üst gezinme isteği (ör. dış bağlantı) tarayıcının kendi davranışı; iç çağrı değildir.
        bool gezinme = basYol is "/tally" or "/arama" or "/shortcuts" or "/multiview" or "/titles" or "/oynatici" or "";
        // "none" means the user started the request directly. Other cross-site requests are
        // allowed only for top-level document navigation to the listed pages.
        if (b.SecFetchSite is { } site && site != "same-origin" && site != "none"
            && !(gezinme && b.SecFetchMode == "navigate" && b.SecFetchDest is null or "document"))
            return "Cross-site request blocked";

        // Eski tarayıcılar Sec-Fetch göndermez; Referer başka kökten geliyorsa istek reddedilir.
        if (b.SecFetchSite == null && b.Referer != null && !ayniKoken && !gezinme)
            return "Cross-site request blocked";
        // A browser user agent calling a JSON function with no Origin, Referer or Sec-Fetch-Site
        // is rejected.
        if (jsonFonksiyon && koken == null && b.SecFetchSite == null && TarayiciMi(b.UserAgent))
            return "Browser request without origin information blocked";
        return null;
    }

    private static bool TarayiciMi(string? ua)
    {
        // A browser is recognised by "Mozilla/" plus an engine token. PowerShell is excluded
        // because its user agent also contains "Mozilla/".
        if (string.IsNullOrEmpty(ua) || !ua.Contains("Mozilla/", StringComparison.Ordinal))
            return false;
        if (ua.Contains("PowerShell", StringComparison.OrdinalIgnoreCase))
            return false;
        return ua.Contains("AppleWebKit/", StringComparison.Ordinal)
            || ua.Contains("Gecko/", StringComparison.Ordinal)
            || ua.Contains("Trident/", StringComparison.Ordinal);
    }

    // Koruma açıksa herkese '*' dönülmez: sadece geçerli köken geri verilir (yansıtılır).
    public static string CorsBasligi(Ayarlar a, Basliklar b)
    {
        if (!a.ApiCsrfKorumasi) return "Access-Control-Allow-Origin: *\r\n";
        if (b.Origin != null && b.Origin != "null" && KokenIzinli(b.Origin, Liste(a.ApiIzinliKokenler)))
            return "Access-Control-Allow-Origin: " + Regex.Replace(b.Origin, @"[\r\n]", "") + "\r\nVary: Origin\r\n";
        // An empty string means no CORS header is sent.
        return "";
    }

    public sealed class SatirCokUzunException : IOException
    {
        public SatirCokUzunException() : base("Line too long") { }
    }

    /// <summary>
    /// Buffers stream bytes between _bas and _son. CR, LF or CRLF each end a line, and _crSonrasi
    /// remembers a trailing CR so that an LF at the start of the next read is skipped.
    /// </summary>
    public sealed class SatirOkuyucu
    {
        private readonly Stream _s;
        private readonly byte[] _b = new byte[8192];
        private readonly Encoding _kod;
        private int _bas, _son;
        private bool _crSonrasi;
        public SatirOkuyucu(Stream s, Encoding kod) { _s = s; _kod = kod; }

        public async Task<string?> SatirAsync(int enCok, CancellationToken t = default)
        {
            using var ms = new MemoryStream();
            while (true)
            {
                if (_bas == _son)
                {
                    _bas = 0;
                    _son = await _s.ReadAsync(_b, t);
                    // At end of stream, any pending partial line is returned; otherwise null
                    // signals that the stream is finished.
                    if (_son <= 0) { _son = 0; return ms.Length > 0 ? _kod.GetString(ms.GetBuffer(), 0, (int)ms.Length) : null; }
                }
                if (_crSonrasi)
                {
                    _crSonrasi = false;
                    if (_b[_bas] == (byte)'\n') { _bas++; continue; }
                }
                int i = _bas;
                while (i < _son && _b[i] != (byte)'\r' && _b[i] != (byte)'\n') i++;
                // The limit is checked before copying and excludes the terminator. With enCok 10,
                // 8 bytes held and 5 more found, 13 > 10 throws.
                if (ms.Length + (i - _bas) > enCok) throw new SatirCokUzunException();
                ms.Write(_b, _bas, i - _bas);
                if (i < _son)
                {
                    _crSonrasi = _b[i] == (byte)'\r';
                    _bas = i + 1;
                    return _kod.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                }
                // No terminator was found in the buffer, so it is all taken and more is read.
                _bas = _son;
            }
        }
    }

    /// <summary>
    /// True for a request line such as "GET / HTTP/1.1" or a common header line, which lets an HTTP
    /// client be recognised on the line protocol.
    /// </summary>
    public static bool HttpIstegiMi(string satir) => HttpSatiri.IsMatch(satir) || HttpBasligi.IsMatch(satir);
    public static bool AgYolu(string yol)
    {
        var t = (yol ?? "").Trim().Replace('/', '\\');
        if (t.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            var ic = t[5..].TrimStart('\\');
            var onek = t.Length - 5 - ic.Length;
            if (onek == 2)
                return !Regex.IsMatch(ic, @"^[A-Za-z]:") && !ic.StartsWith("localhost\\", StringComparison.OrdinalIgnoreCase);
            return onek >= 4;
        }
        return t.StartsWith("\\\\");
    }

    /// <summary>Günlüğü ölçülü yaz: uzaktan yüzlerce istek günlüğü şişirmesin diye 5 sn'de bir.</summary>
    private static long _sonRedGunluk;
    /// <summary>
    /// Only the caller that wins the CompareExchange writes. Other messages inside the 5 seconds
    /// are dropped, not queued, and CR/LF become spaces so each entry stays on one line.
    /// </summary>
    public static void RedGunlugu(string s)
    {
        var simdi = Environment.TickCount64;
        var once = Interlocked.Read(ref _sonRedGunluk);
        if (simdi - once < 5000 || Interlocked.CompareExchange(ref _sonRedGunluk, simdi, once) != once) return;
        Gunluk.Yaz("API RED " + Regex.Replace(s, @"[\r\n]", " "));
    }
}
