using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CynoBex.Views;

/// <summary>
/// Kaydırıcılarda fare tekerleğini aralığa göre ölçeklenen adımlarla işler.
/// "O" ve "P" etiketli kaydırıcılar varsayılan tekerlek davranışında kalır;
/// verilen koşul doğruyken hiçbir kaydırıcıya karışılmaz.
/// </summary>
public static class TekerlekDestegi
{
    private static Func<bool> _kapali = () => false;

    /// <summary>
    /// Registers a class handler for every Slider in the process; calling this twice would register
    /// it twice.
    /// </summary>
    public static void Kaydet(Func<bool> kapali)
    {
        _kapali = kapali;
        EventManager.RegisterClassHandler(typeof(Slider), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(Tekerlek));
    }

    private static void Tekerlek(object sender, MouseWheelEventArgs e)
    {
        if (_kapali() || sender is not Slider s || !s.IsEnabled) return;
        // "O" ve "P" etiketli kaydırıcılar varsayılan davranışta kalır.
        if (s.Tag is "O" or "P") return;
        // Adım: en az SmallChange, en az aralığın ellide biri.
        double adim = Math.Max(s.SmallChange, (s.Maximum - s.Minimum) / 50.0);
        // One notch is 120 units; smaller high-resolution deltas still count as one step in their
        // direction.
        int tik = Math.Sign(e.Delta) * Math.Max(1, Math.Abs(e.Delta) / Mouse.MouseWheelDeltaForOneLine);
        // Dikey ve ters yönlü kaydırıcıda tekerlek yönü çevrilir.
        if (s.Orientation == Orientation.Vertical && s.IsDirectionReversed) tik = -tik;
        s.Value = Math.Clamp(s.Value + tik * adim, s.Minimum, s.Maximum);
        e.Handled = true;
    }
}
