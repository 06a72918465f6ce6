namespace CynoBex.Core.Mixer;

/// <summary>
/// Bir arama konuğunun mix-minus'ı: konuğa program sesinin, konuğun kendi sesi çıkarılmış hâli
/// ayrı bir motor kanalında gider (bkz. MixerMotoru.SesAynala); talkback mikrofonu aynı kanalda
/// kendi katmanındadır.
/// </summary>
public sealed class MixMinus
{
    /// <summary>Sesi bu kanala verilmeyen konuk girdisi.</summary>
    public required Girdi Girdi { get; init; }
    public required int Kanal { get; init; }
    /// <summary>Talkback katmanına son yüklenen mikrofon; boşsa henüz yüklenmedi.</summary>
    public string TalkbackAygit { get; set; } = "";
}
