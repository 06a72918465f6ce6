/*
 * Defines preset layer layouts, each a name plus a list of view positions built with the helper K.
 * A preset places as many layers as it has positions.
 */
using System.Windows;

namespace CynoBex.Core.Mixer;

/// <summary>Hazır katman yerleşimleri: her konum için zoom, pan ve döndürme değerleri.</summary>
public sealed class KatmanDuzeni
{
    /// <summary>
    /// Zoom z applies to both axes unless zx is given; the NaN default marks zx as absent. For
    /// example, K(0.5, -.5) gives zoom 0.5 on both axes at pan (-0.5, 0).
    /// </summary>
    private static Gorunum K(double z, double px = 0, double py = 0, double rx = 0, double ry = 0, double zx = double.NaN) =>
        new() { ZoomX = double.IsNaN(zx) ? z : zx, ZoomY = z, PanX = px, PanY = py, DondurmeX = rx, DondurmeY = ry };

    public string Ad { get; set; } = "";
    public List<Gorunum> Konumlar { get; set; } = [];

    /// <summary>
    /// "1 + 2" holds three positions: a 2/3-zoom tile panned to (-1/3, 1/3), and two 1/3-zoom tiles
    /// stacked at x 2/3 with y 1/3 and -1/3.
    /// </summary>
    public static readonly KatmanDuzeni[] Hazir =
    [
        new() { Ad = "1",         Konumlar = { K(1) } },
        new() { Ad = "1 | 2",     Konumlar = { K(0.5, -.5), K(0.5, .5) } },
        new() { Ad = "1  2",      Konumlar = { K(0.4, -.5), K(0.4, .5) } },
        new() { Ad = "1 / 2",     Konumlar = { K(0.5, 0, .5), K(0.5, 0, -.5) } },
        new() { Ad = "1 ◁▷ 2",    Konumlar = { K(0.5, -.5, ry: 35), K(0.5, .5, ry: -35) } },
        new() { Ad = "1 △▽ 2",    Konumlar = { K(0.5, 0, .5, rx: -35), K(0.5, 0, -.5, rx: 35) } },
        new() { Ad = "PIP ↘",     Konumlar = { K(0.3, .6, -.6) } },
        new() { Ad = "PIP ↗",     Konumlar = { K(0.3, .6, .6) } },
        new() { Ad = "2 x 2",     Konumlar = { K(0.5, -.5, .5), K(0.5, .5, .5), K(0.5, -.5, -.5), K(0.5, .5, -.5) } },
        new() { Ad = "1 2 3",     Konumlar = { K(1/3.0, -2/3.0), K(1/3.0, 0d, 0d), K(1/3.0, 2/3.0) } },
        new() { Ad = "1 + 2",     Konumlar = { K(2/3.0, -1/3.0, 1/3.0), K(1/3.0, 2/3.0, 1/3.0), K(1/3.0, 2/3.0, -1/3.0) } },
    ];
}
