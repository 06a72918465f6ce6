/*
 * Tests the AMCP command helpers and the socket client that talks to the playout engine. The pure
 * string helpers (quoting, path form, log masking, success check) are checked directly. The client
 * is run against a loopback TcpListener that plays a scripted server, one reply per command, in
 * the order the client sends them. A last test shows that connecting gives up at once when the
 * supplied shutdown check returns true.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CynoBex.Core.Engine;
using Xunit;

namespace CynoBex.Tests;

public class AmcpTests
{
    [Fact]
    public void Tirnak_Yol_Maskele_Basarili()
    {
        // Tirnak escapes the quote and the backslash and drops CR and LF, so a value cannot break
        // out of its quotes or end the command line early.
        Assert.Equal("\"a\\\"b\\\\c\"", Amcp.Tirnak("a\"b\\c\r\n"));
        // Yol turns backslashes into forward slashes before quoting, so the space inside the path
        // stays inside the quotes.
        Assert.Equal("\"C:/v/a b.mp4\"", Amcp.Yol(@"C:\v\a b.mp4"));
        // Maskele hides only what follows the last path segment of a stream URL, or the query of
        // an HTML URL, so the host and the command stay readable in logs.
        Assert.Equal("ADD 1-700 STREAM \"rtmp://h/app/****\"", Amcp.Maskele("ADD 1-700 STREAM \"rtmp://h/app/KEY\""));
        Assert.Equal("PLAY 1 [HTML] \"http://h/p?****\"", Amcp.Maskele("PLAY 1 [HTML] \"http://h/p?k=1\""));
        // A 2xx reply counts as success and a 404 does not.
        Assert.True(Amcp.Basarili("202 OK"));
        Assert.False(Amcp.Basarili("404 PLAY FAILED"));
    }

    [Fact]
    public async Task Istemci_CevapBicimleri()
    {
        // Port 1 is never connected here, so the send returns the synthetic 500 reply instead of
        // throwing.
        using var istemci0 = new AmcpIstemci(1);
        Assert.Equal("500 BAGLI DEGIL", await istemci0.GonderAsync("INFO"));

        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint.
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        var port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
        var sunucu = Task.Run(async () =>
        {
            using var tcp = await dinleyici.AcceptTcpClientAsync();
            var akis = tcp.GetStream();
            var okur = new StreamReader(akis);
            async Task Cevap(string s) => await akis.WriteAsync(Encoding.UTF8.GetBytes(s));
            Assert.Equal("INFO 1", await okur.ReadLineAsync());
            // A 201 reply carries exactly one data line, which the client joins to the status line
            // with LF.
            await Cevap("201 INFO OK\r\n<xml/>\r\n");
            Assert.Equal("CLS", await okur.ReadLineAsync());
            // The leading empty line is skipped, and a 200 reply is read up to the next empty
            // line, giving "200 OK\na\nb".
            await Cevap("\r\n200 OK\r\na\r\nb\r\n\r\n");
            Assert.Equal("PLAY 1-10", await okur.ReadLineAsync()); // CR/LF komuttan ayıklanır
            // The server stays silent and keeps the socket open, so the third send fails by the
            // client's 300 ms timeout and not by a closed connection.
            await Task.Delay(2000);
        });

        using var istemci = new AmcpIstemci(port);
        await istemci.BaglanAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("201 INFO OK\n<xml/>", await istemci.GonderAsync("INFO 1"));
        Assert.Equal("200 OK\na\nb", await istemci.GonderAsync("CLS"));
        Assert.Equal("504 ZAMAN ASIMI", await istemci.GonderAsync("PLAY\r\n1-10", 300));
        await sunucu;
        dinleyici.Stop();
    }

    [Fact]
    public async Task Baglan_MotorKapandiysaHemenVazgecer()
    {
        using var istemci = new AmcpIstemci(1);
        // The second argument reports that the engine has shut down; returning true makes connect
        // throw at once instead of retrying for 30 s.
        var hata = await Assert.ThrowsAsync<InvalidOperationException>(() => istemci.BaglanAsync(TimeSpan.FromSeconds(30), () => true));
        Assert.Contains("kapandı", hata.Message);
    }
}
