namespace CynoBex.Core.Mixer;

/// <summary>
/// MIDI öğrenme ve yönlendirme katmanı: gelen etiketleri ("MIDI Note 60") örnek olarak öğrenir,
/// yönlendirme açıkken işlenmelerine izin verir ve etkinleştirici formu için sonraki denetimi yakalar.
/// </summary>
public sealed class MixerMidi(MidiGirisi giris, Ayarlar ayarlar)
{
    /// <summary>Öğrenilmiş bir MIDI etiketi.</summary>
    public sealed record Ornek(string Ad);

    /// <summary>Yakalanan denetim; Ad null ise süre içinde uygun mesaj gelmedi. Olay ve Girdi aynı etikete bağlı kısayoldan gelir.</summary>
    public sealed record Yakalama(string? Ad, string Olay, int Girdi, bool Nota, int Kanal, int No);

    private readonly List<Ornek> _ornekler = [];

    /// <summary>Açıkken gelen her mesaj yeniden öğrenilir, işlenmez.</summary>
    public bool OgrenmeModu { get; set; }

    /// <summary>Kapalıyken mesajlar işlenmez, yalnız öğrenilir.</summary>
    public bool YonlendirmeEtkin { get; set; } = true;

    public IEnumerable<Ornek> Ornekler { get { lock (_ornekler) return _ornekler.ToList(); } }

    /// <summary>Etiketi öğrenir; bilinen etiket listenin sonuna (en yeni) taşınır.</summary>
    public void Ogren(string ad)
    {
        lock (_ornekler)
        {
            _ornekler.RemoveAll(o => o.Ad == ad);
            _ornekler.Add(new Ornek(ad));
        }
    }

    /// <summary>
    /// Sonraki nota (hız &gt; 0) ya da CC mesajını yakalar; nota kapanışı ve diğer mesajlar süzülür.
    /// 10 sn içinde gelmezse Ad null döner. Geri çağrı MIDI iş parçacığından gelir.
    /// </summary>
    public void SonrakiDenetimiYakala(Action<Yakalama> geri)
    {
        int bitti = 0;
        Action<int, int, int>? dinle = null;
        void Bitir(Yakalama y)
        {
            if (Interlocked.Exchange(ref bitti, 1) != 0) return;
            giris.Ham -= dinle;
            geri(y);
        }
        dinle = (durum, no, deger) =>
        {
            int tur = durum & 0xF0;
            if (tur != 0xB0 && !(tur == 0x90 && deger > 0)) return;
            var ad = tur == 0x90 ? $"MIDI Note {no}" : $"MIDI CC {no}";
            var k = ayarlar.Kisayollar.ToArray().FirstOrDefault(x => x.Tus.Equals(ad, StringComparison.OrdinalIgnoreCase));
            Bitir(new Yakalama(ad, k?.Fonksiyon ?? "", int.TryParse(k?.Girdi, out var g) ? g : 0, tur == 0x90, (durum & 0x0F) + 1, no));
        };
        giris.Ham += dinle;
        _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => Bitir(new Yakalama(null, "", 0, false, 0, 0)));
    }
}
