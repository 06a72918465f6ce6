/*
 * Runs extra mixer features on the partial engine class: starting and resetting data sources,
 * pan-tilt-zoom camera control, playback rate changes, exporting slides from a presentation file,
 * and NDI metadata and recording. Each PTZ call first resolves a virtual input to its parent
 * camera. It then either hands the command to the virtual PTZ path, or builds a byte command, adds
 * a header with a rising counter kept in _viscaSira, and sends it over UDP. Rate changes and NDI
 * recording send text commands through K and KB, and store per-input state only after the server
 * accepts them. Slide export runs on its own STA thread and returns the PNG paths through a
 * TaskCompletionSource.
 */
using System.IO;
using System.Text.RegularExpressions;
using CynoBex.Core.Engine;

namespace CynoBex.Core.Mixer;

public sealed partial class MixerMotoru : IDisposable
{
    public void VeriKaynaklariBaslat()
    {
        // Oto ilerleyen kaynaklar hemen başlar
        foreach (var v in Ayarlar.VeriKaynaklari.Where(x => x.OtoIlerle).ToList())
            if (!_veri.TryGetValue(v.Ad, out var d) || d.Oto.Count == 0)
                _ = VeriKaynagiAsync("autoon", v.Ad);
    }

    public void TumVeriKaynaklariniDurdur()
    {
        // The keys are copied first, so the loop does not enumerate _veri while each source is
        // being reset.
        foreach (string ad in _veri.Keys.ToList())
            VeriKaynagiSifirla(ad);
    }

    /// <summary>
    /// If PtzUst is empty, or no input in Girdiler has that key, the input itself is treated as the
    /// camera.
    /// </summary>
    private Girdi PtzKamera(Girdi g) =>
        g.PtzUst != Guid.Empty ? Girdiler.FirstOrDefault(x => x.Anahtar == g.PtzUst) ?? g : g;

    public async Task<string?> PtzSanalGirdiAsync(Girdi g)
    {
        var kam = PtzKamera(g);
        if (string.IsNullOrWhiteSpace(kam.PtzAdres)) return "PTZ not configured";
        // Boş ilk preset numarasını bul
        var dolu = Girdiler.Where(x => PtzKamera(x) == kam).Select(x => x.PtzPreset).ToHashSet();
        int n = 0;
        while (dolu.Contains(n)) n++;
        var sanal = await GirdiEkleAsync(kam.Tur, kam.Kaynak, $"{kam.Baslik} - PTZ {n + 1}");
        if (sanal == null) return "Could not add input";
        // The link and the preset are set after the input has been added. If the following
        // preset-set call returns an error, that error is returned but the virtual input stays
        // added.
        sanal.PtzUst = kam.Anahtar;
        sanal.PtzPreset = n;
        return await PtzAsync(kam, $"presetset{n}", 0);
    }

    /// <summary>
    /// A preset below zero marks an ordinary input, so nothing is sent for it.
    /// </summary>
    public async Task<string?> PtzSanalGuncelleAsync(Girdi g) =>
        g.PtzPreset < 0 ? "Not a PTZ virtual input" : await PtzAsync(PtzKamera(g), $"presetset{g.PtzPreset}", 0);

    public async Task<string?> PtzSanalaGitAsync(Girdi g) =>
        g.PtzPreset < 0 ? "Not a PTZ virtual input" : await PtzAsync(PtzKamera(g), $"presetrecall{g.PtzPreset}", 0);

