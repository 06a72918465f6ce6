/*
 * Backs the settings window's script buttons, data-source tab and display-area settings. Script
 * handlers treat the list selection as an index into pencere._betikler, and data-source handlers
 * treat it as an index into pencere._veriler. Both push work to pencere._m and then redraw their
 * lists. Data-source previews read on a worker thread and keep the chosen table in onizlenen for
 * later row selection. Calls that hand a source name to pencere._m run pencere.VeriAktar first.
 * The display accessors turn settings in pencere.A into strings or booleans and parse them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CynoBex.Core;
using CynoBex.Core.Mixer;
using Microsoft.Win32;

namespace CynoBex.Views;

public partial class AyarlarWindow : Window
{
    private sealed partial class BetikDugmeleri
    {
        /// <summary>
        /// Depends on the list showing _betikler in the same order, because the selected index is
        /// used directly as a _betikler index. The list is redrawn only after the start call
        /// finishes.
        /// </summary>
        internal async void BaslatTiklandi(object sender, RoutedEventArgs e) { if (liste.SelectedIndex >= 0) { var t = pencere._betikler[liste.SelectedIndex]; await pencere._m.BetikBaslatAsync(t.Ad, t.Kod); ListeyiYenile(); } }
        internal void DurdurTiklandi(object sender, RoutedEventArgs e) { if (liste.SelectedIndex >= 0) { pencere._m.BetikDurdur(pencere._betikler[liste.SelectedIndex].Ad); ListeyiYenile(); } }
        internal void TumunuDurdurTiklandi(object sender, RoutedEventArgs e) { pencere._m.TumBetikleriDurdur(); ListeyiYenile(); }
        /// <summary>
        /// Each file's name without its extension becomes the script name. Any existing script with
        /// that name, ignoring case, is removed first, so importing "Intro.vb" over "intro"
        /// replaces it and moves it to the end. Cancelling the dialog changes nothing.
        /// </summary>
        internal void IceAktarTiklandi(object sender, RoutedEventArgs e) { var dlg = new OpenFileDialog { Filter = "Script|*.vb;*.txt|*.*|*.*", Multiselect = true }; if (dlg.ShowDialog(pencere) != true) return; foreach (var dosya in dlg.FileNames) { var ad = System.IO.Path.GetFileNameWithoutExtension(dosya); pencere._betikler.RemoveAll(x => x.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase)); pencere._betikler.Add(new BetikTanimi { Ad = ad, Kod = System.IO.File.ReadAllText(dosya) }); } ListeyiYenile(); }
        /// <summary>
        /// Suggests the script name plus ".vb" as the file name and writes only the code text.
        /// Cancelling writes nothing.
        /// </summary>
        internal void DisaAktarTiklandi(object sender, RoutedEventArgs e) { if (liste.SelectedIndex < 0) return; var t = pencere._betikler[liste.SelectedIndex]; var dlg = new SaveFileDialog { FileName = t.Ad + ".vb", Filter = "Script|*.vb;*.txt" }; if (dlg.ShowDialog(pencere) == true) System.IO.File.WriteAllText(dlg.FileName, t.Kod); }
    }

    /// <summary>
    /// Carries a name in ad so that Eslesir can be used as a predicate. It compares ignoring case,
    /// like the import path.
    /// </summary>
    private sealed class BetikAdiEsleyici
    {
        public string ad;
        internal bool Eslesir(CynoBex.Core.BetikTanimi b)
        { return b.Ad.Equals(ad, System.StringComparison.OrdinalIgnoreCase); }
    }
    /// <summary>
    /// Same predicate shape and case-insensitive name test as BetikAdiEsleyici.
    /// </summary>
    private sealed class IceAktarmaEsleyici
    {
        public string ad;
        internal bool Eslesir(CynoBex.Core.BetikTanimi b)
        { return b.Ad.Equals(ad, System.StringComparison.OrdinalIgnoreCase); }
    }
}

/// <summary>Veri Kaynakları sekmesi: XML/JSON/RSS/Excel/Google E-Tablo/CSV/metin/URL'den etiket dolduran kaynakları yönetir.</summary>
public partial class AyarlarWindow
{
    /// <summary>
    /// Holds the data-source tab's controls and its owning window, so its handlers can read the
    /// form, edit pencere._veriler and refresh the lists.
    /// </summary>
    private sealed class VeriKaynagiSekmesi
    {
        public System.Windows.Controls.ListBox liste;
        public AyarlarWindow pencere;
        public System.Windows.Controls.ListBox esl;
        public System.Windows.Controls.ComboBox tur;
        public System.Windows.Controls.TextBox dosya;
        public System.Windows.Controls.TextBlock yolEtiket;
        public System.Windows.Controls.TextBox yol;
        public System.Windows.Controls.TextBox alanlar;
        public System.Windows.Controls.CheckBox baslik;
        public System.Windows.Controls.TextBox ad;
        public System.Windows.Controls.CheckBox oto;
        public System.Windows.Controls.CheckBox dongu;
        public System.Windows.Controls.TextBox aralik;
        public System.Windows.Controls.TextBox yenile;
        public System.Windows.Controls.Button onizle;
        public System.Windows.Controls.TextBlock durum;
        /// <summary>
        /// The table from the last successful preview. It is cleared on any preview error, so a row
        /// double-click cannot point into stale data.
        /// </summary>
        public CynoBex.Core.Mixer.VeriTablosu onizlenen;
        public System.Windows.Controls.ListBox satirlar;
        public System.Windows.Controls.TextBox sut;
        public System.Windows.Controls.TextBox gir;
        public System.Windows.Controls.TextBox alan;
        public System.Windows.Controls.TextBox tablo;
        public System.Windows.Controls.TextBox bicim;
        public System.Windows.Controls.TextBox satir;
        public System.Windows.Controls.ComboBox eTur;
        /// <summary>
        /// Returns null both when nothing is selected and when the index has run past the end of
        /// _veriler.
        /// </summary>
        internal CynoBex.Core.VeriKaynagi SeciliKaynak()
        { return liste.SelectedIndex < 0 || liste.SelectedIndex >= pencere._veriler.Count ? null : pencere._veriler[liste.SelectedIndex]; }
        internal void EslemeleriGoster()
        { esl.ItemsSource = SeciliKaynak()?.Eslemeler.Select(EslemeMetni).ToList(); }
        /// <summary>
        /// Each entry reads like "News   [type]   path   ▶ 2.5 s", with the interval formatted
        /// invariantly ("0.#" turns 5 into "5"). The old selection is clamped: if the third of
        /// three sources is deleted, Min(2, 1) selects index 1. With an empty list it becomes -1.
        /// </summary>
        internal void KaynaklariGoster()
        { var sec = liste.SelectedIndex; liste.ItemsSource = pencere._veriler.Select(v => $"{v.Ad}   [{VeriTurAdi(VeriKaynaklari.TurCoz(v))}]   {Kisalt(v.Dosya, 60, false)}   {(v.OtoIlerle ? "▶ " : "")}{v.AralikSn.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} s").ToList(); liste.SelectedIndex = Math.Min(sec, pencere._veriler.Count - 1); EslemeleriGoster(); }
        /// <summary>
        /// Falls back to "Auto" when nothing is selected or the item has no string Tag.
        /// </summary>
        internal string SeciliTur()
        { return (tur.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Auto"; }
        /// <summary>
        /// For "Auto", the type is resolved from the current file text alone, so the path label and
        /// enabled fields follow what is typed. Path is disabled only for Csv and Text. Fields
        /// apply to Xml, Rss, Json and Url. The header box applies to Csv, Excel, GoogleSheets and
        /// Url.
        /// </summary>
        internal void TureGoreAyarla()
        { var t = SeciliTur(); if (t == "Auto") t = VeriKaynaklari.TurCoz(new VeriKaynagi { Dosya = dosya.Text }); yolEtiket.Text = Dil.T(t switch { "Excel" or "GoogleSheets" => "vk_yol_sayfa", "Xml" or "Rss" => "vk_yol_xpath", "Json" => "vk_yol_json", "Url" => "vk_yol_url", _ => "vk_yol" }) + " "; yol.IsEnabled = t != "Csv" && t != "Text"; alanlar.IsEnabled = t is "Xml" or "Rss" or "Json" or "Url"; baslik.IsEnabled = t is "Csv" or "Excel" or "GoogleSheets" or "Url"; }
        internal void TurDegisti(object sender, SelectionChangedEventArgs e)
        { TureGoreAyarla(); }
        internal void DosyaDegisti(object sender, TextChangedEventArgs e)
        { TureGoreAyarla(); }
        /// <summary>
        /// Returns null if the trimmed name or file is empty. "Auto" is stored as an empty Tur, so
        /// the type is resolved later from the file. Eslemeler is not filled here, which is why
        /// EkleTiklandi copies it from any existing entry.
        /// </summary>
        internal CynoBex.Core.VeriKaynagi KaynakOlustur()
        { var adi = ad.Text.Trim(); var d = dosya.Text.Trim(); var t = SeciliTur(); return adi.Length == 0 || d.Length == 0 ? null : (new VeriKaynagi { Ad = adi, Dosya = d, Tur = t == "Auto" ? "" : t, Yol = yol.Text.Trim(), Alanlar = alanlar.Text.Trim(), IlkSatirBaslik = baslik.IsChecked == true, OtoIlerle = oto.IsChecked == true, Dongu = dongu.IsChecked == true, AralikSn = Ondalik(aralik.Text, 5, 1, 3600), YenilemeSn = Ondalik(yenile.Text, 60, 5, 86400) }); }
        /// <summary>
        /// Loads the selected source into the form. An empty Tur maps to "Auto", and a type not
        /// found in VeriKaynaklari.Turler gives -1, which Max turns into 0. This assumes the combo
        /// items follow Turler's order. The refresh box shows VeriKaynaklari.YenilemeAraligi(v)
        /// rather than the raw field.
        /// </summary>
        internal void KaynakSecildi(object sender, SelectionChangedEventArgs e)
        { EslemeleriGoster(); var v = SeciliKaynak(); if (v == null) return; ad.Text = v.Ad; dosya.Text = v.Dosya; yol.Text = v.Yol; alanlar.Text = v.Alanlar; tur.SelectedIndex = Math.Max(0, Array.FindIndex(CynoBex.Core.Mixer.VeriKaynaklari.Turler, x => x.Equals(string.IsNullOrEmpty(v.Tur) ? "Auto" : v.Tur, StringComparison.OrdinalIgnoreCase))); baslik.IsChecked = v.IlkSatirBaslik; oto.IsChecked = v.OtoIlerle; dongu.IsChecked = v.Dongu; aralik.Text = v.AralikSn.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture); yenile.Text = VeriKaynaklari.YenilemeAraligi(v).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture); }
        internal void GozatTiklandi(object sender, RoutedEventArgs e)
        { var dlg = new OpenFileDialog { Filter = Dil.T("vk_filtre") + "|*.csv;*.tsv;*.txt;*.json;*.xml;*.rss;*.atom;*.xlsx;*.xlsm|*.*|*.*" }; if (dlg.ShowDialog(pencere) == true) dosya.Text = dlg.FileName; }
        /// <summary>
        /// A name that already exists, ignoring case, replaces that entry in place while keeping
        /// its mappings. A new name is appended. Either way the affected entry is selected again
        /// after the list is rebuilt.
        /// </summary>
        internal void EkleTiklandi(object sender, RoutedEventArgs e)
        { var v = KaynakOlustur(); if (v == null) return; var mevcut = pencere._veriler.FindIndex(x => x.Ad.Equals(v.Ad, StringComparison.OrdinalIgnoreCase)); if (mevcut >= 0) { v.Eslemeler = pencere._veriler[mevcut].Eslemeler; pencere._veriler[mevcut] = v; } else { pencere._veriler.Add(v); mevcut = pencere._veriler.Count - 1; } KaynaklariGoster(); liste.SelectedIndex = mevcut; }
        /// <summary>
        /// Removing shrinks _veriler, and KaynaklariGoster then clamps the selection to the new
        /// last index.
        /// </summary>
        internal void SilTiklandi(object sender, RoutedEventArgs e)
        { var v = SeciliKaynak(); if (v != null) { pencere._veriler.Remove(v); KaynaklariGoster(); } }
        internal async void OnizleTiklandi(object sender, RoutedEventArgs e)
        {
            // Builds from the current form rather than the saved entry, so unsaved edits can be
            // previewed. An incomplete form simply returns.
            var okuyucu = new OnizlemeOkuyucu { kaynak = KaynakOlustur() };
            if (okuyucu.kaynak == null) return;
            // The button stays disabled until the finally block, so a second preview cannot start
            // while one is loading.
            onizle.IsEnabled = false;
            durum.Text = Dil.T("vk_yukleniyor");
            try
            {
                // The read runs off the UI thread. The code after await continues on the UI
                // context, so setting controls below is allowed.
                var tablolar = await Task.Run<List<VeriTablosu>>(okuyucu.Oku);
                // Picks the table named by Yol, otherwise the first table. It is null when the
                // read returned no tables.
                var bicimleyici = new SatirBicimleyici { tablo = VeriKaynaklari.TabloBul(tablolar, okuyucu.kaynak.Yol) ?? tablolar.FirstOrDefault() };
                onizlenen = bicimleyici.tablo;
                // Lists every table as "name (rows)" and at most 40 column names of the chosen
                // table.
                durum.Text = Dil.T("vk_onizleme_ozet", string.Join(", ", tablolar.Select(x => $"{x.Ad} ({x.Satirlar.Count})")), bicimleyici.tablo == null ? "" : string.Join(", ", bicimleyici.tablo.Sutunlar.Take(40)));
                // Shows at most 500 rows, in table order, so the list index equals the row index
                // used by SatirCiftTiklandi.
                satirlar.ItemsSource = bicimleyici.tablo?.Satirlar.Take(500).Select(bicimleyici.SatirMetni).ToList();
            }
            catch (VeriKaynagiHatasi ex)
            {
                // The list and onizlenen are cleared along with the status, leaving nothing a
                // double-click could act on.
                onizlenen = null;
                satirlar.ItemsSource = null;
                // This error type carries a text key and values, which are translated before being
                // wrapped in the generic error text.
                durum.Text = Dil.T("vk_hata", Dil.T(ex.Anahtar, ex.Degerler));
            }
            catch (Exception ex)
            {
                onizlenen = null;
                satirlar.ItemsSource = null;
                durum.Text = Dil.T("vk_hata", ex.Message);
            }
            finally
            {
                onizle.IsEnabled = true;
            }
        }
        /// <summary>
        /// Requires a selected source, a previewed table and a selected row.
        /// </summary>
        internal async void SatirCiftTiklandi(object sender, MouseButtonEventArgs e)
        {
            var v = SeciliKaynak();
            if (v == null || onizlenen == null || satirlar.SelectedIndex < 0) return;
            pencere.VeriAktar();
            // Sends "select" with "source,table,row" and a zero-based row. For example, the third
            // row of table Sheet1 in source News sends "News,Sheet1,2", and a null result shows
            // row 3 in the status.
            var hata = await pencere._m.VeriKaynagiAsync("select", $"{v.Ad},{onizlenen.Ad},{satirlar.SelectedIndex}");
            durum.Text = hata == null ? Dil.T("vk_satir_durum", satirlar.SelectedIndex + 1) : Dil.T("vk_hata", hata);
        }
        /// <summary>
        /// A stored row of -1 shows as empty, otherwise it is shown one-based. eTur index 0 means
        /// null, 1 false, 2 true, mirroring EslemeEkleTiklandi.
        /// </summary>
        internal void EslemeSecildi(object sender, SelectionChangedEventArgs e)
        { var v = SeciliKaynak(); if (v == null || esl.SelectedIndex < 0 || esl.SelectedIndex >= v.Eslemeler.Count) return; var esleme = v.Eslemeler[esl.SelectedIndex]; sut.Text = esleme.Sutun; gir.Text = esleme.Girdi; alan.Text = esleme.Alan; tablo.Text = esleme.Tablo; bicim.Text = esleme.Bicim; satir.Text = esleme.Satir < 0 ? "" : (esleme.Satir + 1).ToString(System.Globalization.CultureInfo.InvariantCulture); eTur.SelectedIndex = esleme.Gorsel == null ? 0 : (esleme.Gorsel == true ? 2 : 1); }
        /// <summary>
        /// Only the column is required. Row text "3" is stored as 2, and blank, zero or non-numeric
        /// text is stored as -1. Bicim is kept untrimmed. Nothing stops a duplicate mapping from
        /// being added.
        /// </summary>
        internal void EslemeEkleTiklandi(object sender, RoutedEventArgs e)
        { var v = SeciliKaynak(); if (v == null || sut.Text.Trim().Length == 0) return; v.Eslemeler.Add(new VeriEsleme { Sutun = sut.Text.Trim(), Girdi = gir.Text.Trim(), Alan = alan.Text.Trim(), Tablo = tablo.Text.Trim(), Satir = int.TryParse(satir.Text.Trim(), out var s) && s >= 1 ? s - 1 : -1, Bicim = bicim.Text, Gorsel = eTur.SelectedIndex == 1 ? false : (eTur.SelectedIndex == 2 ? true : (bool?)null) }); EslemeleriGoster(); }
        internal void EslemeSilTiklandi(object sender, RoutedEventArgs e)
        { var v = SeciliKaynak(); if (v != null && esl.SelectedIndex >= 0) { v.Eslemeler.RemoveAt(esl.SelectedIndex); EslemeleriGoster(); } }
    }

    /// <summary>
    /// Wraps OkuAsync with no cancellation token, so Task.Run can take Oku as a method group.
    /// </summary>
    private sealed class OnizlemeOkuyucu
    {
        public CynoBex.Core.VeriKaynagi kaynak;
        internal System.Threading.Tasks.Task<System.Collections.Generic.List<CynoBex.Core.Mixer.VeriTablosu>> Oku()
        { return CynoBex.Core.Mixer.VeriKaynaklari.OkuAsync(kaynak, default(System.Threading.CancellationToken)); }
    }

    /// <summary>
    /// Holds the chosen table so SatirMetni can serve as Select's indexed selector.
    /// </summary>
    private sealed class SatirBicimleyici
    {
        public CynoBex.Core.Mixer.VeriTablosu tablo;
        /// <summary>
        /// Each row shows its one-based number and at most 8 columns, each cut to 40 characters by Kisalt. A
        /// key missing from the row shows as empty.
        /// </summary>
        internal string SatirMetni(System.Collections.Generic.Dictionary<string, string> s, int i)
        { return $"{i + 1}.  " + string.Join("  |  ", tablo.Sutunlar.Take(8).Select(c => Kisalt(s.GetValueOrDefault(c, ""), 40))); }
    }

    /// <summary>
    /// One instance per action button, with islem naming the operation sent to pencere._m for the
    /// selected source. On success the status shows VeriSirasi plus one, the current row one-based.
    /// </summary>
    private sealed class VeriKaynagiIslemi
    {
        public string islem;
        public VeriKaynagiSekmesi sekme;
        internal async void Tiklandi(object sender, RoutedEventArgs e)
        {
            var v = sekme.SeciliKaynak();
            if (v == null) return;
            sekme.pencere.VeriAktar();
            var hata = await sekme.pencere._m.VeriKaynagiAsync(islem, v.Ad);
            sekme.durum.Text = hata == null ? Dil.T("vk_satir_durum", sekme.pencere._m.VeriSirasi(v.Ad) + 1) : Dil.T("vk_hata", hata);
        }
    }
}

public partial class AyarlarWindow
{
    private sealed partial class GosterimAlanlari
    {
        public System.Windows.Forms.Screen[] ekr;
        public CynoBex.Views.AyarlarWindow pencere;
        public System.Windows.Controls.StackPanel sc;
        /// <summary>
        /// Pairs each key string with the combo box that edits it.
        /// </summary>
        public System.Collections.Generic.List<(string bit, System.Windows.Controls.ComboBox kut)> aygitKutulari;
        public System.Windows.Controls.StackPanel hr;
        public System.Windows.Controls.TextBox kut;
        public System.Windows.Controls.PasswordBox par;
        public System.Windows.Controls.StackPanel web;
        /// <summary>
        /// i is one-based: i = 1 reads ekr[0] and yields the translated screen word, then "1
        /// (1920x1080)" for a 1920 by 1080 screen.
        /// </summary>
        internal string EkranAdi(int i)
        { return CynoBex.Core.Dil.T("ekran") + " " + i + "  (" + ekr[i - 1].Bounds.Width + "x" + ekr[i - 1].Bounds.Height + ")"; }
        internal string TamEkran2EkraniAl()
        { return pencere.A.TamEkran2Ekrani.ToString(); }
        /// <summary>
        /// int.Parse throws on text that is not a whole number, so callers must pass a value
        /// produced by TamEkran2EkraniAl's format.
        /// </summary>
        internal void TamEkran2EkraniAyarla(string v)
        { pencere.A.TamEkran2Ekrani = int.Parse(v); }
        internal string TamEkran2KaynakAl()
        { return pencere.A.TamEkran2Kaynak; }
        internal void TamEkran2KaynakAyarla(string v)
        { pencere.A.TamEkran2Kaynak = v; }
        internal bool TamEkranUstteAl()
        { return pencere.A.TamEkranUstte; }
        internal void TamEkranUstteAyarla(bool v)
        { pencere.A.TamEkranUstte = v; }
        internal string ProgramRengiAl()
        { return pencere.A.ProgramRengi; }
        internal void ProgramRengiAyarla(string v)
        { pencere.A.ProgramRengi = v; }
        internal string OnizlemeRengiAl()
        { return pencere.A.OnizlemeRengi; }
        internal void OnizlemeRengiAyarla(string v)
        { pencere.A.OnizlemeRengi = v; }
        internal string KayitKaynagiAl()
        { return pencere.A.KayitKaynagi.ToString(); }
        /// <summary>
        /// Same parse rule as TamEkran2EkraniAyarla: the string must be an integer.
        /// </summary>
        internal void KayitKaynagiAyarla(string v)
        { pencere.A.KayitKaynagi = int.Parse(v); }
        internal string YayinKaynagiAl()
        { return pencere.A.YayinKaynagi.ToString(); }
    }
}
