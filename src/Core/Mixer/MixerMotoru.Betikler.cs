/*
 * Drives scripted and triggered actions. It writes title fields into inputs, builds a cached
 * transparent movie from an image folder with ffmpeg, and runs stingers. It also interprets script
 * text line by line, sending each parsed function to FonksiyonYonlendirici, and shortcut keys,
 * MIDI values and an input's Go action use the same dispatcher. Running scripts are tracked by
 * name in _betikler, so starting a name again cancels the earlier run. Data sources are loaded
 * lazily into per-name VeriDurumu entries in _veri, where each entry's Kilit semaphore serializes
 * loading, row changes and applying mappings while background loops refresh files and auto-advance
 * rows until their tokens are cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CynoBex.Core.Api;
using CynoBex.Core.Engine;

namespace CynoBex.Core.Mixer;

// Mixer varlık motoru: preview/program, kesme, hızlı oynat, betikler, kısayollar, veri kaynakları.
public sealed partial class MixerMotoru : IDisposable
{
    // Başlık alanlarını yaz (JS enjeksiyonu)
    public async Task AlanlariYazAsync(Girdi g)
    {
        // Every call waits a fixed 900 ms before writing anything, so fields never update
        // immediately after this method is called.
        await Task.Delay(900);
        foreach (var a in g.Alanlar)
        {
            // Image fields go through GorselAsync and are skipped when empty. Text fields are sent
            // as a selvabexSet call with both arguments escaped by JsMetin, so empty text is still
            // written.
            if (a.Gorsel)
            {
                if (a.Deger.Length > 0)
                    await GorselAsync(g, a.Ad, null, a.Deger);
            }
            else
                await Js(g, $"selvabexSet({JsMetin(a.Ad)},{JsMetin(a.Deger)})");
            // Visibility is only ever sent as false; a visible field gets no call, so this method
            // never re-shows a field hidden earlier.
            if (!a.Gorunur)
                await Js(g, "selvabexGorunur(" + JsMetin(a.Ad) + ",false)");
        }
    }

    // Dosyalı resim dizisi: ffmpeg ile kare-kare şeffaf MOV hazırla
    public string? ResimDizisiHazirla(string klasor, double fps = 25)
    {
        // Only files whose lowercased extension is in ResimUzantilari are used, sorted
        // case-insensitively by full path, which fixes frame order; a missing or empty folder
        // returns null.
        var dosyalar = Directory.Exists(klasor)
            ? Directory.EnumerateFiles(klasor).Where(f => ResimUzantilari.Contains(Path.GetExtension(f).ToLowerInvariant()))
                      .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
        if (dosyalar.Count == 0) return null;
        // The cache key is the first 16 hex characters of a SHA-1 over folder, file count, fps and
        // the write time of the last file in sort order. Adding a file or changing fps gives a new
        // key, but editing an earlier file keeps the old key and reuses the cached movie.
        var anahtar = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(
            klasor + dosyalar.Count + "|" + fps + File.GetLastWriteTimeUtc(dosyalar[^1]).Ticks))).Substring(0, 16);
        var tempKlasor = Path.Combine(Ayarlar.VeriKoku, "resim-dizisi");
        Directory.CreateDirectory(tempKlasor);
        var cikti = Path.Combine(tempKlasor, anahtar + ".mov");
        // A movie already built under the same key is returned without starting ffmpeg.
        if (File.Exists(cikti)) return cikti;
        var liste = Path.Combine(tempKlasor, anahtar + ".txt");
        // Builds a concat list: each path is single-quoted with embedded quotes written as '\''
        // and each frame lasts 1/fps, e.g. "duration 0.04" at 25 fps; InvariantCulture keeps a dot
        // as decimal separator.
        File.WriteAllLines(liste, dosyalar.SelectMany(f => new[]
        {
            "file '" + f.Replace("'", "'\\''") + "'",
            "duration " + (1.0 / fps).ToString("0.######", CultureInfo.InvariantCulture)
        }));
        // qtrle with argb keeps the alpha channel; -safe 0 lets the list hold absolute paths and
        // -y overwrites an existing output.
        var psi = new ProcessStartInfo(Path.Combine(Motor.MotorKlasoru, "ffmpeg.exe"),
            $"-hide_banner -loglevel error -y -f concat -safe 0 -i \"{liste}\" -r {fps.ToString(CultureInfo.InvariantCulture)} -c:v qtrle -pix_fmt argb \"{cikti}\"")
        { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi);
        if (p == null) return null;
        // Waits up to 120 seconds; a timeout kills the process tree, and both a timeout and a
        // nonzero exit code end in deleting any partial output and returning null.
        if (!p.WaitForExit(120000)) { try { p.Kill(true); p.WaitForExit(); } catch { } }
        else if (p.ExitCode == 0) return File.Exists(cikti) ? cikti : null;
        try { File.Delete(cikti); } catch { }
        return null;
    }

    // Stinger: n. stinger'ı (1-8) seçili girdinin üstünde oynat, kesim anında yeni kaynağa geç
    public async Task<string?> StingerAsync(int n, Girdi? yeni = null)
    {
        // Numbers outside 1-8 return "Invalid"; a missing setting or an input that Bul cannot find
        // returns a message instead of throwing.
        if (n is < 1 or > 8) return "Invalid";
        var ayar = Ayarlar.Stingerlar.ElementAtOrDefault(n - 1);
        var st = ayar == null ? null : Bul(ayar.Girdi);
        if (st == null) return $"Stinger {n} not configured";
        // Without an explicit target the current preview is cut to; with no preview nothing plays
        // and null is returned.
        yeni ??= Durum.Onizleme;
        if (yeni == null) return null;
        var L = $"1-{KatmanStinger}";
        // The stinger input is rewound and played, its layer muted, and it is routed onto layer
        // KatmanStinger of channel 1.
        await K("CALL " + SrcL(st) + " SEEK 0");
        await OynatAsync(st);
        await K("MIXER " + L + " VOLUME 0");
        await RouteYukleAsync(1, KatmanStinger, st, "");
        // Kesim anı (ms): ayarlı değilse stinger süresinin ortası
        var kes = ayar.KesmeMs > 0 ? ayar.KesmeMs : (int)(st.SureMs > 0 ? st.SureMs / 2.0 : 500);
        // The cut and cleanup run in the background, so the method returns null before the cut.
        // FromCurrentSynchronizationContext requires a current synchronization context on the
        // calling thread.
        _ = Task.Delay(kes).ContinueWith(async _ =>
        {
            await GecisAsync("Cut", 0, yeni, true, true);
            // Stinger kapanış animasyonunu bitirir, sonra katman kaldırılır.
            await Task.Delay((int)Math.Max(300, (st.SureMs > 0 ? st.SureMs : kes * 2) - kes) + 100);
            await K("CLEAR " + L);
            await DuraklatAsync(st); // takılı stinger arka planda sonsuza kadar dönmesin
        }, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
        return null;
    }

    // Aktif playlist
    public PlayListTanimi? SeciliPlayList =>
        Ayarlar.PlayListler.FirstOrDefault(p => p.Ad == Ayarlar.SeciliPlayList) ?? Ayarlar.PlayListler.FirstOrDefault();

    // Playlist seçimi
    public string? PlayListSec(string ad)
    {
        // The match ignores case, but the list's own spelling is stored, and SeciliPlayList
        // compares names exactly.
        var p = Ayarlar.PlayListler.FirstOrDefault(x => x.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase));
        if (p == null) return "PlayList not found";
        Ayarlar.SeciliPlayList = p.Ad;
        return null;
    }

    public event Action? PlayListSiraDegisti;

    public int PlayListSirasi => _playListSira;

    public void HataBildir(string m) => Hata?.Invoke(m);

    // "dynamic1".."dynamic4" → atanmış dinamik girdi
    public string? DinamikCoz(string? deger)
    {
        if (deger == null) return null;
        // Only the whole value "dynamic1".."dynamic4", in any case, is mapped; the digit becomes
        // index 0-3, so "Dynamic3" reads DinamikGirdi[2]. Any other value comes back unchanged.
        var m = Regex.Match(deger, "^dynamic([1-4])$", RegexOptions.IgnoreCase);
        if (!m.Success) return deger;
        return DinamikGirdi[m.Groups[1].Value[0] - '1'];
    }

    public IReadOnlyCollection<string> CalisanBetikler => _betikler.Keys;

    // BETİK ÇALIŞTIR = vMix Script.Start: ARKA PLAN GÖREVİ, çıktıyı BEKLEMEZ
    public Task<string?> BetikBaslatAsync(string ad, string kod)
    {
        // A run already registered under this name is cancelled first; the new run is
        // fire-and-forget and the returned task completes at once with no error.
        BetikDurdur(ad);
        var iptal = new CancellationTokenSource();
        _betikler[ad] = iptal;
        _ = BetikCalistirAsync(ad, kod, iptal.Token);
        return Task.FromResult<string?>(null);
    }
    public void BetikDurdur(string ad) { if (_betikler.Remove(ad, out var i)) i.Cancel(); }
    public void TumBetikleriDurdur() { foreach (var i in _betikler.Values) i.Cancel(); _betikler.Clear(); }

    async Task BetikCalistirAsync(string ad, string kod, CancellationToken iptal)
    {
        // Betik metni → vMix fonksiyonu. Do...Loop blokları (vMix sentaksı) iptale kadar döner.
        var satirlar = kod.Replace("\r", "").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0 && !s.StartsWith("'")).ToList();
        // Lines are trimmed, and blank lines and lines starting with ' are dropped. Only the first
        // "Do" index is kept: every Loop line sets i to it, and the for-loop's i++ resumes on the
        // line after Do. Without Do, Loop is only a 1 ms pause.
        int dongu = satirlar.FindIndex(s => s.Equals("Do", StringComparison.OrdinalIgnoreCase));
        // The finally removes the registry entry only if it still holds this run's token, so a
        // newer run started under the same name stays registered.
        try
        {
            for (int i = 0; i < satirlar.Count && !iptal.IsCancellationRequested; i++)
            {
                var satir = satirlar[i];
                if (satir.Equals("Do", StringComparison.OrdinalIgnoreCase)) continue;
                if (Regex.IsMatch(satir, @"^Loop\b", RegexOptions.IgnoreCase))
                {
                    if (dongu >= 0) i = dongu;
                    // The short cancellable delay yields each pass, so an endless Do...Loop can
                    // still be stopped through its token.
                    await Task.Delay(1, iptal);
                    continue;
                }
                // Accepts "Sleep 500" and "Sleep(500)"; the wait is cancellable.
                var bekle = Regex.Match(satir, @"^Sleep\s*\(?\s*(\d+)\s*\)?\s*$", RegexOptions.IgnoreCase);
                if (bekle.Success) { await Task.Delay(int.Parse(bekle.Groups[1].Value), iptal); continue; }
                var (fn, parametre) = BetikSatiri(satir);
                // Unparsed lines and function errors are logged and skipped, so a script continues
                // past them.
                if (fn == null) { Gunluk.Yaz("Betik " + ad + ": anlaşılmayan satır: " + satir); continue; }
                if (fn.Equals("WaitForCompletion", StringComparison.OrdinalIgnoreCase))
                {
                    await BitisBekleAsync(parametre, iptal);
                    continue;
                }
                var hata = await FonksiyonYonlendirici.CalistirAsync(this, fn, parametre);
                if (hata != null) Gunluk.Yaz($"Betik {ad}: {fn} → {hata}");
            }
        }
        catch (OperationCanceledException) { }
        finally { if (_betikler.TryGetValue(ad, out var c) && c.Token == iptal) _betikler.Remove(ad); }
    }

    // vMix script satırı → (fonksiyon, parametreler). Biçimler: "Function=Cut" (sorgu-tarzı), API.Function("x", Input:="y") ve "Cut Input=x".
    public static (string? fn, Dictionary<string, string> prm) BetikSatiri(string s)
    {
        var prm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Query form, e.g. "Function=Cut&Input=x", is parsed by SorguCoz; a missing or blank
        // function gives a null function name.
        if (Regex.IsMatch(s, @"^Function=", RegexOptions.IgnoreCase))
        {
            var q = VmixApiSunucusu.SorguCoz(s);
            if (!q.TryGetValue("function", out var f) || string.IsNullOrWhiteSpace(f)) return (null, prm);
            foreach (var kv in q) if (kv.Key != "function") prm[kv.Key] = kv.Value;
            return (f.Trim(), prm);
        }
        // In the API.Function form the first quoted argument is the function name and the rest are
        // Name:=value pairs. Quoted values may hold doubled quotes, e.g. Value:="say ""hi""" gives
        // say "hi"; unquoted values end at a comma, whitespace or ')'.
        var m = Regex.Match(s, @"^API\.Function\s*\(\s*""([^""]+)""\s*(.*)\)\s*$", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            foreach (Match p in Regex.Matches(m.Groups[2].Value, @"(\w+)\s*:=\s*(""((?:[^""]|"""")*)""|[^,\s)]+)"))
                prm[p.Groups[1].Value] = p.Groups[3].Success && p.Groups[2].Value.StartsWith("\"") ? p.Groups[3].Value.Replace("\"\"", "\"") : p.Groups[2].Value;
            return (m.Groups[1].Value, prm);
        }
        // Short form is a word followed by Key=value pairs, e.g. SetText Input=1 Value="a b" gives
        // SetText with Value "a b". Quoted values here cannot contain quotes, and any other shape
        // returns a null function.
        var kisaBicim = Regex.Match(s, @"^(\w+)((?:\s+\w+=(?:""[^""]*""|\S+))*)\s*$");
        if (!kisaBicim.Success) return (null, prm);
        foreach (Match p in Regex.Matches(kisaBicim.Groups[2].Value, @"(\w+)=(""([^""]*)""|\S+)"))
            prm[p.Groups[1].Value] = p.Groups[3].Success && p.Groups[2].Value.StartsWith("\"") ? p.Groups[3].Value : p.Groups[2].Value;
        return (kisaBicim.Groups[1].Value, prm);
    }

    // Tuş: tanımlı kısayolların fonksiyonlarını sırayla çalıştırır.
    // MIDI CC: Value vermiş = o sabit; vermemiş = cc/127 ile ölçekli.
    public async Task<bool> KisayolAsync(string tus, int? midiDeger = null)
    {
        // Every shortcut bound to the key runs in stored order; false is returned only when none
        // match.
        var liste = Ayarlar.Kisayollar.Where(x => x.Tus.Equals(tus, StringComparison.OrdinalIgnoreCase)).ToList();
        if (liste.Count == 0) return false;
        foreach (var k in liste)
        {
            var prm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A stored value always wins; the MIDI value is used only when the shortcut has none
            // and MidiDegeri knows the function.
            if (k.Girdi.Length > 0) prm["input"] = k.Girdi;
            if (k.Deger.Length > 0) prm["value"] = k.Deger;
            else if (midiDeger is { } m && MidiDegeri(k.Fonksiyon, m) is { } v) prm["value"] = v;
            if (k.SureMs > 0) prm["duration"] = k.SureMs.ToString(CultureInfo.InvariantCulture);
            // WaitForCompletion holds back this key's later shortcuts until the input ends. It
            // passes no cancellation, so only the input's state or a duration limit ends the wait.
            if (k.Fonksiyon.Equals("WaitForCompletion", StringComparison.OrdinalIgnoreCase))
            {
                await BitisBekleAsync(prm, CancellationToken.None);
                continue;
            }
            var hata = await FonksiyonYonlendirici.CalistirAsync(this, k.Fonksiyon, prm);
            // Failures are reported through Hata and the remaining shortcuts still run.
            if (hata != null) Hata?.Invoke($"{tus} → {k.Fonksiyon}: {hata}");
        }
        return true;
    }

    // GO BUTONU: girdinin seçili EYLEMİNİ çalıştırır — Cut, Preview, QuickPlay (varsayılan) ya da fonksiyon adı.
    public async Task<string?> GoAsync(Girdi g)
    {
        // Cases match exactly and case-sensitively, and an empty action means QuickPlay; any other
        // text is run as a function name with the input's key as the input parameter.
        switch (g.GoEylemi)
        {
            case "Cut": await KesAsync(g); return null;
            case "Preview": await OnizlemeyeAlAsync(g); return null;
            case "QuickPlay" or "": await QuickPlayAsync(g); return null;
            default:
                return await FonksiyonYonlendirici.CalistirAsync(this, g.GoEylemi, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["input"] = g.Anahtar.ToString() });
        }
    }

    // MIDI değeri → fonksiyon parametresi: SetFader 0-255, Volume & bus & Master & Headphones 0-100, Balance -1..1, Zoom 0.1-5, PanX/PanY -2..2, Alpha 0-255, PTZ 0-1, Rate 0.1-4.
    public static string? MidiDegeri(string fonksiyon, int deger)
    {
        static string Ss(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        // The value is clamped to 0-127 before scaling; 64 gives 0.504, so SetFader 129, SetVolume
        // 50, SetBalance 0.008 and SetZoom 2.569.
        double oran = Math.Clamp(deger, 0, 127) / 127.0;
        var f = fonksiyon.ToLowerInvariant();
        if (f == "setfader") return ((int)Math.Round(oran * 255)).ToString();
        if (f == "setvolume" || f == "setmastervolume" || f == "setheadphonesvolume" || (f.StartsWith("setbus") && f.EndsWith("volume")) || f.StartsWith("setvolumebusmixer")) return ((int)Math.Round(oran * 100)).ToString();
        if (f == "setbalance") return Ss(oran * 2 - 1);
        if (f == "setzoom") return Ss(0.1 + oran * 4.9);
        if (f == "setpanx" || f == "setpany") return Ss(oran * 4 - 2);
        if (f == "setalpha") return ((int)Math.Round(oran * 255)).ToString();
        if (f.StartsWith("ptz")) return Ss(oran);
        if (f == "setrate") return Ss(0.1 + oran * 3.9);
        // Unknown functions return null, so callers leave the value parameter out.
        return null;
    }

    // WaitForCompletion: girdi bitene (ya da süre sınırı dolana) kadar bekle
    public async Task BitisBekleAsync(Dictionary<string, string> a, CancellationToken iptal)
    {
        a.TryGetValue("input", out var s);
        // A missing or unknown input falls back to the program input. A non-playable input or no
        // input returns at once.
        var g = Bul(s) ?? Durum.Program;
        int sinir = a.TryGetValue("duration", out var ds) && int.TryParse(ds, out var dms) && dms > 0 ? dms : 0;
        if (g == null || !g.OynatilabilirVideo) return;
        var bas = DateTime.UtcNow;
        // Polls every 40 ms until cancellation, stop, end, removal from Girdiler, the duration
        // limit, or a non-looping input reaching 40 ms before its end.
        while (!iptal.IsCancellationRequested && g.Oynuyor && !g.Bitti && Girdiler.Contains(g))
        {
            if (sinir > 0 && (DateTime.UtcNow - bas).TotalMilliseconds >= sinir) break;
            if (!g.Dongu && g.SureMs > 0 && g.KonumMs >= g.SureMs - 40) break;
            await Task.Delay(40, iptal);
        }
    }

    // Birden fazla kaynak birbirinden bağımsız tutulur.
    private VeriKaynagi? VeriTanimi(string ad) =>
        Ayarlar.VeriKaynaklari.FirstOrDefault(x => x.Ad.Equals(ad.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Looks the table up by the requested name, then by the definition's path, then takes the
    /// first table; null only when nothing was read.
    /// </summary>
    private static VeriTablosu? VeriTablo(VeriDurumu d, string? ad) =>
        VeriKaynaklari.TabloBul(d.Tablolar, ad) ?? VeriKaynaklari.TabloBul(d.Tablolar, d.Tanim.Yol) ?? d.Tablolar.FirstOrDefault();

    private async Task<VeriDurumu> VeriHazirAsync(VeriKaynagi v)
    {
        // The first check skips the lock once loaded; the second check under Kilit makes
        // concurrent callers load once and start the refresh loop once. A failed first read still
        // marks the entry loaded with Hata set, and the refresh loop retries it.
        if (!_veri.TryGetValue(v.Ad, out var d))
            _veri[v.Ad] = d = new VeriDurumu(v);
        if (d.Yuklendi) return d;
        await d.Kilit.WaitAsync();
        try
        {
            if (!d.Yuklendi)
            {
                await VeriYukleAsync(d);
                d.Yuklendi = true;
                _ = VeriYenileDongusuAsync(d);
            }
        }
        finally { d.Kilit.Release(); }
        return d;
    }

    // Uzak adres ya da desteklenen dosya uzantısı geçerlidir.
    public static bool VeriDosyasiGecerli(string dosya) =>
        VeriKaynaklari.UzakAdres(dosya, out _) || VeriKaynaklari.UzantiGecerli(dosya);

    // Değişiklik, ayrıştırılan tablo özetiyle anlaşılır; özet aynıysa false döner.
    private async Task<bool> VeriYukleAsync(VeriDurumu d)
    {
        try
        {
            var yol = VeriKaynaklari.YerelYol(d.Tanim);
            // The file time is taken before reading, so a write during the read leaves an older
            // time and the next refresh reads the file again.
            var zaman = yol != null && File.Exists(yol) ? File.GetLastWriteTimeUtc(yol) : default;
            var tablolar = await Task.Run(() => VeriKaynaklari.OkuAsync(d.Tanim, d.Kapat.Token));
            // A result read after the entry was shut down is discarded.
            if (d.Kapat.IsCancellationRequested) return false;
            d.DosyaZamani = zaman;
            d.Hata = null;
            var ozet = VeriKaynaklari.Ozet(tablolar);
            // An unchanged summary returns false so mappings are not reapplied, but Hata is still
            // cleared.
            if (ozet == d.Ozet) return false;
            d.Tablolar = tablolar;
            d.Ozet = ozet;
            // Saved row positions are clamped to the new row count; row 9 in a table of 5 rows
            // becomes 4.
            foreach (var t in tablolar)
                if (d.Sira.TryGetValue(t.Ad, out var s))
                    d.Sira[t.Ad] = Math.Clamp(s, 0, Math.Max(0, t.Satirlar.Count - 1));
            return true;
        }
        catch (OperationCanceledException) when (d.Kapat.IsCancellationRequested) { return false; }
        catch (Exception ex)
        {
            // Hata her döngüde aynıysa tekrar loglanmaz.
            if (d.Hata != ex.Message)
                Gunluk.Yaz("Veri kaynağı " + d.Tanim.Ad + ": " + ex.Message);
            d.Hata = ex.Message;
            return false;
        }
    }

    // Periyodik yenileme: yerel dosya değişmediyse yeniden okunmaz.
    private async Task VeriYenileDongusuAsync(VeriDurumu d)
    {
        var t = d.Kapat.Token;
        try
        {
            while (!t.IsCancellationRequested)
            {
                // The interval comes from the current definition on each pass, falling back to the
                // one captured at load.
                await Task.Delay(TimeSpan.FromSeconds(VeriKaynaklari.YenilemeAraligi(VeriTanimi(d.Tanim.Ad) ?? d.Tanim)), t);
                var yol = VeriKaynaklari.YerelYol(d.Tanim);
                // A local file with an unchanged write time and no previous error is skipped;
                // remote sources and errored sources are read every time.
                if (yol != null && d.Hata == null && File.Exists(yol) && File.GetLastWriteTimeUtc(yol) == d.DosyaZamani) continue;
                await d.Kilit.WaitAsync(t);
                // Reading happens under Kilit, and mappings are applied only when the content
                // actually changed.
                try { if (await VeriYukleAsync(d)) await VeriUygulaAsync(d); }
                finally { d.Kilit.Release(); }
            }
        }
        catch (OperationCanceledException) { }
    }

    public async Task<string?> VeriKaynagiAsync(string islem, string deger)
    {
        // Parameters are "source,table,row". For select, three parts give table and row, with a
        // non-number row read as 0; with two parts a number is the row and anything else the
        // table. Other operations take the second part as the table.
        var p = (deger ?? "").Split(',').Select(x => x.Trim()).ToArray();
        var v = VeriTanimi(p.ElementAtOrDefault(0) ?? "");
        if (v == null) return "Data source not found";
        string? tablo = null; int? sabit = null;
        if (islem == "select")
        {
            if (p.Length >= 3) { tablo = p[1]; sabit = int.TryParse(p[2], out var s) ? s : 0; }
            else if (p.Length == 2)
            {
                if (int.TryParse(p[1], out var s)) sabit = s; else tablo = p[1];
            }
        }
        else if (p.Length >= 2) tablo = p[1];
        var d = await VeriHazirAsync(v);
        await d.Kilit.WaitAsync();
        try
        {
            var t = VeriTablo(d, tablo);
            if (t == null) return d.Hata != null ? "Data source error: " + d.Hata : "Data source empty";
            int n = t.Satirlar.Count;
            if (n == 0) return "Data source empty";
            // A stored row past the end is clamped before use, and a missing one counts as 0.
            int i = Math.Clamp(d.Sira.GetValueOrDefault(t.Ad), 0, n - 1);
            switch (islem)
            {
                case "next":
                    // At the last row, next wraps when Dongu is set; otherwise it stays and stops
                    // auto-advance. Previous at the first row wraps or stays.
                    if (i + 1 < n) i++;
                    else if (v.Dongu) i = 0;
                    else VeriOtoDurdur(d, t.Ad);
                    break;
                case "previous":
                    if (i > 0) i--;
                    else if (v.Dongu) i = n - 1;
                    break;
                case "select":
                    i = Math.Clamp(sabit ?? 0, 0, n - 1);
                    break;
                // Auto-advance operations keep the row, but mappings are still reapplied below.
                case "play" or "autoon":
                    VeriOtoBaslat(d, t.Ad);
                    break;
                case "autooff" or "pause":
                    VeriOtoDurdur(d, t.Ad);
                    break;
                case "autotoggle" or "playpause":
                    if (d.Oto.ContainsKey(t.Ad)) VeriOtoDurdur(d, t.Ad);
                    else VeriOtoBaslat(d, t.Ad);
                    break;
            }
            d.Sira[t.Ad] = i;
            // Mappings are reapplied under Kilit after every successful operation.
            await VeriUygulaAsync(d);
            return null;
        }
        finally { d.Kilit.Release(); }
    }

    private void VeriOtoBaslat(VeriDurumu d, string tablo)
    {
        VeriOtoDurdur(d, tablo);
        // Linked to Kapat, so resetting the source also stops its auto loops.
        var t = CancellationTokenSource.CreateLinkedTokenSource(d.Kapat.Token);
        d.Oto[tablo] = t;
        _ = VeriOtoAsync(d, tablo, t.Token);
    }

    private static void VeriOtoDurdur(VeriDurumu d, string tablo)
    { if (d.Oto.Remove(tablo, out var t)) t.Cancel(); }

    private async Task VeriOtoAsync(VeriDurumu d, string tablo, CancellationToken t)
    {
        try
        {
            while (!t.IsCancellationRequested)
            {
                // Her turda güncel aralık okunur; çalışan döngü bayat aralık kullanmaz.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, VeriTanimi(d.Tanim.Ad)?.AralikSn ?? d.Tanim.AralikSn)), t);
                // Each tick goes through VeriKaynagiAsync, taking Kilit and stopping itself at the
                // end of a non-wrapping table; a returned error text is ignored. The interval is
                // at least one second.
                await VeriKaynagiAsync("next", d.Tanim.Ad + "," + tablo);
            }
        }
        catch (OperationCanceledException) { }
    }

    // Kaynağın eşlemelerini etkin satırla yeniden uygular.
    public async Task VeriEslemeleriniUygulaAsync(string ad)
    {
        var v = VeriTanimi(ad);
        if (v == null) return;
        var d = await VeriHazirAsync(v);
        await VeriUygulaAsync(d);
    }

    // Kaynağın kendi aktif satırı; kaynak ya da tablo yoksa -1.
    public int VeriSirasi(string ad)
    {
        // Uses the default table; returns 0 when the table has no saved row yet.
        if (!_veri.TryGetValue(ad, out var d)) return -1;
        var t = VeriTablo(d, null);
        return t == null ? -1 : d.Sira.GetValueOrDefault(t.Ad);
    }

    // Silinen veya değişen kaynak bayat durumla yeniden açılmaz.
    public void VeriKaynagiSifirla(string ad)
    {
        // Cancels the read, the refresh loop and the auto loops; the next access creates a fresh
        // entry.
        if (!_veri.Remove(ad, out var d)) return;
        d.Kapat.Cancel();
        foreach (var oto in d.Oto.Values) oto.Cancel();
        d.Oto.Clear();
    }

    // Yeni kaynak tanımlarını çalışma zamanına uygular.
    public void VeriTanimlariniUygula(List<VeriKaynagi> yeni)
    {
        // Otomatik ilerlemesi kapatılan kaynakların çalışan döngüleri durdurulur.
        var otoIlerleyenler = Ayarlar.VeriKaynaklari.Where(x => x.OtoIlerle).Select(x => x.Ad).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The set of previously auto-advancing names must be taken before this assignment replaces
        // the definitions.
        Ayarlar.VeriKaynaklari = yeni;
        foreach (var ad in _veri.Keys.ToList())
        {
            var eski = _veri[ad];
            var hedef = VeriTanimi(ad);
            // An entry is reset when its definition is gone or its read signature changed. If only
            // auto-advance was turned off, its loops stop but the loaded data stays.
            if (hedef == null || VeriKaynaklari.OkumaImzasi(hedef) != VeriKaynaklari.OkumaImzasi(eski.Tanim))
                VeriKaynagiSifirla(ad);
            else if (!hedef.OtoIlerle && otoIlerleyenler.Contains(ad))
                foreach (var tablo in eski.Oto.Keys.ToList()) VeriOtoDurdur(eski, tablo);
        }
        VeriKaynaklariBaslat();
    }
}
