namespace CynoBex.Core.Mixer;

/// <summary>Girdi.PtzTur'da saklanan PTZ türü adları (API ve projeler de bu adları kullanır).</summary>
public static class PtzTuru
{
    public const string Yok = "None", ViscaIp = "VISCA over IP", Sanal = "Virtual";
}
