using System.Windows;
using System.Windows.Controls;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>
/// Bütün girdilerin tetikleyicilerini tek listede gösterir; bir satır (çift tık ya da düğme) o
/// girdinin ayar penceresini <c>girdiAyarAc</c> ile açar, düzenleme orada yapılır.
/// </summary>
public sealed class TetikleyiciYoneticisiWindow : KoyuAracPenceresi
{
    private readonly MixerMotoru _m;
    private readonly ListView _liste = new();

    public TetikleyiciYoneticisiWindow(MixerMotoru m, Action<Girdi> girdiAyarAc)
        : base(Core.Dil.T("tetik_yoneticisi"), 900, 480, "tetikYoneticisi")
    {
        _m = m;
        System.Windows.Automation.AutomationProperties.SetAutomationId(_liste, "tetikListe");
        var gv = new GridView();
        foreach (var (baslik, alan, genislik) in new[] { ("#", "No", 40.0), ("Input", "Girdi", 170.0), ("Trigger", "Olay", 190.0),
                     ("Function", "Fonksiyon", 150.0), ("Target", "Hedef", 110.0), ("Value", "Deger", 120.0), ("Duration", "Sure", 70.0) })
            gv.Columns.Add(new GridViewColumn { Header = Core.Ceviri.Y(baslik), DisplayMemberBinding = new System.Windows.Data.Binding(alan), Width = genislik });
        _liste.View = gv;
        void Ac() { if (_liste.SelectedItem is Satir s) girdiAyarAc(s.G); }
        _liste.MouseDoubleClick += (_, _) => Ac();
        var alt = DugmeSirasi(Dugme(Core.Dil.T("ayarlar_girdi"), "tetikGirdiAyar", (_, _) => Ac()),
                              Dugme(Core.Dil.T("kapat"), "tetikKapat", (_, _) => Close(), 110));
        var kok = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(alt);
        kok.Children.Add(_liste);
        Content = kok;
        // Triggers are edited in the input settings window, so the list is rebuilt whenever this
        // window comes back to the front.
        Activated += (_, _) => Yenile();
        Yenile();
    }

    private void Yenile()
    {
        var secili = _liste.SelectedIndex;
        _liste.ItemsSource = _m.Girdiler.SelectMany(g => g.Tetikleyiciler.Select(t => new Satir(g, g.Numara, g.Baslik,
            t.Olay + (t.ZamanSn > 0 ? $" ({t.ZamanSn:0.#} s)" : ""), t.Fonksiyon, t.Girdi, t.Deger, t.SureMs))).ToList();
        _liste.SelectedIndex = Math.Min(secili, _liste.Items.Count - 1);
    }

    /// <summary>
    /// One row of the trigger list, with the input it belongs to, its number, event, function,
    /// target, value and duration.
    /// </summary>
    private sealed record Satir(Girdi G, int No, string Girdi, string Olay, string Fonksiyon, string Hedef, string Deger, int Sure);
}
