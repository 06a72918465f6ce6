/*
 * Partial WPF code-behind for the settings window, with a tab list on the left and the selected
 * tab's content on the right. The constructor sets the engine reference first, because the `A`
 * shortcut reads through it, and then fills every control from the current settings. It records
 * the restart signature, NDI name and SRT port base as they were when the window opened. Editors
 * built at runtime, such as the multiview picker, add a loader and a saver closure to shared lists
 * so they can be filled and saved together with the fixed controls.
 */
using CynoBex.Core;
using CynoBex.Core.Engine;
using CynoBex.Core.Mixer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Collections.Generic;
using System.Linq;
using CB = System.Windows.Controls.CheckBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ListBox = System.Windows.Controls.ListBox;
using Panel = System.Windows.Controls.Panel;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace CynoBex.Views;

/// <summary>Ayarlar — SOL sekme listesi + SAĞ içerik.
/// Tüm sekmeler tek pencerede.</summary>
public partial class AyarlarWindow
{
    /// <summary>
    /// Re-reads `_m.Ayarlar` on every access, so it is usable only after the constructor has
    /// assigned `_m`.
    /// </summary>
    private Ayarlar A => _m.Ayarlar;
    private readonly List<AktivatorEslemesi> _aktEslemeler = new();
    private readonly List<Kisayol> _kisayollar = new();   // tam düzenlenebilir liste
    private readonly List<BetikTanimi> _betikler = new(); // Otomasyon — düzenlenebilir kopya
    private readonly List<VeriKaynagi> _veriler = new(); // Yerleşimler — düzenlenebilir kopya
    private string _ilkKonusmaImzasi = ""; // yalnız Konuşma ayarları değiştiyse karşılama çalsın
    /// <summary>
    /// Paired per-field callbacks: each editor built at runtime adds one closure here that copies
    /// settings into its control.
    /// </summary>
    private readonly List<Action> _alanYukleyiciler = new();
    /// <summary>
    /// The matching closures that copy a control's value back into the settings.
    /// </summary>
    private readonly List<Action> _alanKaydediciler = new();
    private readonly List<(int No, bool Ndi, bool Omt, bool Srt, string Kaynak)> _cikisBaslangic = new();

    public bool YenidenBaslatGerekli { get; private set; }

    private string YenidenBaslatImzasi() => A.YenidenBaslatImzasi();

    /// <summary>
    /// Order matters: `_m` must be set before `Doldur`, since `Doldur` reads settings through `A`,
    /// and the initial snapshots are taken from those same settings after filling.
    /// </summary>
    public AyarlarWindow(MixerMotoru m)
    {
        InitializeComponent();
        _m = m;
        // Sekme listesi yerelleştirilmiş başlıklarla (SekmeListesi, .xaml.cs)
        Sekmeler.ItemsSource = Tum;
        Doldur();
        Sekmeler.SelectedIndex = 0;
        _ilkYenidenBaslatImzasi = YenidenBaslatImzasi();
        _ilkNdiAdi = A.NdiAdi;
        _ilkSrtTaban = A.SrtPortTaban;
    }

    /// <summary>Tray menüsü artık her sekme için tek maddelik: doğrudan doğru sekme açılır.</summary>
    public static System.Collections.Generic.IEnumerable<(string Anahtar, string DilAnahtari)> SekmeListesi
        => System.Linq.Enumerable.Select(Tum, s => (s.Anahtar, s.DilAnahtari));
    /// <summary>
    /// An unknown key gives -1 from `FindIndex`, which `Math.Max` turns into 0, so the first tab
    /// opens instead.
    /// </summary>
    public void SekmeSec(string anahtar)
        => Sekmeler.SelectedIndex = Math.Max(0, Array.FindIndex(Tum, s => s.Anahtar == anahtar));