    public async Task<string?> PtzAsync(Girdi g, string komut, double hiz)
    {
        // Commands always go to the parent camera, so a virtual input uses its camera's address.
        g = PtzKamera(g);
        // The thumbnail option only changes the preview here; nothing is sent to the camera.
        if (komut is "thumbnailon" or "thumbnailoff") return "atla";
        // Virtual PTZ inputs are handled before the address check, so they need no PtzAdres.
        if (SanalPtzMi(g)) return await SanalPtzAsync(g, komut, hiz);
        if (string.IsNullOrWhiteSpace(g.PtzAdres)) return "PTZ not configured";
        // Speed maps linearly from hiz and is clamped to pan 1..24, tilt 1..20 and zoom/focus
        // 0..7. For example, hiz 0.5 gives pan Math.Round(12.5) = 12 under to-even rounding, tilt
        // 10 and zoom 4.
        byte pan = (byte)Math.Clamp(Math.Round(1 + hiz * 23), 1, 24);
        byte tilt = (byte)Math.Clamp(Math.Round(1 + hiz * 19), 1, 20);
        // zoomHiz is ORed into the zoom and focus bytes below.
        byte zoomHiz = (byte)Math.Clamp(Math.Round(hiz * 7), 0, 7);
        byte[]? cmd = komut switch
        {
            "up" => [0x81, 0x01, 0x06, 0x01, pan, tilt, 0x03, 0x01, 0xFF],
            "down" => [0x81, 0x01, 0x06, 0x01, pan, tilt, 0x03, 0x02, 0xFF],
            "left" => [0x81, 0x01, 0x06, 0x01, pan, tilt, 0x01, 0x03, 0xFF],
            "right" => [0x81, 0x01, 0x06, 0x01, pan, tilt, 0x02, 0x03, 0xFF],
            "upleft" => [0x81, 0x01, 0x06, 0x01, pan, tilt, 0x01, 0x01, 0xFF],
            "upright" => [0x81, 0x01, 0x06, 0x01, pan, tilt, 0x02, 0x01, 0xFF],
            "downleft" => [0x81, 0x01, 0x06, 0x01, pan, tilt, 0x01, 0x02, 0xFF],
            "downright" => [0x81, 0x01, 0x06, 0x01, pan, tilt, 0x02, 0x02, 0xFF],
            "stop" => [0x81, 0x01, 0x06, 0x01, pan, tilt, 0x03, 0x03, 0xFF],
            "home" => [0x81, 0x01, 0x06, 0x04, 0xFF],
            "zoomin" => [0x81, 0x01, 0x04, 0x07, (byte)(0x20 | zoomHiz), 0xFF],
            "zoomout" => [0x81, 0x01, 0x04, 0x07, (byte)(0x30 | zoomHiz), 0xFF],
            "zoomstop" => [0x81, 0x01, 0x04, 0x07, 0x00, 0xFF],
            "focusfar" => [0x81, 0x01, 0x04, 0x08, (byte)(0x20 | zoomHiz), 0xFF],
            "focusnear" => [0x81, 0x01, 0x04, 0x08, (byte)(0x30 | zoomHiz), 0xFF],
            "focusstop" => [0x81, 0x01, 0x04, 0x08, 0x00, 0xFF],
            "focusauto" => [0x81, 0x01, 0x04, 0x38, 0x02, 0xFF],
            "focusmanual" => [0x81, 0x01, 0x04, 0x38, 0x03, 0xFF],
            "tallyon" => [0x81, 0x01, 0x7E, 0x01, 0x0A, 0x00, 0x02, 0xFF],
            "tallyoff" => [0x81, 0x01, 0x7E, 0x01, 0x0A, 0x00, 0x03, 0xFF],
            _ => null
        };
        // Preset commands are not in the switch, so cmd stays null until this pattern matches.
        // Numbers above 127 are clamped, so "presetrecall200" sends 127.
        var preset = Regex.Match(komut, @"^preset(set|recall)(\d+)$");
        if (preset.Success)
            cmd = [0x81, 0x01, 0x04, 0x3F, (byte)(preset.Groups[1].Value == "set" ? 1 : 2),
                (byte)Math.Clamp(int.Parse(preset.Groups[2].Value), 0, 127), 0xFF];
        // An unknown command sends nothing.
        if (cmd == null) return "Invalid PTZ command";
        // VISCA over IP paketi: tip(2)+uzunluk(2)+sıra(4)+komut
        var paket = new byte[8 + cmd.Length];
        paket[0] = 1; paket[1] = 0; paket[2] = 0; paket[3] = (byte)cmd.Length;
        // The counter goes up once per packet and is written most-significant byte first into
        // bytes 4..7.
        uint s = ++_viscaSira;
        paket[4] = (byte)(s >> 24); paket[5] = (byte)(s >> 16); paket[6] = (byte)(s >> 8); paket[7] = (byte)s;
        cmd.CopyTo(paket, 8);
        // PtzAdres is read as "host" or "host:port". Anything after a second colon is ignored, and
        // 52381 is used when the port is missing or not a number.
        string[] p = g.PtzAdres.Split(':');
        // A new client is created for each command and disposed after sending. No reply is read,
        // so null means the packet was sent, not that it was acknowledged.
        using var u = new System.Net.Sockets.UdpClient();
        await u.SendAsync(paket, paket.Length, p[0], p.Length > 1 && int.TryParse(p[1], out int port) ? port : 52381);
        return null;
    }

