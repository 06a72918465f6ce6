using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Selvabex.Arayuz;
using CynoBex.Core;
using CynoBex.Core.Api;
using CynoBex.Core.Engine;
using CynoBex.Core.Entegrasyon;
using CynoBex.Core.Mixer;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace CynoBex.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs the window's startup in a fixed order. The engine is started first. If BaslatAsync
        /// throws, the error is shown and logged and the method returns, so none of the steps after
        /// it run: no preview sources, API servers, shortcut handler or settings timer are set up.
        /// The splash progress moves from 30 to 70 only after the engine is up.
        /// </summary>
        async Task Yukle()
        {
            DurumMotor.Text = Dil.T("motor_baslatiliyor");
            Selvabex.Arayuz.AcilisEkrani.Adim(30, "motor");
            try { await _m.BaslatAsync(); }
            catch (Exception ex)
            {
                DurumMotor.Text = Dil.T("hata_motor", ex.Message);
                DurumMotor.Foreground = (Brush)FindResource("HataYazi");
                Gunluk.Yaz("Motor başlatılamadı: " + ex);
                return;
            }
            Selvabex.Arayuz.AcilisEkrani.Adim(70, "cikislar");

            // Önizlemeler
            _pgm = new OnizlemeKaynagi(_m.OnizlemeAdiPgm);
            _pvw = new OnizlemeKaynagi(_m.OnizlemeAdiPvw);
            _src = new OnizlemeKaynagi(_m.OnizlemeAdiSrc);
            // Each handler runs GpuBitmapCiz through Dispatcher.Invoke, so the redraw happens on
            // the window's thread and the thread raising BitmapDegisti waits until it finishes.
            _pgm.BitmapDegisti += () => Dispatcher.Invoke(GpuBitmapCiz);
            _pvw.BitmapDegisti += () => Dispatcher.Invoke(GpuBitmapCiz);
            _src.BitmapDegisti += () => Dispatcher.Invoke(GpuBitmapCiz);
            _m.SonKapatilanDegisti += () => Dispatcher.Invoke(GeriGetirIpucu);
            // Gives the engine the bounds of the screen the window is on. It returns null while
            // the window has no handle yet (Zero) or when the lookup throws.
            _m.ArayuzEkrani = () =>
            {
                try
                {
                    nint h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                    if (h == nint.Zero) return null;
                    return System.Windows.Forms.Screen.FromHandle(h).Bounds;
                }
                catch { return null; }
            };
            var tasimaZamani = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            // The timer is restarted on every move and stops itself after it fires, so the
            // full-screen outputs' keep-on-top is re-checked only once, 400 ms after the last move.
            tasimaZamani.Tick += (_, _) => { tasimaZamani.Stop(); if (KonumIzle) Gunluk.Yaz($"Arayüz taşındı: {Left},{Top}"); _ = _m.ArayuzTasindiAsync(); };
            LocationChanged += (_, _) => tasimaZamani.Start();

            // Called once here so the hint matches the current state before the first
            // SonKapatilanDegisti event arrives.
            GeriGetirIpucu();

            // The chained assignment gives all three preview sources the same KopyalaGerekli
            // value.
            _pgm.KopyalaGerekli = _pvw.KopyalaGerekli = _src.KopyalaGerekli = GorunurMu;

            // GPU önizlemesi: bitmap kopyalamak yerine çıkış penceresi pikseli doğrudan işler
            if (_m.GpuOnizlemeEtkin)
            {
                // This GPU branch runs only when GpuOnizlemeEtkin is set. PGM and PVW get a host
                // plus an overlay layer on their image and line elements. SRC gets a SrcYuzeyi
                // bound to this window's handle instead.
                _pgmSunum = new GpuOnizlemeHost(_m.OnizlemeAdiPgm);
                _pvwSunum = new GpuOnizlemeHost(_m.OnizlemeAdiPvw);
                _pgmUst = UstKatmanKur(PgmGoruntu, PgmCizgi, _pgmSunum);
                _pvwUst = UstKatmanKur(PvwGoruntu, PvwCizgi, _pvwSunum);
                _srcYuzey = new SrcYuzeyi(_m.OnizlemeAdiSrc, new System.Windows.Interop.WindowInteropHelper(this).Handle);
                // Every layout pass re-plans the overlay alignment, so the layers follow the
                // images when they move or resize. The one-second timer below calls
                // GpuBekciKontrol for as long as the window runs.
                LayoutUpdated += (_, _) => UstKatmanlariEslePlanla(_pgmUst, _pvwUst);
                _gpuBekci = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _gpuBekci.Tick += (_, _) => GpuBekciKontrol();
                _gpuBekci.Start();
            }

            if (_ayarlar.ApiEtkin)
            {
                try
                {
                    // The HTTP API is created only when ApiEtkin is set. If construction or Baslat
                    // throws, the message is shown in DurumApi and startup carries on.
                    _api = new CynoBex.Core.Api.VmixApiSunucusu(_m, Dispatcher);
                    _api.Baslat(_ayarlar.ApiPort, _ayarlar.ApiYalnizBuBilgisayar);
                    _api.IstekGeldi += s => Gunluk.Yaz("API " + s);
                    DurumApi.Text = $"API http://{(_ayarlar.ApiYalnizBuBilgisayar ? "127.0.0.1" : Environment.MachineName)}:{_ayarlar.ApiPort}/api";
                }
                catch (Exception ex) { DurumApi.Text = "API: " + ex.Message; }
            }

            // Aktivatorler is created whether or not the TCP API is enabled. It is passed to that
            // server here.
            _aktivatorler = new Aktivatorler(_m);
            if (_ayarlar.TcpApiEtkin)
            {
                // TCP API failures are only logged; startup continues without it.
                try { _tcpApi = new CynoBex.Core.Api.TcpApiSunucusu(_m, Dispatcher, _aktivatorler); _tcpApi.Baslat(_ayarlar.TcpApiPort, _ayarlar.ApiYalnizBuBilgisayar); }
                catch (Exception ex) { Gunluk.Yaz("TCP API: " + ex.Message); }
            }
            PreviewKeyDown += KisayolTusu;
            // Registers the instance with the AMCP port and the HTTP API port setting, even when
            // the HTTP API itself is disabled.
            _ornekKaydi = new OrnekKaydi("CynoBex", _m.Motor.AmcpPort, _ayarlar.ApiPort);

            DurumBicim.Text = BicimAdi(_ayarlar.VideoBicimi);
            DurumBicim.ToolTip = _ayarlar.VideoBicimi;
            GecisGorunumuUygula();
            // The AyarlarDegisti handler on the next line is attached only after this await
            // completes.
            await _m.KaliciDurumuUygulaAsync();
            SesMikseriDugme.IsChecked = _ayarlar.SesMikseriAcik;
            // Clearing _ayarlarYazildi marks the settings as unsaved. The 3-second background
            // timer then calls BekleyenAyarlariKaydet on its next tick.
            _m.AyarlarDegisti += () => { _ayarlarYazildi = false; AyarlardanArayuzuYenile(); };
            PresetYoneticisi.Kaydedildi(_m);

            _motorImzasi = _ayarlar.YenidenBaslatImzasi();
            // This DispatcherTimer constructor attaches the callback and starts the timer at once.
            // It ticks every 3 seconds at Background priority and saves only when something is
            // pending.
            _ayarYaz = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(3), System.Windows.Threading.DispatcherPriority.Background,
                (_, _) => { if (!_ayarlarYazildi) BekleyenAyarlariKaydet(); }, Dispatcher);

            if (!_ayarlar.AcilistaGelismis) TemelUygula(true);
            if (_ayarlar.AcilistaTamEkran) await _m.TamEkranAsync(true);
            // External output is switched on only when a DeckLink index above 0 is configured.
            if (_ayarlar.AcilistaHarici && _ayarlar.HariciDeckLink > 0)
                await _m.HariciAsync(true);
            if (_ayarlar.AcilistaSrt)
                for (int o = 1; o <= 4; o++) await _m.SrtCikisAsync(o, true, false);

            DurumMotor.Text = Dil.T("motor_hazir") + $" · AMCP {_m.Motor.AmcpPort}";
            DurumMotor.Foreground = (Brush)FindResource("Text1");
            Gunluk.Yaz(Dil.T("motor_bilgi", _m.Motor.AmcpPort, _m.Motor.OscPort, Ayarlar.VeriKoku));

            _ekranZamani.Start();
            await YenidenBaslatSonrasiAsync();
            await AcilisEkrani.HazirAsync();

            // Not awaited, so licence watching runs alongside the rest of startup.
            _ = LisansIzleAsync();

            // Ağ gerektiren denetim açılışı yavaşlatmaz
            if (_ayarlar.GuncellemeDenetle)
            {
                // The update check waits 15 seconds after the splash reports ready. The status
                // text is not written if the window began closing during that wait.
                await Task.Delay(15000);
                if (!_kapaniyor)
                    DurumMesaj.Text = await GuncellemeDenetleAsync(true);
            }
        }

        // ---------- Genel klavye kısayolları ----------
        void Kisayol(string ad, int deger)
        {
            // Runs on the UI thread. A name that matches no configured shortcut (case-insensitive)
            // is ignored. MIDI CC names are always forwarded with their value, even 0. Any other
            // name is forwarded only when deger is above 0, and with a null value. So "MIDI CC 7"
            // with 0 is sent with 0, while a key name with 0 is dropped.
            Dispatcher.InvokeAsync(async () =>
            {
                if (!_ayarlar.Kisayollar.Any(k => k.Tus.Equals(ad, StringComparison.OrdinalIgnoreCase)))
                    return;
                bool midi = ad.StartsWith("MIDI CC", StringComparison.OrdinalIgnoreCase);
                if (midi || deger > 0)
                    await _m.KisayolAsync(ad, midi ? deger : null);
            });
        }

        // ---------- Kategoriler ----------
        void KategorileriDuzenle(object s, RoutedEventArgs e)
        {
            // Edits happen on working copies (ekRenk, adlar, sira). They are written to the
            // settings only when the OK button is clicked; closing the dialog any other way
            // discards them.
            var pencere = new Window
            {
                Title = Dil.T("kategori_duzenle"), SizeToContent = SizeToContent.Height, Width = 380,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this, Background = (Brush)FindResource("Panel")
            };
            var kok = new DockPanel { Margin = new Thickness(16) };
            var kapat = new Button { Content = Dil.T("tamam"), Width = 100, Height = 28, Style = (Style)FindResource("Birincil"), Margin = new Thickness(0, 14, 0, 0) };
            AutomationProperties.SetAutomationId(kapat, "kategoriKapat");
            DockPanel.SetDock(kapat, Dock.Bottom);
            kok.Children.Add(kapat);
            var yeni = new Button { Content = "Listeye yeni renk ekle", Height = 28, Margin = new Thickness(0, 12, 0, 0), Style = (Style)FindResource("Git") };
            AutomationProperties.SetAutomationId(yeni, "kategoriYeniRenk");
            DockPanel.SetDock(yeni, Dock.Bottom);
            kok.Children.Add(yeni);
            var liste = new StackPanel();
            kok.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = liste });
            var ekRenk = _ayarlar.EkKategoriRenkleri.ToList();
            // Colours for new extra categories are taken in turn by count modulo 7: the eighth
            // extra gets the first colour again.
            string[] hazir = { "#2AA89A", "#C08A2E", "#6E5BD8", "#4FA44F", "#B5543A", "#5A7A8A", "#9A6FA8" };
            var adlar = _ayarlar.KategoriAdlari.ToList();
            // sira holds, for each current row, the category index it had when the dialog opened.
            // Removals delete the same entry and additions append -1. Example: with 5 base colours
            // and 2 extras it starts as 0..6; deleting row 5 leaves [0,1,2,3,4,6].
            var sira = Enumerable.Range(0, Kategoriler.Temel.Length + ekRenk.Count).ToList();
            void Ciz()
            {
                liste.Children.Clear();
                int toplam = Kategoriler.Temel.Length + ekRenk.Count;
                while (adlar.Count < toplam) adlar.Add("");
                string Ad(int i) => i < _ayarlar.KategoriAdlari.Count ? _ayarlar.KategoriAdlari[i] : "";
                // Starts at 1, so category 0 never gets a row; its name is saved as empty below.
                for (int k = 1; k < toplam; k++)
                {
                    int deger = k;
                    bool ek = k >= Kategoriler.Temel.Length;
                    string renk = ek ? ekRenk[k - Kategoriler.Temel.Length] : Kategoriler.Temel[k];
                    var satir = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                    var renkKutusu = new Border { Width = 26, Height = 24, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 8, 0), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(renk)) };
                    satir.Children.Add(renkKutusu);
                    if (ek)
                    {
                        var sil = new Button { Content = new TextBlock { Text = "\uE74D", FontFamily = (FontFamily)FindResource("Simge") }, Width = 28, Height = 24, Margin = new Thickness(6, 0, 0, 0), ToolTip = Dil.T("kategori_sil") };
                        AutomationProperties.SetAutomationId(sil, "kategoriSil" + deger);
                        // Removes the same index from all three lists to keep them aligned. Ciz
                        // then rebuilds the rows so each captured deger matches its new position.
                        sil.Click += (_, _) => { ekRenk.RemoveAt(deger - Kategoriler.Temel.Length); adlar.RemoveAt(deger); sira.RemoveAt(deger); Ciz(); };
                        DockPanel.SetDock(sil, Dock.Right);
                        satir.Children.Add(sil);
                        var rn = new Button { Content = renk, Width = 90, Height = 24, Margin = new Thickness(6, 0, 0, 0), ToolTip = Dil.T("kategori_renk_sec") };
                        AutomationProperties.SetAutomationId(rn, "kategoriRenk" + deger);
                        void RNSec()
                        {
                            // A null result means no colour was chosen, and the list is left
                            // unchanged.
                            var yeniRenk = RenkSeciciWindow.Sec(pencere, ekRenk[deger - Kategoriler.Temel.Length], false, Dil.T("kategori_renk_sec"));
                            if (yeniRenk != null) { ekRenk[deger - Kategoriler.Temel.Length] = yeniRenk; Ciz(); }
                        }
                        rn.Click += (_, _) => RNSec();
                        renkKutusu.Cursor = Cursors.Hand;
                        // Clicking the swatch opens the same picker as the colour button.
                        renkKutusu.MouseLeftButtonUp += (_, _) => RNSec();
                        DockPanel.SetDock(rn, Dock.Right);
                        satir.Children.Add(rn);
                    }
                    var t = new TextBox { Height = 24, Text = adlar[deger], VerticalContentAlignment = VerticalAlignment.Center };
                    // Each keystroke writes straight into the working name list; nothing is saved
                    // until OK.
                    t.TextChanged += (_, _) => adlar[deger] = t.Text;
                    AutomationProperties.SetAutomationId(t, "kategoriAd" + deger);
                    satir.Children.Add(t); liste.Children.Add(satir);
                }
            }
            // The new colour has no previous category, so its sira entry is -1.
            yeni.Click += (_, _) => { ekRenk.Add(hazir[ekRenk.Count % hazir.Length]); sira.Add(-1); Ciz(); };
            kapat.Click += (_, _) =>
            {
                int toplam = Kategoriler.Temel.Length + ekRenk.Count;
                // Inputs and the selected category filter move to their category's new index, and
                // those that point at a removed category fall back to 0 before saving, so no input is
                // left with an index past the end.
                KategoriSirasiniUygula(sira);
                // Drops surplus names, trims the rest and forces index 0 to an empty name.
                _ayarlar.KategoriAdlari = adlar.Take(toplam).Select((f, i) => i == 0 ? "" : f.Trim()).ToList();
                _ayarlar.EkKategoriRenkleri = ekRenk;
                _ayarlar.Kaydet(); KategorileriCiz(); pencere.Close();
            };
            Ciz();
            pencere.Content = kok;
            pencere.ShowDialog();
        }

        // ---------- Tarayıcı girdisinde fare hareketi ----------
        // Fare panelde olsa da tarayıcı seçili giriş değilse olay yollanmaz
        void TarayiciFaresiBagla(System.Windows.Controls.Image goruntu, Func<Girdi?> girdi)
        {
            // Time of the last forwarded move, shared by the MouseMove handler to throttle moves.
            DateTime son = default;

            // Fails when there is no input, the input takes no browser mouse, the image has no
            // width yet, or the pointer is outside the image. Otherwise the position is passed as
            // a fraction of the image size for the engine to map to pixels. Example: (200,112.5)
            // on a 400x225 image becomes (0.5,0.5).
            bool Nokta(MouseEventArgs e, out Girdi? g, out int x, out int y)
            {
                x = y = 0;
                g = null;
                var a = girdi();
                if (a == null || !TarayiciFareVar(a) || goruntu.ActualWidth <= 0) return false;
                var p = e.GetPosition(goruntu);
                if (p.X < 0 || p.Y < 0 || p.X > goruntu.ActualWidth || p.Y > goruntu.ActualHeight) return false;
                (x, y) = _m.TarayiciPikseli(a, p.X / goruntu.ActualWidth, p.Y / goruntu.ActualHeight);
                g = a;
                return true;
            }

            goruntu.MouseMove += (_, e) =>
            {
                // Sends at most one move per 30 ms. son is updated only when a move is actually
                // sent. 16 is sent while the left button is held, 0 otherwise.
                if ((DateTime.UtcNow - son).TotalMilliseconds < 30 || !Nokta(e, out var g, out var x, out var y)) return;
                son = DateTime.UtcNow;
                _ = _m.TarayiciOlayAsync(g!, $"MOUSE MOVE {x} {y} 0 0 {(e.LeftButton == MouseButtonState.Pressed ? 16 : 0)}");
            };
            goruntu.MouseDown += (_, e) =>
            {
                // The middle button is never forwarded. Handled is set only when an event is sent,
                // so other clicks keep routing. The click count sent is at least 1.
                if (e.ChangedButton == MouseButton.Middle || !Nokta(e, out var g, out var x, out var y)) return;
                _ = _m.TarayiciOlayAsync(g!, $"MOUSE DOWN {x} {y} {TarayiciDugmesi(e.ChangedButton)} {Math.Max(1, e.ClickCount)} 0");
                e.Handled = true;
            };
            goruntu.MouseUp += (_, e) =>
            {
                if (e.ChangedButton == MouseButton.Middle || !Nokta(e, out var g, out var x, out var y)) return;
                _ = _m.TarayiciOlayAsync(g!, $"MOUSE UP {x} {y} {TarayiciDugmesi(e.ChangedButton)} 1 0");
                // After each forwarded release, TarayiciCssPlanla is scheduled for the same input.
                _m.TarayiciCssPlanla(g!);
                e.Handled = true;
            };
            goruntu.MouseWheel += (_, e) =>
            {
                if (!Nokta(e, out var g, out var x, out var y)) return;
                // The wheel delta is passed through unchanged.
                _ = _m.TarayiciOlayAsync(g!, $"WHEEL {x} {y} 0 {e.Delta} 0");
                e.Handled = true;
            };
        }

        // ---------- Bus ses seviyesi ----------
        async void BusSesDegisti(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The bus comes from the slider's DataContext; any other sender is ignored.
            if ((sender as FrameworkElement)?.DataContext is not MixerMotoru.BusDurumu bus) return;
            int ses = (int)Math.Round(e.NewValue);
            // Sends only when the rounded value differs from the bus level. For example, 49.6
            // rounds to 50 and sends nothing if Ses is already 50.
            if (ses != bus.Ses)
                await _m.BusAsync(bus.Harf, "ses", ses, 0);
        }

    }
}
