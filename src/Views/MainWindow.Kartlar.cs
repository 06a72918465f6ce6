/*
 * Connects the mixer engine in `_m` to the main window: it builds the engine and its view model,
 * forwards engine events to the status bar and dialogs, and keeps the preview and program panels
 * in step with engine state. `EkranYenile` runs on a 100 ms render-priority timer that is created
 * disabled. It refreshes transport times, play glyphs, overlay buttons, recording badges and the
 * T-bar from `_m.Durum`. `SrcYerlesimGuncelle` measures the visible input-card images in device
 * pixels and hands the layout to a native surface only when it changes. The rest covers category
 * buttons, preset open/save dialogs and card buttons, each of which resolves its `Girdi` from the
 * sender's DataContext and awaits the matching engine call.
 */
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CynoBex.Core;
using CynoBex.Core.Engine;
using CynoBex.Core.Entegrasyon;
using CynoBex.Core.Mixer;
using Selvabex.Arayuz;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using WarnDialog = Selvabex.Arayuz.UyariPenceresi;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WheelEventArgs = System.Windows.Input.MouseWheelEventArgs;

namespace CynoBex.Views;

public partial class MainWindow : Window
{
    private readonly Dictionary<int, string> _genelKisayollar = new(); // shortcut->eylem
    private string _pvwGuvenli = "None";
    private string _pgmGuvenli = "None";
    private string _pvwKapsamTur = "None";
    private string _pgmKapsamTur = "None";
    private readonly KapsamCizici _pvwCizici = new();
    private readonly KapsamCizici _pgmCizici = new();
    private readonly MidiCikisi _midiCikis = new();
    private readonly Dictionary<string, System.Windows.Controls.TextBlock> _gostergeler = new();
    private readonly Dictionary<System.Windows.Controls.WrapPanel,
        (Girdi Girdi, System.ComponentModel.PropertyChangedEventHandler Olay)> _busAbonelikleri = new();
    private DateTime _sonCpuZaman = DateTime.MinValue;
    private double _gecikenTaban = -1;
    private readonly HashSet<System.Windows.Shapes.Rectangle> _srcResimleri = new();
    private readonly HashSet<Girdi> _sesUcusta = new();
    private readonly HashSet<Girdi> _sesBekleyen = new();
    private DateTime _sonSeek = DateTime.MinValue;
    private long _seekKare = -1;
    private int _tbarBekleyen = -1;

