/*
 * Builds waveform, RGB parade and vectorscope images from a premultiplied BGRA WriteableBitmap by
 * sampling a grid of its pixels into hit-count arrays, then turning the counts into brightness in
 * Bgr32 bitmaps. Count arrays, pixel buffers and output bitmaps are allocated once per instance
 * and reused, so each call returns the same bitmap objects with new contents. The vectorscope
 * background is computed once and shared by all instances.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CynoBex.Views;

/// <summary>
/// Dalga biçimi, parade ve vektörskop kapsamlarını BGRA (önceden çarpılmış alfa)
/// bir WriteableBitmap'ten üretir.
/// </summary>
public sealed class KapsamCizici
{
    WriteableBitmap? _wf, _vs;
    /// <summary>
    /// The waveform is 480 wide and 256 high, one row per 8-bit level; the vectorscope is 256
    /// square.
    /// </summary>
    const int W = 480, H = 256;
    int[]? _wr, _wg, _wb, _wfPiksel, _vsSayac, _vsPiksel;

    // Vektörskop arka plan iskeleti çözünürlüğe göre sabit — bir kere hesapla, sonra
    // her karede tüm pikselleri yeniden döngüleyip Math.Sqrt çağırmak yerine birikmiş
    // sayaçlarla birleştir.
    static int[]? _vsZemin;
    static int[] VsZemin => _vsZemin ??= VektorZemini();
    static int[] VektorZemini()
    {
        var z = new int[H * H];
        for (int i = 0; i < z.Length; i++)
        {
            double x = i % H - H / 2.0, y = i / H - H / 2.0;
            double r = Math.Sqrt(x * x + y * y);
            // Marks a ring of radius 112 and the two axes through the centre at level 60, which
            // Ciz merges with the counts through Math.Max.
            z[i] = Math.Abs(r - 112) < 0.7 || x == 0 || y == 0 ? 60 : 0;
        }
        return z;
    }

    public (ImageSource? ust, ImageSource? alt, bool vektor, bool ikisi) Ciz(WriteableBitmap? b, string kapsamTur, bool vektorYakin)
    {
        if (b is null || kapsamTur == "None") return (null, null, false, false);
        bool vektor = kapsamTur.StartsWith("Vectorscope");
        // Example: "Parade" turns on only the waveform, a name starting with "Vectorscope" only
        // the vectorscope, and one starting with "Vectorscope" that also contains "Waveform" turns
        // on both.
        bool dalga = !kapsamTur.StartsWith("Vectorscope") || kapsamTur.Contains("Waveform");
        bool parad = kapsamTur.StartsWith("Parade"), luma = kapsamTur.Contains("Waveform Y");
        _wr ??= new int[W * H]; _wg ??= new int[W * H]; _wb ??= new int[W * H]; _vsSayac ??= new int[H * H];
        if (dalga) { Array.Clear(_wr); Array.Clear(_wg); Array.Clear(_wb); }
        if (vektor) Array.Clear(_vsSayac);
        b.Lock();
        try
        {
            // Keeps about 135 rows, e.g. every 8th row of 1080; columns map 480 samples across the
            // width, e.g. every 4th column of 1920.
            int satirAdimi = Math.Max(1, b.PixelHeight / 135);
            for (int y = 0; y < b.PixelHeight; y += satirAdimi)
                for (int x = 0; x < W; x++)
                {
                    int kx = Math.Min(b.PixelWidth - 1, x * b.PixelWidth / W);
                    unsafe
                    {
                        // BGRA, önceden çarpılmış alfa: kanallar alfaya bölünerek çözülür.
                        var p = (byte*)(b.BackBuffer + (nint)((long)y * b.BackBufferStride)) + kx * 4;
                        double o = p[3] / 255.0;
                        // Fully transparent pixels are skipped, which also avoids dividing by zero
                        // alpha.
                        if (o <= 0) continue;
                        int R = Math.Min(255, (int)(p[2] / o)), G = Math.Min(255, (int)(p[1] / o)), B = Math.Min(255, (int)(p[0] / o));
                        if (dalga)
                        {
                            if (parad)
                            {
                                // Parade squeezes each channel into 160 columns, red starting at
                                // 0, green at 160 and blue at 320.
                                int seg = x / 3;
                                // The row is 255 minus the value, so brighter values sit higher.
                                _wr[(255 - R) * W + seg]++;
                                _wg[(255 - G) * W + 160 + seg]++;
                                _wb[(255 - B) * W + 320 + seg]++;
                            }
                            else if (luma)
                            {
                                int yu = (int)(0.2126 * R + 0.7152 * G + 0.0722 * B);
                                // Luma mode fills only the green array; the drawing step copies it
                                // into red and blue to show grey.
                                _wg[(255 - yu) * W + x]++;
                            }
                            else
                            {
                                _wr[(255 - R) * W + x]++;
                                _wg[(255 - G) * W + x]++;
                                _wb[(255 - B) * W + x]++;
                            }
                        }
                        if (vektor)
                        {
                            double yli = 0.2126 * R + 0.7152 * G + 0.0722 * B;
                            // BT.709 colour-difference scaling centred at 128; vektorYakin doubles
                            // the spread, and points falling outside the square are dropped.
                            double cb = (B - yli) / 1.8556, cr = (R - yli) / 1.5748;
                            double sc = vektorYakin ? 2 : 1;
                            int px = (int)(H / 2.0 + cb * sc), py = (int)(H / 2.0 - cr * sc);
                            if (px >= 0 && px < H && py < H && py >= 0) _vsSayac[py * H + px]++;
                        }
                    }
                }
        }
        finally
        {
            b.Unlock();
        }
        if (dalga)
        {
            _wf ??= new WriteableBitmap(W, H, 96, 96, PixelFormats.Bgr32, null);
            _wfPiksel ??= new int[W * H];
            int[] o = _wfPiksel;
            for (int i = 0; i < o.Length; i++)
            {
                // Each hit adds 40 brightness, so 7 hits in one cell saturate at 255.
                int r = Math.Min(255, _wr![i] * 40), g = Math.Min(255, _wg![i] * 40), bb = Math.Min(255, _wb![i] * 40);
                if (luma && !parad) r = bb = g;
                // Column 0 and rows 0, 64, 128 and 192 get at least 40 to draw a grid.
                if (i % W == 0 || i / W % 64 == 0) { r = Math.Max(r, 40); g = Math.Max(g, 40); bb = Math.Max(bb, 40); }
                o[i] = (r << 16) | (g << 8) | bb;
            }
            _wf.WritePixels(new Int32Rect(0, 0, W, H), o, W * 4, 0);
        }
        if (vektor)
        {
            _vs ??= new WriteableBitmap(H, H, 96, 96, PixelFormats.Bgr32, null);
            _vsPiksel ??= new int[H * H];
            int[] o = _vsPiksel;
            var vsZemin = VsZemin;
            for (int px = 0; px < _vsSayac!.Length; px++)
            {
                // Each hit adds 60, so 5 hits saturate.
                int v = Math.Min(255, _vsSayac[px] * 60);
                int z = vsZemin[px];
                o[px] = (Math.Max(v, z) << 16) | (Math.Max(v, z) << 8) | Math.Max(v, z);
            }
            _vs.WritePixels(new Int32Rect(0, 0, H, H), o, H * 4, 0);
        }
        bool ikisi = vektor && dalga;
        // The first image is the vectorscope when it is on and otherwise the waveform; the second
        // is the waveform only when both are shown.
        return (vektor ? _vs : _wf, ikisi ? _wf : null, vektor, ikisi);
    }
}
