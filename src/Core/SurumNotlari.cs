using System.Text.RegularExpressions;

namespace CynoBex.Core;

/// <summary>Sürüm notu çok dilli olabilir:
/// <code>&lt;!--tr--&gt;Türkçe…&lt;!--en--&gt;English… &lt;!--de--&gt;Deutsch…</code>
/// Etiketler büyük/küçük harf duyarsızdır; bir blok bir sonraki etikete ya da metnin sonuna kadar sürer.
/// İstenen dil yoksa ilk blok, etiket yoksa metnin tamamı döner.</summary>
public static class SurumNotlari
{
    public static string Sec(string? not, string dil)
    {
        if (string.IsNullOrWhiteSpace(not)) return "";
        var etiketler = Regex.Matches(not, @"<!--\s*(tr|en|de)\s*-->",
            RegexOptions.IgnoreCase);
        // Untagged text is returned whole. Only tr, en and de count as tags, so any other comment
        // stays inside the block around it.
        if (etiketler.Count == 0) return not.Trim();        // etiketsiz, düz metin
        string? ilk = null;
        for (int i = 0; i < etiketler.Count; i++)
        {
            var bas = etiketler[i].Index + etiketler[i].Length;
            // A block runs to the next tag or to the end of the text, so text before the first tag
            // is never returned.
            var son = i + 1 < etiketler.Count ? etiketler[i + 1].Index : not.Length;
            var metin = not[bas..son].Trim();
            if (string.Equals(etiketler[i].Groups[1].Value, dil, StringComparison.OrdinalIgnoreCase))
                return metin;
            // The first block is remembered as the fallback when the requested language has no
            // block.
            ilk ??= metin;
        }
        return ilk ?? "";                                   // oturum dili yoksa ilk yazı
    }
}
