using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using WFCursors = System.Windows.Forms.Cursors;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

public partial class MainWindow : Window, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Reads the bus from the clicked element's DataContext rather than from sender, so one handler
    /// serves every templated bus button; clicks from elements bound to anything else are silently
    /// ignored.
    /// </summary>
    private async void BusDugmesi_Click(object sender, RoutedEventArgs e)
    {
        CynoBex.Core.Mixer.MixerMotoru.BusDurumu busDurumu = (sender as System.Windows.FrameworkElement)?.DataContext as CynoBex.Core.Mixer.MixerMotoru.BusDurumu;
        if (busDurumu == null)
        {
            return;
        }
        await _m.BusAsync(busDurumu.Harf, "degis");
    }

    /// <summary>
    /// Same DataContext lookup as the bus handler; only the transition button's Numara is passed
    /// on.
    /// </summary>
    private async void GecisDugmesi_Click(object sender, RoutedEventArgs e)
    {
        CynoBex.Core.Mixer.GecisDugmesi gecisDugmesi = (sender as System.Windows.FrameworkElement)?.DataContext as CynoBex.Core.Mixer.GecisDugmesi;
        if (gecisDugmesi == null)
        {
            return;
        }
        await _m.GecisDugmesiAsync(gecisDugmesi.Numara);
    }

    /// <summary>
    /// Handles two kinds of drop: a Girdi dragged within the list is moved, and anything else is
    /// treated as files from the shell.
    /// </summary>
    private async void Girdiler_Drop(object sender, System.Windows.DragEventArgs e)
    {
        CynoBex.Core.Mixer.Girdi girdi = e.Data.GetData(typeof(CynoBex.Core.Mixer.Girdi)) as CynoBex.Core.Mixer.Girdi;
        if (girdi != null)
        {
            // The target is the Girdi under the pointer, taken from OriginalSource's DataContext;
            // dropping on empty space gives null, and the index falls back to Girdiler.Count,
            // which moves the item to the end.
            CynoBex.Core.Mixer.Girdi hedef = (e.OriginalSource as System.Windows.FrameworkElement)?.DataContext as CynoBex.Core.Mixer.Girdi;
            await _m.GirdiTasiAsync(girdi, hedef?.Numara ?? _m.Girdiler.Count);
            return;
        }
        string[] dosyalar = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
        if (dosyalar == null)
        {
            return;
        }
        // Files are awaited one after another, so inputs are added in the order the drop supplies
        // them, not in parallel.
        foreach (string dosya in dosyalar)
        {
            await DosyaGirdisiEkleAsync(dosya);
        }
    }

    private async void OverlayDugmesi_Click(object sender, RoutedEventArgs e)
    {
        CynoBex.Core.Mixer.Girdi girdi = G(sender);
        if (girdi == null)
        {
            return;
        }
        // The overlay channel number is stored in the button's Tag; a missing or non-numeric Tag
        // makes the click do nothing.
        if (!int.TryParse((sender as Button)?.Tag?.ToString(), out var kanal))
        {
            return;
        }
        await _m.OverlayAsync(kanal, girdi, "toggle");
    }

    private async void OverlayOnizle_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CynoBex.Core.Mixer.Girdi girdi = G(sender);
        if (girdi == null)
        {
            return;
        }
        if (!int.TryParse((sender as Button)?.Tag?.ToString(), out var kanal))
        {
            return;
        }
        // Same lookup as the overlay button, but sends "preview" instead of "toggle".
        await _m.OverlayAsync(kanal, girdi, "preview");
        e.Handled = true;
    }

    private async void OverlayKanali_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse((sender as Button)?.Tag?.ToString(), out int n))
        {
            return;
        }
        // Here Tag alone names the channel; no input comes from the sender.
        OverlayKanali overlayKanali = _m.Overlayler.FirstOrDefault((OverlayKanali o) => o.Numara == n);
        if (overlayKanali == null)
        {
            return;
        }
        // An open channel is toggled with the input it currently shows, which turns it off.
        if (overlayKanali.Acik)
        {
            await _m.OverlayAsync(n, overlayKanali.Girdi, "toggle");
        }
        else
        {
            // A closed channel reopens with the input it last showed, or with the current preview
            // input when it has none.
            await _m.OverlayAsync(n, overlayKanali.SonGirdi ?? _m.Durum.Onizleme, "toggle");
        }
    }
}

/// <summary>
/// View model over the mixer engine M: exposes its collections, two filtered views of the same
/// input list, and UI-only state such as search text, card scale and lock flags.
/// </summary>
public sealed class AnaModel : Gozlenebilir
{
    private System.Windows.Media.ImageSource _src;

    private bool _temel;

    private bool _kilitli;

    private bool _kartMetreGizli;

    public CynoBex.Core.Mixer.MixerMotoru M { get; }

    public System.ComponentModel.ICollectionView GorunenGirdiler { get; }

    public System.ComponentModel.ICollectionView SesliGirdiler { get; }

    public System.Collections.ObjectModel.ObservableCollection<CynoBex.Core.Mixer.Girdi> Girdiler => M.Girdiler;

    public System.Collections.ObjectModel.ObservableCollection<CynoBex.Core.Mixer.GecisDugmesi> Gecisler => M.Gecisler;

    public CynoBex.Core.Mixer.MikserDurumu Durum => M.Durum;

    public System.Windows.Media.ImageSource SrcGoruntu { get => _src; set => Ata(ref _src, value); }

