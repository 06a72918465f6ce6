/*
 * Builds the server command strings for file recording, network streams, a fullscreen window and
 * external card outputs, sends them, and keeps the Durum flags in step with the outcome. Recording
 * and streaming first prepare an output channel, then store the chosen channel in the
 * _...AktifKanal fields before adding ports. The stop paths and the watchdog remove or query ports
 * on that same stored channel. CikisBekcisiAsync polls INFO to switch recording off when its port
 * is gone and to re-add dropped streams, counting attempts in _yayinDeneme. Smaller helpers list
 * DeckLink devices, create a colour-bars image, route log lines to the UI thread and cache OSC
 * addresses.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using CynoBex.Core.Engine;

namespace CynoBex.Core.Mixer;

/// <summary>Miks motoru — kayıt, yayın, tam ekran ve harici çıkışlar.</summary>
public sealed partial class MixerMotoru : IDisposable
{
    /// <summary>Kulaklık sesini ayarlara yazar; motor hazırsa hemen uygular.</summary>
    private async void KulaklikUygula()
    {
        // The setting is stored before the readiness check, so a value chosen while the engine is
        // down is kept. Failures while applying are swallowed, because an async void method has no
        // caller to report them to.
        Ayarlar.KulaklikSes = Durum.KulaklikSes;
        if (!Durum.MotorHazir) return;
        try { await KulaklikSesiUygulaAsync(0); } catch { }
    }

    #region Kayıt / yayın

    /// <summary>Kayıt ayarlarıyla FFmpeg dosya çıkışı komutunu üretir.</summary>
    private (string amcp, string dosya) KayitKomutu(string C, string ad, string bicimSecim, string kodlayiciSecim, int mbps) =>
        KayitKomutu(C, ad, bicimSecim, kodlayiciSecim, mbps,
            Ayarlar.KayitKlasoru, Ayarlar.KayitBolDakika, Ayarlar.KayitKareHizi,
            Ayarlar.KayitCozunurluk, Ayarlar.KayitSesKbps, Ayarlar.KayitSesGecikmeMs,
            Ayarlar.KayitParcali);

    /// <summary>
    /// All settings arrive as parameters, so the command can be built without reading Ayarlar. For
    /// example, MKV with bolDakika 10 and ad "show" gives the file show-%03d.mkv, segment_time 600
    /// and segment_format matroska. With kareHizi 0, an engine rate of 29.97 rounds to 30 fps.
    /// </summary>
    internal (string amcp, string dosya) KayitKomutu(string C, string ad, string bicimSecim, string kodlayiciSecim, int mbps,
        string klasor, int bolDakika, int kareHizi, string cozunurluk, int sesKbps, int sesGecikmeMs, bool parcaliMp4)
    {
        // A null format counts as MP4, and comparison is case-insensitive.
        var bicim = (bicimSecim ?? "MP4").ToUpperInvariant();
        var kod  = Kodlayici.Coz(kodlayiciSecim);
        // MXF yalnız mpeg2video, dnxhr ve prores taşır; başkası seçiliyse mpeg2video kullanılır.
        if (bicim == "MXF" && kod != "mpeg2video" && !kod.StartsWith("dnxhr") && !kod.StartsWith("prores")) kod = "mpeg2video";
        // AVI yalnız mjpeg, ffv1 ve mpeg2video taşır; başkası seçiliyse mjpeg kullanılır.
        if (bicim == "AVI" && kod != "mjpeg" && kod != "ffv1" && kod != "mpeg2video") kod = "mjpeg";
        // Any unrecognised format name falls through to .mp4 here and to the mp4 muxer below.
        var uzanti = (bicim) switch { "MOV" => ".mov", "MKV" => ".mkv", "TS" => ".ts", "MXF" => ".mxf", "AVI" => ".avi", _ => ".mp4" };
        bool bol = bolDakika > 0;
        // The %03d pattern is filled by FFmpeg's segment muxer with the segment number. Without
        // splitting the name is plain, e.g. show.mp4.
        var dosya = Path.Combine(klasor, ad + (bol ? "-%03d" : "") + uzanti);
        int fps = kareHizi > 0 ? kareHizi : (int)Math.Round(Motor.KareHizi);
        var format = (bicim) switch { "MOV" => "mov", "MKV" => "matroska", "TS" => "mpegts", "MXF" => "mxf", "AVI" => "avi", _ => "mp4" };
        // Without splitting, MP4 and MOV get no explicit -format and rely on the extension. The
        // other four formats name their muxer.
        var bolAmcp = bol
            ? $"-format segment -segment_format {format} -segment_time {bolDakika * 60} -reset_timestamps 1 "
            : (bicim == "MKV" || bicim == "TS" || bicim == "MXF" || bicim == "AVI" ? $"-format {format} " : "");
        // Fragmented movflags are skipped for intra-frame codecs. When splitting, they must go
        // through segment_format_options so they reach the inner muxer rather than the segment
        // muxer.
        var parca = parcaliMp4 && (bicim == "MP4" || bicim == "MOV") && !Kodlayici.IcKare(kod)
            ? (bol ? "-segment_format_options movflags=+frag_keyframe+empty_moov+default_base_moof "
                   : "-movflags +frag_keyframe+empty_moov+default_base_moof ")
            : "";
        // Order matters: AVI always gets 16-bit PCM, intra-frame codecs and MXF get 24-bit PCM,
        // and only the rest get AAC at sesKbps.
        var ses = bicim == "AVI" ? "-codec:a pcm_s16le -ar:a 48000 "
                : Kodlayici.IcKare(kod) || bicim == "MXF" ? "-codec:a pcm_s24le -ar:a 48000 "
                : $"-codec:a aac -b:a {sesKbps}k -ar:a 48000 ";
        // mbps is clamped to at least 1 and converted to kbps: 0 becomes 1000, 8 becomes 8000. The
        // trailing space left by the pieces is trimmed by the caller.
        var amcp = $"ADD {C} FILE {Amcp.Yol(dosya)} " +
                   Kodlayici.KayitArgumanlari(kod, Math.Max(1, mbps) * 1000, fps, cozunurluk) +
                   $"{ses}{SesSuzgeci(sesGecikmeMs)} {bolAmcp}{parca}";
        return (amcp, dosya);
    }

    /// <summary>
    /// A null argument flips the current state. Asking for the state already in effect returns at
    /// once.
    /// </summary>
    public async Task KayitAsync(bool? ac = null)
    {
        var hedef = ac ?? !Durum.Kayit;
        if (hedef == Durum.Kayit) return;
        if (!hedef)
        {
            // All three ports are removed whether or not the secondary and WAV outputs were ever
            // added.
            await K($"REMOVE {_kayitAktifKanal}-{CikisKayit}");
            await K($"REMOVE {_kayitAktifKanal}-{CikisKayitWav}");
            await K($"REMOVE {_kayitAktifKanal}-{CikisKayit2}");
            Durum.Kayit = false; Durum.KayitBaslangic = null; return;
        }

        await CikisKanaliHazirlaAsync(Ayarlar.KayitKaynagi, Ayarlar.KayitSesi, 36);
        // The channel is stored before any ADD, so a later stop or watchdog check targets the
        // channel the recording actually uses.
        _kayitAktifKanal = KayitKanali;
        var C = $"{_kayitAktifKanal}-{CikisKayit}";
        Directory.CreateDirectory(Ayarlar.KayitKlasoru);
        string ad;
        // DosyaAdiBicimi receives "capture" as {0} and the current time as {1}. A malformed format
        // string falls back to a fixed pattern.
        try { ad = string.Format(System.Globalization.CultureInfo.CurrentCulture, Ayarlar.DosyaAdiBicimi, "capture", DateTime.Now); }
        catch { ad = "capture - " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"); }
        // Characters invalid in file names become '-', so a time such as 12:30 in the name turns
        // into 12-30.
        foreach (var ch in Path.GetInvalidFileNameChars()) ad = ad.Replace(ch, '-');
        var (komut, yol) = KayitKomutu(C, ad, Ayarlar.KayitBicimi, Ayarlar.KayitKodlayici, Ayarlar.KayitBitrateMbps);
        // If the main output fails, the method returns with Durum.Kayit still false, and neither
        // the secondary nor the WAV output is attempted.
        if (!await KB(komut.TrimEnd(), "")) return;
        Durum.Kayit = true;
        Durum.KayitBaslangic = DateTime.Now;
        // The stored path points at the first segment: show-%03d.mp4 becomes show-000.mp4.
        Durum.SonKayitDosyasi = yol.Replace("-%03d", "-000");
        Durum.SonKayitDosyasi2 = null;   // eski çıktı yeni arayüzde açılırdı

        // 2. kayıt çıktısı — aynı mix, farklı kap
        if (Ayarlar.Kayit2Etkin)
        {
            (komut, var yol2) = KayitKomutu($"{_kayitAktifKanal}-{CikisKayit2}", ad + " (2)", Ayarlar.Kayit2Bicimi, Ayarlar.Kayit2Kodlayici, Ayarlar.Kayit2BitrateMbps);
            // A failed secondary output leaves the main recording running; only its path stays
            // null.
            if (await KB(komut.TrimEnd(), "")) Durum.SonKayitDosyasi2 = yol2.Replace("-%03d", "-000");
        }

        // WAV çıkışta video bileşeni yok — ham PCM 48 kHz / 24-bit.
        if (Ayarlar.KayitWav)
            await KB($"ADD {_kayitAktifKanal}-{CikisKayitWav} " +
                     $"FILE {Amcp.Yol(Path.Combine(Ayarlar.KayitKlasoru, ad + ".wav"))} " +
                     $"-vn -codec:a pcm_s24le -ar:a 48000 {SesSuzgeci(Ayarlar.KayitSesGecikmeMs)} -format wav", "WAV");

        // After 1.5 s, INFO must list the recording port. The Durum.Kayit check skips this when
        // the user stopped meanwhile. If the port is missing, the companion outputs are removed
        // and the error names the file.
        await Task.Delay(1500);
        if (Durum.Kayit && !(await CikisYasiyorAsync(CikisKayit, _kayitAktifKanal)))
        {
            Durum.Kayit = false; Durum.KayitBaslangic = null;
            await K($"REMOVE {_kayitAktifKanal}-{CikisKayitWav}");
            await K($"REMOVE {_kayitAktifKanal}-{CikisKayit2}");
            Hata?.Invoke(Dil.T("kayit") + ": " + Path.GetFileName(yol) + Dil.T("m_kodlayici"));
        }
    }

    /// <summary>
    /// The stream variant never delays audio.
    /// </summary>
    private string StereoSuzgec => SesSuzgeci(0);

    /// <summary>Ses filtresi — stereo düzleştirme + İsteğe bağlı gecikme + İsteğe bağlı master limitleyici.</summary>
    private string SesSuzgeci(int gecikmeMs)
    {
        // The pan stage always comes first, keeping input channels 0 and 1 as left and right.
        var f = new System.Collections.Generic.List<string> { "pan=stereo|c0=c0|c1=c1" };
        // all=1 delays every channel. Zero or negative values add no delay stage.
        if (gecikmeMs > 0) f.Add($"adelay={gecikmeMs}:all=1");
        // Master sınırlayıcı: tepe yaklaşık -1 dBFS'te tutulur.
        if (Ayarlar.MasterSinirlayici) f.Add("alimiter=limit=0.891:level=false");
        // The chain is quoted because it contains '|' characters. With 200 ms and the limiter on
        // it reads pan=stereo|c0=c0|c1=c1,adelay=200:all=1,alimiter=limit=0.891:level=false.
        return "-filter:a \"" + string.Join(",", f) + "\"";
    }

    /// <summary>Çıkış layer'ında gerçekten bir akış var mı kontrolü.</summary>
    public async Task<bool> CikisYasiyorAsync(int port, int kanal = 1)
        => (await K($"INFO {kanal}")).Contains($"<port_{port}>");

    /// <summary>Yayın bekçisinin oturumdaki yeniden bağlanma sayısı.</summary>
    public int YayinYenidenBaglanma { get; private set; }

    /// <summary>
    /// Çıkışlardan birinin sessizce düşmesini tespit eder.
    /// Düşen yayın yeniden bağlanır; kayıt için otomatik devam yok — kayıt durumu kapatılır, kullanıcı gerçeği öğrenir.
    /// </summary>
    private async Task CikisBekcisiAsync()
    {
        // With nothing running, no INFO query is sent at all.
        if (!Durum.Kayit && Durum.YayinAcik.Count == 0) return;
        // Aynı kanal için INFO turda yalnız bir kez sorulur.
        var bilgi = new Dictionary<int, string>();

        // A recording and several streams on the same channel share one INFO reply per round
        // through this cache.
        async Task<string> KanalBilgisiAsync(int kanal)
        {
            if (!bilgi.TryGetValue(kanal, out var yanit))
                bilgi[kanal] = yanit = await K($"INFO {kanal}");
            return yanit;
        }

        const int KayitAcilisTaninanSaniye = 3;
        // During the first 3 s after start the recording is not checked, so a port still being
        // opened is not taken for a stopped one.
        if (Durum.Kayit && !(Durum.KayitBaslangic is { } k && (DateTime.Now - k).TotalSeconds < KayitAcilisTaninanSaniye))
        {
            var cikti = await KanalBilgisiAsync(_kayitAktifKanal);
            // Yanıt GELMEDİYSE müdahale YOK — sunucu o an meşgul olabilir, "yok" sanıp kaydı KAPATMAK
            // sessizce keserdi.
            if (cikti.StartsWith("201") && !cikti.Contains($"<port_{CikisKayit}>"))
            {
                Durum.Kayit = false; Durum.KayitBaslangic = null;
                Hata?.Invoke(Dil.T("kayit") + ": durdu!");
                await K($"REMOVE {_kayitAktifKanal}-{CikisKayitWav}");
                await K($"REMOVE {_kayitAktifKanal}-{CikisKayit2}");
            }
        }
        // A snapshot is iterated because entries are removed from YayinAcik inside the loop.
        foreach (var n in Durum.YayinAcik.ToList())
        {
            // The channel is read before reconnecting, as a stop meanwhile removes its entry.
            var kanal = _yayinAktifKanal.GetValueOrDefault(n, 1);
            var cikti = await KanalBilgisiAsync(kanal);
            // Yanıt GELMEDİYSE müdahale YOK (kayıtla aynı gerekçe — meşgul bir tur, çıkışı kapatmaz).
            if (!cikti.StartsWith("201")) continue;
            // A present port means the stream is alive, and its retry count is reset.
            if (cikti.Contains($"<port_{CikisYayinTaban + n}>")) { _yayinDeneme.Remove(n); continue; }
            var h = Ayarlar.YayinHedefleri.FirstOrDefault(y => y.Numara == n);
            // The count grows by one per failed round. The user is alerted only on the first,
            // while the log records every attempt number.
            var deneme = _yayinDeneme.TryGetValue(n, out var d) ? d + 1 : 1;
            _yayinDeneme[n] = deneme;
            if (deneme == 1) Hata?.Invoke(Dil.T("yayin") + $" {n}: " + Dil.T("yayin_yeniden_baglaniyor"));
            YayinGunlugeYaz($"Stream {n}: " + Dil.T("yd_koptu", deneme));

            // A missing target, an empty or invalid URL, or a failed re-add drops the stream from
            // the open set and clears its count, so no further retries happen.
            if (h is null || string.IsNullOrWhiteSpace(h.Url) || !YayinHedefi.AdresGecerli(h.Url) ||
                !await KB(YayinKomutu(h), $"Stream {n}"))
            {
                Durum.YayinAcik.Remove(n); _yayinDeneme.Remove(n);
                YayinGunlugeYaz($"Stream {n}: " + Dil.T("yd_durdu"));
            }
            else if (!Durum.YayinAcik.Contains(n))
            {
                // Yeniden bağlanırken yayın kapatıldıysa yeni açılan çıkış kaldırılır.
                await K($"REMOVE {kanal}-{CikisYayinTaban + n}");
            }
            else { YayinYenidenBaglanma++; YayinGunlugeYaz($"Stream {n}: " + Dil.T("yd_yeniden_baglandi")); }
        }
        // Listeners are notified once, after all outputs have been checked.
        Durum.Bildir();
    }

    /// <summary>Yayın hedefi için AMCP çıkış komutu.</summary>
    private string YayinKomutu(YayinHedefi h)
    {
        var hedef = h.TamAdres;
        var srt = hedef.StartsWith("srt://") || hedef.StartsWith("udp://");
        var kod = Kodlayici.Coz(h.Kodlayici);
        // The channel stored at start is used, which the reconnect path depends on. YayinKanali
        // applies only when none is stored.
        var kanal = _yayinAktifKanal.GetValueOrDefault(h.Numara, YayinKanali);
        return $"ADD {kanal}-{CikisYayinTaban + h.Numara} " +
               $"STREAM {Amcp.Tirnak(hedef)} " +
               // RTMP FLV, SRT/UDP MPEG-TS ile taşır; TS'de global başlık biçimin kendi işidir.
               $"{(srt ? "" : "-flags:v +global_header ")}" +
               Kodlayici.YayinArgumanlari(kod, h.BitrateKbps, (int)Math.Round(Motor.KareHizi), h.Cozunurluk, h.Profil, h.Hiz, h.AnahtarKareSn, h.Cbr) +
               $"-codec:a aac -b:a {h.SesKbps}k -ar:a 48000 {StereoSuzgec} " +
               $"-format {(srt ? "mpegts" : "flv")}";
    }

    /// <summary>
    /// With hedefNo, only that target is acted on. Without it, enabled targets plus target 1 are
    /// acted on, provided they have a URL.
    /// </summary>
    public async Task YayinAsync(bool? ac = null, int? hedefNo = null)
    {
        var hedefler = Ayarlar.YayinHedefleri.Where(h => !string.IsNullOrWhiteSpace(h.Url) &&
            (hedefNo.HasValue ? h.Numara == hedefNo.Value : (h.Etkin || h.Numara == 1))).ToList();
        // The toggle uses that target's own open state when a number is given, otherwise the
        // overall Durum.Yayin.
        var hedef = ac ?? (hedefNo.HasValue ? !Durum.YayinAcik.Contains(hedefNo.Value) : !Durum.Yayin);
        if (hedef && hedefler.Count == 0) { Hata?.Invoke(Dil.T("hata_yayin_ayarsiz")); return; }
        if (hedef)
        {
            await CikisKanaliHazirlaAsync(Ayarlar.YayinKaynagi, Ayarlar.YayinSesi, 37);
            // Üretim kanalı seçiliyse kanalın kendi çıkışı da hazır olsun — yoksa seçim sessizce yok sayılırdı.
            foreach (var k in hedefler.Where(x => x.VideoKaynagi > 0).Select(x => x.VideoKaynagi).Distinct())
                await CikisKanaliHazirlaAsync(k);
        }

        // Stopping everything walks every configured target, so open streams whose target was
        // since disabled or cleared are also removed.
        foreach (var h in !hedefNo.HasValue && !hedef ? Ayarlar.YayinHedefleri : hedefler)
        {
            var C = $"{_yayinAktifKanal.GetValueOrDefault(h.Numara, 1)}-{CikisYayinTaban + h.Numara}";
            if (!hedef)
            {
                // Remove returns true only for an open stream, so REMOVE is sent and logged only
                // for those.
                if (Durum.YayinAcik.Remove(h.Numara))
                {
                    await K("REMOVE " + C);
                    _yayinAktifKanal.Remove(h.Numara);
                    YayinGunlugeYaz($"Stream {h.Numara}: " + Dil.T("yd_durduruldu"));
                }
                continue;
            }
            // Already open targets are skipped so the same port is not added twice.
            if (Durum.YayinAcik.Contains(h.Numara)) continue;
            // The source is clamped to 1..4, so 7 maps to 4. It is stored before the address check
            // because YayinKomutu reads this entry.
            _yayinAktifKanal[h.Numara] = h.VideoKaynagi > 0 ? MotorSunucusu.CikisKanali(Math.Clamp(h.VideoKaynagi, 1, 4)) : YayinKanali;
            // The masked address is what goes to the log, never the full address.
            var gizli = CikisAyari.GizliAdres(h.TamAdres);
            // Geçersiz adreste çıkış hiç açılmaz, nedeni gösterilir.
            if (!YayinHedefi.AdresGecerli(h.Url))
            {
                Hata?.Invoke(Dil.T("yayin") + $" {h.Numara}: " + Dil.T("yd_gecersiz_adres"));
                YayinGunlugeYaz($"Stream {h.Numara}: " + Dil.T("yd_baslatilamadi", gizli));
                continue;
            }
            if (await KB(YayinKomutu(h), $"Stream {h.Numara}"))
            {
                Durum.YayinAcik.Add(h.Numara);
                YayinGunlugeYaz($"Stream {h.Numara}: " + Dil.T("yd_baslatildi", gizli, h.BitrateKbps, h.Cozunurluk));
            }
            else
                YayinGunlugeYaz($"Stream {h.Numara}: " + Dil.T("yd_baslatilamadi", gizli));
        }
        Durum.Bildir();
        if (hedef)
        {
            // After 2.5 s, one watchdog round runs straight away so a stream that fails right
            // after opening is caught early.
            await Task.Delay(2500);
            await CikisBekcisiAsync();
        }
    }

    #endregion

    #region Tam ekran / arayüz çakışması

    /// <summary>Arayüz penceresinin bulunduğu ekranın sınırları; tam ekran çıkışıyla aynıysa çıkış üstte tutulmaz.</summary>
    public Func<Rectangle?> ArayuzEkrani { get; set; }

    /// <summary>Arayüz ekran değiştirince tam ekran pencerelerinin üstte tutulmasını yeniden ayarlar.</summary>
    public async Task ArayuzTasindiAsync()
    {
        // Without a screen callback or a running engine process, nothing is changed.
        if (ArayuzEkrani?.Invoke() is not { } ekran || Motor.Surec is null) return;
        // A window is kept on top only when the setting is on and the UI now sits on a different
        // screen.
        if (Durum.TamEkran)
            await EkranPenceresi.UsteAlAsync(Motor.Surec.Id, _tamEkranKanal,
                Ayarlar.TamEkranUstte && !ekran.Equals(_tamEkranSinir));
        if (Durum.TamEkran2)
            await EkranPenceresi.UsteAlAsync(Motor.Surec.Id, _tamEkran2Kanal,
                Ayarlar.TamEkranUstte && !ekran.Equals(_tamEkran2Sinir));
    }

    /// <summary>Arayüz burada kalıyorsa üstte tutma.</summary>
    private bool ArayuzEkraninda(Rectangle hedef)
        => ArayuzEkrani?.Invoke() is { } r && r.Equals(hedef);

    public async Task TamEkranAsync(bool? ac = null)
    {
        var hedef = ac ?? !Durum.TamEkran;
        if (hedef == Durum.TamEkran) return;
        var C = $"{_tamEkranKanal}-{CikisTamEkran}";
        if (!hedef) { await K("REMOVE " + C); Durum.TamEkran = false; return; }
        const string Anahtar = "Fullscreen";

        // NON_INTERACTIVE — pencere fare/dokunma almaz.
        var ekranlar = EkranPenceresi.Ekranlar();
        // The setting is 1-based. With two screens, a setting of 3 maps to index 1 and 0 maps to
        // index 0.
        var ekran = Math.Clamp(Ayarlar.TamEkranEkrani - 1, 0, ekranlar.Length - 1);
        var sinir = ekranlar[ekran].Bounds;
        // The check runs before the ADD so the top-most decision uses the screen the UI is on now.
        var ayni = ArayuzEkraninda(sinir);
        if (await KB($"ADD {C} SCREEN BORDERLESS NON_INTERACTIVE X {sinir.X} Y {sinir.Y} WIDTH {sinir.Width} HEIGHT {sinir.Height}", Anahtar))
        {
            Durum.TamEkran = true;
            // The bounds are kept so ArayuzTasindiAsync can compare them later.
            _tamEkranSinir = sinir;
            // A window that cannot be placed is reported, but fullscreen stays on.
            if (Motor.Surec is not null && !(await EkranPenceresi.UsteAlAsync(Motor.Surec.Id, _tamEkranKanal, Ayarlar.TamEkranUstte && !ayni, true, sinir)))
                Hata?.Invoke(Dil.T("hata_tam_ekran_pencere"));
        }
    }

    #endregion

    #region Harici çıktı (SDI/HDMI)

    public async Task HariciAsync(bool? ac = null)
    {
        var hedef = ac ?? !Durum.Harici;
        if (hedef == Durum.Harici) return;
        if (!hedef)
        {
            // The main output always uses port 900, and extra devices use 901 upward.
            await K($"REMOVE {_hariciAktifKanal}-900");
            foreach (var (kanal, port) in _ekHariciler)
                await K($"REMOVE {kanal}-{port}");
            _ekHariciler.Clear();
            Durum.Harici = false; return;
        }
        // En çok üç ek harici aygıt.
        var ekler = Ayarlar.EkHariciCikislar.Where(x => x.Etkin && x.Aygit > 0).Take(3).ToList();
        // With no main device and no enabled extra, an error is raised and the state stays off.
        if (Ayarlar.HariciDeckLink <= 0 && ekler.Count == 0)
        {
            Hata?.Invoke(Dil.T("hata_harici_aygit"));
            return;
        }

        // The output counts as on if any one ADD succeeded, main or extra.
        bool acik = false;
        if (Ayarlar.HariciDeckLink > 0)
        {
            await CikisKanaliHazirlaAsync(Ayarlar.HariciKaynagi, Ayarlar.HariciSesi, 38);
            _hariciAktifKanal = HariciKanali;
            acik = await KB($"ADD {_hariciAktifKanal}-900 DECKLINK {Ayarlar.HariciDeckLink}{HariciParametreleri()}", "External");
        }

        // Ana çıkışla aynı aygıt atlanır; her ek aygıt kendi kaynağının çıkış kanalında ayrı port alır.
        for (int i = 0; i < ekler.Count; i++)
        {
            var c = ekler[i];
            // A skipped entry keeps its index, so ports follow list position: if index 0 is
            // skipped, index 1 still gets 902.
            if (c.Aygit == Ayarlar.HariciDeckLink) continue;
            await CikisKanaliHazirlaAsync(c.Kaynak);
            var kanal = MotorSunucusu.CikisKanali(Math.Clamp(c.Kaynak, 1, 4));
            var port = 901 + i;
            // Audio is always embedded; the key and low-latency flags follow each entry's
            // settings.
            var ayar = " EMBEDDED_AUDIO" + (c.Alfa ? " EXTERNAL_KEY" : "") + (c.DusukGecikme ? " LOW_LATENCY" : "");
            if (await KB($"ADD {kanal}-{port} DECKLINK {c.Aygit}{ayar}", $"External {i + 2}"))
            {
                _ekHariciler.Add((kanal, port));
                acik = true;
            }
        }
        // Durum.Harici is set to false when every ADD failed.
        Durum.Harici = acik;
    }

    #endregion
    #region Yardımcılar

    /// <summary>DeckLink aygıtları — CasparCG "DECKLINK LIST" yanıtı, salt okunur istek.</summary>
    public async Task<List<DeckLinkAygiti>> DeckLinkAygitlariAsync()
    {
        var liste = new List<DeckLinkAygiti>();
        string yanit;
        // A failed request yields an empty list rather than an exception.
        try { yanit = await K("DECKLINK LIST"); } catch { return liste; }
        foreach (var satır in yanit.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A line such as 1 "Card A" "Card A Full" OUT KEY=1,0 SUB=1/2 ID=42 yields index 1,
            // two names, direction OUT, key flags 1 and 0, sub-device 1 of 2 and id 42.
            var m = System.Text.RegularExpressions.Regex.Match(satır,
                @"^(\d+) ""([^""]*)"" ""([^""]*)"" (\w+) KEY=(\d),(\d) SUB=(\d+)/(\d+) ID=(-?\d+)");
            // Lines of any other shape, such as a status header, are skipped.
            if (!m.Success) continue;
            var yon = m.Groups[4].Value;
            // INOUT counts as both input and output.
            liste.Add(new DeckLinkAygiti(int.Parse(m.Groups[1].Value), m.Groups[2].Value, m.Groups[3].Value,
                yon == "IN" || yon == "INOUT", yon == "OUT" || yon == "INOUT",
                m.Groups[5].Value == "1", m.Groups[6].Value == "1",
                int.Parse(m.Groups[7].Value), int.Parse(m.Groups[8].Value), long.Parse(m.Groups[9].Value)));
        }
        return liste;
    }

    /// <summary>Renk çubuğu görsel dosyası — yoksa FFmpeg ile SMPTE HD çubuklarından üretilir.</summary>
    public string RenkCubuklariYolu()
    {
        // The image is created only once and reused from the data folder afterwards.
        var dosya = Path.Combine(Ayarlar.VeriKoku, "renk-cubuklari.png");
        if (!File.Exists(dosya))
        {
            try
            {
                var psi = new ProcessStartInfo(Path.Combine(Motor.MotorKlasoru, "ffmpeg.exe"),
                    $"-hide_banner -loglevel error -y -f lavfi -i smptehdbars=s=1920x1080 -frames:v 1 \"{dosya}\"")
                { CreateNoWindow = true, UseShellExecute = false };
                // The wait lasts at most 10 s and errors are ignored. The path is returned even
                // when no file was written.
                Process.Start(psi)?.WaitForExit(10000);
            }
            catch { }
        }
        return dosya;
    }

    public void YayinGunlugeYaz(string s)
    {
        // On the UI thread the log is written directly. Elsewhere, BeginInvoke queues it without
        // waiting.
        if (_ui.CheckAccess()) { Log(s); return; }
        _ui.BeginInvoke(new Action(() => Log(s)));
    }

    #endregion

    #region Osc

    /// <summary>
    /// Channel 3 is fixed in all three addresses. Only the layer number varies, and each layer's
    /// tuple is built once and cached in _oscAdres.
    /// </summary>
    private (string Zaman, string Duraklatildi, string SesSeviyesi) OscAdresleri(int katman)
    {
        // Adresler katman başına bir kez üretilip saklanır.
        if (!_oscAdres.TryGetValue(katman, out var adres))
            _oscAdres[katman] = adres = ($"/channel/3/stage/layer/{katman}/foreground/file/time",
                                         $"/channel/3/stage/layer/{katman}/foreground/paused",
                                         $"/channel/3/mixer/audio/layer/{katman}/volume");
        return adres;
    }

    #endregion
}
