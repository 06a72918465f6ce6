/*
 * Dialog that edits the settings of overlay channels 1–8 held by the mixer engine. Choosing a
 * number first writes the fields of the overlay being shown back into it through Sakla, then loads
 * the chosen overlay into the controls. Tamam writes the current overlay and persists the engine
 * settings. The _yukleniyor flag holds back preview redraws while many controls change at once. A
 * box on a canvas shows zoom and pan as fractions of its area and can be dragged to pan or, with
 * Shift, to zoom.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>
/// Overlay ayarı — tam ekran ya da PiP. Her overlay için efekt, süre, saydamlık, zum, konum, döndürme,
/// kırpma (0–1) ve kenarlık. Ayarlar Tamam ile kaydedilir.
/// </summary>
public partial class OverlayAyarWindow : Window
{
    private readonly MixerMotoru _m;
    private OverlayKanali? _o;
    private bool _yukleniyor;

    public OverlayAyarWindow(MixerMotoru m, int n)
    {
        InitializeComponent();
        _m = m;
        Efekt.ItemsSource = MainWindow.Efektler;
        Numara.ItemsSource = Enumerable.Range(1, 8).ToList();
        Numara.SelectedItem = n;
    }

    /// <summary>
    /// Invariant culture with up to three decimals: 0.12345 gives "0.123" and 1 gives "1".
    /// </summary>
    private static string Bicimle(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static double Oku(string s, double vars = 0)
    {
        // The comma is replaced before parsing, so "0,25" reads as 0.25; text that still fails to
        // parse returns the given default.
        if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        return vars;
    }

    private void Numara_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _o is null on the first selection, so nothing is written back then.
        if (_o != null) Sakla();                       // öncekini yaz
        // Requires an overlay with the chosen number in Overlayler, because First throws when none
        // matches.
        _o = _m.Overlayler.First(x => x.Numara == (int)Numara.SelectedItem!);
        _yukleniyor = true;
        TurTam.IsChecked = !_o.Pip;
        TurPip.IsChecked = _o.Pip;
        Efekt.SelectedItem = _o.Efekt;
        EfektSure.Text = _o.EfektSureMs.ToString();
        Sure.Text = _o.SureMs.ToString();
        Alfa.Value = _o.Alfa;
        Zoom.Value = _o.PipZoom;
        ZoomX.Value = _o.PipZoomX;
        ZoomY.Value = _o.PipZoomY;
        PanX.Value = _o.PipX;
        PanY.Value = _o.PipY;
        Donme.Value = _o.Donme;
        KirpX1.Text = Bicimle(_o.KirpX1); KirpY1.Text = Bicimle(_o.KirpY1);
        KirpX2.Text = Bicimle(_o.KirpX2); KirpY2.Text = Bicimle(_o.KirpY2);
        Kenarlik.IsChecked = _o.Kenarlik;
        KenarRengi.Text = _o.KenarRengi;
        KenarKalinlik.Text = Bicimle(_o.KenarKalinlik);
        _yukleniyor = false;
        // A single redraw once all values are loaded.
        KutuCiz();
    }

    private void Sakla()
    {
        if (_o == null) return;
        _o.Pip = TurPip.IsChecked == true;
        // "Fade" is used when no effect is selected.
        _o.Efekt = Efekt.SelectedItem as string ?? "Fade";
        // Unparsable text leaves the stored value unchanged. Parsed values are clamped, here to
        // 0–60000 ms and on the next line to 0–3,600,000 ms, which is one hour.
        if (int.TryParse(EfektSure.Text, out int efektMs)) _o.EfektSureMs = Math.Clamp(efektMs, 0, 60000);
        if (int.TryParse(Sure.Text, out int sureMs)) _o.SureMs = Math.Clamp(sureMs, 0, 3_600_000);
        _o.Alfa = Alfa.Value;
        _o.PipZoom = Zoom.Value;
        _o.PipZoomX = ZoomX.Value;
        _o.PipZoomY = ZoomY.Value;
        _o.PipX = PanX.Value;
        _o.PipY = PanY.Value;
        _o.Donme = Donme.Value;
        // Unparsable crop text defaults to the full frame, 0 for the start edges and 1 for the end
        // edges, and every value is clamped into 0–1.
        _o.KirpX1 = Math.Clamp(Oku(KirpX1.Text, 0), 0, 1);
        _o.KirpY1 = Math.Clamp(Oku(KirpY1.Text, 0), 0, 1);
        _o.KirpX2 = Math.Clamp(Oku(KirpX2.Text, 1), 0, 1);
        _o.KirpY2 = Math.Clamp(Oku(KirpY2.Text, 1), 0, 1);
        _o.Kenarlik = Kenarlik.IsChecked == true;
        _o.KenarRengi = KenarRengi.Text.Trim();
        // Unparsable thickness becomes 4, and any value is clamped to 0–100.
        _o.KenarKalinlik = Math.Clamp(Oku(KenarKalinlik.Text, 4), 0, 100);
    }

    private void Tamam_Click(object sender, RoutedEventArgs e)
    {
        Sakla();
        // Sakla updates only the overlay object, so without this call the changes are not
        // persisted.
        _m.AyarlariKaydet();
        DialogResult = true;
    }

    private void Sifirla_Click(object sender, RoutedEventArgs e)
    {
        _yukleniyor = true;
        // Resets only geometry, alpha, crop and the border flag. Type, effect, durations, border
        // colour and thickness stay as they are, and nothing is stored until Tamam.
        Zoom.Value = 0.5; ZoomX.Value = 0; ZoomY.Value = 0;
        PanX.Value = 0.45; PanY.Value = 0.05; Donme.Value = 0; Alfa.Value = 255;
        KirpX1.Text = "0"; KirpY1.Text = "0"; KirpX2.Text = "1"; KirpY2.Text = "1";
        Kenarlik.IsChecked = false;
        _yukleniyor = false;
        KutuCiz();
    }

    private void KenarRenk_Click(object sender, RoutedEventArgs e)
    {
        var hex = RenkSeciciWindow.Sec(this, KenarRengi.Text);
        // A null result leaves the current colour text unchanged.
        if (hex != null) KenarRengi.Text = hex;
    }

    // ───── konum kutucuğu (0–1 oranları) ─────
    private double Zx => ZoomX.Value > 0 ? ZoomX.Value : Zoom.Value;
    /// <summary>
    /// A per-axis zoom of 0 falls back to the uniform Zoom value.
    /// </summary>
    private double Zy => ZoomY.Value > 0 ? ZoomY.Value : Zoom.Value;

    private void KutuCiz()
    {
        if (Kutu == null || KutuAlani == null) return;
        double w = KutuAlani.Width, h = KutuAlani.Height;
        // With Zoom 0.5, ZoomX 0 and an area 200 wide, the box is 100 wide; the 4-unit minimum
        // keeps it visible and grabbable.
        Kutu.Width = Math.Max(4, Zx * w);
        Kutu.Height = Math.Max(4, Zy * h);
        // Pan values place the box's top-left corner as a fraction of the area.
        Canvas.SetLeft(Kutu, PanX.Value * w);
        Canvas.SetTop(Kutu, PanY.Value * h);
    }
    private void Konum_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (!_yukleniyor) KutuCiz(); }

    /// <summary>
    /// Pan and zoom are captured when the drag starts, so each move is measured from that start and
    /// does not pile up deltas.
    /// </summary>
    private Point _bas; private double _px, _py, _z;
    private void Kutu_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _bas = e.GetPosition(KutuAlani); _px = PanX.Value; _py = PanY.Value; _z = Zoom.Value;
        Kutu.CaptureMouse(); e.Handled = true;
    }
    private void Kutu_MouseMove(object sender, MouseEventArgs e)
    {
        if (!Kutu.IsMouseCaptured) return;
        var p = e.GetPosition(KutuAlani);
        // The mouse offset is taken as a fraction of the area: 50 units right on a 200-wide area
        // gives dx 0.25, so PanX moves from 0.45 to 0.70, within the slider's limits.
        double dx = (p.X - _bas.X) / KutuAlani.Width;
        double dy = (p.Y - _bas.Y) / KutuAlani.Height;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            Zoom.Value = Math.Clamp(_z + dx, Zoom.Minimum, Zoom.Maximum); // Shift → zum
        else { PanX.Value = Math.Clamp(_px + dx, PanX.Minimum, PanX.Maximum); PanY.Value = Math.Clamp(_py + dy, PanY.Minimum, PanY.Maximum); }
        // Any drag, pan or zoom, switches the overlay type to PiP.
        TurPip.IsChecked = true;                                          // sürükleyince PiP olur
    }
    private void Kutu_MouseUp(object sender, MouseButtonEventArgs e) => Kutu.ReleaseMouseCapture();
}
