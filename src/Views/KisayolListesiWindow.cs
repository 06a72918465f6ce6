using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>
/// Tanımlı klavye/MIDI kısayollarının aranabilir listesi. Düzenleme ayarlar penceresinin kısayol
/// sekmesinde yapılır (<c>ayarlarAc</c>); pencere öne geldikçe liste yeniden okunur.
/// </summary>
public sealed class KisayolListesiWindow : KoyuAracPenceresi
{
    private sealed record KisayolSatiri(string Tus, string Fonksiyon, string Girdi, string Deger, string Sure, string Genel);

    private readonly MixerMotoru _m;
    private readonly ListView _liste = new();
    private readonly TextBox _ara;

    public KisayolListesiWindow(MixerMotoru m, Action ayarlarAc) : base(Dil.T("st_shortcuts"), 760, 520, "kisayolListesi")
    {
        _m = m;
        System.Windows.Automation.AutomationProperties.SetAutomationId(_liste, "kisayolListesiListe");
        var gv = new GridView();
        foreach (var (baslik, alan, genislik) in new[] { (Dil.T("ky_tus"), "Tus", 130.0), (Dil.T("ky_fonksiyon"), "Fonksiyon", 200.0),
                     (Dil.T("v_input"), "Girdi", 150.0), (Dil.T("v_value"), "Deger", 120.0), (Dil.T("sure_ms"), "Sure", 70.0), (Dil.T("ky_sutun_genel"), "Genel", 60.0) })
            gv.Columns.Add(new GridViewColumn { Header = baslik, DisplayMemberBinding = new Binding(alan), Width = genislik });
        _liste.View = gv;
        _ara = Kutu("", "kisayolListesiAra", 220);
        _ara.TextChanged += (_, _) => Yenile();
        void Duzenle() { ayarlarAc(); Close(); }
        _liste.MouseDoubleClick += (_, _) => Duzenle();

        var kok = new DockPanel { Margin = new Thickness(12) };
        var ust = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8),
            Children = { new TextBlock { Text = Dil.T("ky_ara") + " ", VerticalAlignment = VerticalAlignment.Center }, _ara } };
        var alt = DugmeSirasi(Dugme(Dil.T("ky_duzenle_dugme"), "kisayolListesiDuzenle", (_, _) => Duzenle()),
                              Dugme(Dil.T("kapat"), "kisayolListesiKapat", (_, _) => Close(), 110));
        DockPanel.SetDock(ust, Dock.Top);
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(ust);
        kok.Children.Add(alt);
        kok.Children.Add(_liste);
        Content = kok;
        Activated += (_, _) => Yenile();
        Yenile();
    }

    private void Yenile()
    {
        var ara = _ara.Text.Trim();
        bool Eslesir(string? s) => (s ?? "").Contains(ara, StringComparison.CurrentCultureIgnoreCase);
        _liste.ItemsSource = _m.Ayarlar.Kisayollar
            .Where(k => ara.Length == 0 || Eslesir(k.Tus) || Eslesir(k.Fonksiyon) || Eslesir(k.Girdi) || Eslesir(k.Deger))
            .Select(k => new KisayolSatiri(k.Tus, k.Fonksiyon, k.Girdi, k.Deger, k.SureMs > 0 ? k.SureMs.ToString() : "", k.Genel ? "✓" : ""))
            .ToList();
    }
}
