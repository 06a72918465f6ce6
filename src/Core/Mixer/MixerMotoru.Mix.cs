/*
 * Drives a mixer engine through text commands sent with K and KB. It covers the subtitle overlay,
 * automatic dubbing clips and a watchdog for the automatic-subtitle pipeline. It also runs the
 * headphone monitor channel 35 with its solo layers, the audio output devices, Mix inputs drawn on
 * a spare composite channel, reference-counted per-input preview channels, virtual PTZ and serial
 * tally. Most methods change local state (Durum, Girdiler and fields or dictionaries recording
 * what was last applied) and then send only the commands needed to match it, so those records must
 * change together with the commands. Periodic tick methods block overlapping runs with flags set
 * before their first await and cleared in finally.
 */
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using CynoBex.Core.Engine;

namespace CynoBex.Core.Mixer;

public sealed partial class MixerMotoru : IDisposable
{
    /// <summary>Altyazı sayfasına metni, boyutu ve alt boşluğu Base64 kodlu JSON olarak yollar.</summary>
    private void AltyaziYaz(string? metin)
    {
        // The on-screen flag and Durum.Altyazi are updated before the Amcp check, so local state
        // follows the request even with no engine connected.
        _altyaziEkranda = metin is not null;
        Durum.Altyazi = metin ?? "";
        if (Amcp is null)
            return;

        // Size is clamped to 16–120 and bottom margin to 0–45 before sending, so an AltyaziBoyut
        // of 200 is sent as 120.
        string json = JsonSerializer.Serialize(new
        {
            text = metin ?? "",
            size = Math.Clamp(Ayarlar.AltyaziBoyut, 16, 120),
            bottom = Math.Clamp(Ayarlar.AltyaziAltYuzde, 0, 45),
        });
        // Base64 carries the JSON, so quotes or apostrophes in the subtitle text cannot break the
        // single-quoted argument nested inside the double-quoted CALL string.
        string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        // The command task is discarded, so this method stays synchronous and does not wait for
        // the engine's reply.
        _ = K($"CALL 1-{KatmanAltyazi} \"selvabexAltyazi('{payload}')\"");
    }

    /// <summary>Metni seslendirir ve oluşan klibi dublaj kuyruğuna ekler.</summary>
    private async Task SeslendirAsync(string metin, string dil, string ses, int nesil)
    {
        // At most three syntheses run at once; a fourth request is logged and dropped, not queued,
        // and the counter is restored in finally even when synthesis throws.
        if (_seslendirmeSuruyor >= 3) { Gunluk.Yaz("Dublaj: seslendirme kuyruğu dolu, satır atlandı"); return; }
        _seslendirmeSuruyor++;
        try
        {
            var (dosya, sure) = await _konusma!.SeslendirAsync(metin, dil, ses);
            // The clip is queued only if automatic subtitles are still on, the file exists and the
            // generation captured by the caller still equals _konusmaNesil, so results from before
            // a pipeline rebuild are thrown away.
            if (Durum.OtoAltyazi && nesil == _konusmaNesil && File.Exists(dosya))
                _dublajKuyrugu.Enqueue((dosya, sure));
        }
        catch (Exception ex) { Gunluk.Yaz("Dublaj seslendirilemedi: " + ex.Message); }
        finally { _seslendirmeSuruyor--; }
    }

