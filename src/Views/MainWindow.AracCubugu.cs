/*
 * Handles the main window's toolbar, splitter, shortcut, language, close, restart and update
 * events. Button clicks go to `_m` after an optional confirmation, or they open a settings dialog.
 * Mixer width and the bottom-row ratio are saved through `_m.Ayarlar` and `_m.AyarlariKaydet`, and
 * a stored 0 means "keep the XAML size". Restart and update share one path: DurumuKaydet writes a
 * project file plus a restart-info file, the process is relaunched with --yeniden-baslat, and
 * YenidenBaslatSonrasiAsync reloads and then deletes both files. The `_kapaniyor` and
 * `_yenidenBasliyor` flags control which closing prompts appear and when the background loops
 * stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Selvabex.Arayuz;
using CynoBex.Core;
using CynoBex.Core.Api;
using CynoBex.Core.Engine;
using CynoBex.Core.Entegrasyon;
using CynoBex.Core.Mixer;
using Velopack;

namespace CynoBex.Views
{
    public partial class MainWindow : Window
    {
        // Ses mikseri aç/kapa; açıkken kaydedilmiş mikser genişliği uygulanıyor
        void SesMikseri_Toggle(object sender, RoutedEventArgs e)
        {
            // Returns early while the SesMikseri element is null, so the handler does nothing
            // until the element is available.
            if (SesMikseri == null) return;
            bool acik = SesMikseriDugme.IsChecked == true;
            // The setting is only written when both `_m` and `_ayarYaz` exist; the visibility
            // change below still happens either way.
            if (_m != null && _ayarYaz != null) _m.Ayarlar.SesMikseriAcik = acik;
            SesMikseri.Visibility = acik ? Visibility.Visible : Visibility.Collapsed;
            // The splitter is always shown or hidden together with the mixer.
            MikserBolucu.Visibility = SesMikseri.Visibility;
            // A saved width of 0 means the user never set one, so Auto is used. If `_m` is null
            // the lifted comparison `null > 0` is false, which also falls back to Auto.
            MikserSutunu.Width = acik && _m?.Ayarlar.MikserGenisligi > 0
                ? new System.Windows.GridLength(_m.Ayarlar.MikserGenisligi)
                : System.Windows.GridLength.Auto;
        }

        // Bölücüyü serbest bırakınca sütunun o anki genişliği kaydediliyor
        void MikserBolucu_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Removes the scroll viewer's width cap (900 after a double-click reset) so the width
            // the user dragged to is not clipped.
            MikserKaydirma.MaxWidth = double.PositiveInfinity;
            // Stored as whole pixels, for example 412.6 becomes 413.
            _m.Ayarlar.MikserGenisligi = Math.Round(MikserSutunu.ActualWidth);
            _m.AyarlariKaydet();
        }

        void MikserBolucu_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click undoes a drag. The column goes back to Auto with the 900 cap, and 0
            // is saved so later opens keep the default.
            MikserSutunu.Width = System.Windows.GridLength.Auto;
            MikserKaydirma.MaxWidth = 900;
            _m.Ayarlar.MikserGenisligi = 0;
            _m.AyarlariKaydet();
        }

        // Mikser genişliği: kullanıcı değiştirdiyse (MikserGenisligi>0) onu uygula; değiştirilmemişse
        // XAML'deki değer geçerli kalıyor
        void MikserGenisliginiUygula()
        {
            // A ratio of 0 is written by the double-click reset, and in that case the XAML row
            // height stays in effect.
            if (_m.Ayarlar.AltAlanOrani > 0) AltSatir.Height = new GridLength(_m.Ayarlar.AltAlanOrani, GridUnitType.Star);
            if (_m.Ayarlar.MikserGenisligi > 0)
            {
                MikserSutunu.Width = new System.Windows.GridLength(_m.Ayarlar.MikserGenisligi);
                MikserKaydirma.MaxWidth = double.PositiveInfinity;
            }
        }

        // Üst–alt bölücüyü serbest bırakınca alt panelle üstteki satır arasındaki ORANI saklayıp
        // açılışta o oranı koruyoruz.
        void UstAltBolucu_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Skipping near-zero heights avoids dividing by zero in the ratio below.
            if (UstSatir.ActualHeight < 1) return;
            // Bottom height divided by top height, rounded to 3 decimals. For example, 310 / 500
            // gives 0.62.
            var oran = Math.Round(AltSatir.ActualHeight / UstSatir.ActualHeight, 3);
            // Both rows become star sizes of 1 and the ratio, so the split keeps its proportion
            // when the window is resized instead of holding fixed pixels.
            UstSatir.Height = new GridLength(1, GridUnitType.Star);
            AltSatir.Height = new GridLength(oran, GridUnitType.Star);
            _m.Ayarlar.AltAlanOrani = oran;
            _m.AyarlariKaydet();
        }

        // 16:9 ekranlar (program/önizleme/kaynak) en geniş hâllerinden fazla büyümesin diye üstteki
        // satırın yüksekliği sınırlanıyor; yoksa alt panel için çok az alan kalıyordu.
        void UstSinirYenile()
        {
            // Needs the screens grid with at least three columns. The first column's width decides
            // the limit.
            if (EkranIzgarasi is not { } g || g.ColumnDefinitions.Count < 3) return;
            double en = Math.Max(0, g.ColumnDefinitions[0].ActualWidth - 6);
            if (en <= 0) return;
            // The cap is the 16:9 height of the first column's width minus 6, plus fixed 24, 64
            // and 2 pixel allowances, and never below MinHeight. For example, a 646 px column
            // gives en 640, picture 360, and cap 24+360+64+2 = 450.
            UstSatir.MaxHeight = Math.Max(UstSatir.MinHeight, 24 + en * 9.0 / 16 + 64 + 2);
        }

        void UstAltBolucu_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            UstSatir.Height = new GridLength(1, GridUnitType.Star);
            // Restores the default 1 : 0.62 split and stores 0, so MikserGenisliginiUygula leaves
            // the XAML height alone next time.
            AltSatir.Height = new GridLength(0.62, GridUnitType.Star);
            _m.Ayarlar.AltAlanOrani = 0;
            _m.AyarlariKaydet();
        }

        async void MasterSes_Click(object sender, RoutedEventArgs e)
        {
            await _m.MasterAcKapatAsync(null);
        }

        async void MasterFader_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is rounded to an int. The call is made only when it differs from
            // `_m.Durum.MasterSes`, so setting the slider to the current level causes no extra
            // request.
            int ses = (int)Math.Round(e.NewValue);
            if (ses != _m.Durum.MasterSes) await _m.MasterSesAsync(ses, 0);
        }

        // Açık bir çıkışı kapatmadan önce (ayar işaretliyse) onay soruluyor
        bool Onayla(bool acik, string ne)
        {
            // Confirmation is only asked when the output is currently on and the CikisOnayi
            // setting is enabled. Turning an output on never asks.
            if (!acik || !_ayarlar.CikisOnayi) return true;
            return KoyuMesaj.Goster(this, Dil.T("cikis_onayi", ne), "cynoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        async void Kayit_Click(object sender, RoutedEventArgs e)
        {
            // The current state goes to Onayla, so only switching recording off can prompt. A "No"
            // answer leaves everything unchanged.
            if (Onayla(_m.Durum.Kayit, Dil.T("kayit"))) await _m.KayitAsync(null);
        }

        async void Yayin_Click(object sender, RoutedEventArgs e)
        {
            if (Onayla(_m.Durum.Yayin, Dil.T("yayin"))) await _m.YayinAsync(null, null);
        }

        async void Harici_Click(object sender, RoutedEventArgs e)
        {
            if (Onayla(_m.Durum.Harici, Dil.T("harici"))) await _m.HariciAsync(null);
        }

        async void TamEkran_Click(object sender, RoutedEventArgs e)
        {
            await _m.TamEkranAsync(null);
        }

        void GirdiEkle_Click(object sender, RoutedEventArgs e)
        {
            new GirdiEkleWindow(_m, null) { Owner = this }.ShowDialog();
        }

        void PlayListAyar_Click(object sender, RoutedEventArgs e)
        {
            new PlayListWindow(_m) { Owner = this }.ShowDialog();
        }

        async void PlayList_Click(object sender, RoutedEventArgs e)
        {
            // Sends "stop" when a playlist is running and "start" otherwise, with -1 as the second
            // argument. The playlist window opens only when the call returns a non-null result.
            if (await _m.PlayListBaslatAsync(_m.Durum.PlayList ? "stop" : "start", -1) != null)
                new PlayListWindow(_m) { Owner = this }.ShowDialog();
        }

        void MultiCorderAyar_Click(object sender, RoutedEventArgs e)
        {
            new MultiCorderWindow(_m) { Owner = this }.ShowDialog();
        }

        // Hiçbir girdi MultiCorder'a atanmamışsa önce ayar penceresi açılıyor
        async void MultiCorder_Click(object sender, RoutedEventArgs e)
        {
            // When no input has its MultiCorder flag set, the settings window opens instead and
            // the toggle is skipped.
            if (!_m.Girdiler.Any(g => g.MultiCorder))
            {
                new MultiCorderWindow(_m) { Owner = this }.ShowDialog();
                return;
            }
            if (Onayla(_m.Durum.MultiCorder, Dil.T("multicorder"))) await _m.MultiCorderAsync(null);
        }

        void KayitAyar_Click(object sender, RoutedEventArgs e)
        {
            new KayitAyarWindow(_m) { Owner = this }.ShowDialog();
        }

        void YayinAyar_Click(object sender, RoutedEventArgs e)
        {
            new YayinAyarWindow(_m) { Owner = this }.ShowDialog();
        }

        void Ayarlar_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag picks the settings tab. Only "external" and "captions" pass
            // through; any other value, including a missing tag, opens "display".
            var sekme = (sender as Button)?.Tag as string;
            AyarlarAc(sekme == "external" || sekme == "captions" ? sekme : "display");
        }

        async void OtoAltyazi_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the call runs so it cannot be started twice. The
            // finally block re-enables it even if the call throws.
            BtnOtoAltyazi.IsEnabled = false;
            try { await _m.OtoAltyaziAsync(null); }
            finally { BtnOtoAltyazi.IsEnabled = true; }
        }

        async void Yeni_Click(object sender, RoutedEventArgs e)
        {
            // Stops here if the user cancels the unsaved-changes prompt.
            if (!DegisiklikleriSor()) return;
            await _m.TemizleAsync();
            // After clearing, the last preset name is emptied and the empty state is marked as
            // saved, so the new project does not count as changed. The window title is then
            // refreshed.
            _ayarlar.SonPreset = "";
            PresetAdi.Text = "";
            PresetYoneticisi.Kaydedildi(_m);
            BaslikYaz();
        }

        void FazBilgi_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to "F2" when the sender has no Tag.
            FazMesaji((sender as Button)?.Tag?.ToString() ?? "F2");
        }

        void FazMesaji(string faz)
        {
            DurumMesaj.Text = Dil.T("faz_gelecek", faz);
            DurumMesaj.Foreground = (System.Windows.Media.Brush)FindResource("Orange");
        }

        void DilSecim_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var secili = DilSecim.SelectedItem;
            if (secili == null) return;
            // Combo items are read through reflection. Each item must have a non-null string
            // property named Kod.
            var kod = (string)secili.GetType().GetProperty("Kod")!.GetValue(secili)!;
            // Choosing the language that is already active does nothing.
            if (kod == Dil.Kod) return;
            Dil.Uygula(kod);
            // Categories are redrawn and the theme reapplied so visible texts switch to the new
            // language before the choice is saved.
            KategorileriCiz(); TemelUygula(_model.Temel);
            _ayarlar.Dil = kod;
            _ayarlar.Kaydet();
        }

        // Kapanırken açık çıkışlar ve kaydedilmemiş değişiklikler soruluyor (yeniden başlatmada sorulmuyor),
        // sonra tüm kaynaklar bırakılıyor
        void Kapaniyor(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Once `_kapaniyor` is set, a second Closing event passes straight through without
            // prompts or a second disposal.
            if (_kapaniyor) return;
            // On a restart or update the prompts are skipped, because the state has already been
            // saved and the user has already confirmed.
            if (!_yenidenBasliyor)
            {
                var acik = new List<string>();
                if (_m.Durum.Kayit) acik.Add(Dil.T("kayit"));
                if (_m.Durum.Yayin) acik.Add(Dil.T("yayin"));
                if (_m.Durum.Harici) acik.Add(Dil.T("harici"));
                // Open outputs are listed in one message, for example "recording, streaming". Any
                // answer other than Yes cancels the close.
                if (acik.Count > 0 && KoyuMesaj.Goster(this, Dil.T("cikis_onayi", string.Join(", ", acik)), "cynoBex", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                if (!DegisiklikleriSor())
                {
                    e.Cancel = true;
                    return;
                }
            }
            // Setting this before releasing resources also makes LisansIzleAsync and
            // KonukKuyruguAsync leave their loops at their next check.
            _kapaniyor = true;
            if (_ayarlar.PencereKonumuHatirla) YerlesimiKaydet();
            try { _m.AyarlariKaydet(); } catch { }
            // Timers and subsystems are stopped one by one, and `_m` is disposed last, after every
            // other resource here.
            _ekranZamani.Stop();
            _ayarYaz?.Stop();
            _api?.Dispose();
            _tcpApi?.Dispose();
            _midiCikis.Dispose();
            Midi.Durdur();
            _aktivatorler?.Dispose();
            _m.TumBetikleriDurdur();
            _ornekKaydi?.Dispose();
            _pgm?.Dispose();
            _pvw?.Dispose();
            _src?.Dispose();
            _srcYuzey?.Dispose();
            _gpuBekci?.Stop();
            _m.Dispose();
        }

        // Metin kutusunda yazılırken kısayollar çalışmıyor; eşleşen kısayol varsa tuş yutuluyor
        async void KisayolTusu(object sender, KeyEventArgs e)
        {
            // Shortcuts are ignored while a text input has keyboard focus, so typing is not
            // captured.
            if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is TextBoxBase) return;
            // Alt'lı dokunumlar Key.System olarak geliyor; asıl tuş SystemKey'de
            var tus = e.Key == Key.System ? e.SystemKey : e.Key;
            // Builds a tag such as "Ctrl+Shift+F5" from the current modifiers and the key.
            var tag = KisayolAdi(Keyboard.Modifiers, tus);
            // Only keys that match a configured shortcut (case-insensitive) are marked handled.
            // Other keys keep their normal processing.
            if (!_ayarlar.Kisayollar.Any(k => k.Tus.Equals(tag, StringComparison.OrdinalIgnoreCase))) return;
            e.Handled = true;
            await _m.KisayolAsync(tag);
        }

        /// <summary>
        /// Modifiers are always written in the order Ctrl, Shift, Alt, whatever order they were
        /// pressed in, and the Windows key is ignored. The key part is the Key enum name, so digit
        /// 1 appears as "D1".
        /// </summary>
        public static string KisayolAdi(ModifierKeys m, Key k)
        {
            string on = "";
            if (m.HasFlag(ModifierKeys.Control)) on += "Ctrl+";
            if (m.HasFlag(ModifierKeys.Shift)) on += "Shift+";
            if (m.HasFlag(ModifierKeys.Alt)) on += "Alt+";
            return on + k;
        }

        static string YenidenBaslatYolu => System.IO.Path.Combine(Ayarlar.VeriKoku, "yeniden-baslat.json");

        // Program yeniden başlatılarak açıldıysa true
        public static bool YenidenBaslatildi =>
            Environment.GetCommandLineArgs().Any(a => a.Equals("--yeniden-baslat", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Uses the same open-output confirmation as closing. If the user declines, a
        /// restart-needed notice is shown and the app keeps running.
        /// </summary>
        async Task YenidenBaslatAsync()
        {
            var acik = new List<string>();
            if (_m.Durum.Kayit) acik.Add(Dil.T("kayit"));
            if (_m.Durum.Yayin) acik.Add(Dil.T("yayin"));
            if (_m.Durum.Harici) acik.Add(Dil.T("harici"));
            if (acik.Count > 0 && KoyuMesaj.Goster(this, Dil.T("cikis_onayi", string.Join(", ", acik)), "cynoBex", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                KoyuMesaj.Goster(this, Dil.T("yeniden_baslat"), "cynoBex");
                return;
            }
            try
            {
                // State is saved before the new process starts, so the new instance finds the
                // files waiting.
                DurumuKaydet();
                Gunluk.Yaz("Ayar değişti (yeniden başlatma gerekli): uygulama kapatılıp aynı durumla yeniden açılıyor");
                // The new process starts while this one is still open. If starting fails, the flag
                // is not set and the window stays open.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, "--yeniden-baslat") { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory });
            }
            catch (Exception ex)
            {
                Gunluk.Yaz("Yeniden başlatılamadı: " + ex);
                KoyuMesaj.Goster(this, Dil.T("yeniden_baslat"), "cynoBex");
                return;
            }
            // The flag is set only after a successful launch so Kapaniyor skips its prompts.
            // Task.Yield defers Close to a later dispatcher pass.
            _yenidenBasliyor = true;
            await Task.Yield();
            Close();
        }

        // Çalışma hâli (girdiler, oynatma konumları) bir proje dosyasına, onun yolu ve preset bilgisi de
        // yeniden başlatma dosyasına yazılıyor
        void DurumuKaydet()
        {
            // Starts from a normal preset snapshot, then overlays live playback data index by
            // index, up to the shorter of the two lists.
            var preset = PresetYoneticisi.Olustur(_m);
            for (int i = 0; i < _m.Girdiler.Count && i < preset.Girdiler.Count; i++)
            {
                var girdi = _m.Girdiler[i];
                if (!girdi.OynatilabilirVideo) continue;
                // The engine's live position is preferred, with the stored KonumMs used when the
                // engine returns null.
                preset.Girdiler[i].KonumMs = _m.MotorKonumuMs(girdi) ?? girdi.KonumMs;
                preset.Girdiler[i].Oynuyor = girdi.Oynuyor;
            }
            System.IO.Directory.CreateDirectory(Ayarlar.VeriKoku);
            var proje = System.IO.Path.Combine(Ayarlar.VeriKoku, "yeniden-baslat.ikramix");
            System.IO.File.WriteAllText(proje, System.Text.Json.JsonSerializer.Serialize(preset));
            // The info file records the project path, the last preset (empty if null), whether
            // there were unsaved changes, and whether auto captions were on.
            System.IO.File.WriteAllText(YenidenBaslatYolu, System.Text.Json.JsonSerializer.Serialize(
                new YenidenBaslatBilgisi(proje, _ayarlar.SonPreset ?? "", PresetYoneticisi.Degisti(_m), _m.Durum.OtoAltyazi)));
        }

        // Güncelleme varsa sorup indiriyor; indirilince durum kaydedilip yeni sürümle yeniden açılıyor.
        // Sessiz denetimde açık kayıt/yayın/harici çıkış varken kullanıcı rahatsız edilmiyor.
        public async Task<string> GuncellemeDenetleAsync(bool sessiz)
        {
            // A download already in progress returns the downloading message with 0 instead of
            // starting a second check.
            if (_guncellemeSuruyor) return Dil.T("gn_indiriliyor", 0);
            if (!Guncelleme.Kurulu) return Dil.T("gn_kurulu_degil");
            string? yeni;
            try
            {
                yeni = await Guncelleme.DenetleAsync();
            }
            catch (Exception ex)
            {
                Gunluk.Yaz("Güncelleme denetlenemedi: " + ex.Message);
                return Dil.T("gn_hata", ex.Message);
            }
            // A null result means no newer version exists.
            if (yeni == null) return Dil.T("gn_guncel", Guncelleme.SimdikiSurum);
            Gunluk.Yaz("Güncelleme var: " + Guncelleme.SimdikiSurum + " → " + yeni);
            // A silent check with recording, streaming or external output active only returns the
            // short notice, with no dialog.
            if (sessiz && (_m.Durum.Kayit || _m.Durum.Yayin || _m.Durum.Harici))
                return Dil.T("gn_var_kisa", yeni);

            // The active window owns the dialogs so they appear on top of any open dialog, with
            // this window as the fallback.
            var sahip = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? this;
            // Without update rights and with a known expiry date, an expiry notice is shown
            // instead of downloading. Silent checks show it once per version through
            // BildirilenSurum, while manual checks always show it.
            if (!CynoBex.Core.Lisans.GuncellemeHakkiVar && CynoBex.Core.Lisans.GuncellemeBitis is DateTime bitis)
            {
                if (!sessiz || _ayarlar.BildirilenSurum != yeni)
                {
                    _ayarlar.BildirilenSurum = yeni;
                    _ayarlar.Kaydet();
                    GuncellemeHakki.SureDoldu(sahip, yeni, bitis, CynoBex.Core.Lisans.Gecerli?.Sahip ?? "", CynoBex.Core.Lisans.KayitliAnahtar ?? "");
                }
                return Dil.T("gn_var_kisa", yeni);
            }

            var metin = Dil.T("gn_var", yeni, Guncelleme.SimdikiSurum);
            var notlar = Guncelleme.Notlar;
            if (!string.IsNullOrEmpty(notlar))
                metin += "\n\n" + (notlar.Length > 1500 ? notlar.Substring(0, 1500) + "…" : notlar);
            if (KoyuMesaj.Goster(sahip, metin, "cynoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return Dil.T("gn_var_kisa", yeni);

            // Set before downloading so overlapping calls return early at the top. Every failure
            // path resets it.
            _guncellemeSuruyor = true;
            try
            {
                // The window receives the downloader and a callback that saves state and asks the
                // update library to relaunch with --yeniden-baslat on exit. A false result means
                // no download happened.
                var indirildi = GuncellemePenceresi.Goster(sahip, yeni, Guncelleme.IndirAsync, () =>
                {
                    DurumuKaydet();
                    Guncelleme.CikistaUygula(new[] { "--yeniden-baslat" });
                    return Task.CompletedTask;
                });
                if (!indirildi)
                {
                    _guncellemeSuruyor = false;
                    return Dil.T("gn_var_kisa", yeni);
                }
            }
            catch (Exception ex)
            {
                _guncellemeSuruyor = false;
                Gunluk.Yaz("Güncelleme indirilemedi: " + ex);
                return Dil.T("gn_hata", ex.Message);
            }
            Gunluk.Yaz("Güncelleme " + yeni + " indirildi; program kapanıp yeni sürümle açılıyor");
            // On success, the restart flag makes Kapaniyor skip its prompts, and an empty string
            // is returned.
            _yenidenBasliyor = true;
            Close();
            return "";
        }

        // Kapanacak odalar varsa kuyruk iki dakikada bir işleniyor; hatalar döngüyü durdurmuyor.
        async Task KonukKuyruguAsync()
        {
            // The loop runs until closing starts. Because of the two-minute delay, it can take up
            // to that long to notice.
            while (!_kapaniyor)
            {
                // Errors from the queue are swallowed so one failure does not end the loop.
                try { if (_ayarlar.KapanacakOdalar.Count > 0) await _m.Odalar.KuyrukAsync(); } catch { }
                await Task.Delay(TimeSpan.FromMinutes(2));
            }
        }

        async Task LisansIzleAsync()
        {
            // The queue loop is started without awaiting, and runs alongside this license loop.
            _ = KonukKuyruguAsync();
            while (!_kapaniyor)
            {
                // The license is reloaded on every pass unless it has never been set up.
                if (CynoBex.Core.Lisans.Durum != Selvabex.Lisanslama.LisansDurumu.HenuzKurulmadi) CynoBex.Core.Lisans.Yukle();
                // Trial mode shows the remaining days in the status bar. Any other state clears
                // and hides that text.
                DurumLisans.Text = CynoBex.Core.Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.Deneme
                    ? Dil.T("ls_deneme", CynoBex.Core.Lisans.DenemeKalanGun) : "";
                DurumLisans.Visibility = CynoBex.Core.Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.Deneme ? Visibility.Visible : Visibility.Collapsed;
                if (CynoBex.Core.Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.Lisansli)
                {
                    // A licensed copy is refreshed. A non-null result names the server to show in
                    // a warning, unless the window is closing.
                    var kaldiranSunucu = await CynoBex.Core.Lisans.YenileAsync(false);
                    if (kaldiranSunucu != null && !_kapaniyor)
                        KoyuMesaj.Goster(this, Dil.T("ls_kaldirildi_uyari", kaldiranSunucu), "cynoBex", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // The loop repeats every six hours.
                await Task.Delay(TimeSpan.FromHours(6));
            }
        }

        // ---- Yeniden başlatma: her tekrardan sonra aynı durumla yeniden aç ----

        // Kapanırken yazılan proje dosyası, --yeniden-baslat ile açılan sürümde tekrar yükleniyor;
        // kapanırken oynayan videolar yeniden oynatılıyor.
        async Task YenidenBaslatSonrasiAsync()
        {
            // Without an info file this is a normal start and nothing is restored.
            if (!System.IO.File.Exists(YenidenBaslatYolu)) return;
            YenidenBaslatBilgisi? bilgi = null;
            // The info file is read and then deleted at once, so it is used at most once. A parse
            // failure leaves bilgi null.
            try { bilgi = System.Text.Json.JsonSerializer.Deserialize<YenidenBaslatBilgisi>(System.IO.File.ReadAllText(YenidenBaslatYolu)); } catch { }
            try { System.IO.File.Delete(YenidenBaslatYolu); } catch { }
            // Restoring needs valid info, a launch with --yeniden-baslat, and an existing project
            // file. In any other case a leftover project file is deleted.
            if (bilgi is null || !YenidenBaslatildi || !System.IO.File.Exists(bilgi.Proje))
            {
                if (bilgi is not null) { try { System.IO.File.Delete(bilgi.Proje); } catch { } }
                return;
            }
            try
            {
                // The file is parsed separately so the saved Oynuyor flags are available after
                // AcAsync has loaded the project into `_m`.
                var durum = System.Text.Json.JsonSerializer.Deserialize<PresetDosyasi>(System.IO.File.ReadAllText(bilgi.Proje));
                await PresetYoneticisi.AcAsync(_m, bilgi.Proje, false, null);
                if (durum != null)
                {
                    // Her kayıtlı öge, bir önceki eşleşmenin ardından gelen ilk uygun girdiyle eşleştiriliyor
                    int j = 0;
                    // Matching is by Tur and Kaynak, in order. For saved [A,B] and live [A,X,B], A
                    // matches index 0 (j=1), then B skips X and matches index 2. An unmatched
                    // saved entry leaves j unchanged.
                    foreach (var o in durum.Girdiler)
                    {
                        int i = j;
                        while (i < _m.Girdiler.Count && (_m.Girdiler[i].Tur != o.Tur || _m.Girdiler[i].Kaynak != o.Kaynak)) i++;
                        if (i >= _m.Girdiler.Count) continue;
                        j = i + 1;
                        if (o.Oynuyor == true && _m.Girdiler[i].OynatilabilirVideo) await _m.OynatAsync(_m.Girdiler[i]);
                    }
                }
            }
            catch (Exception ex) { Gunluk.Yaz("Yeniden başlatma sonrası durum geri kurulamadı: " + ex); }
            // The temporary project path is removed from the recent list, and the pre-restart last
            // preset name is restored.
            _ayarlar.SonPresetler.RemoveAll(x => x.Equals(bilgi.Proje, StringComparison.OrdinalIgnoreCase));
            _ayarlar.SonPreset = bilgi.SonPreset;
            _m.AyarlariKaydet();
            PresetAdi.Text = string.IsNullOrEmpty(bilgi.SonPreset) ? "" : System.IO.Path.GetFileNameWithoutExtension(bilgi.SonPreset);
            // Restores the unsaved-changes mark when there were unsaved changes before the
            // restart.
            if (bilgi.Degismisti) PresetYoneticisi.KaydedilmediIsaretle();
            try { System.IO.File.Delete(bilgi.Proje); } catch { }
            // Auto captions are turned back on when they were running before the restart.
            if (bilgi.OtoAltyazi) await _m.OtoAltyaziAsync(true);
            Gunluk.Yaz("Yeniden başlatma sonrası durum geri kuruldu");
        }

        void YerlesimiBagla()
        {
            StateChanged += async (_, _) =>
            {
                // Keeps the last non-minimized state so YerlesimiKaydet can save it when the
                // window closes while minimized.
                if (WindowState != WindowState.Minimized) _simgedenOnce = WindowState;
                // Tells `_m` whether previews are visible. Errors are ignored.
                try { await _m.OnizlemeTuketicileriAsync(WindowState != WindowState.Minimized); } catch { }
            };
        }

        /// <summary>
        /// A position counts as on screen when the point 100 px right and 50 px down from the
        /// top-left lies in some screen's working area. For example, (-80, 10) checks (20, 60).
        /// </summary>
        static bool EkrandaMi(double sol, double ust)
        {
            foreach (var ekran in System.Windows.Forms.Screen.AllScreens)
            {
                var r = ekran.WorkingArea;
                if (sol + 100 >= r.Left && sol + 100 <= r.Right && ust + 50 >= r.Top && ust + 50 <= r.Bottom) return true;
            }
            return false;
        }

        void YerlesimiKaydet()
        {
            // Live bounds are used in the Normal state; when maximized or minimized, RestoreBounds
            // is used.
            var sinir = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            // Empty bounds, or bounds of 200×150 or smaller, keep the previously saved values.
            if (!sinir.IsEmpty && sinir.Width > 200 && sinir.Height > 150)
            {
                _ayarlar.PencereSol = sinir.Left; _ayarlar.PencereUst = sinir.Top;
                _ayarlar.PencereGenislik = sinir.Width; _ayarlar.PencereYukseklik = sinir.Height;
            }
            // When minimized, the state from before minimizing decides whether the window reopens
            // maximized.
            var pencereDurumu = WindowState == WindowState.Minimized ? _simgedenOnce : WindowState;
            _ayarlar.PencereBuyuk = pencereDurumu == WindowState.Maximized;
        }
    }
}
