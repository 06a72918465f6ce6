namespace CynoBex.Core.Mixer;

/// <summary>Bir veri kaynağının çalışma zamanı durumu: okunan tablolar, tablo başına etkin satır ve otomatik ilerleme döngüleri.</summary>
public sealed class VeriDurumu(VeriKaynagi tanim)
{
    public VeriKaynagi Tanim { get; } = tanim;
    public List<VeriTablosu> Tablolar { get; set; } = [];
    public Dictionary<string, int> Sira { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CancellationTokenSource> Oto { get; } = new(StringComparer.OrdinalIgnoreCase);
    public SemaphoreSlim Kilit { get; } = new(1, 1);
    /// <summary>Kaynak kapatılınca iptal edilir; yenileme ve otomatik ilerleme döngüleri buna bağlıdır.</summary>
    public CancellationTokenSource Kapat { get; } = new();
    public bool Yuklendi { get; set; }
    public DateTime DosyaZamani { get; set; }
    public string? Hata { get; set; }
    public string? Ozet { get; set; }
}
