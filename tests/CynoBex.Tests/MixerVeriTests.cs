/*
 * Tests reading data sources (CSV, JSON, Atom, Excel and HTTP URLs) into VeriTablosu tables,
 * together with the helpers that classify addresses, summarise tables and format values. Each test
 * class instance creates its own temp folder, and Dispose deletes it, so the files of one test
 * never meet another's. The Excel file is assembled as a minimal zip package by hand, and the URL
 * test serves a single response from a loopback TcpListener. One test also captures MIDI controls
 * through MixerMidi, feeding messages via reflection into MidiGirisi's private callback.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using CynoBex.Core;
using CynoBex.Core.Mixer;
using Xunit;

namespace CynoBex.Tests;

public sealed class MixerVeriTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test and disposes it afterwards, so each test gets a
    /// fresh folder.
    /// </summary>
    private readonly string _klasor = Directory.CreateTempSubdirectory("cynobex-veri-").FullName;

    public void Dispose() => Directory.Delete(_klasor, true);

    private string Dosya(string ad, string icerik)
    {
        var yol = Path.Combine(_klasor, ad);
        File.WriteAllText(yol, icerik);
        return yol;
    }

    [Fact]
    public async Task CsvBaslikSatiriVeTirnakliHucreOkunur()
    {
        // The semicolon delimiter is picked up from the data, a quoted cell keeps its semicolon,
        // doubled quotes become one, and the blank line is skipped.
        var yol = Dosya("skor.csv", "Takım;Skor;Not\r\n\"Ev; Sahibi\";3;\"dedi ki \"\"gol\"\"\"\r\n\r\nMisafir;1\r\n");
        // The table is named after the file, "skor", not after the source name "v".
        var t = Assert.Single(await VeriKaynaklari.OkuAsync(new VeriKaynagi { Ad = "v", Dosya = yol }, default));
        Assert.Equal("skor", t.Ad);
        Assert.Equal(["Takım", "Skor", "Not"], t.Sutunlar);
        Assert.Equal(2, t.Satirlar.Count);
        Assert.Equal("Ev; Sahibi", t.Deger(0, "Takım"));
        // Column lookup ignores case, and the short row "Misafir;1" reads "" for the missing Not
        // cell.
        Assert.Equal("dedi ki \"gol\"", t.Deger(0, "not"));
        Assert.Equal("", t.Deger(1, "Not"));
    }

    [Fact]
    public async Task BasliksizCsvSutunHarfiAlir()
    {
        // With no header row, columns are named A, B and the first line is row 0, so row 1 is
        // "c,d".
        var yol = Dosya("b.csv", "a,b\nc,d\n");
        var t = (await VeriKaynaklari.OkuAsync(new VeriKaynagi { Dosya = yol, IlkSatirBaslik = false }, default))[0];
        Assert.Equal(["A", "B"], t.Sutunlar);
        Assert.Equal("c", t.Deger(1, "A"));
    }

    [Fact]
    public async Task JsonYoluVeAlanlarSatirVerir()
    {
        var yol = Dosya("d.json", """{ "veri": { "ogeler": [ { "ad": "Ali", "yas": 30, "adres": { "il": "Ankara" } }, { "ad": "Ay\u015fe" } ] } }""");
        // The path may start with "$." and the field list may contain spaces and dotted nested
        // names; numbers come back as text and missing fields as "".
        var t = (await VeriKaynaklari.OkuAsync(new VeriKaynagi { Dosya = yol, Yol = "$.veri.ogeler", Alanlar = "ad, yas, adres.il" }, default))[0];
        Assert.Equal(2, t.Satirlar.Count);
        Assert.Equal("30", t.Deger(0, "yas"));
        Assert.Equal("Ankara", t.Deger(0, "adres.il"));
        Assert.Equal("Ayşe", t.Deger(1, "ad"));
        Assert.Equal("", t.Deger(1, "yas"));

        // A slash-separated path works too; with no field list only the plain fields become
        // columns, so the nested adres object is not one.
        var hepsi = (await VeriKaynaklari.OkuAsync(new VeriKaynagi { Dosya = yol, Yol = "veri/ogeler" }, default))[0];
        Assert.Equal(["ad", "yas"], hepsi.Sutunlar);
        // A path that finds nothing throws VeriKaynagiHatasi instead of returning an empty table.
        await Assert.ThrowsAsync<VeriKaynagiHatasi>(() => VeriKaynaklari.OkuAsync(new VeriKaynagi { Dosya = yol, Yol = "yok" }, default));
    }

    [Fact]
    public async Task AtomOgesiVeHrefBaglantisiOkunur()
    {
        // Each Atom entry becomes a row, and the link column takes the href attribute because the
        // link element has no text.
        var yol = Dosya("f.atom", """<feed xmlns="http://www.w3.org/2005/Atom"><entry><title>Haber</title><link href="http://127.0.0.1/h"/></entry></feed>""");
        var t = (await VeriKaynaklari.OkuAsync(new VeriKaynagi { Dosya = yol }, default))[0];
        Assert.Equal("Haber", t.Deger(0, "title"));
        Assert.Equal("http://127.0.0.1/h", t.Deger(0, "link"));
    }

    [Fact]
    public async Task ExcelSayfalariTabloOlur()
    {
        var yol = Path.Combine(_klasor, "k.xlsx");
        using (var zip = ZipFile.Open(yol, ZipArchiveMode.Create))
        {
            // Each part is written as its own zip entry, which is all the reader needs from an
            // .xlsx package.
            void Yaz(string ad, string xml) { using var w = new StreamWriter(zip.CreateEntry(ad).Open()); w.Write(xml); }
            const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            Yaz("xl/workbook.xml", $"""<workbook xmlns="{ns}" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="Liste" sheetId="1" r:id="rId1"/></sheets></workbook>""");
            Yaz("xl/_rels/workbook.xml.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Target="worksheets/sheet1.xml"/></Relationships>""");
            // The second shared string is split into two runs that must be joined to "Zeynep".
            Yaz("xl/sharedStrings.xml", $"""<sst xmlns="{ns}"><si><t>Ad</t></si><si><r><t>Ze</t></r><r><t>ynep</t></r></si></sst>""");
            // Row 1 has A (a shared string) and C (an inline string) but no B, and C2 is a plain
            // number.
            Yaz("xl/worksheets/sheet1.xml", $"""<worksheet xmlns="{ns}"><sheetData><row r="1"><c r="A1" t="s"><v>0</v></c><c r="C1" t="inlineStr"><is><t>Puan</t></is></c></row><row r="2"><c r="A2" t="s"><v>1</v></c><c r="C2"><v>7.5</v></c></row></sheetData></worksheet>""");
        }
        var t = Assert.Single(await VeriKaynaklari.OkuAsync(new VeriKaynagi { Dosya = yol }, default));
        Assert.Equal("Liste", t.Ad);
        // The sheet name becomes the table name, and the missing column B is named by its letter.
        Assert.Equal(["Ad", "B", "Puan"], t.Sutunlar);
        Assert.Equal("Zeynep", t.Deger(0, "Ad"));
        // The number is kept as written, "7.5", not reformatted.
        Assert.Equal("7.5", t.Deger(0, "Puan"));
    }

    [Fact]
    public async Task EksikDosyaAnahtarliHataVerir()
    {
        var h = await Assert.ThrowsAsync<VeriKaynagiHatasi>(() =>
            VeriKaynaklari.OkuAsync(new VeriKaynagi { Dosya = Path.Combine(_klasor, "yok.csv") }, default));
        // Anahtar carries the error key, so callers can show their own text.
        Assert.Equal("vk_hata_dosya_yok", h.Anahtar);
    }

    [Fact]
    public void UzakAdresApiIcinAyirtEdilir()
    {
        // Surrounding spaces are trimmed, and an http(s) address comes back as a Uri with its
        // port.
        Assert.True(VeriKaynaklari.UzakAdres(" https://127.0.0.1:8443/a.json ", out var u));
        Assert.Equal(8443, u!.Port);
        // Local paths and file URIs are not remote.
        Assert.False(VeriKaynaklari.UzakAdres(Path.Combine(_klasor, "a.csv"), out _));
        Assert.False(VeriKaynaklari.UzakAdres("file:///tmp/a.csv", out _));
        // A Google Sheets address is recognised by its form and any other http address is a plain
        // Url, for which YerelYol gives null.
        Assert.Equal("GoogleSheets", VeriKaynaklari.TurCoz(new VeriKaynagi { Dosya = "https://docs.google.com/spreadsheets/d/x/edit#gid=0" }));
        Assert.Equal("Url", VeriKaynaklari.TurCoz(new VeriKaynagi { Dosya = "http://127.0.0.1/veri" }));
        Assert.Null(VeriKaynaklari.YerelYol(new VeriKaynagi { Dosya = "http://127.0.0.1/a.csv" }));
    }

    [Fact]
    public async Task UrlIcerigiBicimindenOkunur()
    {
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        var sunucu = Task.Run(async () =>
        {
            using var c = await dinleyici.AcceptTcpClientAsync();
            var s = c.GetStream();
            // leaveOpen keeps the network stream usable after the reader has consumed the request
            // headers up to the blank line.
            using (var r = new StreamReader(s, leaveOpen: true))
                while (!string.IsNullOrEmpty(await r.ReadLineAsync())) { }
            var govde = Encoding.UTF8.GetBytes("[{\"skor\":\"2-1\"}]");
            await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {govde.Length}\r\nConnection: close\r\n\r\n"));
            await s.WriteAsync(govde);
        });
        var adres = $"http://127.0.0.1:{((IPEndPoint)dinleyici.LocalEndpoint).Port}/canli";
        // The URL has no extension, so the JSON array must be recognised from the body.
        var t = (await VeriKaynaklari.OkuAsync(new VeriKaynagi { Ad = "canli", Dosya = adres }, default))[0];
        await sunucu;
        dinleyici.Stop();
        Assert.Equal("2-1", t.Deger(0, "skor"));
    }

    [Fact]
    public void MidiYakalamaNotaKapanisiniSuzerKisayoldanOlayAlir()
    {
        var giris = new MidiGirisi();
        var ayarlar = new Ayarlar();
        // The existing shortcut on CC 7 lets the capture report its function and input.
        ayarlar.Kisayollar.Add(new Kisayol { Tus = "MIDI CC 7", Fonksiyon = "InputVolume", Girdi = "3" });
        var midi = new MixerMidi(giris, ayarlar);
        MixerMidi.Yakalama? y = null;
        midi.SonrakiDenetimiYakala(s => y = s);
        var cagri = typeof(MidiGirisi).GetMethod("GeriCagri", BindingFlags.NonPublic | BindingFlags.Instance)!;
        void Gonder(int p1) => cagri.Invoke(giris, [(nint)0, 0x3C3u, (nint)0, (nint)p1, (nint)0]);
        // A note-on with velocity 0 is treated as a release and ignored, so nothing is captured.
        Gonder(0x003C90);
        Assert.Null(y);
        // CC 7 on channel 2 (0xB1) is captured with function InputVolume, input 3, channel 2 and
        // number 7.
        Gonder(0x4007B1);
        Assert.Equal(new MixerMidi.Yakalama("MIDI CC 7", "InputVolume", 3, false, 2, 7), y);
        // The capture fires only once, so the following note does not replace it.
        Gonder(0x7F3C90);
        Assert.Equal(7, y!.No);

        // Learning an existing name moves it to the end instead of adding a duplicate.
        midi.Ogren("MIDI Note 1");
        midi.Ogren("MIDI Note 2");
        midi.Ogren("MIDI Note 1");
        Assert.Equal(["MIDI Note 2", "MIDI Note 1"], midi.Ornekler.Select(o => o.Ad));
    }

    [Fact]
    public void OzetVeBicimKurallari()
    {
        // Builds a one-row table with a single column a holding the given text.
        VeriTablosu T(string d) { var t = new VeriTablosu { Ad = "t" }; t.SatirEkle(new() { ["a"] = d }); return t; }
        // The summary depends only on content: equal tables match and a changed cell gives a
        // different summary.
        Assert.Equal(VeriKaynaklari.Ozet([T("1")]), VeriKaynaklari.Ozet([T("1")]));
        Assert.NotEqual(VeriKaynaklari.Ozet([T("1")]), VeriKaynaklari.Ozet([T("2")]));
        Assert.Equal("Skor: x", VeriKaynaklari.Bicimle("Skor: {0}", "x"));
        // A broken format string leaves the value as it is instead of throwing.
        Assert.Equal("abc", VeriKaynaklari.Bicimle("{0:N2", "abc"));
        // A refresh interval of 0 becomes 60 seconds, and 1 is raised to 5.
        Assert.Equal(60, VeriKaynaklari.YenilemeAraligi(new VeriKaynagi { YenilemeSn = 0 }));
        Assert.Equal(5, VeriKaynaklari.YenilemeAraligi(new VeriKaynagi { YenilemeSn = 1 }));
    }
}
