/*
 * Builds the text commands that switch sources on the mixer's channel 1 program and channel 2
 * preview layers. Previews load into 2-10. Cuts rewrite program layer 1-10 directly. Animated
 * transitions stage the incoming source on 1-11 and hand it over to 1-10 once the animation ends.
 * The lock _gecisKilidi keeps transitions in order: for animated ones, a delayed continuation
 * releases it, and the Fader path waits on it before staging 1-11. Overlays use layers
 * KatmanOverlayTaban + n with optional border layers 1-(11+n), audio goes to per-source layers
 * from 1000 up plus a master volume, and state changes end by refreshing per-source flags through
 * IsaretleriGuncelle.
 */
using System.Text.RegularExpressions;
using CynoBex.Core.Engine;

namespace CynoBex.Core.Mixer;

/// <summary>
/// Mikser motoru: Program/Preview seçimi, geçişler, Fader bar, FTB, overlay kanalları,
/// oynatma denetimi ve ses düzeyleri.
/// </summary>
public sealed partial class MixerMotoru : IDisposable
{
	// ------------------------------------------------------------------
	// Overlay ekleri (PiP kırpma, dönme, kenarlık)
	// ------------------------------------------------------------------

	/// <summary>Overlay katmanına kırpma/dönme uygular ve gerekiyorsa kenarlık katmanını çizer.</summary>
	private async Task OverlayEkleriAsync(OverlayKanali o, string L)
	{
		// The border for overlay slot n sits on layer 1-(11+n), so slot 1 uses 1-12. It is cleared
		// when the overlay is not a picture-in-picture, so no stale border stays on screen.
		var kenarKatmani = $"1-{11 + o.Numara}";
		if (!o.Pip)
		{
			await K($"CLEAR {kenarKatmani}");
			return;
		}
		// Crop and rotation apply to the overlay layer L itself. Rotations within 0.01 of zero are
		// not sent.
		if (o.KirpVar) await K($"MIXER {L} CROP {S(o.KirpX1)} {S(o.KirpY1)} {S(o.KirpX2)} {S(o.KirpY2)}");
		if (Math.Abs(o.Donme) > 0.01) await K($"MIXER {L} ROTATION {S(o.Donme)}");
		if (!o.Kenarlik || o.KenarKalinlik <= 0)
		{
			await K($"CLEAR {kenarKatmani}");
			return;
		}
		// A per-axis zoom of zero or less falls back to the shared PipZoom.
		var zoomX = o.PipZoomX > 0 ? o.PipZoomX : o.PipZoom;
		var zoomY = o.PipZoomY > 0 ? o.PipZoomY : o.PipZoom;
		// Thickness is in pixels and is turned into fractions of a 1920x1080 frame. For example, 4
		// px gives kx ≈ 0.00208 and ky ≈ 0.0037.
		var kx = o.KenarKalinlik / 1920.0;
		var ky = o.KenarKalinlik / 1080.0;
		// The border follows the cropped picture: crop edges are scaled by zoom and offset by the
		// PiP position. With PipX 0.5, KirpX1 0.1, KirpX2 0.9 and zoom 0.4, x = 0.54 and w = 0.32.
		var x = o.PipX + o.KirpX1 * zoomX;
		var y = o.PipY + o.KirpY1 * zoomY;
		var w = (o.KirpX2 - o.KirpX1) * zoomX;
		var h = (o.KirpY2 - o.KirpY1) * zoomY;
		// The colour is reduced to 8 hex digits: spaces and a leading # are dropped, and a 6-digit
		// value gets "FF" in front, so "#FF0000" becomes "FFFF0000". Anything else that is not 8
		// hex digits falls back to FFFFFFFF.
		var renk = (o.KenarRengi ?? "#FFFFFF").Trim().TrimStart('#');
		if (renk.Length == 6) renk = "FF" + renk;
		if (!Regex.IsMatch(renk, "^[0-9A-Fa-f]{8}$")) renk = "FFFFFFFF";
		// The border is a solid colour layer filled to the crop rectangle widened by one thickness
		// on each side, then given the same rotation as the overlay.
		await K($"PLAY {kenarKatmani} #{renk}");
		await K($"MIXER {kenarKatmani} FILL {S(x - kx)} {S(y - ky)} {S(w + 2 * kx)} {S(h + 2 * ky)}");
		if (Math.Abs(o.Donme) > 0.01) await K($"MIXER {kenarKatmani} ROTATION {S(o.Donme)}");
	}

	// ------------------------------------------------------------------
	// Animasyonlu geçiş
	// ------------------------------------------------------------------

