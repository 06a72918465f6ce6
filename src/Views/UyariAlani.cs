using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace CynoBex.Views;

/// <summary>
/// Bildirim alanı: her metin yarı saydam bir balon olarak gösterilir, en çok
/// 4 balon yığılır ve balonlar kendiliğinden ya da tıklanınca söner. ⚠ önekli
/// ya da kırmızımsı renkle verilen metinler hata olarak (uyarı simgesiyle,
/// daha uzun süre) gösterilir.
/// </summary>
public sealed class UyariAlani : StackPanel
{
    private string? _bekleyen;
    private Brush? _renk;
    private const int EnCok = 4;

    public UyariAlani()
    {
        Orientation = Orientation.Vertical;
        VerticalAlignment = VerticalAlignment.Bottom;
        HorizontalAlignment = HorizontalAlignment.Right;
        // Balonlara tıklanınca kapanır.
        IsHitTestVisible = true;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new FrameworkElementAutomationPeer(this);

    /// <summary>
    /// Yeni bir balon gösterir; metin alanın Automation.Name'ine de yazılır.
    /// </summary>
    public string Text
    {
        get => AutomationProperties.GetName(this);
        set
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            AutomationProperties.SetName(this, value);
            // Only the first value in a burst schedules a show; later ones overwrite the pending
            // text before it runs.
            bool ilk = _bekleyen == null;
            _bekleyen = value;   // art arda gelenlerden sonuncusu gösterilir
            if (ilk) Dispatcher.BeginInvoke(DispatcherPriority.Background, Goster);
        }
    }

    /// <summary>
    /// Bir sonraki balonun vurgu rengi; yalnız o balon için kullanılır.
    /// </summary>
    public Brush Foreground
    {
        get => _renk ?? Brushes.White;
        set => _renk = value;
    }

    private void Goster()
    {
        // The colour is consumed along with the text, so a colour set without later text applies
        // to the next balloon.
        string ham = _bekleyen ?? "";
        _bekleyen = null;
        var renk = _renk; _renk = null;
        // A brush counts as an error colour when red is above 150 and green and blue are both
        // below 120.
        bool hata = ham.StartsWith('⚠') || (renk is SolidColorBrush sb && sb.Color.R > 150 && sb.Color.G < 120 && sb.Color.B < 120);
        var vurgu = renk ?? (hata ? (Brush)Application.Current.FindResource("HataYazi")
                                  : (Brush)Application.Current.FindResource("Vurgu"));
        if (ham.StartsWith('⚠')) ham = ham.TrimStart('⚠', ' ');

        var ikon = new TextBlock
        {
            Text = hata ? "\uE7BA" : "\uE946", // Warning / Info — Segoe Fluent Icons
            FontFamily = (FontFamily)Application.Current.FindResource("Simge"),
            FontSize = 16, Foreground = vurgu,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 10, 0),
        };
        var yazi = new TextBlock
        {
            Text = ham, TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.White, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
        };
        var icerik = new DockPanel();
        DockPanel.SetDock(ikon, Dock.Left);
        icerik.Children.Add(ikon);
        icerik.Children.Add(yazi);

        var kart = new Border
        {
            MaxWidth = 440, MinWidth = 220, Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(12, 9, 14, 9), CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromArgb(242, 27, 31, 36)), // ≈ #F21B1F24
            BorderBrush = vurgu, BorderThickness = new Thickness(3, 0, 0, 0),  // kenarlık uyarı tonunda
            Child = icerik, Cursor = Cursors.Hand, Opacity = 0,
            ToolTip = ham,   // sığmayan metnin tamamı hover'da okunur
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.5 },
        };
        AutomationProperties.SetAutomationId(kart, "uyari");
        AutomationProperties.SetName(kart, ham);
        Children.Add(kart);
        // Keeps at most four balloons by dropping the oldest first, even if its fade is still
        // running.
        while (Children.Count > EnCok)
            Children.RemoveAt(0);       // en eskiyi uzaklaştır
        kart.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));

        // Hata balonu 7 sn, öteki 4 sn sonra söner; fare üzerindeyken beklenir.
        DispatcherTimer? sonmeZamanlayicisi = null;
        sonmeZamanlayicisi = new DispatcherTimer { Interval = TimeSpan.FromSeconds(hata ? 7 : 4) };
        sonmeZamanlayicisi.Tick += (_, _) =>
        {
            // While the mouse is over the balloon, each tick is skipped and the fade waits for a
            // later tick.
            if (kart.IsMouseOver) return;
            sonmeZamanlayicisi.Stop();
            var sön = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
            sön.Completed += (_, _) => Children.Remove(kart);
            kart.BeginAnimation(OpacityProperty, sön);
        };
        // Tıklanan balon hemen söner.
        kart.MouseLeftButtonUp += (_, _) =>
        {
            sonmeZamanlayicisi.Stop();
            var sön = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
            sön.Completed += (_, _) => Children.Remove(kart);
            kart.BeginAnimation(OpacityProperty, sön);
        };
        sonmeZamanlayicisi.Start();
    }
}
