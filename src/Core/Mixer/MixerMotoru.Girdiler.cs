using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using CynoBex.Core.Engine;

namespace CynoBex.Core.Mixer;

/// <summary>
/// Mikser motoru: yönlendirme ve katman görünümü, girdi ekleme/kaldırma/taşıma, SRC ızgarası,
/// çıkış ve aygıt ayarları, ses aynası ve küçük yardımcılar.
/// </summary>
public sealed partial class MixerMotoru
{
    // Kanal 1 katmanları: 10 program, 11 geçiş, 12-19 overlay kenarlıkları, 21-28 overlaylar,
    // 30 stinger, 35 altyazı, 36 dublaj, 50 FTB, 700-706 bus→master, 1001+ girdi sesleri.
    private const int KatmanOverlayTaban = 20, KatmanStinger = 30, KatmanAltyazi = 35, KatmanDublaj = 36, KatmanFtb = 50;
    // Kanal 7'de hücreler 1-16, etiket sayfası 100; mix-minus kanalında talkback 999.
    private const int KatmanMultiViewBindirme = 100, KatmanTalkback = 999;
    // Tüketici portları (ADD/REMOVE kanal-port, INFO'da <port_N>).
    private const int CikisKayit = 700, CikisKayit2 = 710, CikisKayitWav = 711, CikisYayinTaban = 720,
        CikisTamEkran = 730, CikisTamEkran2 = 731, OnizlemeCikis = 750, OnizlemeCpuCikis = 751,
        CikisGirdiOnizleme = 752, CikisGirdiPiksel = 753, PortNdi = 760, PortOmt = 761, PortSrt = 762,
        PortBusSes = 770, PortKulaklikSes = 771, PortMasterSes = 772, CikisKonusma = 780;
    /// <summary>Ayna, kayıt ve girdi önizleme kanalları (25-32) buradan başlar.</summary>
    private const int AynaKanalTaban = 25;
    private const string MasterSesAdresi = "/channel/1/mixer/audio/volume";
    private static readonly Dictionary<char, string> BusSesAdresleri =
        "ABCDEFG".ToDictionary(h => h, h => $"/channel/{MotorSunucusu.BusKanali(h)}/mixer/audio/volume");

    private readonly Dispatcher _ui;
    private readonly DispatcherTimer _yoklama, _multiViewYenile;
    private bool _srtBekciCalisiyor, _multiViewKuruldu, _gpuOnizlemeKapali, _onizlemelerAcik, _animasyonVar, _tbarGecisVar;
    private int _gecisNo, _tbarBaslangic, _bekciSayac;
    private CancellationTokenSource? _ftbIptal;
    private System.Drawing.Rectangle _tamEkranSinir, _tamEkran2Sinir;
    private readonly Dictionary<int, Rect> _izgara = [];
    private readonly Dictionary<string, string> _renkUygulanan = [];

    public event Action? SonKapatilanDegisti;
    /// <summary>Geri getirilebilecek son kapatılan girdi.</summary>
    public Girdi? SonKapatilan { get; private set; }
    public int GirdiSayisi => Girdiler.Count;
    public Girdi ListedekiGirdi(int i) => Girdiler[i];
    private static Rect TamEkran => new(0, 0, 1, 1);
    private static string S(double d) => Engine.Amcp.Sayi(d);
    private static string DikdortgenMetni(Rect r) => $"{S(r.X)} {S(r.Y)} {S(r.Width)} {S(r.Height)}";
    /// <summary>Milisaniye → motor karesi (CALL IN/OUT).</summary>
    private int MsdenKare(double ms) => (int)Math.Round(Math.Max(0, ms) / 1000 * Motor.KareHizi);

