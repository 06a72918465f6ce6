/*
 * Builds one settings row: a label, a slider, a text box showing the value and, optionally, a
 * reset button, all kept in sync. The slider holds the internal value. The box shows that value
 * passed through the display mapping, and typed text goes back through the reverse mapping before
 * it is clamped. Degisti fires for user changes from the slider, the box or the reset button,
 * while the Deger setter updates silently.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CynoBex.Views;

// Etiket + Kaydırıcı + Değer kutusu (C# yerleşimi)
public sealed class VKaydirici : Grid
{
    public Slider S { get; }
    public TextBox Kutu { get; }
    public Button Sifirla { get; } = null!;   // reset varsa dolar

    private readonly string _bicim;
    private readonly double _varsayilan;
    /// <summary>
    /// Set during programmatic slider changes so ValueChanged updates the box without raising
    /// Degisti.
    /// </summary>
    private bool _yukleniyor;
    /// <summary>
    /// Display mapping and its reverse; both default to identity.
    /// </summary>
    private readonly Func<double, double> _gosterim, _geri;
    public event Action<double>? Degisti;

    public VKaydirici(string etiket, double min, double max, double varsayilan, string bicim = "0.##", bool reset = false, Brush? etiketRengi = null, bool kalin = false,
        double etiketGenislik = 110, double kaydiriciGenislik = 240, string id = "",
        Func<double, double>? gosterim = null, Func<double, double>? geri = null)
    {
        (_bicim, _varsayilan) = (bicim, varsayilan);
        (_gosterim, _geri) = (gosterim ?? (x => x), geri ?? (x => x));   // örn. LUFS: dahili mutlak → gösterilen konumsal
        Height = 36;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(etiketGenislik) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(kaydiriciGenislik) });    // küçük pencerede de kısılmaz; değer kutusu hizalı
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // isteğe bağlı reset

        var tl = new TextBlock { Text = etiket, Foreground = etiketRengi ?? (Brush)Application.Current.Resources["Text1"], FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal,
                                  HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 4) };
        // Steps derive from the range: for min 0 and max 100 there are ticks every 2.5, an arrow
        // step of 0.5 and a page step of 5. The empty local Style takes the place of any implicit
        // Slider style from resources.
        S = new Slider { Minimum = min, Maximum = max, Value = varsayilan, VerticalAlignment = VerticalAlignment.Center,
                          IsMoveToPointEnabled = true, TickPlacement = System.Windows.Controls.Primitives.TickPlacement.BottomRight, TickFrequency = (max - min) / 40,   // cetvel — konumu ölçmeyi kolaylaştırır
                          Style = new Style(typeof(Slider)),
                          SmallChange = (max - min) / 200, LargeChange = (max - min) / 20 };  // ok tuşu/sayfa adımı
        Kutu = new TextBox { Width = 56, Height = 21, BorderBrush = (Brush)Application.Current.FindResource("AlanKenar"),
                               TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 4), Padding = new Thickness(1) };
        if (id.Length > 0)
        {
            AutomationProperties.SetAutomationId(S, id);
            AutomationProperties.SetAutomationId(Kutu, id + "Deger");
            AutomationProperties.SetName(S, etiket.TrimEnd(':'));   // "Ses seviyesi:"→"Ses seviyesi"
        }
        Grid.SetColumn(S, 1); Grid.SetColumn(Kutu, 2);
        Children.Add(tl); Children.Add(S); Children.Add(Kutu);
        if (reset)
        {
            Sifirla = new Button { Content = Core.Ceviri.Y("Reset"), Width = 46, Height = 26, Margin = new Thickness(8, 0, 0, 4), FontSize = 11, Padding = new Thickness(0) };
            if (id.Length > 0) AutomationProperties.SetAutomationId(Sifirla, id + "Reset");
            // Deger suppresses the event, so Degisti is raised here once with the default.
            Sifirla.Click += (_, __) => { Deger = _varsayilan; Degisti?.Invoke(_varsayilan); };
            Grid.SetColumn(Sifirla, 3); Children.Add(Sifirla);
        }

        Kutu.Text = Bicimle(varsayilan);
        // The box is refreshed on every change, including ones made from code.
        S.ValueChanged += (_, e) => { Kutu.Text = Bicimle(e.NewValue); if (!_yukleniyor) Degisti?.Invoke(e.NewValue); };

        // Enter / sekme → kutudan değer, kaydırıcıyı taşı
        Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) Uygula(); };
        Kutu.LostKeyboardFocus += (_, _) => Uygula();
        void Uygula()
        {
            // A comma is read as a decimal point, so 1,5 and 1.5 both give 1.5; unparsable text is
            // replaced with the current slider value.
            if (!double.TryParse(Kutu.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
            { Kutu.Text = Bicimle(S.Value); return; }
            // With identity mappings, min 0, max 10 and input 12, the slider is set to 10 and the
            // box shows 10; the event is raised once here, not from ValueChanged.
            double tam = Math.Clamp(_geri(v), min, max);
            _yukleniyor = true; S.Value = tam; _yukleniyor = false;
            Kutu.Text = Bicimle(tam);
            Degisti?.Invoke(tam);
        }
    }

    /// <summary>
    /// With the default format 0.##, 1.236 becomes 1.24 and 2.0 becomes 2, always with a dot as
    /// separator.
    /// </summary>
    private string Bicimle(double v) => _gosterim(v).ToString(_bicim, System.Globalization.CultureInfo.InvariantCulture);

    public double Deger { get => S.Value; set { _yukleniyor = true; S.Value = Math.Clamp(value, S.Minimum, S.Maximum); Kutu.Text = Bicimle(S.Value); _yukleniyor = false; } }
}
