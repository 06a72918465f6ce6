/*
 * Tests MixerMotoru static rules that need no inputs: multiview cell layouts, transition command
 * strings, fader gain, built-in title templates, NDI addresses and the files a list input expands
 * to. The list test works in its own temporary folder and deletes it in finally.
 */
using CynoBex.Core.Mixer;
using Xunit;

namespace CynoBex.Tests;

// MixerMotoru'nun WPF tipine dokunmayan statik kuralları (girdi oluşturmadan).
public sealed class MixerTests
{
    /// <summary>
    /// The cell count follows the layout string, and an empty string gives the 10-cell layout.
    /// </summary>
    [Theory]
    [InlineData("2+4", 6)]
    [InlineData("3x3", 9)]
    [InlineData("4x4", 16)]
    [InlineData("pvwpgm", 2)]
    [InlineData("", 10)]
    public void MultiView_duzeni_hucre_sayisi(string duzen, int adet)
        => Assert.Equal(adet, MixerMotoru.MultiViewHucreleri(duzen).Count);

    [Fact]
    public void MultiView_varsayilan_duzende_ilk_ikisi_pvw_pgm_sonra_ceyrek_hucreler()
    {
        // Tuples are (x, y, width, height, label) in fractions of the frame; pvw and pgm take the
        // top halves, and the rest are quarter cells below.
        var h = MixerMotoru.MultiViewHucreleri("2x3");
        Assert.Equal((0.0, 0.0, 0.5, 0.5, "pvw"), h[0]);
        Assert.Equal((0.5, 0.0, 0.5, 0.5, "pgm"), h[1]);
        Assert.Equal((0.25, 0.75, 0.25, 0.25, "5"), h[7]);
    }

    /// <summary>
    /// Fade becomes MIX with the frame count, slide matches regardless of case, reverse and
    /// vertical variants change the keyword or direction, and Cut or zero frames give an empty
    /// string.
    /// </summary>
    [Theory]
    [InlineData("Fade", 13, "MIX 13")]
    [InlineData("Cut", 13, "")]
    [InlineData("slide", 5, "SLIDE 5 LEFT")]
    [InlineData("WipeReverse", 5, "WIPE 5 RIGHT")]
    [InlineData("VerticalSlide", 5, "PUSH 5 LEFT")]
    [InlineData("Fade", 0, "")]
    public void Motor_gecisi(string efekt, int kare, string beklenen)
        => Assert.Equal(beklenen, MixerMotoru.MotorGecisi(efekt, kare));

    /// <summary>
    /// Volume 100 gives full gain, values above are capped at 1, and negative values give 0.
    /// </summary>
    [Theory]
    [InlineData(100, 1)]
    [InlineData(150, 1)]
    [InlineData(-5, 0)]
    public void Fader_genligi_dorduncu_kuvvet_ve_sinirli(int ses, double genlik)
        => Assert.Equal(genlik, MixerMotoru.FaderGenligi(ses), 10);

    [Fact]
    public void Yerlesik_baslik_sablonlari_listelenir_ve_alanlarini_verir()
    {
        // Only named entries are counted, so there are three named built-in templates.
        Assert.Equal(3, MixerMotoru.Sablonlar().Count(s => s.Ad.Length > 0));
        // Fields come back in template order, named element.property.
        Assert.Equal(["Baslik.Text", "Aciklama.Text"], MixerMotoru.AlanlariOku(MixerMotoru.SablonYolu("alt-yazi")!).Select(a => a.Ad));
        Assert.Equal(["Mesaj.Text"], MixerMotoru.AlanlariOku(MixerMotoru.SablonYolu("kayan-yazi")!).Select(a => a.Ad));
        // Saat alanı geri sayımın bulduğu biçimde: adı "Time" ile başlar, değeri "{0:" içerir.
        var saat = Assert.Single(MixerMotoru.AlanlariOku(MixerMotoru.SablonYolu("saat")!));
        Assert.Equal(("Time.Text", "{0:HH:mm:ss}", false), (saat.Ad, saat.Deger, saat.Gorsel));
    }

    [Theory]
    [InlineData("STUDIO (Cam 1)", "ndi://STUDIO/Cam 1")]
    [InlineData("ndi://A/B", "ndi://A/B")]
    [InlineData("Kamera", "ndi://Kamera")]
    public void Ndi_adresi(string ad, string adres) => Assert.Equal(adres, MixerMotoru.NdiAdresi(ad));

    [Fact]
    public void Liste_dosyalari_klasor_m3u_ve_dikey_cizgi()
    {
        var d = Directory.CreateTempSubdirectory("cynobex-liste-").FullName;
        try
        {
            // Empty files are enough, since only names and extensions matter.
            foreach (var f in new[] { "b.mp4", "A.MOV", "not.txt", "r.png" }) File.WriteAllText(Path.Combine(d, f), "");
            // A List folder yields only video files, sorted regardless of case so A.MOV comes
            // before b.mp4; a Photos folder yields only images.
            Assert.Equal([Path.Combine(d, "A.MOV"), Path.Combine(d, "b.mp4")],
                MixerMotoru.ListeDosyalari(GirdiTuru.List, d));
            Assert.Equal([Path.Combine(d, "r.png")], MixerMotoru.ListeDosyalari(GirdiTuru.Photos, d));

            var m3u = Path.Combine(d, "liste.m3u");
            // Comment and blank lines are skipped, a relative entry is resolved against the list's
            // folder, and an absolute one is kept as written.
            File.WriteAllLines(m3u, ["#EXTM3U", "", "b.mp4", "/x/y.mp4"]);
            Assert.Equal([Path.Combine(d, "b.mp4"), "/x/y.mp4"], MixerMotoru.ListeDosyalari(GirdiTuru.List, m3u));

            // '|' listesinde olmayan dosyalar düşer.
            Assert.Equal([Path.Combine(d, "b.mp4")],
                MixerMotoru.ListeDosyalari(GirdiTuru.List, Path.Combine(d, "b.mp4") + "|" + Path.Combine(d, "yok.mp4")));
        }
        finally { Directory.Delete(d, true); }
    }
}
