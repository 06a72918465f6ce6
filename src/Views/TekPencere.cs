using System.Windows;

namespace CynoBex.Views;

/// <summary>
/// Pencereleri anahtara göre tek örnekli tutar: pencere zaten açıksa ONA
/// odaklanılır, yoksa anahtara göre YENİ bir örnek oluşturulup gösterilir.
/// </summary>
public static class TekPencere
{
    private static readonly Dictionary<string, Window> _acik = [];

    /// <summary>
    /// <para><paramref name="acikken"/>: pencere zaten açıkken, öne
    /// getirildikten sonra çağrılır.</para>
    /// </summary>
    public static T Goster<T>(string anahtar, Func<T> olustur, Action<T>? acikken = null) where T : Window
    {
        // A window that has been closed has no presentation source, so a stale entry counts as
        // absent and is replaced.
        if (_acik.TryGetValue(anahtar, out var mevcut) && mevcut is T t
            && PresentationSource.FromVisual(t) != null)
        {
            if (!t.IsVisible) t.Show();
            if (t.WindowState == WindowState.Minimized) t.WindowState = WindowState.Normal;
            t.Activate();
            acikken?.Invoke(t);
            return t;
        }
        var yeni = olustur();
        _acik[anahtar] = yeni;
        // Removes the entry only if it still points at this window, so a newer window under the
        // same key is kept.
        yeni.Closed += (_, _) => { if (_acik.TryGetValue(anahtar, out var s) && ReferenceEquals(s, yeni)) _acik.Remove(anahtar); };
        yeni.Show();
        return yeni;
    }

    /// <summary>Bu türden açık tutulan bütün pencereleri kapatır.</summary>
    public static void Kapat<T>() where T : Window
    {
        foreach (var w in _acik.Values.OfType<T>().ToList()) w.Close();
    }

    /// <summary>Açık pencereyi odaklanmadan döndürür; yoksa null.</summary>
    public static Window? Bul(string anahtar)
        => _acik.TryGetValue(anahtar, out var s) && PresentationSource.FromVisual(s) != null ? s : null;
}