    /// <summary>Dublaj katmanını yönetir: sıradaki klibi çalar, konuşma sürerken tonu tutar, uzun sessizlikte katmanı temizler.</summary>
    private async Task DublajTikAsync(bool konusma)
    {
        if (!Durum.OtoAltyazi || !Ayarlar.Dublaj || Amcp is null) return;
        DateTime simdi = DateTime.UtcNow;
        // Each speech tick stamps _sonKonusma, so sessiz is the number of seconds since speech was
        // last seen.
        if (konusma) _sonKonusma = simdi;
        double sessiz = (simdi - _sonKonusma).TotalSeconds;
        // anons stays true until the expected end of the clip currently playing, and while it is
        // true no new clip starts and the tone is neither started nor cleared.
        bool anons = simdi < _dublajBitis;
        string L = $"1-{KatmanDublaj}";

        // Kuyrukta en fazla iki klip bırakılır, sıradaki çalınır.
        if (!anons && _dublajKuyrugu.Count > 0)
        {
            while (_dublajKuyrugu.Count > 2) _dublajKuyrugu.Dequeue();
            // The queue is trimmed to two before dequeuing, so with four clips waiting the two
            // oldest are dropped, the third plays and the fourth waits.
            var (dosya, sure) = _dublajKuyrugu.Dequeue();
            if (Amcp.Basarili(await K("PLAY " + L + " " + Amcp.Yol(dosya))))
            {
                // The clip is treated as playing for its length, at least 0.5 s, plus 0.1 s, so a
                // 0.2 s clip blocks the layer for 0.6 s.
                _dublajBitis = simdi.AddSeconds(Math.Max(0.5, sure) + 0.1);
                DublajKlipSayisi++;
                // LOADBG with AUTO makes the looping tone follow the clip in the background,
                // without another command once the clip ends.
                if (_dublajTonu is not null)
                    await K($"LOADBG {L} {Amcp.Yol(_dublajTonu)} LOOP AUTO"); // anons bitince sese dön
                _dublajTutuyor = true;
            }
            // The method returns whether or not PLAY succeeded, so a clip the engine rejected is
            // still removed from the queue.
            return;
        }

        // The looping tone starts only when speech was seen within the last second, nothing is
        // held and no clip is playing.
        if (!_dublajTutuyor && sessiz < 1.0 && !anons && _dublajTonu is not null)
        {
            if (Amcp.Basarili(await K($"PLAY {L} {Amcp.Yol(_dublajTonu)} LOOP")))
                _dublajTutuyor = true;
        }
        else if (_dublajTutuyor && !anons && _dublajKuyrugu.Count == 0 && sessiz > 6.0)
        {
            // The layer is cleared only after more than 6 s of silence with no clip playing and
            // none queued.
            await K($"CLEAR {L}");
            _dublajTutuyor = false;
        }
    }

    /// <summary>Otomatik altyazı servisi ve ses tüketicisi sağlıklı mı bakar; değilse yeniden kurar.</summary>
    private async Task KonusmaBekcisiAsync()
    {
        if (!Durum.OtoAltyazi || _konusmaKuruluyor || _konusmaBekciCalisiyor || _konusma is null || Amcp is null) return;
        int eski = _konusmaAyna;
        // A zero mirror channel means no pipeline is running, so there is nothing to check.
        if (eski == 0) return;
        // The busy flag is set before the first await, so a tick arriving during the checks
        // returns at the guard above.
        _konusmaBekciCalisiyor = true;
        try
        {
            bool saglikli = await _konusma.SaglikliAsync();
            string bilgi = await K($"INFO {eski}");
            // Audio is judged missing only when INFO succeeds with 201 and the reply lacks the
            // speech output port tag; any other reply counts as present.
            bool sesVar = !bilgi.StartsWith("201") || bilgi.Contains($"<port_{CikisKonusma}>");
            if (saglikli && sesVar) return;
            // Bu ölçüm kurma sürüyorken aldıysa — artık geçerli değil, dokunma.
            if (!Durum.OtoAltyazi || _konusmaKuruluyor || eski != _konusmaAyna) return;

            Gunluk.Yaz("Otomatik altyazı bekçisi: " + (saglikli ? "" : "servis yanıt vermiyor; ") + (sesVar ? "" : "780 tüketicisi yok; ") + "yeniden kuruluyor");
            // This flag blocks other setup attempts while the rebuild runs and is cleared in the
            // inner finally whether setup succeeds, fails or throws.
            _konusmaKuruluyor = true;
            try
            {
                // KonusmaKurAsync returns null on success and error text on failure.
                string? hata = await KonusmaKurAsync(true);
                if (hata is null)
                {
                    // The old loop's token is cancelled before a new source is created, and the
                    // new loop is started without awaiting, using the current generation.
                    _konusmaIptal?.Cancel();
                    _konusmaIptal = new CancellationTokenSource();
                    _ = KonusmaDongusuAsync(_konusmaIptal.Token, _konusmaNesil);
                    return;
                }
                // Only the first failure raises Hata; later failures just increase the counter.
                if (++_bekciHata == 1)
                    Hata?.Invoke(Dil.T("oa_baslik") + ": " + hata);
            }
            finally { _konusmaKuruluyor = false; }
        }
        catch (Exception ex) { Gunluk.Yaz("Otomatik altyazı bekçisi: " + ex.Message); }
        finally { _konusmaBekciCalisiyor = false; }
    }

