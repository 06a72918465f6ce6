/*
 * Tests input-side processing: colour LUT generation, audio filter chains, MIDI message decoding
 * and picking release notes by language. The LUT test writes real files under the data root's
 * lut-onbellek folder. MIDI decoding is driven by invoking the private GeriCagri callback through
 * reflection with packed short messages, and the test collects the Mesaj events it raises.
 */
using System.Reflection;
using CynoBex.Core;
using CynoBex.Core.Mixer;
using Xunit;

namespace CynoBex.Tests;

public class GirdiIslemeTests
{
    [Fact]
    public void Lut_RenkAyarindanDosya()
    {
        // A non-default colour setting produces a cube file in the lut-onbellek cache under the
        // data root.
        var yol = LutUretici.Dosya(new Gorunum { AyarR = 0.1 });
        Assert.StartsWith(Path.Combine(Ayarlar.VeriKoku, "lut-onbellek"), yol);
        var satirlar = File.ReadAllLines(yol);
        Assert.Equal("LUT_3D_SIZE 33", satirlar[1]);
        // 35939 lines are the 33³ = 35937 grid entries plus two header lines.
        Assert.Equal(35939, satirlar.Length);
        // A default Gorunum needs no LUT, so Dosya returns an empty string.
        Assert.Equal("", LutUretici.Dosya(new Gorunum()));
        // With no LUT and default settings, Uygula leaves a colour unchanged.
        Assert.Equal(new[] { .5, .5, .5 }, LutUretici.Uygula(new[] { .5, .5, .5 }, null, 0, new Gorunum(), false, false));
    }

    [Fact]
    public void SesSuzgecZinciri()
    {
        // Only enabled stages appear, EQ before compression; the compressor uses fixed default
        // parameters.
        Assert.Equal(new[] { "bass=g=3:f=100", "acompressor=threshold=0.1:ratio=4:attack=10:release=150:makeup=1" },
            new SesIsleme { EqAcik = true, EqBasDb = 3, KompAcik = true }.Suzgecler());
        Assert.StartsWith("agate=threshold=0.003:", Assert.Single(new SesIsleme { KapiAcik = true }.Suzgecler()));
        // With nothing enabled the chain is empty.
        Assert.Empty(new SesIsleme().Suzgecler());
    }

    [Fact]
    public void Midi_MesajCozme()
    {
        using var midi = new MidiGirisi();
        var gelen = new List<(string, int)>();
        midi.Mesaj += (a, d) => gelen.Add((a, d));
        // GeriCagri is private and is called through reflection with the packed message as its
        // fourth argument.
        var cagri = typeof(MidiGirisi).GetMethod("GeriCagri", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // Four messages raise only three events: the program change gets 127, and the note-on with
        // velocity 0 raises nothing.
        foreach (var p1 in new nint[] { 0x7F3C90, 0x4007B0, 0x05C0, 0x003C90 })
            cagri.Invoke(midi, new object[] { (nint)0, 0x3C3u, (nint)0, p1, (nint)0 });
        Assert.Equal(new[] { ("MIDI Note 60", 127), ("MIDI CC 7", 64), ("MIDI Program 5", 127) }, gelen);
    }

    [Fact]
    public void SurumNotlari_DileGore()
    {
        // Sec returns the section marked with the requested language and falls back to the tr
        // section for an unknown one; text with no markers comes back trimmed.
        Assert.Equal("Hello", SurumNotlari.Sec("<!--tr-->Merhaba<!--en-->Hello", "en"));
        Assert.Equal("Merhaba", SurumNotlari.Sec("<!--tr-->Merhaba<!--en-->Hello", "de"));
        Assert.Equal("düz", SurumNotlari.Sec(" düz ", "en"));
    }
}
