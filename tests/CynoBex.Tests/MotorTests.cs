/*
 * Tests the motor server, its AMCP channel commands, the OSC listener, encoder argument building
 * and video format parsing. BaslatAsync sets the environment variables first, then creates and
 * starts MotorSunucusu, then connects an AmcpIstemci to its AMCP port. Both are kept in fields so
 * Dispose can release them even when an assertion fails midway. Dispose also restores CYNOBEX_DATA
 * and removes the temporary folder. Tests that never call BaslatAsync leave both fields null.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CynoBex.Core.Engine;
using Xunit;

namespace CynoBex.Tests;

// Motor açılışı, mikserin yaptığı gibi: MotorSunucusu motor yerine geçen stubs/Motor'u (CYNOBEX_MOTOR) başlatır.
[Collection("CYNOBEX_DATA")]
public sealed class MotorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own empty data
    /// folder.
    /// </summary>
    private readonly string _veri = Directory.CreateTempSubdirectory("cynobex-motor-").FullName;
    /// <summary>
    /// Captured at construction, before BaslatAsync overwrites the variable, so Dispose can put
    /// back the earlier value; a null value removes the variable again.
    /// </summary>
    private readonly string? _eskiVeri = Environment.GetEnvironmentVariable("CYNOBEX_DATA");
    private MotorSunucusu? _motor;
    private AmcpIstemci? _amcp;

    public void Dispose()
    {
        // The client is released before the server it is connected to.
        _amcp?.Dispose();
        _motor?.Dispose();
        Environment.SetEnvironmentVariable("CYNOBEX_DATA", _eskiVeri);
        // Only IOException is swallowed, so a file still in use does not fail teardown; other
        // exceptions still surface.
        try { Directory.Delete(_veri, true); } catch (IOException) { }
    }

    private async Task<(MotorSunucusu, AmcpIstemci)> BaslatAsync()
    {
        Environment.SetEnvironmentVariable("CYNOBEX_DATA", _veri);
        // Points the server at the Motor.dll copied next to the test assembly; both variables are
        // set before the server is created.
        Environment.SetEnvironmentVariable("CYNOBEX_MOTOR", Path.Combine(AppContext.BaseDirectory, "Motor.dll"));
        _motor = new MotorSunucusu(_veri);
        await _motor.BaslatAsync();
        _amcp = new AmcpIstemci(_motor.AmcpPort);
        // Waits up to 60 seconds for the connection and also hands over a check that becomes true
        // once the motor is no longer running.
        await _amcp.BaglanAsync(TimeSpan.FromSeconds(60), () => !_motor.Calisiyor);
        return (_motor, _amcp);
    }

    /// <summary>
    /// Builds a raw OSC message: padded address, then a comma-prefixed type tag string, then the
    /// already-encoded argument bytes appended as they are.
    /// </summary>
    private static byte[] Osc(string adres, string turler, params byte[][] degerler)
    {
        // Pads to a multiple of 4 while always leaving at least one zero terminator: "/a" is 2
        // bytes, so (2+4)&~3 = 4 and it becomes "/a\0\0"; "#bundle" is 7 bytes, so it becomes 8.
        static byte[] Metin(string s) { var b = new byte[(Encoding.UTF8.GetByteCount(s) + 4) & ~3]; Encoding.UTF8.GetBytes(s, b); return b; }
        return [.. Metin(adres), .. Metin("," + turler), .. degerler.SelectMany(d => d)];
    }

    /// <summary>
    /// Big-endian 32-bit integer, the layout OSC uses for int arguments and bundle element sizes.
    /// </summary>
    private static byte[] Int(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); return b; }

    private static async Task<T> BekleAsync<T>(Func<T?> oku) where T : class
    {
        // Polls up to 100 times at 20 ms intervals, about two seconds, and returns the first
        // non-null result.
        for (int i = 0; i < 100; i++) { if (oku() is { } d) return d; await Task.Delay(20); }
        throw new TimeoutException();
    }

    [Fact]
    public async Task Motor_acilir_AMCP_katman_ve_tuketiciyi_tutar()
    {
        var (motor, amcp) = await BaslatAsync();
        Assert.True(motor.Calisiyor);
        Assert.Equal("202 PLAY OK", await amcp.GonderAsync($"PLAY 1-10 {Amcp.Yol(@"C:\v\a b.mp4")} LOOP"));
        Assert.Equal("202 ADD OK", await amcp.GonderAsync("ADD 1-700 FILE \"C:/k/a.mp4\" -codec:v libx264 -format mp4"));
        var bilgi = await amcp.GonderAsync("INFO 1");
        Assert.StartsWith("201 INFO OK\n", bilgi);
        Assert.Contains("<layer_10><foreground><producer>C:/v/a b.mp4 LOOP</producer>", bilgi);
        Assert.Contains("<port_700>", bilgi);
        // After REMOVE, INFO must show no port element at all.
        Assert.Equal("202 REMOVE OK", await amcp.GonderAsync("REMOVE 1-700"));
        Assert.DoesNotContain("<port_", await amcp.GonderAsync("INFO 1"));
    }

    [Fact]
    public async Task Mikserin_kullandigi_her_kanal_motorda_var_ve_kanallar_cakismaz()
    {
        var (_, amcp) = await BaslatAsync();
        // Range(15, 24) yields channels 15 to 38, so there are 28 fixed channels.
        int[] sabit = [1, 2, 3, 7, .. Enumerable.Range(15, 24)];
        int[] cikislar = [.. Enumerable.Range(2, 3).Select(MotorSunucusu.CikisKanali)];
        int[] buslar = [.. "ABCDEFG".Select(MotorSunucusu.BusKanali)];
        // Output 1 and bus M both land on channel 1, which is why they are left out of the lists
        // below.
        Assert.Equal(1, MotorSunucusu.CikisKanali(1));
        Assert.Equal(1, MotorSunucusu.BusKanali('M'));
        // 28 + 3 + 7 = 38 distinct values means no output or bus channel overlaps any other
        // channel.
        Assert.Equal(sabit.Length + 3 + 7, sabit.Concat(cikislar).Concat(buslar).Distinct().Count());
        foreach (var k in sabit.Concat(cikislar).Concat(buslar))
            Assert.StartsWith("201 INFO OK", await amcp.GonderAsync($"INFO {k}"));
        // The channel just past the highest one used must not exist and return a 401 error.
        Assert.StartsWith("401", await amcp.GonderAsync($"INFO {sabit.Concat(cikislar).Concat(buslar).Max() + 1}"));
    }

    [Fact]
    public async Task OSC_paketi_turleri_ve_tazelik()
    {
        int port;
        // Binding to port 0 gets a free port from the OS; the socket is closed before the listener
        // binds the same port.
        using (var s = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)s.Client.LocalEndPoint!).Port;
        using var osc = new OscDinleyici(port);
        using var udp = new UdpClient();
        var f = new byte[4]; BinaryPrimitives.WriteSingleBigEndian(f, -6.5f);
        var ic1 = Osc("/channel/3/stage/layer/100/foreground/paused", "T");
        // Types f, s, i: the float -6.5, the string "x" (the first 4 bytes of Osc("x", "") are the
        // padded "x"), and the int 3.
        var ic2 = Osc("/a", "fsi", f, Osc("x", "")[..4], Int(3));
        // Bundle layout: "#bundle\0", an 8-byte zero time tag, then each message preceded by its
        // length as a big-endian int.
        byte[] paket = [.. Osc("#bundle", "")[..8], .. new byte[8], .. Int(ic1.Length), .. ic1, .. Int(ic2.Length), .. ic2];
        // A 3-byte junk datagram goes first; the bundle that follows must still be decoded.
        await udp.SendAsync(new byte[] { 1, 2, 3 }, new IPEndPoint(IPAddress.Loopback, port));
        await udp.SendAsync(paket, new IPEndPoint(IPAddress.Loopback, port));
        Assert.Equal(true, await BekleAsync(() => osc.Ilk("/channel/3/stage/layer/100/foreground/paused")));
        // Only numeric arguments are returned, as doubles; the string between them is skipped.
        Assert.Equal(new[] { -6.5, 3.0 }, osc.Sayilar("/a"));
        Assert.Equal("x", osc.Degerler["/a"][1]);
        Assert.NotNull(osc.Taze("/a", 5000));
        await Task.Delay(60);
        // After a 60 ms wait, an age limit of 30 rejects the value, while the 5000 limit above
        // accepted it.
        Assert.Null(osc.Taze("/a", 30));
        Assert.Null(osc.Sayilar("/yok"));
    }

    [Fact]
    public void Kayit_ve_yayin_argumanlari_yalniz_farkli_bicimde_donusturur()
    {
        (Kodlayici.KanalCozunurluk, Kodlayici.KanalFps, Kodlayici.KanalIlerlemeli) = ("1920x1080", 25, false);
        // Reads the static channel format set just above, which stays set for later tests. A
        // recording matching the interlaced 1080/25 channel gets no filter and keeps interlaced
        // encoding flags.
        var kayit = Kodlayici.KayitArgumanlari("libx264", 8000, 25, "1920x1080");
        Assert.DoesNotContain("-filter:v", kayit);
        Assert.Contains("-flags:v +ildct+ilme", kayit);
        Assert.EndsWith(" ", kayit);
        // A different size and rate brings in deinterlacing, scaling and rate conversion.
        Assert.Contains("-filter:v \"yadif,scale=1280:720,fps=50\"", Kodlayici.KayitArgumanlari("libx264", 8000, 50, "1280x720"));
        var yayin = Kodlayici.YayinArgumanlari("libx264", 4000, 25, "1920x1080", "high", "p4", 2, true);
        // An interlaced source gets deinterlaced for streaming even at the same size and rate.
        Assert.Contains("-filter:v \"yadif\"", yayin);
        Assert.Contains("-preset:v veryfast -profile:v high", yayin);
        // The expected 50 equals the 2 passed in times the 25 fps.
        Assert.Contains("-g:v 50 ", yayin);
        Assert.True(Kodlayici.IcKare(Kodlayici.Coz("prores")));
        // Which encoder "auto" picks depends on the machine, so either answer is accepted.
        Assert.Contains(Kodlayici.Coz("auto"), new[] { "h264_nvenc", "libx264" });
    }

    [Theory]
    [InlineData("1080i5000", 25.0, 1920, 1080)]
    [InlineData("1080p5994", 59.94, 1920, 1080)]
    [InlineData("720p5000", 50.0, 1280, 720)]
    public void Video_bicimi_kare_hizi_ve_cozunurluk_verir(string bicim, double hiz, int gen, int yuk)
    {
        var m = new MotorSunucusu(_veri) { VideoBicimi = bicim };
        // Compared to two decimals; for 1080i5000 the expected 25 is half of the 50 in the format
        // name.
        Assert.Equal(hiz, m.KareHizi, 2);
        Assert.Equal((gen, yuk), m.Cozunurluk);
    }
}