    /// <summary>Altyazı HTML sayfasını konuşma klasörüne yazar; içerik değişmediyse dosyaya dokunmaz.</summary>
    private string? AltyaziSablonuYaz()
    {
        try
        {
            Directory.CreateDirectory(KonusmaKlasoru);
            string yol = Path.Combine(KonusmaKlasoru, "selvabex-altyazi.html");
            // The file is rewritten, as UTF-8 without a byte-order mark, only when it is missing
            // or its text differs, so unchanged content keeps the file untouched at the cost of
            // reading it on every call.
            if (!File.Exists(yol) || File.ReadAllText(yol) != AltyaziSablonu)
                File.WriteAllText(yol, AltyaziSablonu, new UTF8Encoding(false));
            return yol;
        }
        catch (Exception ex)
        {
            Gunluk.Yaz("Altyazı sayfası yazılamadı: " + ex.Message);
            // Any file-system error is logged and yields null instead of a path.
            return null;
        }
    }

    /// <summary>
    /// Only soloed inputs that have audio and soloed buses that are enabled count as solo.
    /// </summary>
    public bool SoloVar => Girdiler.Any(g => g.Solo && g.SesVar)
        || Buslar.Any(b => b.Solo && BusEtkin(b.Harf));

    /// <summary>Kulaklık kanalının ana sesini uygular; solo yoksa master seviyesiyle çarpılır.</summary>
    private async Task KulaklikSesiUygulaAsync(int kare)
    {
        double kulaklikKazanc = FaderGenligi(Durum.KulaklikSes);
        // With solo active the master level is skipped: headphone gain 0.5 and master 0.8 give 0.4
        // without solo and 0.5 with it.
        double masterKazanc = SoloVar ? kulaklikKazanc : MasterGenligi() * kulaklikKazanc;
        await K($"MIXER 35 MASTERVOLUME {S(masterKazanc)} {kare}".TrimEnd());
    }

    public async Task KulaklikYenileAsync(bool zorla = false)
    {
        if (Amcp is null) return;
        // Channel 35 is the headphone mix throughout this method and in KulaklikSesiUygulaAsync.
        int k = 35;
        if (!SoloVar)
        {
            // _kulaklikKip records the current mode, so layers are rebuilt only when the mode
            // changes or zorla is set; only the level is reapplied otherwise.
            if (zorla || _kulaklikKip != "master")
            {
                await K($"CLEAR {k}");
                _kulaklikKatmanlari.Clear();
                // FILL 0 0 0 0 shrinks the layer's picture to zero size, leaving channel 1 routed
                // in for its sound.
                await K($"MIXER {k}-1 FILL 0 0 0 0");
                await K($"PLAY {k}-1 route://1");
                _kulaklikKip = "master";
            }
            await KulaklikSesiUygulaAsync(0);
            return;
        }

        if (zorla || _kulaklikKip != "solo")
        {
            await K($"CLEAR {k}");
            _kulaklikKatmanlari.Clear();
            _kulaklikKip = "solo";
        }
        // istenen collects the layers needed on this pass; tracked layers not in it are cleared at
        // the end.
        var istenen = new HashSet<int>();
        foreach (Girdi g in Girdiler.Where(x => x.Solo && x.SesVar).ToList())
        {
            int kt = g.Katman;
            istenen.Add(kt);
            // With PFL the input's gain in dB becomes amplitude as 10^(dB/20), so −6 dB gives
            // about 0.501; otherwise Genlik supplies the input's level.
            double s = Ayarlar.SoloPfl ? Math.Pow(10.0, g.KazancDb / 20.0) : Genlik(g, false);
            // HashSet.Add is true only for a layer not yet tracked, so FILL and PLAY are sent once
            // per layer while VOLUME is sent on every pass.
            if (_kulaklikKatmanlari.Add(kt))
            {
                await K($"MIXER {k}-{kt} FILL 0 0 0 0");
                await K($"PLAY {k}-{kt} {Rota(g)}");
            }
            await K($"MIXER {k}-{kt} VOLUME {S(s)}");
        }

        foreach (BusDurumu b in Buslar.Where(x => x.Solo && BusEtkin(x.Harf)))
        {
            // Bus solo layers are 900 plus the letter offset: bus A uses 900 and bus C uses 902.
            int kt = 900 + (b.Harf - 'A');
            istenen.Add(kt);
            // With PFL a bus is heard at full level; otherwise it uses its fader when open and is
            // silent when closed.
            double s = Ayarlar.SoloPfl ? 1 : (b.Acik ? FaderGenligi(b.Ses) : 0);
            if (_kulaklikKatmanlari.Add(kt))
            {
                await K($"MIXER {k}-{kt} FILL 0 0 0 0");
                await K($"PLAY {k}-{kt} route://{MotorSunucusu.BusKanali(b.Harf)}");
            }
            await K($"MIXER {k}-{kt} VOLUME {S(s)}");
        }

        // ToList copies the stale layers first, because the set is changed inside the loop.
        foreach (int kt in _kulaklikKatmanlari.Where(x => !istenen.Contains(x)).ToList())
        {
            await K($"CLEAR {k}-{kt}");
            _kulaklikKatmanlari.Remove(kt);
        }
        await KulaklikSesiUygulaAsync(0);
    }

