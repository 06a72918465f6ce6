/*
 * Builds 33-point 3D LUT .cube files that combine, in a fixed order, a Rec.709→601 conversion, an
 * external LUT blended by a strength, offset/stretch/saturation adjustments, and lift/gamma/gain
 * with hue and saturation correction. Dosya and KarisimDosyasi decide whether a generated file is
 * needed at all and build a text key from the settings. Yaz hashes that key into a file name in
 * the cache folder and writes a new file only when that name doesn't exist yet. It fills each grid
 * point through Uygula, which samples parsed external LUTs with Ornekle. External LUTs are parsed
 * once per path and kept in a static dictionary, and OnbellekTemizle removes cached files older
 * than two days.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CynoBex.Core.Mixer;

/// <summary>
///     Kanal renk ayarlarını ve kullanıcı LUT'unu tek bir renk-dönüşüm dosyasına (.cube, 3D-LUT)
///     çevirir. Ayarlar RGB ofseti, doygunluk, siyah/beyaz gerdirme, Rec.709→601 ve renk
///     düzeltmesidir. Dosyalar ayar anahtarının özetiyle adlandırılıp önbelleğe yazılır.
/// </summary>
public static class LutUretici
{
    /// <summary>
    /// Grid points per axis, so every generated file holds 33³ = 35,937 colour rows.
    /// </summary>
    private const int N = 33;
    /// <summary>
    /// Parsed external LUTs keyed by file path; after the first successful read of a path, later
    /// calls return the stored array without touching the disk.
    /// </summary>
    private static readonly Dictionary<string, double[,,,]> _kullaniciLut = new();

    /// <summary>2 günden eski renk-dönüşüm dosyalarını sil.</summary>
    public static void OnbellekTemizle()
    {
        // Any failure, whether listing the folder or deleting one file, is swallowed, so cleanup
        // never throws to the caller.
        try
        {
            var klasör = new DirectoryInfo(Path.Combine(Ayarlar.VeriKoku, "lut-onbellek"));
            if (!klasör.Exists)
            {
                return;
            }

            // Compared against each file's local LastWriteTime, so a file written within the last
            // 48 hours survives.
            var sınır = DateTime.Now.AddDays(-2);
            foreach (var dosya in klasör.EnumerateFiles("*.cube"))
            {
                if (dosya.LastWriteTime < sınır)
                {
                    try
                    {
                        dosya.Delete();
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Correction counts only when switched on and at least one control differs from neutral: 0 for
    /// hue, saturation, lift and gamma, 1 for gain; only the first three entries of each array are
    /// checked.
    /// </summary>
    public static bool CcGerekli(Gorunum r)
    {
        if (!r.CcAcik)
        {
            return false;
        }

        return r.CcHue != 0 || r.CcSaturation != 0 ||
               r.CcLift.Take(3).Any(x => x != 0) || r.CcGamma.Take(3).Any(x => x != 0) ||
               r.CcGain.Take(3).Any(x => x != 1);
    }

    /// <summary>
    ///     Kanalın renk-dönüşüm dosyasının yolu; değişiklik yoksa "".
    ///     LUT verilmezse kanalın kendi LUT'u (dosyası varsa) tam güçle kullanılır.
    /// </summary>
    public static string Dosya(Gorunum r, string lut = "", double lutGuc = 1)
    {
        // The channel's own LUT is used only when the caller passes none and that path exists on
        // disk; its strength is then forced to full.
        if (string.IsNullOrEmpty(lut) && !string.IsNullOrEmpty(r.Lut) && File.Exists(r.Lut))
        {
            lut = r.Lut;
            lutGuc = 1;
        }

        var cc = CcGerekli(r);
        var ayar = !r.AyarVarsayilan;
        // A LUT with strength 0 or below counts as absent.
        var kullanici = !string.IsNullOrEmpty(lut) && lutGuc > 0;
        if (!cc && !ayar && !kullanici)
        {
            // An empty string tells the caller no colour file is needed.
            return "";
        }

        // Yalnız kullanıcı LUT'u tam güçte → LUT dosyasının kendisi.
        if (!cc && !ayar && lutGuc >= 1)
        {
            // Getting here with no correction and default adjustments means kullanici is true, so
            // lut is a real path and is returned as is, with no file generated.
            return lut;
        }

        // Önbellek anahtarı: tüm ayarlar + LUT gücü.
        var anahtar = new List<double>
        {
            r.AyarR, r.AyarG, r.AyarB, r.AyarDoygunluk, r.SiyahGerdirme, r.BeyazGerdirme,
            r.Rec601709 ? 1 : 0, lutGuc
        };
        // Correction values join the key only when correction is active, so turning it off reuses
        // the file of the same settings without it.
        if (cc)
        {
            anahtar.AddRange(new[] { r.CcHue, r.CcSaturation }.Concat(r.CcLift.Take(3))
                .Concat(r.CcGamma.Take(3)).Concat(r.CcGain.Take(3)));
        }

        // Example key: offsets 0.1,0,0, saturation 0, stretch 0 and 255, no conversion, strength
        // 0.5 → "0.1;0;0;0;0;255;0;0.5|" plus the LUT path; numbers keep at most four decimals, so
        // smaller differences share a file.
        return Yaz(string.Join(";", anahtar.Select(x => x.ToString("0.####", CultureInfo.InvariantCulture))) + "|" +
                   (kullanici ? lut : ""),
            kullanici ? KullaniciLutu(lut) : null, kullanici ? lutGuc : 0, r, ayar, cc);
    }

    /// <summary>Kullanıcı LUT'unun verilen güçte karışım dosyası.</summary>
    public static string KarisimDosyasi(string lut, double guc)
    {
        if (guc >= 1)
        {
            return lut; // tam açık → düz LUT
        }

        // The "karisim;" prefix keeps these keys apart from Dosya's; with no Gorunum, Uygula
        // applies only the blend.
        return Yaz("karisim;" + guc.ToString("0.####", CultureInfo.InvariantCulture) + "|" + lut,
            KullaniciLutu(lut), guc, null, false, false);
    }

    private static string Yaz(string anahtar, double[,,,]? kullanici, double lutGuc, Gorunum? r, bool ayar, bool cc)
    {
        // The first 16 hex characters (64 bits) of the key's SHA-1 become the file name; an
        // existing file of that name is returned without checking its contents.
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(anahtar)))[..16];
        var dizin = Path.Combine(Ayarlar.VeriKoku, "lut-onbellek");
        var yol = Path.Combine(dizin, hash + ".cube");
        if (File.Exists(yol))
        {
            return yol;
        }

        Directory.CreateDirectory(dizin);
        var sb = new StringBuilder(934_362);
        // Rows follow the .cube order the loops produce: red varies fastest, blue slowest.
        sb.Append("TITLE \"cynoBex\"\nLUT_3D_SIZE ").Append(N).Append('\n');
        for (var b = 0; b < N; b++)
            for (var gg = 0; gg < N; gg++)
                for (var rr = 0; rr < N; rr++)
                {
                    // Grid index to 0..1, e.g. index 16 of 33 gives 16/32 = 0.5.
                    var c = new double[] { rr / (double)(N - 1), gg / (double)(N - 1), b / (double)(N - 1) };
                    c = Uygula(c, kullanici, lutGuc, r, ayar, cc);
                    sb.Append(F(c[0])).Append(' ').Append(F(c[1])).Append(' ').Append(F(c[2])).Append('\n');
                }

        File.WriteAllText(yol, sb.ToString());
        return yol;
    }

    /// <summary>
    /// Works on a copy, so the caller's array is never changed; each later step sees the output of
    /// the earlier ones, and the result is clamped to 0..1.
    /// </summary>
    public static double[] Uygula(double[] c, double[,,,]? kullanici, double lutGuc, Gorunum? r, bool ayar, bool cc)
    {
        c = (double[])c.Clone();
        // Splits into luma and colour differences with Rec.709 weights and rebuilds R, B, then G
        // with Rec.601 coefficients; a grey input such as (g,g,g) comes back unchanged because
        // both differences are zero.
        if (r?.Rec601709 == true) // Rec.709 → 601
        {
            var y = 0.2126 * c[0] + 0.7152 * c[1] + 0.0722 * c[2];
            var u = (c[2] - y) / 1.8556;
            var v = (c[0] - y) / 1.5748;
            c[0] = y + 1.402 * v;
            c[2] = y + 1.772 * u;
            c[1] = (y - 0.299 * c[0] - 0.114 * c[2]) / 0.587;
        }

        if (kullanici != null && lutGuc > 0) // kullanıcının LUT'u, güç oranında karışım
        {
            // The colour is clamped before sampling, since the conversion can leave 0..1; strength
            // 0.5 moves each channel halfway toward the LUT output.
            var k = Ornekle(kullanici, Kis(c));
            for (var i = 0; i < 3; i++)
            {
                c[i] += (k[i] - c[i]) * lutGuc;
            }
        }

        if (ayar && r != null)
        {
            // With black 16 and white 235, input 16/255 maps to 0 and 235/255 to 1; white stays at
            // least 1/255 above black so the divisor is never zero.
            var siyah = r.SiyahGerdirme / 255.0;
            var beyaz = Math.Max(siyah + 1.0 / 255.0, r.BeyazGerdirme / 255.0);
            var ofs = new[] { r.AyarR, r.AyarG, r.AyarB };
            for (var i = 0; i < 3; i++)
            {
                c[i] = (c[i] - siyah) / (beyaz - siyah) + ofs[i];
            }

            // Saturation scales each channel's distance from Rec.709 luma: -1 gives grey, 0 leaves
            // it unchanged.
            if (r.AyarDoygunluk != 0)
            {
                var y = 0.2126 * c[0] + 0.7152 * c[1] + 0.0722 * c[2];
                for (var i = 0; i < 3; i++)
                {
                    c[i] = y + (c[i] - y) * (1 + r.AyarDoygunluk);
                }
            }
        }

        if (cc && r != null)
        {
            // Lift/Gamma/Gain + ton/doygunluk.
            for (var i = 0; i < 3; i++)
            {
                // Lift adds a share of the remaining headroom, gain multiplies, and gamma becomes
                // the exponent 2^(-2·gamma): gamma 0 gives exponent 1, gamma 0.5 gives 0.5, which
                // brightens midtones.
                var v = Math.Clamp(c[i], 0, 1);
                v += r.CcLift[i] * (1 - v);
                v *= r.CcGain[i];
                v = Math.Pow(Math.Clamp(v, 0, 1), Math.Pow(2, -r.CcGamma[i] * 2));
                c[i] = v;
            }

            // Hue is multiplied by π, so 1 rotates the colour-difference plane by 180°; both
            // differences scale by 1+saturation, luma is kept and green is solved back from the
            // Rec.709 weights.
            var rad = r.CcHue * Math.PI;
            var a = 1 + r.CcSaturation;
            var cos = Math.Cos(rad);
            var sin = Math.Sin(rad);
            var y = 0.2126 * c[0] + 0.7152 * c[1] + 0.0722 * c[2];
            var cu = c[2] - y;
            var cv = c[0] - y;
            var du = (cu * cos - cv * sin) * a;
            var dv = (cu * sin + cv * cos) * a;
            var nr = y + dv;
            var nb = y + du;
            var ng = (y - 0.2126 * nr - 0.0722 * nb) / 0.7152;
            c[0] = nr;
            c[1] = ng;
            c[2] = nb;
        }

        // The clamp here is repeated by F when the value is written.
        return Kis(c);
    }

    private static double[] Kis(double[] c)
    {
        return new[] { Math.Clamp(c[0], 0, 1), Math.Clamp(c[1], 0, 1), Math.Clamp(c[2], 0, 1) };
    }

    private static string F(double v)
    {
        return Math.Clamp(v, 0, 1).ToString("0.######", CultureInfo.InvariantCulture);
    }

    public static double[,,,]? KullaniciLutu(string yol)
    {
        // Only successful parses are stored, so a path that fails is read again on each call.
        if (_kullaniciLut.TryGetValue(yol, out var t))
        {
            return t;
        }

        try
        {
            int n = 0;
            var liste = new List<double[]>();
            foreach (var sat in File.ReadLines(yol))
            {
                var s = sat.Trim();
                // Header lines such as TITLE are skipped, because only the size line and rows
                // starting with a digit, '-' or '.' are used.
                if (s.StartsWith("LUT_3D_SIZE"))
                {
                    n = int.Parse(s.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
                }
                else if (s.Length > 0 && (char.IsDigit(s[0]) || s[0] == '-' || s[0] == '.'))
                {
                    var p = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Rows with fewer than three numbers are ignored, and values beyond the third
                    // are dropped.
                    if (p.Length >= 3)
                    {
                        liste.Add(p.Take(3).Select(x =>
                            double.Parse(x, CultureInfo.InvariantCulture)).ToArray());
                    }
                }
            }

            // Tables under 2 points or with too few rows give null, extra rows are ignored, and a
            // parse error also ends in null through the catch.
            if (n < 2 || liste.Count < n * n * n)
            {
                return null;
            }

            var d = new double[n, n, n, 3];
            var idx = 0;
            for (var b = 0; b < n; b++)
            {
                for (var gi = 0; gi < n; gi++)
                {
                    for (var r = 0; r < n; r++)
                    {
                        for (var k = 0; k < 3; k++)
                        {
                            // File rows come red-fastest and are stored as [red, green, blue,
                            // channel] so Ornekle can index by colour directly.
                            d[r, gi, b, k] = liste[idx][k];
                        }

                        idx++;
                    }
                }
            }

            _kullaniciLut[yol] = d;
            return d;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>3D LUT'u trilineer örnekle.</summary>
    private static double[] Ornekle(double[,,,] t, double[] c)
    {
        // Input must be in 0..1 (callers clamp it); the upper neighbour is capped at n-1, so for
        // n=33, c=1 gives x=32 and dx=0, and c=0.5 gives x=16.
        var n = t.GetLength(0);
        var r = new double[3];
        var x = c[0] * (n - 1);
        var y = c[1] * (n - 1);
        var z = c[2] * (n - 1);
        var xi = (int)Math.Floor(x);
        var yi = (int)Math.Floor(y);
        var zi = (int)Math.Floor(z);
        var xj = Math.Min(xi + 1, n - 1);
        var yj = Math.Min(yi + 1, n - 1);
        var zj = Math.Min(zi + 1, n - 1);
        var dx = x - xi;
        var dy = y - yi;
        var dz = z - zi;
        for (var k = 0; k < 3; k++)
        {
            // Interpolation runs along red first, then green, then blue.
            var c00 = t[xi, yi, zi, k] * (1 - dx) + t[xj, yi, zi, k] * dx;
            var c10 = t[xi, yj, zi, k] * (1 - dx) + t[xj, yj, zi, k] * dx;
            var c01 = t[xi, yi, zj, k] * (1 - dx) + t[xj, yi, zj, k] * dx;
            var c11 = t[xi, yj, zj, k] * (1 - dx) + t[xj, yj, zj, k] * dx;
            r[k] = (c00 * (1 - dy) + c10 * dy) * (1 - dz) + (c01 * (1 - dy) + c11 * dy) * dz;
        }

        return r;
    }
}
