/*
 * Describes one effect in an input's effect chain: its name, strength, file, on/off switch, a crop
 * rectangle in 0..1 units and three generic parameters. NormalAd maps lower-cased aliases to one
 * canonical name, and GorunenAd turns that name into a list label. Yeni builds a slot with a
 * strength that depends on the name, and Kopya duplicates a slot.
 */
namespace CynoBex.Core.Mixer;

/// <summary>
/// Bir girdiye zincir olarak eklenen efekt.
/// </summary>
public sealed class EfektYuvasi
{
    /// <summary>
    /// Efekt adı (GaussianBlur, LUT, AlphaMask gibi).
    /// </summary>
    public string Ad { get; set; } = "";

    public double Guc { get; set; } = 1.0;
    public string Dosya { get; set; } = "";
    public bool Acik { get; set; } = true;

    // Efektin kendi çerçevesindeki kırpma.
    public double KirpX1 { get; set; } = 0;
    public double KirpX2 { get; set; } = 1;
    public double KirpY1 { get; set; } = 0;
    public double KirpY2 { get; set; } = 1;
    /// <summary>
    /// Any edge moved inward from 0 or 1 counts as cropped, with exact comparisons and no
    /// tolerance; e.g. KirpX1 = 0.1 or KirpY2 = 0.99 makes this true.
    /// </summary>
    public bool Kirpili => KirpX1 > 0 || KirpY1 > 0 || KirpX2 < 1 || KirpY2 < 1;

    /// <summary>
    /// Efektlere göre okunan parametreler.
    /// </summary>
    public double P1 { get; set; } = 10;
    public double P2 { get; set; } = 10;
    public double P3 { get; set; } = 8;

    /// <summary>vMix'in adıyla (GaussianBlur/LUT/AlphaMask).</summary>
    public string NormalAd => Ad.ToLowerInvariant() switch
    {
        "blur" or "gaussianblur" => "GaussianBlur",
        "alphamask" => "AlphaMask",
        "lut" => "LUT",
        _ => Ad,
    };

    /// <summary>Listede görünen ad.</summary>
    public string GorunenAd => NormalAd switch
    {
        "GaussianBlur" => "Gaussian Blur",
        "AlphaMask" => "Alpha Mask",
        _ => NormalAd,
    };

    /// <summary>vMix'in fonksiyon adları.</summary>
    public static readonly string[] VmixEfektleri = { "GaussianBlur", "LUT", "AlphaMask" };

    public static readonly string[] SelvabexEfektleri = { "Sharpen", "Glow", "Vignette", "Sepia", "Pixelate", "Negative", "Shadow" };

    /// <summary>
    /// The strength default matches the exact-case name and does not go through NormalAd, so
    /// "GaussianBlur" gets 0.10 but "blur" or "gaussianblur" gets 1.0.
    /// </summary>
    public static EfektYuvasi Yeni(string ad) => new()
    {
        Ad = ad,
        Acik = true,
        Guc = ad switch
        {
            "GaussianBlur" => 0.10,
            "Pixelate" => 0.30,
            "Vignette" => 0.50,
            "Glow" => 0.50,
            "Shadow" => 0.60,
            _ => 1.0,
        },
    };

    /// <summary>
    /// Every property is a value type or a string, so this memberwise copy can be edited without
    /// affecting the original.
    /// </summary>
    public EfektYuvasi Kopya() => (EfektYuvasi)MemberwiseClone();
}
