using System.Text.Json.Serialization;

namespace CynoBex.Core.Mixer;

/// <summary>
/// Bir girdiye bağlı tetikleyici: belli bir olay olduğunda ya da belli bir
/// an geldiğinde istenen fonksiyonu çalıştırır.
/// </summary>
public sealed class Tetikleyici
{
    /// <summary>OnCompletion, OnTransitionIn, OnPlaybackTime gibi.</summary>
    public string Olay { get; set; } = "OnCompletion";

    /// <summary>Çalıştırılacak fonksiyonun adı (Fade gibi).</summary>
    public string Fonksiyon { get; set; } = "Fade";

    /// <summary>Fonksiyonun uygulanacağı girdi.</summary>
    public string Girdi { get; set; } = "";

    /// <summary>Fonksiyonun değer parametresi.</summary>
    public string Deger { get; set; } = "";

    /// <summary>
    /// Duration, mix number and delay passed along with the function when it fires.
    /// </summary>
    public int SureMs { get; set; } = 500;
    public int Mix { get; set; } = 1;
    public int GecikmeMs { get; set; }

    /// <summary>Zaman tabanlı olaylar için saniye.</summary>
    public double ZamanSn { get; set; }

    /// <summary>
    /// Runtime state only; JsonIgnore keeps it out of saved presets.
    /// </summary>
    [JsonIgnore]
    public bool UzaktanYuklendi { get; set; }
    /// <summary>
    /// -1 means the trigger has not fired yet in this session.
    /// </summary>
    [JsonIgnore]
    public double SonTetikMs { get; set; } = -1;

    /// <summary>
    /// Event names offered for selection; Olay defaults to the first one.
    /// </summary>
    public static readonly string[] Olaylar =
    {
        "OnCompletion", "OnTransitionIn", "OnTransitionOut",
        "OnOverlayIn", "OnOverlayOut", "OnAudioMeterDB6", "OnAudioMeterDB12",
        "OnAudioMeterDB18", "OnCountdownCompleted", "OnCountdownTime",
        "OnCountdownRemaining", "OnCallConnected", "OnCallDisconnected",
        "OnZoomActiveSpeaker", "OnZoomActiveSpeakerWhileInOutput", "OnZoomActiveSpeakerSelf",
        "OnPlaybackTime", "OnPlaybackRemaining", "OnReplayEventsCompleted",
        "OnPreviewIn"
    };
}
