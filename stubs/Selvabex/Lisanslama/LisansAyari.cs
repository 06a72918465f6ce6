// Stand-in for the maker's library Selvabex.Lisanslama (not served): LisansAyari, LisansSonucu,
// LisansMakinesi, LisansBelirteci and DonanimIzleri, written from Core/Lisans.cs and Views/LisansWindow.cs.
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Selvabex.Lisanslama;

/// <summary>Lisans motorunun ayarları: ürün, kayıt yerleri, sunucu adresi ve yanıtları imzalayan açık anahtar.</summary>
public sealed class LisansAyari
{
    public required string Urun { get; init; }
    /// <summary>Kayıt dosyalarının adındaki önek.</summary>
    public required string Onek { get; init; }
    public required string VeriKoku { get; init; }
    /// <summary>HKCU altındaki kayıt defteri yolu; null ise durum yalnız dosyalarda tutulur.</summary>
    public string? KayitYolu { get; init; }
    /// <summary>LocalAppData altındaki klasör.</summary>
    public required string YerelKlasor { get; init; }
    public required string Surum { get; init; }
    public required string Adres { get; init; }
    /// <summary>Sunucu yanıtlarını ve belirteçleri imzalayan EC P-256 açık anahtarı (PEM).</summary>
    public required string AcikAnahtar { get; init; }
    public required Action<string> Gunluk { get; init; }
    public required Func<string> BosYanit { get; init; }
    public required Func<string> ImzaHatasi { get; init; }
    /// <summary>Test kopyalarında makinenin izleri yerine kullanılır.</summary>
    public DonanimIzleri? TestIzleri { get; init; }
}

/// <summary>Sunucu işleminin sonucu: "tamam", "dolu", "gecersiz", "suresi-doldu", "birakildi", diğerleri hata.</summary>
public sealed record LisansSonucu(string Durum, string Mesaj, IReadOnlyList<LisansMakinesi> Makineler, string? TasimaAdresi)
{
    public LisansSonucu(string durum, string mesaj) : this(durum, mesaj, [], null) { }
}

/// <summary>Lisansın koltuklarını tutan bilgisayarlardan biri.</summary>
public sealed record LisansMakinesi(string Etiket, DateTime SonGorulme);

/// <summary>
/// Sunucunun imzaladığı belirtecin içeriği: a anahtar, o sahip, k koltuk, b belirteç bitişi, lb lisans bitişi
/// (≤0 süresiz), g güncelleme hakkı bitişi (≤0 bilinmiyor), m makine kimliği, u ürün, t "lisans" ya da "deneme";
/// zamanlar Unix saniyesi.
/// </summary>
public sealed record LisansBelirteci(string a = "", string o = "", int k = 1, long b = 0, long lb = 0, long g = 0,
    string m = "", string u = "", string t = "");

/// <summary>Bu bilgisayarı tanıyan izler; kimlik bunların özetidir.</summary>
public sealed class DonanimIzleri
{
    public DonanimIzleri(string bilgisayarAdi, IReadOnlyList<string> izler)
    {
        BilgisayarAdi = bilgisayarAdi;
        Izler = izler;
    }

    public string BilgisayarAdi { get; }
    public IReadOnlyList<string> Izler { get; }

    public string Kimlik => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", Izler))))[..32];

    /// <summary>Windows'ta MachineGuid, başka sistemlerde /etc/machine-id; okunamazsa bilgisayar adı.</summary>
    public static DonanimIzleri Oku()
    {
        var izler = new List<string>();
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (k?.GetValue("MachineGuid") is string g) izler.Add(g);
            }
            else if (File.Exists("/etc/machine-id"))
                izler.Add(File.ReadAllText("/etc/machine-id").Trim());
        }
        catch (Exception) { }
        izler.RemoveAll(string.IsNullOrWhiteSpace);
        if (izler.Count == 0) izler.Add(Environment.MachineName);
        return new DonanimIzleri(Environment.MachineName, izler);
    }
}
