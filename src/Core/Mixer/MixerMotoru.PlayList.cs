/*
 * Grabs still frames from engine channels, runs the selected playlist and drives virtual PTZ and
 * data-source bindings for inputs. A snapshot briefly opens an input preview, has the engine write
 * a PNG into its media folder, then copies or re-encodes that file to the target path. Playlist
 * calls share _playListSira, _playListIptal and Durum.PlayList: each step cancels the pending
 * timer, picks the next index, transitions the input in, and schedules its own next call on the UI
 * context. Virtual PTZ keeps a per-input motion triple in _sanalPtz and starts a 40 ms
 * DispatcherTimer once any input is moving.
 */
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CynoBex.Core.Engine;
using WpfAnimation = System.Windows.Media.Animation;
using WpfApplication = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfStyle = System.Windows.Style;

namespace CynoBex.Core.Mixer;

public sealed partial class MixerMotoru : IDisposable
{
    public async Task<string?> GoruntuYakalaAsync(Girdi? g, string? dosya, CancellationToken iptal = default)
    {
        // With no file name, the base name comes from the local time to the second, so two
        // snapshots in the same second share a name.
        var ad = string.IsNullOrWhiteSpace(dosya) ? $"snapshot-{DateTime.Now:yyyyMMdd-HHmmss}" : Path.GetFileNameWithoutExtension(dosya);
        // Channel 1 is used when no input is given, and channel 2 when the input's preview could
        // not be opened.
        var kanal = 1;
        var onizlemeAcildi = false;

        // 1. Önizleme kanalını aç (yüklenene kadar bekle); açılırsa kare o kanaldan alınır.
        if (g is not null)
        {
            var yuklenen = await GirdiOnizlemeAcAsync(g);
            // Both the returned value and the preview dictionary entry must be present before the
            // preview channel is trusted.
            onizlemeAcildi = yuklenen is not null && _girdiOnizleme.ContainsKey(g.Anahtar);
            kanal = onizlemeAcildi ? _girdiOnizleme[g.Anahtar].Kanal : 2;
            if (onizlemeAcildi)
                await Task.Delay(200);
        }

        // 2. Motor, kanalın anlık karesini medya klasörüne PNG olarak yazar.
        await K($"ADD {kanal} IMAGE {Amcp.Tirnak(ad)}");
        // The preview is closed 1.5 s later on the UI context without being awaited;
        // onizlemeAcildi is only true when g is non-null.
        if (onizlemeAcildi)
            _ = Task.Delay(1500).ContinueWith(_ => GirdiOnizlemeKapatAsync(g!), TaskScheduler.FromCurrentSynchronizationContext());

        // This is where the engine is expected to drop the captured frame, named after ad.
        var gecici = Path.Combine(Motor.VeriKlasoru, "motor", "media", ad + ".png");

        // 3. Hedef dosya yolu: tam yol verilmişse oraya, değilse kayıt klasöründe aynı adla.
        var uzanti = Path.GetExtension(dosya ?? "").ToLowerInvariant();
        // Any other extension falls back to PNG, so "shot.tif" is saved as ".png".
        if (uzanti is not (".jpg" or ".jpeg" or ".bmp" or ".png")) uzanti = ".png";
        // A rooted path keeps its folder with the extension replaced ("C:\x\a.gif" becomes
        // "C:\x\a.png"); a bare or relative name goes to the recording folder.
        var hedefYol = !string.IsNullOrWhiteSpace(dosya) && Path.IsPathRooted(dosya)
            ? Path.ChangeExtension(dosya, uzanti)
            : Path.Combine(Ayarlar.KayitKlasoru, ad + uzanti);

        // 4. Motorun dosyayı yazmasını bekle, sonra hedefe kopyala ya da dönüştür.
        for (int deneme = 0; deneme < 8 && !File.Exists(gecici); deneme++)
            await Task.Delay(250);
        // The wait above allows about 2 s (8 × 250 ms) for the engine file to appear; if it never
        // does, every attempt below fails in its catch.
        string? kaydedilen = null;
        // Up to five attempts with 150 ms pauses, which covers a file the engine still holds open.
        for (int deneme = 0; deneme < 5 && kaydedilen is null; deneme++)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(hedefYol)!);
                if (uzanti == ".png")
                    File.Copy(gecici, hedefYol, true);
                else
                {
                    using var kaynak = File.OpenRead(gecici);
                    // OnLoad decodes the whole image now, so the frame stays usable after the
                    // source stream is disposed.
                    var ana = BitmapFrame.Create(kaynak, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    BitmapEncoder kodlayici = uzanti == ".bmp" ? new BmpBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = 92 };
                    kodlayici.Frames.Add(ana);
                    using var cikti = File.Create(hedefYol);
                    kodlayici.Save(cikti);
                }
                // A leftover temp file is ignored so it cannot turn a saved copy into a failed
                // attempt.
                try { File.Delete(gecici); } catch { }
                kaydedilen = hedefYol;
            }
            catch { await Task.Delay(150); }
        }

        // After every attempt fails, the message points at the temp path and the method returns
        // null.
        Bilgi?.Invoke(Dil.T("bilgi_goruntu") + " " + (kaydedilen ?? gecici));
        return kaydedilen;
    }


    /// <summary>
    /// Returns an error message for an empty or missing playlist, otherwise null; unknown actions
    /// are ignored.
    /// </summary>
    public async Task<string?> PlayListBaslatAsync(string islem, int baslangic = -1)
    {
        var p = SeciliPlayList;
        // Stop needs no list, so it still cancels the running playlist after its items are removed.
        if ((p is null || p.Ogeler.Count == 0) && islem != "stop") return "PlayList has not been configured.";
        if (islem == "stop")
        {
            // Cancelling the token stops the pending auto-advance continuation scheduled by
            // PlayListOgesiAsync.
            _playListIptal?.Cancel();
            Durum.PlayList = false;
            return null;
        }
        if (islem == "next")
        {
            if (Durum.PlayList) await PlayListOgesiAsync(p, 1);
            return null;
        }
        if (islem == "previous")
        {
            if (Durum.PlayList) await PlayListOgesiAsync(p, -1);
            return null;
        }
        // A second "start" while running does nothing.
        if (islem != "start" || Durum.PlayList) return null;
        Durum.PlayList = true;
        // The index is set one before the start item because the step below adds 1: baslangic 2
        // gives 1, then item 2; an out-of-range value gives -1, then item 0.
        _playListSira = baslangic >= 0 && baslangic < p.Ogeler.Count ? baslangic - 1 : -1;
        await PlayListOgesiAsync(p, 1);
        return null;
    }

    /// <summary>
    /// Advances by yon (+1 or -1), shows that item, and unless the list is manual, schedules the
    /// following step.
    /// </summary>
    private async Task PlayListOgesiAsync(PlayListTanimi p, int yon)
    {
        // Replacing the token means manual next/previous also cancels the old timer, so only one
        // advance is ever pending.
        _playListIptal?.Cancel();
        _playListIptal = new CancellationTokenSource();
        var iptal = _playListIptal.Token;
        var sonraki = _playListSira + yon;
        // Without looping, stepping past either end stops the playlist instead of wrapping.
        if (!p.Dongu && (sonraki >= p.Ogeler.Count || sonraki < 0)) { Durum.PlayList = false; return; }
        // Wraps negative indices too: with 4 items, -1 gives ((-1 % 4) + 4) % 4 = 3.
        _playListSira = ((sonraki % p.Ogeler.Count) + p.Ogeler.Count) % p.Ogeler.Count;
        PlayListSiraDegisti?.Invoke();
        var oge = p.Ogeler[_playListSira];
        var g = Bul(oge.Girdi);
        if (p.OverlaylariTemizle)
            foreach (var o in Overlayler.Where(x => x.Acik).ToList()) await OverlayKapatAsync(o.Numara, false);
        if (g is not null)
        {
            if (g.OynatilabilirVideo)
                await K($"CALL {SrcL(g)} SEEK {Math.Max(0, (int)Math.Round(oge.BaslangicSn * Motor.KareHizi))}");
            await OnizlemeyeAlAsync(g);
            await GecisAsync(oge.Efekt, oge.EfektMs, g, onizlemeyiDegistir: true, tetikle: true);
        }
        if (p.ElleKip) return;
        // Duration is the item's own seconds, else the clip length minus the start offset (12 s
        // clip from 3 s gives 9 s, at least 1 s), else 5 s.
        var sure = oge.SureSn > 0 ? oge.SureSn : (g?.SureMs > 0 ? Math.Max(1, g.SureMs / 1000.0 - oge.BaslangicSn) : 5);
        // The continuation runs only when the delay completes, so a cancelled token skips it.
        _ = Task.Delay(TimeSpan.FromSeconds(sure), iptal).ContinueWith(_ => PlayListOgesiAsync(p, 1), iptal, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
    }

    // Sanal PTZ (kamera olmayan girdiler): sürekli hareket olarak yönetilir — basılı tutunca zoom/pan
    // sürüyor, bırakınca duruyor.
    private async Task<string?> SanalPtzAsync(Girdi g, string komut, double hiz)
    {
        // Speed 0..1 maps to 0.004..0.03 per tick; 0.5 gives 0.017, and values outside the range
        // are clamped.
        var adim = 0.004 + Math.Clamp(hiz, 0, 1) * 0.026; // kare başına değişim (zoom/pan)
        _sanalPtz.TryGetValue(g, out var hareket);            // (panX, panY, zoomSurat)
        switch (komut)
        {
            case "up": hareket = (0, -adim, hareket.Z); break;
            case "down": hareket = (0, adim, hareket.Z); break;
            case "left": hareket = (adim, 0, hareket.Z); break;
            case "right": hareket = (-adim, 0, hareket.Z); break;
            case "upleft": hareket = (adim, -adim, hareket.Z); break;
            case "upright": hareket = (-adim, -adim, hareket.Z); break;
            case "downleft": hareket = (adim, adim, hareket.Z); break;
            case "downright": hareket = (-adim, adim, hareket.Z); break;
            case "stop": hareket = (0, 0, hareket.Z); break;
            case "zoomin": hareket = (hareket.X, hareket.Y, adim); break;
            case "zoomout": hareket = (hareket.X, hareket.Y, -adim); break;
            case "zoomstop": hareket = (hareket.X, hareket.Y, 0); break;
            case "home":
                _sanalPtz.Remove(g);
                g.Gorunum.ZoomX = g.Gorunum.ZoomY = 1; g.Gorunum.PanX = g.Gorunum.PanY = 0;
                await GorunumYenileAsync(g);
                return null;
            default:
                break;
        }
        // Focus and preset commands are accepted but have no virtual effect; tally commands return
        // "atla" instead.
        if (komut is "focusfar" or "focusnear" or "focusstop" or "focusauto" or "focusmanual") return null;
        if (komut.StartsWith("preset")) return null;
        if (komut is "tallyon" or "tallyoff") return "atla";
        if (komut is not ("up" or "down" or "left" or "right" or "upleft" or "upright" or "downleft" or "downright" or "stop" or "zoomin" or "zoomout" or "zoomstop"))
            return "Invalid PTZ command";
        // Inputs whose motion is all zero are dropped, so the dictionary holds only moving inputs.
        if (hareket == (0, 0, 0)) _sanalPtz.Remove(g); else _sanalPtz[g] = hareket;
        // The timer is created only once; later commands reuse the running one.
        if (_sanalPtz.Count > 0 && _sanalPtzZamanlayici is null)
        {
            _sanalPtzZamanlayici = new DispatcherTimer(TimeSpan.FromMilliseconds(40), DispatcherPriority.Normal, SanalPtzTik, _ui);
            _sanalPtzZamanlayici.Start();
        }
        return null;
    }

    private async Task VeriUygulaAsync(VeriDurumu d)
    {
        // The stored definition with the same name is preferred, falling back to the one on the
        // state.
        var k = VeriTanimi(d.Tanim.Ad) ?? d.Tanim;
        foreach (var e in k.Eslemeler.ToList())
        {
            var g = Bul(e.Girdi);
            var tablo = VeriTablo(d, string.IsNullOrWhiteSpace(e.Tablo) ? null : e.Tablo);
            if (g is null || tablo is null) continue;
            // A negative mapped row follows the table's current row in d.Sira, which is 0 when the
            // table has no entry.
            var satir = e.Satir >= 0 ? e.Satir : d.Sira.GetValueOrDefault(tablo.Ad);
            if (satir < 0 || satir >= tablo.Satirlar.Count || !tablo.Satirlar[satir].TryGetValue(e.Sutun, out var deger)) continue;
            deger = VeriKaynaklari.Bicimle(e.Bicim, deger);
            // An explicit Gorsel on the mapping wins; otherwise the target field's own Gorsel flag
            // decides between image and text.
            var gorsel = e.Gorsel ?? (g.Alanlar.FirstOrDefault(a => a.Ad == e.Alan)?.Gorsel == true);
            if (gorsel) await GorselAsync(g, e.Alan, null, deger);
            else await MetinAsync(g, e.Alan, null, deger);
        }
    }
}
