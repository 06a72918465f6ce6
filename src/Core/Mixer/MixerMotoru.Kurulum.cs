/*
 * Sets up the mixer engine around a playback server driven by AMCP text commands. The constructor
 * builds the server wrapper, four transition buttons and eight overlay channels, and creates the
 * poll and MultiView timers. BaslatAsync then starts the server, connects AMCP and OSC, adds
 * preview consumers, applies audio and bus setup, and finally starts polling. Almost every action
 * goes through K, which answers "500" without contacting the server while Amcp is null, so calls
 * made before BaslatAsync completes do nothing on the server. The dictionaries and sets below
 * record what has already been applied on the server, so later calls can add or remove only what
 * changed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using CynoBex.Core.Api;
using CynoBex.Core.Engine;

namespace CynoBex.Core.Mixer;

/// <summary>
/// Mikser motoru: oynatma motorunu başlatır, AMCP bağlantısını tutar, girdileri ve çıkışları yönetir.
/// </summary>
public sealed partial class MixerMotoru : IDisposable
{
    public Ayarlar Ayarlar { get; }
    public MotorSunucusu Motor { get; }
    public AmcpIstemci? Amcp { get; private set; }
    public OscDinleyici? Osc { get; private set; }

    public ObservableCollection<Girdi> Girdiler { get; } = [];
    public ObservableCollection<GecisDugmesi> Gecisler { get; } = [];
    public ObservableCollection<OverlayKanali> Overlayler { get; } = [];
    /// <summary>
    /// Outputs are numbered 1 to 4, and the methods below index this list with n - 1.
    /// </summary>
    public List<CikisDurumu> Cikislar { get; } = Enumerable.Range(1, 4).Select(i => new CikisDurumu { Numara = i }).ToList();
    public MikserDurumu Durum { get; } = new();
    public List<Girdi> DuraklatilanGirdiler { get; } = [];
    private readonly SemaphoreSlim _gecisKilidi = new(1, 1);  // bir anda tek CUT/AUTO/KEY
    private int _kayitAktifKanal = 1, _hariciAktifKanal = 1;
    private readonly Dictionary<int, int> _yayinAktifKanal = new();  // hedef → aktif kanal (1 veya 2)
    private readonly Dictionary<int, int> _yayinDeneme = new();
    private readonly List<(int Kanal, int Port)> _ekHariciler = [];
    public ObservableCollection<string> YayinGunlugu { get; } = [];
    private readonly Dictionary<int, (string Zaman, string? Duraklatildi, string SesSeviyesi)> _oscAdres = new();
    private readonly Dictionary<string, string> _kompozitIcerik = new();
    private readonly HashSet<int> _kompozitTuketici = [];
    /// <summary>
    /// One bus per letter, seven in all (A through G).
    /// </summary>
    public List<BusDurumu> Buslar { get; } = "ABCDEFG".Select(h => new BusDurumu { Harf = h }).ToList();
    private readonly HashSet<string> _busKatmanlari = [];
    private readonly HashSet<char> _busMasterKatmani = [];
    private readonly Dictionary<string, double> _dengeUygulanan = [];
    private readonly Dictionary<string, double> _kanalUygulanan = [];
    private readonly Dictionary<Tetikleyici, DateTime> _sesTetikZamani = [];
    private readonly Dictionary<Guid, int> _multiCorderKanal = [];
    public string[] DinamikGirdi { get; } = ["", "", "", ""];
    public string[] DinamikDeger { get; } = ["", "", "", ""];
    private readonly Dictionary<int, int> _cpuOnizlemeIstek = [];  // kanal → talep sayacı (PGM/PVW CPU önizleme)
    private readonly HashSet<int> _cpuOnizlemeEkli = [];           // kanalda CPU önizleme takılı mı
    /// <summary>
    /// Names include the AMCP port, so port 5250 gives "mx5250-pgm" and each engine instance gets
    /// distinct preview names.
    /// </summary>
    public string OnizlemeAdiPgm => $"mx{Motor.AmcpPort}-pgm";
    public string OnizlemeAdiPvw => $"mx{Motor.AmcpPort}-pvw";
    public string OnizlemeAdiSrc => $"mx{Motor.AmcpPort}-src";
    private readonly Dictionary<string, CancellationTokenSource> _betikler = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, VeriDurumu> _veri = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, int> _ndiKayit = [];
    private string _uygulananNdiAdi = "";
    private string _uygulananBusAygitlari = "";
    private string[] _uygulananSrt = ["", "", "", ""];
    private string _uygulananMultiView = "";
    private readonly Queue<(string, double)> _dublajKuyrugu = new();
    private DateTime _dublajBitis = DateTime.MinValue;
    private DateTime _sonKonusma = DateTime.MinValue;
    private DateTime _altyaziKalis = DateTime.MinValue;
    private string _kulaklikKip = "";
    private readonly HashSet<int> _kulaklikKatmanlari = [];
    private readonly Dictionary<int, GeriAkis> _geri = new();
    private readonly SemaphoreSlim _geriKilit = new(1, 1);
    private readonly List<MixMinus> _mixMinus = [];
    private readonly object _sesAynaKilit = new();
    private readonly Dictionary<string, string> _pgmSesKomutlari = new();
    private readonly Dictionary<string, (long SonYazim, string Durum)> _aramaDurum = new();
    private readonly Dictionary<string, AramaKonuk> _aramaKonuklar = new(StringComparer.Ordinal);
    private readonly HashSet<int> _talkbackYuklu = [];
    private readonly Dictionary<int, char> _sesKarisimlari = new();
    private int _tamEkranKanal = 1;
    private int _tamEkran2Kanal = 2;
    /// <summary>
    /// Re-adds the SRT consumer on any SRT output whose INFO reply succeeds (starts with 201) but
    /// no longer lists the SRT port.
    /// </summary>
    private async Task SrtBekcisiAsync()
    {
        // The flag stops a second run from starting while one is still awaiting replies, and the
        // finally block clears it even if a command throws.
        if (_srtBekciCalisiyor || !Cikislar.Any(c => c.Srt)) return;
        _srtBekciCalisiyor = true;
        try
        {
            // Snapshot the list, because output flags can change during the awaits.
            foreach (var c in Cikislar.Where(c => c.Srt).ToList())
            {
                int k = MotorSunucusu.CikisKanali(c.Numara);
                var info = await K($"INFO {k}");
                if (info.StartsWith("201") && !info.Contains($"<port_{PortSrt}>"))
                {
                    // SRT may be switched off while KB is awaited, so the flag is checked again:
                    // if it is now off, the consumer just added is removed; otherwise the counter
                    // goes up.
                    if (c.Srt) { await KB(SrtKomutu(c.Numara, k), "SRT"); if (!c.Srt) await K($"REMOVE {k}-{PortSrt}"); else SrtYenidenKurulma++; }
                }
            }
        }
        finally { _srtBekciCalisiyor = false; }
    }
    /// <summary>
    /// Counts each re-add made by the watcher while SRT stayed on, whether or not KB reported
    /// success.
    /// </summary>
    public int SrtYenidenKurulma { get; private set; }
    /// <summary>
    /// Restarts SRT by turning it off and then on. It does nothing when n is outside 1..Count or
    /// SRT is not enabled on that output.
    /// </summary>
    public async Task SrtCikisYenileAsync(int n)
    {
        if (n < 1 || n > Cikislar.Count || !Cikislar[n - 1].Srt) return;
        await SrtCikisAsync(n, false);
        await SrtCikisAsync(n, true);
    }
    /// <summary>
    /// A null ac toggles the output's current flag, while true or false forces that state. All
    /// three protocols share CikisTuketicisiAsync.
    /// </summary>
    public Task NdiCikisAsync(int n, bool? ac = null) => CikisTuketicisiAsync(n, "ndi", ac ?? !Cikislar[n - 1].Ndi);
    public Task OmtCikisAsync(int n, bool? ac = null) => CikisTuketicisiAsync(n, "omt", ac ?? !Cikislar[n - 1].Omt);
    public Task SrtCikisAsync(int n, bool? ac = null, bool sakla = true) => CikisTuketicisiAsync(n, "srt", ac ?? !Cikislar[n - 1].Srt, sakla);
    public bool SrtAcik => Cikislar.Any(c => c.Srt);
    /// <summary>
    /// Builds the MultiView on channel 7. The preview consumer is added only on the first build. A
    /// rebuild clears the channel and lays out the cells again.
    /// </summary>
    public async Task MultiViewKurAsync(bool yeniden = false)
    {
        if (_multiViewKuruldu && !yeniden) return;
        int v = 7;
        if (!_multiViewKuruldu)
            await K($"ADD {v}-{OnizlemeCikis} SELVABEX_PREVIEW {OnizlemeAdiMultiView} {(GpuOnizlemeEtkin ? "GPU 1 WIDTH 320 HEIGHT 180 FPS 5" : "WIDTH 960 HEIGHT 540 FPS 25")}");
        // Clearing first removes layers left over from an earlier layout.
        await K($"CLEAR {v}");
        int katman = 1;
        foreach (var (x, y, w, h, anahtar) in MultiViewHucreleri())
        {
            // "pvw" routes channel 2 and "pgm" routes channel 1. A numeric key is a zero-based
            // index into Girdiler, so "0" is the first input. Any other key gets no route.
            string? rota = anahtar switch { "pvw" => "route://2", "pgm" => "route://1", _ => int.TryParse(anahtar, out var n) && n < Girdiler.Count ? Rota(Girdiler[n]) : null };
            if (rota is not null) { await K($"MIXER {v}-{katman} FILL {S(x)} {S(y)} {S(w)} {S(h)}"); await K($"PLAY {v}-{katman} {rota}"); }
            // The layer number advances even for cells with no route, so each cell keeps a layer
            // tied to its position.
            katman++;
        }
        // Etiketleri HTML katmanı çizer.
        if (Ayarlar.MultiViewEtiketleri)
        {
            // Each cell becomes "x,y,w,h,label", and the cells are joined with ';'. The result is
            // URL-escaped into the query of the local API server's multiview page, which is played
            // on the overlay layer.
            var harita = string.Join(";", MultiViewHucreleri().Select(c => $"{S(c.X)},{S(c.Y)},{S(c.W)},{S(c.H)},{c.Etiket}"));
            await K($"PLAY {v}-{KatmanMultiViewBindirme} [HTML] {CynoBex.Core.Engine.Amcp.Tirnak($"http://127.0.0.1:{VmixApiSunucusu.EtkinPort}/multiview?h={Uri.EscapeDataString(harita)}")}");
        }
        // The flag is set only after every command has been sent, and the 400 ms timer rebuilds
        // only when it is true.
        _multiViewKuruldu = true;
    }
    /// <summary>
    /// Maps the source name to a channel: output 1, preview 2, multiview 7, input 33. It returns an
    /// error text, or null on success.
    /// </summary>
    public async Task<string?> TamEkranKaynagiAsync(string kaynak, Girdi? g, bool sakla = true)
    {
        var yeni = kaynak.ToLowerInvariant() switch
        {
            "output" => 1, "preview" => 2,
            "multiview" => 7,
            "input" => 33, _ => -1,
        };
        if (yeni == -1) return "Invalid value";
        if (yeni == 33 && g is null) return "Input not found";
        if (kaynak.Equals("multiview", StringComparison.OrdinalIgnoreCase)) await MultiViewKurAsync();
        // For an input source, the input is played muted on layer 33-10.
        if (yeni == 33) { await K($"PLAY {yeni}-10 {Rota(g!)}"); await K($"MIXER {yeni}-10 VOLUME 0"); }
        if (sakla) Ayarlar.TamEkranKaynak = g is not null && yeni == 33 ? "Input:" + g.Anahtar : kaynak.ToLowerInvariant();
        // Switching from one input to another keeps channel 33, so only the layer content changes
        // and full screen is not reopened.
        if (yeni == _tamEkranKanal) return null;
        // If full screen is open, it is closed and reopened so it shows the new channel. For
        // example, "Preview" while channel 1 is open closes it, sets 2, then reopens.
        bool acikti = Durum.TamEkran;
        if (acikti) await TamEkranAsync(false);
        _tamEkranKanal = yeni;
        if (acikti) await TamEkranAsync(true);
        return null;
    }
    /// <summary>
    /// Only the input source needs preparation, on channel 34; the other three names are accepted
    /// as they are. There is no early return when nothing changed, and the stored value is the
    /// lowercased name without an input key.
    /// </summary>
    public async Task<string?> TamEkran2KaynagiAsync(string kaynak, Girdi? g)
    {
        string k = kaynak.ToLowerInvariant();
        if (k is not ("output" or "preview" or "multiview"))
        {
            if (k != "input") return "Invalid value";
            if (g is null) return "Input not found";
            await K($"PLAY 34-10 {Rota(g)}");
            await K($"MIXER 34-10 VOLUME 0");
        }
        bool acikti = Durum.TamEkran2;
        if (acikti) await TamEkran2Async(false);
        Ayarlar.TamEkran2Kaynak = k;
        if (acikti) await TamEkran2Async(true);
        return null;
    }
    public string OnizlemeAdiMultiView => $"mx{Motor.AmcpPort}-mv";

    public event Action<string>? Hata;
    public event Action<string, Girdi?>? ArayuzIstegi;  // mikser dışı isteği arayüze yansıtır
    public void ArayuzIste(string istek, Girdi? g = null) => ArayuzIstegi?.Invoke(istek, g);
    public bool CizimDuraklatildi { get; set; }

    public event Action<string>? Bilgi;

    /// <summary>
    /// The timers are bound to the dispatcher of the constructing thread, so construction belongs
    /// on the thread that runs the UI message loop.
    /// </summary>
    public MixerMotoru(Ayarlar ayarlar)
    {
        Ayarlar = ayarlar;
        _ui = Dispatcher.CurrentDispatcher;
        Motor = new MotorSunucusu(CynoBex.Core.Ayarlar.VeriKoku)
        {
            VideoBicimi = ayarlar.VideoBicimi,
            SistemSesi = ayarlar.SistemSesi,
            DonanimCozucu = ayarlar.DonanimCozucu,
        };
        // Always creates four transition buttons, using GecisAyari defaults where the settings
        // list has fewer entries.
        for (int i = 0; i < 4; i++)
        {
            var g = i < ayarlar.Gecisler.Count ? ayarlar.Gecisler[i] : new GecisAyari();
            Gecisler.Add(new GecisDugmesi { Numara = i + 1, Efekt = g.Efekt, SureMs = g.SureMs });
        }
        for (int n = 1; n <= 8; n++) Overlayler.Add(new OverlayKanali { Numara = n });
        DurumuAyarlardanOku();
        // A change to the headphone audio setting is applied at once.
        Durum.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(MikserDurumu.KulaklikSes)) KulaklikUygula(); };
        // This DispatcherTimer constructor starts the timer, so IsEnabled = false keeps polling
        // off until BaslatAsync starts it after setup.
        _yoklama = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, (_, _) => Yokla(), _ui) { IsEnabled = false };
        // MultiView'ı girdiler değişince yeniden kur
        _multiViewYenile = new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background, async (s, _) =>
        {
            ((DispatcherTimer)s!).Stop();
            if (_multiViewKuruldu)
            {
                try { await MultiViewKurAsync(yeniden: true); }
                catch (Exception ex) { Gunluk.Yaz("MultiView yenilenemedi: " + ex.Message); }
            }
        }, _ui);
        // Stops the timer that the constructor just started, so no rebuild runs before any change.
        _multiViewYenile.Stop();
        // Debounce: each change restarts the 400 ms wait, so a burst of changes causes one
        // rebuild, and the tick stops itself so it fires once.
        Girdiler.CollectionChanged += (_, _) => { _multiViewYenile.Stop(); _multiViewYenile.Start(); };
    }
    /// <summary>
    /// True only when the setting is on and GpuOnizlemeyiKapatAsync has not turned GPU preview off.
    /// </summary>
    public bool GpuOnizlemeEtkin => Ayarlar.GpuOnizleme && !_gpuOnizlemeKapali;
    /// <summary>
    /// Reference-counts CPU preview requests per channel, clamped at zero. For example, two
    /// requests and one release leave the count at 1 and the preview attached; a second release
    /// removes it. Counts are kept even when nothing is applied, so OnizlemeTuketicileriAsync can
    /// attach later.
    /// </summary>
    public async Task CpuOnizlemeAsync(bool pvw, bool iste)
    {
        int kanal = pvw ? 2 : 1;
        _cpuOnizlemeIstek.TryGetValue(kanal, out int sayi);
        sayi = Math.Max(0, sayi + (iste ? 1 : -1));
        _cpuOnizlemeIstek[kanal] = sayi;
        // The extra CPU consumer exists only in GPU mode; in CPU mode the full-resolution
        // consumers are already there.
        if (!GpuOnizlemeEtkin || !_onizlemelerAcik || Amcp is null) return;
        if (sayi > 0 && !_cpuOnizlemeEkli.Contains(kanal)) await CpuOnizlemeEkleAsync(kanal);
        else if (sayi == 0 && _cpuOnizlemeEkli.Remove(kanal)) await K($"REMOVE {kanal}-{OnizlemeCpuCikis}");
    }
    /// <summary>
    /// Adds a full-resolution 10 fps consumer and records the channel, so it is removed only once.
    /// </summary>
    private async Task CpuOnizlemeEkleAsync(int k)
    {
        var (gen, yuk) = Motor.Cozunurluk;
        string ad = k == 2 ? OnizlemeAdiPvw : OnizlemeAdiPgm;
        await K($"ADD {k}-{OnizlemeCpuCikis} SELVABEX_PREVIEW {ad} WIDTH {gen} HEIGHT {yuk} FPS 10");
        _cpuOnizlemeEkli.Add(k);
    }
    /// <summary>
    /// A one-way switch: consumers are turned off and on again, so they are re-added without the
    /// GPU option.
    /// </summary>
    public async Task GpuOnizlemeyiKapatAsync()
    {
        if (_gpuOnizlemeKapali) return;
        _gpuOnizlemeKapali = true;
        if (!_onizlemelerAcik) return;
        await OnizlemeTuketicileriAsync(false);
        await OnizlemeTuketicileriAsync(true);
    }
    /// <summary>
    /// Does nothing when the state already matches or there is no connection. Turning off removes
    /// the consumers on channels 1–3 and any CPU previews.
    /// </summary>
    public async Task OnizlemeTuketicileriAsync(bool ac)
    {
        if (ac == _onizlemelerAcik || Amcp is null) return;
        _onizlemelerAcik = ac;
        if (!ac)
        {
            foreach (int k in new[] { 1, 2, 3 }) await K($"REMOVE {k}-{OnizlemeCikis}");
            foreach (int k in new[] { 1, 2 })
                if (_cpuOnizlemeEkli.Remove(k)) await K($"REMOVE {k}-{OnizlemeCpuCikis}");
            return;
        }
        int atla = Math.Clamp(Ayarlar.OnizlemeAtla, 0, 4);
        // The skip value, clamped to 0–4, divides the frame rate with a floor of 5. For example,
        // 50 fps with skip 2 gives round(16.67) = 17, and 25 fps with skip 4 gives 5. A skip of 0
        // adds no FPS argument.
        string onFps = atla > 0 ? $" FPS {Math.Max(5, (int)Math.Round(Motor.KareHizi / (1 + atla)))}" : "";
        var (gen, yuk) = Motor.Cozunurluk;
        if (GpuOnizlemeEtkin)
        {
            await K($"ADD 1-{OnizlemeCikis} SELVABEX_PREVIEW {OnizlemeAdiPgm} GPU 1{onFps}");
            await K($"ADD 2-{OnizlemeCikis} SELVABEX_PREVIEW {OnizlemeAdiPvw} GPU 1{onFps}");
            foreach (int k in new[] { 1, 2 })
                if (_cpuOnizlemeIstek.TryGetValue(k, out int sayi) && sayi > 0) await CpuOnizlemeEkleAsync(k);
        }
        else
        {
            await K($"ADD 1-{OnizlemeCikis} SELVABEX_PREVIEW {OnizlemeAdiPgm} WIDTH {gen} HEIGHT {yuk}{onFps}");
            await K($"ADD 2-{OnizlemeCikis} SELVABEX_PREVIEW {OnizlemeAdiPvw} WIDTH {gen} HEIGHT {yuk}{onFps}");
        }
        // The source preview on channel 3 is fixed at 1280x720, 25 fps.
        await K($"ADD 3-{OnizlemeCikis} SELVABEX_PREVIEW {OnizlemeAdiSrc} {(GpuOnizlemeEtkin ? "GPU 1 " : "")}WIDTH 1280 HEIGHT 720 FPS 25");
    }
    public async Task BaslatAsync()
    {
        await Motor.BaslatAsync();
        var amcp = new AmcpIstemci(Motor.AmcpPort);
        var bekleme = Stopwatch.StartNew();
        // Waits up to 120 seconds, giving up early if the server process stops.
        await amcp.BaglanAsync(TimeSpan.FromSeconds(120), () => !Motor.Calisiyor);
        Amcp = amcp;
        if (bekleme.Elapsed.TotalSeconds >= 20) Gunluk.Yaz($"selvabex Engine geç açıldı ({bekleme.Elapsed.TotalSeconds:0} sn)");
        // Logs every rejected command with the first line of its reply.
        Amcp.KomutGonderildi += (k, c) =>
        {
            if (!CynoBex.Core.Engine.Amcp.Basarili(c)) Gunluk.Yaz("AMCP RED " + k + " → " + c.Split('\n')[0]);
        };
        Osc = new OscDinleyici(Motor.OscPort);
        var (gen, yuk) = Motor.Cozunurluk;
        Kodlayici.KanalCozunurluk = $"{gen}x{yuk}";
        Kodlayici.KanalFps = (int)Math.Round(Motor.KareHizi);
        // Progressive when the format has digits, "p" and a digit, as in "1080p25".
        Kodlayici.KanalIlerlemeli = Regex.IsMatch(Motor.VideoBicimi, @"\d+p\d");
        await OnizlemeTuketicileriAsync(true);
        // Mutes layers 10 and 11 and the eight overlay layers on channel 1.
        foreach (int katman in new[] { 10, 11 }.Concat(Enumerable.Range(KatmanOverlayTaban + 1, 8)))
            await K($"MIXER 1-{katman} VOLUME 0");
        await SesleriUygulaAsync(null);
        await BusAygitlariniUygulaAsync();
        await SesCikisAygitlariUygulaAsync();
        await KulaklikYenileAsync(true);
        // MotorHazir is set and polling starts only after all setup commands have run.
        Durum.MotorHazir = true;
        _yoklama.Start();
        VeriKaynaklariBaslat();
    }
    /// <summary>
    /// Passes SesAynala every command, even while disconnected. When there is no connection, it
    /// returns a completed "500" reply.
    /// </summary>
    private Task<string> K(string komut)
    {
        var sonuc = Amcp?.GonderAsync(komut, 8000) ?? Task.FromResult("500");
        SesAynala(komut);
        return sonuc;
    }
    /// <summary>
    /// Returns true when Amcp.Basarili accepts the reply. Otherwise it raises Hata with the label
    /// (or the command) and the first line of the reply.
    /// </summary>
    private async Task<bool> KB(string komut, string? hataMetni = null)
    {
        var yanit = await K(komut);
        if (CynoBex.Core.Engine.Amcp.Basarili(yanit)) return true;
        Hata?.Invoke((hataMetni ?? komut) + " → " + yanit.Split('\n')[0]);
        return false;
    }
    /// <summary>
    /// Converts milliseconds to frames, never below 0. 500 ms at 25 fps is 12.5, which Math.Round's
    /// default to-even rounding turns into 12.
    /// </summary>
    private int Kare(int ms) => Math.Max(0, (int)Math.Round(ms / 1000d * Motor.KareHizi));
    /// <summary>
    /// Resolves the trimmed text after DinamikCoz: 0 is preview, -1 is program, any other integer
    /// matches Numara, and a GUID matches Anahtar. Otherwise it matches the title, exactly first
    /// and then ignoring case. Blank text gives null.
    /// </summary>
    public Girdi? Bul(string deger)
    {
        if (string.IsNullOrWhiteSpace(deger)) return null;
        deger = DinamikCoz(deger.Trim());
        if (string.IsNullOrWhiteSpace(deger)) return null;
        if (int.TryParse(deger, out int n))
        {
            if (n == 0) return Durum.Onizleme;
            if (n == -1) return Durum.Program;
            return Girdiler.FirstOrDefault(g => g.Numara == n);
        }
        if (Guid.TryParse(deger, out var anahtar)) return Girdiler.FirstOrDefault(g => g.Anahtar == anahtar);
        return Girdiler.FirstOrDefault(g => string.Equals(g.Baslik, deger, StringComparison.Ordinal))
            ?? Girdiler.FirstOrDefault(g => string.Equals(g.Baslik, deger, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Returns the lowest positive slot not in use, where slot = Katman - 100. For example, layers
    /// 101, 102 and 104 give slot 3.
    /// </summary>
    private int BosYuva()
    {
        var dolu = Girdiler.Select(g => g.Katman - 100).ToHashSet();
        int yuva = 1;
        while (dolu.Contains(yuva)) yuva++;
        return yuva;
    }
    private readonly Dictionary<Guid, (int Kanal, int AcmaSayisi, string Ad)> _girdiOnizleme = [];
    private readonly Dictionary<Girdi, (double X, double Y, double Z)> _sanalPtz = [];
    private readonly Dictionary<string, System.IO.Ports.SerialPort> _tallyPortlari = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, int> _sonArduinoTally = [];
    private readonly Dictionary<string, string> _tallyHata = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _tallyYenidenDene = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, CancellationTokenSource> _cssPlani = [];
    private DateTime _sesDusukBas = DateTime.MinValue, _ftbBas = DateTime.MinValue, _perfDusukBas = DateTime.MinValue;
    private readonly Dictionary<string, DateTime> _sonUyari = [];
}
