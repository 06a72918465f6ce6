namespace CynoBex.Core.Mixer;

/// <summary>
/// 1-4 çıkışlarından birinin anlık durumu: kaynağı ("Output", "Preview", "MultiView" ya da
/// "Input:" + girdi anahtarı) ve açık NDI / OMT / SRT tüketicileri. Kalıcı karşılığı CikisAyari'dır.
/// </summary>
public sealed class CikisDurumu : Gozlenebilir
{
    private string _kaynak = "Output";
    private bool _ndi, _omt, _srt;
    public int Numara { get; init; }
    public string Kaynak { get => _kaynak; set => Ata(ref _kaynak, value); }
    public bool Ndi { get => _ndi; set => Ata(ref _ndi, value); }
    public bool Omt { get => _omt; set => Ata(ref _omt, value); }
    public bool Srt { get => _srt; set => Ata(ref _srt, value); }
}
