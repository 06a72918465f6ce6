/*
 * Runs one named control function against the mixer for an optional input, covering presets,
 * playlists, picture slideshows, NDI/OMT source selection, browser and call inputs, mark points,
 * categories, output sources and SRT/NDI/OMT outputs. The function name is lowercased and matched
 * in a single switch, and most cases delegate to a MixerMotoru method. CalistirAsync returns null
 * on success and a short error text otherwise. Numeric arguments come from the argument map
 * through Int. Commands that may act on the program input go through Hedef. When no target
 * resolves, those commands succeed silently rather than report an error.
 */
using CynoBex.Core.Mixer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CynoBex.Core.Api;

/// <summary>
/// Girdiye bağlı API fonksiyonları: preset, liste, resim geçişi, NDI/OMT kaynak
/// seçimi, tarayıcı ve arama girdileri, işaretleme, kategori, çıkış kaynakları
/// ve SRT / NDI / OMT çıkışları.
/// </summary>
public static class GirdiFonksiyonlari
{
    /// <summary>
    /// Reads key k from the argument map as an invariant-culture number and rounds it to the
    /// nearest int, so "2.6" gives 3 and "1e1" gives 10. A missing key or an unparsable value both
    /// yield varsayilan.
    /// </summary>
    private static int Int(Dictionary<string, string> a, string k, int varsayilan)
    {
        if (!a.TryGetValue(k, out var s) || !double.TryParse(s, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d)) return varsayilan;
        return (int)Math.Round(d);
    }

