// Stand-in for Selvabex.Arayuz.AcilisEkrani (the maker's shared UI library, not served): the start-up splash.
// App.OnStartup shows it with Goster; MainWindow reports Adim, then HazirAsync, and Bitir closes it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selvabex.Arayuz;

public sealed class AcilisEkrani : Window
{
    private static AcilisEkrani? _acik;
    private readonly ProgressBar _cubuk = new() { Height = 4, Minimum = 0, Maximum = 100, BorderThickness = new Thickness(0) };
    private readonly TextBlock _adim = new() { FontSize = 12, Margin = new Thickness(0, 0, 0, 8) };

    private AcilisEkrani(string urun, string surum)
    {
        Title = urun;
        Width = 520;
        Height = 280;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _adim.Foreground = Tema.Metin2;
        _adim.Text = OrtakMetin.T("ac_yukleniyor");
        _cubuk.Foreground = Tema.Firca("Vurgu", "#2F7BE8");
        _cubuk.Background = Tema.Firca("AlanKenar", "#33333A");

        var panel = new DockPanel { Margin = new Thickness(32, 28, 32, 24) };
        var alt = new StackPanel();
        alt.Children.Add(_adim);
        alt.Children.Add(_cubuk);
        DockPanel.SetDock(alt, Dock.Bottom);
        panel.Children.Add(alt);
        var ust = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        ust.Children.Add(new TextBlock { Text = urun, FontSize = 40, FontWeight = FontWeights.Bold, Foreground = Tema.Metin1 });
        ust.Children.Add(new TextBlock { Text = surum, FontSize = 13, Foreground = Tema.Metin2, Margin = new Thickness(2, 4, 0, 0) });
        panel.Children.Add(ust);
        Content = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = Tema.Firca("Bg2", "#1E1E23"),
            BorderBrush = Tema.Firca("AlanKenar", "#33333A"),
            BorderThickness = new Thickness(1),
            Child = panel,
        };
    }

    /// <summary>Açılış ekranını gösterir; açık olanı önce kapatır. Ekran uygulamanın ana penceresi sayılmaz,
    /// kapanınca program kapanmasın diye.</summary>
    public static void Goster()
    {
        Bitir();
        var e = _acik = new AcilisEkrani("cynoBex", CynoBex.Views.MainWindow.Surum);
        if (Application.Current is { } app && app.MainWindow == e) app.MainWindow = null;
        e.Show();
    }

    /// <summary>İlerlemeyi ve adımın metnini gösterir; ekran açık değilse bir şey yapmaz.</summary>
    public static void Adim(int yuzde, string adim)
    {
        if (_acik is not { } e) return;
        string metin = OrtakMetin.T("ac_" + adim);
        e._adim.Text = metin == "ac_" + adim ? adim : metin;
        e.Ilerle(yuzde, 250);
    }

    /// <summary>Çubuğu doldurur, ekranı söndürüp kapatır.</summary>
    public static async Task HazirAsync()
    {
        if (_acik is not { } e) return;
        e._adim.Text = OrtakMetin.T("ac_hazir");
        e.Ilerle(100, 200);
        await Task.Delay(350);
        e.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
        await Task.Delay(300);
        if (_acik == e) Bitir();
    }

    /// <summary>Ekranı kapatır; ikinci çağrı bir şey yapmaz.</summary>
    public static void Bitir()
    {
        var e = _acik;
        _acik = null;
        e?.Close();
    }

    private void Ilerle(int yuzde, int ms)
        => _cubuk.BeginAnimation(ProgressBar.ValueProperty,
            new DoubleAnimation(Math.Clamp(yuzde, 0, 100), TimeSpan.FromMilliseconds(ms)) { EasingFunction = new QuadraticEase() });
}
