/*
 * Edits this window's layer-related settings: saved layer layouts, a per-layer row editor, the
 * order of triggers, and colour sliders. The layout handlers change _m.Ayarlar.KatmanDuzenleri,
 * save the settings and refill the gallery. KatmanSatiri ties one layer slot of _g to a combo box
 * and a check box, and writes each change back before applying it asynchronously. Renk builds a
 * slider that writes its value and re-applies, and registers a refresher that reloads the slider
 * from the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

public partial class GirdiAyarWindow : Window
{
    void DuzenEkleClick(object s, RoutedEventArgs e)
    {
        // Finds the last layer that has an input; layers after it are not saved.
        int son = _g.Katmanlar.FindLastIndex(k=>k.Girdi!=Guid.Empty);
        // At least one layer is kept, so inputs at indices 0 and 2 give n=3, and no inputs give
        // n=1.
        int n = Math.Max(1, son+1);
        var d = new KatmanDuzeni { Ad = $"selvabex {_m.Ayarlar.KatmanDuzenleri.Count+1}", Konumlar = _g.Katmanlar.Take(n).Select(k=>k.Gorunum.Kopya()).ToList() };
        _m.Ayarlar.KatmanDuzenleri.Add(d); _m.AyarlariKaydet(); GaleriDoldur();
    }
    void DuzenSilClick(object s, RoutedEventArgs e)
    { if (_seciliDuzen==null || !_m.Ayarlar.KatmanDuzenleri.Remove(_seciliDuzen)) return; _seciliDuzen=null; _m.AyarlariKaydet(); GaleriDoldur(); }
    void DuzenDisaAktarClick(object s, RoutedEventArgs e)
    { var dlg=new Microsoft.Win32.SaveFileDialog{Filter="selvabex Layers (*.ikralayers)|*.ikralayers",FileName="katmanlar.ikralayers"}; if(dlg.ShowDialog(this)==true) File.WriteAllText(dlg.FileName, System.Text.Json.JsonSerializer.Serialize(_m.Ayarlar.KatmanDuzenleri, new System.Text.Json.JsonSerializerOptions{WriteIndented=true})); }
    void DuzenIceAktarClick(object s, RoutedEventArgs e)
    { var dlg=new Microsoft.Win32.OpenFileDialog{Filter="selvabex Layers (*.ikralayers)|*.ikralayers|*.*|*.*"}; if(dlg.ShowDialog(this)!=true) return;
        // Imported layouts are added after the existing ones, and a JSON null adds nothing; any
        // read or parse error is reported through HataBildir.
        try { var liste=System.Text.Json.JsonSerializer.Deserialize<List<KatmanDuzeni>>(File.ReadAllText(dlg.FileName))??new(); _m.Ayarlar.KatmanDuzenleri.AddRange(liste); _m.AyarlariKaydet(); GaleriDoldur(); }
        catch(Exception ex) { _m.HataBildir(ex.Message); } }

    private sealed class KatmanSatiri
    {
        /// <summary>
        /// Set while Doldur fills the controls, so SecimDegisti ignores selection changes made by
        /// code.
        /// </summary>
        public bool dolduruyor;
        /// <summary>
        /// One-based layer number; the layer is read at index n-1.
        /// </summary>
        public int n;
        public List<Girdi?> secenek = null!;
        public ComboBox gir = null!;
        public CheckBox acik = null!;
        public GirdiAyarWindow sahip = null!;

        public void Doldur()
        {
            // Slot 0 is null and means no input; the edited input itself is left out as a choice.
            dolduruyor=true; var kat=sahip._g.Katmanlar[n-1]; secenek=new List<Girdi?>{null}; secenek.AddRange(sahip._m.Girdiler.Where(x=>x!=sahip._g));
            // If the stored input is not among the choices, FindIndex gives -1 and the selection
            // falls back to None.
            gir.ItemsSource=secenek.Select(x=>x==null?Y("None"):$"{x.Numara} {x.Baslik}").ToList(); gir.SelectedIndex=Math.Max(0,secenek.FindIndex(x=>x?.Anahtar==kat.Girdi)); acik.IsChecked=kat.Acik; dolduruyor=false;
        }
        public void DoldurOlayi(object s, EventArgs e) => Doldur();
        public async void SecimDegisti(object s, SelectionChangedEventArgs e)
        {
            if(dolduruyor || gir.SelectedIndex<0 || gir.SelectedIndex>=secenek.Count) return;
            // Choosing None stores Guid.Empty.
            sahip._g.Katmanlar[n-1].Girdi=secenek[gir.SelectedIndex]?.Anahtar??Guid.Empty; await sahip.KatmanUygulaAsync();
        }
        public async Task AcikDegistiAsync()
        { sahip._g.Katmanlar[n-1].Acik=acik.IsChecked==true; await sahip.KatmanUygulaAsync(); }
        public void DuzenleClick(object s, RoutedEventArgs e) => sahip.KatmanDuzenle(n);
    }

    private void TetikTasi(int yon)
    {
        int i = _tetikListe.SelectedIndex, h = i + yon;
        // Swaps the selected trigger with the one yon places away, and returns when either index
        // is out of range.
        if (i < 0 || h < 0 || h >= _g.Tetikleyiciler.Count) return;
        (_g.Tetikleyiciler[i], _g.Tetikleyiciler[h]) = (_g.Tetikleyiciler[h], _g.Tetikleyiciler[i]);
        TetikYenile(); _tetikListe.SelectedIndex = h;
    }
    VKaydirici Renk(StackPanel p, string ad, double min, double max, double vars, Brush renk, string id, Func<double> al, Action<double> ver, Func<double, double>? gos = null, Func<double, double>? geri = null, string bicim = "0")
    {
        var k = new VKaydirici(ad, min, max, vars, bicim, false, renk, false, 125, 230, id, gos, geri);
        // Each slider change writes the value through ver and then applies it.
        k.Degisti += async v => { ver(v); await UygulaAsync(false); };
        _renkDoldurucular.Add(() => k.Deger = al());
        p.Children.Add(k);
        return k;
    }
}
