/*
 * Runs audio, view, recording and layer control functions against the mixer for an optional input.
 * Fixed function names are matched in a switch. Names that fit a family pattern, such as a bus
 * letter, effect number, layer number or channel number, fall to the default branch. There each
 * regex is tried in turn and the first match handles the call. The default branch also returns
 * silent success for a set of audio names that have no handler here. As in the input functions,
 * null means success and text means an error, and most commands act on the given input or fall
 * back to the program input. The "duration" argument is read once up front, and only the
 * layer-position calls use it.
 */
using CynoBex.Core.Mixer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace CynoBex.Core.Api;

/// <summary>
/// Ses fonksiyonları (girdi bus'ları, bus ses/solo, kanal sesleri, efektler),
/// gelişmiş görünüm (keskinleştirme, deinterlace, kare gecikmesi),
/// MultiCorder, katman / multi-view overlay ve kayıt günlüğü.
/// </summary>
public static class SesVeKatmanFonksiyonlari
{
    /// <summary>
    /// Parses an invariant-culture number and rounds it to int, returning varsayilan when parsing fails.
    /// Unlike the dictionary version, it is called with deger! below, so a null value must parse as
    /// a failure and return the default.
    /// </summary>
    private static int Int(string s, int varsayilan) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? (int)Math.Round(d)
            : varsayilan;

    /// <summary>
    /// Parses an invariant-culture number without rounding; a null or unparsable value returns
    /// varsayilan.
    /// </summary>
    private static double Dbl(string s, double varsayilan) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d
            : varsayilan;

