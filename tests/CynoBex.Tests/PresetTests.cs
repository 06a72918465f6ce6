/*
 * Tests project preset files round-tripped through System.Text.Json and settings imported from
 * them, locally and remotely. It also covers the title preset store, which persists to a JSON
 * file, and GT title import with its output cache. Each test instance gets its own temp folder,
 * removed in Dispose.
 */
using System.Text.Json;
using CynoBex.Core;
using CynoBex.Core.Mixer;
using Xunit;

namespace CynoBex.Tests;

public sealed class PresetTests : IDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("cynobex-preset-").FullName;

    public void Dispose() => Directory.Delete(_klasor, true);

    /// <summary>
    /// Serializes and deserializes again, so only what survives JSON reaches the assertions.
    /// </summary>
    private static PresetDosyasi GidipGel(Ayarlar a)
    {
        var p = new PresetDosyasi { Program = 2, Ayarlar = a.ProjeyeYaz() };
        p.Girdiler.Add(new PresetGirdi { Tur = GirdiTuru.Video, Kaynak = @"C:\v\a.mp4", Baslik = "A", Hiz = 1.5 });
        return JsonSerializer.Deserialize<PresetDosyasi>(JsonSerializer.Serialize(p))!;
    }

    [Fact]
    public void ProjeDosyasiYazilipGeriOkunur()
    {
        var kaynak = new Ayarlar { MultiViewDuzeni = "4x4" };
        kaynak.Kisayollar.Add(new Kisayol { Tus = "F1", Fonksiyon = "Cut" });
        var p = GidipGel(kaynak);
        Assert.Equal(2, p.Program);
        var g = Assert.Single(p.Girdiler);
        Assert.Equal((GirdiTuru.Video, "A", 1.5), (g.Tur, g.Baslik, g.Hiz));

        var hedef = new Ayarlar();
        // A local import takes the project's shortcuts and layout.
        hedef.ProjedenAl(p.Ayarlar!, uzaktan: false);
        Assert.Equal("4x4", hedef.MultiViewDuzeni);
        Assert.Contains(hedef.Kisayollar, k => k.Tus == "F1" && k.Fonksiyon == "Cut");
    }

    [Fact]
    public void UzaktanProjeKisayollariAlmazGecersizYayinAdresiniBirakir()
    {
        var kaynak = new Ayarlar();
        kaynak.Kisayollar.Add(new Kisayol { Tus = "F2", Fonksiyon = "SendKeys" });
        kaynak.YayinHedefleri[0].Url = "ftp://127.0.0.1/live";
        var hedef = new Ayarlar();
        hedef.Kisayollar.Add(new Kisayol { Tus = "F3", Fonksiyon = "Fade" });
        hedef.ProjedenAl(GidipGel(kaynak).Ayarlar!, uzaktan: true);
        // A remote import keeps the target's own shortcut F3 and ignores the incoming F2.
        Assert.Equal("F3", Assert.Single(hedef.Kisayollar).Tus);
        // The ftp address is not kept; the target's stream URL ends up empty.
        Assert.Equal("", hedef.YayinHedefleri[0].Url);
    }

    [Fact]
    public void BaslikOnayarlariDosyadanGeriOkunur()
    {
        var yol = Path.Combine(_klasor, "bp.json");
        var depo = new BaslikPresetDeposu(yol);
        depo.Kaydet("Maç", new Dictionary<string, string> { ["Skor"] = "1-0" });
        // Names differing only in case count as the same preset: the second save overwrites the
        // value but keeps the first spelling.
        depo.Kaydet("maç", new Dictionary<string, string> { ["Skor"] = "2-0" });
        // A fresh store on the same file proves the data reached disk.
        var p = Assert.Single(new BaslikPresetDeposu(yol).Liste());
        Assert.Equal(("Maç", "2-0"), (p.ToString(), p.Degerler["Skor"]));
        Assert.Null(depo.Al("yok"));
    }

    [Fact]
    public void GtBasligiAktarilirVeOnbellektenDoner()
    {
        var gt = Path.Combine(_klasor, "a.gtxml");
        File.WriteAllText(gt, """<Composition Width="1920" Height="1080"/>""");
        var cikis = Path.Combine(_klasor, "gt");
        // The first import writes index.html into a folder whose name starts with the source file
        // name followed by a dash.
        var ilk = GtIceAktarici.Aktar(gt, cikis);
        Assert.False(ilk.Onbellekten);
        Assert.True(File.Exists(ilk.Sablon));
        Assert.Equal("index.html", Path.GetFileName(ilk.Sablon));
        Assert.StartsWith("a-", Path.GetFileName(Path.GetDirectoryName(ilk.Sablon)));
        var ikinci = GtIceAktarici.Aktar(gt, cikis);
        // Importing the unchanged file again reuses the existing output.
        Assert.True(ikinci.Onbellekten);
        Assert.Equal(ilk.Sablon, ikinci.Sablon);

        File.WriteAllText(gt, """<Composition Width="1280" Height="720"/>""");
        // Changed content leads to a different output folder, so the cache follows the content,
        // not only the file name.
        Assert.NotEqual(ilk.Sablon, GtIceAktarici.Aktar(gt, cikis).Sablon);
        // A .xml path, which is never created, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => GtIceAktarici.Aktar(Path.Combine(_klasor, "a.xml"), cikis));
    }
}
