/*
 * Builds the settings window's extra panels on first use and runs the MIDI activator editor inside
 * one of them. Kur runs only while _pTally is null: it adds each panel to the Grid that holds
 * P_display, copies shortcuts, scripts, data sources and activator mappings from A into working
 * lists, and fills each panel. EkPanel and EkPaneller call Kur first, so navigation can look up
 * panels before they exist. Activator edits change only the working list _aktEslemeler;
 * AktivatorKaydet writes it back to A. EkPanelleriYenidenKur removes everything Kur added, clears
 * the working lists and builds again from A's current values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Core.Api;
using CynoBex.Core.Mixer;

namespace CynoBex.Views
{
    public partial class AyarlarWindow : Window
    {
        private System.Windows.Controls.ComboBox? _midiCikisAygit;
        private System.Windows.Controls.StackPanel? _pTally, _pKisayol, _pAktivator, _pBetik, _pVeri, _pUyari, _pPerformans, _pKodCozucu;
        private System.Windows.Controls.CheckBox? _tcpEtkin, _uyariSes, _uyariDisk;
        private System.Windows.Controls.TextBox? _tcpPort, _diskGb;
        private System.Windows.Controls.CheckBox? _tallyTakas, _uyariKayit, _uyariFtb, _uyariSesDusuk, _perfUyari, _midiEtkin;
        private System.Windows.Controls.ComboBox? _onizlemeAtla, _donanimCozucu;
        private System.Windows.Controls.CheckBox? _gpuOnizleme;
        private System.Windows.Controls.TextBox? _uyariDb, _uyariSn;
        private System.Windows.Controls.ComboBox? _deinterlace, _midiAygit;
        private System.Windows.Controls.StackPanel? _pAltyazi;
        private bool _sekmeAlanlariKuruldu;

        /// <summary>
        /// Formats one mapping as a fixed-width row for the Consolas list: event padded to 18
        /// characters, then an "Input=…" column padded to 14 that stays blank when the event needs
        /// no input, then the type padded to 13, channel, number and the off-on range. For channel
        /// 1, number 60, off 0 and on 127 the row ends "ch1  #60  0-127".
        /// </summary>
        private static string AktMetin(CynoBex.Core.AktivatorEslemesi e) =>
            $"{e.Olay,-18} {(CynoBex.Core.Api.Aktivatorler.GirdiGerekir(e.Olay) ? "Input=" + e.Girdi : ""),-14} {e.Tur,-13} ch{e.Kanal}  #{e.Numara}  {e.KapaliDeger}-{e.AcikDeger}";

        private void AktivatorMidiKur()
        {
            // The working list is filled with Kopya results of A's mappings, and edits reach A
            // only through AktivatorKaydet.
            _aktEslemeler.AddRange(A.AktivatorEslemeleri.Select(e => e.Kopya()));

            var oge = Satir();
            oge.Children.Add(Yazi(Dil.T("ak_cikis_baslik") + "   ", true));
            // Index 0 is always the "no output" label, so it never matches a real device name.
            var aygitlar = new System.Collections.Generic.List<string> { Dil.T("ak_cikis_yok") };
            aygitlar.AddRange(CynoBex.Core.MidiCikisi.Aygitlar());
            var kayitli = A.MidiCikisAygiti ?? "";
            // A saved device that is not currently attached is appended, so the saved choice stays
            // selectable and is not lost on save.
            if (kayitli.Length > 0 && !aygitlar.Skip(1).Any(a => a.Equals(kayitli, System.StringComparison.OrdinalIgnoreCase)))
                aygitlar.Add(kayitli);                             // bağlı değilse de yitmesin
            // The search starts at 1 to skip the label, and the match ignores case. For example,
            // with list ["none", "A", "B"] and saved "b", the index is 2. An empty saved name
            // selects 0.
            var kayitliSira = kayitli.Length == 0 ? 0 : aygitlar.FindIndex(1, a => a.Equals(kayitli, System.StringComparison.OrdinalIgnoreCase));
            _midiCikisAygit = new ComboBox { Width = 260, Height = 24, ItemsSource = aygitlar, SelectedIndex = Math.Max(0, kayitliSira), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(_midiCikisAygit, "ak-cikis-aygit");
            oge.Children.Add(_midiCikisAygit);
            _pAktivator!.Children.Add(oge);

            var liste = AcikListe(110);
            AutomationProperties.SetAutomationId(liste, "ak-esleme-liste");
            liste.FontFamily = new FontFamily("Consolas");
            _pAktivator.Children.Add(liste);

            var olaySatiri = Satir();
            var olay = new ComboBox { Width = 170, Height = 24, IsEditable = true, Margin = new Thickness(0, 0, 6, 0),
                ItemsSource = CynoBex.Core.Api.Aktivatorler.Adlar, Text = "Input" };
            AutomationProperties.SetAutomationId(olay, "ak-olay");
            var girdi = Kutu("1", 90, "ak-girdi"); girdi.ToolTip = Dil.T("ak_girdi_ipucu");
            var tur = new ComboBox { Width = 130, Height = 24, Margin = new Thickness(0, 0, 6, 0),
                ItemsSource = new[] { MidiCikisi.TurNote, MidiCikisi.TurCc }, SelectedIndex = 0 };
            AutomationProperties.SetAutomationId(tur, "ak-tur");
            // Picking a listed event sets which boxes apply. BulAd gives the event's position, and
            // a negative value means the name is not a listed event.
            olay.SelectionChanged += (_, _) =>
            {
                if (olay.SelectedItem is not string ad) return;
                var o = CynoBex.Core.Api.Aktivatorler.BulAd(ad);
                // Named events and names with the input prefix take a fixed input, so the input box stays
                // enabled for them; the input-playing event also enables it.
                var sabit = o >= 0 || ad.StartsWith(CynoBex.Core.Api.Aktivatorler.GirdiOneki, StringComparison.Ordinal);
                girdi.IsEnabled = sabit || (o == CynoBex.Core.Api.Aktivatorler.BulAd(CynoBex.Core.Api.Aktivatorler.OynatmaAktivatoru));
                // Only the left and right meter events count as measurements. These are forced to
                // control change and the type box is locked; every other event resets to note.
                var olcum = o == CynoBex.Core.Api.Aktivatorler.SolMetreSirasi || o == CynoBex.Core.Api.Aktivatorler.SagMetreSirasi;
                tur.SelectedItem = olcum ? MidiCikisi.TurCc : MidiCikisi.TurNote;
                tur.IsEnabled = !olcum;
            };
            // elle yazılan olay adı nota/denetime de uygulansın (yalnız açılır listedekiler değil)
            olay.LostFocus += (_, _) => { if (olay.SelectedItem == null) olay.SelectedItem = olay.Text; };
            foreach (UIElement e in new UIElement[] { Yazi(Dil.T("ak_olay") + " "), olay, Yazi(Dil.T("ky_girdi") + " "), girdi, Yazi(Dil.T("ak_tur") + " "), tur })
                olaySatiri.Children.Add(e);
            _pAktivator.Children.Add(olaySatiri);

            var degerSatiri = Satir();
            var kanal = Kutu("1", 56, "ak-kanal"); var no = Kutu("0", 60, "ak-numara");
            var acik = Kutu("127", 60, "ak-acik"); var kapali = Kutu("0", 60, "ak-kapali");
            acik.ToolTip = kapali.ToolTip = Dil.T("ak_deger_ipucu");
            foreach (UIElement e in new UIElement[] { Yazi(Dil.T("ak_kanal") + " "), kanal, Yazi(Dil.T("ak_numara") + " "), no,
                                                      Yazi(Dil.T("ak_acik") + " "), acik, Yazi(Dil.T("ak_kapali") + " "), kapali })
                degerSatiri.Children.Add(e);
            _pAktivator.Children.Add(degerSatiri);

            var dugmeSatiri = Satir();
            var ekle = Dugme(Dil.T("ky_ekle"), "ak-ekle"); var guncelle = Dugme(Dil.T("ak_guncelle"), "ak-guncelle");
            var sil = Dugme(Dil.T("kaldir"), "ak-sil");
            var bul = Dugme(Dil.T("ak_bul"), "ak-bul"); bul.ToolTip = Dil.T("ak_bul_ipucu");
            foreach (UIElement e in new UIElement[] { ekle, guncelle, sil, bul }) dugmeSatiri.Children.Add(e);
            _pAktivator.Children.Add(dugmeSatiri);

            _pAktivator.Children.Add(Yazi(Dil.T("ak_cikis_bilgi")));

            int? bekleyen = null;
            // Copies the selected mapping into the form. If the list is empty or nothing is
            // selected (index -1), the form keeps its current text. The type is set only when it
            // is one of the two combo items.
            void FormuDoldur()
            {
                var d = liste.SelectedIndex;
                if (d >= 0 && d < _aktEslemeler.Count)
                {
                    var s = _aktEslemeler[d]; olay.Text = s.Olay; girdi.Text = s.Girdi;
                    if (tur.Items.Contains(s.Tur)) tur.SelectedItem = s.Tur;
                    kanal.Text = s.Kanal.ToString(); no.Text = s.Numara.ToString();
                    acik.Text = s.AcikDeger.ToString(); kapali.Text = s.KapaliDeger.ToString();
                }
            }
            // Rebuilds the list text from _aktEslemeler. If the list still has a selection, that
            // row stays selected. Otherwise the target is oncekiSira when it is given, else the
            // last row. For example, with four rows and no selection, the target is 3.
            void Yenile(int oncekiSira = -1)
            {
                var s = _aktEslemeler;
                if (s.Count == 0)                                   // savunma: sıfır satır iken klavyeyle ↓↑
                { Liste.Temizle(liste); liste.SelectedIndex = -1; return; }
                var hedef = liste.SelectedIndex;                    // tuşla gelmediysek eski yeri koru
                if (hedef < 0) hedef = oncekiSira >= 0 ? oncekiSira : s.Count - 1;
                Liste.Doldur(liste, s.Select(AktMetin), hedef);
            }
            liste.SelectionChanged += (_, _) => FormuDoldur();
            ekle.Click += (_, _) =>
            {
                // AktFormu turns the form text into a mapping and yields null when the text does
                // not give one; then nothing is added or saved.
                if (AktFormu(olay.Text, girdi.Text, tur.SelectedItem as string, kanal.Text, no.Text, acik.Text, kapali.Text) is { } e)
                { _aktEslemeler.Add(e); Yenile(); KaydetSekme(); }
            };
            guncelle.Click += (_, _) =>
            {
                var d = liste.SelectedIndex;
                // Update needs a selected row within range, so an empty selection never overwrites
                // anything.
                if (d < 0 || d >= _aktEslemeler.Count) return;
                if (AktFormu(olay.Text, girdi.Text, tur.SelectedItem as string, kanal.Text, no.Text, acik.Text, kapali.Text) is { } e)
                { _aktEslemeler[d] = e; Yenile(oncekiSira: d); KaydetSekme(); }
            };
            sil.Click += (_, _) =>
            { if (liste.SelectedIndex is >= 0 and var d && d < _aktEslemeler.Count) { _aktEslemeler.RemoveAt(d); Yenile(oncekiSira: d); KaydetSekme(); } };

            // pencere kapanırken bekleyen değişiklikleri yaz
            Closed += (_, _) => KaydetSekme();
            // Learn mode: the button shows the waiting text, and the next MIDI control that
            // arrives fills the form.
            bul.Click += (_, _) =>
            {
                bul.Content = Dil.T("ky_midi_bekle");
                // MIDI kapalıysa dinleyici yakalama için başlatılır.
                if (!A.MidiEtkin) MainWindow.Midi.Baslat(A.MidiAygiti ?? "");
                // The capture callback is marshalled onto the UI thread with Dispatcher.Invoke
                // before it touches any control.
                _midi.SonrakiDenetimiYakala(durum => Dispatcher.Invoke(() =>
                {
                    // The button text serves as the waiting flag. A callback that arrives after
                    // the text has changed back is ignored.
                    if (bul.Content as string != Dil.T("ky_midi_bekle")) return;
                    // A captured control with no event name only resets the button and shows a
                    // message; the form is left unchanged.
                    if (durum.Ad is null) { bul.Content = Dil.T("ak_bul"); KoyuMesaj.Goster(this, Dil.T("ak_bul_yok")); return; }
                    // If the event code has no name, the typed event text is kept; with no shortcut on
                    // the control the form's input stays too.
                    olay.Text = CynoBex.Core.Api.Aktivatorler.Ad(durum.Olay) ?? olay.Text;
                    if (durum.Olay.Length > 0) (girdi.Text, girdi.IsEnabled) = (durum.Girdi.ToString(), Aktivatorler.GirdiGerekir(durum.Olay));
                    tur.SelectedItem = durum.Nota ? MidiCikisi.TurNote : MidiCikisi.TurCc;
                    kanal.Text = durum.Kanal.ToString(); no.Text = durum.No.ToString();
                    // On and off values are reset to the full 127/0 range for every captured
                    // control.
                    acik.Text = "127"; kapali.Text = "0";
                    bul.Content = Dil.T("ak_bul");
                }));
            };
            // The list is filled first so that FormuDoldur can read a valid selection.
            Yenile();
            FormuDoldur();
        }

        /// <summary>
        /// Returns without touching A when the activator panel was never built. This keeps a save
        /// from replacing A's mappings with the empty working list.
        /// </summary>
        private void AktivatorKaydet()
        {
            if (_midiCikisAygit == null) return;
            A.AktivatorEslemeleri = _aktEslemeler.Select(e => e.Kopya()).ToList();
            // Index 0 (the label) or no selection is stored as an empty device name.
            A.MidiCikisAygiti = _midiCikisAygit.SelectedIndex <= 0 ? "" : _midiCikisAygit.SelectedItem as string ?? "";
        }

        private readonly CynoBex.Core.Mixer.MixerMotoru _m;
        private readonly string _ilkYenidenBaslatImzasi; private readonly string _ilkNdiAdi; private readonly int _ilkSrtTaban;

        /// <summary>
        /// Kur runs first, so the eight main panels are always non-null here. The captions panel is
        /// included only when _pAltyazi has been set.
        /// </summary>
        private IEnumerable<FrameworkElement> EkPaneller()
        {
            Kur();
            var paneller = new List<FrameworkElement> { _pTally!, _pKisayol!, _pAktivator!, _pBetik!, _pVeri!, _pUyari!, _pPerformans!, _pKodCozucu! };
            if (_pAltyazi != null) paneller.Add(_pAltyazi);
            return paneller;
        }

        /// <summary>Gezintiden eklenen paneli anahtarıyla bulur.</summary>
        private FrameworkElement? EkPanel(string anahtar)
        {
            Kur();
            // An unknown key returns null.
            return anahtar switch
            {
                "tally" => _pTally, "shortcuts" => _pKisayol, "activators" => _pAktivator, "scripting" => _pBetik,
                "datasources" => _pVeri, "alerts" => _pUyari, "performance" => _pPerformans, "decoders" => _pKodCozucu,
                "captions" => _pAltyazi, _ => null,
            };
        }

        public static System.Windows.Controls.ListBox AcikListe(double h = double.NaN) => new System.Windows.Controls.ListBox { Height = h };

        /// <summary>
        /// Translated texts hold the two characters backslash and n; these are turned into real
        /// line breaks.
        /// </summary>
        private static System.Windows.Controls.TextBlock Yazi(string t, bool kalin = false) =>
            new System.Windows.Controls.TextBlock { Text = t.Replace("\\n", "\n"), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4),
                                                     FontWeight = kalin ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal };
        private static System.Windows.Controls.TextBox Kutu(string v, double w, string id)
        {
            var t = new System.Windows.Controls.TextBox { Text = v, Width = w, Height = 24, Margin = new Thickness(0, 0, 6, 0) };
            AutomationProperties.SetAutomationId(t, id);
            return t;
        }
        private static System.Windows.Controls.Button Dugme(string t, string id)
        {
            var d = new System.Windows.Controls.Button { Content = t, Height = 26, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 6, 0) };
            AutomationProperties.SetAutomationId(d, id);
            return d;
        }
        private static System.Windows.Controls.TextBlock SatirEtiketi(string t) =>
            new System.Windows.Controls.TextBlock { Text = t, Width = 230, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        private static System.Windows.Controls.StackPanel Satir() =>
            new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };

        /// <summary>
        /// The lazy guard depends on _pTally being the first field assigned. EkPanelleriYenidenKur
        /// sets it back to null to allow a rebuild.
        /// </summary>
        private void Kur()
        {
            if (_pTally != null) return; // tembel kurulum: yalnız bir kez
            // The new panels are siblings of P_display in its parent. The cast throws if that
            // parent is not a Grid.
            var kap = (System.Windows.Controls.Grid)P_display.Parent;
            _pTally = YeniPanel(kap); _pKisayol = YeniPanel(kap); _pAktivator = YeniPanel(kap); _pBetik = YeniPanel(kap); _pVeri = YeniPanel(kap); _pUyari = YeniPanel(kap); _pPerformans = YeniPanel(kap); _pKodCozucu = YeniPanel(kap);

            // Shortcuts are copied field by field into new Kisayol objects, so the working list
            // does not share instances with A.
            _kisayollar.AddRange(A.Kisayollar.Select(k => new Core.Kisayol { Tus = k.Tus, Fonksiyon = k.Fonksiyon, Girdi = k.Girdi, Deger = k.Deger, SureMs = k.SureMs, Genel = k.Genel }));
            _betikler.AddRange(A.Betikler.Select(b => new Core.BetikTanimi { Ad = b.Ad, Kod = b.Kod }));
            _veriler.AddRange(A.VeriKaynaklari.Select(v => v.Kopya()));

            TallyKur();
            KisayolKur();
            BetikKur();
            VeriKur();
            UyariKur();
            // MIDI aktivatörleri
            _pAktivator.Children.Add(Yazi(Dil.T("ak_bilgi", A.ApiPort, A.TcpApiPort)));
            // GPU names come from a WMI query of the video controllers and are joined with commas.
            // If the query fails, the text stays "?".
            string gpu = "?";
            try
            {
                using var s = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
                gpu = string.Join(", ", s.Get().Cast<System.Management.ManagementObject>().Select(o => o["Name"]?.ToString()));
            }
            catch { }
            // The frame rate is formatted culture-invariant with at most two decimals, so 29.97
            // gives "29.97" and 25 gives "25".
            _pPerformans.Children.Add(Yazi(Dil.T("pf_bilgi", _m.Motor.KareHizi.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), MainWindow.BicimAdi(A.VideoBicimi), gpu, _m.Motor.AmcpPort)));
            _pKodCozucu!.Children.Add(Yazi(Dil.T("dc_bilgi")));
            KalanPanelIcerikleriniKur();
        }

        /// <summary>İçe aktarma ya da varsayılanlardan sonra tembel kurulan sekmeler A'nın yeni değerleriyle yeniden kurulur.</summary>
        private void EkPanelleriYenidenKur()
        {
            // Nothing to rebuild if the panels were never built.
            if (_pTally is null) return;
            var kap = (System.Windows.Controls.Grid)P_display.Parent;
            // Only the eight main panels are removed from the grid here.
            foreach (var p in new[] { _pTally, _pKisayol, _pAktivator, _pBetik, _pVeri, _pUyari, _pPerformans, _pKodCozucu }) kap.Children.Remove(p);
            // TallyKur puts the TCP checkbox and port row into P_web, not into the tally panel, so
            // they are removed there. The port box's parent is that row.
            P_web.Children.Remove(_tcpEtkin); P_web.Children.Remove((UIElement)_tcpPort!.Parent);
            // This assumes the two entries added last by KalanPanelIcerikleriniKur are still the
            // final children of P_about.
            P_about.Children.RemoveRange(P_about.Children.Count - 2, 2); // KalanPanelIcerikleriniKur: lisans metni + destek raporu
            // The lists are cleared so that Kur's AddRange does not append duplicates of A's
            // entries.
            _kisayollar.Clear(); _betikler.Clear(); _veriler.Clear(); _aktEslemeler.Clear();
            _pTally = null; Kur();
            // The tab selection handler runs again so the current tab shows the freshly built
            // panel.
            Sekmeler_SelectionChanged(Sekmeler, null!);
        }
        /// <summary>
        /// Fills the tally panel and adds the TCP API controls to the web page.
        /// </summary>
        private void TallyKur()
        {
            // When the API is limited to this computer, the shown URL uses loopback; otherwise it
            // uses the machine name.
            var adres = A.ApiYalnizBuBilgisayar ? "127.0.0.1" : System.Environment.MachineName;
            _pTally!.Children.Add(Yazi(Dil.T("tl_bilgi", $"http://{adres}:{A.ApiPort}/tally", A.TcpApiPort)));
            var cb = new System.Windows.Controls.CheckBox { Content = Dil.T("tl_takas"), IsChecked = A.TallyTakas, Margin = new Thickness(0, 6, 0, 4) };
            AutomationProperties.SetAutomationId(cb, "tallyTakas"); _pTally.Children.Add(cb); _tallyTakas = cb;
            var tcp = new System.Windows.Controls.CheckBox { Content = Dil.T("tl_tcp_etkin"), IsChecked = A.TcpApiEtkin, Margin = new Thickness(0, 12, 0, 4) };
            P_web.Children.Add(_tcpEtkin = tcp);
            // The port box keeps a reference in _tcpPort. The rebuild code removes this row
            // through that reference.
            var satir = Satir(); satir.Children.Add(Yazi("TCP port  ")); satir.Children.Add(_tcpPort = Kutu(A.TcpApiPort.ToString(), 70, "tcp-port")); P_web.Children.Add(satir);
        }
    }
}
