// Stand-in for "selvabex Engine", the outside CasparCG-derived video engine that cynoBex starts through
// MotorSunucusu and drives over AMCP. It reads the config MotorSunucusu writes (its path is the first
// argument), listens for AMCP on 127.0.0.1 at the configured port and keeps a model of channels, layers
// and consumers from the commands it gets, answering in the reply forms AmcpIstemci and the mixer parse.
// It renders nothing, plays no audio and sends no video or OSC.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

var ayar = XDocument.Load(args.Length > 0 ? args[0] : throw new ArgumentException("usage: Motor <config>")).Root!;
int port = (int)ayar.Element("controllers")!.Element("tcp")!.Element("port")!;
var kanallar = ayar.Element("channels")!.Elements("channel")
    .Select((k, i) => new Kanal(i + 1, (string?)k.Element("video-mode") ?? "1080p5000"))
    .ToDictionary(k => k.No);
var kilit = new object();
string[] tuketiciler = ["SCREEN", "AUDIO", "FILE", "STREAM", "NDI", "OMT", "DECKLINK", "SELVABEX_PREVIEW"];

var dinleyici = new TcpListener(IPAddress.Loopback, port);
dinleyici.Start();
Console.WriteLine($"Motor stand-in: AMCP 127.0.0.1:{port}, {kanallar.Count} channels");
while (true)
{
    var istemci = await dinleyici.AcceptTcpClientAsync();
    _ = Task.Run(() => OturumAsync(istemci));
}

