/*
 * Adds icons to WPF context-menu items after the fact, choosing each icon from the item's header
 * text. Kaydet hooks the Opened event of every ContextMenu, and Ata walks the opened menu's items.
 * Bul maps a header to an icon by checking three tables in order: Tablo, then Ek, then Sabit.
 * AnahtarSimgesi instead looks up an untranslated key, checking SolMenu, then Tablo, then Ek.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CynoBex.Core;

namespace CynoBex.Views;

/// <summary>Tüm menü öğelerine, kaynağa dokunmadan, simge sonradan takılır.
/// Etiket metne göre eşlenir.</summary>
public static class MenuSimgeleri
{
    /// <summary>
    /// Each row is a key, an icon glyph and a flag. When the flag is true, Bul accepts any header
    /// that starts with the key's text, not just an exact match. Bul returns the first row that
    /// matches, so a prefix row can hide any row after it that begins with the same text.
    /// </summary>
    static readonly (string Metin, string Simge, bool Oneki)[] Tablo =
    {
        ("temizle", "\uE74D", false), ("paket_kaydet", "\uE7B8", false),
        ("ekran", "\uE7F4", true), ("tam_ekran", "\uE73F", true),
        // --- Ayarlar penceresi ---
        ("st_display","\uE7F4",false), ("st_outputs","\uE72D",false), ("st_options","\uE713",false),
        ("st_performance","\uE9D9",false), ("st_decoders","\uEA86",false), ("st_recording","\uE7C8",false),
        ("st_external","\uEBC6",false), ("st_audio","\uE767",false), ("st_audiooutputs","\uE7F5",false),
        ("st_web","\uE774",false), ("st_tally","\uEA80",false), ("st_shortcuts","\uE765",false),
        ("st_activators","\uE7FC",false), ("st_scripting","\uE943",false), ("st_datasources","\uE8F1",false),
        ("st_alerts","\uE7BA",false), ("st_about","\uE946",false),
        ("hiz_cubugu","\uEC4A",false),
        // --- Kaynak türleri ---
        ("gt_blank","\uE739",false), ("gt_colourbars","\uE790",false), ("gt_video","\uE714",false),
        ("gt_title","\uE8D2",false), ("gt_list","\uEA37",false), ("gt_image","\uE8B9",false),
        ("gt_photos","\uE91B",false), ("gt_powerpoint","\uE786",false), ("gt_audio","\uE8D6",false),
        ("gt_output","\uE7F4",false), ("gt_preview","\uE890",false), ("gt_camera","\uE722",false),
        ("gt_ndi","\uE968",false), ("gt_stream","\uE93E",false), ("gt_browser","\uE774",false),
        ("gt_audioinput","\uE720",false),

        ("daha_fazla", "\uE712", false), ("gozat", "\uE8E5", true),
        ("tum_yayinlari_baslat", "\uE768", false), ("tum_yayinlari_durdur", "\uE71A", false),
        ("yayini_baslat", "\uE768", false), ("yayini_durdur", "\uE71A", false), ("yayin", "\uE93E", true),
        ("ses_bus_yoneticisi", "\uE7F5", false),
        ("web_denetim_ac", "\uE774", false), ("tally_ac", "\uEA80", false),
        ("kopyala", "\uE8C8", false), ("yapistir", "\uE77F", false), ("kaldir", "\uE74D", false), ("ac", "\uE8E5", false),
        ("kaydet", "\uE74E", false), ("ayarlar_girdi", "\uE713", false), ("buyuk_onizleme", "\uE7F4", false),
        ("ayarlar", "\uE713", false),
        ("v_safe_area", "", false),
        ("v_waveform_monitor", "", false)
    };

    /// <summary>
    /// Bul only matches these rows exactly, and only after every Tablo row has failed.
    /// </summary>
    static readonly (string Metin, string Simge)[] Ek =
    {
        ("gt_mix", "\uE8AB"), ("gt_desktop", "\uE7F8"),
        ("preset_ekle", "\uE710"),
        ("yd_baslik", "\uE9D9"), ("ozel_sure", "\uE916"), ("gt_videodelay", "\uE916"),
        ("gt_telestrator", "\uE70F"), ("gt_virtualset", "\uE80F"),
        ("gt_videocall", "\uE717"),
    };

    /// <summary>Sol menülerdeki öğelerin kaynak anahtarları (dilden bağımsız).</summary>
    static readonly (string Anahtar, string Simge)[] SolMenu =
    {
        ("ga_general", "\uE946"), ("ga_colouradjust","\uE790"), ("ga_colourkey","\uE8D7"),
        ("ga_colourcorrection","\uE706"), ("ga_effects","\uE71C"), ("ga_position","\uE740"),
        ("ga_layers","\uE81E"), ("ga_triggers","\uE945"), ("ga_tally","\uE7B3"), ("ga_ptz","\uE722"),
        ("ga_advanced","\uE90F"),
        ("gt_imageseq","\uE8B9"), ("gt_colour","\uE790"),
        ("gt_zoom","\uE714"), ("st_captions","\uE7F0"),
    };

    /// <summary>Kaynak anahtarına göre simge; bulunamazsa null.</summary>
    public static string AnahtarSimgesi(string anahtar)
    {
        // Keys are compared exactly and case-sensitively, without lookup through Dil. The first
        // table that contains the key wins.
        foreach (var (Metin, Simge) in SolMenu)
            if (Metin == anahtar) return Simge;
        // Tablo rows with an empty glyph are passed over, so the search goes on into Ek.
        foreach (var (Metin, Simge, _) in Tablo)
            if (Metin == anahtar && Simge.Length > 0) return Simge;
        foreach (var (Metin, Simge) in Ek)
            if (Metin == anahtar) return Simge;
        return null;
    }

    /// <summary>Menü etiketi metnine göre simge.</summary>
    public static string MetinSimgesi(string metin) => Bul(metin);

    /// <summary>
    /// The handler is registered for the whole class, so one call covers every ContextMenu that
    /// opens later, including menus that already exist.
    /// </summary>
    public static void Kaydet()
    {
        // Simgeyi menü açıldıktan sonra koy.
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, new RoutedEventHandler((s, _) =>
        {
            // The sender is the menu that opened. Only its direct MenuItem children are passed in
            // here; separators and other controls are dropped by OfType.
            var cm = s as ContextMenu;
            if (cm == null) return;
            foreach (var o in cm.Items.OfType<MenuItem>()) Ata(o);
        }));
    }

    static void Ata(MenuItem o)
    {
        // Children are handled first, so submenus still get icons when the parent item itself is
        // skipped.
        foreach (var alt in o.Items.OfType<MenuItem>()) Ata(alt);
        // Items are skipped if they already have an icon, so reopening a menu does not replace
        // icons. Checkable or checked items keep their check mark. Headers that are not strings,
        // or are empty, have no text to match.
        if (o.Icon != null || o.IsCheckable || o.IsChecked || !(o.Header is string h) || h.Length == 0) return;
        var s = Bul(h);
        if (string.IsNullOrEmpty(s)) return;
        // FindResource throws if no resource named "Simge" can be found, so that font resource
        // must exist before any menu opens.
        o.Icon = new TextBlock { Text = s, FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("Simge"), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }

    static string Bul(string baslik)
    {
        // Trailing ellipses, dots and spaces are removed from both the header and the candidate
        // text, so a header such as "Open..." compares equal to "Open".
        string k = baslik.TrimEnd('…', '.', ' ');
        foreach (var (Metin, Simge, Oneki) in Tablo)
        {
            string ad = Dil.T(Metin);
            // If Dil.T returns the key itself, the row is skipped. This keeps a raw key from
            // matching a header.
            if (ad == Metin) continue;
            ad = ad.TrimEnd('…', '.', ' ');
            if (Oneki ? k.StartsWith(ad, StringComparison.CurrentCultureIgnoreCase) : k.Equals(ad, StringComparison.CurrentCultureIgnoreCase)) return Simge;
        }
        foreach (var (Anahtar, Simge) in Ek)
        {
            string ad = Dil.T(Anahtar);
            if (ad != null && ad != Anahtar && k.Equals(ad.TrimEnd('…', '.', ' '), StringComparison.CurrentCultureIgnoreCase)) return Simge;
        }
        // Each Sabit label matches either its English text (ordinal, ignoring case) or the value
        // Ceviri.Y returns for it.
        foreach (var (Metin, Simge) in Sabit)
            if (k.Equals(Metin, StringComparison.OrdinalIgnoreCase) || k.Equals(Ceviri.Y(Metin), StringComparison.CurrentCultureIgnoreCase)) return Simge;
        return null;
    }

    /// <summary>Dil dosyalarında anahtarı olmayan sabit etiketler.</summary>
    static readonly (string Metin, string Simge)[] Sabit =
    {
        ("Output","\uE714"), ("Preview","\uE890"), ("MultiView","\uF0E2"),
        ("Stinger","\uE945"),
        // Video efektleri
        ("Gaussian Blur","\uE7B3"), ("LUT","\uE790"), ("Alpha Mask","\uE8B9"),
    };
}
