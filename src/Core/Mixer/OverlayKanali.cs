/*
 * Holds the state of one overlay channel: the input currently on it, the input waiting in preview,
 * and its transition, PIP position and zoom, rotation, crop and border settings. Only Girdi and
 * OnizlemeGirdi raise change notifications through Ata. The other members are plain properties,
 * and Acik is derived from Girdi.
 */
namespace CynoBex.Core.Mixer;

/// <summary>
/// Bir overlay kanalı: üzerindeki girdi, önizlemedeki girdi ve PIP, kırpma, kenarlık ayarları.
/// </summary>
public sealed class OverlayKanali : Gozlenebilir
{
    Girdi? _girdi;
    Girdi? _onizlemeGirdi;

    public int Numara { get; init; }

    public Girdi? Girdi
    {
        get => _girdi;
        set
        {
            // Acik is computed from Girdi, so it is announced only when Ata reports that Girdi
            // actually changed.
            if (Ata(ref _girdi, value, nameof(Girdi)))
                Bildir(nameof(Acik));
        }
    }

    public Girdi? OnizlemeGirdi
    {
        get => _onizlemeGirdi;
        set => Ata(ref _onizlemeGirdi, value, nameof(OnizlemeGirdi));
    }

    public Girdi? SonGirdi { get; set; }
    public bool Zoomlu { get; set; }

    public bool Acik => Girdi != null;

    public int SureMs { get; set; }
    public string Efekt { get; set; } = "Fade";
    public int EfektSureMs { get; set; } = 500;
    public double Alfa { get; set; } = 255;

    public bool Pip { get; set; }
    public double PipX { get; set; }
    public double PipY { get; set; }
    public double PipZoom { get; set; } = 0.5;
    public double PipZoomX { get; set; }
    public double PipZoomY { get; set; }
    public double Donme { get; set; }

    public double KirpX1 { get; set; }
    public double KirpY1 { get; set; }
    public double KirpX2 { get; set; } = 1;
    public double KirpY2 { get; set; } = 1;
    /// <summary>
    /// The 0.0005 tolerance keeps rounding near the edges from counting as a crop; e.g. KirpX2 =
    /// 0.9996 gives false, but 0.999 gives true.
    /// </summary>
    public bool KirpVar => KirpX1 > 0.0005 || KirpY1 > 0.0005 || KirpX2 < 0.9995 || KirpY2 < 0.9995;

    public bool Kenarlik { get; set; }
    public string KenarRengi { get; set; } = "#FFFFFF";
    public double KenarKalinlik { get; set; } = 4;
}
