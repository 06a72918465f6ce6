/*
 * Turns each input into engine command strings that load or play its source on that input's layer
 * address, "3-" plus its Katman. Around that it manages playlists, photo slideshows, NDI/OMT
 * source choice, per-input options and audio processing. KaynakYukleAsync is the central
 * dispatcher: each input type builds one PLAY or LOAD command, often ending in the VF/AF suffix
 * from Suzgecler. Reset, list and source-selection methods either call back into it or send their
 * own commands for the same layer address. Input options live in one '&'-separated key=value
 * string on the input, and Secenek, SecenekOku, SecenekYaz and FfmpegSecenekleri all split it the
 * same way.
 */
using CynoBex.Core.Engine;

namespace CynoBex.Core.Mixer;

public sealed partial class MixerMotoru
{
    /// <summary>Girdinin kaynak kanalındaki katmanı.</summary>
    private string SrcL(Girdi g) => $"3-{g.Katman}";

    /// <summary>
    /// Semicolon-separated wildcard patterns, one per extension. ListeDosyalari does not read
    /// these; it checks extensions against ResimUzantilari or VideoUzantilari instead.
    /// </summary>
    public static string VideoFiltresi => "*.mp4;*.m4v;*.mov;*.qt;*.mkv;*.mk3d;*.webm;*.avi;*.divx;*.xvid;*.wmv;*.asf;*.mpg;*.mpeg;*.mpe;*.m1v;*.m2v;*.mp2v;*.vob;*.ts;*.m2ts;*.mts;*.m2t;*.tod;*.mod;*.mxf;*.flv;*.f4v;*.3gp;*.3g2;*.dv;*.dif;*.ogv;*.ogm;*.y4m;*.rm;*.rmvb;*.gif;*.h264;*.264;*.h265;*.hevc;*.mjpeg;*.mjpg;*.nut;*.wtv;*.dvr-ms;*.bik;*.amv";
    public static string SesFiltresi => "*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg;*.oga;*.opus;*.wma;*.ac3;*.eac3;*.dts;*.aif;*.aiff;*.mka;*.mp2;*.wv;*.ape;*.alac;*.caf;*.amr;*.au";
    public static string ResimFiltresi => "*.png;*.jpg;*.jpeg;*.jpe;*.jfif;*.bmp;*.tga;*.tif;*.tiff;*.gif;*.webp;*.dds;*.exr;*.psd;*.ico";

