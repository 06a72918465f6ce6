/*
 * Builds the settings dialog for one output from two objects: the saved per-output settings and
 * the engine's live output state. The fields are filled from both when the dialog opens. On OK the
 * host is validated first. The SRT fields are then written back and saved, and only afterwards is
 * the engine asked to change the source and the NDI/OMT/SRT sends. The OK button stays disabled
 * while those engine calls are awaited.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>
/// Bir çıkışın (1-4) açıklaması, kaynağı, NDI/OMT/SRT gönderimi ve SRT ayarları. Tamam'da ayar
/// kaydedilir; değişen gönderim ve kaynak ayarlar penceresinin kullandığı çağrılarla uygulanır,
/// açık bir SRT çıkışı yeni ayarlarla yeniden kurulur.
/// </summary>
public sealed class CikisAyarWindow : KoyuAracPenceresi
{
    /// <summary>
    /// The mode box's selected index reads straight back into this array. A stored mode is matched
    /// ignoring case, and a stored mode not in the list gives index -1.
    /// </summary>
    private static readonly string[] Modlar = { "Listener", "Caller", "Rendezvous" };
    /// <summary>
    /// Zero is shown as "-". A stored length not in this array gives index -1.
    /// </summary>
    private static readonly int[] AnahtarUzunluklari = { 0, 16, 24, 32 };

    public CikisAyarWindow(MixerMotoru m, int n) : base($"Output {n} · NDI / OMT / SRT", 540, 620, "cikisAyar" + n)
    {
        var a = m.Ayarlar.CikisAyari(n);
        // n is 1-based, so output 1 is element 0 of Cikislar.
        var c = m.Cikislar[n - 1];
        var p = new StackPanel { Margin = new Thickness(16) };

        var aciklama = Kutu(a.Aciklama, "cikisAciklama");
        p.Children.Add(EtiketliSatir(Ceviri.Y("Description"), aciklama));
        // Output 1 always carries Program; 2-4 choose like the settings window's output rows.
        var secenek = new List<(string Ad, string Deger)>
            { (n == 1 ? Dil.T("cikis1_program") : "Output", "Output"), ("Preview", "Preview"), ("MultiView", "MultiView") };
        // Each input's value carries the "Input:" prefix and its key, which lets the OK handler
        // find the input again.
        secenek.AddRange(m.Girdiler.Select(x => ($"Input {x.Numara} - {x.Baslik}", "Input:" + x.Anahtar)));
        var kaynak = MultiCorderWindow.SecimKutusu("cikisKaynak", secenek.Select(x => x.Ad), secenek.FindIndex(x => x.Deger == c.Kaynak), 300);
        kaynak.IsEnabled = n > 1;
        if (n == 1) kaynak.ToolTip = Dil.T("cikis1_sabit");
        p.Children.Add(EtiketliSatir(Ceviri.Y("Source"), kaynak));
        var ndi = Onay("NDI", "cikisNdi", c.Ndi);
        var omt = Onay("OMT", "cikisOmt", c.Omt);
        var srt = Onay("SRT", "cikisSrt", c.Srt);
        p.Children.Add(EtiketliSatir(Ceviri.Y("Send"), new StackPanel { Orientation = Orientation.Horizontal, Children = { ndi, omt, srt } }));

        p.Children.Add(Bolum("SRT"));
        var mod = MultiCorderWindow.SecimKutusu("cikisSrtMod", Modlar, Array.FindIndex(Modlar, x => x.Equals(a.SrtMod, StringComparison.OrdinalIgnoreCase)), 160);
        p.Children.Add(EtiketliSatir(Ceviri.Y("Mode"), mod));
        var host = Kutu(a.SrtHost, "cikisSrtHost");
        host.ToolTip = "Caller: 127.0.0.1 · Listener: 0.0.0.0";
        p.Children.Add(EtiketliSatir(Ceviri.Y("Host"), host));
        // A stored port of 0 shows as an empty box.
        var port = Kutu(a.SrtPort > 0 ? a.SrtPort.ToString() : "", "cikisSrtPort", 100);
        // An empty port uses the base port plus the output index (SrtCikisAdresi).
        port.ToolTip = (m.Ayarlar.SrtPortTaban + n - 1).ToString();
        p.Children.Add(EtiketliSatir(Ceviri.Y("Port"), port));
        var gecikme = Kutu(a.SrtGecikmeMs.ToString(), "cikisSrtGecikme", 100);
        p.Children.Add(EtiketliSatir(Ceviri.Y("Latency (ms)"), gecikme));
        // A null passphrase is treated as "", so the comparisons on OK do not count null against
        // an empty box as a change.
        var eskiParola = a.SrtParola ?? "";
        var parola = new PasswordBox { Password = eskiParola, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(parola, "cikisSrtParola");
        p.Children.Add(EtiketliSatir(Ceviri.Y("Passphrase"), parola));
        var anahtar = MultiCorderWindow.SecimKutusu("cikisSrtAnahtar", AnahtarUzunluklari.Select(x => x == 0 ? "-" : x.ToString()),
            Array.IndexOf(AnahtarUzunluklari, a.SrtAnahtarUzunluk), 100);
        p.Children.Add(EtiketliSatir(Ceviri.Y("Key Length"), anahtar));
        var akisId = Kutu(a.SrtStreamId, "cikisSrtStreamId");
        p.Children.Add(EtiketliSatir("Stream ID", akisId));
        var bitrate = Kutu(a.SrtBitrateKbps > 0 ? a.SrtBitrateKbps.ToString() : "", "cikisSrtBitrate", 100);
        bitrate.ToolTip = m.Ayarlar.SrtBitrateKbps + " kbps";
        p.Children.Add(EtiketliSatir(Dil.T("bitrate") + " (kbps)", bitrate));
        // The address is computed once, when the dialog opens, and does not follow edits.
        p.Children.Add(new TextBlock
        {
            Text = CikisAyari.GizliAdres(m.SrtCikisAdresi(n)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Text2")
        });
        var hata = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("HataYazi") };
        p.Children.Add(hata);

        // The handler refers to its own button, so the variable is declared before Dugme assigns
        // it.
        Button tamam = null!;
        tamam = Dugme(Dil.T("tamam"), "cikisTamam", async (_, _) =>
        {
            var h = host.Text.Trim();
            // An invalid host returns before anything is written or saved.
            if (!CikisAyari.HostGecerli(h)) { hata.Text = Ceviri.Y("Invalid host"); return; }
            // Text that cannot be parsed falls back to the default, and parsed values are clamped.
            // For example, port "70000" becomes 65535, and latency "abc" becomes 200.
            static int Sayi(string t, int varsayilan, int en, int cok) => int.TryParse(t.Trim(), out var v) ? Math.Clamp(v, en, cok) : varsayilan;
            // An index of -1 is raised to 0, which selects Listener and key length 0.
            var yeni = (Mod: Modlar[Math.Max(0, mod.SelectedIndex)], Host: h, Port: Sayi(port.Text, 0, 0, 65535),
                Gecikme: Sayi(gecikme.Text, 200, 0, 10000), Parola: parola.Password,
                Anahtar: AnahtarUzunluklari[Math.Max(0, anahtar.SelectedIndex)], Akis: akisId.Text.Trim(), Bitrate: Sayi(bitrate.Text, 0, 0, 100000));
            // A single tuple comparison covers every SRT field. Its result later decides whether
            // an open SRT output is rebuilt.
            var srtDegisti = yeni != (a.SrtMod, a.SrtHost, a.SrtPort, a.SrtGecikmeMs, eskiParola, a.SrtAnahtarUzunluk, a.SrtStreamId, a.SrtBitrateKbps);
            a.Aciklama = aciklama.Text.Trim();
            (a.SrtMod, a.SrtHost, a.SrtPort, a.SrtGecikmeMs) = (yeni.Mod, yeni.Host, yeni.Port, yeni.Gecikme);
            // The stored passphrase is replaced only when the box differs from the value it opened
            // with.
            if (yeni.Parola != eskiParola) a.SrtParola = yeni.Parola;
            (a.SrtAnahtarUzunluk, a.SrtStreamId, a.SrtBitrateKbps) = (yeni.Anahtar, yeni.Akis, yeni.Bitrate);
            // Saving comes before the engine calls, so a failed source change still leaves the new
            // settings stored.
            m.Ayarlar.Kaydet();

            // The button is disabled so the awaits below cannot be started twice. Only a source
            // error turns it back on.
            tamam.IsEnabled = false;
            var sec = secenek[Math.Max(0, kaynak.SelectedIndex)].Deger;
            if (n > 1 && sec != c.Kaynak)
            {
                // g is null for Output, Preview and MultiView, and then the option value itself is
                // passed. Otherwise "input" is passed together with the input.
                var g = m.Girdiler.FirstOrDefault(x => "Input:" + x.Anahtar == sec);
                var s = await m.CikisKaynagiAsync(n, g is null ? sec : "input", g);
                // A non-null result is an error message. The dialog stays open and the send
                // toggles are not applied.
                if (s != null) { hata.Text = s; tamam.IsEnabled = true; return; }
            }
            // The comparison reads as (IsChecked == true) != c.Ndi, so the engine is called only
            // when the box differs from the live state.
            if (ndi.IsChecked == true != c.Ndi) await m.NdiCikisAsync(n, ndi.IsChecked == true);
            if (omt.IsChecked == true != c.Omt) await m.OmtCikisAsync(n, omt.IsChecked == true);
            if (srt.IsChecked == true != c.Srt) await m.SrtCikisAsync(n, srt.IsChecked == true);
            else if (c.Srt && srtDegisti) await m.SrtCikisYenileAsync(n);
            // The window may have been closed while the engine calls ran.
            if (IsVisible) DialogResult = true;
        }, 100);
        // Enter triggers OK, and Escape closes the dialog through Cancel.
        tamam.IsDefault = true;
        var iptal = Dugme(Dil.T("iptal"), "cikisIptal", null, 100);
        iptal.IsCancel = true;
        p.Children.Add(DugmeSirasi(tamam, iptal));
        Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
