/*
 * Text report of the app's performance that a DispatcherTimer rebuilds every second. It shows CPU
 * and RAM for this process and the engine processes, frame rate and audio level for four channels
 * read from OSC values, and recording, streaming and input state. CPU percentages come from the
 * change in cumulative processor time between two ticks, so the first tick only records a
 * baseline. The timer stops when the window closes.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>
/// Performans izleyicisi — süreç CPU/RAM, kanal kare hızları ve ses düzeyleri, kayıt/yayın durumu; saniyede bir yenilenir.
/// </summary>
public sealed class PerformansWindow : Window
{
    private readonly MixerMotoru _m;
    private readonly TextBlock _yazi;
    private readonly DispatcherTimer _zamanlayici;
    private TimeSpan _sonUygulamaCpu, _sonMotorCpu;
    private DateTime _sonOlcum = DateTime.MinValue;

    public PerformansWindow(MixerMotoru m)
    {
        _m = m;
        Style = (Style)Application.Current.FindResource("KoyuPencere");
        Title = Dil.T("performans_ipucu");
        Width = 560; Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        _yazi = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 13, Margin = new Thickness(14) };
        Content = new ScrollViewer { Content = _yazi };
        AutomationProperties.SetAutomationId(_yazi, "performansMetni");

        // Passing the window's Dispatcher runs each tick on the UI thread at background priority.
        _zamanlayici = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Yaz(), Dispatcher);
        _zamanlayici.Start();
        Closed += (_, _) => _zamanlayici.Stop();
        // The immediate call fills the text and stores the CPU baseline, so percentages appear
        // from the next tick onward.
        Yaz();
    }

    private void Yaz()
    {
        var s = new StringBuilder();
        s.AppendLine($"selvabex Engine  AMCP {_m.Motor.AmcpPort} · OSC {_m.Motor.OscPort} · {_m.Ayarlar.VideoBicimi}");
        s.AppendLine();

        var surec = Process.GetCurrentProcess();
        try
        {
            var (motorCpu, motorBellek, motorDurum) = _m.Motor.MotorSurecleri();
            if (_sonOlcum != DateTime.MinValue)
            {
                // Elapsed time is multiplied by the core count, giving a 0–100% scale over the
                // whole machine: 1 s on 8 cores gives 8 core-seconds, so 0.4 s of CPU is 5%.
                double sn = (DateTime.UtcNow - _sonOlcum).TotalSeconds * Environment.ProcessorCount;
                s.AppendLine($"CPU  cynoBex : {(surec.TotalProcessorTime - _sonUygulamaCpu).TotalSeconds / sn * 100,5:0.0} %   RAM {surec.WorkingSet64 / 1048576,6} MB");
                s.AppendLine(Dil.T("pf_surec", $"{(motorCpu - _sonMotorCpu).TotalSeconds / sn * 100,5:0.0}", $"{motorBellek / 1048576,6}", motorDurum));
            }
            // The baseline is updated on every tick, so each figure covers only the last interval.
            _sonUygulamaCpu = surec.TotalProcessorTime; _sonMotorCpu = motorCpu; _sonOlcum = DateTime.UtcNow;

            s.AppendLine();
            s.AppendLine(Dil.T("pf_baslik"));
            foreach (var (k, isim) in new[] { (1, "PGM"), (2, "PVW"), (3, "SRC"), (7, "MultiView") })
            {
                // The frame rate arrives as a fraction, so 30000/1001 shows as 29.97; missing data
                // or a zero denominator shows "-".
                var fr = _m.Osc?.Sayilar($"/channel/{k}/framerate");                 // [pay, payda]
                var si = _m.Osc?.Taze($"/channel/{k}/mixer/audio/volume", 500);      // [L, R]  en taze
                var fps = fr is { Length: >= 2 } && fr[1] > 0 ? (fr[0] / fr[1]).ToString("0.##") : "-";
                var db = si is { Length: >= 2 } ? $"{Db(si[0]),6:0.0} / {Db(si[1]),6:0.0}" : "     —";
                s.AppendLine($"{k,2} {isim,-9} {fps,-6}  {db}");
            }

            s.AppendLine();
            var yayin = string.Join(",", _m.Durum.YayinAcik);
            s.AppendLine(Dil.T("pf_durum", _m.Durum.Kayit ? Dil.T("pf_acik") : Dil.T("pf_kapali"),
                yayin.Length > 0 ? yayin : Dil.T("pf_kapali"), _m.Durum.MultiCorder ? Dil.T("pf_acik") : Dil.T("pf_kapali")));
            s.AppendLine(Dil.T("pf_girdi", _m.Girdiler.Count));

            _yazi.Text = s.ToString();
        }
        finally
        {
            // A new Process object is taken on each tick and disposed here, even if building the
            // report throws.
            surec.Dispose();
        }
    }

    private static double Db(double tepe)
    {
        // Negatif değer motorun verdiği dBFS'tir (MixerMotoru.DbdenGenlik gibi), -99'da kesilir.
        if (tepe < 0) return Math.Max(-99, tepe);
        // Silence gives the same floor value as very quiet negative dBFS readings: 0.5 maps to
        // -6.0 dB, and 1073741824 scales to 0.5 and also gives -6.0 dB.
        if (tepe == 0) return -99;
        // Values above 1.5 are treated as 32-bit integer peaks and scaled to 0–1; results are
        // capped at 0 dB, and zero gives -99.
        double t = Math.Min(1, tepe > 1.5 ? tepe / 2147483647.0 : tepe);
        return 20 * Math.Log10(t);
    }
}
