/*
 * Handles the mixer strips and ribbon buttons of the main window: it builds context menus for
 * title and mix inputs and for the ribbon buttons, applies strip speed, volume, solo and bus
 * settings, and opens tool windows through TekPencere.Goster, each under its own string key. Bus
 * button panels keep one PropertyChanged subscription each in _busAbonelikleri, keyed by panel, so
 * a panel that loads again replaces its old listener. PerformansYaz builds the status bar text on
 * every tenth call. It compares process, engine and system CPU times with samples kept in fields
 * from the previous measurement, and it reads frame rate, render time, late frames and GPU memory
 * from OSC values.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CynoBex.Core;
using CynoBex.Core.Engine;
using CynoBex.Core.Mixer;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;

namespace CynoBex.Views;

/// <summary>Ana pencere: üstte ribbon, altta mikser.</summary>
public partial class MainWindow : Window
{
    // ---- Başlık ve Mix menüleri ----
    void BaslikMenusu(ContextMenu m, Girdi g)
    {
        // The menu is cleared first so that reopening it rebuilds the items for the current input
        // instead of adding them again.
        m.Items.Clear();
        m.Items.Add(Oge(CynoBex.Core.Dil.T("baslik_duzenleyici"), () =>
        {
            // The key is "girdi:" plus the input's Anahtar, so each input gets its own key for
            // this settings window. The window is created with this window as its owner.
            try { TekPencere.Goster("girdi:" + g.Anahtar, () => new GirdiAyarWindow(_m, g) { Owner = this }); }
            catch { };
        }));
        // The input's current source is passed back to KaynakDegistirAsync, which reloads it with
        // the same source.
        m.Items.Add(Oge(CynoBex.Core.Dil.T("tarayici_yenile"), async () => await _m.KaynakDegistirAsync(g, g.Kaynak)));
        m.Items.Add(new Separator());
        // The animation names are passed as plain strings to BaslikAnimasyonuAsync.
        m.Items.Add(Oge("TransitionIn", async () => await _m.BaslikAnimasyonuAsync(g, "TransitionIn")));
        m.Items.Add(Oge("TransitionOut", async () => await _m.BaslikAnimasyonuAsync(g, "TransitionOut")));
    }

    void MixMenusu(ContextMenu m, Girdi g)
    {
        m.Items.Clear();
        // The third argument is the check mark, read from the flag when the menu is built.
        // Clicking the item flips the flag.
        m.Items.Add(Oge(CynoBex.Core.Dil.T("mix_sadece_cikis"), () => g.MixSadeceCikis = !g.MixSadeceCikis, g.MixSadeceCikis));
        var alt = new MenuItem { Header = CynoBex.Core.Dil.T("mix_cikis_girdisi") };
        // The submenu leaves out the input itself and every Mix input. Each item switches this mix
        // to its target with a "Cut" transition.
        foreach (var hedef in _m.Girdiler.Where(x => !ReferenceEquals(x, g) && x.Tur != GirdiTuru.Mix))
        {
            // A foreach variable is new on each pass, so each menu item's closure targets its own input.
            alt.Items.Add(Oge($"{hedef.Numara}  {hedef.Baslik}", async () => await _m.MixGecisAsync(g, hedef, "Cut")));
        }
        m.Items.Add(alt);
        m.Items.Add(Oge(CynoBex.Core.Dil.T("gt_mix"), () => TekPencere.Goster("mix:" + g.Anahtar, () => new MixWindow(_m, g) { Owner = this })));
    }

    // ---- Kart hız denetimi ----
    async void KartHiz_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Speed is applied when the mouse button is released, so the slider sends one value per
        // drag. A status message is shown only when HizAsync returns a non-null string.
        var g = G(sender); if (g == null) return;
        if (sender is Slider s) { var d = await _m.HizAsync(g, s.Value); if (d != null) DurumMesaj.Text = d; }
    }

    async void KartHizSifirla_Click(object sender, MouseButtonEventArgs e)
    {
        // A click resets the speed to exactly 1.
        if (G(sender) is { } g) await _m.HizAsync(g, 1);
    }

    // Arama kutusu modeli süzer.
    void GirdiAra_TextChanged(object sender, TextChangedEventArgs e) => _model.Ara = GirdiAra.Text;

    void MikserSekme_Click(object sender, RoutedEventArgs e)
    {
        // If any of the four named elements is still null, the handler does nothing.
        if (CikisSeritleri == null || GirdiSeritleri == null || CikislarSekme == null || GirdilerSekme == null) return;
        // Each strip list is visible only while its tab is checked. A null IsChecked counts as
        // unchecked.
        CikisSeritleri.Visibility = CikislarSekme.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        GirdiSeritleri.Visibility = GirdilerSekme.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Mikser şeritleri ----
    async void SesDenge_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Volume and balance changes both go through SesUygulaBirlesikAsync, which receives the
        // whole input rather than the changed value.
        if (G(sender) is { } g) await SesUygulaBirlesikAsync(g);
    }

    void SeritAyar_Click(object sender, RoutedEventArgs e)
    {
        if (G(sender) is { } g)
            TekPencere.Goster("ses:" + g.Anahtar, () => new SesAyarWindow(_m, g) { Owner = this });
    }

    /// <summary>
    /// SoloAsync is called with null as its second argument.
    /// </summary>
    async void SeritSolo_Click(object sender, RoutedEventArgs e) { if (G(sender) is { } g) await _m.SoloAsync(g, null); }

    void SeritOto_Click(object sender, RoutedEventArgs e)
    {
        if (G(sender) is { } g) g.OtomatikSes = !g.OtomatikSes;
    }

    // Bir bus panelinin aboneliğini siler.
    void BusAboneligiKaldir(WrapPanel p)
    {
        // Remove returns the stored input and handler in one step. The handler is detached from
        // the input it was attached to, not from whatever input the panel shows now.
        if (_busAbonelikleri.Remove(p, out var abonelik))
            abonelik.Girdi.PropertyChanged -= abonelik.Olay;
    }

    void BusDugmeleri_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is WrapPanel p) BusAboneligiKaldir(p);
    }

    void BusDugmeleri_Loaded(object sender, RoutedEventArgs e)
    {
        // Bir şeridin paneli birçok kere hazırlanabilir. O yüzden her hazırlanışta
        // YENİ bir dinleyici açmıyoruz: varsa temizliyoruz (idempotent).
        if (sender is not WrapPanel p || G(p) is not { } g) return;

        // Önceki abonelik (aynı panel daha önce açıldıysa kalmış olabilir) kapatılır.
        BusAboneligiKaldir(p);
        // Removing the handler before adding it keeps a single Unloaded handler, however many
        // times Loaded runs.
        p.Unloaded -= BusDugmeleri_Unloaded;
        p.Unloaded += BusDugmeleri_Unloaded;
        // Old buttons are dropped, so the panel holds only the buttons built in this pass.
        p.Children.Clear();
        var boyalar = new List<Action>();
        // "M" always comes first, followed by either all letters A to G or the configured letters.
        // For example, EtkinBuslar "AB" gives three buttons: M, A and B.
        string harfler = "M" + (_ayarlar.TumBusDugmeleri ? "ABCDEFG" : _ayarlar.EtkinBuslar);
        foreach (var h in harfler)
        {
            var b = new Button { Content = h.ToString(), Width = 20, Height = 18, Margin = new Thickness(0, 0, 1, 1), Style = (Style)FindResource("DugmeKucuk"), FontWeight = FontWeights.Bold };
            AutomationProperties.SetAutomationId(b, "seritBus" + h);
            // A bus the input sends to is lit: green while its audio is on, orange while it is
            // muted; any other bus keeps the style's background.
            void Boya()
            {
                // The input's Buslar is checked for the button's letter. A missing letter sets the
                // background to null, which returns the button to its style's color.
                b.Background = g.Buslar.Contains(h) ? (Brush)FindResource(g.SesAcik ? "YesilBg" : "Orange") : null;
            }
            Boya();
            // Every painter is kept so that Bilgi can repaint all of the panel's buttons together.
            boyalar.Add(Boya);
            b.Click += async (_, _) =>
            {
                // The button repaints right away without waiting for a property notification.
                await _m.GirdiBusuAsync(g, h.ToString());
                // The bus change is awaited before repainting, so the button shows the state after
                // GirdiBusuAsync has finished.
                Boya();
            };
            p.Children.Add(b);
        }
        // Girdinin bus ya da renk bilgisi değişince düğmeler yeniden boyanır.
        void Bilgi(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to Buslar or SesAcik cause a repaint. Other property changes are
            // ignored.
            if (e.PropertyName is nameof(Girdi.Buslar) or nameof(Girdi.SesAcik))
                foreach (var boya in boyalar) boya();
        }
        g.PropertyChanged += Bilgi;
        // The indexer overwrites any previous entry. BusAboneligiKaldir later uses this stored
        // pair to detach the handler.
        _busAbonelikleri[p] = (g, Bilgi);
    }

    // ---- Master ses ----
    void MasterAyar_Click(object? sender, RoutedEventArgs e) =>
        TekPencere.Goster("master-ses", () => new MasterSesWindow(_m) { Owner = this });

    void MasterBilgi_Click(object? sender, RoutedEventArgs e)
    {
        TekPencere.Goster("ses-motoru", () => new SesMotoruWindow(_m) { Owner = this });
    }

    // ---- Ribbon butonları ----
    void GirdiEkleOk_Click(object sender, RoutedEventArgs e)
    {
        // The menu is anchored to BtnGirdiEkle and opens above it.
        var m = Menu(BtnGirdiEkle, PlacementMode.Top);
        // TurEkle takes the type, a path and a title. A blank input has an empty path and a null
        // title.
        m.Items.Add(Oge(CynoBex.Core.Dil.T("gt_blank"), () => TurEkle(GirdiTuru.Blank, "", null)));
        m.Items.Add(Oge(CynoBex.Core.Dil.T("gt_colourbars"), () => TurEkle(GirdiTuru.Image, _m.RenkCubuklariYolu(), "Colour Bars")));
        // DosyaliOge receives a picker delegate. Each filter string pairs a label with the
        // engine's extension list and adds an all-files entry.
        m.Items.Add(DosyaliOge("gt_video", "video", GirdiTuru.Video, () => DosyaSec("Video|" + MixerMotoru.VideoFiltresi + "|*.*|*.*")));
        // Title — her şablon alt menüde bir öğe.
        var basliklar = new MenuItem { Header = CynoBex.Core.Dil.T("gt_title") };
        // Each template file becomes one submenu item, titled with its file name.
        foreach (var (dosya, ad) in MixerMotoru.Sablonlar())
            basliklar.Items.Add(Oge(ad, () => TurEkle(GirdiTuru.Title, dosya, System.IO.Path.GetFileName(dosya))));
        m.Items.Add(basliklar);
        m.Items.Add(Oge(CynoBex.Core.Dil.T("gt_list"), () => TurEkle(GirdiTuru.List, "", "List")));
        m.Items.Add(DosyaliOge("gt_image", "image", GirdiTuru.Image, () => DosyaSec("Resim|" + MixerMotoru.ResimFiltresi + "|*.*|*.*")));
        m.Items.Add(DosyaliOge("gt_photos", "photos", GirdiTuru.Photos, () =>
        {
            // The folder picker returns the chosen folder, or null if the dialog is not confirmed.
            var d = new Microsoft.Win32.OpenFolderDialog(); return d.ShowDialog(this) == true ? d.FolderName : null;
        }));
        m.Items.Add(DosyaliOge("gt_powerpoint", "powerpoint", GirdiTuru.PowerPoint, () => DosyaSec("PowerPoint|*.pptx;*.ppt;*.ppsx;*.pps")));
        m.Items.Add(DosyaliOge("gt_audio", "audio", GirdiTuru.Audio, () => DosyaSec("Ses|" + MixerMotoru.SesFiltresi + "|*.*|*.*")));
        m.Items.Add(new Separator());
        m.Items.Add(Oge(CynoBex.Core.Dil.T("gt_mix"), () => TurEkle(GirdiTuru.Mix, "", "Mix")));
        m.Items.Add(Oge(CynoBex.Core.Dil.T("gt_output"), () => TurEkle(GirdiTuru.Output, "", "Output")));
        m.Items.Add(Oge(CynoBex.Core.Dil.T("gt_preview"), () => TurEkle(GirdiTuru.Preview, "", "Preview")));
        m.Items.Add(new Separator());
        // Diğer türler tam "Girdi Ekle" penceresinde.
        m.Items.Add(new MenuItem { Header = CynoBex.Core.Dil.T("daha_fazla"), FontWeight = FontWeights.Bold });
        ((MenuItem)m.Items[m.Items.Count - 1]).Click += (_, _) => GirdiEkle_Click(BtnGirdiEkle, new RoutedEventArgs());
        m.IsOpen = true;
    }

    void YayinOk_Click(object sender, RoutedEventArgs e)
    {
        var m = Menu(BtnYayin, PlacementMode.Top);
        // The label uses the broadcast state at build time, but the click reads Durum.Yayin again,
        // so it toggles whatever state is current when the item is clicked.
        m.Items.Add(Oge(CynoBex.Core.Dil.T(_m.Durum.Yayin ? "tum_yayinlari_durdur" : "tum_yayinlari_baslat"),
            async () => { if (Onayla(_m.Durum.Yayin, CynoBex.Core.Dil.T("yayin"))) await _m.YayinAsync(!_m.Durum.Yayin); }));
        // Her hedef — kendi düğmesi.
        var hedefler = _ayarlar.YayinHedefleri.Where(x => !string.IsNullOrWhiteSpace(x.Url)).ToList();
        if (hedefler.Count > 0) m.Items.Add(new Separator());
        foreach (var x in hedefler)
        {
            // The number and on/off state are copied into locals, so each item's click acts on the
            // state its label showed.
            int no = x.Numara;
            bool acik = _m.Durum.YayinAcik.Contains(no);
            string etiket = $"{CynoBex.Core.Dil.T(acik ? "yayini_durdur" : "yayini_baslat")} {no} - {YayinAdi(x.Url)}";
            m.Items.Add(Oge(etiket, async () =>
            {
                if (Onayla(acik, CynoBex.Core.Dil.T("yayin") + " " + no)) await _m.YayinAsync(!acik, no);
            }, acik));
        }
        m.Items.Add(new Separator());
        m.Items.Add(Oge(CynoBex.Core.Dil.T("yd_baslik"), YayinDurumu_Ac));
        m.IsOpen = true;
    }

    static string YayinAdi(string url)
    {
        // The menu shows the URL's host name. If the URL cannot be parsed, the raw string is shown
        // instead.
        try { return new Uri(url).Host; } catch { return url; }
    }

    void Kilit_Click(object sender, RoutedEventArgs e)
    {
        // The lock state flips, and the listed buttons are disabled while it is locked.
        _model.Kilitli = !_model.Kilitli;
        KilitSimge.Text = _model.Kilitli ? "\uE72E" : "\uE785";
        foreach (var b in new[] { BtnKayit, BtnYayin, BtnYayinOk, BtnHarici, BtnMultiCorder, BtnYeni, BtnPlayList, BtnTamEkran, BtnTamEkranOk })
            b.IsEnabled = !_model.Kilitli;
    }

    void Araclar_Click(object sender, RoutedEventArgs e)
    {
        var m = Menu(BtnAraclar, PlacementMode.Top);
        // Each item opens the settings at the section named by its string.
        m.Items.Add(Oge(CynoBex.Core.Dil.T("st_datasources"), () => AyarlarAc("datasources")));
        m.Items.Add(Oge(CynoBex.Core.Dil.T("st_scripting"), () => AyarlarAc("scripting")));
        m.Items.Add(Oge(CynoBex.Core.Dil.T("ses_bus_yoneticisi"), () => AyarlarAc("audiooutputs")));
        m.Items.Add(Oge(CynoBex.Core.Dil.T("st_shortcuts"), () => AyarlarAc("shortcuts")));
        // The trigger manager gets a callback that opens an input's settings window under the same
        // key as the title menu.
        m.Items.Add(Oge(CynoBex.Core.Dil.T("tetik_yoneticisi"), () =>
            TekPencere.Goster("tetik-yoneticisi", () => new TetikleyiciYoneticisiWindow(_m, g =>
            {
                try { TekPencere.Goster("girdi:" + g.Anahtar, () => new GirdiAyarWindow(_m, g) { Owner = this }); }
                catch { };
            }) { Owner = this })));
        m.Items.Add(Oge(CynoBex.Core.Dil.T("tani_penceresi"), () => TekPencere.Goster("performans", () => new PerformansWindow(_m) { Owner = this })));
        m.Items.Add(new Separator());
        // The API port from the settings builds a local address, which opens through the shell in
        // the default handler.
        m.Items.Add(Oge(CynoBex.Core.Dil.T("web_denetim_ac"), () =>
        { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"http://127.0.0.1:{_ayarlar.ApiPort}/") { UseShellExecute = true }); } catch { } }));
        m.Items.Add(Oge(CynoBex.Core.Dil.T("tally_ac"), () =>
        { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"http://127.0.0.1:{_ayarlar.ApiPort}/tally") { UseShellExecute = true }); } catch { } }));
        m.IsOpen = true;
    }

    void Performans_Click(object sender, RoutedEventArgs e) => TekPencere.Goster("performans", () => new PerformansWindow(_m) { Owner = this });

    void Kisayollar_Click(object sender, RoutedEventArgs e) =>
        TekPencere.Goster("kisayollar", () => new KisayolListesiWindow(_m, () => AyarlarAc("shortcuts")) { Owner = this });

    async void AnlikGoruntu_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is shown if no file comes back. The tooltip keeps the full path.
        var dosya = await _m.GoruntuYakalaAsync(null, null);
        if (dosya != null) { DurumMesaj.Text = CynoBex.Core.Dil.T("bilgi_goruntu") + " " + dosya; DurumMesaj.ToolTip = dosya; }
    }

    // Sistem kullanımı toplam süreleri toplanarak ve farkı alınarak hesaplanıyor.
    double? SistemCpu()
    {
        // Kernel time from GetSystemTimes includes idle time, so busy time is the kernel plus user
        // delta minus the idle delta. For example, idle 60, kernel 80 and user 20 give a total of
        // 100, busy 40, so 40%.
        if (!GetSystemTimes(out long bos, out long cekirdek, out long kullanici)) return null;
        long bosFark = bos - _sonBos, toplam = cekirdek - _sonCekirdek + (kullanici - _sonKullanici);
        // A zero previous kernel value means there is no earlier sample. The first call only
        // stores a baseline and returns null.
        bool ilk = _sonCekirdek == 0;
        _sonBos = bos; _sonCekirdek = cekirdek; _sonKullanici = kullanici;
        if (ilk || toplam <= 0) return null;
        return Math.Clamp(100.0 * (toplam - bosFark) / toplam, 0, 100);
    }

    // Sayılar sabit genişlikle yazılır (rakam genişliğinde boşlukla doldurulur).
    static string Deger(double v, string bicim, int basamak, string ek = "")
    {
        string s = v.ToString(bicim) + ek;
        // The string is padded with figure spaces up to basamak plus the suffix length. For
        // example, Deger(5, "0", 3, "%") gives "5%", which needs 3 + 1 − 2 = 2 spaces.
        int bosluk = basamak + ek.Length - s.Length;
        return bosluk > 0 ? s + new string('\u2007', bosluk) : s;
    }

    void PerformansYaz()
    {
        // The counter rises on every call, and only every tenth call measures anything.
        if (++_perfSayac % 10 != 0) return;                          // her 10 çağrıda bir ölçülüyor
        try
        {
            var simdi = DateTime.UtcNow;
            TimeSpan uygCpu;
            using (var p = System.Diagnostics.Process.GetCurrentProcess()) uygCpu = p.TotalProcessorTime;
            // Item1 of MotorSurecleri is used as the engine's total CPU time.
            var motorCpu = _m.Motor.MotorSurecleri().Item1;
            // The first measurement only stores the baselines at the end.
            if (_sonCpuZaman != DateTime.MinValue)
            {
                // Kare hızı OSC'den, yoksa motorun bildirdiği değerden.
                double tumCekirdek = (simdi - _sonCpuZaman).TotalSeconds * Environment.ProcessorCount;
                double uygYuzde = (uygCpu - _sonCpuUyg).TotalSeconds / tumCekirdek * 100;
                double motorYuzde = (motorCpu - _sonCpuMotor).TotalSeconds / tumCekirdek * 100;
                // A frame rate sent as two numbers is divided: 50000 and 1000 give 50. If there is
                // no positive second value, KareHizi is used.
                string fps = _m.Osc?.Sayilar("/channel/1/framerate") is { Length: >= 2 } g && g[1] > 0
                    ? (g[0] / g[1]).ToString("0") : _m.Motor.KareHizi.ToString("0");

                // Render süresi vaziyeti anlatır, FPS tek başına anlatmaz.
                string render = "";
                bool darBogaz = false;
                double[]? renderSure = _m.Osc?.Taze("/channel/1/profiler/time", 2000);
                if (renderSure is { Length: >= 2 })
                {
                    // The render time is an exponential moving average seeded with the first
                    // value. For example, an average of 0.020 and a new value of 0.030 give 0.023.
                    _renderOrt = _renderOrt <= 0 ? renderSure[0] : _renderOrt * 0.7 + renderSure[0] * 0.3;
                    render = "   Render: " + Deger(_renderOrt * 1000, "0.0", 4, " ms");
                    // The bottleneck flag is set when the average exceeds 80% of the second value.
                    // A second value of 0.040 gives a limit of 0.032.
                    darBogaz = renderSure[1] > 0 && _renderOrt > renderSure[1] * 0.8;                    // darboğazsa turuncu
                }

                // Geciken kare sayacında taban tutulup farkı alınıyor.
                string gecikti = "";
                double[]? gecikenKare = _m.Osc?.Sayilar("/channel/1/profiler/late");
                if (gecikenKare is { Length: >= 1 })
                {
                    // A negative base means no reading yet. A counter lower than the base is
                    // treated as a reset and becomes the new base.
                    if (_gecikenTaban < 0 || gecikenKare[0] < _gecikenTaban) _gecikenTaban = gecikenKare[0];  // sayaç sıfırlanınca
                    double fark = gecikenKare[0] - _gecikenTaban;
                    if (fark > 0) gecikti = $"   {CynoBex.Core.Dil.T("perf_gec")}: {fark:0}";
                }

                // Sistemin genel yükü ve GPU belleği.
                string sistem = "";
                var sistemCpu = SistemCpu();
                if (sistemCpu is double yuzde) sistem = "   " + CynoBex.Core.Dil.T("perf_toplam") + ": " + Deger(yuzde, "0", 3, "%");
                double[]? gpu = _m.Osc?.Taze("/channel/1/gpu/memory", 3000);
                if (gpu is { Length: >= 2 } && gpu[0] > 0)
                {
                    // If a positive third value is present, used memory is that value plus
                    // GpuBellek.SurecMb(). Otherwise it is total minus the second value. Either
                    // result is shown as a percentage of gpu[0].
                    double kullanilan = gpu.Length >= 3 && gpu[2] > 0
                        ? gpu[2] + GpuBellek.SurecMb()
                        : gpu[0] - gpu[1];
                    sistem += "   GPU Mem: " + Deger(kullanilan / gpu[0] * 100, "0.0", 4, "%");
                }

                // Sabit genişlikte yazılır — fontta boşluk ve rakamlar aynı genişlikte.
                DurumPerformans.Text = "FPS: " + Deger(double.TryParse(fps, out var fpsV) ? fpsV : 0, "0", 3) + render +
                    "   CPU cynoBex: " + Deger(uygYuzde, "0", 3, "%") + "   " +
                    "selvabex Engine: " + Deger(motorYuzde, "0", 3, "%") + sistem + gecikti;
                // The text turns orange on a bottleneck or on late frames. Otherwise ClearValue
                // removes the local color.
                if (darBogaz || gecikti.Length > 0) DurumPerformans.Foreground = Brushes.Orange;
                else DurumPerformans.ClearValue(TextBlock.ForegroundProperty);
            }
            // The baselines are updated on every measured pass, including the first.
            _sonCpuUyg = uygCpu; _sonCpuMotor = motorCpu; _sonCpuZaman = simdi;
        }
        catch { }
        // The tooltip is restored after the measurement, even when the measurement threw.
        GeriGetirIpucu();
    }

    // Kayıt sırasında diskin dolmasına karşı uyarı (ayar açık + kayıt sürerken).
    void DiskUyarisi()
    {
        // The check runs only while the warning is enabled and either recording or MultiCorder is
        // active.
        if (!_ayarlar.UyariDisk || (!_m.Durum.Kayit && !_m.Durum.MultiCorder)) return;
        try
        {
            // The drive is taken from the root of the recording folder's full path.
            var d = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(_ayarlar.KayitKlasoru))!);
            // Free bytes are divided by 1024³ to give gigabytes.
            double gb = d.AvailableFreeSpace / 1073741824.0;
            if (gb < _ayarlar.UyariDiskGb) _m.HataBildir(CynoBex.Core.Dil.T("al_disk_az", gb.ToString("0.0")));
        }
        catch { }
    }

    /// <summary>
    /// The list holds the rectangles that are currently loaded, and they are removed again on
    /// unload.
    /// </summary>
    void SrcResim_Loaded(object sender, RoutedEventArgs e) { if (sender is Rectangle r) _srcResimleri.Add(r); }
    void SrcResim_Unloaded(object sender, RoutedEventArgs e) { if (sender is Rectangle r) _srcResimleri.Remove(r); }
}
