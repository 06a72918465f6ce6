/*
 * Routes text command names for title fields, title presets, countdowns, playlists, render pausing
 * and stingers to the matching MixerMotoru operations. CalistirAsync lowercases the command and
 * reads an optional field name and index from the argument dictionary. Field and countdown
 * commands act on the given input, or on the program input when none is given. Most branches
 * return the engine's string result or "Input not found", null means handled with nothing to
 * report, and "?" means the name matched nothing.
 */
using System.Text.RegularExpressions;
using CynoBex.Core.Mixer;

namespace CynoBex.Core.Api;

/// <summary>
/// Title preset, countdown, playlist, stinger, çizim.
/// </summary>
public static class BaslikVeListeFonksiyonlari
{
    public static async Task<string?> CalistirAsync(MixerMotoru m, string f, Girdi? g, string? deger, Dictionary<string, string> a)
    {
        // Invariant lowercasing makes "SetText" and "SETTEXT" reach the same case whatever the
        // machine's culture.
        string komut = f.ToLowerInvariant();
        a.TryGetValue("selectedname", out var alanAdi);
        // index stays null when the key is absent or not an integer: "2" gives 2, "abc" gives
        // null.
        int? index = a.TryGetValue("selectedindex", out var idxStr) && int.TryParse(idxStr, out int idx) ? idx : null;

        // Falls back to the program input, so it is null only when no input was given and nothing
        // is on program.
        static Girdi? Hedef(MixerMotoru m, Girdi? g) => g ?? m.Durum.Program;

        switch (komut)
        {
            // ---- Main Video ----
            case "settext":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    // A missing value is sent as an empty string rather than null.
                    return await m.MetinAsync(hedef, alanAdi, index, deger ?? "");
                }
            case "setimage":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    return await m.GorselAsync(hedef, alanAdi, index, deger ?? "");
                }
            case "setcolor":
            case "settextcolour":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    // With no value, the colour sent is opaque white in #AARRGGBB form.
                    return await m.AlanRengiAsync(hedef, alanAdi, index, deger ?? "#FFFFFFFF");
                }
            case "settextvisible":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    // The fourth argument picks image fields (true) or text fields (false), and
                    // the last argument is null, true or false for the plain, On and Off variants.
                    return await m.AlanGorunurAsync(hedef, alanAdi, index, false, null);
                }
            case "settextvisibleon":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    return await m.AlanGorunurAsync(hedef, alanAdi, index, false, true);
                }
            case "settextvisibleoff":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    return await m.AlanGorunurAsync(hedef, alanAdi, index, false, false);
                }
            case "setimagevisible":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    return await m.AlanGorunurAsync(hedef, alanAdi, index, true, null);
                }
            case "setimagevisibleon":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    return await m.AlanGorunurAsync(hedef, alanAdi, index, true, true);
                }
            case "setimagevisibleoff":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    return await m.AlanGorunurAsync(hedef, alanAdi, index, true, false);
                }
            case "settickerspeed":
                {
                    // Unlike the field commands, a missing target here returns null, so the caller
                    // gets no error text.
                    if (Hedef(m,g) is not {} hedef) return null;
                    // The speed falls back to 100 when the value is missing or not an integer.
                    await m.KayanHizAsync(hedef, int.TryParse(deger, out int hz) ? hz : 100);
                    return null;
                }
            case "titlebeginanimation":
                {
                    if (Hedef(m,g) is not {} hedef) return null;
                    // With no value, the animation name "TransitionIn" is used.
                    await m.BaslikAnimasyonuAsync(hedef, deger ?? "TransitionIn");
                    return null;
                }
            case "pauserender":
                // Only the engine flag is set here; nothing is awaited.
                m.CizimDuraklatildi = true;
                return null;
            case "resumerender":
                m.CizimDuraklatildi = false;
                return null;

            // ---- Title preset ----
            case "selecttitlepreset":
                // Preset commands need an explicit input and do not fall back to the program
                // input.
                if (g is null) return "Input not found";
                // The value is parsed as an invariant double and rounded with the default banker's
                // rounding: "2.6" gives 3, "2.5" gives 2, and "1,5" or a missing value gives 0.
                return await m.BaslikPresetiSecAsync(g, (int)Math.Round(double.TryParse(deger, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double presetNo) ? presetNo : 0));
            case "nexttitlepreset":
                if (g is null) return "Input not found";
                // The second argument is the step: 1 here and -1 for previous.
                return await m.BaslikPresetiKaydirAsync(g, 1);
            case "previoustitlepreset":
                if (g is null) return "Input not found";
                return await m.BaslikPresetiKaydirAsync(g, -1);
            case "ikratitlepresetsave":
                if (g is null) return "Input not found";
                // The save is synchronous and reports nothing back.
                m.BaslikPresetiKaydet(g);
                return null;

            // ---- Countdown ----
            case "setcountdown":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    // Each countdown case passes a fixed sub-action name and the raw value, and
                    // the engine interprets both.
                    return await m.GeriSayimAsync(hedef, "set", deger);
                }
            case "changecountdown":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    return await m.GeriSayimAsync(hedef, "change", deger);
                }
            case "startcountdown":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    return await m.GeriSayimAsync(hedef, "start", deger);
                }
            case "stopcountdown":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    return await m.GeriSayimAsync(hedef, "stop", deger);
                }
            case "pausecountdown":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    return await m.GeriSayimAsync(hedef, "pause", deger);
                }
            case "suspendcountdown":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    return await m.GeriSayimAsync(hedef, "suspend", deger);
                }
            case "adjustcountdown":
                {
                    if (Hedef(m,g) is not {} hedef) return "Input not found";
                    return await m.GeriSayimAsync(hedef, "adjust", deger);
                }

            // ---- Playlist ----
            case "startplaylist":
                // Playlist commands ignore the input, and all four pass -1 as the second argument.
                return await m.PlayListBaslatAsync("start", -1);
            case "stopplaylist":
                return await m.PlayListBaslatAsync("stop", -1);
            case "nextplaylistentry":
                return await m.PlayListBaslatAsync("next", -1);
            case "previousplaylistentry":
                return await m.PlayListBaslatAsync("previous", -1);
            case "selectplaylist":
                // A missing value becomes an empty string.
                return m.PlayListSec(deger ?? "");

            default:
        // ---- Stinger ----
        {
            // The anchored pattern accepts a single digit from 1 to 8, so "stinger9" and
            // "stinger10" fall through to the next check.
            var stingerM = Regex.Match(komut, "^stinger([1-8])$");
            if (stingerM.Success) return await m.StingerAsync(int.Parse(stingerM.Groups[1].Value), g);
            var stingerGt = Regex.Match(komut, "^setstingergtinput([1-8])$");
            if (stingerGt.Success)
            {
                if (g is null) return "Input not found";
                // The digit is 1-based, so "setstingergtinput3" writes slot 2 of Stingerlar,
                // storing the input's key as text.
                m.Ayarlar.Stingerlar[int.Parse(stingerGt.Groups[1].Value) - 1].Girdi = g.Anahtar.ToString();
                // Settings are saved right after the change so the assignment persists.
                m.Ayarlar.Kaydet();
                return null;
            }
            // "?" is the reply for any name that matched no case or pattern.
            return "?";
        }
            }
        }
}
