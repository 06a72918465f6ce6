/*
 * Builds the Input, Scripts, Data sources and Alerts pages of the settings window, plus small
 * checkbox and number helpers. Each builder creates its controls, gives them automation ids, wires
 * handlers defined in the other partial files and adds them to the page panel in display order.
 * The shortcut page works with _kisayollar through the list handlers, and the scripts page works
 * with _betikler. The data page hands all its controls to one VeriKaynagiSekmesi object, whose
 * handlers read and fill them. The Alerts page and the MIDI row take their first values from A
 * when they are built.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using CynoBex.Core;

namespace CynoBex.Views;

/// <summary>Ayarlar penceresi: sekmeli düzen.</summary>
public partial class AyarlarWindow : Window
{
    // ---- Girdi sekmesi ----
    #region Girdi
    private ListView _liste = null!;
    private GridView _kisayolSutunlari = null!;
    private TextBox _bul = null!;

    private void KisayolKur()
    {
        // Single selection matters because every shortcut handler acts on SelectedIndex alone.
        _liste = new ListView { Height = 300, SelectionMode = SelectionMode.Single };
        AutomationProperties.SetAutomationId(_liste, "kisayol-liste");
        _kisayolSutunlari = new GridView();
        #region Sütun genişlikleri
        // Each binding path must match a property name of the anonymous rows built in
        // KisayolYenile. If a name differs, that column shows nothing.
        KisayolSutunu(Dil.T("ky_tus"), "Tus", 120);
        KisayolSutunu(Dil.T("ky_fonksiyon"), "Fonksiyon", 200);
        KisayolSutunu(Dil.T("v_input"), "Girdi", 170);
        KisayolSutunu(Dil.T("v_value"), "Deger", 120);
        KisayolSutunu(Dil.T("sure_ms"), "Sure", 80);
        KisayolSutunu(Dil.T("ky_sutun_genel"), "Genel", 60);
        #endregion
        _liste.View = _kisayolSutunlari;
        // The list starts with no row selected.
        KisayolYenile(-1);
        _pKisayol.Children.Add(_liste);
        // The hint brush comes from the "Text2" resource, so that resource must be reachable from
        // this window.
        _pKisayol.Children.Add(new TextBlock { Text = Dil.T("ky_liste_ipucu"), TextWrapping = TextWrapping.Wrap, FontSize = 12,
                                               Margin = new Thickness(0, 4, 0, 4),
                                               Foreground = (System.Windows.Media.Brush)FindResource("Text2") });
        var b = Satir();
        var ekle = Dugme(Dil.T("ky_ekle_dugme"), "kisayol-ekle");
        var duzenle = Dugme(Dil.T("ky_duzenle_dugme"), "kisayol-duzenle");
        var kopyala = Dugme(Dil.T("ky_kopyala"), "kisayol-kopyala");
        var sil = Dugme(Dil.T("kaldir"), "kisayol-sil");
        var yukari = Dugme(Dil.T("ky_yukari"), "kisayol-yukari");
        var asagi = Dugme(Dil.T("ky_asagi"), "kisayol-asagi");
        ekle.Click += KisayolEkle_Click;
        duzenle.Click += KisayolDuzenle_Click;
        _liste.MouseDoubleClick += KisayolListe_MouseDoubleClick;
        _liste.KeyDown += KisayolListe_KeyDown;
        kopyala.Click += KisayolKopyala_Click;
        sil.Click += KisayolSil_Click;
        yukari.Click += KisayolYukari_Click;
        asagi.Click += KisayolAsagi_Click;
        // Bul: salt okunur kutu, basılan tuşu yakalar.
        _bul = Kutu("", 120, "kisayol-bul");
        // The find box is read-only, so letters are never typed into it. Its PreviewKeyDown
        // handler writes the pressed combination itself.
        _bul.IsReadOnly = true;
        _bul.ToolTip = Dil.T("ky_bul_ipucu");
        _bul.PreviewKeyDown += KisayolBul_PreviewKeyDown;
        // Buttons and the find box share one row, in this order from left to right.
        foreach (var x in new UIElement[] { ekle, duzenle, kopyala, sil, yukari, asagi, Yazi("   " + Dil.T("ky_bul") + " "), _bul })
            b.Children.Add(x);
        _pKisayol.Children.Add(b);

        // MIDI girdisi: etkinlik ve aygıt seçimi.
        var midiSatiri = Satir();
        // The checkbox takes its first state from A.MidiEtkin when the page is built.
        _midiEtkin = new CheckBox { Content = Dil.T("midi_etkin"), IsChecked = A.MidiEtkin, VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(0, 0, 10, 0) };
        AutomationProperties.SetAutomationId(_midiEtkin, "midiEtkin");
        // The first entry stands for all devices, and the connected MIDI inputs follow it.
        var aygitlar = new List<string> { Dil.T("midi_tum") };
        aygitlar.AddRange(Core.MidiGirisi.Aygitlar());
        _midiAygit = new ComboBox { Width = 260, Height = 24, ItemsSource = aygitlar,
                                    SelectedIndex = Math.Max(0, aygitlar.IndexOf(A.MidiAygiti ?? "")) };
        AutomationProperties.SetAutomationId(_midiAygit, "midiAygit");
        midiSatiri.Children.Add(_midiEtkin); midiSatiri.Children.Add(_midiAygit);
        _pKisayol.Children.Add(midiSatiri);
        _pKisayol.Children.Add(Yazi(Dil.T("ky_midi_bilgi")));
    }

    private ListBox _betikListe = null!;
    private TextBox _kod = null!;
    private TextBox _betikAd = null!;

    // Betikler: sol liste + sağ kod düzenleyici.
    private void BetikKur()
    {
        // The list takes a fixed 160-pixel first column, and the code editor fills the rest.
        var izgara = new Grid { Height = 330 };
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition());

        _betikListe = AcikListe();
        _betikListe.Margin = new Thickness(0, 0, 8, 0);
        AutomationProperties.SetAutomationId(_betikListe, "betik-liste");

        // The editor accepts Enter and Tab as text, uses a fixed-width font and does not wrap, so
        // code keeps its layout.
        _kod = new TextBox { AcceptsReturn = true, AcceptsTab = true, FontFamily = new FontFamily("Consolas"),
                             VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.NoWrap };
        AutomationProperties.SetAutomationId(_kod, "betik-kod");
        Grid.SetColumn(_kod, 1);
        // The start, stop, import and export buttons route to this object, which refreshes the
        // list through the window.
        var betikDugmeleri = new BetikDugmeleri { pencere = this, liste = _betikListe };

        izgara.Children.Add(_betikListe); izgara.Children.Add(_kod);
        _betikListe.SelectionChanged += BetikSecildi;
        _kod.TextChanged += BetikKodDegisti;
        // The handlers are wired before the first fill, so the list and editor stay in step from
        // the start.
        BetikListele();
        _pBetik.Children.Add(izgara);

        var s = Satir();
        // The suggested name counts on from the existing scripts. With two scripts it is
        // "Script3".
        _betikAd = Kutu("Script" + (_betikler.Count + 1), 120, "betik-ad");
        var ekle = Dugme(Dil.T("ky_ekle"), "betik-ekle");
        var sil = Dugme(Dil.T("kaldir"), "betik-sil");
        var bas = Dugme(Dil.T("bt_baslat"), "betik-baslat");
        var dur = Dugme(Dil.T("bt_durdur"), "betik-durdur");
        ekle.Click += BetikEkle_Click;
        sil.Click += BetikSil_Click;
        bas.Click += betikDugmeleri.BaslatTiklandi;
        dur.Click += betikDugmeleri.DurdurTiklandi;
        var tumuDur = Dugme(Dil.T("bt_tumunu_durdur"), "betik-tumunu-durdur");
        tumuDur.Click += betikDugmeleri.TumunuDurdurTiklandi;
        var ice = Dugme(Dil.T("ice_aktar"), "betik-ice");
        var disa = Dugme(Dil.T("disa_aktar"), "betik-disa");
        ice.Click += betikDugmeleri.IceAktarTiklandi;
        disa.Click += betikDugmeleri.DisaAktarTiklandi;
        foreach (var x in new UIElement[] { Yazi(Dil.T("bt_ad") + " "), _betikAd, ekle, sil, bas, dur, tumuDur, ice, disa })
            s.Children.Add(x);
        _pBetik.Children.Add(s);
        _pBetik.Children.Add(Yazi(Dil.T("bt_bilgi")));
    }
    #endregion

    #region Widget'lar + sayı yardımcıları
    private static System.Windows.Controls.CheckBox Onay(string t, bool d, string id)
    { var c = new CheckBox { Content = t, IsChecked = d, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) }; AutomationProperties.SetAutomationId(c, id); return c; }
    /// <summary>
    /// Sayı metni → aralığa kıskaçlanmış değer. Virgül/nokta ayracı ondalık; sayı değilse verilen varsayılan döner.
    /// </summary>
    private static double Ondalik(string s, double varsayilan, double min, double max)
        => double.TryParse(s.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out var d) ? Math.Clamp(d, min, max) : varsayilan;
    #endregion

    // ---- Veri ----
    #region Veri
    private ListBox _veriListe = null!;
    private ListBox _veriEsl = null!;
    private ListBox _veriSatirlar = null!;
    private TextBox _veriAd = null!;
    private ComboBox _veriTur = null!;
    private TextBox _veriDosya = null!;
    private TextBlock _veriYolEtiket = null!;
    private TextBox _veriYol = null!;
    private TextBox _veriAlanlar = null!;
    private CheckBox _veriBaslik = null!;
    private CheckBox _veriOto = null!;
    private TextBox _veriAralik = null!;
    private CheckBox _veriDongu = null!;
    private TextBox _veriYenile = null!;
    private Button _veriOnizle = null!;
    private TextBlock _veriDurum = null!;
    private object? _veriOnizlenen;
    private TextBox _veriSut = null!;
    private TextBox _veriGir = null!;
    private TextBox _veriAlan = null!;
    private TextBox _veriTablo = null!;
    private TextBox _veriSatir = null!;
    private TextBox _veriBicim = null!;
    private ComboBox _veriEslemeTur = null!;

    private void VeriKur()
    {
        _veriListe = AcikListe(80);
        _veriEsl = AcikListe(70);
        _veriSatirlar = AcikListe(70);
        AutomationProperties.SetAutomationId(_veriListe, "veri-liste");
        AutomationProperties.SetAutomationId(_veriEsl, "veri-esleme-liste");
        AutomationProperties.SetAutomationId(_veriSatirlar, "veri-satirlar");
        _veriAd = Kutu("Data1", 90, "veri-ad");
        _veriTur = new ComboBox { Width = 210, Height = 24, Margin = new Thickness(0, 0, 6, 0) };
        // Each item shows the display name, and Tag keeps the raw type key that the handlers use.
        foreach (var t in Core.Mixer.VeriKaynaklari.Turler) _veriTur.Items.Add(new ComboBoxItem { Content = VeriTurAdi(t), Tag = t });
        // The first type is selected, so the type box never starts empty.
        _veriTur.SelectedIndex = 0;
        AutomationProperties.SetAutomationId(_veriTur, "veri-tur");
        _veriDosya = Kutu("", 230, "veri-dosya");
        _veriDosya.ToolTip = Dil.T("vk_kaynak_ipucu");
        var gozat = Dugme("…", "veri-gozat");
        _veriYolEtiket = Yazi(Dil.T("vk_yol") + " ");
        _veriYol = Kutu("", 170, "veri-yol");
        _veriYol.ToolTip = Dil.T("vk_yol_ipucu");
        _veriAlanlar = Kutu("", 180, "veri-alanlar");
        _veriAlanlar.ToolTip = Dil.T("vk_alanlar_ipucu");
        _veriBaslik = Onay(Dil.T("vk_ilk_satir_baslik"), true, "veri-ilk-satir");
        _veriOto = Onay(Dil.T("vk_oto_ilerle"), false, "veri-oto");
        _veriOto.ToolTip = Dil.T("vk_oto_ipucu");
        _veriAralik = Kutu("5", 40, "veri-aralik");
        _veriAralik.ToolTip = Dil.T("vk_aralik_ipucu");
        _veriDongu = Onay(Dil.T("vk_dongu"), true, "veri-dongu");
        // The default of 60 is written with the invariant culture, so its text does not depend on
        // the regional decimal separator.
        _veriYenile = Kutu(60d.ToString(CultureInfo.InvariantCulture), 45, "veri-yenileme");
        _veriYenile.ToolTip = Dil.T("vk_yenileme_ipucu");
        var ekle = Dugme(Dil.T("vk_kaydet"), "veri-ekle");
        var sil = Dugme(Dil.T("kaldir"), "veri-sil");
        _veriOnizle = Dugme(Dil.T("vk_onizle"), "veri-onizle");
        _veriDurum = new TextBlock { TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                                     MaxHeight = 34, Margin = new Thickness(0, 2, 0, 2) };
        AutomationProperties.SetAutomationId(_veriDurum, "veri-durum");
        _veriSatirlar.ToolTip = Dil.T("vk_satir_sec_ipucu");
        // The data page controls are handed to one object, whose handlers read and fill them.
        var sekme = new VeriKaynagiSekmesi { pencere = this, liste = _veriListe, esl = _veriEsl, satirlar = _veriSatirlar, ad = _veriAd, tur = _veriTur,
            dosya = _veriDosya, yolEtiket = _veriYolEtiket, yol = _veriYol, alanlar = _veriAlanlar, baslik = _veriBaslik, oto = _veriOto,
            aralik = _veriAralik, dongu = _veriDongu, yenile = _veriYenile, onizle = _veriOnizle, durum = _veriDurum };
        _veriTur.SelectionChanged += sekme.TurDegisti;
        _veriDosya.TextChanged += sekme.DosyaDegisti;
        // This runs after the handlers are wired, so the fields start set up for the first type.
        sekme.TureGoreAyarla();
        _veriListe.SelectionChanged += sekme.KaynakSecildi;
        gozat.Click += sekme.GozatTiklandi;
        ekle.Click += sekme.EkleTiklandi;
        sil.Click += sekme.SilTiklandi;
        // Nothing is marked as previewed until the preview button is used.
        _veriOnizlenen = null;
        _veriOnizle.Click += sekme.OnizleTiklandi;
        _veriSatirlar.MouseDoubleClick += sekme.SatirCiftTiklandi;
        // The saved data sources are listed once the handlers are in place.
        sekme.KaynaklariGoster();
        _pVeri.Children.Add(_veriListe);
        var s1 = Satir();
        foreach (var x in new UIElement[] { Yazi(Dil.T("bt_ad") + " "), _veriAd, Yazi(Dil.T("vk_tur") + " "), _veriTur, Yazi(Dil.T("vk_kaynak") + " "), _veriDosya, gozat })
            s1.Children.Add(x);
        _pVeri.Children.Add(s1);
        var s2 = Satir();
        foreach (var x in new UIElement[] { _veriYolEtiket, _veriYol, Yazi(Dil.T("vk_alanlar") + " "), _veriAlanlar, _veriBaslik })
            s2.Children.Add(x);
        _pVeri.Children.Add(s2);
        var s3 = Satir();
        foreach (var x in new UIElement[] { _veriOto, _veriAralik, Yazi(Dil.T("form_el") + "   "), _veriDongu, Yazi(Dil.T("vk_yenileme") + " "), _veriYenile, ekle, sil, _veriOnizle })
            s3.Children.Add(x);
        _pVeri.Children.Add(s3);
        _pVeri.Children.Add(Yazi(Dil.T("vk_esleme"), true));
        _pVeri.Children.Add(_veriEsl);
        _veriSut = Kutu("", 110, "veri-sutun");
        _veriGir = Kutu("", 90, "veri-girdi");
        _veriAlan = Kutu("", 120, "veri-alan");
        _veriTablo = Kutu("", 80, "veri-tablo");
        _veriTablo.ToolTip = Dil.T("vk_tablo_ipucu");
        _veriSatir = Kutu("", 40, "veri-satir");
        _veriSatir.ToolTip = Dil.T("vk_satir_ipucu");
        _veriBicim = Kutu("", 130, "veri-bicim");
        _veriBicim.ToolTip = Dil.T("vk_bicim_ipucu");
        _veriEslemeTur = new ComboBox { Width = 170, Height = 24, Margin = new Thickness(0, 0, 6, 0),
            ItemsSource = new[] { Dil.T("vk_alan_otomatik"), Dil.T("vk_metin"), Dil.T("vk_gorsel") }, SelectedIndex = 0 };
        AutomationProperties.SetAutomationId(_veriEslemeTur, "veri-esleme-tur");
        var eslemeEkle = Dugme(Dil.T("ky_ekle"), "veri-esleme-ekle");
        var eslemeSil = Dugme(Dil.T("kaldir"), "veri-esleme-sil");
        (sekme.sut, sekme.gir, sekme.alan, sekme.tablo, sekme.satir, sekme.bicim, sekme.eTur) = (_veriSut, _veriGir, _veriAlan, _veriTablo, _veriSatir, _veriBicim, _veriEslemeTur);
        _veriEsl.SelectionChanged += sekme.EslemeSecildi;
        eslemeEkle.Click += sekme.EslemeEkleTiklandi;
        eslemeSil.Click += sekme.EslemeSilTiklandi;
        var s4 = Satir();
        foreach (var x in new UIElement[] { Yazi(Dil.T("vk_sutun") + " "), _veriSut, Yazi(Dil.T("ky_girdi") + " "), _veriGir, Yazi(Dil.T("vk_alan") + " "), _veriAlan, Yazi(Dil.T("vk_tablo") + " "), _veriTablo })
            s4.Children.Add(x);
        _pVeri.Children.Add(s4);
        var s5 = Satir();
        foreach (var x in new UIElement[] { Yazi(Dil.T("vk_satir") + " "), _veriSatir, Yazi(Dil.T("vk_bicim") + " "), _veriBicim, _veriEslemeTur, eslemeEkle, eslemeSil})
            s5.Children.Add(x);
        _pVeri.Children.Add(s5);
        var s6 = Satir();
        // Each pair is a caption key and an action name: previous, next and auto toggle.
        foreach ((string dilAnahtari, string islem) in new[] { ("vk_onceki", "previous"), ("vk_sonraki", "next"), ("vk_oto_dugme", "autotoggle") })
        {
            var b = Dugme(Dil.T(dilAnahtari), "veri-" + islem);
            // A separate object per button carries its own action name into the shared click
            // handler.
            b.Click += new VeriKaynagiIslemi { islem = islem, sekme = sekme }.Tiklandi;
            s6.Children.Add(b);
        }
        _pVeri.Children.Add(s6);
        _pVeri.Children.Add(_veriDurum);
        _pVeri.Children.Add(_veriSatirlar);
    }
    #endregion

    #region Uyarılar
    /// <summary>
    /// Each alert control takes its starting value from A when the page is built.
    /// </summary>
    private void UyariKur()
    {
        _uyariSes = new CheckBox { Content = Dil.T("al_sesli"), IsChecked = A.UyariSesli, Margin = new Thickness(0, 6, 0, 4) };
        _uyariDisk = new CheckBox { Content = Dil.T("al_disk"), IsChecked = A.UyariDisk, Margin = new Thickness(0, 6, 0, 4) };
        _pUyari.Children.Add(_uyariSes);
        _pUyari.Children.Add(_uyariDisk);
        var d = Satir();
        d.Children.Add(Yazi("GB  "));
        // The disk limit is shown with the current culture's number format.
        _diskGb = Kutu(A.UyariDiskGb.ToString(), 50, "uyari-gb");
        d.Children.Add(_diskGb);
        _pUyari.Children.Add(d);
        _uyariKayit = new CheckBox { Content = Dil.T("al_kayit_yok_secenek"), IsChecked = A.UyariKayitYok, Margin = new Thickness(0, 10, 0, 4) };
        _uyariFtb = new CheckBox { Content = Dil.T("al_ftb_secenek"), IsChecked = A.UyariFtb, Margin = new Thickness(0, 4, 0, 4) };
        _uyariSesDusuk = new CheckBox { Content = Dil.T("al_ses_secenek"), IsChecked = A.UyariSes, Margin = new Thickness(0, 4, 0, 4) };
        AutomationProperties.SetAutomationId(_uyariKayit, "uyari-kayit");
        AutomationProperties.SetAutomationId(_uyariFtb, "uyari-ftb");
        AutomationProperties.SetAutomationId(_uyariSesDusuk, "uyari-ses");
        _pUyari.Children.Add(_uyariKayit);
        _pUyari.Children.Add(_uyariFtb);
        _pUyari.Children.Add(_uyariSesDusuk);
        var s = Satir();
        // The level is written with format "0" in the invariant culture, so it shows as a whole
        // number. For example, -40.4 shows as "-40".
        _uyariDb = Kutu(A.UyariSesDb.ToString("0", CultureInfo.InvariantCulture), 50, "uyari-db");
        _uyariSn = Kutu(A.UyariSesSn.ToString(), 50, "uyari-sn");
        foreach (var x in new UIElement[] { Yazi(Dil.T("al_esik") + " "), _uyariDb, Yazi("dB   "), _uyariSn, Yazi(Dil.T("al_saniye")) })
            s.Children.Add(x);
        _pUyari.Children.Add(s);
    }
    #endregion
}
