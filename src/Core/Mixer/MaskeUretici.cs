/*
 * Draws a rounded rectangle given in 0..1 coordinates onto a 1920x1080 PNG, either as a white
 * filled mask or, when thickness is positive, as a larger filled shape in the chosen colour;
 * pixels outside the shape are not painted. The file name is a hash of the rectangle, radius,
 * thickness and colour string, and an existing file is returned without drawing.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CynoBex.Core.Mixer;

/// <summary>
///     Yayın çözünürlüğünde (1920x1080) yuvarlak köşeli dikdörtgen maske ya da renkli çerçeve
///     PNG'si üretir. Dikdörtgen normalize (0..1) koordinatlarla verilir. Dosyalar önbelleğe
///     yazılır.
/// </summary>
public static class MaskeUretici
{
    private const int G = 1920;
    private const int Y = 1080;

    public static string Dikdortgen(Rect r, double yaricap, double kalinlik, string renk)
    {
        // Numbers keep at most four decimals, and the colour string is appended with no separator.
        var anahtar = string.Join(";", new[] { r.X, r.Y, r.Width, r.Height, yaricap, kalinlik }
            .Select(x => x.ToString("0.####", CultureInfo.InvariantCulture))) + renk;
        var dizin = Path.Combine(Ayarlar.VeriKoku, "maske-onbellek");
        var yol = Path.Combine(dizin, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(anahtar)))[..16] +
                                      ".png");
        if (File.Exists(yol))
        {
            return yol;
        }

        Directory.CreateDirectory(dizin);
        // Normalized coordinates to pixels, e.g. X 0.25 becomes 480 and height 0.5 becomes 540.
        var d = new Rect(r.X * G, r.Y * Y, r.Width * G, r.Height * Y);
        Color color;
        try
        {
            color = (Color)ColorConverter.ConvertFromString(renk);
        }
        catch
        {
            // A colour string that can't be parsed falls back to white.
            color = Colors.White;
        }

        var gorsel = new DrawingVisual();
        using (var dc = gorsel.RenderOpen())
        {
            if (kalinlik > 0)
            {
                // Çerçeve: kalınlık kadar büyütülmüş dış dikdörtgen, seçilen renkle.
                var dis = new Rect(d.X - kalinlik, d.Y - kalinlik, d.Width + 2 * kalinlik, d.Height + 2 * kalinlik);
                // The corner radius grows by the thickness, keeping the outer corners concentric
                // with the inner rectangle's.
                dc.DrawRoundedRectangle(new SolidColorBrush(color), null, dis, yaricap + kalinlik, yaricap + kalinlik);
            }
            else
            {
                dc.DrawRoundedRectangle(Brushes.White, null, d, yaricap, yaricap);
            }
        }

        // At 96 DPI one device-independent unit equals one pixel, so the pixel coordinates above
        // land as computed.
        var rtb = new RenderTargetBitmap(G, Y, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(gorsel);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using (var fs = File.Create(yol))
        {
            enc.Save(fs);
        }

        return yol;
    }
}
