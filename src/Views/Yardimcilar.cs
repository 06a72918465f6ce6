using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace CynoBex.Views;

/// <summary>Süre gösterimi.</summary>
public static class Zaman
{
    /// <summary>Milisaniyeyi ss:dd:sn yazar (saat 24'te sarmaz); negatif ya da sayı olmayan değer 00:00:00.</summary>
    public static string Bicim(double ms)
    {
        var t = TimeSpan.FromMilliseconds(double.IsFinite(ms) ? Math.Max(0, ms) : 0);
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
    }
}

/// <summary>Küçük ekranlara uyum: pencere bulunduğu ekranın çalışma alanına sığdırılır.</summary>
public static class Duyarli
{
    /// <summary>
    /// Pencere açılırken ekranın çalışma alanından üstte/altta <paramref name="dikeyPay"/>, yanlarda
    /// <paramref name="yatayPay"/> birim boşluk bırakacak biçimde küçültülür (en küçük boyutun altına
    /// inmeden) ve taşan kenarı içeri alınır.
    /// </summary>
    public static void Uygula(Window w, double dikeyPay, double yatayPay)
    {
        w.SourceInitialized += (_, _) =>
        {
            var el = new WindowInteropHelper(w).Handle;
            var alan = System.Windows.Forms.Screen.FromHandle(el).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(w);
            double sol = alan.Left / dpi.DpiScaleX, ust = alan.Top / dpi.DpiScaleY;
            double gen = alan.Width / dpi.DpiScaleX - 2 * yatayPay, yuk = alan.Height / dpi.DpiScaleY - 2 * dikeyPay;
            if (w.Width > gen) w.Width = Math.Max(w.MinWidth, gen);
            if (w.Height > yuk) w.Height = Math.Max(w.MinHeight, yuk);
            if (double.IsNaN(w.Left) || double.IsNaN(w.Top)) return;
            w.Left = Math.Clamp(w.Left, sol + yatayPay, Math.Max(sol + yatayPay, sol + yatayPay + gen - w.Width));
            w.Top = Math.Clamp(w.Top, ust + dikeyPay, Math.Max(ust + dikeyPay, ust + dikeyPay + yuk - w.Height));
        };
    }
}

/// <summary>Bas-bırak düğmelerinin erişilebilirlik altyapısı.</summary>
public static class Altyapi
{
    /// <summary>
    /// Düğmeyi basılı tutulan bir denetim olarak kurar: üstündeki kardeş öğeler fareyi yakalamaz,
    /// düğme fareye ve odağa açılır; Boşluk/Enter basılınca <paramref name="basinca"/> ve
    /// <paramref name="klavye"/>, bırakılınca ya da basılıyken odak kaybolunca <paramref name="birakinca"/> çalışır.
    /// </summary>
    public static void BasiliTutmaKur(Button b, RoutedEventHandler? basinca = null, RoutedEventHandler? birakinca = null, RoutedEventHandler? klavye = null)
    {
        if (b.Parent is Panel p)
            foreach (UIElement k in p.Children)
                if (!ReferenceEquals(k, b)) k.IsHitTestVisible = false;
        b.IsHitTestVisible = true;
        b.Focusable = true;
        var basili = false;
        b.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Space or Key.Enter)) return;
            e.Handled = true;
            if (e.IsRepeat || basili) return;
            basili = true;
            basinca?.Invoke(b, e);
            klavye?.Invoke(b, e);
        };
        b.PreviewKeyUp += (_, e) =>
        {
            if (e.Key is not (Key.Space or Key.Enter) || !basili) return;
            e.Handled = true;
            basili = false;
            birakinca?.Invoke(b, e);
        };
        b.LostKeyboardFocus += (_, e) =>
        {
            if (!basili) return;
            basili = false;
            birakinca?.Invoke(b, e);
        };
    }
}
