/*
 * Turns a function name plus a string parameter map into actions on a MixerMotoru, returning null
 * on success or an English message on failure. CalistirAsync trims the name and reads the input,
 * value, duration and mix parameters once. It then tries, in order: transition effect names,
 * mix-targeted variants, numbered Overlay/Transition name patterns, one large switch, and finally
 * a chain of handlers that each answer "?" when a name is not theirs. UzaktanCalistirAsync sets an
 * AsyncLocal remote flag before delegating, and later checks read that flag: the SendKeys text
 * test and the network-path test in AddInput. ApiyeKapali and Desteklenen give callers a name
 * policy and a case-insensitive name table.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using CynoBex.Core.Mixer;

namespace CynoBex.Core.Api;

/// <summary>
/// Function adları için ad→eylem yönlendirici.
/// VMix'e özgü Function adları, CynoBex'ın kendi karşılığına yönlendirilir.
/// </summary>
public static class FonksiyonYonlendirici
{
    /// <summary>
    /// Name table compared without regard to case, so "cut" and "CUT" both match "Cut". The static
    /// constructor adds the numbered overlay names after this initializer runs.
    /// </summary>
    public static readonly HashSet<string> Desteklenen =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "GO", "WaitForCompletion",
            "LivePlayPause",
            "Undo", "Fly",
            "CrossZoom", "Cube", "FlyRotate", "VerticalWipe", "VerticalWipeReverse",
            "VerticalSlide", "VerticalSlideReverse", "BarnDoor", "RollerDoor",
            "Cut", "Fade", "Merge", "Wipe", "Slide", "Zoom",
            "CubeZoom", "WipeReverse", "SlideReverse", "CutDirect", "QuickPlay",
            "FadeToBlack", "SetFader",
            "Transition1", "Transition2", "Transition3", "Transition4",
            "SetTransitionEffect1", "SetTransitionEffect2", "SetTransitionEffect3", "SetTransitionEffect4",
            "SetTransitionDuration1", "SetTransitionDuration2", "SetTransitionDuration3", "SetTransitionDuration4",
            "ActiveInput", "PreviewInput", "PreviewInputNext", "PreviewInputPrevious",
            "AddInput", "RemoveInput", "SetInputName", "MoveInput",
            "Play", "Pause", "PlayPause", "Restart",
            "Loop", "LoopOn", "LoopOff",
            "SetPosition",
            "Audio", "AudioOn", "AudioOff", "AudioAuto", "AudioAutoOn", "AudioAutoOff",
            "SetVolume", "SetVolumeFade", "SetBalance", "SetGain",
            "MasterAudio", "MasterAudioOn", "MasterAudioOff", "SetMasterVolume", "SetMasterVolumeFade",
            "AudioMixerShowHide", "OverlayInputAllOff",
            "StartRecording", "StopRecording", "StartStopRecording",
            "StartStreaming", "StopStreaming", "StartStopStreaming",
            "Fullscreen", "FullscreenOn", "FullscreenOff",
            "StartExternal", "StopExternal", "StartStopExternal",
            "Snapshot", "SnapshotInput",
            "AutoPlayOn", "AutoPlayOff", "AutoPauseOn", "AutoPauseOff", "AutoRestartOn", "AutoRestartOff",
            "StreamingSetURL", "StreamingSetKey", "StreamingSetUsername", "StreamingSetPassword",
            "ScriptStart", "ScriptStartDynamic", "ScriptStop", "ScriptStopAll", "ScriptStopDynamic",
            "DataSourceNextRow", "DataSourcePreviousRow", "DataSourceSelectRow",
            "DataSourceAutoNextOn", "DataSourceAutoNextOff", "DataSourceAutoNextOnOff",
            "DataSourcePlay", "DataSourcePause", "DataSourcePlayPause",
            "NDIStartRecording", "NDIStopRecording",
            "KeyPress", "SendKeys",
            "PTZMoveUp", "PTZMoveDown", "PTZMoveLeft", "PTZMoveRight",
            "PTZMoveUpLeft", "PTZMoveUpRight", "PTZMoveDownLeft", "PTZMoveDownRight", "PTZMoveStop",
            "PTZHome", "PTZZoomIn", "PTZZoomOut", "PTZZoomStop",
            "PTZFocusFar", "PTZFocusNear", "PTZFocusStop", "PTZFocusAuto", "PTZFocusManual",
            "PTZCreateVirtualInput", "PTZUpdateVirtualInput",
            "PTZMoveToVirtualInputPosition", "PTZMoveToVirtualInputPositionByIndex",
            "SetRate",
            "SetDynamicInput1", "SetDynamicInput2", "SetDynamicInput3", "SetDynamicInput4",
            "SetDynamicValue1", "SetDynamicValue2", "SetDynamicValue3", "SetDynamicValue4",
        };

    public const string ApiKapaliMesaji = "Function not supported over API";

    /// <summary>Uzaktan (API) çalıştırma işareti — tüm asenkron zincir boyunca akar.</summary>
    public static readonly System.Threading.AsyncLocal<bool> Uzaktan = new();

    /// <summary>
    /// Runs once, before the class is first used. It adds 48 OverlayInput names (8 numbers × 6
    /// suffixes) to Desteklenen. The empty suffix yields the plain toggle name, so n = 3 gives
    /// OverlayInput3, OverlayInput3In, … OverlayInput3Zoom.
    /// </summary>
    static FonksiyonYonlendirici()
    {
        // OverlayInput{N}[Action] ve PreviewOverlayInput{N}, N = 1..8
        for (int n = 1; n <= 8; n++)
            foreach (string yon in new[] { "", "In", "Out", "Off", "Last", "Zoom" })
                Desteklenen.Add($"OverlayInput{n}{yon}");
        // Adds PreviewOverlayInput1 through PreviewOverlayInput8, for 56 added names in total.
        for (int n = 1; n <= 8; n++)
            Desteklenen.Add($"PreviewOverlayInput{n}");
    }

    /// <summary>API politikası: ScriptStartDynamic her zaman yasak,
    /// SendKeys ise varsayılanda yasak, açık izinle serbest.</summary>
    public static bool ApiyeKapali(string fn, Ayarlar a)
    {
        // Trimming lets " SendKeys " match. A null fn throws here, so callers must pass a name.
        string f = fn.Trim();
        // ScriptStartDynamic is refused whatever the settings say.
        if (f.Equals("ScriptStartDynamic", StringComparison.OrdinalIgnoreCase)) return true;
        // SendKeys is refused only while ApiSendKeysIzin is false. Every other name returns false
        // here.
        return f.Equals("SendKeys", StringComparison.OrdinalIgnoreCase) && !a.ApiSendKeysIzin;
    }

    /// <summary>Uzaktan çalıştırma — <see cref="Uzaktan"/> işareti tüm asenkron zincir boyunca
    /// çağrının uzaktan geldiğini taşır.</summary>
    public static async System.Threading.Tasks.Task<string> UzaktanCalistirAsync(
        MixerMotoru m, string fn, Dictionary<string, string> p)
    {
        // An AsyncLocal value set here flows into everything awaited below this call.
        // UzaktanSendKeysYasak and the AddInput network-path check see it as true for the whole
        // call.
        Uzaktan.Value = true;
        return await CalistirAsync(m, fn, p);
    }

    /// <summary>
    /// Returns true only when all three hold: the call is remote, SendKeys is not permitted, and
    /// the content mentions "send keys" in any case, with optional whitespace between the words
    /// (e.g. "SendKeys", "send  KEYS"). Null content is treated as empty, which gives false.
    /// </summary>
    public static bool UzaktanSendKeysYasak(MixerMotoru m, string icerik)
    {
        if (Uzaktan.Value && !m.Ayarlar.ApiSendKeysIzin)
            return System.Text.RegularExpressions.Regex.IsMatch(
                icerik ?? "", @"(?i)send\s*keys");
        return false;
    }

    /// <summary>
    /// Reads an integer parameter and returns varsayilan when the key is missing or not numeric.
    /// Only the part before the first comma is parsed, with invariant culture.
    /// </summary>
    private static int Int(Dictionary<string, string> p, string k, int varsayilan)
    {
        // "Value=0-100[,ms]": the number before a comma is the value.
        if (!p.TryGetValue(k, out string? s)
            || !double.TryParse(s.Split(',')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            return varsayilan;
        // The value is rounded, not truncated: "49.6" gives 50. Math.Round's default rounds halves
        // to even, so "2.5" gives 2.
        return (int)Math.Round(d);
    }

    /// <summary>
    /// Like Int, but it keeps the fraction and does not split on commas, so "0.5,100" fails to
    /// parse and yields varsayilan.
    /// </summary>
    private static double Dbl(Dictionary<string, string> p, string k, double varsayilan)
    {
        // Invariant culture means "0.5" parses and "0,5" does not, whatever the machine locale.
        if (!p.TryGetValue(k, out string? s)
            || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            return varsayilan;
        return d;
    }

    /// <summary>
    /// Returns null for success and a message string for failure. The "?" value is used only
    /// between this method and its helper handlers, to mean "name not handled".
    /// </summary>
    public static async System.Threading.Tasks.Task<string> CalistirAsync(
        MixerMotoru m, string fn, Dictionary<string, string> prm)
    {
        // Missing keys leave inp and dval null. Later branches use g's nullness to tell "no input
        // given" from "input not found".
        prm.TryGetValue("input", out string? inp);
        prm.TryGetValue("value", out string? dval);
        // -1 marks "duration not given", so an explicit 0 still counts as a real duration.
        int sure = Int(prm, "duration", -1);
        Girdi? g = m.Bul(inp);
        string f = fn.Trim();

        // Geçiş Function'ları
        string? gecis = new[] { "Cut", "Fade", "Merge", "Wipe", "Slide", "Zoom", "CubeZoom",
                "WipeReverse", "SlideReverse", "Fly", "CrossZoom", "Cube",
                "VerticalWipe", "VerticalSlide", "BarnDoor", "RollerDoor",
                "FlyRotate", "VerticalWipeReverse", "VerticalSlideReverse", "AlphaFade" }
            .FirstOrDefault(e => e.Equals(f, StringComparison.OrdinalIgnoreCase));

        // Mix parametresi verilmişse işlem belirtilen Mix'e uygulanır.
        int mix = Int(prm, "mix", 0);
        // The mix block runs only for mix ≥ 1. An absent or unparseable "mix" gives 0 and skips
        // it.
        if (mix > 0)
        {
            // A mix number with no matching mix stops here, before any other handling.
            Girdi? miks = m.MixBul(mix);
            if (miks is null) return "Mix not found";
            // gecis holds the array's own spelling (input "fade" becomes "Fade"), so the
            // case-sensitive gecis == "Cut" test below works for any input casing.
            if (gecis is not null)
            {
                // Duration rule: an explicit duration wins; otherwise Cut uses 0 and every other
                // effect uses QuickPlaySureMs. For example, Fade with no duration gets
                // QuickPlaySureMs, and Fade with duration=500 gets 500.
                await m.MixGecisAsync(miks, g, gecis,
                    sure >= 0 ? sure : gecis == "Cut" ? 0 : m.Ayarlar.QuickPlaySureMs);
                return null;
            }
            // Only these names have mix-specific handling. Any other name breaks out of this
            // switch and continues to the general handling below, which does not take the mix
            // number.
            switch (f.ToLowerInvariant())
            {
                case "previewinput":
                    if (g is null) return "Input not found";
                    m.MixOnizlemeAl(miks, g);
                    return null;
                case "activeinput" or "cutdirect":
                    if (g is null) return "Input not found";
                    await m.MixGecisAsync(miks, g, "Cut", 0);
                    return null;
                case "quickplay":
                    // QuickPlay on a mix passes g as it is, possibly null, together with the
                    // configured QuickPlay effect and duration.
                    await m.MixGecisAsync(miks, g, m.Ayarlar.QuickPlayEfekt,
                        m.Ayarlar.QuickPlaySureMs);
                    return null;
                default:
                    // "Transition" is 10 characters, so f[10..] is the button number:
                    // "Transition2" gives 2. The button's stored effect and duration are used with
                    // no input.
                    if (f.StartsWith("Transition", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(f[10..], out int no)
                        && m.Gecisler.FirstOrDefault(x => x.Numara == no) is { } dugme)
                    {
                        // If no button has that number, the name falls through to the general
                        // Transition branch further down.
                        await m.MixGecisAsync(miks, null, dugme.Efekt, dugme.SureMs);
                        return null;
                    }
                    break;
            }
        }

        // Plain transition on the main mix. Both true flags go to GecisAsync unchanged for every
        // effect name.
        if (gecis is not null)
        {
            // An input that was named but not found is an error. With no input parameter at all, g
            // stays null and is passed on.
            if (inp is not null && g is null) return "Input not found";
            await m.GecisAsync(gecis,
                sure >= 0 ? sure : gecis == "Cut" ? 0 : m.Ayarlar.QuickPlaySureMs, g, true, true);
            return null;
        }

        // "OverlayInput" is 12 characters, so f[12] is the single overlay digit and f[13..] is the
        // action suffix. For example, "OverlayInput2Out" gives n = 2 and yon "out".
        if (f.StartsWith("OverlayInput", StringComparison.OrdinalIgnoreCase)
            && f.Length > 12 && char.IsDigit(f[12]))
        {
            // OverlayInput{N}[Action] — VMix: OverlayInput1 (toggle), OverlayInput1Zoom...
            int n = f[12] - '0';
            // Only one digit is read, so "OverlayInput10" gives n = 1 with suffix "0", which maps
            // to "?".
            string yon = f[13..].ToLowerInvariant() switch
            {
                "" => "toggle", "in" => "in", "out" => "out", "off" => "off",
                "last" => "last", "zoom" => "zoom", _ => "?"
            };
            // An unknown suffix ends the call here and does not try the later handlers.
            if (yon == "?") return "Function not found";
            await m.OverlayAsync(n, g, yon);
            return null;
        }
        // "PreviewOverlayInput" is 19 characters. int.TryParse takes the full remainder, so
        // "PreviewOverlayInput3" gives 3. A name such as "PreviewOverlayInputX" fails and
        // continues to the switch.
        if (f.StartsWith("PreviewOverlayInput", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(f[19..], out int pn))
        {
            await m.OverlayAsync(pn, g, "preview");
            return null;
        }
        // Reached for Transition names with no mix, or when the mix block found no button.
        // "TransitionX" fails the parse and ends up in the default handler chain.
        if (f.StartsWith("Transition", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(f[10..], out int tn))
        {
            await m.GecisDugmesiAsync(tn);
            return null;
        }
        // "SetTransitionEffect" is 19 characters, so "SetTransitionEffect3" addresses button 3.
        if (f.StartsWith("SetTransitionEffect", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(f[19..], out int effno))
        {
            GecisDugmesi? ed = m.Gecisler.FirstOrDefault(x => x.Numara == effno);
            // A missing button or a blank value is rejected before anything is changed.
            if (ed is null || string.IsNullOrWhiteSpace(dval)) return "Invalid";
            // The effect text is stored as given, then persisted by AyarlariKaydet.
            ed.Efekt = dval!;
            m.AyarlariKaydet();
            return null;
        }
        // "SetTransitionDuration" is 21 characters. For example, "SetTransitionDuration1" with
        // Value=1500 sets button 1 to 1500 ms.
        if (f.StartsWith("SetTransitionDuration", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(f[21..], out int durno))
        {
            GecisDugmesi? ed = m.Gecisler.FirstOrDefault(x => x.Numara == durno);
            if (ed is null) return "Invalid";
            // Int rounds and reads only up to the first comma, so "1500,x" stores 1500.
            ed.SureMs = Int(prm, "value", ed.SureMs);  // çözümlenemeyen değerde mevcut süre korunur
            m.AyarlariKaydet();
            return null;
        }

        // Lower-casing once lets each case label be written in lowercase. Any case that reaches
        // break returns null, which means success.
        switch (f.ToLowerInvariant())
        {
            case "go":
                {
                    // GO uses the given input, or the current preview when none is given. Its
                    // message comes straight from GoAsync.
                    Girdi? hedef = g ?? m.Durum.Onizleme;
                    if (hedef is null) return "Input not found";
                    return await m.GoAsync(hedef);
                }
            case "undo":
                // A null result from the restore call is reported as nothing to undo.
                return await m.SonKapatilaniGeriGetirAsync() is not null ? null : "Nothing to undo";
            case "liveplaypause":
                {
                    // Unlike GO, this falls back to the program input, not the preview.
                    Girdi? hedef = g ?? m.Durum.Program;
                    if (hedef is null) return "Input not found";
                    await m.CanliDuraklatAsync(hedef);
                }
                break;
            // The whole parameter map is handed over so BitisBekleAsync can read its own keys. It
            // cannot be cancelled from here.
            case "waitforcompletion": await m.BitisBekleAsync(prm, CancellationToken.None); break;
            case "cutdirect":
                if (g is null) return "Input not found";
                await m.DogrudanKesAsync(g);
                break;
            case "quickplay":
                // QuickPlay on the main mix falls back to the preview, which may itself be null.
                await m.QuickPlayAsync(g ?? m.Durum.Onizleme);
                break;
            case "masteraudio": await m.MasterAcKapatAsync(null); break;
            case "masteraudioon": await m.MasterAcKapatAsync(true); break;
            case "masteraudiooff": await m.MasterAcKapatAsync(false); break;
            // Value defaults to 100 when missing. The second argument 0 gives no fade.
            case "setmastervolume": await m.MasterSesAsync(Int(prm, "value", 100), 0);
                break;
            case "setmastervolumefade":
                {
                    // Value form is "volume[,ms]": "80,2000" fades to 80 over 2000 ms, and no
                    // value means 100 at once. int.Parse throws on a non-integer part, and that
                    // exception leaves this method.
                    string[] parcalar = (dval ?? "100").Split(',');
                    await m.MasterSesAsync(int.Parse(parcalar[0], CultureInfo.InvariantCulture),
                        parcalar.Length > 1 ? int.Parse(parcalar[1], CultureInfo.InvariantCulture) : 0);
                }
                break;
            case "audiomixershowhide": m.ArayuzIste("audiomixer", null); break;
            case "overlayinputalloff": await m.TumOverlaylariKapatAsync(); break;
            case "streamingseturl": case "streamingsetkey": case "streamingsetusername":
            case "streamingsetpassword":
                {
                    // The value may be "index,text", where the index counts from 0. Splitting at
                    // most once keeps any further commas inside the text.
                    string[] sp = (dval ?? "").Split(',', 2);
                    // A numeric prefix is moved to the 1-based Numara: "2,abc" targets destination
                    // 3. Without a numeric prefix the target is destination 1.
                    int no = sp.Length == 2 && int.TryParse(sp[0], out int n) ? n + 1 : 1;
                    // When the prefix is not numeric the whole value is the text, so "abc,def"
                    // stores "abc,def" in destination 1.
                    string val = sp.Length == 2 && int.TryParse(sp[0], out _) ? sp[1] : (dval ?? "");
                    YayinHedefi? hedef = m.Ayarlar.YayinHedefleri.FirstOrDefault(y => y.Numara == no);
                    if (hedef is null) return "Invalid";
                    // Only StreamingSetURL ends in "url", so only that name gets the address
                    // check.
                    if (f.EndsWith("url", StringComparison.OrdinalIgnoreCase)
                        && !YayinHedefi.AdresGecerli(val)) return "Invalid URL";
                    switch (f.ToLowerInvariant())
                    {
                        case "streamingseturl": hedef.Url = val; break;
                        case "streamingsetkey": hedef.Anahtar = val; break;
                        case "streamingsetusername": hedef.Kullanici = val; break;
                        default: hedef.Parola = val; break;
                    }
                    // Each change is saved to settings right away.
                    m.Ayarlar.Kaydet();
                    break;
                }
            // In the main switch, ActiveInput cuts directly, in the same way as CutDirect.
            case "activeinput":
                if (g is null) return "Input not found";
                await m.DogrudanKesAsync(g);
                break;
            // These cases come after the mix block, so they act on the main mix only.
            case "previewinput":
                if (g is null) return "Input not found";
                await m.OnizlemeyeAlAsync(g);
                break;
            // Steps the preview by one position, forwards with 1 and backwards with -1.
            case "previewinputnext": await m.OnizlemeSonrakiAsync(1); break;
            case "previewinputprevious": await m.OnizlemeSonrakiAsync(-1); break;
            case "addinput":
                if (string.IsNullOrWhiteSpace(dval)) return "Invalid";
                {
                    // The value form is "Type|source", e.g. "Image|C:\a.png". With no bar, or a
                    // bar at index 0, the whole value is the source and the type is Video.
                    int kAyirac = dval!.IndexOf('|');
                    string tur = kAyirac > 0 ? dval[..kAyirac] : "Video";
                    string kaynak = kAyirac > 0 ? dval[(kAyirac + 1)..] : dval;
                    // Several aliases map to one type. Any unknown type word falls back to Video.
                    GirdiTuru girdiTuru = tur.ToLowerInvariant() switch
                    {
                        "video" => GirdiTuru.Video,
                        "image" => GirdiTuru.Image,
                        "audio" or "audiofile" => GirdiTuru.Audio,
                        "title" or "gt" or "xaml" => GirdiTuru.Title,
                        "colour" or "color" => GirdiTuru.Colour,
                        "browser" or "web" => GirdiTuru.Browser,
                        "stream" or "srt" => GirdiTuru.Stream,
                        "list" or "videolist" => GirdiTuru.List,
                        "camera" or "capture" => GirdiTuru.Camera,
                        "output" or "mix" => GirdiTuru.Output,
                        "imagesequence" => GirdiTuru.ImageSequence,
                        "photos" => GirdiTuru.Photos,
                        "preview" => GirdiTuru.Preview,
                        "blank" => GirdiTuru.Blank,
                        "ndi" => GirdiTuru.NDI,
                        "omt" => GirdiTuru.OMT,
                        "audioinput" => GirdiTuru.AudioInput,
                        "powerpoint" => GirdiTuru.PowerPoint,
                        _ => GirdiTuru.Video
                    };
                    // Browser sources must pass the address check. The network-path ban below
                    // applies only when the remote flag is set.
                    if (girdiTuru == GirdiTuru.Browser && !MixerMotoru.TarayiciAdresiGecerli(kaynak))
                        return "Invalid URL";
                    // Uzaktan çağrıda tarayıcı/başlık kaynağı olarak ağ yolu kabul edilmez
                    if (girdiTuru == GirdiTuru.Browser || girdiTuru == GirdiTuru.Title)
                        if (FonksiyonYonlendirici.Uzaktan.Value && ApiGuvenlik.AgYolu(kaynak))
                            return "Network paths are not allowed over API";
                    // List inputs get an empty list when the source is neither an existing folder
                    // nor an .m3u/.m3u8 file. Otherwise null is passed.
                    List<string>? liste = girdiTuru == GirdiTuru.List
                        && !Directory.Exists(kaynak) && !kaynak.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase)
                        && !kaynak.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)
                        ? [] : null;
                    // A null from GirdiEkleAsync is the only case reported as a failure to add.
                    Girdi? eklenen = await m.GirdiEkleAsync(girdiTuru, kaynak, null, null, liste);
                    return eklenen is null ? "Could not add input" : null;
                }
            case "removeinput":
                if (g is null) return "Input not found";
                await m.GirdiKaldirAsync(g, uzaktan: true);
                break;
            case "setinputname": if (g is null) return "Input not found"; m.GirdiAdiDegistir(g, dval ?? ""); break;
            case "moveinput":
                if (g is null) return "Input not found";
                // The target defaults to the input's current number. A number outside
                // 1..Girdiler.Count is skipped without error and still returns null.
                int hedefNumara = Int(prm, "value", g.Numara);
                if (hedefNumara >= 1 && hedefNumara <= m.Girdiler.Count) await m.GirdiTasiAsync(g, hedefNumara);
                break;
            // These playback and audio cases fall back to the program input. With neither an input
            // nor a program they do nothing and return success.
            case "play": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is null) break; await m.OynatAsync(hedef); } break;
            case "pause": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is null) break; await m.DuraklatAsync(hedef); } break;
            case "playpause": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is null) break; await m.OynatDuraklatAsync(hedef); } break;
            case "restart": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is null) break; await m.BasaSarAsync(hedef); } break;
            case "loop": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is null) break; await m.DonguAsync(hedef, null); } break;
            case "loopon": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is null) break; await m.DonguAsync(hedef, true); } break;
            case "loopoff": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is null) break; await m.DonguAsync(hedef, false); } break;
            case "setposition": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is null) break; await m.KonumAsync(hedef, Dbl(prm, "value", 0)); } break;
            case "audio": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is null) break; await m.SesAcKapatAsync(hedef, null); } break;
            case "audioon": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is null) break; await m.SesAcKapatAsync(hedef, true); } break;
            case "audiooff": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is null) break; await m.SesAcKapatAsync(hedef, false); } break;
            // The Auto audio flags are only flipped on the input here, without the
            // SesleriUygulaAsync call that balance and gain use.
            case "audioauto": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is not null) hedef.OtomatikSes = !hedef.OtomatikSes; } break;
            case "audioautoon": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is not null) hedef.OtomatikSes = true; } break;
            case "audioautooff": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is not null) hedef.OtomatikSes = false; } break;
            // A missing value means 100, with no fade.
            case "setvolume": { Girdi? hedef = g ?? m.Durum.Program; if (hedef is null) break; await m.SesDuzeyiAsync(hedef, Int(prm, "value", 100), 0); } break;
            case "setvolumefade":
                {
                    Girdi? hedef = g ?? m.Durum.Program;
                    // Unlike SetVolume, the fade form needs a value, in the form "volume[,ms]",
                    // e.g. "50,500".
                    if (hedef is null || dval is null) return "Invalid";
                    // int.Parse throws on a non-integer part, e.g. "50.5".
                    string[] vv = dval.Split(',');
                    await m.SesDuzeyiAsync(hedef, int.Parse(vv[0], CultureInfo.InvariantCulture),
                        vv.Length > 1 ? int.Parse(vv[1], CultureInfo.InvariantCulture) : 0);
                }
                break;
            case "setbalance":
                {
                    Girdi? hedef = g ?? m.Durum.Program;
                    if (hedef is null) break;
                    // The field is written first, and SesleriUygulaAsync then applies it to the
                    // input's audio. SetGain below follows the same steps.
                    hedef.Denge = Dbl(prm, "value", 0);
                    await m.SesleriUygulaAsync(hedef);
                    break;
                }
            case "setgain":
                {
                    Girdi? hedef = g ?? m.Durum.Program;
                    if (hedef is null) break;
                    hedef.KazancDb = Dbl(prm, "value", 0);
                    await m.SesleriUygulaAsync(hedef);
                    break;
                }
            // The Auto play/pause/restart flags need an explicit input and do not fall back to the
            // program.
            case "autoplayon": if (g is not null) g.OtomatikOynat = true; break;
            case "autopauseon": if (g is not null) g.OtomatikDuraklat = true; break;
            case "autorestarton": if (g is not null) g.OtomatikBasaSar = true; break;
            case "autoplayoff": if (g is not null) g.OtomatikOynat = false; break;
            case "autopauseoff": if (g is not null) g.OtomatikDuraklat = false; break;
            case "autorestartoff": if (g is not null) g.OtomatikBasaSar = false; break;
            case "snapshot":
            case "snapshotinput":
                // Only SnapshotInput passes the input. Plain Snapshot passes null, and the value
                // is passed on in both cases.
                await m.GoruntuYakalaAsync(f.Equals("snapshotinput", StringComparison.OrdinalIgnoreCase) ? g : null, dval);
                break;
            case "fullscreen": await m.TamEkranAsync(null); break;
            case "fullscreenon": await m.TamEkranAsync(true); break;
            case "fullscreenoff": await m.TamEkranAsync(false); break;
            case "startexternal": await m.HariciAsync(true); break;
            case "stopexternal": await m.HariciAsync(false); break;
            case "startstopexternal": await m.HariciAsync(null); break;
            case "setfader": await m.FaderAsync(Int(prm, "value", 0)); break;
            case "fadetoblack": await m.FtbAsync(null); break;
            case "startrecording": await m.KayitAsync(true); break;
            case "stoprecording": await m.KayitAsync(false); break;
            case "startstoprecording": await m.KayitAsync(null); break;
            // The value is a 0-based destination index turned into a 1-based number: "0" gives 1.
            // A blank value passes null.
            case "startstreaming": await m.YayinAsync(true, string.IsNullOrWhiteSpace(dval) ? null : Int(prm, "value", 0) + 1); break;
            case "stopstreaming": await m.YayinAsync(false, string.IsNullOrWhiteSpace(dval) ? null : Int(prm, "value", 0) + 1); break;
            case "startstopstreaming": await m.YayinAsync(null, string.IsNullOrWhiteSpace(dval) ? null : Int(prm, "value", 0) + 1); break;
            // Handlers are tried in this order and the first answer other than "?" wins, so the
            // order decides which handler owns a shared name.
            default:
                // Görünüm Function'ları
                string sonuc;
                // Only the view handler receives the program input as a fallback. The later
                // handlers get g as it is.
                if ((sonuc = await FonksiyonYonlendirici.GorunumFonksiyonuAsync(m, f, g ?? m.Durum.Program, dval, prm)) != "?") return sonuc;
                if ((sonuc = await GirdiFonksiyonlari.CalistirAsync(m, f, g, dval, prm)) != "?") return sonuc;
                if ((sonuc = await SesVeKatmanFonksiyonlari.CalistirAsync(m, f, g, dval, prm)) != "?") return sonuc;
                if ((sonuc = await BaslikVeListeFonksiyonlari.CalistirAsync(m, f, g, dval, prm)) != "?") return sonuc;
                if ((sonuc = await BetikVeriPtzFonksiyonlari.CalistirAsync(m, f, g, dval, prm)) != "?") return sonuc;
                // Reached when every handler answered "?".
                return "No suitable Function could be found.";
        }
        // Shared success exit for every switch case that ends with break.
        return null;
    }

    /// <summary>
    /// Handles view and colour-correction names. It returns "?" for other names so that
    /// CalistirAsync can try the next handler.
    /// </summary>
    private static async System.Threading.Tasks.Task<string> GorunumFonksiyonuAsync(
        MixerMotoru m, string f, Girdi? g, string? deger, Dictionary<string, string> prm)
    {
        // The name is lowercased again here so this helper does not depend on the caller's casing.
        string k = f.ToLowerInvariant();
        bool bilinen = k is "setzoom" or "setpanx" or "setpany" or "setcrop"
            or "setcropx1" or "setcropx2" or "setcropy1" or "setcropy2"
            or "mirroroff" or "setalpha" or "mirroron"
            or "colourcorrectionreset" or "colourcorrectionauto" or "setrotation";
        // Any name starting with "setcc" is claimed here. If such a name fails the pattern below,
        // it gets the not-found message and the later handlers are not tried.
        if (!bilinen && !k.StartsWith("setcc")) return "?";
        if (g is null) return "Input not found";
        Gorunum gr = g.Gorunum;
        // The value is read once with default 0. Zoom, pan, rotation, single crop edges and alpha
        // are stored unclamped.
        double v = Dbl(prm, "value", 0);

        switch (k)
        {
            case "setzoom": gr.Zoom = v; break;
            case "setpanx": gr.PanX = v; break;
            case "setpany": gr.PanY = v; break;
            case "setrotation": gr.Dondurme = v; break;
            case "setcropx1": gr.KirpX1 = v; break;
            case "setcropx2": gr.KirpX2 = v; break;
            case "setcropy1": gr.KirpY1 = v; break;
            case "setcropy2": gr.KirpY2 = v; break;
            case "setcrop":
                // VMix: x1,y1,x2,y2
                double[] kp = (deger ?? "").Split(',').Select(s =>
                    double.TryParse(s, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double z) ? z : double.NaN).ToArray();
                // All four crop parts must parse. One bad or missing part gives NaN or the wrong
                // count, and nothing is changed.
                if (kp.Length != 4 || kp.Any(double.IsNaN)) return "Invalid";
                // The parts arrive in x1,y1,x2,y2 order, so they are placed by that order rather
                // than the order of the fields.
                gr.KirpX1 = kp[0]; gr.KirpY1 = kp[1];
                gr.KirpX2 = kp[2]; gr.KirpY2 = kp[3]; break;
            case "setalpha": gr.Alfa = v; break;
            case "mirroron": gr.Ayna = true; break;
            case "mirroroff": gr.Ayna = false; break;
            case "colourcorrectionreset": gr.RenkSifirla(); break;
            case "colourcorrectionauto":
                // Auto starts from a full reset and then sets only the combined gain entry (index
                // 3) to 1.05.
                gr.RenkSifirla(); gr.CcGain[3] = 1.05; break;
            // Hue and saturation are clamped to -1..1: a value of 3 becomes 1.
            case "setcchue": gr.CcHue = Math.Clamp(v, -1, 1); break;
            case "setccsaturation": gr.CcSaturation = Math.Clamp(v, -1, 1); break;
            default:
                // SetCCLiftRGB / SetCCGammaB / SetCCGainR / SetCCLiftY vb.
                var cm = Regex.Match(k, @"^setcc(lift|gamma|gain)(rgb|r|g|b|y)$");
                // The pattern is anchored at both ends, so "setccgainrx" fails.
                if (!cm.Success) return "No suitable Function could be found.";
                // kanallar refers to the Gorunum's own array, so writing to it changes the view
                // directly. Each array uses index 3 as well as 0..2.
                double[] kanallar = cm.Groups[1].Value switch
                {
                    "lift" => gr.CcLift, "gamma" => gr.CcGamma,
                    _ => gr.CcGain
                };
                // Gain ranges over 0..2, while lift and gamma range over -1..1.
                double ust = cm.Groups[1].Value == "gain" ? 2 : 1;
                double alt = cm.Groups[1].Value == "gain" ? 0 : -1;
                // "rgb" and "y" both select all three colour channels.
                int[] sec = cm.Groups[2].Value switch
                {
                    "r" => [0], "g" => [1], "b" => [2], _ => [0, 1, 2]
                };
                // For example, SetCCGainR with value 3 is clamped to 2 and written to channel 0.
                foreach (int ch in sec) kanallar[ch] = Math.Clamp(v, alt, ust);
                // With Y, index 3 gets the clamped value. Otherwise it becomes the midpoint of the
                // highest and lowest of channels 0..2: gains 2, 1, 1 give (2 + 1) / 2 = 1.5.
                kanallar[3] = cm.Groups[2].Value == "y" ? Math.Clamp(v, alt, ust) : (kanallar.Take(3).Max() + kanallar.Take(3).Min()) / 2;
                break;
        }
        // The view is refreshed once after any successful change. Early returns skip this refresh.
        await m.GorunumYenileAsync(g);
        return null;
    }
}
