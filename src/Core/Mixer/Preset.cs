/*
 * Plain data classes that System.Text.Json writes and reads to save and restore a mixer setup.
 * PresetDosyasi is the root: program and preview numbers, an optional raw settings object, lists
 * of inputs, transitions and overlays, and master audio. PresetGirdi carries one input's settings
 * and PresetOverlay one overlay channel's settings. The property initializers act as the values
 * used when a key is missing from the file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CynoBex.Core.Mixer;

/// <summary>
/// Kaydedilen mikser durumu: girdiler, geçişler, overlay'ler ve ana ses.
/// </summary>
public sealed class PresetDosyasi
{
    public int Surum { get; set; } = 1;
    public int Program { get; set; }
    public int Onizleme { get; set; }
    /// <summary>
    /// A null Ayarlar leaves the key out of the JSON entirely, and a missing key reads back as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonObject? Ayarlar { get; set; }
    /// <summary>
    /// A file that lacks these keys deserializes to empty lists rather than null, because the
    /// initializer value is kept.
    /// </summary>
    public List<PresetGirdi> Girdiler { get; set; } = new();
    public List<GecisAyari> Gecisler { get; set; } = new();
    public List<PresetOverlay> Overlayler { get; set; } = new();
    public int MasterSes { get; set; } = 100;
    public bool MasterSesAcik { get; set; } = true;
}

/// <summary>
/// Kaydedilen bir girdi. Boş bırakılabilen alanlar verilmediğinde girdinin kendi varsayılanı kullanılır.
/// </summary>
public sealed class PresetGirdi
{
    public GirdiTuru Tur { get; set; }
    public string Kaynak { get; set; } = "";
    public string Baslik { get; set; } = "";
    public int Ses { get; set; } = 100;
    public int Kategori { get; set; }
    public bool SesAcik { get; set; }
    public double KazancDb { get; set; }
    public double Denge { get; set; }
    /// <summary>
    /// The nullable fields tell "not saved" (null) apart from a saved false or zero, so the input's
    /// own default can be kept.
    /// </summary>
    public double? Hiz { get; set; }
    public bool Dongu { get; set; }
    public bool? Daraltik { get; set; }
    public bool OtomatikBasaSar { get; set; }
    public bool? HizCubugu { get; set; }
    public bool? OtomatikSonraki { get; set; }
    public bool? OtomatikIlk { get; set; }
    public bool MultiCorder { get; set; }
    public double? ResimAraligiSn { get; set; }
    public string? ResimEfekt { get; set; }
    public int? ResimEfektMs { get; set; }
    public double? IsaretGiris { get; set; }
    public double? IsaretCikis { get; set; }
    public bool? TarayiciFare { get; set; }
    public bool? TarayiciKlavye { get; set; }
    public bool? MixSadeceCikis { get; set; }
    public string? TallyCom { get; set; }
    public int? TallyNo { get; set; }
    public bool? KatmanlariDuzlestir { get; set; }
    public string? TiklamaEylemi { get; set; }
    public string? EnBoy { get; set; }
    /// <summary>
    /// These defaults of true mean that a file without the key restores the option as on, not off.
    /// </summary>
    public bool OtomatikSes { get; set; } = true;
    public string GoEylemi { get; set; } = "QuickPlay";
    public Gorunum Gorunum { get; set; } = new();
    public List<string> Liste { get; set; } = new();
    public List<Tetikleyici> Tetikleyiciler { get; set; } = new();
    public List<GirdiKatmani> Katmanlar { get; set; } = new();
    public List<EfektYuvasi> EfektYuvalari { get; set; } = new();
    public string Buslar { get; set; } = "M";
    public Dictionary<string, int>? BusMikser { get; set; }
    public Dictionary<string, double>? KanalSes { get; set; }
    public bool OtomatikOynat { get; set; } = true;
    public bool OtomatikDuraklat { get; set; } = true;
    public string PtzAdres { get; set; } = "";
    /// <summary>
    /// A missing key gives -1 here rather than 0.
    /// </summary>
    public int PtzPreset { get; set; } = -1;
    public string? PtzTur { get; set; }
    public bool? PtzTally { get; set; }
    public bool? PtzKucukResim { get; set; }
    public Guid PtzUst { get; set; }
    public Guid Anahtar { get; set; }
    public int? ListeIndex { get; set; }
    public int? BaslikPresetSirasi { get; set; }
    /// <summary>
    /// Each dictionary is one title preset's field map, and the property stays null when nothing
    /// was saved.
    /// </summary>
    public List<Dictionary<string, string>>? BaslikPresetleri { get; set; }
    public double? SayacSureSn { get; set; }
    public List<BaslikAlani> Alanlar { get; set; } = new();
    /// <summary>
    /// Oynuyor is written only when it has a value, so the playing state is stored just for inputs
    /// that set it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Oynuyor { get; set; }
    public int SesGecikmeMs { get; set; }
    public SesIsleme? SesIsleme { get; set; }
    public bool AlfaYoksay { get; set; }
    public bool Interlaced { get; set; }
    public bool Deinterlace { get; set; } = true;
    public string GirisSecenekleri { get; set; } = "";
    public string EkSesAygiti { get; set; } = "";
    public string SesKanali { get; set; } = "";
    public bool MikserdeGoster { get; set; } = true;
    public Guid MixProgram { get; set; }
    public Guid MixOnizleme { get; set; }
    public int KareGecikmesi { get; set; }
    /// <summary>
    /// WhenWritingDefault leaves out a position of 0, and a missing key reads back as 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double KonumMs { get; set; }
}

/// <summary>
/// Kaydedilen bir overlay kanalı.
/// </summary>
public sealed class PresetOverlay
{
    /// <summary>
    /// The defaults below match OverlayKanali's (EfektSureMs 500, Alfa 255, PipZoom 0.5,
    /// KirpX2/KirpY2 1, white border of 4), so keys missing from a file restore a channel with a
    /// fresh channel's values.
    /// </summary>
    public int Numara { get; set; }
    public double PipX { get; set; }
    public double PipY { get; set; }
    public double PipZoomX { get; set; }
    public double PipZoomY { get; set; }
    public string Efekt { get; set; } = "Fade";
    public int SureMs { get; set; }
    public int EfektSureMs { get; set; } = 500;
    public double Alfa { get; set; } = 255;
    public bool Pip { get; set; }
    public double PipZoom { get; set; } = 0.5;
    public double Donme { get; set; }
    public double KirpX1 { get; set; }
    public double KirpY1 { get; set; }
    public double KirpX2 { get; set; } = 1;
    public double KirpY2 { get; set; } = 1;
    public bool Kenarlik { get; set; }
    public string KenarRengi { get; set; } = "#FFFFFF";
    public double KenarKalinlik { get; set; } = 4;
}
