using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using CynoBex.Core.Api;

namespace CynoBex.Core.Mixer;

// Konuk aramaları: oda listesi, konuk durumu ve sohbeti, arama sayfasıyla (/arama/*) kontrol kanalı,
// geri dönüş görüntüsü (PGM/PVW karesi) ve konuğun kendi sesi çıkarılmış geri dönüş sesi (mix-minus).
public sealed partial class MixerMotoru
{
    private AramaOdalari? _odalar;
    private bool _aramaTallyBagli, _aramaGuvenlikDenetlendi;
    private readonly List<GeriSes> _geriSesler = [];

    /// <summary>Geri dönüş sesinin mix-minus kanalındaki tüketici portu.</summary>
    private const int CikisGeriSes = 960;

    public AramaOdalari Odalar => LazyInitializer.EnsureInitialized(ref _odalar, () => new AramaOdalari(Ayarlar));

    /// <summary>Bir konuğun durumu, sohbeti ya da aygıtları değişti (oda adıyla); herhangi bir iş parçacığından gelebilir.</summary>
    public event Action<string>? AramaKonukDegisti;

    /// <summary>Motorun gelen bağlantılara Windows Güvenlik Duvarı izni yok: (izni gerektiren iş, motorun dosyası).</summary>
    public event Action<string, string>? GuvenlikDuvariGerekli;

    public IReadOnlyList<AramaKonuk> AramaKonuklari
    {
        get { lock (_aramaKonuklar) return _aramaKonuklar.Values.ToList(); }
    }

