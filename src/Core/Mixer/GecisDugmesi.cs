namespace CynoBex.Core.Mixer;

/// <summary>
/// Bir geçiş düğmesi: efekt adı ve süresi.
/// </summary>
public sealed class GecisDugmesi : Gozlenebilir
{
    string _efekt = "Fade";
    int _sureMs = 1000;

    public int Numara { get; init; }

    public string Efekt
    {
        get => _efekt;
        set => Ata(ref _efekt, value, nameof(Efekt));
    }

    /// <summary>0..60000 ms arasına sıkıştırılır.</summary>
    public int SureMs
    {
        get => _sureMs;
        // Out-of-range values are clamped before storing, so 70000 becomes 60000 and -5 becomes 0.
        set => Ata(ref _sureMs, Math.Clamp(value, 0, 60000), nameof(SureMs));
    }
}
