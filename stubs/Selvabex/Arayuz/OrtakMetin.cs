// Stand-in for Selvabex.Arayuz.OrtakMetin (the maker's shared UI library, not served): the texts the shared
// dialogs carry themselves, in the program's current language (Dil.Kod), English otherwise. Also the theme
// lookups the stand-in windows share.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CynoBex.Core;

namespace Selvabex.Arayuz;

public static class OrtakMetin
{
    private static readonly Dictionary<string, (string tr, string en)> Metinler = new()
    {
        ["ls_degistir"] = ("Anahtarı değiştir", "Change key"),
        ["ls_koltuk"] = ("Koltuk", "Seats"),
        ["ls_yonet"] = ("Lisansı yönet", "Manage licence"),
        ["lk_lisansli"] = ("Lisanslı", "Licensed"),
        ["lk_deneme"] = ("Deneme sürümü — {0} gün kaldı", "Trial — {0} days left"),
        ["lk_kurulmadi"] = ("Lisans henüz kurulmadı", "Licence not set up yet"),
        ["lk_sahip"] = ("Sahip", "Owner"),
        ["lk_anahtar"] = ("Anahtar", "Key"),
        ["lk_bitis"] = ("Lisans bitişi", "Licence ends"),
        ["lk_suresiz"] = ("Süresiz", "Perpetual"),
        ["lk_guncelleme"] = ("Güncelleme hakkı", "Updates until"),
        ["lk_bitti"] = ("{0} (sona erdi)", "{0} (ended)"),
        ["lk_belirtec"] = ("Doğrulama geçerli", "Verified until"),
        ["lk_bilgisayar"] = ("Bilgisayar", "Computer"),
        ["ac_motor"] = ("Video motoru başlatılıyor…", "Starting the video engine…"),
        ["ac_cikislar"] = ("Çıkışlar hazırlanıyor…", "Preparing outputs…"),
        ["ac_yukleniyor"] = ("Yükleniyor…", "Loading…"),
        ["ac_hazir"] = ("Hazır", "Ready"),
        ["evet"] = ("Evet", "Yes"),
        ["hayir"] = ("Hayır", "No"),
        ["kapat"] = ("Kapat", "Close"),
        ["iptal"] = ("İptal", "Cancel"),
        ["gn_indiriliyor"] = ("cynoBex {0} indiriliyor…", "Downloading cynoBex {0}…"),
        ["gn_uygulaniyor"] = ("Güncelleme hazırlanıyor…", "Preparing the update…"),
        ["gh_baslik"] = ("Güncelleme hakkı sona erdi", "Update entitlement ended"),
        ["gh_govde"] = ("Yeni sürüm {0} yayımlandı. Bu lisansın güncelleme hakkı {1} tarihinde sona erdi; yeni sürümü kurmak için güncelleme hakkını yenileyin.",
            "Version {0} is out. This licence's update entitlement ended on {1}; renew it to install the new version."),
        ["gh_kopyala"] = ("Anahtarı kopyala", "Copy key"),
        ["gd_yalniz_windows"] = ("Güvenlik duvarı yalnız Windows'ta onarılabilir.", "The firewall can only be repaired on Windows."),
        ["gd_izin_yok"] = ("Yönetici izni verilmedi.", "Administrator permission was not given."),
        ["gd_netsh"] = ("netsh {0} koduyla bitti.", "netsh ended with code {0}."),
        ["ks_servis_yok"] = ("Konuşma servisi 127.0.0.1:{0} adresinde yanıt vermiyor.", "The speech service on 127.0.0.1:{0} does not answer."),
    };

    /// <summary>Anahtarın geçerli dildeki metni; bilinmeyen anahtar kendisi olarak döner.</summary>
    public static string T(string anahtar)
        => Metinler.TryGetValue(anahtar, out var m) ? (Dil.Kod == "tr" ? m.tr : m.en) : anahtar;

    public static string T(string anahtar, params object[] a) => string.Format(T(anahtar), a);
}

/// <summary>Programın koyu temasından fırça ve pencere stili; tema yüklenmemişse koyu yedek renkler.</summary>
internal static class Tema
{
    public static Brush Firca(string anahtar, string yedek)
        => Application.Current?.TryFindResource(anahtar) as Brush
           ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString(yedek));

    public static Brush Metin1 => Firca("Text1", "#EDEDF0");
    public static Brush Metin2 => Firca("Text2", "#9A9AA3");

    public static Button Dugme(string metin)
        => new() { Content = metin, MinWidth = 90, Height = 32, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(8, 0, 0, 0) };

    /// <summary>KoyuPencere stilini uygular; yoksa koyu zemin ve açık yazı verir.</summary>
    public static void Pencere(Window w)
    {
        if (Application.Current?.TryFindResource("KoyuPencere") is Style s) w.Style = s;
        else
        {
            w.Background = Firca("Bg2", "#1E1E23");
            w.Foreground = Metin1;
        }
    }
}
