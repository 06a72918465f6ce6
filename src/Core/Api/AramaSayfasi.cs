/*
 * Builds the guest call page for a room. The C# side checks the room id and looks up the room's
 * studio secret, then returns either an empty black page or an HTML page whose script runs the
 * whole call. That script answers the guest's WebRTC offer through the signalling server. It sends
 * back a picture drawn on a canvas from /arama/kare and audio streamed from /arama/ses. It relays
 * control messages between the guest's data channel and the local /arama/kontrol and /arama/konuk
 * endpoints, and reports stats to /arama/durum. Four loops started together share the page-level
 * state pc, oturum, kanal and bitti.
 */
using System.Text.RegularExpressions;
using CynoBex.Core.Mixer;

namespace CynoBex.Core.Api;

/// <summary>
/// Konuk arama sayfası. Mixer /arama?oda=... adresinde odanın gizli stüdyo anahtarıyla sinyal sunucusuna sorar,
/// konuğun teklifini yanıtlayıp WebRTC görüşmesini kurar. Geri dönüş görüntüsünü (/arama/kare) ve sesini
/// (/arama/ses) konuğa gönderir, Mixer ile konuk arasındaki iletileri taşır ve ölçümleri /arama/durum ile bildirir.
/// </summary>
public static class AramaSayfasi
{
    /// <summary>Dönüş: durum kodu, içerik tipi, metin.</summary>
    public static (int Durum, string Tip, string Icerik) Olustur(string sorgu, AramaOdalari odalar)
    {
        // The raw query string is turned into a key/value lookup by the shared parser of
        // VmixApiSunucusu, and only the oda and geri keys are read from it.
        var p = VmixApiSunucusu.SorguCoz(sorgu);
        // oda is later written unescaped into the page title, JavaScript string literals and
        // request query strings, so only a value matching OdaKalibi gets that far. A missing key,
        // "abc" (3 characters) or "room 1" (space) yields 400 Invalid room before any secret
        // lookup.
        if (!p.TryGetValue("oda", out var oda) || !OdaKalibi.IsMatch(oda))
            return (400, "text/plain", "Invalid room");
        // Geri dönüş kanalı: pgm (mixer PGM çıkışı), pvw (PVW), yok (geri dönüş görüntüsü gönderilmez), none (ses de gönderilmez)
        var geri = p.TryGetValue("geri", out var gd) && (gd is "pgm" or "pvw" or "yok" or "none") ? gd : "pgm";
        // geri, settled just above, is matched case-sensitively and falls back to pgm for anything
        // else, so geri=PGM becomes pgm. A null from StudyoGizli is folded into the empty string
        // so the single length test below covers both cases. The secret is written into the page's
        // script and sent as studyo with every signalling request.
        var gizli = odalar.StudyoGizli(oda) ?? "";
        // Without a secret the room still gets a 200, but the page is bare black with no script,
        // so nothing polls the signalling server or the local /arama endpoints. The status code
        // alone does not tell this page apart from a call page.
        if (gizli.Length == 0)
            return (200, "text/html", "<!doctype html><html><body style=\"margin:0;background:#000\" oncontextmenu=\"return false\"></body></html>");

        // Every signalling call in the page is a JSON POST to this URL with a 10 s timeout,
        // carrying an islem field (studyo-ice, studyo-gonder or studyo-al) plus the room and
        // studio secret. A 410 reply runs linkBitti, which sets bitti, closes the peer connection
        // and blanks the video; after that istek throws at once, and dongu and kontrolDongusu stop
        // looping. ICE servers from studyo-ice are cached until iceBitis. With a relay (role set)
        // they are kept for half of sure seconds, so sure 14400 gives 14400×500 ms = 2 h;
        // otherwise 10 min. A failed fetch keeps the built-in STUN list and retries after 60 s.
        var sinyal = AramaOdalari.Sunucu + "api.php";
        // The $$ raw string makes single braces literal JavaScript and CSS, with {{…}} holes for
        // the C# values. In dongu the first al() only advances the counter son, so offers queued
        // earlier are skipped, and yeniden then asks a waiting guest to resend. teklifIsle ignores
        // a repeated offer for the live session, closes an older connection and tells that session
        // devralindi, then applies the remote SDP. It attaches the canvas video track (4 Mb/s cap,
        // 25 fps, full resolution) and the return audio track to the receivers that SDP opened. It
        // then answers, waits up to 3 s for ICE gathering, and sends yanit with the bitrate hints
        // added by sdpKalite.
        var html = $$"""
        <!doctype html><html><head><meta charset="utf-8"><title>selvabex Call {{oda}}</title>
        <style>html,body{margin:0;width:100%;height:100%;overflow:hidden;background:#000}
        video{position:fixed;inset:0;width:100%;height:100%;object-fit:contain;background:#000}canvas{display:none}</style>
        </head><body><video id="v" autoplay playsinline></video><canvas id="c" width="1280" height="720"></canvas>
        <script>
        (() => {
          'use strict';
          // Görüntü üzerinde tarayıcının bağlam menüsü (videoyu kaydet, resim içinde resim …) anlamsız: hiç açılmaz
          document.addEventListener('contextmenu', e => e.preventDefault(), true);
          const SINYAL = '{{sinyal}}', ODA = '{{oda}}', GIZLI = '{{gizli}}', GERI = '{{geri}}';
          let bitti = false;
          async function istek(g) {
            if (bitti) throw new Error('bitti');
            const r = await fetch(SINYAL, { method: 'POST', cache: 'no-store', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(g), signal: AbortSignal.timeout(10000) });
            if (r.status === 410) { linkBitti(); throw new Error('kapali'); }
            if (!r.ok) throw new Error('http ' + r.status);
            return r.json();
          }
          // ICE: STUN + (signal.example'da ayarlıysa) TURN rölesi; kısa ömürlü kimlik turn.php'den, yarı süresinde yenilenir
          let ICE = [{ urls: ['stun:stun.l.google.com:19302', 'stun:stun.cloudflare.com:3478'] }], iceBitis = 0;
          async function iceAl() {
            if (Date.now() < iceBitis) return;
            try {
              const j = await istek({ islem: 'studyo-ice', oda: ODA, studyo: GIZLI });
              if (j && Array.isArray(j.iceServers) && j.iceServers.length) { ICE = j.iceServers; iceBitis = Date.now() + (j.role ? (j.sure || 14400) * 500 : 600000); }
            } catch { iceBitis = Date.now() + 60000; }
          }
          const v = document.getElementById('v'), tuval = document.getElementById('c'), ctx = tuval.getContext('2d');
          const bekle = ms => new Promise(r => setTimeout(r, ms));
          let pc = null, oturum = null, son = -1, gelen = null, konukAdi = '', konukDurum = null, sonBaglanti = 0;
          ctx.fillStyle = '#000'; ctx.fillRect(0, 0, tuval.width, tuval.height);
          const geriAkis = GERI === 'yok' || GERI === 'none' ? null : tuval.captureStream(25);
          const geriIz = geriAkis ? geriAkis.getVideoTracks()[0] : null;
          // 'detail': kodlayıcı zorlanınca çözünürlüğü düşürmez (program yazıları / altyazılar okunaklı kalsın)
          if (geriIz) geriIz.contentHint = 'detail';
          const aramaVar = () => pc && pc.connectionState !== 'closed' && pc.connectionState !== 'failed';

          async function gonder(tur, veri) {
            await istek({ islem: 'studyo-gonder', oda: ODA, studyo: GIZLI, tur, veri });
          }
          async function al() {
            const t = await istek({ islem: 'studyo-al', odalar: [{ oda: ODA, studyo: GIZLI, son }] }), j = t.odalar[0];
            if (j.kapali) { linkBitti(); return []; }
            son = j.son; return j.mesajlar || [];
          }
          // Link süresi doldu / öldürüldü: görüşme kapanır, ekran siyah kalır
          function linkBitti() { bitti = true; const p = pc; pc = null; if (p) try { p.close(); } catch {} v.srcObject = null; }
          function iceBekle(p) {
            if (p.iceGatheringState === 'complete') return Promise.resolve();
            return new Promise(r => { const t = setTimeout(r, 3000); p.addEventListener('icegatheringstatechange', () => { if (p.iceGatheringState === 'complete') { clearTimeout(t); r(); } }); });
          }
          // Konuğun göndereceği kaliteyi belirleyen ipuçları (konuk bu SDP'yi uzak tanım olarak alır)
          function sdpKalite(sdp) {
            const satir = sdp.split('\r\n');
            const fmtpEkle = (pt, ek) => {
              const i = satir.findIndex(s => s.startsWith(`a=fmtp:${pt} `));
              if (i >= 0) {
                const p = new Map(satir[i].slice(`a=fmtp:${pt} `.length).split(';').filter(Boolean).map(x => x.split('=')));
                for (const [k, d] of Object.entries(ek)) p.set(k, String(d));
                satir[i] = `a=fmtp:${pt} ` + [...p].map(([k, d]) => d === undefined ? k : `${k}=${d}`).join(';');
              } else {
                const r = satir.findIndex(s => s.startsWith(`a=rtpmap:${pt} `));
                if (r >= 0) satir.splice(r + 1, 0, `a=fmtp:${pt} ` + Object.entries(ek).map(([k, d]) => `${k}=${d}`).join(';'));
              }
            };
            for (const s of [...satir]) {
              const m = /^a=rtpmap:(\d+) ([A-Za-z0-9-]+)\//.exec(s);
              if (!m) continue;
              const ad = m[2].toUpperCase();
              if (ad === 'OPUS') fmtpEkle(m[1], { maxaveragebitrate: 128000, stereo: 0, 'sprop-stereo': 0, useinbandfec: 1, usedtx: 0 });
              else if (ad === 'H264' || ad === 'VP8' || ad === 'VP9' || ad === 'AV1')
                fmtpEkle(m[1], { 'x-google-start-bitrate': 3000, 'x-google-min-bitrate': 600, 'x-google-max-bitrate': 6000 });
            }
            return satir.join('\r\n');
          }

          // ── Geri dönüş sesi: /arama/ses (ham PCM, 48 kHz stereo s16le) → AudioWorklet → WebRTC ses izi ──
          // Tampon 300 ms'yi aşarsa 100 ms'ye kırpılır (gecikme birikmez). Ses yerelde çalınmaz (girdiye geri dönmez).
          let sesIz = null, sesDugum = null, sesBaglam = null;
          async function geriSesKur() {
            if (sesIz) return sesIz;
            sesBaglam = new AudioContext({ sampleRate: 48000, latencyHint: 'interactive' });
            const kod = `class O extends AudioWorkletProcessor {
              constructor() { super(); this.b = new Float32Array(48000 * 4); this.y = 0; this.o = 0; this.n = 0;
                this.port.onmessage = e => { const d = e.data, L = this.b.length;
                  for (let i = 0; i < d.length; i++) { this.b[this.y] = d[i]; this.y = (this.y + 1) % L; }
                  this.n = Math.min(this.n + d.length, L);
                  if (this.n > 48000 * 2 * 0.3) { const at = this.n - 48000 * 2 * 0.1; this.o = (this.o + at) % L; this.n -= at; } }; }
              process(_, cikis) { const a = cikis[0][0], b = cikis[0][1] || a, L = this.b.length;
                for (let i = 0; i < a.length; i++) {
                  if (this.n >= 2) { a[i] = this.b[this.o]; b[i] = this.b[(this.o + 1) % L]; this.o = (this.o + 2) % L; this.n -= 2; }
                  else { a[i] = 0; b[i] = 0; } }
                return true; } }
              registerProcessor('selvabex-geri-ses', O);`;
            await sesBaglam.audioWorklet.addModule(URL.createObjectURL(new Blob([kod], { type: 'application/javascript' })));
            sesDugum = new AudioWorkletNode(sesBaglam, 'selvabex-geri-ses', { outputChannelCount: [2] });
            const hedef = sesBaglam.createMediaStreamDestination();
            sesDugum.connect(hedef);
            sesIz = hedef.stream.getAudioTracks()[0];
            sesDongusu();
            return sesIz;
          }
          async function sesDongusu() {
            while (true) {
              if (!aramaVar()) { await bekle(500); continue; }
              if (sesBaglam.state !== 'running') sesBaglam.resume().catch(() => {});
              try {
                const kontrol = new AbortController();
                const r = await fetch(`/arama/ses?oda=${ODA}`, { cache: 'no-store', signal: kontrol.signal });
                if (!r.ok || !r.body) { await bekle(2000); continue; }
                const okur = r.body.getReader(); let artik = null;
                while (true) {
                  if (!aramaVar()) { kontrol.abort(); break; }
                  const { value, done } = await okur.read(); if (done) break;
                  let d = value;
                  if (artik) { const b = new Uint8Array(artik.length + d.length); b.set(artik); b.set(d, artik.length); d = b; artik = null; }
                  const tam = d.length - (d.length % 2); if (tam < d.length) artik = d.slice(tam);
                  const i16 = new Int16Array(d.buffer.slice(d.byteOffset, d.byteOffset + tam));
                  const f = new Float32Array(i16.length); for (let i = 0; i < i16.length; i++) f[i] = i16[i] / 32768;
                  sesDugum.port.postMessage(f, [f.buffer]);
                }
              } catch {}
              await bekle(500);
            }
          }

          let kanal = null;
          function kanalGonder(m) {
            try { if (kanal && kanal.readyState === 'open' && kanal.bufferedAmount < 64000) kanal.send(JSON.stringify(m)); } catch {}
          }
          function mixereGonder(m) {
            fetch(`/arama/konuk?oda=${ODA}&v=${encodeURIComponent(JSON.stringify(m))}`, { cache: 'no-store' }).catch(() => {});
          }
          // Mixer → konuk (merhaba, komut, mesaj, durum): açık kalan akış, satır başına bir JSON; koparsa yeniden bağlanır.
          async function kontrolDongusu() {
            while (!bitti) {
              try {
                const r = await fetch(`/arama/kontrol?oda=${ODA}`, { cache: 'no-store' });
                if (!r.ok || !r.body) { await bekle(2000); continue; }
                const okur = r.body.pipeThrough(new TextDecoderStream()).getReader(); let artik = '';
                while (true) {
                  const { value, done } = await okur.read(); if (done) break;
                  artik += value;
                  let i;
                  while ((i = artik.indexOf('\n')) >= 0) {
                    const satir = artik.slice(0, i).trim(); artik = artik.slice(i + 1);
                    if (!satir) continue;
                    try { kanalGonder(JSON.parse(satir)); } catch {}
                  }
                }
              } catch {}
              await bekle(1000);
            }
          }

          async function teklifIsle(veri) {
            await iceAl();
            if (veri.oturum === oturum && pc && pc.connectionState !== 'failed' && pc.connectionState !== 'closed') return;   // aynı teklif ikinci kez
            if (pc) {
              try { pc.close(); } catch {}
              if (oturum && oturum !== veri.oturum) gonder('devralindi', { oturum }).catch(() => {});   // eski cihaz yeniden denemesin
            }
            oturum = veri.oturum; konukAdi = (veri.ad || '').slice(0, 40); konukDurum = null; gelen = new MediaStream();
            const p = pc = new RTCPeerConnection({ iceServers: ICE });
            kanal = null; onceki = {};
            p.ontrack = e => { gelen.addTrack(e.track); v.srcObject = gelen; v.play().catch(() => {}); };
            // Konuğun "kontrol" veri kanalı. Mixer konuğun fotoğrafını alamadığı için ses + fotoğraf kipi kapatılır
            // (zayif: 0): zayıf ağda konuk görüntüyü kesip donuk kare bırakmaz, kalite merdiveninde en alta iner.
            // Konuğun iletileri (aygıt listesi, sohbet, kip …) Mixer'a gider; Mixer'ın iletileri kontrolDongusu ile gelir.
            p.ondatachannel = e => {
              if (p !== pc) return;
              const c = kanal = e.channel, ot = oturum;
              c.onopen = () => {
                kanalGonder({ t: 'sinir', enYuk: 0, enKbps: 0, zayif: 0 });
                mixereGonder({ t: 'kontrolAcik', oturum: ot, ad: konukAdi });
              };
              c.onmessage = x => {
                if (p !== pc || typeof x.data !== 'string' || x.data.length > 50000) return;
                let m; try { m = JSON.parse(x.data); } catch { return; }
                if (m && ['aygitlar', 'kip', 'sohbet', 'izin', 'bilgi'].includes(m.t)) mixereGonder(m);   // fotoğraf Mixer'a gitmez
              };
              c.onclose = () => mixereGonder({ t: 'kapandi', oturum: ot });
            };
            p.onconnectionstatechange = () => {
              if (p !== pc) return;
              if (p.connectionState === 'connected') sonBaglanti = Date.now();
              if (p.connectionState === 'closed') v.srcObject = null;
            };
            await p.setRemoteDescription(veri.sdp);
            // Geri dönüş görüntüsü ve sesi konuğun m-satırlarına bağlanır (setRemoteDescription'ın açtığı alıcıları kullanır)
            if (geriIz) {
              const s = p.addTrack(geriIz, geriAkis);
              const pr = s.getParameters(); pr.encodings = pr.encodings && pr.encodings.length ? pr.encodings : [{}];
              pr.encodings[0].maxBitrate = 4000000; pr.encodings[0].maxFramerate = 25; pr.encodings[0].scaleResolutionDownBy = 1;
              pr.degradationPreference = 'maintain-resolution'; s.setParameters(pr).catch(() => {});
            }
            if (GERI !== 'none') try { const iz = await geriSesKur(); p.addTrack(iz, new MediaStream([iz])); } catch (e) { console.log('geri ses', e); }
            const yanit = await p.createAnswer();
            await p.setLocalDescription(yanit);
            await iceBekle(p);
            if (p !== pc) return;
            await gonder('yanit', { oturum, sdp: { type: 'answer', sdp: sdpKalite(p.localDescription.sdp) } });
          }

          // Geri dönüş görüntüsü: yalnız konuk varken kare çekilir
          async function kareDongusu() {
            if (!geriIz) return;
            while (true) {
              const t0 = performance.now();
              if (aramaVar()) {
                try {
                  const r = await fetch(`/arama/kare?k=${GERI}&t=${Date.now()}`, { cache: 'no-store' });
                  if (r.status === 200) { const b = await createImageBitmap(await r.blob()); ctx.drawImage(b, 0, 0, tuval.width, tuval.height); b.close(); }
                } catch {}
              }
              const g = (aramaVar() ? 40 : 500) - (performance.now() - t0);
              await bekle(g > 4 ? g : 4);
            }
          }

          // Ölçüm: konuktan gelen görüntü / ses, ağ; konuğun kendi bildirdiği (gönderdiği çözünürlük, sınırlama nedeni)
          let onceki = {};
          async function olcumDongusu() {
            while (true) {
              await bekle(4000);
              if (!pc) continue;
              try {
                const r = await pc.getStats(); const o = { durum: pc.connectionState, ad: konukAdi };
                let cift = null; const yerel = {}, uzak = {};
                r.forEach(x => {
                  if (x.type === 'inbound-rtp' && x.kind === 'video') {
                    const b = onceki.v; o.gelen = `${x.frameWidth || 0}x${x.frameHeight || 0}@${Math.round(x.framesPerSecond || 0)}`;
                    o.gkbps = b ? Math.round((x.bytesReceived - b.bytesReceived) * 8 / (x.timestamp - b.timestamp)) : 0;
                    o.kayip = x.packetsLost; o.donma = x.freezeCount || 0; o.dusen = x.framesDropped || 0;
                    o.titreme = Math.round((x.jitter || 0) * 1000);
                    // Konuğun kalite merdiveni buraya gerçekten ulaşan kareye de baksın (selvabex Call ile aynı ileti)
                    kanalGonder({ t: 'alim', fps: Math.round(x.framesPerSecond || 0), kayip: b ? Math.max(0, x.packetsLost - b.packetsLost) : 0 });
                    onceki.v = x;
                  }
                  if (x.type === 'inbound-rtp' && x.kind === 'audio') {
                    const b = onceki.a; o.skbps = b ? Math.round((x.bytesReceived - b.bytesReceived) * 8 / (x.timestamp - b.timestamp)) : 0;
                    o.ses = Math.round((x.audioLevel || 0) * 1000) / 1000; o.skayip = x.packetsLost; onceki.a = x;
                  }
                  if (x.type === 'outbound-rtp' && x.kind === 'video') {
                    const b = onceki.gv; o.geri = `${x.frameWidth || 0}x${x.frameHeight || 0}@${Math.round(x.framesPerSecond || 0)}`;
                    o.geriKbps = b ? Math.round((x.bytesSent - b.bytesSent) * 8 / (x.timestamp - b.timestamp)) : 0;
                    o.geriSinir = x.qualityLimitationReason || 'none'; o.geriKod = x.encoderImplementation || '?'; onceki.gv = x;
                  }
                  if (x.type === 'outbound-rtp' && x.kind === 'audio') { const b = onceki.ga; o.gsKbps = b ? Math.round((x.bytesSent - b.bytesSent) * 8 / (x.timestamp - b.timestamp)) : 0; onceki.ga = x; }
                  if (x.type === 'candidate-pair' && x.nominated && x.state === 'succeeded') cift = x;
                  if (x.type === 'local-candidate') yerel[x.id] = x;
                  if (x.type === 'remote-candidate') uzak[x.id] = x;
                });
                if (cift) { o.rtt = Math.round((cift.currentRoundTripTime || 0) * 1000); o.yol = `${(yerel[cift.localCandidateId] || {}).candidateType}-${(uzak[cift.remoteCandidateId] || {}).candidateType}`; }
                if (konukDurum) o.konuk = konukDurum;
                fetch(`/arama/durum?oda=${ODA}&v=${encodeURIComponent(JSON.stringify(o))}`, { cache: 'no-store' }).catch(() => {});
              } catch {}
            }
          }

          async function dongu() {
            try { await al(); } catch {}                      // son = güncel sayaç (eski teklifler işlenmez)
            try { await gonder('yeniden', {}); } catch {}      // bekleyen konuk hemen yeni teklif göndersin
            while (!bitti) {
              try {
                for (const m of await al()) {
                  const d = m.veri || {};
                  if (m.tur === 'teklif' && d.sdp) await teklifIsle(d);
                  else if (m.tur === 'kapat' && d.oturum === oturum && pc) { try { pc.close(); } catch {} pc = null; v.srcObject = null; }
                  else if (m.tur === 'durum' && d.oturum === oturum) { delete d.oturum; konukDurum = d; }
                  else if (m.tur === 'olay') fetch(`/arama/durum?oda=${ODA}&v=${encodeURIComponent('KONUK ' + JSON.stringify(d))}`, { cache: 'no-store' }).catch(() => {});
                }
              } catch {}
              await bekle(pc && pc.connectionState === 'connected' ? 1500 : 700);
            }
          }
          window.__selvabexArama = { pc: () => pc, oturum: () => oturum, kanal: () => kanal ? kanal.readyState : '' };   // tanı (motor tarayıcısı uzaktan hata ayıklama)
          dongu(); kareDongusu(); olcumDongusu(); kontrolDongusu();
        })();
        </script></body></html>
        """;

        // The page's return audio uses a ring of 48000×4 floats, i.e. 2 s of interleaved stereo.
        // Bytes become s16 samples divided by 32768, and an odd trailing byte is held for the next
        // chunk. Once more than 28800 values (300 ms) are queued, the read position jumps ahead so
        // 9600 (100 ms) remain. Return frames are paced at one per 40 ms during a call and 500 ms
        // otherwise. Every 4 s olcumDongusu turns byte deltas into kbps as bytes×8 over
        // milliseconds, so 500000 bytes in 4000 ms gives 1000; the first sample after a new offer
        // reports 0.
        return (200, "text/html", html);
    }

    /// <summary>
    /// Room ids are 6 to 40 ASCII letters, digits, underscores or hyphens, anchored at both ends.
    /// "abc123" passes, while "abc12" (5 characters) or anything with a quote, space or slash
    /// fails. Being static readonly, the pattern is built once and shared by all calls.
    /// </summary>
    static readonly Regex OdaKalibi = new(@"^[A-Za-z0-9_-]{6,40}$");
}
