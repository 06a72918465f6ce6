/*
 * Models one mixer input as an observable object that a UI can bind to. Most settable properties
 * go through the base Ata method, so listeners hear of a change only when the stored value really
 * differs. Properties computed from others (KisaBaslik, Ilerleme) are announced by hand with
 * Bildir when the value they depend on changes. Several setters clamp the value before comparing
 * it. Many plain auto-properties raise no notification at all, which is why MixDegisti exists. The
 * extension class maps each input kind to a type string.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows;

namespace CynoBex.Core.Mixer;

public static class GirdiTuruUzanti
{
    /// <summary>
    /// Some kinds share a string: Camera and Desktop both give "Capture", and Output and Preview
    /// both give "Mix". Any kind not listed yields its enum name, so GirdiTuru.Video gives "Video".
    /// </summary>
    public static string VmixTuru(this GirdiTuru t) => t switch
    {
        GirdiTuru.Audio => "AudioFile",
        GirdiTuru.Camera => "Capture",
        GirdiTuru.List => "VideoList",
        GirdiTuru.Title => "GT",
        GirdiTuru.AudioInput => "Audio",
        GirdiTuru.Desktop => "Capture",
        GirdiTuru.Output => "Mix",
        GirdiTuru.Preview => "Mix",
        GirdiTuru.PowerPoint => "PowerPoint",
        GirdiTuru.Virtual => "Virtual",
        _ => t.ToString(),
    };
}

public sealed class Girdi : Gozlenebilir, INamedInput
{
    /// <summary>Tetikleyici hedefi olarak girdi numarası; <see cref="MixerMotoru.Bul"/> numarayı çözer.</summary>
    string INamedInput.ID => Numara.ToString();
    /// <summary>
    /// Each new instance gets a fresh Guid. The setter lets it be replaced, and layers and mix
    /// slots refer to inputs by this value.
    /// </summary>
    public Guid Anahtar { get; set; } = Guid.NewGuid();
    public int Katman { get; init; }
    public GirdiTuru Tur { get; init; } = GirdiTuru.Video;
    private int _numara;
    private bool _oynuyor, _dongu;
    private double _konumMs, _sureMs, _denge, _kazanc;
    private int _kategori;
    public int Numara { get => _numara; set => Ata(ref _numara, value); }
    private string _baslik = "";

    public string Baslik
    {
        get => _baslik;
        // KisaBaslik is computed from Baslik, so it is announced only when Ata reports that the
        // title really changed.
        set { if (Ata(ref _baslik, value)) Bildir(nameof(KisaBaslik)); }
    }

    // Overlay etiketleri için — uzun başlıklar taşmasın diye 26 karakterde kesiliyor.
    public string KisaBaslik
        => Baslik.Length <= 26 ? Baslik : Baslik[..26];
    private string _kaynak = "";
    public string Kaynak { get => _kaynak; set => Ata(ref _kaynak, value); }
    public bool Oynuyor { get => _oynuyor; set => Ata(ref _oynuyor, value); }
    private bool _bitti;
    public bool Bitti { get => _bitti; set => Ata(ref _bitti, value); }
    /// <summary>
    /// Bitti takes precedence, so a finished input reports "Completed" even while Oynuyor is still
    /// true.
    /// </summary>
    public string VmixDurumu => Bitti ? "Completed" : (Oynuyor ? "Running" : "Paused");
    public bool Dongu { get => _dongu; set => Ata(ref _dongu, value); }
    /// <summary>
    /// Ilerleme depends on both KonumMs and SureMs, so each of their setters also announces it.
    /// </summary>
    public double KonumMs { get => _konumMs; set { if (Ata(ref _konumMs, value)) Bildir(nameof(Ilerleme)); } }
    public double SureMs { get => _sureMs; set { if (Ata(ref _sureMs, value)) Bildir(nameof(Ilerleme)); } }
    /// <summary>
    /// For example, KonumMs 1500 and SureMs 3000 give 0.5. A position past the end clamps to 1, and
    /// a zero or negative duration returns 0 instead of dividing.
    /// </summary>
    public double Ilerleme => SureMs > 0 ? Math.Clamp(KonumMs / SureMs, 0, 1) : 0;
    private bool _sesAcik = true, _otomatikSes = true;
    private bool _solo;
    private int _ses = 100;
    public bool SesAcik { get => _sesAcik; set => Ata(ref _sesAcik, value); }
    public bool OtomatikSes { get => _otomatikSes; set => Ata(ref _otomatikSes, value); }
    public bool Solo { get => _solo; set => Ata(ref _solo, value); }
    private string _buslar = "M";
    public string Buslar { get => _buslar; set => Ata(ref _buslar, value); }
    public Dictionary<char, int> BusMikser { get; set; } = [];
    public Dictionary<string, double> KanalSes { get; set; } = [];
    public bool CanliDuraklatildi { get; set; }
    /// <summary>
    /// Clamping runs before the equality check, so setting 150 when the value is already 100 stores
    /// nothing and raises no notification.
    /// </summary>
    public int Ses { get => _ses; set => Ata(ref _ses, Math.Clamp(value, 0, 100)); }
    public double Denge { get => _denge; set => Ata(ref _denge, Math.Clamp(value, -1, 1)); }
    /// <summary>
    /// Values are held between 0 and 24, so a negative gain is stored as 0.
    /// </summary>
    public double KazancDb { get => _kazanc; set => Ata(ref _kazanc, Math.Clamp(value, 0, 24)); }
    public int Kategori { get => _kategori; set => Ata(ref _kategori, value); }
    public bool SesVar => Tur is GirdiTuru.Video or GirdiTuru.Audio or GirdiTuru.NDI or GirdiTuru.OMT
        or GirdiTuru.Camera or GirdiTuru.Stream or GirdiTuru.Browser or GirdiTuru.List
        or GirdiTuru.AudioInput or GirdiTuru.VideoDelay;
    public bool OynatilabilirVideo => Tur is GirdiTuru.Video or GirdiTuru.Audio or GirdiTuru.List
        or GirdiTuru.Photos or GirdiTuru.ImageSequence;
    private Rect _hucre = new(0, 0, 1, 1);
    public Rect Hucre { get => _hucre; set => Ata(ref _hucre, value); }
    public Gorunum Gorunum { get; set; } = new();
    private bool _programda, _onizlemede;
    public bool Programda { get => _programda; set => Ata(ref _programda, value); }
    public bool Onizlemede { get => _onizlemede; set => Ata(ref _onizlemede, value); }
    private string _overlayEtiketi = "";
    public string OverlayEtiketi { get => _overlayEtiketi; set => Ata(ref _overlayEtiketi, value); }
    private double _seviyeSol, _seviyeSag;
    public double SeviyeSol { get => _seviyeSol; set => Ata(ref _seviyeSol, value); }
    public double SeviyeSag { get => _seviyeSag; set => Ata(ref _seviyeSag, value); }
    private double _onSeviyeSol, _onSeviyeSag;
    public double OnSeviyeSol { get => _onSeviyeSol; set => Ata(ref _onSeviyeSol, value); }
    public double OnSeviyeSag { get => _onSeviyeSag; set => Ata(ref _onSeviyeSag, value); }
    /// <summary>
    /// JsonIgnore makes System.Text.Json skip this property when serializing or deserializing.
    /// </summary>
    [JsonIgnore]
    public int OnSeviyeIzleyen { get; set; }
    private bool _daraltik;
    public bool Daraltik { get => _daraltik; set => Ata(ref _daraltik, value); }

    private bool _hizCubugu;
    public bool HizCubugu { get => _hizCubugu; set => Ata(ref _hizCubugu, value); }
    private double _hiz = 1.0;
    /// <summary>
    /// Values are held between 0.1 and 4, so setting 0 stores 0.1 and setting 10 stores 4.
    /// </summary>
    public double Hiz { get => _hiz; set => Ata(ref _hiz, Math.Clamp(value, 0.1, 4)); }
    public double HizBaslangicMs { get; set; }
    public List<string> Liste { get; set; } = [];
    private int _listeIndex;
    public int ListeIndex { get => _listeIndex; set => Ata(ref _listeIndex, value); }
    public bool OtomatikOynat { get; set; } = true;
    public bool OtomatikIlk { get; set; }
    public bool OtomatikSonraki { get; set; } = true;
    public bool OtomatikDuraklat { get; set; } = true;
    public double ResimAraligiSn { get; set; } = 5;
    public string ResimEfekt { get; set; } = "Fade";
    public int ResimEfektMs { get; set; } = 1000;
    public DateTime ResimDegisti { get; set; } = DateTime.Now;
    public double IsaretGiris { get; set; } = -1;
    public double IsaretCikis { get; set; } = -1;
    public bool TarayiciFare { get; set; } = true;
    public bool TarayiciKlavye { get; set; }
    public int KompozitKanal { get; set; }
    public int MixKanal { get; set; }
    public bool MixSadeceCikis { get; set; }
    public Guid MixProgram { get; set; }
    public Guid MixOnizleme { get; set; }

    /// <summary>
    /// MixProgram and MixOnizleme are auto-properties that raise nothing themselves. Callers must
    /// invoke this after changing them so that bindings refresh.
    /// </summary>
    public void MixDegisti()
    {
        Bildir(nameof(MixProgram));
        Bildir(nameof(MixOnizleme));
    }
    /// <summary>
    /// Ten layer slots are created up front, each a separate GirdiKatmani with its own Gorunum, so
    /// changing one slot does not affect the others.
    /// </summary>
    public List<GirdiKatmani> Katmanlar { get; set; } = [.. Enumerable.Range(0, 10).Select(_ => new GirdiKatmani())];
    public List<EfektYuvasi> EfektYuvalari { get; set; } = [];
    public List<Tetikleyici> Tetikleyiciler { get; set; } = [];
    public bool MultiCorder { get; set; }
    public string PtzAdres { get; set; } = "";
    public int PtzPreset { get; set; } = -1;
    public string TallyCom { get; set; } = "";
    public int TallyNo { get; set; } = 1;
    public string PtzTur { get; set; } = PtzTuru.Yok;
    public Guid PtzUst { get; set; }
    public int KareGecikmesi { get; set; }
    public bool Deinterlace { get; set; } = true;
    public string GirisSecenekleri { get; set; } = "";
    public string EkSesAygiti { get; set; } = "";
    public string SesKanali { get; set; } = "";
    public bool AlfaYoksay { get; set; }
    public bool Alfali { get; set; }
    public bool PtzTally { get; set; }
    public bool PtzKucukResim { get; set; }
    public bool KatmanlariDuzlestir { get; set; }
    public bool Interlaced { get; set; }
    public int SesGecikmeMs { get; set; }
    public bool OtomatikBasaSar { get; set; }
    public bool Ayna { get; set; }
    public bool MikserdeGoster { get; set; } = true;
    public SesIsleme SesIsleme { get; set; } = new();
    public List<BaslikAlani> Alanlar { get; set; } = [];
    /// <summary>
    /// Sayac has no setter, so each input keeps the same countdown instance for its whole lifetime.
    /// </summary>
    public GeriSayim Sayac { get; } = new();
    public List<Dictionary<string,string>> BaslikPresetleri { get; set; } = [];
    public int BaslikPresetSirasi { get; set; } = -1;
    public string GoEylemi { get; set; } = "QuickPlay";
    public string TiklamaEylemi { get; set; } = "Preview";
    public string EnBoy { get; set; } = "Source";
}
