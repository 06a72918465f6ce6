/*
 * Checks that every translation key and theme resource named in the source exists. It walks up
 * from the test binary to the folder holding CynoBex.sln and concatenates the .cs and .xaml files
 * under src, skipping bin, obj and Diller. Keys are pulled out with regular expressions and looked
 * up in the tr, en and de dictionaries in Diller, and resource lookups are compared with every
 * x:Key defined in XAML. Each assertion lists all missing entries at once.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CynoBex.Core;
using Xunit;

namespace CynoBex.Tests;

public class DilTests
{
    [Fact]
    public void HerMetinHerSozlukte()
    {
        var kok = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(kok.FullName, "CynoBex.sln"))) kok = kok.Parent!;
        var src = Path.Combine(kok.FullName, "src");
        string Oku(string desen) => string.Concat(Directory.GetFiles(src, desen, SearchOption.AllDirectories)
            .Where(f => !Regex.IsMatch(f, @"[\\/](bin|obj|Diller)[\\/]")).Select(File.ReadAllText));
        var cs = Oku("*.cs");
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // Each dictionary is the set of x:Key values on the root's child elements of
        // Diller/<lang>.xaml.
        var sozluk = new[] { "tr", "en", "de" }.ToDictionary(d => d, d => XDocument.Load(Path.Combine(src, "Diller", d + ".xaml"))
            .Root!.Elements().Select(e => (string?)e.Attribute(x + "Key")).ToHashSet());

        // Dil.T anahtarları ve XAML'in adını verdiği d_*/L_* kaynakları her sözlükte; Ceviri.Y metinleri tr ve de'de.
        var anahtarlar = Regex.Matches(cs, @"(?:\bDil\.|(?<![\w.]))T\(\s*""([^""\\]+)""\s*[,)]").Select(m => "d_" + m.Groups[1].Value)
            .Concat(Regex.Matches(Oku("*.xaml"), @"(?:Dynamic|Static)Resource\s+([dL]_\w+)").Select(m => m.Groups[1].Value))
            .SelectMany(k => new[] { "tr", "en", "de" }.Select(d => (d, k)));
        // Ceviri.Y texts are first turned into keys by Ceviri.Anahtar and are checked only in tr
        // and de.
        var ceviriler = Regex.Matches(cs, @"(?:\bCeviri\.|(?<![\w.]))Y\(\s*""([^""\\]+)""\s*[,)]")
            .SelectMany(m => new[] { "tr", "de" }.Select(d => (d, k: "d_" + Ceviri.Anahtar(m.Groups[1].Value))));
        // Distinct keeps one "lang: key" line per missing pair, however many times the key is
        // used.
        var eksik = anahtarlar.Concat(ceviriler).Where(t => !sozluk[t.d].Contains(t.k)).Select(t => t.d + ": " + t.k).Distinct();
        Assert.Empty(eksik);

        // Tema kaynakları: koddan ve XAML'den aranan her anahtar App.xaml'de ya da bir pencerenin kaynaklarında.
        var xaml = Oku("*.xaml");
        // Defined keys come from every XAML file, so a key found only in one window's resources
        // still counts.
        var tanimli = Regex.Matches(xaml, @"x:Key=""(\w+)""").Select(m => m.Groups[1].Value).ToHashSet();
        // String literals inside FindResource, TryFindResource, SetResourceReference and
        // Resources[...] count as lookups, except a literal preceded by "==", which is a
        // comparison.
        var aranan = Regex.Matches(cs, @"(?:Find|TryFind)Resource\(([^()]*)\)|SetResourceReference\([^,]+,([^)]*)\)|Resources\[([^\]]*)\]")
            .SelectMany(m => Regex.Matches(m.Value, @"(?<!==\s*)""(\w+)""").Select(l => l.Groups[1].Value))
            .Concat(Regex.Matches(xaml, @"(?:Dynamic|Static)Resource\s+(\w+)\s*\}").Select(m => m.Groups[1].Value))
            .Where(k => !k.StartsWith("d_") && !k.StartsWith("L_"));
        Assert.Empty(aranan.Where(k => !tanimli.Contains(k)).Distinct());
    }
}
