using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>
/// Yayın durumu: beş hedefin her biri için durum, gizlenmiş adres ve kalite, tek tek başlat/durdur;
/// yeniden bağlanma sayısı ve yayın günlüğü. Saniyede bir yenilenir.
/// </summary>
public sealed class YayinDurumWindow : KoyuAracPenceresi
{
    private readonly MixerMotoru _m;
    private readonly List<Action> _yenile = [];
    private readonly TextBlock _baglanma = new() { Margin = new Thickness(0, 10, 0, 4) };

    public YayinDurumWindow(MixerMotoru m) : base(Dil.T("yd_baslik"), 760, 520, "yayinDurum")
    {
        _m = m;
        var hedefler = new Grid();
        foreach (var w in new[] { 80.0, 110, 0, 170, 100 })
            hedefler.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
        foreach (var h in m.Ayarlar.YayinHedefleri.OrderBy(x => x.Numara))
        {
            int satir = hedefler.RowDefinitions.Count;
            hedefler.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
            var ad = new TextBlock { Text = "Stream " + h.Numara, FontWeight = FontWeights.SemiBold };
            var durum = new TextBlock();
            var adres = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0) };
            var kalite = new TextBlock();
            var dugme = Dugme("", "yayinDurum" + h.Numara, null, 90);
            dugme.Click += async (_, _) => { await m.YayinAsync(!m.Durum.YayinAcik.Contains(h.Numara), h.Numara); Yenile(); };
            UIElement[] hucre = [ad, durum, adres, kalite, dugme];
            for (int k = 0; k < hucre.Length; k++)
            {
                if (hucre[k] is TextBlock t) t.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(hucre[k], satir);
                Grid.SetColumn(hucre[k], k);
                hedefler.Children.Add(hucre[k]);
            }
            _yenile.Add(() =>
            {
                var acik = m.Durum.YayinAcik.Contains(h.Numara);
                var bos = string.IsNullOrWhiteSpace(h.Url);
                durum.Text = acik ? "● " + Dil.T("yayin") : bos ? "-" : Dil.T(h.Etkin || h.Numara == 1 ? "pf_acik" : "pf_kapali");
                durum.Foreground = acik ? (Brush)Application.Current.FindResource("Canli") : (Brush)Application.Current.FindResource("Text2");
                adres.Text = bos ? "" : CikisAyari.GizliAdres(h.TamAdres);
                kalite.Text = $"{h.Cozunurluk} · {h.BitrateKbps} kbps";
                dugme.Content = Dil.T(acik ? "durdur" : "basla");
                dugme.IsEnabled = acik || !bos;
            });
        }
        var gunluk = new ListBox { ItemsSource = m.YayinGunlugu, FontFamily = new FontFamily("Consolas"), FontSize = 12 };
        System.Windows.Automation.AutomationProperties.SetAutomationId(gunluk, "yayinGunlugu");
        // New log lines scroll into view.
        m.YayinGunlugu.CollectionChanged += Kaydir;
        Closed += (_, _) => m.YayinGunlugu.CollectionChanged -= Kaydir;
        void Kaydir(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (gunluk.Items.Count > 0) gunluk.ScrollIntoView(gunluk.Items[^1]);
        }

        var kok = new DockPanel { Margin = new Thickness(14) };
        var alt = DugmeSirasi(Dugme(Dil.T("kapat"), "yayinDurumKapat", (_, _) => Close(), 110));
        DockPanel.SetDock(alt, Dock.Bottom);
        DockPanel.SetDock(hedefler, Dock.Top);
        DockPanel.SetDock(_baglanma, Dock.Top);
        kok.Children.Add(alt);
        kok.Children.Add(hedefler);
        kok.Children.Add(_baglanma);
        kok.Children.Add(gunluk);
        Content = kok;
        Zamanla(1000, Yenile);
    }

    private void Yenile()
    {
        foreach (var y in _yenile) y();
        _baglanma.Text = $"{Ceviri.Y("Reconnects")}: {_m.YayinYenidenBaglanma}";
    }
}
