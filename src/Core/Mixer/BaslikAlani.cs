namespace CynoBex.Core.Mixer;

/// <summary>
/// Başlık XAML’indeki bir <c>&lt;text&gt;</c> ya da <c>&lt;image&gt;</c>.
/// </summary>
public sealed class BaslikAlani
{
    /// <summary>
    /// Name of the text or image element in the title, and its current content.
    /// </summary>
    public string Ad { get; set; } = "";
    public string Deger { get; set; } = "";
    /// <summary>
    /// True for an image element, false for a text element.
    /// </summary>
    public bool Gorsel { get; set; }
    /// <summary>Alan görünür mü.</summary>
    public bool Gorunur { get; set; } = true;
}
