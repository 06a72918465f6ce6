// Stand-in for Selvabex.Arayuz.UyariPenceresi (the maker's shared UI library, not served): a yes/no question
// under a coloured warning band, as MainWindow.Kartlar.cs asks before repairing the firewall.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Selvabex.Arayuz;

public sealed class UyariPenceresi : Window
{
    private bool? _sonuc;

    private UyariPenceresi(Window sahip, string baslik, string govde)
    {
        Title = baslik;
        Tema.Pencere(this);
        Width = 480;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // An owner that was never shown cannot own a window; the question is then centred on the screen.
        if (sahip.IsLoaded) Owner = sahip;
        WindowStartupLocation = Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

        var bant = new StackPanel { Orientation = Orientation.Horizontal };
        bant.Children.Add(new TextBlock
        {
            Text = "\uE7BA",
            FontFamily = Application.Current?.TryFindResource("Simge") as FontFamily ?? new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 20, Foreground = Brushes.Black, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
        });
        bant.Children.Add(new TextBlock { Text = baslik, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap });

        var evet = Tema.Dugme(OrtakMetin.T("evet"));
        var hayir = Tema.Dugme(OrtakMetin.T("hayir"));
        evet.IsDefault = true;
        hayir.IsCancel = true;
        evet.Click += (_, _) => { _sonuc = true; Close(); };
        hayir.Click += (_, _) => { _sonuc = false; Close(); };
        var dugmeler = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(20, 0, 20, 18) };
        dugmeler.Children.Add(evet);
        dugmeler.Children.Add(hayir);

        var panel = new StackPanel();
        panel.Children.Add(new Border { Background = Tema.Firca("Orange", "#FB8C00"), Padding = new Thickness(20, 14, 20, 14), Child = bant });
        panel.Children.Add(new TextBlock { Text = govde, TextWrapping = TextWrapping.Wrap, Foreground = Tema.Metin1, Margin = new Thickness(20, 16, 20, 18) });
        panel.Children.Add(dugmeler);
        Content = panel;
    }

    /// <summary>Soruyu sahibini kilitlemeden gösterir: Evet true, Hayır false, pencere kapatılırsa null.</summary>
    public static Task<bool?> RenkSorusuAsync(Window sahip, string baslik, string govde)
    {
        var bitti = new TaskCompletionSource<bool?>();
        var w = new UyariPenceresi(sahip, baslik, govde);
        w.Closed += (_, _) => bitti.TrySetResult(w._sonuc);
        w.Show();
        return bitti.Task;
    }
}