    /// <summary>Bir klasörü, m3u/m3u8 listesini veya '|' ile ayrılmış yolları giriş dosyalarına çevirir.</summary>
    public static List<string> ListeDosyalari(GirdiTuru tur, string kaynak)
    {
        // Photos inputs scan for image extensions; every other type, List included, uses the video
        // set.
        var uzantilar = tur == GirdiTuru.Photos ? ResimUzantilari : VideoUzantilari;
        // A folder yields only its top-level files, filtered by lowercased extension and sorted
        // case-insensitively in the current culture, so 'b.mp4' and 'A.MP4' come out as A.MP4,
        // b.mp4.
        if (Directory.Exists(kaynak))
            return Directory.EnumerateFiles(kaynak).Where(f => uzantilar.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (File.Exists(kaynak))
            switch (Path.GetExtension(kaynak).ToLowerInvariant())
            {
                // A playlist drops blank lines and every line starting with '#', such as #EXTM3U,
                // and resolves relative entries against the playlist's own folder. Entries are not
                // checked for existence.
                case ".m3u" or ".m3u8":
                {
                    var kok = Path.GetDirectoryName(kaynak)!;
                    return File.ReadAllLines(kaynak).Select(s => s.Trim())
                        .Where(s => s.Length > 0 && !s.StartsWith('#'))
                        .Select(s => Path.IsPathRooted(s) ? s : Path.Combine(kok, s)).ToList();
                }
            }
        // Anything else is treated as a '|'-separated path list, and only entries that exist as
        // files are kept. An existing non-playlist file therefore comes back as a one-item list,
        // and 'a.mp4| gone.mp4' gives just a.mp4 when only that exists.
        return kaynak.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(File.Exists).ToList();
    }

    /// <summary>Bir NDI kaynak adını ndi:// adresine çevirir.</summary>
    public static string NdiAdresi(string ad) =>
        ad.StartsWith("ndi://", StringComparison.OrdinalIgnoreCase)
            ? ad
            : (System.Text.RegularExpressions.Regex.Match(ad, @"^(.+?)\s*\((.+)\)\s*$") is { Success: true } n
                ? "ndi://" + n.Groups[1].Value.Trim() + "/" + n.Groups[2].Value.Trim()
                : "ndi://" + ad);

    /// <summary>Girdiyi seçili tipe göre oynatıcıya aktarır. Kanalı/ızgarayı etkilemez.</summary>
    private async Task<bool> KaynakYukleAsync(Girdi g)
    {
        // Suzgecler's VF/AF suffix is appended only in the Video/Audio, Desktop, Stream, Camera,
        // non-wasapi AudioInput and List branches. Image, Colour, NDI, OMT, Title and image
        // branches send none.
        var l = SrcL(g);
        var ad = g.Baslik;
        var k = g.Kaynak;
        switch (g.Tur)
        {
            case GirdiTuru.Video or GirdiTuru.Audio:
                // Video and Audio are only loaded, not started; SifirlaAsync, for example, starts
                // playback afterwards with OynatAsync.
                return await KB($"LOAD {l} {Amcp.Yol(k)}{Suzgecler(g)}", ad);
            case GirdiTuru.Desktop:
                return await KB($"PLAY {l} {Amcp.Tirnak(MasaustuAdresi(g))}{Suzgecler(g)}", ad);
            case GirdiTuru.VideoDelay:
            {
                var (src, ms) = GecikmeKaynagi(g);
                // A missing source, or a delay input naming itself, puts opaque black on the layer
                // instead of a route.
                if (src == null || ReferenceEquals(src, g))
                {
                    Hata?.Invoke("Video Delay: kaynak girdi yok");
                    return await KB($"PLAY {l} #FF000000", ad);
                }
                // Math.Max keeps the DELAY argument at 1 or more even if Kare yields 0 or less for
                // a small millisecond value.
                var kare = Math.Max(1, Kare(ms));
                return await KB($"PLAY {l} route://3-{src.Katman} DELAY {kare}", ad);
            }
            case GirdiTuru.Image:
                return await KB($"PLAY {l} {Amcp.Yol(k)}", ad);
            case GirdiTuru.Colour:
                return await KB($"PLAY {l} {RenkKodu(k)}", ad);
            case GirdiTuru.Blank:
                // Blank is fully transparent black, unlike the opaque #FF000000 used for a Video
                // Delay without a source.
                return await KB($"PLAY {l} #00000000", ad);
            case GirdiTuru.NDI:
                // Each NDI keyword is added only when its ndi_* option is exactly '=1', in this
                // fixed order. FfmpegSecenekleri filters these ndi_ keys out, so they never reach
                // an ffmpeg address.
                return await KB($"PLAY {l} {Amcp.Tirnak(NdiAdresi(k))}"
                    + (Secenek(g, "ndi_dusuk") ? " LOW_BANDWIDTH" : "")
                    + (Secenek(g, "ndi_ses") ? " AUDIO_ONLY" : "")
                    + (Secenek(g, "ndi_psf") ? " PSF" : "")
                    + (Secenek(g, "ndi_tampon") ? " BUFFER 4" : ""), ad);
            case GirdiTuru.OMT:
                return await KB($"PLAY {l} OMT {Amcp.Tirnak(k)}", ad);
            case GirdiTuru.Stream:
            {
                // The stream address is passed through AkisAdresiTazeleAsync on every load before
                // GirisAdresi attaches the input's ffmpeg options.
                var adres = await AkisAdresiTazeleAsync(g, k);
                return await KB($"PLAY {l} {Amcp.Tirnak(GirisAdresi(g, adres))}" + Suzgecler(g), ad);
            }
            case GirdiTuru.Browser:
                return await TarayiciYukleAsync(g, l, k, ad);
            case GirdiTuru.Output:
                return await KB($"PLAY {l} route://1", ad);
            case GirdiTuru.Virtual:
            {
                // A Virtual input shows the input whose key is its source, unless that one is itself
                // virtual. If there is none, it shows transparent black.
                var kaynakGirdi = Guid.TryParse(g.Kaynak.Split('|')[0], out var anahtar) ? Girdiler.FirstOrDefault(x => x != g && x.Anahtar == anahtar && x.Tur != GirdiTuru.Virtual) : null;
                // Only the text before the first '|' of Kaynak is parsed as the key. The route
                // uses the same "3-" layer form that SrcL builds for the source input.
                return kaynakGirdi == null
                    ? await KB($"PLAY {l} #00000000", ad)
                    : await KB($"PLAY {l} route://3-{kaynakGirdi.Katman}", ad);
            }
            case GirdiTuru.Preview:
                return await KB($"PLAY {l} route://2", ad);
            case GirdiTuru.Mix:
                // Mix inputs are built by MixKurAsync from the input itself rather than from the
                // layer string l.
                return await MixKurAsync(g);
            case GirdiTuru.Telestrator:
                // A Telestrator layer starts out fully transparent.
                return await KB($"PLAY {l} #00000000", ad);
            case GirdiTuru.Camera:
            {
                // A Kaynak like 'decklink:0' selects DeckLink device 0, with an optional FORMAT
                // taken from the selvabex_dlbicim option. Any other Kaynak is treated as a
                // DirectShow video device name.
                var dl = DeckLinkGirisi(g);
                return dl != null
                    ? await KB($"PLAY {l} DECKLINK {dl}" + (SecenekOku(g, "selvabex_dlbicim") is { Length: > 0 } bicim ? " FORMAT " + bicim : "") + Suzgecler(g), ad)
                    : await KB($"PLAY {l} {Amcp.Tirnak(KameraAdresi(g))}" + Suzgecler(g), ad);
            }
            case GirdiTuru.AudioInput:
                return k.StartsWith("wasapi://", StringComparison.OrdinalIgnoreCase)
                    ? await KB($"PLAY {l} {Amcp.Tirnak(k)}", ad)
                    : await KB($"PLAY {l} {Amcp.Tirnak(GirisAdresi(g, "dshow://audio=" + k))}" + Suzgecler(g), ad);
            case GirdiTuru.Title:
            {
                // A conversion failure is logged and reported, but execution continues, so the
                // fallback below can still pick a built-in template.
                var html = SablonYolu(k);
                if (html == null && GtIceAktarici.GtDosyasi(k))
                {
                    try
                    {
                        html = await Task.Run(() => GtIceAktarici.Donustur(k));
                    }
                    catch (Exception ex)
                    {
                        Gunluk.Yaz("GT içe aktarma: " + k + ": " + ex.Message);
                        Hata?.Invoke(Dil.T("hata_gt_donusturulemedi", Path.GetFileName(k)));
                    }
                }
                // Dönüştürülemeyen GT dosyası → adına en yakın yerleşik şablon.
                if (html == null && GtIceAktarici.GtDosyasi(k))
                    html = SablonYolu(System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(k), @"Timer|Clock|Countdown", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? "saat"
                        : System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(k), @"Ticker", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? "kayan-yazi" : "alt-yazi");
                if (html == null)
                {
                    Hata?.Invoke(Dil.T("m_title_yok") + k);
                    return false;
                }
                // Fields are read from the template only when the input has none, so an existing
                // field list survives a reload.
                if (g.Alanlar.Count == 0) g.Alanlar = AlanlariOku(html);
                var okundu = await KB($"PLAY {l} [HTML] {Amcp.Tirnak("file:///" + html.Replace('\\', '/'))}", ad);
                // Field values are written only after a successful play. The returned task is not
                // awaited, so this method returns without waiting for the write.
                if (okundu) AlanlariYazAsync(g);
                return okundu;
            }
            case GirdiTuru.ImageSequence:
            {
                var fps = ResimDizisiFps(g);
                var src = await Task.Run(() => ResimDizisiBul(k, fps)); // birkaç bin dosya taranabiliyor
                if (src == null)
                {
                    Hata?.Invoke(Dil.T("m_sequence_yok"));
                    return false;
                }
                // A found sequence is only loaded, like a Video input.
                return await KB($"LOAD {l} {Amcp.Yol(src)}", ad);
            }
            case GirdiTuru.List:
                if (g.Liste.Count == 0)
                {
                    Hata?.Invoke(Dil.T("m_liste_bos"));
                    return await KB($"PLAY {l} #00000000", ad);
                }
                // Loading a List restarts at the first item regardless of the previous ListeIndex.
                g.ListeIndex = 0;
                return await KB($"LOAD {l} {Amcp.Yol(g.Liste[0])}" + Suzgecler(g), ad);
            case GirdiTuru.Photos or GirdiTuru.PowerPoint:
                if (g.Liste.Count == 0) { Hata?.Invoke($"{g.Tur}: resim yok"); return await KB($"PLAY {l} #00000000", ad); }
                g.ListeIndex = 0;
                // Stamping ResimDegisti starts the slideshow interval that ListeYokla measures.
                g.ResimDegisti = DateTime.Now;
                return await KB($"PLAY {l} {Amcp.Yol(g.Liste[0])}", ad);
            default:
                return await KB($"PLAY {l} {Amcp.Yol(k)}", ad);
        }
    }

    /// <summary>Girdiyi baştan yükler; oynuyorsa yeniden oynatır.</summary>
    public async Task SifirlaAsync(Girdi g)
    {
        // The playing state is captured first because Oynuyor is cleared below. Only inputs
        // reporting OynatilabilirVideo are restarted.
        var oynuyordu = g.Oynuyor;
        await KaynakYukleAsync(g);
        await IzgaraAsync();
        g.Oynuyor = false;
        g.Bitti = false;
        if (oynuyordu && g.OynatilabilirVideo) await OynatAsync(g);
    }

    /// <summary>Listede bir öğeye atlar; oynatıyorsa durmaz.</summary>
    public async Task ListeOgesiAsync(Girdi g, int index)
    {
        // An empty list returns early, which also avoids a modulo by zero below.
        if (g.Liste.Count == 0) return;
        // Any index wraps into range, negative ones too. With 5 items, -1 becomes (-1 % 5 + 5) % 5
        // = 4 and 5 becomes 0, so the next and previous methods cycle.
        index = (index % g.Liste.Count + g.Liste.Count) % g.Liste.Count;
        g.ListeIndex = index;
        // Photo and slide lists switch through ResimGosterAsync, with its transition, instead of
        // LOAD/PLAY.
        if (g.Tur is GirdiTuru.Photos or GirdiTuru.PowerPoint)
        {
            await ResimGosterAsync(g, index);
            return;
        }
        // PLAY is used when the input was playing and not finished, or finished with auto-advance
        // on. Otherwise the item is only loaded and the input is marked as stopped.
        var oynat = g.Oynuyor && !g.Bitti || (g.Bitti && g.OtomatikSonraki);
        await K($"{(oynat ? "PLAY" : "LOAD")} {SrcL(g)} {Amcp.Yol(g.Liste[index])}" + Suzgecler(g));
        g.Bitti = false;
        g.KonumMs = 0;
        g.Oynuyor = oynat;
        await IzgaraAsync();
    }

    public Task SonrakiOgeAsync(Girdi g) => ListeOgesiAsync(g, g.ListeIndex + 1);
    public Task OncekiOgeAsync(Girdi g) => ListeOgesiAsync(g, g.ListeIndex - 1);

    /// <summary>Listeye dosya veya klasör ekler; liste boşsa ilk öğeyi yükler.</summary>
    public async Task ListeEkleAsync(Girdi g, string dosya)
    {
        if (!File.Exists(dosya) && !Directory.Exists(dosya)) return;
        var bostu = g.Liste.Count == 0;
        // A folder expands through ListeDosyalari, while a single file is added as-is with no
        // extension check.
        g.Liste.AddRange(Directory.Exists(dosya) ? ListeDosyalari(g.Tur, dosya) : [dosya]);
        // Only adding to an empty list loads item 0; adding to a non-empty list leaves the current
        // item alone.
        if (bostu && g.Liste.Count > 0) await ListeOgesiAsync(g, 0);
    }

    public async Task ListeKaldirAsync(Girdi g, int birTabanli)
    {
        // The position is one-based, so 1 removes Liste[0]; out-of-range positions are ignored.
        var i = birTabanli - 1;
        if (i < 0 || i >= g.Liste.Count) return;
        g.Liste.RemoveAt(i);
        if (g.Liste.Count == 0) { await K($"PLAY {SrcL(g)} #00000000"); return; }
        // Removing the current item jumps to the item that slid into its place, or to the new last
        // item. Removing an earlier item shifts the index down: with [a,b,c] at index 2, removing
        // 1 leaves index 1, still c.
        if (i == g.ListeIndex) await ListeOgesiAsync(g, Math.Min(i, g.Liste.Count - 1));
        else if (i < g.ListeIndex) g.ListeIndex--;
    }

    public async Task ListeHepsiniKaldirAsync(Girdi g)
    {
        g.Liste.Clear();
        g.ListeIndex = 0;
        await K($"PLAY {SrcL(g)} #00000000");
    }

    public void ListeKaristir(Girdi g)
    {
        var rnd = new Random();
        // The current item is remembered by value, so ListeIndex follows it to its shuffled
        // position.
        var su = g.Liste.Count > 0 ? g.Liste[g.ListeIndex] : null;
        g.Liste = g.Liste.OrderBy(_ => rnd.Next()).ToList();
        if (su != null) g.ListeIndex = g.Liste.IndexOf(su);
    }

    public bool ListeDisaAktar(Girdi g, string dosya)
    {
        // Anything but .m3u/.m3u8 returns false without writing a file.
        if (Path.GetExtension(dosya.Trim()).ToLowerInvariant() is not (".m3u" or ".m3u8")) return false;
        // CR and LF are stripped so each path stays on one line. ListeDosyalari skips the #EXTM3U
        // header on reading because it starts with '#'.
        File.WriteAllLines(dosya.Trim(), new[] { "#EXTM3U" }.Concat(g.Liste.Select(s => s.Replace("\r", "").Replace("\n", ""))));
        return true;
    }

    /// <summary>Fotoğraf/sunum listesinde seçilen resme geçiş efektiyle geçer.</summary>
    private async Task ResimGosterAsync(Girdi g, int index)
    {
        g.ListeIndex = index;
        g.ResimDegisti = DateTime.Now;
        var gecis = MotorGecisi(g.ResimEfekt, Kare(g.ResimEfektMs));
        // LOADBG queues the image with the transition, and the bare PLAY that follows starts it.
        // TrimEnd removes the trailing space left when both the transition and the filters are
        // empty.
        await K($"LOADBG {SrcL(g)} {Amcp.Yol(g.Liste[index])} {gecis}{Suzgecler(g)}".TrimEnd());
        await K($"PLAY {SrcL(g)}");
        await IzgaraAsync();
    }

    /// <summary>Dış geçiş efektleri → motor geçiş türü. Bilinmeyen isim MIX olur.</summary>
    public static string MotorGecisi(string efekt, int kare) => kare <= 0 ? "" : efekt.ToLowerInvariant() switch
    {
        "cut" => "",
        "wipe" => $"WIPE {kare} LEFT",
        "wipereverse" => $"WIPE {kare} RIGHT",
        "slide" => $"SLIDE {kare} LEFT",
        "slidereverse" => $"SLIDE {kare} RIGHT",
        "verticalslide" => $"PUSH {kare} LEFT",
        _ => $"MIX {kare}",
    };

    /// <summary>Biten listelerde sonraki öğeye, fotoğraf listelerinde süresi dolan resimden sonrakine geçer.</summary>
    private void ListeYokla()
    {
        foreach (var g in Girdiler)
        {
            // Looping lists are skipped. At the last item, a list returns to the first only when
            // OtomatikIlk is set; otherwise it stays finished.
            if (g.Tur == GirdiTuru.List && g.Bitti && g.Liste.Count > 0
                && g.OtomatikSonraki && !g.Dongu)
            {
                if (g.ListeIndex + 1 < g.Liste.Count) _ = SonrakiOgeAsync(g);
                else if (g.OtomatikIlk) _ = ListeOgesiAsync(g, 0);
            }
            // Photos advance once ResimAraligiSn seconds have passed since ResimDegisti, which
            // every switch resets, and they wrap after the last image. PowerPoint inputs are not
            // advanced here.
            if (g.Tur == GirdiTuru.Photos && g.Oynuyor && g.Liste.Count > 1
                && (DateTime.Now - g.ResimDegisti).TotalSeconds >= g.ResimAraligiSn)
                _ = ListeOgesiAsync(g, g.ListeIndex + 1);
        }
    }

    /// <summary>NDI LIST yanıtı: ilk satır başlık, sonraki her satırda bir kaynak.</summary>
    public async Task<List<string>> NdiKaynaklariAsync()
    {
        var sonuc = await K("NDI LIST");
        var kaynaklar = new List<string>();
        // The first response line is skipped as a header. Trim also removes a trailing '\r'.
        foreach (var hat in sonuc.Split('\n').Skip(1))
        {
            var s = hat.Trim();
            if (s.Length == 0) continue;
            var m = System.Text.RegularExpressions.Regex.Match(s, "\"([^\"]+)\"");
            // A quoted name is taken from inside the quotes. Otherwise a leading number and its
            // spaces are stripped, so '2 CAM (A)' becomes 'CAM (A)'.
            kaynaklar.Add(m.Success ? m.Groups[1].Value : System.Text.RegularExpressions.Regex.Replace(s, @"^\d+\s+", ""));
        }
        return kaynaklar;
    }

    /// <summary>OMT LIST yanıtındaki tırnaklı kaynak adları.</summary>
    public async Task<List<string>> OmtKaynaklariAsync()
    {
        var sonuc = await K("OMT LIST");
        var kaynaklar = new List<string>();
        foreach (var hat in sonuc.Split('\n').Skip(1))
        {
            var m = System.Text.RegularExpressions.Regex.Match(hat.Trim(), "\"([^\"]+)\"");
            // Unlike the NDI list, lines without a quoted name are dropped.
            if (m.Success) kaynaklar.Add(m.Groups[1].Value);
        }
        return kaynaklar;
    }

    /// <summary>NDI/OMT girdisine adla veya NDI listesindeki sırayla kaynak seçer; hata metni ya da null döner.</summary>
    public async Task<string?> NdiKaynakSecAsync(Girdi g, string? ad, int? index = null)
    {
        if (g.Tur is not (GirdiTuru.NDI or GirdiTuru.OMT)) return "Input is not NDI";
        // An index overrides ad and is looked up in the OMT list for OMT inputs, or the NDI list
        // otherwise.
        if (index is { } i)
        {
            var liste = g.Tur == GirdiTuru.OMT ? await OmtKaynaklariAsync() : await NdiKaynaklariAsync();
            if (i < 0 || i >= liste.Count) return "Index out of range";
            ad = liste[i];
        }
        // A blank or null name is rejected before the input changes. On success the name becomes
        // both the source and the title, the input reloads, and null is returned.
        if (string.IsNullOrWhiteSpace(ad)) return "Invalid";
        g.Kaynak = ad;
        g.Baslik = ad;
        await KaynakYukleAsync(g);
        await IzgaraAsync();
        return null;
    }

    /// <summary>Girdinin video (alfa, alan sırası, kare gecikmesi) ve ses (kanal, gecikme, işleme) filtreleri.</summary>
    internal string Suzgecler(Girdi g, string? ekVf = null, IEnumerable<string>? ekAf = null)
    {
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        var vf = new List<string>();
        var af = new List<string>();
        var alfa = AlfaFiltresi(g);
        if (!string.IsNullOrEmpty(alfa)) vf.Add(alfa);
        // Interlaced forces top-field-first. Otherwise progressive is declared, unless
        // deinterlacing is requested and not globally off, in which case no setfield is added.
        if (g.Interlaced) vf.Add("setfield=tff");
        else if (!g.Deinterlace || Ayarlar.Deinterlace == "off") vf.Add("setfield=prog");
        // The delay pads the start with clones of the first frame, and audio is delayed to match.
        // At 25 fps, 5 frames add 5*1000/25 = 200 ms.
        var gecikmeli = GecikmeDestekli(g) && g.KareGecikmesi > 0;
        if (gecikmeli) vf.Add($"tpad=start={g.KareGecikmesi}:start_mode=clone");
        if (!string.IsNullOrEmpty(ekVf)) vf.Add(ekVf!);
        // L or R copies that one channel to both stereo outputs.
        if (g.SesKanali == "L") af.Add("pan=stereo|c0=c0|c1=c0");
        else if (g.SesKanali == "R") af.Add("pan=stereo|c0=c1|c1=c1");
        var gecikmeMs = Math.Max(0, g.SesGecikmeMs) + (gecikmeli ? g.KareGecikmesi * 1000.0 / Motor.KareHizi : 0);
        // Negative SesGecikmeMs counts as 0. The "0" format rounds to whole milliseconds (200.4
        // becomes 200), and all=1 delays every channel.
        if (gecikmeMs > 0) af.Add("adelay=" + gecikmeMs.ToString("0", ic) + ":all=1");
        af.AddRange(g.SesIsleme.Suzgecler());
        if (ekAf != null) af.AddRange(ekAf);
        var s = "";
        // The result starts with a space so callers can append it right after a path, e.g. ' VF
        // "setfield=prog" AF "adelay=200:all=1"'. It is empty when there are no filters.
        if (vf.Count > 0) s += " VF \"" + string.Join(",", vf) + "\"";
        if (af.Count > 0) s += " AF \"" + string.Join(",", af) + "\"";
        return s;
    }

    /// <summary>Girdinin ffmpeg seçeneklerini adrese "#selvabex?" ekiyle ekler.</summary>
    private static string GirisAdresi(Girdi g, string adres)
    {
        var ffplaySecenekleri = FfmpegSecenekleri(g);
        return ffplaySecenekleri.Length == 0 ? adres : adres + "#selvabex?" + ffplaySecenekleri;
    }

    /// <summary>Elle girilen ffmpeg seçenekleri (ndi_*/selvabex_* önekliler hariç).</summary>
    private static string FfmpegSecenekleri(Girdi g) => string.Join("&", (g.GirisSecenekleri ?? "")
        .Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(p => p.Contains('=') && !p.StartsWith("ndi_") && !p.StartsWith("selvabex_")));

    /// <summary>
    /// Only the exact entry key=1 counts as set; key=true or key=0 count as off.
    /// </summary>
    public static bool Secenek(Girdi g, string anahtar) =>
        (g.GirisSecenekleri ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Contains(anahtar + "=1");

    public static void SecenekYaz(Girdi g, string anahtar, string? deger)
    {
        // Every existing entry for the key is removed, and the new value is appended at the end. A
        // null or empty value deletes the key.
        var liste = (g.GirisSecenekleri ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => !p.StartsWith(anahtar + "=")).ToList();
        if (!string.IsNullOrEmpty(deger)) liste.Add(anahtar + "=" + deger);
        g.GirisSecenekleri = string.Join("&", liste);
    }

    /// <summary>Bir seçeneğin değeri; yoksa null.</summary>
    public static string? SecenekOku(Girdi g, string anahtar) =>
        (g.GirisSecenekleri ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .FirstOrDefault(p => p.StartsWith(anahtar + "="))?[(anahtar.Length + 1)..];

    /// <summary>DeckLink giriş — kaynak "decklink:0".</summary>
    public static int? DeckLinkGirisi(Girdi g) =>
        g.Kaynak.StartsWith("decklink:", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(g.Kaynak[9..], out var d) ? d : null;

    /// <summary>DirectShow kamera adresi; varsa ek ses aygıtıyla.</summary>
    private static string KameraAdresi(Girdi g)
    {
        var ses = string.IsNullOrWhiteSpace(g.EkSesAygiti) ? "" : $":audio={g.EkSesAygiti}";
        return GirisAdresi(g, $"dshow://video={g.Kaynak}{ses}");
    }

    private static string MasaustuAdresi(Girdi g)
    {
        // An empty source or 'desktop' captures the whole desktop; any other value is passed to
        // gdigrab as the target.
        var hedef = string.IsNullOrWhiteSpace(g.Kaynak) || g.Kaynak == "desktop" ? "desktop" : g.Kaynak;
        return GirisAdresi(g, "gdigrab://" + hedef);
    }

    /// <summary>Bir sinyal gecikmesi kaynağı: girdi anahtarı veya adı, ardından '|' ile gecikme (ms).</summary>
    public (Girdi? Kaynak, int Ms) GecikmeKaynagi(Girdi g)
    {
        var parcalar = (g.Kaynak ?? "").Split('|');
        Girdi? kaynak = Guid.TryParse(parcalar[0], out var a)
            ? Girdiler.FirstOrDefault(x => x.Anahtar == a)
            : Bul(parcalar[0]);
        // The delay is clamped to 0..60000 ms and defaults to 1000 when missing or not a number,
        // so 'x|abc' gives 1000 and 'x|90000' gives 60000. A non-GUID first part is looked up with
        // Bul.
        var ms = parcalar.Length > 1 && int.TryParse(parcalar[1], out var v) ? Math.Clamp(v, 0, 60000) : 1000;
        return (kaynak, ms);
    }

    /// <summary>Resim dizisinin kare hızı: seçeneklerdeki framerate, yoksa 25.</summary>
    private static double ResimDizisiFps(Girdi g)
    {
        var m = System.Text.RegularExpressions.Regex.Match(g.GirisSecenekleri ?? "", @"framerate=([\d.]+)");
        // 'framerate=29.97' anywhere in the options gives 29.97; unparsable or non-positive values
        // fall back to 25.
        return m.Success && double.TryParse(m.Groups[1].Value,
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) && f > 0 ? f : 25;
    }

    /// <summary>Ses işlemeyi uygular: destekleyen girdide kaynağın filtre zinciri yenilenir, diğerlerinde motor uygular.</summary>
    public async Task<string?> SesIslemeUygulaAsync(Girdi g)
    {
        // When filter chains are not supported, the engine's AUDIOFX does the processing and null
        // is returned.
        if (!SesIslemeDestekli(g)) { await MotorSesIslemeAsync(g, kapat: false); return null; }
        // Engine-side processing is switched off first, so the filter chain is the only place the
        // processing runs.
        await MotorSesIslemeAsync(g, kapat: true);
        switch (g.Tur)
        {
            // Media inputs reapply their filters through HizAsync at the current speed and return
            // its result; other types reload fully.
            case GirdiTuru.Video or GirdiTuru.Audio or GirdiTuru.List:
                return await HizAsync(g, g.Hiz);
            default:
                return await KaynakYukleAsync(g) ? null : "Could not reload input";
        }
    }

    /// <summary>Ses işlemenin kaynak filtre zincirinde uygulanabildiği girdiler.</summary>
    public static bool SesIslemeDestekli(Girdi g) =>
        g.Tur is GirdiTuru.Video or GirdiTuru.Audio or GirdiTuru.Camera or GirdiTuru.Stream or GirdiTuru.List or GirdiTuru.Desktop
        || g.Tur == GirdiTuru.AudioInput && !g.Kaynak.StartsWith("wasapi://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Girdinin ses katmanına ve etkin bus kanallarına motorun AUDIOFX ayarlarını gönderir.</summary>
    public async Task MotorSesIslemeAsync(Girdi g, bool kapat = false)
    {
        if (!g.SesVar) return;
        var si = g.SesIsleme;
        // The targets are the input's channel-1 layer plus every bus that is enabled in settings
        // and assigned to this input.
        var kanallar = new List<string> { $"1-{SesKatmani(g)}" };
        kanallar.AddRange(Ayarlar.EtkinBuslar.Where(h => g.Buslar.Contains(h)).Select(h => $"{MotorSunucusu.BusKanali(h)}-{SesKatmani(g)}"));
        foreach (var k in kanallar)
        {
            // Disabled or empty settings send OFF to each channel and skip the remaining commands.
            if (kapat || si.Bos) { await K($"MIXER {k} AUDIOFX OFF"); continue; }
            await K(si.KapiAcik ? $"MIXER {k} AUDIOFX GATE {S(Math.Clamp(si.KapiEsikDb, -100, 0))}" : $"MIXER {k} AUDIOFX GATE OFF");
            if (si.EqAcik || si.AlcakKesHz > 0) // alçak kesim filtresi EQ'nın bantlarıyla verilir
            {
                var frekans = SesIsleme.EqFrekanslari;
                // Without EQ, a low cut starts from ten flat bands. Every band below the cutoff is
                // forced to -24 dB, so with a 100 Hz cutoff, bands under 100 Hz drop to -24.
                var bant = si.EqAcik ? si.EqBantlari() : new double[10];
                for (var i = 0; i < frekans.Length; i++)
                    if (si.AlcakKesHz > 0 && frekans[i] < si.AlcakKesHz) bant[i] = -24;
                // Band gains are clamped to ±24 dB and sent space-separated.
                await K($"MIXER {k} AUDIOFX EQ {string.Join(' ', bant.Select(x => S(Math.Clamp(x, -24, 24))))}");
            }
            else await K($"MIXER {k} AUDIOFX EQ OFF");
            // A manual compressor takes priority over AGC, and AGC sends a fixed five-value COMP
            // preset.
            if (si.KompAcik)
                await K($"MIXER {k} AUDIOFX COMP {S(Math.Clamp(si.KompEsikDb, -80, 0))} {S(Math.Clamp(si.KompOran, 1, 100))}");
            else if (si.Agc)
                await K($"MIXER {k} AUDIOFX COMP -30 3 20 400 6");
            else await K($"MIXER {k} AUDIOFX COMP OFF");
        }
    }

    /// <summary>Alfa filtresi: yoksayılan alfa atılır, çarpılmamış alfa önceden çarpılır.</summary>
    internal static string AlfaFiltresi(Girdi g)
    {
        // Ignoring alpha forces yuv420p, which has no alpha plane.
        if (g.AlfaYoksay) return "format=yuv420p";
        // Inputs without alpha, or with already premultiplied alpha, get no filter; Suzgecler
        // skips the empty string.
        if (!g.Alfali || g.Gorunum.OnCarpimliAlfa) return "";
        return "premultiply=inplace=1";
    }
}