    public async Task SesCikisAygitlariUygulaAsync()
    {
        if (Amcp is null) return;
        // When system sound is off a marker value is used instead of a device name, so switching
        // it off also counts as a change below.
        string kulak = Motor.SistemSesi ? (Ayarlar.KulaklikAygiti ?? "").Trim() : "\0kapali";
        // The port is removed and re-added only when the wanted device differs from the last one
        // applied.
        if (kulak != _kulaklikAygitiUygulanan)
        {
            await K($"REMOVE 35-{PortKulaklikSes}");
            // The off marker or "None" in any case leaves the port removed; an empty name adds the
            // default audio device without DEVICE_NAME.
            if (kulak != "\0kapali" && !kulak.Equals("None", StringComparison.OrdinalIgnoreCase))
                await KB($"ADD 35-{PortKulaklikSes} AUDIO{(kulak.Length == 0 ? "" : " DEVICE_NAME " + Amcp.Tirnak(kulak))}",
                    "Headphones" + (kulak.Length > 0 ? " → " + kulak : ""));
            _kulaklikAygitiUygulanan = kulak;
        }

        string master = (Ayarlar.MasterAygiti ?? "").Trim();
        // A separate master output is used only for a given name that is not "None" and not the
        // headphone device, compared without case; when both name the same device the master port
        // is removed.
        bool ayri = master.Length > 0 && !master.Equals("None", StringComparison.OrdinalIgnoreCase)
            && !master.Equals(kulak, StringComparison.OrdinalIgnoreCase);
        string hedef = ayri ? master : "";
        if (hedef != _masterAygitiUygulanan)
        {
            await K($"REMOVE 1-{PortMasterSes}");
            if (ayri)
                await KB($"ADD 1-{PortMasterSes} AUDIO DEVICE_NAME {Amcp.Tirnak(master)}", "Master → " + master);
            _masterAygitiUygulanan = hedef;
        }
    }

    public IEnumerable<Girdi> MixGirdileri => Girdiler.Where(g => g.Tur == GirdiTuru.Mix);

    /// <summary>
    /// Mix numbers are 1-based in list order; zero, negative or too-large numbers give null.
    /// </summary>
    public Girdi? MixBul(int no) => no > 0 ? MixGirdileri.Skip(no - 1).FirstOrDefault() : null;

    /// <summary>
    /// Counts the Mix inputs before this one; a Girdi not in the list gets the count of all Mix
    /// inputs plus one.
    /// </summary>
    public int MixNumarasi(Girdi mix) => MixGirdileri.TakeWhile(x => x != mix).Count() + 1;

