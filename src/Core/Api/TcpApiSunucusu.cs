/*
 * Runs a line-based text command server over TCP that mirrors the vMix TCP API. Each accepted
 * connection gets its own task. That task caps concurrent connections, checks the remote address
 * and optional credentials, then reads command lines and runs mixer work on the UI dispatcher.
 * Replies and broadcasts pass through a per-client `Istemci`, whose bounded queue is drained by
 * one pump task that writes to the socket. A 50 ms dispatcher timer pushes debounced tally changes
 * to tally subscribers, and activator events go to ACTS subscribers through a lock-free array
 * snapshot. `Baslat` must run before clients can connect, and `Dispose` tears everything down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Xml;
using CynoBex.Core.Mixer;

namespace CynoBex.Core.Api;

/// <summary>vMix TCP Data API (satır tabanlı metin protokolü). Tally abonelere ~50 ms'lik düzenli
/// zamanlayıcıyla, değer değiştiğinde gönderilir. Her istemcinin sınırlı bir gönderim kuyruğu ve
/// kuyruğu ağa yazan tek bir pompa görevi vardır.</summary>
public sealed class TcpApiSunucusu : IDisposable
{
    /// <summary>
    /// Wraps one connection. Any number of producers enqueue lines, and only `PompaAsync` touches
    /// the stream. `_kapandi` turns to 1 on the first close and stays there.
    /// </summary>
    private sealed class Istemci
    {
        /// <summary>İstemcinin gönderim kuyruğu bu sınırı aşarsa istemci sunucudan düşürülür.</summary>
        public const int KuyrukSiniri = 500;

        private readonly TcpClient _tcp;
        private readonly Stream _s;
        private readonly Task _pompa;
        private int _kapandi;
        /// <summary>
        /// With FullMode Wait, `WriteAsync` waits for room once 500 lines are queued, while
        /// `TryWrite` returns false instead.
        /// </summary>
        private readonly System.Threading.Channels.Channel<string> _kuyruk = System.Threading.Channels.Channel.CreateBounded<string>(
            new System.Threading.Channels.BoundedChannelOptions(KuyrukSiniri)
            { SingleReader = true, FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait });
        private readonly CancellationTokenSource _iptal = new();

        public Istemci(TcpClient tcp, Stream s)
        {
            _tcp = tcp;
            _s = s;
            // The pump starts right away. The channel and token are field initializers, so they
            // exist before this runs.
            _pompa = Task.Run(PompaAsync);
        }

        /// <summary>Komut yanıtları için: kuyruk doluysa yer açılana kadar beklenir, yanıt kaybolmaz.</summary>
        public ValueTask YazAsync(string satir) => _kuyruk.Writer.WriteAsync(satir, _iptal.Token);

        /// <summary>
        /// Used for broadcasts from the timer and event threads, so it never waits. A full queue
        /// closes the client instead of stalling every other subscriber.
        /// </summary>
        public void It(string satir)
        {
            if (Volatile.Read(ref _kapandi) != 0) return;
            if (!_kuyruk.Writer.TryWrite(satir)) Kapat($"gönderim kuyruğu doldu ({KuyrukSiniri} satır)");
        }

        /// <summary>Kuyruktaki satırları birleştirir: art arda gelen mesajlar ayrı ağ yazmalarına
        /// dönüştürülmez (en çok ~64 KB'lik tek yazma).</summary>
        private async Task PompaAsync()
        {
            var sb = new StringBuilder();
            var r = _kuyruk.Reader;
            try
            {
                // Returns false only after the writer is completed and the queue is empty, so
                // completing the writer lets the queued lines drain before the loop ends.
                while (await r.WaitToReadAsync(_iptal.Token))
                {
                    sb.Clear();
                    // The limit is checked before each append, so a batch can go slightly past
                    // 65536 chars. With 200-char lines (202 with CRLF), the batch stops after 325
                    // lines at 65650 chars, and the rest goes in the next round.
                    while (sb.Length < 65536 && r.TryRead(out var s))
                        sb.Append(s).Append("\r\n");
                    // A separate linked source gives each write its own 5-second limit while still
                    // reacting to `Kapat`.
                    using var sure = CancellationTokenSource.CreateLinkedTokenSource(_iptal.Token);
                    sure.CancelAfter(YazmaSuresi);
                    // The filter tells a timeout apart from the cancellation that `Kapat` itself
                    // causes.
                    try { await _s.WriteAsync(Encoding.UTF8.GetBytes(sb.ToString()), sure.Token); }
                    catch (OperationCanceledException) when (!_iptal.IsCancellationRequested)
                    {
                        // Süre aşımı: yazma 5 sn takılıyorsa istemci yanıt vermiyordur; aksi halde bu pompa
                        // ve bekleyen YazAsync çağrıları sonsuza dek bekler.
                        Kapat("yazma zaman aşımı (5 sn)");
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Kapat(ex.Message); }
        }

        /// <summary>Bağlantıyı bir kez kapatır; neden verilmişse günlüğe yazılır.</summary>
        public void Kapat(string? neden = null)
        {
            // The pump, `It`, `KapatAsync` and server `Dispose` may all call this, and only the
            // first call does anything.
            if (Interlocked.Exchange(ref _kapandi, 1) != 0) return;
            if (neden != null) Gunluk.Yaz($"TCP API istemcisi kapatıldı: {neden}");
            // Completing the writer makes later `TryWrite` calls fail. Cancelling wakes a pending
            // `YazAsync` or `WaitToReadAsync`, and closing the socket breaks a blocked write.
            _kuyruk.Writer.TryComplete();
            try { _iptal.Cancel(); } catch { }
            try { _tcp.Close(); } catch { }
        }

        private static readonly TimeSpan YazmaSuresi = TimeSpan.FromSeconds(5);

        /// <summary>
        /// A graceful close: queued replies get up to 1 s to drain before the hard close. A timeout
        /// from `WaitAsync` is swallowed.
        /// </summary>
        public async Task KapatAsync()
        {
            _kuyruk.Writer.TryComplete();
            try { await _pompa.WaitAsync(TimeSpan.FromSeconds(1)); }
            catch { }
            Kapat();
        }

    }

    private readonly MixerMotoru _m;
    private readonly Dispatcher _ui;
    private TcpListener? _l;
    private readonly DispatcherTimer _tallyZamanlayici;
    /// <summary>
    /// Number of live client handlers, changed with `Interlocked` by concurrent tasks.
    /// </summary>
    private int _baglantiSayisi;
    private const int EnCokBaglanti = 64;   // eşzamanlı bağlantı sınırı (SYN/FD tüketimine karşı)
    private readonly CancellationTokenSource _iptal = new();
    /// <summary>
    /// Tally subscribers, guarded by locking the list itself, because client tasks and the timer
    /// both use it.
    /// </summary>
    private readonly List<Istemci> _aboneler = new();
    private string _sonTally = "";
    private readonly Aktivatorler _akt;
    /// <summary>
    /// Records whether `AktivatorDegisti` is attached, so `Dispose` detaches it only once.
    /// </summary>
    private bool _actsBagli;
    private readonly List<Istemci> _actsAboneleri = new();
    /// <summary>
    /// Replaced as a whole under the `_actsAboneleri` lock and read without a lock.
    /// </summary>
    private Istemci[] _actsDizi = [];

    public TcpApiSunucusu(MixerMotoru m, Dispatcher ui, Aktivatorler akt)
    {
        _m = m; _ui = ui; _akt = akt;
        // Bound to the UI dispatcher, so `TallyDegisti` runs on the UI thread. It stays off until
        // `Baslat`.
        _tallyZamanlayici = new DispatcherTimer(TimeSpan.FromMilliseconds(50),
                                                DispatcherPriority.Background, (_, _) => TallyDegisti(), ui) { IsEnabled = false };
    }

    /// <summary>vMix TCP TALLY yanıtı: her girdi için bir karakter —
    /// '1' Program (veya bir overlay kanalının kaynağı), '2' Önizleme, '0' kapalı.</summary>
    public static string Tally(MixerMotoru m) => new(m.Girdiler.Select(g =>
        g == m.Durum.Program || m.Overlayler.Any(o => o.Girdi == g) ? '1' : g == m.Durum.Onizleme ? '2' : '0').ToArray());

    /// <summary>
    /// Expects a single call, since `_l` is created here and the accept loop assumes it is set.
    /// </summary>
    public void Baslat(int port, bool yalnizYerel)
    {
        _l = new TcpListener(yalnizYerel ? IPAddress.Loopback : IPAddress.Any, port);
        _l.Start(EnCokBaglanti);   // backlog = bağlantı sınırı
        Task.Run(DonguAsync);
        _tallyZamanlayici.Start();
        _akt.Olay += AktivatorDegisti;
        _actsBagli = true;
    }

    private async Task DonguAsync()
    {
        while (!_iptal.IsCancellationRequested)
        {
            TcpClient c;
            // `Dispose` cancels the accept and ends the loop. Other accept errors are retried
            // after 50 ms.
            try { c = await _l!.AcceptTcpClientAsync(_iptal.Token); }
            catch (OperationCanceledException) { break; }
            catch { await Task.Delay(50); continue; }
            _ = Task.Run(() => IstemciAsync(c));
        }
    }

    private async Task IstemciAsync(TcpClient c)
    {
        using (c)
        {
            // Incrementing first and comparing afterwards means two racing connections can't both
            // take the last slot. The 65th concurrent client sees 65 > 64 and is closed by
            // `using`.
            if (Interlocked.Increment(ref _baglantiSayisi) > EnCokBaglanti)   // eşzamanlı API bağlantı sınırı
            {
                Interlocked.Decrement(ref _baglantiSayisi);
                return;
            }
            Istemci? ist = null;
            var abone = false;   // yalnız bu istemcinin kendi döngüsünde kullanılır
            try
            {
                var ip = ApiGuvenlik.Normal((c.Client.RemoteEndPoint as IPEndPoint)?.Address);   // IPv6-eşlemeli localhost → loopback
                if (!ApiGuvenlik.AdresIzinli(_m.Ayarlar, ip))
                {
                    ApiGuvenlik.RedGunlugu($"TCP {ip}: adres izinli değil");
                    return;
                }
                var yerel = ip is not null && IPAddress.IsLoopback(ip);
                // Treated as already authenticated when the client is on loopback, when no
                // password is required, or when the username is empty.
                var dogrulandi = yerel || !_m.Ayarlar.TcpApiParolaIste || (_m.Ayarlar.ApiKullanici ?? "").Length == 0;
                var stream = c.GetStream();
                var reader = new ApiGuvenlik.SatirOkuyucu(stream, new UTF8Encoding(false));
                ist = new Istemci(c, stream);
                // Sürüm ve komut yanıtları YazAsync ile gönderilir (kuyruk doluysa beklenir); tally ve ACTS
                // yayınları It ile gönderilir (kuyruk doluysa istemci düşürülür).
                await ist.YazAsync("VERSION OK 29.0.0.50");
                // Nothing is read before the greeting line has been queued.
                string? satir;
                // A null line means the peer closed the stream. An overlong line throws
                // `SatirCokUzunException` instead.
                while ((satir = await reader.SatirAsync(ApiGuvenlik.EnCokSatir, _iptal.Token)) != null)
                {
                    if (ApiGuvenlik.HttpIstegiMi(satir)) { ApiGuvenlik.RedGunlugu($"TCP {ip}: HTTP isteği (tarayıcıdan cross-protocol) — bağlantı kapatıldı"); return; }
                    // Splits into at most three parts, so the last one keeps its spaces: "FUNCTION
                    // SetText Input=1&Value=a b" gives "FUNCTION", "SetText", "Input=1&Value=a b".
                    var p = satir.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 0) continue;
                    var komut = p[0].ToUpperInvariant();
                    if (komut == "QUIT") break;
                    if (komut == "AUTH")
                    {
                        if (dogrulandi) await ist.YazAsync("AUTH OK");
                        else
                        {
                            // A locked-out IP is refused before its credentials are checked, and
                            // the connection ends.
                            if (ApiGuvenlik.Kilitli(ip)) { await ist.YazAsync("AUTH ER Too many attempts"); break; }
                            if (p.Length == 3 && ApiGuvenlik.KimlikDogru(_m.Ayarlar, p[1], p[2]))
                            {
                                ApiGuvenlik.BasariKaydet(ip);
                                dogrulandi = true;
                                await ist.YazAsync("AUTH OK");
                            }
                            else { ApiGuvenlik.HataKaydet(ip); await ist.YazAsync("AUTH ER Invalid credentials"); }
                        }
                        continue;
                    }
                    // Every command other than QUIT and AUTH is refused until authentication
                    // succeeds, and the reply echoes the word the client sent.
                    if (!dogrulandi) { await ist.YazAsync($"{p[0]} ER Unauthorized"); continue; }
                    switch (komut)
                    {
                        case "TALLY":
                            { var y = await _ui.InvokeAsync(() => Tally(_m)); await ist.YazAsync("TALLY OK " + y); break; }
                        case "FUNCTION":
                            if (p.Length < 2) { await ist.YazAsync("FUNCTION ER Function missing"); break; }
                            if (FonksiyonYonlendirici.ApiyeKapali(p[1], _m.Ayarlar))
                            { await ist.YazAsync("FUNCTION ER Function not supported over API"); break; }
                            var a = VmixApiSunucusu.SorguCoz(p.Length > 2 ? p[2] : "");
                            // Çağrılan fonksiyon günlüğe yazılır.
                            Gunluk.Yaz($"TCP {p[1]}" + (a.TryGetValue("input", out var gi) ? $" Input={gi}" : "") + (a.TryGetValue("value", out var gv) ? $" Value={VmixApiSunucusu.GunlukDegeri(p[1], gv)}" : ""));
                            // `InvokeAsync` returns an operation that yields a Task, so the first
                            // await starts the call on the UI thread and the second waits for it
                            // to finish. A null result means success.
                            var hata = await await _ui.InvokeAsync(() => FonksiyonYonlendirici.UzaktanCalistirAsync(_m, p[1], a));
                            if (hata != null) Gunluk.Yaz($"TCP {p[1]}: {hata}");
                            await ist.YazAsync(hata == null ? "FUNCTION OK Completed" : "FUNCTION ER " + hata);
                            break;
                        case "XML":
                            {
                                var x = await _ui.InvokeAsync(() => XmlDurum.Olustur(_m));
                                // The length counts the XML's UTF-8 bytes plus the 2 bytes of the
                                // CRLF that the pump adds. A 1000-byte document is sent as "XML
                                // 1002".
                                await ist.YazAsync($"XML {Encoding.UTF8.GetByteCount(x) + 2}\r\n{x}");
                                break;
                            }
                        case "XMLTEXT":
                            {
                                // Aşırı uzun XPath ifadeleri reddedilir.
                                var yol = p.Length > 1 ? p[1] + (p.Length > 2 ? " " + p[2] : "") : "";
                                if (yol.Length > 1024) { await ist.YazAsync("XMLTEXT ER Not found"); break; }
                                var xt = await _ui.InvokeAsync(() => XmlDurum.Olustur(_m));
                                // XmlResolver = null: harici varlıklar çözülmez.
                                var xd = new XmlDocument { XmlResolver = null };
                                xd.LoadXml(xt);
                                System.Xml.XmlNode? dugum = null;
                                // A malformed XPath leaves `dugum` null, and the client gets Not
                                // found.
                                try { dugum = yol.Length > 0 ? xd.SelectSingleNode(yol) : null; } catch (System.Xml.XPath.XPathException) { }
                                await ist.YazAsync(dugum == null ? "XMLTEXT ER Not found" : "XMLTEXT OK " + dugum.InnerText);
                                break;
                            }
                        case "ACTS":
                            { var s = await _ui.InvokeAsync(() => _akt.Sorgula(p.Length > 1 ? p[1] : null, p.Length > 2 ? p[2] : null)); await ist.YazAsync(s); break; }
                        case "SUBSCRIBE":
                            // Only the word ACTS picks ACTS. Anything else, including no argument,
                            // subscribes to tally.
                            if (p.Length > 1 && p[1].Equals("ACTS", StringComparison.OrdinalIgnoreCase))
                            { ActsAbone(ist, true); await ist.YazAsync("SUBSCRIBE OK ACTS Subscribed"); break; }
                            // The local `abone` flag keeps the list from holding this client
                            // twice. The current tally is sent right after, so the client doesn't
                            // wait for a change.
                            lock (_aboneler) { if (!abone) { abone = true; _aboneler.Add(ist); } }
                            await ist.YazAsync("SUBSCRIBE OK TALLY Subscribed");
                            { var y = await _ui.InvokeAsync(() => Tally(_m)); await ist.YazAsync("TALLY OK " + y); }
                            break;
                        case "UNSUBSCRIBE":
                            if (p.Length > 1 && p[1].Equals("ACTS", StringComparison.OrdinalIgnoreCase))
                            { ActsAbone(ist, false); await ist.YazAsync("UNSUBSCRIBE OK ACTS Unsubscribed"); break; }
                            lock (_aboneler) { if (abone) { abone = false; _aboneler.Remove(ist); } }
                            await ist.YazAsync("UNSUBSCRIBE OK TALLY Unsubscribed");
                            break;
                        default:
                            await ist.YazAsync($"{p[0]} ER Unknown command");
                            break;
                    }
                }
            }
            catch (ApiGuvenlik.SatirCokUzunException)
            {
                // 64 KB'lik satır, sonsuz okumaya karşı sınırlı
                try { if (ist != null) await ist.YazAsync("ER Line too long"); } catch { }
            }
            catch { }
            finally
            {
                // The client leaves both subscriber lists before it is closed, so broadcasts stop
                // targeting it, and its connection slot is then given back.
                lock (_aboneler) { if (ist != null) _aboneler.Remove(ist); }
                // `KapatAsync` lets a final reply such as "ER Line too long" drain before the
                // socket closes.
                if (ist != null) { ActsAbone(ist, false); await ist.KapatAsync(); }
                Interlocked.Decrement(ref _baglantiSayisi);
            }
        }
    }

    /// <summary>ACTS abone listesini günceller ve yayında kilitsiz okunan dizi kopyasını yeniler.</summary>
    private void ActsAbone(Istemci i, bool ekle)
    {
        lock (_actsAboneleri)
        {
            // The `Contains` check makes repeated subscribe or unsubscribe calls do nothing.
            var mevcut = _actsAboneleri.Contains(i);
            if (ekle == mevcut) return;
            if (ekle) _actsAboneleri.Add(i);
            else _actsAboneleri.Remove(i);
            // A new array is made on each change, so a broadcast that already holds the old array
            // goes on using it.
            _actsDizi = _actsAboneleri.ToArray();
        }
    }

    /// <summary>Her aktivatör olayının satırı ACTS abonelerine kilit almadan gönderilir.</summary>
    private void AktivatorDegisti(AktivatorOlayi o)
    {
        // May still hold a client that was just removed. Its `It` returns at once because the
        // client is already closed.
        var dizi = Volatile.Read(ref _actsDizi);
        if (dizi.Length == 0) return;
        var satir = o.Satir;
        foreach (var i in dizi) i.It(satir);
    }

    /// <summary>Zamanlayıcıyla her 50 ms'de çağrılır: tally değeri iki ardışık turda aynı kaldıysa ve
    /// son yayınlanandan farklıysa TALLY abonelerine gönderilir.</summary>
    private void TallyDegisti()
    {
        // Debounce: a value is sent only once two ticks in a row agree. If "012" turns into "102",
        // the first tick only records the candidate and the next tick sends it. A change that
        // lasts a single tick is never sent.
        var t = Tally(_m);
        if (t != _aday) { _aday = t; return; }
        if (t == _sonTally) return;
        _sonTally = t;
        List<Istemci> aboneler;
        // Copying under the lock and sending outside it keeps `It` and `Kapat` from running while
        // the lock is held.
        lock (_aboneler) aboneler = _aboneler.ToList();
        var satir = "TALLY OK " + t;
        foreach (var i in aboneler) i.It(satir);
    }
    private string _aday = "";

    public void Dispose()
    {
        // Cancelling the token also ends the reads of clients that never subscribed, and their
        // `finally` blocks close them.
        _iptal.Cancel();
        _tallyZamanlayici.Stop();
        try { _l?.Stop(); } catch { }
        if (_actsBagli) { _akt.Olay -= AktivatorDegisti; _actsBagli = false; }
        lock (_aboneler) foreach (var i in _aboneler) i.Kapat();
        // Covers clients that subscribed only to ACTS, which the `_aboneler` loop above does not
        // reach.
        foreach (var i in Volatile.Read(ref _actsDizi)) i.Kapat();   // yalnız ACTS'e abone istemciler de kapatılır
    }
}
