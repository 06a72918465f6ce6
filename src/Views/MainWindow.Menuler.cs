/*
 * Handles the main window's menu and status work around a shared mixer engine `_m`, the settings
 * `_ayarlar` and the view model `_model`. File paths are sorted into input types before they are
 * added to the mixer. Settings are applied to panel visibility, MIDI, audio devices and a warning
 * timer, and MIDI messages are turned into mixer actions. Status indicators are drawn from the
 * mixer state, and projects are opened, saved and packaged with prompts. Right-click menus are
 * wired up, and mouse input on the preview and program images is forwarded to browser inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

public partial class MainWindow : Window
{
	/// <summary>
	/// Sorts the path by checking the branches in order: an existing directory becomes Photos,
	/// .ppt/.pptx becomes PowerPoint, an image-filter extension other than .gif becomes Image, and
	/// a listed audio extension becomes Audio. Anything else becomes Video, including .gif and a
	/// path with no extension. Returns whatever the mixer returns, and records the path in
	/// GirdiEkleWindow only when the input was actually created.
	/// </summary>
	public async System.Threading.Tasks.Task<CynoBex.Core.Mixer.Girdi> DosyaGirdisiEkleAsync(string yol)
	{
		// The "*" prefix and lower-casing make the extension look like a filter token. For
		// example, "Clip.MP3" becomes "*.mp3", which can then be compared with the entries of
		// ResimFiltresi split on ';' and with the audio list.
		string uzanti = "*" + Path.GetExtension(yol).ToLowerInvariant();
		GirdiTuru turu;
		// The directory test comes first, so a folder whose name ends in ".mp4" is still added as
		// Photos.
		if (Directory.Exists(yol))
		{
			turu = GirdiTuru.Photos;
		}
		else if (uzanti == "*.pptx" || uzanti == "*.ppt")
		{
			turu = GirdiTuru.PowerPoint;
		}
		else if (MixerMotoru.ResimFiltresi.Split(';').Contains(uzanti) && uzanti != "*.gif")
		{
			// .gif is excluded here even when it is in the image filter, so a GIF drops through to
			// the Video branch.
			turu = GirdiTuru.Image;
		}
		else if (new string[11]
		{
			"*.mp3", "*.wav", "*.aac", "*.m4a", "*.flac", "*.ogg", "*.wma", "*.opus", "*.aif", "*.aiff",
			"*.ac3"
		}.Contains(uzanti))
		{
			turu = GirdiTuru.Audio;
		}
		else
		{
			turu = GirdiTuru.Video;
		}
		Girdi girdi = await _m.GirdiEkleAsync(turu, yol);
		if (girdi != null)
		{
			string tur;
			// Maps the input type to the lowercase tag that SonaEkle stores. Video and any type
			// not listed map to "video".
			switch (turu)
			{
			case GirdiTuru.Image:
				tur = "image";
				break;
			case GirdiTuru.Audio:
				tur = "audio";
				break;
			case GirdiTuru.PowerPoint:
				tur = "powerpoint";
				break;
			case GirdiTuru.Photos:
				tur = "photos";
				break;
			default:
				tur = "video";
				break;
			}
			GirdiEkleWindow.SonaEkle(tur, yol);
		}
		return girdi;
	}

	/// <summary>
	/// Can be called again after every settings change. Each call updates visibility, but the lane
	/// rebuild and the timer creation are guarded so repeated calls do not redo them.
	/// </summary>
	private void GecisGorunumuUygula()
	{
		static Visibility V(bool b)
		{
			if (!b)
			{
				return Visibility.Collapsed;
			}
			return Visibility.Visible;
		}
		BtnQuickPlay.Visibility = V(_ayarlar.GosterQuickPlay);
		BtnKes.Visibility = V(_ayarlar.GosterGecisler);
		GecisListesi.Visibility = V(_ayarlar.GosterGecisler);
		BtnFtb.Visibility = V(_ayarlar.GosterFtb);
		OverlaySutunu.Visibility = V(_ayarlar.GosterOverlay);
		Tbar.Visibility = V(_ayarlar.GosterTbar);
		UretimSaatleri.Visibility = V(_ayarlar.GosterSaat);
		// The last applied category-hide value is cached, so the mixer strips are rebuilt only
		// when that setting actually changed.
		if (_sonKategoriGizle != _ayarlar.MikserKategoriGizle)
		{
			_sonKategoriGizle = _ayarlar.MikserKategoriGizle;
			_model.SeritleriYenile();
		}
		MasterMetre.Visibility = V(_ayarlar.MasterMetreGoster);
		GecisMetre.Visibility = V(_ayarlar.MasterMetreGoster);
		_model.KartMetreGizli = !_ayarlar.GirdiMetreGoster;
		MidiYenile();
		// These device updates are started but not awaited, so this method returns before they
		// finish.
		_ = _m.BusAygitlariniUygulaAsync();
		_ = _m.SesCikisAygitlariUygulaAsync();
		GenelKisayollariKaydet();
		if (_m.SoloVar)
		{
			_ = _m.KulaklikYenileAsync(false);
		}
		// The warning timer is created only on the first call, so later calls do not stack extra
		// timers. Every 2 seconds, at background priority, a non-null warning replaces the status
		// text in the error colour and can also beep. A null result leaves the status text as it
		// is.
		if (_uyariDenetim == null)
		{
			_uyariDenetim = new DispatcherTimer(TimeSpan.FromSeconds(2.0), DispatcherPriority.Background, delegate
			{
				string uyari = _m.UyarilariDenetle();
				if (uyari != null)
				{
					DurumMesaj.Text = "⚠ " + uyari;
					DurumMesaj.Foreground = (Brush)FindResource("HataYazi");
					if (_ayarlar.UyariSesli)
					{
						SystemSounds.Exclamation.Play();
					}
				}
			}, base.Dispatcher);
			_uyariDenetim.Start();
		}
	}

	public void MikserYenile()
	{
		_model.SeritleriYenile();
	}

	/// <summary>
	/// The handlers are attached only once, guarded by `_midiBagli`. Attaching them on every call
	/// would make each message act several times. After that, each call only starts or stops the
	/// device and reapplies the MIDI output mapping.
	/// </summary>
	private void MidiYenile()
	{
		if (!_midiBagli)
		{
			Midi.Mesaj += delegate(string ad, int deger)
			{
				// Runs the handler on the window's dispatcher so it can read and change UI and
				// mixer state there.
				base.Dispatcher.BeginInvoke((Func<Task>)async delegate
				{
					bool ogrenmeModu = _midi.OgrenmeModu;
					// When routing is off or learn mode is on, the message is learned instead of
					// acted on. Outside learn mode, only names not already in Ornekler are
					// learned. In learn mode, every name is passed to Ogren again.
					if (!_midi.YonlendirmeEtkin || ogrenmeModu)
					{
						if (!_midi.Ornekler.Any((MixerMidi.Ornek o) => o.Ad == ad) || ogrenmeModu)
						{
							_midi.Ogren(ad);
						}
					}
					else
					{
						// SLC, CUT, PVW, FTB and AUT act on any value. Only the names after the 64
						// check below need a high value.
						switch (ad)
						{
						case "SLC":
							OnizlemeKaydir(_m.Durum.SliderHareketli ? 1 : 0);
							break;
						case "CUT":
							await _m.KesAsync();
							break;
						case "PVW":
							await _m.PvwGeciseBaslatAsync();
							break;
						case "FTB":
							await _m.FtbAsync();
							break;
						case "AUT":
							await _m.OtomatikGeciseBaslatAsync();
							break;
						default:
						{
							if (ad.StartsWith("SCN"))
							{
								PresetKaydet_Click(this, new RoutedEventArgs());
								break;
							}
							if (ad.StartsWith("G:"))
							{
								// "G:" messages use the value as an index that skips the first
								// entry of Girdiler. For example, a value of 0 selects
								// Girdiler[1], and an index past the end selects nothing.
								if (_m.Girdiler.Skip(1).ElementAtOrDefault(deger) is { } secilen) await _m.GirdiSecAsync(secilen);
								break;
							}
							// The remaining actions act as buttons. Values below 64 are ignored,
							// so a control that sends 0 on release and 127 on press triggers only
							// once.
							if (deger < 64)
							{
								break;
							}
							switch (ad)
							{
							case "REC":
								await _m.KayitAsync();
								break;
							case "STREAM":
								await _m.YayinAsync();
								break;
							case "RDMP":
								// RDMP toggles the playlist: it sends "stop" while a playlist is
								// running and "start" otherwise.
								if (_m.Durum.PlayList)
								{
									await _m.PlayListBaslatAsync("stop", -1);
								}
								else
								{
									await _m.PlayListBaslatAsync("start", -1);
								}
								break;
							default:
								if (ad.StartsWith("YT"))
								{
									// For "YT2", target 2 is started unless the mixer is already
									// streaming internally to target 2, and then the current
									// program input is selected again. The text after "YT" must
									// parse as an integer.
									if (!(_m.Durum.Yayin && !_m.Durum.Harici && _m.Durum.YayinAcik.Contains(int.Parse(ad.Substring(2)))))
									{
										YayinHedefiBaslat(int.Parse(ad.Substring(2)));
										await _m.GirdiSecAsync(_m.Durum.Program);
									}
								}
								else if (ad.StartsWith("AD:"))
								{
									// Passes only the single character that follows "AD:".
									BusMasterKopyasiDegistir(ad[3]);
								}
								else if (ad == "DCUT")
								{
									// DCUT cuts first, then moves to the next playlist item if a
									// playlist is running, or toggles the playlist otherwise.
									await _m.KesAsync();
									if (_m.Durum.PlayList)
									{
										await _m.PlayListBaslatAsync("next", -1);
									}
									else
									{
										await _m.PlayListToggleAsync();
									}
								}
								break;
							}
							break;
						}
						}
					}
				});
			};
			// The shortcut handler also receives every MIDI message, alongside the routing above.
			Midi.Mesaj += Kisayol;
			_midiBagli = true;
		}
		if (_ayarlar.MidiEtkin)
		{
			// When no device is set, an empty name is passed.
			Midi.Baslat(_ayarlar.MidiAygiti ?? "");
		}
		else
		{
			Midi.Durdur();
		}
		if (_aktivatorler != null)
		{
			_midiCikis.Uygula(_aktivatorler, _ayarlar.MidiCikisAygiti, _ayarlar.AktivatorEslemeleri);
		}
	}

	private void SaatYaz()
	{
		// Does nothing while the clock panel is hidden. Recording takes priority over streaming:
		// "REC 00:12:05" is shown even when the mixer is also on air.
		if (UretimSaatleri.Visibility == Visibility.Visible)
		{
			SaatYazi.Text = DateTime.Now.ToString("HH:mm:ss");
			CynoBex.Core.Mixer.MikserDurumu durum = _m.Durum;
			SaatKayit.Text = (durum.Kayit ? ("REC " + durum.KayitSuresi.ToString("hh\\:mm\\:ss")) : (durum.Yayin ? "ON AIR" : ""));
		}
	}

	/// <summary>
	/// Turns a compact format code into a readable one and returns any text that does not match
	/// unchanged (null becomes ""). For example, "1080p2997" becomes "1080p29.97", "720p2500"
	/// becomes "720p25" and "1080i2950" becomes "1080i29.5".
	/// </summary>
	public static string BicimAdi(string kod)
	{
		Match match = Regex.Match(kod ?? "", "^(\\d+)([pi])(\\d{2})(\\d{2})$");
		if (!match.Success)
		{
			return kod ?? "";
		}
		// A fraction of "00" is dropped completely. Otherwise, trailing zeros are trimmed, so "50"
		// becomes ".5" and "97" stays ".97".
		string kesir = ((match.Groups[4].Value == "00") ? "" : ("." + match.Groups[4].Value.TrimEnd('0')));
		string yukseklik = match.Groups[1].Value;
		string tarama = match.Groups[2].Value;
		// int.Parse drops a leading zero from the whole-rate digits, so "0500" renders as "5".
		return $"{yukseklik}{tarama}{int.Parse(match.Groups[3].Value)}{kesir}";
	}

	/// <summary>
	/// Rebuilds the list of indicator values on each call. The first word of each text is the cache
	/// key. On the first sighting, a hidden badge is created and appended, so badges keep that
	/// first-creation order. For example, streaming to targets {3,1} renders "● STREAM 1,3".
	/// </summary>
	private void GostergeleriYaz()
	{
		CynoBex.Core.Mixer.MikserDurumu durum = _m.Durum;
		foreach (var (metin, acik, renk) in new List<(string Metin, bool Acik, string Renk)>
		{
			("REC" + (durum.Kayit ? (" " + durum.KayitSuresi.ToString("hh\\:mm\\:ss")) : ""), durum.Kayit, "#E03A2E"),
			("STREAM" + ((durum.YayinAcik.Count > 0) ? (" " + string.Join(",", from x in durum.YayinAcik
				orderby x
				select x)) : ""), durum.Yayin, "#E03A2E"),
			("EXT", durum.Harici, "#E03A2E"),
			("SRT", _m.SrtAcik, "#2FA9D6"),
			("MC", durum.MultiCorder, "#E03A2E"),
			("SOLO", _m.Girdiler.Any((Girdi g) => g.Solo), "#E8C53A"),
			("FTB", durum.FadeToBlack, "#E03A2E")
		})
		{
			string anahtar = metin.Split(' ')[0];
			if (!_gostergeler.TryGetValue(anahtar, out var yazi))
			{
				yazi = new TextBlock
				{
					VerticalAlignment = VerticalAlignment.Center,
					FontWeight = FontWeights.Bold,
					FontSize = 13.0,
					Foreground = Brushes.White
				};
				// Tabular numerals keep the badge width steady while the recording time ticks.
				yazi.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
				AutomationProperties.SetAutomationId(yazi, "gosterge" + anahtar);
				Border yeniCerceve = new Border
				{
					CornerRadius = new CornerRadius(3.0),
					Padding = new Thickness(8.0, 0.0, 8.0, 0.0),
					Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
					Height = 24.0,
					Child = yazi,
					Visibility = Visibility.Collapsed
				};
				_gostergeler[anahtar] = yazi;
				DurumGostergeleri.Children.Add(yeniCerceve);
			}
			yazi.Text = (acik ? "● " : "") + metin;
			// Only the TextBlock is cached, so its badge is reached through Parent.
			if (yazi.Parent is Border cerceve)
			{
				cerceve.Visibility = (acik ? Visibility.Visible : Visibility.Collapsed);
				// A badge that is off is collapsed and also given the GostergeKapali background.
				cerceve.Background = (acik ? GostergeFircasi(renk) : GostergeKapali);
			}
			// The accessible name is the key plus "on" or "off" and leaves out the time and target
			// details.
			AutomationProperties.SetName(yazi, metin.Split(' ')[0] + (acik ? " on" : " off"));
		}
	}

	/// <summary>
	/// Caches one frozen brush for each colour string in a static dictionary, so the badges share
	/// brushes instead of creating new ones on each refresh.
	/// </summary>
	private static Brush GostergeFircasi(string renk)
	{
		if (!_gostergeFircalari.TryGetValue(renk, out var firca))
		{
			_gostergeFircalari[renk] = (firca = Dondur(new SolidColorBrush((Color)ColorConverter.ConvertFromString(renk))));
		}
		return firca;
	}

	private static Brush Dondur(Brush b)
	{
		// A frozen WPF brush cannot be modified and can be shared across threads.
		b.Freeze();
		return b;
	}

	public static string Surum
	{
		get
		{
			// Only Major.Minor.Build is shown; the Revision part is left out.
			Version version = Assembly.GetExecutingAssembly().GetName().Version;
			if (version == null)
			{
				return "";
			}
			return $"{version.Major}.{version.Minor}.{version.Build}";
		}
	}

	private void BaslikYaz()
	{
		string baslik = "cynoBex " + Surum;
		// Assigns the title only when it differs, so repeated calls cause no property-change work.
		if (base.Title != baslik)
		{
			base.Title = baslik;
		}
	}

	/// <summary>
	/// True only when a preset name is shown and a last-preset path is also stored.
	/// </summary>
	private bool ProjeAcik
	{
		get
		{
			if (PresetAdi.Text.Length > 0)
			{
				return !string.IsNullOrEmpty(_ayarlar.SonPreset);
			}
			return false;
		}
	}

	/// <summary>
	/// Returns true when the caller may go on, and false to abort. If nothing changed, or if
	/// CYNOBEX_SORMA is "1", it returns true without asking, and unsaved changes are not kept. No
	/// continues without saving, and Cancel aborts. Yes saves to the open project, or asks for a
	/// path; closing that picker aborts.
	/// </summary>
	private bool DegisiklikleriSor()
	{
		if (!PresetYoneticisi.Degisti(_m))
		{
			return true;
		}
		if (Environment.GetEnvironmentVariable("CYNOBEX_SORMA") == "1")
		{
			return true;
		}
		switch (KoyuMesaj.Goster(this, Dil.T("yeni_kaydet_sor"), "cynoBex", MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
		{
		case MessageBoxResult.Cancel:
			return false;
		case MessageBoxResult.No:
			return true;
		default:
		{
			string yol = (ProjeAcik ? _ayarlar.SonPreset : PresetSec(kaydet: true));
			if (yol == null)
			{
				return false;
			}
			PresetYoneticisi.Kaydet(_m, yol);
			PresetAdi.Text = Path.GetFileNameWithoutExtension(yol);
			return true;
		}
		}
	}

	private async Task PresetAcSorarakAsync(string yol, bool ekle = false)
	{
		// Merging (`ekle`) skips the unsaved-changes prompt, keeps the current preset name and
		// does not restart the project.
		if (ekle || DegisiklikleriSor())
		{
			string hata = await PresetYoneticisi.AcAsync(_m, yol, ekle, EksikDosyaBul);
			// When opening fails, only the error is shown, and the title and restart steps are
			// skipped.
			if (hata != null)
			{
				DurumMesaj.Text = "⚠ " + hata;
				return;
			}
			if (!ekle)
			{
				PresetAdi.Text = Path.GetFileNameWithoutExtension(yol);
			}
			// After a vMix preset import, the status shows how many inputs were imported and how
			// many warnings there were.
			if (VmixPresetIceAktarici.VmixMi(yol))
			{
				VmixPresetIceAktarici.Sonuc sonSonuc = VmixPresetIceAktarici.SonSonuc;
				if (sonSonuc != null)
				{
					DurumMesaj.Text = Dil.T("vmix_aktarildi", sonSonuc.Preset.Girdiler.Count, sonSonuc.Uyarilar.Count);
				}
			}
			BaslikYaz();
			if (!ekle)
			{
				await ProjeYenidenBaslatAsync();
			}
		}
	}

	/// <summary>
	/// Returns "" for Cancel and null for No or a closed file picker. Otherwise, it returns the
	/// file the user picked to replace the missing one.
	/// </summary>
	private string EksikDosyaBul(string eksik)
	{
		switch (KoyuMesaj.Goster(this, Dil.T("eksik_dosya", eksik), Dil.T("eksik_dosya_baslik"), MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation))
		{
		case MessageBoxResult.Cancel:
			return "";
		case MessageBoxResult.No:
			return null;
		default:
		{
			OpenFileDialog dosyaSecici = new OpenFileDialog
			{
				Title = Path.GetFileName(eksik),
				FileName = Path.GetFileName(eksik),
				Filter = Path.GetFileName(eksik) + "|" + Path.GetFileName(eksik) + "|*.*|*.*"
			};
			try
			{
				// Walks up to the nearest folder that still exists. For example, if
				// "D:\show\clips\a.mp4" is missing along with "clips", the picker opens in
				// "D:\show". Path errors are swallowed, and the picker then opens without a
				// starting folder.
				string klasor = Path.GetDirectoryName(eksik);
				while (!string.IsNullOrEmpty(klasor) && !Directory.Exists(klasor))
				{
					klasor = Path.GetDirectoryName(klasor);
				}
				if (!string.IsNullOrEmpty(klasor))
				{
					dosyaSecici.InitialDirectory = klasor;
				}
			}
			catch
			{
			}
			if (!dosyaSecici.ShowDialog(this).GetValueOrDefault())
			{
				return null;
			}
			return dosyaSecici.FileName;
		}
		}
	}

	private void PaketKaydetSorarak()
	{
		// Sizes are shown in MB, that is, bytes divided by 1024 × 1024. The confirmation lists at
		// most 25 files, so 30 files show 25 lines and then "… +5".
		List<(string Yol, long Boyut)> dosyalar = PresetYoneticisi.PaketDosyalari(_m);
		long toplamBoyut = dosyalar.Sum(((string Yol, long Boyut) x) => x.Boyut);
		string mesaj = Dil.T("paket_onay", dosyalar.Count, (toplamBoyut / 1048576.0).ToString("0.0")) + "\n\n" + string.Join("\n", dosyalar.Take(25).Select(((string Yol, long Boyut) x) => $"  {Path.GetFileName(x.Yol)}  ({x.Boyut / 1048576.0:0.0} MB)")) + ((dosyalar.Count > 25) ? $"\n  … +{dosyalar.Count - 25}" : "");
		if (KoyuMesaj.Goster(this, mesaj, Dil.T("paket_kaydet"), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
		{
			return;
		}
		Microsoft.Win32.OpenFolderDialog klasorSecici = new Microsoft.Win32.OpenFolderDialog
		{
			Title = Dil.T("paket_kaydet")
		};
		if (!klasorSecici.ShowDialog(this).GetValueOrDefault())
		{
			return;
		}
		try
		{
			// The free-space check stops the save when the drive has less room than the total
			// size. If the drive info cannot be read, the check is skipped and saving goes ahead.
			DriveInfo surucu = new DriveInfo(Path.GetPathRoot(klasorSecici.FolderName));
			if (surucu.AvailableFreeSpace < toplamBoyut)
			{
				KoyuMesaj.Goster(this, Dil.T("paket_yer_yok", (surucu.AvailableFreeSpace / 1048576.0).ToString("0")), Dil.T("paket_kaydet"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
		}
		catch
		{
		}
		string hata = PresetYoneticisi.PaketKaydet(_m, klasorSecici.FolderName);
		// A null result means success, and the target folder is then reported.
		DurumMesaj.Text = hata ?? Dil.T("paket_kaydedildi", klasorSecici.FolderName);
	}

	private void KayitBilgi_Click(object sender, MouseButtonEventArgs e)
	{
		// Uses the same window key as KayitBilgiDugme_Click, so both open the same recording-info
		// window.
		TekPencere.Goster("kayit-bilgi", () => new KayitBilgiWindow(_m)
		{
			Owner = this
		});
	}

	private void YayinDurumu_Ac()
	{
		TekPencere.Goster("yayin-durum", () => new YayinDurumWindow(_m)
		{
			Owner = this
		});
	}

	private void KayitBilgiDugme_Click(object sender, RoutedEventArgs e)
	{
		TekPencere.Goster("kayit-bilgi", () => new KayitBilgiWindow(_m)
		{
			Owner = this
		});
	}

	private void YayinBilgi_Click(object sender, RoutedEventArgs e)
	{
		YayinDurumu_Ac();
	}

	/// <summary>
	/// Accepts only a non-negative integer and caps it at 60000 ms; for example, "90000" becomes
	/// 60000. Blank, invalid or cancelled input leaves the duration unchanged and does not save.
	/// </summary>
	private void OzelSureSor(GecisDugmesi d)
	{
		string yanit = KoyuMesaj.Sor(this, Dil.T("sure_ms"), Dil.T("ozel_sure_etiket"), d.SureMs.ToString());
		if (yanit != null && int.TryParse(yanit.Trim(), out var sure) && sure >= 0)
		{
			d.SureMs = Math.Min(sure, 60000);
			_m.AyarlariKaydet();
		}
	}

	private void SagTikMenuleriniBagla()
	{
		// For preview and program, the click is marked handled only when there is an input and a
		// menu is shown. With no input, the click passes on.
		OnizlemeKonum.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs e)
		{
			Girdi onizleme = _m.Durum.Onizleme;
			if (onizleme != null)
			{
				IsaretMenusu(OnizlemeKonum, onizleme);
				e.Handled = true;
			}
		};
		ProgramKonum.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs e)
		{
			Girdi program = _m.Durum.Program;
			if (program != null)
			{
				IsaretMenusu(ProgramKonum, program);
				e.Handled = true;
			}
		};
		BtnGirdiEkle.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs e)
		{
			GirdiEkleOk_Click(BtnGirdiEkleOk, e);
			e.Handled = true;
		};
		BtnPresetAc.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs e)
		{
			PresetAcOk_Click(BtnPresetAcOk, e);
			e.Handled = true;
		};
		if (BtnAyarlar is Button ayar)
		{
			ayar.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs e)
			{
				AyarSekmeMenusu(ayar);
				e.Handled = true;
			};
		}
		// Uses the Preview event so the click on the category bar is caught before its child
		// elements see it.
		KategoriCubugu.PreviewMouseRightButtonUp += delegate(object _, MouseButtonEventArgs e)
		{
			KategoriAdlari();
			e.Handled = true;
		};
		BtnTamEkran.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs e)
		{
			TamEkranOk_Click(BtnTamEkranOk, e);
			e.Handled = true;
		};
		BtnPresetFarkli.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs e)
		{
			PresetFarkliOk_Click(BtnPresetFarkliOk, e);
			e.Handled = true;
		};
		foreach (Button dugme in new[] { BtnYayinAyar, BtnMultiCorderAyar, BtnPlayListAyar })
		{
			dugme.MouseRightButtonUp += delegate(object s, MouseButtonEventArgs e)
			{
				CikisMenusu((UIElement)s);
				e.Handled = true;
			};
		}
		// Finds the buttons next to BtnHarici that are tagged "external" and gives each one the
		// output menu.
		foreach (Button dugme in from x in LogicalTreeHelper.GetChildren(BtnHarici.Parent).OfType<Button>()
			where x.Tag as string == "external"
			select x)
		{
			dugme.MouseRightButtonUp += delegate(object s, MouseButtonEventArgs e)
			{
				CikisMenusu((UIElement)s);
				e.Handled = true;
			};
		}
		GirdiAra.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs e)
		{
			string arama = KoyuMesaj.Sor(this, Dil.T("girdi_ara"), Dil.T("girdi_ara"), GirdiAra.Text);
			if (arama != null)
			{
				GirdiAra.Text = arama;
			}
			e.Handled = true;
		};
		PvwGoruntu.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs e)
		{
			Girdi onizleme = _m.Durum.Onizleme;
			if (onizleme != null)
			{
				GirdiGoruntuMenusu(onizleme, PvwGoruntu);
				e.Handled = true;
			}
		};
		PgmGoruntu.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs e)
		{
			Girdi program = _m.Durum.Program;
			if (program != null)
			{
				GirdiGoruntuMenusu(program, PgmGoruntu);
				e.Handled = true;
			}
		};
		TarayiciEtkilesimiBagla(PvwGoruntu, () => _m.Durum.Onizleme);
		TarayiciEtkilesimiBagla(PgmGoruntu, () => _m.Durum.Program);
		// Lets the large preview window open this same image menu for its input.
		BuyukOnizlemeWindow.GirdiMenusu = GirdiGoruntuMenusu;
	}

	private static bool TarayiciFareVar(Girdi g)
	{
		if (g.Tur == GirdiTuru.Browser)
		{
			return g.TarayiciFare;
		}
		return false;
	}

	/// <summary>
	/// Forwards mouse input to the input only while it is a browser with mouse forwarding turned
	/// on. The deadline `son` is kept separately for each image. Moves are sent at most every 50
	/// ms, but every move is sent while the left button is down so drags stay smooth.
	/// </summary>
	private void TarayiciEtkilesimiBagla(Image goruntu, Func<Girdi> girdi)
	{
		DateTime son = DateTime.MinValue;
		goruntu.PreviewMouseMove += delegate(object s, MouseEventArgs e)
		{
			Girdi g = girdi();
			if (!TarayiciFareVar(g))
			{
				return;
			}
			bool siraGeldi = DateTime.Now >= son;
			bool gonder = siraGeldi || e.LeftButton == MouseButtonState.Pressed;
			e.Handled = true;
			if (!gonder)
			{
				return;
			}
			if (siraGeldi)
			{
				son = DateTime.Now + TimeSpan.FromMilliseconds(50.0);
			}
			System.Windows.Point nokta = goruntu.TransformToVisual((Visual)s).Transform(e.GetPosition((IInputElement)s));
			double genislik = goruntu.ActualWidth - 4.0;
			// Maps the pointer to 0–1 of the displayed image, treating 2 px at each edge as inset,
			// and then to page pixels of the input. Max(1, …) keeps a tiny or unmeasured image from
			// dividing by zero or a negative width.
			double yukseklik = goruntu.ActualHeight - 4.0;
			var (x, y) = _m.TarayiciPikseli(g, (nokta.X - 2.0) / Math.Max(1.0, genislik), (nokta.Y - 2.0) / Math.Max(1.0, yukseklik));
			// The last field is 16 while the left button is held and 0 otherwise.
			_ = _m.TarayiciOlayAsync(g, $"MOUSE MOVE {x} {y} 0 0 {(e.LeftButton == MouseButtonState.Pressed ? 16 : 0)}");
		};
		goruntu.PreviewMouseDown += delegate(object s, MouseButtonEventArgs e)
		{
			Girdi g = girdi();
			if (TarayiciFareVar(g))
			{
				e.Handled = true;
				((UIElement)s).Focus();
				System.Windows.Point konum = e.GetPosition((IInputElement)s);
				double genislik = goruntu.ActualWidth - 4.0;
				double yukseklik = goruntu.ActualHeight - 4.0;
				var (x, y) = _m.TarayiciPikseli(g, (konum.X - 2.0) / Math.Max(1.0, genislik), (konum.Y - 2.0) / Math.Max(1.0, yukseklik));
				((UIElement)s).CaptureMouse();
				// The click count is at least 1, and the position is scaled in the same way as for
				// moves.
				_ = _m.TarayiciOlayAsync(g, $"MOUSE DOWN {x} {y} {TarayiciDugmesi(e.ChangedButton)} {Math.Max(1, e.ClickCount)} 0");
			}
		};
		goruntu.PreviewMouseUp += delegate(object s, MouseButtonEventArgs e)
		{
			Girdi g = girdi();
			if (TarayiciFareVar(g))
			{
				e.Handled = true;
				((UIElement)s).ReleaseMouseCapture();
				// MOUSE UP is sent with 0 0 coordinates and a count of 1.
				_ = _m.TarayiciOlayAsync(g, $"MOUSE UP 0 0 {TarayiciDugmesi(e.ChangedButton)} 1 0");
			}
		};
		goruntu.PreviewMouseWheel += delegate(object _, MouseWheelEventArgs e)
		{
			Girdi g = girdi();
			if (TarayiciFareVar(g))
			{
				e.Handled = true;
				// The raw wheel delta is passed through without scaling.
				_ = _m.TarayiciOlayAsync(g, $"WHEEL 0 0 0 {e.Delta} 0");
			}
		};
	}

	private void CikisMenusu(UIElement hedef)
	{
		ContextMenu menu = Menu(hedef, PlacementMode.Top);
		for (int c = 2; c <= 4; c++)
		{
			// The loop variable is copied because a `for` variable is shared across iterations.
			// Without the copy, every item would open output 5.
			int secilen = c;
			menu.Items.Add(Oge($"Output {secilen}", delegate
			{
				new CikisAyarWindow(_m, secilen)
				{
					Owner = this
				}.ShowDialog();
			}));
		}
		menu.Items.Add(Oge("SRT", delegate
		{
			// The SRT item opens the same output window with index 1.
			new CikisAyarWindow(_m, 1)
			{
				Owner = this
			}.ShowDialog();
		}));
		menu.Items.Add(Oge("Outputs / NDI / OMT / SRT " + Dil.T("ayarlar"), delegate
		{
			AyarlarAc("outputs");
		}));
		menu.Items.Add(Oge(Dil.T("st_external"), delegate
		{
			AyarlarAc("external");
		}));
		menu.IsOpen = true;
	}

	/// <summary>
	/// Shows the menu only for a playable video input. A negative marker value means the marker is
	/// unset. Each reset item gets true as its last argument only when the marker or markers it
	/// clears are 0 or more.
	/// </summary>
	private void IsaretMenusu(UIElement hedef, Girdi g)
	{
		if (g.OynatilabilirVideo)
		{
			ContextMenu menu = Menu(hedef, PlacementMode.MousePoint);
			menu.Items.Add(Oge(Dil.T("isaret_giris"), async delegate
			{
				await _m.IsaretAsync(g, "in");
			}));
			menu.Items.Add(Oge(Dil.T("isaret_cikis"), async delegate
			{
				await _m.IsaretAsync(g, "out");
			}));
			menu.Items.Add(Oge(Dil.T("isaret_giris_sifirla"), async delegate
			{
				await _m.IsaretAsync(g, "resetin");
			}, false, g.IsaretGiris >= 0.0));
			menu.Items.Add(Oge(Dil.T("isaret_cikis_sifirla"), async delegate
			{
				await _m.IsaretAsync(g, "resetout");
			}, false, g.IsaretCikis >= 0.0));
			menu.Items.Add(Oge(Dil.T("isaret_sifirla"), async delegate
			{
				await _m.IsaretAsync(g, "reset");
			}, false, g.IsaretGiris >= 0.0 || g.IsaretCikis >= 0.0));
			menu.IsOpen = true;
		}
	}

	private void AyarSekmeMenusu(UIElement hedef)
	{
		ContextMenu menu = Menu(hedef, PlacementMode.Top);
		// Adds one item for each settings tab, and each item opens settings at its own key.
		foreach (var (anahtar, dilAnahtari) in AyarlarWindow.SekmeListesi)
		{
			menu.Items.Add(Oge(Dil.T(dilAnahtari), delegate
			{
				AyarlarAc(anahtar);
			}));
		}
		menu.IsOpen = true;
	}
}
