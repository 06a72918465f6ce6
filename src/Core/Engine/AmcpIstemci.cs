/*
 * Keeps a line-based TCP client to an engine listening on a local port. BaglanAsync retries the
 * connection until a deadline and then stores the client, a CrlfOkuyucu and a StreamWriter, all
 * over the same stream. GonderAsync lets one command through at a time: it writes a
 * CRLF-terminated line and has OkuAsync assemble the reply from the lines CrlfOkuyucu splits off
 * the UTF-8 stream. If no reply arrives in time, Kapat drops the connection and a reconnect starts
 * in the background. Failures are returned as code-prefixed reply strings rather than thrown.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace CynoBex.Core.Engine;

/// <summary>
/// selvabex Engine'in AMCP-benzeri soket arayüzü: satır tabanlı.
/// Yanıt formatları: 201 + tek satır, 200 + boş satıra kadar satırlar, hata 4xx/5xx.
/// Yanıt zaman aşımına uğrarsa soket kapatılır ve yeniden bağlanmayı dener.
/// </summary>
public sealed class AmcpIstemci : IDisposable
{
    /// <summary>
    /// _tcp, _okur and _yazar are set together after a successful connect and cleared together by
    /// Kapat; GonderAsync treats a null reader or writer as "not connected".
    /// </summary>
    private TcpClient? _tcp;
    private CrlfOkuyucu? _okur;
    private StreamWriter? _yazar;
    private readonly int _port;
    /// <summary>
    /// Lets only one command be in flight, so each caller reads the reply to its own line; without
    /// it, concurrent callers could interleave reads on the shared stream.
    /// </summary>
    private readonly SemaphoreSlim _kilit = new(1, 1);

    /// <summary>Her komuttan sonra çağrılır: (maskelenmiş komut, yanıt). Log arayüzü için.</summary>
    public event Action<string, string>? KomutGonderildi;

    public AmcpIstemci(int port) => _port = port;

    /// <summary>
    /// False whenever no client is stored, which is the case before the first connect and after
    /// Kapat.
    /// </summary>
    public bool Bagli => _tcp?.Connected == true;

    /// <summary>Engine'e bağlanır. Engine açılıyor olabilir: zaman aşımına kadar dener.</summary>
    public async Task BaglanAsync(TimeSpan zamanAsimi, Func<bool>? motorKapandi = null)
    {
        // The deadline is fixed once. Each failed attempt waits 300 ms, so a 10 s window gives at
        // most about 33 attempts, and fewer when the connects themselves take time.
        var son = DateTime.UtcNow + zamanAsimi;
        Exception? hata = null;
        while (DateTime.UtcNow < son)
        {
            // Checked before each attempt so the caller can stop waiting as soon as the engine
            // process is gone; the last connect error is kept as the inner exception.
            if (motorKapandi?.Invoke() == true)
                throw new InvalidOperationException($"selvabex Engine açılırken kapandı ({_port} portu açılmadı).", hata);
            try
            {
                var tcp = new TcpClient { NoDelay = true };
                await tcp.ConnectAsync("127.0.0.1", _port);
                var akis = tcp.GetStream();
                _okur = new CrlfOkuyucu(akis);
                // UTF8Encoding(false) writes no BOM, so the first command isn't prefixed with
                // extra bytes, and AutoFlush sends each line immediately.
                _yazar = new StreamWriter(akis, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                _tcp = tcp;
                return;
            }
            catch (Exception e)
            {
                hata = e;
                await Task.Delay(300);
            }
        }
        throw new InvalidOperationException($"selvabex Engine {_port} portunda cevap vermedi.", hata);
    }

    /// <summary>Komut gönderir, yanıtı (tüm satırlarıyla) döndürür.</summary>
    public async Task<string> GonderAsync(string komut, int zamanAsimiMs = 8000)
    {
        komut = Amcp.Temizle(komut);
        await _kilit.WaitAsync();
        try
        {
            // Errors come back as reply strings: "500 BAGLI DEGIL" when not connected, "504 ZAMAN
            // ASIMI" on timeout, and "500 " plus the message on an exception.
            if (_yazar is null || _okur is null)
                return "500 BAGLI DEGIL";
            await _yazar.WriteLineAsync(komut);
            var okuma = OkuAsync();
            // Races the read against a delay. On timeout the socket is closed, so a late reply on
            // the old stream cannot be taken as the answer to a later command; the reconnect
            // creates a fresh reader.
            if (await Task.WhenAny(okuma, Task.Delay(zamanAsimiMs)) != okuma)
            {
                Kapat();
                // Fire-and-forget reconnect with a 10 s window; until it succeeds, calls get "500
                // BAGLI DEGIL".
                _ = Task.Run(() => BaglanAsync(TimeSpan.FromSeconds(10)));
                return "504 ZAMAN ASIMI";
            }
            var yanit = await okuma;
            // Raised only for completed replies, never for timeouts or error strings.
            KomutGonderildi?.Invoke(Amcp.Maskele(komut), yanit);
            return yanit;
        }
        catch (Exception e)
        {
            return "500 " + e.Message;
        }
        finally
        {
            _kilit.Release();
        }
    }

    /// <summary>
    /// Skips at most 8 empty lines before taking the status line. A 201 status takes exactly one
    /// more line; a 200 status takes lines up to and including an empty one, which is consumed but
    /// not kept; any other status is returned alone. Lines are joined with '\n', so "200
    /// OK\r\na\r\nb\r\n\r\n" becomes "200 OK\na\nb". If nine empty lines arrive, the result is "".
    /// </summary>
    private async Task<string> OkuAsync()
    {
        var satir = await _okur!.SatirAsync();
        var koruma = 0;
        while (satir.Length == 0 && koruma++ < 8)
            satir = await _okur!.SatirAsync(); // komut sonrası gelen boş satır
        var sb = new StringBuilder(satir);
        if (satir.StartsWith("201")) // bilgi + tek satır icerik
        {
            sb.Append('\n').Append(await _okur!.SatirAsync());
        }
        else if (satir.StartsWith("200")) // bilgi + satirlar +BOS satiri
        {
            string s;
            while ((s = await _okur!.SatirAsync()).Length > 0)
                sb.Append('\n').Append(s);
        }
        return sb.ToString();
    }

    private void Kapat()
    {
        // Errors from Close are ignored so that clearing the fields always happens.
        try { _tcp?.Close(); } catch { }
        _tcp = null; _okur = null; _yazar = null;
    }

    public void Dispose() => Kapat();
}

/// <summary>CRLF ile biten satırları UTF-8 akıştan okur.</summary>
internal sealed class CrlfOkuyucu
{
    private readonly Stream _akis;
    private readonly byte[] _bayt = new byte[65536];
    private readonly char[] _kar = new char[65540];
    private readonly StringBuilder _bekleyen = new();
    private readonly Decoder _cozucu = new UTF8Encoding(false).GetDecoder();

    public CrlfOkuyucu(Stream akis) => _akis = akis;

    public async Task<string> SatirAsync()
    {
        while (true)
        {
            var son = CrLf();
            if (son >= 0)
            {
                var satir = _bekleyen.ToString(0, son);
                _bekleyen.Remove(0, son + 2);
                return satir;
            }
            var okunan = await _akis.ReadAsync(_bayt.AsMemory());
            if (okunan <= 0)
                throw new IOException("selvabex Engine bağlantısı kapandı.");
            var karSayisi = _cozucu.GetChars(_bayt, 0, okunan, _kar, 0, false);
            _bekleyen.Append(_kar, 0, karSayisi);
        }
    }

    private int CrLf()
    {
        for (int i = 0; i < _bekleyen.Length - 1; i++)
        {
            if (_bekleyen[i] == '\r' && _bekleyen[i + 1] == '\n')
                return i;
        }
        return -1;
    }
}
