/*
 * Provides three dark tool windows that work on a shared MixerMotoru. The first is an audio-engine
 * status page, rebuilt as text through the base window's Zamanla helper. The second is a
 * master-audio settings page whose controls write directly to the engine state or to saved
 * settings. The third is a Mix window that lists non-Mix inputs to load into a Mix input's
 * preview, cuts or fades that preview to the Mix's program, and shows a live preview image.
 * MasterSesWindow.Surgu is an internal helper that builds a labelled slider wired to a callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Core.Engine;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>Ses motoru penceresi — canlı durum dökümü.</summary>
public sealed class SesMotoruWindow : KoyuAracPenceresi
{
    private readonly MixerMotoru _m;
    private readonly TextBlock _t = new();

    public SesMotoruWindow(MixerMotoru m) : base(Dil.T("sm_baslik"), 560, 380, "sesMotoru")
    {
        _m = m;
        System.Windows.Automation.AutomationProperties.SetAutomationId(_t, "sesMotoruMetni");
        Content = new ScrollViewer { Content = _t, Margin = new Thickness(14) };
        Zamanla(500, Yaz);
    }

    /// <summary>
    /// Converts linear gain to dB as 20·log10(g); 1.0 shows 0.0, 0.5 shows -6.0, and anything at or
    /// below 1e-5 (-100 dB) shows "-inf", which also avoids log of zero. The width of 6 keeps the
    /// columns aligned.
    /// </summary>
    private static string Db(double g) => g <= 1e-5 ? "  -inf" : $"{20 * Math.Log10(g),6:0.0}";

    private void Yaz()
    {
        var d = _m.Durum;
        var calisiyor = _m.Motor.Calisiyor;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{Dil.T("sm_durum"),-22}: {(calisiyor ? Dil.T("sm_calisiyor") : Dil.T("motor_durdu"))}");
        sb.AppendLine($"{Dil.T("sm_ornekleme"),-22}: 48000 Hz · 32 bit float");
        sb.AppendLine($"{Dil.T("sm_kanal"),-22}: 16 (stereo: 1-2)");
        // Samples per frame is 48000 divided by the frame rate, with the rate floored at 1 to
        // avoid division by zero: 25 fps gives 1920, 29.97 rounds to 1602, and 0 fps shows 48000.
        sb.AppendLine($"{Dil.T("sm_kare"),-22}: {_m.Motor.KareHizi:0.##} fps → {48000.0 / Math.Max(1.0, _m.Motor.KareHizi):0} {Dil.T("sm_ornek_kare")}");
        sb.AppendLine($"{Dil.T("sm_yerel"),-22}: {(_m.Ayarlar.SistemSesi ? Dil.T("sm_varsayilan_aygit") : Dil.T("ki_kapali"))} · {Dil.T("kulaklik")} {d.KulaklikSes}");
        sb.AppendLine();
        // "M " marks a muted master or bus; two spaces keep unmuted rows the same width.
        sb.AppendLine($"Master   {(d.MasterSesAcik ? "  " : "M ")}  L {Db(d.MasterSeviyeSol)} dB   R {Db(d.MasterSeviyeSag)} dB   fader {d.MasterSes}");
        // Only buses whose letter appears in the enabled-bus setting are listed.
        foreach (var b in _m.Buslar.Where(b => _m.Ayarlar.EtkinBuslar.Contains(b.Harf)))
            sb.AppendLine($"Bus {b.Harf}    {(b.Acik ? "  " : "M ")}  L {Db(b.SeviyeSol)} dB   R {Db(b.SeviyeSag)} dB   fader {b.Ses}");
        sb.AppendLine();
        // The first count is inputs that have audio; the bracketed count is those of them that are
        // also open.
        sb.AppendLine($"{Dil.T("sm_sesli_girdi"),-22}: {_m.Girdiler.Count(g => g.SesVar)}  ({Dil.T("sm_acik")} {_m.Girdiler.Count(g => g.SesVar && g.SesAcik)})");
        // Soloed input numbers are comma-joined, or "-" when none is soloed.
        sb.AppendLine($"{Dil.T("sm_solo"),-22}: {(_m.Girdiler.Any(g => g.Solo) ? string.Join(", ", _m.Girdiler.Where(g => g.Solo).Select(g => g.Numara)) : "-")}");
        _t.Text = sb.ToString();
    }
}

/// <summary>Master ses ayarları — düzey, kulaklık, sessiz, FTB sesi ve sınırlayıcı.</summary>
public sealed class MasterSesWindow : KoyuAracPenceresi
{
    public MasterSesWindow(MixerMotoru m) : base($"{Dil.T("master")} · {Dil.T("st_audio")}", 460, 360, "masterSesAyar")
    {
        var p = new StackPanel { Margin = new Thickness(16) };
        p.Children.Add(Surgu("Volume", "masterDuzey", 0, 100, m.Durum.MasterSes,
            async (v) => await m.MasterSesAsync((int)Math.Round(v), 0)));
        p.Children.Add(Surgu("Headphones", "masterKulaklik", 0, 100, m.Durum.KulaklikSes,
            v => m.Durum.KulaklikSes = (int)Math.Round(v)));
        // The checkbox shows the inverse of MasterSesAcik, so checked means muted and Checked
        // sends false to MasterAcKapatAsync.
        var sessiz = new System.Windows.Controls.CheckBox { Content = Dil.T("ms_sessiz"), IsChecked = !m.Durum.MasterSesAcik, Margin = new Thickness(0, 8, 0, 0) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(sessiz, "masterSessiz");
        sessiz.Checked += async (_, _) => await m.MasterAcKapatAsync(false);
        sessiz.Unchecked += async (_, _) => await m.MasterAcKapatAsync(true);
        p.Children.Add(sessiz);
        var ftbSes = new System.Windows.Controls.CheckBox { Content = Dil.T("ftb_ses"), IsChecked = m.Ayarlar.FtbSesDahil, Margin = new Thickness(0, 6, 0, 0) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(ftbSes, "masterFtbSes");
        // Each toggle saves settings immediately, so the change persists without a separate save
        // step.
        ftbSes.Checked += (_, _) => { m.Ayarlar.FtbSesDahil = true; m.AyarlariKaydet(); };
        ftbSes.Unchecked += (_, _) => { m.Ayarlar.FtbSesDahil = false; m.AyarlariKaydet(); };
        p.Children.Add(ftbSes);
        var sinirlayici = new System.Windows.Controls.CheckBox { Content = Dil.T("ms_sinirlayici"), IsChecked = m.Ayarlar.MasterSinirlayici, Margin = new Thickness(0, 6, 0, 0), ToolTip = Dil.T("ms_sinirlayici_ipucu") };
        System.Windows.Automation.AutomationProperties.SetAutomationId(sinirlayici, "masterSinirlayici");
        sinirlayici.Checked += (_, _) => { m.Ayarlar.MasterSinirlayici = true; m.AyarlariKaydet(); };
        sinirlayici.Unchecked += (_, _) => { m.Ayarlar.MasterSinirlayici = false; m.AyarlariKaydet(); };
        p.Children.Add(sinirlayici);
        p.Children.Add(new TextBlock
        {
            Text = Dil.T("ms_aciklama"),
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Text2"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        });
        Content = p;
    }

    internal static VKaydirici Surgu(string etiket, string kimlik, double min, double max, double deger, Action<double> degis)
    {
        // Deger is set in the initializer before Degisti is subscribed, so setting the initial
        // value never reaches the callback.
        var k = new VKaydirici(Ceviri.Y(etiket), min, max, 100, "0", true, kaydiriciGenislik: 110, id: kimlik) { Margin = new Thickness(0, 4, 0, 4), Deger = deger };
        k.Degisti += degis;
        return k;
    }
}

/// <summary>Mix penceresi — Quick Play'in Mix popup'ı.</summary>
public sealed class MixWindow : KoyuAracPenceresi
{
    private readonly MixerMotoru _m;
    private readonly Girdi _mix;
    private readonly TextBlock _durum;
    private readonly System.Windows.Controls.Image _resim;
    /// <summary>
    /// Stays null until Loaded obtains a preview name, and is disposed on close.
    /// </summary>
    private OnizlemeKaynagi? _kaynak;

    public MixWindow(MixerMotoru m, Girdi mix) : base(mix.Baslik, 560, 520, "mix")
    {
        _m = m;
        _mix = mix;
        _resim = new System.Windows.Controls.Image { Height = 270, Stretch = Stretch.Uniform };
        _durum = new TextBlock { Margin = new Thickness(0, 8, 0, 8) };
        // Seçilen girdi Mix'in önizlemesine alınır; Kes/Geçiş önizlemeyi Mix'in programına taşır.
        var liste = new ListBox { Height = 120, ItemsSource = m.Girdiler.Where(x => x.Tur != GirdiTuru.Mix).Select(x => new MixOgesi(x)).ToList() };
        // After the preview changes, the status is rewritten immediately instead of waiting for
        // the next scheduled refresh.
        liste.SelectionChanged += (_, _) => { if (liste.SelectedItem is MixOgesi o) { m.MixOnizlemeAl(mix, o.G); Yaz(); } };
        var p = new StackPanel { Margin = new Thickness(14) };
        p.Children.Add(_resim);
        p.Children.Add(_durum);
        p.Children.Add(liste);
        p.Children.Add(DugmeSirasi(
            Dugme(Ceviri.Y("Cut"), "mixKes", async (_, _) => { await m.MixGecisAsync(mix, null, "Cut"); Yaz(); }),
            Dugme(Ceviri.Y("Fade"), "mixGecis", async (_, _) => { await m.MixGecisAsync(mix, null); Yaz(); })));
        Content = p;
        // If the window closes while GirdiOnizlemeAcAsync is still pending, Closed has already run
        // with no source to dispose, so Loaded must then close the preview itself.
        var kapandi = false;
        Loaded += async (_, _) =>
        {
            // A null preview name means no preview is available, so no image source is created.
            if (await m.GirdiOnizlemeAcAsync(mix) is not { } ad) return;
            if (kapandi) { await m.GirdiOnizlemeKapatAsync(mix); return; }
            _kaynak = new OnizlemeKaynagi(ad);
            // Each bitmap change replaces the Image source with the source's current bitmap.
            _kaynak.BitmapDegisti += () => _resim.Source = _kaynak.Bitmap;
        };
        Closed += async (_, _) =>
        {
            // The flag is set before any await, so a Loaded handler that resumes later sees it.
            kapandi = true;
            _kaynak?.Dispose();
            await m.GirdiOnizlemeKapatAsync(mix);
        };
        Zamanla(500, Yaz);
    }

    private void Yaz()
    {
        // Each getter is called twice per refresh; a missing input shows "-" with an empty title.
        _durum.Text = $"{Dil.T("program")}: {_m.MixProgramGirdisi(_mix)?.Numara.ToString() ?? "-"} {_m.MixProgramGirdisi(_mix)?.Baslik}     {Dil.T("onizleme")}: {_m.MixOnizlemeGirdisi(_mix)?.Numara.ToString() ?? "-"} {_m.MixOnizlemeGirdisi(_mix)?.Baslik}";
    }

    /// <summary>Girdi listesi öğesi.</summary>
    private sealed record MixOgesi(Girdi G)
    {
        public override string ToString() => $"{G.Numara}   {G.Baslik}";
    }
}
