/*
 * Builds the dark tool window for editing a browser input's address and custom CSS, plus three WPF
 * binding converters. One converter turns a format code into a display name, one picks a header
 * background from program, preview and category values, and one picks a button background from an
 * active flag and a colour parameter. On update, the window writes the CSS first and then either
 * navigates to a changed address or asks the engine to schedule the CSS. Category brushes are
 * cached per colour string and frozen, so every caller shares one brush per colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>Tarayıcı girdisi özellikleri — adres ve CSS düzenleme.</summary>
public sealed class TarayiciOzellikleriWindow : KoyuAracPenceresi
{
    public TarayiciOzellikleriWindow(MixerMotoru m, Girdi g) : base($"{Dil.T("tarayici_ozellikler")} — {g.Baslik}", 580, 300, "tarayiciOzellikleri")
    {
        var adres = new TextBox { Text = g.Kaynak, Height = 24, Margin = new Thickness(16, 16, 16, 8) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(adres, "tarayiciAdres");
        var css = new TextBox
        {
            Text = MixerMotoru.TarayiciCss(g),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas"),
            Margin = new Thickness(16, 4, 16, 8)
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(css, "tarayiciCssKutu");
        var alt = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(16, 0, 16, 12) };
        alt.Children.Add(Dugme(Dil.T("guncelle"), "tarayiciGuncelle", async (_, _) =>
        {
            // Whitespace-only CSS is passed as null instead of as blank text.
            MixerMotoru.TarayiciCssYaz(g, css.Text.Trim().Length == 0 ? null : css.Text);
            var yeniAdres = adres.Text.Trim();
            // Navigation happens only when the trimmed address is non-empty and differs from the
            // current source; otherwise TarayiciCssPlanla is called, so saving with an unchanged
            // address still acts on the new CSS.
            if (yeniAdres.Length > 0 && yeniAdres != g.Kaynak)
            {
                if (!yeniAdres.Contains("://") && !yeniAdres.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    yeniAdres = "https://" + yeniAdres;
                var hata = await m.TarayiciAsync(g, "navigate", yeniAdres);
                // A navigation error is only logged; the window stays open and the field keeps the
                // typed address.
                if (hata != null) Gunluk.Yaz("Browser: " + hata);
            }
            else m.TarayiciCssPlanla(g);
        }, 110));
        alt.Children.Add(Dugme(Dil.T("kapat"), "tarayiciKapat", (_, _) => Close(), 110));
        var kok = new DockPanel();
        // DockPanel docks children in collection order, so the address goes at the top and the
        // buttons at the bottom, and the CSS box, added last, fills the remaining space.
        DockPanel.SetDock(adres, Dock.Top);
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(adres);
        kok.Children.Add(alt);
        var cssEt = new TextBlock { Text = "CSS", Margin = new Thickness(16, 0, 16, 0) };
        DockPanel.SetDock(cssEt, Dock.Top);
        // Inserting at index 1 places the label after the address and before the button row, so it
        // docks directly under the address.
        kok.Children.Insert(1, cssEt);
        kok.Children.Add(css);
        Content = kok;
    }
}

/// <summary>Biçim kodunu görünen ada çevirir.</summary>
public sealed class BicimAdiCevirici : System.Windows.Data.IValueConverter
{
    public object Convert(object? v, Type t, object? p, System.Globalization.CultureInfo c)
        => MainWindow.BicimAdi(v as string ?? "");
    /// <summary>
    /// Binding.DoNothing makes the binding skip any write-back to the source.
    /// </summary>
    public object ConvertBack(object? v, Type t, object? p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
}

/// <summary>Başlık zemini — program / önizleme / kategori rengi.</summary>
public sealed class BaslikRengi : System.Windows.Data.IMultiValueConverter
{
    /// <summary>
    /// This cache is static and keyed by colour string, so all converter instances share the same
    /// brushes.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Brush> _fircalar = new();

    public object Convert(object[] v, Type t, object? p, System.Globalization.CultureInfo c)
    {
        // Missing or wrongly typed values fall back to false, false and category 0.
        var buProgram = v.Length > 0 && v[0] is bool bp && bp;
        var onizleme = v.Length > 1 && v[1] is bool bo && bo;
        var kat = v.Length > 2 && v[2] is int x ? x : 0;
        // Program takes priority over preview, and preview takes priority over category colour.
        if (buProgram) return Application.Current.FindResource("Program");
        if (onizleme) return Application.Current.FindResource("Onizleme");
        return KategoriFircasi(kat);
    }

    /// <summary>Kategori rengi fırçası — renk başına tek, dondurulmuş fırça.</summary>
    public static Brush KategoriFircasi(int kat)
    {
        // Out-of-range categories are clamped: -3 uses the first colour, and 99 uses the last one.
        var renk = Kategoriler.Renkler[Math.Clamp(kat, 0, Kategoriler.Renkler.Length - 1)];
        if (!_fircalar.TryGetValue(renk, out var f))
        {
            var fr = new SolidColorBrush((Color)ColorConverter.ConvertFromString(renk));
            // Freezing makes the brush immutable, so one cached instance can be reused by every
            // binding.
            fr.Freeze();
            _fircalar[renk] = f = fr;
        }
        return f;
    }

    public object[] ConvertBack(object v, Type[] t, object? p, System.Globalization.CultureInfo c)
        => throw new NotSupportedException();
}

/// <summary>Program/Önizleme düğmelerinin zemini — etkinken renkli, değilken düğme zemini.</summary>
public sealed class DurumRengi : System.Windows.Data.IValueConverter
{
    private static readonly System.Windows.Media.SolidColorBrush SariFirca = Dondur(new(Color.FromRgb(200, 138, 16)));

    private static System.Windows.Media.SolidColorBrush Dondur(System.Windows.Media.SolidColorBrush f) { f.Freeze(); return f; }

    public object Convert(object? v, Type t, object? p, System.Globalization.CultureInfo c)
    {
        // When the value is true, parameter "sari" gives the fixed amber brush, "kirmizi" gives
        // the "Canli" resource, and any other parameter gives "Program". A false or non-bool value
        // always gives "DugmeZemin".
        if (v is bool b && b)
            return p as string == "sari" ? SariFirca
                : Application.Current.FindResource(p as string == "kirmizi" ? "Canli" : "Program");
        return Application.Current.FindResource("DugmeZemin");
    }

    public object ConvertBack(object? v, Type t, object? p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}
