/*
 * Turns a data source definition into a list of tables. OkuAsync resolves the real type with
 * TurCoz and fetches bytes through BaytlarAsync, either over HTTP or from a local file, with a
 * size cap. MetinAsync decodes those bytes to text, and the result goes to the CSV, plain text,
 * JSON, XML/RSS or Excel parser; each parser fills a VeriTablosu through SutunEkle and SatirEkle.
 * All reads share one static HttpClient, one XmlReaderSettings and the AzamiBoyut limit. Failures
 * surface as VeriKaynagiHatasi, carrying a message key and a format with arguments.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;

namespace CynoBex.Core.Mixer;

/// <summary>Veri kaynağı okuyucuları: CSV, düz metin, JSON, XML/RSS, Excel (.xlsx), Google Sheets (CSV dışa aktarımı) ve URL.</summary>
public static class VeriKaynaklari
{
    /// <summary>İlk öğe "Auto": tür dosya adından ya da adresten çözülür.</summary>
    public static readonly string[] Turler = ["Auto", "Csv", "Text", "Excel", "GoogleSheets", "Xml", "Rss", "Json", "Url"];

    /// <summary>
    /// 32 MiB, which is 33,554,432 bytes. It caps the HTTP body, the local file size, each zip
    /// entry's length and the character count of every parsed XML document; Buyuk reports it as 32.
    /// </summary>
    private const long AzamiBoyut = 32L * 1024 * 1024;
    /// <summary>
    /// A single client is shared by every remote read in the process.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// DTDs are ignored and no resolver is set, so no external entities are loaded; a document over
    /// AzamiBoyut characters makes the reader throw XmlException, which the XML and Excel parsers
    /// turn into their own error.
    /// </summary>
    private static readonly XmlReaderSettings GuvenliXml = new()
    { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = AzamiBoyut };

    /// <summary>http/https adresi mi; öyleyse çözülmüş adres döner.</summary>
    public static bool UzakAdres(string adres, out Uri? uri)
    {
        uri = Uri.TryCreate((adres ?? "").Trim(), UriKind.Absolute, out var u) && u.Scheme is "http" or "https" ? u : null;
        return uri is not null;
    }

    /// <summary>
    /// Only extensions known to UzantiTuru count, so ".xls" is rejected.
    /// </summary>
    public static bool UzantiGecerli(string dosya) => UzantiTuru(dosya) is not null;

    /// <summary>
    /// Matching is case-insensitive; ".tsv" maps to Csv, and Ayirici later picks tab for it.
    /// </summary>
    private static string? UzantiTuru(string yol) => Path.GetExtension(yol).ToLowerInvariant() switch
    {
        ".csv" or ".tsv" => "Csv", ".txt" => "Text", ".json" => "Json", ".xml" => "Xml",
        ".rss" or ".atom" => "Rss", ".xlsx" or ".xlsm" => "Excel", _ => null,
    };

    /// <summary>Kaynağın gerçek türü: boş ya da "Auto" ise uzantıdan/adresten çözülür.</summary>
    public static string TurCoz(VeriKaynagi v)
    {
        // The stored type is trimmed and matched case-insensitively against Turler; an unknown
        // name such as "Yaml" gives null and is then detected as if it were Auto.
        var tur = Turler.FirstOrDefault(t => t.Equals((v.Tur ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        if (tur is not null && tur != "Auto") return tur;
        var dosya = (v.Dosya ?? "").Trim();
        // For a local path the extension decides, and an unknown extension defaults to Csv.
        if (!UzakAdres(dosya, out var u)) return UzantiTuru(dosya) ?? "Csv";
        return u!.Host.Equals("docs.google.com", StringComparison.OrdinalIgnoreCase) && u.AbsolutePath.StartsWith("/spreadsheets/")
            ? "GoogleSheets" : UzantiTuru(u.AbsolutePath) ?? "Url";
    }

    /// <summary>Yerel dosya yolu; uzak adreste ya da boş kaynakta null.</summary>
    public static string? YerelYol(VeriKaynagi v)
    {
        var d = (v.Dosya ?? "").Trim();
        if (d.Length == 0 || UzakAdres(d, out _)) return null;
        // A file: URI is converted to its local path; any other text is returned unchanged as a
        // path.
        return Uri.TryCreate(d, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : d;
    }

    /// <summary>Yenileme aralığı (sn): 5 ile 86400 arası; verilmemişse 60.</summary>
    public static double YenilemeAraligi(VeriKaynagi v) => v.YenilemeSn > 0 ? Math.Clamp(v.YenilemeSn, 5, 86400) : 60;

    /// <summary>Okumayı etkileyen tanım alanları; değişirse kaynak yeniden açılır.</summary>
    public static string OkumaImzasi(VeriKaynagi v) =>
        string.Join("\n", TurCoz(v), (v.Dosya ?? "").Trim(), (v.Yol ?? "").Trim(), (v.Alanlar ?? "").Trim(), v.IlkSatirBaslik);

    /// <summary>
    /// The name is trimmed and compared case-insensitively; when names repeat, as with duplicate
    /// sheet names, the first table wins.
    /// </summary>
    public static VeriTablosu? TabloBul(List<VeriTablosu> tablolar, string? ad) =>
        string.IsNullOrWhiteSpace(ad) ? null : tablolar.FirstOrDefault(t => t.Ad.Equals(ad.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>İçerik özeti: aynı ad, sütun ve değerler aynı özeti verir.</summary>
    public static string Ozet(List<VeriTablosu> tablolar)
    {
        // SHA-256 over all appended strings; the result is 64 uppercase hex characters.
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A zero byte follows every string, so "ab"+"c" and "a"+"bc" hash differently.
        void Ekle(string s) { h.AppendData(Encoding.UTF8.GetBytes(s)); h.AppendData([0]); }
        foreach (var t in tablolar)
        {
            Ekle(t.Ad);
            foreach (var c in t.Sutunlar) Ekle(c);
            // Values are taken in column order; a missing key counts as an empty string, so a
            // missing cell and an empty cell give the same digest.
            foreach (var s in t.Satirlar)
                foreach (var c in t.Sutunlar) Ekle(s.GetValueOrDefault(c, ""));
            // Marks the end of each table so the boundary between one table's values and the next
            // table's name is part of the hash.
            Ekle("\u0001");
        }
        return Convert.ToHexString(h.GetHashAndReset());
    }

    /// <summary>Eşlemenin biçimi: "{0:…}" içeren kalıp string.Format ile, diğerleri sayı/tarih biçimi olarak uygulanır.</summary>
    public static string Bicimle(string? bicim, string deger)
    {
        // A null or empty format returns the value untouched.
        if (string.IsNullOrEmpty(bicim)) return deger;
        // The value is parsed with the invariant culture, first as a number, then as a date, and
        // otherwise kept as a string, so "3.14" becomes a double whatever the current culture.
        object d = double.TryParse(deger, NumberStyles.Float, CultureInfo.InvariantCulture, out var sayi) ? sayi
            : DateTime.TryParse(deger, CultureInfo.InvariantCulture, DateTimeStyles.None, out var zaman) ? zaman : deger;
        try
        {
            // Any '{' means a composite pattern: "{0:F1} km" with "3.14" gives "3.1 km" with the
            // current decimal separator. Otherwise the text is a format string, so "N2" on
            // "1234.5" gives "1,234.50" in an English culture. Plain strings are not IFormattable
            // and come back unchanged, and a bad pattern such as "{1}" throws FormatException,
            // which also returns the original value.
            return bicim.Contains('{') ? string.Format(CultureInfo.CurrentCulture, bicim, d)
                : d is IFormattable f ? f.ToString(bicim, CultureInfo.CurrentCulture) : deger;
        }
        catch (FormatException) { return deger; }
    }

    /// <summary>
    /// Produces one table, except for Excel, which yields one table per worksheet.
    /// </summary>
    public static async Task<List<VeriTablosu>> OkuAsync(VeriKaynagi v, CancellationToken iptal)
    {
        var tur = TurCoz(v);
        var dosya = (v.Dosya ?? "").Trim();
        // Excel is read as raw bytes because .xlsx is a zip archive; its table names come from the
        // sheet names.
        if (tur == "Excel") return ExcelOku(await BaytlarAsync(dosya, iptal), v.IlkSatirBaslik);
        // The table is named after the file name without its extension; for a remote
        // "/data/scores.csv" that is "scores".
        var ad = UzakAdres(dosya, out var u) ? Path.GetFileNameWithoutExtension(u!.AbsolutePath) : Path.GetFileNameWithoutExtension(dosya);
        // An address with no file name, such as a bare host, falls back to the definition's name.
        if (ad.Length == 0) ad = v.Ad;
        if (tur == "GoogleSheets")
        {
            // For Sheets, Yol both names the table and selects the sheet in SheetsAdresi.
            if (!string.IsNullOrWhiteSpace(v.Yol)) ad = v.Yol.Trim();
            // Google's CSV export is always comma-separated, so no delimiter detection is done.
            return [Tablo(ad, CsvSatirlari(await MetinAsync(SheetsAdresi(dosya, v.Yol), iptal), ','), v.IlkSatirBaslik)];
        }
        var metin = await MetinAsync(dosya, iptal);
        if (tur == "Url") tur = Sez(metin);
        // Any type not listed, Csv included, goes to the CSV parser with an automatically chosen
        // delimiter.
        return tur switch
        {
            "Json" => [JsonOku(metin, ad, v.Yol ?? "", v.Alanlar ?? "")],
            "Xml" or "Rss" => [XmlOku(metin, ad, v.Yol ?? "", v.Alanlar ?? "", tur == "Rss")],
            "Text" => [MetinOku(metin, ad)],
            _ => [Tablo(ad, CsvSatirlari(metin, Ayirici(dosya, metin)), v.IlkSatirBaslik)],
        };
    }

    private static async Task<byte[]> BaytlarAsync(string adres, CancellationToken iptal)
    {
        if (UzakAdres(adres, out var u))
        {
            // Reading only the headers first lets the status and the declared length be checked
            // before any body is buffered.
            using var yanit = await Http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, iptal);
            // The error carries only the numeric status and the host, not the full address.
            if (!yanit.IsSuccessStatusCode)
                throw new VeriKaynagiHatasi("vk_hata_http", "HTTP {0} from {1}", (int)yanit.StatusCode, u!.Host);
            // A missing Content-Length is null, so the comparison is false and the streaming check
            // below still applies.
            if (yanit.Content.Headers.ContentLength > AzamiBoyut) throw Buyuk();
            await using var akis = await yanit.Content.ReadAsStreamAsync(iptal);
            var ms = new MemoryStream();
            var tampon = new byte[81920];
            // The body is copied in 80 KB chunks. The running total is checked before each write,
            // so a body with no Content-Length, or a wrong one, still stops at the limit.
            for (int n; (n = await akis.ReadAsync(tampon, iptal)) > 0;)
            {
                if (ms.Length + n > AzamiBoyut) throw Buyuk();
                ms.Write(tampon, 0, n);
            }
            return ms.ToArray();
        }
        // Local reads go through YerelYol so that file: URIs resolve to a path.
        var yol = YerelYol(new VeriKaynagi { Dosya = adres }) ?? "";
        var bilgi = new FileInfo(yol);
        if (!bilgi.Exists) throw new VeriKaynagiHatasi("vk_hata_dosya_yok", "File not found: {0}", adres);
        // The size is checked before the file is read into memory.
        if (bilgi.Length > AzamiBoyut) throw Buyuk();
        return await File.ReadAllBytesAsync(yol, iptal);
    }

    private static VeriKaynagiHatasi Buyuk() => new("vk_hata_buyuk", "Data source is larger than {0} MB", AzamiBoyut >> 20);

    private static async Task<string> MetinAsync(string adres, CancellationToken iptal)
    {
        // UTF-8 is the default, but a UTF-16 or UTF-32 byte order mark overrides it, and a UTF-8
        // mark is consumed.
        using var okuyucu = new StreamReader(new MemoryStream(await BaytlarAsync(adres, iptal)), Encoding.UTF8, true);
        return okuyucu.ReadToEnd();
    }

    /// <summary>URL türünde içerik biçimi ilk karakterden anlaşılır.</summary>
    private static string Sez(string metin)
    {
        // A BOM and leading whitespace are skipped before the first character is examined.
        var m = metin.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (m.StartsWith('{') || m.StartsWith('[')) return "Json";
        if (!m.StartsWith('<')) return "Csv";
        // The regex searches the whole text, so "<?xml …?><rss …>" gives Rss, "<html>" gives Xml,
        // and "name,age" (first branch) gives Csv.
        return Regex.IsMatch(m, @"<(rss|feed)\b", RegexOptions.IgnoreCase) ? "Rss" : "Xml";
    }

    /// <summary>Google Sheets adresinin CSV dışa aktarım adresi; sayfa adı verilmişse o sayfa, yoksa adresteki gid.</summary>
    private static string SheetsAdresi(string adres, string? sayfa)
    {
        // An address that already asks for CSV output is used as is.
        if (Regex.IsMatch(adres, @"[?&](output|format)=csv", RegexOptions.IgnoreCase)) return adres;
        // The spreadsheet ID is the path segment after /spreadsheets/d/.
        var kimlik = Regex.Match(adres, @"/spreadsheets/d/([A-Za-z0-9_-]+)");
        if (!kimlik.Success) throw new VeriKaynagiHatasi("vk_hata_sheets", "Not a Google Sheets address: {0}", adres);
        var kok = "https://docs.google.com/spreadsheets/d/" + kimlik.Groups[1].Value;
        // A sheet name takes the gviz route with the name URL-escaped; any gid in the address is
        // then ignored.
        if (!string.IsNullOrWhiteSpace(sayfa)) return kok + "/gviz/tq?tqx=out:csv&sheet=" + Uri.EscapeDataString(sayfa.Trim());
        // "…/edit#gid=123" becomes "…/export?format=csv&gid=123"; without a gid no sheet parameter
        // is sent.
        var gid = Regex.Match(adres, @"gid=(\d+)");
        return kok + "/export?format=csv" + (gid.Success ? "&gid=" + gid.Groups[1].Value : "");
    }

    /// <summary>.tsv sekme; diğerlerinde ilk satırda en çok geçen ayırıcı (virgül, noktalı virgül, sekme).</summary>
    private static char Ayirici(string dosya, string metin)
    {
        // A .tsv file always uses tab, whatever its content.
        if (dosya.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase)) return '\t';
        var ilk = metin.Split('\n', 2)[0];
        // Only the first line is inspected. OrderByDescending is stable, so ties keep the order
        // comma, semicolon, tab: "a;b;c,d" picks semicolon (2 against 1), and a line with none of
        // them picks comma.
        return new[] { ',', ';', '\t' }.OrderByDescending(c => ilk.Count(x => x == c)).First();
    }

    /// <summary>RFC 4180 ayrıştırma: tırnaklı hücrede ayırıcı, satır sonu ve "" (tek tırnak) olabilir; boş satırlar atlanır.</summary>
    private static List<List<string>> CsvSatirlari(string metin, char ayirici)
    {
        var satirlar = new List<List<string>>();
        var satir = new List<string>();
        var hucre = new StringBuilder();
        bool tirnak = false;
        void SatirBitir() { satir.Add(hucre.ToString()); hucre.Clear(); satirlar.Add(satir); satir = []; }
        // Starting at index 1 skips a leading BOM.
        for (int i = metin.Length > 0 && metin[0] == '\uFEFF' ? 1 : 0; i < metin.Length; i++)
        {
            // Outside quotes, LF, CR and CRLF each end a row. A quote opens quoting only at the
            // start of a cell, so a"b stays literal; inside quotes "" yields one quote, and a
            // single quote closes quoting, after which further characters are appended as plain
            // text.
            char c = metin[i];
            if (tirnak)
            {
                if (c != '"') hucre.Append(c);
                else if (i + 1 < metin.Length && metin[i + 1] == '"') { hucre.Append('"'); i++; }
                else tirnak = false;
            }
            else if (c == '"' && hucre.Length == 0) tirnak = true;
            else if (c == ayirici) { satir.Add(hucre.ToString()); hucre.Clear(); }
            else if (c == '\n') SatirBitir();
            else if (c == '\r') { if (i + 1 < metin.Length && metin[i + 1] == '\n') i++; SatirBitir(); }
            else hucre.Append(c);
        }
        // Flushes a last row that has no trailing newline; after a final newline nothing is
        // pending.
        if (hucre.Length > 0 || satir.Count > 0) SatirBitir();
        // Rows whose cells are all blank are dropped, including delimiter-only rows such as ",,".
        satirlar.RemoveAll(s => s.All(string.IsNullOrWhiteSpace));
        return satirlar;
    }

    /// <summary>Excel düzeninde sütun harfi: 0 → A, 26 → AA.</summary>
    private static string SutunHarfi(int i) => i < 26 ? ((char)('A' + i)).ToString() : SutunHarfi(i / 26 - 1) + (char)('A' + i % 26);

    /// <summary>Satır listesinden tablo: başlık satırı yoksa, boşsa ya da yinelenirse sütun harfi kullanılır.</summary>
    private static VeriTablosu Tablo(string ad, List<List<string>> satirlar, bool baslikli)
    {
        var t = new VeriTablosu { Ad = ad };
        // The widest row sets the column count, so shorter rows are padded; no rows means no
        // columns.
        int genislik = satirlar.Count == 0 ? 0 : satirlar.Max(s => s.Count);
        var adlar = new List<string>();
        for (int i = 0; i < genislik; i++)
        {
            var b = baslikli && i < satirlar[0].Count ? satirlar[0][i].Trim() : "";
            // Headers are trimmed, and a blank header or a case-insensitive repeat takes its
            // position's letter: "Name,,name" gives Name, B, C. Columns beyond the header row also
            // get letters.
            adlar.Add(b.Length == 0 || adlar.Contains(b, StringComparer.OrdinalIgnoreCase) ? SutunHarfi(i) : b);
            t.SutunEkle(adlar[i]);
        }
        // The first row is skipped only when it served as the header.
        foreach (var s in satirlar.Skip(baslikli ? 1 : 0))
        {
            var satir = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Cells missing from a short row are stored as empty strings.
            for (int i = 0; i < genislik; i++) satir[adlar[i]] = i < s.Count ? s[i] : "";
            t.SatirEkle(satir);
        }
        return t;
    }

    /// <summary>Düz metin: boş olmayan her satır "Text" sütununda bir satırdır.</summary>
    private static VeriTablosu MetinOku(string metin, string ad)
    {
        var t = new VeriTablosu { Ad = ad };
        t.SutunEkle("Text");
        // Removing CR lets CRLF files split cleanly; whitespace-only lines are skipped, but the
        // kept lines are not trimmed.
        foreach (var s in metin.TrimStart('\uFEFF').Replace("\r", "").Split('\n').Where(s => s.Trim().Length > 0))
            t.SatirEkle(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Text"] = s });
        return t;
    }

    /// <summary>
    /// Comma, semicolon and pipe all separate; entries are trimmed and empty ones dropped, so "a,
    /// b||c" gives a, b, c.
    /// </summary>
    private static List<string> AlanListesi(string alanlar) =>
        alanlar.Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>JSON: yol ("veri.ogeler", "$.a[0].b") dizi ise her öğe bir satır; alanlar verilmezse nesnenin düz değerleri sütun olur.</summary>
    private static VeriTablosu JsonOku(string metin, string ad, string yol, string alanlar)
    {
        JsonNode? kok;
        try
        {
            // Trailing commas and comments are accepted; parse errors become vk_hata_json.
            kok = JsonNode.Parse(metin, documentOptions: new JsonDocumentOptions
            { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        }
        catch (JsonException ex) { throw new VeriKaynagiHatasi("vk_hata_json", "Invalid JSON: {0}", ex.Message); }
        // An empty path leaves the root node in place.
        var dugum = JsonYuru(kok, yol);
        // Only a non-empty path that resolves to nothing is an error; a root of literal null with
        // no path yields zero rows.
        if (dugum is null && yol.Trim().Length > 0) throw new VeriKaynagiHatasi("vk_hata_yol", "Path not found: {0}", yol);
        var secili = AlanListesi(alanlar);
        var t = new VeriTablosu { Ad = ad };
        // Columns are declared here only for the selected fields, in the order given.
        foreach (var a in secili) t.SutunEkle(a);
        // An array gives one row per element, any other node a single row, and null no rows.
        foreach (var o in dugum is JsonArray dizi ? dizi.ToList() : dugum is null ? [] : [dugum])
        {
            var satir = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Selected fields are themselves paths relative to each element, such as "user.name".
            // Without fields, an object's scalar properties become cells while nested objects and
            // arrays are skipped, and a non-object element goes into a "Value" cell.
            if (secili.Count > 0)
                foreach (var a in secili) satir[a] = JsonMetni(JsonYuru(o, a));
            else if (o is JsonObject nesne)
                foreach (var (k, d) in nesne) { if (d is not (JsonObject or JsonArray)) satir[k] = JsonMetni(d); }
            else satir["Value"] = JsonMetni(o);
            t.SatirEkle(satir);
        }
        return t;
    }

    private static JsonNode? JsonYuru(JsonNode? dugum, string yol)
    {
        // "$.a[0].b" becomes segments a, 0, b; slashes also separate. Object keys match
        // case-insensitively with the first hit taken, and an array index must be in range.
        foreach (var p in yol.Trim().TrimStart('$').Replace("[", ".").Replace("]", "").Split(['.', '/'], StringSplitOptions.RemoveEmptyEntries))
            dugum = dugum switch
            {
                JsonObject o => o.FirstOrDefault(x => x.Key.Equals(p, StringComparison.OrdinalIgnoreCase)).Value,
                JsonArray a when int.TryParse(p, out var i) && i >= 0 && i < a.Count => a[i],
                _ => null,
            };
        // Any step that cannot be followed makes the result null.
        return dugum;
    }

    /// <summary>
    /// A string value is returned without quotes; numbers, booleans, objects and arrays come back
    /// as JSON text, so 42 gives "42" and true gives "true".
    /// </summary>
    private static string JsonMetni(JsonNode? d) =>
        d is null ? "" : d is JsonValue v && v.TryGetValue<string>(out var s) ? s : d.ToJsonString();

    /// <summary>XML/RSS: yol bir XPath ya da öğe adıdır (RSS'te varsayılan item/entry); alanlar alt öğe adları, öznitelikler ya da XPath.</summary>
    private static VeriTablosu XmlOku(string metin, string ad, string yol, string alanlar, bool rss)
    {
        var belge = new XmlDocument { XmlResolver = null };
        XmlNodeList? dugumler;
        try
        {
            using (var r = XmlReader.Create(new StringReader(metin), GuvenliXml)) belge.Load(r);
            yol = yol.Trim();
            // Without a path, RSS selects every item or entry element at any depth, ignoring
            // namespaces, and other XML selects the root's children. A bare name such as "book"
            // matches any element with that local name; anything else is used as an XPath.
            var xp = yol.Length == 0 ? (rss ? "//*[local-name()='item' or local-name()='entry']" : "/*/*")
                : Regex.IsMatch(yol, @"^[\w-]+$") ? $"//*[local-name()='{yol}']" : yol;
            // XML errors and XPath errors in the path both become vk_hata_xml.
            dugumler = belge.SelectNodes(xp);
        }
        catch (Exception ex) when (ex is XmlException or System.Xml.XPath.XPathException)
        { throw new VeriKaynagiHatasi("vk_hata_xml", "Invalid XML: {0}", ex.Message); }
        var secili = AlanListesi(alanlar);
        var t = new VeriTablosu { Ad = ad };
        foreach (var a in secili) t.SutunEkle(a);
        // A null node list gives no rows.
        foreach (var n in dugumler?.OfType<XmlNode>() ?? [])
        {
            var satir = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (secili.Count > 0)
                foreach (var a in secili) satir[a] = XmlMetni(XmlAlan(n, a));
            else
            {
                // Attributes come first and TryAdd keeps the first value, so a child sharing an
                // attribute's name, or a repeated child such as several <category> elements, only
                // contributes its first occurrence.
                foreach (var a in n.Attributes?.OfType<XmlAttribute>() ?? []) satir.TryAdd(a.LocalName, a.Value);
                var cocuklar = n.ChildNodes.OfType<XmlElement>().ToList();
                // A leaf element with no child elements becomes a single cell named after itself.
                if (cocuklar.Count == 0) satir.TryAdd(n.LocalName, n.InnerText.Trim());
                foreach (var c in cocuklar) satir.TryAdd(c.LocalName, XmlMetni(c));
            }
            t.SatirEkle(satir);
        }
        return t;
    }

    private static XmlNode? XmlAlan(XmlNode n, string alan)
    {
        // "@id" takes the attribute by local name. A plain name takes the first direct child with
        // that exact local name (case-sensitive). Anything else is tried as an XPath relative to
        // the node, and an invalid XPath yields null, so the cell is empty.
        if (alan.StartsWith('@')) return n.Attributes?.OfType<XmlAttribute>().FirstOrDefault(a => a.LocalName == alan[1..]);
        if (Regex.IsMatch(alan, @"^[\w-]+$")) return n.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == alan);
        try { return n.SelectSingleNode(alan); }
        catch (System.Xml.XPath.XPathException) { return null; }
    }

    /// <summary>Öğe metni; boş öğede (ör. Atom link) href/url özniteliği.</summary>
    private static string XmlMetni(XmlNode? n)
    {
        if (n is null) return "";
        var s = n.InnerText.Trim();
        // An element with no text falls back to its href attribute, then url, as with an Atom
        // <link href="…"/>.
        return s.Length > 0 || n.Attributes is null ? s
            : (n.Attributes["href"] ?? n.Attributes["url"])?.Value ?? "";
    }

    /// <summary>.xlsx: her çalışma sayfası bir tablo (adı sayfa adı); paylaşılan ve satır içi metinler çözülür.</summary>
    private static List<VeriTablosu> ExcelOku(byte[] veri, bool baslikli)
    {
        const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        try
        {
            using var zip = new ZipArchive(new MemoryStream(veri), ZipArchiveMode.Read);
            XmlDocument Belge(string ad)
            {
                // A missing archive part is reported as an Excel error naming that part.
                var e = zip.GetEntry(ad) ?? throw new VeriKaynagiHatasi("vk_hata_excel", "Invalid Excel file: {0} missing", ad);
                // The entry's uncompressed length is checked before it is parsed.
                if (e.Length > AzamiBoyut) throw Buyuk();
                var d = new XmlDocument { XmlResolver = null };
                using var r = XmlReader.Create(e.Open(), GuvenliXml);
                d.Load(r);
                return d;
            }
            // Concatenates all t elements, so rich-text runs join into one string; text under rPh
            // phonetic runs is excluded.
            static string Metin(XmlElement e, string ns) => string.Concat(e.GetElementsByTagName("t", ns).OfType<XmlElement>()
                .Where(t => t.ParentNode?.LocalName != "rPh").Select(t => t.InnerText));
            // The shared strings part is optional; its list order matches the indexes that cells
            // refer to.
            var paylasilan = zip.GetEntry("xl/sharedStrings.xml") is null ? []
                : Belge("xl/sharedStrings.xml").GetElementsByTagName("si", ns).OfType<XmlElement>().Select(si => Metin(si, ns)).ToList();
            // Maps relationship IDs to target paths; "*" matches the element in any namespace.
            var hedefler = Belge("xl/_rels/workbook.xml.rels").GetElementsByTagName("Relationship", "*").OfType<XmlElement>()
                .ToDictionary(r => r.GetAttribute("Id"), r => r.GetAttribute("Target"));
            var tablolar = new List<VeriTablosu>();
            foreach (var sayfa in Belge("xl/workbook.xml").GetElementsByTagName("sheet", ns).OfType<XmlElement>())
            {
                // The sheet's relationship ID links it to its worksheet part; a sheet without a
                // known target is skipped.
                var kimlik = sayfa.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                if (!hedefler.TryGetValue(kimlik, out var hedef)) continue;
                var satirlar = new List<List<string>>();
                // Targets are relative to "xl/" unless they start with '/', so
                // "worksheets/sheet1.xml" opens "xl/worksheets/sheet1.xml".
                foreach (var row in Belge(hedef.StartsWith('/') ? hedef[1..] : "xl/" + hedef).GetElementsByTagName("row", ns).OfType<XmlElement>())
                {
                    var satir = new List<string>();
                    foreach (var c in row.GetElementsByTagName("c", ns).OfType<XmlElement>())
                    {
                        var harf = Regex.Match(c.GetAttribute("r"), "^[A-Z]+").Value;
                        // The column comes from the cell reference's letters: "C5" gives 3-1 = 2,
                        // and "AB7" gives 1*26+2-1 = 27. A cell without a reference takes the next
                        // position. Skipped columns are padded with empty strings so values stay
                        // in place.
                        int sutun = harf.Length == 0 ? satir.Count : harf.Aggregate(0, (s, h) => s * 26 + h - 'A' + 1) - 1;
                        while (satir.Count <= sutun) satir.Add("");
                        var v = c.GetElementsByTagName("v", ns).OfType<XmlElement>().FirstOrDefault()?.InnerText ?? "";
                        // "s" looks up a shared string (an out-of-range index gives empty),
                        // "inlineStr" reads the cell's own text, and "b" maps 1 to TRUE. Anything
                        // else keeps the raw stored value, with no number format applied.
                        satir[sutun] = c.GetAttribute("t") switch
                        {
                            "s" => int.TryParse(v, out var i) && i >= 0 && i < paylasilan.Count ? paylasilan[i] : "",
                            "inlineStr" => Metin(c, ns),
                            "b" => v == "1" ? "TRUE" : "FALSE",
                            _ => v,
                        };
                    }
                    satirlar.Add(satir);
                }
                // Blank rows are dropped here as they are for CSV.
                satirlar.RemoveAll(s => s.All(string.IsNullOrWhiteSpace));
                // The table is named after the sheet's name attribute. A corrupt archive or bad
                // XML becomes vk_hata_excel, while errors raised by Belge pass through unchanged.
                tablolar.Add(Tablo(sayfa.GetAttribute("name"), satirlar, baslikli));
            }
            return tablolar;
        }
        catch (Exception ex) when (ex is InvalidDataException or XmlException)
        { throw new VeriKaynagiHatasi("vk_hata_excel", "Invalid Excel file: {0}", ex.Message); }
    }
}
