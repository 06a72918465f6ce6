/*
 * Holds one video device's input and output capabilities and builds its label, appending the
 * "Alt/AltSayisi" suffix when it has several sub-devices.
 */
namespace CynoBex.Core.Mixer;

public sealed record DeckLinkAygiti(int No, string Ad, string Model, bool Giris, bool Cikis, bool IcAnahtar, bool DisAnahtar, int Alt, int AltSayisi, long Kimlik)
{
    public string Etiket => $"{No}: {Ad}" + (AltSayisi > 1 && !Ad.Contains('(') ? $" ({Alt}/{AltSayisi})" : "");
}
