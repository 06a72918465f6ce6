/*
 * Binds the colour-correction controls (wheels, vertical channel bars, number boxes, horizontal
 * sliders and effect-list buttons) to arrays and values held by the window, then pushes each
 * change through UygulaAsync(false). Most edit paths follow one order: take an undo snapshot with
 * GeriAlKaydet, write into the array Dizi returns or through Ver, refresh the controls with Doldur
 * or RenkDoldur, then await the apply. Doldur reads back the array that was just written. The
 * Dolduruluyor flag makes Uygula return at once while Doldur is setting control values, so
 * refreshing cannot start another write. Handlers are async void so they can be wired to events
 * directly, and callers cannot await them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CynoBex.Core;
using CynoBex.Core.Mixer;
using CynoBex.Core.State;
using CynoBex.Editor;
using Shapes = System.Windows.Shapes;
using Media = System.Windows.Media;


namespace CynoBex.Views
{
    public partial class GirdiAyarWindow : Window
    {
        /// <summary>Renk sekmesinin ortak kapsamı: pencere, açık kutusu, geri alma kaydı.</summary>
        sealed partial class RenkKapsami
        {
            /// <summary>Lift ve Gamma sıfıra, Gain bire döner.</summary>
            internal async Task TekerlekleriSifirlaAsync()
            {
                // New double arrays start zero-filled, so every lift and gamma channel becomes 0,
                // while gain is set to 1 on all four channels.
                Pencere.R.CcLift = new double[4];
                Pencere.R.CcGamma = new double[4];
                Pencere.R.CcGain = new double[] { 1d, 1d, 1d, 1d };
                Pencere.RenkDoldur();
                await Pencere.UygulaAsync(false);
            }

            /// <summary>Tüm renk ayarları sıfırlanır, renk düzeltme açık kalır.</summary>
            internal async Task TumunuSifirlaAsync()
            {
                Pencere.R.RenkSifirla();
                // Set after RenkSifirla so colour correction ends up on whatever the reset left in
                // CcAcik.
                Pencere.R.CcAcik = true;
                Pencere.RenkDoldur();
                await Pencere.UygulaAsync(false);
            }

            internal async void OtoDuzelt()
            {
                await Pencere.TemelOtoDuzeltAsync();
            }

            internal async Task AcikDegistiAsync()
            {
                // An indeterminate (null) checkbox state counts as off.
                Pencere.R.CcAcik = AcikKutusu.IsChecked.GetValueOrDefault();
                EtkinlikGuncelle();
                await Pencere.UygulaAsync(false);
            }
        }

        /// <summary>Bir renk tekerleğinin değer dizisi, nötr noktası ve ölçeği.</summary>
        sealed class TekerlekKapsami
        {
            /// <summary>
            /// Notr is the value Sifirla writes and the centre of the ±1 clamp used below; for
            /// example, with Notr 1 channels are held within 0..2.
            /// </summary>
            public Func<double[]> Dizi = null!;
            public double Notr;
            public double Olcek;
            public RenkKapsami Renk = null!;

            /// <summary>Dört kanal da nötre döner.</summary>
            internal async void Sifirla()
            {
                double[] d = Dizi();
                // All four entries are reset, including index 3, where Uygula stores brightness.
                for (int i = 0; i < 4; i++)
                    d[i] = Notr;
                Renk.Pencere.RenkDoldur();
                await Renk.Pencere.UygulaAsync(false);
            }
        }

        /// <summary>Tekerlek, parlaklık çubuğu, kanal çubukları ve sayı kutuları.</summary>
        sealed class TekerlekArayuzu
        {
            public TextBox[] Kutular = null!;
            public bool Dolduruluyor;
            public RenkTekerlegi Tekerlek = null!;
            public DikeyCubuk Parlak = null!;
            public DikeyCubuk[] Cubuklar = null!;
            public StackPanel TekerlekGrubu = null!;
            public StackPanel CubukGrubu = null!;
            public TekerlekKapsami Kaynak = null!;

            /// <summary>Arayüz diziden yeniden doldurulur.</summary>
            internal void Doldur()
            {
                Dolduruluyor = true;
                double[] d = Kaynak.Dizi();
                // The wheel point comes from the first three channels' offsets from neutral, so a
                // neutral array gives Noktaya(0, 0, 0, Olcek).
                Tekerlek.Nokta = RenkTekerlegi.Noktaya(d[0] - Kaynak.Notr, d[1] - Kaynak.Notr, d[2] - Kaynak.Notr, Kaynak.Olcek);
                // Brightness shown is the mean of the three channels, for example 0.1, 0.2 and 0.3
                // give 0.2; index 3 is not read here.
                Parlak.Deger = (d[0] + d[1] + d[2]) / 3d;
                for (int i = 0; i < 3; i++)
                {
                    // For example, 0.12345 shows as "0.123" and 1 shows as "1"; the invariant
                    // culture keeps the dot separator.
                    Kutular[i].Text = d[i].ToString("0.###", CultureInfo.InvariantCulture);
                    Cubuklar[i].Deger = d[i];
                }
                Dolduruluyor = false;
            }

            /// <summary>Tekerlek kayması parlaklığa eklenir, nötr ±1 aralığında tutulur.</summary>
            internal async void Uygula()
            {
                // Skips change events raised while Doldur is writing to the controls.
                if (Dolduruluyor) return;
                double[] kayma = RenkTekerlegi.Kayma(Tekerlek.Nokta, Kaynak.Olcek);
                double parlaklik = Parlak.Deger;
                // The undo snapshot is taken before the array is written, so undo restores the
                // values from before the change.
                Kaynak.Renk.GeriAlKaydet();
                double[] d = Kaynak.Dizi();
                for (int i = 0; i < 3; i++)
                    d[i] = Math.Clamp(parlaklik + kayma[i], Kaynak.Notr - 1d, Kaynak.Notr + 1d);
                // Brightness is stored unclamped in the fourth entry.
                d[3] = parlaklik;
                // Redraws from the clamped values, so the wheel and brightness bar can move back
                // from where the user dragged them.
                Doldur();
                await Kaynak.Renk.Pencere.UygulaAsync(false);
            }

            /// <summary>
            /// The arguments are ignored; Uygula reads the current point and brightness from the
            /// controls.
            /// </summary>
            internal void NoktaDegisti(Point p) => Uygula();

            internal void ParlaklikDegisti(double v) => Uygula();

            /// <summary>Çubuk görünümü seçiliyse tekerlek gizlenir, değilse çubuklar.</summary>
            internal void GorunumGuncelle()
            {
                bool cubuk = Kaynak.Renk.Pencere.R.CcCubuk;
                TekerlekGrubu.Visibility = cubuk ? Visibility.Collapsed : Visibility.Visible;
                CubukGrubu.Visibility = cubuk ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>Tek bir kanal çubuğu.</summary>
        sealed class CubukKanali
        {
            public int K;
            public TekerlekArayuzu Arayuz = null!;

            internal async void CubukDegisti(double v)
            {
                // The snapshot is taken before channel K is overwritten, so undo restores the
                // earlier value.
                Arayuz.Kaynak.Renk.GeriAlKaydet();
                Arayuz.Kaynak.Dizi()[K] = v;
                Arayuz.Doldur();
                await Arayuz.Kaynak.Renk.Pencere.UygulaAsync(false);
            }
        }

        /// <summary>Tek bir kanal sayı kutusu.</summary>
        sealed class KutuKanali
        {
            public int K;
            public TekerlekArayuzu Arayuz = null!;

            internal async void KutuUygula()
            {
                // Replacing commas lets "0,5" parse as 0.5; Float style also accepts exponents
                // like "1e-1". Unparsable text is overwritten from the array.
                if (!double.TryParse(Arayuz.Kutular[K].Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double deger))
                {
                    Arayuz.Doldur();
                    return;
                }
                // Example with Notr 1: typing 2.7 stores 2.
                double d = Math.Clamp(deger, Arayuz.Kaynak.Notr - 1d, Arayuz.Kaynak.Notr + 1d);
                // An unchanged value adds no undo entry; pressing Enter and then leaving the box
                // runs KutuUygula twice, and the second run only refreshes.
                if (Math.Abs(d - Arayuz.Kaynak.Dizi()[K]) < 1e-09)
                {
                    Arayuz.Doldur();
                    return;
                }
                Arayuz.Kaynak.Renk.GeriAlKaydet();
                Arayuz.Kaynak.Dizi()[K] = d;
                Arayuz.Doldur();
                await Arayuz.Kaynak.Renk.Pencere.UygulaAsync(false);
            }

            internal void KutuTus(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Enter) KutuUygula();
            }

            internal void KutuOdakKaybetti(object sender, KeyboardFocusChangedEventArgs e) => KutuUygula();
        }

        /// <summary>±1 aralığında yatay kaydırıcı ve yanındaki sayı kutusu.</summary>
        sealed class KaydiriciKapsami
        {
            /// <summary>
            /// Unlike the wheel channels, this value is clamped to a fixed ±1 rather than around a
            /// neutral point.
            /// </summary>
            public Action<double> Ver = null!;
            public YatayCubuk Cubuk = null!;
            public TextBox Kutu = null!;
            public Func<double> Al = null!;
            public RenkKapsami Renk = null!;

            internal async void Sifirla()
            {
                Ver(0d);
                Cubuk.Deger = 0d;
                Kutu.Text = "0";
                await Renk.Pencere.UygulaAsync(false);
            }

            internal async void CubukDegisti(double v)
            {
                Renk.GeriAlKaydet();
                Ver(v);
                // Two decimals are shown, so 0.456 reads "0.46".
                Kutu.Text = v.ToString("0.##", CultureInfo.InvariantCulture);
                await Renk.Pencere.UygulaAsync(false);
            }

            internal async void KutuUygula()
            {
                // Applies only when the text parses and its clamped value differs from the current
                // one; "1.5" becomes 1.
                if (double.TryParse(Kutu.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                    && Math.Abs(Math.Clamp(d, -1d, 1d) - Al()) > 1e-09)
                {
                    Renk.GeriAlKaydet();
                    Ver(Math.Clamp(d, -1d, 1d));
                    await Renk.Pencere.UygulaAsync(false);
                }
                // Runs on every path, so invalid or out-of-range text is replaced by the stored
                // value.
                Renk.Pencere.RenkDoldur();
            }

            internal void KutuTus(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Enter) KutuUygula();
            }

            internal void KutuOdakKaybetti(object sender, KeyboardFocusChangedEventArgs e) => KutuUygula();

            internal void Yenile()
            {
                Cubuk.Deger = Al();
                Kutu.Text = Al().ToString("0.##", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Efekt listesi düğmeleri.</summary>
        sealed partial class EfektKapsami
        {
            public GirdiAyarWindow Pencere = null!;
            public Button Arti = null!;

            internal void SecimDegisti(object sender, SelectionChangedEventArgs e)
            {
                Pencere.EfektOzellikDoldur();
            }

            internal async void YukariTasi(object sender, RoutedEventArgs e)
            {
                // -1 is passed as the position offset for the selected effect.
                await Pencere.EfektTasiAsync(-1);
            }

            internal void ArtiTiklandi(object sender, RoutedEventArgs e)
            {
                Pencere.EfektMenusu(Arti);
            }

            /// <summary>İki düğmeyi birbirine bağlar.</summary>
            internal void EsleBagla(ToggleButton bu, ToggleButton diger)
            {
                // Only Bu's Checked and Unchecked events are subscribed, so linking two buttons
                // both ways takes two calls with the arguments swapped.
                var es = new DugmeEsi { Kapsam = this, Diger = diger, Bu = bu };
                es.Bu.Checked += es.Secildi;
                es.Bu.Unchecked += es.Kaldirildi;
            }
        }
    }
}
