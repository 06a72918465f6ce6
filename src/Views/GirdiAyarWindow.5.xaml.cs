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
    async void KonumVer(Action<double> ver, double v)
    {
        // The value is stored before the layout is applied, so the apply sees it.
        ver(v);
        await KonumUygulaAsync();
    }

    DockPanel alt;
    Button Dugme(string t, string id, Dock d)
    {
        var b = GirdiAyarWindow.Dugme(t, id, 95, 31);
        b.FontWeight = FontWeights.Bold; b.Margin = new Thickness(0,0,6,0); DockPanel.SetDock(b, d); alt.Children.Add(b); return b;
    }
    void LaneEkleClick(object s, RoutedEventArgs e)
    {
        // The preset keeps every layer up to the last one that has a source, and always at least
        // one. With sources at indexes 0 and 2, son is 2 and n is 3. With no sources, son is -1
        // and n is 1.
        int son = _g.Katmanlar.FindLastIndex(k=>k.Girdi!=Guid.Empty);
        int n = Math.Max(1, son+1);
        var d = new KatmanDuzeni { Ad = $"selvabex {_m.Ayarlar.KatmanDuzenleri.Count+1}", Konumlar = _g.Katmanlar.Take(n).Select(k=>k.Gorunum.Kopya()).ToList() };
        _m.Ayarlar.KatmanDuzenleri.Add(d); _m.AyarlariKaydet(); GaleriDoldur();
    }
    void LaneSilClick(object s, RoutedEventArgs e)
    { if (_seciliDuzen==null || !_m.Ayarlar.KatmanDuzenleri.Remove(_seciliDuzen)) return; _seciliDuzen=null; _m.AyarlariKaydet(); GaleriDoldur(); }
    void LaneDisaAktarClick(object s, RoutedEventArgs e)
    { var dlg=new Microsoft.Win32.SaveFileDialog{Filter="selvabex Layers (*.ikralayers)|*.ikralayers",FileName="katmanlar.ikralayers"}; if(dlg.ShowDialog(this)==true) File.WriteAllText(dlg.FileName, System.Text.Json.JsonSerializer.Serialize(_m.Ayarlar.KatmanDuzenleri, new System.Text.Json.JsonSerializerOptions{WriteIndented=true})); }
    void LaneIceAktarClick(object s, RoutedEventArgs e)
    { var dlg=new Microsoft.Win32.OpenFileDialog{Filter="selvabex Layers (*.ikralayers)|*.ikralayers|*.*|*.*"}; if(dlg.ShowDialog(this)!=true) return;
        // Imported presets are appended with no duplicate check. A JSON null gives an empty list.
        // Read or parse errors are reported, not thrown.
        try { var liste=System.Text.Json.JsonSerializer.Deserialize<List<KatmanDuzeni>>(File.ReadAllText(dlg.FileName))??new(); _m.Ayarlar.KatmanDuzenleri.AddRange(liste); _m.AyarlariKaydet(); GaleriDoldur(); }
        catch(Exception ex) { _m.HataBildir(ex.Message); } }

    private sealed class KatmanSatiri
    {
        public bool dolduruyor;
        public int n;
        public List<Girdi?> secenek = null!;
        public ComboBox gir = null!;
        public CheckBox acik = null!;
        public GirdiAyarWindow sahip = null!;

        public void Doldur()
        {
            // The dolduruyor flag stops SecimDegisti from writing the combo's own refill back into
            // the layer.
            dolduruyor=true; var kat=sahip._g.Katmanlar[n-1]; secenek=new List<Girdi?>{null}; secenek.AddRange(sahip._m.Girdiler.Where(x=>x!=sahip._g));
            // If the saved source is no longer in the list, FindIndex gives -1 and the combo falls
            // back to "None".
            gir.ItemsSource=secenek.Select(x=>x==null?Y("None"):$"{x.Numara} {x.Baslik}").ToList(); gir.SelectedIndex=Math.Max(0,secenek.FindIndex(x=>x?.Anahtar==kat.Girdi)); acik.IsChecked=kat.Acik; dolduruyor=false;
        }
        public void DoldurOlayi(object s, EventArgs e) => Doldur();
        public async void SecimDegisti(object s, SelectionChangedEventArgs e)
        {
            // SelectedIndex can fall outside secenek while ItemsSource is being replaced, so those
            // changes are ignored.
            if(dolduruyor || gir.SelectedIndex<0 || gir.SelectedIndex>=secenek.Count) return;
            // n is 1-based, so layer n is Katmanlar[n-1]. "None" stores Guid.Empty.
            sahip._g.Katmanlar[n-1].Girdi=secenek[gir.SelectedIndex]?.Anahtar??Guid.Empty; await sahip.KatmanUygulaAsync();
        }
        public async Task AcikDegistiAsync()
        { sahip._g.Katmanlar[n-1].Acik=acik.IsChecked==true; await sahip.KatmanUygulaAsync(); }
        public void DuzenleClick(object s, RoutedEventArgs e) => sahip.KatmanDuzenle(n);
    }

    StackPanel s1;
    string[] ozel;
    ComboBox gir;
    List<string> girdiler;
    ComboBox olay;
    ComboBox fonk;
    TextBox sure;
    TextBox gec;
    TextBox deger;
    TextBox zaman;
    ComboBox mix;
    ComboBox Kutu(string id, double w, IEnumerable<string> l, bool yazilabilir=false)
    {
        var c = new ComboBox { Width = w, Height = 22, Margin = new Thickness(0,0,6,0), ItemsSource = l.ToList(), IsEditable = yazilabilir };
        AutomationProperties.SetAutomationId(c, id); s1.Children.Add(c); return c;
    }
    /// <summary>
    /// This turns a stored target back into the text CozKonu reads, so the two must stay symmetric.
    /// </summary>
    string Bicim(string d) => d.Length == 0 ? Y("None") : (ozel.Contains(d) ? Y(d) : d);
    string CozKonu(string g)
    {
        g = g.Trim();
        // A special name matches either its translated label or its raw key, case-insensitively.
        int o = Array.FindIndex(ozel, k => Y(k) == g || k.Equals(g, StringComparison.OrdinalIgnoreCase));
        // Special entry 2 stands for an empty target, the reverse of Bicim turning "" into "None".
        if (o == 2) return "";
        if (o >= 0) return ozel[o];
        // A list entry reads "Number Title", so only the leading number is stored, e.g. "3 Camera"
        // gives "3". Any other text is kept as typed.
        string t = g.Split(' ', 2)[0];
        return int.TryParse(t, out _) ? t : g;
    }
    void GirdiListesiYenile(object s, EventArgs e)
    {
        gir.ItemsSource = girdiler.Concat(_m.Girdiler.Select(x=>$"{x.Numara} {x.Baslik}")).ToList();
    }
    Tetikleyici TetikOku(Tetikleyici t)
    {
        t.Olay = olay.SelectedItem as string ?? "OnCompletion";
        t.Fonksiyon = fonk.Text.Trim();
        t.Girdi = CozKonu(gir.Text);
        // Unparsable fields fall back to 500 ms duration, 0 ms delay, 0 s time and mix 1.
        t.SureMs = int.TryParse(sure.Text, out int s) ? s : 500;
        t.GecikmeMs = int.TryParse(gec.Text, out int g) ? g : 0;
        t.Deger = deger.Text.Trim();
        // A comma is swapped for a dot so that "1,5" and "1.5" both give 1.5 under the invariant
        // culture.
        t.ZamanSn = double.TryParse(zaman.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double z) ? z : 0;
        // Mix items are boxed ints. Anything else, including no selection, gives 1.
        t.Mix = mix.SelectedItem is int m ? m : 1;
        return t;
    }
    private void TetikEkleClick(object s, RoutedEventArgs e)
    {
        // A trigger with no function is never added.
        if (fonk.Text.Trim().Length == 0) return;
        _g.Tetikleyiciler.Add(TetikOku(new Tetikleyici()));
        // The list is rebuilt, so the new trigger, always last, is selected again.
        TetikYenile(); _tetikListe.SelectedIndex = _g.Tetikleyiciler.Count-1;
    }
    private void TetikGuncelleClick(object s, RoutedEventArgs e)
    {
        if (_tetikListe.SelectedItem is TetikSatiri satir)
        {
            // This edits the selected trigger in place. The rebuild loses the selection, so its
            // index is restored.
            TetikOku(satir.Kaynak);
            int i = _tetikListe.SelectedIndex; TetikYenile(); _tetikListe.SelectedIndex = i;
        }
    }
    private void TetikSilClick(object s, RoutedEventArgs e)
    {
        if (_tetikListe.SelectedItem is TetikSatiri satir)
        { _g.Tetikleyiciler.Remove(satir.Kaynak); TetikYenile(); }
    }
    private void TetikYukariClick(object s, RoutedEventArgs e) => TetikTasi(-1);
    private void TetikAsagiClick(object s, RoutedEventArgs e) => TetikTasi(1);
    private void TetikTasi(int yon)
    {
        int i = _tetikListe.SelectedIndex, h = i + yon;
        // Moves past either end are ignored. The swap keeps the list and its selection in step.
        if (i < 0 || h < 0 || h >= _g.Tetikleyiciler.Count) return;
        (_g.Tetikleyiciler[i], _g.Tetikleyiciler[h]) = (_g.Tetikleyiciler[h], _g.Tetikleyiciler[i]);
        TetikYenile(); _tetikListe.SelectedIndex = h;
    }
    private void TetikSecimDegisti(object s, SelectionChangedEventArgs e)
    {
        if (_tetikListe.SelectedItem is not TetikSatiri satir) return;
        Tetikleyici t = satir.Kaynak;
        olay.SelectedItem = t.Olay;
        fonk.Text = t.Fonksiyon;
        gir.Text = Bicim(t.Girdi);
        sure.Text = t.SureMs.ToString();
        gec.Text = t.GecikmeMs.ToString();
        deger.Text = t.Deger;
        zaman.Text = t.ZamanSn.ToString(CultureInfo.InvariantCulture);
        mix.SelectedItem = t.Mix;
    }

    CheckBox pre;
    CheckBox rec;
    VKaydirici RenkKaydirici(StackPanel p, string ad, double min, double max, double vars, Brush renk, string id, Func<double> al, Action<double> ver, Func<double, double>? gos = null, Func<double, double>? geri = null, string bicim = "0")
    {
        var a = new KaydiriciBaglami();
        a.Sahip = this;
        a.Ver = ver;
        a.Al = al;
        a.K = new VKaydirici(ad, min, max, vars, bicim, false, renk, false, 125, 230, id, gos, geri);
        a.K.Degisti += a.DegerDegisti;
        // Each slider registers its filler so it can be refreshed from R later.
        _renkDoldurucular.Add(a.Doldur);
        p.Children.Add(a.K);
        return a.K;
    }
    double AyarRAl() => R.AyarR;
    void AyarRVer(double v) => R.AyarR = v;
    double AyarGAl() => R.AyarG;
    void AyarGVer(double v) => R.AyarG = v;
    double AyarBAl() => R.AyarB;
    void AyarBVer(double v) => R.AyarB = v;
    double DoygunlukAl() => R.AyarDoygunluk;
    void DoygunlukVer(double v) => R.AyarDoygunluk = v;
    async void OtomatikBeyazDengesiClick(object s, RoutedEventArgs e) => await OtomatikBeyazDengesiAsync();
    double SiyahGerdirmeAl() => R.SiyahGerdirme;
    void SiyahGerdirmeVer(double v) => R.SiyahGerdirme = v;
    double BeyazGerdirmeAl() => R.BeyazGerdirme;
    void BeyazGerdirmeVer(double v) => R.BeyazGerdirme = v;
    double AlfaAl() => R.Alfa;
    void AlfaVer(double v) => R.Alfa = v;
    void RenkKutulariniDoldur()
    {
        pre.IsChecked = R.OnCarpimliAlfa;
        rec.IsChecked = R.Rec601709;
    }
}