    private async Task<bool> MixKurAsync(Girdi g)
    {
        // A composite channel is allocated only when the Mix has none, and it is kept until
        // MixBirakAsync releases it.
        if (g.MixKanal == 0)
        {
            int k = BosKompozitKanal();
            if (k == 0)
            {
                Hata?.Invoke(Dil.T("m_mix_dolu"));
                return false;
            }
            g.MixKanal = k;
            // Entries keyed "k-…" left over from an earlier user of the channel are dropped, so
            // stale content is not reused.
            foreach (string eski in _kompozitIcerik.Keys.Where(a => a.StartsWith($"{k}-")).ToList())
                _kompozitIcerik.Remove(eski);
            // _kompozitTuketici keeps its entry after the channel is released, so reusing a
            // channel does not add a second preview consumer.
            if (!_kompozitTuketici.Contains(k))
            {
                await K(GpuOnizlemeEtkin
                    ? $"ADD {k}-{OnizlemeCikis} SELVABEX_PREVIEW mx{Motor.AmcpPort}-k{k} GPU 1 WIDTH 640 HEIGHT 360 FPS 25"
                    : $"ADD {k}-{OnizlemeCikis} SELVABEX_PREVIEW mx{Motor.AmcpPort}-k{k} WIDTH 320 HEIGHT 180 FPS 5");
                _kompozitTuketici.Add(k);
            }
        }
        // The channel is cleared, then gets an opaque black background on layer 1, with the
        // program input on layer 10 above it.
        await K($"CLEAR {g.MixKanal}");
        await K($"PLAY {g.MixKanal}-1 #FF000000");
        var program = Girdiler.FirstOrDefault(x => x.Anahtar == g.MixProgram);
        if (program is not null) await K($"PLAY {g.MixKanal}-10 {Rota(program)}");
        // The result reflects only routing the Mix channel into the input's own source layer.
        return await KB($"PLAY {SrcL(g)} route://{g.MixKanal}", g.Baslik);
    }

    private async Task MixBirakAsync(Girdi g)
    {
        if (g.MixKanal == 0) return;
        await K($"CLEAR {g.MixKanal}");
        g.MixKanal = 0;
    }

    /// <summary>Silinen girdiyi Mix'lerin program ve önizlemesinden çıkarır.</summary>
    private async Task MixlerdenCikarAsync(Girdi g)
    {
        // ToList takes a copy because the loop awaits, and MixDegisti is raised for every Mix,
        // including ones this input did not touch.
        foreach (Girdi mix in MixGirdileri.ToList())
        {
            if (mix.MixProgram == g.Anahtar)
            {
                mix.MixProgram = Guid.Empty;
                // Only the program layer needs clearing; the preview is just a stored key.
                if (mix.MixKanal > 0) await K($"CLEAR {mix.MixKanal}-10");
            }
            if (mix.MixOnizleme == g.Anahtar) mix.MixOnizleme = Guid.Empty;
            mix.MixDegisti();
        }
    }

    public Girdi? MixProgramGirdisi(Girdi mix) => Girdiler.FirstOrDefault(x => x.Anahtar == mix.MixProgram);
    public Girdi? MixOnizlemeGirdisi(Girdi mix) => Girdiler.FirstOrDefault(x => x.Anahtar == mix.MixOnizleme);

    /// <summary>
    /// Not: Mix'in önizlemesini ayarlar; Mix kendi önizlemesi olamaz.
    /// </summary>
    public void MixOnizlemeAl(Girdi mix, Girdi? hedef)
    {
        if (hedef == mix) return;
        mix.MixOnizleme = hedef?.Anahtar ?? Guid.Empty;
        mix.MixDegisti();
    }

    public async Task MixGecisAsync(Girdi mix, Girdi? hedef, string efekt = "Fade", int sureMs = 500)
    {
        if (mix.Tur != GirdiTuru.Mix || mix.MixKanal == 0) return;
        // A null target means take the current preview, and in that case the old program becomes
        // the new preview, swapping the two.
        bool onizlemedenAl = hedef is null;
        hedef ??= MixOnizlemeGirdisi(mix);
        if (hedef is null || hedef == mix) return;
        int kare = Kare(sureMs);
        // Effect names are matched without case: "Wipe" becomes a left linear WIPE over kare
        // frames, while zoom, push and cubezoom all become PUSH. Unknown names give MIX, or a cut
        // when kare is zero.
        string gecis = (efekt ?? "Fade").ToLowerInvariant() switch
        {
            "cut" => "",
            "wipe" => $" WIPE {kare} LINEAR LEFT",
            "slide" => $" SLIDE {kare} LINEAR LEFT",
            "slidereverse" => $" SLIDE {kare} LINEAR RIGHT",
            "wipereverse" => $" WIPE {kare} LINEAR RIGHT",
            "zoom" or "push" or "cubezoom" => $" PUSH {kare} LINEAR LEFT",
            _ => kare > 0 ? $" MIX {kare} LINEAR" : ""
        };
        Guid eski = mix.MixProgram;
        await K($"PLAY {mix.MixKanal}-10 {Rota(hedef)}{gecis}");
        mix.MixProgram = hedef.Anahtar;
        if (onizlemedenAl) mix.MixOnizleme = eski;
        mix.MixDegisti();
    }