    /// <summary>null dışı metin hata; null başarı.</summary>
    public static async Task<string?> CalistirAsync(MixerMotoru m, string f, Girdi? g,
        string? deger, Dictionary<string, string> a)
    {
        // Lowercasing makes the match case-insensitive; the lowered komut is reused below, passed
        // on to ArayuzIste for the preview cases and read character by character for the output
        // cases.
        string komut = f.ToLowerInvariant();
        switch (komut)
        {
            // ----- Preset -----
            case "savepreset":
                // Saving needs a non-blank preset name; a blank or missing name is rejected before
                // PresetYoneticisi is touched.
                if (string.IsNullOrWhiteSpace(deger)) return "Invalid";
                PresetYoneticisi.Kaydet(m, deger);
                return null;
            case "openpreset":
                if (string.IsNullOrWhiteSpace(deger)) return "Invalid";
                return await PresetYoneticisi.AcAsync(m, deger);
            case "lastpreset":
                // Reopens the preset name stored in the settings, so this only works after a name
                // has been recorded there; an empty stored name reports "Preset not found".
                return string.IsNullOrEmpty(m.Ayarlar.SonPreset)
                    ? "Preset not found"
                    : await PresetYoneticisi.AcAsync(m, m.Ayarlar.SonPreset);

            // ----- Liste (girdiye göre) -----
            case "listadd":
                if (g == null) return "Input not found";
                // A missing value is passed as an empty string rather than null.
                await m.ListeEkleAsync(g, deger ?? "");
                return null;
            case "listremove":
                if (g == null) return "Input not found";
                // The index comes from the "value" argument and defaults to 0; it is passed
                // through unchanged, so its base is whatever ListeKaldirAsync expects.
                await m.ListeKaldirAsync(g, Int(a, "value", 0));
                return null;
            case "listremoveall":
                if (g == null) return "Input not found";
                await m.ListeHepsiniKaldirAsync(g);
                return null;
            case "listshuffle":
                if (g == null) return "Input not found";
                m.ListeKaristir(g);
                return null;
            case "listexport":
                if (g == null || string.IsNullOrWhiteSpace(deger)) return "Invalid";
                // ListeDisaAktar reports success as a bool, and false is turned into the playlist
                // file error.
                return m.ListeDisaAktar(g, deger) ? null : "Invalid file (.m3u / .m3u8)";
            case "listplayout":
                if (g == null) return "Input not found";
                // Selects item 0 before starting playback, so play-out always begins from the
                // first list entry.
                await m.ListeOgesiAsync(g, 0);
                await m.OynatAsync(g);
                return null;
            case "listshowhide":
                if (g == null) return "Input not found";
                m.ArayuzIste("list", g);
                return null;

            // ----- Önceki/sonraki öğe (girdi verilmezse PGM) -----
            case "nextitem":
            {
                // Without an input this acts on the current program input; if there is none
                // either, the command does nothing and still returns success.
                var h = Hedef(m, g);
                if (h != null) await m.SonrakiOgeAsync(h);
                return null;
            }
            case "previousitem":
            {
                var h = Hedef(m, g);
                if (h != null) await m.OncekiOgeAsync(h);
                return null;
            }
            // The picture commands use the same next/previous item calls as the list commands.
            case "nextpicture":
            {
                var h = Hedef(m, g);
                if (h != null) await m.SonrakiOgeAsync(h);
                return null;
            }
            case "previouspicture":
            {
                var h = Hedef(m, g);
                if (h != null) await m.OncekiOgeAsync(h);
                return null;
            }
            case "selectindex":
            {
                var h = Hedef(m, g);
                // The "value" argument is 1-based, so value=1 (also the default) selects index 0
                // and value=3 selects index 2.
                if (h != null) await m.ListeOgesiAsync(h, Int(a, "value", 1) - 1);
                return null;
            }

            // ----- Otomatik Sonraki / Otomatik İlk -----
            case "autoplaynext":
                // The autoplay toggles need an input but do not report a missing one; a null input
                // is simply a successful no-op.
                if (g != null) g.OtomatikSonraki = !g.OtomatikSonraki;
                return null;
            case "autoplaynexton":
                if (g != null) g.OtomatikSonraki = true;
                return null;
            case "autoplaynextoff":
                if (g != null) g.OtomatikSonraki = false;
                return null;
            case "autoplayfirst":
                if (g != null) g.OtomatikIlk = !g.OtomatikIlk;
                return null;
            case "autoplayfirston":
                if (g != null) g.OtomatikIlk = true;
                return null;
            case "autoplayfirstoff":
                if (g != null) g.OtomatikIlk = false;
                return null;

            case "setpicturetransition":
                // The interval is rounded to whole seconds by Int and then floored at 0.5. For
                // example, "2.6" gives 3, "0" gives 0.5 and a missing value gives 5.
                if (g != null) g.ResimAraligiSn = Math.Max(0.5, Int(a, "value", 5));
                return null;
            case "setpictureeffect":
                if (g != null && !string.IsNullOrWhiteSpace(deger)) g.ResimEfekt = deger!;
                return null;
            case "setpictureeffectduration":
                // The effect duration is in milliseconds, defaults to 1000 and is floored at 0.
                if (g != null) g.ResimEfektMs = Math.Max(0, Int(a, "value", 1000));
                return null;

            // ----- NDI / OMT kaynak seçimi -----
            case "ndiselectsourcebyname":
            // NDI and OMT share one selection path, and the error text returned by
            // NdiKaynakSecAsync is passed straight back.
            case "omtselectsourcebyname":
                if (g == null) return "Input not found";
                return await m.NdiKaynakSecAsync(g, deger);
            case "ndiselectsourcebyindex":
            case "omtselectsourcebyindex":
                if (g == null) return "Input not found";
                // When selecting by index, the name is passed as null and the index comes from
                // "value", defaulting to 0.
                return await m.NdiKaynakSecAsync(g, null, Int(a, "value", 0));

            // ----- Tarayıcı girdisi -----
            case "browsernavigate":
                if (g == null) return "Input not found";
                // Each browser command is a verb string handed to TarayiciAsync, which both
                // carries it out and supplies the returned result.
                return await m.TarayiciAsync(g, "navigate", deger);
            case "browserback":
                if (g == null) return "Input not found";
                return await m.TarayiciAsync(g, "back");
            case "browserforward":
                if (g == null) return "Input not found";
                return await m.TarayiciAsync(g, "forward");
            case "browserreload":
                if (g == null) return "Input not found";
                return await m.TarayiciAsync(g, "reload");

            // ----- Arama girdisi -----
            case "callmessage":
            {
                // A null input and an input that OdaAdi maps to no room both give "Input not
                // found".
                var oda = g == null ? null : AramaOdalari.OdaAdi(g);
                if (oda == null) return "Input not found";
                if (string.IsNullOrWhiteSpace(deger)) return "Invalid";
                m.AramaMesaj(oda, deger);
                return null;
            }
            case "calltalk":
            {
                var oda = g == null ? null : AramaOdalari.OdaAdi(g);
                if (oda == null) return "Input not found";
                // A missing value defaults to "toggle", and the value is trimmed and lowercased
                // before matching.
                var istek = (deger ?? "toggle").Trim().ToLowerInvariant();
                // "on", "1" and "true" turn talk on, while "toggle" or an empty value flips the
                // guest's current Konusuyor state. Every other value, such as "off", turns talk
                // off.
                bool konus = istek is "on" or "1" or "true"
                    || (istek is "toggle" or "") && !m.AramaKonugu(oda).Konusuyor;
                return await m.AramaKonusAsync(oda, konus);
            }
            case "callwindow":
                if (g == null || AramaOdalari.OdaAdi(g) is not { } pencereOdasi) return "Input not found";
                // The guest window opens on the room's guest, so it must exist before the request.
                m.AramaKonugu(pencereOdasi);
                m.ArayuzIste("callwindow", g);
                return null;
            case "callcommand":
            {
                var oda = g == null ? null : AramaOdalari.OdaAdi(g);
                if (oda == null) return "Input not found";
                var islem = (deger ?? "").Trim();
                // Only these seven action names are accepted, and the comparison is exact and
                // case-sensitive, so "mikkapat" is rejected.
                if (islem is not ("mikKapat" or "kamKapat" or "mikAc" or "kamAc"
                    or "cevir" or "yenile" or "odak")) return "Invalid";
                return m.AramaKomut(oda, islem, null);
            }

            case "browsermouseenabled":
                if (g == null) return "Input not found";
                return await m.TarayiciAsync(g, "mouseon");
            case "browsermousedisabled":
                if (g == null) return "Input not found";
                return await m.TarayiciAsync(g, "mouseoff");
            case "browserkeyboardenabled":
                if (g == null) return "Input not found";
                return await m.TarayiciAsync(g, "keyon");
            case "browserkeyboarddisabled":
                if (g == null) return "Input not found";
                return await m.TarayiciAsync(g, "keyoff");

            // ----- Tarayıcı ek fonksiyonları -----
            case "ikrabrowsergrab":
                // The ikra browser extras apply only to inputs whose type is Browser; any other
                // input, or none, gets the same error.
                if (g == null || g.Tur != GirdiTuru.Browser)
                    return "Input is not a browser";
                {
                    var (sonuc, hata) = await m.GirdiEkleYtHlsAsync(g);
                    // A null result counts as failure; the returned error text is used when
                    // present, otherwise a generic message.
                    return sonuc != null ? null : (hata ?? "Could not add input");
                }
            case "ikrabrowseradblock":
                if (g == null || g.Tur != GirdiTuru.Browser)
                    return "Input is not a browser";
                // Ad blocking is turned off only by the exact value "0"; any other value,
                // including a missing one, turns it on.
                await m.TarayiciReklamAsync(g, deger != "0");
                return null;
            case "ikrabrowsercss":
                // CSS yazılır ve uygulanması planlanır
                if (g == null || g.Tur != GirdiTuru.Browser)
                    return "Input is not a browser";
                // A blank value is written as null.
                MixerMotoru.TarayiciCssYaz(g, string.IsNullOrWhiteSpace(deger) ? null : deger);
                m.TarayiciCssPlanla(g);
                return null;
            case "ikrabrowsersize":
            {
                // Genişlik,Yükseklik — 0 verilen boyut kaldırılır
                if (g == null || g.Tur != GirdiTuru.Browser)
                    return "Input is not a browser";
                // Width and height may be separated by a comma or by x/X. For example, "1920x1080"
                // gives 1920 and 1080.
                var boyut = (deger ?? "").Split(',', 'x', 'X');
                // Unparsable or missing parts become 0, and values are clamped to 0–7680 and
                // 0–4320. A size of 0 writes a null option instead of a number.
                int en = boyut.Length > 0 && int.TryParse(boyut[0], out var e1) ? Math.Clamp(e1, 0, 7680) : 0;
                int boy = boyut.Length > 1 && int.TryParse(boyut[1], out var e2) ? Math.Clamp(e2, 0, 4320) : 0;
                MixerMotoru.SecenekYaz(g, "selvabex_tg", en > 0 ? en.ToString() : null);
                MixerMotoru.SecenekYaz(g, "selvabex_ty", boy > 0 ? boy.ToString() : null);
                // The input's current source is applied again so that the changed size options
                // take effect.
                return await m.KaynakDegistirAsync(g, g.Kaynak);
            }

            // ----- İşaretleme (mark in/out/reset) -----
            case "markin":
                {
                    // Mark commands fall back to the program input, like the item navigation
                    // commands.
                    var md = Hedef(m, g);
                    if (md != null) await m.IsaretAsync(md, "in");
                    return null;
                }
            case "markout":
                {
                    var md = Hedef(m, g);
                    if (md != null) await m.IsaretAsync(md, "out");
                    return null;
                }
            case "markreset":
                {
                    var md = Hedef(m, g);
                    if (md != null) await m.IsaretAsync(md, "reset");
                    return null;
                }
            case "markresetin":
                {
                    var md = Hedef(m, g);
                    if (md != null) await m.IsaretAsync(md, "resetin");
                    return null;
                }
            case "markresetout":
                {
                    var md = Hedef(m, g);
                    if (md != null) await m.IsaretAsync(md, "resetout");
                    return null;
                }
            case "resetinput":
                if (g == null) return "Input not found";
                await m.SifirlaAsync(g);
                return null;
            // ----- Girdi kategorisi / çıkış kaynakları -----
            case "selectcategory":
                // A missing category is sent as an empty string, and a false result from
                // KategoriSec becomes "Invalid category".
                return m.KategoriSec(deger ?? "") ? null : "Invalid category";
            case "inputpreviewshow":
            case "inputpreviewhide":
            case "inputpreviewshowhide":
                if (g == null) return "Input not found";
                m.ArayuzIste(komut, g);
                return null;
            case "setoutput2":
            case "setoutput3":
            case "setoutput4":
            case "setoutputfullscreen":
            case "setoutputfullscreen2":
            {
                // Maps the command to a slot for the non-Mix path: outputs 2–4 are slots 0–2,
                // fullscreen is slot 3 and fullscreen2 is slot 4.
                int romen = komut switch
                {
                    "setoutput2" => 0,
                    "setoutput3" => 1,
                    "setoutput4" => 2,
                    "setoutputfullscreen" => 3,
                    _ => 4,
                };
                // deger "Mix" ise mix=... parametresindeki mix kaynak olur.
                if (string.Equals(deger, "Mix", StringComparison.OrdinalIgnoreCase))
                {
                    // The mix number comes from the "mix" argument, defaults to 1 and is raised to
                    // at least 1. A number that MixBul cannot find gives "Mix not found".
                    var mx = m.MixBul(Math.Max(1, Int(a, "mix", 1)));
                    if (mx == null) return "Mix not found";
                    // For the numbered outputs, the output number is the command's last digit:
                    // "setoutput3" yields '3' - '0' = 3.
                    return komut switch
                    {
                        "setoutputfullscreen" => await m.TamEkranKaynagiAsync("input", mx),
                        "setoutputfullscreen2" => await m.TamEkran2KaynagiAsync("input", mx),
                        _ => await m.CikisKaynagiAsync(komut[^1] - '0', "input", mx),
                    };
                }
                // Outside Mix mode, the value is passed as the source type together with the given
                // input. The fullscreen2 call is the only one made without the trailing true
                // argument.
                return romen switch
                {
                    0 => await m.CikisKaynagiAsync(2, deger ?? "", g, true),
                    1 => await m.CikisKaynagiAsync(3, deger ?? "", g, true),
                    2 => await m.CikisKaynagiAsync(4, deger ?? "", g, true),
                    3 => await m.TamEkranKaynagiAsync(deger ?? "", g, true),
                    _ => await m.TamEkran2KaynagiAsync(deger ?? "", g),
                };
            }
            case "stopsrtoutput":
            case "startsrtoutput":
            case "startstopsrtoutput":
            {
                // The "value" argument is 0-based and is converted to a 1-based output number. For
                // example, value=0 targets output 1, and with two outputs a value of 2 gives
                // output 3, which is rejected.
                int cikisNo = Int(a, "value", 0) + 1;
                if (cikisNo < 1 || cikisNo > m.Cikislar.Count) return "Invalid output";
                await m.SrtCikisAsync(
                    cikisNo,
                    komut == "startsrtoutput" ? true : komut == "stopsrtoutput" ? false : null);
                return null;
            }
            case "ikrandioutput":
                // The output number comes from "value" with a default of 1 and is passed through
                // unchecked.
                await m.NdiCikisAsync(Int(a, "value", 1));
                return null;
            case "ikraomtoutput":
                await m.OmtCikisAsync(Int(a, "value", 1));
                return null;
            default:
                // Any name not listed above returns "?".
                return "?";
        }
    }

    /// <summary>
    /// Picks the given input, or the current program input when none is given; the result is null
    /// if both are null.
    /// </summary>
    private static Girdi? Hedef(MixerMotoru m, Girdi? g) => g ?? m.Durum.Program;
}
