/*
 * Tests how settings are saved to and loaded from ayarlar.json in the real data root,
 * Ayarlar.VeriKoku. Loading fills missing list sections with defaults and moves an unreadable file
 * aside before falling back to defaults. The same file also checks project export, the restart
 * signature, and the helpers that build SRT and streaming URLs.
 */
using CynoBex.Core;
using Xunit;

namespace CynoBex.Tests;

public class AyarlarTests
{
    /// <summary>
    /// The tests write this real settings file, so they share it with any other code that uses the
    /// same data root.
    /// </summary>
    private static string Dosya => Path.Combine(Ayarlar.VeriKoku, "ayarlar.json");

    [Fact]
    public void KaydetVeYukle()
    {
        // Saving goes through a temporary .tmp file, which must not remain once the save is done.
        new Ayarlar { ApiPort = 9000 }.Kaydet();
        Assert.Equal(9000, Ayarlar.Yukle().ApiPort);
        Assert.False(File.Exists(Dosya + ".tmp"));
    }

    [Fact]
    public void EksikBolumlerTamamlanir_BozukDosyaKenaraAlinir()
    {
        // A file holding a single streaming target is topped up on load to 5 targets, 4 outputs
        // and 8 stingers.
        File.WriteAllText(Dosya, "{\"YayinHedefleri\":[{\"Numara\":2}]}");
        var a = Ayarlar.Yukle();
        Assert.Equal(5, a.YayinHedefleri.Count);
        Assert.Equal(4, a.CikisAyarlari.Count);
        Assert.Equal(8, a.Stingerlar.Count);

        // An unparseable file gives default settings, and its original text is kept in
        // ayarlar.json.bozuk.
        File.WriteAllText(Dosya, "{bad");
        Assert.Equal(new Ayarlar().ApiPort, Ayarlar.Yukle().ApiPort);
        Assert.Equal("{bad", File.ReadAllText(Dosya + ".bozuk"));
    }

    [Fact]
    public void ProjeyeYaz_BilgisayaraOzelAlanlarDisarida()
    {
        var a = new Ayarlar();
        // Project export leaves out per-machine fields such as the API port, language and window
        // position, and keeps shared ones such as streaming targets.
        var proje = a.ProjeyeYaz();
        Assert.False(proje.ContainsKey("ApiPort"));
        Assert.False(proje.ContainsKey("Dil"));
        Assert.False(proje.ContainsKey("PencereSol"));
        Assert.True(proje.ContainsKey("YayinHedefleri"));
        // Changing ApiPort changes the restart signature, which is how a change that needs a
        // restart is spotted.
        var imza = a.YenidenBaslatImzasi();
        a.ApiPort++;
        Assert.NotEqual(imza, a.YenidenBaslatImzasi());
    }

    [Fact]
    public void YayinVeSrtAdresleri()
    {
        Assert.Equal("srt://127.0.0.1:9000?mode=caller&latency=120000&passphrase=a%26b&pbkeylen=32&streamid=cam%201",
            CikisAyari.SrtAdresi("Caller", "", 9000, 120, "a&b", 32, "cam 1"));
        // An empty mode becomes listener on 0.0.0.0.
        Assert.Equal("srt://0.0.0.0:10001?mode=listener&latency=200000", CikisAyari.SrtAdresi("", "", 10001, 200, "", 0, ""));
        // The last path segment and the query are replaced by ***.
        Assert.Equal("rtmp://h/live/***", CikisAyari.GizliAdres("rtmp://h/live/abc?token=1"));
        // The user and password are placed before the host, escaped ("p w" becomes "p%20w"), and
        // the key is appended as a path segment.
        Assert.Equal("rtmp://u:p%20w@h/live/abc",
            new YayinHedefi { Url = "rtmp://h/live", AnahtarSifreli = "abc", Kullanici = "u", ParolaSifreli = "p w" }.TamAdres);
        Assert.False(YayinHedefi.AdresGecerli("ftp://x"));
        Assert.True(YayinHedefi.AdresGecerli("srt://h:9000"));
        // A bracketed IPv6 literal is a valid host; a name with a space is not.
        Assert.True(CikisAyari.HostGecerli("[::1]"));
        Assert.False(CikisAyari.HostGecerli("a b"));
    }
}