async Task OturumAsync(TcpClient istemci)
{
    using var _ = istemci;
    var akis = istemci.GetStream();
    var okur = new StreamReader(akis, new UTF8Encoding(false));
    var yazar = new StreamWriter(akis, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
    try
    {
        while (await okur.ReadLineAsync() is { } satir)
        {
            if (satir.Trim().Length == 0) continue;
            string yanit;
            lock (kilit) yanit = Isle(Parcala(satir));
            await yazar.WriteLineAsync(yanit);
        }
    }
    catch (IOException) { }
}

string Isle(List<string> p)
{
    var komut = p[0].ToUpperInvariant();
    if (komut is "NDI" or "OMT" or "DECKLINK" && p.Count > 1 && p[1].Equals("LIST", StringComparison.OrdinalIgnoreCase))
        return $"200 {komut} LIST OK\r\n";
    if (komut is not ("PLAY" or "LOAD" or "LOADBG" or "PAUSE" or "RESUME" or "CLEAR" or "CALL" or "MIXER" or "ADD" or "REMOVE" or "INFO"))
        return "400 ERROR";
    if (p.Count < 2) return $"402 {komut} FAILED";
    var adres = p[1].Split('-');
    if (!int.TryParse(adres[0], out int no) || !kanallar.TryGetValue(no, out var kanal)) return $"401 {komut} ERROR";
    int? katmanNo = adres.Length > 1 && int.TryParse(adres[1], out int a) ? a : null;
    if (adres.Length > 1 && katmanNo is null) return $"403 {komut} ERROR";
    var kalanlar = p.Skip(2).ToList();
    var katman = kanal.Katmanlar.TryGetValue(katmanNo ?? 0, out var k) ? k : null;
    Katman KatmanAc() => katman ??= kanal.Katmanlar[katmanNo ?? 0] = new Katman();

    switch (komut)
    {
        case "INFO":
            return "201 INFO OK\r\n" + KanalXml(kanal).ToString(SaveOptions.DisableFormatting);
        case "PLAY" when kalanlar.Count == 0:
            if (katman is not { On: not null } && katman?.Arka is null) return "404 PLAY FAILED";
            if (katman!.Arka is { } arka) { (katman.On, katman.Arka) = (arka, null); katman.Cagrilar.Clear(); }
            katman.Duraklatildi = false;
            break;
        case "PLAY" or "LOAD":
            var yeni = KatmanAc();
            (yeni.On, yeni.Arka, yeni.Duraklatildi) = (string.Join(' ', kalanlar), null, komut == "LOAD");
            yeni.Cagrilar.Clear();
            break;
        case "LOADBG":
            if (kalanlar.Count == 0) return "402 LOADBG FAILED";
            KatmanAc().Arka = string.Join(' ', kalanlar);
            break;
        case "PAUSE" or "RESUME":
            if (katman?.On is null) return $"404 {komut} FAILED";
            katman.Duraklatildi = komut == "PAUSE";
            break;
        case "CLEAR":
            if (katmanNo is { } c) kanal.Katmanlar.Remove(c); else kanal.Katmanlar.Clear();
            break;
        case "CALL":
            if (katman?.On is null) return "404 CALL FAILED";
            if (kalanlar.Count == 0) return "402 CALL FAILED";
            katman.Cagrilar[kalanlar[0].Split('(')[0].ToUpperInvariant()] = string.Join(' ', kalanlar); // the last call of each function
            break;
        case "MIXER":
            if (kalanlar.Count == 0) return "402 MIXER FAILED";
            var ozellik = kalanlar[0].ToUpperInvariant();
            var karisim = katmanNo is null ? kanal.Karisim : KatmanAc().Karisim;
            var degerler = kalanlar.Skip(1).Where(d => !d.Equals("DEFER", StringComparison.OrdinalIgnoreCase)).ToList();
            if (ozellik == "COMMIT") break;
            karisim[ozellik] = string.Join(' ', degerler);
            break;
        case "ADD":
            if (kalanlar.Count == 0) return "402 ADD FAILED";
            // IMAGE writes a frame to the media folder; with nothing rendered there is none to write.
            if (!tuketiciler.Contains(kalanlar[0].ToUpperInvariant())) return "403 ADD FAILED";
            kanal.Tuketiciler[katmanNo ?? (kanal.Tuketiciler.Count == 0 ? 1 : kanal.Tuketiciler.Keys.Max() + 1)] = string.Join(' ', kalanlar);
            break;
        case "REMOVE":
            if (katmanNo is null) return "402 REMOVE FAILED";
            kanal.Tuketiciler.Remove(katmanNo.Value);
            break;
    }
    return $"202 {komut} OK";
}

XElement KanalXml(Kanal k) => new("channel",
    new XElement("video-mode", k.Bicim),
    new XElement("mixer", k.Karisim.Select(x => new XElement(x.Key.ToLowerInvariant(), x.Value))),
    new XElement("stage", new XElement("layer", k.Katmanlar.OrderBy(x => x.Key).Select(x => KatmanXml(x.Key, x.Value)))),
    new XElement("output", new XElement("port",
        k.Tuketiciler.OrderBy(x => x.Key).Select(x => new XElement($"port_{x.Key}", new XElement("consumer", x.Value))))));

XElement KatmanXml(int no, Katman k) => new($"layer_{no}",
    new XElement("foreground", new XElement("producer", k.On ?? "empty"), new XElement("paused", k.Duraklatildi ? "true" : "false"),
        k.Cagrilar.Values.Select(x => new XElement("call", x))),
    new XElement("background", new XElement("producer", k.Arka ?? "empty")),
    new XElement("mixer", k.Karisim.Select(x => new XElement(x.Key.ToLowerInvariant(), x.Value))));

// AMCP parameters: spaces separate them, double quotes group them, \" and \\ are escapes inside quotes.
static List<string> Parcala(string satir)
{
    var parcalar = new List<string>();
    var sb = new StringBuilder();
    bool tirnak = false, dolu = false;
    for (int i = 0; i < satir.Length; i++)
    {
        char c = satir[i];
        if (tirnak && c == '\\' && i + 1 < satir.Length) { sb.Append(satir[++i]); continue; }
        if (c == '"') { tirnak = !tirnak; dolu = true; continue; }
        if (!tirnak && char.IsWhiteSpace(c))
        {
            if (dolu) parcalar.Add(sb.ToString());
            sb.Clear(); dolu = false;
            continue;
        }
        sb.Append(c); dolu = true;
    }
    if (dolu) parcalar.Add(sb.ToString());
    return parcalar;
}

sealed record Kanal(int No, string Bicim)
{
    public Dictionary<int, Katman> Katmanlar { get; } = [];
    public Dictionary<int, string> Tuketiciler { get; } = [];
    public Dictionary<string, string> Karisim { get; } = [];
}

sealed class Katman
{
    public string? On, Arka;
    public bool Duraklatildi;
    public Dictionary<string, string> Cagrilar { get; } = [];
    public Dictionary<string, string> Karisim { get; } = [];
}
