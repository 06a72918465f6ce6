/*
 * Handles the mixer's bus faders and master routing, solos, per-input effect slots, event
 * triggers, MultiCorder recording, and HTML title templates with their fields, presets, colours
 * and countdowns. Most public methods first change the in-memory model and then send engine
 * commands through K, or a script through Js, which wraps it in a CALL to the input's layer.
 * Triggers from playback position, audio level and countdowns all end in Calistir, which runs the
 * trigger's function after its delay on the synchronization context current at the call.
 * SayacYokla polls the running countdowns and re-sends the field text only when it changed, and
 * GeriSayimTetikleri fires the countdown triggers from the before and after values.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using CynoBex.Core.Api;
using CynoBex.Core.Engine;

namespace CynoBex.Core.Mixer;

public sealed partial class MixerMotoru : IDisposable
{
    /// <summary>Bir bus'ta fader/mute/master/solo'yu değiştirir.</summary>
    public async Task BusAsync(char h, string islem, int? deger = null, int fadeMs = 0)
    {
        // The letter is upper-cased so that 'm' and 'a' match the master and the bus letters.
        h = char.ToUpperInvariant(h);
        // M (değer verilmeyen API çağrısı) master'dır: sesi açılıp kapatılır.
        if (h == 'M' && islem is "degis" or "ac" or "kapa") { await MasterAcKapatAsync(islem == "degis" ? null : islem == "ac"); return; }
        // An unknown bus letter or a disabled bus makes the whole call a silent no-op.
        var b = Buslar.FirstOrDefault(x => x.Harf == h);
        if (b is null || !BusEtkin(h)) return;
        var kanal = CynoBex.Core.Engine.MotorSunucusu.BusKanali(h);
        switch (islem)
        {
            // A missing value means full level, and out-of-range values are clamped: 150 becomes
            // 100 and -5 becomes 0.
            case "ses": b.Ses = Math.Clamp(deger ?? 100, 0, 100); break;
            case "ac": b.Acik = true; break;
            case "kapa": b.Acik = false; break;
            case "degis": b.Acik = !b.Acik; break;
            // A null value counts as "on" here because null != 0 is true, so "mastera" without a
            // value enables the copy to master. "solo" below works the same way.
            case "mastera": b.MasteraGonder = deger != 0; break;
            case "masteradegis": b.MasteraGonder = !b.MasteraGonder; break;
            case "solo": b.Solo = deger != 0; break;
            case "solodegis": b.Solo = !b.Solo; break;
        }
        // The fader is re-sent after every operation, even an unrecognised one, and a closed bus
        // is sent at level 0.
        await K($"MIXER {kanal} MASTERVOLUME {S(b.Acik ? FaderGenligi(b.Ses) : 0)} {Kare(fadeMs)}");
        // Headphones are refreshed when this call changed a solo or when any solo is already
        // active.
        if (islem == "solo" || islem == "solodegis" || SoloVar) await KulaklikYenileAsync(zorla: false);
        // Master'a kopya aç/kapa: bus kanalı 1. kanaldaki bus katmanına yönlendirilir.
        var busCikis = $"1-{700 + (h - 'A')}";
        // The master copy lives on channel 1 at layer 700 plus the bus index, so bus 'C' uses
        // 1-702.
        if (b.MasteraGonder)
        {
            // _busMasterKatmani records which buses already have their route layer, so FILL and
            // PLAY are issued only once per bus. FILL 0 0 0 0 shrinks the routed picture to zero
            // size.
            if (!_busMasterKatmani.Contains(h))
            {
                await K($"MIXER {busCikis} FILL 0 0 0 0");
                await K($"PLAY {busCikis} route://{kanal}");
                _busMasterKatmani.Add(h);
            }
            // The copy's volume follows the same fader and open state as the bus itself.
            await K($"MIXER {busCikis} VOLUME {S(b.Acik ? FaderGenligi(b.Ses) : 0)} {Kare(fadeMs)}".TrimEnd());
        }
        else if (_busMasterKatmani.Remove(h))
            await K($"CLEAR {busCikis}");
        await KarisimSesleriAsync(h);
    }


    /// <summary>Bir girdinin solosunu açar, kapatır ya da değiştirir.</summary>
    public async Task SoloAsync(Girdi g, bool? ac = null)
    {
        // A null argument toggles the current solo.
        g.Solo = ac ?? !g.Solo;
        await KulaklikYenileAsync(zorla: false);
    }

    /// <summary>Bütün girdi + bus sololarını kapat.</summary>
    public async Task TumSololariKapatAsync()
    {
        // Every input and bus solo is cleared first, then the headphones are refreshed once.
        foreach (var g in Girdiler) g.Solo = false;
        foreach (var b in Buslar) b.Solo = false;
        await KulaklikYenileAsync(zorla: false);
    }

    /// <summary>
    /// Only effect slots that are switched on and not Kirpili contribute.
    /// </summary>
    public double[] EtkinEfektler(Girdi g) => EfektDizisi(
        g.Gorunum, g.EfektYuvalari.Where(y => y.Acik && !y.Kirpili));

    /// <summary>
    /// Builds the 11-value effect vector: blur, sharpen, glow, shadow (four values), vignette,
    /// sepia, pixelate and negative. It starts from a copy of the view's own array, so that array
    /// is not modified.
    /// </summary>
    public static double[] EfektDizisi(Gorunum? r, IEnumerable<EfektYuvasi> efektler)
    {
        // With no view, all values start at zero. A shorter array is padded to 11 and a longer one
        // keeps its extra entries.
        var d = r is null ? new double[11] : (double[])r.Efektler.Clone();
        if (d.Length < 11) Array.Resize(ref d, 11);
        foreach (var y in efektler)
        {
            // Strength is clamped to 0–1 and then scaled per effect. For example, GaussianBlur at
            // 0.5 gives 50 and Pixelate at 0.5 gives 32. Math.Max keeps the strongest value when
            // several slots set the same effect.
            var k = Math.Clamp(y.Guc, 0, 1);
            switch (y.NormalAd)
            {
                case "GaussianBlur": d[0] = Math.Max(d[0], 100 * k); break;
                case "Sharpen": d[1] = Math.Max(d[1], 2 * k); break;
                case "Glow": d[2] = Math.Max(d[2], k); break;
                // Shadow overwrites its four values instead of taking a maximum, so the last
                // Shadow slot in the sequence wins.
                case "Shadow": d[3] = y.P1; d[4] = y.P2; d[5] = y.P3; d[6] = k; break;
                case "Vignette": d[7] = Math.Max(d[7], k); break;
                case "Sepia": d[8] = Math.Max(d[8], k); break;
                case "Pixelate": d[9] = Math.Max(d[9], 64 * k); break;
                case "Negative": d[10] = Math.Max(d[10], k); break;
            }
        }
        // A Keskin view always gets a sharpen of at least 0.5.
        if (r?.Keskin == true) d[1] = Math.Max(d[1], 0.5);
        return d;
    }

    /// <summary>Girdinin aktif LUT efekti (dosya adı, güç).</summary>
    public static (string Dosya, double Guc) LutEfekti(Girdi g)
    {
        // Only the first enabled, non-Kirpili LUT slot whose file exists on disk is used. With
        // none, the result is ("", 0).
        var y = g.EfektYuvalari.FirstOrDefault(y => y.Acik && y.NormalAd == "LUT" && !y.Kirpili && File.Exists(y.Dosya));
        return y is null ? ("", 0) : (y.Dosya, Math.Clamp(y.Guc, 0, 1));
    }

    /// <summary>1-4 numaralı efekt yuvası: eksik yuvalar varsayılan efekt adlarıyla kapalı eklenir; aç/kapa ve güç uygulanır.</summary>
    public async Task EfektAsync(Girdi g, int n, bool? ac, double? guc = null)
    {
        // Only slots 1 to 4 exist, and other numbers are ignored.
        if (n is < 1 or > 4) return;
        // Slots with an empty name are dropped before counting, so they never occupy a position.
        g.EfektYuvalari.RemoveAll(x => x.Ad.Length == 0);
        string[] efektAdlari = { "GaussianBlur", "Sharpen", "Glow", "Vignette" };
        // Missing slots are filled in with the default name for their position and left off. For
        // example, n = 3 with one existing slot adds Sharpen and Glow.
        while (g.EfektYuvalari.Count < n)
        {
            var yeni = EfektYuvasi.Yeni(efektAdlari[g.EfektYuvalari.Count]);
            yeni.Acik = false;
            g.EfektYuvalari.Add(yeni);
        }
        var y = g.EfektYuvalari[n - 1];
        // With neither ac nor guc, the slot is toggled. With only guc, the on/off state stays as
        // it is.
        if (ac is not null || guc is null) y.Acik = ac ?? !y.Acik;
        if (guc is not null) y.Guc = guc.Value;
        await EfektleriUygulaAsync(g);
    }

    /// <summary>
    /// Layers are applied before the view is refreshed.
    /// </summary>
    public async Task EfektleriUygulaAsync(Girdi g)
    {
        await KatmanlariUygulaAsync(g);
        await GorunumYenileAsync(g);
    }

    /// <summary>Girdi üzerindeki olay için tanımlı tetikleyicileri çalıştırır.</summary>
    public void Tetikle(Girdi? g, string olay)
    {
        // A null input does nothing. The matching triggers are copied with ToList before any of
        // them runs.
        if (g is null) return;
        foreach (var t in g.Tetikleyiciler.Where(t => t.Olay.Equals(olay, StringComparison.OrdinalIgnoreCase)).ToList())
            Calistir(g, t);
    }

    internal void Calistir(Girdi g, Tetikleyici t)
    {
        var arg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // "Preview" and "Output" resolve to the current preview or program input number, "None" to
        // no input, and any other value is passed through as written.
        var input = t.Girdi.Equals("Preview", StringComparison.OrdinalIgnoreCase) ? Durum.Onizleme?.Numara.ToString() ?? ""
                  : t.Girdi.Equals("Output", StringComparison.OrdinalIgnoreCase) ? Durum.Program?.Numara.ToString() ?? ""
                  : t.Girdi.Equals("None", StringComparison.OrdinalIgnoreCase) ? "" : t.Girdi;
        if (input.Length > 0) arg["input"] = input;
        if (t.Deger.Length > 0) arg["value"] = t.Deger;
        arg["duration"] = t.SureMs.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Mix is stored 1-based and sent 0-based. Mix 1 or less sends no mix argument.
        if (t.Mix > 1) arg["mix"] = (t.Mix - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Fire-and-forget: a negative delay is treated as zero, and the function runs in a
        // continuation on the synchronization context captured here.
        _ = Task.Delay(Math.Max(0, t.GecikmeMs)).ContinueWith(async _ =>
        {
            // The remote-loaded flag is set just before the call, so the function router sees this
            // trigger's value.
            FonksiyonYonlendirici.Uzaktan.Value = t.UzaktanYuklendi;
            var hata = await FonksiyonYonlendirici.CalistirAsync(this, t.Fonksiyon, arg);
            // A null result from the router is logged as OK.
            Gunluk.Yaz($"Tetikleyici {g.Baslik} {t.Olay} → {t.Fonksiyon}: {hata ?? "OK"}");
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Oynatma konumuna ve ses seviyesine bağlı tetikleyiciler.</summary>
    private void SurekliTetikler(Girdi g, double oncekiMs)
    {
        if (g.Tetikleyiciler.Count == 0) return;
        foreach (var t in g.Tetikleyiciler)
        {
            switch (t.Olay)
            {
                case "OnPlaybackTime":
                case "OnPlaybackRemaining":
                    if (!g.Oynuyor || g.SureMs <= 0) continue;
                    // OnPlaybackTime counts from the start and OnPlaybackRemaining from the end.
                    // With a 60000 ms clip and ZamanSn 10, the target is 10000 or 50000 ms.
                    var hedef = t.Olay == "OnPlaybackTime" ? t.ZamanSn * 1000.0 : g.SureMs - t.ZamanSn * 1000.0;
                    if (g.KonumMs < oncekiMs) t.SonTetikMs = -1;   // klip başa döndü → tekrar kullanılabilir
                    // The trigger fires once, when the position crosses the target between two
                    // polls (for example 49900 → 50040). It re-arms only after SonTikMs is reset
                    // to -1.
                    if (oncekiMs < hedef && g.KonumMs >= hedef && t.SonTetikMs < 0)
                    {
                        t.SonTetikMs = g.KonumMs;
                        Calistir(g, t);
                    }
                    break;
                case "OnAudioMeterDB6" or "OnAudioMeterDB12" or "OnAudioMeterDB18":
                    // The suffix after "OnAudioMeterDB" is the dB amount. For example, 6 gives a
                    // threshold of 10^(-6/20) ≈ 0.501 on the louder channel.
                    var esik = Math.Pow(10, -int.Parse(t.Olay[14..]) / 20.0);   // dB farkından tepe eşik
                    // _sesTetikZamani limits each level trigger to one run per second.
                    if (Math.Max(g.SeviyeSol, g.SeviyeSag) >= esik &&
                        (!_sesTetikZamani.TryGetValue(t, out var son) || DateTime.UtcNow - son > TimeSpan.FromSeconds(1)))
                    {
                        _sesTetikZamani[t] = DateTime.UtcNow;
                        Calistir(g, t);
                    }
                    break;
            }
        }
    }

    /// <summary>İşaretli girdileri ayrı motor kanallarına yönlendirip her birini ayrı dosyaya kaydeder.</summary>
    public async Task MultiCorderAsync(bool? ac = null)
    {
        // A null argument toggles. Asking for the current state returns without doing anything.
        var hedef = ac ?? !Durum.MultiCorder;
        if (hedef == Durum.MultiCorder) return;
        if (!hedef)
        {
            // Stopping removes the recording consumer and clears the layers on every channel that
            // started successfully.
            foreach (var (_, k) in _multiCorderKanal)
            { await K($"REMOVE {k}-{CikisKayit}"); await K($"CLEAR {k}"); }
            _multiCorderKanal.Clear();
            Durum.MultiCorder = false;
            return;
        }
        // At most eight inputs are recorded, one engine channel each, starting at AynaKanalTaban.
        var secilenler = Girdiler.Where(x => x.MultiCorder).Take(8).ToList();
        // With no inputs marked, an error is raised and the state stays off.
        if (secilenler.Count == 0) { Hata?.Invoke(Dil.T("m_multicorder_yok")); return; }
        // Each MultiCorder setting falls back to the general recording setting when empty or zero.
        // Audio bitrate defaults to 192 kbps.
        var klasor = string.IsNullOrWhiteSpace(Ayarlar.McKlasor) ? Ayarlar.KayitKlasoru : Ayarlar.McKlasor;
        Directory.CreateDirectory(klasor);
        var kodlayici = string.IsNullOrWhiteSpace(Ayarlar.McKodlayici) ? Ayarlar.KayitKodlayici : Ayarlar.McKodlayici;
        var cozunurluk = string.IsNullOrWhiteSpace(Ayarlar.McCozunurluk) ? Ayarlar.KayitCozunurluk : Ayarlar.McCozunurluk;
        var mbps = Ayarlar.McBitrateMbps > 0 ? Ayarlar.McBitrateMbps : Ayarlar.KayitBitrateMbps;
        var sesKbps = Ayarlar.McSesKbps > 0 ? Ayarlar.McSesKbps : 192;
        var kanal = AynaKanalTaban;
        // Channels used as mix-minus mirrors are skipped when choosing recording channels.
        var aynalar = MixMinusKanallari().ToHashSet();
        foreach (var g in secilenler)
        {
            while (aynalar.Contains(kanal)) kanal++;                                     // mix-minus aynası olan kanalları atla
            // Recording channels must stay within eight channels from AynaKanalTaban. Skipped
            // mirrors can use up this window, and then the remaining inputs are logged and not
            // recorded.
            if (kanal >= AynaKanalTaban + 8) { Gunluk.Yaz("MultiCorder: boş motor kanalı kalmadı, " + g.Baslik + " kaydedilmedi"); break; }
            // The file name is the input title plus the local time, with characters that are
            // invalid in file names replaced by '-'.
            var dosya = $"{g.Baslik} - {DateTime.Now:dd MMMM yyyy - HH-mm-ss}";
            foreach (var c in Path.GetInvalidFileNameChars()) dosya = dosya.Replace(c, '-');
            var (komut, _) = KayitKomutu($"{kanal}-{CikisKayit}", dosya, Ayarlar.McBicim, kodlayici, mbps, klasor, Ayarlar.McBolDakika, Ayarlar.McKareHizi, cozunurluk, sesKbps, 0, Ayarlar.McParcali);
            // Layer 10 carries the input's route at volume 0. Layer 11 routes channel 3 at the
            // input's layer, shrunk to zero size.
            await K($"PLAY {kanal}-10 {Rota(g)}");
            await K($"PLAY {kanal}-11 route://3-{g.Katman}");
            await K($"MIXER {kanal}-11 FILL 0 0 0 0");
            await K($"MIXER {kanal}-10 VOLUME 0");
            // Only inputs whose record command succeeded are remembered, so stopping removes only
            // those, and a failed channel is cleared at once; the state is on if any one started.
            if (await KB(komut, "MultiCorder " + g.Baslik))
                _multiCorderKanal[g.Anahtar] = kanal;
            else await K($"CLEAR {kanal}");
            // The channel number advances even after a failed start, so the next input never
            // reuses it.
            kanal++;
        }
        Durum.MultiCorder = _multiCorderKanal.Count > 0;
    }

    // ===================================================== BAŞLIK ŞABLONU

    /// <summary>Başlık şablonlarının klasörü.</summary>
    public static string BaslikKlasoru => Path.Combine(AppContext.BaseDirectory, "Basliklar");

    /// <summary>Klasördeki HTML şablonları + &lt;title&gt; adı.</summary>
    public static IEnumerable<(string Dosya, string Ad)> Sablonlar()
    {
        // A missing template folder yields an empty sequence.
        if (!Directory.Exists(BaslikKlasoru))
            return Enumerable.Empty<(string, string)>();
        // Each file is read when the sequence is enumerated. A template without a <title> gets an
        // empty name.
        return Directory.EnumerateFiles(BaslikKlasoru, "*.html").Select(f => (f,
                System.Text.RegularExpressions.Regex.Match(File.ReadAllText(f), "<title>(.*?)</title>").Groups[1].Value));
    }

    /// <summary>Ad veya dosya yolu → şablon dosyası. (gtzip/xaml için null.)</summary>
    public static string? SablonYolu(string ad)
    {
        // .gtzip and .xaml templates are not HTML and resolve to null.
        if (ad.EndsWith(".gtzip", StringComparison.OrdinalIgnoreCase) || ad.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)) return null;
        if (File.Exists(ad) && ad.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) return ad;   // tam yol de yeter
        // A bare name gets ".html" appended unless it already ends in lower-case ".html", and is
        // looked up inside BaslikKlasoru.
        var yol = Path.Combine(BaslikKlasoru, ad.EndsWith(".html") ? ad : ad + ".html");
        return File.Exists(yol) ? yol : null;
    }

    /// <summary>Şablondaki data-alan öğelerini okur; adı .Source ile biten alan ya da <c>&lt;img&gt;</c> etiketi görsel alanıdır.</summary>
    public static List<BaslikAlani> AlanlariOku(string sablon)
    {
        // The regex captures the tag name, the data-alan value, and the text up to the next '<' as
        // the default value.
        var html = File.ReadAllText(sablon);
        var alanlar = new List<BaslikAlani>();
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(html,
            "<(\\w+)[^>]*data-alan=\"([^\"]+)\"[^>]*>([^<]*)"))
        {
            // A field is an image field if its tag is <img> or its name ends in ".Source". Image
            // fields start with an empty value.
            var gorsel = m.Groups[1].Value.Equals("img", StringComparison.OrdinalIgnoreCase) || m.Groups[2].Value.EndsWith(".Source");
            alanlar.Add(new BaslikAlani { Ad = System.Net.WebUtility.HtmlDecode(m.Groups[2].Value), Gorsel = gorsel,
                Deger = gorsel ? "" : System.Net.WebUtility.HtmlDecode(m.Groups[3].Value.Trim()) });
        }
        // Meta etiketinde sıra verilmişse alanlar o sıraya dizilir.
        var sira = System.Text.RegularExpressions.Regex.Match(html, "<meta name=\"selvabex-alan-sirasi\" content=\"([^\"]*)\"");
        // Fields named in the meta list come first in that order. Unlisted fields sort at
        // int.MaxValue, and because OrderBy is stable they keep their document order after the
        // listed ones.
        if (sira.Success)
        {
            var adlar = System.Net.WebUtility.HtmlDecode(sira.Groups[1].Value).Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
            alanlar = alanlar.OrderBy(a => { var i = adlar.IndexOf(a.Ad); return i < 0 ? int.MaxValue : i; }).ToList();
        }
        return alanlar;
    }

    /// <summary>
    /// Produces a single-quoted JS string. Backslashes are escaped first so the later escapes are
    /// not doubled, CR is dropped and LF becomes \n. For example, a'b becomes 'a\'b'.
    /// </summary>
    private static string JsMetin(string s) =>
        "'" + s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "\\n") + "'";

    private Task<string> Js(Girdi g, string js) => K("CALL " + SrcL(g) + " " + Amcp.Tirnak(js));

    /// <summary>
    /// A name search looks through all fields regardless of kind. An index counts only fields of
    /// the requested kind and returns null when out of range. With neither, the first field of that
    /// kind is returned.
    /// </summary>
    private BaslikAlani? Alan(Girdi g, string ad, int? index, bool gorsel)
    {
        var alanlar = g.Alanlar.Where(a => a.Gorsel == gorsel).ToList();
        if (!string.IsNullOrEmpty(ad))
            return g.Alanlar.FirstOrDefault(a => a.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase));
        if (index is { } i) return i < 0 || i >= alanlar.Count ? null : alanlar[i];
        return alanlar.FirstOrDefault();
    }

    /// <summary>Girdinin o anki alan değerlerini önayar olarak kaydeder.</summary>
    public int BaslikPresetiKaydet(Girdi g)
    {
        // Stores a name-to-value snapshot of every field and makes it the current preset,
        // returning its index.
        g.BaslikPresetleri.Add(g.Alanlar.ToDictionary(a => a.Ad, a => a.Deger));
        g.BaslikPresetSirasi = g.BaslikPresetleri.Count - 1;
        return g.BaslikPresetSirasi;
    }

    /// <summary>Önayarı yükler: değerler tüm alanlara yazılır.</summary>
    public async Task<string?> BaslikPresetiSecAsync(Girdi g, int sira)
    {
        // Errors come back as strings, and null means success.
        if (g.BaslikPresetleri.Count == 0) return "No title presets";
        if (sira < 0 || sira >= g.BaslikPresetleri.Count) return "Invalid preset";
        g.BaslikPresetSirasi = sira;
        foreach (var (ad, deger) in g.BaslikPresetleri[sira])
        {
            var alan = g.Alanlar.FirstOrDefault(x => x.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase));
            // Preset names with no matching field in the current template are skipped. Image
            // fields go through GorselAsync so paths become URLs.
            if (alan is null) continue;
            if (alan.Gorsel) await GorselAsync(g, alan.Ad, null, deger);
            else await MetinAsync(g, alan.Ad, null, deger);
        }
        return null;
    }

    /// <summary>Önayarı birer kaydırır (+1 / −1), liste sonunda başa sarar.</summary>
    public Task<string?> BaslikPresetiKaydirAsync(Girdi g, int yon)
    {
        int n = g.BaslikPresetleri.Count;
        if (n == 0) return Task.FromResult<string?>("No title presets");
        // Wraps around the list. With 3 presets and none selected, +1 gives 0 and -1 gives 2. From
        // 2, +1 gives (2+1+3)%3 = 0.
        int i = ((g.BaslikPresetSirasi < 0 ? (yon > 0 ? -1 : 0) : g.BaslikPresetSirasi) + yon + n) % n;
        return BaslikPresetiSecAsync(g, i);
    }

    public async Task<string?> MetinAsync(Girdi g, string ad, int? index, string deger)
    {
        var a = Alan(g, ad, index, false);
        if (a is null) return "Field not found";
        a.Deger = deger;
        // The model value is updated before the script is sent.
        await Js(g, $"selvabexSet({JsMetin(a.Ad)},{JsMetin(deger)})");
        return null;
    }

    public async Task<string?> GorselAsync(Girdi g, string ad, int? index, string dosya)
    {
        var a = Alan(g, ad, index, true);
        if (a is null) return "Field not found";
        a.Deger = dosya;
        var adres = string.IsNullOrEmpty(dosya) ? "" : dosya.Contains("://") ? dosya : "file:///" + dosya.Replace('\\', '/');
        await Js(g, $"selvabexSet({JsMetin(a.Ad)},{JsMetin(adres)})");
        return null;
    }

    public async Task<string?> AlanGorunurAsync(Girdi g, string ad, int? index, bool gorsel, bool? acik)
    {
        var a = Alan(g, ad, index, gorsel);
        if (a is null) return "Field not found";
        // A null argument toggles visibility.
        a.Gorunur = acik ?? !a.Gorunur;
        await Js(g, $"selvabexGorunur({JsMetin(a.Ad)},{(a.Gorunur ? "true" : "false")})");
        return null;
    }

    /// <summary>Alan bulunursa o alanın rengi, bulunmazsa zemin rengi değiştirilir.</summary>
    public async Task<string?> AlanRengiAsync(Girdi g, string ad, int? index, string renk)
    {
        // Text fields are tried first, then image fields. With an empty name and no index, this
        // returns the first field of either kind, so the background is coloured only when no field
        // matches.
        var a = Alan(g, ad, index, false) ?? Alan(g, ad, index, true);
        var css = HtmlRengi(renk);
        if (a is null) await Js(g, $"selvabexZemin({JsMetin(css)},{JsMetin(ad ?? "")})");
        else await Js(g, $"selvabexRenk({JsMetin(a.Ad)},{JsMetin(css)})");
        return null;
    }

    /// <summary>"#AARRGGBB" → CSS rgba(); diğer değerler "#" önekiyle döner.</summary>
    public static string HtmlRengi(string r)
    {
        // An 8-digit value is read as ARGB. For example, "#80FF0000" gives rgba(255,0,0,0.502).
        // Any other length is returned with a '#' prefix, so "FF0000" becomes "#FF0000".
        var hex = r.Trim().TrimStart('#');
        if (hex.Length == 8)
        {
            var alfa = Convert.ToInt32(hex.Substring(0, 2), 16);
            return $"rgba({Convert.ToInt32(hex.Substring(2, 2), 16)},{Convert.ToInt32(hex.Substring(4, 2), 16)},{Convert.ToInt32(hex.Substring(6, 2), 16)},{(alfa / 255.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)})";
        }
        return "#" + hex;
    }

    /// <summary>Kayan yazı hızı (0–1000).</summary>
    public Task KayanHizAsync(Girdi g, int hiz) =>
        Js(g, $"selvabexKayanHiz({Math.Clamp(hiz, 0, 1000)})");

    /// <summary>Girdinin başlık animasyonunu oynatır.</summary>
    public Task BaslikAnimasyonuAsync(Girdi g, string ad) =>
        Js(g, "selvabexAnimasyon(" + JsMetin(ad) + ")");

    /// <summary>Adı "Time" ile başlayan ya da "{0:" içeren metin alanı; yoksa ilk metin alanı.</summary>
    private BaslikAlani? SayacAlani(Girdi g) =>
        g.Alanlar.FirstOrDefault(a => !a.Gorsel && a.Ad == g.Sayac.Alan)
        ?? g.Alanlar.FirstOrDefault(a => !a.Gorsel && (a.Ad.StartsWith("Time", StringComparison.OrdinalIgnoreCase) || a.Deger.Contains("{0:")))
        ?? g.Alanlar.FirstOrDefault(a => !a.Gorsel);

    /// <summary>Geri sayım denetimi: set (süre) | change (süre + başlangıca dön) | start | pause | suspend | stop | adjust (±sn).</summary>
    public async Task<string?> GeriSayimAsync(Girdi g, string islem, string deger)
    {
        var s = g.Sayac;
        var alan = SayacAlani(g);
        if (alan is null) return "No countdown field";
        // The chosen field is remembered in the counter, so later lookups prefer it.
        s.Alan = alan.Ad;
        s.Tik();                                        //kalan değer güncel olsun diye önce işle
        switch (islem)
        {
            // "set" keeps the remaining time of a running counter and returns before pushing text
            // or marking the counter used.
            case "set":
                s.Sure = GeriSayimSuresi(deger);
                if (!s.Calisiyor) s.Kalan = s.Sure;
                return null;
            case "change":
                s.Sure = GeriSayimSuresi(deger);
                s.Kalan = s.Sure;                       //kalanı yeni süreye döndür
                s.Kullanildi = true;
                break;
            case "start":
                // Starting an expired counter reloads the full duration. SonTik is reset so that
                // idle time is not subtracted.
                if (!s.Calisiyor) { if (s.Kalan <= TimeSpan.Zero) s.Kalan = s.Sure; s.Calisiyor = true; s.SonTik = DateTime.Now; }
                s.Kullanildi = true;
                break;
            case "pause":
                // "pause" toggles: a running counter freezes, and a frozen one resumes from its
                // remaining time.
                if (s.Calisiyor) s.Calisiyor = false;       //geçerli değeri dondur
                else { if (s.Kalan <= TimeSpan.Zero) s.Kalan = s.Sure; s.Calisiyor = true; s.SonTik = DateTime.Now; }   //dondurulmuş — kaldığı yerden devam
                s.Kullanildi = true;
                break;
            // "suspend" stops without resetting and without marking the counter used.
            case "suspend":
                s.Calisiyor = false;                        //durur, başa dönmez
                break;
            case "stop":
                s.Calisiyor = false;                        //durdur ve sıfırla
                s.Kalan = TimeSpan.Zero;
                s.Kullanildi = true;
                break;
            case "adjust":                              //±n saniye; alt sınır 0, süreyi geçmez
                // An unparsable step counts as 0. With 30 s left of 60, +45 is capped at 60 and
                // -40 floors at 0. A zero duration removes the upper cap.
                var adim = double.TryParse(deger, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n) ? n : 0;
                var hedef = s.Kalan + TimeSpan.FromSeconds(adim);
                s.Kalan = hedef < TimeSpan.Zero ? TimeSpan.Zero : s.Sure > TimeSpan.Zero && hedef > s.Sure ? s.Sure : hedef;
                break;
        }
        // Every branch except "set" pushes the formatted text to the template.
        alan.Deger = s.Metin();
        await Js(g, $"selvabexSet({JsMetin(alan.Ad)},{JsMetin(alan.Deger)})");
        return null;
    }

    /// <summary>Çalışan geri sayımları ilgili alana yazar.</summary>
    private void SayacYokla()
    {
        // Only running counters are polled, over a snapshot of the list.
        foreach (var g in Girdiler.Where(x => x.Sayac.Calisiyor).ToList())
        {
            // The remaining time before Tik lets the triggers detect a boundary crossed in this
            // step.
            var onceKalanSn = g.Sayac.Kalan.TotalSeconds;
            g.Sayac.Tik();
            GeriSayimTetikleri(g, onceKalanSn);
            var alan = SayacAlani(g);
            if (alan is null) continue;
            var metin = g.Sayac.Metin();
            // Text is sent only when the formatted value changed.
            if (metin == alan.Deger) continue;              //değişmediyse tekrar gönderme
            alan.Deger = metin;
            // The script call is not awaited, so the loop moves on immediately.
            Js(g, $"selvabexSet({JsMetin(alan.Ad)},{JsMetin(metin)})");
        }
    }

    /// <summary>OnCountdownRemaining/OnCountdownTime sınır geçişinde, OnCountdownCompleted sayaç sıfıra inince tetiklenir.</summary>
    private void GeriSayimTetikleri(Girdi g, double onceKalanSn)
    {
        if (g.Tetikleyiciler.Count == 0) return;
        var k = g.Sayac.Kalan.TotalSeconds;
        var toplam = g.Sayac.Sure.TotalSeconds;
        // Completion fires once, on the step where the remaining time goes from above zero to zero
        // or below.
        if (onceKalanSn > 0 && k <= 0)
            Tetikle(g, "OnCountdownCompleted");
        foreach (var t in g.Tetikleyiciler.ToList())
        {
            // Remaining fires when the remaining time crosses ZamanSn downward (for example 10.2 →
            // 9.9 with ZamanSn 10). Time fires when elapsed time crosses ZamanSn: with a 60 s
            // total and ZamanSn 15, elapsed going from 14.8 to 15.1 fires it.
            if (t.Olay == "OnCountdownRemaining" && onceKalanSn > t.ZamanSn && k <= t.ZamanSn)
                Calistir(g, t);
            else if (t.Olay == "OnCountdownTime" && toplam - onceKalanSn < t.ZamanSn && toplam - k >= t.ZamanSn)
                Calistir(g, t);
        }
    }
}
