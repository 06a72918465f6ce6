/*
 * Tests the HTTP/TCP API helpers through their static entry points, so most cases need no running
 * server. Access checks read a fresh Ayarlar per case. The failed-login counter is static state
 * shared across tests, so its test uses an address no other test touches. Line reading is checked
 * over a MemoryStream and over a stream that yields one byte per read.
 */
using System.Net;
using System.Text;
using CynoBex.Core;
using CynoBex.Core.Api;
using CynoBex.Core.Mixer;
using Xunit;

namespace CynoBex.Tests;

// The control layer (J52-J57) along paths that load without WPF: query strings, the function
// catalogue, the access rules of the HTTP/TCP API, the log masking, the served pages and the MIDI
// feedback messages. Activator events carry a Girdi (which holds a WPF Rect), so they are not run.
public class ApiTests
{
    [Fact]
    public void SorguCoz_AnahtarlarBuyukKucukHarfDuyarsiz_ArtiBosluk_SonDegerGecerli()
    {
        // Keys match regardless of case, "+" becomes a space while "%2B" becomes a literal plus,
        // the later INPUT=3 replaces Input=2, and a bare key maps to "".
        var p = VmixApiSunucusu.SorguCoz("Function=Cut&Input=2&Value=a%2Bb+c&INPUT=3&bayrak");

        Assert.Equal("Cut", p["FUNCTION"]);
        Assert.Equal("a+b c", p["value"]);
        Assert.Equal("3", p["input"]);
        Assert.Equal("", p["bayrak"]);
    }

    [Fact]
    public void Katalog_AdaGoreBulur_IkraFonksiyonuRouterAdiyla()
    {
        // Bul trims the name and ignores case; an unknown name gives null.
        Assert.Equal("Transition", FonksiyonKatalogu.Bul(" cut ").Kategori);
        Assert.Null(FonksiyonKatalogu.Bul("nope"));
        // These counts pin the catalogue size, so adding or removing a function or category must
        // update them.
        Assert.Equal(16, FonksiyonKatalogu.Kategoriler.Count());
        Assert.Equal(560, FonksiyonKatalogu.Tum.Length);
        // The catalogue offers the caption function under the name the router runs.
        Assert.NotNull(FonksiyonKatalogu.Bul("ikraautocaption"));
        Assert.Null(FonksiyonKatalogu.Bul("SelvabexAutoCaption"));
    }

    [Fact]
    public void FonksiyonBilgisi_ParametreKurallari()
    {
        // The parameter list is comma separated; "Value=-1..1" both marks a value and gives its
        // description, and "Input" marks an input.
        var denge = new FonksiyonBilgisi("Audio", "SetBalance", "Value=-1..1,Input");
        Assert.True(denge.GirdiAlir);
        Assert.True(denge.DegerAlir);
        Assert.Equal("-1..1", denge.DegerAciklamasi);
        Assert.False(denge.SureAlir);

        // With InputName in front, neither the input flag nor the value flag is set, and no value
        // description comes back.
        var ad = new FonksiyonBilgisi("Input", "X", "InputName,Value=Metin");
        Assert.False(ad.GirdiAlir);
        Assert.False(ad.DegerAlir);
        Assert.Equal("", ad.DegerAciklamasi);

        // Here Value=Metin leads the list, so its description "Metin" is returned.
        Assert.Equal("Metin", new FonksiyonBilgisi("Title", "X", "Value=Metin,x,Input").DegerAciklamasi);
        // A transition takes a duration even without a Duration entry, while any other category
        // needs Duration listed.
        Assert.True(new FonksiyonBilgisi("Transition", "Fade", "Input").SureAlir);
        Assert.True(new FonksiyonBilgisi("Audio", "X", "Value,Duration").SureAlir);
    }

