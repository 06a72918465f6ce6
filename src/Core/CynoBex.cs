using System;using System.Linq;
namespace CynoBex.Core
{
    /// <summary>
    /// One publish destination; of its secret values, only AnahtarSifreli and ParolaSifreli are
    /// serialized, and TamAdres combines Url, Anahtar, Kullanici and Parola into the address
    /// actually used.
    /// </summary>
    public sealed class YayinHedefi
    {
        public int Numara { get; set; }
        public bool Etkin { get; set; }
        public string Hedef { get; set; } = "Custom RTMP Server";
        public string Url { get; set; } = "";                  // rtmp://...
        /// <summary>Sunucu akış adı (örn. Facebook'un "Akış anahtarı"). RTMP yolu olarak URL'in sonuna eklenir.</summary>
        public string AnahtarSifreli { get; set; } = "";          // DPAPI ile korunur
        public int BitrateKbps { get; set; } = 4000;
        public string Cozunurluk { get; set; } = "1920x1080";
        public int SesKbps { get; set; } = 128;
        public string Kodlayici { get; set; } = "auto";
        public string Profil { get; set; } = "high";
        public string Hiz { get; set; } = "";
        public int AnahtarKareSn { get; set; } = 2;
        public bool Cbr { get; set; } = true;
        public bool Yayin1Kalitesi { get; set; }
        public string Kullanici { get; set; } = "";
        /// <summary>
        /// Written only through the Parola setter; holds "" when no password is set, otherwise
        /// "dpapi:" followed by base64 ciphertext.
        /// </summary>
        public string ParolaSifreli { get; set; } = "";
        public int VideoKaynagi { get; set; }

        /// <summary>
        /// Decrypts on every read and encrypts on every write, so the JSON only ever contains the
        /// protected form; assigning null or "" clears the stored value to "".
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string Parola { get => Coz(ParolaSifreli); set => ParolaSifreli = Sifrele(value); }
        /// <summary>
        /// Same pattern as Parola, over AnahtarSifreli.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string Anahtar { get => Coz(AnahtarSifreli); set => AnahtarSifreli = Sifrele(value); }

        /// <summary>RTMP çıkışında kullanıcı/parola varsa adrese URL-güvenli biçimde gömülür.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string TamAdres
        {
            get
            {
                var adres = (string.IsNullOrWhiteSpace(Anahtar)
                    ? Url.Trim() : Url.TrimEnd('/') + "/" + Anahtar.Trim());
                // Credentials are injected only when Kullanici is non-blank and the scheme starts
                // with "rtmp" (so rtmps, rtmpt and similar also qualify); a password without a
                // user name is never added.
                if (Kullanici.Trim().Length > 0 && adres.StartsWith("rtmp", StringComparison.OrdinalIgnoreCase))
                {
                    int s = adres.IndexOf("://", StringComparison.Ordinal);
                    if (s > 0 && !adres[(s + 3)..].Split('/')[0].Contains('@'))
                        adres = adres[..(s + 3)] + Uri.EscapeDataString(Kullanici.Trim()) + ":"
                                + Uri.EscapeDataString(Parola) + "@" + adres[(s + 3)..];
                }
                return adres;
            }
        }

        /// <summary>Boş veya kabul edilen yayın protokollerinden biriyle başlayan hedef adresi.</summary>
        public static bool AdresGecerli(string adres)
        {
            // Null is treated as empty, and an empty address counts as valid, meaning no
            // destination is set.
            string temiz = (adres ?? "").Trim();
            if (temiz.Length == 0) return true;
            int semaSonu = temiz.IndexOf("://", StringComparison.Ordinal);
            // A result of 0 or less rejects both a missing "://" and one with nothing before it.
            if (semaSonu <= 0) return false;
            string protokol = temiz[..semaSonu].ToLowerInvariant();
            return protokol is "rtmp" or "rist" or "http" or "rtmps" or "https" or "rtmpt"
                or "rtmpe" or "rtmpte" or "rtmpts" or "srt" or "udp" or "rtp" or "tcp";
        }

