// Stand-in for Selvabex.Konusma.DublajSesi, KonusmaMetni and DublajTonu (the maker's speech library, not served),
// written from Core/Mixer/Mixer.Medya.cs, MixerMotoru.Mix.cs and Views/AyarlarWindow.Paneller.cs.
using System.Text;

namespace Selvabex.Konusma;

/// <summary>Seslendirme sesi: kimliği (Ayarlar.DublajSesi'nde saklanan) ve adının Dil anahtarı.</summary>
public sealed record DublajSesi(string Id, string dil)
{
    public static IReadOnlyList<DublajSesi> Hepsi { get; } =
    [
        new("kadin-1", "oa_ses_kadin_1"),
        new("kadin-2", "oa_ses_kadin_2"),
        new("erkek-1", "oa_ses_erkek_1"),
        new("erkek-2", "oa_ses_erkek_2"),
    ];
}

public static class KonusmaMetni
{
    /// <summary>Taslak gerçek konuşma mı: köşeli/yuvarlak ayraçlı gürültü etiketleri dışında en az iki harf.</summary>
    public static bool GercekTaslak(string? taslak)
    {
        if (string.IsNullOrWhiteSpace(taslak)) return false;
        int harf = 0, ayrac = 0;
        foreach (char c in taslak)
        {
            if (c is '[' or '(') ayrac++;
            else if (c is ']' or ')') ayrac = Math.Max(0, ayrac - 1);
            else if (ayrac == 0 && char.IsLetter(c)) harf++;
        }
        return harf >= 2;
    }

    /// <summary>Altyazının okunma süresi (s): saniyede 15 karakter ve 0,5 s, 1,5 ile 7 s arasında.</summary>
    public static double OkumaSuresi(string metin) => Math.Clamp(metin.Length / 15.0 + 0.5, 1.5, 7.0);
}

public static class DublajTonu
{
    private const int Hz = 48000, Saniye = 2;

    /// <summary>Dublaj sırasında döngüde çalan alçak, yumuşak tonu (48 kHz 16 bit stereo WAV) klasöre yazar ve
    /// yolunu döndürür. 110 ve 165 Hz 2 s'de tam dönem yapar, döngü tıklamasız birleşir.</summary>
    public static string Hazirla(string klasor)
    {
        Directory.CreateDirectory(klasor);
        string yol = Path.Combine(klasor, "dublaj-tonu.wav");
        int ornek = Hz * Saniye, veri = ornek * 4;
        using var w = new BinaryWriter(File.Create(yol), Encoding.ASCII);
        w.Write("RIFF"u8); w.Write(36 + veri); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(Hz); w.Write(Hz * 4); w.Write((short)4); w.Write((short)16);
        w.Write("data"u8); w.Write(veri);
        for (int i = 0; i < ornek; i++)
        {
            double t = (double)i / Hz;
            // About -30 dBFS: a bed under the dubbed voice, not a signal in its own right.
            short s = (short)(32767 * 0.03 * (Math.Sin(2 * Math.PI * 110 * t) + 0.5 * Math.Sin(2 * Math.PI * 165 * t)) / 1.5);
            w.Write(s);
            w.Write(s);
        }
        return yol;
    }
}