    [Fact]
    public void AdresIzinli_YerelAgVarsayilan_UzakAdresReddedilir_ListeYerelAgKuralininYerineGecer()
    {
        var a = new Ayarlar();
        // By default loopback, private IPv4, its IPv4-mapped IPv6 form and link-local IPv6 are
        // accepted, a public address is refused, and null is refused.
        Assert.True(ApiGuvenlik.AdresIzinli(a, IPAddress.Loopback));
        Assert.True(ApiGuvenlik.AdresIzinli(a, IPAddress.Parse("192.168.1.20")));
        Assert.True(ApiGuvenlik.AdresIzinli(a, IPAddress.Parse("192.168.1.20").MapToIPv6()));
        Assert.True(ApiGuvenlik.AdresIzinli(a, IPAddress.Parse("fe80::1")));
        Assert.False(ApiGuvenlik.AdresIzinli(a, IPAddress.Parse("8.8.8.8")));
        Assert.False(ApiGuvenlik.AdresIzinli(a, null));

        var liste = new Ayarlar { ApiIzinliAdresler = "10.0.0.0/8; 172.20.1.5" };
        Assert.True(ApiGuvenlik.AdresIzinli(liste, IPAddress.Parse("10.200.3.4")));
        Assert.True(ApiGuvenlik.AdresIzinli(liste, IPAddress.Parse("172.20.1.5")));
        Assert.False(ApiGuvenlik.AdresIzinli(liste, IPAddress.Parse("192.168.1.1")));
        Assert.True(ApiGuvenlik.AdresIzinli(liste, IPAddress.Loopback));

        Assert.True(ApiGuvenlik.AdresIzinli(new Ayarlar { ApiYalnizYerelAg = false }, IPAddress.Parse("8.8.8.8")));
        // A /33 prefix does not fit an IPv4 address, so nothing matches.
        Assert.False(ApiGuvenlik.Eslesir("10.0.0.0/33", IPAddress.Parse("10.0.0.1")));
    }

    [Fact]
    public void BasicYetki_IlkIkiNoktadanBoler_BozukBasligiReddeder()
    {
        // The password itself contains a colon, so only the first colon may split user from
        // password: "u:p:q" gives user u and password "p:q".
        var a = new Ayarlar { ApiKullanici = "u", ApiParolaSifreli = "p:q" };
        string Basic(string s) => "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        Assert.True(ApiGuvenlik.BasicDogru(a, Basic("u:p:q")));
        Assert.False(ApiGuvenlik.BasicDogru(a, Basic("u:p")));
        // Invalid base64, a scheme other than Basic, and a missing header all fail without
        // throwing.
        Assert.False(ApiGuvenlik.BasicDogru(a, "Basic %%%"));
        Assert.False(ApiGuvenlik.BasicDogru(a, "Bearer " + Basic("u:p:q")[6..]));
        Assert.False(ApiGuvenlik.BasicDogru(a, null));
        // A header written by hand is accepted just like one built with the local helper.
        Assert.True(ApiGuvenlik.BasicDogru(new Ayarlar { ApiKullanici = "u", ApiParolaSifreli = "p" }, "Basic dTpw"));
    }

    [Fact]
    public void YanlisParola_OnHatadanSonraKilitler_BasariKilidiKaldirir()
    {
        // The lockout counter is static and per address, so an address used nowhere else keeps
        // other tests from adding to it.
        var ip = IPAddress.Parse("203.0.113.77");
        // Nine failures do not lock; the tenth does, and one success clears the lock.
        for (int i = 0; i < 9; i++) ApiGuvenlik.HataKaydet(ip);
        Assert.False(ApiGuvenlik.Kilitli(ip));
        ApiGuvenlik.HataKaydet(ip);
        Assert.True(ApiGuvenlik.Kilitli(ip));
        ApiGuvenlik.BasariKaydet(ip);
        Assert.False(ApiGuvenlik.Kilitli(ip));
    }

    [Fact]
    public void TarayiciDenetimi_BaskaKokenReddedilir_AyniKokenVeBetikGecer()
    {
        var a = new Ayarlar();
        // Headers are collected one raw line at a time through BaslikEkle, as the server reads
        // them.
        ApiGuvenlik.Basliklar B(params string[] satirlar)
        {
            var b = new ApiGuvenlik.Basliklar();
            foreach (var s in satirlar) ApiGuvenlik.BaslikEkle(b, s);
            return b;
        }

        // An Origin that differs from the Host is refused, while a matching Origin passes.
        Assert.Equal("Cross-origin request blocked", ApiGuvenlik.TarayiciDenetimi(a,
            B("Host: 127.0.0.1:8188", "Origin: http://kotu.example"), "/api?Function=Cut", false));
        Assert.Null(ApiGuvenlik.TarayiciDenetimi(a,
            B("Host: 127.0.0.1:8188", "Origin: http://127.0.0.1:8188"), "/api?Function=Cut", false));
        // A browser User-Agent with no Origin is refused, while a script client such as curl
        // passes without one.
        Assert.Equal("Browser request without origin information blocked", ApiGuvenlik.TarayiciDenetimi(a,
            B("Host: 127.0.0.1:8188", "User-Agent: Mozilla/5.0 AppleWebKit/537.36"), "/api?Function=Cut", false));
        Assert.Null(ApiGuvenlik.TarayiciDenetimi(a, B("Host: 127.0.0.1:8188", "User-Agent: curl/8"), "/api?Function=Cut", false));
        // A Host header naming a non-local name is refused before any other check.
        Assert.Equal("Host not allowed", ApiGuvenlik.TarayiciDenetimi(a, B("Host: kotu.example"), "/api", false));
    }

