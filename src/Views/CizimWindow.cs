/*
 * Lets the user draw over a 1920x1080 program preview for one input and passes the drawing to the
 * mixer engine. Each stroke that is added, erased, undone or cleared re-renders every stroke to a
 * transparent PNG and sends its path, or sends null when nothing is left. The background is either
 * a GPU preview host with the ink canvas moved into an overlay layer, or a bitmap from a preview
 * source placed under the ink. Undo relies on a stack of collected strokes, which can go stale
 * once the eraser removes some of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CynoBex.Core;
using CynoBex.Core.Engine;
using CynoBex.Core.Mixer;

namespace CynoBex.Views {
    public sealed class CizimWindow : KoyuAracPenceresi {
        private readonly MixerMotoru _m;
        private readonly Girdi _g;
        private OnizlemeKaynagi _kaynak;
        /// <summary>
        /// Counter used only to alternate the PNG file name between the suffixes 0 and 1 on
        /// successive saves: 0, 1, 0, 1 and so on.
        /// </summary>
        private int _sira;
        private readonly InkCanvas _ink = new InkCanvas { Background = Brushes.Transparent, UseCustomCursor = true, Cursor = Cursors.Pen };
        private readonly Image _arka = new Image { Stretch = Stretch.Fill };
        /// <summary>
        /// Strokes in the order they were collected; an entry may already have been erased from the
        /// canvas.
        /// </summary>
        private readonly Stack<Stroke> _geri = new Stack<Stroke>();

        public CizimWindow(MixerMotoru m, Girdi g, Action girdiAyarlari)
            : base(Dil.T("gt_telestrator") + " – " + g.Baslik, 1040d, 700d, "cizimPenceresi") {
            _m = m;
            _g = g;
            AutomationProperties.SetAutomationId(_ink, "cizimTuvali");

            var kok = new DockPanel { Margin = new Thickness(10d) };
            var arac = new WrapPanel { Margin = new Thickness(0d, 0d, 0d, 8d) };
            DockPanel.SetDock(arac, Dock.Top);

            var renkler = new (string Ad, Color Renk)[] {
                ("kirmizi", Colors.Red),
                ("sari", Colors.Yellow),
                ("yesil", Color.FromRgb(4, 191, 106)),
                ("mavi", Color.FromRgb(47, 123, 232)),
                ("beyaz", Colors.White),
                ("siyah", Colors.Black)
            };
            foreach (var (ad, renk) in renkler) {
                var dugme = new Button {
                    Width = 30d,
                    Height = 30d,
                    Margin = new Thickness(0d, 0d, 4d, 0d),
                    Background = new SolidColorBrush(renk),
                    BorderBrush = Brushes.Gray
                };
                AutomationProperties.SetAutomationId(dugme, "cizimRenk-" + ad);
                dugme.Click += (_, _) => {
                    _ink.EditingMode = InkCanvasEditingMode.Ink;
                    // Each button captures its own color from the loop, and clicking it also
                    // switches the canvas back from the eraser to ink mode.
                    _ink.DefaultDrawingAttributes.Color = renk;
                };
                arac.Children.Add(dugme);
            }

            arac.Children.Add(new TextBlock { Text = Dil.T("v_thickness"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12d, 0d, 6d, 0d) });
            var kalinlik = new Slider { Width = 140d, Minimum = 2d, Maximum = 40d, Value = 8d, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(kalinlik, "cizimKalinlik");
            // Width and height are set to the same value so the elliptical tip stays round; the
            // handler reads DefaultDrawingAttributes when it fires, so it changes the object
            // assigned further down.
            kalinlik.ValueChanged += (_, e) => {
                _ink.DefaultDrawingAttributes.Width = e.NewValue;
                _ink.DefaultDrawingAttributes.Height = e.NewValue;
            };
            arac.Children.Add(kalinlik);

            arac.Children.Add(Dugme(Dil.T("silgi"), "cizimSilgi", (_, _) => {
                _ink.EditingMode = InkCanvasEditingMode.EraseByStroke;
            }, 80d));
            arac.Children.Add(Dugme(Dil.T("geri_al"), "cizimGeriAl", (_, _) => {
                GeriAl();
            }, 80d));
            // The undo stack is emptied as well, and with no strokes left GonderAsync sends null.
            arac.Children.Add(Dugme(Dil.T("temizle"), "cizimTemizle", async (_, _) => {
                _ink.Strokes.Clear();
                _geri.Clear();
                await GonderAsync();
            }, 90d));
            arac.Children.Add(Dugme(Dil.T("ayarlar_girdi"), "cizimGirdiAyar", (_, _) => {
                girdiAyarlari();
            }, 140d));
            kok.Children.Add(arac);

            kok.Children.Add(new TextBlock {
                Text = Dil.T("cizim_ipucu"),
                Foreground = (Brush)Application.Current.FindResource("Text2"),
                Margin = new Thickness(0d, 0d, 0d, 6d)
            }.Also(t => DockPanel.SetDock(t, Dock.Top)));

            var tuval = new Viewbox { Stretch = Stretch.Uniform };
            // The fixed 1920x1080 grid, scaled by the Viewbox, keeps stroke coordinates in output
            // pixels, matching the bitmap size used in GonderAsync.
            tuval.Child = new Grid { Width = 1920d, Height = 1080d, Children = { _arka, _ink } };
            kok.Children.Add(new Border { Background = Brushes.Black, Child = tuval });
            Content = kok;

            _ink.DefaultDrawingAttributes = new DrawingAttributes {
                Color = Colors.Red,
                Width = 8d,
                Height = 8d,
                FitToCurve = true,
                StylusTip = StylusTip.Ellipse
            };
            _ink.StrokeCollected += async (_, e) => {
                _geri.Push(e.Stroke);
                await GonderAsync();
            };
            _ink.StrokeErased += async (_, _) => {
                await GonderAsync();
            };

            // In GPU mode the ink canvas leaves the preview grid and moves to its own
            // Fill-stretched 1920x1080 overlay, and the constructor returns before any preview
            // source is created.
            if (m.GpuOnizlemeEtkin) {
                var izgara = (Grid)tuval.Child;
                var sunum = new GpuOnizlemeHost(m.OnizlemeAdiPgm);
                izgara.Children.Remove(_ink);
                izgara.Children.Add(sunum);
                _ink.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
                var katman = new Viewbox { Stretch = Stretch.Fill };
                katman.Child = new Grid { Width = 1920d, Height = 1080d, Children = { _ink } };
                var ust = new OnizlemeUstKatmani(izgara, katman, true);
                // The overlay is requested only once the window has loaded.
                Loaded += (_, _) => {
                    ust.Istenen = true;
                };
                Closed += (_, _) => {
                    ust.Close();
                    sunum.Dispose();
                };
                return;
            }

            _kaynak = new OnizlemeKaynagi(m.OnizlemeAdiPgm);
            _kaynak.BitmapDegisti += () => {
                _arka.Source = _kaynak.Bitmap;
            };
            Closed += (_, _) => {
                _kaynak?.Dispose();
            };
        }

        /// <summary>
        /// Pops entries until it finds one still on the canvas. With A, B, C pushed and C erased,
        /// one undo discards C and removes B. The drawing is sent again even when the stack runs
        /// out and nothing is removed.
        /// </summary>
        private async void GeriAl() {
            while (_geri.Count > 0) {
                Stroke cizgi = _geri.Pop();
                if (_ink.Strokes.Contains(cizgi)) {
                    _ink.Strokes.Remove(cizgi);
                    break;
                }
            }
            await GonderAsync();
        }

        /// <summary>
        /// An empty canvas sends null. Otherwise all strokes are drawn into a visual, rendered at
        /// output size and written as a PNG under the data root's "cizim" folder before its path is
        /// sent.
        /// </summary>
        private async Task GonderAsync() {
            if (_ink.Strokes.Count == 0) {
                await _m.CizimGuncelleAsync(_g, null);
                return;
            }
            string klasor = Path.Combine(Ayarlar.VeriKoku, "cizim");
            Directory.CreateDirectory(klasor);
            // The name combines the input key in its N format with the alternating 0 or 1 suffix.
            string dosya = Path.Combine(klasor, $"{_g.Anahtar:N}-{_sira++ % 2}.png");

            var gorsel = new DrawingVisual();
            using (DrawingContext dc = gorsel.RenderOpen()) {
                _ink.Strokes.Draw(dc);
            }
            // At 96 DPI one unit equals one pixel, and the premultiplied alpha format leaves areas
            // without ink transparent.
            var bitmap = new RenderTargetBitmap(1920, 1080, 96d, 96d, PixelFormats.Pbgra32);
            bitmap.Render(gorsel);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            try {
                using (FileStream akis = File.Create(dosya)) {
                    encoder.Save(akis);
                }
            } catch {
                return;
            }
            await _m.CizimGuncelleAsync(_g, dosya);
        }
    }

    internal static class NesneUzantilari {
        /// <summary>
        /// Runs the action on the object and returns that same object, so a property can be set
        /// inside an Add call expression.
        /// </summary>
        public static T Also<T>(this T o, Action<T> a) {
            a(o);
            return o;
        }
    }
}
