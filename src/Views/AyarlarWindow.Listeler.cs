/*
 * Edits the shortcut and script lists, reads the MIDI activator form and builds the rows for the
 * extra external outputs. Shortcut handlers change _kisayollar in place and then call
 * KisayolYenile, which rebuilds the list rows through Liste.Doldur and selects the index it is
 * given. Script handlers change _betikler the same way and call BetikListele, which keeps the
 * current selection. HariciEkleri adds one loader and one saver per extra output to
 * _alanYukleyiciler and _alanKaydediciler, so those rows load and save with the other fields.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using CynoBex.Core;
using CynoBex.Core.Api;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

/// <summary>Ayarlar penceresi: sekmelerin ortak alanları, kısayol/betik listeleri ve ek harici çıkışlar.</summary>
public partial class AyarlarWindow
{
    // SekmeAlanlariniKur'un kurduğu paneller ve kutular; AyarlarWindow.Alanlar.cs'deki okuma/yazma yardımcıları bunlarla çalışır.
    private StackPanel _sesAygitPaneli = null!, _hariciEkPaneli = null!, _webPaneli = null!;
    private TextBox _apiKullaniciKutusu = null!;
    private PasswordBox _apiParolaKutusu = null!;
    /// <summary>
    /// Each entry pairs a device key with its combo box. The device saver in SekmeAlanlariniKur
    /// reads both.
    /// </summary>
    private readonly List<(string, ComboBox)> aygitKutulari = new();

    /// <summary>Pencere yüklendikten sonraki seçimler kullanıcınındır; öncesi pencerenin kendi doldurmasıdır.</summary>
    private bool _acildi => IsLoaded;

    /// <summary>Aktivatör formunun "bul" düğmesi için ortak MIDI girişinde sonraki denetimi yakalar.</summary>
    private MixerMidi _midi => new(MainWindow.Midi, A);

    /// <summary>Liste kutusunu öğelerle doldurur; seçim listenin sınırlarına kıskaçlanır (-1 = seçimsiz).</summary>
    private static class Liste
    {
        /// <summary>
        /// The items are copied into a list before they become the source. The selection is clamped
        /// to the new length: with 3 items a request for 5 selects 2, and with no items Clamp(sec,
        /// -1, -1) gives -1.
        /// </summary>
        public static void Doldur(ListBox l, IEnumerable<object> ogeler, int sec)
        {
            l.ItemsSource = ogeler.ToList();
            l.SelectedIndex = Math.Clamp(sec, -1, l.Items.Count - 1);
        }
        public static void Temizle(ListBox l) => l.ItemsSource = null;
    }

    /// <summary>Veri kaynağı türünün görünen adı: dil sözlüğünde çevirisi varsa o, yoksa etiketin kendisi.</summary>
    private static string VeriTurAdi(string tur) => Ceviri.Y(tur);

    /// <summary>Metni n karaktere kısaltır; sondan false ise baştan keser (yolun dosya adı görünür kalır).</summary>
    private static string Kisalt(string s, int n, bool sondan = true)
        => s.Length <= n ? s : sondan ? s[..(n - 1)] + "…" : "…" + s[^(n - 1)..];

    /// <summary>
    /// The panel starts collapsed and is already a child of kap, so it only needs to be made
    /// visible later.
    /// </summary>
    private static StackPanel YeniPanel(Grid kap)
    {
        var p = new StackPanel { Visibility = Visibility.Collapsed };
        kap.Children.Add(p);
        return p;
    }

    /// <summary>Aktivatör formu → eşleme; kanal 1‥16, numara ve değerler 0‥127 dışında ya da boş olayda null.</summary>
    private static AktivatorEslemesi? AktFormu(string olay, string girdi, string? tur, string kanal, string no, string acik, string kapali)
    {
        // The text is trimmed and both limits are inclusive. For example, " 16 " against 1..16
        // gives 16, and "17" or "x" gives null.
        static int? Al(string s, int min, int max) => int.TryParse(s.Trim(), out var d) && d >= min && d <= max ? d : null;
        // One blank event, missing type or out-of-range number makes the whole form null, so a
        // partial mapping is never built.
        if (olay.Trim().Length == 0 || tur is null || Al(kanal, 1, 16) is not { } k || Al(no, 0, 127) is not { } n
            || Al(acik, 0, 127) is not { } a || Al(kapali, 0, 127) is not { } z) return null;
        // Event and input names are stored trimmed, and the parsed numbers are stored as checked
        // above.
        return new AktivatorEslemesi { Olay = olay.Trim(), Girdi = girdi.Trim(), Tur = tur, Kanal = k, Numara = n, AcikDeger = a, KapaliDeger = z };
    }

    /// <summary>Aktivatör sekmesindeki eşlemeler Tamam beklenmeden saklanır.</summary>
    private void KaydetSekme()
    {
        // The mappings are stored first, so the settings save that follows sees them.
        AktivatorKaydet();
        _m.AyarlariDegistiyseKaydet();
    }

    // ---- Kısayollar ----
    private void KisayolSutunu(string baslik, string alan, int genislik)
        => _kisayolSutunlari.Columns.Add(new GridViewColumn { Header = baslik, DisplayMemberBinding = new System.Windows.Data.Binding(alan), Width = genislik });

    /// <summary>
    /// Rows are projections of _kisayollar, so edits go to that list and never to the row items. A
    /// duration of zero or less shows blank, and a global shortcut shows a tick.
    /// </summary>
    private void KisayolYenile(int sec) => Liste.Doldur(_liste, _kisayollar.Select(k => new
    {
        k.Tus, k.Fonksiyon, k.Girdi, k.Deger, Sure = k.SureMs > 0 ? k.SureMs.ToString() : "", Genel = k.Genel ? "✓" : ""
    }), sec);

    /// <summary>Düzenleme penceresini açar; iptalde null. Kopyalama da yeni kısayol olarak açar.</summary>
    private Kisayol? KisayolPenceresi(Kisayol? k, bool yeni)
    {
        var w = new KisayolDuzenleWindow(_m, k, yeni) { Owner = this };
        // Only a dialog closed with a true result hands back Sonuc. Any other close gives null.
        return w.ShowDialog() == true ? w.Sonuc : null;
    }

    private void KisayolEkle_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled dialog leaves the list unchanged.
        if (KisayolPenceresi(null, true) is not { } k) return;
        _kisayollar.Add(k);
        // The new shortcut is appended, so its row is the last one, and that row is selected.
        KisayolYenile(_kisayollar.Count - 1);
    }

    private void KisayolDuzenle_Click(object sender, RoutedEventArgs e)
    {
        var i = _liste.SelectedIndex;
        // Nothing happens when no row is selected or the dialog is cancelled. Otherwise the edited
        // shortcut replaces the old one at the same index.
        if (i < 0 || KisayolPenceresi(_kisayollar[i], false) is not { } k) return;
        _kisayollar[i] = k;
        KisayolYenile(i);
    }

    private void KisayolListe_MouseDoubleClick(object sender, MouseButtonEventArgs e) => KisayolDuzenle_Click(sender, e);

    private void KisayolListe_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter edits the selected row and Delete removes it, through the same handlers the
        // buttons use.
        if (e.Key == Key.Enter) KisayolDuzenle_Click(sender, e);
        else if (e.Key == Key.Delete) KisayolSil_Click(sender, e);
    }

    private void KisayolKopyala_Click(object sender, RoutedEventArgs e)
    {
        var i = _liste.SelectedIndex;
        // The copy opens in new-shortcut mode. It is inserted right after the original and
        // selected.
        if (i < 0 || KisayolPenceresi(_kisayollar[i], true) is not { } k) return;
        _kisayollar.Insert(i + 1, k);
        KisayolYenile(i + 1);
    }

    private void KisayolSil_Click(object sender, RoutedEventArgs e)
    {
        var i = _liste.SelectedIndex;
        if (i < 0) return;
        _kisayollar.RemoveAt(i);
        // Reselecting the same index lets Doldur clamp it. For example, removing row 2 of 3 leaves
        // two rows, so Clamp(2, -1, 1) selects row 1.
        KisayolYenile(i);
    }

    private void KisayolYukari_Click(object sender, RoutedEventArgs e) => KisayolTasi(-1);
    private void KisayolAsagi_Click(object sender, RoutedEventArgs e) => KisayolTasi(1);

    private void KisayolTasi(int yon)
    {
        var i = _liste.SelectedIndex;
        // A move past either end is ignored. For example, row 0 with yon -1 returns at once.
        if (i < 0 || i + yon < 0 || i + yon >= _kisayollar.Count) return;
        (_kisayollar[i], _kisayollar[i + yon]) = (_kisayollar[i + yon], _kisayollar[i]);
        // The selection follows the row that moved.
        KisayolYenile(i + yon);
    }

    /// <summary>Bul kutusu basılan tuşu yazar ve o tuşa bağlı ilk kısayolu seçer.</summary>
    private void KisayolBul_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Key combinations that use Alt arrive as Key.System, and the real key is in SystemKey.
        var tus = e.Key == Key.System ? e.SystemKey : e.Key;
        // Presses of Tab or of a modifier key alone are ignored, so Tab still moves focus and a
        // combination can be held before its main key.
        if (tus is Key.Tab or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        // Marking the key handled keeps it from being typed into the box.
        e.Handled = true;
        _bul.Text = MainWindow.KisayolAdi(Keyboard.Modifiers, tus);
        // The displayed key name is matched against each shortcut's key without regard to case,
        // and the first match wins.
        var i = _kisayollar.FindIndex(k => k.Tus.Equals(_bul.Text, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return;
        _liste.SelectedIndex = i;
        _liste.ScrollIntoView(_liste.SelectedItem);
    }

    // ---- Betikler ----
    private sealed partial class BetikDugmeleri
    {
        /// <summary>
        /// Holds the window and the script list that the start, stop, import and export handlers
        /// work with.
        /// </summary>
        internal AyarlarWindow pencere = null!;
        internal ListBox liste = null!;
        private void ListeyiYenile() => pencere.BetikListele();
    }

    /// <summary>Liste _betikler sırasını izler; çalışan betikler ▶ ile işaretlenir.</summary>
    private void BetikListele() => Liste.Doldur(_betikListe,
        _betikler.Select(b => (_m.CalisanBetikler.Contains(b.Ad) ? "▶ " : "") + b.Ad), _betikListe.SelectedIndex);

    private void BetikSecildi(object sender, SelectionChangedEventArgs e)
    {
        var i = _betikListe.SelectedIndex;
        // The selected index is checked against _betikler because the list and the collection can
        // briefly differ in length.
        if (i < 0 || i >= _betikler.Count) return;
        _betikAd.Text = _betikler[i].Ad;
        _kod.Text = _betikler[i].Kod;
    }

    private void BetikKodDegisti(object sender, TextChangedEventArgs e)
    {
        var i = _betikListe.SelectedIndex;
        // The code is written straight into the selected script on every change. When BetikSecildi
        // loads a script, the selection already points at that script, so the write puts the same
        // text back.
        if (i >= 0 && i < _betikler.Count) _betikler[i].Kod = _kod.Text;
    }

    /// <summary>Addaki betik varsa seçilir; yoksa boş bir betik eklenip seçilir.</summary>
    private void BetikEkle_Click(object sender, RoutedEventArgs e)
    {
        var ad = _betikAd.Text.Trim();
        // A blank name is ignored.
        if (ad.Length == 0) return;
        var i = _betikler.FindIndex(new BetikAdiEsleyici { ad = ad }.Eslesir);
        // An unknown name adds an empty script. A known name just selects the existing one.
        if (i < 0) { _betikler.Add(new BetikTanimi { Ad = ad }); i = _betikler.Count - 1; }
        BetikListele();
        // Setting the selection after the rebuild raises BetikSecildi, which loads the script's
        // name and code into the editor.
        _betikListe.SelectedIndex = i;
    }

    private void BetikSil_Click(object sender, RoutedEventArgs e)
    {
        var i = _betikListe.SelectedIndex;
        if (i < 0 || i >= _betikler.Count) return;
        _betikler.RemoveAt(i);
        BetikListele();
    }

    // ---- Harici: ek DeckLink çıkışları (2‥4) ----
    private void HariciEkleri(StackPanel p)
    {
        p.Children.Add(Baslik("harici_ek_cikislar"));
        var kutular = new List<ComboBox>();
        // The three rows are for External 2 to 4. Labels show n+2, while automation ids and the
        // loader and saver use n from 0 to 2.
        for (int i = 0; i < 3; i++)
        {
            // Copying i into n keeps each lambda on its own row and not on the loop variable's
            // final value.
            int n = i;
            var etkin = Onay(Dil.T("harici") + " " + (n + 2), false, "hariciEk" + n);
            var aygit = new ComboBox { Width = 260, Height = 24, IsEditable = true, Margin = new Thickness(0, 0, 6, 0) };
            var kaynak = new ComboBox { Width = 100, Height = 24, Margin = new Thickness(0, 0, 10, 0),
                ItemsSource = new[] { "Output 1", "Output 2", "Output 3", "Output 4" } };
            AutomationProperties.SetAutomationId(aygit, "hariciEkAygit" + n);
            AutomationProperties.SetAutomationId(kaynak, "hariciEkKaynak" + n);
            var alfa = Onay(Dil.T("harici_alfa"), false, "hariciEkAlfa" + n);
            var dusuk = Onay(Dil.T("harici_dusuk_gecikme"), false, "hariciEkDusuk" + n);
            var s = Satir();
            foreach (UIElement x in new UIElement[] { etkin, aygit, kaynak, alfa, dusuk }) s.Children.Add(x);
            p.Children.Add(s);
            kutular.Add(aygit);
            // These delegates run with the other field loaders and savers, so the rows are filled
            // and saved when the rest of the page is.
            _alanYukleyiciler.Add(() => EkHariciCikisGoster(n, etkin, aygit, kaynak, alfa, dusuk));
            _alanKaydediciler.Add(() => EkHariciCikisKaydet(n, etkin, aygit, kaynak, alfa, dusuk));
        }
        var durum = Yazi("");
        var tara = Dugme(Dil.T("decklink_tara"), "decklinkTara");
        tara.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // One scan fills the device boxes of all three rows, and durum shows its status.
        tara.Click += async (_, _) => await DeckLinkAygitlariniYukle(kutular, durum);
        p.Children.Add(tara);
        p.Children.Add(durum);
    }
}