    [Fact]
    public void HttpIstegiMi_VeAgYolu()
    {
        // Both an HTTP request line and a header line count as HTTP, so a browser hitting the TCP
        // port is recognised; a TCP FUNCTION command does not.
        Assert.True(ApiGuvenlik.HttpIstegiMi("GET / HTTP/1.1"));
        Assert.True(ApiGuvenlik.HttpIstegiMi("Host: 127.0.0.1"));
        Assert.False(ApiGuvenlik.HttpIstegiMi("FUNCTION Cut Input=1"));

        // UNC paths in either slash form and file URIs with a host count as network paths; a local
        // drive and file URIs with no host or with localhost do not.
        Assert.True(ApiGuvenlik.AgYolu(@"\\srv\x"));
        Assert.True(ApiGuvenlik.AgYolu("//srv/x"));
        Assert.True(ApiGuvenlik.AgYolu("file://srv/x"));
        Assert.False(ApiGuvenlik.AgYolu("file:///C:/x"));
        Assert.False(ApiGuvenlik.AgYolu("file://localhost/C:/x"));
        Assert.False(ApiGuvenlik.AgYolu(@"C:\v\a.mp4"));
    }

    /// <summary>One byte per read, so a CR and its LF arrive in separate reads.</summary>
    private sealed class TekBaytAkis(byte[] veri) : MemoryStream(veri)
    {
        /// <summary>
        /// Math.Min keeps a zero-length buffer at zero length rather than slicing past its end.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> b, CancellationToken t = default) => base.ReadAsync(b[..Math.Min(1, b.Length)], t);
    }

    [Fact]
    public async Task SatirOkuyucu_SatirSonlari_AyriOkumadaCrLf_Sinir()
    {
        // Both CRLF and bare LF end a line, the last line is returned without a terminator, and
        // null marks the end of the stream.
        var o = new ApiGuvenlik.SatirOkuyucu(new MemoryStream(Encoding.ASCII.GetBytes("ab\r\ncd\nef")), Encoding.ASCII);
        Assert.Equal("ab", await o.SatirAsync(100));
        Assert.Equal("cd", await o.SatirAsync(100));
        Assert.Equal("ef", await o.SatirAsync(100));
        Assert.Null(await o.SatirAsync(100));

        // Although CR and LF arrive in separate reads, each pair counts as one line ending, so
        // "a\r\n\r\n" yields "a" and one empty line, not two.
        var tek = new ApiGuvenlik.SatirOkuyucu(new TekBaytAkis(Encoding.ASCII.GetBytes("a\r\n\r\nb\n")), Encoding.ASCII);
        Assert.Equal("a", await tek.SatirAsync(100));
        Assert.Equal("", await tek.SatirAsync(100));
        Assert.Equal("b", await tek.SatirAsync(100));

        // 500 bytes with no line ending exceed the 10-byte limit, so the reader throws instead of
        // buffering without bound.
        var uzun = new ApiGuvenlik.SatirOkuyucu(new MemoryStream(new byte[500]), Encoding.ASCII);
        await Assert.ThrowsAsync<ApiGuvenlik.SatirCokUzunException>(() => uzun.SatirAsync(10));
    }

    [Fact]
    public void ApiyeKapali_DinamikBetikHepReddedilir_SendKeysIzinle()
    {
        var a = new Ayarlar();
        // The dynamic script function is refused even with SendKeys allowed, and the name is
        // trimmed and compared without regard to case.
        Assert.True(FonksiyonYonlendirici.ApiyeKapali(" scriptstartdynamic ", new Ayarlar { ApiSendKeysIzin = true }));
        Assert.True(FonksiyonYonlendirici.ApiyeKapali("SendKeys", a));
        Assert.False(FonksiyonYonlendirici.ApiyeKapali("SendKeys", new Ayarlar { ApiSendKeysIzin = true }));
        Assert.False(FonksiyonYonlendirici.ApiyeKapali("Cut", a));
    }

