/*
 * Receives OSC datagrams on a loopback UDP port from a background loop started by the constructor.
 * Each datagram is parsed recursively, because a bundle contains sized elements that may
 * themselves be bundles. For every message address, the latest argument array replaces the
 * previous one in Degerler, and the arrival tick is recorded in _zaman. Sayilar, Taze and Ilk read
 * those two maps. Dispose cancels the token and closes the socket, which ends the loop.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CynoBex.Core.Engine;

/// <summary>
/// selvabex Engine'in OSC/UDP iletilerini 127.0.0.1'de dinler; her adresin son değerlerini ve geliş zamanını tutar.
/// </summary>
public sealed class OscDinleyici : IDisposable
{
    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _iptal = new();
    /// <summary>
    /// Arrival time per address, in Environment.TickCount64 milliseconds; Taze compares it against
    /// its age limit.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _zaman = new();

    public ConcurrentDictionary<string, object[]> Degerler { get; } = new();

    public OscDinleyici(int port)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        // The receive loop runs as a discarded task, so its exceptions are observed only inside
        // DinleAsync.
        _ = Task.Run(DinleAsync);
    }

    private async Task DinleAsync()
    {
        while (!_iptal.IsCancellationRequested)
        {
            try
            {
                var paket = await _udp.ReceiveAsync(_iptal.Token);
                // A FormatException or an out-of-range read is caught by the loop, so one bad
                // datagram is dropped without stopping reception.
                Coz(paket.Buffer);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            // Bozuk paket ya da ICMP kaynaklı soket hatası dinlemeyi bitirmez.
            catch (Exception e) when (e is SocketException or FormatException or ArgumentOutOfRangeException) { }
        }
    }

    /// <summary>İleti ya da (iç içe) paket: "#bundle", 8 bayt zaman etiketi, ardından boyutlu öğeler.</summary>
    private void Coz(ReadOnlySpan<byte> v)
    {
        int i = 0;
        var adres = Metin(v, ref i);
        if (adres == "#bundle")
        {
            // Skips the 8-byte time tag; timing is ignored and elements are applied on arrival.
            i += 8;
            while (i + 4 <= v.Length)
            {
                int boy = BinaryPrimitives.ReadInt32BigEndian(v[i..]);
                // A negative size or one running past the buffer rejects the whole datagram,
                // including elements not yet parsed.
                if (boy < 0 || i + 4 + boy > v.Length) throw new FormatException("OSC paket boyu");
                Coz(v.Slice(i + 4, boy));
                i += 4 + boy;
            }
            return;
        }
        if (!adres.StartsWith('/')) throw new FormatException("OSC adresi");
        // A message with no type tag string is treated as having no arguments.
        var turler = i < v.Length ? Metin(v, ref i) : ",";
        var degerler = new List<object>();
        // Skips the leading comma of the type tag string.
        foreach (var t in turler.AsSpan(1))
        {
            switch (t)
            {
                case 'i': degerler.Add(BinaryPrimitives.ReadInt32BigEndian(v[i..])); i += 4; break;
                case 'f': degerler.Add(BinaryPrimitives.ReadSingleBigEndian(v[i..])); i += 4; break;
                case 'h': degerler.Add(BinaryPrimitives.ReadInt64BigEndian(v[i..])); i += 8; break;
                case 'd': degerler.Add(BinaryPrimitives.ReadDoubleBigEndian(v[i..])); i += 8; break;
                case 't': degerler.Add(BinaryPrimitives.ReadUInt64BigEndian(v[i..])); i += 8; break;
                case 'c': degerler.Add((char)BinaryPrimitives.ReadInt32BigEndian(v[i..])); i += 4; break;
                case 'r' or 'm': degerler.Add(v.Slice(i, 4).ToArray()); i += 4; break;
                case 's' or 'S': degerler.Add(Metin(v, ref i)); break;
                case 'b':
                    int boy = BinaryPrimitives.ReadInt32BigEndian(v[i..]);
                    degerler.Add(v.Slice(i + 4, boy).ToArray());
                    // Blob data is padded to a multiple of 4. For example, boy 5 rounds to 8, so i
                    // advances by 12.
                    i += 4 + (boy + 3 & ~3);
                    break;
                case 'T': degerler.Add(true); break;
                case 'F': degerler.Add(false); break;
                // These tags carry no data and add nothing to the values.
                case 'N' or 'I' or '[' or ']': break;
                default: throw new FormatException("OSC türü " + t);
            }
        }
        Degerler[adres] = [.. degerler];
        _zaman[adres] = Environment.TickCount64;
    }

    /// <summary>NUL ile biten, 4 bayta tamamlanmış metin.</summary>
    private static string Metin(ReadOnlySpan<byte> v, ref int i)
    {
        // Finds the NUL terminator relative to i; without one, the datagram is rejected.
        int son = v[i..].IndexOf((byte)0);
        if (son < 0) throw new FormatException("OSC metni");
        var s = Encoding.UTF8.GetString(v.Slice(i, son));
        // Advances past the text, its NUL and any padding to a 4-byte boundary. For 5 characters,
        // 5 + 4 = 9 and & ~3 gives 8. For 4 characters, 4 + 4 = 8, which leaves room for the NUL
        // and three pad bytes.
        i += son + 4 & ~3;
        return s;
    }

    /// <summary>Adresin sayısal değerleri; adres hiç gelmediyse null.</summary>
    public double[]? Sayilar(string adres) =>
        Degerler.TryGetValue(adres, out var d)
            ? d.Where(x => x is int or long or float or double).Select(x => Convert.ToDouble(x)).ToArray()
            : null;

    /// <summary>Son değeri en fazla enFazlaYasMs önce gelmişse sayıları, eskiyse null.</summary>
    public double[]? Taze(string adres, int enFazlaYasMs) =>
        _zaman.TryGetValue(adres, out var t) && Environment.TickCount64 - t <= enFazlaYasMs ? Sayilar(adres) : null;

    /// <summary>
    /// Returns the first argument as received, without conversion, or null if the address never
    /// arrived or had no arguments.
    /// </summary>
    public object? Ilk(string adres) => Degerler.TryGetValue(adres, out var d) && d.Length > 0 ? d[0] : null;

    public void Dispose()
    {
        // Cancelling first makes the pending ReceiveAsync end with OperationCanceledException, and
        // disposing the socket covers a loop that is between iterations.
        _iptal.Cancel();
        _udp.Dispose();
    }
}