    public static async Task<string?> CalistirAsync(MixerMotoru m, string f, Girdi? g,
        string? deger, Dictionary<string, string> a)
    {
        // Local fallback to the program input; it is evaluated again each time it is called, so it
        // sees the current program.
        Girdi? Hedef() => g ?? m.Durum.Program;
        // duration parametresi (katman konumu için)
        int sure = a.TryGetValue("duration", out var sureStr) ? Int(sureStr, 0) : 0;

        // Names that are not listed as cases go to the default branch and its regex patterns.
        switch (f.ToLowerInvariant())
        {
            // ----- Girdi ses-bus'ları -----
            case "audiobus":
                {
                    var h = Hedef();
                    // A missing bus value is sent as an empty string; the toggle form passes no
                    // state argument, while the on/off forms pass true or false.
                    if (h != null) await m.GirdiBusuAsync(h, deger ?? "");
                    return null;
                }
            case "audiobuson":
                {
                    var h = Hedef();
                    if (h != null) await m.GirdiBusuAsync(h, deger ?? "", true);
                    return null;
                }
            case "audiobusoff":
                {
                    var h = Hedef();
                    if (h != null) await m.GirdiBusuAsync(h, deger ?? "", false);
                    return null;
                }

            // ----- Solo -----
            case "solo":
                {
                    var h = Hedef();
                    if (h != null) await m.SoloAsync(h);
                    return null;
                }
            case "soloon":
                {
                    var h = Hedef();
                    if (h != null) await m.SoloAsync(h, true);
                    return null;
                }
            case "solooff":
                {
                    var h = Hedef();
                    if (h != null) await m.SoloAsync(h, false);
                    return null;
                }
            case "soloalloff":
                await m.TumSololariKapatAsync();
                return null;
            // PFL fonksiyonları bilinçli no-op.
            case "solopfloff":
            case "solopfl":
            case "solopflon":
                return null;

            // ----- Bus ses (harf deger'den) -----
            case "busxaudio":
                // The bus letter is the first character of the value, uppercased, or M when no
                // value is given. The operation is named by a verb string, and the on/off forms
                // add 1 or 0.
                await m.BusAsync(Harf(deger), "degis");
                return null;
            case "busxaudioon":
                await m.BusAsync(Harf(deger), "ac");
                return null;
            case "busxaudiooff":
                await m.BusAsync(Harf(deger), "kapa");
                return null;
            case "busxsendtomaster":
                await m.BusAsync(Harf(deger), "masteradegis");
                return null;
            case "busxsendtomasteron":
                await m.BusAsync(Harf(deger), "mastera", 1);
                return null;
            case "busxsendtomasteroff":
                await m.BusAsync(Harf(deger), "mastera", 0);
                return null;
            case "busxsolo":
                await m.BusAsync(Harf(deger), "solodegis");
                return null;
            case "busxsoloon":
                await m.BusAsync(Harf(deger), "solo", 1);
                return null;
            case "busxsolooff":
                await m.BusAsync(Harf(deger), "solo", 0);
                return null;
            case "setheadphonesvolume":
                // The level is clamped to 0–100; a missing or unparsable value gives 100.
                m.Durum.KulaklikSes = Math.Clamp(Int(deger!, 100), 0, 100);
                return null;

            // ----- Gelişmiş görünüm -----
            case "sharpenon":
                {
                    var h = Hedef();
                    // Sharpening triggers GorunumYenileAsync after the flag is set, while the
                    // deinterlace commands below only set the flag.
                    if (h != null) { h.Gorunum.Keskin = true; await m.GorunumYenileAsync(h); }
                    return null;
                }
            case "sharpenoff":
                {
                    var h = Hedef();
                    if (h != null) { h.Gorunum.Keskin = false; await m.GorunumYenileAsync(h); }
                    return null;
                }
            case "deinterlaceon":
                {
                    var h = Hedef();
                    if (h != null) h.Deinterlace = true;
                    return null;
                }
            case "deinterlaceoff":
                {
                    var h = Hedef();
                    if (h != null) h.Deinterlace = false;
                    return null;
                }
            case "setframedelay":
            {
                var h = Hedef();
                if (h == null) return "Input not found";
                // Negative delays are raised to 0, and an unparsable value gives 0.
                return await m.KareGecikmesiAsync(h, Math.Max(0, Int(deger!, 0)));
            }

            // ----- MultiCorder -----
            case "startmulticorder":
                await m.MultiCorderAsync(true);
                return null;
            case "stopmulticorder":
                await m.MultiCorderAsync(false);
                return null;
            case "startstopmulticorder":
                // Without an argument, MultiCorderAsync is left to choose the state itself, as the
                // toggle form.
                await m.MultiCorderAsync();
                return null;

            // ----- Katman / Multi-view overlay -----
            case "setlayer":
            case "setmultiviewoverlay":
            {
                var h = Hedef();
                if (h == null) return "Input not found";
                return await m.KatmanGirdisiAsync(h, deger);
            }
            case "layeron":
            case "multiviewoverlayon":
            {
                var h = Hedef();
                // The layer number comes from the value and defaults to 0 when missing or
                // unparsable; true, false and null select on, off and toggle.
                if (h != null) await m.KatmanAcKapatAsync(h, Int(deger!, 0), true);
                return null;
            }
            case "layeroff":
            case "multiviewoverlayoff":
            {
                var h = Hedef();
                if (h != null) await m.KatmanAcKapatAsync(h, Int(deger!, 0), false);
                return null;
            }
            case "layeronoff":
            case "multiviewoverlay":
            {
                var h = Hedef();
                if (h != null) await m.KatmanAcKapatAsync(h, Int(deger!, 0), null);
                return null;
            }
            case "movelayer":
            case "movemultiviewoverlay":
            {
                var h = Hedef();
                if (h == null) return "Input not found";
                // The value must be exactly "from,to". For example, "2,5" moves from 2 to 5, while
                // "2" or "2,5,1" is rejected.
                var p = (deger ?? "").Split(',');
                if (p.Length != 2) return "Invalid";
                await m.KatmanTasiAsync(h, Int(p[0], 0), Int(p[1], 0));
                return null;
            }
            case "setlayeranimated":
            {
                var h = Hedef();
                if (h == null) return "Invalid";
                // Only the first two comma parts are kept and joined again. For example, "1,3,500"
                // is passed on as "1,3".
                var p = (deger ?? "").Split(',');
                if (p.Length < 2) return "Invalid";
                return await m.KatmanGirdisiAsync(h, $"{p[0]},{p[1]}");
            }
            case "swaplayeranimated":
            {
                var h = Hedef();
                if (h == null) return "Invalid";
                var p = (deger ?? "").Split(',');
                if (p.Length < 2) return "Invalid";
                // Swap uses the same move call as movelayer, but it accepts extra parts and
                // ignores them.
                await m.KatmanTasiAsync(h, Int(p[0], 0), Int(p[1], 0));
                return null;
            }

            // ----- Kayıt günlüğü (writedurationtorecordinglog) -----
            case "writedurationtorecordinglog":
                // Kayıt klasöründeki kayit-gunlugu.txt'ye tarih|süre|değer satırı.
                string klasor = m.Ayarlar.KayitKlasoru;
                string defter = Path.Combine(klasor, "kayit-gunlugu.txt");
                // Creates the folder if it is missing, so the append below does not fail for a
                // fresh recording folder.
                Directory.CreateDirectory(klasor);
                // Each call appends one tab-separated line: local date and time, the current
                // recording duration as hours:minutes:seconds, and the raw value.
                File.AppendAllText(defter,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{m.Durum.KayitSuresi:hh\\:mm\\:ss}\t{deger}{Environment.NewLine}");
                return null;

            // ----- Sanal girdi -----
            case "createvirtualinput":
                if (g == null) return "Input not found";
                // Success depends only on SanalGirdiAsync returning a non-null result.
                return await m.SanalGirdiAsync(g) != null ? null : "Could not create virtual input";

            default:
                // setbus*volume[fade]
                var busSesi = Regex.Match(f.ToLowerInvariant(),
                    @"^setbus([a-g])volume(fade)?$");
                // The bus letter is a–g, uppercased. The volume is the first comma part and
                // defaults to 100. A ramp time is read from the second part only for the fade
                // form. For example, setbusCvolumefade with "80,500" gives ('C', "ses", 80, 500),
                // while the non-fade form always passes 0.
                if (busSesi.Success)
                {
                    var p = (deger ?? "").Split(',');
                    await m.BusAsync(char.ToUpperInvariant(busSesi.Groups[1].Value[0]),
                        "ses", Int(p[0], 100), busSesi.Groups[2].Success && p.Length > 1 ? Int(p[1], 0) : 0);
                    return null;
                }
                // busXaudio[on|off]
                var busAcKapa = Regex.Match(f.ToLowerInvariant(), @"^bus([ab])audio(on|off)?$");
                // Only buses A and B match here. A missing on/off suffix leaves group 2 empty,
                // which maps to the toggle verb.
                if (busAcKapa.Success)
                {
                    await m.BusAsync(char.ToUpperInvariant(busAcKapa.Groups[1].Value[0]),
                        busAcKapa.Groups[2].Value switch
                        { "on" => "ac", "off" => "kapa", _ => "degis" });
                    return null;
                }
                // effectXon/off
                var efektAcKapa = Regex.Match(f.ToLowerInvariant(), @"^effect([1-4])(on|off)?$");
                // The effect number is taken from its digit character ('3' - '0' = 3). A missing
                // suffix passes null as the state.
                if (efektAcKapa.Success)
                {
                    var hedef = Hedef();
                    if (hedef != null)
                        await m.EfektAsync(hedef, efektAcKapa.Groups[1].Value[0] - '0',
                            efektAcKapa.Groups[2].Value switch { "on" => true, "off" => false, _ => null });
                    return null;
                }
                // seteffectXstrength
                var efektGucu = Regex.Match(f.ToLowerInvariant(), @"^seteffect([1-4])strength$");
                // The strength is a fraction clamped to 0–1, and a missing value gives full
                // strength 1.
                if (efektGucu.Success)
                {
                    var hedef = Hedef();
                    if (hedef != null)
                        await m.EfektAsync(hedef, efektGucu.Groups[1].Value[0] - '0', null,
                            Math.Clamp(Dbl(deger!, 1), 0, 1));
                    return null;
                }
                // setlayer1x/y/width/height/zoom/panx/pany/rectangle/crop/...
                var katmanOzelligi = Regex.Match(f.ToLowerInvariant(),
                    @"^setlayer(10|[1-9])(x|y|width|height|zoom|panx|pany|rectangle|crop|cropx1|cropx2|cropy1|cropy2)$");
                // Layers 1–10 are encoded in the name. For example, setlayer10width gives layer 10
                // with property "width". int.Parse cannot fail because the regex admits only
                // digits.
                if (katmanOzelligi.Success)
                {
                    var katman = Hedef();
                    if (katman == null) return "Input not found";
                    return await m.KatmanKonumuAsync(katman,
                        int.Parse(katmanOzelligi.Groups[1].Value), katmanOzelligi.Groups[2].Value, deger, sure);
                }
                // setlayerdynamicX (katman no DynamicValue1'den)
                var dinamikKatman = Regex.Match(f.ToLowerInvariant(),
                    @"^setlayerdynamic(x|y|width|height|zoom|panx|pany|rectangle|crop|cropx1|cropx2|cropy1|cropy2)$");
                // The layer number comes from the first dynamic value slot and is trimmed. A
                // non-numeric value, or one outside 1–10, is rejected before any layer is touched.
                if (dinamikKatman.Success)
                {
                    var katman = Hedef();
                    if (katman == null) return "Input not found";
                    if (!int.TryParse(m.DinamikDeger[0]?.Trim(), out var kno) || kno is < 1 or > 10)
                        return "Invalid layer (DynamicValue1)";
                    return await m.KatmanKonumuAsync(katman, kno, dinamikKatman.Groups[1].Value, deger, sure);
                }
                // setvolumebusmixer[A-G,M]
                var busMikser = Regex.Match(f.ToLowerInvariant(), @"^setvolumebusmixer([a-gm])$");
                // The letter A–G or M names the bus, and the send level is clamped to 0–100 with a
                // default of 100.
                if (busMikser.Success)
                {
                    var hedef = Hedef();
                    if (hedef == null) return "Input not found";
                    await m.BusGonderimAsync(hedef, char.ToUpperInvariant(busMikser.Groups[1].Value[0]),
                        Math.Clamp(Int(deger!, 100), 0, 100));
                    return null;
                }
                // setvolume/gainchannel[1|2]
                var kanalSesi = Regex.Match(f.ToLowerInvariant(),
                    @"^(setvolumechannel|setgainchannel)([12])$");
                // The channel key is G or S plus the channel digit. For example, setgainchannel2
                // gives "G2" with default 0, and setvolumechannel1 gives "S1" with default 100.
                if (kanalSesi.Success)
                {
                    var hedef = Hedef();
                    if (hedef == null) return "Input not found";
                    await m.KanalSesAsync(hedef, (kanalSesi.Groups[1].Value == "setgainchannel" ? "G" : "S") + kanalSesi.Groups[2].Value,
                        Dbl(deger!, kanalSesi.Groups[1].Value == "setgainchannel" ? 0 : 100));
                    return null;
                }
                // setvolumechannelmixer[1-16]  veya  "Kanal,Ses" (deger)
                var kanalMikser = Regex.Match(f.ToLowerInvariant(), @"^setvolumechannelmixer(1[0-6]|[1-9])?$");
                // The channel is either a name suffix 1–16 or, without a suffix, the first part of
                // a "channel,volume" value. Split is limited to two parts, so "3,75" gives channel
                // 3 and volume 75.
                if (kanalMikser.Success)
                {
                    var hedef = Hedef();
                    if (hedef == null) return "Input not found";
                    int kanal;
                    double ses;
                    if (kanalMikser.Groups[1].Success)
                    {
                        kanal = int.Parse(kanalMikser.Groups[1].Value);
                        ses = Dbl(deger!, 100);
                    }
                    else
                    {
                        var p = (deger ?? "").Split(',', 2);
                        if (p.Length != 2 || !int.TryParse(p[0].Trim(), out kanal)
                            || kanal is < 1 or > 16) return "Invalid";
                        ses = Dbl(p[1].Trim(), 100);
                    }
                    // Both forms send the key "KM" plus the channel, for example KM3.
                    await m.KanalSesAsync(hedef, "KM" + kanal, ses);
                    return null;
                }
                // setvolumebusmixer / audiochannelmatrixapplypreset /
                // *audioplugin{on,off,onoff,show} — karşılığı yok ⇒ sessiz başarı.
                if (Regex.IsMatch(f.ToLowerInvariant(),
                    @"^(setvolumebusmixer|audiochannelmatrixapplypreset|(busx|bus[ab]|master)?audioplugin(on|off|onoff|show)|busxaudioplugin(on|off|onoff|show))$"))
                    return null;
                // The bare setvolumebusmixer reaches the no-op list above because the earlier
                // pattern requires a bus letter. Names matching none of the patterns return "?".
                return "?";
        }
    }

    /// Bus harfi: deger'in ilk harfi (verilmezse M).
    private static char Harf(string? d) =>
        string.IsNullOrEmpty(d) ? 'M' : char.ToUpperInvariant(d[0]);
}
