/*
 * Keeps the mixer state in step with the playout engine and builds each input's composite picture
 * and bus sends. Yokla runs on the polling timer. It reads playback position, pause state and
 * audio levels over OSC, raises completion triggers, decays the VU meters and starts background
 * watchdogs on a counter. KatmanlariUygulaAsync assigns a free composite channel (15–24) when an
 * input needs key masks, cropped effects or picture layers, and fills its AMCP layers. The API
 * methods change layer, bus and channel settings and then reapply them. Several dictionaries
 * remember what was last sent per AMCP layer, so unchanged commands are not sent again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CynoBex.Core.Engine;

namespace CynoBex.Core.Mixer;

public sealed partial class MixerMotoru : IDisposable
{
    /// <summary>
    /// Polls once per timer tick. Returns at once while no OSC client exists, so meters and
    /// watchdogs also pause until OSC is available.
    /// </summary>
    private void Yokla()
    {
        if (Osc == null) return;

        foreach (Girdi g in Girdiler)
        {
            // Photos and non-playable inputs have no timeline, so their position, pause and
            // completion state is left untouched.
            if (!g.OynatilabilirVideo || g.Tur == GirdiTuru.Photos) continue;

            (string zaman, string duraklatildi, string _) = OscAdresleri(g.Katman);
            // The previous position is kept so SurekliTetikler can compare it with the new one.
            double eski = g.KonumMs;
            if (Osc.Sayilar(zaman) is { Length: >= 2 } t)
            {
                // Hız 1 değilse konum, hız başlangıcından bu yana geçen süre hızla ölçeklenerek alınır.
                g.KonumMs = Math.Abs(g.Hiz - 1) > 0.001
                    ? g.HizBaslangicMs + (t[0] * 1000 - g.HizBaslangicMs) * g.Hiz
                    : t[0] * 1000;
                // A duration of zero or less is ignored, so a missing length never overwrites a
                // known one.
                if (t[1] > 0) g.SureMs = t[1] * 1000;
            }

            // The OSC value is a paused flag, so playing is its negation; a missing or non-bool
            // value leaves Oynuyor as it was.
            if (Osc.Ilk(duraklatildi) is bool duraklat) g.Oynuyor = !duraklat;   // true = duraklamış

            // Bitiş, sürenin son 2 karesine girildiğinde sayılır.
            bool bitti = !g.Dongu && g.SureMs > 0 && g.KonumMs >= g.SureMs - 2000.0 / Motor.KareHizi;

            // The trigger fires only on the false→true transition of the flag. Example: at 25 fps
            // the window starts 80 ms before the end, and later polls inside it do not fire again.
            if (bitti && !g.Bitti) Tetikle(g, "OnCompletion");

            // Her zaman güncelle: konum geri sarılınca bayrak da söner.
            g.Bitti = bitti;
            // Worked example for the speed branch above: HizBaslangicMs 10000, OSC time 14 s, Hiz
            // 2 gives 10000 + (14000 − 10000) × 2 = 18000 ms.
            SurekliTetikler(g, eski);
        }

        // Taze with 400 is applied to every meter read, so missing data drops the target level to
        // 0 and the meter then falls through Dusur instead of freezing.
        double[]? master = Osc.Taze(MasterSesAdresi, 400);
        Durum.MasterSeviyeSol = Dusur(Durum.MasterSeviyeSol, master is { Length: >= 2 } ? DbdenGenlik(master[0]) : 0);
        Durum.MasterSeviyeSag = Dusur(Durum.MasterSeviyeSag, master is { Length: >= 2 } ? DbdenGenlik(master[1]) : 0);
        // The record meters mirror the master meters only while recording; otherwise they read 0.
        Durum.KayitSeviyeSol = Durum.Kayit ? Durum.MasterSeviyeSol : 0;
        Durum.KayitSeviyeSag = Durum.Kayit ? Durum.MasterSeviyeSag : 0;

        foreach (Girdi g in Girdiler)
        {
            // Each input's meter is scaled to what the mix actually hears: fader (unless the meter
            // is set pre-fader), input gain in dB, balance and per-channel faders.
            double[]? seviye = Osc.Taze(OscAdresleri(g.Katman).SesSeviyesi, 400);
            double kazanc = (Ayarlar.MetreFaderOncesi ? 1.0 : FaderGenligi(g.Ses)) * Math.Pow(10, g.KazancDb / 20);
            // Denge metreye de yansır: −1 yalnız sol, +1 yalnız sağ.
            double dengeD = Math.Clamp(g.Denge, -1, 1);
            // Example: balance 0.5 gives left ×0.5 and right ×1; balance −1 gives left ×1 and
            // right ×0.
            double solCarpan = dengeD > 0 ? 1 - dengeD : 1.0, sagCarpan = dengeD < 0 ? 1 + dengeD : 1.0;
            // Kanal faderleri de metreye yansır.
            if (g.KanalSes.Count > 0)
            {
                solCarpan *= KanalGenligi(g, 1);
                sagCarpan *= KanalGenligi(g, 2);
            }
            g.SeviyeSol = Dusur(g.SeviyeSol, seviye is { Length: >= 2 } ? DbdenGenlik(seviye[0]) * kazanc * solCarpan : 0);
            g.SeviyeSag = Dusur(g.SeviyeSag, seviye is { Length: >= 2 } ? DbdenGenlik(seviye[1]) * kazanc * sagCarpan : 0);

            // Ön dinleme VU'su yalnız kazancı uygular: denge/faderlerden bağımsız.
            if (g.OnSeviyeIzleyen > 0)
            {
                double onKazanc = Math.Pow(10, g.KazancDb / 20);
                g.OnSeviyeSol = Dusur(g.OnSeviyeSol, seviye is { Length: >= 2 } ? DbdenGenlik(seviye[0]) * onKazanc : 0);
                g.OnSeviyeSag = Dusur(g.OnSeviyeSag, seviye is { Length: >= 2 } ? DbdenGenlik(seviye[1]) * onKazanc : 0);
            }
        }

        // Disabled buses are zeroed immediately rather than decayed.
        foreach (BusDurumu b in Buslar)
        {
            if (!BusEtkin(b.Harf)) { b.SeviyeSol = b.SeviyeSag = 0; continue; }
            // A bus with no registered address falls back to the volume address of its engine
            // channel.
            double[]? busSeviye = Osc.Taze(BusSesAdresleri.TryGetValue(b.Harf, out string? adres) ? adres
                : $"/channel/{MotorSunucusu.BusKanali(b.Harf)}/mixer/audio/volume", 400);
            b.SeviyeSol = Dusur(b.SeviyeSol, busSeviye is { Length: >= 2 } ? DbdenGenlik(busSeviye[0]) : 0);
            b.SeviyeSag = Dusur(b.SeviyeSag, busSeviye is { Length: >= 2 } ? DbdenGenlik(busSeviye[1]) : 0);
        }

        Durum.KayitSuresi = Durum.KayitBaslangic is { } kb ? DateTime.Now - kb : TimeSpan.Zero;
        Durum.MotorCalisiyor = Motor.Calisiyor;

        // The counter splits watchdog work across ticks. Outputs are checked every 50th tick and
        // SRT every 20th tick. Speech is checked on ticks 25, 75, 125…, offset from the output
        // check so both never start on the same tick. These calls are not awaited.
        if (++_bekciSayac % 50 == 0) CikisBekcisiAsync();
        if (_bekciSayac % 20 == 0) SrtBekcisiAsync();
        if (_bekciSayac % 50 == 25) KonusmaBekcisiAsync();
        ArduinoTallyYokla();
        ListeYokla();
        SayacYokla();
    }

    /// <summary>
    /// Meter ballistics: a rise is taken at once, and a fall is limited to a quarter of the old
    /// value per poll. Example: old 0.8, new 0.1 gives max(0.1, 0.2) = 0.2. Once a quarter of the
    /// old value is below 1e-5, the new value is taken directly so the meter reaches zero.
    /// </summary>
    private static double Dusur(double eski, double yeni) =>
        yeni >= eski || eski * 0.25 < 1e-5 ? yeni : Math.Max(yeni, eski * 0.25);

    /// <summary>
    /// Converts an engine level reading to linear amplitude. NaN gives 0. Values above 1.5 are read
    /// as an integer scale, so 1073741823 gives about 0.5. Values of zero or more up to 1.5 pass
    /// through as linear. Negative values are dB: −20 gives 0.1, and −90 or lower gives 0.
    /// </summary>
    private static double DbdenGenlik(double d)
    {
        if (double.IsNaN(d)) return 0;
        if (d > 1.5) return Math.Min(1, d / int.MaxValue);   // tamsayı ölçek (0–2147483647)
        return d >= 0 ? d : (d <= -90 ? 0 : Math.Pow(10, d / 20));
    }

    /// <summary>
    /// Writes the state to settings and saves unconditionally; unlike the method below, exceptions
    /// reach the caller.
    /// </summary>
    public void AyarlariKaydet()
    {
        DurumuAyarlaraYaz();
        Ayarlar.Kaydet();
    }

    /// <summary>
    /// Durumu ayarlara yazar ve ayarlar değiştiyse kaydeder; hata günlüğe düşer.
    /// </summary>
    public void AyarlariDegistiyseKaydet()
    {
        try
        {
            DurumuAyarlaraYaz();
            Ayarlar.DegistiyseKaydet();
        }
        catch (Exception ex) { Gunluk.Yaz("Ayarlar yazılamadı: " + ex.Message); }
    }

    /// <summary>
    /// Stops the polling timer first, then shuts down speech and data sources before disposing the
    /// OSC and AMCP clients (either may be null) and the engine.
    /// </summary>
    public void Dispose()
    {
        _yoklama.Stop();
        KonusmaKapanis();
        TumVeriKaynaklariniDurdur();
        Osc?.Dispose();
        Amcp?.Dispose();
        Motor.Dispose();
    }

    /// <summary>
    /// Girdinin route adresi: kompozit kanalı varsa o kanal, yoksa 3. kanaldaki katmanı.
    /// </summary>
    public string Rota(Girdi g) => g.KompozitKanal > 0
        ? $"route://{g.KompozitKanal}"
        : $"route://3-{g.Katman}";

    /// <summary>
    /// Returns the first channel from 15 to 24 that no input uses as its composite or mix channel,
    /// or 0 when all ten are taken. The 0 values of inputs without a composite also enter the set,
    /// which does not affect the 15–24 search.
    /// </summary>
    private int BosKompozitKanal()
    {
        HashSet<int> kullanilan = Girdiler.Select(x => x.KompozitKanal).Concat(Girdiler.Select(x => x.MixKanal)).ToHashSet();
        for (int k = 15; k < 25; k++)
            if (!kullanilan.Contains(k)) return k;
        return 0;
    }

    /// <summary>Bir kompozitin i'inci içerik katmanı.</summary>
    public static int IcerikKatmani(int i) => 22 + 3 * i;

    /// <summary>
    /// Kompozit kanal yalnız katman, key kaynağı ya da kırpılı/maske efekti varsa gerekir.
    /// </summary>
    private bool KompozitGerekli(Girdi g)
    {
        // Any slot pointing to an input counts, even when that slot is switched off.
        if (g.Katmanlar.Any(k => k.Girdi != Guid.Empty)) return true;
        if (g.Gorunum.KeyFillGirdi != Guid.Empty) return true;
        // An AlphaMask effect only counts when its file exists on disk; a missing file behaves as
        // if the effect were off.
        return g.EfektYuvalari.Any(y => y.Acik && (y.Kirpili || (y.NormalAd == "AlphaMask" && File.Exists(y.Dosya))));
    }

    /// <summary>
    /// Aynı içerik o katmanda zaten oynuyorsa PLAY yeniden gönderilmez.
    /// </summary>
    private async Task KompozitOynatAsync(string L, string kaynak)
    {
        // _kompozitIcerik maps an AMCP layer address such as "15-2" to the source last played
        // there.
        if (_kompozitIcerik.TryGetValue(L, out string? eski) && eski == kaynak) return;
        _kompozitIcerik[L] = kaynak;
        await K($"PLAY {L} {kaynak}");
    }

    private async Task KompozitTemizleAsync(string L)
    {
        // Only layers recorded in _kompozitIcerik are cleared, so layers that never played send no
        // commands. The keyer is reset before CLEAR so a later reuse of the layer doesn't stay in
        // key mode.
        if (!_kompozitIcerik.Remove(L)) return;
        await K($"MIXER {L} KEYER 0");
        await K($"CLEAR {L}");
    }

    /// <summary>
    /// Composite channel layout: 1 is the key mask, 2 is the input itself, 3–9 are cropped effect
    /// copies, and from 20 up come the picture layers in groups of three.
    /// </summary>
    public async Task KatmanlariUygulaAsync(Girdi g)
    {
        int eski = g.KompozitKanal;

        EfektYuvasi? keyEfekt() => g.EfektYuvalari.FirstOrDefault(y => y.Acik && y.NormalAd == "AlphaMask" && File.Exists(y.Dosya));

        if (!KompozitGerekli(g))
        {
            if (eski == 0) return;                          // önce de kompozit yoktu
            g.KompozitKanal = 0;
            await GorunduguYerleriYenileAsync(g);           // tüketiciler katmanın kendi route'una taşınır
            await K($"CLEAR {eski}");
            // Cache entries for the freed channel are dropped so a later owner of the channel does
            // not skip PLAY for matching sources.
            foreach (string k in _kompozitIcerik.Keys.Where(a => a.StartsWith(eski + "-")).ToList()) _kompozitIcerik.Remove(k);
            return;
        }

        if (eski == 0)
        {
            int k = BosKompozitKanal();
            // With all ten composite channels in use, an error is raised and no composite is
            // built.
            if (k == 0) { Hata?.Invoke(Dil.T("m_layers_dolu")); return; }
            g.KompozitKanal = k;
            // Stale cache entries from an earlier owner of this channel are dropped so every layer
            // is played fresh.
            foreach (string a in _kompozitIcerik.Keys.Where(x => x.StartsWith(k + "-")).ToList()) _kompozitIcerik.Remove(a);
            if (!_kompozitTuketici.Contains(k))
            {
                // küçük önizleme tüketicisi kanal başına bir kez eklenir
                await K($"ADD {k}-{OnizlemeCikis} SELVABEX_PREVIEW mx{Motor.AmcpPort}-k{k} {(GpuOnizlemeEtkin ? "GPU 1 " : "")}WIDTH 320 HEIGHT 180 FPS 5");
                _kompozitTuketici.Add(k);
            }
        }
        int kanal = g.KompozitKanal;
        string kendiRotasi = $"route://3-{g.Katman}";
        EfektYuvasi? maskeEfekti = keyEfekt();
        Girdi? keyGirdisi = g.Gorunum.KeyFillGirdi == Guid.Empty ? null
            : Girdiler.FirstOrDefault(x => x.Anahtar == g.Gorunum.KeyFillGirdi && !ReferenceEquals(x, g));
        // An AlphaMask file takes priority over a key-fill input. A key-fill input that is the
        // input itself or cannot be found gives no key source.
        string? keyKaynagi = maskeEfekti != null ? Engine.Amcp.Yol(maskeEfekti.Dosya) : keyGirdisi != null ? $"route://3-{keyGirdisi.Katman}" : null;
        // key maskesi 1. katmanda, girdinin kendisi 2. katmanda
        if (keyKaynagi != null)
        {
            await KompozitOynatAsync($"{kanal}-1", keyKaynagi);
            await K($"MIXER {kanal}-1 KEYER 1");
        }
        else await KompozitTemizleAsync($"{kanal}-1");
        await KompozitOynatAsync($"{kanal}-2", kendiRotasi);

        // en çok 7 açık kırpılı efekt, her biri kendi katmanında girdinin bir kopyasına uygulanır
        var kirpili = g.EfektYuvalari.Where(y => y.Acik && y.Kirpili && y.NormalAd != "AlphaMask").Take(7).ToList();
        // All seven slots are visited every time, so slots beyond the current effect count are
        // cleared when effects are removed.
        for (int i = 0; i < 7; i++)
        {
            string L = $"{kanal}-{3 + i}";
            if (i >= kirpili.Count) await KompozitTemizleAsync(L);
            else
            {
                var y = kirpili[i];
                await K($"MIXER {L} CROP {S(y.KirpX1)} {S(y.KirpY1)} {S(y.KirpX2)} {S(y.KirpY2)}");
                await K($"MIXER {L} EFFECTS {string.Join(" ", EfektDizisi(null, new[] { y }).Select(S))} 0 linear");
                // A LUT is only used for an open LUT effect whose file exists; otherwise NONE
                // resets any earlier LUT on that layer.
                string lut = y.NormalAd == "LUT" && File.Exists(y.Dosya) ? LutUretici.KarisimDosyasi(y.Dosya, y.Guc) : "";
                await K($"MIXER {L} LUT {(lut.Length == 0 ? "NONE" : Engine.Amcp.Yol(lut))}");
                await KompozitOynatAsync(L, kendiRotasi);
            }
        }

        // her katman üç AMCP katmanı kullanır: kenarlık, köşe maskesi, içerik
        for (int i = 0; i < g.Katmanlar.Count; i++)
        {
            GirdiKatmani kat = g.Katmanlar[i];
            string kenarKatmani = $"{kanal}-{20 + 3 * i}";
            string koseKatmani = $"{kanal}-{21 + 3 * i}";
            string icerikKatmani = $"{kanal}-{IcerikKatmani(i)}";
            Girdi? alt = kat.Girdi == Guid.Empty ? null : Girdiler.FirstOrDefault(x => x.Anahtar == kat.Girdi);
            // Empty, closed or self-referencing slots have their three layers cleared, which stops
            // an input from compositing into itself.
            if (alt == null || !kat.Acik || ReferenceEquals(alt, g))
            {
                await KompozitTemizleAsync(kenarKatmani);
                await KompozitTemizleAsync(koseKatmani);
                await KompozitTemizleAsync(icerikKatmani);
                continue;
            }
            Gorunum o = kat.Gorunum;
            Rect d = o.Dikdortgen();
            // The visible area is the layer's rectangle narrowed by its crop fractions. Example:
            // rectangle width 0.5 with crop 0.2–0.8 gives width 0.3, starting 0.1 to the right.
            Rect gorunenAlan = new(d.X + d.Width * (o.KirpAcik ? o.KirpX1 : 0), d.Y + d.Height * (o.KirpAcik ? o.KirpY1 : 0),
                d.Width * (o.KirpAcik ? o.KirpX2 - o.KirpX1 : 1), d.Height * (o.KirpAcik ? o.KirpY2 - o.KirpY1 : 1));
            if (o.Kenarlik && o.KenarlikKalinlik > 0)
            {
                string maske = MaskeUretici.Dikdortgen(gorunenAlan, o.KenarlikYaricap, o.KenarlikKalinlik, o.KenarlikRengi);
                await KompozitOynatAsync(kenarKatmani, Engine.Amcp.Yol(maske));
            }
            else await KompozitTemizleAsync(kenarKatmani);
            if (o.KenarlikYaricap > 0)
            {
                // köşe yuvarlatma: aynı dikdörtgen beyaz şekil maskesi olarak kullanılır
                string maske = MaskeUretici.Dikdortgen(gorunenAlan, o.KenarlikYaricap, 0, "#FFFFFF");
                await KompozitOynatAsync(koseKatmani, Engine.Amcp.Yol(maske));
                await K($"MIXER {koseKatmani} KEYER 1");
            }
            else await KompozitTemizleAsync(koseKatmani);
            await K($"MIXER {icerikKatmani} FILL {S(d.X)} {S(d.Y)} {S(d.Width)} {S(d.Height)}");
            // yeniden kurulumda önceki kırpma ve döndürme sızmasın — varsayılan aynı yazılır
            await K(o.KirpAcik
                ? $"MIXER {icerikKatmani} CROP {S(o.KirpX1)} {S(o.KirpY1)} {S(o.KirpX2)} {S(o.KirpY2)}"
                : $"MIXER {icerikKatmani} CROP 0 0 1 1");
            await K($"MIXER {icerikKatmani} ROTATION {S(o.Dondurme)}");
            var perspektif = o.Perspektif();
            // "0 0 1 0 1 1 0 1" is the unit square's corners, which resets any earlier perspective
            // when none is set.
            await K($"MIXER {icerikKatmani} PERSPECTIVE {(perspektif == null ? "0 0 1 0 1 1 0 1" : string.Join(" ", perspektif.Select(S)))}");
            await RenkUygulaAsync(icerikKatmani, alt, false);
            await KompozitOynatAsync(icerikKatmani, $"route://3-{alt.Katman}");
        }

        // Consumers are moved to the composite only when the channel was newly assigned; with an
        // existing channel their route is already right.
        if (eski == 0) await GorunduguYerleriYenileAsync(g);
    }

    /// <summary>
    /// Reloads every place the input is shown so each uses Rota's current route. The program's
    /// channel 1 is skipped while an animation runs. Other places are preview channel 2, overlay
    /// layers on both channels, outputs whose source is this input, and the multiview when built.
    /// </summary>
    private async Task GorunduguYerleriYenileAsync(Girdi g)
    {
        if (ReferenceEquals(Durum.Program, g) && !_animasyonVar) await RouteYukleAsync(1, 10, g, "");
        if (ReferenceEquals(Durum.Onizleme, g)) await RouteYukleAsync(2, 10, g, "");
        foreach (OverlayKanali o in Overlayler)
        {
            if (ReferenceEquals(o.Girdi, g)) await RouteYukleAsync(1, KatmanOverlayTaban + o.Numara, g, "");
            if (ReferenceEquals(o.OnizlemeGirdi, g)) await RouteYukleAsync(2, KatmanOverlayTaban + o.Numara, g, "");
        }
        foreach (CikisDurumu d in Cikislar.Where(c => c.Kaynak == "Input:" + g.Anahtar))
            await K($"PLAY {MotorSunucusu.CikisKanali(d.Numara)}-10 {Rota(g)}");
        if (_multiViewKuruldu) await MultiViewKurAsync(true);
        await GirdiOnizlemeYenileAsync(g);
    }

    /// <summary>"1,C" biçiminde katman numarası ve girdi (API/OSC).</summary>
    public async Task<string?> KatmanGirdisiAsync(Girdi g, string deger)
    {
        // Example: "1,C" sets slot 1 (index 0) to the input found for "C". An unknown input
        // empties the slot but still marks it open and returns null. Only a bad format or an index
        // outside 1–10 returns "Invalid".
        string[] p = (deger ?? "").Split(',', 2);
        if (p.Length < 2 || !int.TryParse(p[0], out int i) || i is < 1 or > 10) return "Invalid";
        Girdi? alt = Bul(p[1]);
        g.Katmanlar[i - 1].Girdi = alt?.Anahtar ?? Guid.Empty;
        g.Katmanlar[i - 1].Acik = true;
        await KatmanlariUygulaAsync(g);
        return null;
    }

    public async Task KatmanAcKapatAsync(Girdi g, int i, bool? ac)
    {
        if (i is < 1 or > 10) return;
        GirdiKatmani k = g.Katmanlar[i - 1];
        // A null ac toggles the slot.
        k.Acik = ac ?? !k.Acik;
        await KatmanlariUygulaAsync(g);
    }

    public async Task KatmanTasiAsync(Girdi g, int kaynak, int hedef)
    {
        if (kaynak is < 1 or > 10 || hedef is < 1 or > 10) return;
        (g.Katmanlar[kaynak - 1], g.Katmanlar[hedef - 1]) = (g.Katmanlar[hedef - 1], g.Katmanlar[kaynak - 1]);
        await KatmanlariUygulaAsync(g);
    }

    /// <summary>Bir katmanın konum/zoom/kırpma alanı; animasyon süresi verilirse FILL'e easeinoutsine geçişle.</summary>
    public async Task<string?> KatmanKonumuAsync(Girdi g, int i, string alan, string deger, int animasyonMs = 0)
    {
        // Position fields are in 1920×1080 pixels and are stored normalised. Example: x = 960
        // gives 0.5. A value that doesn't parse becomes 0. Rectangle and crop need exactly four
        // comma-separated numbers.
        if (i is < 1 or > 10) return "Invalid";
        Gorunum o = g.Katmanlar[i - 1].Gorunum;
        double sayi = double.TryParse(deger, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
        double genislik = 1920, yukseklik = 1080;
        Rect simdiki = o.Dikdortgen();
        void Dikdortgen(double x, double y, double w, double h) => o.DikdortgenAyarla(new Rect(x / genislik, y / yukseklik, w / genislik, h / yukseklik));
        switch (alan.ToLowerInvariant())
        {
            case "zoom": o.Zoom = sayi; break;
            case "panx": o.PanX = sayi; break;
            case "pany": o.PanY = sayi; break;
            case "x": Dikdortgen(sayi, simdiki.Y * yukseklik, simdiki.Width * genislik, simdiki.Height * yukseklik); break;
            case "y": Dikdortgen(simdiki.X * genislik, sayi, simdiki.Width * genislik, simdiki.Height * yukseklik); break;
            case "width": Dikdortgen(simdiki.X * genislik, simdiki.Y * yukseklik, sayi, simdiki.Height * yukseklik); break;
            case "height": Dikdortgen(simdiki.X * genislik, simdiki.Y * yukseklik, simdiki.Width * genislik, sayi); break;
            case "rectangle":
                double[] d = (deger ?? "").Split(',').Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : double.NaN).ToArray();
                if (d.Length != 4 || d.Any(double.IsNaN)) return "Invalid";
                Dikdortgen(d[0], d[1], d[2], d[3]); break;
            case "cropx1": o.KirpX1 = sayi; break;
            case "cropx2": o.KirpX2 = sayi; break;
            case "cropy1": o.KirpY1 = sayi; break;
            case "cropy2": o.KirpY2 = sayi; break;
            case "crop":
                double[] c = (deger ?? "").Split(',').Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : double.NaN).ToArray();
                if (c.Length != 4 || c.Any(double.IsNaN)) return "Invalid";
                o.KirpX1 = c[0]; o.KirpY1 = c[1]; o.KirpX2 = c[2]; o.KirpY2 = c[3]; break;
            default: return "No suitable Function could be found.";
        }
        // With an animation and an existing composite, only the content layer's FILL is sent with
        // a Kare-converted duration and easing; without them the whole composite is rebuilt.
        if (animasyonMs > 0 && g.KompozitKanal > 0)
        {
            // kompozit varsa yalnız içerik katmanının FILL'i animasyonla güncellenir
            var d = o.Dikdortgen();
            await K($"MIXER {g.KompozitKanal}-{IcerikKatmani(i - 1)} FILL {S(d.X)} {S(d.Y)} {S(d.Width)} {S(d.Height)} {Kare(animasyonMs)} easeinoutsine");
        }
        else await KatmanlariUygulaAsync(g);
        return null;
    }

    /// <summary>Katman listesinin XML gövdesi.</summary>
    public string KatmanXml(Girdi g)
    {
        // Invariant culture and up to six decimals keep the XML independent of the machine's
        // locale.
        string F(double x) => x.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < g.Katmanlar.Count; i++)
        {
            var k = g.Katmanlar[i];
            if (k.Girdi == Guid.Empty) continue;   // boş slot yazılmaz
            sb.Append($"<overlay index=\"{i}\" key=\"{k.Girdi}\">");
            var o = k.Gorunum;
            // Position is written only for non-default views. Pan and zoom attributes appear only
            // when they differ from 0 and 1. The rectangle is given in whole pixels, so X 0.25
            // becomes x="480".
            if (!o.KonumVarsayilan)
            {
                var r = o.Dikdortgen();
                sb.Append($"<position{(o.PanX != 0 ? $" panX=\"{F(o.PanX)}\"" : "")}{(o.PanY != 0 ? $" panY=\"{F(o.PanY)}\"" : "")}{(o.ZoomX != 1 ? $" zoomX=\"{F(o.ZoomX)}\"" : "")}{(o.ZoomY != 1 ? $" zoomY=\"{F(o.ZoomY)}\"" : "")} x=\"{F(Math.Round(r.X * 1920))}\" y=\"{F(Math.Round(r.Y * 1080))}\" width=\"{F(Math.Round(r.Width * 1920))}\" height=\"{F(Math.Round(r.Height * 1080))}\" />");
            }
            sb.Append("</overlay>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The master bus M always counts as enabled; other letters must be in the enabled bus list.
    /// </summary>
    public bool BusEtkin(char h) => char.ToUpperInvariant(h) == 'M' || Ayarlar.EtkinBuslar.Contains(char.ToUpperInvariant(h));

    /// <summary>Girdinin bir bus'a gönderimini açar/kapatır.</summary>
    public async Task GirdiBusuAsync(Girdi g, string harf, bool? ac = null)
    {
        if (string.IsNullOrEmpty(harf)) return;
        char h = char.ToUpperInvariant(harf[0]);
        // Disabled buses and requests that wouldn't change anything return before any command is
        // sent.
        if (!BusEtkin(h)) return;
        bool acik = g.Buslar.Contains(h);
        bool yeni = ac ?? !acik;
        if (yeni == acik) return;
        HashSet<char> set = g.Buslar.ToHashSet();
        if (yeni) set.Add(h); else set.Remove(h);
        // The bus string is rebuilt in the fixed order MABCDEFG. Example: adding B to "M" gives
        // "MB"; letters outside that order are dropped.
        g.Buslar = new string("MABCDEFG".Where(set.Contains).ToArray());
        await SesleriUygulaAsync(g);
        // When the input has audio processing the engine can't handle directly, the engine-side
        // processing is reapplied after the send change.
        if (!g.SesIsleme.Bos && !SesIslemeDestekli(g)) await MotorSesIslemeAsync(g);
    }

    /// <summary>
    /// Girdinin etkin bus'lara gönderimini uygular.
    /// </summary>
    private async Task BusSesleriAsync(Girdi g)
    {
        // Only enabled bus letters are visited. A send that is switched off is cleared, and its
        // layer is removed from _busKatmanlari so that switching it on again plays the route anew.
        string etkin = Ayarlar.EtkinBuslar;
        for (int b = 0; b < etkin.Length; b++)
        {
            char h = etkin[b];
            int ba = MotorSunucusu.BusKanali(h);
            string B = $"{ba}-{SesKatmani(g)}";
            if (!g.Buslar.Contains(h)) { await K($"CLEAR {B}"); _busKatmanlari.Remove(B); }
            else
            {
                // Zero size hides the bus layer's picture; the layer is used for its audio.
                await K($"MIXER {B} FILL 0 0 0 0");
                // The send volume is the input's amplitude times the bus send factor. Example:
                // amplitude 0.8 and send 0.5 give 0.4.
                await K($"MIXER {B} VOLUME {S(Genlik(g, false) * BusGonderim(g, h))}");
                await DengeUygulaAsync(g, B);
                if (!_busKatmanlari.Contains(B))
                {
                    await K($"PLAY {B} route://3-{g.Katman}");
                    _busKatmanlari.Add(B);
                }
            }
        }
    }

    /// <summary>Dengeyi yalnız değiştiyse gönderir, ardından kanal seslerini uygular.</summary>
    private async Task DengeUygulaAsync(Girdi g, string L)
    {
        double d = Math.Clamp(g.Denge, -1, 1);
        // Balance is sent only when it differs from the last value sent to this layer. On first
        // use it is sent only if it is not centre, so a fresh layer at 0 sends nothing.
        if (_dengeUygulanan.TryGetValue(L, out double eski) ? Math.Abs(eski - d) >= 1e-6 : Math.Abs(d) >= 1e-6)
        {
            await K($"MIXER {L} BALANCE {S(d)}");
            _dengeUygulanan[L] = d;
        }
        await KanalUygulaAsync(g, L);
    }

    /// <summary>Kanal c'nin fader, solo ve kazanç çarpımı (0–10).</summary>
    public static double KanalGenligi(Girdi g, int c)
    {
        // Multiplies the fader of channel c, and for channels 1 and 2 also the solo fader and the
        // dB gain. The result is clamped to 0–10; 24 dB alone (≈15.85) therefore becomes 10.
        double v = 1;
        if (g.KanalSes.TryGetValue("KM" + c, out double m)) v *= FaderGenligi((int)Math.Round(m));
        if (c <= 2 && g.KanalSes.TryGetValue("S" + c, out double s)) v *= FaderGenligi((int)Math.Round(s));
        if (c <= 2 && g.KanalSes.TryGetValue("G" + c, out double gs)) v *= Math.Pow(10, Math.Clamp(gs, 0, 24) / 20);
        return Math.Clamp(v, 0, 10);
    }

    private async Task KanalUygulaAsync(Girdi g, string L)
    {
        // Channels 1–16 are cached per layer under "layer|channel". A channel is sent only when
        // its value has changed, or on first use when it isn't 1.
        for (int c = 1; c <= 16; c++)
        {
            double v = KanalGenligi(g, c);
            string a = L + "|" + c;
            if (!(_kanalUygulanan.TryGetValue(a, out double ek) ? Math.Abs(ek - v) >= 1e-6 : Math.Abs(v - 1) >= 1e-6))
                continue;
            await K($"MIXER {L} CHANNELVOLUME {c} {S(v)}");
            _kanalUygulanan[a] = v;
        }
    }

    // KM<n> = kanal faderi (0–100), S1/S2 = solo (0–100), G1/G2 = kazanç (dB, 0–24)
    public async Task KanalSesAsync(Girdi g, string anahtar, double deger)
    {
        // Keys starting with G are gains clamped to 0–24 dB; all other keys are clamped to 0–100.
        g.KanalSes[anahtar] = anahtar.StartsWith('G') ? Math.Clamp(deger, 0, 24) : Math.Clamp(deger, 0, 100);
        await SesleriUygulaAsync(g);
    }

    /// <summary>Bir bus gönderiminin faktörü (0–1); tanımsız = tam gönderim. Değer FADER basamağı ve eğrisi.</summary>
    public static double BusGonderim(Girdi g, char bus) =>
        g.BusMikser.TryGetValue(char.ToUpperInvariant(bus), out int d) ? FaderGenligi(d) : 1;

    /// <summary>Bus gönderim düzeyini ayarlar; 100 ve üstü tanımı kaldırır (tam gönderim).</summary>
    public async Task BusGonderimAsync(Girdi g, char bus, int duzey)
    {
        bus = char.ToUpperInvariant(bus);
        // Removing the entry at 100 or above makes BusGonderim return 1, the same as a full send.
        if (duzey >= 100) g.BusMikser.Remove(bus);
        else g.BusMikser[bus] = duzey;
        await SesleriUygulaAsync(g);
    }
}
