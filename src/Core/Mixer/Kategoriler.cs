namespace CynoBex.Core.Mixer;

/// <summary>
/// Kategori renkleri: sabit temel renklere ayarlardan gelen ek renkler eklenir.
/// </summary>
public static class Kategoriler
{
    /// <summary>
    /// Renkler değiştiğinde tetiklenir.
    /// </summary>
    public static event Action? Degisti;

    /// <summary>
    /// Temel kategori renkleri.
    /// </summary>
    public static readonly string[] Temel =
        { "#2B2F33", "#B21D1D", "#04BF6A", "#D89549", "#8E3BA8", "#2FA9D6", "#2E3E9E" };

    /// <summary>
    /// Geçerli renk listesi; ilk başta <see cref="Temel"/>.
    /// </summary>
    public static string[] Renkler { get; private set; } = Temel;

    /// <summary>
    /// Temel renklerin ardına ek renkleri ekler; okunamayan renk gri olur.
    /// </summary>
    public static void Ayarla(IEnumerable<string> ek)
    {
        // Always starts again from Temel, so repeated calls replace the extra colours instead of
        // piling them up.
        var liste = Temel.ToList();
        // A null list yields just the base colours.
        foreach (var renk in ek ?? Enumerable.Empty<string>())
        {
            // A failed parse adds grey rather than dropping the entry, so the positions of later
            // colours stay fixed.
            try { System.Windows.Media.ColorConverter.ConvertFromString(renk); liste.Add(renk); }
            catch { liste.Add("#808080"); }
        }
        Renkler = liste.ToArray();
        // Listeners are notified after the new array is in place.
        Degisti?.Invoke();
    }
}
