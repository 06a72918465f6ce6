/*
 * Lays out three stacked children: a top strip, a video box kept at the Oran aspect ratio, and a
 * bottom strip. Measuring gives the two strips the full width and unbounded height, so their
 * heights are known first. The height left over then bounds the video box through Hesapla.
 * Arranging repeats that calculation and centres all three children horizontally at the video
 * width. With fewer than three children nothing is measured or arranged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CynoBex.Views;

// Önizleme alanı en-boy oranı korumalı yerleşim:
//  [0] üst şerit — video karesiyle aynı genişlikte
//  [1] video karesi (Oran ile; varsayılan 16:9)
//  [2] alt şerit — video karesiyle aynı genişlikte
// Üç öğe yatayda ortalanır.
public sealed class OnizlemeYerlesimi : Panel
{
    // ── ETKİN EN-BOY ORANI ──
    public double Oran { get; set; } = 320.0 / 180;

    /// <summary>
    /// Takes the available width and the height left after the strips, then shrinks the width if
    /// the ratio would overflow that height; e.g. 800x500 with strips 30 and 40 gives 430 height,
    /// 800/1.778 = 450 &gt; 430, so width becomes 764 and height floor(429.75) = 429.
    /// </summary>
    private (double Genislik, double VideoY) Hesapla(Size s, double ust, double alt)
    {
        // Unbounded width falls back to 640; unbounded height uses the ratio height, so the shrink
        // below never applies.
        double g = double.IsInfinity(s.Width) ? 640 : s.Width;
        double yukseklik = double.IsInfinity(s.Height) ? g / Oran
            : Math.Max(0, s.Height - ust - alt);
        if ((g / Oran) > yukseklik)
            g = yukseklik * Oran;
        return (Math.Floor(g), Math.Floor(g / Oran));
    }

    protected override Size MeasureOverride(Size s)
    {
        if (InternalChildren.Count < 3)
            return new Size(0, 0);
        // The strips are measured before Hesapla because their desired heights feed it.
        InternalChildren[0].Measure(new Size(s.Width, double.PositiveInfinity));
        InternalChildren[2].Measure(new Size(s.Width, double.PositiveInfinity));
        double ust = InternalChildren[0].DesiredSize.Height;
        double alt = InternalChildren[2].DesiredSize.Height;
        var (g, vy) = Hesapla(s, ust, alt);
        InternalChildren[1].Measure(new Size(g, vy));
        // Sonsuz yönde sonsuz değil, hesaplanan boyut döndürülür.
        return new Size(double.IsInfinity(s.Width) ? g : s.Width,
            double.IsInfinity(s.Height) ? ust + vy + alt : s.Height);
    }

    protected override Size ArrangeOverride(Size s)
    {
        if (InternalChildren.Count < 3) return s;
        double ust = InternalChildren[0].DesiredSize.Height;
        double alt = InternalChildren[2].DesiredSize.Height;
        var (g, vy) = Hesapla(s, ust, alt);
        // Whole-pixel offset that centres the video column in the panel.
        double x = Math.Floor((s.Width - g) / 2);
        InternalChildren[0].Arrange(new Rect(x, 0, g, ust));
        InternalChildren[1].Arrange(new Rect(x, ust, g, vy));
        InternalChildren[2].Arrange(new Rect(x, ust + vy, g, alt));
        return s;
    }
}