        /// <summary>
        /// CurrentUser scope with no extra entropy, so only the same Windows user profile can
        /// decrypt the result; the "dpapi:" prefix is what Coz checks for.
        /// </summary>
        private static string Sifrele(string d) => string.IsNullOrEmpty(d) ? "" :
            "dpapi:" + Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(d), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        private static string Coz(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (!s.StartsWith("dpapi:")) return s; // eski açık metin değerler olduğu gibi okunur
            try
            {
                // s[6..] drops the six-character "dpapi:" prefix; bad base64 and data protected
                // under another user both end in the catch.
                return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(s[6..]), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch { return ""; } // bu bilgisayar/kullanıcı ile şifrelenmemiş — boş gösterilir
        }
    }
    // ============================================================ Çıkışlar
    /// <summary>Bir çıkışın NDI/OMT/SRT ayarları.</summary>
    public sealed class CikisAyari
    {
        public int Numara { get; set; }
        public bool Ndi { get; set; }
        public bool Omt { get; set; }
        public bool Srt { get; set; }
        public int SrtPort { get; set; }
        /// <summary>
        /// Other values are allowed to be stored here; SrtAdresi simply leaves pbkeylen out of the
        /// address for them.
        /// </summary>
        public int SrtAnahtarUzunluk { get; set; }    // 16 | 24 | 32, diğer değerler adrese eklenmez
        public int SrtBitrateKbps { get; set; }
        public string Kaynak { get; set; } = "Output";
        public string Aciklama { get; set; } = "";
        public string SrtMod { get; set; } = "Listener";  // Listener | Caller | Rendezvous
        /// <summary>Caller için uzak adres, listener için dinlenen arayüz; boşsa caller'da 127.0.0.1,
        /// listener'da 0.0.0.0 kullanılır (bkz. <see cref="SrtAdresi"/>).</summary>
        public string SrtHost { get; set; } = "";
        /// <summary>SRT gecikmesi (ms).</summary>
        public int SrtGecikmeMs { get; set; } = 200;
        /// <summary>
        /// Written only through the SrtParola setter, using the same "dpapi:" format as
        /// YayinHedefi.
        /// </summary>
        public string SrtParolaSifreli { get; set; } = ""; // DPAPI
        /// <summary>SRT stream id; boşsa adrese eklenmez.</summary>
        public string SrtStreamId { get; set; } = "";

        /// <summary>
        /// Unlike Coz, a null or unprefixed stored value is returned exactly as stored, so null
        /// stays null rather than becoming "".
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string SrtParola
        {
            get
            {
                string s = SrtParolaSifreli;
                if (string.IsNullOrEmpty(s) || !s.StartsWith("dpapi:")) return s;
                try
                {
                    return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                        Convert.FromBase64String(s[6..]), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                }
                catch { return ""; }
            }
            // Null or "" clears the storage; any other value is encrypted under the current user
            // and prefixed with "dpapi:".
            set => SrtParolaSifreli = string.IsNullOrEmpty(value) ? "" :
                "dpapi:" + Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(value), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }

        /// <summary>SRT ayarlarından srt:// adresini kurar; gecikme adrese mikrosaniye olarak yazılır.</summary>
        public static string SrtAdresi(string mod, string host, int port, int gecikmeMs, string parola, int anahtarUzunluk, string streamId)
        {
            // The mode is lowercased and a blank mode becomes "listener"; any other text is passed
            // through unchecked.
            mod = string.IsNullOrWhiteSpace(mod) ? "listener" : mod.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(host))
                host = mod == "caller" ? "127.0.0.1" : "0.0.0.0";
            var parametreler = new System.Collections.Generic.List<string>
                { "mode=" + mod, "latency=" + (Math.Max(0, gecikmeMs) * 1000) };
            if (!string.IsNullOrEmpty(parola))
                parametreler.Add("passphrase=" + Uri.EscapeDataString(parola));
            // Any other key length, including 0, leaves pbkeylen out of the address.
            if (anahtarUzunluk is 16 or 24 or 32)
                parametreler.Add("pbkeylen=" + anahtarUzunluk);
            if (!string.IsNullOrWhiteSpace(streamId))
                parametreler.Add("streamid=" + Uri.EscapeDataString(streamId.Trim()));
            return $"srt://{host.Trim()}:{port}?" + string.Join("&", parametreler);
        }

        /// <summary>Adresteki parola, anahtar ve kimlik bilgilerini gizler.</summary>
        public static string GizliAdres(string adres)
        {
            // First pass masks the values of the listed query parameters. The lookbehind requires
            // a name to start the token, so "&key=abc" becomes "&key=***" while "pbkeylen=16" and
            // "mykey=x" stay unchanged.
            string s = System.Text.RegularExpressions.Regex.Replace(adres,
                @"(?i)(?<![A-Za-z0-9_])(passphrase|streamid|token|key|auth|password|pass)=[^&\s""]*", "$1=***");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(?i)(rtmp[a-z]*://[^/\s]+/[^/\s]+/)\S+", "$1***");
            return System.Text.RegularExpressions.Regex.Replace(s, @"(?i)(://)[^/@\s:]+:[^/@\s]*@", "$1***:***@");
        }

        /// <summary>Boş, köşeli parantezli IPv6 ya da ad/IPv4 biçimindeki host.</summary>
        public static bool HostGecerli(string host)
            => string.IsNullOrEmpty(host) || System.Text.RegularExpressions.Regex.IsMatch(host.Trim(),
                @"^(\[[0-9A-Fa-f:.]+\]|[A-Za-z0-9.\-_]{1,253})$");
    }

