using System;
using System.Collections.Generic;
using System.Windows;

namespace CynoBex.Core.Mixer;

/// <summary>
/// Geçiş/efekt seçeneklerindeki geçiş animasyonu.
/// Her geçiş için gelen katmanın ve (gerekirse) giden katmanın başlangıç ve
/// bitiş durumlarını üretir.
/// </summary>
public static class GecisAnimasyonu
{
    /// <summary>Tüm geçiş/efekt adları.</summary>
    public static readonly string[] Tumu =
        ["Fade", "Merge", "Zoom", "CubeZoom", "Wipe", "WipeReverse", "Slide",
         "SlideReverse", "VerticalWipe", "VerticalWipeReverse", "VerticalSlide",
         "VerticalSlideReverse", "Fly", "CrossZoom", "FlyRotate", "Cube",
         "BarnDoor", "RollerDoor", "AlphaFade", "Cut"];

    /// <summary>
    /// Default crop used when a state gives none: the whole layer is shown.
    /// </summary>
    private static readonly Rect Tam = new(0, 0, 1, 1);

    /// <summary>
    /// Effects whose start state is computed here from geometry; matching ignores case, like the
    /// switch below.
    /// </summary>
    private static readonly HashSet<string> _formullu = new(StringComparer.OrdinalIgnoreCase)
    {
        "Zoom", "CubeZoom", "CrossZoom", "Cube", "Fly", "FlyRotate", "Wipe", "WipeReverse",
        "VerticalWipe", "VerticalWipeReverse", "Slide", "SlideReverse", "VerticalSlide",
        "VerticalSlideReverse", "BarnDoor", "RollerDoor"
    };

    /// <summary>
    /// Effects that also move or fade the outgoing layer; Hesapla returns ArkaBas and ArkaSon for
    /// these.
    /// </summary>
    private static readonly HashSet<string> _gideniEtkiler = new(StringComparer.OrdinalIgnoreCase)
    {
        "Fly", "CubeZoom", "CrossZoom", "Cube"
    };

    public static bool Formullu(string efekt) => _formullu.Contains(efekt);
    public static bool GideniEtkiler(string efekt) => _gideniEtkiler.Contains(efekt);

    /// <summary>
    /// Belirli efekt adı için gelen katmanın başlangıç/bitiş durumlarını ve, efekt giden katmanı
    /// da hareket ettiriyorsa, giden katmanın başlangıç/bitiş durumlarını üretir.
    /// <paramref name="gelenHedef"/>: gelen katmanın hedef dikdörtgeni;
    /// <paramref name="gidenHedef"/>: giden katmanın dikdörtgeni.
    /// </summary>
    public static (KatmanDurumu BasS, KatmanDurumu SonS, KatmanDurumu? ArkaBas, KatmanDurumu? ArkaSon)
        Hesapla(string efekt, Rect gelenHedef, Rect gidenHedef)
    {
        Rect Kay(Rect r, double dx, double dy) => new(r.X + dx, r.Y + dy, r.Width, r.Height);
        // Scales a rectangle by o about its own centre; with o = 0.6 on (0,0,1,1) it gives
        // (0.2,0.2,0.6,0.6), and o = 0 gives a zero-size point at the centre.
        Rect Merkez(Rect r, double o) => new(
            r.X + r.Width * (1 - o) / 2, r.Y + r.Height * (1 - o) / 2,
            r.Width * o, r.Height * o);

        // Every effect ends on this state, so only the start states differ between cases.
        var gelen = Durum(gelenHedef);                    // Gelen her zaman tam boyut birebir
        // Names are matched lower-case, so any casing of an effect name selects the same case;
        // unknown names fall to the default.
        switch (efekt.ToLowerInvariant())
        {
            case "zoom": // Gelen merkezde %0 ölçekten tam boyuta
                return (Durum(Merkez(gelenHedef, 0), 0), gelen, null, null);
            case "cubezoom": // Gelen %60 ölçekten büyür, giden %60'a küçülerek söner
                return (Durum(Merkez(gelenHedef, .6), 0), gelen, Durum(gidenHedef), Durum(Merkez(gidenHedef, .6), 0));
            case "crosszoom": // Giden 2x büyüyerek kaybolur, gelen 2x'ten 1'e iner
                return (Durum(Merkez(gelenHedef, 2), 0), gelen, Durum(gidenHedef), Durum(Merkez(gidenHedef, 2), 0));
            case "wipe": // Kesit soldan sağa açılır
                // A zero-width crop at the left edge grows to the full crop as the transition
                // runs.
                return (Durum(gelenHedef, kesit: new Rect(0, 0, 0, 1)), gelen, null, null);
            case "wipereverse": // Sağdan sola
                return (Durum(gelenHedef, kesit: new Rect(1, 0, 0, 1)), gelen, null, null);
            case "verticalwipe": // Yukarıdan aşağı
                return (Durum(gelenHedef, kesit: new Rect(0, 0, 1, 0)), gelen, null, null);
            case "rollerdoor": // Dikey ortadan yukarı ve aşağı
                return (Durum(gelenHedef, kesit: new Rect(0, .5, 1, 0)), gelen, null, null);
            case "verticalwipereverse":
                return (Durum(gelenHedef, kesit: new Rect(0, 1, 1, 0)), gelen, null, null);
            case "barndoor": // Yatay ortadan sola ve sağa
                return (Durum(gelenHedef, kesit: new Rect(.5, 0, 0, 1)), gelen, null, null);
            case "slide": // Soldan kaydırma
                // Start one screen width to the left, since rectangles are in screen-relative
                // units.
                return (Durum(Kay(gelenHedef, -1, 0)), gelen, null, null);
            case "slidereverse":  return (Durum(Kay(gelenHedef, 1, 0)), gelen, null, null);
            case "verticalslide": return (Durum(Kay(gelenHedef, 0, -1)), gelen, null, null);
            case "verticalslidereverse": return (Durum(Kay(gelenHedef, 0, 1)), gelen, null, null);
            case "fly": // Gelen sağdan girer, giden sola çıkar
                return (Durum(Kay(gelenHedef, 1, 0)), gelen, Durum(gidenHedef), Durum(Kay(gidenHedef, -1, 0)));
            case "flyrotate": // Merkezden -90 dereceden dönerek büyür
                return (Durum(Merkez(gelenHedef, 0), 0, donme: -90), gelen, null, null);
            case "cube": // Fly gibi, kenarda %60 opaklıkla
                return (Durum(Kay(gelenHedef, 1, 0), .6), gelen,
                        Durum(gidenHedef), Durum(Kay(gidenHedef, -1, 0), .6));
            case "merge": // Gelen belirir, giden söner
                // The incoming layer starts at the outgoing layer's rectangle, and the outgoing
                // layer ends at the incoming target, both at zero opacity.
                return (Durum(gidenHedef, 0), gelen, Durum(gidenHedef), Durum(gelenHedef, 0));
            case "alphafade": // Gelen belirir, giden yerinde söner
                return (Durum(gelenHedef, 0), gelen, Durum(gidenHedef), Durum(gidenHedef, 0));
            // Cut is not listed, so it gets the same fade-in start state as Fade.
            default: // Fade, Cut
                return (Durum(gelenHedef, 0), gelen, null, null);
        }
    }

    internal static KatmanDurumu Durum(Rect d, double opaklik = 1, Rect? kesit = null, double donme = 0)
        => new(d, kesit ?? Tam, opaklik, donme);
}
