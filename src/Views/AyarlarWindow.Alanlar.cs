/*
 * Settings-window logic that copies values between the settings object A and the window's
 * controls, each Oku/Yaz pair reading a property from A or writing one back into it. Audio-device
 * combo boxes are built at run time and recorded in aygitKutulari, and web text rows register a
 * loader and a saver closure, so one loop per list can fill or save them all. DeckLink scanning
 * fills the output boxes, and the extra external-output rows are stored by zero-based index in
 * A.EkHariciCikislar. When the dialog closes without a true DialogResult, outputs are put back to
 * the states held in _cikisBaslangic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CynoBex.Core;

namespace CynoBex.Views;

public partial class AyarlarWindow : Window
{
    // Ayar alanlarının okuma/yazma karşılıkları.
    private void YayinKaynagiYaz(string v) => A.YayinKaynagi = int.Parse(v);
    private string HariciKaynagiOku() => A.HariciKaynagi.ToString();
    /// <summary>
    /// int.Parse throws on text that is not a whole number, so the value passed here must already
    /// be numeric.
    /// </summary>
    private void HariciKaynagiYaz(string v) => A.HariciKaynagi = int.Parse(v);
    private string KayitSesiOku() => A.KayitSesi;
    private void KayitSesiYaz(string v) => A.KayitSesi = v;
    private string YayinSesiOku() => A.YayinSesi;
    private void YayinSesiYaz(string v) => A.YayinSesi = v;
    private string HariciSesiOku() => A.HariciSesi;
    private void HariciSesiYaz(string v) => A.HariciSesi = v;

    private bool MultiViewEtiketleriOku() => A.MultiViewEtiketleri;
    private void MultiViewEtiketleriYaz(bool v) => A.MultiViewEtiketleri = v;
    private bool OnizlemeTiklamaQuickPlayOku() => A.OnizlemeTiklamaQuickPlay;
    private void OnizlemeTiklamaQuickPlayYaz(bool v) => A.OnizlemeTiklamaQuickPlay = v;
    private bool TbarTetikleyiciOku() => A.TbarTetikleyici;
    private void TbarTetikleyiciYaz(bool v) => A.TbarTetikleyici = v;
    private bool AcilistaGelismisOku() => A.AcilistaGelismis;
    private void AcilistaGelismisYaz(bool v) => A.AcilistaGelismis = v;
    private bool AcilistaTamEkranOku() => A.AcilistaTamEkran;
    private void AcilistaTamEkranYaz(bool v) => A.AcilistaTamEkran = v;
    private bool AcilistaBuyutulmusOku() => A.AcilistaBuyutulmus;
    private void AcilistaBuyutulmusYaz(bool v) => A.AcilistaBuyutulmus = v;
    private bool AcilistaHariciOku() => A.AcilistaHarici;
    private void AcilistaHariciYaz(bool v) => A.AcilistaHarici = v;
    private bool AcilistaSrtOku() => A.AcilistaSrt;
    private void AcilistaSrtYaz(bool v) => A.AcilistaSrt = v;
    private bool PencereKonumuHatirlaOku() => A.PencereKonumuHatirla;
    private void PencereKonumuHatirlaYaz(bool v) => A.PencereKonumuHatirla = v;
    private bool GosterQuickPlayOku() => A.GosterQuickPlay;
    private void GosterQuickPlayYaz(bool v) => A.GosterQuickPlay = v;
    private bool GosterGecislerOku() => A.GosterGecisler;
    private void GosterGecislerYaz(bool v) => A.GosterGecisler = v;
    private bool GosterFtbOku() => A.GosterFtb;
    private void GosterFtbYaz(bool v) => A.GosterFtb = v;
    private bool GosterOverlayOku() => A.GosterOverlay;
    private void GosterOverlayYaz(bool v) => A.GosterOverlay = v;
    private bool GosterTbarOku() => A.GosterTbar;
    private void GosterTbarYaz(bool v) => A.GosterTbar = v;
    private bool GosterSaatOku() => A.GosterSaat;
    private void GosterSaatYaz(bool v) => A.GosterSaat = v;
    private bool MasterMetreGosterOku() => A.MasterMetreGoster;
    private void MasterMetreGosterYaz(bool v) => A.MasterMetreGoster = v;
    private bool GirdiMetreGosterOku() => A.GirdiMetreGoster;
    private void GirdiMetreGosterYaz(bool v) => A.GirdiMetreGoster = v;
    private bool MetreFaderOncesiOku() => A.MetreFaderOncesi;
    private void MetreFaderOncesiYaz(bool v) => A.MetreFaderOncesi = v;
    private bool FareTekerlegiKapaliOku() => A.FareTekerlegiKapali;
    private void FareTekerlegiKapaliYaz(bool v) => A.FareTekerlegiKapali = v;
    private bool MikserKategoriGizleOku() => A.MikserKategoriGizle;
    private void MikserKategoriGizleYaz(bool v) => A.MikserKategoriGizle = v;
    private bool SoloPflOku() => A.SoloPfl;
    private void SoloPflYaz(bool v) => A.SoloPfl = v;
    private double VarsayilanSesGecikmeOku() => A.VarsayilanSesGecikmeMs;
    /// <summary>
    /// The cast drops the fraction: 12.9 is stored as 12 ms.
    /// </summary>
    private void VarsayilanSesGecikmeYaz(double v) => A.VarsayilanSesGecikmeMs = (int)v;

    // Ses aygıtı seçimi: M = master, H = kulaklık, diğerleri bus harfi.
    private ComboBox Aygit(string etiket, string anahtar, string id)
    {
        // The row is added to _sesAygitPaneli and its box is recorded under its key, so the load,
        // show and save loops reach it without further wiring; the box is editable, so a name
        // missing from the device list can still be typed.
        var sat = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        sat.Children.Add(new TextBlock { Text = etiket, Width = 120, VerticalAlignment = VerticalAlignment.Center });
        var kutu = new ComboBox { Width = 380, Height = 24, IsEditable = true };
        AutomationProperties.SetAutomationId(kutu, id);
        sat.Children.Add(kutu);
        _sesAygitPaneli.Children.Add(sat);
        aygitKutulari.Add((anahtar, kutu));
        return kutu;
    }

    private async Task SesAygitlariniYukle()
    {
        // The leading empty entry lets the user choose no device.
        var aygitlar = new List<string> { "" };
        // Every box gets this same list instance as its items.
        aygitlar.AddRange(await _m.SesAygitlariAsync());
        foreach (var (anahtar, kutu) in aygitKutulari)
        {
            // "M" reads the master device and "H" the headphone device; any other key is a bus
            // letter, and an unassigned bus reads as "".
            string kayitli = anahtar == "M" ? A.MasterAygiti : anahtar == "H" ? A.KulaklikAygiti : A.BusAygitlari.GetValueOrDefault(anahtar, "");
            kutu.ItemsSource = aygitlar; kutu.Text = kayitli;
        }
    }

    private async void SesAygitlariniYenile(object sender, RoutedEventArgs e) => await SesAygitlariniYukle();

    private void SesAyarlariniGoster()
    {
        // Uses the same key mapping as SesAygitlariniYukle but leaves the item lists as they are.
        foreach (var (anahtar, kutu) in aygitKutulari)
            kutu.Text = anahtar == "M" ? A.MasterAygiti : anahtar == "H" ? A.KulaklikAygiti : A.BusAygitlari.GetValueOrDefault(anahtar, "");
    }

    private void SesAyarlariniAl()
    {
        foreach (var (anahtar, kutu) in aygitKutulari)
        {
            var deger = kutu.Text.Trim();
            // For a bus, empty text deletes the key, so the dictionary holds only assigned buses;
            // a cleared bus reads back as "" through GetValueOrDefault.
            if (anahtar == "M") A.MasterAygiti = deger;
            else if (anahtar == "H") A.KulaklikAygiti = deger;
            else if (deger.Length > 0) A.BusAygitlari[anahtar] = deger; else A.BusAygitlari.Remove(anahtar);
        }
    }

    private bool TumBusDugmeleriOku() => A.TumBusDugmeleri;
    private void TumBusDugmeleriYaz(bool v) => A.TumBusDugmeleri = v;

    // Harici çıkış satırı, harici çıkış paneliyle birlikte görünür.
    private void HariciGorunurlukDegisti(object sender, DependencyPropertyChangedEventArgs e) =>
        _hariciEkPaneli.Visibility = P_external.Visibility;

    private bool HariciAlfaOku() => A.HariciAlfa;
    private void HariciAlfaYaz(bool v) => A.HariciAlfa = v;
    private bool HariciDusukGecikmeOku() => A.HariciDusukGecikme;
    private void HariciDusukGecikmeYaz(bool v) => A.HariciDusukGecikme = v;

    private void ApiGirisiniGoster()
    {
        _apiKullaniciKutusu.Text = A.ApiKullanici;
        _apiParolaKutusu.Password = A.ApiParola;
    }

    private void ApiGirisiniAl()
    {
        A.ApiKullanici = _apiKullaniciKutusu.Text.Trim();
        // The password is stored untrimmed, unlike the user name, so its spaces are kept.
        A.ApiParola = _apiParolaKutusu.Password;
    }

    private bool ApiYalnizYerelAgOku() => A.ApiYalnizYerelAg;
    private void ApiYalnizYerelAgYaz(bool v) => A.ApiYalnizYerelAg = v;
    private bool ApiCsrfKorumasiOku() => A.ApiCsrfKorumasi;
    private void ApiCsrfKorumasiYaz(bool v) => A.ApiCsrfKorumasi = v;
    private bool ApiSendKeysIzinOku() => A.ApiSendKeysIzin;
    private void ApiSendKeysIzinYaz(bool v) => A.ApiSendKeysIzin = v;
    private bool TcpApiParolaIsteOku() => A.TcpApiParolaIste;
    private void TcpApiParolaIsteYaz(bool v) => A.TcpApiParolaIste = v;

    // Web sekmesine etiketli metin satırı ekler; yükleme ve kaydetme listelerine bağlanır.
    private void ListeSatiri(string dil, string id, Func<string> al, Action<string> yaz)
    {
        // Each call adds one labelled box to _webPaneli; the two closures capture that box, so
        // running _alanYukleyiciler fills it and running _alanKaydediciler writes its trimmed text
        // back.
        var satir = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        satir.Children.Add(new TextBlock { Text = Dil.T(dil), Width = 230, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        var kutu = new TextBox { Width = 300, Height = 24 };
        AutomationProperties.SetAutomationId(kutu, id);
        satir.Children.Add(kutu);
        _webPaneli.Children.Add(satir);
        _alanYukleyiciler.Add(() => kutu.Text = al());
        _alanKaydediciler.Add(() => yaz(kutu.Text.Trim()));
    }

    private string ApiIzinliAdreslerOku() => A.ApiIzinliAdresler;
    private void ApiIzinliAdreslerYaz(string v) => A.ApiIzinliAdresler = v;
    private string ApiIzinliKokenlerOku() => A.ApiIzinliKokenler;
    private void ApiIzinliKokenlerYaz(string v) => A.ApiIzinliKokenler = v;

    // Onaylanmadan kapanırsa çıkışlar açılıştaki durumuna döndürülür.
    private async void KapanirkenGeriAl(object sender, CancelEventArgs e)
    {
        // DialogResult is false or null when the window is closed without confirming, and only
        // then are outputs restored.
        if (DialogResult != true) { foreach (var (no, ndi, omt, srt, kaynak) in _cikisBaslangic)
        {
            // Output numbers are 1-based, so entry no is at index no - 1.
            var o = _m.Cikislar[no - 1];
            // Only settings that differ from the recorded start are sent, so an output left
            // unchanged triggers no calls.
            if (o.Ndi != ndi) await _m.NdiCikisAsync(no, ndi);
            if (o.Omt != omt) await _m.OmtCikisAsync(no, omt);
            if (o.Srt != srt) await _m.SrtCikisAsync(no, srt, true);
            // Output 1 is skipped here; for the others, a source "Input:<key>" is sent as "input"
            // with the input whose key matches, and any other source is sent unchanged with a null
            // input.
            if (no > 1 && o.Kaynak != kaynak)
                await _m.CikisKaynagiAsync(no, kaynak.StartsWith("Input:") ? "input" : kaynak,
                    _m.Girdiler.FirstOrDefault(x => "Input:" + x.Anahtar == kaynak), true);
        }
        }
    }

    /// <summary>
    /// Entries past the end of the list count as true: with two entries, n = 3 gives true.
    /// </summary>
    private bool CikisOverlayOku(int n) =>
        n - 1 < A.CikisOverlay.Count ? A.CikisOverlay[n - 1] : true;

    /// <summary>
    /// n must be between 1 and 4; the list is first padded with true values to four entries so that
    /// index n - 1 exists.
    /// </summary>
    private void CikisOverlayYaz(int n, bool v)
    {
        while (A.CikisOverlay.Count < 4) A.CikisOverlay.Add(true);
        A.CikisOverlay[n - 1] = v;
    }

    /// <summary>
    /// The default buses are kept as a string of letters, one letter per bus.
    /// </summary>
    private bool VarsayilanBusOku(char harf) => A.VarsayilanBuslar.Contains(harf);

    private void VarsayilanBusYaz(char harf, bool v)
    {
        // Clearing removes every copy of the letter; setting appends it only when absent, so "AC"
        // plus 'B' becomes "ACB".
        if (!v) A.VarsayilanBuslar = A.VarsayilanBuslar.Replace(harf.ToString(), "");
        else if (!A.VarsayilanBuslar.Contains(harf)) A.VarsayilanBuslar = A.VarsayilanBuslar + harf;
        else A.VarsayilanBuslar = A.VarsayilanBuslar;
    }

    // Gelişmiş sekmeler yalnız kutu işaretliyken listelenir.
    private void GelismisFiltresiniUygula(CheckBox gel)
    {
        string[] gelismis = { "performance", "decoders", "activators", "scripting", "datasources" };
        // Items that are not Sekme always pass; listed advanced tabs pass only while the box is
        // checked, and assigning Filter refreshes the view.
        Sekmeler.Items.Filter = o =>
            gel.IsChecked == true ||
            o is not Sekme se || !gelismis.Contains(se.Anahtar);
    }

    /// <summary>
    /// The sender is cast directly, so this handler must be attached only to a CheckBox.
    /// </summary>
    private void GelismisGosterDegisti(object sender, RoutedEventArgs e) =>
        GelismisFiltresiniUygula((CheckBox)sender);

    // DeckLink kartlarını tarar; çıkış kutularını bulunan çıkışlarla doldurur.
    private async Task DeckLinkAygitlariniYukle(List<ComboBox> kutular, TextBlock durum)
    {
        var aygitlar = await _m.DeckLinkAygitlariAsync();
        // Only devices that can output are offered in the boxes.
        var cikislar = aygitlar.Where(x => x.Cikis).Select(x => x.Etiket).ToList();
        // The DeckLink box is refreshed together with the boxes passed in.
        foreach (var kutu in kutular.Append(DeckLink))
        {
            string eski = kutu.Text;
            kutu.ItemsSource = cikislar;
            // The device number is the run of leading digits in the old text: "2: Card" gives "2",
            // which selects the new label starting with "2:"; if no label matches, the old text is
            // kept.
            string numara = new string(eski.TakeWhile(char.IsDigit).ToArray());
            kutu.Text = cikislar.FirstOrDefault(x => x.StartsWith(numara + ":")) ?? eski;
        }
        // Shows a no-devices message, or the input and output counts followed by one line per
        // device giving its role and " · key" when it has an external key.
        durum.Text = aygitlar.Count == 0
            ? Dil.T("decklink_yok")
            : Dil.T("decklink_bulundu", aygitlar.Count(x => x.Giris), aygitlar.Count(x => x.Cikis)) + "\n" +
              string.Join("\n", aygitlar.Select(x => "  " + x.Etiket + " — " +
                  (x.Giris && x.Cikis ? Dil.T("decklink_girdi_cikis") : x.Giris ? Dil.T("decklink_girdi") : Dil.T("decklink_cikis")) +
                  (x.DisAnahtar ? " · key" : "")));
    }

    /// <summary>
    /// Here n is a zero-based index into A.EkHariciCikislar; a row with no stored entry shows the
    /// defaults of a new HariciCikis.
    /// </summary>
    private void EkHariciCikisGoster(int n, CheckBox etkin, ComboBox aygit, ComboBox kaynak, CheckBox alfa, CheckBox dusuk)
    {
        var c = n < A.EkHariciCikislar.Count ? A.EkHariciCikislar[n] : new HariciCikis();
        etkin.IsChecked = c.Etkin;
        // Device number 0 means no device and is shown as empty text.
        aygit.Text = c.Aygit > 0 ? c.Aygit.ToString() : "";
        // Kaynak is clamped to 1–4 and mapped to indexes 0–3: 0 shows index 0 and 7 shows index 3.
        kaynak.SelectedIndex = Math.Clamp(c.Kaynak, 1, 4) - 1;
        alfa.IsChecked = c.Alfa;
        dusuk.IsChecked = c.DusukGecikme;
    }

    /// <summary>
    /// An entry counts as empty when it is disabled and its device is 0, whatever its other fields
    /// hold; the trailing trim runs only when n is 2, so rows saved in order 0, 1, 2 are all
    /// written before it runs.
    /// </summary>
    private void EkHariciCikisKaydet(int n, CheckBox etkin, ComboBox aygit, ComboBox kaynak, CheckBox alfa, CheckBox dusuk)
    {
        while (A.EkHariciCikislar.Count <= n) A.EkHariciCikislar.Add(new HariciCikis());
        // Pads with new entries so that index n exists.
        var c = A.EkHariciCikislar[n];
        c.Etkin = etkin.IsChecked == true;
        // Leading digits are parsed and clamped: "12: Out" gives 12, "99" gives 64, and text
        // without leading digits gives 0.
        c.Aygit = int.TryParse(new string(aygit.Text.Trim().TakeWhile(char.IsDigit).ToArray()), out var no) ? Math.Clamp(no, 0, 64) : 0;
        // With nothing selected, SelectedIndex is -1, which stores source 1.
        c.Kaynak = Math.Max(0, kaynak.SelectedIndex) + 1;
        c.Alfa = alfa.IsChecked == true;
        c.DusukGecikme = dusuk.IsChecked == true;
        // Son satırdan sonra sondaki boş kayıtlar atılır.
        if (n == 2)
            while (A.EkHariciCikislar.Count > 0 && A.EkHariciCikislar[^1] is { Etkin: false, Aygit: 0 })
                A.EkHariciCikislar.RemoveAt(A.EkHariciCikislar.Count - 1);
    }
}
