/*
 * Covers the media side of the mixer engine: it asks ffmpeg for DirectShow devices and camera
 * formats, lists window titles, checks and drives browser inputs, sets in/out marks on playable
 * video, and copies mixer state to and from the saved settings before re-applying it to the
 * engine. It also runs automatic subtitles and dubbing. Engine actions go out as text commands
 * through K. The speech feature shares state between KonusmaKurAsync, KonusmaKapatAsync and the
 * background loop KonusmaDongusuAsync: a generation counter (_konusmaNesil), a read position
 * (_konusmaSon) and the mirror channel (_konusmaAyna). Opening and closing go through
 * OtoAltyaziAsync, whose _konusmaKuruluyor flag blocks overlapping setups.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Selvabex.Konusma;
using CynoBex.Core.Api;
using CynoBex.Core.Engine;

namespace CynoBex.Core.Mixer;

public sealed partial class MixerMotoru
{
    /// <summary>
    /// Returns an empty string when AlfaFiltresi gives null or empty, otherwise a " VF" argument
    /// with the filter in double quotes, so callers can append the result to a command either way.
    /// </summary>
    private static string AlfaSuzgeci(Girdi g)
    {
        string? a = AlfaFiltresi(g);
        return string.IsNullOrEmpty(a) ? "" : " VF \"" + a + "\"";
    }

    /// <summary>
    /// Only video inputs that have alpha not set to be ignored are affected. The refresh works by
    /// re-applying the input's own current speed through HizAsync.
    /// </summary>
    public async Task AlfaYenileAsync(Girdi g)
    {
        if (g.Tur == GirdiTuru.Video && g.Alfali && !g.AlfaYoksay)
        {
            await HizAsync(g, g.Hiz);
        }
    }

    public static bool GecikmeDestekli(Girdi g)
        => g.Tur is GirdiTuru.Camera or GirdiTuru.NDI or GirdiTuru.Stream;

    /// <summary>
    /// Returns null on success, otherwise an error text. The delay is clamped to 0..250 frames, so
    /// 300 becomes 250 and -5 becomes 0. The input is then reloaded so the value takes effect. The
    /// stored value stays changed even when the reload fails.
    /// </summary>
    public async Task<string?> KareGecikmesiAsync(Girdi g, int kare)
    {
        if (!GecikmeDestekli(g))
        {
            return "Not supported for this input";
        }

        g.KareGecikmesi = Math.Clamp(kare, 0, 250);
        return await KaynakYukleAsync(g) ? null : "Could not reload input";
    }

    /// <summary>DirectShow video ve ses aygıtlarının adları.</summary>
    public static (List<string> Video, List<string> Ses) DshowAygitlari(string ffmpeg)
    {
        var video = new List<string>();
        var ses = new List<string>();
        try
        {
            // ffmpeg writes the device listing to standard error, so only that stream is
            // redirected and read as UTF-8.
            var p = Process.Start(new ProcessStartInfo(ffmpeg, "-hide_banner -list_devices true -f dshow -i dummy")
            {
                RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
            });
            // Reading to the end before WaitForExit keeps ffmpeg from blocking on a full pipe. The
            // 5-second wait then only bounds the exit.
            string cikti = p!.StandardError.ReadToEnd();
            p.WaitForExit(5000);
            // Matches a quoted name followed by "(video)" or "(audio)". Group 1 is the name and
            // group 2 picks the list, so the line "Cam A" (video) adds Cam A to the video list.
            foreach (Match m in Regex.Matches(cikti, "\"([^\"]+)\"\\s*\\((video|audio)\\)"))
            {
                (m.Groups[2].Value == "video" ? video : ses).Add(m.Groups[1].Value);
            }
        }
        catch
        {
        }

        // Any exception, such as a missing ffmpeg, is swallowed. The lists are returned as far as
        // they were filled, which may be empty.
        return (video, ses);
    }

    /// <summary>Kamera biçimleri: boyut, kare hızı ve kodek/piksel biçimi; ilk satır otomatik.</summary>
    public static List<(string Ad, string Ozgu)> KameraBicimleri(string ffmpeg, string cihaz)
    {
        // The first entry has an empty option string, so the list is never empty even when the
        // listing fails.
        var liste = new List<(string, string)>
        {
            (Dil.T("v_auto"), ""),
        };
        try
        {
            var psi = new ProcessStartInfo(ffmpeg)
            {
                RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
            };
            // ArgumentList passes the device name as one argument, so names with spaces need no
            // manual quoting.
            foreach (var a in new[]
            {
                "-hide_banner", "-f", "dshow", "-list_options", "true", "-i", "video=" + cihaz,
            })
            {
                psi.ArgumentList.Add(a);
            }

            var p = Process.Start(psi);
            string cikti = p!.StandardError.ReadToEnd();
            p.WaitForExit(8000);
            var goruldu = new HashSet<string>();
            // Each match holds the format kind, its value, and a min and max size/fps pair; only
            // the max pair (groups 5 and 6) is used. For "vcodec=mjpeg min s=1280x720 fps=5 max
            // s=1920x1080 fps=30.0001", the size is 1920x1080 and the fps is 30.0001.
            foreach (Match m in Regex.Matches(cikti,
                         @"(vcodec|pixel_format)=(\S+)\s+min s=(\d+x\d+) fps=([\d.]+)\s+max s=(\d+x\d+) fps=([\d.]+)"))
            {
                string tur = m.Groups[1].Value;
                string deger = m.Groups[2].Value;
                string boyut = m.Groups[5].Value;
                string fps = m.Groups[6].Value;
                // The fps is rounded to two decimals using invariant culture, so 30.0001 gives
                // "30" and 29.97003 gives "29.97". If parsing fails, the raw text is kept.
                if (double.TryParse(fps, NumberStyles.Float, CultureInfo.InvariantCulture, out double fpsDegeri))
                {
                    fps = Math.Round(fpsDegeri, 2).ToString(CultureInfo.InvariantCulture);
                }

                // The option string is key=value pairs joined by '&', always ending with
                // rtbufsize=256M.
                string ozgu = $"video_size={boyut}&framerate={fps}&{tur}={deger}&rtbufsize=256M";
                // Repeated listing lines that produce the same option string are added only once.
                // The label shows size, fps and codec or pixel format.
                if (goruldu.Add(ozgu))
                {
                    liste.Add(($"{boyut}  {fps} fps  {deger}", ozgu));
                }
            }
        }
        catch
        {
        }

        return liste;
    }

    /// <summary>Görünür pencere başlıkları, tekil ve alfabetik.</summary>
    public static List<string> PencereBasliklari()
    {
        // Only processes with a main window handle and a non-blank title are kept. Processes whose
        // properties throw on access are skipped one by one.
        var liste = new List<string>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                if (p.MainWindowHandle != 0 && !string.IsNullOrWhiteSpace(p.MainWindowTitle))
                {
                    liste.Add(p.MainWindowTitle);
                }
            }
            catch
            {
            }
        }

        // Distinct uses the default case-sensitive comparison while the sort ignores case, so
        // titles that differ only in case both remain.
        return liste.Distinct().OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// The address is trimmed and lowercased before checking. A listed scheme prefix rejects it
    /// unless the whole address is exactly "about:blank". For example, " About:Blank " passes and
    /// "view-source:x" fails. Anything without a listed prefix passes, including null or empty.
    /// </summary>
    public static bool TarayiciAdresiGecerli(string adres)
    {
        string a = (adres ?? "").Trim().ToLowerInvariant();
        foreach (var on in new[]
        { "javascript:", "vbscript:", "chrome:", "chrome-extension:",
          "chrome-devtools:", "devtools:", "view-source:", "about:" })
        {
            if (a.StartsWith(on))
            {
                return a == "about:blank";
            }
        }

        return true;
    }

    // ---------------- Tarayıcı ----------------

    public async Task<string?> TarayiciAsync(Girdi g, string islem, string? deger = null)
    {
        // Returns null on success, and also for an unknown action, or an error text otherwise.
        // Navigate, back, forward and reload send CALL commands to the input's layer and then call
        // TarayiciCssPlanla. The mouse and keyboard actions only flip flags on the input.
        if (g.Tur != GirdiTuru.Browser)
        {
            return "Input is not a browser";
        }

        string L = SrcL(g);
        switch (islem)
        {
            case "navigate":
                if (string.IsNullOrWhiteSpace(deger))
                {
                    return "Invalid";
                }

                if (!TarayiciAdresiGecerli(deger))
                {
                    return "Invalid URL";
                }

                // API üzerinden gelen adres ağ yoluysa reddet.
                if (FonksiyonYonlendirici.Uzaktan.Value && ApiGuvenlik.AgYolu(deger))
                {
                    return "Network paths are not allowed over API";
                }

                // The input's source is updated before the command is sent, so it holds the
                // requested address whatever the engine replies.
                g.Kaynak = deger;
                // The engine receives the address after TarayiciMotorAdresi has transformed it and
                // Amcp.Tirnak has quoted it.
                await K($"CALL {L} URL {Amcp.Tirnak(TarayiciMotorAdresi(deger))}");
                TarayiciCssPlanla(g);
                break;
            case "back":
                await K($"CALL {L} BACK");
                TarayiciCssPlanla(g);
                break;
            case "forward":
                await K($"CALL {L} FORWARD");
                TarayiciCssPlanla(g);
                break;
            case "reload":
                await K($"CALL {L} RELOAD");
                TarayiciCssPlanla(g);
                break;
            case "mouseon":
                g.TarayiciFare = true;
                break;
            case "mouseoff":
                g.TarayiciFare = false;
                break;
            case "keyon":
                g.TarayiciKlavye = true;
                break;
            case "keyoff":
                g.TarayiciKlavye = false;
                break;
        }

        return null;
    }

    // ---------------- In & Out ----------------

    public async Task IsaretAsync(Girdi g, string islem)
    {
        // Marks are kept on the input in milliseconds, with -1 meaning unset, and sent to the
        // engine in frames through MsdenKare.
        if (!g.OynatilabilirVideo)
        {
            return;
        }

        string L = SrcL(g);
        switch (islem)
        {
            case "in":
                g.IsaretGiris = g.KonumMs;
                await K($"CALL {L} IN {MsdenKare(g.KonumMs)}");
                break;
            case "out":
                g.IsaretCikis = g.KonumMs;
                await K($"CALL {L} OUT {MsdenKare(g.KonumMs)}");
                break;
            case "resetin":
                g.IsaretGiris = -1;
                await K($"CALL {L} IN 0");
                break;
            case "resetout":
                g.IsaretCikis = -1;
                // Clearing the out mark sends uint.MaxValue, the largest out point the command can
                // take, so playback is not cut short.
                await K($"CALL {L} OUT {uint.MaxValue}");
                break;
            case "reset":
                g.IsaretGiris = g.IsaretCikis = -1;
                await K($"CALL {L} IN 0");
                await K($"CALL {L} OUT {uint.MaxValue}");
                break;
        }
    }

    /// <summary>
    /// Negative values mean "leave unset"; when both are negative nothing changes. Otherwise both
    /// values are stored as given, but only the non-negative ones are sent to the engine.
    /// </summary>
    public async Task IsaretleriKoyAsync(Girdi g, double giris, double cikis)
    {
        if (!g.OynatilabilirVideo || (giris < 0 && cikis < 0))
        {
            return;
        }

        g.IsaretGiris = giris;
        g.IsaretCikis = cikis;
        if (giris >= 0)
        {
            await K($"CALL {SrcL(g)} IN {MsdenKare(giris)}");
        }

        if (cikis >= 0)
        {
            await K($"CALL {SrcL(g)} OUT {MsdenKare(cikis)}");
        }
    }

    public event Action? AyarlarDegisti;

    /// <summary>
    /// Raises AyarlarDegisti so subscribers can react after project settings were applied.
    /// </summary>
    public void ProjeAyarlariUygulandi() => AyarlarDegisti?.Invoke();

    public bool KategoriSec(string ad)
    {
        // The name lookup ignores case. When no category matches, false is returned and
        // Durum.Kategori stays unchanged.
        int i = Array.FindIndex(KategoriAdlari, k => k.Equals(ad, StringComparison.OrdinalIgnoreCase));
        if (i < 0)
        {
            return false;
        }

        Durum.Kategori = i;
        return true;
    }

    public async Task TemizleAsync()
    {
        // Overlays are closed and fade-to-black is lifted before the inputs are removed.
        await TumOverlaylariKapatAsync();
        if (Durum.FadeToBlack)
        {
            await FtbAsync(false);
        }

        // ToList iterates a copy, because removing an input changes Girdiler.
        foreach (var g in Girdiler.ToList())
        {
            await GirdiKaldirAsync(g, false);
        }

        Durum.Program = null;
        Durum.Onizleme = null;
    }

    public void DurumuAyarlaraYaz()
    {
        // Copies live state into Ayarlar for saving; DurumuAyarlardanOku does the reverse.
        Ayarlar.Gecisler = Gecisler.Select(g => new GecisAyari { Efekt = g.Efekt, SureMs = g.SureMs }).ToList();
        Ayarlar.OverlayAyarlari = Overlayler.Select(PresetYoneticisi.OverlayKaydi).ToList();
        // The bus letter is a char on the bus and is stored as a string.
        Ayarlar.BusAyarlari = Buslar.Select(b => new BusAyari
        {
            Harf = b.Harf.ToString(), Ses = b.Ses, Acik = b.Acik, MasteraGonder = b.MasteraGonder,
        }).ToList();
        Ayarlar.MasterSes = Durum.MasterSes;
        Ayarlar.MasterSesAcik = Durum.MasterSesAcik;
        Ayarlar.KulaklikSes = Durum.KulaklikSes;
    }

    private void DurumuAyarlardanOku()
    {
        // Transitions are matched by position, up to the shorter of the two lists; extra entries
        // on either side are ignored.
        for (int i = 0; i < Math.Min(Gecisler.Count, Ayarlar.Gecisler.Count); i++)
        {
            Gecisler[i].Efekt = Ayarlar.Gecisler[i].Efekt;
            Gecisler[i].SureMs = Ayarlar.Gecisler[i].SureMs;
        }

        foreach (var po in Ayarlar.OverlayAyarlari)
        {
            // Saved overlays are matched by Numara; saved entries without a live overlay are
            // skipped.
            var o = Overlayler.FirstOrDefault(x => x.Numara == po.Numara);
            if (o is not null)
            {
                PresetYoneticisi.OverlayUygula(o, po);
            }
        }

        foreach (var ba in Ayarlar.BusAyarlari)
        {
            // Only saved letters of exactly one character can match a bus; other values are
            // skipped.
            var b = ba.Harf is { Length: 1 } ? Buslar.FirstOrDefault(x => x.Harf == ba.Harf[0]) : null;
            if (b is not null)
            {
                // Saved bus volume is clamped to 0..100, so 150 becomes 100. Master and headphone
                // values below are copied without clamping.
                b.Ses = Math.Clamp(ba.Ses, 0, 100);
                b.Acik = ba.Acik;
                b.MasteraGonder = ba.MasteraGonder;
            }
        }

        Durum.MasterSes = Ayarlar.MasterSes;
        Durum.MasterSesAcik = Ayarlar.MasterSesAcik;
        Durum.KulaklikSes = Ayarlar.KulaklikSes;
    }

    /// <summary>Kaynak satırından girdi — "Input:" ve anahtar kimliğiyle eşleşir.</summary>
    private Girdi? KaynakGirdisi(string kaynak)
        => kaynak.StartsWith("Input:", StringComparison.Ordinal)
            ? Girdiler.FirstOrDefault(x => "Input:" + x.Anahtar == kaynak)
            : null;

    /// <summary>
    /// Projedeki kuruluşu motora uygular.
    /// </summary>
    public async Task KaliciDurumuUygulaAsync()
    {
        // Settings are loaded into the live objects first, so the engine calls below use the
        // loaded values.
        DurumuAyarlardanOku();
        await MasterUygulaAsync();
        foreach (var b in Buslar)
        {
            if (BusEtkin(b.Harf))
            {
                await BusAsync(b.Harf, "ses", b.Ses);
            }
        }

        // Yönlendirme değişmediyse bus aygıtları yeniden açılmaz.
        string busAygit = Ayarlar.EtkinBuslar + "|" + string.Join(";",
            Ayarlar.BusAygitlari.OrderBy(x => x.Key).Select(x => x.Key + "=" + x.Value));
        // On the first call the key is only recorded. Devices are re-applied only when a key was
        // already recorded and differs, and the key is built in sorted order so dictionary order
        // does not matter.
        if (_uygulananBusAygitlari.Length > 0 && busAygit != _uygulananBusAygitlari)
        {
            await BusAygitlariniUygulaAsync();
        }

        _uygulananBusAygitlari = busAygit;
        await SesCikisAygitlariUygulaAsync();
        await SesleriUygulaAsync();
        string mv = Ayarlar.MultiViewDuzeni + Ayarlar.MultiViewEtiketleri;
        // Multiview is rebuilt only when it was already set up and its layout or labels changed.
        if (_multiViewKuruldu && mv != _uygulananMultiView)
        {
            await MultiViewKurAsync(true);
        }

        _uygulananMultiView = mv;

        // A name change counts only after a name has been recorded once, so the first call never
        // restarts NDI or OMT.
        bool adDegisti = _uygulananNdiAdi.Length > 0 && _uygulananNdiAdi != Ayarlar.NdiAdi;
        _uygulananNdiAdi = Ayarlar.NdiAdi;
        for (int i = 1; i <= 4; i++)
        {
            var c = Ayarlar.CikisAyari(i);
            var d = Cikislar[i - 1];
            string kaynak = c.Kaynak;
            // Output 1 never takes an input as its source, and its source is never re-applied
            // here. Other outputs map "Input:<key>" to the matching input; "Preview" and
            // "MultiView" stay as they are, and anything else becomes "Output".
            var girdi = i > 1 ? KaynakGirdisi(kaynak) : null;
            string kaynakTuru = girdi is not null ? "input"
                : kaynak is "Preview" or "MultiView" ? kaynak : "Output";
            // For an input source the current output is compared with the full "Input:<key>" text,
            // otherwise with the source type. For example, "Input:cam1" on an output whose Kaynak
            // is "Output" counts as different.
            bool kipFarkli = d.Kaynak != (girdi is not null ? kaynak : kaynakTuru);
            // Çıkış kipi projeyle uyumlu değilse ya da tüketici açıksa kaynağı yeniden uygula.
            if (i > 1 && (kipFarkli || d.Ndi || d.Omt || d.Srt))
            {
                await CikisKaynagiAsync(i, kaynakTuru, girdi, sakla: false);
            }

            // The SRT key combines address, per-output bitrate and global bitrate, so any change
            // in these restarts a running SRT consumer.
            string srt = SrtCikisAdresi(i) + "|" + c.SrtBitrateKbps + "|" + Ayarlar.SrtBitrateKbps;
            // Consumers affected by a change are turned off first without saving. The three calls
            // after the key is stored then set each consumer to the saved state, which restarts
            // the ones that should stay on.
            if (adDegisti && d.Ndi)
            {
                await CikisTuketicisiAsync(i, "ndi", false, sakla: false);
            }

            if (adDegisti && d.Omt)
            {
                await CikisTuketicisiAsync(i, "omt", false, sakla: false);
            }

            if (d.Srt && srt != _uygulananSrt[i - 1])
            {
                await CikisTuketicisiAsync(i, "srt", false, sakla: false);
            }

            _uygulananSrt[i - 1] = srt;
            await CikisTuketicisiAsync(i, "ndi", c.Ndi);
            await CikisTuketicisiAsync(i, "omt", c.Omt);
            await CikisTuketicisiAsync(i, "srt", c.Srt);
        }

        // Full-screen source names are compared in lowercase ("preview", "multiview"), unlike the
        // capitalized output source names above.
        var tamEkranGirdisi = KaynakGirdisi(Ayarlar.TamEkranKaynak);
        string tamEkranKaynak = tamEkranGirdisi is not null ? "input"
            : Ayarlar.TamEkranKaynak is "preview" or "multiview" ? Ayarlar.TamEkranKaynak : "output";
        await TamEkranKaynagiAsync(tamEkranKaynak, tamEkranGirdisi, sakla: false);
    }

    #region Otomatik altyazı ve dublaj (Selvabex.Konusma)

    /// <summary>
    /// Zero means no mirror channel is allocated.
    /// </summary>
    public int KonusmaAynaKanali => _konusmaAyna;

    /// <summary>Kuyruktaki + oynayan dublaj klibi sayısı.</summary>
    public int DublajKlipSayisi { get; private set; }

    private string KonusmaKlasoru => Path.Combine(Motor.VeriKlasoru, "motor", "konusma");

    /// <summary>
    /// Falls back to the default when the stored value is not in the allowed list, so an unknown
    /// subtitle language gives "tr".
    /// </summary>
    private static string DilSec(string d, string[] izinli, string varsayilan) => izinli.Contains(d) ? d : varsayilan;

    private string AltyaziDili => DilSec(Ayarlar.AltyaziDili, AltyaziDilleri, "tr");

    private string DublajDili => DilSec(Ayarlar.DublajDili, DublajDilleri, "en");

    /// <summary>
    /// An unknown stored voice id falls back to "kadin-1".
    /// </summary>
    private string DublajSesiId =>
        Selvabex.Konusma.DublajSesi.Hepsi.Any(s => s.Id == Ayarlar.DublajSesi) ? Ayarlar.DublajSesi : "kadin-1";

    /// <summary>MIXER komutu: sesli konuşma programın sesini bastırır.</summary>
    private string DublajKismaKomutu()
        => $"MIXER 1 DUCK {KatmanDublaj} " +
           $"{Math.Clamp(Ayarlar.DublajKismaDb, -40, 0).ToString(CultureInfo.InvariantCulture)} -80 40 700";

    /// <summary>
    /// Otomatik altyazıyı ve dublajı açar ya da kapatır; kurulum sürerken gelen istek reddedilir.
    /// </summary>
    public async Task<string?> OtoAltyaziAsync(bool? ac = null)
    {
        // A request during setup is both reported through Hata and returned as the error text.
        if (_konusmaKuruluyor)
        {
            Hata?.Invoke(Dil.T("oa_kuruluyor"));
            return Dil.T("oa_kuruluyor");
        }

        // A null argument toggles the state; asking for the current state is a no-op that returns
        // null.
        bool hedef = ac ?? !Durum.OtoAltyazi;
        if (hedef == Durum.OtoAltyazi)
        {
            return null;
        }

        // The flag is set before the try and cleared in finally, so every return path releases it.
        _konusmaKuruluyor = true;
        try
        {
            if (!hedef)
            {
                await KonusmaKapatAsync();
                Gunluk.Yaz("Otomatik altyazı kapatıldı");
                return null;
            }

            string? hata = await KonusmaKurAsync(false);
            if (hata is not null)
            {
                await KonusmaKapatAsync(); // yarım kurulan stream/klipler toplansın
                Hata?.Invoke(Dil.T("oa_baslik") + ": " + hata);
                return hata;
            }

            Durum.OtoAltyazi = true;
            _konusmaIptal = new CancellationTokenSource();
            // The loop runs without being awaited. It captures the generation that KonusmaKurAsync
            // just advanced, so a later close or rebuild makes this loop stop.
            _ = KonusmaDongusuAsync(_konusmaIptal.Token, _konusmaNesil);
            Gunluk.Yaz($"Otomatik altyazı açıldı: ayna kanalı {_konusmaAyna}, " +
                       $"altyazı {(Ayarlar.AltyaziGoster ? AltyaziDili : "kapalı")}" +
                       (Ayarlar.Dublaj ? $", dublaj {DublajDili} / {DublajSesiId} ({Ayarlar.DublajKismaDb} dB)" : ""));
            return null;
        }
        finally
        {
            _konusmaKuruluyor = false;
        }
    }

    /// <summary>Canlı dil/ses/altyazı değişikliği: oturumu kapatıp yeni ayarlarla yeniden aç.</summary>
    public async Task KonusmaAyarlariDegistiAsync()
    {
        // Does nothing while the feature is off or a setup is running.
        if (!Durum.OtoAltyazi || _konusmaKuruluyor)
        {
            return;
        }

        // Closing resets the mirror channel to zero, so reopening selects a channel again and
        // resends the mirror commands.
        await OtoAltyaziAsync(false);
        await OtoAltyaziAsync(true);
    }

    /// <summary>yeniden: eski akış ve altyazı katmanı önce temizlenir.</summary>
    private async Task<string?> KonusmaKurAsync(bool yeniden)
    {
        // Needs an engine connection that reports ready; otherwise the error text is returned.
        if (Amcp is null || !Durum.MotorHazir)
        {
            return Dil.T("oa_motor_yok");
        }

        // The client is created once and reused across sessions; CalistirAsync returns an error
        // text or null.
        _konusma ??= new KonusmaIstemcisi(8790);
        string? sunucuHata = await _konusma.CalistirAsync();
        if (sunucuHata is not null)
        {
            return sunucuHata;
        }

        int kanal = _konusmaAyna;
        // A zero channel means no mirror yet. With a mirror already set, the channel is reused and
        // no mirror commands are resent.
        if (kanal == 0)
        {
            // Boş kanal seç: kayıt, NDI, girdi önizleme ve mix-minus kanalları dolu sayılır.
            var dolu = _multiCorderKanal.Values
                .Concat(_ndiKayit.Values)
                .Concat(_girdiOnizleme.Values.Select(x => x.Kanal))
                .Concat(MixMinusKanallari())
                .ToHashSet();
            // Channels are tried from the highest of the eight downward; FirstOrDefault gives 0
            // when all are taken.
            kanal = Enumerable.Range(AynaKanalTaban, 8).Reverse().FirstOrDefault(x => !dolu.Contains(x));
            if (kanal == 0)
            {
                return Dil.T("oa_kanal_yok");
            }

            List<string> kur;
            // The channel is published and the commands built under the lock shared with other
            // users of the mirror channel. The commands are sent after the lock is released,
            // because await is not allowed inside lock.
            lock (_sesAynaKilit)
            {
                _konusmaAyna = kanal;

                // PLAY komutları önce gönderilir.
                kur = _pgmSesKomutlari
                    .OrderBy(p => p.Key.EndsWith("|PLAY") ? 0 : 1)
                    .Select(p => p.Value.Replace("{K}", kanal.ToString())).ToList();
            }

            foreach (string komut in kur)
            {
                await K(komut);
            }

            Gunluk.Yaz($"Konuşma aynası kuruldu: kanal {kanal}, {kur.Count} komut");
        }

        // The source language is Turkish, so only non-Turkish subtitle or dub languages are
        // requested as translations.
        var hedefDiller = new List<string>();
        if (Ayarlar.AltyaziGoster && AltyaziDili != "tr")
        {
            hedefDiller.Add(AltyaziDili);
        }

        if (Ayarlar.Dublaj && DublajDili != "tr")
        {
            hedefDiller.Add(DublajDili);
        }

        // The port is clamped to 1025..65535, so 80 becomes 1025.
        int port = Math.Clamp(Ayarlar.KonusmaSesPortu, 1025, 65535);
        try
        {
            await _konusma.OturumAcAsync(KonusmaOturumu, port, "tr", hedefDiller, "tr");
        }
        catch (Exception ex)
        {
            // A failure to open the session is returned as text instead of being thrown.
            return Dil.T("oa_oturum_yok") + " " + ex.Message;
        }

        if (yeniden)
        {
            // Eski akış kaldırılır.
            await K($"REMOVE {kanal}-{CikisKonusma}");
        }

        // Adds a consumer that sends program audio to the local TCP port with no video: the two
        // channels are mixed to mono at half level each and resampled to 16 kHz as raw signed
        // 16-bit little-endian PCM.
        string resp = await K(
            $"ADD {kanal}-{CikisKonusma} STREAM {Amcp.Tirnak($"tcp://127.0.0.1:{port}")} -vn -codec:a pcm_s16le " +
            "-filter:a \"pan=mono|c0=0.5*c0+0.5*c1,aresample=16000\" -format s16le");
        // When the engine refuses, the session is closed again and only the first line of the
        // reply goes into the message.
        if (!Amcp.Basarili(resp))
        {
            await _konusma.OturumKapatAsync(KonusmaOturumu);
            return Dil.T("oa_motor_gonderemedi") + " " + resp.Split('\n')[0].Trim();
        }

        string yazi = $"1-{KatmanAltyazi}";
        if (Ayarlar.AltyaziGoster)
        {
            // A missing template or a failed PLAY is only logged; speech keeps running without
            // on-screen subtitles.
            string? sablon = AltyaziSablonuYaz();
            bool altYaziOk = sablon is not null && Amcp.Basarili(await K(
                $"PLAY {yazi} [HTML] {Amcp.Tirnak("file:///" + sablon.Replace('\\', '/'))}"));
            if (!altYaziOk)
            {
                Gunluk.Yaz("Altyazı katmanı açılamadı");
            }

            // Subtitle state is reset so no earlier text is considered on screen.
            _altyaziEkranda = false;
            Durum.Altyazi = "";
        }
        else if (yeniden)
        {
            // On a rebuild with subtitles turned off, any old subtitle layer is cleared.
            await K($"CLEAR {yazi}");
        }

        if (Ayarlar.Dublaj)
        {
            // The dub tone is prepared once and kept. The duck command is sent on every setup, and
            // IsitAsync is started without awaiting it.
            _dublajTonu ??= DublajTonu.Hazirla(KonusmaKlasoru);
            await K(DublajKismaKomutu());
            _konusma.IsitAsync();
        }

        // The new generation invalidates work from earlier sessions. Resetting the read position
        // and first flag makes the loop skip the backlog on its first read.
        _konusmaNesil++;
        _konusmaSon = 0;
        _konusmaIlk = true;
        _bekciHata = 0;
        return null;
    }

    private async Task KonusmaKapatAsync()
    {
        // Cancels the loop and clears the token before the engine cleanup.
        _konusmaIptal?.Cancel();
        _konusmaIptal = null;
        _konusmaNesil++; // uçuşan okuma/zamanlayıcı işi oturum kapandıktan sonra bittiyse sessizce yut
        Durum.OtoAltyazi = false;
        // The mirror stream is removed before the channel is released under the lock and then
        // cleared.
        int kanal = _konusmaAyna;
        if (kanal > 0 && Amcp is not null)
        {
            await K($"REMOVE {kanal}-{CikisKonusma}");
            lock (_sesAynaKilit)
            {
                _konusmaAyna = 0;
            }

            await K($"CLEAR {kanal}");
        }

        // Also runs when no mirror or engine exists, so the channel always ends at zero.
        _konusmaAyna = 0;

        // Altyazı/dublaj katmanları ve ses kısma her durumda kapatılır.
        if (Amcp is not null)
        {
            await K($"CLEAR 1-{KatmanAltyazi}");
            await K($"CLEAR 1-{KatmanDublaj}");
            await K("MIXER 1 DUCK OFF");
        }

        if (_konusma is not null)
        {
            await _konusma.OturumKapatAsync(KonusmaOturumu);
        }

        // Dub queue and timing state are reset so a later session starts empty.
        _dublajKuyrugu.Clear();

        _dublajTutuyor = false;
        _dublajBitis = DateTime.MinValue;
        _sonKonusma = DateTime.MinValue;
        _altyaziEkranda = false;
        Durum.Altyazi = "";
    }

    /// <summary>
    /// Blocking shutdown path: only when speech is active, the session close runs on the thread
    /// pool and is waited for at most 1.5 seconds, with any error ignored.
    /// </summary>
    private void KonusmaKapanis()
    {
        _konusmaIptal?.Cancel();
        if (_konusma is not null && Durum.OtoAltyazi)
        {
            var istemci = _konusma;
            try { Task.Run(() => istemci.OturumKapatAsync(KonusmaOturumu)).Wait(1500); } catch { }
        }
    }

    /// <summary>İşaretlenen son konuşma sınırından sonrasını okur ve sırayla dağıtır.
    /// İstek hata verirse işaret ilerletilmez (sonraki turda aynı aralık yeniden istenir).</summary>
    private async Task KonusmaDongusuAsync(CancellationToken ct, int nesil)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Reads everything after _konusmaSon, which advances only after a successful read.
                var o = await _konusma!.OkuAsync(KonusmaOturumu, _konusmaSon, ct);
                // A stale generation or a disabled feature ends the loop without applying the
                // result.
                if (ct.IsCancellationRequested || nesil != _konusmaNesil || !Durum.OtoAltyazi)
                {
                    break;
                }

                bool ilk = _konusmaIlk;
                _konusmaIlk = false;
                _konusmaSon = o.Son;
                // İlk okumada birikmiş eski satırlar atlanır.
                if (!ilk)
                {
                    foreach (var s in o.Satirlar)
                    {
                        KesinSatir(s);
                    }
                }

                // A pending draft keeps the current subtitle on screen.
                AltyaziSessizlikDenetle(o.SessizMs, o.Taslak is not null);

                // Dubbing treats speech as ongoing when there is a real draft or, after the first
                // read, any non-empty final line.
                bool tasliyor = KonusmaMetni.GercekTaslak(o.Taslak)
                             || (!ilk && o.Satirlar.Any(s => s.Metin.Length > 0));
                await DublajTikAsync(tasliyor);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Servis okunamazsa bekleyip yeniden denenir.
                Gunluk.Yaz("Konuşma servisi okunamadı: " + ex.Message);
                // After a failed read the loop waits 2 seconds plus the regular 250 ms, and
                // cancellation during either wait ends it.
                try
                {
                    await Task.Delay(2000, ct);
                }
                catch
                {
                    break;
                }
            }

            try
            {
                // Polls about every 250 ms while running.
                await Task.Delay(250, ct);
            }
            catch
            {
                break;
            }
        }
    }

    private void KesinSatir(KonusmaSatiri s)
    {
        if (Ayarlar.AltyaziGoster)
        {
            // Uses the subtitle-language text with Turkish as fallback. The text stays at least
            // for the reading time that OkumaSuresi gives.
            string m = s.Dilde(AltyaziDili, "tr").Trim();
            if (m.Length > 0)
            {
                AltyaziYaz(m);
                _altyaziKalis = DateTime.UtcNow.AddSeconds(KonusmaMetni.OkumaSuresi(m));
            }
        }

        if (Ayarlar.Dublaj)
        {
            string m = s.Dilde(DublajDili, "tr").Trim();
            if (m.Length > 0)
            {
                // Dub text is cut to 600 characters and voiced without awaiting. The current
                // generation is passed along with it.
                SeslendirAsync(m.Length > 600 ? m[..600] : m, DublajDili, DublajSesiId, _konusmaNesil);
            }
        }
    }

    /// <summary>Sessizlikte ya da okuma süresi dolunca altyazıyı ekrandan kaldırır.</summary>
    private void AltyaziSessizlikDenetle(long sessizMs, bool taslakVar)
    {
        // Nothing is removed while no subtitle is shown or a draft is still coming.
        if (!_altyaziEkranda || taslakVar)
        {
            return;
        }

        var şimdi = DateTime.UtcNow;
        // Clears when silence exceeds 1.2 seconds after the reading time, or 3.5 seconds after it
        // regardless of silence. With reading time ending at T: at T+1 with 2000 ms silence it
        // clears; at T+2 with 500 ms it stays; at T+4 it clears.
        if ((sessizMs > 1200 && şimdi > _altyaziKalis) || şimdi > _altyaziKalis.AddSeconds(3.5))
        {
            AltyaziYaz(null);
        }
    }

    #endregion
}
