// Stand-in for Selvabex.Arayuz.LisansKarti and LisansGorunumu (the maker's shared UI library, not served):
// the licence summary card of LisansWindow and Settings › About, filled from LisansWindow.Gorunum().
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Selvabex.Lisanslama;

namespace Selvabex.Arayuz;

public sealed record LisansGorunumu(LisansDurumu Durum, string EngelMetni, int DenemeKalanGun, string Sahip, string Anahtar,
    DateTime? LisansBitis, DateTime? GuncellemeBitis, bool GuncellemeHakkiVar, DateTime? BelirtecBitis, string BilgisayarAdi,
    IReadOnlyList<(string Ad, string Deger)> EkSatirlar);

public sealed class LisansKarti : Border
{
    public LisansKarti()
    {
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(16, 12, 16, 12);
        Background = Tema.Firca("Panel", "#26262C");
        BorderBrush = Tema.Firca("AlanKenar", "#33333A");
        BorderThickness = new Thickness(1);
    }

    private static string Tarih(DateTime t) => t.ToString("dd.MM.yyyy");

    /// <summary>Kartı verilen görünümle yeniden kurar.</summary>
    public void Yenile(LisansGorunumu g)
    {
        var (metin, renk) = g.Durum switch
        {
            LisansDurumu.Lisansli => (OrtakMetin.T("lk_lisansli"), Tema.Firca("BasariYazi", "#7CB342")),
            LisansDurumu.Deneme => (OrtakMetin.T("lk_deneme", g.DenemeKalanGun), Tema.Firca("Orange", "#FB8C00")),
            LisansDurumu.DenemeBitti => (g.EngelMetni, Tema.Firca("HataYazi", "#FF7070")),
            _ => (OrtakMetin.T("lk_kurulmadi"), Tema.Metin2),
        };
        var baslik = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        baslik.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = renk, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        baslik.Children.Add(new TextBlock { Text = metin, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = renk, TextWrapping = TextWrapping.Wrap });

        var satirlar = new List<(string, string)>();
        if (g.Sahip.Length > 0) satirlar.Add((OrtakMetin.T("lk_sahip"), g.Sahip));
        if (g.Anahtar.Length > 0) satirlar.Add((OrtakMetin.T("lk_anahtar"), g.Anahtar));
        if (g.Durum == LisansDurumu.Lisansli)
            satirlar.Add((OrtakMetin.T("lk_bitis"), g.LisansBitis is { } lb ? Tarih(lb) : OrtakMetin.T("lk_suresiz")));
        if (g.GuncellemeBitis is { } gb)
            satirlar.Add((OrtakMetin.T("lk_guncelleme"), g.GuncellemeHakkiVar ? Tarih(gb) : OrtakMetin.T("lk_bitti", Tarih(gb))));
        if (g.BelirtecBitis is { } bb) satirlar.Add((OrtakMetin.T("lk_belirtec"), Tarih(bb)));
        satirlar.Add((OrtakMetin.T("lk_bilgisayar"), g.BilgisayarAdi));
        satirlar.AddRange(g.EkSatirlar);

        var tablo = new Grid();
        tablo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        tablo.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var (ad, deger) in satirlar)
        {
            int r = tablo.RowDefinitions.Count;
            tablo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var a = new TextBlock { Text = ad, Foreground = Tema.Metin2, Margin = new Thickness(0, 2, 16, 2) };
            var d = new TextBlock { Text = deger, Foreground = Tema.Metin1, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(a, r);
            Grid.SetRow(d, r);
            Grid.SetColumn(d, 1);
            tablo.Children.Add(a);
            tablo.Children.Add(d);
        }

        var panel = new StackPanel();
        panel.Children.Add(baslik);
        panel.Children.Add(tablo);
        Child = panel;
    }
}