	/// <summary>
	/// Yeni girdiyi katman 11'de canlandırıp Program'a getirir; sönüm bitince katman 10'a
	/// taşır, katman 11'i temizler ve geçiş kilidini bırakır.
	/// </summary>
	private async Task AnimasyonluGecisAsync(string efekt, int kare, int sureMs, Girdi yeni, Girdi eski)
	{
		// A is the program layer, and B is the staging layer where the incoming source is
		// animated.
		var A = "1-10";
		var B = "1-11";
		// Hesapla yields start and end states for the incoming layer and, in the fourth slot, an
		// optional end state for the outgoing one. A missing old source is measured as full
		// screen.
		var (bBas, bSon, _, aSon) = GecisAnimasyonu.Hesapla(efekt, yeni.Gorunum.Dikdortgen(), eski?.Gorunum.Dikdortgen() ?? TamEkran);
		// Each transition takes a new number. The delayed cleanup clears _animasyonVar only if no
		// later transition has started since, so overlapping transitions keep the flag set.
		var no = ++_gecisNo;
		_animasyonVar = true;
		// Formula effects are sent as IKRAGECIS commands. First, frame @0 sets the start look
		// before the route loads. Then deferred commands with the frame count go out for B and,
		// when the effect also moves the outgoing picture, for A. MIXER 1 COMMIT follows them.
		if (GecisAnimasyonu.Formullu(efekt))
		{
			var bR = yeni.Gorunum.Dikdortgen();
			var aR = eski?.Gorunum.Dikdortgen() ?? TamEkran;
			await DurumUygulaAsync(B, bSon, yeni, 0, false, "easeinoutsine");
			await K($"MIXER {B} IKRAGECIS {efekt} B @0 {DikdortgenMetni(bR)}");
			// The staging layer is muted before the source is routed in. The source's audible
			// level is set on its sound layer by GecisAsync instead.
			await K($"MIXER {B} VOLUME 0");
			await RouteYukleAsync(1, 11, yeni);
			await K($"MIXER {B} IKRAGECIS {efekt} B {kare} {DikdortgenMetni(bR)} DEFER");
			if (GecisAnimasyonu.GideniEtkiler(efekt)) await K($"MIXER {A} IKRAGECIS {efekt} A {kare} {DikdortgenMetni(aR)} DEFER");
			await K("MIXER 1 COMMIT");
		}
		else
		{
			// Keyframe path: B is placed at its start state, the source is routed in, then B and,
			// if Hesapla returned an outgoing state, A are animated linearly over kare frames
			// before the commit.
			await DurumUygulaAsync(B, bBas, yeni, 0, false, "easeinoutsine");
			await K($"MIXER {B} VOLUME 0");
			await RouteYukleAsync(1, 11, yeni);
			await DurumUygulaAsync(B, bSon, yeni, kare, true, "linear");
			if (aSon is { } aHedef) await DurumUygulaAsync(A, aHedef, eski, kare, true, "linear");
			await K("MIXER 1 COMMIT");
		}
		// The handover runs sureMs + 40 ms later on the captured synchronisation context, so this
		// must run where one exists. Unwrap makes the returned task cover the async lambda. The
		// caller does not wait for it.
		_ = Task.Delay(sureMs + 40).ContinueWith(async _ =>
		{
			try
			{
				// The new source is loaded in the background on A, played, given B's final state
				// and committed, so A shows what B showed. Only 80 ms later is B cleared and reset
				// to a full-screen state for the next transition.
				await K($"LOADBG {A} {Rota(yeni)}");
				await Task.Delay(60);
				await K($"PLAY {A}");
				await DurumUygulaAsync(A, bSon, yeni, 0, true, "easeinoutsine");
				await K("MIXER 1 COMMIT");
				await Task.Delay(80);
				await K($"CLEAR {B}");
				await DurumUygulaAsync(B, new KatmanDurumu(TamEkran, TamEkran, 1, 0), null, 0, false, "easeinoutsine");
			}
			finally
			{
				// The finally releases the lock taken in GecisAsync even when a handover command
				// throws. Without this, every later transition would wait forever.
				if (no == _gecisNo) _animasyonVar = false;
				_gecisKilidi.Release();
			}
		}, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
	}

	// ------------------------------------------------------------------
	// Önizleme
	// ------------------------------------------------------------------

	/// <summary>Bir girdiyi önizleme olarak seçer (henüz yayında görünmez).</summary>
	public async Task OnizlemeyeAlAsync(Girdi g)
	{
		// A null source is ignored. A source with automatic audio that is not on program is muted
		// as it enters preview, so only program audio is heard.
		if (g == null) return;
		Durum.Onizleme = g;
		if (g.SesVar && g.OtomatikSes && g.SesAcik && g != Durum.Program)
		{
			g.SesAcik = false;
			await SesleriUygulaAsync(g);
		}
		// On preview layer 2-10 the layout is applied before the route is loaded.
		await KatmanGorunumuAsync("2-10", g);
		await RouteYukleAsync(2, 10, g);
		IsaretleriGuncelle();
		Tetikle(g, "OnPreviewIn");
		// PTZ kamerayı kayıtlı preset'e götür.
		if (g.PtzPreset >= 0) PtzSanalaGitAsync(g);
	}

	/// <summary>Önizleme seçimini girdiler boyunca döndürür.</summary>
	public Task OnizlemeSonrakiAsync(int yon)
	{
		// The index wraps in both directions. With 5 inputs, preview at 0 and yon -1: i = -1, then
		// ((-1 % 5) + 5) % 5 = 4. With no preview the walk starts at 0 whatever yon is.
		if (Girdiler.Count == 0) return Task.CompletedTask;
		var i = Durum.Onizleme == null ? 0 : Girdiler.IndexOf(Durum.Onizleme) + yon;
		i = ((i % Girdiler.Count) + Girdiler.Count) % Girdiler.Count;
		return OnizlemeyeAlAsync(Girdiler[i]);
	}

	// ------------------------------------------------------------------
	// Geçişler
	// ------------------------------------------------------------------

	/// <summary>
	/// Önizleme ile Program'ı geçirir. Önizlemedeki video başa sarılıp (OtomatikBasaSar),
	/// otomatik oynatılır (OtomatikOynat).
	/// </summary>
	public async Task GecisAsync(string efekt, int sureMs, Girdi girdi = null, bool onizlemeyiDegistir = true, bool tetikle = true)
	{
		// "StingerN" efektleri (geçiş düğmesi, Quick Play, PlayList) ilgili stinger'ı oynatır.
		if (efekt.StartsWith("Stinger", StringComparison.OrdinalIgnoreCase) && int.TryParse(efekt.AsSpan(7), out var stingerNo)) { await StingerAsync(stingerNo, girdi); return; }
		// An explicit source wins over the preview. If neither is set, nothing happens and the
		// lock is never taken.
		var yeni = girdi ?? Durum.Onizleme;
		if (yeni == null) return;
		// Sıra kilidi: animasyonlu geçişte kilidi sönüm bitince geri veren süreç devralır.
		await _gecisKilidi.WaitAsync();
		// True once the lock has passed to the animation's continuation. The finally then leaves
		// the release to that continuation.
		var kilitAnimasyonda = false;
		try
		{
		var eski = Durum.Program;
		// A half-done Fader move is undone first, so staging layer 1-11 is free.
		if (_tbarGecisVar) await TbarIptalAsync();
		// Cut means zero frames. Any other effect converts sureMs to frames through Kare.
		var kare = efekt.Equals("Cut", StringComparison.OrdinalIgnoreCase) ? 0 : Kare(sureMs);
		if (yeni.OynatilabilirVideo)
		{
			// The incoming video is rewound if set to, and started only if it is stopped or has
			// ended.
			if (yeni.OtomatikBasaSar) await K($"CALL {SrcL(yeni)} SEEK 0");
			if (yeni.OtomatikOynat && (!yeni.Oynuyor || yeni.Bitti)) await OynatAsync(yeni);
		}
		Durum.Program = yeni;
		// A cut records a duration of 0 even if sureMs was nonzero.
		Durum.SonGecisSureMs = kare == 0 ? 0 : sureMs;
		// Ses geçiş süresince kareye bağlı olarak açılır/kapanır.
		var yeniAc = yeni.SesVar && yeni.OtomatikSes && !yeni.SesAcik;
		var eskiKapa = eski != null && eski != yeni && eski.SesVar && eski.OtomatikSes && eski.SesAcik;
		// Audio ramps over the same frame count as the picture. The new source's amplitude is
		// forced, because its SesAcik is still false here and is only set further down.
		if (yeniAc) await K($"MIXER 1-{SesKatmani(yeni)} VOLUME {S(Genlik(yeni, true))} {kare}");
		if (eskiKapa) await K($"MIXER 1-{SesKatmani(eski)} VOLUME 0 {kare}");
		// Cut path: the program layer is rewritten in place with no staging layer.
		if (kare == 0)
		{
			await KatmanGorunumuAsync("1-10", yeni);
			await RouteYukleAsync(1, 10, yeni);
		}
		else
		{
			// From here on the lock belongs to AnimasyonluGecisAsync's continuation, and the
			// finally block below must not release it unless the animation fails before its
			// continuation is scheduled. A cut (kare == 0) releases it immediately.
			kilitAnimasyonda = true;
			// If AnimasyonluGecisAsync throws before scheduling its continuation, ownership
			// returns here so the finally releases the lock.
			try { await AnimasyonluGecisAsync(efekt, kare, sureMs, yeni, eski); }
			catch { kilitAnimasyonda = false; throw; }
		}
		// The old program moves to preview, except from DogrudanKesAsync, which passes false.
		if (onizlemeyiDegistir && eski != null && eski != yeni)
		{
			Durum.Onizleme = eski;
			await KatmanGorunumuAsync("2-10", eski);
			await RouteYukleAsync(2, 10, eski);
		}
		IsaretleriGuncelle();
		// Triggers fire only when program really changed. The outgoing one may be for a null old
		// source.
		if (tetikle && eski != yeni) { Tetikle(yeni, "OnTransitionIn"); Tetikle(eski, "OnTransitionOut"); }
		// Flags are updated after the ramp commands. SesleriUygulaAsync is reapplied immediately
		// for a cut, or after sureMs for a transition, so stored levels match the ramped ones. It
		// is not awaited.
		if (yeniAc || eskiKapa)
		{
			if (yeniAc) yeni.SesAcik = true;
			if (eskiKapa) eski.SesAcik = false;
			if (kare == 0) SesleriUygulaAsync();
			else _ = Task.Delay(sureMs).ContinueWith(_ => SesleriUygulaAsync(), TaskScheduler.FromCurrentSynchronizationContext());
		}
		// Eski video geçiş bitince duraklatılır.
		if (eski != null && eski != yeni && eski.OynatilabilirVideo && eski.OtomatikDuraklat)
			_ = Task.Delay(kare == 0 ? 0 : sureMs + 40).ContinueWith(_ => DuraklatAsync(eski), TaskScheduler.FromCurrentSynchronizationContext());
		}
		finally
		{
			// Releases for cuts, for early returns inside the try, and for failures before the
			// animation owns the lock.
			if (!kilitAnimasyonda) _gecisKilidi.Release();
		}
	}

	/// <summary>Cut — bekletmeden anında geçer.</summary>
	public Task KesAsync(Girdi girdi = null) => GecisAsync("Cut", 0, girdi);

	/// <summary>
	/// Önizlemeyi değiştirmeden geçiş: yeni girdi doğrudan Program'a gider
	/// (onizlemeyiDegistir=false).
	/// </summary>
	public Task DogrudanKesAsync(Girdi g) =>
		GecisAsync("Cut", 0, g, onizlemeyiDegistir: false);

	/// <summary>Girdiyi önizlemeye alıp Quick Play efektiyle Program'a geçirir.</summary>
	public async Task QuickPlayAsync(Girdi g)
	{
		// The given source moves to preview first unless it is already there. A null source runs
		// Quick Play on the current preview.
		if (g != null && g != Durum.Onizleme) await OnizlemeyeAlAsync(g);
		await GecisAsync(Ayarlar.QuickPlayEfekt, Ayarlar.QuickPlaySureMs);
	}

	/// <summary>Kayıtlı geçiş düğmesini çalıştırır.</summary>
	public Task GecisDugmesiAsync(int n)
	{
		// An unknown button number does nothing.
		var d = Gecisler.FirstOrDefault(x => x.Numara == n);
		if (d == null) return Task.CompletedTask;
		return GecisAsync(d.Efekt, d.SureMs);
	}

	/// <summary>Fader barı: başlangıç değerinden uzaklaştıkça önizleme Program üzerinde belirir; sona varınca geçiş tamamlanır.</summary>
	public async Task FaderAsync(int deger)
	{
		// t is the distance from _tbarBaslangic as a fraction of 255. From 0, a value of 128 gives
		// t ≈ 0.502, and 255 gives 1.
		deger = Math.Clamp(deger, 0, 255);
		Durum.Fader = deger;
		var yeni = Durum.Onizleme;
		if (yeni == null) return;
		var t = Math.Abs(deger - _tbarBaslangic) / 255.0;
		var B = "1-11";
		// On the first movement, the code waits for any running transition by taking and at once
		// releasing the lock. It then stages the preview on 1-11 at opacity 0, muted.
		if (!_tbarGecisVar)
		{
			if (t <= 0) return;
			// Süren bir geçişin bitmesini bekle.
			await _gecisKilidi.WaitAsync();
			_gecisKilidi.Release();
			_tbarGecisVar = true;
			if (yeni.OynatilabilirVideo && yeni.OtomatikOynat && (!yeni.Oynuyor || yeni.Bitti)) await OynatAsync(yeni);
			await DurumUygulaAsync(B, new KatmanDurumu(yeni.Gorunum.Dikdortgen(), TamEkran, 0, 0), yeni, 0, false, "easeinoutsine");
			await K($"MIXER {B} VOLUME 0");
			await RouteYukleAsync(1, 11, yeni);
		}
		// Opacity scales with t and the source's alpha. For example, t 0.5 and Alfa 255 give 0.5.
		await K($"MIXER {B} OPACITY {S(t * yeni.Gorunum.Alfa / 255.0)}");
		var a = Durum.Program;
		// Audio crossfade: the program's level is multiplied by 1 − t, and the preview's forced
		// level by t.
		if (a != null && a != yeni && a.SesVar && a.OtomatikSes && a.SesAcik) await K($"MIXER 1-{SesKatmani(a)} VOLUME {S(Genlik(a) * (1 - t))}");
		if (yeni.SesVar && yeni.OtomatikSes && !yeni.SesAcik) await K($"MIXER 1-{SesKatmani(yeni)} VOLUME {S(Genlik(yeni, true) * t)}");
		// Bar state is reset before GecisAsync runs, so the cut inside sees no Fader move and does
		// not cancel it. The cut writes 1-10, and 1-11 is cleared 80 ms later.
		if (t >= 1)
		{
			_tbarBaslangic = 0; Durum.Fader = 0; _tbarGecisVar = false;
			// Tamamlanan Fader hareketi gerçek bir Program geçişidir.
			await GecisAsync("Cut", 0, yeni, true, Ayarlar.TbarTetikleyici);
			await Task.Delay(80);
			await K($"CLEAR {B}");
			await DurumUygulaAsync(B, new KatmanDurumu(TamEkran, TamEkran, 1, 0), null, 0, false, "easeinoutsine");
		}
		else if (t <= 0) await TbarIptalAsync();
	}

	/// <summary>Yarım kalan Fader geçişini geri alır.</summary>
	private async Task TbarIptalAsync()
	{
		// Undoes a partial Fader move: clears the staging layer, restores its opacity and
		// reapplies every source's volume to drop the crossfade levels.
		_tbarGecisVar = false;
		await K("CLEAR 1-11");
		await K("MIXER 1-11 OPACITY 1");
		await SesleriUygulaAsync(null);
	}

	// ------------------------------------------------------------------
	// FTB, Overlay — program'ın üzerindeki katmanlar
	// ------------------------------------------------------------------

	/// <summary>Fade to Black — süre Ayarlar.FtbSureMs; <c>ac</c> verilmezse durum tersine çevrilir.</summary>
	public async Task FtbAsync(bool? ac = null)
	{
		// Asking for the current state is a no-op.
		var acik = ac ?? !Durum.FadeToBlack;
		if (acik == Durum.FadeToBlack) return;
		Durum.FadeToBlack = acik;
		var kare = Kare(Ayarlar.FtbSureMs);
		var L = $"1-{KatmanFtb}";
		// Cancels a pending clear from an earlier fade-up, so it cannot remove the black layer
		// that is now fading in.
		_ftbIptal?.Cancel();
		if (acik)
		{
			await K(($"PLAY {L} #FF000000 {MotorGecisi("Fade", kare)}".TrimEnd()));
			// Master is faded to 0 only if FtbSesDahil is set. MasterGenligi also returns 0 in
			// that case, so later master updates stay silent during black.
			if (Ayarlar.FtbSesDahil)
        {
			// Ses de FTB süresince kısılır.
                await K($"MIXER 1 MASTERVOLUME 0 {kare}");
        }
		}
		else
		{
			// On fade-up the black layer goes transparent while master returns over the same
			// frames. The layer is cleared FtbSureMs + 100 ms later unless cancelled or black was
			// switched on again.
			await K(($"PLAY {L} #00000000 {MotorGecisi("Fade", kare)}".TrimEnd()));
			await MasterUygulaAsync(kare);
			var iptal = _ftbIptal = new CancellationTokenSource();
			_ = Task.Delay(Ayarlar.FtbSureMs + 100, iptal.Token)
				.ContinueWith(async t => { if (!t.IsCanceled && !Durum.FadeToBlack) await K($"CLEAR {L}"); },
					TaskScheduler.FromCurrentSynchronizationContext());
		}
	}

	/// <summary>
	/// Overlay tetikleme — toggle, in, out, off, last, zoom ve preview işlemleri.
	/// </summary>
	/// <param name="n">Overlay yuvası.</param>
	/// <param name="g">Hedef girdi; <c>null</c> verilirse Preview kullanılır.</param>
	/// <param name="islem">Yapılacak işlem.</param>
	public async Task OverlayAsync(int n, Girdi g, string islem)
	{
		// An unknown slot is ignored, and IsaretleriGuncelle is not called.
		var o = Overlayler.FirstOrDefault(x => x.Numara == n);
		if (o == null) return;
		switch (islem)
		{
			// Toggle closes the slot if it already shows this source. Otherwise it opens it with
			// the source, replacing whatever was there.
			case "toggle":
				g ??= Durum.Onizleme; if (g == null) return;
				if (o.Girdi == g) await OverlayKapatAsync(n, false);
				else await OverlayAcAsync(o, g);
				break;
			// "in" does nothing when the slot already shows the source.
			case "in":
				g ??= Durum.Onizleme; if (g == null || o.Girdi == g) break;
				await OverlayAcAsync(o, g);
				break;
			// "out" fades the overlay away. The overlay preview on channel 2 is also cleared.
			case "out":
				await OverlayKapatAsync(n, false);
				if (o.OnizlemeGirdi != null) { await K($"CLEAR 2-{KatmanOverlayTaban + n}"); o.OnizlemeGirdi = null; }
				break;
			// "off" cuts the overlay without fading and also clears its preview.
			case "off":
				await OverlayKapatAsync(n, kes: true);
				if (o.OnizlemeGirdi != null) { await K($"CLEAR 2-{KatmanOverlayTaban + n}"); o.OnizlemeGirdi = null; }
				break;
			case "last":
				// Açıksa kapatır, kapalıysa son girdiyi yeniden açar.
				if (o.Girdi != null) await OverlayKapatAsync(n, false);
				else if (o.SonGirdi != null) await OverlayAcAsync(o, o.SonGirdi);
				break;
			// Zoom only acts while a source is showing, and it flips between full screen and the
			// overlay's own fill.
			case "zoom":
				var zg = o.Girdi;
				if (zg == null) return;
				o.Zoomlu = !o.Zoomlu;
				var zoomKatmani = $"1-{KatmanOverlayTaban + n}";
				// Tam ekrana büyürken kenarlık katmanı kaldırılır.
				if (o.Zoomlu) await K($"CLEAR 1-{11 + n}");
				// The zoom animation lasts at least 300 ms, even if the overlay's effect time is
				// shorter.
				var zhedef = o.Zoomlu ? TamEkran : OverlayDolgu(o, zg);
				await DurumUygulaAsync(zoomKatmani, new KatmanDurumu(zhedef, TamEkran, o.Alfa / 255, 0), zg, Kare(Math.Max(o.EfektSureMs, 300)), false, "easeinoutsine");
				// Crop, rotation and border are reapplied only when shrinking back to PiP.
				if (!o.Zoomlu)
				{
					await OverlayEkleriAsync(o, zoomKatmani);
				}
				break;
			case "preview":
				// Overlay, Preview çıkışında kendi alanında gösterilir ya da kaldırılır.
				g ??= Durum.Onizleme; if (g == null) return;
				// Preview toggle on 2-(KatmanOverlayTaban + n): the same source clears it, and
				// another source replaces it.
				var onizlemeKatmani = $"2-{KatmanOverlayTaban + n}";
				if (o.OnizlemeGirdi == g) { await K($"CLEAR {onizlemeKatmani}"); o.OnizlemeGirdi = null; }
				else
				{
					o.OnizlemeGirdi = g;
					await KatmanGorunumuAsync(onizlemeKatmani, g, OverlayDolgu(o, g));
					await RouteYukleAsync(2, KatmanOverlayTaban + n, g);
				}
				break;
		}
		IsaretleriGuncelle();
	}
	/// <summary>
	/// Starts the video if needed, records the source as current and last, and resets zoom. Start
	/// and end states come from Hesapla with full screen as the outgoing frame. The end opacity is
	/// scaled by o.Alfa out of 255.
	/// </summary>
	private async Task OverlayAcAsync(OverlayKanali o, Girdi g)
    {
		int katman = KatmanOverlayTaban + o.Numara;
			var L = $"1-{katman}";
			if (g.OynatilabilirVideo && g.OtomatikOynat && (!g.Oynuyor || g.Bitti))
				await OynatAsync(g);
			o.Girdi = g; o.SonGirdi = g; o.Zoomlu = false;
			Tetikle(g, "OnOverlayIn");
			var kare = Kare(o.EfektSureMs);
			var (bas, son, _, _) = GecisAnimasyonu.Hesapla(o.Efekt, OverlayDolgu(o, g), TamEkran);
			son = son with { Opaklik = son.Opaklik * o.Alfa / 255 };
			// With an effect, the layer sits at its start state before the route loads, then
			// animates to its end. Without one, it goes straight to the end state.
			await DurumUygulaAsync(L, kare > 0 ? bas : son, g, 0, false, "easeinoutsine");
			await K($"MIXER {L} VOLUME 0");
			await RouteYukleAsync(1, katman, g);
			if (kare > 0) await DurumUygulaAsync(L, son, g, kare, false, o.Efekt is "Fade" or "Merge" ? "linear" : "easeinoutsine");
			await OverlayEkleriAsync(o, L);
			// Auto-off after SureMs. It acts only if the same source is still on the slot, so a
			// timer left from a replaced source does nothing.
			if (o.SureMs > 0) { _ = Task.Delay(o.SureMs).ContinueWith(async _ => { if (o.Girdi == g) await OverlayKapatAsync(o.Numara, false); }, TaskScheduler.FromCurrentSynchronizationContext()); }
    }
	/// <param name="kes"><c>true</c> — sönümsüz, ANINDA kapatır (Off).</param>
	public async Task OverlayKapatAsync(int n, bool kes)
	{
		// Girdi is cleared first, so delayed callbacks and the check further down already see this
		// slot as closed.
		var o = Overlayler.FirstOrDefault(x => x.Numara == n); if (o?.Girdi == null) return;
			var g = o.Girdi; o.Girdi = null;
		Tetikle(g, "OnOverlayOut");
    	var L = $"1-{KatmanOverlayTaban + n}";
		var kare = kes ? 0 : Kare(o.EfektSureMs);
		// The border layer is cleared at once, even when the overlay itself fades out.
		await K($"CLEAR 1-{11 + n}");
		if (kare == 0) await K($"CLEAR {L}");
		else
		{
			// The overlay animates back to the effect's start state. The layer is cleared
			// EfektSureMs + 80 ms later only if the slot was not reopened meanwhile.
			var d = GecisAnimasyonu.Hesapla(o.Efekt, OverlayDolgu(o, g), TamEkran).BasS;
			await DurumUygulaAsync(L, d, g, kare, false, o.Efekt is "Fade" or "Merge" ? "linear" : "easeinoutsine");
			_ = Task.Delay(o.EfektSureMs + 80).ContinueWith(async _ => { if (o.Girdi == null) await K($"CLEAR {L}"); }, TaskScheduler.FromCurrentSynchronizationContext());
        }
		// Pauses only a source that is neither on program nor showing in another overlay slot.
		if (g.OynatilabilirVideo && g.OtomatikDuraklat && Durum.Program != g && !Overlayler.Any(x => x.Girdi == g))
			_ = Task.Delay(kare == 0 ? 0 : o.EfektSureMs + 40).ContinueWith(async _ => await DuraklatAsync(g), TaskScheduler.FromCurrentSynchronizationContext());
		IsaretleriGuncelle();
}
	/// <summary>Açık bütün overlayleri ve overlay önizlemelerini kapatır.</summary>
	public async Task TumOverlaylariKapatAsync()
	{
		// A snapshot is taken, because closing changes each overlay's state during the loop.
		foreach (var o in Overlayler.Where(x => x.Acik).ToList()) await OverlayKapatAsync(o.Numara, true);
		foreach (var o in Overlayler.Where(x => x.OnizlemeGirdi != null))
		{ await K($"CLEAR 2-{KatmanOverlayTaban + o.Numara}"); o.OnizlemeGirdi = null; }
		IsaretleriGuncelle();
    }
	/// <summary>
	/// Recomputes program, preview and overlay flags for every source. OverlayEtiketi lists slot
	/// numbers, for example "1,3", and Durum.Bildir runs after all sources are updated.
	/// </summary>
	private void IsaretleriGuncelle()
	{
		foreach (var g in Girdiler)
		{
			g.Programda = Durum.Program == g;
			g.Onizlemede = Durum.Onizleme == g;
			g.OverlayEtiketi = string.Join(",", Overlayler.Where(o => o.Girdi == g).Select(o => o.Numara));
		}
		Durum.Bildir();
	}

	// ------------------------------------------------------------------
	// Oynatma denetimi
	// ------------------------------------------------------------------

	/// <summary>Videoyu oynatır; bitmişse önce başa sarar.</summary>
	public async Task OynatAsync(Girdi g)
	{
		// Browser sources go through TarayiciVideoAsync, and photo sources only set flags. Others
		// are rewound if ended, and Oynuyor is set only when KB returns true.
		if (g.Tur == GirdiTuru.Browser) { await TarayiciVideoAsync(g, true); return; }
		if (!g.OynatilabilirVideo) return;
		if (g.Tur == GirdiTuru.Photos)
		{
			g.Oynuyor = true; g.ResimDegisti = DateTime.Now;
			return;
		}
		if (g.Bitti) { await K($"CALL {SrcL(g)} SEEK 0"); g.KonumMs = 0; g.Bitti = false; }
		if (await KB($"RESUME {SrcL(g)}", g.Baslik)) g.Oynuyor = true;
	}

	/// <summary>Videoyu duraklatır; motor komutu reddederse durum değişmez (bkz. KB).</summary>
	public async Task DuraklatAsync(Girdi g)
	{
		if (g.Tur == GirdiTuru.Browser) { await TarayiciVideoAsync(g, false); return; }
		if (!g.OynatilabilirVideo) return;
		if (g.Tur == GirdiTuru.Photos)
		{
			g.Oynuyor = false;
			return;
		}
		// Oynuyor stays true if KB returns false.
		if (await KB($"PAUSE {SrcL(g)}", g.Baslik)) g.Oynuyor = false;
	}

	/// <summary>Oynuyorsa duraklatır, değilse oynatır.</summary>
	public Task OynatDuraklatAsync(Girdi g) => g.Oynuyor ? DuraklatAsync(g) : OynatAsync(g);
	/// <summary>Videoyu başa sarar.</summary>
	public async Task BasaSarAsync(Girdi g)
	{
		// Unlike KonumAsync, the result of the seek is not checked before KonumMs is reset.
		if (!g.OynatilabilirVideo) return;
		await K($"CALL {SrcL(g)} SEEK 0");
		g.KonumMs = 0;
	}

	/// <summary>Döngüyü açar/kapatır; <c>ac</c> verilmezse tersine çevirir.</summary>
	public async Task DonguAsync(Girdi g, bool? ac = null)
	{
		// Dongu changes only when KB returns true. Otherwise the stored flag keeps its old value.
		var yeni = ac ?? !g.Dongu;
		if (await KB($"CALL {SrcL(g)} LOOP {(yeni ? 1 : 0)}", g.Baslik)) g.Dongu = yeni;
    }

	/// <summary>Motorun bildirdiği oynatma konumu (ms).</summary>
	/// <returns>Bilinmiyorsa ya da hız 1'den farklıysa <c>null</c>.</returns>
	public double? MotorKonumuMs(Girdi g)
	{
		// A position is reported only at speed 1 (within 0.001) and when Osc exists. The first
		// value is read as seconds and multiplied by 1000.
		if (Osc == null || Math.Abs(g.Hiz - 1) > 0.001) return null;
		var sayilar = Osc.Sayilar(OscAdresleri(g.Katman).Zaman);
		return sayilar is { Length: >= 1 } ? sayilar[0] * 1000 : null;
	}
	/// <summary><c>CALL katman SEEK kare</c> — videoyu verilen konuma sarar.</summary>
	public async Task KonumAsync(Girdi g, double ms)
	{
		if (!g.OynatilabilirVideo) return;
		// At other speeds the position is only stored, and HizAsync is reapplied with the current
		// speed.
		if (Math.Abs(g.Hiz - 1) > 0.001) { g.KonumMs = ms; await HizAsync(g, g.Hiz); return; }
		var kare = MsdenKare(ms);
		if (await KB($"CALL {SrcL(g)} SEEK {kare}", g.Baslik)) g.KonumMs = ms;
    }

	// ------------------------------------------------------------------
	// Ses
	// ------------------------------------------------------------------

	/// <summary>0-100 fader değerini genliğe çevirir.</summary>
	public static double FaderGenligi(int ses) => Math.Pow(Math.Clamp(ses, 0, 100) / 100.0, 4);

	/// <summary>Girdinin ses katmanı (1001'den başlar).</summary>
	public static int SesKatmani(Girdi g) => 1000 + (g.Katman - 100);

	/// <summary>Girdinin fader ve kazançtan oluşan genliği; ses kapalıysa (zorlanmadıkça) 0.</summary>
	public double Genlik(Girdi g, bool zorla = false)
	{
		// Fader 0–100 is raised to the fourth power and the gain is turned from dB to linear. For
		// example, fader 50 gives 0.0625; fader 100 with 6 dB gives about 1.995.
		if (!g.SesAcik && !zorla) return 0;
		return FaderGenligi(g.Ses) * Math.Pow(10, g.KazancDb / 20);
	}

	/// <summary>Girdilerin (ya da yalnız verilenin) ses düzeylerini motora uygular.</summary>
	public async Task SesleriUygulaAsync(Girdi yalniz = null)
	{
		// A snapshot of sources with audio, limited to one source when given. The main volume is
		// nonzero only if the bus list contains 'M', scaled by its send level. Master and solo
		// headphones are refreshed afterwards.
		foreach (var g in Girdiler.Where(x => x.SesVar && (yalniz == null || x == yalniz)).ToList())
		{
			// Sound layer is 1000 + (Katman − 100), so Katman 101 maps to 1-1001.
			var L = $"1-{SesKatmani(g)}";
			await K($"MIXER {L} VOLUME {S(g.Buslar.Contains('M') ? Genlik(g) * BusGonderim(g, 'M') : 0)}");
			await DengeUygulaAsync(g, L);
			if (Ayarlar.EtkinBuslar.Length > 0) await BusSesleriAsync(g);
		}
		await MasterUygulaAsync(0);
		if (SoloVar) await KulaklikYenileAsync(false);
	}

	/// <summary>
	/// Master is silent when muted, or during black when FTB includes audio.
	/// </summary>
	private double MasterGenligi()
	{
		if (!Durum.MasterSesAcik || (Durum.FadeToBlack && Ayarlar.FtbSesDahil)) return 0;
		return FaderGenligi(Durum.MasterSes);
	}

	private async Task MasterUygulaAsync(int kare = 0)
	{
		// Master level, output masters, then headphones unless solo is active.
		await K($"MIXER 1 MASTERVOLUME {S(MasterGenligi())} {kare}".TrimEnd());
		await CikisMasterlariAsync(kare);
		if (!SoloVar) await KulaklikSesiUygulaAsync(kare);
	}

	/// <summary>Girdinin sesini açar/kapatır; <c>acik</c> verilmezse tersine çevirir.</summary>
	public async Task SesAcKapatAsync(Girdi g, bool? acik = null)
	{
		// A null argument flips the current state.
		g.SesAcik = acik ?? !g.SesAcik;
		await SesleriUygulaAsync(g);
	}

	/// <summary>Girdinin ses düzeyini ayarlar; <c>fadeMs</c> verilirse adım adım geçer.</summary>
	public async Task SesDuzeyiAsync(Girdi g, int ses, int fadeMs = 0)
	{
		// Without a fade the level is set once.
		if (fadeMs <= 0)
		{
			g.Ses = ses;
			await SesleriUygulaAsync(g);
			return;
		}
		var bas = g.Ses;
		// About one step per 40 ms. For 1000 ms that is 25 steps: from 20 to 80, step 1 sets 20 +
		// 60*1/25 = 22 with integer division. Fades under 80 ms take one step.
		var adim = Math.Max(1, fadeMs / 40);
		for (var i = 1; i <= adim; i++)
		{
			g.Ses = bas + (ses - bas) * i / adim;
			await SesleriUygulaAsync(g);
			await Task.Delay(fadeMs / adim);
		}
	}

	/// <summary>Master ses düzeyini ayarlar ve kaydeder.</summary>
	public async Task MasterSesAsync(int ses, int fadeMs = 0)
	{
		// Clamped to 0–100, stored into the settings, and the fade time is converted to frames.
		Durum.MasterSes = Math.Clamp(ses, 0, 100);
		Ayarlar.MasterSes = Durum.MasterSes;
		await MasterUygulaAsync(Kare(fadeMs));
	}

	/// <summary>Master sesi açar/kapatır; <c>acik</c> verilmezse tersine çevirir.</summary>
	public async Task MasterAcKapatAsync(bool? acik = null)
	{
		// A null argument flips the current mute state.
		Durum.MasterSesAcik = acik ?? !Durum.MasterSesAcik;
		await MasterUygulaAsync(0);
	}
}
