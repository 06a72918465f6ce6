/*
 * Starts the engine process and manages its lifetime. BaslatAsync first has the OS pick one free
 * TCP port and one free UDP port on loopback. It then writes an XML settings file that embeds
 * those two ports, so that step must come after the ports are chosen. Finally it launches either
 * the engine executable or a .dll through the dotnet host, passing the settings path as the last
 * argument. KareHizi and Cozunurluk both parse VideoBicimi. MotorSurecleri reports statistics from
 * the live process, and Dispose kills the whole process tree and clears Surec so that a later
 * start is possible.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CynoBex.Core.Engine;

/// <summary>
/// selvabex Engine sürecini başlatır: boş portları seçer, motor ayar dosyasını yazar, süreci açar ve kapatır.
/// CYNOBEX_MOTOR ortam değişkeni motor klasöründeki yerine başka bir çalıştırılabilir dosya gösterebilir
/// (.dll ise dotnet ile çalıştırılır).
/// </summary>
public sealed class MotorSunucusu : IDisposable
{
    private const string MotorDegiskeni = "CYNOBEX_MOTOR";
    // 1 PGM, 2 PVW, 3 SRC, 4-6 çıkış 2-4, 7 MultiView, 8-14 bus A-G, 15-24 kompozit/mix,
    // 25-32 ayna/kayıt, 33-34 tam ekran girdisi, 35 kulaklık, 36-38 kayıt/yayın/harici karışımı.
    private const int KanalSayisi = 38;

    public MotorSunucusu(string veriKoku) => VeriKlasoru = veriKoku;

    public string VideoBicimi { get; init; } = "1080p5000";
    public bool SistemSesi { get; init; } = true;
    public string DonanimCozucu { get; init; } = "auto";

    public string VeriKlasoru { get; }
    public string MotorKlasoru { get; } = Path.Combine(AppContext.BaseDirectory, "motor");
    private string AyarDosyasi => Path.Combine(VeriKlasoru, "motor", "motor.config");
    public int AmcpPort { get; private set; }
    public int OscPort { get; private set; }
    public Process? Surec { get; private set; }
    public bool Calisiyor => Surec is { HasExited: false };

    /// <summary>Çıkış 1 programın kendisidir (kanal 1); 2-4 çıkışları 4-6 kanallarındadır.</summary>
    public static int CikisKanali(int n) => n <= 1 ? 1 : n + 2;

    /// <summary>A-G busları 8-14 kanallarında; Master (M) program kanalıdır.</summary>
    public static int BusKanali(char h) => char.ToUpperInvariant(h) is var b and >= 'A' and <= 'G' ? 8 + (b - 'A') : 1;

    /// <summary>
    /// Captures four groups: height digits, p or i, the two integer rate digits and the two
    /// fractional digits, so "1080i5994" yields 1080, i, 59 and 94. Any other shape fails, and the
    /// two properties then fall back to defaults.
    /// </summary>
    private Match Bicim => Regex.Match(VideoBicimi ?? "", @"^(\d+)([pi])(\d{2})(\d{2})$");

    /// <summary>Kare hızı: "1080p5994" → 59.94, geçmeli biçimde alan hızının yarısı ("1080i5000" → 25).</summary>
    public double KareHizi
    {
        get
        {
            var m = Bicim;
            if (!m.Success) return 25;
            double hiz = int.Parse(m.Groups[3].Value) + int.Parse(m.Groups[4].Value) / 100.0;
            // 23.98, 29.97, 59.94: NTSC hızları tam değerin 1000/1001'idir.
            if (m.Groups[4].Value != "00") hiz = Math.Ceiling(hiz) * 1000 / 1001;
            return m.Groups[2].Value == "i" ? hiz / 2 : hiz;
        }
    }

    public (int gen, int yuk) Cozunurluk
    {
        get
        {
            var m = Bicim;
            int yuk = m.Success ? int.Parse(m.Groups[1].Value) : 1080;
            // Width is a 16:9 width forced to an even number. For 1080, 1920 + 1 = 1921 and & ~1
            // gives 1920. For 480, 853 + 1 = 854 stays 854.
            return ((yuk * 16 / 9 + 1) & ~1, yuk);
        }
    }

    public async Task BaslatAsync()
    {
        // A second call while the process is alive does nothing and keeps the current ports.
        if (Calisiyor) return;
        AmcpPort = BosPort(SocketType.Stream, ProtocolType.Tcp);
        OscPort = BosPort(SocketType.Dgram, ProtocolType.Udp);
        await AyarYazAsync();
        var ozel = Environment.GetEnvironmentVariable(MotorDegiskeni);
        // The environment variable, when set, replaces the default executable path and is resolved
        // to a full path.
        var exe = string.IsNullOrWhiteSpace(ozel) ? Path.Combine(MotorKlasoru, "selvabex Engine.exe") : Path.GetFullPath(ozel);
        if (!File.Exists(exe)) throw new FileNotFoundException($"selvabex Engine bulunamadı: {exe}", exe);
        var dll = exe.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        // A .dll target runs under DOTNET_HOST_PATH, or "dotnet" from PATH, with the .dll as the
        // first argument.
        var psi = new ProcessStartInfo(dll ? Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet" : exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        if (dll) psi.ArgumentList.Add(exe);
        psi.ArgumentList.Add(AyarDosyasi);
        Surec = Process.Start(psi) ?? throw new InvalidOperationException("selvabex Engine başlatılamadı");
        Gunluk.Yaz($"selvabex Engine başladı: {exe} (PID {Surec.Id}, AMCP {AmcpPort}, OSC {OscPort})");
    }

    private static int BosPort(SocketType tur, ProtocolType protokol)
    {
        using var s = new Socket(AddressFamily.InterNetwork, tur, protokol);
        // Binding to port 0 makes the OS assign a free port. The socket is closed on return, which
        // leaves the port for the engine to bind.
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    /// <summary>CasparCG biçiminde motor ayarı: yollar, kanallar, AMCP portu, OSC istemcisi.</summary>
    private async Task AyarYazAsync()
    {
        // Creates the folder if it is missing and returns it with forward slashes and a trailing
        // slash. For example, C:\veri\motor\media becomes C:/veri/motor/media/.
        string Klasor(string ad)
        {
            var yol = Path.Combine(VeriKlasoru, "motor", ad);
            Directory.CreateDirectory(yol);
            return yol.Replace('\\', '/') + "/";
        }
        // All 38 channels are identical: the same video mode and no consumers.
        var xml = new XElement("configuration",
            new XElement("paths",
                new XElement("media-path", Klasor("media")),
                new XElement("log-path", Klasor("log")),
                new XElement("data-path", Klasor("data")),
                new XElement("template-path", Klasor("template"))),
            new XElement("channels", Enumerable.Range(1, KanalSayisi).Select(_ =>
                new XElement("channel", new XElement("video-mode", VideoBicimi), new XElement("consumers")))),
            new XElement("controllers",
                new XElement("tcp", new XElement("port", AmcpPort), new XElement("protocol", "AMCP"))),
            new XElement("osc",
                new XElement("disable-send-to-amcp-clients", true),
                new XElement("predefined-clients",
                    new XElement("predefined-client", new XElement("address", "127.0.0.1"), new XElement("port", OscPort)))),
            new XElement("ffmpeg", new XElement("producer", new XElement("hwaccel", DonanimCozucu))));
        // File.Create truncates any earlier settings file.
        await using var akis = File.Create(AyarDosyasi);
        await xml.SaveAsync(akis, SaveOptions.None, CancellationToken.None);
    }

    /// <summary>Motor sürecinin toplam işlemci süresi, çalışma belleği ve durumu.</summary>
    public (TimeSpan cpu, long bellek, string durum) MotorSurecleri()
    {
        // Before any start, or after Dispose, this returns zero values and "-".
        if (Surec is not { } s) return (TimeSpan.Zero, 0, "-");
        // Refresh discards cached process data so that the CPU time and working set are current.
        s.Refresh();
        if (s.HasExited) return (TimeSpan.Zero, 0, "exit " + s.ExitCode.ToString(CultureInfo.InvariantCulture));
        return (s.TotalProcessorTime, s.WorkingSet64, "PID " + s.Id);
    }

    public void Dispose()
    {
        if (Surec is not { } s) return;
        try
        {
            if (!s.HasExited)
            {
                // Kills child processes as well and waits at most 3 seconds. If the process exits
                // between the check and the kill, the resulting exception is swallowed.
                s.Kill(entireProcessTree: true);
                s.WaitForExit(3000);
            }
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        s.Dispose();
        // Clearing Surec makes Calisiyor false, so BaslatAsync can launch a fresh process.
        Surec = null;
    }
}
