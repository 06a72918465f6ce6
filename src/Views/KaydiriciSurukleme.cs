/*
 * Class handlers on every Slider let a press on a slider with IsMoveToPointEnabled set the value
 * straight from the pointer, and keep the value following the pointer while the left button stays
 * down. One static field marks the slider being dragged: press sets it and captures the mouse,
 * move acts only on that slider, and release or lost capture clears it. Kaydet has to run before
 * sliders receive input for any of this to apply.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CynoBex.Views;

// Kaydırıcıya basılınca topuz ORAYA zıplar, basılı tutulup sürüklenince imleci izler
public static class KaydiriciSurukleme
{
    /// <summary>
    /// Slider being dragged at the moment, or null; only one drag can be active at a time.
    /// </summary>
    private static Slider? _aktif;

    public static void Kaydet()
    {
        EventManager.RegisterClassHandler(typeof(Slider), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Bas));
        EventManager.RegisterClassHandler(typeof(Slider), UIElement.PreviewMouseMoveEvent, new MouseEventHandler(Hareket));
        EventManager.RegisterClassHandler(typeof(Slider), UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(Birak));
        // Sürüklerken yakalama kaybolursa (ör. pencere kapanırsa) aktif kaydırıcı bırakılır
        EventManager.RegisterClassHandler(typeof(Slider), Mouse.LostMouseCaptureEvent, new MouseEventHandler((s, _) => { if (s == _aktif) _aktif = null; }));
    }

    // ActualWidth 0 iken ValueFromPoint NaN döndürür → atlanır
    private static void Ata(Slider s, MouseEventArgs e)
    {
        if (s.Template?.FindName("PART_Track", s) is not Track t || t.ActualWidth <= 0 || t.ActualHeight <= 0) return;
        s.Value = Math.Clamp(t.ValueFromPoint(e.GetPosition(t)), s.Minimum, s.Maximum);
    }

    private static void Bas(object o, MouseButtonEventArgs e)
    {
        // Sliders that are disabled or lack IsMoveToPointEnabled are left to their default
        // behaviour.
        if (o is not Slider { IsMoveToPointEnabled: true, IsEnabled: true } s) return;
        _aktif = s; s.Focus(); s.CaptureMouse();
        Ata(s, e);
        e.Handled = true;
    }

    private static void Hareket(object o, MouseEventArgs e)
    { if (ReferenceEquals(o, _aktif) && e.LeftButton == MouseButtonState.Pressed) Ata(_aktif!, e); }

    private static void Birak(object o, MouseButtonEventArgs e)
    {
        if (!ReferenceEquals(o, _aktif)) return;
        var s = _aktif!; _aktif = null;
        // Önce _aktif boşaltılır; ReleaseMouseCapture LostMouseCapture'ı tetikler
        s.ReleaseMouseCapture();
    }
}
