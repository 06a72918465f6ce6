/*
 * Maps API function names (scripts, dynamic slots, data sources, NDI, keystrokes, output settings,
 * shortcuts and PTZ) onto MixerMotoru calls and returns a text result where null means success.
 * CalistirAsync lowercases the function name, handles the numbered dynamic-slot functions before
 * the switch, and otherwise picks one case whose message ends up in a single result variable.
 * Several cases change m.Ayarlar and call Kaydet afterwards, so edits made through the API are
 * persisted. Data source and most PTZ results pass through Sessiz, which logs failures instead of
 * returning them.
 */
using CynoBex.Core.Mixer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static CynoBex.Core.Mixer.MixerMotoru;

namespace CynoBex.Core.Api
{
    /// <summary>
    /// Stateless apart from the shared dynamic-script counter, so every call works only through the
    /// MixerMotoru it is given.
    /// </summary>
    public static class BetikVeriPtzFonksiyonlari
    {
        /// <summary>
        /// Shared across all calls and only advanced through Interlocked.Increment, so concurrent
        /// scriptstartdynamic requests still get distinct "__dinamik" names.
        /// </summary>
        static int _dinamikSayac;
        /// <summary>
        /// Logs any non-null error with an "API: " prefix but hands back only "Invalid PTZ
        /// command"; every other failure becomes null, which callers treat as success.
        /// </summary>
        static string Sessiz(string hata) { if (hata != null) Gunluk.Yaz("API: " + hata); return hata == "Invalid PTZ command" ? hata : null; }