    // ================================================== Donanım Aktivatörleri
    /// <summary>Bir MIDI olayını bir işleve bağlayan eşleme.</summary>
    public sealed class AktivatorEslemesi
    {
        public int Numara { get; set; }
        public string Olay { get; set; } = "Input";   // Scene | Input
        public string Girdi { get; set; } = "";
        public int KapaliDeger { get; set; }
        /// <summary>
        /// Defaults to the MidiCikisi.TurNote constant, so this stores the same string form used
        /// there.
        /// </summary>
        public string Tur { get; set; } = MidiCikisi.TurNote;           // Note | Control | Aftertouch
        public int Kanal { get; set; } = 1;           // MIDI kanalı
        public int AcikDeger { get; set; } = 127;
        /// <summary>
        /// A shallow copy is enough here because every member is an int or an immutable string.
        /// </summary>
        public AktivatorEslemesi Kopya() => (AktivatorEslemesi)MemberwiseClone();
    }

    // ==================================================== Klavye Kısayolları
    /// <summary>Bir tuş tetiklendiğinde çalışacak fonksiyon. <see cref="Fonksiyon"/> uygulamanın
    /// hangi komutu başlattığını, <see cref="Girdi"/> varsa giriş adını, <see cref="Deger"/> ise
    /// komutun isteyebileceği kaynak/sahne adı gibi bilgiyi taşır.</summary>
    public sealed class Kisayol
    {
        public string Tus { get; set; } = "";
        public string Fonksiyon { get; set; } = "";
        public string Girdi { get; set; } = "";
        public string Deger { get; set; } = "";
        public int SureMs { get; set; }
        public bool Genel { get; set; }
    }

    // ======================================================= Betikler
    /// <summary>Adı ve kodu ile kaydedilen betik.</summary>
    public sealed class BetikTanimi
    {
        public string Ad { get; set; } = "Script1";
        public string Kod { get; set; } = "";
    }

    // ================================================= Veri Kaynakları
    /// <summary>Dosyadan veya yoldan veri alınan kaynak; eşlemeleri bağlı girdilere yansıtır.</summary>
    public sealed class VeriKaynagi
    {
        public string Ad { get; set; } = "";
        public string Tur { get; set; } = "";
        public string Dosya { get; set; } = "";
        public string Yol { get; set; } = "";
        public string Alanlar { get; set; } = "";
        public bool IlkSatirBaslik { get; set; } = true;   // tablosal kaynaklarda sütun adı
        public double AralikSn { get; set; } = 5;          // otomatik ilerletmede beklenen süre (sn)
        public bool Dongu { get; set; } = true;            // sona gelince başa
        public double YenilemeSn { get; set; } = 60;
        public bool OtoIlerle { get; set; }
        /// <summary>
        /// Starts as an empty list so that Kopya can enumerate it without a null check.
        /// </summary>
        public System.Collections.Generic.List<VeriEsleme> Eslemeler { get; set; } = new();

        public VeriKaynagi Kopya()
        {
            // MemberwiseClone would leave both objects sharing one Eslemeler list, so the list is
            // replaced with a new list of copied mappings.
            var k = (VeriKaynagi)MemberwiseClone();
            k.Eslemeler = [.. Eslemeler.Select(e => e.Kopya())];
            return k;
        }
    }
    /// <summary>Veri kaynağındaki bir alanın bağlı girdiye eşlenmesi.</summary>
    public sealed class VeriEsleme
    {
        public bool? Gorsel { get; set; }
        public string Girdi { get; set; } = "";
        public string Alan { get; set; } = "";
        /// <summary>
        /// A shallow copy is enough because the members are strings, ints and a nullable bool.
        /// </summary>
        public VeriEsleme Kopya() => (VeriEsleme)MemberwiseClone();
        public string Sutun { get; set; } = "";
        public string Tablo { get; set; } = "";
        public int Satir { get; set; } = -1;
        public string Bicim { get; set; } = "";
    }

    // ===================================================== Harici çıkış
    /// <summary>Bir aygıta verilen harici çıkışın ayarları.</summary>
    public sealed class HariciCikis
    {
        public bool Etkin { get; set; }
        public int Aygit { get; set; }
        public int Kaynak { get; set; } = 1;
        public bool Alfa { get; set; }
        public bool DusukGecikme { get; set; }
    }
}
