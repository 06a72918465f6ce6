/*
 * Factory helpers for a shared small icon reset button and a compact dark value text box.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;

namespace CynoBex.Views;

// Ortak küçük sıfırlama düğmesi ve koyu değer kutusu
public static class VmixDugme
{
    /// <summary>
    /// Builds a transparent 24-pixel button showing a glyph from the Simge resource font, with a
    /// translated tooltip; id becomes its automation id and each click runs islem. FindResource
    /// throws if Simge is absent, so the application resources must define it.
    /// </summary>
    public static Button Sifirla(string id, Action islem)
    {
        var d = new Button
        {
            // Simge yazı tipiyle glif
            Content = new TextBlock { Text = "\uE72C", FontFamily = (FontFamily)Application.Current.FindResource("Simge"), FontSize = 15, Foreground = Brushes.White },
            Width = 24, Height = 24,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            ToolTip = Core.Ceviri.Y("Reset")
        };
        AutomationProperties.SetAutomationId(d, id);
        d.Click += (_, _) => islem();
        return d;
    }

    // Küçük koyu değer kutusu
    public static TextBox KoyuKutu(double genislik = 40) => new()
    {
        Width = genislik, Height = 20,
        Background = new SolidColorBrush(Color.FromRgb(11, 14, 16)),
        Foreground = Brushes.White,
        BorderThickness = new Thickness(0),
        TextAlignment = TextAlignment.Center,
        Padding = new Thickness(0),
        VerticalContentAlignment = VerticalAlignment.Center
    };
}