    public async Task<string?> HizAsync(Girdi g, double hiz)
    {
        if (g.Tur is not (GirdiTuru.Video or GirdiTuru.Audio or GirdiTuru.List)) return "Not supported for this input";
        // The rate is clamped to 0.1..4.0 and rounded to two decimals.
        hiz = Math.Round(Math.Clamp(hiz, 0.1, 4.0), 2);
        // For a list, the current item is reloaded, with ListeIndex clamped into range.
        string dosya = g.Tur == GirdiTuru.List && g.Liste.Count > 0
            ? g.Liste[Math.Clamp(g.ListeIndex, 0, g.Liste.Count - 1)] : g.Kaynak;
        // Konumu koru
        double konum = Math.Max(0, g.KonumMs);
        // The current position becomes the SEEK frame, so playback continues from where it was.
        int baslangic = MsdenKare(konum);
        string suzgec;
        if (Math.Abs(hiz - 1.0) > 0.001)
        {
            var tempoSuzgecleri = new List<string>();
            double kalan = hiz;
            // The rate is split into factors that each stay within 0.5..2 and multiply back to
            // hiz. For example, 0.1 becomes three atempo=0.5 filters and then atempo=0.8, and 4.0
            // becomes atempo=2 twice.
            while (kalan > 2.0) { tempoSuzgecleri.Add("atempo=2"); kalan /= 2; }
            while (kalan < 0.5) { tempoSuzgecleri.Add("atempo=0.5"); kalan /= 0.5; }
            tempoSuzgecleri.Add("atempo=" + S(kalan));
            // Video timestamps are divided by the same rate, so picture and sound stay aligned.
            suzgec = Suzgecler(g, "setpts=STARTPTS+(PTS-STARTPTS)/" + S(hiz), [.. tempoSuzgecleri]);
        }
        else suzgec = Suzgecler(g);
        // PLAY is sent if the input was playing and LOAD if it was not, so a paused input stays
        // paused.
        string komut = $"{(g.Oynuyor ? "PLAY" : "LOAD")} {SrcL(g)} {Amcp.Yol(dosya)} IN 0 SEEK {baslangic}" +
            (g.Dongu ? " LOOP" : "") + suzgec;
        if (!await KB(komut, g.Baslik)) return "Could not change rate";
        // Rate state is updated only after the command succeeds.
        g.HizBaslangicMs = konum;
        g.Hiz = hiz;
        return null;
    }
    public static async Task<List<string>> PowerPointDisaAktarAsync(string pptx)
    {
        // The cache folder name is the first 16 hex characters of a hash of the lower-cased full
        // path plus the last write time. Saving the file gives a new folder, and slides already
        // exported are returned without starting PowerPoint.
        pptx = Path.GetFullPath(pptx);
        if (!File.Exists(pptx)) throw new FileNotFoundException(pptx);
        string anahtar = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(
            pptx.ToLowerInvariant() + "|" + File.GetLastWriteTimeUtc(pptx).Ticks))).Substring(0, 16);
        string hedef = Path.Combine(Ayarlar.VeriKoku, "powerpoint", anahtar);
        var mevcut = PowerPointSlaytlari(hedef);
        if (mevcut.Count > 0) return mevcut;

        var tcs = new TaskCompletionSource<List<string>>();
        // The COM work runs on its own background thread, and the result or exception is passed
        // back through tcs.
        var isParcacigi = new Thread(() =>
        {
            try
            {
                // Kurulu PowerPoint'in COM API'si kullanılır
                Type app = Type.GetTypeFromProgID("PowerPoint.Application")
                    ?? throw new InvalidOperationException("PowerPoint yüklü değil");
                dynamic ppt = Activator.CreateInstance(app)!;
                // Önceden açık sunum varsa PowerPoint kapatılmaz
                int adet = ppt.Presentations.Count;
                dynamic sunum = ppt.Presentations.Open(pptx, -1, 0, 0);
                // Slides are written to a temporary sibling folder and moved into place only after
                // the checks below. This keeps an interrupted export from being read back as
                // cached slides.
                string gecici = hedef + "_yaziliyor";
                try
                {
                    if (Directory.Exists(gecici)) Directory.Delete(gecici, true);
                    Directory.CreateDirectory(gecici);
                    int slaytSayisi = sunum.Slides.Count;
                    if (slaytSayisi == 0) throw new InvalidOperationException("Sunumda slayt yok");
                    // Slides are numbered from 1, and the four-digit zero padding keeps name order
                    // equal to slide order.
                    for (int s = 1; s <= slaytSayisi; s++)
                        sunum.Slides.Item(s)
                            .Export(Path.Combine(gecici, $"{s:D4}.png"), "PNG", 1920, 1080);
                }
                finally
                {
                    sunum.Close();
                    if (adet == 0) ppt.Quit();
                }
                if (Directory.GetFiles(gecici, "*.png").Length == 0) throw new InvalidOperationException("PowerPoint slayt aktarmadı");
                // Any old target folder is deleted first, because Directory.Move fails when the
                // destination exists.
                if (Directory.Exists(hedef)) Directory.Delete(hedef, true);
                Directory.Move(gecici, hedef);
                tcs.SetResult(PowerPointSlaytlari(hedef));
            }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        // COM automation of PowerPoint needs a single-threaded apartment.
        isParcacigi.SetApartmentState(ApartmentState.STA);
        isParcacigi.IsBackground = true;
        isParcacigi.Start();
        return await tcs.Task;
    }

    public async Task NdiKomutAsync(Girdi g, string xml)
    {
        if (g.Tur != GirdiTuru.NDI || string.IsNullOrWhiteSpace(xml)) return;
        // Failures are only logged, using the first line of the reply, and the caller gets no
        // error.
        string yanit = await K($"CALL {SrcL(g)} METADATA {Amcp.Tirnak(xml)}");
        if (!Amcp.Basarili(yanit)) Gunluk.Yaz("NDICommand " + g.Baslik + ": " + yanit.Split('\n')[0]);
    }

    public async Task<string?> NdiKayitAsync(Girdi g, bool ac)
    {
        if (!ac)
        {
            // If the input was not recording, this does nothing and returns null. Otherwise the
            // recording output is removed before the channel is cleared.
            if (_ndiKayit.Remove(g.Anahtar, out int kayitKanali))
            {
                await K($"REMOVE {kayitKanali}-{CikisKayit}");
                await K($"CLEAR {kayitKanali}");
            }
            return null;
        }
        if (_ndiKayit.ContainsKey(g.Anahtar)) return null;
        // This gathers every channel already used by multi-recorders, NDI recordings, input
        // previews, mix-minus and the speech mirror.
        var dolu = _multiCorderKanal.Values.Concat(_ndiKayit.Values)
            .Concat(_girdiOnizleme.Values.Select(x => x.Kanal)).Concat(MixMinusKanallari()).Append(_konusmaAyna).ToHashSet();
        // Searches the eight channels from AynaKanalTaban upwards, highest first; 0 means none is free,
        // so this relies on AynaKanalTaban being above 0.
        int kanal = Enumerable.Range(AynaKanalTaban, 8).Reverse().FirstOrDefault(x => !dolu.Contains(x));
        if (kanal == 0) return "No free recorder";
        Directory.CreateDirectory(Ayarlar.KayitKlasoru);
        // Characters not allowed in file names are replaced with '-', and the name is stamped with
        // local time.
        string yol = Path.Combine(Ayarlar.KayitKlasoru,
            $"{Regex.Replace(g.Baslik, @"[\\/:*?""<>|]", "-")} - NDI - {DateTime.Now:yyyyMMdd-HHmmss}.mp4");
        // Layer 10 plays the source with its volume at 0, and layer 11 plays the routed layer with
        // a zero-size fill. The recording therefore takes its picture from layer 10 and its sound
        // from layer 11.
        await K($"PLAY {kanal}-10 {Rota(g)}");
        await K($"PLAY {kanal}-11 route://3-{g.Katman}");
        await K($"MIXER {kanal}-11 FILL 0 0 0 0");
        await K($"MIXER {kanal}-10 VOLUME 0");
        string kodlayici = Kodlayici.Coz(Ayarlar.KayitKodlayici);
        // If the output cannot be added, the channel is cleared. The channel is stored in
        // _ndiKayit, and so counted as busy, only after a successful start.
        if (!await KB($"ADD {kanal}-{CikisKayit} FILE {Amcp.Yol(yol)} " +
                Kodlayici.KayitArgumanlari(kodlayici, Ayarlar.KayitBitrateMbps * 1000, (int)Math.Round(Motor.KareHizi),
                    Ayarlar.KayitCozunurluk) +
                "-codec:a aac -b:a 192k -ar:a 48000 " + StereoSuzgec, "NDI kayıt"))
        {
            await K($"CLEAR {kanal}");
            return "Could not start recording";
        }
        _ndiKayit[g.Anahtar] = kanal;
        return null;
    }
}
