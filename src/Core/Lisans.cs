/*
 * A static facade over LisansMotoru: the engine is created lazily on first use from the product
 * settings and the embedded public key, and each member forwards to it. The only local logic
 * converts the engine's current-license value into a Bilgi record, with Unix-second timestamps
 * turned into local times.
 */
using System;
using System.Threading.Tasks;
using Selvabex.Lisanslama;

namespace CynoBex.Core
{
    /// <summary>Mixer lisansı ve deneme süresi; işlemler Lisanslama paketindeki motora devredilir.</summary>
    public static class Lisans
    {
        public const int DenemeGun = 30;
        public const string Urun = "mixer";

        private const string VarsayilanAdres = "https://vendor.example/lisans/api.php";
        /// <summary>
        /// PEM public key handed to the engine as AcikAnahtar.
        /// </summary>
        private const string AcikAnahtar = "-----BEGIN PUBLIC KEY-----\r\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdj4WOBfb+BRIU4lffRBJMpch8Vwb\r\n" +
            "6rTB6bxa6yP3YD5AAdWToAxiN5YGy5YTj7LVGdHqeSY12mGIP+FyhW75QA==\r\n" +
            "-----END PUBLIC KEY-----";

        private static string Adres => VarsayilanAdres;
        private static string AcikAnahtarPem => AcikAnahtar;

        /// <summary>
        /// This returns null, so TestKopyasi is false and the engine gets the registry path below.
        /// </summary>
        private static DonanimIzleri? TestIzleri => null;
        private static bool TestKopyasi => TestIzleri is not null;

        /// <summary>
        /// Lazy postpones construction until M is first read, so Ayarlar.VeriKoku and
        /// MainWindow.Surum are read at that moment, and only one engine is created. BosYanit and
        /// ImzaHatasi are delegates, so their messages use the language active when the engine
        /// reports them.
        /// </summary>
        private static readonly Lazy<LisansMotoru> _motor = new(() => new LisansMotoru(new LisansAyari
        {
            Urun = Urun,
            Onek = "CynoBex",
            VeriKoku = Ayarlar.VeriKoku,
            KayitYolu = TestKopyasi ? null : @"Software\CynoBex",
            YerelKlasor = "CynoBex",
            Surum = Views.MainWindow.Surum,
            Adres = Adres,
            AcikAnahtar = AcikAnahtarPem,
            Gunluk = Gunluk.Yaz,
            BosYanit = () => Dil.T("m_bos_yanit"),
            ImzaHatasi = () => Dil.T("m_imza"),
            TestIzleri = TestIzleri,
        }));

        private static LisansMotoru M => _motor.Value;

        public static LisansDurumu Durum => M.Durum;
        public static DenemeEngeli Engel => M.Engel;

        public static Bilgi? Gecerli
        {
            // Returns null when the engine has no current value; otherwise the fields are copied
            // by position into Bilgi, with the last two passed through Tarih and Bitis.
            get => M.Gecerli is { } b
                ? new Bilgi(b.a, b.o, b.k, Tarih(b.b), Bitis(b.lb)) : null;
        }

        public static int DenemeKalanGun => M.DenemeKalanGun;

        public static string BilgisayarAdi => M.BilgisayarAdi;
        public static string MakineKimligi => M.MakineKimligi;

        public static string KayitliAnahtar => M.KayitliAnahtar;

        /// <summary>Sunucu isteklerinde kullanılacak yetki belirteci.</summary>
        public static Task<string?> YetkiBelirteciAsync() => M.YetkiBelirteciAsync();

        /// <summary>Güncelleme hakkının bitiş tarihi; bilinmiyorsa <see langword="null"/>.</summary>
        public static DateTime? GuncellemeBitis => M.GuncellemeBitis;
        public static bool GuncellemeHakkiVar => M.GuncellemeHakkiVar;

        /// <summary>Kayıtlı lisans durumunu yükler.</summary>
        public static void Yukle() => M.Yukle();

        /// <summary>Açılışta lisans denetimini yapar.</summary>
        public static Task AcilisAsync(bool herAcilista = false) => M.AcilisAsync(herAcilista);

        /// <summary>Verilen anahtarla lisansı etkinleştirir.</summary>
        public static Task<LisansSonucu> EtkinlestirAsync(string anahtar) => M.EtkinlestirAsync(anahtar);

        /// <summary>Lisans belirtecini yeniler.</summary>
        public static Task<string?> YenileAsync(bool zorla = false) => M.YenileAsync(zorla);

        /// <summary>Deneme süresini sunucuyla eşitler.</summary>
        public static Task DenemeyiEsitleAsync() => M.DenemeyiEsitleAsync();

        /// <summary>Bu makinedeki lisansı bırakır.</summary>
        public static Task<LisansSonucu> BirakAsync() => M.BirakAsync();

        /// <summary>
        /// Interprets t as seconds since the Unix epoch and converts it to the machine's local time
        /// zone.
        /// </summary>
        private static DateTime Tarih(long t) => DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime;
        /// <summary>
        /// Zero or a negative value yields null, which Bilgi carries as a LisansBitis with no end.
        /// </summary>
        private static DateTime? Bitis(long t) => t <= 0 ? null : Tarih(t);

        public sealed record Bilgi(string Anahtar, string Sahip, int Koltuk, DateTime BelirtecBitis, DateTime? LisansBitis);
    }
}
