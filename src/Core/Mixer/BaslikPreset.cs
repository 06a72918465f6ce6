using System.Text.Json;

namespace CynoBex.Core.Mixer;

/// <summary>Adlı başlık önayarı: alan adı → değer.</summary>
public sealed class BaslikPreset
{
    public string Ad { get; set; } = "";
    public Dictionary<string, string> Degerler { get; set; } = [];

    /// <summary>Düzenlenebilir listede görünen ve <see cref="BaslikPresetDeposu.Al"/> ile aranan metin.</summary>
    public override string ToString() => Ad;
}

/// <summary>Adlı başlık önayarlarını veri klasöründeki bir JSON dosyasında tutar.</summary>
public sealed class BaslikPresetDeposu
{
    private readonly string _yol;
    private readonly List<BaslikPreset> _liste = [];

    public BaslikPresetDeposu(string yol)
    {
        _yol = yol;
        try
        {
            if (File.Exists(yol)) _liste = JsonSerializer.Deserialize<List<BaslikPreset>>(File.ReadAllText(yol)) ?? [];
        }
        catch (Exception ex) { Gunluk.Yaz("Başlık önayarları okunamadı: " + ex.Message); }
    }

    /// <summary>Kayıt sırasıyla; öğeler aynı nesneler olduğundan seçim yeniden yüklemede korunur.</summary>
    public IList<BaslikPreset> Liste() => _liste.ToList();

    public BaslikPreset? Al(string ad) => _liste.FirstOrDefault(p => p.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase));

    /// <summary>Aynı adlı önayarın değerlerini değiştirir, yoksa ekler; dosya hemen yazılır.</summary>
    public void Kaydet(string ad, IDictionary<string, string> degerler)
    {
        var p = Al(ad);
        if (p is null) _liste.Add(p = new BaslikPreset { Ad = ad });
        p.Degerler = new Dictionary<string, string>(degerler);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_yol)!);
            File.WriteAllText(_yol + ".tmp", JsonSerializer.Serialize(_liste));
            File.Move(_yol + ".tmp", _yol, true);
        }
        catch (Exception ex) { Gunluk.Yaz("Başlık önayarları yazılamadı: " + ex.Message); }
    }
}
