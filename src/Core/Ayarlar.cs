/*
 * Keeps the application's settings in one object that is stored as indented JSON in a data folder,
 * with property names as keys. Yukle reads the file and runs Tamamla to fill sections missing from
 * older files, and Kaydet and DegistiyseKaydet write it back through a temp file. ProjeyeYaz
 * exports the settings without keys that belong to one computer. ProjedenAl reads them into a
 * separate instance, repairs secrets and addresses there, then copies the allowed properties back
 * by reflection. Secrets are stored as "dpapi:" plus Base64 text from Windows DPAPI under the
 * current user.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CynoBex.Core.Mixer;

namespace CynoBex.Core;

/// <summary>
/// Each public read/write property becomes a JSON key with the same name, and ProjedeDegil and
/// KaliciAlanlar filter by that name, so renaming a property changes the file format and can change
/// whether it travels with projects.
/// </summary>
public sealed class Ayarlar
{
    // JSON ayarları bulunan veri klasörü - CYNOBEX_DATA ayarıyla değiştirilebilir.
    public static string VeriKoku => Environment.GetEnvironmentVariable("CYNOBEX_DATA")
        is { } yol && !string.IsNullOrWhiteSpace(yol) ? yol
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CynoBex");
    /// <summary>
    /// Named floating-point literals are allowed because PencereSol and PencereUst default to NaN,
    /// which System.Text.Json refuses to write or read by default.
    /// </summary>
    public static readonly JsonSerializerOptions Js = new() { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    /// <summary>
    /// Recomputed on every access, so a different CYNOBEX_DATA value seen later also moves the file
    /// that is read and written.
    /// </summary>
    private static string Yol => Path.Combine(VeriKoku, "ayarlar.json");

    /// <summary>
    /// Returns defaults when there is no file, and also when reading or parsing fails; in that case
    /// the broken file is first copied beside it with a ".bozuk" suffix, replacing any earlier
    /// copy.
    /// </summary>
    public static Ayarlar Yukle()
    {
        try
        {
            if (File.Exists(Yol))
            {
                // A file holding only the literal null deserializes to null and falls back to
                // defaults; Tamamla is still needed because explicit nulls or short lists in the
                // JSON overwrite the constructor defaults.
                var a = JsonSerializer.Deserialize<Ayarlar>(File.ReadAllText(Yol), Js) ?? new Ayarlar();
                a.Tamamla();
                return a;
            }
        }
        catch
        {
            // Has its own try so that a copy failure, for example an unreadable file, does not
            // hide the fallback to defaults.
            try { File.Copy(Yol, Yol + ".bozuk", true); } catch { }
        }
        return new Ayarlar();
    }
    /// <summary>
    /// Always writes, even when the content matches the last write.
    /// </summary>
    public void Kaydet() => Yaz(zorla: true);
    /// <summary>
    /// Writes only when the serialized JSON differs from what this instance last wrote; _sonYazilan
    /// starts empty and Yukle does not set it, so the first call after loading always writes.
    /// </summary>
    public void DegistiyseKaydet() => Yaz(zorla: false);
    private string _sonYazilan = "";
    private readonly object _yazKilit = new();
    /// <summary>
    /// The lock stops two threads on one instance from writing the temp file at the same time. The
    /// full text goes to ".tmp" first and only then replaces the real file, so an interrupted write
    /// leaves the previous ayarlar.json in place.
    /// </summary>
    private void Yaz(bool zorla)
    {
        lock (_yazKilit)
        {
            // Değişmeyen içerik tekrar diske yazılmaz.
            var json = JsonSerializer.Serialize(this, Js);
            // The comparison runs before any disk work; _sonYazilan is updated only after the move
            // succeeds, so if an exception reaches the caller, the next DegistiyseKaydet tries
            // again.
            if (!zorla && json == _sonYazilan) return;
            Directory.CreateDirectory(VeriKoku);
            var gecici = Yol + ".tmp";
            File.WriteAllText(gecici, json);
            File.Move(gecici, Yol, true);
            _sonYazilan = json;
        }
    }

    /// <summary>
    /// Runs after every deserialization. It never removes anything: it pads lists up to their
    /// minimum size and replaces null sections with empty ones or the property defaults.
    /// </summary>
    private void Tamamla()
    {
        // Yeni eklenen alanlar için - eski dosyalarda olmayan bölümleri doldurur.
        Stingerlar ??= [];
        while (Stingerlar.Count < 8) Stingerlar.Add(new StingerAyari());
        // Missing target numbers are appended at the end without sorting, so a file holding
        // targets 2 and 4 ends up ordered 2, 4, 1, 3, 5; extra numbers are kept.
        YayinHedefleri ??= [];
        for (var i = 1; i <= 5; i++)
            if (YayinHedefleri.All(h => h.Numara != i)) YayinHedefleri.Add(new YayinHedefi { Numara = i });
        CikisAyarlari ??= [];
        // CikisAyari creates output entries 1 to 4 when they are missing, as a side effect of
        // looking them up.
        for (var i = 1; i <= 4; i++) CikisAyari(i);
        // Padding appends true, so outputs added by the padding start with overlays enabled,
        // matching the property default.
        CikisOverlay ??= [];
        while (CikisOverlay.Count < 4) CikisOverlay.Add(true);
        BusAygitlari ??= [];
        EkHariciCikislar ??= [];
        Gecisler ??= [];
        Kisayollar ??= [];
        Betikler ??= [];
        VeriKaynaklari ??= [];
        PlayListler ??= [];
        AktivatorEslemeleri ??= [];
        KatmanDuzenleri ??= [];
        KategoriAdlari ??= [];
        EkKategoriRenkleri ??= [];
        OverlayAyarlari ??= [];
        BusAyarlari ??= [];
        EtkinBuslar ??= "";
        VarsayilanBuslar ??= "M";
    }

    // --- Kayıt klasörü ---

    public static string VarsayilanKayitKlasoru =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CYNOBEX_DATA"))
            ? Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(Ayarlar.VeriKoku).TrimEnd('\\', '/')) ?? Ayarlar.VeriKoku,
                "kayit")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CynoBex");

    // --- Gizli verileri DPAPI ile şifreleyip çözme ---

    public static string GizliSifrele(string d) => string.IsNullOrEmpty(d)
        ? "" : "dpapi:" + Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
            Encoding.UTF8.GetBytes(d), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    /// <summary>
    /// GizliSifrele turns null or empty into "" and otherwise protects the UTF-8 bytes for the
    /// current Windows user. GizliCoz strips the six-character "dpapi:" prefix and returns "" for
    /// empty or unprefixed input, bad Base64, or data protected by another user, so callers cannot
    /// tell a failure from an empty secret.
    /// </summary>
    public static string GizliCoz(string s)
    {
        if (string.IsNullOrEmpty(s) || !s.StartsWith("dpapi:")) return "";
        try
        {
            return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(s[6..]), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }

    // Çıkış ayarları bölümü sonradan eklenen çıkışlar için öğe üretebilmeli.
    public CikisAyari CikisAyari(int n)
    {
        // Returns the first entry with that number, or creates and appends one, so this lookup can
        // grow CikisAyarlari.
        var c = CikisAyarlari.FirstOrDefault(x => x.Numara == n);
        if (c is null) { c = new CikisAyari { Numara = n }; CikisAyarlari.Add(c); }
        return c;
    }

    // --- Açılıştaki pencereler ---

    public bool AcilistaGelismis { get; set; } = true;
    public bool PencereKonumuHatirla { get; set; } = true;
    public bool AcilistaTamEkran { get; set; }
    public bool AcilistaBuyutulmus { get; set; }
    public bool AcilistaHarici { get; set; }
    public bool AcilistaSrt { get; set; }
    public bool GosterSaat { get; set; }
    public bool GosterQuickPlay { get; set; } = true;
    public bool GosterGecisler { get; set; } = true;
    public bool GosterFtb { get; set; } = true;
    public bool GosterOverlay { get; set; } = true;
    public bool GosterTbar { get; set; } = true;
    public bool TbarTetikleyici { get; set; } = true;

    // --- Mikser görünüm ---

    public bool FareTekerlegiKapali { get; set; }
    public bool MikserKategoriGizle { get; set; }
    public bool MetreFaderOncesi { get; set; }
    public double MikserGenisligi { get; set; }
    public double AltAlanOrani { get; set; }
    public int VarsayilanSesGecikmeMs { get; set; }
    public bool TumBusDugmeleri { get; set; }
    public bool SoloPfl { get; set; }
    public bool MasterSinirlayici { get; set; }
    public bool MasterMetreGoster { get; set; } = true;
    public bool GirdiMetreGoster { get; set; } = true;
    public string VarsayilanBuslar { get; set; } = "M";
    public double UyariSesDb { get; set; } = -50;
    public int UyariSesSn { get; set; } = 10;
    public bool UyariKayitYok { get; set; }
    public bool UyariFtb { get; set; }
    public bool UyariSes { get; set; }

    // --- Sunucu ---

    public string ApiKullanici { get; set; } = "";
    /// <summary>
    /// Only this encrypted form goes into the JSON and into projects, although ProjeyeYaz strips it
    /// because its name starts with "Api".
    /// </summary>
    public string ApiParolaSifreli { get; set; } = "";
    [JsonIgnore]
    public string ApiParola
    {
        // A value without the prefix, such as plain text from an older file, is returned
        // unchanged. The setter always encrypts, and an empty password is stored as "". JsonIgnore
        // keeps the plain text out of the file and out of KaliciAlanlar.
        get => ApiParolaSifreli is { } s && s.StartsWith("dpapi:")
            ? GizliCoz(s)
            : ApiParolaSifreli;
        set => ApiParolaSifreli = GizliSifrele(value);
    }
    public bool ApiSendKeysIzin { get; set; }
    public bool ApiYalnizYerelAg { get; set; } = true;
    public string ApiIzinliAdresler { get; set; } = "";
    public bool ApiCsrfKorumasi { get; set; } = true;
    public string ApiIzinliKokenler { get; set; } = "";
    public bool TcpApiParolaIste { get; set; }

    // --- Bakış açıları / görünüm ---

    public bool TallyTakas { get; set; }
    public int TamEkran2Ekrani { get; set; }
    public int OnizlemeAtla { get; set; }
    public string ProgramRengi { get; set; } = "";
    public string OnizlemeRengi { get; set; } = "";
    public string TamEkran2Kaynak { get; set; } = "preview";
    public bool TamEkranUstte { get; set; } = true;
    public string CikisBoyutu { get; set; } = "";
    public string EnBoyOrani { get; set; } = "16:9";
    public string MultiViewDuzeni { get; set; } = "default";
    public List<string?> KategoriAdlari { get; set; } = [];
    public List<string?> EkKategoriRenkleri { get; set; } = [];
    public bool MultiViewEtiketleri { get; set; } = true;

    // --- Çıkışlar ---

    public bool OtomatikBasaSar { get; set; }
    public bool MidiEtkin { get; set; }
    public bool GirdiKapatmaOnayi { get; set; }
    public bool OnizlemeTiklamaQuickPlay { get; set; }
    public int KayitBolDakika { get; set; }
    public bool KayitParcali { get; set; }
    public int KayitSesGecikmeMs { get; set; }
    public bool KayitWav { get; set; }
    public bool Kayit2Etkin { get; set; }
    public int KayitKareHizi { get; set; }
    public int McBitrateMbps { get; set; }
    public int McBolDakika { get; set; }
    public int McKareHizi { get; set; }
    public int McSesKbps { get; set; }
    public bool McParcali { get; set; }
    public int HariciKareHizi { get; set; }
    public bool HariciAlfa { get; set; }
    public bool HariciDusukGecikme { get; set; }
    public int HariciSesGecikmeMs { get; set; }
    public bool Dublaj { get; set; }

    public string VideoBicimi { get; set; } = "1080p5000";
    public bool GuncellemeDenetle { get; set; } = true;
    public string Dil { get; set; } = "";
    public int TamEkranEkrani { get; set; } = 2;
    public bool TamEkranImlecGizle { get; set; } = true;
    public string KartBoyutu { get; set; } = "Medium";
    public bool OtomatikOynat { get; set; } = true;
    public bool OtomatikDuraklat { get; set; } = true;
    public bool CikisOnayi { get; set; } = true;
    public string QuickPlayEfekt { get; set; } = "Fade";
    public int QuickPlaySureMs { get; set; } = 500;
    public int FtbSureMs { get; set; } = 500;
    public bool FtbSesDahil { get; set; } = true;
    /// <summary>
    /// Tamamla only replaces a null list here and does not pad it, so a file with fewer transitions
    /// keeps fewer.
    /// </summary>
    public List<GecisAyari> Gecisler { get; set; } = [
        new() { Efekt = "Fade", SureMs = 500 },
        new() { Efekt = "Merge", SureMs = 1000 },
        new() { Efekt = "Wipe", SureMs = 1000 },
        new() { Efekt = "CubeZoom", SureMs = 1000 }];
    public bool SistemSesi { get; set; } = true;
    public string EtkinBuslar { get; set; } = "";
    public int MasterSes { get; set; } = 100;
    public int KulaklikSes { get; set; } = 100;
    /// <summary>
    /// Computed from the environment when the object is constructed; a value read from JSON
    /// replaces it.
    /// </summary>
    public string KayitKlasoru { get; set; } = VarsayilanKayitKlasoru;
    public string DosyaAdiBicimi { get; set; } = "{0} - {1:dd MMMM yyyy - HH-mm-ss}";
    public string KayitBicimi { get; set; } = "MP4";
    public int KayitBitrateMbps { get; set; } = 8;
    public string KayitCozunurluk { get; set; } = "1920x1080";
    public int KayitSesKbps { get; set; } = 384;
    public string KayitKodlayici { get; set; } = "auto";

    // --- Stinger / PlayList / Sunucu ---

    public List<StingerAyari> Stingerlar { get; set; } = Enumerable.Range(0, 8).Select(_ => new StingerAyari()).ToList();
    public List<PlayListTanimi> PlayListler { get; set; } = [];
    public string SeciliPlayList { get; set; } = "";

    /// <summary>
    /// Numbers 1 to 5, matching what Tamamla guarantees for loaded files.
    /// </summary>
    public List<YayinHedefi> YayinHedefleri { get; set; } = Enumerable.Range(1, 5).Select(i => new YayinHedefi { Numara = i }).ToList();
    public List<AramaOdasi> AramaOdalari { get; set; } = [];
    public List<AramaOdasi> KapanacakOdalar { get; set; } = [];
    public int AramaSuresiSaat { get; set; } = 24;
    public string NdiAdi { get; set; } = "cynoBex";
    public int SrtPortTaban { get; set; } = 10001;
    public int SrtBitrateKbps { get; set; } = 8000;
    /// <summary>
    /// Numbers 1 to 4, matching the outputs that Tamamla creates through CikisAyari.
    /// </summary>
    public List<CikisAyari> CikisAyarlari { get; set; } = Enumerable.Range(1, 4).Select(i => new CikisAyari { Numara = i }).ToList();
    public string TamEkranKaynak { get; set; } = "output";

    public int ApiPort { get; set; } = 8188;
    public string BildirilenSurum { get; set; } = "";
    public List<string> SonPresetler { get; set; } = [];
    public List<PresetOverlay> OverlayAyarlari { get; set; } = [];
    public List<BusAyari> BusAyarlari { get; set; } = [];
    public bool MasterSesAcik { get; set; } = true;
    public bool SesMikseriAcik { get; set; } = true;
    public List<KatmanDuzeni> KatmanDuzenleri { get; set; } = [];
    public bool ApiEtkin { get; set; } = true;
    public int TcpApiPort { get; set; } = 8199;
    public bool TcpApiEtkin { get; set; } = true;
    public List<Kisayol> Kisayollar { get; set; } = [];
    public List<BetikTanimi> Betikler { get; set; } = [];
    public List<VeriKaynagi> VeriKaynaklari { get; set; } = [];
    public bool UyariSesli { get; set; } = true;
    public bool UyariDisk { get; set; } = true;
    public int UyariDiskGb { get; set; } = 5;
    public bool ApiYalnizBuBilgisayar { get; set; } = true;

    public string? AramaTalkbackMikrofon { get; set; }
    public int HariciDeckLink { get; set; }
    public string MidiAygiti { get; set; } = "";
    public string MidiCikisAygiti { get; set; } = "";
    public List<AktivatorEslemesi> AktivatorEslemeleri { get; set; } = [];
    public string Kayit2Bicimi { get; set; } = "MOV";
    public string Kayit2Kodlayici { get; set; } = "prores";
    public int Kayit2BitrateMbps { get; set; } = 50;
    public string McBicim { get; set; } = "MP4";
    public string McKlasor { get; set; } = "";
    public string McKodlayici { get; set; } = "";
    public string McCozunurluk { get; set; } = "";
    public List<HariciCikis> EkHariciCikislar { get; set; } = [];
    public string Deinterlace { get; set; } = "auto";
    public int KayitKaynagi { get; set; } = 1;
    public int YayinKaynagi { get; set; } = 1;
    public int HariciKaynagi { get; set; } = 1;
    public string KayitSesi { get; set; } = "M";
    public string YayinSesi { get; set; } = "M";
    public string HariciSesi { get; set; } = "M";
    /// <summary>
    /// Four entries, one per output, the same count that Tamamla pads to.
    /// </summary>
    public List<bool> CikisOverlay { get; set; } = [true, true, true, true];
    public bool AltyaziGoster { get; set; } = true;
    public string AltyaziDili { get; set; } = "tr";
    public string DublajDili { get; set; } = "en";
    public string DublajSesi { get; set; } = "kadin-1";
    public int DublajKismaDb { get; set; } = -20;
    public int AltyaziBoyut { get; set; } = 46;
    public int AltyaziAltYuzde { get; set; } = 8;
    public int KonusmaSesPortu { get; set; } = 8795;
    public string MasterAygiti { get; set; } = "";
    public string KulaklikAygiti { get; set; } = "";
    public Dictionary<string, string> BusAygitlari { get; set; } = [];
    public bool PerformansUyarisi { get; set; } = true;
    public bool GpuOnizleme { get; set; } = true;
    public string DonanimCozucu { get; set; } = "auto";

    // Program/önizleme penceresi konum ve boyutu - NaN ise Windows kendi seçer.
    public double PencereSol { get; set; } = double.NaN;
    public double PencereUst { get; set; } = double.NaN;
    public double PencereGenislik { get; set; } = 1600;
    public double PencereYukseklik { get; set; } = 900;
    public bool PencereBuyuk { get; set; } = true;

    // Son uygulanan preset.
    public string SonPreset { get; set; } = "";

    /// <summary>
    /// Joins these eleven values with "|". Booleans print as True or False, so the defaults give
    /// "1080p5000|True|True|8188|True|True|8199||0|True|auto". Comparing two signatures shows
    /// whether any of these values changed.
    /// </summary>
    public string YenidenBaslatImzasi() => string.Join("|",
        VideoBicimi, SistemSesi, ApiEtkin, ApiPort, ApiYalnizBuBilgisayar,
        TcpApiEtkin, TcpApiPort, MasterAygiti, OnizlemeAtla, GpuOnizleme, DonanimCozucu);

    // Projeye yazılmayan alanlar: pencere, sunucu (API) ve bilgisayara özel
    // ayarlar kendi bilgisayarında kalır.
    private static bool ProjedeDegil(string ad) =>
        ad.StartsWith("Pencere") || ad.StartsWith("Api") || ad.StartsWith("TcpApi")
             || ad is "Dil" or "GuncellemeDenetle" or "SonPreset" or "SonPresetler" or "AramaOdalari"
  or "AltAlanOrani" or "KapanacakOdalar" or "MikserGenisligi"
             || ad is "KonusmaSesPortu" or "SesMikseriAcik";

    // Yalnızca gerçek saklanan ayarlar - kendi hesaplanan ya da türetilmiş özellikleri dışarıda bırakır.
    private static IEnumerable<System.Reflection.PropertyInfo> KaliciAlanlar() =>
        typeof(Ayarlar).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                        && p.GetCustomAttributes(typeof(JsonIgnoreAttribute), true).Length == 0);
    /// <summary>
    /// Serializes the whole object and then removes every key that ProjedeDegil matches. The keys
    /// are collected with ToList first because removing from the node while enumerating it would
    /// throw. Secrets inside YayinHedefleri and CikisAyarlari stay in their DPAPI form.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject ProjeyeYaz()
    {
        var dugum = JsonSerializer.SerializeToNode(this, Js)!.AsObject();
        foreach (var anahtar in dugum.Select(p => p.Key).Where(ProjedeDegil).ToList())
            dugum.Remove(anahtar);
        return dugum;
    }
    // uzaktan = true ise kısayollar ve betikler alınmaz; bilgisayara özel işler taşıyabilirler.
    public void ProjedenAl(System.Text.Json.Nodes.JsonObject o, bool uzaktan)
    {
        // The project is read into a separate instance, and Tamamla gives it the full lists, so
        // the repairs below touch only that copy until the properties are copied over.
        var p = JsonSerializer.Deserialize<Ayarlar>(o, Js);
        if (p is null) return;
        p.Tamamla();
        foreach (var h in p.YayinHedefleri)
        {
            var mevcut = YayinHedefleri.FirstOrDefault(x => x.Numara == h.Numara && x.Url == h.Url);
            // When the project carries an encrypted value but Anahtar reads as empty, the
            // encrypted value of the current target with the same number and URL is used instead,
            // or "" when there is none; the password below follows the same rule.
            if (h.AnahtarSifreli is { Length: > 0 } && h.Anahtar.Length == 0)
                h.AnahtarSifreli = mevcut?.AnahtarSifreli ?? "";
            if (h.ParolaSifreli is { Length: > 0 } && h.Parola.Length == 0)
                h.ParolaSifreli = mevcut?.ParolaSifreli ?? "";
            // A bad address is logged and blanked for that target only, and the rest of the import
            // continues.
            if (!YayinHedefi.AdresGecerli(h.Url))
            {
                Gunluk.Yaz($"Proje: yayın hedefi {h.Numara} adresi geçersiz, alınmadı");
                h.Url = "";
            }
        }
        foreach (var c in p.CikisAyarlari)
        {
            // Outputs are matched by number alone, unlike stream targets, which also need the same
            // URL.
            var mevcut = CikisAyarlari.FirstOrDefault(x => x.Numara == c.Numara);
            if (c.SrtParolaSifreli is { Length: > 0 } && c.SrtParola.Length == 0)
                c.SrtParolaSifreli = mevcut?.SrtParolaSifreli ?? "";
            // An invalid SRT host is cleared without a log entry.
            if (!CynoBex.Core.CikisAyari.HostGecerli(c.SrtHost)) c.SrtHost = "";
        }
        foreach (var alan in KaliciAlanlar())
        {
            // Only keys that are actually present in the project JSON are copied, so a project
            // that lacks a setting leaves the current value alone instead of resetting it. For
            // example, a project holding only VideoBicimi changes only VideoBicimi.
            if (ProjedeDegil(alan.Name) || !o.ContainsKey(alan.Name)) continue;
            // Remote imports keep the current shortcuts and scripts.
            if (uzaktan && alan.Name is "Kisayollar" or "Betikler") continue;
            // The property values from p are assigned directly, so this instance takes over the
            // lists that were read from the project.
            alan.SetValue(this, alan.GetValue(p));
        }
        // Checks the resulting Kisayollar, which includes shortcuts kept from before when a remote
        // import skipped them; a null Fonksiyon counts as "", and "sendkeys" in any case is
        // logged.
        foreach (var k in Kisayollar.Where(k => (k.Fonksiyon ?? "").Equals("SendKeys", StringComparison.OrdinalIgnoreCase)))
            Gunluk.Yaz("Proje kısayolu SendKeys kullanıyor: " + k.Tus);
    }
}

/// <summary>
/// One slot in the list of eight stinger settings that Ayarlar creates and Tamamla pads to.
/// </summary>
public sealed class StingerAyari
{
    public string Girdi { get; set; } = "";
    public int KesmeMs { get; set; }
    public bool KareBirimi { get; set; }
}
/// <summary>
/// Named playlist with its ordered items; a new definition gets the name "PlayList 1" unless the
/// JSON sets another.
/// </summary>
public sealed class PlayListTanimi
{
    public string Ad { get; set; } = "PlayList 1";
    public bool Dongu { get; set; }
    public bool ElleKip { get; set; }
    public bool OverlaylariTemizle { get; set; }
    public List<PlayListOgesi> Ogeler { get; set; } = [];
}
/// <summary>
/// Playlist entry naming a Girdi and the transition used to reach it, 500 ms Fade by default.
/// </summary>
public sealed class PlayListOgesi
{
    public string Girdi { get; set; } = "";
    public string Efekt { get; set; } = "Fade";
    public int EfektMs { get; set; } = 500;
    public double SureSn { get; set; }
    public double BaslangicSn { get; set; }
}
/// <summary>
/// Settings for one bus, identified by its Harf, which defaults to "A".
/// </summary>
public sealed class BusAyari
{
    public string Harf { get; set; } = "A";
    public int Ses { get; set; } = 100;
    public bool Acik { get; set; } = true;
    public bool MasteraGonder { get; set; }
}
/// <summary>
/// The class default duration is 1000 ms, but Ayarlar.Gecisler sets the first Fade to 500 ms, so
/// the class default applies only to entries created without a SureMs value.
/// </summary>
public sealed class GecisAyari
{
    public string Efekt { get; set; } = "Fade";
    public int SureMs { get; set; } = 1000;
}
