// Stand-in for Selvabex.Lisanslama.LisansMotoru, the maker's licence engine (not served), written from
// Core/Lisans.cs, Views/LisansWindow.cs and Views/MainWindow.AracCubugu.cs.
// State per machine: one JSON record in HKCU\<KayitYolu> (Windows) and in files under VeriKoku and
// LocalAppData\<YerelKlasor>; the earliest trial start and the latest time seen count across all of them.
// Server: POST <Adres> with a JSON request {islem, urun, surum, makine, bilgisayar, n, saat, …}; the answer
// {veri: base64url(JSON), imza: base64(ECDSA P-256/SHA-256 of the veri bytes)} counts only when the
// signature verifies against AcikAnahtar and veri echoes the request's n. Tokens are
// base64url(JSON).base64url(signature), signed by the same key. No key or token is made here.
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Selvabex.Lisanslama;

public sealed class LisansMotoru
{
    private const int DenemeGun = CynoBex.Core.Lisans.DenemeGun;
    private const long Saat = 3600, Gun = 86400;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly LisansAyari _a;
    private readonly DonanimIzleri _izler;
    private readonly object _kilit = new();
    private Kayit _k = new();

    /// <summary>Kaydedilen durum. Ilk: deneme başlangıcı, Son: görülen en geç saat, Esitleme: son sunucu
    /// teması, Yazildi: yazma sayacı (lisans alanları en son yazılan kayıttan okunur).</summary>
    private sealed record Kayit(long Ilk = 0, long Son = 0, string? Anahtar = null, string? Belirtec = null,
        string? DenemeBelirteci = null, long Esitleme = 0, long Yazildi = 0);

    public LisansMotoru(LisansAyari ayar)
    {
        _a = ayar;
        _izler = ayar.TestIzleri ?? DonanimIzleri.Oku();
        Yukle();
    }

    public LisansDurumu Durum { get; private set; } = LisansDurumu.HenuzKurulmadi;
    public DenemeEngeli Engel { get; private set; }
    /// <summary>Bu makine için geçerli lisans belirtecinin içeriği; lisans yoksa null.</summary>
    public LisansBelirteci? Gecerli { get; private set; }
    public int DenemeKalanGun { get; private set; } = DenemeGun;
    public string BilgisayarAdi => _izler.BilgisayarAdi;
    public string MakineKimligi => _izler.Kimlik;
    public string? KayitliAnahtar => _k.Anahtar;

    public DateTime? GuncellemeBitis => Gecerli is { g: > 0 } b ? DateTimeOffset.FromUnixTimeSeconds(b.g).LocalDateTime : null;
    /// <summary>Güncelleme hakkının bitişi bilinmiyorsa (deneme, süresiz) hak vardır.</summary>
    public bool GuncellemeHakkiVar => GuncellemeBitis is not { } t || t > DateTime.Now;

    private static long Simdi => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Kayıtları okuyup durumu, engeli ve kalan günü yeniden hesaplar; görülen en geç saati işler.</summary>
    public void Yukle()
    {
        lock (_kilit)
        {
            var k = _k = Oku();
            long simdi = Simdi;
            // A clock more than an hour behind the latest time seen (or the trial start) was set back.
            bool saatGeri = k.Son - simdi > Saat || k.Ilk - simdi > Saat;
            var b = BelirtecCoz(k.Belirtec, "lisans");
            bool lisansSuruyor = b is not null && b.a == k.Anahtar && (b.lb <= 0 || b.lb > simdi);
            Gecerli = lisansSuruyor && !saatGeri && b!.b > simdi ? b : null;
            DenemeKalanGun = k.Ilk == 0 ? DenemeGun
                : (int)Math.Clamp(Math.Ceiling((k.Ilk + DenemeGun * Gun - simdi) / (double)Gun), 0, DenemeGun);
            Durum = Gecerli is not null ? LisansDurumu.Lisansli
                : k.Ilk == 0 ? LisansDurumu.HenuzKurulmadi
                : saatGeri || DenemeKalanGun == 0 ? LisansDurumu.DenemeBitti
                : LisansDurumu.Deneme;
            // A licence whose token ran out needs the server again; otherwise the trial time is over.
            Engel = Durum != LisansDurumu.DenemeBitti ? DenemeEngeli.Yok
                : saatGeri ? DenemeEngeli.SaatYanlis
                : lisansSuruyor ? DenemeEngeli.InternetGerekli
                : DenemeEngeli.SureDoldu;
            if (k.Ilk != 0 && simdi - k.Son > 60) Yaz(k with { Son = simdi });
        }
    }

