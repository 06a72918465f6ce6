/*
 * Builds the chroma-key and color-range controls in code and keeps them in step with the settings
 * object R. Each handler writes a control's value into R and then awaits UygulaAsync. Controls are
 * filled back from R through RenkDoldur, the closures in _renkDoldurucular and methods such as
 * AcikY and Filtre. The key-fill source list is rebuilt from _m.Girdiler, and _konumYukleniyor
 * stops the selection handler from writing R during that rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

public partial class GirdiAyarWindow : Window
{
    // Kodla kurulan panelin denetimleri.
    ToggleButton OnCarpimliAlfaKutu = null!;
    ToggleButton Rec601709Kutu = null!;
    CheckBox ChromaAcikKutu = null!;
    Border ChromaGrup = null!;
    CheckBox ChromaFiltreAcik = null!;
    VKaydirici FiltreKaydirici = null!;
    CheckBox AntiAliasAcik = null!;
    ComboBox AntiAliasSeviye = null!;
    VKaydirici ChromaLumaEsik = null!;
    ComboBox ChromaKaynakKesmeGirdisi = null!;
    /// <summary>
    /// Runs parallel to the source combo's items: index 0 is null for the None entry, and the order
    /// must match ItemsSource so SelectedIndex maps back to an input.
    /// </summary>
    List<Girdi?> secenek = new();

    /// <summary>
    /// Creates a slider whose changes call ver and then apply. It hides the slider's own text box
    /// and registers a closure that reloads the slider from al whenever the fill actions are run.
    /// </summary>
    VKaydirici VKayitYarat(StackPanel p, string ad, double min, double max, double vars, string id,
                     Func<double> al, Action<double> ver, double eg=185)
    {
        var k=new VKaydirici(ad,min,max,vars,"0.00",false,(Brush)Application.Current.Resources["Text1"],false,eg,270,id,null,null);
        k.Degisti+=async v=>{ver(v);await UygulaAsync(); };
        k.Kutu.Visibility=Visibility.Collapsed;
        _renkDoldurucular.Add(()=>k.Deger=al());
        p.Children.Add(k);
        return k;
    }

    // ── Ayar sıfırlama ve gerdirme ──
    async void AyarSifirla_Click(object? s,RoutedEventArgs e)
    {
        // The controls are refilled before applying so that what is shown matches the reset
        // values.
        R.AyarSifirla();
        RenkDoldur();
        await UygulaAsync();
    }

    async void OtomatikGerdirme_Click(object? s,RoutedEventArgs e) => await OtomatikGerdirmeAsync();

    async void TamAralik_Click(object? s,RoutedEventArgs e)
    {
        // Full 8-bit range: black at 0, white at 255.
        R.SiyahGerdirme=0;
        R.BeyazGerdirme=255;
        RenkDoldur();
        await UygulaAsync();
    }

    async void SinirliAralik_Click(object? s,RoutedEventArgs e)
    {
        // Limited video range: black at 16, white at 235.
        R.SiyahGerdirme=16;
        R.BeyazGerdirme=235;
        RenkDoldur();
        await UygulaAsync();
    }

    async Task OnCarpimliAlfaDegisti()
    {
        R.OnCarpimliAlfa=OnCarpimliAlfaKutu.IsChecked==true;
        await UygulaAsync();
        // The alpha refresh is awaited only after the new flag has been applied.
        await _m.AlfaYenileAsync(_g);
    }

    async Task Rec601709Degisti()
    {
        R.Rec601709=Rec601709Kutu.IsChecked==true;
        await UygulaAsync();
    }

    // ── Chroma anahtarı ──
    void ChromaGrupGuncelle()
    {
        ChromaGrup.IsEnabled=ChromaAcikKutu.IsChecked==true;
        // A disabled group stays visible but is dimmed to 0.75 opacity.
        ChromaGrup.Opacity=ChromaGrup.IsEnabled?1:0.75;
    }

    async Task AyAcik()
    {
        R.ChromaAcik=ChromaAcikKutu.IsChecked==true;
        ChromaGrupGuncelle();
        await UygulaAsync();
    }

    void AcikY()
    {
        ChromaAcikKutu.IsChecked=R.ChromaAcik;
        ChromaGrupGuncelle();
        AnahtarKutusuBoya();
    }

    double AyGenislikAl()=>R.ChromaGenislik;
    void AyGenislikY(double v)=>R.ChromaGenislik=v;

    void ChromaAnahtarGizle_Donus(object? s,MouseButtonEventArgs? e) { PaletAc(); }
    void ChromaPaletDonus(object? s,RoutedEventArgs? e) { PaletAc(); }
    void ChromaAnahtarPipet(object? s,RoutedEventArgs? e)
    {
        // Without a preview, the eyedropper does nothing.
        if (_onizleme==null) return;
        _onizleme.RenkSec(AnahtarRenkSecildi);
    }

    async void AnahtarRenkSecildi(Color c)
    {
        R.AnahtarR=c.R;R.AnahtarG=c.G;R.AnahtarB=c.B;
        AnahtarKutusuBoya();
        await UygulaAsync();
    }

    double AnahtarRAl()=>R.AnahtarR;
    void AyAnahtarR(double v){R.AnahtarR=v;}
    double AnahtarGAl()=>R.AnahtarG;
    void AyAnahtarG(double v){R.AnahtarG=v;}
    double AnahtarBAl()=>R.AnahtarB;
    void AyAnahtarB(double v){R.AnahtarB=v;}

    async void AyLuma(double v)
    {
        R.LumaEsik=v;
        // Luma keying turns on only above 0.001. For example, 0.0005 stores the threshold but
        // leaves LumaAcik false.
        R.LumaAcik=v>0.001;
        await UygulaAsync();
    }
    /// <summary>
    /// When luma is off the slider shows 0, so moving it back up turns luma on again through
    /// AyLuma.
    /// </summary>
    void LumaY()=>ChromaLumaEsik.Deger=R.LumaAcik?R.LumaEsik:0;

    // ── Chroma filtreleri ──
    void ChromaSecenekDoldur()
    {
        // İşlenen kaynağı seçenekten çıkar (kendini alfa kaynağı seçemez).
        secenek=new List<Girdi?> { null };
        // ReferenceEquals removes the input being edited, so it cannot be its own alpha source.
        secenek.AddRange(_m.Girdiler.Where(x=>!ReferenceEquals(x,_g)));
        ChromaKaynakKesmeGirdisi.ItemsSource = secenek
            .Select(x=> x==null ? Y("None") : $"{x.Numara} {x.Baslik}")
            .ToList();
        // FindIndex returns -1 when the stored key matches no listed input, and Math.Max turns
        // that into 0, the None entry.
        ChromaKaynakKesmeGirdisi.SelectedIndex = Math.Max(0,
            secenek.FindIndex(x=>x?.Anahtar==R.KeyFillGirdi));
    }

    void ChromaSecenek_Yenile(object? s,EventArgs e)
    {
        _konumYukleniyor=true;
        ChromaSecenekDoldur();
        _konumYukleniyor=false;
    }

    async void ChromaKaynakKesmeGirdisi_Degisti(object? s,SelectionChangedEventArgs e)
    {
        // Ignores changes made during the rebuild, as well as indexes outside secenek.
        if (_konumYukleniyor || ChromaKaynakKesmeGirdisi.SelectedIndex<0
            || ChromaKaynakKesmeGirdisi.SelectedIndex>=secenek.Count) return;
        R.KeyFillGirdi=secenek[ChromaKaynakKesmeGirdisi.SelectedIndex]?.Anahtar ?? Guid.Empty;
        await UygulaAsync(true);
    }

    void Filtre()
    {
        ChromaFiltreAcik.IsChecked=R.ChromaFiltreAcik;
        FiltreKaydirici.Deger=R.ChromaFiltre;
    }

    void AntiAliasY()
    {
        AntiAliasAcik.IsChecked=R.AntiAlias;
        // A level name outside Low/Medium/High gives -1 from IndexOf, which falls back to 0 (Low).
        int i=Math.Max(0,Array.IndexOf(new[]{"Low","Medium","High"},R.AntiAliasSeviye));
        AntiAliasSeviye.SelectedIndex=i;
    }
}
