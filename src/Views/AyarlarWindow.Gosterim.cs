/*
 * Builds, in code, the extra settings controls for the display, outputs, options, audio, audio
 * device, external and web pages. Each control gets a getter and setter pair, and further loader
 * and saver delegates go into _alanYukleyiciler and _alanKaydediciler. SekmeAlanlariniKaydet runs
 * those savers in the order they were added, then rebuilds MultiView or reapplies output sources
 * only where the values changed. It does nothing until _sekmeAlanlariKuruldu is true.
 * TumAyarlariSifirla copies defaults from a fresh Ayarlar by reflection and skips the properties
 * in its exclusion rules.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Core.Engine;
using CynoBex.Core.Mixer;

namespace CynoBex.Views
{
    public partial class AyarlarWindow
    {
		/// <summary>Output/Preview/MultiView ekranı + çıktı kaynakları + seçenekler + harici + web sekmeleri.</summary>
		private void SekmeAlanlariniKur()
		{
			// The label and value lists stay parallel by index: with two screens of 1920×1080 and
			// 1280×720 the options are the off label, "1 — 1920×1080" and "2 — 1280×720", and the
			// values are "0", "1" and "2". Value "0" stands for the off entry, and screen n is
			// stored as n.
			var ekr = EkranPenceresi.Ekranlar();
			var ekranSecenek = new List<string> { Dil.T("ki_kapali") };
			ekranSecenek.AddRange(Enumerable.Range(1, ekr.Length).Select(n => n + " — " + ekr[n - 1].Bounds.Width + "×" + ekr[n - 1].Bounds.Height));
			var ekranDeger = Enumerable.Range(0, ekr.Length + 1).Select(n => n.ToString()).ToList();
			var alanlar = new GosterimAlanlari { pencere = this };

			// ── Gösterim: çıktı (tam ekran / kayıt·yayın) ──
			var disp = new StackPanel(); Grid.SetRow(disp, 5); Grid.SetColumnSpan(disp, 3); P_display.Children.Add(disp);
			disp.Children.Add(Baslik("tam_ekran2"));
			Secim(disp, "tam_ekran2_ekrani", "tamEkran2Ekrani", ekranSecenek, ekranDeger, alanlar.TamEkran2EkraniAl, alanlar.TamEkran2EkraniAyarla);
			// The three sources are shown capitalised but stored in lowercase, so anything that
			// reads A.TamEkran2Kaynak sees "output", "preview" or "multiview".
			Secim(disp, "tam_ekran2_kaynak", "tamEkran2Kaynak",
				["Output", "Preview", "MultiView"], ["output", "preview", "multiview"],
				() => A.TamEkran2Kaynak, v => A.TamEkran2Kaynak = v);
			// Monitörde açılırken öne gelir mi (kapalıyken arkada kalır — varsayılan). Yeni açılışta geçerli.
			Onay(disp, "tam_ekran_ustte", "tamEkranUstte", () => A.TamEkranUstte, v => A.TamEkranUstte = v);
			disp.Children.Add(Baslik("tema_renkleri"));
			// renkDeger and renkSecenek pair by position, so both arrays must keep the same length
			// and order; the first label is Dil.T("v_auto").
			var renkDeger = new[] { "", "#04BF6A", "#E03A2E", "#D89549", "#2F7BE8", "#8E3BA8" };
			var renkSecenek = new[] { Dil.T("v_auto"), Dil.T("renk_yesil"), Dil.T("renk_kirmizi"), Dil.T("renk_turuncu"), Dil.T("renk_mavi"), Dil.T("renk_mor") };
			Secim(disp, "program_rengi", "programRengi", renkSecenek, renkDeger, () => A.ProgramRengi, v => A.ProgramRengi = v);
			Secim(disp, "onizleme_rengi", "onizlemeRengi", renkSecenek, renkDeger, () => A.OnizlemeRengi, v => A.OnizlemeRengi = v);
			disp.Children.Add(Not(Dil.T("yeniden_baslat")));

			// ── Çıkış Kaynakları (Output 2-4) ──
			var outs = PanelEki(P_outputs);
			outs.Children.Add(Baslik("cikis_kaynaklari"));
			// All three source selectors share these stored values, so "Output 3" is stored as "3"
			// for recording, streaming and external alike.
			var cikisDegerleri = new[] { "1", "2", "3", "4" };
			Secim(outs, "kayit_kaynagi", "kayitKaynagi", ["Output 1", "Output 2", "Output 3", "Output 4"], cikisDegerleri, alanlar.KayitKaynagiAl, alanlar.KayitKaynagiAyarla, 140);
			Secim(outs, "yayin_kaynagi", "yayinKaynagi", ["Output 1", "Output 2", "Output 3", "Output 4"], cikisDegerleri, alanlar.YayinKaynagiAl, YayinKaynagiYaz, 140);
			Secim(outs, "harici_kaynagi", "hariciKaynagi", ["Output 1", "Output 2", "Output 3", "Output 4"], cikisDegerleri, HariciKaynagiOku, HariciKaynagiYaz, 140);
			// Kaydın / yayının / harici çıkışın gideceği ses yolu ("Output ses gitmesi")
			var sesSecenekleri = new[] { "Master" }.Concat("ABCDEFG".Select(c => "Bus " + c)).ToArray();
			var sesDegerleri = new[] { "M" }.Concat("ABCDEFG".Select(c => c.ToString())).ToArray();
			Secim(outs, "kayit_sesi", "kayitSesi", sesSecenekleri, sesDegerleri, () => A.KayitSesi, v => A.KayitSesi = v, 140);
			Secim(outs, "yayin_sesi", "yayinSesi", sesSecenekleri, sesDegerleri, () => A.YayinSesi, v => A.YayinSesi = v, 140);
			Secim(outs, "harici_sesi", "hariciSesi", sesSecenekleri, sesDegerleri, () => A.HariciSesi, v => A.HariciSesi = v, 140);
			// Çıkış ekranlarının üzerinde üretim bilgileri (Output 2-4; Output 1 — çoğu kişinin yayın kaynağı — etkilenmez)
			var overlaySatiri = new StackPanel { Orientation = Orientation.Horizontal };
			overlaySatiri.Children.Add(new TextBlock { Text = Dil.T("cikis_overlaylar"), Width = 230, TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
			for (int i = 2; i <= 4; i++)
			{
				// In C# a for-loop variable is shared by all iterations, so lambdas that captured
				// i would all see 5 after the loop; the copy n fixes each checkbox to its own
				// output, and Output 2 reads and writes A.CikisOverlay[1].
				int n = i;
				var cb = Onay(overlaySatiri, "v_output", "cikisOverlay" + n, () => A.CikisOverlay[n - 1], v => A.CikisOverlay[n - 1] = v);
				cb.Content = "Output " + n;
			}
			outs.Children.Add(overlaySatiri);
			outs.Children.Add(Baslik("mv_baslik"));
			outs.Children.Add(Not(Dil.T("mv_aciklama")));
			MultiViewSecici(outs);
			Onay(outs, "mv_etiket", "multiViewEtiketleri", () => A.MultiViewEtiketleri, v => A.MultiViewEtiketleri = v);
			outs.Children.Add(Not(Dil.T("cikis_aninda")));

			// ── Seçenekler ──
			var sec = PanelEki(P_options);
			Onay(sec, "onizleme_tik_qp", "onizlemeTikQp", OnizlemeTiklamaQuickPlayOku, OnizlemeTiklamaQuickPlayYaz);
			Onay(sec, "tbar_tetik", "tbarTetik", () => A.TbarTetikleyici, v => A.TbarTetikleyici = v);
			sec.Children.Add(Baslik("acilis"));
			var acilis = new WrapPanel(); sec.Children.Add(acilis);
			Onay(acilis, "acilis_gelismis", "acilisGelismis", AcilistaGelismisOku, AcilistaGelismisYaz);
			Onay(acilis, "acilis_tam_ekran", "acilisTamEkran", AcilistaTamEkranOku, AcilistaTamEkranYaz);
			Onay(acilis, "acilis_buyutulmus", "acilisBuyutulmus", AcilistaBuyutulmusOku, AcilistaBuyutulmusYaz);
			Onay(acilis, "acilis_harici", "acilisHarici", AcilistaHariciOku, AcilistaHariciYaz);
			Onay(acilis, "acilis_srt", "acilisSrt", AcilistaSrtOku, AcilistaSrtYaz);
			Onay(acilis, "pencere_konumu", "pencereKonumu", PencereKonumuHatirlaOku, PencereKonumuHatirlaYaz);
			sec.Children.Add(Baslik("gecis_gorunumu"));
			var gecisGorunumu = new WrapPanel(); sec.Children.Add(gecisGorunumu);
			Onay(gecisGorunumu, "quickplay", "gosterQp", () => A.GosterQuickPlay, v => A.GosterQuickPlay = v);
			Onay(gecisGorunumu, "gecisler_1_4", "gosterGecis", () => A.GosterGecisler, v => A.GosterGecisler = v);
			Onay(gecisGorunumu, "ftb", "gosterFtb", () => A.GosterFtb, v => A.GosterFtb = v);
			Onay(gecisGorunumu, "overlay", "gosterOverlay", () => A.GosterOverlay, v => A.GosterOverlay = v);
			Onay(gecisGorunumu, "tbar", "gosterTbar", () => A.GosterTbar, v => A.GosterTbar = v);
			Onay(gecisGorunumu, "uretim_saati", "gosterSaat", GosterSaatOku, GosterSaatYaz);

			// ── Ses Kontrol ──
			var aud = PanelEki(P_audio);
			Onay(aud, "master_metre_goster", "masterMetreGoster", () => A.MasterMetreGoster, v => A.MasterMetreGoster = v);
			Onay(aud, "girdi_metre_goster", "girdiMetreGoster", () => A.GirdiMetreGoster, v => A.GirdiMetreGoster = v);
			Onay(aud, "metre_fader_oncesi", "metreFaderOncesi", () => A.MetreFaderOncesi, v => A.MetreFaderOncesi = v);
			Onay(aud, "tekerlek_kapali", "tekerlekKapali", FareTekerlegiKapaliOku, FareTekerlegiKapaliYaz);
			Onay(aud, "mikser_kategori_gizle", "mikserKategoriGizle", () => A.MikserKategoriGizle, v => A.MikserKategoriGizle = v);
			Onay(aud, "solo_pfl", "soloPfl", () => A.SoloPfl, v => A.SoloPfl = v);
			// The default audio delay box accepts 0 to 2000, shown in ms.
			SayiKutusu(aud, "varsayilan_ses_gecikmesi", "varsayilanSesGecikme", VarsayilanSesGecikmeOku, VarsayilanSesGecikmeYaz, 0, 2000, "ms");

			// ── Ses Aygıtları (Master/Bus çıkışları + alıp/ver gecikmesi — değişince hemen uygulanır) ──
			_sesAygitPaneli = PanelEki(P_audiooutputs);
			_sesAygitPaneli.Children.Add(Baslik("ses_aygitlari"));
			// The second argument is the key that the saver below reads back from aygitKutulari:
			// "M", "H" or a bus letter.
			Aygit(Dil.T("master"), "M", "aygitMaster");
			Aygit(Dil.T("kulaklik"), "H", "aygitKulaklik");
			Aygit("Bus A", "A", "aygitBusA"); Aygit("Bus B", "B", "aygitBusB"); Aygit("Bus C", "C", "aygitBusC");
			Aygit("Bus D", "D", "aygitBusD"); Aygit("Bus E", "E", "aygitBusE"); Aygit("Bus F", "F", "aygitBusF"); Aygit("Bus G", "G", "aygitBusG");
			var yenile = new Button { Content = Dil.T("aygitlari_yenile"), Height = 26, Padding = new Thickness(10, 0, 10, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
			                          Margin = new Thickness(120, 4, 0, 0) };
			System.Windows.Automation.AutomationProperties.SetAutomationId(yenile, "aygitlariYenile");
			yenile.Click += SesAygitlariniYenile;
			_sesAygitPaneli.Children.Add(yenile);
			// The loader starts SesAygitlariniYukle and discards the returned task, so loading is
			// not awaited before the page shows.
			_alanYukleyiciler.Add(() => _ = SesAygitlariniYukle());
			_alanKaydediciler.Add(() =>
			{
				// A device change is requested only when the trimmed box text differs from the
				// stored device and is not empty; an emptied box leaves the device as it was.
				foreach (var (ad, kutu) in aygitKutulari)
				{
					string v = kutu.Text.Trim();
					// aygitKutulari holds the key of each box: M = master, H = headphones, A to G = bus.
					string eski = ad == "M" ? A.MasterAygiti : ad == "H" ? A.KulaklikAygiti : A.BusAygitlari.GetValueOrDefault(ad, "");
					if (eski != v && v != "")
						try { _ = _m.AygitDegistirAsync(ad, v); } catch { }
				}
			});
			_sesAygitPaneli.Children.Add(Not(Dil.T("ses_aygit_not")));
			_sesAygitPaneli.Children.Add(Baslik("varsayilan_buslar"));
			var varsayilanBuslar = new WrapPanel(); _sesAygitPaneli.Children.Add(varsayilanBuslar);
			// The loop adds eight checkboxes, and each one passes its own letter to
			// VarsayilanBusOku and VarsayilanBusYaz.
			foreach (char harf in "MABCDEFG")
			{
				// Master and buses A to G share one letter string in VarsayilanBuslar, so checking B
				// appends "B", unchecking removes every "B", and bus order follows click order.
				var kutu = Onay(varsayilanBuslar, "v_none", "varsayilanBus" + harf, () => VarsayilanBusOku(harf), v => VarsayilanBusYaz(harf, v));
				kutu.Content = harf == 'M' ? "Master" : "Bus " + harf;
			}
			Onay(_sesAygitPaneli, "tum_bus_dugmeleri", "tumBusDugmeleri", () => A.TumBusDugmeleri, v => A.TumBusDugmeleri = v);

			// ── Harici ──
			_hariciEkPaneli = PanelEki((Panel)P_external.Parent);
			_hariciEkPaneli.Margin = new Thickness(0, 36, 0, 0);
			P_external.IsVisibleChanged += HariciGorunurlukDegisti;
			_hariciEkPaneli.Visibility = System.Windows.Visibility.Collapsed;
			Onay(_hariciEkPaneli, "harici_alfa", "hariciAlfa", () => A.HariciAlfa, v => A.HariciAlfa = v);
			Onay(_hariciEkPaneli, "harici_dusuk_gecikme", "hariciDusukGecikme", () => A.HariciDusukGecikme, v => A.HariciDusukGecikme = v);
			_hariciEkPaneli.Children.Add(Not(Dil.T("harici_not")));
			HariciEkleri(_hariciEkPaneli);

			// ── Web ──
			_webPaneli = PanelEki(P_web);
			_webPaneli.Children.Add(Baslik("web_guvenlik"));
			var kullaniciSatiri = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
			kullaniciSatiri.Children.Add(new TextBlock { Text = Dil.T("kullanici_adi"), Width = 230, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
			// The user name and password boxes have no getter and setter pair; ApiGirisiniGoster
			// fills them through the loader list and ApiGirisiniAl reads them back through the
			// saver list.
			_apiKullaniciKutusu = new TextBox { Width = 180, Height = 24 };
			System.Windows.Automation.AutomationProperties.SetAutomationId(_apiKullaniciKutusu, "apiKullanici");
			kullaniciSatiri.Children.Add(_apiKullaniciKutusu); _webPaneli.Children.Add(kullaniciSatiri);
			var parolaSatiri = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
			parolaSatiri.Children.Add(new TextBlock { Text = Dil.T("ca_parola"), Width = 230, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
			_apiParolaKutusu = new PasswordBox { Width = 180, Height = 24 };
			System.Windows.Automation.AutomationProperties.SetAutomationId(_apiParolaKutusu, "apiParola");
			parolaSatiri.Children.Add(_apiParolaKutusu); _webPaneli.Children.Add(parolaSatiri);
			_alanYukleyiciler.Add(ApiGirisiniGoster);
			_alanKaydediciler.Add(ApiGirisiniAl);
			_webPaneli.Children.Add(Not(Dil.T("web_guvenlik_not")));
			// HTTP/TCP/JSON API'ye hangi istemciler (ağ adresi / tarayıcı kökeni) erişebilir?
			_webPaneli.Children.Add(Baslik("api_ag_guvenligi"));
			Onay(_webPaneli, "api_yalniz_yerel_ag", "apiYalnizYerelAg", () => A.ApiYalnizYerelAg, v => A.ApiYalnizYerelAg = v);
			Onay(_webPaneli, "api_csrf_korumasi", "apiCsrfKorumasi", () => A.ApiCsrfKorumasi, v => A.ApiCsrfKorumasi = v);
			Onay(_webPaneli, "api_sendkeys_izin", "apiSendKeysIzin", () => A.ApiSendKeysIzin, v => A.ApiSendKeysIzin = v);
			Onay(_webPaneli, "tcp_api_parola_iste", "tcpApiParolaIste", () => A.TcpApiParolaIste, v => A.TcpApiParolaIste = v);
			// ListeSatiri builds the two allow-list rows, for permitted addresses and permitted
			// origins, on the web page.
			ListeSatiri("api_izinli_adresler", "apiIzinliAdresler",
				() => A.ApiIzinliAdresler, v => A.ApiIzinliAdresler = v);
			ListeSatiri("api_izinli_kokenler", "apiIzinliKokenler",
				() => A.ApiIzinliKokenler, v => A.ApiIzinliKokenler = v);
			_webPaneli.Children.Add(Not(Dil.T("api_ag_guvenligi_not")));

			// Output kaynaklarının (combo/ses haritaları doldurulduktan sonra) güncel değerlerle başlaması için, ilk değerlendirmeden SONRA:
			foreach (var c in _m.Cikislar) _cikisBaslangic.Add((c.Numara, c.Ndi, c.Omt, c.Srt, c.Kaynak));
			Closing += KapanirkenGeriAl;

			// The advanced-settings checkbox is added only when BtnTamam sits in a StackPanel and
			// Sekmeler in a Grid. Index 0 puts it ahead of the existing buttons; it starts
			// checked, and both Checked and Unchecked call GelismisGosterDegisti.
			if (BtnTamam.Parent is StackPanel alt && Sekmeler.Parent is Grid)
			{
				var gel = new CheckBox { Content = Dil.T("gelismis_ayarlar"), Foreground = System.Windows.Media.Brushes.White, IsChecked = true,
				                     VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) };
				System.Windows.Automation.AutomationProperties.SetAutomationId(gel, "gelismisAyarlar");
				gel.Checked += GelismisGosterDegisti;
				gel.Unchecked += GelismisGosterDegisti;
				alt.Children.Insert(0, gel);
			}
			// The captions page is built once, after the other pages.
			AltyaziKur();
		}
		/// <summary>Çıkış ekran/etiket ayarlarını ve gösterime bağlı Output kaynaklarını uygular.</summary>
		private void SekmeAlanlariniKaydet()
		{
			// Nothing is saved until SekmeAlanlariniKur has built the page, which keeps the loaders and savers
			// from running against controls that do not exist yet.
			if (!_sekmeAlanlariKuruldu) return;
			// The old layout, label flag and overlay flags are read before the savers run, because
			// the savers overwrite them. ToList makes a separate list, so later writes to
			// A.CikisOverlay do not change eskiOverlay.
			string eskiDuzen = A.MultiViewDuzeni;
			bool eskiEtiket = A.MultiViewEtiketleri;
			var eskiOverlay = A.CikisOverlay.ToList();
			foreach (var k in _alanKaydediciler) k();
			// MultiView is rebuilt only when its layout or label setting changed, and the call is
			// not awaited.
			if (eskiDuzen != A.MultiViewDuzeni || eskiEtiket != A.MultiViewEtiketleri)
                _m.MultiViewKurAsync(true);
			// gösterim overlay değişti → MultiView kaynaklı Output 2-4'ü bayat bırakmamak için kaynağı yeniden uygula
			// (Output / Preview kaynaklı çıktı hiç değişmez — titremesin)
			for (int n = 2; n <= 4; n++)
				if (n - 1 < eskiOverlay.Count && eskiOverlay[n - 1] != A.CikisOverlay[n - 1] && _m.Cikislar[n - 1].Kaynak == "Output")
					_ = _m.CikisKaynagiAsync(n, "output", null);
		}
        /// <summary>
        /// Resets most public settings on A to the values a new Ayarlar holds, after the user
        /// confirms.
        /// </summary>
        private void TumAyarlariSifirla()
        {
            // Any answer other than Yes returns before anything is changed.
            if (KoyuMesaj.Goster(this, Dil.T("varsayilan_onay"), Dil.T("varsayilan"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            var d = new Ayarlar();
            // These properties keep their current values through a reset.
            string[] atla = { "Kisayollar", "AktivatorEslemeleri", "Betikler", "VeriKaynaklari",
                              "YayinHedefleri", "PlayListler", "Stingerlar", "KatmanDuzenleri", "SonPresetler", "SonPreset",
                              "CikisAyarlari", "Gecisler", "OverlayAyarlari", "BusAyarlari", "TamEkranKaynak" };
            // GetProperties with these flags also returns inherited public instance properties, so
            // they are reset as well.
            foreach (var p in typeof(Ayarlar).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Indexers are skipped because GetValue would need index arguments, and properties
                // without both a getter and a setter cannot be copied.
                if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0) continue;
                // Any property whose name starts with "Pencere" is kept. That covers window
                // geometry and also PencereKonumuHatirla.
                if (atla.Contains(p.Name) || p.Name.StartsWith("Pencere")) continue;
                // Properties marked JsonIgnore, including ones that inherit the attribute, are not
                // reset.
                if (p.GetCustomAttributes(typeof(JsonIgnoreAttribute), true).Length > 0) continue;
                // The value comes from d, which is newly built, so for reference types A receives
                // d's instance.
                p.SetValue(A, p.GetValue(d));
            }
            // Doldur is called once, after every property has been copied.
            Doldur();
        }
	}
}