    [Fact]
    public void GunlukDegeri_GizlileriMaskeler()
    {
        // For SRT output settings only the sixth pipe-separated field is masked; for a stream key
        // only the part after the comma; a password is masked whole, whatever the case of the
        // function name.
        Assert.Equal("1|caller|h|9000|120|***|32",
            VmixApiSunucusu.GunlukDegeri("IkraSrtOutputSettings", "1|caller|h|9000|120|gizli|32"));
        Assert.Equal("2,***", VmixApiSunucusu.GunlukDegeri("StreamingSetKey", "2,abc"));
        Assert.Equal("***", VmixApiSunucusu.GunlukDegeri("streamingsetpassword", "abc"));
    }

    [Fact]
    public void OynaticiSayfasi_GecerliKimlikIframe_GecersizKimlik400()
    {
        // Olustur returns a tuple of status, content type and body, and exposes Durum for the
        // status alone.
        var (durum, tip, govde) = OynaticiSayfasi.Olustur("yt=dQw4w9WgXcQ");
        Assert.Equal(200, durum);
        Assert.Equal("text/html", tip);
        Assert.Contains("src=\"https://www.youtube.com/embed/dQw4w9WgXcQ?", govde);
        // The origin parameter is built from the port the server actually listens on, EtkinPort.
        Assert.Contains("&origin=" + Uri.EscapeDataString($"http://127.0.0.1:{VmixApiSunucusu.EtkinPort}"), govde);

        // An id carrying markup, an id that is too short, and an empty query all give 400 instead
        // of a page.
        Assert.Equal(400, OynaticiSayfasi.Olustur("yt=abc%22%3E%3Cscript%3E").Durum);
        Assert.Equal(400, OynaticiSayfasi.Olustur("yt=abc").Durum);
        Assert.Equal(400, OynaticiSayfasi.Olustur("").Durum);
    }

    [Fact]
    public void AramaSayfasi_GecersizOda400_BilinmeyenOdaSiyahSayfa()
    {
        var odalar = new AramaOdalari(new Ayarlar());
        // A room name with a quote or angle bracket gives 400, and so does a query with no room at
        // all.
        Assert.Equal(400, AramaSayfasi.Olustur("oda=a'b<c", odalar).Durum);
        Assert.Equal(400, AramaSayfasi.Olustur("geri=pgm", odalar).Durum);
        // A well-formed but unknown room still gets a 200 page, and that page contains no script
        // element.
        var (durum, _, icerik) = AramaSayfasi.Olustur("oda=abcdef12&geri=pvw", odalar);
        Assert.Equal(200, durum);
        Assert.DoesNotContain("<script>", icerik);
    }

    [Fact]
    public void MidiCikisi_AktivatorDegeriNotaVeCcMesajinaCevrilir()
    {
        // The message packs status, data1 and data2 into the low three bytes: note-on on channel 1
        // is 0x90, note 60 is 0x3C and full value gives velocity 0x7F, hence 0x7F3C90.
        var nota = new AktivatorEslemesi { Tur = "Note", Kanal = 1, Numara = 60 };
        Assert.Equal(0x7F3C90, MidiCikisi.Mesaj(nota, 1.0));
        // Value 0 and NaN both give note-off 0x80 with velocity 0.
        Assert.Equal(0x3C80, MidiCikisi.Mesaj(nota, 0));
        Assert.Equal(0x3C80, MidiCikisi.Mesaj(nota, double.NaN));
        var cc = new AktivatorEslemesi { Tur = "ControlChange", Kanal = 2, Numara = 7, KapaliDeger = 0, AcikDeger = 127 };
        // Control change on channel 2 is 0xB1, controller 7 is 0x07, and 0.5 between 0 and 127
        // becomes 0x40, that is 64.
        Assert.Equal(0x4007B1, MidiCikisi.Mesaj(cc, 0.5));
        // Off 10, on 110: value 0 is still sent as a note on with velocity 10.
        Assert.Equal(0x0A3C90, MidiCikisi.Mesaj(new AktivatorEslemesi { Numara = 60, KapaliDeger = 10, AcikDeger = 110 }, 0));
    }
}
