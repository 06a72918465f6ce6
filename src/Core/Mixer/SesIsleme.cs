using System.Globalization;

namespace CynoBex.Core.Mixer;

/// <summary>
/// Bir kaynağa bindirilen ses efektleri: eşitleyici, alçak kest, otomatik kazanç, dinamik işleme, kapı.
/// Her etkinin açık kapalı anahtarı var; varsayılan hepsi kapalı, böylece kaynak dokunulmadan geçiyor.
/// </summary>
public sealed class SesIsleme
{
    /// <summary>Eşitleyici açık mı.</summary>
    public bool EqAcik { get; set; }

    /// <summary>Bas kazancı (dB).</summary>
    public double EqBasDb { get; set; }
    /// <summary>
    /// Mid and treble gains in dB, used only when Eq10 is not a 10-element array.
    /// </summary>
    public double EqOrtaDb { get; set; }
    public double EqTizDb { get; set; }

    /// <summary>0 ise alçak kest hiç eklenmez (örn. 80 Hz'in altını keser).</summary>
    public int AlcakKesHz { get; set; }

    /// <summary>Kompresör açık mı.</summary>
    public bool KompAcik { get; set; }

    /// <summary>Kapı açık mı.</summary>
    public bool KapiAcik { get; set; }
    /// <summary>Kapı eşiği (dB).</summary>
    public double KapiEsikDb { get; set; } = -50;

    /// <summary>Otomatik kazanç (dinamik normalleştirme) açık mı.</summary>
    public bool Agc { get; set; }

    /// <summary>10 bantlı eşitleyicinin kazançları (dB), alçaktan tizeye. Dolu ve 10 eleman ise EqBasDb/EqOrtaDb/EqTizDb yok sayılır.</summary>
    public double[]? Eq10 { get; set; }

    /// <summary>
    /// The low cut is not checked here: it belongs to the equaliser and runs only while EqAcik is
    /// set.
    /// </summary>
    public bool Bos => !EqAcik && !KompAcik && !KapiAcik && !Agc;

    /// <summary>
    /// Centre frequencies in Hz, one per Eq10 band, lowest first.
    /// </summary>
    public static readonly int[] EqFrekanslari = { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };

    public double[] EqBantlari()
    {
        // Returns a copy so callers cannot change Eq10 through the result.
        if (Eq10 is { Length: 10 }) return (double[])Eq10.Clone();
        double a = EqBasDb, o = EqOrtaDb, t = EqTizDb;
        // Three-band values spread over ten bands with halves at the edges, e.g. bass 6, mid 4,
        // treble 2 gives 6,6,6,3,2,4,2,1,2,2.
        return new[] { a, a, a, a / 2, o / 2, o, o / 2, t / 2, t, t };
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal point in filter strings whatever the system
    /// locale.
    /// </summary>
    static string S(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Converts dB to linear amplitude: -20 dB gives 0.1 and -50 dB gives 0.003.
    /// </summary>
    static string Gen(double db) => S(Math.Pow(10, db / 20));

    /// <summary>Kapı, eşitleyici, kompresör ve normalleştirme sırası.</summary>
    public List<string> Suzgecler()
    {
        // Filters are added in chain order: gate, high-pass, EQ, compressor, normaliser.
        var f = new List<string>();
        if (KapiAcik)
            f.Add(
                $"agate=threshold={Gen(KapiEsikDb)}:ratio=10:attack=5:release=200");
        if (EqAcik)
        {
            // The high-pass is added only while the equaliser is on.
            if (AlcakKesHz > 0) f.Add($"highpass=f={AlcakKesHz}");
            if (Eq10 is { Length: 10 })
            {
                // Bands within 0.01 dB of zero are skipped; the others are clamped to ±12 dB.
                for (int i = 0; i < 10; i++)
                    if (Math.Abs(Eq10[i]) > 0.01)
                        f.Add($"equalizer=f={EqFrekanslari[i]}:t=o:w=1:g={S(Math.Clamp(Eq10[i], -12, 12))}");
            }
            else
            {
                // Three-band gains are not clamped, unlike the 10-band path.
                if (Math.Abs(EqBasDb) > 0.01) f.Add("bass=g=" + S(EqBasDb) + ":f=100");
                if (Math.Abs(EqOrtaDb) > 0.01) f.Add("equalizer=f=1000:t=q:w=1:g=" + S(EqOrtaDb));
                if (Math.Abs(EqTizDb) > 0.01) f.Add("treble=g=" + S(EqTizDb) + ":f=10000");
            }
        }
        // Ratio is clamped to 1..20; the threshold is converted to linear like the gate's.
        if (KompAcik)
            f.Add($"acompressor=threshold={Gen(KompEsikDb)}" +
                  $":ratio={S(Math.Clamp(KompOran, 1, 20))}:attack=10:release=150:makeup=1");
        if (Agc) f.Add("dynaudnorm=f=250:g=15");
        return f;
    }

    /// <summary>
    /// Compressor threshold in dB and ratio, read by Suzgecler when KompAcik is set.
    /// </summary>
    public double KompEsikDb { get; set; } = -20;
    public double KompOran { get; set; } = 4;

    public SesIsleme Kopya()
    {
        var k = (SesIsleme)MemberwiseClone();
        // Eq10 is copied separately; a memberwise clone alone would share the array.
        k.Eq10 = Eq10?.ToArray();
        return k;
    }
}
