/*
 * Converts a GT composition, either a zip archive holding document.xml, an optional resources.xml
 * and image entries, or a bare XML document, into a single HTML page with inline CSS and script
 * inside its own output folder. Aktar checks sizes, hashes the input into a stamp that names the
 * folder, returns an existing page as a cache hit, and otherwise runs a Donusturucu into a
 * temporary folder that is then moved into place. Donusturucu walks the Composition tree
 * recursively and emits positioned div, img and svg elements, recording named objects and editable
 * fields as it goes. After that it turns root Storyboards into CSS keyframes bound to .giris and
 * .cikis classes on the root element and wraps everything in a page whose script handles field
 * writes, colours, tickers and transitions. Elements it cannot render are counted by name and
 * reported in rapor.json and in the result.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace CynoBex.Core.Mixer;

/// <summary>
/// Telerik GT (.gtzip/.gtxml) dosyalarını yerel şablon sayfasına çevirir.
/// Her şablon motorda bağımsız olarak açılır; Page transition (çıkış adımları) motorda oynatılır.
/// </summary>
public static class GtIceAktarici
{
    /// <summary>
    /// Surum is hashed into every stamp and written to the generator meta tag and the report, so
    /// raising it gives every input a new folder name and earlier cached folders stop being
    /// matched.
    /// </summary>
    public const int Surum = 2;

    /// <summary>
    /// Fixed stage size in pixels: Belge scales and centres the composition into this box, and
    /// Calistir falls back to it when the Composition has no usable Width or Height.
    /// </summary>
    public const double Genislik = 1920, Yukseklik = 1080;
    /// <summary>
    /// AzamiArsiv caps a .gtzip file and AzamiBelge caps a .gtxml file; AzamiBelge also caps the
    /// document entry read out of an archive.
    /// </summary>
    public const long AzamiArsiv = 64L * 1024 * 1024, AzamiBelge = 8L * 1024 * 1024;
    /// <summary>
    /// AzamiResim caps one image, whether it is an archive entry or a local file; AzamiToplam caps
    /// the sum of image bytes copied out of a single archive, and exceeding it aborts the whole
    /// import.
    /// </summary>
    public const long AzamiResim = 32L * 1024 * 1024, AzamiToplam = 128L * 1024 * 1024;
    /// <summary>
    /// Count limits: zip entries, rendered objects, animation elements across all storyboards, and
    /// nesting depth of Layer compositions.
    /// </summary>
    public const int AzamiGirdi = 4096, AzamiNesne = 5000, AzamiAnimasyon = 20000, AzamiDerinlik = 8;

    /// <summary>
    /// Default output root, used when Aktar is called without ciktiKoku.
    /// </summary>
    public static string CiktiKoku => Path.Combine(Ayarlar.VeriKoku, "motor", "template", "gt");

    /// <summary>
    /// Only the extension is checked, case-insensitively; null gives false and the content is not
    /// inspected here.
    /// </summary>
    public static bool GtDosyasi(string? yol)
        => yol is not null && (yol.EndsWith(".gtzip", StringComparison.OrdinalIgnoreCase)
                               || yol.EndsWith(".gtxml", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Shorthand that discards the counters and returns only the path of the generated index.html.
    /// </summary>
    public static string Donustur(string kaynak) => Aktar(kaynak).Sablon;

    /// <summary>
    /// Throws ArgumentException for a wrong extension, FileNotFoundException for a missing file and
    /// InvalidDataException for size, format or limit violations; on a cache hit the counters are
    /// zero and the dictionary is empty.
    /// </summary>
    public static Sonuc Aktar(string kaynak, string? ciktiKoku = null)
    {
        if (!GtDosyasi(kaynak)) throw new ArgumentException("GT dosyası değil", nameof(kaynak));
        // The full path keeps the .gtxml stamp and its relative image lookups the same whether the
        // caller passes a relative or an absolute path.
        kaynak = Path.GetFullPath(kaynak);
        bool arsiv = kaynak.EndsWith(".gtzip", StringComparison.OrdinalIgnoreCase);
        long azami = arsiv ? AzamiArsiv : AzamiBelge;
        var bilgi = new FileInfo(kaynak);
        if (!bilgi.Exists) throw new FileNotFoundException("GT dosyası bulunamadı", kaynak);
        // Rejects an oversized file from its reported length before any bytes are loaded into
        // memory.
        if (bilgi.Length > azami) throw new InvalidDataException("GT dosyası çok büyük");

        byte[] ham = File.ReadAllBytes(kaynak);
        // The length of the bytes actually read is checked again, so a file that grew after the
        // FileInfo check is still refused.
        if (ham.Length > azami) throw new InvalidDataException("GT dosyası çok büyük");

        // Yapılandırma damgaya dahil: çıktı biçimi / aktarıcı sürümü değiştiğinde önbellek geçersiz olur.
        using var hh = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The stamp covers the raw input bytes; for a bare XML file the lower-cased full path is
        // added, because its relative image references resolve against its own folder and the same
        // bytes elsewhere can produce different output.
        hh.AppendData(ham);
        hh.AppendData(Encoding.UTF8.GetBytes($"|selvabex-gt-{Surum}|{(arsiv ? "" : kaynak.ToLowerInvariant())}"));
        // Only the first 16 hex characters (64 bits) of the SHA-256 digest are kept, lower-cased,
        // as the folder suffix.
        string damga = Convert.ToHexString(hh.GetHashAndReset())[..16].ToLowerInvariant();
        string cikis = Path.GetFullPath(ciktiKoku ?? CiktiKoku);
        // The folder name is the sanitised file name plus the stamp; for example "Öğle Bülteni
        // (Son).gtzip" becomes "ogle-bulteni-son-" followed by 16 hex characters.
        string dizinAdi = KisaAd(Path.GetFileNameWithoutExtension(kaynak)) + "-" + damga;
        // AltYol throws if the combined name would resolve outside the output root.
        string hedef = AltYol(cikis, dizinAdi);
        string sayfa = Path.Combine(hedef, "index.html");

        // A folder only counts as a cache hit when its index.html exists; since that file is
        // written last and the folder arrives in one move, its presence means a finished run.
        if (File.Exists(sayfa))
            return new Sonuc(sayfa, true, 0, 0, 0, new Dictionary<string, int>());

        Directory.CreateDirectory(cikis);
        // The temporary folder name starts with a dot and carries 8 random hex characters, so
        // concurrent runs for the same stamp never share a working folder.
        string gecici = AltYol(cikis, "." + dizinAdi + "-" + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        Directory.CreateDirectory(gecici);
        try
        {
            // The converter writes images into the temporary folder; the source folder is passed
            // only for .gtxml input so relative bitmap paths can be resolved, and archives get
            // null.
            var d = new Donusturucu(gecici, arsiv ? null : Path.GetDirectoryName(kaynak),
                Path.GetFileNameWithoutExtension(kaynak));
            string icerik;
            if (arsiv)
            {
                // The entry count is read from the raw end-of-central-directory record before
                // ZipArchive parses the archive, so archives with too many entries are refused
                // early.
                GirdiSayisiniDenetle(ham);
                using var ms = new MemoryStream(ham, false);
                using var za = new ZipArchive(ms, ZipArchiveMode.Read);
                // For archives the document bytes are read inside Calistir from the archive
                // itself, so the second argument is null.
                icerik = d.Calistir(za, null);
            }
            else
            {
                // For a bare XML file the whole file is the document and there is no archive.
                icerik = d.Calistir(null, ham);
            }

            // rapor.json is written before index.html so that index.html, which signals
            // completion, is always the last file created; both are UTF-8 without a byte order
            // mark.
            File.WriteAllText(AltYol(gecici, "rapor.json"), d.RaporJson(), new UTF8Encoding(false));
            File.WriteAllText(AltYol(gecici, "index.html"), icerik, new UTF8Encoding(false));

            // Eşzamanlı iki üretici aynı damgayı üretince ayrı dosya setlerini birlikte yayınlamaz:
            // Directory.Move(Geçici→Çıktı) Windows'ta var olan hedefe rename edemez. Yarış kaybettiysek
            // hedef geçerli (index.html yazıldı) → geçiciyi sessizce temizle, var olanı döndür.
            if (Directory.Exists(hedef) && !File.Exists(sayfa)) SilSessiz(hedef);
            // If the move fails with an IOException while a finished page already exists, another
            // run won the race and this temporary folder is discarded; any other failure reaches
            // the outer catch and is rethrown.
            try { Directory.Move(gecici, hedef); }
            catch (IOException) when (File.Exists(sayfa)) { SilSessiz(gecici); }
            // The counters come from this run even when the published page came from a concurrent
            // run with the same stamp.
            return new Sonuc(sayfa, false, d.NesneSayisi, d.AlanSayisi, d.ResimSayisi, d.Desteklenmeyen);
        }
        catch
        {
            // Any failure, including limit violations, removes the partial temporary folder and
            // rethrows the original exception unchanged.
            SilSessiz(gecici);
            throw;
        }
    }

    /// <summary>kok ile ad birleştirilip normalize edilir; kökün dışına çıkılırsa hata verir.</summary>
    internal static string AltYol(string kok, string ad)
    {
        // A trailing separator is forced onto the root so the prefix test cannot accept a sibling;
        // for root C:\out, "C:\out2\x" fails because it does not start with "C:\out\".
        string k = Path.GetFullPath(kok).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                   + Path.DirectorySeparatorChar;
        // Combining and normalising resolves "..", so for root C:\out and name "..\x" the result
        // is C:\x, which fails the prefix test and throws.
        string t = Path.GetFullPath(Path.Combine(k, ad));
        // The equal-length test rejects names such as "" or "." that resolve to the root itself;
        // the comparison ignores case.
        if (!t.StartsWith(k, StringComparison.OrdinalIgnoreCase) || t.Length == k.Length)
            throw new InvalidDataException("Geçersiz çıktı yolu");
        return t;
    }

    /// <summary>
    /// Deletes a folder recursively and swallows every error, as used for cleanup where a
    /// concurrent run may already have removed or taken the folder.
    /// </summary>
    static void SilSessiz(string klasor)
    {
        try { if (Directory.Exists(klasor)) Directory.Delete(klasor, true); } catch { /* yarış: başkası aldı */ }
    }

    /// <summary>Zip merkezi dizinindeki girdi sayısını okur (Length yerine resmî arşiv sayacı).</summary>
    static void GirdiSayisiniDenetle(byte[] v)
    {
        // The end-of-central-directory record is at least 22 bytes and may be followed by a
        // comment of up to 65535 bytes, so only that tail window is scanned backwards for the PK
        // 05 06 signature; with no comment it is found on the first step.
        for (int i = v.Length - 22; i >= 0 && i >= v.Length - 22 - 65535; i--)
            if (v[i] == 0x50 && v[i + 1] == 0x4B && v[i + 2] == 5 && v[i + 3] == 6)
            {
                // Offsets 10 and 11 of the record hold the little-endian 16-bit total entry count;
                // anything above AzamiGirdi is rejected.
                if ((v[i + 10] | (v[i + 11] << 8)) > AzamiGirdi)
                    throw new InvalidDataException("Arşivde çok fazla girdi");
                return;
            }
        // A buffer without the signature in that window is not treated as a zip at all.
        throw new InvalidDataException("Geçerli bir zip arşivi değil");
    }

    /// <summary>
    /// Reads one entry fully into memory under a byte limit and throws InvalidDataException when
    /// the limit is exceeded.
    /// </summary>
    static byte[] Oku(ZipArchiveEntry e, long sinir)
    {
        // The declared length is checked first; the running count in the loop enforces the limit
        // on the bytes actually decompressed, whatever the header declares.
        if (e.Length > sinir) throw new InvalidDataException("Arşiv girdisi çok büyük: " + e.Length);
        using var akis = e.Open();
        // Initial capacity is the smaller of the declared length and the limit; every limit passed
        // here fits in an int.
        using var ms = new MemoryStream((int)Math.Min(e.Length, sinir));
        var tampon = new byte[81920];
        int n;
        while ((n = akis.Read(tampon, 0, tampon.Length)) > 0)
        {
            if (ms.Length + n > sinir) throw new InvalidDataException("Arşiv girdisi çok büyük");
            ms.Write(tampon, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Honours UTF-8, UTF-16 LE and UTF-16 BE byte order marks; without a mark, a zero in the
    /// second byte only suggests UTF-16 LE (as in 3C 00 for '&lt;') and a zero in the first byte
    /// only suggests BE, otherwise UTF-8 is used; empty input gives an empty string.
    /// </summary>
    static string MetinCoz(byte[] b)
    {
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[1] == 0 && b[0] != 0) return Encoding.Unicode.GetString(b);
        if (b.Length >= 2 && b[0] == 0 && b[1] != 0) return Encoding.BigEndianUnicode.GetString(b);
        return Encoding.UTF8.GetString(b);
    }

    static XDocument XmlYukle(string metin)
    {
        // DTDs make the reader throw instead of being processed, no external resolver is set,
        // documents are capped at 16 million characters and entity expansion at 1024 characters,
        // and comments and processing instructions are dropped from the tree.
        var ayar = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 16000000,
            MaxCharactersFromEntities = 1024,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        };
        using var okuyucu = XmlReader.Create(new StringReader(metin), ayar);
        return XDocument.Load(okuyucu, LoadOptions.None);
    }

    /// <summary>
    /// Builds an ASCII folder name: lower-cases, maps Turkish letters to plain ones, keeps a-z and
    /// 0-9, turns any other run of characters into a single '-', stops at 40 characters, trims
    /// dashes and falls back to "gt" when nothing is left.
    /// </summary>
    static string KisaAd(string ad)
    {
        var sb = new StringBuilder();
        foreach (char c in ad.ToLowerInvariant())
        {
            char d = c switch { 'ı' => 'i', 'ş' => 's', 'ğ' => 'g', 'ü' => 'u', 'ö' => 'o',
                                'ç' => 'c', 'â' => 'a', 'î' => 'i', 'û' => 'u', _ => c };
            bool az = d is >= 'a' and <= 'z' or >= '0' and <= '9';
            if (az) sb.Append(d);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            if (sb.Length >= 40) break;
        }
        string s = sb.ToString().Trim('-');
        return s.Length == 0 ? "gt" : s;
    }

    /// <summary>
    /// Null-safe attribute read: a null element or a missing attribute gives null.
    /// </summary>
    static string? At(XElement? e, string ad) => e?.Attribute(ad)?.Value;

    /// <summary>GT özellik kapsayıcısındaki (Layer.Opacity, Layer.Crop …) ilk somut değer elementindeki öznitelik.</summary>
    static string? Ozellik(XElement el, string tur, string ozellik, string oznitelik)
        => el.Element(tur + "." + ozellik)?.Elements().FirstOrDefault()?.Attribute(oznitelik)?.Value;

    /// <summary>
    /// Parses a comma list such as "100,50"; Split stops at 8 parts, so any text after the seventh
    /// comma lands in the eighth part, fails to parse and becomes 0.
    /// </summary>
    static double[] Sayilar(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return [];
        string[] p = s.Split(',', 8);
        var r = new double[p.Length];
        for (int i = 0; i < p.Length; i++)
            r[i] = Sinirla(double.TryParse(p[i].Trim(), System.Globalization.NumberStyles.Float, Inv, out double v) ? v : 0);
        return r;
    }

    /// <summary>
    /// Missing positions read as 0, so callers can index short or empty arrays without checks.
    /// </summary>
    static double S(double[] d, int i) => i < d.Length ? d[i] : 0;

    /// <summary>
    /// Unparseable, null or non-finite text gives the supplied default; finite values pass through
    /// unclamped.
    /// </summary>
    static double Sayi(string? s, double varsayilan)
        => double.TryParse(s?.Trim(), System.Globalization.NumberStyles.Float, Inv, out double d) && double.IsFinite(d) ? d : varsayilan;

    /// <summary>
    /// Keeps coordinates finite and bounded so CSS output and later arithmetic cannot produce NaN,
    /// infinity or huge numbers.
    /// </summary>
    static double Sinirla(double v) => double.IsFinite(v) ? Math.Clamp(v, -1e6, 1e6) : 0;

    /// <summary>
    /// Returns a positive size capped at 100000; otherwise the default if it is positive, else 1,
    /// so Pozitif(0, 0) gives 1 and later divisions by this value never divide by zero.
    /// </summary>
    static double Pozitif(double v, double varsayilan) => v > 0 && double.IsFinite(v) ? Math.Min(v, 100000) : (varsayilan > 0 ? varsayilan : 1);

    /// <summary>CSS sayılarında nokta ondalık; yerel biçimde virgüllü çalışan sisteme karşı önlem.</summary>
    static string F(double v) => Math.Round(double.IsFinite(v) ? v : 0, 4).ToString("0.####", Inv);

    /// <summary>
    /// HTML-encodes text placed inside attributes and element content.
    /// </summary>
    static string Oz(string s) => WebUtility.HtmlEncode(s);

    /// <summary>Alan/şekil adı CSS tanıtıcısı olur; kontrol karakterleri ve tırnaklar yerine '_' konur.</summary>
    static string Temiz(string? ad)
    {
        if (string.IsNullOrEmpty(ad)) return "";
        var sb = new StringBuilder();
        foreach (char c in ad)
        {
            // The limit applies before trimming, so the result is at most 128 characters.
            if (sb.Length >= 128) break;
            sb.Append(char.IsControl(c) || c is '"' or '&' or '<' or '>' ? '_' : c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Accepts AARRGGBB or RRGGBB hex with any leading '#' characters removed, six digits getting
    /// full alpha; anything else gives null and callers substitute their own default.
    /// </summary>
    static Renk? RenkOku(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        string h = s.Trim().TrimStart('#');
        // Parses two hex digits at position i; it is only reached after the length and digit
        // checks below, because the conditional evaluates its branches lazily.
        byte B(int i) => byte.Parse(h.AsSpan(i, 2), System.Globalization.NumberStyles.HexNumber, Inv);
        // Example: "#80FF0000" gives A=128, R=255, G=0, B=0, whose Css is "rgba(255,0,0,0.502)".
        return (h.Length is 8 or 6) && h.All(Uri.IsHexDigit)
            ? new Renk(h.Length == 8 ? B(0) : (byte)255, B(h.Length == 8 ? 2 : 0),
                       B(h.Length == 8 ? 4 : 2), B(h.Length == 8 ? 6 : 4))
            : null;
    }

    /// <summary>
    /// Renk arguments are in A, R, G, B order, so Siyah is opaque black and Saydam is fully
    /// transparent.
    /// </summary>
    static readonly Renk Beyaz = new(255, 255, 255, 255);
    static readonly Renk Siyah = new(255, 0, 0, 0);
    static readonly Renk Saydam = new(0, 0, 0, 0);
    /// <summary>
    /// Invariant culture for all number parsing and formatting, so the result does not depend on
    /// the machine's decimal separator.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>CSS font-family mevkiine tırnaklanarak yazılır; değer açısal parantez ve noktalı virgülden temizlenir.</summary>
    static string YaziTipi(string? ad)
    {
        // Keeps only letters, digits, space, '-', '.' and '_' from the first 64 such characters,
        // so quotes cannot break out of the single-quoted name; "My Font;}" becomes "'My
        // Font',Arial,sans-serif".
        string t = new string(((ad ?? "").Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_')
                        .Take(64)).ToArray()).Trim();
        // An empty or fully stripped name falls back to the generic stack without a quoted family.
        return t.Length == 0 ? "Arial,sans-serif" : $"'{t}',Arial,sans-serif";
    }

    /// <summary>
    /// Maps weight names to CSS numeric weights; unknown names and null give 400, so "Regular" and
    /// "Normal" need no case.
    /// </summary>
    static string Kalinlik(string? s) => s switch
    {
        "Thin" => "100", "ExtraLight" or "UltraLight" => "200", "Light" => "300",
        "Medium" => "500", "SemiBold" or "DemiBold" => "600", "Bold" => "700",
        "ExtraBold" or "UltraBold" => "800", "Black" or "Heavy" or "ExtraBlack" or "UltraBlack" => "900",
        _ => "400"
    };

    /// <summary>
    /// Maps stretch names to CSS font-stretch keywords; unknown values and null give null and no
    /// property is written.
    /// </summary>
    static string? Genislet(string? s) => s switch
    {
        "UltraCondensed" => "ultra-condensed", "ExtraCondensed" => "extra-condensed",
        "Condensed" => "condensed", "SemiCondensed" => "semi-condensed",
        "SemiExpanded" => "semi-expanded", "Expanded" => "expanded",
        "ExtraExpanded" => "extra-expanded", "UltraExpanded" => "ultra-expanded",
        _ => null
    };

    // =====================================================================
    public sealed record Sonuc(string Sablon, bool Onbellekten, int Nesne, int Alan, int Resim,
                               IReadOnlyDictionary<string, int> Desteklenmeyen);

    /// <summary>
    /// Colour stored in A, R, G, B order; Css writes rgb() when fully opaque and rgba() with alpha
    /// scaled to 0..1 otherwise, while Rgb drops alpha for SVG stop-color, where opacity goes in a
    /// separate attribute.
    /// </summary>
    readonly record struct Renk(byte A, byte R, byte G, byte B)
    {
        public string Css => A == 255 ? $"rgb({R},{G},{B})" : $"rgba({R},{G},{B},{F(A / 255.0)})";
        public string Rgb => $"rgb({R},{G},{B})";
    }

    /// <summary>GT Layer/TextBlock/Rectangle/Ellipse/Triangle aynı Brush şeması.</summary>
    sealed class Firca
    {
        /// <summary>
        /// Brush type as written in the document; FircaOku defaults it to "Solid".
        /// </summary>
        public string Tur = "Solid";
        public Renk Renk = new(255, 255, 255, 255);
        /// <summary>
        /// Start and end points are fractions of the object box; the default runs top-centre to
        /// bottom-centre, which Gradyan turns into a 180deg gradient.
        /// </summary>
        public double Sx = .5, Sy = 0, Ex = .5, Ey = 1;
        /// <summary>
        /// Gradient stops as (position, colour), sorted by position in FircaOku and capped at 64.
        /// </summary>
        public readonly List<(double Konum, Renk Renk)> Duraklar = [];
        /// <summary>
        /// Url, Doseme and Orijinal are only filled for Bitmap brushes: resolved image url, tiling
        /// when either axis wraps, and natural size instead of stretching.
        /// </summary>
        public string? Url;
        public bool Doseme;
        public bool Orijinal;
        /// <summary>
        /// True only for gradient types with at least one stop; callers rely on it before reading
        /// Duraklar[0].
        /// </summary>
        public bool Gradyan => Tur is "LinearGradient" or "RadialGradient" && Duraklar.Count > 0;
    }

    /// <summary>GT Storyboard animasyonları girişe (başlangıç) ve Page transition çıkışına (Reverse ters çalışır) bölünür.</summary>
    sealed class Donusturucu(string cikti, string? gtxmlKlasoru, string ad)
    {
        /// <summary>
        /// _cikti is the temporary output folder that images go into, and _ad is the page title and
        /// the name exposed to the script.
        /// </summary>
        readonly string _cikti = cikti, _ad = ad;
        readonly string? _gtxmlKlasoru = gtxmlKlasoru;
        /// <summary>
        /// Set in Calistir for archive input and read by ResimUrl to find image entries; null for a
        /// bare XML file.
        /// </summary>
        ZipArchive? _za;
        /// <summary>
        /// Running total of image bytes copied out of the archive, checked against AzamiToplam.
        /// </summary>
        long _toplam;
        /// <summary>
        /// Maps a normalised resource file name to the archive entry name recorded as its source
        /// guid in resources.xml.
        /// </summary>
        readonly Dictionary<string, string> _kaynaklar = [];
        /// <summary>
        /// Per-image cache keyed by normalised path; a null value records a failed lookup so it is
        /// neither retried nor reported twice.
        /// </summary>
        readonly Dictionary<string, string?> _resimler = [];
        /// <summary>
        /// Object name to the first object rendered with that name; animations find their target
        /// here.
        /// </summary>
        readonly Dictionary<string, Nesne> _nesneler = new(StringComparer.Ordinal);
        /// <summary>
        /// Every rendered object in document order; Belge emits animation rules in this order.
        /// </summary>
        readonly List<Nesne> _sira = [];
        /// <summary>
        /// Case-insensitive set of field names already handed out, so "Title.Text" and "title.text"
        /// cannot both exist.
        /// </summary>
        readonly HashSet<string> _alanlar = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Field names in the order they were created; Belge writes them reversed into a meta tag.
        /// </summary>
        readonly List<string> _alanSirasi = [];
        /// <summary>
        /// Names of objects referenced by any Mask element; such objects are rendered hidden.
        /// </summary>
        readonly HashSet<string> _maskeler = new(StringComparer.Ordinal);
        /// <summary>
        /// Anonymous ticker descriptors (element id and speed in px/s) serialized into GT.kayanlar
        /// for the page script.
        /// </summary>
        readonly List<object> _kayanlar = [];
        readonly StringBuilder _css = new(), _kareler = new();
        /// <summary>
        /// Unsupported feature names with occurrence counts, exposed as Desteklenmeyen and written
        /// to the report.
        /// </summary>
        readonly Dictionary<string, int> _eksik = [];
        /// <summary>
        /// Composition size in composition units; Ucus uses it to place fly-ins outside the
        /// composition.
        /// </summary>
        double _kw = Genislik, _kh = Yukseklik;
        /// <summary>
        /// _id is one counter shared by object ids, image file names and SVG gradient ids, so none
        /// of them repeat; _anim numbers keyframes; _animSayisi enforces AzamiAnimasyon.
        /// </summary>
        int _id, _anim, _animSayisi;
        /// <summary>
        /// Set once any TransitionIn or TransitionOut storyboard is seen; reported in rapor.json,
        /// and _cikisVar also chooses the exit rule in Belge.
        /// </summary>
        bool _girisVar, _cikisVar;
        /// <summary>
        /// Longest delay plus duration among exit animations, in seconds; the root is hidden after
        /// this time.
        /// </summary>
        double _cikisSuresi;

        /// <summary>
        /// Counts recognised elements only; unknown element types are taken back out of the count.
        /// </summary>
        public int NesneSayisi { get; private set; }
        /// <summary>
        /// AlanSayisi is the number of distinct field names; ResimSayisi counts image files copied
        /// out of the archive.
        /// </summary>
        public int AlanSayisi => _alanlar.Count;
        public int ResimSayisi { get; private set; }
        public IReadOnlyDictionary<string, int> Desteklenmeyen => _eksik;

        // =================================================================
        public string Calistir(ZipArchive? za, byte[]? xmlVeri)
        {
            // Kept for ResimUrl, which is called while the tree is rendered.
            _za = za;
            if (za is not null)
            {
                // Rechecked on the parsed archive in addition to the raw scan made by Aktar.
                if (za.Entries.Count > AzamiGirdi) throw new InvalidDataException("Arşivde çok fazla girdi");
                // A root-level document.xml is preferred; otherwise the first entry ending in
                // .gtxml is used; with neither the import fails.
                ZipArchiveEntry? belge = za.Entries.FirstOrDefault(e =>
                    e.FullName.Equals("document.xml", StringComparison.OrdinalIgnoreCase))
                    ?? za.Entries.FirstOrDefault(e => e.FullName.EndsWith(".gtxml", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("Arşivde document.xml yok");
                xmlVeri = Oku(belge, AzamiBelge);
                ZipArchiveEntry? kaynaklarGirdisi = za.Entries.FirstOrDefault(e =>
                    e.FullName.Equals("resources.xml", StringComparison.OrdinalIgnoreCase));
                // resources.xml is optional and capped at 1 MiB; it only feeds the
                // file-name-to-entry map used for images.
                if (kaynaklarGirdisi is not null) KaynaklariOku(XmlYukle(MetinCoz(Oku(kaynaklarGirdisi, 1 << 20))));
            }

            // xmlVeri is non-null here: it is either passed in for bare XML or was read from the
            // archive above.
            XElement kok = XmlYukle(MetinCoz(xmlVeri!)).Root
                ?? throw new InvalidDataException("GT belgesi değil (Composition yok)");
            // Only the local name is compared, so the Composition root is accepted under any XML
            // namespace.
            if (kok.Name.LocalName != "Composition")
                throw new InvalidDataException("GT belgesi değil (Composition yok)");
            // Missing or invalid Width/Height fall back to 1920x1080; a zero or negative value
            // also ends up as the default.
            _kw = Pozitif(Sayi(At(kok, "Width"), Genislik), Genislik);
            _kh = Pozitif(Sayi(At(kok, "Height"), Yukseklik), Yukseklik);

            // Mask targets are collected before rendering because Ac hides each masked object as
            // it writes it; collecting them later would leave earlier objects visible.
            foreach (XElement m in kok.Descendants().Where(e => e.Name.LocalName == "Mask"))
            {
                string? n = At(m, "Object");
                if (n is { Length: > 0 }) _maskeler.Add(n);
            }

            var s = new StringBuilder();
            // The top level starts at origin 0,0 with scale 1 and depth 0.
            Kompozisyon(kok, s, 0, 0, 1, 1, 0);
            // Must run after rendering, since animations resolve their targets through _nesneler.
            Animasyonlar(kok);
            return Belge(s.ToString());
        }

        /// <summary>
        /// Field names are sorted in the report; the default JavaScript encoder escapes
        /// HTML-sensitive and non-ASCII characters.
        /// </summary>
        public string RaporJson() => JsonSerializer.Serialize(new
        {
            Surum = Surum, Nesne = NesneSayisi, Alanlar = _alanlar.OrderBy(x => x).ToArray(),
            Resim = ResimSayisi, Giris = _girisVar, Cikis = _cikisVar, Desteklenmeyen = _eksik
        }, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.Default });

        void Eksik(string ne)
        {
            // Keys keep only letters, digits and dots, up to 48 characters; Eksik("Effect." +
            // null) records "Effect." and Eksik("Brush.Foo Bar") records "Brush.FooBar".
            string temizAd = new(ne.Where(c => char.IsLetterOrDigit(c) || c == '.').Take(48).ToArray());
            // Input that keeps nothing is counted under "?".
            if (temizAd.Length == 0) temizAd = "?";
            _eksik[temizAd] = _eksik.GetValueOrDefault(temizAd) + 1;
        }

        void KaynaklariOku(XDocument r)
        {
            // Each resource element with both a filename and a source guid is recorded; a later
            // duplicate name overwrites an earlier one.
            foreach (XElement res in r.Descendants().Where(x => x.Name.LocalName == "resource"))
            {
                string? ad = At(res, "filename");
                string? guid = res.Elements().FirstOrDefault(x => x.Name.LocalName == "source")?.Attribute("guid")?.Value;
                if (!string.IsNullOrWhiteSpace(ad) && !string.IsNullOrWhiteSpace(guid))
                    _kaynaklar[Anahtar(ad)] = guid.Trim();
            }
        }

        /// <summary>
        /// "Images/Logo.PNG" and " images\logo.png" give the same key, so references match
        /// regardless of slash direction, case and surrounding spaces.
        /// </summary>
        static string Anahtar(string s) => s.Trim().Replace('/', '\\').ToLowerInvariant();

        // =================================================================
        string? ResimUrl(string? kaynak)
        {
            // Empty or over-long references return null at once, without caching and without being
            // counted as missing.
            if (string.IsNullOrWhiteSpace(kaynak) || kaynak.Length > 1024) return null;
            string a = Anahtar(kaynak);
            // A cached entry, including a cached failure, is returned without touching the archive
            // or disk again.
            if (_resimler.TryGetValue(a, out string? onceki)) return onceki;
            string? url = null;
            try
            {
                ZipArchiveEntry? e = null;
                if (_za is not null)
                {
                    // The resources.xml mapping is tried first, then the reference itself as an
                    // entry path with forward slashes.
                    if (_kaynaklar.TryGetValue(a, out string? guid)) e = _za.GetEntry(guid);
                    e ??= _za.GetEntry(kaynak.Trim().Replace('\\', '/'));
                }
                // When no entry matches, or the input is a bare XML file, the reference is treated
                // as a local file path.
                if (e is not null)
                {
                    byte[] b = Oku(e, AzamiResim);
                    // Exceeding the total image budget throws InvalidDataException, which is
                    // rethrown below and aborts the whole import; other read errors only make this
                    // image missing.
                    if (_toplam + b.Length > AzamiToplam) throw new InvalidDataException("Arşivdeki resimler çok büyük");
                    // The file type comes from the leading bytes, not from the name; bytes of an
                    // unrecognised type are not written and are counted as Bitmap.Bicim.
                    string? uzanti = ResimTuru(b);
                    if (uzanti is not null)
                    {
                        _toplam += b.Length;
                        // File names come from the shared counter, for example "r7.png", so they
                        // never collide within one output folder.
                        string dosya = "r" + ++_id + uzanti;
                        Directory.CreateDirectory(AltYol(_cikti, "res"));
                        File.WriteAllBytes(AltYol(_cikti, Path.Combine("res", dosya)), b);
                        ResimSayisi++;
                        url = "res/" + dosya;
                    }
                    else Eksik("Bitmap.Bicim");
                }
                else url = YerelResim(kaynak.Trim());   // GT'nin mutlak ve belge-göreli yolları
            }
            catch (InvalidDataException) { throw; }
            catch { url = null; }   // zip sıkıştırma hatası, okunamayan dosya vb.
            // Every failed reference is counted once here, including unrecognised types that were
            // also counted as Bitmap.Bicim.
            if (url is null) Eksik("Bitmap.Bulunamadi");
            // The result is cached whether or not it succeeded.
            _resimler[a] = url;
            return url;
        }

        /// <summary>GT bitmap kaynağı mutlak Windows yolu veya .gtxml klasörüne göre göreli bir dosya olabilir.</summary>
        string? YerelResim(string yol)
        {
            string tam;
            // Fully qualified paths are used as given; relative paths resolve only against the
            // .gtxml folder, and AltYol rejects any that climb out of it.
            if (Path.IsPathFullyQualified(yol))
                tam = Path.GetFullPath(yol);
            else if (_gtxmlKlasoru is not null)
            {
                try { tam = AltYol(_gtxmlKlasoru, yol); }
                catch (InvalidDataException) { return null; }   // ../ ile dosyanın dışına çıkan yol
            }
            else return null;
            // Only drive-letter paths of the form X:\ pass, so UNC paths such as
            // \\host\share\a.png and non-Windows paths return null.
            if (tam.Length < 4 || !char.IsAsciiLetter(tam[0]) || tam[1] != ':' || tam[2] != '\\') return null;
            string ext = Path.GetExtension(tam).ToLowerInvariant();
            // Only common web image extensions are accepted; unlike archive entries, local files
            // are not checked by content.
            if (ext is not (".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp")) return null;
            var fi = new FileInfo(tam);
            if (!fi.Exists || fi.Length > AzamiResim) return null;
            return new Uri(tam).AbsoluteUri.Replace("'", "%27").Replace("(", "%28").Replace(")", "%29")
                   .Replace("\"", "%22");
        }

        /// <summary>
        /// Returns an extension for PNG, JPEG, GIF, BMP or WebP (RIFF with WEBP at offset 8) from
        /// the leading signature bytes, or null.
        /// </summary>
        static string? ResimTuru(byte[] b)
        {
            bool ImzaVar(params byte[] i) => b.Length >= i.Length && i.Select((x, k) => b[k] == x).All(x => x);
            if (ImzaVar(0x89, 0x50, 0x4E, 0x47)) return ".png";
            if (ImzaVar(0xFF, 0xD8, 0xFF)) return ".jpg";
            if (ImzaVar(0x47, 0x49, 0x46, 0x38)) return ".gif";
            if (ImzaVar(0x42, 0x4D)) return ".bmp";
            if (b.Length >= 12 && ImzaVar(0x52, 0x49, 0x46, 0x46) && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return ".webp";
            return null;
        }

        // =================================================================
        void Kompozisyon(XElement comp, StringBuilder sb, double ox, double oy, double sx, double sy, int derinlik)
        {
            // Only direct children are handled here; nested compositions are reached through
            // Katman, which calls back in with the layer's origin and scale.
            foreach (XElement el in comp.Elements())
            {
                string tur = el.Name.LocalName;
                // Property elements (names containing '.') and Storyboards are skipped and not
                // counted as objects.
                if (tur.Contains('.') || tur == "Storyboard") continue;
                // The count is raised before dispatch, so the limit also covers nested objects;
                // exceeding it aborts the import.
                if (++NesneSayisi > AzamiNesne) throw new InvalidDataException("Çok fazla nesne");
                switch (tur)
                {
                    case "Layer": Katman(el, sb, ox, oy, sx, sy, derinlik); break;
                    case "TextBlock": Metin(el, sb, ox, oy, sx, sy, false); break;
                    case "Ticker": Metin(el, sb, ox, oy, sx, sy, true); break;
                    case "Image": Resim(el, sb, ox, oy, sx, sy); break;
                    case "Rectangle": case "Ellipse": Sekil(el, sb, ox, oy, sx, sy); break;
                    case "Triangle": case "RightTriangle": Ucgen(el, sb, ox, oy, sx, sy); break;
                    // Unknown element types are reported and taken back out of the count.
                    default: Eksik(tur); NesneSayisi--; break;
                }
            }
        }

        Nesne Ac(XElement el, StringBuilder sb, double ox, double oy, double sx, double sy, out double w, out double h)
        {
            // Dimensions holds "width,height" and Location holds "x,y", both in the parent
            // composition's units.
            double[] d = Sayilar(At(el, "Dimensions"));
            double[] l = Sayilar(At(el, "Location"));
            double x = Sinirla(S(l, 0)), y = Sinirla(S(l, 1));
            w = Math.Max(0, Sinirla(S(d, 0))); h = Math.Max(0, Sinirla(S(d, 1)));
            // Nesne stores stage coordinates: a child at 40,20 inside a layer at 100,50 whose
            // content is scaled by 0.5 gets X = 100 + 40*0.5 = 120; the CSS keeps local values
            // because the nested divs apply the offset and scale.
            var n = new Nesne { Id = "g" + ++_id, X = ox + x * sx, Y = oy + y * sy, W = w * sx, H = h * sy, Psx = sx, Psy = sy };
            string? ad = At(el, "Name") ?? "";
            // The first object with a given name becomes the animation target; later duplicates
            // stay unreachable by name.
            if (ad.Length > 0) _nesneler.TryAdd(ad, n);
            _sira.Add(n);

            sb.Append("<div class=\"o\" id=\"").Append(n.Id).Append("\" style=\"left:").Append(F(x))
              .Append("px;top:").Append(F(y)).Append("px;");
            // Without two Dimensions values no size is written, which lets text size itself.
            if (d.Length >= 2) sb.Append("width:").Append(F(w)).Append("px;height:").Append(F(h)).Append("px;");
            if (_maskeler.Contains(ad)) sb.Append("display:none;");
            // The wrapper div is left open; each renderer appends its content and then closes it.
            sb.Append("\">");
            return n;
        }

        /// <summary>Ortak özellikler: opacity, visible, transform (Rotate/Skew/Flip), effect (Skew/Flip/Shadow), crop, mask.</summary>
        string Ortak(XElement el, string tur, out string? golge)
        {
            var s = new StringBuilder();
            // Opacity is written only below 1 and is clamped to 0..1.
            double op = Sayi(At(el, "Opacity"), 1);
            if (op < 1) s.Append("opacity:").Append(F(Math.Clamp(op, 0, 1))).Append(';');
            if (string.Equals(At(el, "Visible"), "False", StringComparison.OrdinalIgnoreCase)) s.Append("visibility:hidden;");

            var donusumler = new List<string>();
            // Transform Rotate holds X, Y and Z rotations in radians; zero components are omitted.
            double[] a = Sayilar(Ozellik(el, tur, "Transform", "Rotate"));
            if (S(a, 0) != 0) donusumler.Add("rotateX(" + F(S(a, 0)) + "rad)");
            if (S(a, 1) != 0) donusumler.Add("rotateY(" + F(S(a, 1)) + "rad)");
            if (S(a, 2) != 0) donusumler.Add("rotate(" + F(S(a, 2)) + "rad)");

            golge = null;
            // Effects are applied in document order; Skew and Flip add to the transform list, and
            // the last Shadow wins.
            foreach (XElement ef in el.Element(tur + ".Effects")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                string? type = At(ef, "Type");
                switch (type)
                {
                    case "Skew":
                        double[] sk = Sayilar(At(ef, "Angle"));
                        // Skew angles are clamped to ±89 degrees, keeping clear of 90 degrees
                        // where the skew becomes unbounded.
                        donusumler.Add($"skew({F(Math.Clamp(S(sk, 0), -89, 89))}deg,{F(Math.Clamp(S(sk, 1), -89, 89))}deg)");
                        break;
                    case "FlipX": donusumler.Add("scaleX(-1)"); break;
                    case "FlipY": donusumler.Add("scaleY(-1)"); break;
                    case "Shadow":
                        Renk gr = RenkOku(At(ef, "Color")) ?? Siyah;
                        double[] of = Sayilar(At(ef, "Offset"));
                        // BlurAmount is clamped to 0..100 and doubled to get the CSS blur radius;
                        // offsets are clamped to ±500 px.
                        double bl = Math.Clamp(Sayi(At(ef, "BlurAmount"), 0), 0, 100) * 2;
                        golge = $"{F(Math.Clamp(S(of, 0), -500, 500))}px {F(Math.Clamp(S(of, 1), -500, 500))}px {F(bl)}px {gr.Css}";
                        break;
                    default: Eksik("Effect." + At(ef, "Type")); break;
                }
            }
            // Rotations come first and then effect transforms, all in one transform property.
            if (donusumler.Count > 0) s.Append("transform:").Append(string.Join(" ", donusumler)).Append(';');

            // Crop Range holds left, top, right and bottom as 0..1 fractions of the box;
            // "0.1,0,0.9,1" becomes inset(0% 10% 0% 10%), and a full range writes no clip.
            double[] r = Sayilar(Ozellik(el, tur, "Crop", "Range"));
            if (r.Length >= 4)
            {
                double x = Math.Clamp(r[0], 0, 1), y = Math.Clamp(r[1], 0, 1), z = Math.Clamp(r[2], 0, 1), t = Math.Clamp(r[3], 0, 1);
                if (x > 0 || y > 0 || z < 1 || t < 1)
                    s.Append($"clip-path:inset({F(y * 100)}% {F((1 - z) * 100)}% {F((1 - t) * 100)}% {F(x * 100)}%);");
            }
            // Mask, Bounding and Geometry properties are not rendered, only reported.
            foreach (string m in new[] { "Mask", "Bounding", "Geometry" })
                if (el.Element(tur + "." + m) is not null) Eksik(m);
            return s.ToString();
        }

        void Katman(XElement el, StringBuilder sb, double ox, double oy, double sx, double sy, int derinlik)
        {
            Nesne n = Ac(el, sb, ox, oy, sx, sy, out double w, out double h);
            string s = Ortak(el, "Layer", out string? golge);
            // The nested Composition, when present, sets the inner coordinate space.
            XElement? ic = el.Element("Layer.Composition")?.Elements().FirstOrDefault(e => e.Name.LocalName == "Composition");
            // Inner size defaults to the layer's own size, and Pozitif keeps it at least 1.
            double kw = Pozitif(Sayi(At(ic, "Width"), w), w);
            double kh = Pozitif(Sayi(At(ic, "Height"), h), h);
            // Fit factor from inner composition to layer box; a 960x540 layer holding a 1920x1080
            // composition gives 0.5 on both axes, and a zero layer dimension gives 1.
            double ecx = kw > 0 && w > 0 ? w / kw : 1;
            double ecy = kh > 0 && h > 0 ? h / kh : 1;
            // The layer shadow is a drop-shadow filter so it follows the visible content rather
            // than the box.
            if (golge is not null) s += "filter:drop-shadow(" + golge + ");";

            // The outer wrapper carries the common styles; the inner .ks div has the inner
            // composition's size and is scaled from its top-left corner into the layer box.
            sb.Append("<div class=\"i k\" style=\"").Append(Oz(s)).Append("\">")
              .Append("<div class=\"ks\" style=\"width:").Append(F(kw)).Append("px;height:").Append(F(kh)).Append("px;");
            if (Math.Abs(ecx - 1) > 1e-6 || Math.Abs(ecy - 1) > 1e-6)
                sb.Append("transform:scale(").Append(F(ecx)).Append(',').Append(F(ecy)).Append(");");
            sb.Append("\">");
            if (ic is not null)
            {
                // Past the depth limit the layer box is still written but its content is skipped
                // and reported.
                if (derinlik + 1 > AzamiDerinlik) Eksik("Layer.Derinlik");
                else Kompozisyon(ic, sb, n.X, n.Y, sx * ecx, sy * ecy, derinlik + 1);
            }
            // Closes the .ks div, the layer wrapper and the div opened by Ac.
            sb.Append("</div></div></div>");
        }

        void Metin(XElement el, StringBuilder sb, double ox, double oy, double sx, double sy, bool kayan)
        {
            string tur = el.Name.LocalName;
            Nesne n = Ac(el, sb, ox, oy, sx, sy, out double w, out double h);
            var s = new StringBuilder(Ortak(el, tur, out string? golge));
            Firca? dolgu = FircaOku(el.Element(tur + ".Fill"));
            Firca? cizgi = FircaOku(el.Element(tur + ".Stroke"));
            // For tickers the first TextBlock in Ticker.Template supplies font values and text
            // that the Ticker itself lacks.
            XElement? tmpl = kayan ? el.Element("Ticker.Template")?.Elements().FirstOrDefault(e => e.Name.LocalName == "TextBlock") : null;

            // Font size defaults to 48 and is clamped to 1..2000 px; the same value seeds the
            // shrink-to-fit script.
            double fs = Math.Clamp(Sayi(At(el, "FontSize") ?? At(tmpl, "FontSize"), 48), 1, 2000);
            s.Append("font-family:").Append(YaziTipi(At(el, "FontFamily") ?? At(tmpl, "FontFamily"))).Append(';');
            s.Append("font-size:").Append(F(fs)).Append("px;");
            s.Append("font-weight:").Append(Kalinlik(At(el, "FontWeight") ?? At(tmpl, "FontWeight"))).Append(';');
            string? stil = At(el, "FontStyle") ?? At(tmpl, "FontStyle");
            if (stil is "Italic" or "Oblique") s.Append("font-style:italic;");
            string? gnsl = Genislet(At(el, "FontStretch"));
            if (gnsl is not null) s.Append("font-stretch:").Append(gnsl).Append(';');
            if (At(el, "TextEffect") == "Uppercase") s.Append("text-transform:uppercase;");
            else if (At(el, "TextEffect") == "Lowercase") s.Append("text-transform:lowercase;");
            if (el.Element(tur + ".TextDecorations") is not null) s.Append("text-decoration:underline;");

            // A gradient fill paints a clipped background through the text, with the first stop as
            // plain colour for engines without text clipping; tickers and the other cases get a
            // plain colour: transparent, first gradient stop, the brush colour, or white with no
            // fill.
            if (dolgu is not null && dolgu.Gradyan && !kayan)
                s.Append("color:").Append(dolgu.Duraklar[0].Renk.Css).Append(";background:")
                 .Append(Gradyan(dolgu, w, h)).Append(";-webkit-background-clip:text;background-clip:text;-webkit-text-fill-color:transparent;");
            else s.Append("color:").Append((dolgu?.Tur == "Transparent" ? Saydam : dolgu?.Gradyan == true ? dolgu.Duraklar[0].Renk : dolgu?.Renk ?? Beyaz).Css).Append(';');

            // Text stroke needs both a positive StrokeThickness (clamped to 100) and a Stroke
            // brush; only the brush's plain colour is used.
            double cizgiKalinligi = Math.Clamp(Sayi(At(el, "StrokeThickness"), 0), 0, 100);
            if (cizgiKalinligi > 0 && cizgi is not null)
                s.Append("-webkit-text-stroke:").Append(F(cizgiKalinligi)).Append("px ").Append(cizgi.Renk.Css).Append(';');
            if (golge is not null) s.Append("text-shadow:").Append(golge).Append(';');

            // The text div is a flex box, so horizontal alignment sets justify-content as well as
            // text-align, and vertical alignment sets align-items.
            string hiza = At(el, "TextAlign") ?? "Left";
            string dikey = At(el, "VerticalAlign") ?? "Top";
            s.Append("justify-content:").Append(hiza switch { "Center" => "center", "Right" => "flex-end", _ => "flex-start" }).Append(';');
            s.Append("text-align:").Append(hiza switch { "Right" => "right", "Center" => "center", "Justify" => "justify", _ => "left" }).Append(';');
            s.Append("align-items:").Append(dikey switch { "Center" => "center", "Bottom" => "flex-end", _ => "flex-start" }).Append(';');

            // Missing text defaults to "Text"; tickers prefer the template's text.
            string metin = (kayan ? At(tmpl, "Text") ?? At(el, "Text") : At(el, "Text")) ?? "Text";
            // CRLF and lone CR become LF so pre and pre-wrap white-space render one break each.
            metin = metin.Replace("\r\n", "\n").Replace('\r', '\n');

            // A field name is created for every visible text object, even when it is unnamed.
            string? alan = AlanAdi(el, ".Text");
            // Tickers become a clipped .ky box with an inner .kt strip that the page script moves
            // left each frame, wrapping to the right edge once it has fully passed the left edge.
            if (kayan)
            {
                sb.Append("<div class=\"i ky\" style=\"").Append(Oz(s.ToString())).Append("\">")
                  .Append("<div class=\"kt\"");
                if (alan is not null) sb.Append(" data-alan=\"").Append(Oz(alan)).Append('"');
                sb.Append('>').Append(WebUtility.HtmlEncode(metin)).Append("</div></div></div>");
                // Speed defaults to 4 and is clamped to 0..100, then multiplied by 60 to give
                // pixels per second, so the default is 240 px/s.
                _kayanlar.Add(new { id = n.Id, hiz = Math.Clamp(Sayi(At(el, "Speed"), 4), 0, 100) * 60 });
                return;
            }

            // Text wraps unless TextWordWrapping is NoWrap; wrapping keeps explicit line breaks.
            bool sarma = At(el, "TextWordWrapping") != "NoWrap";
            s.Append(sarma ? "white-space:pre-wrap;overflow-wrap:break-word;" : "white-space:pre;");
            double[] d = Sayilar(At(el, "Dimensions"));
            // Without Dimensions the text is taken out of the full-size absolute layout and sizes
            // to its content.
            if (d.Length < 2) s.Append("position:relative;width:auto;height:auto;"); // otomatik boyut: metin kendi ölçüsü
            // Shrink-to-fit needs a fixed box; data-fs gives the script the starting size it
            // shrinks from.
            bool sigdir = At(el, "AutoSize") == "Shrink" && d.Length >= 2;
            sb.Append("<div class=\"i t").Append(sigdir ? " sig" : "").Append('"');
            if (alan is not null) sb.Append(" data-alan=\"").Append(Oz(alan)).Append('"');
            if (sigdir) sb.Append(" data-fs=\"").Append(F(fs)).Append('"');
            sb.Append(" style=\"").Append(Oz(s.ToString())).Append("\">")
              .Append(WebUtility.HtmlEncode(metin)).Append("</div></div>");
        }

        void Resim(XElement el, StringBuilder sb, double ox, double oy, double sx, double sy)
        {
            Ac(el, sb, ox, oy, sx, sy, out _, out _);
            var s = new StringBuilder(Ortak(el, "Image", out string? golge));
            // The image source is read from the Image.Bitmap property and resolved through the
            // archive or the local disk.
            string? url = ResimUrl(Ozellik(el, "Image", "Bitmap", "Source"));
            // SizeMode maps to object-fit; unknown or missing values keep the aspect ratio inside
            // the box.
            s.Append("object-fit:").Append(At(el, "SizeMode") switch
            {
                "Stretch" => "fill",                               // GT Stretch boyutlara uyar (en-boy bozar)
                "UniformToFill" or "Fill" or "Crop" => "cover",   // Crop = boşluksuz doldur (taşanı kırpar)
                "None" or "Original" => "none",
                _ => "contain"
            }).Append(';');
            if (golge is not null) s.Append("filter:drop-shadow(").Append(golge).Append(");");
            // An unresolved image stays in the page hidden, keeping its field so a later write
            // through the page script can set src and show it.
            if (url is null) s.Append("display:none;");
            string? alan = AlanAdi(el, ".Source");
            sb.Append("<img class=\"i\"");
            if (alan is not null) sb.Append(" data-alan=\"").Append(Oz(alan)).Append('"');
            if (url is not null) sb.Append(" src=\"").Append(Oz(url)).Append('"');
            sb.Append(" alt=\"\" style=\"").Append(Oz(s.ToString())).Append("\"></div>");
        }

        void Sekil(XElement el, StringBuilder sb, double ox, double oy, double sx, double sy)
        {
            string tur = el.Name.LocalName;
            Ac(el, sb, ox, oy, sx, sy, out double w, out double h);
            var s = new StringBuilder(Ortak(el, tur, out string? golge));
            Firca? dolgu = FircaOku(el.Element(tur + ".Fill"));
            Firca? cizgi = FircaOku(el.Element(tur + ".Stroke"));

            // Background comes from ArkaPlan: a gradient, a bitmap, or a plain colour; a
            // Transparent fill writes nothing.
            if (dolgu is not null)
            {
                string? arka = ArkaPlan(dolgu, w, h);
                if (arka is not null) s.Append("background:").Append(arka).Append(';');
            }
            // Stroke becomes a solid border drawn inside the box (border-box sizing), clamped to
            // 1000 px; a gradient stroke uses its first stop.
            double cizgiKalinligi = Math.Clamp(Sayi(At(el, "StrokeThickness"), 0), 0, 1000);
            if (cizgiKalinligi > 0 && cizgi is not null && cizgi.Tur != "Transparent")
                s.Append("border:").Append(F(cizgiKalinligi)).Append("px solid ")
                 .Append((cizgi.Gradyan ? cizgi.Duraklar[0].Renk : cizgi.Renk).Css).Append(';');
            // Ellipses use a 50% radius; rectangles read Radius "x,y" with y defaulting to x and
            // negative values treated as 0.
            if (tur == "Ellipse") s.Append("border-radius:50%;");
            else
            {
                double[] ry = Sayilar(At(el, "Radius"));
                double x = Math.Max(0, S(ry, 0)), y = Math.Max(0, ry.Length > 1 ? ry[1] : x);
                if (x > 0 || y > 0) s.Append("border-radius:").Append(F(x)).Append("px/").Append(F(y)).Append("px;");
            }
            if (golge is not null) s.Append("box-shadow:").Append(golge).Append(';');

            // data-sekil carries the sanitised name so the page script can recolour the shape by
            // name.
            sb.Append("<div class=\"i\" data-sekil=\"").Append(Oz(Temiz(At(el, "Name"))))
              .Append("\" style=\"").Append(Oz(s.ToString())).Append("\"></div></div>");
        }

        void Ucgen(XElement el, StringBuilder sb, double ox, double oy, double sx, double sy)
        {
            string tur = el.Name.LocalName;
            Ac(el, sb, ox, oy, sx, sy, out double w, out double h);
            string s = Ortak(el, tur, out string? golge);
            if (golge is not null) s += "filter:drop-shadow(" + golge + ");";
            Firca? dolgu = FircaOku(el.Element(tur + ".Fill"));
            Firca? cizgi = FircaOku(el.Element(tur + ".Stroke"));

            // A minimum of .01 keeps the viewBox non-degenerate for zero-sized objects.
            double gw = Math.Max(w, .01), gh = Math.Max(h, .01);
            // For 200x100, Triangle gives "100,0 200,100 0,100" (apex at top centre) and
            // RightTriangle gives "0,0 200,100 0,100" (right angle at bottom left).
            string noktalar = tur == "Triangle"
                ? $"{F(gw / 2)},0 {F(gw)},{F(gh)} 0,{F(gh)}" : $"0,0 {F(gw)},{F(gh)} 0,{F(gh)}";
            // Gradient ids use the shared counter so several triangles on one page never clash.
            string id = "lg" + ++_id, tanimlar = "", dolguDegeri;
            if (dolgu is not null && dolgu.Gradyan)
            {
                // Radial gradients are always centred; linear ones use StartPoint/EndPoint as
                // fractions of the bounding box.
                var g = new StringBuilder(dolgu.Tur == "RadialGradient"
                    ? "<radialGradient id=\"" + id + "\" cx=\"0.5\" cy=\"0.5\" r=\"0.5\">"
                    : $"<linearGradient id=\"{id}\" x1=\"{F(dolgu.Sx)}\" y1=\"{F(dolgu.Sy)}\" x2=\"{F(dolgu.Ex)}\" y2=\"{F(dolgu.Ey)}\">");
                foreach (var (konum, renk) in dolgu.Duraklar)
                    g.Append($"<stop offset=\"{F(Math.Clamp(konum, 0, 1))}\" stop-color=\"{renk.Rgb}\" stop-opacity=\"{F(renk.A / 255.0)}\"/>");
                g.Append(dolgu.Tur == "RadialGradient" ? "</radialGradient>" : "</linearGradient>");
                tanimlar = "<defs>" + g + "</defs>";
                dolguDegeri = "url(#" + id + ")";
            }
            else dolguDegeri = dolgu is null || dolgu.Tur == "Transparent" ? "none" : dolgu.Renk.Css;

            double cizgiKalinligi = Math.Clamp(Sayi(At(el, "StrokeThickness"), 0), 0, 1000);
            // Stroke attributes are only written for a positive thickness with a non-transparent
            // stroke brush; a gradient stroke falls back to its Renk field.
            string cizgiOznitelikleri = cizgiKalinligi > 0 && cizgi is not null && cizgi.Tur != "Transparent"
                ? $" stroke=\"{cizgi.Renk.Css}\" stroke-width=\"{F(cizgiKalinligi)}\" stroke-linejoin=\"round\"" : "";
            // preserveAspectRatio none stretches the polygon to the box instead of letterboxing
            // it.
            sb.Append("<svg class=\"i\" data-sekil=\"").Append(Oz(Temiz(At(el, "Name"))))
              .Append("\" viewBox=\"0 0 ").Append(F(gw)).Append(' ').Append(F(gh))
              .Append("\" preserveAspectRatio=\"none\" style=\"").Append(Oz(s)).Append("\">")
              .Append(tanimlar).Append("<polygon points=\"").Append(noktalar).Append("\" fill=\"").Append(dolguDegeri)
              .Append('"').Append(cizgiOznitelikleri).Append("/></svg></div>");
        }

        // =================================================================
        string? AlanAdi(XElement el, string sonek)
        {
            // Objects whose DataFlags contain Hidden get no field name and so cannot be written
            // from outside.
            if ((At(el, "DataFlags") ?? "").Contains("Hidden", StringComparison.OrdinalIgnoreCase)) return null;
            string ad = Temiz(At(el, "Name"));
            // Unnamed objects use their element type plus the current counter value, for example
            // "TextBlock12".
            if (ad.Length == 0) ad = el.Name.LocalName + _id;
            string anahtar = ad + sonek;
            // On a clash a number is appended before the suffix: "Title.Text" taken gives
            // "Title2.Text", then "Title3.Text", compared without regard to case.
            for (int i = 2; !_alanlar.Add(anahtar); i++) anahtar = ad + i + sonek;
            _alanSirasi.Add(anahtar);
            return anahtar;
        }

        /// <summary>GT Brush: Solid/LinearGradient/RadialGradient/Bitmap/Transparent. StartPoint/EndPoint göreli 0..1.</summary>
        Firca? FircaOku(XElement? kap)
        {
            // Only the first Brush child is read; a missing container or brush gives null.
            XElement? r = kap?.Elements().FirstOrDefault(e => e.Name.LocalName == "Brush");
            if (r is null) return null;
            // Type defaults to Solid and colour to white.
            var f = new Firca { Tur = At(r, "Type") ?? "Solid", Renk = RenkOku(At(r, "Color")) ?? Beyaz };
            double[] s = Sayilar(At(r, "StartPoint")), e = Sayilar(At(r, "EndPoint"));
            if (s.Length >= 2) { f.Sx = s[0]; f.Sy = s[1]; }
            if (e.Length >= 2) { f.Ex = e[0]; f.Ey = e[1]; }
            // Stops beyond 64 are ignored; a missing position reads as 0 and a missing colour as
            // transparent.
            foreach (XElement d in r.Element("Brush.Stops")?.Elements() ?? Enumerable.Empty<XElement>())
                if (f.Duraklar.Count < 64)
                    f.Duraklar.Add((Sayi(At(d, "Position"), 0), RenkOku(At(d, "Color")) ?? Saydam));
            // Stops are sorted by position because CSS and SVG expect increasing offsets.
            f.Duraklar.Sort((a, b) => a.Konum.CompareTo(b.Konum));
            if (f.Tur == "Bitmap")
            {
                // The bitmap is resolved through the same path and cache as Image sources.
                f.Url = ResimUrl(r.Element("Brush.Bitmap")?.Elements().FirstOrDefault()?.Attribute("Source")?.Value);
                f.Doseme = At(r, "WrapX") == "Wrap" || At(r, "WrapY") == "Wrap";
                f.Orijinal = At(r, "BitmapSizeMode") == "Original";
            }
            else if (f.Tur is not ("Solid" or "Transparent" or "LinearGradient" or "RadialGradient")) Eksik("Brush." + f.Tur);
            return f;
        }

        /// <summary>Arka plan ataması: duraklar tanımlıysa gradyan (Bitmap dolguyu da kapsar).</summary>
        static string? ArkaPlan(Firca f, double w, double h) => f.Tur switch
        {
            "Transparent" => null,
            "Bitmap" when f.Url is not null
                => $"url(\"{f.Url}\") 0 0/{(f.Orijinal ? "auto" : "100% 100%")} {(f.Doseme ? "repeat" : "no-repeat")}",
            "Bitmap" => f.Renk.Css,
            "LinearGradient" or "RadialGradient" when f.Duraklar.Count > 0 => Gradyan(f, w, h),
            _ => f.Renk.Css
        };

        /// <summary>StartPoint/EndPoint göreli nesne genişliğinde; CSS çizgisi onlardan türetilir.</summary>
        static string Gradyan(Firca f, double w, double h)
        {
            // Radial gradients fill an ellipse touching the closest sides from the centre, with
            // positions given as percentages.
            if (f.Tur == "RadialGradient")
                return "radial-gradient(ellipse closest-side at 50% 50%," +
                       string.Join(",", f.Duraklar.Select(d => d.Renk.Css + " " + F(d.Konum * 100) + "%")) + ")";
            // Start and end points are converted to pixels within the object box so the CSS angle
            // and stop offsets can be computed.
            double x1 = f.Sx * w, y1 = f.Sy * h, x2 = f.Ex * w, y2 = f.Ey * h;
            double dx = x2 - x1, dy = y2 - y1, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9 || w <= 0 || h <= 0) return f.Duraklar[0].Renk.Css;
            double ux = dx / len, uy = dy / len;
            // CSS measures angles clockwise from straight up, hence atan2(ux, -uy); the default
            // vertical brush on a 200x100 box gives 180deg.
            double aci = Math.Atan2(ux, -uy); if (aci < 0) aci += 2 * Math.PI;
            // L is the length CSS gives the gradient line for this angle and box; the 180deg
            // example gives L = 100.
            double L = Math.Abs(w * Math.Sin(aci)) + Math.Abs(h * Math.Cos(aci));
            if (L < 1e-9) return f.Duraklar[0].Renk.Css;
            // Iz projects a point onto the gradient line through the box centre as a 0..1
            // fraction; the example maps the start to 0 and the end to 1, so the stops keep their
            // positions.
            double Iz(double px, double py) => ((px - w / 2) * ux + (py - h / 2) * uy) / L + .5;
            double t0 = Iz(x1, y1), t1 = Iz(x2, y2);
            // Stops are placed between the projected start and end, so brushes whose endpoints lie
            // inside the box keep their spacing.
            string Durak((double Konum, Renk Renk) d) => d.Renk.Css + " " + F((t0 + d.Konum * (t1 - t0)) * 100) + "%";
            return "linear-gradient(" + F(aci * 180 / Math.PI) + "deg," + string.Join(",", f.Duraklar.Select(Durak)) + ")";
        }

        // =================================================================
        void Animasyonlar(XElement kok)
        {
            // Only Storyboards that are direct children of the root are read.
            foreach (XElement sb in kok.Elements().Where(e => e.Name.LocalName == "Storyboard"))
            {
                // A missing Type counts as TransitionIn; any other type is reported and skipped.
                string tur = At(sb, "Type") ?? "TransitionIn";
                bool cikis = tur == "TransitionOut";
                if (tur is not ("TransitionIn" or "TransitionOut")) { Eksik("Storyboard." + tur); continue; }
                if (cikis) _cikisVar = true; else _girisVar = true;
                foreach (XElement a in sb.Elements().Where(e => e.Name.LocalName == "Storyboard.Animations")
                                         .SelectMany(e => e.Elements()))
                {
                    // Every animation element counts toward the limit, including ones whose target
                    // is not found.
                    if (++_animSayisi > AzamiAnimasyon) throw new InvalidDataException("Çok fazla animasyon");
                    string ad = a.Name.LocalName;
                    // Delay and duration are clamped to 0..60 s, and duration defaults to 0.5 s.
                    double geciken = Math.Clamp(Sayi(At(a, "Delay"), 0), 0, 60);
                    double sure = Math.Clamp(Sayi(At(a, "Duration"), .5), 0, 60);
                    // Exit length is taken before the target lookup, so an exit animation without
                    // a target still extends how long the root stays visible.
                    if (cikis) _cikisSuresi = Math.Max(_cikisSuresi, geciken + sure);
                    // Animations without a matching object are skipped without a keyframe.
                    if (!_nesneler.TryGetValue(At(a, "Object") ?? "", out Nesne? n)) continue;
                    bool ters = string.Equals(At(a, "Reverse"), "True", StringComparison.OrdinalIgnoreCase);
                    // Durumlar returns entry states (hidden to shown); an entry plays them forward
                    // unless Reverse is set, and an exit plays them backward unless Reverse is
                    // set.
                    bool basla = cikis == ters;
                    string anahtar = "a" + ++_anim;
                    string? govde = null;

                    string egri = Egri(At(a, "Interpolation"));
                    // Transition timing in animation shorthand order: duration, easing, delay.
                    string gecis = F(sure) + "s " + egri + " " + F(geciken) + "s";
                    // None writes no keyframes; the number already taken leaves a harmless gap in
                    // the names.
                    if (ad == "None") continue;
                    if (ad != "Reveal" && ad != "Hidden")
                    {
                        var (bas, son) = Durumlar(ad, a, n);
                        govde = basla ? $"from{{{bas}}}to{{{son}}}" : $"from{{{son}}}to{{{bas}}}";
                    }
                    else if (ad == "Hidden")
                    {
                        // Hidden only toggles visibility: on entry the object stays hidden for
                        // delay plus duration and then appears; on exit it disappears after the
                        // delay in .001 s.
                        govde = basla ? "from{visibility:hidden}to{visibility:visible}" : "from{visibility:visible}to{visibility:hidden}";
                        gecis = basla ? F(geciken + sure) + "s steps(1,end) 0s" : ".001s steps(1,end) " + F(geciken) + "s";
                    }
                    else // Reveal = ekranı kapatıp açan perde (genişlik/yükseklik hareketi yok)
                    {
                        // Reveal animates clip-path from the Perde shape to fully open; the 99.9%
                        // and 0.1% steps open the clip fully and the 100% or 0% key removes it, so
                        // the resting state carries no clip.
                        string perde = Perde(At(a, "Direction") ?? "Left", At(a, "CenterAxis"));
                        govde = basla
                            ? "0%{clip-path:" + perde + "}99.9%{clip-path:inset(0 0 0 0)}100%{clip-path:none}"
                            : "0%{clip-path:none}0.1%{clip-path:inset(0 0 0 0)}100%{clip-path:" + perde + "}";
                    }
                    // Each animation gets its own @keyframes block and a shorthand on its object;
                    // "both" holds the start state during the delay and the end state afterwards.
                    _kareler.Append("@keyframes ").Append(anahtar).Append('{').Append(govde).Append("}\n");
                    (cikis ? n.Cikis : n.Giris).Add(anahtar + " " + gecis + " 1 normal both");
                }
            }
        }

        /// <summary>Giriş animasyonunun başlangıç ve bitiş durumları; bilinmeyen türler solma olarak oynatılır.</summary>
        (string Baslangic, string Bitis) Durumlar(string tur, XElement a, Nesne n)
        {
            switch (tur)
            {
                // Known types map to start and end declarations; anything else is reported and
                // played as a fade.
                case "Fade": return ("opacity:0", "opacity:1");
                case "Zoom": return ("transform:scale(0)", "transform:none");
                case "ZoomFade": return ("transform:scale(.5);opacity:0", "transform:none;opacity:1");
                case "Expand": return Kucultme(a);
                case "Fly": return Ucus(a, n);
                default:
                    Eksik("Anim." + tur);
                    return ("opacity:0", "opacity:1");
            }
        }

        /// <summary>Expand: Direction'daki kenar/köşeden sıfır ölçekten asıl boyutuna açılır.</summary>
        static (string, string) Kucultme(XElement a)
        {
            // The transform origin is placed on the named edge or corner; edges scale one axis
            // from 0 and corners scale both, an unknown direction growing from the centre.
            string o = At(a, "Direction") ?? "Left";
            (string nokta, string sinir) = o switch
            {
                "Left" => ("0% 50%", "scaleX(0)"), "Right" => ("100% 50%", "scaleX(0)"),
                "Top" => ("50% 0%", "scaleY(0)"), "Bottom" => ("50% 100%", "scaleY(0)"),
                "TopLeft" => ("0% 0%", "scale(0)"), "TopRight" => ("100% 0%", "scale(0)"),
                "BottomLeft" => ("0% 100%", "scale(0)"), "BottomRight" => ("100% 100%", "scale(0)"),
                _ => ("50% 50%", "scale(0)")
            };
            // Both states carry the same origin so the animation does not jump.
            return ("transform-origin:" + nokta + ";transform:" + sinir,
                    "transform-origin:" + nokta + ";transform:none");
        }

        /// <summary>Fly: kompozisyonun dışından asıl yerine kayarak girer; Center yönünde sıfır ölçekten büyür.</summary>
        (string, string) Ucus(XElement a, Nesne n)
        {
            string o = At(a, "Direction") ?? "Left";
            // Center grows from zero scale instead of moving.
            if (o == "Center") return ("transform:scale(0)", "transform:none");

            // Margin beyond the composition edge: a 300x100 object gives d = 0.25*300 + 20 = 95.
            double d = 0.25 * Math.Max(n.W, n.H) + 20;
            double dx = 0, dy = 0;
            // The offset moves the object fully outside: at X=100 with W=300, Left gives dx =
            // -(100+300) - 95 = -495, leaving the right edge 95 px left of the composition;
            // composite directions such as TopLeft combine both axes.
            if (o.Contains("Left")) dx = -(n.X + n.W) - d;
            else if (o.Contains("Right")) dx = _kw - n.X + d;
            if (o.Contains("Top")) dy = -(n.Y + n.H) - d;
            else if (o.Contains("Bottom")) dy = _kh - n.Y + d;
            // Directions naming no side fly in from the left.
            if (dx == 0 && dy == 0) dx = -(n.X + n.W) - d;

            // X and Y are in composition units but translate applies in the parent's local units,
            // so the offset is divided by the parent scale; under a 0.5 scale -495 becomes -990.
            dx /= n.Psx == 0 ? 1 : n.Psx; dy /= n.Psy == 0 ? 1 : n.Psy;
            return ($"transform:translate({F(dx)}px,{F(dy)}px)", "transform:none");
        }

        /// <summary>Reveal perdesi: Direction perdenin açıldığı kenardır; CenterAxis yalnız merkezden açılan yönde kullanılır.</summary>
        static string Perde(string yon, string? eksen) => yon switch
        {
            "Left" => "inset(0 100% 0 0)", "Right" => "inset(0 0 0 100%)",
            "Top" => "inset(0 0 100% 0)", "Bottom" => "inset(100% 0 0 0)",
            "TopLeft" => "inset(0 100% 100% 0)", "TopRight" => "inset(0 0 100% 100%)",
            "BottomLeft" => "inset(100% 100% 0 0)", "BottomRight" => "inset(100% 0 0 100%)",
            _ => eksen == "X" ? "inset(0 50% 0 50%)" : eksen == "Y" ? "inset(50% 0 50% 0)" : "inset(50% 50% 50% 50%)"
        };

        /// <summary>
        /// Named cubic curves get explicit bezier values; other names fall back by suffix with
        /// InOut tested before In and Out, and unknown names are linear.
        /// </summary>
        static string Egri(string? s) => s switch
        {
            null or "" or "Linear" => "linear",
            "CubicEasingIn" => "cubic-bezier(.55,.055,.675,.19)",
            "CubicEasingOut" => "cubic-bezier(.215,.61,.355,1)",
            "CubicEasingInOut" => "cubic-bezier(.645,.045,.355,1)",
            _ => s.EndsWith("InOut") ? "ease-in-out" : s.EndsWith("In") ? "ease-in" : s.EndsWith("Out") ? "ease-out" : "linear"
        };

        string Belge(string govde)
        {
            // Uniform fit into the stage: a 1280x720 composition gives p = 1.5 with no offset, and
            // 1920x1440 gives p = 0.75 with ox = 240 and oy = 0.
            double p = Math.Min(Genislik / _kw, Yukseklik / _kh);
            double ox = (Genislik - _kw * p) / 2, oy = (Yukseklik - _kh * p) / 2;

            // Animation rules are scoped to .giris or .cikis on the root, so switching the root
            // class restarts every object's entry or exit set.
            foreach (Nesne n in _sira)
            {
                if (n.Giris.Count > 0) _css.Append(".giris #").Append(n.Id).Append("{animation:").Append(string.Join(",", n.Giris)).Append("}\n");
                if (n.Cikis.Count > 0) _css.Append(".cikis #").Append(n.Id).Append("{animation:").Append(string.Join(",", n.Cikis)).Append("}\n");
            }
            // With exit storyboards the root stays visible until the longest exit finishes and
            // then hides at once; without them the whole root fades out in 0.5 s.
            if (_cikisVar)
                _css.Append("#kok.cikis{animation:gtbitis .001s steps(1,end) ").Append(F(_cikisSuresi)).Append("s 1 normal both}\n")
                    .Append("@keyframes gtbitis{from{opacity:1;visibility:visible}to{opacity:0;visibility:hidden}}\n");
            else _css.Append("#kok.cikis{animation:gtsonme .5s linear 0s 1 normal both}\n")
                     .Append("@keyframes gtsonme{from{opacity:1}to{opacity:0}}\n");

            // Page data for the script: name, composition size, ticker list and exit length.
            string veri = JsonSerializer.Serialize(new { ad = _ad, w = _kw, h = _kh, kayanlar = _kayanlar, cikis = _cikisSuresi },
                                                   new JsonSerializerOptions { Encoder = JavaScriptEncoder.Default });
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\">\n");
            // Kaynaklar yalnızca yerel dosya; ağ erişimi yok (CSS ve betik satır içi).
            sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src file: data:; style-src 'unsafe-inline'; script-src 'unsafe-inline' 'unsafe-eval'; font-src file: data:\">\n");
            // The generator tag carries the converter version number.
            sb.Append("<meta name=\"generator\" content=\"selvabex GT içe aktarıcı ").Append(Surum).Append("\">\n");
            // Field names in reverse creation order, joined with '|', for a host that reads this
            // meta tag.
            sb.Append("<meta name=\"selvabex-alan-sirasi\" content=\"")
              .Append(WebUtility.HtmlEncode(string.Join("|", _alanSirasi.AsEnumerable().Reverse()))).Append("\">\n");
            sb.Append("<title>").Append(WebUtility.HtmlEncode(_ad)).Append(" (GT)</title>\n<style>\n");
            sb.Append("html,body{margin:0;width:").Append((int)Genislik).Append("px;height:").Append((int)Yukseklik).Append("px;background:transparent;overflow:hidden}\n");
            // The root keeps composition units inside and is scaled from its top-left corner after
            // being offset to centre it.
            sb.Append("#kok{position:absolute;left:").Append(F(ox)).Append("px;top:").Append(F(oy))
              .Append("px;width:").Append(F(_kw)).Append("px;height:").Append(F(_kh)).Append("px;transform-origin:0 0;transform:scale(").Append(F(p)).Append(")}\n");
            sb.Append(".o{position:absolute;box-sizing:border-box}\n");
            sb.Append(".i{position:absolute;left:0;top:0;width:100%;height:100%;box-sizing:border-box;display:block;margin:0}\n");
            sb.Append(".ks{position:absolute;left:0;top:0;transform-origin:0 0}\n");
            sb.Append(".t{display:flex;font-family:Arial,sans-serif;line-height:normal}\n");
            sb.Append(".ky{overflow:hidden;white-space:pre}\n.kt{position:absolute;left:0;top:0;height:100%;display:flex;align-items:center;white-space:pre;will-change:transform}\n");
            sb.Append("svg.i{overflow:visible}\n");
            sb.Append(_css).Append(_kareler);
            // The root starts with class giris, so entry animations play as soon as the page
            // loads.
            sb.Append("</style></head>\n<body><div id=\"kok\" class=\"giris\" data-kok>\n");
            sb.Append(govde);
            sb.Append("\n</div>\n<script>window.GT=").Append(veri).Append(";</script>\n");
            // The embedded script writes fields by data-alan, setting img src and showing or
            // hiding images, re-renders text containing {0:format} every 200 ms with date tokens,
            // shrinks .sig text by 5% steps until it fits, moves tickers on animation frames, and
            // swaps the root's giris/cikis class with a forced reflow in between so animations
            // restart.
            sb.Append("<script>").Append(Calisma).Append("</script>\n</body></html>\n");
            return sb.ToString();
        }

        // =================================================================
        /// <summary>Alanlara yazma, kayan metin, {0:...} alanları, sigdir, giriş/çıkış tetikleri.</summary>
        const string Calisma = """
(function () {
  'use strict';
  var GT = window.GT || {}, kok = document.getElementById('kok');
  function hepsi(ad) {
    var l = document.querySelectorAll('[data-alan]'), r = [];
    for (var i = 0; i < l.length; i++) if (l[i].getAttribute('data-alan') === ad) r.push(l[i]);
    return r;
  }
  function sekiller(ad) {
    ad = String(ad || '').replace(/\.Fill\.Color$|\.Color$|\.Fill$/i, '');
    var l = document.querySelectorAll('[data-sekil]'), r = [];
    for (var i = 0; i < l.length; i++) if (l[i].getAttribute('data-sekil') === ad) r.push(l[i]);
    return r;
  }
  // AutoSize=Shrink: metin kutuya sığana kadar yazı küçülür (animasyon dönüşümünden bağımsız ölçüm)
  function sigdir(e) {
    if (!e.classList || !e.classList.contains('sig')) return;
    var fs = parseFloat(e.getAttribute('data-fs')) || 48, w = e.offsetWidth, h = e.offsetHeight;
    e.style.fontSize = fs + 'px';
    if (!w || !h || !e.textContent) return;
    var c = e.cloneNode(true);
    c.removeAttribute('data-alan');
    c.style.position = 'absolute'; c.style.left = '-100000px'; c.style.top = '0';
    c.style.width = w + 'px'; c.style.height = h + 'px'; c.style.transform = 'none'; c.style.clipPath = 'none'; c.style.visibility = 'hidden';
    document.body.appendChild(c);
    var r = document.createRange();
    for (var n = 0; n < 80 && fs > 4; n++) {
      c.style.fontSize = fs + 'px';
      r.selectNodeContents(c);
      var a = r.getBoundingClientRect();
      if (a.width <= w + 0.5 && a.height <= h + 0.5) break;
      fs *= 0.95;
    }
    document.body.removeChild(c);
    e.style.fontSize = fs + 'px';
  }
  // .NET tarih biçimi: {0:hh:mm:ss tt}, {0:HH:mm}, {0:dd.MM.yyyy} …
  var AY = ['January','February','March','April','May','June','July','August','September','October','November','December'];
  var GUN = ['Sunday','Monday','Tuesday','Wednesday','Thursday','Friday','Saturday'];
  function iki(n, u) { n = String(n); while (n.length < u) n = '0' + n; return n; }
  function tarih(b, d) {
    var o = '', i = 0, h = d.getHours();
    while (i < b.length) {
      var c = b.charAt(i);
      if (c === "'" || c === '"') { var j = b.indexOf(c, i + 1); if (j < 0) j = b.length; o += b.substring(i + 1, j); i = j + 1; continue; }
      if (c === '\\') { o += b.charAt(i + 1); i += 2; continue; }
      var n = 1; while (b.charAt(i + n) === c) n++;
      switch (c) {
        case 'h': o += iki(h % 12 || 12, n > 1 ? 2 : 1); break;
        case 'H': o += iki(h, n > 1 ? 2 : 1); break;
        case 'm': o += iki(d.getMinutes(), n > 1 ? 2 : 1); break;
        case 's': o += iki(d.getSeconds(), n > 1 ? 2 : 1); break;
        case 'f': case 'F': o += iki(Math.floor(d.getMilliseconds() / Math.pow(10, 3 - Math.min(n, 3))), Math.min(n, 3)); break;
        case 't': o += (h < 12 ? 'AM' : 'PM').substring(0, n > 1 ? 2 : 1); break;
        case 'd': o += n >= 4 ? GUN[d.getDay()] : n === 3 ? GUN[d.getDay()].substring(0, 3) : iki(d.getDate(), n); break;
        case 'M': o += n >= 4 ? AY[d.getMonth()] : n === 3 ? AY[d.getMonth()].substring(0, 3) : iki(d.getMonth() + 1, n); break;
        case 'y': o += n <= 2 ? iki(d.getFullYear() % 100, n) : iki(d.getFullYear(), n); break;
        default: o += b.substr(i, n);
      }
      i += n;
    }
    return o;
  }
  function bicimle(f, d) { return f.replace(/\{0:([^}]*)\}/g, function (_, b) { return tarih(b, d); }); }
  function yaz(e, deger) {
    if (/\{0:/.test(deger)) { e.__bicim = deger; e.textContent = bicimle(deger, new Date()); }
    else { delete e.__bicim; e.textContent = deger; }
    sigdir(e);
  }
  window.selvabexSet = function (ad, deger) {
    deger = deger == null ? '' : String(deger);
    hepsi(ad).forEach(function (e) {
      if (e.tagName === 'IMG') {
        if (deger) { e.src = deger; e.style.display = ''; } else { e.removeAttribute('src'); e.style.display = 'none'; }
      } else yaz(e, deger);
    });
  };
  window.selvabexGorunur = function (ad, acik) { hepsi(ad).forEach(function (e) { e.style.visibility = acik ? '' : 'hidden'; }); };
  window.selvabexRenk = function (ad, renk) {
    hepsi(ad).forEach(function (e) {
      if (e.tagName === 'IMG') e.style.backgroundColor = renk;
      else { e.style.background = 'none'; e.style.webkitTextFillColor = renk; e.style.color = renk; }
    });
    sekiller(ad).forEach(function (e) { if (e.tagName.toLowerCase() === 'svg') { var p = e.querySelector('polygon'); if (p) p.setAttribute('fill', renk); } else e.style.background = renk; });
  };
  // Uygulama alan bulamazsa (SetColor Rectangle1.Fill.Color) selvabexZemin(renk, ad) çağırır
  window.selvabexZemin = function (renk, ad) {
    var l = ad ? sekiller(ad) : [];
    if (!l.length) l = Array.prototype.slice.call(document.querySelectorAll('[data-zemin]'));
    l.forEach(function (e) { if (e.tagName.toLowerCase() === 'svg') { var p = e.querySelector('polygon'); if (p) p.setAttribute('fill', renk); } else e.style.background = renk; });
  };
  var kayanlar = (GT.kayanlar || []).map(function (k) {
    var d = document.getElementById(k.id);
    return d ? { kap: d.querySelector('.ky'), yazi: d.querySelector('.kt'), hiz: k.hiz, x: null } : null;
  }).filter(function (k) { return k && k.kap && k.yazi; });
  window.selvabexKayanHiz = function (hiz) { kayanlar.forEach(function (k) { k.hiz = Math.max(0, +hiz || 0) * 2; }); };
  window.kayanBaslat = function () {};
  var son = null;
  function kare(t) {
    var dt = son == null ? 0 : Math.min(0.1, (t - son) / 1000); son = t;
    for (var i = 0; i < kayanlar.length; i++) {
      var k = kayanlar[i], gw = k.kap.offsetWidth, yw = k.yazi.offsetWidth;
      if (k.x == null) k.x = gw;
      k.x -= k.hiz * dt;
      if (k.x < -yw) k.x = gw;
      k.yazi.style.transform = 'translateX(' + k.x + 'px)';
    }
    requestAnimationFrame(kare);
  }
  if (kayanlar.length) requestAnimationFrame(kare);
  window.selvabexAnimasyon = function (ad) {
    var a = String(ad || '').toLowerCase(), s = a === 'transitionout' || a === 'out' ? 'cikis' : a === 'transitionin' || a === 'in' ? 'giris' : null;
    if (!s) return;   // Page / DataChange / Continuous: desteklenmiyor
    kok.classList.remove('giris', 'cikis'); void kok.offsetWidth; kok.classList.add(s);
  };
  var l = document.querySelectorAll('[data-alan]');
  for (var i = 0; i < l.length; i++) if (l[i].tagName !== 'IMG' && /\{0:/.test(l[i].textContent)) yaz(l[i], l[i].textContent);
  setInterval(function () {
    var d = new Date(), l = document.querySelectorAll('[data-alan]');
    for (var i = 0; i < l.length; i++) {
      var e = l[i];
      if (!e.__bicim) continue;
      var m = bicimle(e.__bicim, d);
      if (m !== e.textContent) { var y = m.length !== e.textContent.length; e.textContent = m; if (y) sigdir(e); }
    }
  }, 200);
  function hepsiniSigdir() { var s = document.querySelectorAll('.sig'); for (var i = 0; i < s.length; i++) sigdir(s[i]); }
  hepsiniSigdir();
  if (document.fonts && document.fonts.ready) document.fonts.ready.then(hepsiniSigdir);
})();
""";

        /// <summary>
        /// Rendering record for one object, used to bind animations by name and to compute fly-in
        /// offsets.
        /// </summary>
        sealed class Nesne
        {
            /// <summary>
            /// Element id of the form "g" plus the shared counter, used by the CSS animation
            /// selectors.
            /// </summary>
            public string Id = "";
            /// <summary>
            /// Position and size in composition units after parent offsets and scales; Psx and Psy
            /// are the parent's accumulated scale.
            /// </summary>
            public double X, Y, W, H, Psx = 1, Psy = 1;
            /// <summary>
            /// Animation shorthand strings for entry and exit, joined into one animation property
            /// per class in Belge.
            /// </summary>
            public readonly List<string> Giris = [], Cikis = [];
        }
    }
}
