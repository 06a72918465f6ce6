using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

public partial class MainWindow : Window
{
    private bool _ayarlarYazildi;
    private bool _eslemePlanli;
    private MixerMidi? _midiKatmani;
    /// <summary>MIDI öğrenme/yönlendirme katmanı; MIDI girişine ve kısayollara bağlı.</summary>
    private MixerMidi _midi => _midiKatmani ??= new MixerMidi(Midi, _ayarlar);

    // ---- Önizleme / program düğmeleri (önizleme tarafındaki ikizleriyle aynı çağrılar) ----

    private async void Kes_Click(object sender, RoutedEventArgs e) => await _m.KesAsync();

    private async void Ftb_Click(object sender, RoutedEventArgs e) => await _m.FtbAsync();

    private async void QuickPlay_Click(object sender, RoutedEventArgs e) => await _m.QuickPlayAsync(_m.Durum.Onizleme!);

    private async void ProgramOynat_Click(object sender, RoutedEventArgs e)
    {
        var g = _m.Durum.Program;
        if (g != null) await _m.OynatDuraklatAsync(g);
    }

    private async void ProgramBasaSar_Click(object sender, RoutedEventArgs e)
    {
        var g = _m.Durum.Program;
        if (g != null) await _m.BasaSarAsync(g);
    }

    private void OnizlemeAyar_Click(object sender, RoutedEventArgs e)
    {
        if (_m.Durum.Onizleme is { } g) GirdiAyarAc(g);
    }

    private void ProgramAyar_Click(object sender, RoutedEventArgs e)
    {
        if (_m.Durum.Program is { } g) GirdiAyarAc(g);
    }

