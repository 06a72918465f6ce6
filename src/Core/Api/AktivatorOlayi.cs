using CynoBex.Core.Mixer;

namespace CynoBex.Core.Api;

/// <summary>Bir aktivatörün değişen değeri: girdili aktivatörde girdisiyle, metrelerde <see cref="Metre"/> işaretli.</summary>
public sealed record AktivatorOlayi(string Ad, Girdi? Girdi, double Deger, double MidiDeger, bool Metre)
{
    /// <summary>Girdinin numarası; girdisiz olayda 0.</summary>
    public int GirdiNo => Girdi?.Numara ?? 0;

    /// <summary>TCP ACTS satırı.</summary>
    public string Satir => Aktivatorler.Satir(Ad, Girdi?.Numara, Deger);
}