    public string Ara
    {
        get => _ara;
        set
        {
            // The card view is refreshed only when Ata returns true, so setting the same text
            // again does not re-run the filter.
            if (Ata(ref _ara, value))
            {
                GorunenGirdiler.Refresh();
            }
        }
    }

    public bool Temel { get => _temel; set => Ata(ref _temel, value); }

    public bool Kilitli { get => _kilitli; set => Ata(ref _kilitli, value); }

    public double KartOlcegi { get => _kartOlcegi; set => Ata(ref _kartOlcegi, value); }

    /// <summary>
    /// Maps the card size setting to a scale factor: "Small" gives 0.8, "Large" gives 1.25, and
    /// null or any other string, including a different casing, gives 1.0.
    /// </summary>
    public static double OlcekBul(string boyut)
    {
        string text = boyut;
        string text2 = text;
        double result;
        if (text2 == null)
        {
            result = 1.0;
        }
        else if (!(text2 == "Small"))
        {
            result = ((text2 == "Large") ? 1.25 : 1.0);
        }
        else
        {
            result = 0.8;
        }
        return result;
    }

    public void KartBoyutunuUygula()
    {
        KartOlcegi = OlcekBul(M.Ayarlar.KartBoyutu);
    }

    /// <summary>
    /// A new list is built on every read, so bindings only see changes after BuslariYenile raises
    /// the notification.
    /// </summary>
    public List<CynoBex.Core.Mixer.MixerMotoru.BusDurumu> EtkinBuslar => M.Buslar.Where((CynoBex.Core.Mixer.MixerMotoru.BusDurumu b) => M.Ayarlar.EtkinBuslar.Contains(b.Harf)).ToList();

    public void BuslariYenile()
    {
        Bildir("EtkinBuslar");
    }

    /// <summary>
    /// The audio filter also depends on settings that nothing here watches, so callers refresh it
    /// after changing them.
    /// </summary>
    public void SeritleriYenile()
    {
        SesliGirdiler.Refresh();
    }

    public bool KartMetreGizli { get => _kartMetreGizli; set => Ata(ref _kartMetreGizli, value); }
    private string _ara = "";
    private double _kartOlcegi = 1.0;

    public AnaModel(CynoBex.Core.Mixer.MixerMotoru m)
    {
        M = m;
        // A separate CollectionViewSource per view gives each one its own filter over the same
        // Girdiler collection.
        ICollectionView sesliGorunum = new CollectionViewSource { Source = m.Girdiler }.View;
        sesliGorunum.Filter = delegate (object o)
        {
            CynoBex.Core.Mixer.Girdi girdi = o as CynoBex.Core.Mixer.Girdi;
            // A category of 0 means all; the category restriction only applies to the audio strips
            // when MikserKategoriGizle is set.
            return girdi != null && girdi.SesVar && girdi.MikserdeGoster && (!m.Ayarlar.MikserKategoriGizle || m.Durum.Kategori == 0 || girdi.Kategori == m.Durum.Kategori);
        };
        SesliGirdiler = sesliGorunum;
        // Category changes on Durum re-run this filter; search text does not affect it.
        m.Durum.PropertyChanged += delegate (object _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Kategori")
            {
                sesliGorunum.Refresh();
            }
        };
        ICollectionView kartGorunumu = new CollectionViewSource { Source = m.Girdiler }.View;
        kartGorunumu.Filter = delegate (object o)
        {
            CynoBex.Core.Mixer.Girdi girdi = o as CynoBex.Core.Mixer.Girdi;
            // The filter reads the _ara field each time it runs, so the Ara setter only needs to
            // call Refresh.
            return girdi != null && (m.Durum.Kategori == 0 || girdi.Kategori == m.Durum.Kategori) && AramaEslesir(girdi, _ara);
        };
        GorunenGirdiler = kartGorunumu;
        m.Durum.PropertyChanged += delegate (object _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Kategori")
            {
                kartGorunumu.Refresh();
            }
        };
    }

    private static bool AramaEslesir(CynoBex.Core.Mixer.Girdi g, string ara)
    {
        // An empty or whitespace-only query matches every input.
        string aranan = Sade(ara);
        if (aranan.Length == 0)
        {
            return true;
        }
        // The number must match exactly: "1" matches input 1 by number, not 12, though 12 can
        // still match through its title.
        if (g.Numara.ToString() == aranan)
        {
            return true;
        }
        if (!Sade(g.Baslik).Contains(aranan))
        {
            // Falls back to the source's file name without its folder, so a search for a folder
            // name does not match.
            return Sade(Path.GetFileName(g.Kaynak ?? "")).Contains(aranan);
        }
        return true;
    }

    /// <summary>
    /// Folds text for search: trims it, lowercases it and strips accents, so "ISIK" and "ışık" both
    /// become "isik".
    /// </summary>
    private static string Sade(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return "";
        }
        StringBuilder sonuc = new StringBuilder(s.Length);
        // FormD splits accented letters into a base letter and combining marks, so "Ç" becomes "C"
        // plus a cedilla, and the mark is then dropped below.
        string ayrik = s.Trim().Normalize(NormalizationForm.FormD);
        for (int i = 0; i < ayrik.Length; i++)
        {
            char c = ayrik[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sonuc.Append((c != 'I' && c != 'İ' && c != 'ı') ? char.ToLowerInvariant(c) : 'i');
            }
        }
        return sonuc.ToString();
    }
}
