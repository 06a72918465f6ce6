/*
 * Event handlers for the input settings window's chroma key and colour correction controls. Each
 * handler writes one value into the shared settings object R and then re-applies the settings with
 * UygulaAsync(false). The slider and preset contexts hold delegates or a number, so one handler
 * type can serve many controls. The colour correction context builds slider rows, refreshes its
 * controls from R, and loads or saves Lift, Gamma, Gain, Hue and Saturation as a JSON array of
 * arrays. Where several values change at once, RenkDoldur runs before re-applying so that the
 * controls show what R holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CynoBex.Core;
using Microsoft.Win32;

namespace CynoBex.Views;

public partial class GirdiAyarWindow : Window
{
    private sealed partial class hz
    {
        /// <summary>Seçilen rengi anahtar rengi yapar ve chroma'yı açar.</summary>
        internal async void AnahtarRengiSec(Color c)
        {
            // Formats the colour as "#RRGGBB" with two upper-case hex digits per channel and drops
            // alpha. For example, R=255, G=0, B=16 gives "#FF0010".
            cre.R.AnahtarRengi = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            // Picking a key colour also turns chroma keying on.
            cre.R.ChromaAcik = true;
            cre.RenkDoldur();
            await cre.UygulaAsync(false);
        }

        internal async Task FiltreAcikDegistiAsync()
        {
            // An indeterminate (null) checkbox state counts as off.
            cre.R.ChromaFiltreAcik = fAcik.IsChecked.GetValueOrDefault();
            await cre.UygulaAsync(false);
        }

        internal async void FiltreDegisti(double v)
        {
            cre.R.ChromaFiltre = v;
            await cre.UygulaAsync(false);
        }

        internal async Task AntiAliasDegistiAsync()
        {
            cre.R.AntiAlias = aaAcik.IsChecked.GetValueOrDefault();
            await cre.UygulaAsync(false);
        }

        internal async void AntiAliasSeviyeDegisti(object a, SelectionChangedEventArgs b)
        {
            // Returns early while _konumYukleniyor is set, so filling the list from settings does
            // not write back. An index of -1 means nothing is selected.
            if (cre._konumYukleniyor || aaSev.SelectedIndex < 0)
            {
                return;
            }
            // Maps the selection by position: 0 gives "Low", 1 gives "Medium" and 2 gives "High".
            // An index of 3 or more throws IndexOutOfRangeException.
            cre.R.AntiAliasSeviye = new string[] { "Low", "Medium", "High" }[aaSev.SelectedIndex];
            await cre.UygulaAsync(false);
        }

        internal async void AnahtarSifirla(object a, RoutedEventArgs b)
        {
            // RenkDoldur runs after the reset so the controls show the restored values before they
            // are applied.
            cre.R.AnahtarSifirla();
            cre.RenkDoldur();
            await cre.UygulaAsync(false);
        }
    }

    /// <summary>
    /// Binds one slider: ver writes its value into the settings, al reads that value back, and k is
    /// the value box refreshed from it.
    /// </summary>
    private sealed class CubukBaglami
    {
        public Action<double> ver;
        public VKaydirici k;
        public Func<double> al;
        public GirdiAyarWindow.hz ust;

        internal async void Degisti(double v)
        {
            ver(v);
            await ust.cre.UygulaAsync(false);
        }

        internal void KutuyuYenile()
        {
            // Pulls the current settings value into the box so it matches after changes made
            // elsewhere.
            k.Deger = al();
        }
    }

    /// <summary>
    /// Ties one preset button to its number n, so the same click handler serves every preset
    /// button.
    /// </summary>
    private sealed class HazirBaglami
    {
        public int n;
        public GirdiAyarWindow.hz ust;

        internal async void Tiklandi(object a, RoutedEventArgs b)
        {
            await ust.cre.AnahtarHazirAsync(n);
        }
    }

    private sealed partial class ie
    {
        public GirdiAyarWindow pencere;
        public ToggleButton on;
        public StackPanel alt;
        public Button gorunum;
        /// <summary>
        /// Refresh actions that Yenile runs after it updates the toggle and display labels.
        /// </summary>
        public List<Action> tekerlekler;
        public Button hazir;

        internal void CcAc()
        {
            // Only switches colour correction on, never off. The toggle is touched only when the
            // state actually changes.
            if (!pencere.R.CcAcik)
            {
                pencere.R.CcAcik = true;
                on.IsChecked = true;
            }
        }

        internal double[] Lift()
        {
            return pencere.R.CcLift;
        }

        internal double[] Gamma()
        {
            return pencere.R.CcGamma;
        }

        internal double[] Gain()
        {
            return pencere.R.CcGain;
        }

        /// <summary>
        /// Appends a label, a slider from -1 to 1, a value box and a reset button to alt. The ik
        /// context carries al and ver, and its refresh is registered in _renkDoldurucular so
        /// RenkDoldur updates this row. For example, ad "Hue" gives the ids "ccHue", "ccHueDeger"
        /// and "ccHueReset".
        /// </summary>
        internal void KaydiriciEkle(string ad, Func<double> al, Action<double> ver)
        {
            GirdiAyarWindow.ik a = new GirdiAyarWindow.ik();
            a.cuf = this;
            a.ver = ver;
            a.al = al;
            alt.Children.Add(new TextBlock
            {
                Text = GirdiAyarWindow.Y(ad),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Width = 36,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            });
            a.c = new YatayCubuk
            {
                Width = 110,
                Min = -1.0,
                Max = 1.0
            };
            AutomationProperties.SetAutomationId(a.c, "cc" + ad);
            a.k = VmixDugme.KoyuKutu(44.0);
            a.k.Margin = new Thickness(2, 0, 2, 0);
            AutomationProperties.SetAutomationId(a.k, "cc" + ad + "Deger");
            Button button = VmixDugme.Sifirla("cc" + ad + "Reset", a.cug);
            a.c.Degisti += a.cuh;
            a.k.KeyDown += a.cuj;
            a.k.LostKeyboardFocus += a.cuk;
            pencere._renkDoldurucular.Add(a.cul);
            alt.Children.Add(a.c);
            alt.Children.Add(a.k);
            alt.Children.Add(button);
        }

        internal double HueAl()
        {
            return pencere.R.CcHue;
        }

        internal void HueVer(double v)
        {
            pencere.R.CcHue = v;
        }

        internal double SaturationAl()
        {
            return pencere.R.CcSaturation;
        }

        internal void SaturationVer(double v)
        {
            pencere.R.CcSaturation = v;
        }

        internal void Yenile()
        {
            on.IsChecked = pencere.R.CcAcik;
            on.Content = GirdiAyarWindow.Y(pencere.R.CcAcik ? "ON" : "OFF");
            gorunum.Content = GirdiAyarWindow.Y("Display") + ": " + GirdiAyarWindow.Y(pencere.R.CcCubuk ? "Colour Bars" : "Colour Wheels");
            foreach (Action h in tekerlekler)
            {
                h();
            }
        }

        internal void GorunumDegistir(object a, RoutedEventArgs b)
        {
            // Flips between colour bars and colour wheels, then Yenile relabels the button and
            // redraws.
            pencere.R.CcCubuk = !pencere.R.CcCubuk;
            Yenile();
        }

        internal void HazirMenuAc(object a, RoutedEventArgs b)
        {
            GirdiAyarWindow.il menu = default;
            menu.m = new ContextMenu
            {
                PlacementTarget = hazir,
                Placement = PlacementMode.Bottom
            };
            GirdiAyarWindow.azr(Dil.T("ac"), "ccHazirAc", HazirAcAsync, ref menu);
            GirdiAyarWindow.azr(Dil.T("kaydet"), "ccHazirKaydet", HazirKaydetAsync, ref menu);
            GirdiAyarWindow.azr(Dil.T("temizle"), "ccHazirTemizle", cto, ref menu);
            menu.m.Items.Add(new Separator());
            GirdiAyarWindow.azr("Reset", "ccHazirReset", ctp, ref menu);
            // The menu opens below the preset button.
            menu.m.IsOpen = true;
        }

        internal async Task HazirAcAsync()
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "Colour Correction (*.ikracc)|*.ikracc|*.*|*.*"
            };
            if (!dlg.ShowDialog(pencere).GetValueOrDefault())
            {
                return;
            }
            try
            {
                // Expects [Lift, Gamma, Gain, [Hue, Saturation]]. Values are assigned in order, so
                // if a later element is missing, the earlier ones are already replaced before the
                // catch reports the error.
                double[][] e = JsonSerializer.Deserialize<double[][]>(File.ReadAllText(dlg.FileName));
                pencere.R.CcLift = e[0];
                pencere.R.CcGamma = e[1];
                pencere.R.CcGain = e[2];
                pencere.R.CcHue = e[3][0];
                pencere.R.CcSaturation = e[3][1];
            }
            catch (Exception ex)
            {
                pencere._m.HataBildir(ex.Message);
                return;
            }
            // Reached only after a successful load.
            pencere.RenkDoldur();
            await pencere.UygulaAsync(false);
        }

        internal async Task HazirKaydetAsync()
        {
            SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "Colour Correction (*.ikracc)|*.ikracc",
                FileName = pencere._g.Baslik + ".ikracc"
            };
            if (!dlg.ShowDialog(pencere).GetValueOrDefault())
            {
                return;
            }
            // Writes the same layout that HazirAcAsync reads back. Write errors are not caught
            // here and reach the caller.
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(new double[][]
            {
                pencere.R.CcLift,
                pencere.R.CcGamma,
                pencere.R.CcGain,
                new double[] { pencere.R.CcHue, pencere.R.CcSaturation }
            }));
            await Task.CompletedTask;
        }
    }
}
