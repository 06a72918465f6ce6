/*
 * Tracks activator values derived from mixer state, inputs, overlay channels and buses, keyed by
 * definition plus input (null for global ones), and raises Olay only when a value really changes.
 * Property and collection notifications are routed by group: Yerel values are recomputed for the
 * changed input, Capraz values for every input, and Genel values once. Meter values go through a
 * per-key throttle that the timer or MetreBosalt later flushes. Every comparison runs against
 * _son, which the constructor seeds, so the first real change after construction is the first
 * event. Simdiki and Sorgula compute a value on demand without reading or writing _son.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using CynoBex.Core.Mixer;

namespace CynoBex.Core.Api;

/// <summary>
/// Mikser durumundan turetilen aktivator degerlerini izler.
///
/// Girdiye bagli aktivatorlerde deger o girdiye aittir, digerlerinde genel degerdir. Degisen degerler
/// <see cref="Olay"/> ile yayilir; metreler <see cref="MetreAralikMs"/> araligiyla seyreltilir.
/// TCP'de deger <see cref="Sorgula"/> ile ACTS satiri olarak okunur.
/// </summary>
public sealed class Aktivatorler : IDisposable
{
    private readonly MikserDurumu _durum;
    private readonly ObservableCollection<Girdi> _girdiler;
    private readonly IReadOnlyList<OverlayKanali> _overlayler;
    private readonly IReadOnlyList<MixerMotoru.BusDurumu> _buslar;
    /// <summary>
    /// Resolves a number, UUID or title to an input; VarsayilanBul is used when none is given.
    /// </summary>
    private readonly Func<string, Girdi> _bul;
    /// <summary>
    /// Millisecond clock used only for meter throttling; only differences between its readings
    /// matter.
    /// </summary>
    private readonly Func<long> _saat;
    /// <summary>
    /// Null when built with zamanlayici false; then held meter values are released only when
    /// MetreBosalt is called.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer? _zamanlayici;
    /// <summary>
    /// Set by Dispose; every handler checks it first, so late notifications do nothing.
    /// </summary>
    private bool _kapali;

    /// <summary>
    /// Inputs whose PropertyChanged is subscribed; reference equality keeps two inputs that compare
    /// equal apart, and Izle never subscribes the same object twice.
    /// </summary>
    private readonly HashSet<Girdi> _izlenen = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Last recorded value per (definition, input); change detection for both normal and meter
    /// events compares against it.
    /// </summary>
    private readonly Dictionary<(Tanim, Girdi?), double> _son = new();
    /// <summary>
    /// Meter values waiting for their throttle window to pass; a newer value for the same key
    /// overwrites the older one.
    /// </summary>
    private readonly Dictionary<(Tanim, Girdi?), double> _bekleyenMetre = new();
    /// <summary>
    /// Time of the last meter event actually raised for each key.
    /// </summary>
    private readonly Dictionary<(Tanim, Girdi?), long> _metreZamani = new();
    /// <summary>
    /// Reusable key buffer so MetreBosalt can iterate a copy while MetreDene removes keys from
    /// _bekleyenMetre.
    /// </summary>
    private readonly List<(Tanim, Girdi?)> _gecici = new();
    /// <summary>
    /// Events collected by Topla and flushed in one pass by Yay.
    /// </summary>
    private readonly List<AktivatorOlayi> _toplu = new();

    // Mix girislerinin program/onizleme girdileri her hesapta yeniden aranmasin diye onbellekte tutulur
    // (bkz. MixOnbellekYenile).
    private Girdi?[] _mixProgram = Array.Empty<Girdi?>();
    /// <summary>
    /// Index i holds the input selected by the (i+1)th Mix input, or null when that Mix input's key
    /// matches no input.
    /// </summary>
    private Girdi?[] _mixOnizleme = Array.Empty<Girdi?>();

    public event Action<AktivatorOlayi>? Olay;
    /// <summary>
    /// Raised when any tracked input's Numara changes; no activator value is recomputed for it.
    /// </summary>
    public event Action? NumaraDegisti;

    public Aktivatorler(MixerMotoru m) : this(m.Durum, m.Girdiler, m.Overlayler, m.Buslar, m.Bul)
    {
    }

    /// <summary>
    /// Without a clock, a Stopwatch started here supplies the elapsed milliseconds.
    /// </summary>
    public Aktivatorler(MikserDurumu durum, ObservableCollection<Girdi> girdiler,
        IReadOnlyList<OverlayKanali> overlayler, IReadOnlyList<MixerMotoru.BusDurumu> buslar,
        Func<string, Girdi?>? bul = null, Func<long>? saat = null, bool zamanlayici = true)
    {
        _durum = durum;
        _girdiler = girdiler;
        _overlayler = overlayler;
        _buslar = buslar;
        _bul = bul ?? VarsayilanBul;
        if (saat is null)
        {
            var sw = Stopwatch.StartNew();
            _saat = () => sw.ElapsedMilliseconds;
        }
        else
        {
            _saat = saat;
        }

        // Inputs are watched before Tohumla runs, so every input present now has both a
        // subscription and seeded values.
        _durum.PropertyChanged += DurumDegisti;
        _girdiler.CollectionChanged += GirdilerDegisti;
        foreach (var o in _overlayler)
        {
            o.PropertyChanged += OverlayDegisti;
        }

        foreach (var b in _buslar)
        {
            b.PropertyChanged += BusDegisti;
        }

        foreach (var g in _girdiler)
        {
            Izle(g);
        }

        Tohumla();

        if (zamanlayici)
        {
            // Every 50 ms, half the 100 ms throttle interval, this timer retries held meter values
            // at background priority, so a held value goes out shortly after its window opens.
            _zamanlayici = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(50),
                System.Windows.Threading.DispatcherPriority.Background,
                (_, _) => MetreBosalt(), System.Windows.Threading.Dispatcher.CurrentDispatcher);
            _zamanlayici.Start();
        }
    }

    /// <summary>
    /// Lookup trims and ignores case, so " inputvolume " counts as known.
    /// </summary>
    public static bool Var(string ad) => Sozluk.ContainsKey(ad.Trim());

    /// <summary>
    /// True only for definitions that take an input, i.e. that have GirdiDeger.
    /// </summary>
    public static bool GirdiGerekir(string ad) => Sozluk.TryGetValue(ad.Trim(), out var t) && t.GirdiVar;

    // Sirasiyla numara, UUID ve baslik ile arar.
    private Girdi? VarsayilanBul(string s)
    {
        // Example: "12" searches Numara 12, a GUID string searches Anahtar, anything else is
        // matched against Baslik ignoring case; a title that parses as an integer is only ever
        // searched by number.
        if (!int.TryParse(s, out var numara))
        {
            return Guid.TryParse(s, out var anahtar)
                ? _girdiler.FirstOrDefault(g => g.Anahtar == anahtar)
                : _girdiler.FirstOrDefault(g => string.Equals(g.Baslik, s, StringComparison.OrdinalIgnoreCase));
        }

        return _girdiler.FirstOrDefault(g => g.Numara == numara);
    }

    /// <summary>
    /// Index 0 is Overlay1; an index past the list gives null, so no input matches.
    /// </summary>
    private Girdi? OverlayGirdisi(int i) => i < _overlayler.Count ? _overlayler[i].Girdi : null;
    /// <summary>
    /// Matches a bus by letter offset, 0 for A up to 6 for G; a missing bus gives null, which the
    /// Bus definitions turn into 0.
    /// </summary>
    private MixerMotoru.BusDurumu? Bus(int i) => _buslar.FirstOrDefault(b => (b.Harf - 'A') == i);

    private Girdi? MixGirdisi(int i, bool program)
    {
        var dizi = program ? _mixProgram : _mixOnizleme;
        return i < dizi.Length ? dizi[i] : null;
    }

    /// <summary>
    /// Ilk 15 Mix girisinin program ve onizleme girdilerini anahtarlarina gore cozup
    /// <see cref="_mixProgram"/>/<see cref="_mixOnizleme"/> dizilerine yazar.
    /// </summary>
    private void MixOnbellekYenile()
    {
        // Only the first 15 Mix inputs in collection order are cached, matching
        // InputMix2..InputMix16, which read indices 0..14.
        var mix = _girdiler.Where(g => g.Tur == GirdiTuru.Mix).Take(15).ToList();
        if (mix.Count == 0)
        {
            _mixProgram = _mixOnizleme = Array.Empty<Girdi?>();
            return;
        }

        // Grouping first keeps the first input for a repeated key, where a direct ToDictionary
        // would throw on the duplicate.
        var anahtar = _girdiler.GroupBy(g => g.Anahtar).ToDictionary(x => x.Key, x => x.First());
        // A key that matches no input yields null in that slot.
        _mixProgram = mix.Select(m => anahtar.GetValueOrDefault(m.MixProgram)).ToArray();
        _mixOnizleme = mix.Select(m => anahtar.GetValueOrDefault(m.MixOnizleme)).ToArray();
    }

    /// <summary>
    /// Uses the global delegate for a null input and the per-input delegate otherwise, so g must be
    /// null exactly when t has no GirdiDeger; every caller picks g by that rule.
    /// </summary>
    private static double Hesapla(Aktivatorler a, Tanim t, Girdi? g)
        => g is null ? t.GenelDeger!(a) : t.GirdiDeger!(a, g);

    /// <summary>
    /// The MIDI value falls back to the normal value d when there is no MIDI delegate; for
    /// InputVolume with Ses 150 it is Fader(150) = 1.
    /// </summary>
    private static double MidiHesapla(Aktivatorler a, Tanim t, Girdi? g, double d)
        => g is null ? t.GenelMidi?.Invoke(a) ?? d : t.GirdiMidi?.Invoke(a, g) ?? d;

    /// <summary>OSC/TCP gonderiminde kullanilan sayi bicimi.</summary>
    public static string Sayi(double d) => ((float)d).ToString("G7", CultureInfo.InvariantCulture);

    /// <summary>ACTS yanit satiri; girdi verilmisse numarasi da yazilir.</summary>
    public static string Satir(string ad, int? girdi, double deger)
        => girdi is { } g ? $"ACTS OK {ad} {g} {Sayi(deger)}" : "ACTS OK " + ad + " " + Sayi(deger);

    /// <summary>Aktivatorun simdiki degeri. Girdili aktivatorde girdi verilmezse atanan girdi kullanilir;
    /// bilinmeyen ad ya da bulunamayan girdide <paramref name="hata"/> dolar ve null doner.</summary>
    public AktivatorOlayi? Simdiki(string ad, string? girdi, out string? hata)
    {
        hata = null;
        // A blank or unknown name sets hata to "Unknown activator".
        if (string.IsNullOrWhiteSpace(ad) || !Sozluk.TryGetValue(ad.Trim(), out var t))
        {
            hata = "Unknown activator"; return null;
        }

        // The Mix cache is refreshed here because queries can arrive between events, and InputMix
        // values read the cache.
        MixOnbellekYenile();
        Girdi? g = null;
        if (t.GirdiVar)
        {
            // With no input text, Atanan picks one: Input uses the program input and Overlay3 the
            // third overlay's input. Definitions without Atanan, such as InputVolume, end in "No
            // Input".
            g = string.IsNullOrWhiteSpace(girdi) ? t.Atanan?.Invoke(this) : _bul(girdi!.Trim());
            if (g is null)
            {
                hata = "No Input"; return null;
            }
        }

        var d = Hesapla(this, t, g);
        // The Metre flag reports whether the definition is a meter; this event is returned to the
        // caller, not raised.
        return new AktivatorOlayi(t.Ad, g, d, MidiHesapla(this, t, g, d), t.Metre);
    }

    /// <summary><see cref="Simdiki"/>'un TCP metin satiri; hatada `ACTS ER &lt;hata&gt;`.</summary>
    public string Sorgula(string ad, string? girdi)
    {
        var olay = Simdiki(ad, girdi, out var hata);
        // A failure becomes a line such as "ACTS ER No Input".
        return olay is null ? "ACTS ER " + hata : olay.Satir;
    }

    private void Izle(Girdi g)
    {
        // Add returns false for an already watched input, which prevents a second subscription.
        if (_izlenen.Add(g))
        {
            g.PropertyChanged += GirdiDegisti;
        }
    }

    private void Birak(Girdi g)
    {
        // An input that is not watched is left alone.
        if (!_izlenen.Remove(g))
        {
            return;
        }

        g.PropertyChanged -= GirdiDegisti;
        // Drops every stored and pending value for the input, so a re-added object is seeded
        // afresh. Keys are copied with ToList because removing from a dictionary while enumerating
        // its keys throws.
        foreach (var d in new IDictionary<(Tanim, Girdi?), double>[] { _son, _bekleyenMetre })
        {
            foreach (var k in d.Keys.Where(k => k.Item2 == g).ToList())
            {
                d.Remove(k);
            }
        }

        // Throttle timestamps for the input are removed the same way.
        foreach (var k in _metreZamani.Keys.Where(k => k.Item2 == g).ToList())
        {
            _metreZamani.Remove(k);
        }
    }

    /// <summary>Baslangic degerlerini <see cref="_son"/>'a yazar; boylece ilk degisime kadar olay yayilmaz.</summary>
    private void Tohumla()
    {
        // The cache must be current before seeding because InputMix values read it.
        MixOnbellekYenile();
        // Global definitions, the master and bus meters included, are seeded under a null input.
        foreach (var t in Tanimlar.Where(t => !t.GirdiVar))
        {
            _son[(t, null)] = Hesapla(this, t, null);
        }

        foreach (var g in _girdiler)
        {
            Tohumla(g);
        }
    }

    private void Tohumla(Girdi g)
    {
        // Seeds every input-taking definition for g, cross values and meters included.
        foreach (var t in Tanimlar.Where(t => t.GirdiVar))
        {
            _son[(t, g)] = Hesapla(this, t, g);
        }
    }

    private void GirdilerDegisti(object? s, NotifyCollectionChangedEventArgs e)
    {
        if (_kapali)
        {
            return;
        }

        // Snapshot of the current collection by reference; any watched input missing from it has
        // been removed and is released.
        var simdiki = new HashSet<Girdi>(_girdiler!, ReferenceEqualityComparer.Instance);
        foreach (var a in _izlenen.Where(x => !simdiki.Contains(x)).ToList())
        {
            Birak(a);
        }

        // The cache is rebuilt after releases and before seeding, so new inputs' InputMix values
        // see current assignments.
        MixOnbellekYenile();
        foreach (var g in _girdiler)
        {
            if (!_izlenen.Contains(g))
            {
                Izle(g);
                // New inputs are seeded rather than reported, so an added input raises nothing for
                // its starting values.
                Tohumla(g);
            }
        }

        // Adding or removing inputs can change which input a Mix key or the program resolves to,
        // so the cross values of every input are rechecked.
        CaprazYenile();
    }

    private void DurumDegisti(object? s, PropertyChangedEventArgs e)
    {
        if (_kapali)
        {
            return;
        }

        switch (e.PropertyName)
        {
            // A program or preview switch changes Input or InputPreview on two inputs at once, so
            // every input is rechecked.
            case nameof(MikserDurumu.Program):
            case nameof(MikserDurumu.Onizleme):
                CaprazYenile();
                break;
            case nameof(MikserDurumu.MasterSeviyeSol):
                MetreDegisti(Sozluk["MasterMeterF1"], null);
                break;
            case nameof(MikserDurumu.MasterSeviyeSag):
                MetreDegisti(Sozluk["MasterMeterF2"], null);
                break;
            default:
                // Properties of the state outside GenelOzellikler are ignored.
                if (GenelOzellikler.Contains(e.PropertyName!))
                {
                    GenelYenile();
                }

                break;
        }
    }

    private void GirdiDegisti(object? s, PropertyChangedEventArgs e)
    {
        if (_kapali || s is not Girdi g)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(Girdi.SeviyeSol):
                MetreDegisti(Sozluk["InputMeterF1"], g);
                break;
            case nameof(Girdi.SeviyeSag):
                MetreDegisti(Sozluk["InputMeterF2"], g);
                break;
            // Changing a Mix input's selection moves which input reads 1 for its InputMix
            // definition, so every input is rechecked.
            case nameof(Girdi.MixProgram):
            case nameof(Girdi.MixOnizleme):
                CaprazYenile();
                break;
            case nameof(Girdi.Numara):
                NumaraDegisti?.Invoke();
                break;
            default:
                // Only this input's Yerel values are recomputed.
                if (YerelOzellikler.Contains(e.PropertyName!))
                {
                    Yenile(YerelTanimlar, g);
                }

                break;
        }
    }

    private void OverlayDegisti(object? s, PropertyChangedEventArgs e)
    {
        // Only a change of the overlay's input matters; other overlay properties are ignored.
        if (!_kapali && e.PropertyName == nameof(OverlayKanali.Girdi))
        {
            CaprazYenile();
        }
    }

    private void BusDegisti(object? s, PropertyChangedEventArgs e)
    {
        if (_kapali || s is not MixerMotoru.BusDurumu b)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(MixerMotoru.BusDurumu.SeviyeSol):
                // The name is built from the bus letter, e.g. a left level change on bus C uses
                // "BusCMeterF1".
                MetreDegisti(Sozluk[$"Bus{b.Harf}MeterF1"], null);
                break;
            case nameof(MixerMotoru.BusDurumu.SeviyeSag):
                MetreDegisti(Sozluk[$"Bus{b.Harf}MeterF2"], null);
                break;
            // Volume, mute or solo changes recompute all Genel values, including those of other
            // buses.
            case nameof(MixerMotoru.BusDurumu.Ses):
            case nameof(MixerMotoru.BusDurumu.Acik):
            case nameof(MixerMotoru.BusDurumu.Solo):
                GenelYenile();
                break;
        }
    }

    private void GenelYenile() => Yenile(GenelTanimlar, null);
    private void CaprazYenile()
    {
        MixOnbellekYenile();
        foreach (var g in _girdiler)
        {
            // Topla calls for every input feed one batch, so Yay can order the whole set together.
            Topla(CaprazTanimlar, g);
        }

        Yay();
    }

    private void Yenile(Tanim[] tanimlar, Girdi? g)
    {
        Topla(tanimlar, g);
        Yay();
    }

    // Degisen degerleri _son'a yazar ve yayilmak uzere _toplu'ya ekler.
    private void Topla(Tanim[] tanimlar, Girdi? g)
    {
        foreach (var t in tanimlar)
        {
            var d = Hesapla(this, t, g);
            var anahtar = (t, g);
            // Values are compared as float, the precision Sayi sends, so a change that rounds to
            // the same float raises nothing; 0.5 to 0.50000000001 is no change.
            if (!_son.TryGetValue(anahtar, out var onceki) || (float)onceki != (float)d)
            {
                // _son is updated even with no listener, so a listener added later gets no burst
                // of old changes.
                _son[anahtar] = d;
                if (Olay is not null)
                {
                    // Events raised here always carry Metre false.
                    _toplu.Add(new AktivatorOlayi(t.Ad, g, d, MidiHesapla(this, t, g, d), Metre: false));
                }
            }
        }
    }

    private void Yay()
    {
        // With several events, values of zero go first: on a cut from input 1 to input 2, input
        // 1's Input 0 is raised before input 2's Input 1. A single event skips the split.
        if (_toplu.Count == 0)
        {
            return;
        }

        // Birden fazla olay varsa 0'a dusen degerler once yayilir.
        var sirali = _toplu.Count == 1
            ? _toplu.ToArray()
            : _toplu.Where(o => o.Deger == 0d).Concat(_toplu.Where(o => o.Deger != 0d)).ToArray();
        // The batch is copied and cleared before listeners run, so a listener that triggers
        // another refresh starts a fresh batch.
        _toplu.Clear();
        foreach (var o in sirali)
        {
            Bildir(o);
        }
    }

    /// <summary>Olayi her dinleyiciye ayri ayri iletir; bir dinleyicinin hatasi digerlerini durdurmaz.</summary>
    private void Bildir(AktivatorOlayi o)
    {
        // Copying the delegate first keeps the invocation list fixed even if a listener
        // unsubscribes meanwhile.
        var olay = Olay;
        if (olay is null)
        {
            return;
        }

        foreach (Action<AktivatorOlayi> h in olay.GetInvocationList())
        {
            try
            {
                h(o);
            }
            catch (Exception)
            {
            }
        }
    }

    private void MetreDegisti(Tanim t, Girdi? g)
    {
        // The newest level replaces any held one, so only the latest value survives throttling.
        _bekleyenMetre[(t, g)] = Hesapla(this, t, g);
        MetreDene((t, g), _saat());
    }

    private void MetreDene((Tanim t, Girdi? g) k, long simdi)
    {
        if (!_bekleyenMetre.TryGetValue(k, out var d))
        {
            return;
        }

        // Example: last event at 1000 ms and a new level at 1040 ms gives 40 < 100, so the level
        // stays pending; a timer pass at 1100 ms releases it.
        if (_metreZamani.TryGetValue(k, out var son) && simdi - son < MetreAralikMs)
        {
            return;
        }

        // The key is removed before the equality check, so an unchanged value is dropped without
        // moving the timestamp.
        _bekleyenMetre.Remove(k);
        if (_son.TryGetValue(k, out var onceki) && (float)onceki == (float)d)
        {
            return;
        }

        _son[k] = d;
        // The timestamp is set only when an event is actually raised.
        _metreZamani[k] = simdi;
        if (Olay is not null)
        {
            // Meter events are raised at once, not batched, and their MIDI value equals the level.
            Bildir(new AktivatorOlayi(k.t.Ad, k.g, d, d, Metre: true));
        }
    }

    /// <summary>Bekleyen metre degerlerini yeniden dener; zamanlayici tarafindan periyodik cagrilir.</summary>
    public void MetreBosalt()
    {
        if (_kapali || _bekleyenMetre.Count == 0)
        {
            return;
        }

        // A single clock reading judges every key in the pass against the same time.
        var simdi = _saat();
        _gecici.Clear();
        // Iterating a copy lets MetreDene remove keys from _bekleyenMetre.
        _gecici.AddRange(_bekleyenMetre.Keys);
        foreach (var k in _gecici)
        {
            MetreDene(k, simdi);
        }
    }

    /// <summary>Izlenen girdi, kayitli deger ve bekleyen metre sayilari.</summary>
    public (int Izlenen, int Son, int Metre) Sayilar => (_izlenen.Count, _son.Count, _bekleyenMetre.Count);

    public void Dispose()
    {
        if (_kapali)
        {
            return;
        }

        // Set first, so handlers triggered during teardown return early.
        _kapali = true;
        _zamanlayici?.Stop();
        _durum.PropertyChanged -= DurumDegisti;
        _girdiler.CollectionChanged -= GirdilerDegisti;
        foreach (var o in _overlayler)
        {
            o.PropertyChanged -= OverlayDegisti;
        }

        foreach (var b in _buslar)
        {
            b.PropertyChanged -= BusDegisti;
        }

        // ToList is needed because Birak removes from _izlenen.
        foreach (var g in _izlenen.ToList())
        {
            Birak(g);
        }

        _son.Clear();
        _bekleyenMetre.Clear();
        _metreZamani.Clear();
        // Clearing both events releases all subscribers.
        Olay = null;
        NumaraDegisti = null;
    }

    /// <summary>
    /// The group selects the refresh path: Yerel per input on its own properties, Capraz across all
    /// inputs, Genel once, and the two meter groups through the throttle.
    /// </summary>
    private enum Grup { Yerel, Capraz, Genel, GirdiMetre, GenelMetre }

    private sealed class Tanim
    {
        public required string Ad { get; init; }
        public required Grup Grup { get; init; }
        public Func<Aktivatorler, Girdi, double>? GirdiDeger { get; init; }
        public Func<Aktivatorler, double>? GenelDeger { get; init; }
        /// <summary>MIDI degeri; yoksa normal deger kullanilir.</summary>
        public Func<Aktivatorler, Girdi, double>? GirdiMidi { get; init; }
        public Func<Aktivatorler, double>? GenelMidi { get; init; }
        /// <summary>Girdili aktivatorde girdi verilmediginde kullanilacak girdi.</summary>
        public Func<Aktivatorler, Girdi?>? Atanan { get; init; }
        /// <summary>
        /// A definition takes an input exactly when it has GirdiDeger; Hesapla, Simdiki and the
        /// seeding loops rely on this.
        /// </summary>
        public bool GirdiVar => GirdiDeger is not null;
        public bool Metre => Grup is Grup.GirdiMetre or Grup.GenelMetre;
        public override string ToString() => Ad;
    }

    /// <summary>
    /// Minimum time between two meter events for the same key.
    /// </summary>
    public const int MetreAralikMs = 100;

    private static double B(bool b)
    {
        return b ? 1 : 0;
    }

    /// <summary>
    /// Example: 75 gives 0.75, 130 gives 1, and -5 gives 0.
    /// </summary>
    private static double Fader(int f)
    {
        return Math.Clamp(f, 0, 100) / 100d;
    }

    private static Tanim[] TanimlariKur()
    {
        var l = new List<Tanim>
        {
            new() { Ad = "Input", Grup = Grup.Capraz, GirdiDeger = (a, g) => B(a._durum.Program == g),
                Atanan = a => a._durum.Program },
            new() { Ad = "InputPreview", Grup = Grup.Capraz, GirdiDeger = (a, g) => B(a._durum.Onizleme == g),
                Atanan = a => a._durum.Onizleme },

            new() { Ad = OynatmaAktivatoru, Grup = Grup.Yerel, GirdiDeger = (_, g) => B(g.Oynuyor) },
            new() { Ad = "InputVolume", Grup = Grup.Yerel, GirdiDeger = (_, g) => MixerMotoru.FaderGenligi(g.Ses),
                GirdiMidi = (_, g) => Fader(g.Ses) },
            new() { Ad = "InputHeadphones", Grup = Grup.Yerel, GirdiDeger = (_, g) => B(g.Solo) },
            new() { Ad = "InputAudio", Grup = Grup.Yerel, GirdiDeger = (_, g) => B(g.SesAcik) },
            new() { Ad = "InputSolo", Grup = Grup.Yerel, GirdiDeger = (_, g) => B(g.Solo) },
            new() { Ad = "InputMasterAudio", Grup = Grup.Yerel, GirdiDeger = (_, g) => B(g.Buslar.Contains('M')) },
        };
        // Adds one InputBusXAudio per letter A..G; the foreach variable is captured fresh on each
        // iteration.
        foreach (var h in "ABCDEFG")
        {
            l.Add(new() { Ad = $"InputBus{h}Audio", Grup = Grup.Yerel, GirdiDeger = (_, g) => B(g.Buslar.Contains(h)) });
        }

        l.Add(new() { Ad = "InputAudioAuto", Grup = Grup.Yerel, GirdiDeger = (_, g) => B(g.OtomatikSes) });

        // Girdi seviye metreleri; yayini <see cref="MetreAralikMs"/> ile seyreltilir.
        l.Add(new() { Ad = "InputMeterF1", Grup = Grup.GirdiMetre, GirdiDeger = (_, g) => g.SeviyeSol });
        l.Add(new() { Ad = "InputMeterF2", Grup = Grup.GirdiMetre, GirdiDeger = (_, g) => g.SeviyeSag });

        // Mix 2..16: ilgili Mix girisinin program/onizlemesindeki girdi.
        for (var i = 2; i <= 16; i++)
        {
            // The copy is needed because a for variable is shared by all closures; without it
            // every lambda would see 17. InputMix2 reads cache index 0 and InputMix16 reads index
            // 14.
            var numara = i;
            l.Add(new() { Ad = $"InputMix{numara}", Grup = Grup.Capraz,
                GirdiDeger = (a, g) => B(a.MixGirdisi(numara - 2, true) == g) });
            l.Add(new() { Ad = $"InputPreviewMix{numara}", Grup = Grup.Capraz,
                GirdiDeger = (a, g) => B(a.MixGirdisi(numara - 2, false) == g) });
        }

        for (var i = 1; i <= 8; i++)
        {
            // Copied per iteration for the same reason; Overlay1 reads overlay index 0.
            var numara = i;
            l.Add(new()
            {
                Ad = $"Overlay{numara}", Grup = Grup.Capraz,
                GirdiDeger = (a, g) => B(a.OverlayGirdisi(numara - 1) == g),
                Atanan = a => a.OverlayGirdisi(numara - 1)
            });
        }

        // The value goes through FaderGenligi, while the MIDI value is the linear fader position.
        l.Add(new() { Ad = "MasterVolume", Grup = Grup.Genel,
            GenelDeger = a => MixerMotoru.FaderGenligi(a._durum.MasterSes),
            GenelMidi = a => Fader(a._durum.MasterSes) });
        l.Add(new() { Ad = "MasterHeadphones", Grup = Grup.Genel,
            GenelDeger = a => Fader(a._durum.KulaklikSes) });
        l.Add(new() { Ad = "MasterAudio", Grup = Grup.Genel, GenelDeger = a => B(a._durum.MasterSesAcik) });
        l.Add(new() { Ad = "MasterMeterF1", Grup = Grup.GenelMetre, GenelDeger = a => a._durum.MasterSeviyeSol });
        l.Add(new() { Ad = "MasterMeterF2", Grup = Grup.GenelMetre, GenelDeger = a => a._durum.MasterSeviyeSag });
        foreach (var h in "ABCDEFG")
        {
            // The letter becomes an index, A as 0 through G as 6, the same offset Bus(i) matches.
            var i = h - 'A';
            l.Add(new() { Ad = $"Bus{h}Volume", Grup = Grup.Genel,
                GenelDeger = a => a.Bus(i) is { } b ? MixerMotoru.FaderGenligi(b.Ses) : 0,
                GenelMidi = a => a.Bus(i) is { } b ? Fader(b.Ses) : 0 });
            l.Add(new() { Ad = $"Bus{h}Audio", Grup = Grup.Genel, GenelDeger = a => B(a.Bus(i)?.Acik ?? false) });
            l.Add(new() { Ad = $"Bus{h}Solo", Grup = Grup.Genel, GenelDeger = a => B(a.Bus(i)?.Solo ?? false) });
            l.Add(new() { Ad = $"Bus{h}MeterF1", Grup = Grup.GenelMetre, GenelDeger = a => a.Bus(i)?.SeviyeSol ?? 0 });
            l.Add(new() { Ad = $"Bus{h}MeterF2", Grup = Grup.GenelMetre, GenelDeger = a => a.Bus(i)?.SeviyeSag ?? 0 });
        }
        l.Add(new() { Ad = "FadeToBlack", Grup = Grup.Genel, GenelDeger = a => B(a._durum.FadeToBlack) });
        l.Add(new() { Ad = "Recording", Grup = Grup.Genel, GenelDeger = a => B(a._durum.Kayit) });
        l.Add(new() { Ad = "Streaming", Grup = Grup.Genel, GenelDeger = a => B(a._durum.Yayin) });
        l.Add(new() { Ad = "External", Grup = Grup.Genel, GenelDeger = a => B(a._durum.Harici) });
        l.Add(new() { Ad = "MultiCorder", Grup = Grup.Genel, GenelDeger = a => B(a._durum.MultiCorder) });
        l.Add(new() { Ad = "Fullscreen", Grup = Grup.Genel, GenelDeger = a => B(a._durum.TamEkran) });
        return l.ToArray();
    }

    /// <summary>
    /// Static initializers run in text order, so Tanimlar exists before the lookups below and
    /// before SolMetreSirasi calls BulAd.
    /// </summary>
    private static readonly Tanim[] Tanimlar = TanimlariKur();

    /// <summary>
    /// Names must be unique ignoring case, or ToDictionary throws when the type is first used.
    /// </summary>
    private static readonly Dictionary<string, Tanim> Sozluk = Tanimlar.ToDictionary(t => t.Ad, t => t, StringComparer.OrdinalIgnoreCase);

    private static readonly Tanim[] YerelTanimlar = Tanimlar.Where(t => t.Grup == Grup.Yerel).ToArray();
    private static readonly Tanim[] CaprazTanimlar = Tanimlar.Where(t => t.Grup == Grup.Capraz).ToArray();
    private static readonly Tanim[] GenelTanimlar = Tanimlar.Where(t => t.Grup == Grup.Genel).ToArray();

    /// <summary>
    /// Same order as Tanimlar, so the index BulAd returns is also the position in Adlar.
    /// </summary>
    public static IReadOnlyList<string> Adlar { get; } = Tanimlar.Select(t => t.Ad).ToList();

    /// <summary>
    /// State properties that trigger GenelYenile; the master level properties are handled
    /// separately as meters.
    /// </summary>
    private static readonly HashSet<string> GenelOzellikler = new() { nameof(MikserDurumu.FadeToBlack),
        nameof(MikserDurumu.Kayit), nameof(MikserDurumu.Yayin), nameof(MikserDurumu.Harici),
        nameof(MikserDurumu.MultiCorder), nameof(MikserDurumu.TamEkran), nameof(MikserDurumu.MasterSes),
        nameof(MikserDurumu.MasterSesAcik), nameof(MikserDurumu.KulaklikSes) };

    // Yerel aktivatorleri yeniden hesaplatan girdi ozellikleri; metreler ayri ele alinir.
    private static readonly HashSet<string> YerelOzellikler = new() { nameof(Girdi.Oynuyor), nameof(Girdi.Ses),
        nameof(Girdi.SesAcik), nameof(Girdi.OtomatikSes), nameof(Girdi.Solo), nameof(Girdi.Buslar) };

    /// <summary>Girdiye bağlı aktivatörlerin ortak ad öneki; elle yazılan bu önekli adlar da girdi alır.</summary>
    public const string GirdiOneki = "Input";

    /// <summary>Girdinin oynatma durumunu veren aktivatör.</summary>
    public const string OynatmaAktivatoru = "InputPlaying";

    /// <summary>Girdi alan aktivatörün <see cref="Adlar"/> içindeki sırası; girdisiz ya da bilinmeyen adda -1.</summary>
    public static int BulAd(string ad)
        => Sozluk.TryGetValue((ad ?? "").Trim(), out var t) && t.GirdiVar ? Array.IndexOf(Tanimlar, t) : -1;

    /// <summary>Girdi seviye metrelerinin (sol, sağ) <see cref="BulAd"/> sıraları.</summary>
    public static readonly int SolMetreSirasi = BulAd("InputMeterF1"), SagMetreSirasi = BulAd("InputMeterF2");

    /// <summary>Olay adının tanımdaki yazılışı; bilinmeyen adda null.</summary>
    public static string? Ad(string olay) => Sozluk.TryGetValue((olay ?? "").Trim(), out var t) ? t.Ad : null;
}
