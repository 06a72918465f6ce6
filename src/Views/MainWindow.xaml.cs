/*
 * Code-behind for the main window, covering four areas. It registers the settings' global
 * shortcuts with Windows and routes the resulting hotkey messages to the mixer engine. It builds
 * right-click menus that choose safe-area guides and scope types for the preview and program
 * monitors; one shared background timer redraws whichever scopes are on. It also handles preview
 * play and rewind buttons and mouse-wheel seeking on the position sliders. Finally, it starts a
 * drag when an input card's header is pulled past the system drag threshold, and accepts either a
 * dragged input or dropped files over the input list.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using CynoBex.Core;
using CynoBex.Core.Api;
using CynoBex.Core.Engine;
using CynoBex.Core.Entegrasyon;
using CynoBex.Core.Mixer;

namespace CynoBex.Views
{
    public partial class MainWindow : Window
    {
        private DispatcherTimer _uyariDenetim;
        private bool _sonKategoriGizle;
        private bool _midiBagli;
        private TimeSpan _sonCpuUyg;
        private TimeSpan _sonCpuMotor;
        private int _perfSayac;
        private double _renderOrt;
        private long _sonBos;
        private long _sonCekirdek;
        private long _sonKullanici;
        private readonly Ayarlar _ayarlar;
        private readonly MixerMotoru _m;
        private readonly AnaModel _model;
        private VmixApiSunucusu _api;
        private TcpApiSunucusu _tcpApi;
        private Aktivatorler _aktivatorler;
        private readonly DispatcherTimer _uyariZaman;
        private OnizlemeKaynagi _pgm;
        private OnizlemeKaynagi _pvw;
        private OnizlemeKaynagi _src;
        private SrcYuzeyi _srcYuzey;
        private SrcYuzeyi.Yerlesim _srcSonYer;
        private GpuOnizlemeHost _pgmSunum;
        private GpuOnizlemeHost _pvwSunum;
        private OnizlemeUstKatmani _pgmUst;
        private OnizlemeUstKatmani _pvwUst;
        private DispatcherTimer _gpuBekci;
        private int _gpuBeklemeSn;
        private readonly DispatcherTimer _ekranZamani;
        private OrnekKaydi _ornekKaydi;
        private bool _kapaniyor;
        private string _motorImzasi;
        private DispatcherTimer _ayarYaz;
        private bool _konumSurukleniyorP;
        private bool _konumSurukleniyorO;
        private double? _konumHedefP;
        private double? _konumHedefO;
        private DateTime _konumBitisP;
        private DateTime _konumBitisO;
        private bool _mixAyarZorla;
        private bool _seekSuruyor;
        private Slider _bekleyenSeek;
        private DispatcherTimer _seekZamanlayici;
        private Girdi _seekGirdi;
        private double _seekHedefMs;
        private bool _tbarSurukleniyor;
        private bool _tbarYaziliyor;
        private bool _tbarIsleniyor;
        private bool _yenidenBasliyor;
        private bool _guncellemeSuruyor;
        private WindowState _simgedenOnce;

        #region Genel kısayollar (odak dışındayken de çalışır)

        private const int WmHotkey = 0x0312;

        /// <summary>
        /// Window source whose message hook receives the hotkey messages; it is created on first
        /// registration and reused afterwards.
        /// </summary>
        private HwndSource _genelKaynak;
        private bool _pvwVektorYakin;
        private bool _pgmVektorYakin;
        private DispatcherTimer _kapsamZamani;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr h, int id);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool GetSystemTimes(out long bos, out long cekirdek, out long kullanici);

        /// <summary>Ayarlarda genel olarak işaretli kısayolları sistem geneline kaydeder.</summary>
        public void GenelKisayollariKaydet()
        {
            // The handle is zero until the window's native handle exists, so calling this earlier
            // registers nothing.
            var h = new WindowInteropHelper(this).Handle;
            if (h == IntPtr.Zero) return;

            // The hook is attached only once, so repeated calls after settings changes do not
            // stack duplicate handlers.
            if (_genelKaynak == null)
            {
                _genelKaynak = HwndSource.FromHwnd(h);
                _genelKaynak?.AddHook(GenelKanca);
            }

            // Every previously registered id is released first, so removed or edited shortcuts
            // stop firing before the current list is registered again.
            foreach (var id in _genelKisayollar.Keys) UnregisterHotKey(h, id);
            _genelKisayollar.Clear();

            // Ids count up from this value and advance only on successful registration. Distinct
            // is case-insensitive, so "ctrl+A" and "Ctrl+a" register once. The 0x4000 flag is
            // MOD_NOREPEAT, so holding the keys does not send repeated hotkey messages.
            var siradakiId = 0x4100;
            foreach (var tus in _ayarlar.Kisayollar.Where(k => k.Genel).Select(k => k.Tus).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!TusCoz(tus, out var mod, out var vk)) continue;
                if (RegisterHotKey(h, siradakiId, mod | 0x4000, vk)) _genelKisayollar[siradakiId++] = tus;
                else Gunluk.Yaz("Genel kısayol kaydedilemedi (başka program kullanıyor olabilir): " + tus);
            }
        }

        private IntPtr GenelKanca(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // For a hotkey message, wParam carries the registration id. Only ids found in the
            // table are marked handled; every other message passes through untouched.
            if (msg == WmHotkey && _genelKisayollar.TryGetValue(wParam.ToInt32(), out var ad))
            {
                handled = true;
                // The engine call is fire-and-forget, so the message loop is not blocked while the
                // shortcut runs.
                _ = _m.KisayolAsync(ad);
            }
            return IntPtr.Zero;
        }

        /// <summary>"Ctrl+Alt+D1" gibi bir metni değiştirici ve sanal tuş koduna çevirir.</summary>
        private static bool TusCoz(string ad, out uint mod, out uint vk)
        {
            // Example: "Ctrl+Alt+D1" splits to Ctrl, Alt and D1. The modifiers give 0x2 | 0x1 =
            // 0x3, and D1 is parsed case-insensitively as a WPF Key and converted to its
            // virtual-key code. An empty string or a lone "+" yields no parts and returns false.
            mod = 0; vk = 0;
            var parca = ad.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parca.Length == 0) return false;
            // Every part except the last is a modifier; an unrecognised modifier word adds 0 and
            // is ignored rather than rejecting the shortcut.
            foreach (var p in parca[..^1])
                mod |= p.ToLowerInvariant() switch { "ctrl" => 0x2u, "shift" => 0x4u, "alt" => 0x1u, "win" => 0x8u, _ => 0u };
            if (!Enum.TryParse<Key>(parca[^1], true, out var k)) return false;
            vk = (uint)KeyInterop.VirtualKeyFromKey(k);
            // A key that has no virtual-key mapping gives 0 and is rejected.
            return vk != 0;
        }

        #endregion

        #region Alan ve kapsam menüleri (sağ tık)

        private void GuvenliMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement d) return;
            // A Tag of "Pgm" targets the program monitor; any other tag, including none, targets
            // preview.
            var pvw = d.Tag as string != "Pgm";
            var m = SagaHizaliMenu(d);
            // The disabled first item serves only as a title; the checked item below is the guide
            // currently drawn on that monitor.
            m.Items.Add(new MenuItem { Header = Ceviri.Y("Safe Area"), IsEnabled = false });
            m.Items.Add(new Separator());
            foreach (var ad in GirdiOnizlemePaneli.GuvenliAlanlar)
            {
                var mi = new MenuItem { Header = Ceviri.Y(ad), IsCheckable = true,
                    IsChecked = (pvw ? _pvwGuvenli : _pgmGuvenli) == ad };
                AutomationProperties.SetAutomationId(mi, (pvw ? "pvw" : "pgm") + "-guvenli-" + ad);
                mi.Click += (_, _) =>
                {
                    if (pvw) _pvwGuvenli = ad; else _pgmGuvenli = ad;
                    // Safe-area lines follow the canvas size: 1280x720, or 640x360 beside a scope.
                    var c = pvw ? PvwCizgi : PgmCizgi;
                    // NaN means the canvas has no explicit size because it is stretched.
                    GirdiOnizlemePaneli.GuvenliAlanCiz(c, double.IsNaN(c.Width) ? 1280 : c.Width, double.IsNaN(c.Height) ? 720 : c.Height, ad);
                };
                m.Items.Add(mi);
            }
            m.IsOpen = true;
        }

        private void KapsamMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement d) return;
            var pvw = d.Tag as string != "Pgm";
            var m = SagaHizaliMenu(d);
            m.Items.Add(new MenuItem { Header = Ceviri.Y("Waveform Monitor"), IsEnabled = false });
            m.Items.Add(new Separator());
            foreach (var ad in GirdiOnizlemePaneli.Kapsamlar)
            {
                var mi = new MenuItem { Header = Ceviri.Y(ad), IsCheckable = true,
                    IsChecked = (pvw ? _pvwKapsamTur : _pgmKapsamTur) == ad };
                AutomationProperties.SetAutomationId(mi, (pvw ? "pvw" : "pgm") + "-kapsam-" + ad);
                // The selected scope type is applied through KapsamSec, which also lays out the
                // monitor and manages the redraw timer.
                mi.Click += (_, _) => KapsamSec(pvw, ad);
                m.Items.Add(mi);
            }
            m.Items.Add(new Separator());
            var zoom = new MenuItem { Header = Ceviri.Y("Vectorscope 2X Zoom"), IsCheckable = true,
                IsChecked = pvw ? _pvwVektorYakin : _pgmVektorYakin };
            AutomationProperties.SetAutomationId(zoom, (pvw ? "pvw" : "pgm") + "-kapsam-zoom");
            zoom.Click += (_, _) =>
            {
                // The zoom toggle redraws at once instead of waiting for the next timer tick.
                if (pvw) _pvwVektorYakin = !_pvwVektorYakin; else _pgmVektorYakin = !_pgmVektorYakin;
                KapsamlariCiz();
            };
            m.Items.Add(zoom);
            m.IsOpen = true;
        }

        /// <summary>Menüyü düğmenin kapsayıcısının altında, sağ kenarları hizalı açar.</summary>
        private static ContextMenu SagaHizaliMenu(FrameworkElement dugme)
        {
            // The button's parent, when it is a FrameworkElement, is used as the anchor so the
            // menu lines up with the whole container.
            FrameworkElement hedef = dugme.Parent as FrameworkElement ?? dugme;
            return new ContextMenu
            {
                PlacementTarget = hedef,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Custom,
                CustomPopupPlacementCallback = (menu, hedefB, _) =>
                    [new System.Windows.Controls.Primitives.CustomPopupPlacement(new Point(hedefB.Width - menu.Width, hedefB.Height), System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal)]
            };
        }

        private void KapsamSec(bool pvw, string tur)
        {
            // The CPU preview request is sent only when a monitor switches between no scope and
            // some scope. Changing from one scope type to another therefore makes no extra engine
            // call.
            bool once = (pvw ? _pvwKapsamTur : _pgmKapsamTur) != "None";
            if (pvw) _pvwKapsamTur = tur; else _pgmKapsamTur = tur;
            if (once != (tur != "None")) _ = _m.CpuOnizlemeAsync(pvw, tur != "None");

            var host = pvw ? PvwKapsam : PgmKapsam;
            var goruntu = pvw ? PvwGoruntu : PgmGoruntu;
            var cizgi = pvw ? PvwCizgi : PgmCizgi;
            // A type name containing "Preview" shows the picture beside the scope. Any other type
            // overlays the scope on the full picture.
            bool kapali = tur == "None", uzeri = tur.Contains("Preview");

            host.Visibility = kapali ? Visibility.Collapsed : Visibility.Visible;
            // Side-by-side mode shifts the scope 640 px right and gives it an opaque background.
            // Overlay mode uses alpha 230 so the picture stays faintly visible underneath.
            host.Margin = uzeri ? new Thickness(640, 0, 0, 0) : new Thickness(0);
            host.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(uzeri ? (byte)255 : (byte)230, 0, 0, 0));
            // The picture, the guide canvas and the GPU host are resized together so they stay
            // aligned; a GPU host that is not yet created is skipped.
            foreach (FrameworkElement f in new FrameworkElement[] { goruntu, cizgi, pvw ? _pvwSunum : _pgmSunum }.Where(x => x != null))
            {
                f.Width = uzeri ? 640 : double.NaN;
                f.Height = uzeri ? 360 : double.NaN;
                f.HorizontalAlignment = uzeri ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Stretch;
                f.VerticalAlignment = uzeri ? System.Windows.VerticalAlignment.Center : System.Windows.VerticalAlignment.Stretch;
            }
            cizgi.RenderTransform = System.Windows.Media.Transform.Identity;
            // The safe-area guides are redrawn at the size just chosen: 640x360 beside a scope,
            // otherwise 1280x720.
            GirdiOnizlemePaneli.GuvenliAlanCiz(cizgi, uzeri ? 640 : 1280, uzeri ? 360 : 720, pvw ? _pvwGuvenli : _pgmGuvenli);

            // Tek zamanlayıcı iki kapsamı da çizer
            if (_pvwKapsamTur != "None" || _pgmKapsamTur != "None")
            {
                // The timer is created lazily at Background priority and runs every 200 ms. It
                // stops only when both monitors are set to None.
                if (_kapsamZamani == null)
                {
                    _kapsamZamani = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
                    _kapsamZamani.Tick += (_, _) => KapsamlariCiz();
                }
                _kapsamZamani.Start();
                // An immediate draw avoids a blank scope until the first tick.
                KapsamlariCiz();
            }
            else _kapsamZamani?.Stop();
        }

        private void KapsamlariCiz()
        {
            // Each monitor is drawn only when its scope is on. The bitmap may be null when that
            // monitor has no preview source.
            if (_pvwKapsamTur != "None") KapsamCiz(_pvwCizici, _pvw?.Bitmap, _pvwKapsamTur, _pvwVektorYakin, PvwKapsam1, PvwKapsam2);
            if (_pgmKapsamTur != "None") KapsamCiz(_pgmCizici, _pgm?.Bitmap, _pgmKapsamTur, _pgmVektorYakin, PgmKapsam1, PgmKapsam2);
        }

        private static void KapsamCiz(KapsamCizici c, System.Windows.Media.Imaging.WriteableBitmap b, string tur, bool yakin,
            System.Windows.Controls.Image k1, System.Windows.Controls.Image k2)
        {
            var (kaynak, kaynak2, dar, tam) = c.Ciz(b, tur, yakin);
            // When the drawer returns no image, the previous scope images are left in place.
            if (kaynak == null) return;
            k1.Source = kaynak;
            // The narrow flag keeps the aspect ratio; otherwise the image is stretched to fill its
            // cell.
            k1.Stretch = dar ? System.Windows.Media.Stretch.Uniform : System.Windows.Media.Stretch.Fill;
            k2.Source = kaynak2;
            // In split mode the first image takes one grid column and the second image is shown
            // beside it. Otherwise the first image spans both columns and the second is hidden.
            System.Windows.Controls.Grid.SetColumnSpan(k1, tam ? 1 : 2);
            k2.Visibility = tam ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        #region Önizleme scrub/kısayollar

        private async void OnizlemeOynat_Click(object sender, RoutedEventArgs e)
        {
            var g = _m.Durum.Onizleme;
            // With nothing in preview, the button does nothing.
            if (g != null) await _m.OynatDuraklatAsync(g);
        }

        private async void OnizlemeBasaSar_Click(object sender, RoutedEventArgs e)
        {
            var g = _m.Durum.Onizleme;
            if (g != null) await _m.BasaSarAsync(g);
        }

        private async void Konum_Wheel(object sender, MouseWheelEventArgs e)
        {
            if (_ayarlar.FareTekerlegiKapali || sender is not Slider s) return;
            var g = KonumGirdisi(s);
            // A zero or unknown duration is skipped; this also prevents dividing by zero below.
            if (g == null || g.SureMs <= 0) return;

            // The event is marked handled only when a seek happens, so otherwise the wheel still
            // scrolls the surrounding panel.
            e.Handled = true;
            // Each wheel line moves one second. Example: Delta 120 with 120 per line adds 1000 ms;
            // at 5500 of 6000 ms the result clamps to 6000, giving a slider ratio of 1.0.
            var ms = Math.Clamp(g.KonumMs + e.Delta / (double)Mouse.MouseWheelDeltaForOneLine * 1000, 0, g.SureMs);
            var oran = ms / g.SureMs;
            s.Value = oran;
            // The target ratio and a deadline two seconds ahead are recorded for the slider tagged
            // "P", or for the other slider.
            if (s.Tag as string == "P") { _konumHedefP = oran; _konumBitisP = DateTime.UtcNow.AddSeconds(2); }
            else { _konumHedefO = oran; _konumBitisO = DateTime.UtcNow.AddSeconds(2); }
            await _m.KonumAsync(g, ms);
        }

        #endregion

        #region Sürükleyip kartı programa/önizlemeye taşı

        /// <summary>
        /// Press position relative to the window, used for the drag-distance check.
        /// </summary>
        private Point _surukBas;
        /// <summary>
        /// Input under a pending drag; null when no drag may start.
        /// </summary>
        private Girdi _surukGirdi;

        private void KartBaslik_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press on a button inside the header clears the candidate, so clicking a header
            // button never starts a drag.
            if (e.OriginalSource is System.Windows.DependencyObject od && UstButon(od) != null) { _surukGirdi = null; return; }
            _surukBas = e.GetPosition(this);
            _surukGirdi = G(sender);
        }

        /// <summary>Tıklanan öğenin üstündeki ilk düğmeyi döndürür; kart kenarına
        /// (UiaKenar) ulaşılırsa ya da düğme yoksa null döner.</summary>
        private static Button UstButon(System.Windows.DependencyObject d)
        {
            // The walk climbs the visual tree from the clicked element. It stops at the first
            // Button, or at the card edge so buttons outside the card are not matched.
            for (System.Windows.DependencyObject o = d; o != null; o = System.Windows.Media.VisualTreeHelper.GetParent(o))
            {
                if (o is Button b) return b;
                if (o is UiaKenar) return null;
            }
            return null;
        }

        private void KartBaslik_MouseMove(object sender, MouseEventArgs e)
        {
            // Dragging also requires a held left button and an unlocked model.
            if (e.LeftButton != MouseButtonState.Pressed || _surukGirdi == null || _model.Kilitli) return;

            var konum = e.GetPosition(this);
            // A drag starts only once movement reaches the system minimum on at least one axis.
            if (Math.Abs(konum.X - _surukBas.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(konum.Y - _surukBas.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            // The candidate is cleared before DoDragDrop, which blocks until the drop ends, so one
            // press starts at most one drag.
            var g = _surukGirdi; _surukGirdi = null;
            var veri = new DataObject(typeof(Girdi), g);
            DragDrop.DoDragDrop((DependencyObject)sender, veri, DragDropEffects.Move);
        }

        private void GirdiListesi_DragOver(object sender, DragEventArgs e)
        {
            // A dragged input is accepted as a move and dropped files as a copy; anything else is
            // refused.
            e.Effects = e.Data.GetDataPresent(typeof(Girdi)) ? DragDropEffects.Move
                : e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        #endregion
    }
}
