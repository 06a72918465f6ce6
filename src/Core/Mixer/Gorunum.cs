/*
 * Holds one layer's display settings: position, crop, colour adjustment, keying and colour
 * correction. Only zoom, pan, rotation, crop and alpha go through Ata, after clamping, with their
 * property name; the other settings are plain auto-properties. Dikdortgen and DikdortgenAyarla
 * convert between zoom/pan and a rectangle in screen fractions, and Perspektif projects the frame
 * corners for X/Y rotation. XmlParcasi writes only the settings that differ from their defaults,
 * and Kopya gives a copy whose arrays are separate from this instance's.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;

namespace CynoBex.Core.Mixer;

/// <summary>
/// Bir katmanın görünüm ayarları: konum, kırpma, renk ayarı, anahtarlama ve renk düzeltme.
/// </summary>
public sealed class Gorunum : Gozlenebilir
{
    /// <summary>
    /// 16:9 aspect ratio, used by Perspektif so that x and y have the same units while the frame is
    /// rotated.
    /// </summary>
    private const double EnBoy = 16.0 / 9;

    /// <summary>
    /// Defaults are unit zoom, no pan, a full 0..1 crop and opaque alpha, which match the
    /// Varsayilan checks below.
    /// </summary>
    private double _zoomX = 1;
    private double _zoomY = 1;
    private double _panX;
    private double _panY;
    private double _rot;
    private double _x1;
    private double _y1;
    private double _x2 = 1;
    private double _y2 = 1;
    private double _alfa = 255;

    public double ZoomX
    {
        get => _zoomX;
        // Out-of-range input is clamped rather than rejected, so setting 7 stores 5.
        set => Ata(ref _zoomX, Math.Clamp(value, 0, 5), nameof(ZoomX));
    }

    public double ZoomY
    {
        get => _zoomY;
        set => Ata(ref _zoomY, Math.Clamp(value, 0, 5), nameof(ZoomY));
    }

    public double PanX
    {
        get => _panX;
        // Pan is limited to -2..2; in Dikdortgen a pan of 2 moves the rectangle by one full screen
        // width.
        set => Ata(ref _panX, Math.Clamp(value, -2, 2), nameof(PanX));
    }

    public double PanY
    {
        get => _panY;
        set => Ata(ref _panY, Math.Clamp(value, -2, 2), nameof(PanY));
    }

    public double Dondurme
    {
        get => _rot;
        // Rotation is not clamped, so any number of degrees is kept.
        set => Ata(ref _rot, value, nameof(Dondurme));
    }

    public double KirpX1
    {
        get => _x1;
        // Each crop edge is clamped to 0..1 on its own; nothing keeps X1 below X2.
        set => Ata(ref _x1, Math.Clamp(value, 0, 1), nameof(KirpX1));
    }

    public double KirpY1
    {
        get => _y1;
        set => Ata(ref _y1, Math.Clamp(value, 0, 1), nameof(KirpY1));
    }

    public double KirpX2
    {
        get => _x2;
        set => Ata(ref _x2, Math.Clamp(value, 0, 1), nameof(KirpX2));
    }

    public double KirpY2
    {
        get => _y2;
        set => Ata(ref _y2, Math.Clamp(value, 0, 1), nameof(KirpY2));
    }

    public double Alfa
    {
        get => _alfa;
        set => Ata(ref _alfa, Math.Clamp(value, 0, 255), nameof(Alfa));
    }

    /// <summary>
    /// These plain properties skip Ata, so setting them does not go through the clamped, named path
    /// above.
    /// </summary>
    public bool KirpAcik { get; set; } = true;
    public bool Ayna { get; set; }
    public double DondurmeX { get; set; }
    public double DondurmeY { get; set; }

    public bool Kenarlik { get; set; }
    public string KenarlikRengi { get; set; } = "#FFFFFF";
    public double KenarlikKalinlik { get; set; }
    public double KenarlikYaricap { get; set; }

    public double AyarR { get; set; }
    public double AyarG { get; set; }
    public double AyarB { get; set; }
    public double AyarDoygunluk { get; set; }
    public double SiyahGerdirme { get; set; }
    public double BeyazGerdirme { get; set; } = 255;
    public bool OnCarpimliAlfa { get; set; }
    public bool Rec601709 { get; set; }

    /// <summary>
    /// AyarSifirla leaves Rec601709 unchanged, so this can still be false after that reset.
    /// </summary>
    public bool AyarVarsayilan =>
        AyarR == 0 && AyarG == 0 && AyarB == 0 && AyarDoygunluk == 0 &&
        SiyahGerdirme == 0 && BeyazGerdirme == 255 && !Rec601709;

    public string AnahtarRengi { get; set; } = "#00FF00";
    public double ChromaFiltre { get; set; } = 0.5;
    public bool ChromaFiltreAcik { get; set; }
    public bool AntiAlias { get; set; }
    public string AntiAliasSeviye { get; set; } = "Low";
    public double AnahtarR { get; set; }
    public double AnahtarG { get; set; }
    public double AnahtarB { get; set; }
    public Guid KeyFillGirdi { get; set; }

    public bool CcAcik { get; set; } = true;
    public bool CcCubuk { get; set; }
    public double CcHue { get; set; }
    public double CcSaturation { get; set; }
    /// <summary>
    /// Colour-correction arrays are read as R, G, B, Y at indices 0..3 in XmlParcasi, so they need
    /// at least four entries.
    /// </summary>
    public double[] CcLift { get; set; } = new double[4];
    public double[] CcGamma { get; set; } = new double[4];
    public double[] CcGain { get; set; } = [1, 1, 1, 1];

    public bool ChromaAcik { get; set; }
    public double ChromaHue { get; set; } = 120;
    public double ChromaGenislik { get; set; } = 0.18;
    public double ChromaYumusaklik { get; set; } = 0.06;
    public double ChromaTasma { get; set; } = 0.5;
    public bool LumaAcik { get; set; }
    public double LumaEsik { get; set; } = 0.1;

    public bool Keskin { get; set; }
    public double[] Efektler { get; set; } = new double[11];
    public string Lut { get; set; } = "";

    /// <summary>Yatay ve dikey ölçeği birlikte ayarlar.</summary>
    public double Zoom
    {
        set
        {
            ZoomX = value;
            ZoomY = value;
        }
    }

    /// <summary>Ölçek ve kaydırmadan katmanın ekrandaki dikdörtgeni.</summary>
    public Rect Dikdortgen()
    {
        // A zoom of 0.5 with no pan gives (0.25, 0.25, 0.5, 0.5), which is centred; PanX 1 moves X
        // to 0.75. Positive PanY moves the rectangle up, because it is subtracted from Y.
        double zx = ZoomX;
        double zy = ZoomY;
        return new Rect((1 - zx) / 2 + PanX / 2, (1 - zy) / 2 - PanY / 2, zx, zy);
    }

    /// <summary>Dikdortgen'in tersi: verilen ekran dikdörtgenini ölçek ve kaydırmaya çevirir.</summary>
    public void DikdortgenAyarla(Rect r)
    {
        // Zoom is set first so the pan formulas use the clamped zoom. For (0.75, 0.25, 0.5, 0.5),
        // PanX = 2*(0.75-0.25) = 1 and PanY = 0. Clamping can make a round trip through Dikdortgen
        // inexact.
        ZoomX = r.Width;
        ZoomY = r.Height;
        PanX = 2 * (r.X - (1 - ZoomX) / 2);
        PanY = -2 * (r.Y - (1 - ZoomY) / 2);
    }

    /// <summary>
    /// DondurmeX/Y count here but are not written by XmlParcasi, so they alone produce an empty
    /// position element.
    /// </summary>
    public bool KonumVarsayilan =>
        ZoomX == 1 && ZoomY == 1 && PanX == 0 && PanY == 0 &&
        Dondurme == 0 && DondurmeX == 0 && DondurmeY == 0;

    public bool KirpVarsayilan =>
        KirpX1 == 0 && KirpY1 == 0 && KirpX2 == 1 && KirpY2 == 1;

    public void KonumSifirla()
    {
        // KirpAcik and KenarlikRengi are left as they are.
        ZoomX = ZoomY = 1;
        PanX = PanY = 0;
        Dondurme = DondurmeX = DondurmeY = 0;
        KirpX1 = KirpY1 = 0;
        KirpX2 = KirpY2 = 1;
        Kenarlik = false;
        KenarlikKalinlik = KenarlikYaricap = 0;
    }

    public void AyarSifirla()
    {
        AyarR = AyarG = AyarB = AyarDoygunluk = 0;
        SiyahGerdirme = 0;
        BeyazGerdirme = 255;
    }

    public void AnahtarSifirla()
    {
        // AnahtarRengi, ChromaHue and the other chroma and luma fields are not reset here.
        ChromaGenislik = 0.18;
        ChromaFiltreAcik = false;
        ChromaFiltre = 0.5;
        AntiAlias = false;
        AntiAliasSeviye = "Low";
        AnahtarR = AnahtarG = AnahtarB = 0;
    }

    /// <summary>Konum, kırpma ve kenarlık ayarlarını başka bir görünümden kopyalar.</summary>
    public void KonumAl(Gorunum k)
    {
        // Copies through the clamping setters; KirpAcik and the border fields are copied as plain
        // values.
        ZoomX = k.ZoomX;
        ZoomY = k.ZoomY;
        PanX = k.PanX;
        PanY = k.PanY;
        Dondurme = k.Dondurme;
        DondurmeX = k.DondurmeX;
        DondurmeY = k.DondurmeY;
        KirpX1 = k.KirpX1;
        KirpY1 = k.KirpY1;
        KirpX2 = k.KirpX2;
        KirpY2 = k.KirpY2;
        KirpAcik = k.KirpAcik;
        Kenarlik = k.Kenarlik;
        KenarlikRengi = k.KenarlikRengi;
        KenarlikKalinlik = k.KenarlikKalinlik;
        KenarlikYaricap = k.KenarlikYaricap;
    }

    /// <summary>
    /// X/Y eksenindeki döndürmeden dört köşenin perspektif konumlarını
    /// (sol üst, sağ üst, sağ alt, sol alt; x, y sırasıyla) verir. Döndürme yoksa null.
    /// </summary>
    public double[] Perspektif()
    {
        // Callers get null, not an identity quad, when there is no X/Y rotation.
        if (DondurmeX == 0 && DondurmeY == 0)
            return null;

        double ax = DondurmeX * Math.PI / 180;
        double ay = DondurmeY * Math.PI / 180;

        double[] Nokta(double u, double v)
        {
            // Maps u,v from 0..1 to centred coordinates, widening x by the aspect ratio. It then
            // rotates about the Y axis by ay and about the X axis by ax.
            double x = (u - 0.5) * EnBoy;
            double y = v - 0.5;
            double z = 0;
            double x1 = x * Math.Cos(ay) + z * Math.Sin(ay);
            double z1 = -x * Math.Sin(ay) + z * Math.Cos(ay);
            double y2 = y * Math.Cos(ax) - z1 * Math.Sin(ax);
            double z2 = y * Math.Sin(ax) + z1 * Math.Cos(ax);
            // Simple perspective with the viewer 2.5 units away, and the divisor floored at 0.2.
            // For DondurmeY = 90 and corner (1,0): x = 0.889, z2 = -0.889, scale = 2.5/1.611 ≈
            // 1.552, which gives (0.5, -0.276).
            double olcek = 2.5 / Math.Max(0.2, 2.5 + z2);
            return [x1 * olcek / EnBoy + 0.5, y2 * olcek + 0.5];
        }

        var solUst = Nokta(0, 0);
        var sagUst = Nokta(1, 0);
        var sagAlt = Nokta(1, 1);
        var solAlt = Nokta(0, 1);
        // Flattened as x,y pairs for top-left, top-right, bottom-right and bottom-left.
        return [solUst[0], solUst[1], sagUst[0], sagUst[1], sagAlt[0], sagAlt[1], solAlt[0], solAlt[1]];
    }

    public void RenkSifirla()
    {
        CcHue = 0;
        CcSaturation = 0;
        CcLift = new double[4];
        CcGamma = new double[4];
        CcGain = [1, 1, 1, 1];
    }

    /// <summary>
    /// Uses invariant culture with up to six decimals and no trailing zeros: 0.5 gives "0.5", 1.0
    /// gives "1", 1/3 gives "0.333333".
    /// </summary>
    private static string F(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>Varsayılandan farklı konum, kırpma ve renk düzeltme ayarlarını XML parçası olarak yazar.</summary>
    public string XmlParcasi()
    {
        var sb = new StringBuilder();

        if (!KonumVarsayilan)
        {
            // Only the attributes that differ from the default are written.
            sb.Append("<position")
              .Append(PanX != 0 ? $" panX=\"{F(PanX)}\"" : "")
              .Append(PanY != 0 ? $" panY=\"{F(PanY)}\"" : "")
              .Append(ZoomX != 1 ? $" zoomX=\"{F(ZoomX)}\"" : "")
              .Append(ZoomY != 1 ? $" zoomY=\"{F(ZoomY)}\"" : "")
              .Append(Dondurme != 0 ? $" rotate=\"{F(Dondurme)}\"" : "")
              .Append(" />");
        }

        // If any one edge differs, all four crop values are written.
        if (!KirpVarsayilan)
            sb.Append($"<crop X1=\"{F(KirpX1)}\" Y1=\"{F(KirpY1)}\" X2=\"{F(KirpX2)}\" Y2=\"{F(KirpY2)}\" />");

        var cc = new List<string>();
        if (CcHue != 0)
            cc.Add($"hue=\"{F(CcHue)}\"");
        if (CcSaturation != 0)
            cc.Add($"saturation=\"{F(CcSaturation)}\"");

        string[] kanal = ["R", "G", "B", "Y"];

        // Writes all four channels when any one differs from the default. CcGain [1,1,1.2,1] gives
        // gainR="1" gainG="1" gainB="1.2" gainY="1".
        void Grup(string ad, double[] degerler, double varsayilan)
        {
            if (!degerler.Any(x => x != varsayilan))
                return;
            for (int i = 0; i < 4; i++)
                cc.Add($"{ad}{kanal[i]}=\"{F(degerler[i])}\"");
        }

        Grup("lift", CcLift, 0);
        Grup("gamma", CcGamma, 0);
        Grup("gain", CcGain, 1);

        // The cc element is omitted when no attribute was collected.
        if (cc.Count > 0)
            sb.Append("<cc ").Append(string.Join(" ", cc)).Append(" />");

        // Elements are joined with no separator or root element; when all settings are default,
        // the result is an empty string.
        return sb.ToString();
    }

    /// <summary>Dizileri de kopyalanmış bağımsız bir kopya döndürür.</summary>
    public Gorunum Kopya() => Derin((Gorunum)MemberwiseClone());

    /// <summary>
    /// MemberwiseClone shares the array references, so each array is replaced with its own clone;
    /// otherwise edits to the copy's arrays would change this instance.
    /// </summary>
    private Gorunum Derin(Gorunum k)
    {
        k.CcLift = (double[])CcLift.Clone();
        k.CcGamma = (double[])CcGamma.Clone();
        k.CcGain = (double[])CcGain.Clone();
        k.Efektler = (double[])Efektler.Clone();
        return k;
    }
}
