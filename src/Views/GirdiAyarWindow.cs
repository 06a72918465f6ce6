/*
 * Builds the trigger editor, the title-field editor with presets, and the tally panel of
 * GirdiAyarWindow, each bound to _g and _m. The trigger panel keeps a ListView of TetikSatiri rows
 * in step with _g.Tetikleyiciler. Selecting a row copies that trigger into the editor boxes, Add
 * and Edit write the boxes back through one shared action, and each change ends with TetikYenile
 * rebuilding the rows. Title fields write into their BaslikAlani and call BaslikGuncelle, and
 * presets overwrite fields by name. The tally panel passes port and number choices to
 * _m.ArduinoTallyAyarla and registers a refresher in _renkDoldurucular.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CynoBex.Core;
using CynoBex.Core.Api;
using CynoBex.Core.Mixer;

namespace CynoBex.Views
{
    // Girdi ayar penceresi — Tetik sistemi.
    public partial class GirdiAyarWindow
    {
        /// <summary>
        /// _pTetik and _pTally stay null until their panels are built, and the build methods test
        /// them so each panel is built once.
        /// </summary>
        FrameworkElement _pTetik, _pTally, _pPtz;
        ListView _tetikListe;
        /// <summary>
        /// Set once the title fields are built, so BaslikAlanlariKur adds them to P_genel only
        /// once.
        /// </summary>
        bool _baslikKuruldu;

        // ----- Tetikler paneli -----
        void TetikPanelleriniKur()
        {
            // TetikPaneli assigns _pTetik right after creating its grid, so later calls return
            // here.
            if (_pTetik != null) return;
            TetikPaneli();
        }

        void TetikPaneli()
        {
            // Adds the box to whichever panel is passed, so the order of calls sets the
            // left-to-right order of the boxes in that row.
            TextBox Kutu(string id, double w, string metin, Panel panel)
            {
                TextBox kutu = new TextBox { Width = w, Height = 21, Text = metin, Margin = new Thickness(0, 0, 6, 0) };
                System.Windows.Automation.AutomationProperties.SetAutomationId(kutu, id);
                panel.Children.Add(kutu);
                return kutu;
            }

            Grid g = PanelEkle(new Grid { Margin = new Thickness(4) });
            _pTetik = g;
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(265) });
            g.RowDefinitions.Add(new RowDefinition());

            _tetikListe = new ListView { BorderBrush = System.Windows.Media.Brushes.Gray };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_tetikListe, "tgListe");
            GridView gv = new GridView();
            // Each tuple is (header text passed to Y, binding path, width); the binding path must
            // match a property name on the TetikSatiri rows, or that column stays blank.
            foreach (var c in new[] { ("Trigger", "Trigger", 210.0), ("Function", "Function", 150.0),
                                      ("Input", "Input", 180.0), ("Duration", "Duration", 60.0),
                                      ("Delay", "Delay", 60.0), ("Value", "Value", 150.0), ("Mix", "Mix", 60.0) })
            {
                gv.Columns.Add(new GridViewColumn
                {
                    Header = Y(c.Item1), DisplayMemberBinding = new System.Windows.Data.Binding(c.Item2),
                    Width = c.Item3
                });
            }
            _tetikListe.View = gv;
            g.Children.Add(_tetikListe);

            StackPanel dugmeler = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0) };
            Button yukari = SimgeDugme("\uE70E", "tgYukari"), asagi = SimgeDugme("\uE70D", "tgAsagi");
            asagi.Margin = new Thickness(0, 8, 0, 0);
            yukari.Width = asagi.Width = 28; yukari.Height = asagi.Height = 26;
            dugmeler.Children.Add(yukari); dugmeler.Children.Add(asagi);
            Grid.SetColumn(dugmeler, 1);
            g.Children.Add(dugmeler);

            // Ayar satırları: Olay | Fonksiyon | Girdi | Süre | Değer seçici
            Grid ayar = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            Grid.SetRow(ayar, 1);
            Grid.SetColumnSpan(ayar, 2);
            g.Children.Add(ayar);
            ayar.ColumnDefinitions.Add(new ColumnDefinition());
            ayar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            StackPanel e1 = new StackPanel();
            ayar.Children.Add(e1);

            StackPanel s1 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Every combo it makes goes into s1, and Kutu adds to s1 as well, so the row reads
            // event, function, input, duration, delay.
            ComboBox Secici(string id, double w, IEnumerable<string> ogeler, bool duzenlenir)
            {
                ComboBox k = new ComboBox { Width = w, Height = 22, ItemsSource = ogeler, IsEditable = duzenlenir,
                    Margin = new Thickness(0, 0, 6, 0) };
                System.Windows.Automation.AutomationProperties.SetAutomationId(k, id);
                s1.Children.Add(k);
                return k;
            }
            // The event list cannot be edited, so a trigger can only use a name from
            // Tetikleyici.Olaylar; the first one is preselected.
            ComboBox olay = Secici("tgOlay", 212, Tetikleyici.Olaylar, false);
            olay.SelectedIndex = 0;
            // Editable and sorted alphabetically, so a function name can also be typed that is not
            // in FonksiyonYonlendirici.Desteklenen.
            ComboBox fonk = Secici("tgFonksiyon", 136, FonksiyonYonlendirici.Desteklenen.OrderBy(x => x), true);
            TextBlock Yazi(string t, double w) => new TextBlock
            { Text = t, FontWeight = FontWeights.Bold, Width = w, VerticalAlignment = VerticalAlignment.Center };
            fonk.Text = "Fade";
            var ozel = new[] { "Preview", "Output", "None" };
            List<string> girdiler = ozel.Select(Y).ToList();
            ComboBox gir = Secici("tgGirdi", 174, girdiler, true);
            gir.Text = Y("Preview");
            // Each time it opens, the list is rebuilt from the three special entries, then _m.Ozel
            // IDs, then _m.Girdiler as "ID [name]"; the saved index is restored, and because the
            // special entries stay first, a chosen special entry keeps its place.
            gir.DropDownOpened += (_, _) => { int k = gir.SelectedIndex; gir.ItemsSource = null;
                List<string> liste = new List<string>(girdiler);
                foreach (INamedInput x in _m.Ozel) liste.Add(x.ID);
                foreach (INamedInput x in _m.Girdiler) liste.Add(x.ID + " [" + _m.GirdiIsmi(x) + "]");
                gir.ItemsSource = liste; gir.SelectedIndex = k; };
            // Duration is typed in milliseconds (default 500); the delay box next to it is typed
            // in seconds.
            TextBox sure = Kutu("tgSure", 58, "500", s1);
            TextBox gec = Kutu("tgGecikme", 54, "0", s1);
            e1.Children.Add(s1);

            StackPanel s2 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 0) };
            s2.Children.Add(Yazi(Y("Value"), 50));
            TextBox deger = Kutu("tgDeger", 150, "", s2);   // sınırsız değer
            // Fade'e zaman (sn; 0=anında)
            s2.Children.Add(Yazi(Dil.T("tg_zaman"), 80));
            TextBox zaman = Kutu("tgZaman", 60, "0", s2);
            zaman.ToolTip = Dil.T("tg_zaman_ipucu");
            e1.Children.Add(s2);
            StackPanel s3 = new StackPanel {
                Margin = new Thickness(364, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            // Mix
            s3.Children.Add(Yazi(Y("Mix"), 60));
            // Offers mixes 1 to 16, so the index is always the mix number minus one.
            ComboBox mix = new ComboBox { Width = 174, Height = 22, ItemsSource = Enumerable.Range(1, 16).ToList() };
            mix.SelectedIndex = 0;
            System.Windows.Automation.AutomationProperties.SetAutomationId(mix, "tgMix");
            s3.Children.Add(mix);
            e1.Children.Add(s3);

            StackPanel dl = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(dl, 1);
            ayar.Children.Add(dl);
            Button ekle = Dugme(Dil.T("ky_ekle"), "tgEkle", 58), duzenle = Dugme(Y("Edit"), "tgDuzenle", 58);
            Button sil = Dugme(Dil.T("kaldir"), "tgSil", 58);
            duzenle.Margin = sil.Margin = new Thickness(0, 4, 0, 0);
            dl.Children.Add(ekle); dl.Children.Add(duzenle); dl.Children.Add(sil);

            // Shared by Add and Edit: with a valid list selection it edits that trigger in place,
            // otherwise it builds a new trigger that is appended.
            System.Action eylem = () =>
            {
                // Nothing is changed once the input has been removed, or when there is no event or
                // function to save.
                if (!_m.Girdiler.Contains(_g) || olay.SelectedItem == null || fonk.Text == "") return;
                // The Count check guards against a selection index that points past the list.
                Tetikleyici t = _tetikListe.SelectedIndex >= 0 && _g.Tetikleyiciler.Count > _tetikListe.SelectedIndex
                    ? _g.Tetikleyiciler[_tetikListe.SelectedIndex]
                    : new Tetikleyici();
                t.Olay = olay.SelectedItem!.ToString()!;
                // Lokalize Preview/Output → iç ad 'Preview'/'Output'
                string girdiMetni = gir.Text;
                // A typed or chosen text that matches Y of a special entry is stored under its
                // internal name, so the saved value does not depend on the displayed text.
                int gi = System.Array.FindIndex(ozel, o => Y(o) == girdiMetni);
                t.Fonksiyon = fonk.Text;
                // Other text keeps only its first word; for example, "cam1 [Cam 1]" is stored as
                // "cam1".
                t.Girdi = gi >= 0 ? ozel[gi]
                    : girdiMetni.Split(' ')[0];   // kişisel ad eki ("cam1 [Cam 1]")
                // A value that cannot be parsed leaves sn at 0, so the duration becomes 0 ms.
                int.TryParse(sure.Text.Trim(), out int sn);
                t.SureMs = sn;
                double.TryParse(gec.Text.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double gc);
                // The delay box is entered in seconds and stored in milliseconds; negatives clamp
                // to 0. For example, "2" becomes 2000 and "1.5", as the selection handler shows
                // 1500 ms, becomes 1500.
                t.GecikmeMs = (int)Math.Round(Math.Max(0, gc) * 1000);
                t.Deger = deger.Text.Trim();
                // A value that cannot be parsed gives 0; TetikYenile shows this time next to the
                // event only when it is above 0.
                double.TryParse(zaman.Text.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double zs);
                t.ZamanSn = zs;
                // With no mix selected the index is -1, which gives 1, so the mix is never below
                // 1.
                t.Mix = Math.Max(1, mix.SelectedIndex + 1);
                // Edited triggers are already in the list by reference, so only a new trigger is
                // added.
                if (_tetikListe.SelectedIndex < 0) _g.Tetikleyiciler.Add(t);
                TetikYenile();
            };
            // Clearing the selection first makes eylem take the new-trigger path; the
            // SelectionChanged handler returns on -1, so the editor boxes keep what was typed.
            ekle.Click += (_, _) => { _tetikListe.SelectedIndex = -1; eylem(); };
            duzenle.Click += (_, _) => eylem();
            sil.Click += (_, _) =>
            {
                if (!_m.Girdiler.Contains(_g) || _tetikListe.SelectedIndex < 0) return;
                // The row index equals the index in _g.Tetikleyiciler because TetikYenile builds
                // the rows in list order.
                _g.Tetikleyiciler.RemoveAt(_tetikListe.SelectedIndex);
                _tetikListe.SelectedIndex = -1;
                TetikYenile();
            };
            yukari.Click += (_, _) => TetikTasi(-1);
            asagi.Click += (_, _) => TetikTasi(+1);
            // Copies the chosen trigger back into the editor boxes, undoing each conversion eylem
            // made.
            _tetikListe.SelectionChanged += (_, _) =>
            {
                if (_tetikListe.SelectedIndex < 0 || _tetikListe.SelectedIndex >= _g.Tetikleyiciler.Count) return;
                Tetikleyici t = _g.Tetikleyiciler[_tetikListe.SelectedIndex];
                // A name outside Tetikleyici.Olaylar is tried as Y of that name.
                olay.SelectedItem = Tetikleyici.Olaylar.Contains(t.Olay) ? t.Olay : Y(t.Olay);
                deger.Text = t.Deger;
                fonk.Text = t.Fonksiyon;
                // Preview/Output lokalize gösterilir (iç adları tetiklemede kalır)
                gir.Text = t.Girdi == "Preview" || t.Girdi == "Output" ? Y(t.Girdi) : t.Girdi;
                sure.Text = t.SureMs.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Milliseconds back to seconds with up to two decimals; for example, 1500 shows as
                // "1.5" and 2000 as "2".
                gec.Text = (t.GecikmeMs / 1000.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                zaman.Text = t.ZamanSn.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                // Clamped to 1 to 16 before taking the index; for example, a stored Mix of 20
                // selects 16, and 0 selects 1.
                mix.SelectedIndex = Math.Min(Math.Max(t.Mix, 1), 16) - 1;
            };
            TetikYenile();
        }

        void TetikYenile()
        {
            // A new list of rows is built on every call, so the ListView always reflects the
            // current _g.Tetikleyiciler; each row also carries its Tetikleyici.
            _tetikListe.ItemsSource = _g.Tetikleyiciler.Select(t =>
            {
                // For example, event "X" with ZamanSn 1.5 shows as "X (1.5 s)"; with 0 it shows
                // "X".
                string olay = t.Olay + (t.ZamanSn > 0 ? $" ({t.ZamanSn:0.#} s)" : "");
                string girdi = t.Girdi == "Preview" || t.Girdi == "Output" ? Y(t.Girdi) : t.Girdi;
                return new TetikSatiri(olay, t.Fonksiyon, girdi, t.SureMs, t.GecikmeMs, t.Deger, t.Mix, t);
            }).ToList();
        }

        // ----- Kaynak Ayarları / Sanal Giriş (canlı ayar) -----
        void BaslikAlanlariKur()
        {
            // Only title-type inputs get these fields; other types leave the layout of P_genel
            // unchanged.
            if (_baslikKuruldu || _g.Tur != GirdiTuru.Title) return;
            _baslikKuruldu = true;
            StackPanel panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            List<(BaslikAlani, TextBox)> kutular = new();
            foreach (BaslikAlani a in _g.Alanlar)
            {
                panel.Children.Add(new TextBlock { Text = a.Ad, FontWeight = FontWeights.Bold });
                TextBox t = new TextBox
                    { Text = a.Deger, Margin = new Thickness(0, 0, 0, 6), AcceptsReturn = false };
                System.Windows.Automation.AutomationProperties.SetAutomationId(t, "alan-" + a.Ad);
                // Leaving the box writes its text into the field and then refreshes the title.
                t.LostFocus += (_, _) => { a.Deger = t.Text; BaslikGuncelle(); };
                t.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) BaslikGuncelle(); };
                // Each box is remembered with its field, so applying a preset can put the new
                // values back into the boxes.
                kutular.Add((a, t));
                panel.Children.Add(t);
            }
            // Presetler — alan-seçici çubuğu
            StackPanel ps = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0) };
            ComboBox liste = new ComboBox { Width = 120, Height = 24, IsEditable = true };
            System.Windows.Automation.AutomationProperties.SetAutomationId(liste, "baslikPresetleri");
            ps.Children.Add(liste);
            Button PresetDugmesi(string t, string id) { Button d = Dugme(t, null, 0, 22); System.Windows.Automation.AutomationProperties.SetAutomationId(d, id); ps.Children.Add(d); return d; }
            Button kaydet = PresetDugmesi(Dil.T("baslik_preset_kaydet"), "baslikPresetKaydet");
            Button pOnceki = PresetDugmesi("◀", "baslikPresetOnceki");
            Button pSonraki = PresetDugmesi("▶", "baslikPresetSonraki");
            // Reloads the preset names while keeping the previous choice; if it is gone the last
            // item is chosen, and an empty list gives index -1, which means no selection.
            void Yukle()
            {
                object? sel = liste.SelectedItem;
                liste.ItemsSource = _m.BaslikPresetleri.Liste();
                if (!liste.Items.Contains(sel)) liste.SelectedIndex = liste.Items.Count - 1;
                else liste.SelectedItem = sel;
            }
            kaydet.Click += (_, _) =>
            {
                // A blank preset name is not saved.
                if (!_m.Girdiler.Contains(_g) || string.IsNullOrWhiteSpace(liste.Text)) return;
                // Field names become dictionary keys, so two fields with the same Ad make
                // ToDictionary throw.
                _m.BaslikPresetleri.Kaydet(liste.Text.Trim(), _g.Alanlar.ToDictionary(a => a.Ad, a => a.Deger));
                Yukle();
                _m.BilgiBildir(Dil.T("bilgi_baslik_preset_kaydedildi"));
            };
            // ◀▶ liste gezintisi
            void Kaydir(int d)
            {
                IList<BaslikPreset> l = _m.BaslikPresetleri.Liste();
                // With fewer than two presets there is nothing to step to.
                if (l.Count < 2) return;
                // Wraps in both directions; for example, with 3 presets, index 0 and d = -1 gives
                // ((−1 % 3) + 3) % 3 = 2, and no selection (-1) with d = +1 gives 0.
                liste.SelectedIndex = ((liste.SelectedIndex + d) % l.Count + l.Count) % l.Count;
                // Applies the preset directly as well, so stepping still applies it even when the
                // index does not change; Degistir ignores its arguments.
                Degistir(liste, null!);
            }
            pOnceki.Click += (_, _) => Kaydir(-1);
            pSonraki.Click += (_, _) => Kaydir(+1);
            // Seçilince içerik o anki anahtara uygulanır (alanlar da yansır)
            void Degistir(object s, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                if (!_m.Girdiler.Contains(_g)) return;
                // SelectionChanged fires before the combo's Text follows the new item, so the selected item comes first.
                BaslikPreset? p = liste.SelectedItem as BaslikPreset ?? _m.BaslikPresetleri.Al(liste.Text.Trim());
                if (p == null) return;
                // The preset's values are copied into the fields, then sent to the title.
                foreach (BaslikAlani a in _g.Alanlar)
                    if (p.Degerler.TryGetValue(a.Ad, out string? d)) a.Deger = d;
                foreach (var (a, t) in kutular) t.Text = a.Deger;
                BaslikGuncelle();
            }
            // Filled before the handler is attached, so the first selection does not overwrite the
            // fields with a preset.
            Yukle();
            liste.SelectionChanged += Degistir;
            panel.Children.Add(new TextBlock { Text = Dil.T("baslik_presetleri"), FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(ps);
            // Placed in column 3 of P_genel across rows 1 to 11, the space freed by the controls
            // and labels hidden below.
            Grid.SetColumn(panel, 3);
            Grid.SetColumnSpan(panel, 2);
            Grid.SetRow(panel, 1);
            Grid.SetRowSpan(panel, 11);
            // Title'da kaynak/format ayarları gizlenir — yer bunlara kayar, altında
            // ise alanlar ortada durur.
            foreach (FrameworkElement x in new FrameworkElement[] { KaynakBilgi, BilgiEnBoy, BilgiCozunurluk,
                BilgiKareHizi, BilgiTarama, BtnSesAyarlari, BtnSanalGirdi })
                x.Visibility = System.Windows.Visibility.Collapsed;
            // Also hides the labels in column 3 below the first row, so they do not show through
            // the new panel.
            foreach (var l in P_genel.Children.OfType<TextBlock>()
                         .Where(t => Grid.GetColumn(t) == 3 && Grid.GetRow(t) > 0))
                l.Visibility = System.Windows.Visibility.Collapsed;
            P_genel.Children.Add(panel);
        }

        FrameworkElement _pAyar, _pAnahtar;

        /// <summary>
        /// Turns a literal backslash-n pair in the text into a real line break; for example, "a\nb"
        /// typed with a backslash shows as two lines.
        /// </summary>
        static TextBlock GYazi(string t, bool kalin = false) => new TextBlock
        { Text = t.Replace("\\n", "\n"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4),
          FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal };

        FrameworkElement _pDuzeltme, _pEfekt;

        void TallyPtzGelismisPanelleriniKur()
        {
            // TallyPaneli assigns _pTally, so the tally, PTZ and advanced panels are all built
            // together on the first call only.
            if (_pTally != null) return;
            TallyPaneli();
            PtzPaneli();
            GelismisPaneli();
        }

        // ----- tally paneli -----
        void TallyPaneli()
        {
            StackPanel p = PanelEkle(new StackPanel { Margin = new Thickness(20, 12, 20, 10) });
            _pTally = p;
            p.Children.Add(GYazi(Y("Arduino Tally Lights"), true));
            Grid g = new() { Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            g.ColumnDefinitions.Add(new() { Width = new GridLength(100) });
            g.ColumnDefinitions.Add(new() { Width = new GridLength(272) });
            for (int i = 0; i < 3; i++) g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            void Etiket(string t, int satir)
            {
                TextBlock e = new TextBlock
                { Text = t, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold,
                  Margin = new Thickness(0, 0, 6, 0) };
                Grid.SetRow(e, satir);
                g.Children.Add(e);
            }
            Etiket(Y("COM Port"), 0);
            Etiket(Y("Tally Number"), 1);
            Etiket(Y("Status"), 2);
            ComboBox com = new ComboBox { Height = 22 };
            System.Windows.Automation.AutomationProperties.SetAutomationId(com, "tlCom");
            ComboBox no = new ComboBox { Height = 22, ItemsSource = Enumerable.Range(1, 64).ToList() };
            System.Windows.Automation.AutomationProperties.SetAutomationId(no, "tlNo");
            TextBlock durum = new TextBlock { FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.Blue,
                VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Automation.AutomationProperties.SetAutomationId(durum, "tlDurum");
            Grid.SetColumn(com, 1);
            Grid.SetColumn(no, 1); Grid.SetRow(no, 1);
            Grid.SetColumn(durum, 1); Grid.SetRow(durum, 2);
            g.Children.Add(com); g.Children.Add(no); g.Children.Add(durum);
            p.Children.Add(g);
            // Liste doldurulurken seçim değişimi ayara yazılmaz.
            bool dolduruyor = false;
            // Item 0 is "None" (no port); the port list is read again each time it opens.
            void Portlar()
            {
                dolduruyor = true;
                var l = new[] { Y("None") }.Concat(MixerMotoru.SeriPortlar()).ToList();
                com.ItemsSource = l;
                // A port not found in the list (including an empty TallyCom) gives -1, which falls
                // back to item 0.
                com.SelectedIndex = Math.Max(0, l.IndexOf(_g.TallyCom));
                dolduruyor = false;
            }
            com.DropDownOpened += (_, _) => Portlar();
            // Item 0 is stored as an empty port; the tally number is kept. Nothing is written
            // during a refill or while _yukleniyor is set.
            com.SelectionChanged += (_, _) => { if (com.SelectedIndex >= 0 && !dolduruyor && !_yukleniyor) _m.ArduinoTallyAyarla(_g, com.SelectedIndex == 0 ? "" : (string)com.SelectedItem, _g.TallyNo); };
            no.SelectionChanged += (_, _) => { if (no.SelectedItem is int n && !dolduruyor && !_yukleniyor) _m.ArduinoTallyAyarla(_g, _g.TallyCom, n); };
            _renkDoldurucular.Add(() =>
            {
                Portlar();
                // TallyNo is one-based while the index is zero-based, and it is clamped; for
                // example, 0 selects 1 and 70 selects 64.
                no.SelectedIndex = Math.Min(Math.Max(_g.TallyNo - 1, 0), no.Items.Count - 1);
                // Program wins over preview; an input in neither shows off.
                durum.Text = _g.Programda ? Dil.T("tally_program") : _g.Onizlemede ? Dil.T("tally_preview") : Dil.T("tally_off");
            });

            p.Children.Add(new Border { Height = 16 });
            p.Children.Add(GYazi(Y("Other Tally Lights"), true));
            p.Children.Add(GYazi(Dil.T("tl_diger")));
            // With the API limited to this computer the address uses the loopback host, otherwise
            // the machine name.
            string host = _m.Ayarlar.ApiYalnizBuBilgisayar ? "127.0.0.1" : Environment.MachineName;
            // The address is built once, when the panel is built, and the copy button copies this
            // same string.
            string url = $"http://{host}:{_m.Ayarlar.ApiPort}/tally/?key={_g.Anahtar}";
            p.Children.Add(GYazi(Dil.T("gt_tally_bilgi")));
            StackPanel yatay = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
            TextBox adres = new() { Text = url, IsReadOnly = true, Width = 520 };
            System.Windows.Automation.AutomationProperties.SetAutomationId(adres, "tally-adres");
            Button kop = Dugme(Dil.T("kopyala"), "tally-kopyala", 0, 27);
            kop.Margin = new Thickness(6, 0, 0, 0);
            kop.Click += (_, _) => Clipboard.SetText(url);
            yatay.Children.Add(adres); yatay.Children.Add(kop);
            p.Children.Add(yatay);
        }
    }
}