    /// <summary>
    /// Adds a wrapping picker with one 128x72 thumbnail per multiview layout, and registers its
    /// loader and saver.
    /// </summary>
    private void MultiViewSecici(Panel p)
    {
        p.Children.Add(new TextBlock { Text = Dil.T("mv_duzen"), Margin = new Thickness(0, 6, 0, 4) });
        var liste = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 6) };
        // A `WrapPanel` with horizontal scrolling disabled makes thumbnails flow into rows rather
        // than scrolling sideways.
        liste.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        ScrollViewer.SetHorizontalScrollBarVisibility(liste, ScrollBarVisibility.Disabled);
        AutomationProperties.SetAutomationId(liste, "multiViewDuzeni");
        var pvwRenk = (Brush)Application.Current.FindResource("Onizleme");
        var pgmRenk = (Brush)Application.Current.FindResource("Program");
        var digerRenk = new SolidColorBrush(Color.FromRgb(58, 64, 70));
        foreach (var duzen in MixerMotoru.MultiViewDuzenleri)
        {
            var tuval = new Canvas { Width = 128, Height = 72, Background = new SolidColorBrush(Color.FromRgb(11, 13, 15)), ClipToBounds = true };
            // Cell geometry comes in fractions of the frame and is scaled to 128x72 with a 1px
            // inset on each side; for example x=0.5, w=0.5 gives left 65 and width 62.
            foreach (var (x, y, w, h, rol) in MixerMotoru.MultiViewHucreleri(duzen))
            {
                // `Math.Max(1, …)` keeps a very small cell at least one pixel wide and tall.
                var hucre = new Border
                {
                    Width = Math.Max(1, w * 128 - 2),
                    Height = Math.Max(1, h * 72 - 2),
                    CornerRadius = new CornerRadius(1.5),
                    Background = rol == "pvw" ? pvwRenk : rol == "pgm" ? pgmRenk : digerRenk,
                    Child = new TextBlock
                    {
                        Text = rol == "pvw" ? "PVW" : rol == "pgm" ? "PGM" : (int.Parse(rol) + 1).ToString(),
                        FontSize = rol == "pvw" || rol == "pgm" ? 10 : 8,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                Canvas.SetLeft(hucre, x * 128 + 1);
                Canvas.SetTop(hucre, y * 72 + 1);
                tuval.Children.Add(hucre);
            }
            // The language key swaps "+" for "_", while the automation id on the item below keeps
            // the raw layout name.
            var ad = Dil.T("mv_" + duzen.Replace("+", "_"));
            var kutu = new StackPanel { Width = 128 };
            kutu.Children.Add(new Border { BorderBrush = (Brush)Application.Current.FindResource("AlanKenar"), BorderThickness = new Thickness(1), Child = tuval });
            kutu.Children.Add(new TextBlock { Text = ad, FontSize = 11, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
            var oge = new ListBoxItem { Content = kutu, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(6), ToolTip = ad };
            AutomationProperties.SetAutomationId(oge, "mv_" + duzen);
            AutomationProperties.SetName(oge, ad);
            // Items are added in the order of `MultiViewDuzenleri`, so a list index maps directly
            // back to a layout name in the saver.
            liste.Items.Add(oge);
        }
        p.Children.Add(liste);
        // A stored layout that is not in the list gives -1, which falls back to the first layout.
        _alanYukleyiciler.Add(() => liste.SelectedIndex = Math.Max(0, Array.IndexOf(MixerMotoru.MultiViewDuzenleri, A.MultiViewDuzeni)));
        _alanKaydediciler.Add(() =>
        {
            // With nothing selected the stored layout is left unchanged.
            if (liste.SelectedIndex >= 0) A.MultiViewDuzeni = MixerMotoru.MultiViewDuzenleri[liste.SelectedIndex];
        });
    }

    private void Doldur()
    {
        // liste kutuları biçim adını dil dosyasından çevirir
        var sablon = new DataTemplate();
        var metin = new FrameworkElementFactory(typeof(TextBlock));
        // A binding with no path binds to the item itself, so the converter receives the raw
        // format value and returns its localized name.
        metin.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding { Converter = new Views.BicimAdiCevirici() });
        sablon.VisualTree = metin;
        VideoBicimi.ItemTemplate = sablon;
        VideoBicimi.ItemsSource = Bicimler;
        VideoBicimi.SelectedItem = A.VideoBicimi;

        var ekr = Core.Engine.EkranPenceresi.Ekranlar();
        // Screen labels are one-based with their resolution, for example "2  (1920x1080)"; the
        // stored screen number is one-based too, hence the -1 and the clamp into the valid range.
        TamEkranEkrani.ItemsSource = Enumerable.Range(1, ekr.Length)
            .Select(i => $"{i}  ({ekr[i - 1].Bounds.Width}x{ekr[i - 1].Bounds.Height})").ToList();
        TamEkranEkrani.SelectedIndex = Math.Clamp(A.TamEkranEkrani - 1, 0, ekr.Length - 1);
        ImlecGizle.IsChecked = A.TamEkranImlecGizle;

        KartBoyutu.ItemsSource = KartBoyutlari.Select(Ceviri.Y).ToList();
        KartBoyutu.SelectedIndex = Array.IndexOf(KartBoyutlari, A.KartBoyutu);
        // A stored card size that is not in the list selects the second entry.
        if (KartBoyutu.SelectedIndex < 0) KartBoyutu.SelectedIndex = 1;
        DilKutusu.ItemsSource = Dil.Diller.Select(d => new { Kod = d.Kod, Ad = d.Ad }).ToList();
        DilKutusu.SelectedIndex = Array.FindIndex(Dil.Diller, d => d.Kod == Dil.Kod);
        OnayCikis.IsChecked = A.CikisOnayi;
        OnayGirdi.IsChecked = A.GirdiKapatmaOnayi;
        OtoOynat.IsChecked = A.OtomatikOynat;
        OtoBasaSar.IsChecked = A.OtomatikBasaSar;
        OtoDuraklat.IsChecked = A.OtomatikDuraklat;
        QpEfekt.ItemsSource = MainWindow.Efektler;
        QpEfekt.SelectedItem = A.QuickPlayEfekt;
        QpSure.Text = A.QuickPlaySureMs.ToString();
        FtbSure.Text = A.FtbSureMs.ToString();
        FtbSes.IsChecked = A.FtbSesDahil;
        KayitKlasoru.Text = A.KayitKlasoru;
        DosyaAdiBicimi.Text = A.DosyaAdiBicimi;
        // Values of zero or below show as an empty box.
        DeckLink.Text = A.HariciDeckLink > 0 ? A.HariciDeckLink.ToString() : "";
        SistemSesi.IsChecked = A.SistemSesi;
        ApiEtkin.IsChecked = A.ApiEtkin;
        ApiPort.Text = A.ApiPort.ToString();
        // Dışarıdan erişim — yalnız bu bilgisayardan/ağdan seçimi
        ApiYerel.IsChecked = A.ApiYalnizBuBilgisayar;
        // Adres örneği: seçime göre — bu, o an yapıştırılabilecek gerçek çağrı
        ApiAdres.Text = $"http://{(A.ApiYalnizBuBilgisayar ? "127.0.0.1" : Environment.MachineName)}:{A.ApiPort}/api";
        NdiAdi.Text = A.NdiAdi;
        SrtPort.Text = A.SrtPortTaban.ToString();
        CikislariCiz();
        // Cleared first so that calling `Doldur` again does not add duplicate bus boxes.
        BusKutulari.Children.Clear();
        // Seven boxes, buses A through G; each box's `Tag` holds its bus letter, and a box is
        // checked when that letter is in `EtkinBuslar`.
        foreach (char b in "ABCDEFG")
            BusKutulari.Children.Add(new CheckBox { Content = "Bus " + b, Tag = b, IsChecked = A.EtkinBuslar.Contains(b), Margin = new Thickness(0, 0, 14, 0) });
        // If the assembly has no version, `?.` yields null and the text ends after the label.
        SurumMetni.Text = Dil.T("surum") + " " + typeof(AyarlarWindow).Assembly.GetName().Version?.ToString();
        MotorMetni.Text = Dil.T("motor_bilgi", _m.Motor.AmcpPort, _m.Motor.OscPort, Ayarlar.VeriKoku) + "\n" + _m.Motor.MotorKlasoru;
        GuncellemeDenetle.IsChecked = A.GuncellemeDenetle;
        LisansOzetiYaz();
        // "## " is stripped before "# "; in the other order "## Title" would leave "#Title".
        SurumNotu.Text = Guncelleme.KuruluNotlar.Replace("## ", "").Replace("# ", "");
        GuncellemeDurumu.Text = Guncelleme.Kurulu
            ? Dil.T("gn_surum", Guncelleme.SimdikiSurum, Guncelleme.Adres) : Dil.T("gn_kurulu_degil");
        // Tab-specific fields and extra panels are built last, after the shared controls have been
        // filled.
        SekmeAlanlariniDoldur();
        EkPanelleriYenidenKur();
    }
}
