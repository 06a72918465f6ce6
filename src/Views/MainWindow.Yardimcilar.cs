/*
 * Helpers for the main window: a shared MIDI input, cached indicator brushes, a 1×1 transparent
 * bitmap, fixed lists of transition names and durations, and menu builders for adding inputs. Menu
 * items add an input either from recently used paths or from a file dialog, then record the path
 * as recent. Adding runs asynchronously and reports failure in the status text. The transition
 * meter is stretched to reach the T-bar's bottom edge, either directly or after layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

public partial class MainWindow : Window
{
    /// <summary>MIDI kontrol girdisi.</summary>
    public static MidiGirisi Midi { get; } = new MidiGirisi();

    static readonly System.Windows.Media.Brush GostergeKapali = Dondur(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(68, 72, 76)));
    static readonly Dictionary<string, System.Windows.Media.Brush> _gostergeFircalari = new();
    /// <summary>
    /// Four zero bytes make one Bgra32 pixel with zero alpha, so the image is fully transparent;
    /// the stride of 4 is one pixel times four bytes.
    /// </summary>
    static readonly System.Windows.Media.Imaging.BitmapSource Seffaf = System.Windows.Media.Imaging.BitmapSource.Create(1, 1, 96, 96,
        System.Windows.Media.PixelFormats.Bgra32, null, new byte[4], 4);
    /// <summary>
    /// True only when the variable is exactly "1"; an unset variable or any other value leaves it
    /// false.
    /// </summary>
    static readonly bool KonumIzle = Environment.GetEnvironmentVariable("SELVABEX_KONUM_IZLE") == "1";

    public static readonly string[] Efektler =
        {"Fade", "Merge", "Wipe", "Slide", "Zoom", "CubeZoom", "Fly", "CrossZoom", "FlyRotate", "Cube",
         "BarnDoor", "RollerDoor", "AlphaFade", "WipeReverse", "SlideReverse", "VerticalWipe",
         "VerticalWipeReverse", "VerticalSlide", "VerticalSlideReverse",
         "Stinger1","Stinger2","Stinger3","Stinger4","Stinger5","Stinger6","Stinger7","Stinger8",
         "Cut"};
    public static readonly int[] Sureler = { 250, 500, 750, 1000, 1500, 2000, 3000 };

    /// <summary>
    /// Middle button maps to 1 and every other button maps to 0.
    /// </summary>
    internal static int TarayiciDugmesi(System.Windows.Input.MouseButton b) => b == System.Windows.Input.MouseButton.Middle ? 1 : 0;

    async void TurEkle(GirdiTuru t, string k, string? ad = null)
    {
        // The caller does not wait for this, and a null result shows a warning with the input
        // type.
        if (await _m.GirdiEkleAsync(t, k, ad) == null)
            DurumMesaj.Text = "⚠ " + t;
    }

    string? DosyaSec(string filtre)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = filtre };
        // ShowDialog returns bool?, so only true counts; cancel or close gives null.
        return dlg.ShowDialog(this) == true ? dlg.FileName : null;
    }

    MenuItem DosyaliOge(string dil, string anahtar, GirdiTuru tur, Func<string?> sec)
    {
        var m = new MenuItem { Header = Dil.T(dil) };
        // Paths that no longer exist are skipped, and at most eight are shown.
        foreach (var son in GirdiEkleWindow.SonKullanilanlar(anahtar)
                     .Where(x => File.Exists(x) || Directory.Exists(x)).Take(8))
            m.Items.Add(Oge(Path.GetFileName(son.TrimEnd('\\', '/')), () =>
            {
                TurEkle(tur, son);
                GirdiEkleWindow.SonaEkle(anahtar, son);
            }));
        // The separator appears only when there are recent entries.
        if (m.Items.Count > 0) m.Items.Add(new Separator());
        m.Items.Add(Oge(Dil.T("gozat") + "…", () =>
        {
            var y = sec();
            if (y != null) { TurEkle(tur, y); GirdiEkleWindow.SonaEkle(anahtar, y); }
        }));
        return m;
    }

    // ============ GEÇİŞ METRESİ ==============================

    internal static bool GercekCikis(string t) => t != "None" && !t.Contains("Preview");

    // Ölçer T-bar'ın alt kenarına kadar uzanır.
    void GecisMetreYuksekligiAyarla()
    {
        if (Tbar.IsVisible && GecisMetre.Parent is System.Windows.UIElement p)
        {
            // The T-bar's bottom edge is mapped into the parent's coordinates. A bottom at 300
            // gives a height of 298, with 40 as the minimum.
            var alt = Tbar.TranslatePoint(new System.Windows.Point(0, Tbar.ActualHeight), p).Y;
            GecisMetre.Height = Math.Max(40, alt - 2);
        }
        else GecisMetre.Height = double.NaN;
    }

    /// <summary>
    /// Loaded priority runs this after layout, so the positions it reads are current.
    /// </summary>
    void GecisMetreYuksekligiSonraAyarla() => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, GecisMetreYuksekligiAyarla);

    sealed record YenidenBaslatBilgisi(string Proje, string SonPreset, bool Degismisti, bool OtoAltyazi = false);
}
