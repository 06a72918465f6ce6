/*
 * Holds the mixer's shared observable state: program and preview inputs, fader, recording,
 * streaming, full-screen flags and master and headphone levels. Most setters use Ata and notify
 * only on real changes. Yayin cannot be set from outside; it is derived from the YayinAcik set.
 * Callers change that set and then call Bildir() to recompute Yayin and raise its notification.
 * Changing the set alone leaves Yayin stale.
 */
using System.Runtime.CompilerServices;
using System.Windows;

namespace CynoBex.Core.Mixer;

public sealed class MikserDurumu : Gozlenebilir
{
    private Girdi? _program, _onizleme;
    private bool _ftb, _kayit, _yayin, _tamEkran, _harici, _motorHazir;
    private bool _motorCalisiyor = true, _masterAcik = true;
    private int _fader, _master = 100, _kulaklik = 100;
    /// <summary>
    /// Values are held between 0 and 100, so setting 120 stores 100.
    /// </summary>
    public int KulaklikSes { get => _kulaklik; set => Ata(ref _kulaklik, Math.Clamp(value, 0, 100)); }
    private double _msol, _msag, _ksol, _ksag;
    public double KayitSeviyeSol { get => _ksol; set => Ata(ref _ksol, value); }
    public double KayitSeviyeSag { get => _ksag; set => Ata(ref _ksag, value); }
    public Girdi? Program { get => _program; set => Ata(ref _program, value); }
    public Girdi? Onizleme { get => _onizleme; set => Ata(ref _onizleme, value); }
    public bool FadeToBlack { get => _ftb; set => Ata(ref _ftb, value); }
    public int Fader { get => _fader; set => Ata(ref _fader, value); }
    /// <summary>Fader bar başlangıçtan ayrılmış, yarım bir geçiş sürüyor.</summary>
    public bool SliderHareketli => Fader > 0;
    public int SonGecisSureMs { get; set; }
    public bool Kayit { get => _kayit; set => Ata(ref _kayit, value); }
    public DateTime? KayitBaslangic { get; set; }
    private TimeSpan _kayitSuresi;
    public TimeSpan KayitSuresi { get => _kayitSuresi; set => Ata(ref _kayitSuresi, value); }
    public string? SonKayitDosyasi { get; set; }
    public string? SonKayitDosyasi2 { get; set; }
    public bool Yayin { get => _yayin; private set => Ata(ref _yayin, value); }
    public bool TamEkran { get => _tamEkran; set => Ata(ref _tamEkran, value); }
    private bool _tamEkran2;
    public bool TamEkran2 { get => _tamEkran2; set => Ata(ref _tamEkran2, value); }
    public bool Harici { get => _harici; set => Ata(ref _harici, value); }
    public bool MotorHazir { get => _motorHazir; set => Ata(ref _motorHazir, value); }
    public bool MotorCalisiyor { get => _motorCalisiyor; set => Ata(ref _motorCalisiyor, value); }
    public int MasterSes { get => _master; set => Ata(ref _master, value); }
    public bool MasterSesAcik { get => _masterAcik; set => Ata(ref _masterAcik, value); }
    public double MasterSeviyeSol { get => _msol; set => Ata(ref _msol, value); }
    public double MasterSeviyeSag { get => _msag; set => Ata(ref _msag, value); }
    /// <summary>
    /// As a set, adding the same number twice keeps a single entry. Yayin is true while the set
    /// holds at least one entry.
    /// </summary>
    public HashSet<int> YayinAcik { get; } = [];

    /// <summary>
    /// For example, after the last entry is removed, Count is 0 and Yayin becomes false. Ata raises
    /// a notification only if Yayin was true before.
    /// </summary>
    public void Bildir() => Yayin = YayinAcik.Count > 0;

    private bool _playList, _multiCorder, _otoAltyazi;
    private string _altyazi = "";
    private int _kategori;
    public bool PlayList { get => _playList; set => Ata(ref _playList, value); }
    public bool MultiCorder { get => _multiCorder; set => Ata(ref _multiCorder, value); }
    public bool OtoAltyazi { get => _otoAltyazi; set => Ata(ref _otoAltyazi, value); }
    public string Altyazi { get => _altyazi; set => Ata(ref _altyazi, value); }
    public int Kategori { get => _kategori; set => Ata(ref _kategori, value); }
}