    /// <summary>Ayar açıksa önizleme penceresine tıklamak önizlemeyi Quick Play ile programa alır.</summary>
    private async void OnizlemePencere_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_ayarlar.OnizlemeTiklamaQuickPlay && _m.Durum.Onizleme is { } g) await _m.QuickPlayAsync(g);
    }

    private async void Tbar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Values written back from the engine (EkranYenile) are not sent again. While one value is
        // being sent only the newest one waits, so a fast drag never queues stale positions.
        if (_tbarYaziliyor || _m == null) return;
        _tbarBekleyen = (int)Math.Round(e.NewValue);
        if (_tbarIsleniyor) return;
        _tbarIsleniyor = _tbarSurukleniyor = true;
        try
        {
            while (_tbarBekleyen >= 0)
            {
                int deger = _tbarBekleyen;
                _tbarBekleyen = -1;
                await _m.FaderAsync(deger);
            }
        }
        finally { _tbarIsleniyor = _tbarSurukleniyor = false; }
    }

    private void OverlayAyar_Click(object sender, RoutedEventArgs e) => OverlayAyarAc(1);

    private void OverlayAyar_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (!int.TryParse((sender as FrameworkElement)?.Tag?.ToString(), out int n)) return;
        e.Handled = true;
        OverlayAyarAc(n);
    }

    private void OverlayAyarAc(int n) => new OverlayAyarWindow(_m, n) { Owner = this }.ShowDialog();

    /// <summary>Geçiş düğmesinin sağ tık menüsü: efekt, süre ya da özel süre.</summary>
    private void GecisAyar_RightClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not GecisDugmesi d) return;
        e.Handled = true;
        var m = Menu((UIElement)sender, System.Windows.Controls.Primitives.PlacementMode.MousePoint);
        foreach (var ef in Efektler)
            m.Items.Add(Oge(ef, () => { d.Efekt = ef; _m.AyarlariKaydet(); }, d.Efekt == ef));
        m.Items.Add(new Separator());
        foreach (var ms in Sureler)
            m.Items.Add(Oge(ms + " ms", () => { d.SureMs = ms; _m.AyarlariKaydet(); }, d.SureMs == ms));
        m.Items.Add(Oge(Dil.T("ozel_sure_etiket") + "…", () => OzelSureSor(d)));
        m.IsOpen = true;
    }

    private Girdi? KonumGirdisi(Slider s) => s.Tag as string == "P" ? _m.Durum.Program : _m.Durum.Onizleme;

    /// <summary>Ses ve denge kaydırıcılarından gelen değişiklikleri birleştirir: bir girdi için gönderim
    /// sürerken gelenler tek bir sonraki gönderime katlanır.</summary>
    private async Task SesUygulaBirlesikAsync(Girdi g)
    {
        if (!_sesUcusta.Add(g)) { _sesBekleyen.Add(g); return; }
        try
        {
            do
            {
                _sesBekleyen.Remove(g);
                await _m.SesleriUygulaAsync(g);
            } while (_sesBekleyen.Contains(g));
        }
        finally { _sesUcusta.Remove(g); }
    }

    private void GirdiAyarAc(Girdi g) =>
        TekPencere.Goster("girdi:" + g.Anahtar, () => new GirdiAyarWindow(_m, g) { Owner = this });

    private void Uyari(string baslik, string ayrinti) =>
        KoyuMesaj.Goster(this, ayrinti, baslik, MessageBoxButton.OK, MessageBoxImage.Warning);

    private void BekleyenAyarlariKaydet()
    {
        _ayarlarYazildi = true;
        _m.AyarlariDegistiyseKaydet();
    }

    /// <summary>API'nin arayüz istekleri (mikser dışı): liste, konuk penceresi, girdi önizlemesi,
    /// aktivatör yenileme, ses mikseri.</summary>
    private void ArayuzIstegiUygula(string istek, Girdi? g)
    {
        var buyuk = g == null ? null : TekPencere.Bul("buyuk:" + g.Anahtar);
        switch (istek)
        {
            case "list" when g != null:
                if (TekPencere.Bul("girdi:" + g.Anahtar) is { } w) w.Close(); else GirdiAyarAc(g);
                break;
            case "callwindow" when g != null && AramaOdalari.OdaAdi(g) is { } oda:
                AramaKonukWindow.Ac(this, _m, g, oda);
                break;
            case "inputpreviewshow" when g != null:
            case "inputpreviewshowhide" when g != null && buyuk == null:
                BuyukOnizlemeAc(g);
                break;
            case "inputpreviewhide":
            case "inputpreviewshowhide":
                buyuk?.Close();
                break;
            case "activatorrefresh":
                _midiCikis.Senkronla();
                break;
            case "audiomixer":
                SesMikseriDugme.IsChecked = SesMikseriDugme.IsChecked != true;
                break;
        }
    }

    // ---- MIDI yönlendirme ----

    /// <summary>Önizleme seçimini girdiler boyunca <paramref name="yon"/> kadar kaydırır.</summary>
    private void OnizlemeKaydir(int yon) => _ = _m.OnizlemeSonrakiAsync(yon);

    /// <summary>Bus'ın master'a kopyasını açar/kapatır ("AD:&lt;harf&gt;").</summary>
    private void BusMasterKopyasiDegistir(char bus) => _ = _m.BusAsync(bus, "masteradegis");

    /// <summary>n. yayın hedefini başlatır.</summary>
    private void YayinHedefiBaslat(int n) => _ = _m.YayinAsync(true, n);

    // ---- Önizleme sunumu ----

    private bool GorunurMu() => IsVisible && WindowState != WindowState.Minimized;

    /// <summary>CPU bitmap'lerini monitörlere ve kart görüntüsüne verir; GPU sunumu olanlar atlanır.</summary>
    private void GpuBitmapCiz()
    {
        if (_pgmSunum == null) PgmGoruntu.Source = _pgm?.Bitmap;
        if (_pvwSunum == null) PvwGoruntu.Source = _pvw?.Bitmap;
        if (_srcYuzey == null) _model.SrcGoruntu = _src?.Bitmap;
    }

    /// <summary>Yerleşimden sonra (bir kez) üst katmanların istenirliğini ve SRC kartlarını eşler.</summary>
    private void UstKatmanlariEslePlanla(OnizlemeUstKatmani? pgm, OnizlemeUstKatmani? pvw)
    {
        if (_eslemePlanli || (pgm == null && pvw == null)) return;
        _eslemePlanli = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _eslemePlanli = false;
            SunumGorunurlugu();
            SrcYerlesimGuncelle();
        });
    }

    /// <summary>Saniyede bir: GPU sunumu hata verdiyse ya da motor hazırken 15 sn boyunca hiç kare
    /// sunamadıysa CPU önizlemesine geçilir.</summary>
    private void GpuBekciKontrol()
    {
        if (_srcYuzey == null || _pgmSunum == null || _pvwSunum == null) return;
        bool hata = _srcYuzey.Hata || _pgmSunum.Hata || _pvwSunum.Hata;
        bool calisiyor = _srcYuzey.Calisiyor && _pgmSunum.Calisiyor && _pvwSunum.Calisiyor;
        _gpuBeklemeSn = calisiyor || !_m.Durum.MotorHazir || !GorunurMu() ? 0 : _gpuBeklemeSn + 1;
        if (!hata && _gpuBeklemeSn < 15) return;
        Gunluk.Yaz("GPU önizleme çalışmıyor; CPU önizlemesine geçiliyor");
        _gpuBekci.Stop();
        UstKatmanKaldir(_pgmUst, PgmGoruntu, PgmCizgi);
        UstKatmanKaldir(_pvwUst, PvwGoruntu, PvwCizgi);
        foreach (var s in new[] { _pgmSunum, _pvwSunum })
        {
            (s.Parent as Panel)?.Children.Remove(s);
            s.Dispose();
        }
        _srcYuzey.Dispose();
        _pgmUst = _pvwUst = null!;
        _pgmSunum = _pvwSunum = null!;
        _srcYuzey = null!;
        _srcSonYer = null!;
        _ = _m.GpuOnizlemeyiKapatAsync();
        GpuBitmapCiz();
    }
}