    /// <summary>Odanın konuğu; yoksa bağlı olmayan bir konuk olarak eklenir.</summary>
    public AramaKonuk AramaKonugu(string oda)
    {
        lock (_aramaKonuklar)
        {
            if (_aramaKonuklar.TryGetValue(oda, out var k)) return k;
            if (!_aramaTallyBagli)
            {
                // The on-air flag follows program and overlays from the first guest on.
                _aramaTallyBagli = true;
                Durum.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MikserDurumu.Program)) AramaYayinYenile(); };
                foreach (var o in Overlayler)
                    o.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(OverlayKanali.Girdi)) AramaYayinYenile(); };
            }
            return _aramaKonuklar[oda] = new AramaKonuk { Oda = oda };
        }
    }

    /// <summary>Kaynağı bu odanın arama sayfası olan girdi.</summary>
    public Girdi? AramaGirdisi(string oda) => Girdiler.FirstOrDefault(g => AramaOdalari.OdaAdi(g) == oda);

    private bool AramaYayinda(string oda)
        => AramaGirdisi(oda) is { } g && (Durum.Program == g || Overlayler.Any(o => o.Girdi == g));

    private void AramaYayinYenile()
    {
        foreach (var k in AramaKonuklari)
        {
            var yayinda = AramaYayinda(k.Oda);
            if (yayinda == k.Yayinda) continue;
            k.Yayinda = yayinda;
            if (k.Bagli) AramaDurumGonder(k);
            AramaKonukDegisti?.Invoke(k.Oda);
        }
    }

    private static void AramaGonder(AramaKonuk k, JsonObject ileti) => k.Abone?.Writer.TryWrite(ileti.ToJsonString());

    private void AramaDurumGonder(AramaKonuk k)
        => AramaGonder(k, new JsonObject { ["t"] = "durum", ["konusuyor"] = k.Konusuyor, ["yayinda"] = k.Yayinda });

    /// <summary>Arama sayfasının kontrol akışı: Mixer'dan konuğa giden her ileti bir satır JSON.
    /// Yeni abone öncekinin yerini alır; öncekinin akışı biter.</summary>
    public Channel<string> AramaKontrolAbone(string oda)
    {
        var kanal = Channel.CreateBounded<string>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest });
        Interlocked.Exchange(ref AramaKonugu(oda).Abone, kanal)?.Writer.TryComplete();
        return kanal;
    }

    /// <summary>Konuğun veri kanalından arama sayfasının ilettiği ileti (JSON, alan "t").</summary>
    public void AramaKonuktan(string oda, string ileti)
    {
        JsonObject? m;
        try { m = JsonNode.Parse(ileti) as JsonObject; }
        catch (JsonException) { return; }
        // Messages of a closed or replaced room are dropped, so its guest is not brought back.
        if (m is null || Odalar.Bul(oda) is null) return;
        var k = AramaKonugu(oda);
        switch (m["t"]?.ToString())
        {
            case "kontrolAcik":
                k.Oturum = AramaMetin(m["oturum"]?.ToString(), 120);
                k.Ad = AramaMetin(m["ad"]?.ToString(), 40);
                k.Bagli = true;
                k.Yonetilebilir = false;
                k.Aygit = null;
                k.Yayinda = AramaYayinda(oda);
                AramaGonder(k, new JsonObject { ["t"] = "merhaba" });
                AramaDurumGonder(k);
                Tetikle(AramaGirdisi(oda), "OnCallConnected");
                break;
            case "kapandi":
                // A close from an earlier session arrives after the new one opened; it is ignored.
                if (m["oturum"]?.ToString() != k.Oturum) return;
                k.Bagli = false;
                k.Yonetilebilir = false;
                k.Aygit = null;
                if (k.Konusuyor) _ = AramaKonusAsync(oda, false);
                Tetikle(AramaGirdisi(oda), "OnCallDisconnected");
                break;
            case "aygitlar":
                // Sharing the device lists is the guest's consent to device control.
                k.Aygit = AramaAygitTemizle(m);
                k.Yonetilebilir = true;
                break;
            case "izin":
                k.Yonetilebilir = m["acik"] is JsonValue v && v.TryGetValue<bool>(out var acik) && acik;
                if (!k.Yonetilebilir) k.Aygit = null;
                break;
            case "kip":
                var kip = m["kip"]?.ToString();
                k.Kip = kip is "ses" or "foto" ? kip : "video";
                break;
            case "sohbet":
                var metin = AramaMetin(m["metin"]?.ToString(), 500);
                if (metin.Length == 0) return;
                AramaSohbeteEkle(k, new AramaSohbetSatiri(false, metin, DateTime.UtcNow));
                k.Okunmamis++;
                break;
            case "bilgi":
                k.Cihaz = AramaMetin(m["cihaz"]?.ToString(), 90);
                break;
            default:
                return;
        }
        AramaKonukDegisti?.Invoke(oda);
    }

    private static void AramaSohbeteEkle(AramaKonuk k, AramaSohbetSatiri s)
    {
        lock (k.Sohbet)
        {
            k.Sohbet.Add(s);
            if (k.Sohbet.Count > 200) k.Sohbet.RemoveAt(0);
        }
    }

    /// <summary>Stüdyodan konuğa sohbet iletisi.</summary>
    public void AramaMesaj(string oda, string metin)
    {
        metin = AramaMetin(metin, 500);
        if (metin.Length == 0) return;
        var k = AramaKonugu(oda);
        AramaSohbeteEkle(k, new AramaSohbetSatiri(true, metin, DateTime.UtcNow));
        AramaGonder(k, new JsonObject { ["t"] = "mesaj", ["metin"] = metin });
        AramaKonukDegisti?.Invoke(oda);
    }

    public void AramaSohbetOkundu(string oda)
    {
        var k = AramaKonugu(oda);
        if (k.Okunmamis == 0) return;
        k.Okunmamis = 0;
        AramaKonukDegisti?.Invoke(oda);
    }

    /// <summary>Konuğun aygıtına komut (kamera, mikrofon, zoom …); gönderilemezse hata metni.</summary>
    public string? AramaKomut(string oda, string ad, JsonValue? deger)
    {
        var k = AramaKonugu(oda);
        if (!k.Bagli || k.Abone is null) return Dil.T("arama_bagli_degil");
        if (!k.Yonetilebilir) return Dil.T("arama_yonetim_bekleniyor");
        AramaGonder(k, new JsonObject { ["t"] = "komut", ["ad"] = ad, ["deger"] = deger });
        return null;
    }

    /// <summary>Arama sayfasının ölçüm satırı ya da sunucudan gelen konuk olayı ("KONUK {…}"): olaylar hemen,
    /// ölçümler odada dakikada bir günlüğe yazılır.</summary>
    public void AramaDurumu(string oda, string durum)
    {
        if (durum.Length > 8000 || Odalar.Bul(oda) is null) return;
        var simdi = Environment.TickCount64;
        bool yaz;
        lock (_aramaDurum)
        {
            var onceki = _aramaDurum.TryGetValue(oda, out var d);
            yaz = !onceki || simdi - d.SonYazim >= 60000 || durum.StartsWith("KONUK ", StringComparison.Ordinal);
            _aramaDurum[oda] = (yaz ? simdi : d.SonYazim, durum);
        }
        if (yaz) Gunluk.Yaz($"ARAMA {oda} {durum}");
    }

    /// <summary>Girdinin odası yerine yeni bir oda açar ve girdiyi yeni odanın sayfasına çevirir; hata metni ya da null.</summary>
    public async Task<string?> AramaYeniLinkAsync(Girdi g, int saat)
    {
        var eski = AramaOdalari.OdaAdi(g);
        var (oda, hata) = await Odalar.AcAsync(saat, eski, Girdiler.Select(AramaOdalari.OdaAdi).OfType<string>().ToList());
        if (oda is null) return hata;
        if (eski is not null) await AramaBitirAsync(eski);
        var geri = Regex.Match(g.Kaynak ?? "", "[?&]geri=(pgm|pvw|yok|none)").Groups[1].Value;
        return await KaynakDegistirAsync(g,
            $"http://127.0.0.1:{VmixApiSunucusu.EtkinPort}/arama?oda={oda.Oda}&geri={(geri.Length > 0 ? geri : "pgm")}");
    }

    /// <summary>Girdinin konuk linkini sunucuda kapatır; sayfa yeniden yüklenince siyah kalır.</summary>
    public async Task AramaOldurAsync(Girdi g)
    {
        if (AramaOdalari.OdaAdi(g) is not { } oda) return;
        await Odalar.OldurAsync(oda);
        await AramaBitirAsync(oda);
        await TarayiciAsync(g, "reload");
    }

    private async Task AramaBitirAsync(string oda)
    {
        AramaKonuk? k;
        lock (_aramaKonuklar) _aramaKonuklar.Remove(oda, out k);
        if (k is null) return;
        if (k.Konusuyor) await AramaKonusAsync(oda, false);
        k.Bagli = false;
        Interlocked.Exchange(ref k.Abone, null)?.Writer.TryComplete();
        AramaKonukDegisti?.Invoke(oda);
    }

    /// <summary>Arama girdisi eklenince bir kez: motorun gelen bağlantılara (WebRTC) izni yoksa
    /// <see cref="GuvenlikDuvariGerekli"/> yayılır.</summary>
    public void AramaGuvenlikDuvariDenetle()
    {
        var exe = Motor.Surec?.StartInfo.FileName;
        if (string.IsNullOrEmpty(exe) || _aramaGuvenlikDenetlendi) return;
        _aramaGuvenlikDenetlendi = true;
        _ = Task.Run(() => { if (!GelenIzniVar(exe)) GuvenlikDuvariGerekli?.Invoke("arama", exe); });
    }

    /// <summary>Güvenlik duvarında programa gelen yönde izin veren bir kural var ve engelleyen yok mu;
    /// denetlenemezse true.</summary>
    private static bool GelenIzniVar(string exe)
    {
        try
        {
            if (Type.GetTypeFromProgID("HNetCfg.FwPolicy2") is not { } tur) return true;
            dynamic politika = Activator.CreateInstance(tur)!;
            bool izin = false;
            // NET_FW_RULE_DIR_IN = 1; NET_FW_ACTION_BLOCK = 0, NET_FW_ACTION_ALLOW = 1.
            foreach (dynamic kural in politika.Rules)
            {
                if (!(bool)kural.Enabled || (int)kural.Direction != 1 || kural.ApplicationName is not string uygulama
                    || !string.Equals(Environment.ExpandEnvironmentVariables(uygulama), exe, StringComparison.OrdinalIgnoreCase))
                    continue;
                if ((int)kural.Action == 0) return false;
                izin = true;
            }
            return izin;
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>Canlı girdiyi dondurur ya da sürdürür; oynatılabilir videoda oynat/duraklat.</summary>
    public async Task CanliDuraklatAsync(Girdi g)
    {
        if (g.OynatilabilirVideo || g.Tur == GirdiTuru.Browser) { await OynatDuraklatAsync(g); return; }
        var dur = !g.CanliDuraklatildi;
        if (await KB($"{(dur ? "PAUSE" : "RESUME")} {SrcL(g)}", g.Baslik)) g.CanliDuraklatildi = dur;
    }

    // ── Geri dönüş görüntüsü ──

    /// <summary>Konuğa giden geri dönüş karesi (JPEG): PGM ya da PVW'nin CPU önizlemesinden. 10 sn istenmeyen
    /// kanalın önizleme talebi bırakılır.</summary>
    public async Task<byte[]?> GeriAkisKaresiAsync(bool onizleme)
    {
        int kanal = onizleme ? 2 : 1;
        GeriAkis? ga;
        bool ilk = false;
        await _geriKilit.WaitAsync();
        try
        {
            if (!_geri.TryGetValue(kanal, out ga))
            {
                if (Amcp is null) return null;
                await await _ui.InvokeAsync(() => CpuOnizlemeAsync(onizleme, true));
                ilk = _geri.Count == 0;
                _geri[kanal] = ga = new GeriAkis { Kare = new KareJpeg(onizleme ? OnizlemeAdiPvw : OnizlemeAdiPgm) };
            }
            ga.Son = Environment.TickCount64;
        }
        finally { _geriKilit.Release(); }
        if (ilk) _ = GeriAkisBekcisiAsync();
        return ga.Kare.Al(out _);
    }

    private async Task GeriAkisBekcisiAsync()
    {
        while (true)
        {
            await Task.Delay(5000);
            List<int> bos;
            bool kaldi;
            await _geriKilit.WaitAsync();
            try
            {
                bos = _geri.Where(x => Environment.TickCount64 - x.Value.Son > 10000).Select(x => x.Key).ToList();
                foreach (var k in bos)
                {
                    _geri[k].Kare.Dispose();
                    _geri.Remove(k);
                }
                kaldi = _geri.Count > 0;
            }
            finally { _geriKilit.Release(); }
            foreach (var k in bos) await await _ui.InvokeAsync(() => CpuOnizlemeAsync(k == 2, false));
            if (!kaldi) return;
        }
    }

    // ── Geri dönüş sesi (mix-minus) ──

    /// <summary>Bir arama girdisinin geri dönüş sesi: mix-minus kanalı, motorun PCM akışını aldığımız dinleyici
    /// ve akışı okuyan tek abone (arama sayfası).</summary>
    private sealed class GeriSes
    {
        public required MixMinus Mm { get; init; }
        public required TcpListener Dinleyici { get; init; }
        public Channel<byte[]>? Abone;
        public long Canli;
    }

    /// <summary>Odanın konuğuna giden geri dönüş sesi (48 kHz stereo s16le); ilk abonede mix-minus kanalı kurulur.
    /// Abone, her başarılı yazımdan sonra canlılık geri çağrısını çağırır; 10 sn çağrılmazsa akış kapanır.</summary>
    public async Task<(Channel<byte[]> Kanal, Action Canli)?> GeriSesAboneAsync(string oda)
    {
        if (AramaGirdisi(oda) is not { } g || Amcp is null) return null;
        var gs = _geriSesler.FirstOrDefault(x => ReferenceEquals(x.Mm.Girdi, g)) ?? await GeriSesKurAsync(g);
        if (gs is null) return null;
        var kanal = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(50)
            { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        Volatile.Write(ref gs.Canli, Environment.TickCount64);
        Interlocked.Exchange(ref gs.Abone, kanal)?.Writer.TryComplete();
        return (kanal, () => Volatile.Write(ref gs.Canli, Environment.TickCount64));
    }

    private async Task<GeriSes?> GeriSesKurAsync(Girdi g)
    {
        MixMinus mm;
        List<string> kur;
        lock (_sesAynaKilit)
        {
            var dolu = _multiCorderKanal.Values.Concat(_ndiKayit.Values)
                .Concat(_girdiOnizleme.Values.Select(x => x.Kanal))
                .Concat(_mixMinus.Select(x => x.Kanal)).Append(KonusmaAynaKanali).ToHashSet();
            // Like the speech mirror, channels 25 to 32 are tried from the top.
            int k = Enumerable.Range(AynaKanalTaban, 8).Reverse().FirstOrDefault(x => !dolu.Contains(x));
            if (k == 0)
            {
                Hata?.Invoke(Dil.T("oa_kanal_yok"));
                return null;
            }
            mm = new MixMinus { Girdi = g, Kanal = k };
            _mixMinus.Add(mm);
            // The program audio is replayed on the new channel without the guest's own layer.
            var kendi = SesKatmani(g) + "|";
            kur = _pgmSesKomutlari.Where(p => !p.Key.StartsWith(kendi)).OrderBy(p => p.Key.EndsWith("|PLAY") ? 0 : 1)
                .Select(p => p.Value.Replace("{K}", k.ToString())).ToList();
        }
        foreach (var komut in kur) await K(komut);

        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start(1);
        var gs = new GeriSes { Mm = mm, Dinleyici = dinleyici, Canli = Environment.TickCount64 };
        _geriSesler.Add(gs);
        var port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
        if (!await KB($"ADD {mm.Kanal}-{CikisGeriSes} STREAM \"tcp://127.0.0.1:{port}\" -vn -codec:a pcm_s16le "
                      + "-filter:a \"pan=stereo|c0=c0|c1=c1,aresample=48000\" -format s16le", "Arama geri ses"))
        {
            await GeriSesKapatAsync(gs);
            return null;
        }
        Gunluk.Yaz($"ARAMA geri ses: {g.Baslik} → mix-minus kanal {mm.Kanal}, {kur.Count} komut");
        _ = Task.Run(() => GeriSesOkuAsync(gs));
        return gs;
    }

    private async Task GeriSesOkuAsync(GeriSes gs)
    {
        try
        {
            using var zaman = new CancellationTokenSource(10000);
            using var istemci = await gs.Dinleyici.AcceptTcpClientAsync(zaman.Token);
            var akis = istemci.GetStream();
            // 20 ms of 48 kHz stereo 16-bit audio per packet.
            var tampon = new byte[3840];
            int n;
            while (Environment.TickCount64 - Volatile.Read(ref gs.Canli) < 10000 && (n = await akis.ReadAsync(tampon)) > 0)
                Volatile.Read(ref gs.Abone)?.Writer.TryWrite(tampon[..n]);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        await await _ui.InvokeAsync(() => GeriSesKapatAsync(gs));
    }

    private async Task GeriSesKapatAsync(GeriSes gs)
    {
        if (!_geriSesler.Remove(gs)) return;
        gs.Dinleyici.Stop();
        Interlocked.Exchange(ref gs.Abone, null)?.Writer.TryComplete();
        var mm = gs.Mm;
        lock (_sesAynaKilit) _mixMinus.Remove(mm);
        await K($"REMOVE {mm.Kanal}-{CikisGeriSes}");
        await K($"CLEAR {mm.Kanal}");
        TalkbackKanalKapandi(mm.Kanal);
        // With the channel gone the talkback microphone is silent too.
        AramaKonuk? k = null;
        if (AramaOdalari.OdaAdi(mm.Girdi) is { } oda)
            lock (_aramaKonuklar) _aramaKonuklar.TryGetValue(oda, out k);
        if (k is { Konusuyor: true })
        {
            k.Konusuyor = false;
            if (k.Bagli) AramaDurumGonder(k);
            AramaKonukDegisti?.Invoke(k.Oda);
        }
    }
}