    /// <summary>Telestrator çizimini PNG olarak katmana basar; çizim yoksa katman saydam olur.</summary>
    public async Task CizimGuncelleAsync(Girdi g, string? png)
    {
        if (g.Tur != GirdiTuru.Telestrator) return;
        // With no drawing, a fully transparent colour is played, so the layer shows nothing.
        await K(png is null ? $"PLAY {SrcL(g)} #00000000" : $"PLAY {SrcL(g)} {Amcp.Yol(png)}");
    }

    public string MixXml()
    {
        var sb = new StringBuilder();
        // Numbering starts at 2, and each entry carries the Numara of its program and preview
        // inputs, or 0 when the key matches no input.
        int numara = 2;
        foreach (Girdi g in MixGirdileri)
            sb.Append($"<mix number=\"{numara++}\"><active>{MixProgramGirdisi(g)?.Numara ?? 0}</active><preview>{MixOnizlemeGirdisi(g)?.Numara ?? 0}</preview></mix>");
        return sb.ToString();
    }

    /// <summary>
    /// Not: Anahtar boş olmamalı; hiçbir girdi, önizleme, MultiCorder ve NDI kaydı onu kullanmamalıdır.
    /// </summary>
    public bool AnahtarBos(Guid anahtar) =>
        anahtar != Guid.Empty
        && Girdiler.All(x => x.Anahtar != anahtar)
        && !_girdiOnizleme.ContainsKey(anahtar)
        && !_multiCorderKanal.ContainsKey(anahtar)
        && !_ndiKayit.ContainsKey(anahtar);

    public async Task<string?> GirdiOnizlemeAcAsync(Girdi g)
    {
        // Opening a preview that is already open reuses its channel and name and raises its open
        // count.
        if (_girdiOnizleme.TryGetValue(g.Anahtar, out var canli))
        {
            _girdiOnizleme[g.Anahtar] = (canli.Kanal, canli.AcmaSayisi + 1, canli.Ad);
            return canli.Ad;
        }

        // Busy channels include MultiCorder, NDI, open previews, mix-minus channels and the speech
        // mirror channel.
        var dolu = _multiCorderKanal.Values.Concat(_ndiKayit.Values)
            .Concat(_girdiOnizleme.Values.Select(x => x.Kanal)).Concat(MixMinusKanallari()).Append(_konusmaAyna).ToHashSet();
        // Tries eight channels from AynaKanalTaban upward, highest first; 0 from FirstOrDefault is taken
        // to mean none is free.
        int k = Enumerable.Range(AynaKanalTaban, 8).Reverse().FirstOrDefault(x => !dolu.Contains(x));
        if (k == 0) return null;
        // The name holds the port, the channel and a counter that only goes up, so reopening the
        // same channel gives a new name.
        var ad = $"mx{Motor.AmcpPort}-g{k}-{++_onizlemeSayac}";
        await K($"PLAY {k}-10 {Rota(g)}");
        (int en, int boy) = Motor.Cozunurluk;
        // The GPU path needs two consumers, a GPU one and a 480x270 pixel one at 5 fps, and &&
        // skips the second if the first fails; the other path uses the engine's resolution.
        bool sonuc = GpuOnizlemeEtkin
            ? await KB($"ADD {k}-{CikisGirdiOnizleme} SELVABEX_PREVIEW {ad} GPU 1", "Önizleme")
              && await KB($"ADD {k}-{CikisGirdiPiksel} SELVABEX_PREVIEW {ad} WIDTH 480 HEIGHT 270 FPS 5", "Önizleme")
            : await KB($"ADD {k}-{CikisGirdiOnizleme} SELVABEX_PREVIEW {ad} WIDTH {en} HEIGHT {boy}", "Önizleme");
        if (!sonuc)
        {
            // On failure the preview consumer is removed and the channel cleared, and no entry is
            // recorded.
            await K($"REMOVE {k}-{CikisGirdiOnizleme}"); await K($"CLEAR {k}");
            return null;
        }
        _girdiOnizleme[g.Anahtar] = (k, 1, ad);
        await KatmanGorunumuAsync($"{k}-10", g);
        return ad;
    }

