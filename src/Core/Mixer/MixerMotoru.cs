/*
 * Manages a mixer engine by sending it text commands through K and KB, where KB returns whether
 * the command succeeded. It covers call-guest talkback, cleanup of device-state JSON sent by call
 * clients, and the record, stream and external channels. It also covers routing and NDI/OMT/SRT
 * consumers for outputs 2-4, bus audio devices, a second fullscreen window, multiview cell layouts
 * and periodic engine warnings. State shared across calls includes _talkbackYuklu (mix-minus
 * channels with a loaded talkback mic), _sesKarisimlari (mix channel → bus letter), the Cikislar
 * list and the warning start timestamps.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Text.Json.Nodes;

using System.Text.RegularExpressions;

using System.Threading.Tasks;

using CynoBex.Core.Engine;

namespace CynoBex.Core.Mixer;

public sealed partial class MixerMotoru : IDisposable
{
    // ── Calsafen Arama: talkback mikrofonu listesi (WASAPI yakalama aygıtları) ──

    public async System.Threading.Tasks.Task<System.Collections.Generic.List<(string Id, string Ad)>>

        TalkbackMikrofonlariAsync()
    {
        var kaynaklar = await WasapiKaynaklariAsync();
        return kaynaklar.Where(x => x.Kaynak.StartsWith("wasapi://capture",
            StringComparison.OrdinalIgnoreCase)).Select(x => (Id: x.Kaynak, Ad: x.Etiket)).ToList();
    }

    // ── Arama konuğu talkback'i ──
    // İstasyonun seçtiği talkback mikrofonu, konuğun mix-minus kanalında ayrı bir katmana yüklenir;
    // açıp kapatmak yalnızca o katmanın seviyesini değiştirir.

    public async System.Threading.Tasks.Task<string?> AramaKonusAsync(string oda, bool ac)
    {
        // A null setting becomes empty so the prefix test fails. Only opening needs a capture
        // device, so closing still works and can silence a layer that was loaded earlier.
        var mikrofon = Ayarlar.AramaTalkbackMikrofon ?? "";
        if (ac && !mikrofon.StartsWith("wasapi://capture", StringComparison.OrdinalIgnoreCase))
        {
            return Dil.T("arama_talkback_mik_yok");
        }

        // The mix-minus list is read under _sesAynaKilit and matched by reference to the guest's
        // input object, not by value.
        var g = AramaGirdisi(oda);
        MixMinus? mm;
        lock (_sesAynaKilit)
        {
            mm = g == null ? null : _mixMinus.FirstOrDefault(x => ReferenceEquals(x.Girdi, g));
        }

        var k = AramaKonugu(oda);
        // With no mix-minus, opening returns an error, but closing falls through so the guest's
        // speaking flag can still be cleared.
        if (mm == null)
        {
            // Konuğun girdisi için hazır mix-minus yok.
            if (ac) return Dil.T("arama_talkback_ses_yok");
        }
        else
        {
            // The layer address has the form "channel-layer" and is used by both the PLAY and
            // MIXER commands.
            var katman = $"{mm.Kanal}-{KatmanTalkback}";
            if (ac)
            {
                bool yuklemek;
                // A reload is needed when the channel was not yet in the set (Add returns true) or
                // the mic changed. Example: channel 40 loaded with mic A, now mic B is set → Add
                // gives false, the device differs → PLAY runs again.
                lock (_talkbackYuklu) yuklemek = _talkbackYuklu.Add(mm.Kanal) || mm.TalkbackAygit != mikrofon;
                if (yuklemek)
                {
                    mm.TalkbackAygit = mikrofon;
                    // If PLAY fails, the channel leaves the set so the next open retries loading;
                    // TalkbackAygit already holds the new mic at that point.
                    if (!await KB("PLAY " + katman + " " + Amcp.Tirnak(mikrofon), "Talkback"))
                    {
                        lock (_talkbackYuklu) _talkbackYuklu.Remove(mm.Kanal);
                        return Dil.T("arama_talkback_acilamadi");
                    }
                }
                // The volume is raised on every open, including when the mic was already loaded
                // and only the level changed.
                await K("MIXER " + katman + " VOLUME 1");
            }
            else
            {
                // Seviye sıfır — mikrofon yüklü kalır.
                await K("MIXER " + katman + " VOLUME 0");
            }
            Gunluk.Yaz($"ARAMA {oda} talkback {(ac ? "açık" : "kapalı")} (kanal {mm.Kanal}, katman {KatmanTalkback})");
        }

        // Notification happens only on an actual change: a connected guest is sent its status, and
        // the AramaKonukDegisti event fires even if the guest is not connected.
        if (k.Konusuyor != ac)
        {
            k.Konusuyor = ac;
            if (k.Bagli) AramaDurumGonder(k);
            AramaKonukDegisti?.Invoke(oda);
        }
        return null;
    }

    /// <summary>
    /// Forgetting the channel here forces the next talkback open on it to issue PLAY again instead
    /// of only raising the volume.
    /// </summary>
    private void TalkbackKanalKapandi(int kanal)
    {
        lock (_talkbackYuklu) _talkbackYuklu.Remove(kanal);
    }

    /// <summary>
    /// Control characters except newline (0x0A) become spaces, then the text is trimmed and cut to
    /// enCok characters. Example: "a\tb " with 120 gives "a b"; null gives "".
    /// </summary>
    static string AramaMetin(string? s, int enCok)
    {
        s = Regex.Replace(s ?? "", @"[\x00-\x09\x0b-\x1f]", " ").Trim();
        return s.Length <= enCok ? s : s[..enCok];
    }

    /// <summary>
    /// Builds a fresh object holding only known keys, so any other keys in m are dropped.
    /// </summary>
    static JsonObject AramaAygitTemizle(JsonObject m)
    {
        // Each list keeps at most 24 entries, with id cut to 120 and ad to 90 characters; a
        // missing or non-array key gives an empty array.
        JsonArray L(string ad) => new((m[ad] as JsonArray ?? new JsonArray())
            .Take(24).Select(x => (JsonNode?)new JsonObject { ["id"] = AramaMetin(x?["id"]?.ToString(), 120), ["ad"] = AramaMetin(x?["ad"]?.ToString(), 90) }).ToArray());
        // True only for a JSON boolean true; a string "true" or a number yields false.
        bool B(string ad) => m[ad] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        JsonObject? z = null;
        // Zoom is kept only when both limits read as numbers and cok > en. The step is at least
        // 0.01 (default 0.1), and deger is clamped into [en, cok] (default en). Example: en 1, cok
        // 5, deger 9 → 5.
        if (m["zoom"] is JsonObject jz && JsonSayi(jz["en"]) is double en && JsonSayi(jz["cok"]) is double cok && cok > en)
            z = new JsonObject { ["en"] = en, ["cok"] = cok,
                ["adim"] = Math.Max(0.01, JsonSayi(jz["adim"]) ?? 0.1),
                ["deger"] = Math.Clamp(JsonSayi(jz["deger"]) ?? en, en, cok) };
        return new JsonObject
        {
            ["kam"] = L("kam"), ["mik"] = L("mik"), ["hop"] = L("hop"),
            ["kamSecili"] = AramaMetin(m["kamSecili"]?.ToString(), 120),
            ["mikSecili"] = AramaMetin(m["mikSecili"]?.ToString(), 120),
            ["hopSecili"] = AramaMetin(m["hopSecili"]?.ToString(), 120),
            ["mikAcik"] = B("mikAcik"), ["kamAcik"] = B("kamAcik"),
            ["kamVar"] = B("kamVar"), ["mikVar"] = B("mikVar"),
            ["sesKipi"] = m["sesKipi"]?.ToString() == "muzik" ? "muzik" : "konusma",
            ["zoom"] = z, ["odak"] = B("odak"), ["fener"] = B("fener"), ["fenerAcik"] = B("fenerAcik"),
        };
    }

    // ── Çıkış kanalları ──

    /// <summary>Kayıt kanalı: seçili ses busu varsa karışım kanalı 36, yoksa seçili çıkışın kanalı.</summary>
    public int KayitKanali => SesBusu(Ayarlar.KayitSesi) != null ? 36 : MotorSunucusu.CikisKanali(Math.Clamp(Ayarlar.KayitKaynagi, 1, 4));

    /// <summary>Yayın kanalı: seçili ses busu varsa karışım kanalı 37, yoksa seçili çıkışın kanalı.</summary>
    public int YayinKanali => SesBusu(Ayarlar.YayinSesi) != null ? 37 : MotorSunucusu.CikisKanali(Math.Clamp(Ayarlar.YayinKaynagi, 1, 4));

    /// <summary>Harici çıktı kanalı: seçili ses busu varsa karışım kanalı 38, yoksa seçili çıkışın kanalı.</summary>
    public int HariciKanali => SesBusu(Ayarlar.HariciSesi) != null ? 38 : MotorSunucusu.CikisKanali(Math.Clamp(Ayarlar.HariciKaynagi, 1, 4));

    /// <summary>Hazır ses busu harfi — etkin değilse (yoksa) null → o çıkış standart kanalına döner.</summary>
    private char? SesBusu(string? s) => s is { Length: 1 }
        && char.ToUpperInvariant(s[0]) is >= 'A' and <= 'G'
        && BusEtkin(char.ToUpperInvariant(s[0])) ? char.ToUpperInvariant(s[0]) : null;

    /// <summary>Ses busu karışım kanalı hazırlığı: kaynak çıkışın görüntüsü sessiz, seçili bus'ın sesi görünmez katmanda.</summary>
    private async System.Threading.Tasks.Task CikisKanaliHazirlaAsync(int kaynak, string ses, int karisimKanali)
    {
        // The source output (2-4 only) is routed first. If no active bus is chosen, the mapping is
        // removed so KarisimSesleriAsync stops setting this channel's level.
        await CikisKanaliHazirlaAsync(kaynak);
        if (SesBusu(ses) is not { } bus) { _sesKarisimlari.Remove(karisimKanali); return; }
        // Katman 1 = kaynak çıkışın görüntüsü (ses kapalı), katman 2 = bus'ın sesi (FILL 0).
        var goruntuKatmani = karisimKanali + "-1";
        var busKatmani = karisimKanali + "-2";
        // Layer 1 shows the source output's picture with its audio muted. The source is clamped to
        // 1..4, so a value of 7 reads output 4.
        await K($"PLAY {goruntuKatmani} route://{MotorSunucusu.CikisKanali(Math.Clamp(kaynak, 1, 4))}");
        await K($"MIXER {goruntuKatmani} VOLUME 0");
        // FILL 0 0 0 0 scales layer 2 to zero size, so the bus route adds only its sound and no
        // picture.
        await K($"MIXER {busKatmani} FILL 0 0 0 0");
        await K($"PLAY {busKatmani} route://{MotorSunucusu.BusKanali(bus)}");
        _sesKarisimlari[karisimKanali] = bus;
        await KarisimSesleriAsync(bus); // karma giriş sonradan üretildiyse de doğru bus seviyesi gelsin
    }

    /// <summary>Karışım kanallarının sesini bus'ın anlık seviyesine ayarla (bus kapalıysa 0).</summary>
    private async System.Threading.Tasks.Task KarisimSesleriAsync(char bus)
    {
        // A missing or closed bus gives 0. Otherwise the bus fader value is turned into a gain by
        // FaderGenligi.
        var b = Buslar.FirstOrDefault(x => x.Harf == bus);
        var v = b is { Acik: true } ? FaderGenligi(b.Ses) : 0.0;
        // The loop runs over a snapshot because it awaits between commands; changing a Dictionary
        // while enumerating it would throw.
        foreach (var (kanal, kanalBusu) in _sesKarisimlari.ToList())
        {
            // Only layer 2 (the bus audio) of channels mapped to this bus is changed; the picture
            // layer stays muted.
            if (kanalBusu == bus) await K($"MIXER {kanal}-2 VOLUME {S(v)}");
        }
    }

    /// <summary>Kaynağı Output olan 2-4. çıkışların master seviyesi.</summary>
    private async System.Threading.Tasks.Task CikisMasterlariAsync(int kare)
    {
        // Cikislar index i is output i+1, so the loop covers outputs 2-4. It skips indices beyond
        // Count and any output whose source is not "Output".
        var v = MasterGenligi();
        for (var i = 1; i <= 3; i++)
        {
            if (i < Cikislar.Count && Cikislar[i].Kaynak == "Output")
                await K($"MIXER {MotorSunucusu.CikisKanali(i + 1)} MASTERVOLUME {S(v)} {kare}".TrimEnd());
        }
    }

    private async System.Threading.Tasks.Task CikisKanaliHazirlaAsync(int kaynak)
    {
        // Output 1 and out-of-range values are ignored; Cikislar is indexed from 0, so output n is
        // at n-1.
        if (kaynak < 2 || kaynak > 4) return;
        var c = Cikislar[kaynak - 1];
        // Input sources are passed as "input" together with their resolved Girdi. sakla is false,
        // so re-preparing does not rewrite the settings.
        await CikisKaynagiAsync(kaynak, c.Kaynak.StartsWith("Input:") ? "input" : c.Kaynak, KaynakGirdisi(c.Kaynak), false);
    }

    /// <summary>Tam Ekran 2: seçili kaynağı seçili ekranda çerçevesiz pencereyle gösterir;
    /// ac verilmezse durumu tersine çevirir.</summary>
    public async System.Threading.Tasks.Task TamEkran2Async(bool? ac = null)
    {
        // A null argument toggles the current state.
        var a = ac ?? !Durum.TamEkran2;
        // Unknown setting values fall back to channel 2, matching the "Preview" default of
        // TamEkran2KaynakAdi.
        int kanal = Ayarlar.TamEkran2Kaynak switch
        {
            "output" => 1,
            "multiview" => 7,
            "input" => 34,
            _ => 2,
        };
        if (!a)
        {
            // On close, all four possible source channels are cleared, so a consumer is still
            // removed if the source setting changed after opening.
            foreach (var sk in new[] { 1, 2, 7, 34 })
                await K($"REMOVE {sk}-{CikisTamEkran2}");
            Durum.TamEkran2 = false;
            return;
        }
        // Opening while already open does nothing, so a second window is not added.
        if (Durum.TamEkran2) return;
        var ekranlar = EkranPenceresi.Ekranlar();
        // The screen setting is 1-based; a value below 1 or no screens at all reports an error and
        // leaves the state closed.
        if (Ayarlar.TamEkran2Ekrani < 1 || ekranlar.Length == 0)
        {
            Hata?.Invoke(Dil.T("hata_tam_ekran2"));
            return;
        }
        // The multiview channel is built before the window is attached to channel 7.
        if (kanal == 7) await MultiViewKurAsync(false);
        // An index past the end goes to the last screen; screen 3 with two screens uses index 1.
        var sinir = ekranlar[Math.Clamp(Ayarlar.TamEkran2Ekrani - 1, 0, ekranlar.Length - 1)].Bounds;
        // When the target is the interface's own screen, the keep-on-top request passed below is
        // turned off.
        var ayni = ArayuzEkraninda(sinir);
        // State, bounds and channel are recorded only if the engine accepts ADD.
        if (await KB($"ADD {kanal}-{CikisTamEkran2} SCREEN BORDERLESS NON_INTERACTIVE X {sinir.X} Y {sinir.Y} WIDTH {sinir.Width} HEIGHT {sinir.Height}", "Fullscreen 2"))
        {
            Durum.TamEkran2 = true;
            _tamEkran2Sinir = sinir;
            _tamEkran2Kanal = kanal;
            if (Motor.Surec != null)
                await EkranPenceresi.UsteAlAsync(Motor.Surec.Id, kanal,
                    Ayarlar.TamEkranUstte && !ayni, true, sinir);
        }
    }

    private List<(double X, double Y, double W, double H, string Etiket)> MultiViewHucreleri()
        => MultiViewHucreleri(Ayarlar.MultiViewDuzeni);

    /// <summary>
    /// Cells are (X, Y, W, H) as fractions of the canvas, labelled "pvw", "pgm" or an input index
    /// as text.
    /// </summary>
    public static List<(double X, double Y, double W, double H, string Etiket)> MultiViewHucreleri(string duzen)
    {
        var h = new List<(double, double, double, double, string)>();
        switch (duzen)
        {
            case "2+4":
                h.Add((0, 0, 0.5, 0.5, "pvw"));
                h.Add((0.5, 0, 0.5, 0.5, "pgm"));
                // Four quarter-width cells fill the bottom half: i=2 → x 0.5.
                for (var i = 0; i < 4; i++) h.Add((i * 0.25, 0.5, 0.25, 0.5, i.ToString()));
                break;
            case "3x3":
                h.Add((0, 0, 1.0 / 3, 1.0 / 3, "pvw"));
                h.Add((1.0 / 3, 0, 1.0 / 3, 1.0 / 3, "pgm"));
                for (var i = 0; i < 7; i++)
                {
                    // The first two grid slots hold pvw and pgm, so inputs take slots 2-8. c=2 →
                    // (2/3, 0) and c=3 → (0, 1/3), using integer division for the row.
                    var c = i + 2;
                    h.Add((c % 3 / 3.0, c / 3 / 3.0, 1.0 / 3, 1.0 / 3, i.ToString()));
                }
                break;
            case "4x4":
                // Sixteen inputs in row-major order, with no pvw/pgm cells: i=5 → (0.25, 0.25).
                for (var i = 0; i < 16; i++) h.Add((i % 4 * 0.25, i / 4 * 0.25, 0.25, 0.25, i.ToString()));
                break;
            case "pvwpgm":
                // Preview and program sit side by side, centred vertically from y 0.25 to 0.75.
                h.Add((0, 0.25, 0.5, 0.5, "pvw"));
                h.Add((0.5, 0.25, 0.5, 0.5, "pgm"));
                break;
            default: // 2x3
                h.Add((0, 0, 0.5, 0.5, "pvw"));
                h.Add((0.5, 0, 0.5, 0.5, "pgm"));
                // Eight quarter-size cells fill two rows in the bottom half: i=5 → (0.25, 0.75).
                for (var i = 0; i < 8; i++) h.Add((i % 4 * 0.25, 0.5 + (i / 4) * 0.25, 0.25, 0.25, i.ToString()));
                break;
        }
        return h;
    }

    /// <summary>Bir bus'ın sesini ayarlardaki ses aygıtına verir; aygıt yoksa veya bus etkin değilse yalnızca kaldırır.</summary>
    public async Task BusAygitiUygulaAsync(char h)
    {
        // The existing device consumer is removed first, so re-applying never stacks two consumers
        // on the same port.
        var kanal = MotorSunucusu.BusKanali(h);
        await K($"REMOVE {kanal}-{PortBusSes}");
        if (!Ayarlar.BusAygitlari.TryGetValue(h.ToString(), out var aygit) || string.IsNullOrWhiteSpace(aygit)
            || !BusEtkin(h)) return;
        await KB($"ADD {kanal}-{PortBusSes} AUDIO DEVICE_NAME {Amcp.Tirnak(aygit)}", $"Bus {h} → {aygit}");
    }

    public async System.Threading.Tasks.Task BusAygitlariniUygulaAsync()
    {
        // Applies or clears the device for every bus letter in turn.
        foreach (var h in BusHarfleri) await BusAygitiUygulaAsync(h);
    }

    /// <summary>Ses aygıtı listesi: olmayan bir aygıta geçici bağlanılır, ardından motor günlüğündeki son iki
    /// "-------- OpenAL Devices --------" satırı arasındaki aygıt adları okunur.</summary>
    public async Task<List<string>> SesAygitlariAsync()
    {
        var gunluk = System.IO.Path.Combine(Motor.VeriKlasoru, "motor", "log");
        // Bus G's channel briefly gets a consumer on port 959 with a device name that is not
        // expected to exist, and it is removed right away. The list is then read from the log the
        // engine writes.
        await K($"ADD {MotorSunucusu.BusKanali('G')}-959 AUDIO DEVICE_NAME \"selvabex-aygit-listesi\"");
        await K($"REMOVE {MotorSunucusu.BusKanali('G')}-959");
        await Task.Delay(400); // motor günlüğe yazsın
        var liste = new List<string>();
        try
        {
            // Only the most recently written .log file is read.
            var son = new System.IO.DirectoryInfo(gunluk).GetFiles("*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (son == null) return liste;
            // ReadWrite and Delete sharing lets the file be opened while the engine still has it
            // open for writing.
            using var fs = new System.IO.FileStream(son.FullName, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            using var sr = new System.IO.StreamReader(fs);
            var satir = sr.ReadToEnd().Split('\n');
            // The device names lie between the last two marker lines. If there are fewer than two
            // markers, bas stays negative and the list is empty.
            var son1 = System.Array.FindLastIndex(satir, s => s.Contains("-------- OpenAL Devices -------"));
            var bas = son1 > 0 ? System.Array.FindLastIndex(satir, son1 - 1, s => s.Contains("-------- OpenAL Devices -------")) : -1;
            if (bas < 0) return liste;
            for (var i = bas + 1; i < son1; i++)
            {
                // Captures the trimmed text after "[info]" on each line between the markers.
                var m = System.Text.RegularExpressions.Regex.Match(satir[i], @"\[info\]\s*(.+?)\s*$");
                if (m.Success && m.Groups[1].Value.Length > 0) liste.Add(m.Groups[1].Value);
            }
        }
        catch { }
        // Duplicate device names are dropped, keeping the first occurrence order.
        return liste.Distinct().ToList();
    }

    /// <summary>Harici çıktının ek parametreleri: gömülü ses, ayarlara göre harici key ve düşük gecikme.</summary>
    string HariciParametreleri() =>
        " EMBEDDED_AUDIO" +
        (Ayarlar.HariciAlfa ? " EXTERNAL_KEY" : "") +
        (Ayarlar.HariciDusukGecikme ? " LOW_LATENCY" : "");

    // ── Motor uyarıları ──
    // UyarilariDenetle → en öncelikli tek metin veya null.

    public string? UyarilariDenetle()
    {
        // One timestamp serves all checks. The first matching check returns, so the order below
        // sets priority.
        var simdi = DateTime.Now;
        // 1) Yayın veya harici çıktı açık ama kayıt yapılmıyor.
        if (Ayarlar.UyariKayitYok && (Durum.Yayin || Durum.Harici) && !Durum.Kayit)
            return Uyari("kayit", Dil.T("al_kayit_yok"));
        // 2) Fade to Black 10+ sn açık.
        if (Durum.FadeToBlack)
        {
            // The start time is stamped once when fade-to-black begins and reset when it ends, so
            // the 10-second count runs from the first sighting.
            if (_ftbBas == DateTime.MinValue) _ftbBas = simdi;
        }
        else _ftbBas = DateTime.MinValue;
        if (Ayarlar.UyariFtb && _ftbBas != DateTime.MinValue
            && (simdi - _ftbBas).TotalSeconds >= 10)
            return Uyari("ftb", Dil.T("al_ftb_acik"));
        // 3) Program varken master seviyesi eşiğin altında — sıfır ölçüm -120 dB sayılır.
        var program = Durum.Program;
        var tepe = Math.Max(Durum.MasterSeviyeSol, Durum.MasterSeviyeSag);
        // Example: a peak of 0.1 gives 20·log10(0.1) = -20 dB.
        var dbDeger = tepe <= 1e-6 ? -120.0 : 20 * Math.Log10(tepe);
        if (program != null && dbDeger < Ayarlar.UyariSesDb)
        {
            if (_sesDusukBas == DateTime.MinValue) _sesDusukBas = simdi;
        }
        else _sesDusukBas = DateTime.MinValue;
        // The hold time is at least 1 second even if the setting is 0 or negative.
        if (Ayarlar.UyariSes && _sesDusukBas != DateTime.MinValue
            && (simdi - _sesDusukBas).TotalSeconds >= Math.Max(1, Ayarlar.UyariSesSn))
            return Uyari("ses", Dil.T("al_ses_dusuk", Ayarlar.UyariSesDb.ToString("0"), Ayarlar.UyariSesSn));
        // 4) Performans: kanal 1'in kare hızı hedefin %90'ının altında 5 sn sürerse.
        var fpsOlcumu = (Osc?.Sayilar("/channel/1/framerate"));
        // Frame rate arrives as numerator/denominator, e.g. 30000/1001 ≈ 29.97. A missing or zero
        // denominator gives 0 and resets the timer below.
        var olculenFps = fpsOlcumu is { Length: >= 2 } && fpsOlcumu[1] > 0 ? fpsOlcumu[0] / fpsOlcumu[1] : 0;
        // Example: a target of 30 fps warns below 27 fps.
        if (fpsOlcumu is { Length: >= 2 } && fpsOlcumu[1] > 0 && olculenFps < Motor.KareHizi * 0.9) { if (_perfDusukBas == DateTime.MinValue) _perfDusukBas = simdi; }
        else _perfDusukBas = DateTime.MinValue;
        if (Ayarlar.PerformansUyarisi && _perfDusukBas != DateTime.MinValue && (simdi - _perfDusukBas).TotalSeconds >= 5)
            return Uyari("perf", Dil.T("al_performans",
                (olculenFps).ToString("0.#"), Motor.KareHizi.ToString("0.##")));
        return null;
    }

    /// <summary>
    /// Maps the channel of the first fullscreen window to a display name; unknown channels read
    /// "Output".
    /// </summary>
    public string TamEkranKaynakAdi => _tamEkranKanal switch
    { 2 => "Preview", 7 => "MultiView", 33 => "Input", _ => "Output" };
    public string TamEkran2KaynakAdi => Ayarlar.TamEkran2Kaynak switch
    { "output" => "Output", "multiview" => "MultiView", "input" => "Input", _ => "Preview" };

    /// <summary>
    /// Output 1 uses the plain NDI name; others add a suffix, e.g. "Name - Output 3".
    /// </summary>
    private string CikisAdi(int n) => n == 1 ? Ayarlar.NdiAdi : $"{Ayarlar.NdiAdi} - Output {n}";

    /// <summary>2..4 çıkışının kaynağı (Output / Preview / MultiView / girdi); sakla ise ayarlara da yazılır.</summary>
    public async Task<string?> CikisKaynagiAsync(int n, string kaynak, Girdi? g = null, bool sakla = true)
    {
        // Returns an error text on failure and null on success.
        if (n < 2 || n > 4) return "Invalid output";
        // An "Input:key" source is resolved to its Girdi unless one was given, then handled as
        // "input".
        if (kaynak.StartsWith("Input:", StringComparison.Ordinal)) { g ??= KaynakGirdisi(kaynak); kaynak = "input"; }
        var c = Cikislar[n - 1];
        var kanal = MotorSunucusu.CikisKanali(n);
        string rota;
        switch (kaynak.ToLowerInvariant())
        {
            case "output":
                // Overlay işaretliyse (veya ayarı yoksa) overlay'li program, değilse overlay'siz program.
                rota = n - 1 >= Ayarlar.CikisOverlay.Count || Ayarlar.CikisOverlay[n - 1]
                    ? "route://1"
                    : "route://1-10";
                c.Kaynak = "Output";
                break;
            case "preview":
                rota = "route://2";
                c.Kaynak = "Preview";
                break;
            case "multiview":
                await MultiViewKurAsync(false);
                rota = "route://7";
                c.Kaynak = "MultiView";
                break;
            case "input":
                if (g == null) return "Input not found";
                rota = Rota(g);
                c.Kaynak = "Input:" + g.Anahtar;
                break;
            default: return "Invalid value";
        }
        if (sakla)
            Ayarlar.CikisAyari(n).Kaynak = c.Kaynak;
        // The route always plays on layer 10 of the output channel.
        await K($"PLAY {kanal}-10 {rota}");
        // Only program-fed outputs follow the master level; other sources play at full gain 1.
        await K($"MIXER {kanal} MASTERVOLUME {S(c.Kaynak == "Output" ? MasterGenligi() : 1)}");
        return null;
    }

    /// <summary>Çıkışın NDI / OMT / SRT tüketicisini açar veya kapatır; sakla ise ayarlara da yazılır.</summary>
    private async System.Threading.Tasks.Task CikisTuketicisiAsync(int n, string tur, bool ac, bool sakla = true)
    {
        // When sakla is set, the setting records the requested state before the engine command
        // runs, even if ADD later fails.
        var c = Cikislar[n - 1];
        if (sakla)
        {
            var ca = Ayarlar.CikisAyari(n);
            if (tur == "ndi") ca.Ndi = ac;
            else if (tur == "omt") ca.Omt = ac;
            else ca.Srt = ac;
        }
        var kanal = MotorSunucusu.CikisKanali(n);
        // True when output 2-4 is getting its first consumer. IzgaraKapatAsync then runs before
        // the add and again 120 ms after a successful add.
        var ilkTuketici = n > 1 && ac && !c.Ndi && !c.Omt && !c.Srt;
        if (ilkTuketici) await IzgaraKapatAsync();
        await CikisTuketicisiEkleAsync(c, n, kanal, tur, ac);
        if (ilkTuketici && (c.Ndi || c.Omt || c.Srt))
        {
            await System.Threading.Tasks.Task.Delay(120);
            await IzgaraKapatAsync();
        }
    }

    private async System.Threading.Tasks.Task CikisTuketicisiEkleAsync(CikisDurumu c, int n, int kanal, string tur, bool ac)
    {
        switch (tur)
        {
            // Each case runs only when the requested state differs from the current flag, so
            // repeated requests send no command.
            case "ndi" when ac != c.Ndi:
                // A failed ADD leaves the flag false and sends no REMOVE.
                if (ac ? await KB($"ADD {kanal}-{PortNdi} NDI NAME {Amcp.Tirnak(CikisAdi(n))}", "NDI") : false)
                    c.Ndi = true;
                else if (!ac)
                {
                    await K($"REMOVE {kanal}-{PortNdi}");
                    c.Ndi = false;
                }
                break;
            case "omt" when ac != c.Omt:
                if (ac ? await KB($"ADD {kanal}-{PortOmt} OMT NAME {Amcp.Tirnak(CikisAdi(n))} QUALITY HIGH", "OMT") : false)
                    c.Omt = true;
                else if (!ac)
                {
                    await K($"REMOVE {kanal}-{PortOmt}");
                    c.Omt = false;
                }
                break;
            case "srt" when ac != c.Srt:
                if (ac)
                {
                    // SRT becomes active only if the engine accepts the stream command.
                    if (await KB(SrtKomutu(n, kanal), "SRT")) c.Srt = true;
                }
                else { c.Srt = false; await K($"REMOVE {kanal}-{PortSrt}"); }
                break;
        }
    }

    /// <summary>Çıkış için çalışan SRT adresi — ayarlarda sabit port varsa o, yoksa baz+çıkış sırası.</summary>
    public string SrtCikisAdresi(int n)
    {
        var a = Ayarlar.CikisAyari(n);
        // A fixed port wins; otherwise, for example, base 9000 and output 3 give 9002.
        var port = a.SrtPort > 0 ? a.SrtPort : Ayarlar.SrtPortTaban + n - 1;
        return CikisAyari.SrtAdresi(a.SrtMod, a.SrtHost, port, a.SrtGecikmeMs, a.SrtParola, a.SrtAnahtarUzunluk, a.SrtStreamId);
    }

    private string SrtKomutu(int n, int kanal)
    {
        // Bitrate is per output if positive, else the global value. The encoder runs at 1920x1080
        // with the frame rate rounded (29.97 → 30), plus AAC 192 kbit/s at 48 kHz in MPEG-TS.
        var kod = Kodlayici.Coz("auto");
        var ca = Ayarlar.CikisAyari(n);
        return $"ADD {kanal}-{PortSrt} STREAM {Amcp.Tirnak(SrtCikisAdresi(n))} " +
               CynoBex.Core.Engine.Kodlayici.YayinArgumanlari(kod, ca.SrtBitrateKbps > 0 ? ca.SrtBitrateKbps : Ayarlar.SrtBitrateKbps,
                   (int)Math.Round(Motor.KareHizi), "1920x1080", "high", "", 2, true) +
               $"-codec:a aac -b:a 192k -ar:a 48000 {StereoSuzgec} -format mpegts";
    }
}
