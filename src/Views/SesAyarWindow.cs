/*
 * Builds a window that edits one input's audio settings. It writes the input's fields and its
 * SesIsleme object `si` in place. Volume, balance, gain, mute, solo and bus sends call the mixer
 * at once on each change. Channel, delay, equalizer, compressor, gate and auto gain only change
 * fields and then call Planla. Planla restarts a shared 400 ms timer, so a burst of edits leads to
 * one SesIslemeUygulaAsync call, whose returned message is shown in red at the bottom.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>
/// Bir girdinin ses ayarları: düzey, denge, kazanç, sessiz/solo, bus gönderimleri, kanal ve gecikme,
/// 10 bantlı eşitleyici, kompresör, kapı ve otomatik kazanç. Düzey ayarları hemen uygulanır;
/// kaynak zincirini yeniden kuran ayarlar kısa bir beklemeden sonra tek seferde uygulanır.
/// </summary>
public sealed class SesAyarWindow : KoyuAracPenceresi
{
    /// <summary>
    /// The order matches the channel list items: index 0 is stereo (empty), 1 is left mono and 2 is
    /// right mono.
    /// </summary>
    private static readonly string[] Kanallar = { "", "L", "R" };
    private readonly DispatcherTimer _uygula = new() { Interval = TimeSpan.FromMilliseconds(400) };

    public SesAyarWindow(MixerMotoru m, Girdi g) : base($"{g.Baslik} · {Ceviri.Y("Audio Settings")}", 640, 780, "sesAyar")
    {
        var si = g.SesIsleme;
        var durum = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("HataYazi") };
        _uygula.Tick += async (_, _) =>
        {
            // Stopping first makes each burst of edits apply only once. A null result clears the
            // status text.
            _uygula.Stop();
            durum.Text = await m.SesIslemeUygulaAsync(g) ?? "";
        };
        // Restarting the timer on each change sends one reload after the last edit.
        void Planla() { _uygula.Stop(); _uygula.Start(); }
        // If an edit is still waiting when the window closes, it is applied at once so it is not
        // lost. Its message is dropped because the window is gone.
        Closed += (_, _) => { if (_uygula.IsEnabled) { _uygula.Stop(); _ = m.SesIslemeUygulaAsync(g); } };

        VKaydirici Surgu(string ad, string kimlik, double min, double max, double vars, string bicim, double deger, Action<double> degis)
        {
            // Deger is set before the handler is attached, so loading the starting value does not
            // send a change back to the mixer.
            var k = new VKaydirici(Ceviri.Y(ad), min, max, vars, bicim, true, id: kimlik) { Deger = deger };
            k.Degisti += degis;
            return k;
        }

        var p = new StackPanel { Margin = new Thickness(16) };
        // The volume is rounded to a whole number in the range 0–100 before it is sent.
        p.Children.Add(Surgu("Volume", "sesDuzey", 0, 100, 100, "0", g.Ses, async v => await m.SesDuzeyiAsync(g, (int)Math.Round(v))));
        p.Children.Add(Surgu("Balance", "sesDenge", -1, 1, 0, "0.00", g.Denge, async v => { g.Denge = v; await m.SesleriUygulaAsync(g); }));
        p.Children.Add(Surgu("Gain (dB)", "sesKazanc", 0, 24, 0, "0.0", g.KazancDb, async v => { g.KazancDb = v; await m.SesleriUygulaAsync(g); }));
        var dugmeler = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The mute box is ticked while the input is NOT open.
        dugmeler.Children.Add(Onay(Ceviri.Y("Mute"), "sesSessiz", !g.SesAcik, async v => await m.SesAcKapatAsync(g, !v)));
        dugmeler.Children.Add(Onay("Solo", "sesSolo", g.Solo, async v => await m.SoloAsync(g, v)));
        // The main bus "M" is always listed first, followed by each enabled bus letter. Distinct
        // removes duplicates, so "MAB" gives M, A and B.
        foreach (var h in ("M" + m.Ayarlar.EtkinBuslar).Distinct())
            dugmeler.Children.Add(Onay("Bus " + h, "sesBus" + h, g.Buslar.Contains(h), async v => await m.GirdiBusuAsync(g, h.ToString(), v)));
        p.Children.Add(dugmeler);

        var kanal = MultiCorderWindow.SecimKutusu("sesKanal", new[] { Dil.T("stereo"), Dil.T("sol_mono"), Dil.T("sag_mono") }, Array.IndexOf(Kanallar, g.SesKanali ?? ""), 160);
        // A selected index of -1 (nothing chosen) falls back to stereo.
        kanal.SelectionChanged += (_, _) => { g.SesKanali = Kanallar[Math.Max(0, kanal.SelectedIndex)]; Planla(); };
        p.Children.Add(EtiketliSatir(Ceviri.Y("Channel"), kanal));
        p.Children.Add(Surgu("Delay (ms)", "sesGecikme", 0, 1000, 0, "0", g.SesGecikmeMs, v => { g.SesGecikmeMs = (int)Math.Round(v); Planla(); }));

        p.Children.Add(Bolum(Ceviri.Y("Equalizer")));
        p.Children.Add(Onay(Ceviri.Y("On"), "sesEq", si.EqAcik, v => { si.EqAcik = v; Planla(); }));
        p.Children.Add(Surgu("Low Cut (Hz)", "sesAlcakKes", 0, 300, 0, "0", si.AlcakKesHz, v => { si.AlcakKesHz = (int)Math.Round(v); Planla(); }));
        // Editing any band stores all ten in Eq10, which then replaces the three-band values.
        var bant = si.EqBantlari();
        var bantlar = new System.Windows.Controls.Primitives.UniformGrid { Columns = 10, Margin = new Thickness(0, 6, 0, 0) };
        for (int i = 0; i < 10; i++)
        {
            int b = i;
            var deger = new TextBlock { Text = bant[b].ToString("0.#"), HorizontalAlignment = HorizontalAlignment.Center };
            var s = new Slider { Orientation = Orientation.Vertical, Minimum = -12, Maximum = 12, Value = bant[b], Height = 120, SmallChange = .5, LargeChange = 3, HorizontalAlignment = HorizontalAlignment.Center };
            System.Windows.Automation.AutomationProperties.SetAutomationId(s, "sesEq" + SesIsleme.EqFrekanslari[b]);
            s.ValueChanged += (_, e) =>
            {
                // The value snaps to the nearest half decibel. For example, 3.3 × 2 = 6.6, which
                // rounds to 7 and gives 3.5.
                bant[b] = Math.Round(e.NewValue * 2) / 2;
                deger.Text = bant[b].ToString("0.#");
                // A clone is stored, so later edits to `bant` do not change the saved array until
                // the next change copies it again.
                si.Eq10 = (double[])bant.Clone();
                Planla();
            };
            var f = SesIsleme.EqFrekanslari[b];
            bantlar.Children.Add(new StackPanel
            {
                Children = { deger, s, new TextBlock { Text = f >= 1000 ? f / 1000 + "k" : f.ToString(), HorizontalAlignment = HorizontalAlignment.Center } }
            });
        }
        p.Children.Add(bantlar);

        p.Children.Add(Bolum(Ceviri.Y("Compressor")));
        p.Children.Add(Onay(Ceviri.Y("On"), "sesKomp", si.KompAcik, v => { si.KompAcik = v; Planla(); }));
        p.Children.Add(Surgu("Threshold (dB)", "sesKompEsik", -60, 0, -20, "0", si.KompEsikDb, v => { si.KompEsikDb = v; Planla(); }));
        p.Children.Add(Surgu("Ratio", "sesKompOran", 1, 20, 4, "0.#", si.KompOran, v => { si.KompOran = v; Planla(); }));
        p.Children.Add(Bolum(Ceviri.Y("Noise Gate")));
        p.Children.Add(Onay(Ceviri.Y("On"), "sesKapi", si.KapiAcik, v => { si.KapiAcik = v; Planla(); }));
        p.Children.Add(Surgu("Threshold (dB)", "sesKapiEsik", -90, 0, -50, "0", si.KapiEsikDb, v => { si.KapiEsikDb = v; Planla(); }));
        p.Children.Add(Bolum(Ceviri.Y("Auto Gain")));
        p.Children.Add(Onay(Ceviri.Y("On"), "sesAgc", si.Agc, v => { si.Agc = v; Planla(); }));
        p.Children.Add(durum);
        p.Children.Add(DugmeSirasi(Dugme(Dil.T("kapat"), "sesKapat", (_, _) => Close(), 110)));
        Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