    private async Task GirdiOnizlemeGorunumuAsync(Girdi g)
    {
        if (_girdiOnizleme.TryGetValue(g.Anahtar, out var c))
            await KatmanGorunumuAsync($"{c.Kanal}-10", g);
    }

    public string? GirdiOnizlemeAdi(Girdi g) => _girdiOnizleme.TryGetValue(g.Anahtar, out var c) ? c.Ad : null;

    public async Task GirdiOnizlemeKapatAsync(Girdi g)
    {
        if (!_girdiOnizleme.TryGetValue(g.Anahtar, out var c)) return;
        // Each close lowers the count, and only the last close removes the consumers and clears
        // the channel.
        if (c.AcmaSayisi > 1) { _girdiOnizleme[g.Anahtar] = (c.Kanal, c.AcmaSayisi - 1, c.Ad); return; }
        _girdiOnizleme.Remove(g.Anahtar);
        await K($"REMOVE {c.Kanal}-{CikisGirdiOnizleme}");
        await K($"REMOVE {c.Kanal}-{CikisGirdiPiksel}");
        await K($"CLEAR {c.Kanal}");
    }

    public async Task GirdiOnizlemeYenileAsync(Girdi g)
    {
        if (_girdiOnizleme.TryGetValue(g.Anahtar, out var c))
        {
            await K($"PLAY {c.Kanal}-10 {Rota(g)}");
            await KatmanGorunumuAsync($"{c.Kanal}-10", g);
        }
    }

    public async Task<string?> KaynakDegistirAsync(Girdi g, string yeni)
    {
        // A blank source is rejected before g is changed.
        if (string.IsNullOrWhiteSpace(yeni)) return "Invalid";
        // Kaynak and Liste are set before loading, so a failed load leaves the new source on g.
        g.Kaynak = yeni;
        if (g.Tur == GirdiTuru.List || g.Tur == GirdiTuru.Photos) g.Liste = ListeDosyalari(g.Tur, yeni);
        if (!await KaynakYukleAsync(g)) return "Could not load";
        await GorunumYenileAsync(g);
        return null;
    }

    public async Task AyarKopyalaAsync(Girdi hedef, Girdi kaynak)
    {
        // Views and effect slots are copied through Kopya per item, so the two inputs do not share
        // these objects.
        hedef.Gorunum = kaynak.Gorunum.Kopya();
        hedef.OtomatikSes = kaynak.OtomatikSes;
        hedef.OtomatikOynat = kaynak.OtomatikOynat;
        hedef.OtomatikDuraklat = kaynak.OtomatikDuraklat;
        hedef.OtomatikBasaSar = kaynak.OtomatikBasaSar;
        hedef.GoEylemi = kaynak.GoEylemi;
        hedef.TiklamaEylemi = kaynak.TiklamaEylemi;
        hedef.EfektYuvalari = kaynak.EfektYuvalari.Select(e => e.Kopya()).ToList();
        hedef.EnBoy = kaynak.EnBoy;
        await KatmanlariUygulaAsync(hedef);
        await GorunumYenileAsync(hedef);
    }