    /// <summary>Açılış denetimi: ilk açılışta denemeyi başlatır, sonra gerekiyorsa sunucuya sorar.</summary>
    public async Task AcilisAsync(bool herAcilista)
    {
        Yukle();
        if (Durum == LisansDurumu.HenuzKurulmadi)
        {
            lock (_kilit) Yaz(_k with { Ilk = Simdi, Son = Simdi });
            _a.Gunluk($"Deneme süresi başladı ({DenemeGun} gün)");
            Yukle();
        }
        long simdi = Simdi;
        if (_k.Belirtec is not null)
        {
            // The token is refreshed when it runs out within a week, or on every opening when asked.
            var b = BelirtecCoz(_k.Belirtec, "lisans");
            if (herAcilista || b is null || b.b - simdi < 7 * Gun) await YenileAsync(true);
        }
        else if (herAcilista || Durum == LisansDurumu.DenemeBitti || simdi - _k.Esitleme > Gun)
            await DenemeyiEsitleAsync();
    }

    public async Task<LisansSonucu> EtkinlestirAsync(string anahtar)
    {
        anahtar = anahtar.Trim().ToUpperInvariant();
        var (y, hata) = await SorAsync("etkinlestir", new JsonObject { ["anahtar"] = anahtar });
        if (y is null) return new LisansSonucu("hata", hata);
        var s = Sonuc(y);
        if (s.Durum != "tamam") return s;
        string? belirtec = Metin(y, "belirtec");
        if (BelirtecCoz(belirtec, "lisans")?.a != anahtar) return new LisansSonucu("hata", _a.ImzaHatasi());
        lock (_kilit) Yaz(_k with { Anahtar = anahtar, Belirtec = belirtec, Esitleme = Simdi });
        Yukle();
        _a.Gunluk("Lisans etkinleştirildi");
        return s;
    }

    /// <summary>Lisans belirtecini yeniler. Lisans başka bir makineye taşındıysa onun adını döndürür.</summary>
    public async Task<string?> YenileAsync(bool zorla)
    {
        Yukle();
        if (_k.Anahtar is null || _k.Belirtec is null) return null;
        if (!zorla && Simdi - _k.Esitleme < Saat) return null;
        var (y, hata) = await SorAsync("yenile", new JsonObject { ["anahtar"] = _k.Anahtar, ["belirtec"] = _k.Belirtec });
        if (y is null)
        {
            _a.Gunluk("Lisans yenilenemedi: " + hata);
            return null;
        }
        string durum = Metin(y, "durum") ?? "";
        string? yeni = Metin(y, "belirtec");
        string? tasinan = null;
        lock (_kilit)
        {
            if (durum == "tamam" && BelirtecCoz(yeni, "lisans")?.a == _k.Anahtar)
                Yaz(_k with { Belirtec = yeni, Esitleme = Simdi });
            else if (durum is "tasindi" or "gecersiz" or "suresi-doldu" or "birakildi")
            {
                Yaz(_k with { Belirtec = null, Esitleme = Simdi });
                if (durum == "tasindi") tasinan = Metin(y, "yeni") ?? Metin(y, "mesaj") ?? "?";
            }
        }
        _a.Gunluk($"Lisans yenileme: {durum}");
        Yukle();
        return tasinan;
    }