    public MainWindow(Ayarlar ayarlar)
    {
        // Runs first because the SizeChanged and IsVisibleChanged subscriptions below need the
        // named controls that it creates.
        InitializeComponent();
        GecisGelismis.SizeChanged += (_, _) => GecisMetreYuksekligiSonraAyarla();
        Tbar.SizeChanged += (_, _) => GecisMetreYuksekligiSonraAyarla();
        Tbar.IsVisibleChanged += (_, _) => GecisMetreYuksekligiSonraAyarla();
        _ayarlar = ayarlar;
        // The engine must exist before the model that wraps it, and the card size is applied
        // before DataContext is set, so the first binding pass already sees it.
        _m = new MixerMotoru(ayarlar);
        _model = new AnaModel(_m);
        _model.KartBoyutunuUygula();
        DataContext = _model;
        KategorileriCiz();
        // Dispatcher.Invoke runs the redraw synchronously on the UI thread whatever thread raises
        // the change; events for other properties are ignored.
        _m.Durum.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "Kategori")
                Dispatcher.Invoke(KategorileriCiz);
        };
        DilSecim.ItemsSource = Dil.Diller.Select(d => new { d.Kod, d.Ad }).ToList();
        // FindIndex returns -1 when the current language code is not in the list, which leaves the
        // combo box with no selection.
        DilSecim.SelectedIndex = Array.FindIndex(Dil.Diller, d => d.Kod == Dil.Kod);
        // Engine errors go to the status line with a warning prefix and the error brush, and are
        // logged; the exclamation sound plays only when the setting is on.
        _m.Hata += m =>
        {
            DurumMesaj.Text = "⚠ " + m;
            DurumMesaj.Foreground = (System.Windows.Media.Brush)FindResource("HataYazi");
            Gunluk.Yaz("HATA " + m);
            if (_ayarlar.UyariSesli)
                System.Media.SystemSounds.Exclamation.Play();
        };
        // Background priority every 30 seconds, so the disk check gives way to input and rendering
        // work.
        _uyariZaman = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(30), System.Windows.Threading.DispatcherPriority.Background, (_, _) => DiskUyarisi(), Dispatcher);
        _uyariZaman.Start();
        // Kendi kendine düzelen sorunlar (ör. kötü disk oturumu): hata
        // diyaloğu DEĞİL, alt kenarda yumuşak bir bildirim.
        _m.Bilgi += m =>
        {
            DurumMesaj.Text = m;
            DurumMesaj.Foreground = (System.Windows.Media.Brush)FindResource("Orange");
        };
        // Marshalled with BeginInvoke so the engine thread does not wait for the question dialog.
        // A null dialog result counts as a refusal through GetValueOrDefault.
        _m.GuvenlikDuvariGerekli += (d, exe) => Dispatcher.BeginInvoke(async () =>
        {
            var onay = (await Selvabex.Arayuz.UyariPenceresi.RenkSorusuAsync(
                this,
                Dil.T("guvenlik_duvari_baslik"),
                string.Format(Dil.T("guvenlik_duvari_govde"), exe))).GetValueOrDefault();
            if (onay)
            {
                // The repair runs on the thread pool so the window stays responsive, and the await
                // brings control back to the UI thread for the warning when `hata` is set.
                var r = await Task.Run(() => GuvenlikDuvari.FirlatKesinDurumuOnar(d, exe));
                if (r.hata != null)
                    Uyari(Dil.T("guvenlik_duvari_hata"), r.hata);
            }
        });
        _m.ArayuzIstegi += (istek, g) => Dispatcher.BeginInvoke(() => ArayuzIstegiUygula(istek, g));
        // Created with IsEnabled false, so no refresh runs until the timer is enabled.
        _ekranZamani = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(100), System.Windows.Threading.DispatcherPriority.Render, (_, _) => EkranYenile(), Dispatcher) { IsEnabled = false };

        PencereKonumu();
        YerlesimiBagla();
        // Shortcuts, context menus and width limits need the loaded visual tree. The finally block
        // closes the splash screen even when `Yukle` throws.
        Loaded += async (_, _) =>
        {
            GenelKisayollariKaydet();
            SagTikMenuleriniBagla();
            MikserGenisliginiUygula();
            UstSinirYenile();
            try
            {
                await Yukle();
            }
            finally
            {
                // Açılış ekranı hatalı/yavaş açılışta da kapanır.
                AcilisEkrani.Bitir();
            }
        };
        SizeChanged += (_, _) => UstSinirYenile();
        Closing += Kapaniyor;
    }

    private void SrcYerlesimGuncelle()
    {
        // Does nothing without a surface or while the window has no composition target, because
        // there is no device transform to convert DIPs with.
        if (_srcYuzey == null || PresentationSource.FromVisual(this)?.CompositionTarget is not { } hedef)
            return;
        // M11 and M22 are the DPI scale factors. At 150 % a card 200 DIP wide at X=40 becomes
        // Width=300 and X=60 pixels after rounding.
        var donusum = hedef.TransformToDevice;
        Rect Piksel(Rect r) => new(Math.Round(r.X * donusum.M11), Math.Round(r.Y * donusum.M22),
            Math.Round(r.Width * donusum.M11), Math.Round(r.Height * donusum.M22));

        // The clip area is the scroll viewer's content presenter in window pixels. If the template
        // part is missing or hidden, the area stays empty and no cards are reported.
        var alan = Rect.Empty;
        if (GirdiAlani.Template?.FindName("PART_ScrollContentPresenter", GirdiAlani) is FrameworkElement sunucu && sunucu.IsVisible)
            alan = Piksel(sunucu.TransformToAncestor(this).TransformBounds(new Rect(sunucu.RenderSize)));

        var kartlar = new List<SrcYuzeyi.Kart>();
        // When the window is minimized, an empty card list is still built and sent if it differs
        // from the last one, so the surface can drop every card.
        if (WindowState != WindowState.Minimized && !alan.IsEmpty)
        {
            foreach (var resim in _srcResimleri)
            {
                // Cards not yet bound to an input, hidden, with a zero-size cell or no longer in
                // this window's tree are skipped.
                if (!resim.IsVisible || resim.DataContext is not Girdi g)
                    continue;
                if (g.Hucre.Width <= 0 || g.Hucre.Height <= 0 || !resim.IsDescendantOf(this))
                    continue;
                var tam = Piksel(resim.TransformToAncestor(this).TransformBounds(new Rect(resim.RenderSize)));
                // Alttaki hız çubuğu / konum şeridi yüzeyin dışında kalır
                double alt = (g.HizCubugu ? 23 : g.OynatilabilirVideo ? 3 : 0) * donusum.M22;
                var gorunen = new Rect(tam.X, tam.Y, tam.Width, Math.Max(0, tam.Height - alt));
                // Clipping to the scroller's viewport removes the parts of cards scrolled out of
                // view, while `tam` keeps the full rectangle.
                gorunen.Intersect(alan);
                // Slivers under one pixel in either direction are dropped along with empty
                // intersections.
                if (!gorunen.IsEmpty && !(gorunen.Width < 1) && !(gorunen.Height < 1))
                    kartlar.Add(new SrcYuzeyi.Kart(g.Hucre, tam, gorunen));
            }
        }

        var yer = new SrcYuzeyi.Yerlesim { Kartlar = kartlar.ToArray() };
        // Pushing only changed layouts avoids resending the same rectangles while nothing moves.
        if (yer.Ayni(_srcSonYer))
            return;
        _srcSonYer = yer;
        _srcYuzey.YerlesimVer(yer);
    }

    private static OnizlemeUstKatmani UstKatmanKur(System.Windows.Controls.Image goruntu,
                                                   System.Windows.Controls.Canvas cizgi,
                                                   GpuOnizlemeHost sunum)
    {
        // The GPU host goes right after the image in the same panel, so it draws above it, and the
        // image gets the transparent source.
        var panel = (System.Windows.Controls.Panel)goruntu.Parent;
        panel.Children.Insert(panel.Children.IndexOf(goruntu) + 1, sunum);
        goruntu.Source = Seffaf;
        panel.Children.Remove(cizgi);
        // The overlay canvas moves into a fixed 1280×720 grid inside a Fill Viewbox, so its
        // drawings, in 1280×720 coordinates, stretch to the panel's size.
        var kutu = new System.Windows.Controls.Viewbox { Stretch = System.Windows.Media.Stretch.Fill };
        kutu.Child = new System.Windows.Controls.Grid { Width = 1280, Height = 720, Children = { cizgi } };
        return new OnizlemeUstKatmani(panel, kutu, false);
    }

    private static void UstKatmanKaldir(OnizlemeUstKatmani? ust,
                                        System.Windows.Controls.Image goruntu,
                                        System.Windows.Controls.Canvas cizgi)
    {
        // Reverses `UstKatmanKur`. The canvas is detached from the Viewbox grid first, because a
        // WPF element can have only one parent, and is then put back right after the image.
        if (ust == null)
            return;
        (cizgi.Parent as System.Windows.Controls.Panel)?.Children.Remove(cizgi);
        ust.Close();
        var panel = (System.Windows.Controls.Panel)goruntu.Parent;
        panel.Children.Insert(panel.Children.IndexOf(goruntu) + 1, cizgi);
    }

    private void SunumGorunurlugu()
    {
        // True when a scope type is set and its name does not contain "Preview"; only then is the
        // GPU presentation hidden, so "None" and any "Preview" variant keep it visible.
        static bool YalnizKapsam(string t) => t != "None" && !t.Contains("Preview");

        if (_pgmSunum != null)
            _pgmSunum.Visibility = YalnizKapsam(_pgmKapsamTur) ? Visibility.Hidden : Visibility.Visible;
        if (_pvwSunum != null)
            _pvwSunum.Visibility = YalnizKapsam(_pvwKapsamTur) ? Visibility.Hidden : Visibility.Visible;
        // The overlay is requested only when the canvas has something to draw and the presentation
        // under it is visible.
        if (_pgmUst != null)
            _pgmUst.Istenen = PgmCizgi.Children.Count > 0 && _pgmSunum?.Visibility == Visibility.Visible;
        if (_pvwUst != null)
            _pvwUst.Istenen = PvwCizgi.Children.Count > 0 && _pvwSunum?.Visibility == Visibility.Visible;
    }

    private void KategorileriCiz()
    {
        // Each entry in `Kategoriler.Renkler` becomes one anonymous item for the category bar, and
        // its index is the category number.
        Kategoriler.Ayarla(_ayarlar.EkKategoriRenkleri);
        KategoriCubugu.ItemsSource = Kategoriler.Renkler.Select((r, i) =>
        {
            var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(r);
            // Index 0 never gets a name, and indexes beyond the stored names get an empty string.
            string ad = (i > 0 && i < _ayarlar.KategoriAdlari.Count) ? _ayarlar.KategoriAdlari[i] : "";
            // Perceived luminance picks the text colour. Pure yellow (255,255,0) gives 0.299·255 +
            // 0.587·255 ≈ 225.6 > 150, so its text is black.
            bool koyu = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 150;
            // Seçili kategorinin çizgisi her zaman Vurgu kaynağından gelir;
            // dolgu zaten kategori rengi.
            return new
            {
                Indeks = i,
                KenarRenk = BaslikRengi.KategoriFircasi(i),
                SeciliRenk = i == _m.Durum.Kategori
                    ? (System.Windows.Media.Brush)FindResource("Vurgu")
                    : System.Windows.Media.Brushes.Transparent,
                Yazi = ad,
                BosBoyut = ad.Length == 0 ? 22.0 : double.NaN,
                YaziRenk = koyu ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White,
                Ipucu = i == 0 ? Dil.T("kategori_tumu")
                    // Kategori adı boşsa rengin adını ya da kodunu göster.
                    : Dil.T("kategori_ipucu", ad.Length > 0 ? ad
                        : (i < Kategoriler.Temel.Length ? Dil.T("kategori_renk" + i) : r)),
            };
        }).ToList();
        // Refreshes the input view so that category filtering is applied again; the null check
        // allows a call while `_model` is unset.
        _model?.GorunenGirdiler.Refresh();
    }

    private void Kategori_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the category index; tags that do not parse as an integer are
        // ignored.
        if (sender is Button { Tag: { } t } && int.TryParse(t.ToString(), out int i))
            _m.Durum.Kategori = i;
    }

    /// <summary>true=kaydet, false=aç</summary>
    private string? PresetSec(bool kaydet)
    {
        // The default folder is created so that InitialDirectory points to an existing folder.
        Directory.CreateDirectory(PresetYoneticisi.VarsayilanKlasor);
        Microsoft.Win32.FileDialog d = kaydet
            ? new Microsoft.Win32.SaveFileDialog { DefaultExt = PresetYoneticisi.Uzanti }
            : new Microsoft.Win32.OpenFileDialog();
        // Saving offers only the native extension, while opening also accepts vMix .vmix files.
        d.Filter = kaydet ? "cynoBex Preset|*.ikramix" : "cynoBex / vMix Preset|*.ikramix;*.vmix|cynoBex Preset|*.ikramix|vMix Preset (*.vmix)|*.vmix";
        d.InitialDirectory = PresetYoneticisi.VarsayilanKlasor;
        // Returns null when the dialog is cancelled or closed (ShowDialog false or null),
        // otherwise the chosen path.
        return d.ShowDialog(this) != true ? null : d.FileName;
    }

    private async Task PresetAcAsync(string yol)
    {
        // `AcAsync` returns an error text on failure and null on success. On failure the preset
        // name stays as it was and no restart is offered.
        var sonuc = await PresetYoneticisi.AcAsync(_m, yol);
        if (sonuc != null)
        {
            DurumMesaj.Text = "⚠ " + sonuc;
            return;
        }
        PresetAdi.Text = Path.GetFileNameWithoutExtension(yol);
        await ProjeYenidenBaslatAsync();
    }

    private async Task ProjeYenidenBaslatAsync()
    {
        // A restart is offered only when an engine signature exists and differs from the one the
        // current settings produce.
        if (_motorImzasi == null || _motorImzasi == _ayarlar.YenidenBaslatImzasi())
            return;
        // With this environment variable set to "1", the prompt is skipped and the need for a
        // restart is only logged.
        if (Environment.GetEnvironmentVariable("CYNOBEX_SORMA") == "1")
        {
            Gunluk.Yaz("Proje yeniden başlatma gerektiriyor");
            return;
        }
        if (KoyuMesaj.Goster(this, Dil.T("proje_yeniden_baslat"), "cynoBex",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            await YenidenBaslatAsync();
    }

    private async void PresetAc_Click(object sender, RoutedEventArgs e)
    {
        var yol = PresetSec(false);
        if (yol != null) await PresetAcSorarakAsync(yol);
    }

    private async void PresetSon_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_ayarlar.SonPreset))
            await PresetAcSorarakAsync(_ayarlar.SonPreset);
    }

    private void PresetFarkli_Click(object sender, RoutedEventArgs e)
    {
        var yol = PresetSec(true);
        if (yol == null) return;
        PresetYoneticisi.Kaydet(_m, yol);
        PresetAdi.Text = Path.GetFileNameWithoutExtension(yol);
        BaslikYaz();
    }

    private void PresetKaydet_Click(object sender, RoutedEventArgs e)
    {
        // With no project open there is no current path to save to, so this falls through to Save
        // As.
        if (!ProjeAcik) { PresetFarkli_Click(sender, e); return; }
        PresetYoneticisi.Kaydet(_m, _ayarlar.SonPreset);
        DurumMesaj.Text = Dil.T("kaydet") + ": " + _ayarlar.SonPreset;
        BaslikYaz();
    }

    private void PencereKonumu()
    {
        if (_ayarlar.PencereKonumuHatirla)
        {
            Width = _ayarlar.PencereGenislik;
            Height = _ayarlar.PencereYukseklik;
            // A saved position is used only when it is not NaN and `EkrandaMi` accepts it;
            // otherwise the window is centred.
            if (!double.IsNaN(_ayarlar.PencereSol) && EkrandaMi(_ayarlar.PencereSol, _ayarlar.PencereUst))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = _ayarlar.PencereSol;
                Top = _ayarlar.PencereUst;
            }
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Ekran isteği (AcilistaBuyutulmus) konum hatırlama ayarından bağımsız
        // saygı görür.
        if (_ayarlar.AcilistaBuyutulmus || (_ayarlar.PencereKonumuHatirla && _ayarlar.PencereBuyuk))
            SourceInitialized += (_, _) => { WindowState = System.Windows.WindowState.Maximized; _simgedenOnce = System.Windows.WindowState.Maximized; };
    }

    private void AyarlardanArayuzuYenile()
    {
        // Reapplies every settings-driven part of the UI after the settings change.
        _model.BuslariYenile();
        _model.KartBoyutunuUygula();
        KategorileriCiz();
        GecisGorunumuUygula();
        GenelKisayollariKaydet();
    }

    private void EkranYenile()
    {
        var d = _m.Durum;
        SunumGorunurlugu();
        ZamanYaz(d.Program, ProgramGecen, ProgramToplam, ProgramKalan, ProgramSureler, ProgramKonum);
        ZamanYaz(d.Onizleme, OnizlemeGecen, OnizlemeToplam, OnizlemeKalan, OnizlemeSureler, OnizlemeKonum);
        // One glyph is shown while the input plays, the other when it is paused or there is no
        // input.
        ProgramOynatSimge.Text = d.Program?.Oynuyor == true ? "\uE769" : "\uE768";
        OnizlemeOynatSimge.Text = d.Onizleme?.Oynuyor == true ? "\uE769" : "\uE768";
        bool onizlemeAktif = d.Onizleme?.OynatilabilirVideo == true;
        BtnOnizlemeBasaSar.IsEnabled = onizlemeAktif;
        BtnOnizlemeOynat.IsEnabled = onizlemeAktif;
        BtnGirdileriDuraklat.Background = _m.DuraklatilanGirdiler.Count > 0
            ? (System.Windows.Media.Brush)FindResource("Orange")
            : (System.Windows.Media.Brush)FindResource("DugmeZemin");
        // At the 100 ms interval, a multiple of 5 happens about every half second and a multiple
        // of 10 about every second, if `_perfSayac` steps once per tick.
        if (_perfSayac % 5 == 0)
        {
            GostergeleriYaz();
            SaatYaz();
        }
        if (_perfSayac % 10 == 0)
        {
            BaslikYaz();
            DurumPlayout.Text = OrnekKaydi.PlayoutCalisiyor()
                ? "● " + Dil.T("playout_bagli") : Dil.T("playout_yok");
        }
        PerformansYaz();
        var yanik = (System.Windows.Media.Brush)FindResource("Program");
        var normal = (System.Windows.Media.Brush)FindResource("DugmeZemin");
        // Button i reflects `_m.Overlayler[i]`, so the engine must expose at least eight overlays.
        var overlayButonlari = new[] { Ov1, Ov2, Ov3, Ov4, Ov5, Ov6, Ov7, Ov8 };
        for (int i = 0; i < overlayButonlari.Length; i++)
            overlayButonlari[i].Background = _m.Overlayler[i].Acik ? yanik : normal;
        KayitSuresi.Text = d.Kayit ? d.KayitSuresi.ToString(@"hh\:mm\:ss") : "";

        // Çıktı göstergeleri: açıkken rozet gösterilir
        BtnKayitBilgi.Visibility = d.Kayit ? Visibility.Visible : Visibility.Hidden;
        BtnYayinBilgi.Visibility = d.Yayin ? Visibility.Visible : Visibility.Hidden;

        if (!d.MotorCalisiyor)
        {
            DurumMotor.Text = Dil.T("motor_durdu");
            DurumMotor.Foreground = (System.Windows.Media.Brush)FindResource("HataYazi");
        }

        // T-bar motordaki değeri izlesin - kullanıcı sürüklerken dokunma
        if (!_tbarSurukleniyor && Math.Abs(Tbar.Value - d.Fader) > 0.5)
        {
            _tbarYaziliyor = true;
            Tbar.Value = d.Fader;
            _tbarYaziliyor = false;
        }
    }

    private void ZamanYaz(Girdi? g, System.Windows.Controls.TextBlock gecen,
                                      System.Windows.Controls.TextBlock toplam,
                                      System.Windows.Controls.TextBlock kalan,
                                      System.Windows.FrameworkElement sureler, ZamanCubugu cubuk)
    {
        // Non-video or missing inputs hide both the time texts and the position bar.
        if (g == null || !g.OynatilabilirVideo)
        {
            sureler.Visibility = Visibility.Hidden;
            cubuk.Visibility = Visibility.Hidden;
            return;
        }
        sureler.Visibility = Visibility.Visible;
        cubuk.Visibility = Visibility.Visible;
        // With SureMs=60000 and KonumMs=52000, 8000 ms remain, which is at most 10000, so the
        // texts and the bar turn to the warning colour.
        double kalanMs = Math.Max(0, g.SureMs - g.KonumMs);
        bool uyari = g.SureMs > 0 && kalanMs <= 10000; // 10 sn kala kırmızı
        gecen.Text = Zaman.Bicim(g.KonumMs);
        toplam.Text = Zaman.Bicim(g.SureMs);
        kalan.Text = "-" + Zaman.Bicim(kalanMs);
        var yaziRenk = uyari ? (System.Windows.Media.Brush)FindResource("HataYazi")
                                        : (System.Windows.Media.Brush)FindResource("Text1");
        var sonukRenk = uyari ? (System.Windows.Media.Brush)FindResource("HataYazi")
                                       : (System.Windows.Media.Brush)FindResource("Text2");
        // Only `gecen` is compared, because the three brushes always change together.
        if (gecen.Foreground != yaziRenk)
        {
            gecen.Foreground = yaziRenk;
            kalan.Foreground = yaziRenk;
            toplam.Foreground = sonukRenk;
        }
        cubuk.Uyari = uyari;
        // Markers are fractions of the duration. An in-point at 15000 of 60000 ms gives 0.25. A
        // value of -1 means no marker or an unknown duration.
        cubuk.Giris = g.IsaretGiris >= 0 && g.SureMs > 0 ? g.IsaretGiris / g.SureMs : -1;
        cubuk.Cikis = g.IsaretCikis >= 0 && g.SureMs > 0 ? g.IsaretCikis / g.SureMs : -1;
        bool program = cubuk == ProgramKonum;
        bool surukleniyor = program ? _konumSurukleniyorP : _konumSurukleniyorO;
        // Kullanıcı bıraktı ama motor bir sonraki tip kadar geri dönebilir: o
        // hedefe gelinene dek gösterilen o olsun (zıplama yok).
        if (!(surukleniyor || cubuk.IsMouseCaptureWithin))
        {
            double? hedef = program ? _konumHedefP : _konumHedefO;
            if (hedef is double h)
            {
                // The target counts as reached when progress is between h−0.01 and h+0.04; for
                // h=0.50 that is 0.49 to 0.54. Until then, and until the deadline, the bar holds
                // at the target.
                if (g.Ilerleme >= h - 0.01 && g.Ilerleme <= h + 0.04)
                { /* motor yetişti, bırak */ }
                else if (DateTime.UtcNow < (program ? _konumBitisP : _konumBitisO))
                {
                    cubuk.Value = h;
                    return;
                }
                // Once the target is reached or its deadline has passed, the target is cleared and
                // the bar follows the engine's progress again.
                if (program) _konumHedefP = null; else _konumHedefO = null;
            }
            cubuk.Value = g.Ilerleme;
        }
    }

    /// <summary>
    /// Resolves the input behind a card control from its DataContext; this is null for a sender
    /// that is not a FrameworkElement or is bound to something else.
    /// </summary>
    private static Girdi? G(object s) => (s as FrameworkElement)?.DataContext as Girdi;

    private async void Kart_Click(object sender, RoutedEventArgs e)
    {
        var g = G(sender); if (g == null) return;
        // "QuickPlay" and "Cut" have their own engine calls and "None" does nothing. Any other
        // value sends the input to preview.
        switch (g.TiklamaEylemi)
        {
            case "QuickPlay":
                await _m.QuickPlayAsync(g);
                break;
            case "Cut":
                await _m.KesAsync(g);
                break;
            case "None":
                break;
            default:
                await _m.OnizlemeyeAlAsync(g);
                break;
        }
    }

    private void Kart_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        var g = G(sender);
        if (g != null) GirdiAyarAc(g);
    }

    private async void GirdiKapat_Click(object sender, RoutedEventArgs e)
    {
        var g = G(sender); if (g == null) return;
        // The confirmation is shown only when the setting is on, and any answer but Yes keeps the
        // input.
        if (_ayarlar.GirdiKapatmaOnayi
            && KoyuMesaj.Goster(this, Dil.T("kapat_onayi"), "cynoBex", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        await _m.GirdiKaldirAsync(g, true);
    }

    private async void KartGo_Click(object sender, RoutedEventArgs e)
    {
        var g = G(sender);
        if (g != null) await _m.GoAsync(g);
    }

    private async void KartKes_Click(object sender, RoutedEventArgs e)
    {
        var g = G(sender);
        if (g != null) await _m.KesAsync(g);
    }

    private async void KartDongu_Click(object sender, RoutedEventArgs e)
    {
        var g = G(sender);
        if (g != null) await _m.DonguAsync(g, null);
    }

    private async void KartOynat_Click(object sender, RoutedEventArgs e)
    {
        var g = G(sender);
        if (g != null) await _m.OynatDuraklatAsync(g);
    }

    private async void KartSes_Click(object sender, RoutedEventArgs e)
    {
        var g = G(sender);
        if (g != null) await _m.SesAcKapatAsync(g, null);
    }

    private void KartOnizleme_Click(object sender, RoutedEventArgs e)
    {
        var g = G(sender); if (g != null) BuyukOnizlemeAc(g);
    }

    private void BuyukOnizlemeAc(Girdi g)
    {
        // The key is "buyuk:" followed by the input's Anahtar, so each input gets its own key. The
        // factory builds a preview window owned by this one.
        TekPencere.Goster("buyuk:" + g.Anahtar, () => new BuyukOnizlemeWindow(_m, g) { Owner = this });
    }
}