    public async Task<Girdi?> AnlikGirdiAsync(Girdi g)
    {
        string dizin = Path.Combine(CynoBex.Core.Ayarlar.VeriKoku, "anlik");
        Directory.CreateDirectory(dizin);
        // The file name joins the title without its extension and a local timestamp down to
        // seconds, in the data folder's anlik directory.
        string yol = Path.Combine(dizin, $"{Path.GetFileNameWithoutExtension(g.Baslik)}-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        string? dosya = await GoruntuYakalaAsync(g, yol);
        // A failed capture returns null and adds no input.
        return dosya is null ? null : await GirdiEkleAsync(GirdiTuru.Image, dosya, Path.GetFileName(dosya));
    }

    public async Task<Girdi?> SanalGirdiAsync(Girdi g)
    {
        // The virtual input's source string is the original input's key, and it takes a copy of
        // the original's view.
        Girdi? v = await GirdiEkleAsync(GirdiTuru.Virtual, g.Anahtar.ToString(), g.Baslik + " - Virtual");
        if (v is not null)
        {
            v.Gorunum = g.Gorunum.Kopya();
            await GorunumYenileAsync(v);
        }
        return v;
    }

    public static bool SanalPtzMi(Girdi g) => string.Equals(g.PtzTur, "Virtual", StringComparison.OrdinalIgnoreCase);

    /// <summary>Sanal PTZ hızlarını her tikte girdilerin zoom ve pan değerlerine uygular.</summary>
    private async Task SanalPtzTikAsync()
    {
        // A tick arriving while the previous one is still awaiting returns at once.
        if (_sanalPtzCalisiyor) return;
        // With no moving inputs the timer is stopped and released.
        if (_sanalPtz.Count == 0)
        {
            _sanalPtzZamanlayici?.Stop();
            _sanalPtzZamanlayici = null;
            return;
        }
        _sanalPtzCalisiyor = true;
        try
        {
            // The map is copied so entries for removed inputs can be deleted during the loop.
            foreach (var (g, (panXHizi, panYHizi, zoomHizi)) in _sanalPtz.ToList())
            {
                if (!Girdiler.Contains(g))
                {
                    _sanalPtz.Remove(g);
                    continue;
                }
                Gorunum go = g.Gorunum;
                // Zoom scales by (1 + zoomHizi) each tick and stays within 1–5.
                double zoom = Math.Clamp(go.ZoomX * (1 + zoomHizi), 1, 5);
                go.ZoomX = go.ZoomY = zoom;
                // Pan is limited to ±(zoom−1), so zoom 1.5 allows ±0.5 and zoom 1 forces pan to 0;
                // each tick moves pan by twice its speed.
                double sinir = zoom - 1;
                go.PanX = Math.Clamp(go.PanX + panXHizi * 2, -sinir, sinir);
                go.PanY = Math.Clamp(go.PanY + panYHizi * 2, -sinir, sinir);
                await GorunumYenileAsync(g);
            }
        }
        finally { _sanalPtzCalisiyor = false; }
    }

    // --- Hardware tally over serial COM ports ---

    public string ArduinoTallyDurumu(Girdi g)
    {
        if (string.IsNullOrEmpty(g.TallyCom)) return "Disabled";
        // The state is "Connected" only if the port is open; otherwise it is the last recorded
        // error, or "Not connected".
        return _tallyPortlari.TryGetValue(g.TallyCom, out var sp) && sp.IsOpen
            ? "Connected"
            : _tallyHata.TryGetValue(g.TallyCom, out string? h) ? h : "Not connected";
    }

    public static string[] SeriPortlar()
    {
        // Names are sorted, and any exception gives an empty array.
        try { return SerialPort.GetPortNames().OrderBy(x => x).ToArray(); }
        catch { return Array.Empty<string>(); }
    }

    public void ArduinoTallyAyarla(Girdi g, string com, int no)
    {
        g.TallyCom = com ?? "";
        // A null port becomes empty, which turns tally off, and the address is clamped to 1–1000.
        g.TallyNo = Math.Clamp(no, 1, 1000);
        _sonArduinoTally.Remove(g.Anahtar); // re-deliver at the new address / port
        ArduinoTallyYokla();
    }

    private void ArduinoTallyYokla()
    {
        foreach (Girdi g in Girdiler)
        {
            if (string.IsNullOrEmpty(g.TallyCom)) continue;
            // 1 is program, 2 is preview and 0 is off; an input that is both counts as program.
            int durum = Durum.Program == g ? 1 : Durum.Onizleme == g ? 2 : 0;
            // When swapping is on, 3−durum exchanges 1 and 2 and leaves 0 as it is.
            if (Ayarlar.TallyTakas && durum > 0) durum = 3 - durum;
            if (_sonArduinoTally.TryGetValue(g.Anahtar, out int s) && s == durum) continue; // only edges cross the wire
            // With no usable port nothing is recorded, so the same state is tried again on the
            // next poll.
            if (TallyPortu(g.TallyCom) is not { } sp) continue;
            try
            {
                // Each message is the address and state followed by a newline, for example "4 1\n"
                // for address 4 on program.
                sp.Write($"{g.TallyNo} {durum}\n");
                _sonArduinoTally[g.Anahtar] = durum;
            }
            catch (Exception ex)
            {
                // On a write error the message is stored for the status text, and the port is
                // disposed and removed from the open-port map.
                _tallyHata[g.TallyCom] = ex.Message;
                try { sp.Dispose(); }
                catch { } _tallyPortlari.Remove(g.TallyCom);
            }
        }
    }
}