    /// <summary>Geri sayım süresi: "hh:mm:ss" ya da saniye; okunamayan değer sıfır.</summary>
    private static TimeSpan GeriSayimSuresi(string? deger)
    {
        var s = (deger ?? "").Trim();
        if (s.Contains(':') && TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var t)) return t > TimeSpan.Zero ? t : TimeSpan.Zero;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var sn) && sn > 0 ? TimeSpan.FromSeconds(sn) : TimeSpan.Zero;
    }

    /// <summary>JSON'daki sayı ya da sayı metni; başka her şey null.</summary>
    internal static double? JsonSayi(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d) || v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            return double.IsFinite(d) ? d : null;
        return null;
    }

    /// <summary>Renk girdisi için motor rengi #AARRGGBB; #RRGGBB tam opak olur, adlar da okunur, okunamayan siyahtır.</summary>
    private static string RenkKodu(string renk)
    {
        var s = (renk ?? "").Trim().TrimStart('#');
        if (Regex.IsMatch(s, "^[0-9A-Fa-f]{6}$")) s = "FF" + s;
        else if (!Regex.IsMatch(s, "^[0-9A-Fa-f]{8}$"))
        {
            try
            {
                var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(renk!.Trim())!;
                s = $"{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
            }
            catch { s = "FF000000"; }
        }
        return "#" + s.ToUpperInvariant();
    }

    public void BilgiBildir(string m) => Bilgi?.Invoke(m);

    private void Log(string s)
    {
        YayinGunlugu.Add($"{DateTime.Now:HH:mm:ss}  {s}");
        while (YayinGunlugu.Count > 500) YayinGunlugu.RemoveAt(0);
        Gunluk.Yaz(s);
    }

    /// <summary>Aynı uyarı 30 sn içinde yeniden verilmez; o sürede null döner.</summary>
    private string? Uyari(string anahtar, string metin)
    {
        var simdi = DateTime.Now;
        if (_sonUyari.TryGetValue(anahtar, out var son) && (simdi - son).TotalSeconds < 30) return null;
        _sonUyari[anahtar] = simdi;
        return metin;
    }

    private IEnumerable<char> BusHarfleri => Buslar.Select(b => b.Harf);

    // ── Ses aynası ──
    // Programın girdi ses katmanlarına (1-1001 ve üstü) giden komutlar "{K}" kanallı şablon olarak
    // saklanır ve açık aynalara (konuşma aynası, konukların mix-minus kanalları) aynen uygulanır;
    // bir konuğun kendi girdisinin sesi onun mix-minus kanalına gitmez.
    private void SesAynala(string komut)
    {
        var m = Regex.Match(komut, @"^(PLAY|MIXER|CLEAR) 1-(\d{4,})(?: (.*))?$");
        if (!m.Success || !int.TryParse(m.Groups[2].Value, out int katman)) return;
        string geri = m.Groups[3].Value, fiil = m.Groups[1].Value;
        var sozcuk = geri.Split(' ');
        string tur = fiil != "MIXER" ? fiil : sozcuk[0] is "CHANNELVOLUME" or "AUDIOFX" && sozcuk.Length > 1 ? sozcuk[0] + " " + sozcuk[1] : sozcuk[0];
        var sablon = $"{fiil} {{K}}-{katman}{(geri.Length > 0 ? " " + geri : "")}";
        lock (_sesAynaKilit)
        {
            if (fiil == "CLEAR")
                foreach (var a in _pgmSesKomutlari.Keys.Where(a => a.StartsWith(katman + "|")).ToList()) _pgmSesKomutlari.Remove(a);
            else _pgmSesKomutlari[$"{katman}|{tur}"] = sablon;
            if (_konusmaAyna > 0) _ = K(sablon.Replace("{K}", _konusmaAyna.ToString()));
            foreach (var mm in _mixMinus.Where(x => SesKatmani(x.Girdi) != katman))
                _ = K(sablon.Replace("{K}", mm.Kanal.ToString()));
        }
    }

    private List<int> MixMinusKanallari()
    {
        lock (_sesAynaKilit) return _mixMinus.Select(x => x.Kanal).ToList();
    }

    // ── Yönlendirme ve katman görünümü ──

    private static Rect OverlayDolgu(OverlayKanali o, Girdi g) => o.Pip
        ? new Rect(o.PipX, o.PipY, o.PipZoomX > 0 ? o.PipZoomX : o.PipZoom, o.PipZoomY > 0 ? o.PipZoomY : o.PipZoom)
        : g.Gorunum.Dikdortgen();

    /// <summary>Katmana girdinin route'unu yükler; ek, PLAY'in sonuna eklenen geçiştir.</summary>
    private Task RouteYukleAsync(int kanal, int katman, Girdi g, string ek = "")
        => KB($"PLAY {kanal}-{katman} {Rota(g)} {ek}".TrimEnd(), g.Baslik);

    /// <summary>Girdinin görünümünü (konum, kırpma, alfa, döndürme, renk) bir katmana uygular.</summary>
    private Task KatmanGorunumuAsync(string L, Girdi g, Rect? dolgu = null, double opaklik = 1)
        => DurumUygulaAsync(L, new KatmanDurumu(dolgu ?? g.Gorunum.Dikdortgen(), TamEkran, opaklik, 0), g, 0, false, "linear");

    /// <summary>
    /// Katman durumunu gönderir: kesit girdinin kendi kırpmasının içinde, opaklık girdinin alfasıyla,
    /// döndürme girdinin döndürmesiyle birleşir; kare verilirse eğriyle geçer, ertele ise COMMIT'i bekler.
    /// Girdi yoksa katman renk ayarlarından da arındırılır.
    /// </summary>
    private async Task DurumUygulaAsync(string L, KatmanDurumu d, Girdi? g, int kare, bool ertele, string egri)
    {
        var r = g?.Gorunum;
        string son = (kare > 0 ? $" {kare} {egri}" : "") + (ertele ? " DEFER" : "");
        var f = d.Dolgu;
        // Ayna: negatif genişlikle yatay çevrilir.
        double x = f.X, w = f.Width;
        if (r?.Ayna == true) { x += w; w = -w; }
        await K($"MIXER {L} FILL {S(x)} {S(f.Y)} {S(w)} {S(f.Height)}{son}");
        double x1 = 0, y1 = 0, x2 = 1, y2 = 1;
        if (r is { KirpAcik: true }) (x1, y1, x2, y2) = (r.KirpX1, r.KirpY1, r.KirpX2, r.KirpY2);
        var k = d.Kesit;
        await K($"MIXER {L} CROP {S(x1 + (x2 - x1) * k.X)} {S(y1 + (y2 - y1) * k.Y)} {S(x1 + (x2 - x1) * k.Right)} {S(y1 + (y2 - y1) * k.Bottom)}{son}");
        await K($"MIXER {L} OPACITY {S(d.Opaklik * (r?.Alfa ?? 255) / 255)}{son}");
        await K($"MIXER {L} ROTATION {S(d.Dondurme + (r?.Dondurme ?? 0))}{son}");
        var p = r?.Perspektif();
        await K($"MIXER {L} PERSPECTIVE {(p == null ? "0 0 1 0 1 1 0 1" : string.Join(" ", p.Select(S)))}{son}");
        if (g != null) await RenkUygulaAsync(L, g, true);
        else if (_renkUygulanan.Remove(L))
        {
            await K($"MIXER {L} LUT NONE");
            await K($"MIXER {L} EFFECTS {string.Join(" ", new double[11].Select(S))} 0 linear");
            await K($"MIXER {L} CHROMA 0");
        }
    }

    /// <summary>
    /// Girdinin renk ayarlarını (renk düzeltme + LUT tek dosyada), chroma key'ini ve efektli ise
    /// efektlerini katmana uygular; katmanda zaten aynısı varsa bir şey göndermez.
    /// </summary>
    private async Task RenkUygulaAsync(string L, Girdi g, bool efektli)
    {
        var r = g.Gorunum;
        var (lutDosya, lutGuc) = LutEfekti(g);
        string lut = LutUretici.Dosya(r, lutDosya, lutGuc);
        string efekt = string.Join(" ", (efektli ? EtkinEfektler(g) : new double[11]).Select(S));
        string chroma = r.ChromaAcik
            ? $"1 {S(r.ChromaHue)} {S(r.ChromaGenislik)} 0 0 {S(r.ChromaYumusaklik)} {S(r.ChromaTasma)} 0.7 0"
            : "0";
        string imza = lut + "|" + efekt + "|" + chroma;
        if (_renkUygulanan.TryGetValue(L, out var eski) && eski == imza) return;
        _renkUygulanan[L] = imza;
        await K($"MIXER {L} LUT {(lut.Length == 0 ? "NONE" : Engine.Amcp.Yol(lut))}");
        await K($"MIXER {L} EFFECTS {efekt} 0 linear");
        await K($"MIXER {L} CHROMA {chroma}");
    }

    /// <summary>Görünüm değişince girdinin göründüğü her katmanı (program, önizleme, overlay, önizleme penceresi, katman olarak kullanan kompozitler) yeniler.</summary>
    public async Task GorunumYenileAsync(Girdi g)
    {
        if (ReferenceEquals(Durum.Program, g) && !_animasyonVar) await KatmanGorunumuAsync("1-10", g);
        if (ReferenceEquals(Durum.Onizleme, g)) await KatmanGorunumuAsync("2-10", g);
        foreach (var o in Overlayler)
        {
            string L = $"1-{KatmanOverlayTaban + o.Numara}";
            if (ReferenceEquals(o.Girdi, g))
            {
                await KatmanGorunumuAsync(L, g, o.Zoomlu ? TamEkran : OverlayDolgu(o, g), o.Alfa / 255);
                if (!o.Zoomlu) await OverlayEkleriAsync(o, L);
            }
            if (ReferenceEquals(o.OnizlemeGirdi, g)) await KatmanGorunumuAsync($"2-{KatmanOverlayTaban + o.Numara}", g, OverlayDolgu(o, g));
        }
        await GirdiOnizlemeGorunumuAsync(g);
        foreach (var u in KullananGirdiler(g)) await KatmanlariUygulaAsync(u);
    }

    /// <summary>Girdiyi katman ya da key kaynağı olarak kullanan diğer girdiler.</summary>
    private List<Girdi> KullananGirdiler(Girdi g) =>
        Girdiler.Where(u => u != g && (u.Gorunum.KeyFillGirdi == g.Anahtar || u.Katmanlar.Any(k => k.Acik && k.Girdi == g.Anahtar))).ToList();

    // ── SRC ızgarası ──
    // Kanal 3'te her girdi kendi katmanında durur; SRC önizlemesi onları kare bir ızgarada gösterir
    // ve arayüz kartları Hucre ile bu ızgaradan kesilir. Route'lar katmanın ham karesini alır.

    /// <summary>Girdileri sırasıyla ızgara hücrelerine yerleştirir; hücresi değişmeyen katmana komut gitmez.</summary>
    public async Task IzgaraAsync()
    {
        int n = Girdiler.Count, sutun = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(n)));
        foreach (var g in Girdiler.ToList())
        {
            int i = Girdiler.IndexOf(g);
            if (i < 0) continue;
            var h = new Rect(i % sutun / (double)sutun, i / sutun / (double)sutun, 1.0 / sutun, 1.0 / sutun);
            g.Hucre = h;
            if (_izgara.TryGetValue(g.Katman, out var eski) && eski == h) continue;
            _izgara[g.Katman] = h;
            await K($"MIXER {SrcL(g)} FILL {DikdortgenMetni(h)}");
        }
    }

    /// <summary>Izgarayı kapatır: hücre önbelleği bırakılır ve her hücre baştan gönderilir.</summary>
    private Task IzgaraKapatAsync()
    {
        _izgara.Clear();
        return IzgaraAsync();
    }

    // ── Girdi yaşamı ──

    private void Numarala()
    {
        for (int i = 0; i < Girdiler.Count; i++) Girdiler[i].Numara = i + 1;
    }

    private static string VarsayilanBaslik(GirdiTuru tur, string kaynak)
    {
        if (kaynak.Length == 0) return tur.ToString();
        var ad = Path.GetFileName(kaynak.TrimEnd('\\', '/'));
        return ad.Length > 0 && (File.Exists(kaynak) || Directory.Exists(kaynak)) ? ad : kaynak;
    }

    /// <summary>
    /// Yeni girdi: kanal 3'te boş bir katmana kaynağı yükler, no verilirse o sıraya yerleştirir.
    /// Liste/fotoğraf girdilerinin öğeleri verilmezse kaynaktan, sunum slaytları PowerPoint'ten alınır.
    /// ekle, kaynak yüklenmeden önce girdiyi ayarlar. Yüklenemeyen kaynak girdi oluşturmaz (null).
    /// </summary>
    public async Task<Girdi?> GirdiEkleAsync(GirdiTuru tur, string kaynak, string? baslik = null, int? no = null,
        List<string>? liste = null, List<BaslikAlani>? alanlar = null, bool alfaYoksay = false, Action<Girdi>? ekle = null)
    {
        kaynak = (kaynak ?? "").Trim();
        var g = new Girdi
        {
            Katman = 100 + BosYuva(), Tur = tur, Kaynak = kaynak, AlfaYoksay = alfaYoksay,
            Baslik = string.IsNullOrWhiteSpace(baslik) ? VarsayilanBaslik(tur, kaynak) : baslik.Trim(),
            Buslar = new string("MABCDEFG".Where(Ayarlar.VarsayilanBuslar.Contains).ToArray()),
            SesGecikmeMs = Math.Max(0, Ayarlar.VarsayilanSesGecikmeMs),
            OtomatikOynat = Ayarlar.OtomatikOynat, OtomatikDuraklat = Ayarlar.OtomatikDuraklat, OtomatikBasaSar = Ayarlar.OtomatikBasaSar,
        };
        if (alanlar != null) g.Alanlar = [.. alanlar];
        try
        {
            g.Liste = liste ?? tur switch
            {
                GirdiTuru.List or GirdiTuru.Photos => ListeDosyalari(tur, kaynak),
                GirdiTuru.PowerPoint => await PowerPointDisaAktarAsync(kaynak),
                _ => [],
            };
        }
        catch (Exception ex)
        {
            Hata?.Invoke($"{tur}: {ex.Message}");
            return null;
        }
        ekle?.Invoke(g);
        if (!await KaynakYukleAsync(g))
        {
            await K($"CLEAR {SrcL(g)}");
            return null;
        }
        Girdiler.Insert(Math.Clamp((no ?? int.MaxValue) - 1, 0, Girdiler.Count), g);
        Numarala();
        if (g.SesVar)
        {
            // Ses, programda görünmez bir katmandan gelir; görüntü katmanları sessizdir.
            await K($"MIXER 1-{SesKatmani(g)} FILL 0 0 0 0");
            await K($"PLAY 1-{SesKatmani(g)} route://3-{g.Katman}");
        }
        await IzgaraAsync();
        await KatmanlariUygulaAsync(g);
        await SesleriUygulaAsync(g);
        if (!g.SesIsleme.Bos && !SesIslemeDestekli(g)) await MotorSesIslemeAsync(g);
        IsaretleriGuncelle();
        return g;
    }

    /// <summary>
    /// Girdiyi kapatır: overlay, program, önizleme ve önizleme pencerelerinden alır, motor
    /// katmanlarını temizler. sakla ise geri getirmek için tutulur; uzaktan kaldırma günlüğe yazılır.
    /// </summary>
    public async Task GirdiKaldirAsync(Girdi g, bool sakla = true, bool uzaktan = false)
    {
        if (!Girdiler.Contains(g)) return;
        foreach (var o in Overlayler)
        {
            if (ReferenceEquals(o.Girdi, g)) await OverlayKapatAsync(o.Numara, kes: true);
            if (ReferenceEquals(o.OnizlemeGirdi, g)) { await K($"CLEAR 2-{KatmanOverlayTaban + o.Numara}"); o.OnizlemeGirdi = null; }
            if (ReferenceEquals(o.SonGirdi, g)) o.SonGirdi = null;
        }
        if (ReferenceEquals(Durum.Program, g)) { Durum.Program = null; await K("CLEAR 1-10"); }
        if (ReferenceEquals(Durum.Onizleme, g)) { Durum.Onizleme = null; await K("CLEAR 2-10"); }
        while (_girdiOnizleme.ContainsKey(g.Anahtar)) await GirdiOnizlemeKapatAsync(g);
        await NdiKayitAsync(g, false);
        await K($"CLEAR {SrcL(g)}");
        int sesKatmani = SesKatmani(g);
        if (g.SesVar) await K($"CLEAR 1-{sesKatmani}");
        foreach (var busKatmani in _busKatmanlari.Where(b => b.EndsWith("-" + sesKatmani)).ToList())
        {
            _busKatmanlari.Remove(busKatmani);
            await K($"CLEAR {busKatmani}");
        }
        if (_kulaklikKatmanlari.Remove(g.Katman)) await K($"CLEAR 35-{g.Katman}");
        foreach (int kanal in new[] { g.KompozitKanal, g.MixKanal }.Where(k => k > 0))
        {
            await K($"CLEAR {kanal}");
            foreach (var a in _kompozitIcerik.Keys.Where(a => a.StartsWith(kanal + "-")).ToList()) _kompozitIcerik.Remove(a);
        }
        await MixlerdenCikarAsync(g);
        _sonArduinoTally.Remove(g.Anahtar);
        DuraklatilanGirdiler.Remove(g);
        Girdiler.Remove(g);
        // Its engine layer goes to the next input added: inputs that showed it as a layer or key fill drop it.
        foreach (var u in KullananGirdiler(g)) await KatmanlariUygulaAsync(u);
        if (g.Solo) await KulaklikYenileAsync();
        _izgara.Remove(g.Katman);
        if (uzaktan) Gunluk.Yaz($"API: girdi {g.Numara} kaldırıldı ({g.Baslik})");
        Numarala();
        await IzgaraAsync();
        if (sakla)
        {
            SonKapatilan = g;
            SonKapatilanDegisti?.Invoke();
        }
        IsaretleriGuncelle();
    }

    /// <summary>Son kapatılan girdiyi eski sırasına, ayarları ve mümkünse anahtarıyla geri ekler.</summary>
    public async Task<Girdi?> SonKapatilaniGeriGetirAsync()
    {
        if (SonKapatilan is not { } s) return null;
        var g = await GirdiEkleAsync(s.Tur, s.Kaynak, s.Baslik, s.Numara, [.. s.Liste], s.Alanlar, s.AlfaYoksay, x =>
        {
            if (AnahtarBos(s.Anahtar)) x.Anahtar = s.Anahtar;
            x.Gorunum = s.Gorunum; x.Katmanlar = s.Katmanlar; x.EfektYuvalari = s.EfektYuvalari;
            x.Tetikleyiciler = s.Tetikleyiciler; x.Buslar = s.Buslar; x.BusMikser = s.BusMikser; x.KanalSes = s.KanalSes;
            x.Ses = s.Ses; x.SesAcik = s.SesAcik; x.OtomatikSes = s.OtomatikSes; x.Denge = s.Denge; x.KazancDb = s.KazancDb;
            x.Kategori = s.Kategori; x.GirisSecenekleri = s.GirisSecenekleri; x.EkSesAygiti = s.EkSesAygiti;
            x.SesKanali = s.SesKanali; x.SesGecikmeMs = s.SesGecikmeMs; x.SesIsleme = s.SesIsleme;
            x.Interlaced = s.Interlaced; x.Deinterlace = s.Deinterlace; x.KareGecikmesi = s.KareGecikmesi;
            x.OtomatikOynat = s.OtomatikOynat; x.OtomatikDuraklat = s.OtomatikDuraklat; x.OtomatikBasaSar = s.OtomatikBasaSar;
            x.OtomatikIlk = s.OtomatikIlk; x.OtomatikSonraki = s.OtomatikSonraki;
            x.ResimAraligiSn = s.ResimAraligiSn; x.ResimEfekt = s.ResimEfekt; x.ResimEfektMs = s.ResimEfektMs;
            x.GoEylemi = s.GoEylemi; x.TiklamaEylemi = s.TiklamaEylemi; x.EnBoy = s.EnBoy; x.MikserdeGoster = s.MikserdeGoster;
            x.PtzAdres = s.PtzAdres; x.PtzTur = s.PtzTur; x.PtzPreset = s.PtzPreset; x.PtzUst = s.PtzUst;
            x.TallyCom = s.TallyCom; x.TallyNo = s.TallyNo; x.BaslikPresetleri = s.BaslikPresetleri;
            x.MixProgram = s.MixProgram; x.MixOnizleme = s.MixOnizleme; x.Daraltik = s.Daraltik; x.HizCubugu = s.HizCubugu;
            x.Alfali = s.Alfali;
        });
        if (g is null) return null;
        if (s.Dongu) await DonguAsync(g, true);
        await GorunumYenileAsync(g);
        SonKapatilan = null;
        SonKapatilanDegisti?.Invoke();
        return g;
    }

    /// <summary>Girdiyi n. sıraya (1'den) taşır; sıra listeye sığdırılır.</summary>
    public async Task GirdiTasiAsync(Girdi g, int n)
    {
        int eski = Girdiler.IndexOf(g);
        int yeni = Math.Clamp(n - 1, 0, Girdiler.Count - 1);
        if (eski < 0 || eski == yeni) return;
        Girdiler.Move(eski, yeni);
        Numarala();
        await IzgaraAsync();
    }

    /// <summary>Girdiye ad verir; boş ad kaynaktan gelen varsayılan adı geri getirir.</summary>
    public void GirdiAdiDegistir(Girdi g, string ad)
        => g.Baslik = string.IsNullOrWhiteSpace(ad) ? VarsayilanBaslik(g.Tur, g.Kaynak) : ad.Trim();

    /// <summary>Girdiyi kartına tıklanmış gibi seçer: girdinin tıklama eylemi uygulanır.</summary>
    public Task GirdiSecAsync(Girdi g) => g.TiklamaEylemi switch
    {
        "QuickPlay" => QuickPlayAsync(g),
        "Cut" => KesAsync(g),
        "None" => Task.CompletedTask,
        _ => OnizlemeyeAlAsync(g),
    };

    /// <summary>Oynayan bütün videoları duraklatır; yeniden çağrılınca yalnız duraklatılanları sürdürür.</summary>
    public async Task GirdileriDuraklatAsync()
    {
        if (DuraklatilanGirdiler.Count > 0)
        {
            foreach (var g in DuraklatilanGirdiler.Where(Girdiler.Contains).ToList()) await OynatAsync(g);
            DuraklatilanGirdiler.Clear();
            return;
        }
        foreach (var g in Girdiler.Where(x => x.OynatilabilirVideo && x.Oynuyor).ToList())
        {
            await DuraklatAsync(g);
            if (!g.Oynuyor) DuraklatilanGirdiler.Add(g);
        }
    }

    /// <summary>Önizlemedeki girdinin Go eylemini çalıştırır.</summary>
    public Task PvwGeciseBaslatAsync() => Durum.Onizleme is { } g ? GoAsync(g) : Task.CompletedTask;

    /// <summary>Otomatik geçiş: 1. geçiş düğmesi.</summary>
    public Task OtomatikGeciseBaslatAsync() => GecisDugmesiAsync(1);

    // ── Çıkışlar ve ses aygıtları ──

    /// <summary>
    /// Çıkışın NDI (0), OMT (1) ya da SRT (2) ayarını yazar; uygula ise tüketiciyi hemen açıp kapatır,
    /// değilse ayar bir sonraki açılışta geçerli olur.
    /// </summary>
    public async Task CikisOzelligiKaydetAsync(int n, int ozellik, bool uygula, bool acik)
    {
        if (n < 1 || n > Cikislar.Count || ozellik is < 0 or > 2) return;
        if (uygula)
        {
            await CikisTuketicisiAsync(n, new[] { "ndi", "omt", "srt" }[ozellik], acik);
            return;
        }
        var ca = Ayarlar.CikisAyari(n);
        if (ozellik == 0) ca.Ndi = acik;
        else if (ozellik == 1) ca.Omt = acik;
        else ca.Srt = acik;
        AyarlariDegistiyseKaydet();
    }

    /// <summary>Master (M), kulaklık (H) ya da A-G busu ses aygıtını değiştirip uygular.</summary>
    public async Task AygitDegistirAsync(string harf, string aygit)
    {
        char h = harf.Length == 1 ? char.ToUpperInvariant(harf[0]) : '\0';
        if (h == 'M') Ayarlar.MasterAygiti = aygit;
        else if (h == 'H') Ayarlar.KulaklikAygiti = aygit;
        else if (h is >= 'A' and <= 'G')
        {
            Ayarlar.BusAygitlari[h.ToString()] = aygit.Equals("None", StringComparison.OrdinalIgnoreCase) ? "" : aygit;
            await BusAygitiUygulaAsync(h);
            return;
        }
        else return;
        await SesCikisAygitlariUygulaAsync();
    }

    /// <summary>A-G ses busunun anlık durumu.</summary>
    public sealed class BusDurumu : Gozlenebilir
    {
        private int _ses = 100;
        private bool _acik = true, _mastera, _solo;
        private double _sol, _sag;
        public char Harf { get; init; }
        public int Ses { get => _ses; set => Ata(ref _ses, value); }
        public bool Acik { get => _acik; set => Ata(ref _acik, value); }
        public bool MasteraGonder { get => _mastera; set => Ata(ref _mastera, value); }
        public bool Solo { get => _solo; set => Ata(ref _solo, value); }
        public double SeviyeSol { get => _sol; set => Ata(ref _sol, value); }
        public double SeviyeSag { get => _sag; set => Ata(ref _sag, value); }
    }
}

/// <summary>
/// MixerMotoru içinde "Amcp" adı AmcpIstemci özelliğine bağlanır; bu uzantılar oradaki
/// Amcp.Tirnak/Yol/Basarili çağrılarını Engine.Amcp'ye yönlendirir.
/// </summary>
internal static class AmcpGolgesi
{
    public static string Tirnak(this AmcpIstemci? _, string deger) => Engine.Amcp.Tirnak(deger);
    public static string Yol(this AmcpIstemci? _, string yol) => Engine.Amcp.Yol(yol);
    public static bool Basarili(this AmcpIstemci? _, string cevap) => Engine.Amcp.Basarili(cevap);
}
