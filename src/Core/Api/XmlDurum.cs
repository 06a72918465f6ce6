/*
 * Builds the XML status document in one pass over the mixer, appending inputs, outputs, sixteen
 * overlay slots, preview and active numbers, transitions, recording and other flags, audio, and
 * dynamic values in a fixed order. Most free text goes through E, and numbers use the invariant
 * culture, so the output is the same on any locale.
 */
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml;
using CynoBex.Core.Mixer;

namespace CynoBex.Core.Api;

/// <summary>
/// vMix benzeri Function=XML yanıtını üretir. Uygulamalar genelde yalnız aktif/önizleme,
/// kaynak/öğe ve bayraklara bakar; bunlar kaynağın durumundan üretilir.
/// </summary>
public static class XmlDurum
{
    /// <summary>
    /// XML 1.0 geçersiz karakterleri atlanarak kaçışlanır; baş/son boşluk korunur.
    /// </summary>
    private static string E(string? s)
    {
        if (s == null) return "";
        StringBuilder? temiz = null;
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            // Surrogate halves fail IsXmlChar on their own, so a high surrogate counts only when a
            // low one follows, and the next line accepts that low one; a lone half of either kind
            // is dropped.
            bool gecerli = XmlConvert.IsXmlChar(ch)
                || (char.IsHighSurrogate(ch) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]));
            if (char.IsLowSurrogate(ch) && i > 0 && char.IsHighSurrogate(s[i - 1])) gecerli = true;
            if (gecerli) temiz?.Append(ch);
            else temiz ??= new StringBuilder(s, 0, i, s.Length);
        }
        // Escape turns <, >, &, quote and apostrophe into entities, so the result fits element
        // text and double-quoted attributes alike.
        return SecurityElement.Escape(temiz?.ToString() ?? s) ?? "";
    }

    private static string B(bool v) => v ? "True" : "False";

    /// <summary>
    /// Up to eight decimals with no trailing zeros and a dot separator, so 0.5 gives "0.5" and 1.0
    /// gives "1".
    /// </summary>
    private static string F(double d) => d.ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>Fader konumundan vMix 0–100 ses değeri.</summary>
    public static string Hacim(int fader) =>
        (MixerMotoru.FaderGenligi(fader) * 100d).ToString("0.######", CultureInfo.InvariantCulture);

    public static string Olustur(MixerMotoru m)
    {
        var sb = new StringBuilder();
        sb.Append("<vmix><version>29.0.0.47</version><edition>cynoBex</edition>")
          .Append("<preset>").Append(E(m.Ayarlar.SonPreset)).Append("</preset><inputs>");
        foreach (var g in m.Girdiler)
        {
            // List, Photos and PowerPoint get selectedIndex, but only List and Photos get the
            // active item in the title; the index is clamped, so title "Clips", items "C:\v\a.mp4"
            // and "b.mp4" and ListeIndex 5 give "Clips - b.mp4".
            bool listeli = g.Tur is GirdiTuru.List or GirdiTuru.Photos or GirdiTuru.PowerPoint;
            // Listelerde başlık "liste - aktif madde" biçimindedir.
            string gorunenBaslik = listeli && g.Tur != GirdiTuru.PowerPoint && g.Liste.Count > 0
                ? $"{g.Baslik} - {Path.GetFileName(g.Liste[Math.Clamp(g.ListeIndex, 0, g.Liste.Count - 1)])}"
                : g.Baslik;
            sb.Append($"<input key=\"{g.Anahtar}\" number=\"{g.Numara}\" type=\"{GirdiTuruUzanti.VmixTuru(g.Tur)}\" title=\"{E(gorunenBaslik)}\" shortTitle=\"{E(g.Baslik)}\" ")
              .Append($"state=\"{g.VmixDurumu}\" position=\"{(long)g.KonumMs}\" duration=\"{(long)g.SureMs}\"");
            // A negative mark means unset and leaves the attribute out.
            if (g.IsaretGiris >= 0) sb.Append($" markIn=\"{(long)g.IsaretGiris}\"");
            if (g.IsaretCikis >= 0) sb.Append($" markOut=\"{(long)g.IsaretCikis}\"");
            sb.Append($" loop=\"{B(g.Dongu)}\"");
            // Audio attributes appear only for inputs with sound; the multiview page shows level
            // bars only when meterF1 is present.
            if (g.SesVar) sb.Append($" muted=\"{B(!g.SesAcik)}\" volume=\"{Hacim(g.Ses)}\" balance=\"{F(g.Denge)}\" solo=\"{B(g.Solo)}\" soloPFL=\"{B(m.Ayarlar.SoloPfl)}\" audiobusses=\"{E(g.Buslar)}\" meterF1=\"{F(g.SeviyeSol)}\" meterF2=\"{F(g.SeviyeSag)}\" gainDb=\"{F(g.KazancDb)}\"");
            // One-based, and 0 for an empty list; item index 2 is written as 3.
            if (listeli) sb.Append($" selectedIndex=\"{(g.Liste.Count == 0 ? 0 : g.ListeIndex + 1)}\"");
            // Title is not a list type, so no element gets two selectedIndex attributes; a
            // negative preset order is written as 0.
            if (g.Tur == GirdiTuru.Title)
                // Başlıkta seçili preset sırası gösterilir.
                sb.Append($" selectedIndex=\"{Math.Max(0, g.BaslikPresetSirasi)}\"");
            sb.Append('>')
              .Append(E(gorunenBaslik))
              .Append(m.KatmanXml(g))
              .Append(g.Gorunum.XmlParcasi());
            // Text and image fields are numbered separately: fields text, image, text get text 0,
            // image 0 and text 1.
            int metinSira = 0, gorselSira = 0;
            foreach (var a in g.Alanlar)
                sb.Append(a.Gorsel
                    ? $"<image index=\"{gorselSira++}\" name=\"{E(a.Ad)}\">{E(a.Deger)}</image>"
                    : $"<text index=\"{metinSira++}\" name=\"{E(a.Ad)}\">{E(a.Deger)}</text>");
            if (g.Tur == GirdiTuru.List)
            {
                sb.Append("<list>");
                // The selected mark uses the unclamped ListeIndex, so an out-of-range index marks
                // no item.
                for (int i = 0; i < g.Liste.Count; i++)
                    sb.Append(i == g.ListeIndex ? "<item selected=\"true\">" : "<item>")
                        .Append(E(g.Liste[i])).Append("</item>");
                sb.Append("</list>");
            }
            sb.Append("</input>");
        }
        sb.Append($"</inputs><outputs><output type=\"fullscreen\" number=\"1\" source=\"{m.TamEkranKaynakAdi}\" />" +
                  $"<output type=\"fullscreen\" number=\"2\" source=\"{m.TamEkran2KaynakAdi}\" />");
        foreach (var c in m.Cikislar)
        {
            sb.Append($"<output type=\"output\" number=\"{c.Numara}\"");
            // An Input:<key> source is reported by input number; when no input has that key it is
            // written as source Output.
            if (c.Kaynak.StartsWith("Input:"))
            {
                var gd = m.Girdiler.FirstOrDefault(x => "Input:" + x.Anahtar == c.Kaynak);
                if (gd != null) sb.Append($" source=\"Input\" inputNumber=\"{gd.Numara}\"");
                else sb.Append(" source=\"Output\"");
            }
            else sb.Append($" source=\"{c.Kaynak}\"");
            if (c.Ndi) sb.Append(" ndi=\"True\"");
            if (c.Omt) sb.Append(" omt=\"True\"");
            if (c.Srt) sb.Append(" srt=\"True\"");
            sb.Append(" />");
        }
        sb.Append("</outputs><overlays>");
        foreach (var ov in m.Overlayler)
        {
            // A program overlay takes precedence over a preview one; the multiview page skips
            // overlays marked preview.
            if (ov.Girdi != null) sb.Append($"<overlay number=\"{ov.Numara}\">{ov.Girdi.Numara}</overlay>");
            else if (ov.OnizlemeGirdi != null) sb.Append($"<overlay number=\"{ov.Numara}\" preview=\"True\">{ov.OnizlemeGirdi.Numara}</overlay>");
            else sb.Append($"<overlay number=\"{ov.Numara}\" />");
        }
        // Pads to sixteen slots, so four overlays are followed by empty numbers 5 to 16.
        for (int k = m.Overlayler.Count + 1; k <= 16; k++)
            sb.Append($"<overlay number=\"{k}\" />");
        sb.Append("</overlays>");
        // 0 means nothing is on preview or program.
        sb.Append($"<preview>{m.Durum.Onizleme?.Numara ?? 0}</preview><active>{m.Durum.Program?.Numara ?? 0}</active>");
        sb.Append(m.MixXml());
        sb.Append($"<fadeToBlack>{B(m.Durum.FadeToBlack)}</fadeToBlack>");
        sb.Append("<transitions>");
        foreach (var d in m.Gecisler)
            sb.Append($"<transition number=\"{d.Numara}\" effect=\"{E(d.Efekt)}\" duration=\"{d.SureMs}\" />");
        sb.Append("</transitions><recording");
        // Whole seconds, truncated, and only while recording.
        if (m.Durum.Kayit) sb.Append($" duration=\"{(int)m.Durum.KayitSuresi.TotalSeconds}\"");
        if (m.Durum.SonKayitDosyasi != null) sb.Append($" filename1=\"{E(m.Durum.SonKayitDosyasi)}\"");
        if (m.Durum.SonKayitDosyasi2 != null) sb.Append($" filename2=\"{E(m.Durum.SonKayitDosyasi2)}\"");
        sb.Append($">{B(m.Durum.Kayit)}</recording><external>{B(m.Durum.Harici)}</external>")
          .Append($"<streaming>{B(m.Durum.Yayin)}</streaming>")
          .Append($"<playList>{B(m.Durum.PlayList)}</playList>")
          .Append($"<multiCorder>{B(m.Durum.MultiCorder)}</multiCorder>")
          .Append($"<fullscreen>{B(m.Durum.TamEkran)}</fullscreen>");
        sb.Append($"<audio><master volume=\"{Hacim(m.Durum.MasterSes)}\" muted=\"{B(!m.Durum.MasterSesAcik)}\" meterF1=\"{F(m.Durum.MasterSeviyeSol)}\" meterF2=\"{F(m.Durum.MasterSeviyeSag)}\" headphonesVolume=\"{m.Durum.KulaklikSes}\" />");
        foreach (var b in m.Buslar.Where(b => m.BusEtkin(b.Harf)))
            sb.Append($"<bus{b.Harf} volume=\"{Hacim(b.Ses)}\" muted=\"{B(!b.Acik)}\" meterF1=\"{F(b.SeviyeSol)}\" meterF2=\"{F(b.SeviyeSag)}\" solo=\"{B(b.Solo)}\" sendToMaster=\"{B(b.MasteraGonder)}\" />");
        sb.Append("</audio><dynamic>");
        // Four slots are always written, so DinamikGirdi and DinamikDeger need at least four
        // entries.
        for (int d = 0; d < 4; d++) sb.Append($"<input{d + 1}>{E(m.DinamikGirdi[d])}</input{d + 1}>");
        for (int d = 0; d < 4; d++) sb.Append($"<value{d + 1}>{E(m.DinamikDeger[d])}</value{d + 1}>");
        sb.Append($"</dynamic><selvabexAutoCaption>{B(m.Durum.OtoAltyazi)}</selvabexAutoCaption><selvabexCaption>{E(m.Durum.Altyazi)}</selvabexCaption>");
        sb.Append("</vmix>");
        return sb.ToString();
    }
}
