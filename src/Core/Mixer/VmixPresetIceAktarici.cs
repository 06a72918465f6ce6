/*
 * Turns a vMix preset XML document into a PresetDosyasi model. Anything that cannot be carried
 * over is not dropped silently: it is added to a list of warnings. Donustur, Oku and MetindenOku
 * each load the XML with the same restrictive reader settings and pass the root to Cevir. Cevir
 * checks the root and converts each Input element through GirdiCevir. GirdiCevir resolves the type
 * via TurBul, AdlaTur and IcerikTuru, then reads audio, appearance (GorunumOku), effects
 * (EfektleriOku) and audio processing (SesIslemeOku). Attributes that hold embedded XML are parsed
 * separately by IcXml. Only Donustur writes the shared static SonSonuc, so each call overwrites
 * the previous result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace CynoBex.Core.Mixer;

/// <summary>
/// vMix preset (.vmix) şemasını CynoBex girdi kimlikli JSON preset modeline çevirir.
/// vMix XML'indeki renk/dil kodları CynoBex katı enum’larıyla eşlenir; bilinmeyen
/// başlangıç değerleri sessizce göz ardı edilmez, sonuçtaki uyarı listesine düşürülür.
/// </summary>
public static class VmixPresetIceAktarici
{
    /// <summary>
    /// Extension checked by VmixMi; the comparison ignores case, so ".VMIX" also matches.
    /// </summary>
    public const string Uzanti = ".vmix";
    /// <summary>Okunacak preset dosyasının azami boyutu (64 MB).</summary>
    public const long AzamiBoyut = 64L * 1024 * 1024;
    /// <summary>Girdi başına XML parçası bundan büyükse (şüpheli) ayrıştırılmaz.</summary>
    public const int AzamiIcXml = 1024 * 1024;
    /// <summary>Aktarılacak azami girdi sayısı; fazlası uyarıyla kesilir.</summary>
    public const int AzamiGirdi = 1000;
    /// <summary>Renk çubukları girdisinin kaynak adresi.</summary>
    public const string RenkCubuklari = "#vmix-colour-bars";

    /// <summary>
    /// Looks only at the path's ending, never at file contents; a null path returns false.
    /// </summary>
    public static bool VmixMi(string yol) =>
        yol != null && yol.EndsWith(Uzanti, StringComparison.OrdinalIgnoreCase);

    // 📌 ── Giriş ──

    /// <summary>
    /// Son <see cref="Donustur"/> çağrısının sonucu; uyarılar sonradan incelenebilsin diye tutulur.
    /// </summary>
    public static Sonuc SonSonuc { get; private set; }

    /// <summary>
    /// Stores the full result in SonSonuc before returning only the preset, so callers can still
    /// read the warnings. Oku and MetindenOku leave SonSonuc unchanged.
    /// </summary>
    public static PresetDosyasi Donustur(string yol)
    {
        Sonuc s = Oku(yol);
        SonSonuc = s;
        return s.Preset;
    }

    /// <summary>
    /// The size limit is checked twice. The file's byte length is checked before opening. The
    /// reader's MaxCharactersInDocument then caps decoded characters at the same number. For
    /// example, a 70 MB file fails with "70.0 MB &gt; 64.0 MB".
    /// </summary>
    public static Sonuc Oku(string yol, long azamiBoyut = AzamiBoyut)
    {
        var fi = new FileInfo(yol);
        if (fi.Length > azamiBoyut)
            throw new InvalidDataException(FormattableString.Invariant(
                $"vMix preset too large ({fi.Length / 1048576.0:0.0##} MB > {azamiBoyut / 1048576.0:0.0##} MB)"));
        // The share flags let other processes keep writing to or deleting the file while it is
        // read.
        using var akis = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var xr = XmlReader.Create(akis, OkuyucuAyari(azamiBoyut));
        return Cevir(XDocument.Load(xr).Root);
    }

    /// <summary>Test/çağıran için hazır XML metninden okur; dosya okumasıyla aynı, DTD'yi ve
    /// dış varlık yüklemeyi kapalı tutan okuyucu ayarı kullanılır.</summary>
    public static Sonuc MetindenOku(string xml)
    {
        // Here the limit is compared against the string's character count, since there is no file
        // length to check.
        if (xml.Length > AzamiBoyut)
            throw new InvalidDataException("vMix preset too large");
        using var tr = new StringReader(xml);
        using var xr = XmlReader.Create(tr, OkuyucuAyari(AzamiBoyut));
        return Cevir(XDocument.Load(xr).Root);
    }

    /// <summary>PI, yorum ve boşluk okunmaz; DTD reddedilir ve dış varlıklar çözülmez.</summary>
    private static XmlReaderSettings OkuyucuAyari(long azami) => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersInDocument = azami,
        MaxCharactersFromEntities = 1024,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        IgnoreWhitespace = true,
    };

    // 📌 ── XML → model ──

    private static Sonuc Cevir(XElement kok)
    {
        // The root must be named XML and carry at least one Version or Input child; otherwise the
        // document is rejected before any model is built.
        if (kok is null || kok.Name.LocalName != "XML" || (kok.Element("Version") == null && kok.Element("Input") == null))
            throw new InvalidDataException("Not a vMix preset");

        // A missing or unparseable Version gives 0.
        var s = new Sonuc { VmixSurum = Int(kok.Element("Version")?.Value) };
        var p = s.Preset;
        var girdiler = kok.Elements("Input").ToList();
        // Inputs beyond the first 1000 are cut off and a warning records the original count.
        if (girdiler.Count > AzamiGirdi)
        {
            s.Uyarilar.Add(Dil.T("ia_cok_girdi", girdiler.Count, AzamiGirdi));
            girdiler = girdiler.Take(AzamiGirdi).ToList();
        }
        // sira is 1-based; it becomes the input's number in titles, warnings and TurKaydi.
        for (int i = 0; i < girdiler.Count; i++)
            p.Girdiler.Add(GirdiCevir(girdiler[i], i + 1, s));

        // Program/Önizleme yalnız geçerli bir girdi sırasını gösteriyorsa atanır.
        var durum = kok.Element("State");
        if (durum != null)
        {
            // vMix State indices are zero-based and the model is 1-based. For example, Main="2"
            // with five inputs gives Program=3. Main="7", a missing value or a negative one
            // (defaulting to -1) leaves Program unset.
            int prog = Int(Oznitelik(durum, "Main"), -1);
            int onizleme = Int(Oznitelik(durum, "Preview"), -1);
            if (prog >= 0 && prog < p.Girdiler.Count) p.Program = prog + 1;
            if (onizleme >= 0 && onizleme < p.Girdiler.Count) p.Onizleme = onizleme + 1;
        }

        // vMix doğrusal seviye; model 0..100 perceptual (fader=100·level^0.25).
        var master = kok.Element("AudioMaster");
        if (master != null)
        {
            // Volume defaults to 1, giving fader 100; a linear 0.0625 gives 100·0.5 = 50.
            p.MasterSes = Fader(Dbl(Oznitelik(master, "Volume"), 1));
            p.MasterSesAcik = !Bool(Oznitelik(master, "Muted"));
        }

        // OverlaySettings/CategorySettings içerikleri ve kısayollar içe aktarılmaz;
        // varlıkları sessizce yutulmaz, uyarı verilir.
        var overlayAyarlari = kok.Element("OverlaySettings");
        if (overlayAyarlari != null && overlayAyarlari.HasElements) s.Uyarilar.Add(Dil.T("ia_overlay"));
        // Counts Shortcut elements at any depth under Shortcuts, not only direct children.
        int kisayol = kok.Element("Shortcuts")?.Descendants().Count(x => x.Name.LocalName == "Shortcut") ?? 0;
        if (kisayol > 0) s.Uyarilar.Add(Dil.T("ia_kisayol", kisayol));
        var kategoriAyarlari = kok.Element("CategorySettings");
        if (kategoriAyarlari != null && kategoriAyarlari.HasElements) s.Uyarilar.Add(Dil.T("ia_kategori_ad"));

        return s;
    }

    /// <summary>
    /// Builds one PresetGirdi. If the type resolves to null, it returns early with a Blank
    /// placeholder and skips every later attribute read.
    /// </summary>
    private static PresetGirdi GirdiCevir(XElement e, int sira, Sonuc s)
    {
        string kod = Oznitelik(e, "Type") ?? "";
        // Only the Input element's own text nodes form the content (file path, URL, colour and so
        // on); text inside child elements is ignored.
        string icerik = string.Concat(e.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
        string orijinal = Oznitelik(e, "OriginalTitle") ?? "";
        // A non-empty Title wins; otherwise OriginalTitle, which may still be empty.
        string baslik = Oznitelik(e, "Title") is { Length: > 0 } t ? t : orijinal;
        var (tur, yontem) = TurBul(kod, icerik, e);

        // With no title at all, the name is taken from the content with trailing slashes trimmed,
        // e.g. "C:\clips\intro\" gives "intro". Colour inputs and empty content use the type name
        // instead, or "Input 3" when the type is unknown.
        if (baslik.Length == 0)
            baslik = icerik.Length > 0 && tur is not GirdiTuru.Colour
                ? Path.GetFileName(icerik.TrimEnd('\\', '/'))
                : tur?.ToString() ?? "Input " + sira;
        // Label prefixed to this input's warnings, e.g. "3 'intro.mp4'".
        string girdiEtiketi = $"{sira} '{baslik}'";

        var g = new PresetGirdi { Baslik = baslik, Kaynak = icerik };
        // The vMix Key is kept only when it parses as a Guid; otherwise Anahtar keeps its default.
        if (Guid.TryParse(Oznitelik(e, "Key"), out var anahtar))
            g.Anahtar = anahtar;

        // Unknown types keep their vMix code in the title, so the user can see what was replaced.
        if (tur is null)
        {
            // Bilinmeyen tür = yazılımı tanıyamadı, bunun için görsel yalan söylemez.
            g.Tur = GirdiTuru.Blank;
            g.Kaynak = "";
            g.Baslik = baslik + " (vMix Type " + kod + ")";
            s.Uyarilar.Add(Dil.T("ia_tur", girdiEtiketi, kod));
            s.Turler.Add(new TurKaydi(sira, kod, "Blank (yer tutucu)", yontem, baslik));
            return g;
        }

        g.Tur = tur.Value;
        switch (g.Tur)
        {
            case GirdiTuru.Colour:
                // ColourBars switches the input to an Image that points at RenkCubuklari.
                // Otherwise the Colour attribute is read as a signed ARGB integer: -16776961 is
                // 0xFF0000FF, which gives "#0000FF". Failing that, content starting with '#' is
                // used as-is, else black.
                if (Bool(Oznitelik(e, "ColourBars")))
                {
                    // COLOUR_BARS tanıtıcısı renk değil görüntü; adrese gömülmüş renk korunmaz.
                    g.Tur = GirdiTuru.Image;
                    g.Kaynak = RenkCubuklari;
                }
                else
                    g.Kaynak = Oznitelik(e, "Colour") is { } rn && int.TryParse(rn, NumberStyles.Integer, CultureInfo.InvariantCulture, out int u)
                        ? ArgbRenk(u)
                        : (icerik.StartsWith("#") ? icerik : "#000000");
                break;
            case GirdiTuru.Virtual:
                // The VirtualInputKey attribute takes priority over the text content as the
                // source.
                g.Kaynak = Oznitelik(e, "VirtualInputKey") ?? icerik;
                break;
            case GirdiTuru.Mix:
                // Mix inputs get no source; only a warning notes them.
                g.Kaynak = "";
                s.Uyarilar.Add(Dil.T("ia_mix", girdiEtiketi));
                break;
            case GirdiTuru.Camera:
                // For "@device:" monikers the source becomes a readable name: OriginalTitle, or
                // the title when that is empty. Other camera content is kept as given.
                if (icerik.StartsWith("@device:", StringComparison.OrdinalIgnoreCase))
                    g.Kaynak = orijinal.Length > 0 ? orijinal : baslik;
                else
                    g.Kaynak = icerik;
                break;
            case GirdiTuru.Title:
                // A warning is added only when the title input carries child elements.
                if (e.HasElements) s.Uyarilar.Add(Dil.T("ia_baslik", girdiEtiketi));
                break;
        }
        // Records the final type, so colour bars are logged as Image.
        s.Turler.Add(new TurKaydi(sira, kod, g.Tur.ToString(), yontem, baslik));

        g.Dongu = Bool(Oznitelik(e, "Loop"));
        g.OtomatikOynat = Bool(Oznitelik(e, "AutoPlay"), true);
        g.OtomatikDuraklat = Bool(Oznitelik(e, "AutoPause"), true);
        g.OtomatikBasaSar = Bool(Oznitelik(e, "AutoRestart"));
        // Position is read only for Video, Audio and List inputs; negative values become 0.
        if (g.Tur is GirdiTuru.Video or GirdiTuru.Audio or GirdiTuru.List)
            g.KonumMs = Math.Max(0, Dbl(Oznitelik(e, "Position")));

        g.KareGecikmesi = Math.Max(0, Int(Oznitelik(e, "FrameDelay")));
        g.Interlaced = Bool(Oznitelik(e, "VideoInterlaced"));

        int kategori = Int(Oznitelik(e, "Category"));
        // A missing Category attribute parses as 0. Values outside the Kategoriler.Renkler index
        // range leave Kategori untouched and add a warning.
        if (kategori >= 0 && kategori < Kategoriler.Renkler.Length)
            g.Kategori = kategori;
        else
            s.Uyarilar.Add(Dil.T("ia_kategori", girdiEtiketi, kategori));

        // VolumeF uses the same linear-to-fader mapping as the master volume.
        g.Ses = Fader(Dbl(Oznitelik(e, "VolumeF"), 1));
        g.SesAcik = !Bool(Oznitelik(e, "Muted"));
        g.OtomatikSes = Bool(Oznitelik(e, "AutoAudioMixing"), true);
        g.Denge = Math.Clamp(Dbl(Oznitelik(e, "BalanceF")), -1, 1);
        double kazanc = Dbl(Oznitelik(e, "AudioGain"), 1);
        // Linear gain is turned into dB and clamped to 0..24. For example, 2 gives about 6.02 dB,
        // while 0.5 (about -6.02) and any value of 0 or below give 0.
        g.KazancDb = kazanc > 0 ? Math.Clamp(20 * Math.Log10(kazanc), 0, 24) : 0;
        g.SesGecikmeMs = Math.Max(0, Int(Oznitelik(e, "AudioDelay")));
        g.MikserdeGoster = Bool(Oznitelik(e, "MixerVisible"), true);

        // Bus M + Bus A–G; BusMaster yazılmamışsa ana bus açık sayılır.
        bool anabus = Bool(Oznitelik(e, "BusMaster"), true);
        // For example, BusMaster missing, BusA="True" and BusC="1" give "MAC"; the letters always
        // follow A–G order.
        g.Buslar = (anabus ? "M" : "") + new string("ABCDEFG".Where(b => Bool(Oznitelik(e, "Bus" + b))).ToArray());
        int kanal = Int(Oznitelik(e, "AudioChannel"));
        // 0 leaves SesKanali unset; 1 maps to "L", 2 to "R", and any other value adds a warning.
        switch (kanal)
        {
            case 1: g.SesKanali = "L"; break; // vMix gözüyle 'Left' = kaynağın kendi sol izi
            case 2: g.SesKanali = "R"; break;
            case 0: break;
            default: s.Uyarilar.Add(Dil.T("ia_ses_kanal", girdiEtiketi, kanal)); break;
        }

        // AudioEQEnabled bulunmayan satır için ses işleme kurulmaz.
        if (e.Attribute("AudioEQEnabled") != null) g.SesIsleme = SesIslemeOku(e, s, girdiEtiketi);
        if (Bool(Oznitelik(e, "AudioPad"))) s.Uyarilar.Add(Dil.T("ia_pad", girdiEtiketi));
        // A plain text search for "<plugin " in the rack XML string; the rack XML is not parsed.
        if ((Oznitelik(e, "AudioRackXML") ?? "").Contains("<plugin ", StringComparison.OrdinalIgnoreCase))
            s.Uyarilar.Add(Dil.T("ia_vst", girdiEtiketi));

        g.Gorunum = GorunumOku(e, s, girdiEtiketi);
        g.EfektYuvalari = EfektleriOku(e, s, girdiEtiketi);

        // Tetikler aktarılmaz; sayıları uyarı olarak bildirilir.
        var tetik = IcXml(Oznitelik(e, "Triggers"), s, girdiEtiketi + " Triggers");
        // IcXml returns null for an empty, oversized or malformed Triggers value, which counts as
        // 0. Only direct children of the parsed root are counted.
        int tetikSayisi = tetik?.Elements().Count() ?? 0;
        if (tetikSayisi > 0) s.Uyarilar.Add(Dil.T("ia_tetik", girdiEtiketi, tetikSayisi));

        double hiz = Dbl(Oznitelik(e, "Rate"), 1);
        // Any rate more than 0.001 away from 1 (e.g. 0.5 or 1.25) is reported, not applied.
        if (Math.Abs(hiz - 1) > 0.001) s.Uyarilar.Add(Dil.T("ia_hiz", girdiEtiketi));
        if (Dbl(Oznitelik(e, "RangeStart")) > 0 || Dbl(Oznitelik(e, "RangeStop")) > 0)
            s.Uyarilar.Add(Dil.T("ia_mark", girdiEtiketi));

        if ((Oznitelik(e, "PTZConnection") ?? "").Length > 0) s.Uyarilar.Add(Dil.T("ia_ptz", girdiEtiketi));
        // "None" is treated like an empty port, so no tally warning is added for it.
        if (Oznitelik(e, "TallyCOMPort") is { Length: > 0 } kom && kom != "None")
            s.Uyarilar.Add(Dil.T("ia_tally", girdiEtiketi));

        return g;
    }

    /// <summary>
    /// Resolution order: known numeric code, then type name, then VirtualInputKey, then
    /// MixOutputOnly, then content. The second tuple item ("kod", "ad", "içerik" or "bilinmiyor")
    /// records which step decided.
    /// </summary>
    private static (GirdiTuru? Tur, string Yontem) TurBul(string kod, string metin, XElement e)
    {
        GirdiTuru? k = kod switch
        {
            "0" => GirdiTuru.Video,
            "1" => GirdiTuru.Image,
            "12" => GirdiTuru.Colour,
            "22" => GirdiTuru.Virtual,
            "11000" => GirdiTuru.Mix,
            _ => null,
        };
        if (k is { } bilinen) return (bilinen, "kod");
        // Sayı olmayan tür kodu önce adından çözülür; bilinmeyen sayı içeriğe bakılarak tahmin edilir.
        if (!int.TryParse(kod, out _) && AdlaTur(kod) is { } ad) return (ad, "ad");
        if (e.Attribute("VirtualInputKey") != null) return (GirdiTuru.Virtual, "içerik");
        if (e.Attribute("MixOutputOnly") != null) return (GirdiTuru.Mix, "içerik");
        return IcerikTuru(metin, e) is { } icerik ? (icerik, "içerik") : (null, "bilinmiyor");
    }

    /// <summary>
    /// The name is trimmed and lower-cased first. Note that "audiofile" maps to Audio but "audio"
    /// maps to AudioInput.
    /// </summary>
    private static GirdiTuru? AdlaTur(string ad) => ad.Trim().ToLowerInvariant() switch
    {
        "video" => GirdiTuru.Video,
        "image" => GirdiTuru.Image,
        "color" or "colour" => GirdiTuru.Colour,
        "blank" => GirdiTuru.Blank,
        "audiofile" => GirdiTuru.Audio,
        "audio" => GirdiTuru.AudioInput,
        "camera" or "capture" => GirdiTuru.Camera,
        "desktop" or "desktopcapture" => GirdiTuru.Desktop,
        "ndi" => GirdiTuru.NDI,
        "omt" => GirdiTuru.OMT,
        "stream" or "srt" => GirdiTuru.Stream,
        "browser" => GirdiTuru.Browser,
        "videolist" or "list" => GirdiTuru.List,
        "photos" => GirdiTuru.Photos,
        "title" or "xaml" or "gt" => GirdiTuru.Title,
        "powerpoint" => GirdiTuru.PowerPoint,
        "virtual" => GirdiTuru.Virtual,
        "mix" => GirdiTuru.Mix,
        "virtualset" => GirdiTuru.VirtualSet,
        "imagesequence" => GirdiTuru.ImageSequence,
        "videodelay" => GirdiTuru.VideoDelay,
        _ => null,
    };

    /// <summary>Tür kodu tanınmayan girdinin türünü içerik metninden ve özniteliklerinden tahmin eder.</summary>
    private static GirdiTuru? IcerikTuru(string metin, XElement e)
    {
        // With empty content, the only possible guess is Colour, and only when a Colour attribute
        // exists.
        if (metin.Length == 0)
            return e.Attribute("Colour") != null ? GirdiTuru.Colour : null;
        // Sadece tam altı (#RRGGBB) veya sekiz (#RRGGBBAA) haneli taban-16 değer renk sayılır.
        if (Regex.IsMatch(metin, @"^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$")) return GirdiTuru.Colour;
        // Device monikers such as "@device:..." are capture hardware, so they map to Camera.
        if (metin.StartsWith("@device:", StringComparison.OrdinalIgnoreCase)) return GirdiTuru.Camera;

        int sema = metin.IndexOf("://", StringComparison.Ordinal);
        if (sema > 0)
        {
            string s = metin[..sema].ToLowerInvariant();
            if (AkisSemalari.Contains(s)) return GirdiTuru.Stream;
            if (s == "ndi") return GirdiTuru.NDI;
            if (s is "http" or "https")
                return metin.Contains(".m3u8", StringComparison.OrdinalIgnoreCase) ? GirdiTuru.Stream : GirdiTuru.Browser;
            return null;
        }
        // NDI-prefixed attributes are checked before OMT ones, so an element carrying both is
        // classed as NDI.
        if (e.Attributes().Any(a => a.Name.LocalName.StartsWith("NDI", StringComparison.Ordinal))) return GirdiTuru.NDI;
        if (e.Attributes().Any(a => a.Name.LocalName.StartsWith("OMT", StringComparison.Ordinal))) return GirdiTuru.OMT;

        // Relative paths and bare names are never guessed from their extension.
        if (!Path.IsPathRooted(metin)) return null;
        string uzanti = Path.GetExtension(metin).ToLowerInvariant();
        // Audio is checked first, then images, then video. .gif is kept out of the image branch,
        // so it can only match the video set or the table below.
        if (MixerMotoru.SesUzantilari.Contains(uzanti)) return GirdiTuru.Audio;
        if (MixerMotoru.ResimUzantilari.Contains(uzanti) && uzanti != ".gif") return GirdiTuru.Image;
        if (MixerMotoru.VideoUzantilari.Contains(uzanti)) return GirdiTuru.Video;
        // A rooted path with no extension, such as a folder like "D:\pics", is treated as Photos.
        return uzanti switch
        {
            ".ppt" or ".pptx" => GirdiTuru.PowerPoint,
            ".xaml" or ".gtzip" or ".gtxml" => GirdiTuru.Title,
            ".m3u" or ".m3u8" => GirdiTuru.List,
            "" => GirdiTuru.Photos,
            _ => null,
        };
    }

    /// <summary>
    /// Positions holds embedded XML; only its first MatrixPosition is read. Without it, zoom stays
    /// at the Gorunum defaults and only the shader attributes below apply.
    /// </summary>
    private static Gorunum GorunumOku(XElement e, Sonuc s, string ad)
    {
        var g = new Gorunum();
        var matris = IcXml(Oznitelik(e, "Positions"), s, ad + " Positions")?.Elements("MatrixPosition").FirstOrDefault();
        if (matris != null)
        {
            g.ZoomX = Dbl(matris.Element("ZoomX")?.Value, 1);
            g.ZoomY = Dbl(matris.Element("ZoomY")?.Value, 1);
            g.PanX = Dbl(matris.Element("PanX")?.Value);
            g.PanY = Dbl(matris.Element("PanY")?.Value);
            var rotate = matris.Element("Rotate");
            if (rotate != null)
            {
                g.DondurmeX = Dbl(rotate.Element("X")?.Value);
                g.DondurmeY = Dbl(rotate.Element("Y")?.Value);
                g.Dondurme = Dbl(rotate.Element("Z")?.Value);
            }
            g.Ayna = Bool(matris.Element("Mirror")?.Value);
            var border = matris.Element("Border");
            if (border != null)
            {
                g.Kenarlik = Bool(border.Element("Enabled")?.Value);
                g.KenarlikKalinlik = Math.Max(0, Dbl(border.Element("Thickness")?.Value));
                g.KenarlikYaricap = Math.Max(0, Dbl(border.Element("Radius")?.Value));
                // An unreadable or missing border colour falls back to white.
                g.KenarlikRengi = HtmlRenk(border.Element("ColourHTML")?.Value, "#FFFFFF");
            }
        }
        // The element-level Mirror attribute can only switch mirroring on; it never clears a true
        // value from the matrix.
        if (Bool(Oznitelik(e, "Mirror"))) g.Ayna = true;

        // Crop defaults are 0,0 to 1,1, which is the full frame when the attributes are absent.
        g.KirpX1 = Dbl(Oznitelik(e, "VideoShader_ClippingX1"));
        g.KirpY1 = Dbl(Oznitelik(e, "VideoShader_ClippingY1"));
        g.KirpX2 = Dbl(Oznitelik(e, "VideoShader_ClippingX2"), 1);
        g.KirpY2 = Dbl(Oznitelik(e, "VideoShader_ClippingY2"), 1);
        g.AyarR = Dbl(Oznitelik(e, "VideoShader_Red"));
        g.AyarG = Dbl(Oznitelik(e, "VideoShader_Green"));
        g.AyarB = Dbl(Oznitelik(e, "VideoShader_Blue"));
        // Stored as an offset from neutral: vMix 1 gives 0, and 1.5 gives 0.5.
        g.AyarDoygunluk = Dbl(Oznitelik(e, "VideoShader_Saturation"), 1) - 1;
        // Black and white are clamped to 0..1 and scaled to 0..255, so 0.1 gives 25.5 and a
        // missing white gives 255.
        g.SiyahGerdirme = Math.Clamp(Dbl(Oznitelik(e, "VideoShader_Black")), 0, 1) * 255;
        g.BeyazGerdirme = Math.Clamp(Dbl(Oznitelik(e, "VideoShader_White"), 1), 0, 1) * 255;
        // Alpha is scaled by 255, so the default of 1 gives 255.
        g.Alfa = Dbl(Oznitelik(e, "VideoShader_Alpha"), 1) * 255;
        g.Rec601709 = Bool(Oznitelik(e, "VideoShader_Rec601Fix"));
        g.OnCarpimliAlfa = Bool(Oznitelik(e, "VideoShader_PremultipliedAlpha"));
        g.Keskin = Bool(Oznitelik(e, "VideoShader_Sharpen"));
        g.CcHue = Dbl(Oznitelik(e, "VideoShader_Hue"));
        g.CcSaturation = Dbl(Oznitelik(e, "VideoShader_Saturation2"));
        string[] kanal = ["R", "G", "B"];
        // Lift and gain are copied directly. Gamma, like saturation, becomes an offset from 1, so
        // a missing value gives 0.
        for (int i = 0; i < 3; i++)
        {
            g.CcLift[i] = Dbl(Oznitelik(e, "VideoShader_CCLift" + kanal[i]));
            g.CcGamma[i] = Dbl(Oznitelik(e, "VideoShader_CCGamma" + kanal[i]), 1) - 1;
            g.CcGain[i] = Dbl(Oznitelik(e, "VideoShader_CCGain" + kanal[i]), 1);
        }
        // The key colour is a signed ARGB integer; 0 means no key.
        int anahtar = Int(Oznitelik(e, "VideoShader_ColorKey"));
        // Alfa baytı sıfır olmayan anahtar rengi chroma key'i açar; aksi durumda uyarı verilir.
        if (anahtar != 0)
        {
            // The value is cast to uint so the alpha byte can be read by shifting, without sign
            // extension.
            uint a = (uint)anahtar;
            if (a >> 24 != 0)
            {
                g.ChromaAcik = true;
                // Alpha is forced to FF so ArgbRenk returns the six-digit form. For example,
                // 0xFF00FF00 gives "#00FF00" with hue 120.
                g.AnahtarRengi = ArgbRenk(anahtar | unchecked((int)0xFF000000));
                g.ChromaHue = RenkTonu(a);
            }
            else s.Uyarilar.Add(Dil.T("ia_key", ad, anahtar));
        }
        g.ChromaFiltreAcik = Bool(Oznitelik(e, "VideoShader_GreenFilter"));
        g.AntiAlias = Bool(Oznitelik(e, "VideoShader_AntiAliasing"));
        // A luma key threshold is only reported, never converted.
        if (Dbl(Oznitelik(e, "VideoShader_LumaKeyThreshold")) > 0)
            s.Uyarilar.Add(Dil.T("ia_luma", ad));
        return g;
    }

    /// <summary>RenderEffectsXML içindeki tanınan efektleri efekt yuvalarına çevirir; tanınmayanlar uyarılır.</summary>
    private static List<EfektYuvasi> EfektleriOku(XElement e, Sonuc s, string ad)
    {
        // Every renderEffect at any depth is considered. The name attribute is preferred over
        // type, and only letters are kept after lower-casing, so "Gaussian Blur" becomes
        // "gaussianblur".
        var efektler = new List<EfektYuvasi>();
        var rfx = IcXml(Oznitelik(e, "RenderEffectsXML"), s, ad + " RenderEffectsXML");
        if (rfx == null) return efektler;
        foreach (var re in rfx.Descendants("renderEffect"))
        {
            string tur = (string)re.Attribute("name") ?? (string)re.Attribute("type") ?? "";
            string m = Regex.Replace(tur.ToLowerInvariant(), @"[^a-z]", "");
            string? hedef = m switch
            {
                "gaussianblur" or "blur" => "GaussianBlur",
                "lut" => "LUT",
                "alphamask" => "AlphaMask",
                "sharpen" => "Sharpen",
                "glow" => "Glow",
                "vignette" => "Vignette",
                "sepia" => "Sepia",
                "pixelate" => "Pixelate",
                "negative" or "invert" => "Negative",
                "shadow" or "dropshadow" => "Shadow",
                _ => null,
            };
            if (hedef is null)
            {
                s.Uyarilar.Add(Dil.T("ia_efekt", ad, tur));
                continue;
            }
            // The slot is built by EfektYuvasi.Yeni from the target name; only the on/off state is
            // copied onto it.
            var f = EfektYuvasi.Yeni(hedef);
            // A missing enabled attribute counts as on.
            f.Acik = Bool((string)re.Attribute("enabled"), true);
            efektler.Add(f);
        }
        // Whenever at least one effect was converted, one warning per input reports how many.
        if (efektler.Count > 0) s.Uyarilar.Add(Dil.T("ia_efekt_par", ad, efektler.Count));
        return efektler;
    }

    /// <summary>vMix'in 10 bantlı grafik EQ'su CynoBex 3 bandına ortalamayla indirgenir:
    /// 0/1/2 bas, 4/5/6 orta, 8/9 tiz.</summary>
    private static SesIsleme SesIslemeOku(XElement e, Sonuc s, string ad)
    {
        // Bands 3 and 7 are not part of any average. A missing band reads as 0 dB, so gains 3, 6
        // and missing give a bass of 3.
        double Ort(params int[] b) => b.Average(i => Dbl(Oznitelik(e, "AudioEQGainDB" + i)));
        // The compressor ratio defaults to 4, clamped to 1..20. The linear thresholds go through
        // Db: the compressor default 0.1 becomes -20 dB, and a missing gate threshold becomes -90
        // dB.
        var si = new SesIsleme
        {
            EqAcik = Bool(Oznitelik(e, "AudioEQEnabled")),
            EqBasDb = Ort(0, 1, 2),
            EqOrtaDb = Ort(4, 5, 6),
            EqTizDb = Ort(8, 9),
            KompAcik = Bool(Oznitelik(e, "AudioCompressorEnabled")),
            KompOran = Math.Clamp(Dbl(Oznitelik(e, "AudioCompressorRatio"), 4), 1, 20),
            KompEsikDb = Db(Dbl(Oznitelik(e, "AudioCompressorThreshold"), 0.1)),
            KapiAcik = Bool(Oznitelik(e, "AudioNoiseGateEnabled")),
            KapiEsikDb = Db(Dbl(Oznitelik(e, "AudioNoiseGateThreshold"))),
            Agc = Bool(Oznitelik(e, "AudioAGCEnabled")),
        };
        // Ort(i) with one index is that band's own gain. The warning fires when the EQ is on and
        // any of the ten bands is non-zero, including bands 3 and 7.
        if (si.EqAcik && Enumerable.Range(0, 10).Any(i => Ort(i) != 0))
            s.Uyarilar.Add(Dil.T("ia_eq", ad));
        return si;
    }

    // 📌 ── Yardımcılar ──

    private static string Oznitelik(XElement e, string ad) => (string)e.Attribute(ad);

    /// <summary>
    /// "True"/"false" are parsed in any case; an integer is true when non-zero, so "1" gives true.
    /// Other text, such as "yes", returns the default.
    /// </summary>
    private static bool Bool(string s, bool varsayilan = false)
    {
        if (string.IsNullOrWhiteSpace(s)) return varsayilan;
        if (bool.TryParse(s.Trim(), out bool b)) return b;
        if (!int.TryParse(s, out int i)) return varsayilan;
        return i != 0;
    }

    /// <summary>
    /// Invariant culture is tried first, then again with commas turned into dots, so "0,5" gives
    /// 0.5. "NaN" and "Infinity" fall back to the default.
    /// </summary>
    private static double Dbl(string s, double varsayilan = 0)
    {
        if (string.IsNullOrWhiteSpace(s)) return varsayilan;
        s = s.Trim();
        // Ondalık ayıracı virgül yazılmış değerler için ikinci deneme yapılır.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d)) return d;
        return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d) && double.IsFinite(d) ? d : varsayilan;
    }

    /// <summary>
    /// Non-integers are rounded through Dbl, so "2.6" gives 3. Math.Round rounds halves to even, so
    /// "2.5" gives 2. Null and empty strings return the default.
    /// </summary>
    private static int Int(string s, int varsayilan = 0)
        => int.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : (int)Math.Round(Dbl(s, varsayilan));

    /// <summary>Doğrusal genliği (0–1'e kırpılır) 0–100 fader konumuna çevirir: 100·genlik^0.25.</summary>
    public static int Fader(double genlik) => (int)Math.Round(100 * Math.Pow(Math.Clamp(genlik, 0, 1), 0.25));

    /// <summary>Doğrusal değeri dB'e çevirir; sıfır ve altı -90 dB, sonuç -90..+24 dB aralığına kırpılır.</summary>
    private static double Db(double lin) => lin > 0 ? Math.Clamp(Math.Round(20 * Math.Log10(lin), 2), -90, 24) : -90;

    /// <summary>
    /// Fully opaque colours give "#RRGGBB"; any other alpha gives "#AARRGGBB" with alpha first,
    /// e.g. 0x80FF0000 gives "#80FF0000".
    /// </summary>
    public static string ArgbRenk(int argb)
    {
        uint u = (uint)argb;
        return (u >> 24) == 0xFF ? $"#{u & 0xFFFFFFu:X6}" : $"#{u:X8}";
    }

    /// <summary>
    /// Parses with System.Drawing.ColorTranslator.FromHtml and drops alpha. Any exception, for
    /// example from an unknown colour name, returns the fallback.
    /// </summary>
    private static string HtmlRenk(string ad, string varsayilan)
    {
        if (string.IsNullOrWhiteSpace(ad)) return varsayilan;
        try
        {
            var c = System.Drawing.ColorTranslator.FromHtml(ad.Trim());
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        catch { return varsayilan; }
    }

    /// <summary>
    /// Hue of the low 24 bits in degrees, 0..360, as in HSV; greys with no spread return 0. For
    /// green 0x00FF00, max is g, and (b−r)/d+2 = 2 gives 120.
    /// </summary>
    private static double RenkTonu(uint u)
    {
        double r = ((u >> 16) & 255) / 255.0, g = ((u >> 8) & 255) / 255.0, b = (u & 255) / 255.0;
        double mx = Math.Max(r, Math.Max(g, b)), mi = Math.Min(r, Math.Min(g, b)), d = mx - mi;
        if (d <= 0) return 0;
        double h = mx == r ? (g - b) / d % 6 : mx == g ? (b - r) / d + 2 : (r - g) / d + 4;
        h *= 60;
        return h < 0 ? h + 360 : h;
    }

    /// <summary>
    /// Parses XML embedded in an attribute using the same reader settings, capped at AzamiIcXml
    /// characters. Empty text returns null without a warning. Oversized or malformed text returns
    /// null and adds a warning naming the source. Only XmlException is caught.
    /// </summary>
    private static XElement IcXml(string s, Sonuc sn, string ne)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (s.Length > AzamiIcXml)
        {
            sn.Uyarilar.Add(Dil.T("ia_xml_buyuk", ne));
            return null;
        }
        try
        {
            using var tr = new StringReader(s);
            using var xr = XmlReader.Create(tr, OkuyucuAyari(AzamiIcXml));
            return XElement.Load(xr);
        }
        catch (XmlException ex) { sn.Uyarilar.Add(Dil.T("ia_xml_hata", ne, ex.Message)); return null; }
    }

    /// <summary>
    /// Compared against the lower-cased scheme; these always map to Stream.
    /// </summary>
    private static readonly string[] AkisSemalari = ["srt", "rtmp", "rtmps", "rtsp", "rtp", "udp", "tcp", "hls"];

    // 📌 ── Sonuç modeli ──

    public sealed class Sonuc
    {
        /// <summary>
        /// Created together with the Sonuc and filled in place by Cevir and GirdiCevir.
        /// </summary>
        public PresetDosyasi Preset { get; } = new PresetDosyasi();
        /// <summary>
        /// 0 when the preset has no readable Version element.
        /// </summary>
        public int VmixSurum { get; set; }
        public List<string> Uyarilar { get; } = new();
        /// <summary>Her girdinin vMix kodu, karşılık gelen tür, tespit yöntemi ve başlığı.</summary>
        public List<TurKaydi> Turler { get; } = new();
    }

    /// <summary>
    /// Tur is the final type name, or "Blank (yer tutucu)" for unresolved inputs. Yontem is the
    /// step name returned by TurBul.
    /// </summary>
    public sealed record TurKaydi(int Sira, string Kod, string Tur, string Yontem, string Baslik);
}
