namespace CynoBex.Core.Mixer;

/// <summary>
/// Geri sayım sayacı: çalışırken kalan süreyi azaltır, sıfırda durur.
/// </summary>
public sealed class GeriSayim
{
    /// <summary>
    /// Sure is the configured length; Kalan counts down from it.
    /// </summary>
    public TimeSpan Sure { get; set; }
    public TimeSpan Kalan { get; set; }
    public bool Calisiyor { get; set; }
    public bool Kullanildi { get; set; }
    public DateTime SonTik { get; set; }
    /// <summary>Sayacın yazıldığı alan; yazılan metin "{0:" işaretini sildiğinden alan adıyla bulunur.</summary>
    public string Alan { get; set; } = "";

    /// <summary>Bu tikten sonra Kalan ve Calisiyor güncellenmiş olur.</summary>
    public void Tik()
    {
        // SonTik must be set when the timer starts, or the first tick subtracts the whole gap
        // since the stored time.
        if (!Calisiyor) return;
        var simdi = DateTime.Now;
        Kalan -= simdi - SonTik;
        SonTik = simdi;
        if (Kalan <= TimeSpan.Zero)
        {
            // Clamped to zero so an overshoot never shows a negative time, and the timer stops.
            Kalan = TimeSpan.Zero;
            Calisiyor = false;
        }
    }

    /// <summary>Kalan süreyi hh:mm:ss olarak yazar.</summary>
    public string Metin()
    {
        // Rounds up, so 0.2 s left shows 00:00:01 and reaches 00:00:00 only at zero.
        var k = TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0, Kalan.TotalSeconds)));
        // Hours are not wrapped at 24: 25 hours shows 25:00:00.
        return $"{(int)k.TotalHours:00}:{k.Minutes:00}:{k.Seconds:00}";
    }
}