        /// <summary>
        /// Returns null on success or an error message; an unknown non-PTZ name gives "?". The
        /// value string, the resolved input and the argument dictionary come from the caller, and g
        /// may be null.
        /// </summary>
        public static async Task<string> CalistirAsync(MixerMotoru m, string f, Girdi g, string deger, Dictionary<string, string> a)
        {
            var d = new { deger, g };
            string c = null;
            var e = f.ToLowerInvariant();
            a.TryGetValue("input", out string h);
            // Both prefixes are 15 characters, so a 16-character name ending in 1 to 4 selects a
            // slot; "setdynamicvalue3" writes DinamikDeger[2]. A null value is stored as an empty
            // string.
            if (e.Length == 16 && (e.StartsWith("setdynamicinput") || e.StartsWith("setdynamicvalue")) && e[15] >= '1' && e[15] <= '4')
            {
                int yuva = e[15] - '1';
                if (e.StartsWith("setdynamicinput")) m.DinamikGirdi[yuva] = d.deger ?? "";
                else m.DinamikDeger[yuva] = d.deger ?? "";
                return null;
            }
            switch (e)
            {
                case "scriptstart":
                    {
                        // Saved scripts are matched by name ignoring case, and the stored name and
                        // code are what get started.
                        var betik = m.Ayarlar.Betikler.FirstOrDefault(x => x.Ad.Equals(d.deger ?? "", StringComparison.OrdinalIgnoreCase));
                        c = betik == null ? "Script " + d.deger + " could not be found." : await m.BetikBaslatAsync(betik.Ad, betik.Kod);
                        break;
                    }
                case "scriptstartdynamic":
                    if (string.IsNullOrWhiteSpace(d.deger)) { c = "Invalid"; break; }
                    if (FonksiyonYonlendirici.UzaktanSendKeysYasak(m, d.deger)) { c = "Function not supported over API"; break; }
                    // Each ad-hoc script gets a fresh "__dinamik" plus counter name, which is the
                    // prefix scriptstopdynamic later searches for.
                    c = await m.BetikBaslatAsync("__dinamik" + Interlocked.Increment(ref _dinamikSayac), d.deger);
                    break;
                case "scriptstop":
                    // "Not found" is reported only when the name matches neither a saved script
                    // nor a running one, so a running dynamic script can be stopped by its
                    // generated name.
                    if (!m.Ayarlar.Betikler.Any(x => x.Ad.Equals(d.deger ?? "", StringComparison.OrdinalIgnoreCase))
                        && !m.CalisanBetikler.Contains(d.deger ?? "")) c = "Script " + d.deger + " could not be found.";
                    else { m.BetikDurdur(d.deger ?? ""); c = null; }
                    break;
                case "scriptstopall":
                    m.TumBetikleriDurdur(); c = null;
                    break;
                case "scriptstopdynamic":
                    // The matching names are copied into a list first, so the loop walks a fixed
                    // snapshot even if stopping a script changes CalisanBetikler.
                    foreach (var x in m.CalisanBetikler.Where(x => x.StartsWith("__dinamik")).ToList()) m.BetikDurdur(x);
                    c = null;
                    break;
                case "datasourcenextrow":
                    // Each data source function passes a fixed verb plus the value to
                    // VeriKaynagiAsync; because of Sessiz, any failure is logged and the API
                    // reports success.
                    c = Sessiz(await m.VeriKaynagiAsync("next", d.deger)); break;
                case "datasourcepreviousrow":
                    c = Sessiz(await m.VeriKaynagiAsync("previous", d.deger)); break;
                case "datasourceselectrow":
                    c = Sessiz(await m.VeriKaynagiAsync("select", d.deger)); break;
                case "datasourceautonexton":
                    c = Sessiz(await m.VeriKaynagiAsync("autoon", d.deger)); break;
                case "datasourceautonextoff":
                    c = Sessiz(await m.VeriKaynagiAsync("autooff", d.deger)); break;
                case "datasourceautonextonoff":
                    c = Sessiz(await m.VeriKaynagiAsync("autotoggle", d.deger)); break;
                case "datasourceplay":
                    c = Sessiz(await m.VeriKaynagiAsync("play", d.deger)); break;
                case "datasourcepause":
                    c = Sessiz(await m.VeriKaynagiAsync("pause", d.deger)); break;
                case "datasourceplaypause":
                    c = Sessiz(await m.VeriKaynagiAsync("playpause", d.deger)); break;
                case "ndistartrecording":
                    // A found input that is not NDI returns null without starting anything, while
                    // stop recording has no such type check.
                    c = d.g == null ? "Input not found" : d.g.Tur == GirdiTuru.NDI ? await m.NdiKayitAsync(d.g, true) : null; break;
                case "ndistoprecording":
                    c = d.g == null ? "Input not found" : await m.NdiKayitAsync(d.g, false); break;
                case "ndicommand":
                    if (d.g == null) { c = "Input not found"; break; }
                    await m.NdiKomutAsync(d.g, d.deger); c = null; break;
                case "keypress":
                    if (string.IsNullOrWhiteSpace(d.deger)) { c = "Invalid"; break; }
                    await m.KisayolAsync(d.deger); c = null; break;
                case "sendkeys":
                    if (string.IsNullOrEmpty(d.deger)) c = "Invalid";
                    else if (FonksiyonYonlendirici.Uzaktan.Value && !m.Ayarlar.ApiSendKeysIzin) c = "Function not supported over API";
                    else { try { SendKeys.SendWait(d.deger); c = null; } catch (Exception ex) { c = ex.Message; } }
                    break;
                case "activatorrefresh":
                    m.ArayuzIste("activatorrefresh", null); c = null; break;
                case "callmanagershowhide":
                    // Accepted and reported as successful without doing anything.
                    c = null; break;
                case "setrate":
                    // Parsing uses the invariant culture, so "1.5" is read as 1.5 while "1,5" or
                    // an empty value falls back to a rate of 1.0.
                    c = d.g == null ? "Input not found" : await m.HizAsync(d.g, double.TryParse(d.deger, NumberStyles.Float, CultureInfo.InvariantCulture, out double hiz) ? hiz : 1.0); break;
                case "ikraautocaption":
                    {
                        var s = (d.deger ?? "").Trim().ToLowerInvariant();
                        // Recognised words give true or false; anything else, including empty,
                        // passes null to OtoAltyaziAsync.
                        bool? acik = s is "on" or "1" or "true" ? true : s is "off" or "0" or "false" ? false : null;
                        c = await m.OtoAltyaziAsync(acik);
                        break;
                    }
                case "ikrasrtoutputsettings":
                    {
                        // Expected layout is
                        // output|mode|host|port|latency|password|keylength|streamid|bitrate, with
                        // only output and mode required.
                        var p = (d.deger ?? "").Split('|');
                        if (p.Length < 2 || !int.TryParse(p[0], out var srtNo) || srtNo < 1 || srtNo > 4) { c = "Invalid"; break; }
                        var srtAyar = m.Ayarlar.CikisAyari(srtNo);
                        var srtMod = p[1].Trim();
                        if (!new[] { "listener", "caller", "rendezvous" }.Contains(srtMod.ToLowerInvariant())) { c = "Invalid mode"; break; }
                        if (!CikisAyari.HostGecerli(p.ElementAtOrDefault(2))) { c = "Invalid host"; break; }
                        // The mode is normalised to leading capital, so "CALLER" is stored as
                        // "Caller".
                        srtAyar.SrtMod = char.ToUpperInvariant(srtMod[0]) + srtMod[1..].ToLowerInvariant();
                        srtAyar.SrtHost = (p.ElementAtOrDefault(2) ?? "").Trim();
                        // Out-of-range numbers are clamped rather than rejected, so port 70000
                        // becomes 65535; unparsable values give port 0, latency 200 and bitrate 0.
                        srtAyar.SrtPort = int.TryParse(p.ElementAtOrDefault(3), out var port) ? Math.Clamp(port, 0, 65535) : 0;
                        srtAyar.SrtGecikmeMs = int.TryParse(p.ElementAtOrDefault(4), out var gecikme) ? Math.Clamp(gecikme, 0, 10000) : 200;
                        srtAyar.SrtParola = p.ElementAtOrDefault(5) ?? "";
                        // Only 16, 24 or 32 are kept as key lengths; any other value stores 0.
                        srtAyar.SrtAnahtarUzunluk = int.TryParse(p.ElementAtOrDefault(6), out var anahtarUzunlugu) && (anahtarUzunlugu == 16 || anahtarUzunlugu == 24 || anahtarUzunlugu == 32) ? anahtarUzunlugu : 0;
                        srtAyar.SrtStreamId = p.ElementAtOrDefault(7) ?? "";
                        srtAyar.SrtBitrateKbps = int.TryParse(p.ElementAtOrDefault(8), out var bitHizi) ? Math.Clamp(bitHizi, 0, 100000) : 0;
                        m.Ayarlar.Kaydet();
                        // Settings are saved before the SRT output is rebuilt, so the refresh
                        // reads the new values.
                        await m.SrtCikisYenileAsync(srtNo);
                        c = null;
                        break;
                    }
                case "ikraoutputdescription":
                    {
                        // Splitting into at most two parts keeps any further '|' characters inside
                        // the description text.
                        var parcalar = (d.deger ?? "").Split('|', 2);
                        if (parcalar.Length < 2 || !int.TryParse(parcalar[0], out var no) || no < 1 || no > 4) { c = "Invalid"; break; }
                        m.Ayarlar.CikisAyari(no).Aciklama = parcalar[1];
                        m.Ayarlar.Kaydet();
                        c = null;
                        break;
                    }
                case "ikrasetptz":
                    if (g == null) { c = "Input not found"; break; }
                    // "Virtual" only changes the PTZ type and leaves the stored address as it was.
                    if (string.Equals(d.deger, "Virtual", StringComparison.OrdinalIgnoreCase)) { g.PtzTur = PtzTuru.Sanal; c = null; }
                    else { if (string.IsNullOrWhiteSpace(d.deger)) { g.PtzAdres = ""; g.PtzTur = PtzTuru.Yok; c = null; break; }
                        g.PtzAdres = d.deger ?? "";
                        // A new address switches the type to ViscaIp only when none was set, so an
                        // existing type is kept.
                        if (g.PtzAdres.Length > 0 && g.PtzTur == PtzTuru.Yok) g.PtzTur = PtzTuru.ViscaIp; c = null; }
                    break;
                case "ikrascriptadd":
                    {
                        // Name|code is split into two parts only, so the script code may itself
                        // contain '|'.
                        var p = (d.deger ?? "").Split('|', 2);
                        if (p.Length < 2 || p[0].Trim().Length == 0) { c = "Invalid"; break; }
                        if (FonksiyonYonlendirici.UzaktanSendKeysYasak(m, p[1])) { c = "Function not supported over API"; break; }
                        // Any saved script with the same name, ignoring case, is removed first, so
                        // adding acts as replace.
                        m.Ayarlar.Betikler.RemoveAll(x => x.Ad.Equals(p[0].Trim(), StringComparison.OrdinalIgnoreCase));
                        m.Ayarlar.Betikler.Add(new BetikTanimi { Ad = p[0].Trim(), Kod = p[1] });
                        m.Ayarlar.Kaydet();
                        c = null; break;
                    }
                case "ikrashortcutadd":
                case "ikrashortcutappend":
                    {
                        // Layout is key|function|input|value|durationMs; a missing or unparsable
                        // duration is stored as 0.
                        var p = (d.deger ?? "").Split('|');
                        if (p.Length < 2) { c = "Invalid"; break; }
                        // The whole value string is checked, not just the function part.
                        if (FonksiyonYonlendirici.UzaktanSendKeysYasak(m, d.deger)) { c = "Function not supported over API"; break; }
                        // Add removes existing entries for the key before adding; append keeps
                        // them, so one key can hold several shortcuts.
                        if (e == "ikrashortcutadd") m.Ayarlar.Kisayollar.RemoveAll(x => x.Tus.Equals(p[0], StringComparison.OrdinalIgnoreCase));
                        m.Ayarlar.Kisayollar.Add(new Kisayol { Tus = p[0], Fonksiyon = p[1], Girdi = p.ElementAtOrDefault(2) ?? "", Deger = p.ElementAtOrDefault(3) ?? "",
                            SureMs = int.TryParse(p.ElementAtOrDefault(4), out var sure) ? sure : 0 });
                        m.Ayarlar.Kaydet();
                        c = null; break;
                    }
                case "ikradatasourceadd":
                    {
                        // Layout is name|file|interval|type|path|refresh|autonext|fields; interval
                        // defaults to 5 and refresh to 60 when missing or unparsable.
                        var p = (d.deger ?? "").Split('|');
                        if (p.Length < 2 || p[0].Trim().Length == 0) { c = "Invalid"; break; }
                        if (!MixerMotoru.VeriDosyasiGecerli(p[1])) { c = "Invalid data source file"; break; }
                        // Network paths and remote addresses are refused only for remote calls;
                        // local calls may still use them.
                        if (FonksiyonYonlendirici.Uzaktan.Value && ApiGuvenlik.AgYolu(p[1])) { c = "Network paths are not allowed over API"; break; }
                        if (FonksiyonYonlendirici.Uzaktan.Value && VeriKaynaklari.UzakAdres(p[1], out Uri _)) { c = "Remote addresses are not allowed over API"; break; }
                        var tur = (p.ElementAtOrDefault(3) ?? "").Trim();
                        if (tur.Length > 0 && !VeriKaynaklari.Turler.Contains(tur, StringComparer.OrdinalIgnoreCase)) { c = "Invalid type"; break; }
                        var yeni = new VeriKaynagi { Ad = p[0].Trim(), Dosya = p[1].Trim(), Tur = tur, Yol = (p.ElementAtOrDefault(4) ?? "").Trim(),
                            AralikSn = double.TryParse(p.ElementAtOrDefault(2), NumberStyles.Float, CultureInfo.InvariantCulture, out double aralik) ? aralik : 5,
                            YenilemeSn = double.TryParse(p.ElementAtOrDefault(5), NumberStyles.Float, CultureInfo.InvariantCulture, out double yenileme) ? yenileme : 60,
                            OtoIlerle = (p.ElementAtOrDefault(6) ?? "").Trim().ToLowerInvariant() is "1" or "true",
                            Alanlar = p.ElementAtOrDefault(7) ?? "" };
                        // A new list is built without any source of the same name, so re-adding a
                        // name replaces it; its state is reset before the list is applied and
                        // saved.
                        var kaynaklar = m.Ayarlar.VeriKaynaklari.Where(x => !x.Ad.Equals(yeni.Ad, StringComparison.OrdinalIgnoreCase)).ToList();
                        kaynaklar.Add(yeni);
                        m.VeriKaynagiSifirla(yeni.Ad); m.VeriTanimlariniUygula(kaynaklar);
                        m.Ayarlar.Kaydet();
                        c = null; break;
                    }
                case "ikradatasourcemap":
                    {
                        var p = (d.deger ?? "").Split('|');
                        // Split always returns at least one element, so p[0] is safe here even
                        // before the length check.
                        var kaynak = m.Ayarlar.VeriKaynaklari.FirstOrDefault(x => x.Ad.Equals(p[0].Trim(), StringComparison.OrdinalIgnoreCase));
                        if (kaynak == null || p.Length < 4) { c = "Invalid"; break; }
                        // Layout is source|column|input|field|table|row|format|image; each call
                        // appends another mapping rather than replacing one.
                        kaynak.Eslemeler.Add(new VeriEsleme { Sutun = p[1], Girdi = p[2], Alan = p[3], Tablo = (p.ElementAtOrDefault(4) ?? "").Trim(),
                            Satir = int.TryParse(p.ElementAtOrDefault(5), out var satir) ? Math.Max(-1, satir) : -1,
                            Bicim = p.ElementAtOrDefault(6) ?? "",
                            Gorsel = (p.ElementAtOrDefault(7) ?? "").Trim().ToLowerInvariant() switch { "1" or "true" or "image" => true, "0" or "false" or "text" => false, _ => null } });
                        m.Ayarlar.Kaydet(); await m.VeriEslemeleriniUygulaAsync(kaynak.Ad); c = null; break;
                    }
                default:
                    {
                        if (!e.StartsWith("ptz")) { c = "?"; break; }
                        if (d.g == null) { c = "Input not found"; break; }
                        bool okundu = double.TryParse(d.deger, NumberStyles.Float, CultureInfo.InvariantCulture, out double v);
                        // The value doubles as a speed clamped to 0..1, defaulting to 0.5 when it
                        // does not parse.
                        double ptzHiz = okundu ? Math.Clamp(v, 0, 1) : 0.5;
                        if (e == "ptzcreatevirtualinput") c = await m.PtzSanalGirdiAsync(d.g);
                        else if (e == "ptzupdatevirtualinput") c = await m.PtzSanalGuncelleAsync(d.g);
                        else if (e == "ptzmovetovirtualinputposition") c = await m.PtzSanalaGitAsync(d.g);
                        else if (e == "ptzmovetovirtualinputpositionbyindex")
                        {
                            // Virtual inputs are the inputs whose PtzUst equals this input's key,
                            // taken in Girdiler order.
                            var sanalGirdiler = m.Girdiler.Where(x => x.PtzUst == d.g.Anahtar).ToList();
                            // The index is read from the same value; if it failed to parse, v is 0
                            // and the first virtual input is used. Math.Round rounds halves to
                            // even, so 2.5 gives index 2.
                            int i = (int)Math.Round(v);
                            c = i >= 0 && i < sanalGirdiler.Count ? await m.PtzSanalaGitAsync(sanalGirdiler[i]) : "Invalid";
                        }
                        else
                        {
                            // The command is the name without "ptz" and every "move", so
                            // "ptzmoveupleft" becomes "upleft" and "ptzzoomin" becomes "zoomin".
                            var komut = e.Substring(3).Replace("move", "");
                            if (e == "ptzmovestop") komut = "stop";
                            // Because of Sessiz, only "Invalid PTZ command" reaches the caller;
                            // other PTZ errors are logged and reported as success.
                            c = Sessiz(await m.PtzAsync(d.g, komut, ptzHiz));
                        }
                        break;
                    }
            }
            // Every case leaves its result here, with null meaning the function succeeded.
            return c;
        }
    }
}
