/*
 * Runs a small HTTP/1.1 server directly on a TcpListener. Each accepted connection handles exactly
 * one request and is then closed. The request is read line by line under size and count limits. It
 * then passes, in order, the address allowlist, the loopback-only rule for /arama paths, Basic
 * authentication with lockout, and a browser-origin check. After that it is routed either to one
 * of the streaming /arama endpoints, which talk to the mixer engine while the connection stays
 * open, or to IsleAsync, which returns a status, content type and text body. Baslat must run
 * before any request is served, and Dispose stops the accept loop.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Linq;
using CynoBex.Core.Mixer;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CynoBex.Core.Api;

/// <summary>
/// vMix uyumlu HTTP API sunucusu. Varsayılan port 8188.
/// /api?Function=CUT komut çalıştırır, /api XML durumunu döner.
/// Komutlar UI iş parçacığında çalışır (Dispatcher.InvokeAsync).
/// </summary>
public sealed class VmixApiSunucusu : IDisposable
{
    public int Port { get; private set; }
    private readonly MixerMotoru _m;
    private readonly Dispatcher _ui;
    private TcpListener? _dinleyici;
    private readonly CancellationTokenSource _iptal = new();
    /// <summary>
    /// Raised from IsleAsync for each /api call that names a function, carrying the function name,
    /// the input and the masked value. When the call comes from a connection, the handler runs on a
    /// pool task rather than the dispatcher.
    /// </summary>
    public event Action<string>? IstekGeldi;

    public VmixApiSunucusu(MixerMotoru m, Dispatcher ui) { _m = m; _ui = ui; }

    public void Baslat(int port, bool yalnizYerel)
    {
        Port = port;
        // The static EtkinPort is overwritten here, so if several instances are started, the one
        // started last determines its value.
        EtkinPort = port;
        _dinleyici = new TcpListener(yalnizYerel ? IPAddress.Loopback : IPAddress.Any, port);
        // The argument 256 is the backlog of pending, not yet accepted, connections; the
        // per-request concurrency limit is separate.
        _dinleyici.Start(256);
        // The loop is started without being awaited, so Baslat returns as soon as the socket is
        // listening.
        _ = Task.Run(DonguAsync);
    }

    private async Task DonguAsync()
    {
        while (!_iptal.IsCancellationRequested)
        {
            TcpClient c;
            // Cancelling _iptal or stopping the listener in Dispose ends this await with one of
            // the two exceptions below, which is the only way the loop exits.
            try { c = await _dinleyici!.AcceptTcpClientAsync(_iptal.Token); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch
            {
                // Dinleyici aniden hata verirse döngü ölmesin: ufak bir bekleyip yeniden dene.
                await Task.Delay(50);
                continue;
            }
            // Each client runs on its own task and is not awaited, so a slow or long-streaming
            // client never delays the next accept.
            _ = Task.Run(() => IstemciAsync(c));
        }
    }

    /// <summary>En çok aynı anda bu kadar HTTP bağlantısı işlenir.</summary>
    private const int EnCokBaglanti = 128;
    /// <summary>
    /// Shared by all client tasks and changed only through Interlocked, so concurrent connections
    /// keep an exact count.
    /// </summary>
    private int _baglantiSayisi;

    /// <summary>
    /// ASCII is used only for status lines and headers; bodies are encoded as UTF-8 and written as
    /// raw bytes separately.
    /// </summary>
    private static async Task YazAsync(NetworkStream akis, string metin)
        => await akis.WriteAsync(Encoding.ASCII.GetBytes(metin));

    private async Task IstemciAsync(TcpClient c)
    {
        // Disposing the client here closes the socket on every exit path, including early returns
        // with no response.
        using var b = c;
        // The count is incremented first and then compared, so the 129th simultaneous connection
        // sees 129, undoes its increment and closes without a reply. This return comes before the
        // try, so the finally block does not decrement a second time.
        if (Interlocked.Increment(ref _baglantiSayisi) > EnCokBaglanti) { Interlocked.Decrement(ref _baglantiSayisi); return; }
        try
        {
            var ip = ApiGuvenlik.Normal((c.Client.RemoteEndPoint as IPEndPoint)?.Address);
            if (!ApiGuvenlik.AdresIzinli(_m.Ayarlar, ip))
            {
                ApiGuvenlik.RedGunlugu($"HTTP {ip}: adres izinli değil");
                return;
            }
            var akis = c.GetStream();
            // The 15-second budget covers only reading the request line and headers; the streaming
            // endpoints below run without this limit.
            using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var okur = new ApiGuvenlik.SatirOkuyucu(akis, Encoding.ASCII);
            // If no request line is obtained, the connection is closed without a response.
            var ilk = await okur.SatirAsync(ApiGuvenlik.EnCokSatir, sure.Token);
            if (ilk is null) return;
            var bl = new ApiGuvenlik.Basliklar();
            string? satir;
            // Headers are read until the blank line that ends them, or until no further line is
            // obtained.
            while (!string.IsNullOrEmpty(satir = await okur.SatirAsync(ApiGuvenlik.EnCokSatir, sure.Token)))
            {
                // The count is checked before adding, so at most EnCokBaslik headers are kept; one
                // more header produces a 431 reply.
                if (bl.Sayi >= ApiGuvenlik.EnCokBaslik)
                {
                    await YazAsync(akis, "HTTP/1.1 431 Request Header Fields Too Large\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }
                ApiGuvenlik.BaslikEkle(bl, satir);
            }
            // For "GET /api?Function=CUT HTTP/1.1", parca[1] is "/api?Function=CUT". The method is
            // not examined, and a line without spaces falls back to "/".
            var parca = ilk.Split(' ');
            string yol = parca.Length > 1 ? parca[1] : "/";
            // /arama uçları yalnızca yerel bağlantılara açıktır.
            if (TemelYol(yol).StartsWith("/arama", StringComparison.OrdinalIgnoreCase)
                && (ip is null || !IPAddress.IsLoopback(ip)))
            {
                await YazAsync(akis, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            // Kullanıcı adı ayarlıysa yerel olmayan bağlantılarda Basic yetki denetimi yapılır;
            // yerel bağlantılar denetlenmez.
            bool anahtarLazim = (_m.Ayarlar.ApiKullanici ?? "").Length > 0
                && (ip is null || !IPAddress.IsLoopback(ip));
            if (anahtarLazim)
            {
                // A locked address receives 429 before its credentials are even checked.
                if (ApiGuvenlik.Kilitli(ip))
                {
                    ApiGuvenlik.RedGunlugu($"HTTP {ip}: çok sayıda yanlış parola");
                    await YazAsync(akis, "HTTP/1.1 429 Too Many Requests\r\nRetry-After: 300\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }
                if (!ApiGuvenlik.BasicDogru(_m.Ayarlar, bl.Yetki))
                {
                    // A failure is recorded only when an Authorization header was actually sent,
                    // so the browser's first unauthenticated request that triggers the challenge
                    // does not count against the address.
                    if (bl.Yetki != null) ApiGuvenlik.HataKaydet(ip);
                    await YazAsync(akis, "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"cynoBex\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }
                ApiGuvenlik.BasariKaydet(ip);
            }
            // Tarayıcı kaynaklı istekler (CSRF) yetki denetiminden bağımsız olarak denetlenir.
            string? tarayiciRed = ApiGuvenlik.TarayiciDenetimi(_m.Ayarlar, bl, yol, anahtarLazim);
            if (tarayiciRed != null)
            {
                ApiGuvenlik.RedGunlugu($"HTTP {ip}: {tarayiciRed} (Origin={bl.Origin ?? "-"}, Host={bl.Host ?? "-"})");
                // The length is taken from the UTF-8 bytes because the rejection text may contain
                // non-ASCII characters.
                var red = Encoding.UTF8.GetBytes(tarayiciRed);
                await YazAsync(akis, $"HTTP/1.1 403 Forbidden\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {red.Length}\r\nConnection: close\r\n\r\n");
                await akis.WriteAsync(red);
                return;
            }
            // Geri ses akışı: oda kimliği doğrulanır, gelen ses paketleri bağlantı açık kaldıkça yazılır.
            if (TemelYol(yol) == "/arama/ses")
            {
                var sorguS = yol.IndexOf('?'); string oda;
                // A missing oda parameter, or one that does not match OdaKalibi, closes the
                // connection without any reply.
                if (!SorguCoz(sorguS >= 0 ? yol[(sorguS + 1)..] : "").TryGetValue("oda", out oda!)
                    || !OdaKalibi.IsMatch(oda))
                    return;
                // InvokeAsync yields an operation wrapping a Task. The first await obtains that
                // task once it has been started on the UI thread, and the second await waits for
                // its result; a null result means no such room.
                var abone = await await _ui.InvokeAsync(() => _m.GeriSesAboneAsync(oda));
                if (abone == null) { await YazAsync(akis, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"); return; }
                // No Content-Length is sent; the body is the raw packet stream, which ends when
                // the connection closes.
                await YazAsync(akis, "HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
                var (kanal, canli) = abone.Value;
                // canli is called after every successful write. The loop ends when the channel
                // completes or when a write throws, and that exception is discarded.
                try { await foreach (var paket in kanal.Reader.ReadAllAsync()) { await akis.WriteAsync(paket); canli(); } }
                catch { }
                return;
            }
            // Durum bildirimi: oda ve değer motora iletilir.
            if (TemelYol(yol) == "/arama/durum")
            {
                // Unlike the other room endpoints, oda is not checked against OdaKalibi here, and
                // AramaDurumu is called on this connection's task rather than through the
                // dispatcher. The reply is 204 whether or not both parameters were present.
                var sorgu = yol.IndexOf('?');
                var q = SorguCoz(sorgu >= 0 ? yol[(sorgu + 1)..] : "");
                if (q.TryGetValue("oda", out var durOda) && q.TryGetValue("v", out var durum))
                    _m.AramaDurumu(durOda, durum);
                await YazAsync(akis, "HTTP/1.1 204 No Content\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            // Konuktan gelen ipucu UI iş parçacığında motora iletilir.
            if (TemelYol(yol) == "/arama/konuk")
            {
                var sorgu = yol.IndexOf('?');
                var q = SorguCoz(sorgu >= 0 ? yol[(sorgu + 1)..] : "");
                // Invalid or over-long hints (more than 60000 characters) are dropped silently,
                // but the client still receives 204.
                if (q.TryGetValue("oda", out var gOda) && OdaKalibi.IsMatch(gOda)
                    && q.TryGetValue("v", out var ipucu) && ipucu.Length <= 60000)
                    await _ui.InvokeAsync(() => _m.AramaKonuktan(gOda, ipucu));
                await YazAsync(akis, "HTTP/1.1 204 No Content\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            // Kontrol kanalı: her satır bir kontrol iletisidir. Bağlantı, kanal kapanana kadar açık tutulur.
            if (TemelYol(yol) == "/arama/kontrol")
            {
                var sorgu = yol.IndexOf('?');
                if (!SorguCoz(sorgu >= 0 ? yol[(sorgu + 1)..] : "").TryGetValue("oda", out var kOda) || !OdaKalibi.IsMatch(kOda))
                    return;
                var kanal = _m.AramaKontrolAbone(kOda);
                await YazAsync(akis, "HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
                try
                {
                    while (true)
                    {
                        // 15 sn ileti gelmezse boş satır gönderilir; kopan bağlantı böylece fark edilir.
                        var bekle = kanal.Reader.WaitToReadAsync().AsTask();
                        // Each pass races a new WaitToReadAsync against a 15-second delay. On
                        // timeout a lone newline is written; if the peer is gone, that write
                        // throws and ends the loop. When data is ready, all queued messages are
                        // written; a false result means the channel was completed, so the loop
                        // breaks.
                        if (await Task.WhenAny(bekle, Task.Delay(15000)) != bekle) await YazAsync(akis, "\n");
                        else if (await bekle) while (kanal.Reader.TryRead(out var kontrol))
                                await akis.WriteAsync(Encoding.UTF8.GetBytes(kontrol + "\n"));
                        else break;
                    }
                }
                catch { }
                return;
            }
            // Geri akış karesi (JPEG); k=pvw önizleme karesini ister.
            if (TemelYol(yol) == "/arama/kare")
            {
                // This is a case-insensitive substring test on the whole path and query, not a
                // parsed parameter.
                bool onizleme = yol.Contains("k=pvw", StringComparison.OrdinalIgnoreCase);
                var kare = await _m.GeriAkisKaresiAsync(onizleme);
                await YazAsync(akis, kare == null
                    ? "HTTP/1.1 204 No Content\r\nCache-Control: no-store\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                    : $"HTTP/1.1 200 OK\r\nContent-Type: image/jpeg\r\nCache-Control: no-store\r\nContent-Length: {kare.Length}\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
                if (kare != null) await akis.WriteAsync(kare);
                return;
            }
            // Every path not handled above, including unknown /arama paths for loopback clients,
            // is resolved by IsleAsync.
            var (kod, tur, govdeMetni) = await IsleAsync(yol);

            var govde = Encoding.UTF8.GetBytes(govdeMetni);
            // CSRF koruması açıkken HTML sayfalar yalnızca aynı kökenden çerçevelenebilir.
            var cerceve = _m.Ayarlar.ApiCsrfKorumasi && tur == "text/html"
                ? "X-Frame-Options: SAMEORIGIN\r\nContent-Security-Policy: frame-ancestors 'self'\r\n"
                : "";
            // The reason phrase is "OK" only for 200, so a 404 goes out as "404 Error". The CORS
            // string is inserted verbatim between the other header lines, so it must be empty or
            // carry its own CRLF.
            var baslik = $"HTTP/1.1 {kod} {(kod == 200 ? "OK" : "Error")}\r\nContent-Type: {tur}; charset=utf-8\r\nContent-Length: {govde.Length}\r\n{ApiGuvenlik.CorsBasligi(_m.Ayarlar, bl)}{cerceve}X-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";
            await YazAsync(akis, baslik);
            await akis.WriteAsync(govde);
        }
        catch { }
        finally { Interlocked.Decrement(ref _baglantiSayisi); }
    }

    /// <summary>
    /// Holds 8188 until a server is started, after which it reflects the most recently started
    /// port.
    /// </summary>
    public static int EtkinPort { get; private set; } = 8188;
    /// <summary>
    /// Room ids are 6 to 40 characters drawn from ASCII letters, digits, underscore and hyphen.
    /// </summary>
    private static readonly Regex OdaKalibi = new("^[A-Za-z0-9_-]{6,40}$", RegexOptions.Compiled);

    private static string TemelYol(string yol)
    {
        var i = yol.IndexOf('?');
        // For example, "/API/Osc/?x=1" becomes "/api/osc", and "/" becomes "", which IsleAsync
        // maps to the control page.
        return (i >= 0 ? yol[..i] : yol).TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>"/api?function=CUT" benzeri isteği işler; (kod, içerik türü, gövde) döner.</summary>
    public async Task<(int kod, string tur, string govde)> IsleAsync(string yol)
    {
        // Routes are exact matches on the normalized path, tried top to bottom; only /api itself
        // reaches the function-dispatch code at the end.
        var s = yol.IndexOf('?');
        var sorgu = s >= 0 ? yol[(s + 1)..] : "";
        var temelYol = TemelYol(yol);

        // OSC'den gelen değerler, adrese göre sıralı düz metin.
        if (temelYol == "/api/osc")
            return (200, "text/plain", string.Join("\n", (_m.Osc?.Degerler ?? new ConcurrentDictionary<string, object[]>())
                .OrderBy(k => k.Key).Select(k => k.Key + " = " + string.Join(", ", k.Value.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))))));

        // Web denetleyici sayfası.
        if (temelYol == "")
            return (200, "text/html", WebSayfalari.Kontrol);

        // Tally ekranı: PGM ve kaplamadaki girdiler kırmızı, PVW yeşil. ?key= ile yalnızca
        // o girdinin durumu tam ekran gösterilir.
        if (temelYol == "/tally")
            return (200, "text/html", WebSayfalari.Tally);

        // Başlık girdilerinin metin alanlarını düzenleme sayfası.
        if (temelYol == "/titles")
            return (200, "text/html", WebSayfalariEk.Basliklar);

        // Kısayol tablosu: her tuş bir düğme, altında bağlı fonksiyonlar.
        if (temelYol == "/shortcuts")
            return (200, "text/html", WebSayfalariEk.Kisayollar);
        if (temelYol == "/api/shortcuts")
        {
            // The shortcut list is read and serialized inside the dispatcher call, so the JSON is
            // built on the UI thread.
            string json = await _ui.InvokeAsync(() =>
                System.Text.Json.JsonSerializer.Serialize(_m.Ayarlar.Kisayollar
                    .Select(k => new { tus = k.Tus, fonksiyon = k.Fonksiyon, girdi = k.Girdi, deger = k.Deger })));
            return (200, "application/json", json);
        }
        // Çoklu ekran kaplaması: ?h=x,y,w,h,k;... kutularına girdi numarası, başlık, tally
        // çerçevesi ve ses göstergesi çizer.
        if (temelYol == "/multiview")
            return (200, "text/html", MultiViewSayfasi.Html);

        // These page builders return the whole (code, type, body) tuple themselves.
        if (temelYol == "/oynatici") return OynaticiSayfasi.Olustur(sorgu);
        // Arama sayfası: oda listesi motordan gelir.
        if (temelYol == "/arama") return AramaSayfasi.Olustur(sorgu, _m.Odalar);

        // Düz metin tally durumu.
        if (temelYol == "/api/tally")
            return (200, "text/plain", await _ui.InvokeAsync(() => TcpApiSunucusu.Tally(_m)));

        // Any other path, including unknown /api/... subpaths, ends here with 404.
        if (temelYol != "/api")
            return (404, "text/plain", "Not found");

        // SorguCoz lowercases keys, so "Function", "FUNCTION" and "function" are treated the same.
        var p = SorguCoz(sorgu);
        if (!p.TryGetValue("function", out var fn) || string.IsNullOrWhiteSpace(fn))
            return (200, "text/xml", await _ui.InvokeAsync(() => XmlDurum.Olustur(_m)));

        // The event fires before the closed-function check, so rejected calls are reported too;
        // the value passes through GunlukDegeri first.
        IstekGeldi?.Invoke(fn + (p.TryGetValue("input", out var inp) ? $" Input={inp}" : "")
                              + (p.TryGetValue("value", out var val) ? $" Value={GunlukDegeri(fn, val)}" : ""));

        // API'ye kapalı fonksiyonlar reddedilir; diğerleri UI iş parçacığında çalıştırılır.
        if (FonksiyonYonlendirici.ApiyeKapali(fn, _m.Ayarlar))
            return (500, "text/plain", FonksiyonYonlendirici.ApiKapaliMesaji);
        // The same double await as for the audio subscription applies. A null result means
        // success; any string is treated as an error message and returned with 500.
        string? sonuc = await await _ui.InvokeAsync(() => FonksiyonYonlendirici.UzaktanCalistirAsync(_m, fn, p));
        return sonuc == null ? (200, "text/plain", "Function completed successfully.") : (500, "text/plain", sonuc);
    }

    /// <summary>Günlük için parametre değeri: akış anahtarı ve parolalar maskelenir,
    /// diğerleri adres gizleme kuralından geçer.</summary>
    public static string GunlukDegeri(string fn, string v)
    {
        if (fn.Equals("StreamingSetKey", StringComparison.OrdinalIgnoreCase)
            || fn.Equals("StreamingSetPassword", StringComparison.OrdinalIgnoreCase))
        {
            int i = v.IndexOf(',');   // Baştaki sayısal alan korunur, gerisi maskelenir
            // For example, "0,abc123" becomes "0,***". "abc" becomes "***" because there is no
            // comma, and ",x" also becomes "***" because the comma is at position 0.
            return i > 0 && int.TryParse(v[..i], out _) ? v[..(i + 1)] + "***" : "***";
        }
        if (fn.Equals("IkraSrtOutputSettings", StringComparison.OrdinalIgnoreCase))
        {
            var d = v.Split('|');   // Altıncı alan maskelenir
            // For "a|b|c|d|e|secret|g", only "secret" is replaced; fewer than six fields, or an
            // empty sixth field, leaves the text unchanged.
            if (d.Length > 5 && d[5].Length > 0) d[5] = "***";
            return string.Join("|", d);
        }
        return CikisAyari.GizliAdres(v);
    }

    /// <summary>Sorgu metnini (key=deger&... olarak URL-kodlanmış) adlandırılmış Dictionary'e çözer.</summary>
    public static Dictionary<string, string> SorguCoz(string s)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // "Function=CUT&Input=2&x" gives function="CUT", input="2" and x="". Empty pieces from
        // "&&" are skipped, and for repeated keys the last value wins.
        foreach (var parca in s.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int esit = parca.IndexOf('=');
            // '+' is turned into a space before unescaping, so a literal plus sent as "%2B"
            // survives as "+".
            string anahtar = Uri.UnescapeDataString((esit < 0 ? parca : parca[..esit]).Replace('+', ' '));
            string deger = esit < 0 ? "" : Uri.UnescapeDataString(parca[(esit + 1)..].Replace('+', ' '));
            d[anahtar.ToLowerInvariant()] = deger;
        }
        return d;
    }

    /// <summary>
    /// Cancelling the token ends the pending accept in DonguAsync. Any error from stopping the
    /// listener is ignored, so Dispose does not throw.
    /// </summary>
    public void Dispose() { _iptal.Cancel(); try { _dinleyici?.Stop(); } catch { } }
}