    /// <summary>Denemeyi sunucuyla eşitler: sunucunun bildiği daha erken başlangıç alınır (deneme hiç uzamaz),
    /// sunucunun imzalı saati bu makinenin saatini doğrularsa geri alınmış saat işareti kalkar.</summary>
    public async Task DenemeyiEsitleAsync()
    {
        Yukle();
        if (_k.Ilk == 0) return;
        var (y, hata) = await SorAsync("deneme", new JsonObject { ["ilk"] = _k.Ilk });
        if (y is null)
        {
            _a.Gunluk("Deneme eşitlenemedi: " + hata);
            return;
        }
        long simdi = Simdi;
        lock (_kilit)
        {
            var k = _k with { Esitleme = simdi };
            if (Sayi(y, "ilk") is > 0 and var ilk && ilk < k.Ilk) k = k with { Ilk = ilk };
            if (Sayi(y, "saat") is > 0 and var saat && Math.Abs(saat - simdi) < Saat) k = k with { Son = simdi };
            if (BelirtecCoz(Metin(y, "belirtec"), "deneme") is not null) k = k with { DenemeBelirteci = Metin(y, "belirtec") };
            Yaz(k);
        }
        Yukle();
    }

    public async Task<LisansSonucu> BirakAsync()
    {
        Yukle();
        if (_k.Anahtar is null || _k.Belirtec is null) return new LisansSonucu("gecersiz", "");
        var (y, hata) = await SorAsync("birak", new JsonObject { ["anahtar"] = _k.Anahtar, ["belirtec"] = _k.Belirtec });
        if (y is null) return new LisansSonucu("hata", hata);
        var s = Sonuc(y);
        if (s.Durum == "birakildi")
        {
            lock (_kilit) Yaz(_k with { Belirtec = null, Esitleme = Simdi });
            _a.Gunluk("Lisans bu makineden bırakıldı");
        }
        Yukle();
        return s;
    }

    /// <summary>Sunucu isteklerinin yetki belirteci: lisans belirteci, yoksa sunucunun verdiği deneme belirteci.</summary>
    public async Task<string?> YetkiBelirteciAsync()
    {
        Yukle();
        if (Gecerli is { } b && b.b - Simdi < Saat) await YenileAsync(true);
        if (Gecerli is not null) return _k.Belirtec;
        return BelirtecCoz(_k.DenemeBelirteci, "deneme") is { } d && d.b > Simdi ? _k.DenemeBelirteci : null;
    }

    // ---- sunucu ----

