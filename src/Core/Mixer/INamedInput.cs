namespace CynoBex.Core.Mixer;

/// <summary>Tetikleyici hedefi olarak seçilebilen girdi: <see cref="ID"/> boşluksuzdur ve <see cref="MixerMotoru.Bul"/> ile çözülür.</summary>
public interface INamedInput
{
    string ID { get; }
}

/// <summary>Dinamik girdi yuvası (Dynamic1–4); <see cref="MixerMotoru.DinamikCoz"/> atanan girdiye çözer.</summary>
public sealed record DinamikGirdi(int No) : INamedInput
{
    public string ID => "Dynamic" + No;
}
