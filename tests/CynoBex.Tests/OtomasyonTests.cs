/*
 * Tests MixerMotoru's script line parser on three syntaxes, its scaling of MIDI values to each
 * function's range, and the vMix preset importer's mapping of inputs and state.
 */
using CynoBex.Core.Mixer;
using Xunit;

namespace CynoBex.Tests;

public class OtomasyonTests
{
    [Fact]
    public void BetikSatiri_UcYaziBicimi()
    {
        var (fn, p) = MixerMotoru.BetikSatiri("API.Function(\"Fade\", Input:=\"2\", Duration:=500)");
        Assert.Equal("Fade", fn);
        Assert.Equal("2", p["Input"]);
        Assert.Equal("500", p["Duration"]);
        (fn, p) = MixerMotoru.BetikSatiri("Function=Cut&Input=3");
        // The key is looked up as "input" although the line wrote "Input", so this lookup ignores
        // case.
        Assert.Equal(("Cut", "3"), (fn, p["input"]));
        (fn, p) = MixerMotoru.BetikSatiri("Cut Input=\"a b\"");
        // The quotes are stripped and the space inside them is kept.
        Assert.Equal(("Cut", "a b"), (fn, p["Input"]));
        Assert.Null(MixerMotoru.BetikSatiri("??").fn);
    }

    [Fact]
    public void MidiDegeri_FonksiyonunOlcegine()
    {
        // MIDI runs 0 to 127; the midpoint 64 gives 50 for volume, 127 gives 255 for a fader, and
        // 0 gives -1 for balance.
        Assert.Equal("50", MixerMotoru.MidiDegeri("SetVolume", 64));
        Assert.Equal("255", MixerMotoru.MidiDegeri("SetFader", 127));
        Assert.Equal("-1", MixerMotoru.MidiDegeri("SetBalance", 0));
        // Cut takes no value, so there is nothing to scale.
        Assert.Null(MixerMotoru.MidiDegeri("Cut", 64));
    }

    [Fact]
    public void VmixPreseti_GirdiVeDurumAktarilir()
    {
        var s = VmixPresetIceAktarici.MetindenOku(
            "<XML><Version>27</Version><Input Type=\"12\" Title=\"Red\" Colour=\"-65536\"/><State Main=\"0\" Preview=\"0\"/></XML>");
        var g = Assert.Single(s.Preset.Girdiler);
        Assert.Equal(GirdiTuru.Colour, g.Tur);
        // -65536 is 0xFFFF0000 as a signed ARGB integer, which is pure red.
        Assert.Equal("#FF0000", g.Kaynak);
        Assert.Equal("Red", g.Baslik);
        // The zero-based Main and Preview indexes come back one-based.
        Assert.Equal((1, 1), (s.Preset.Program, s.Preset.Onizleme));
        Assert.Equal(50, VmixPresetIceAktarici.Fader(0.0625));
        // Well-formed XML with an unexpected root element is refused.
        Assert.Throws<InvalidDataException>(() => VmixPresetIceAktarici.MetindenOku("<Foo/>"));
    }
}