    private async Task<(JsonObject? yanit, string hata)> SorAsync(string islem, JsonObject govde)
    {
        string n = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        govde["islem"] = islem;
        govde["urun"] = _a.Urun;
        govde["surum"] = _a.Surum;
        govde["makine"] = MakineKimligi;
        govde["bilgisayar"] = BilgisayarAdi;
        govde["n"] = n;
        govde["saat"] = Simdi;
        try
        {
            using var r = await Http.PostAsJsonAsync(_a.Adres, govde);
            string metin = await r.Content.ReadAsStringAsync();
            if (!r.IsSuccessStatusCode) return (null, $"HTTP {(int)r.StatusCode}");
            if (string.IsNullOrWhiteSpace(metin)) return (null, _a.BosYanit());
            var zarf = JsonNode.Parse(metin) as JsonObject;
            string? veri = zarf is null ? null : Metin(zarf, "veri"), imza = zarf is null ? null : Metin(zarf, "imza");
            if (veri is null || imza is null || !Dogrula(Encoding.ASCII.GetBytes(veri), Convert.FromBase64String(imza)))
                return (null, _a.ImzaHatasi());
            // The echoed nonce ties the signed answer to this request, so an old answer cannot be replayed.
            if (JsonNode.Parse(B64Url(veri)) is not JsonObject y || Metin(y, "n") != n) return (null, _a.ImzaHatasi());
            return (y, "");
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    private bool Dogrula(byte[] veri, byte[] imza)
    {
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportFromPem(_a.AcikAnahtar);
            if (ec.KeySize != 256) return false;
            var bicim = imza.Length == 64 ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation : DSASignatureFormat.Rfc3279DerSequence;
            return ec.VerifyData(veri, imza, HashAlgorithmName.SHA256, bicim);
        }
        catch (CryptographicException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>İmzası doğru, bu ürün ve bu makine için verilmiş belirteç; değilse null.</summary>
    private LisansBelirteci? BelirtecCoz(string? belirtec, string tur)
    {
        if (belirtec?.Split('.') is not [var veri, var imza]) return null;
        try
        {
            if (!Dogrula(Encoding.ASCII.GetBytes(veri), B64UrlBayt(imza))) return null;
            var b = JsonSerializer.Deserialize<LisansBelirteci>(B64Url(veri));
            return b is not null && b.t == tur && b.u == _a.Urun && b.m == MakineKimligi ? b : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException) { return null; }
    }

    private static LisansSonucu Sonuc(JsonObject y)
    {
        var makineler = (y["makineler"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(m => new LisansMakinesi(Metin(m, "etiket") ?? "",
                DateTimeOffset.FromUnixTimeSeconds(Sayi(m, "son") ?? 0).LocalDateTime))
            .ToList();
        return new LisansSonucu(Metin(y, "durum") ?? "", Metin(y, "mesaj") ?? "", makineler, Metin(y, "tasima"));
    }

    private static string? Metin(JsonObject o, string ad) => o[ad] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    private static long? Sayi(JsonObject o, string ad) => o[ad] is JsonValue v && v.TryGetValue(out long s) ? s : null;

    private static byte[] B64UrlBayt(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    private static string B64Url(string s) => Encoding.UTF8.GetString(B64UrlBayt(s));

    // ---- kayıtlar ----

    private string DosyaAdi => $"{_a.Onek}.{_a.Urun}.lisans";

    private IEnumerable<(Func<string?> oku, Action<string> yaz)> Depolar()
    {
        if (_a.KayitYolu is { } yol && OperatingSystem.IsWindows())
            yield return (() => Registry.CurrentUser.OpenSubKey(yol)?.GetValue(_a.Urun) as string,
                s => { using var r = Registry.CurrentUser.CreateSubKey(yol); r.SetValue(_a.Urun, s); });
        foreach (var klasor in new[] { _a.VeriKoku,
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _a.YerelKlasor) })
        {
            string dosya = Path.Combine(klasor, DosyaAdi);
            yield return (() => File.Exists(dosya) ? File.ReadAllText(dosya) : null,
                s => { Directory.CreateDirectory(klasor); File.WriteAllText(dosya, s); });
        }
    }

    private Kayit Oku()
    {
        // The state of this run counts too, so a trial started where nothing could be stored still runs down.
        var hepsi = new List<Kayit>();
        if (_k.Ilk > 0) hepsi.Add(_k);
        foreach (var (oku, _) in Depolar())
        {
            try
            {
                if (oku() is { } s && JsonSerializer.Deserialize<Kayit>(s) is { } k) hepsi.Add(k);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.Security.SecurityException)
            {
                _a.Gunluk("Lisans kaydı okunamadı: " + ex.Message);
            }
        }
        if (hepsi.Count == 0) return new Kayit();
        var ilkler = hepsi.Where(k => k.Ilk > 0).Select(k => k.Ilk).ToList();
        return hepsi.MaxBy(k => k.Yazildi)! with { Ilk = ilkler.Count > 0 ? ilkler.Min() : 0, Son = hepsi.Max(k => k.Son) };
    }

    private void Yaz(Kayit k)
    {
        _k = k with { Yazildi = Oku().Yazildi + 1 };
        string json = JsonSerializer.Serialize(_k);
        foreach (var (_, yaz) in Depolar())
        {
            try { yaz(json); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                _a.Gunluk("Lisans kaydı yazılamadı: " + ex.Message);
            }
        }
    }
}
