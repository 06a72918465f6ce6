// Yerleşik başlık şablonlarının ortak betiği: mikserin "CALL 3-<katman>" ile çağırdığı selvabex* işlevleri
// (GtIceAktarici'nin yazdığı sayfalarla aynı sözleşme). Alanlar data-alan, zeminler data-zemin öğeleridir.
(function () {
  function hepsi(nitelik, ad) {
    return Array.prototype.filter.call(document.querySelectorAll('[' + nitelik + ']'),
      function (e) { return ad == null || e.getAttribute(nitelik) === ad; });
  }
  function iki(n) { return (n < 10 ? '0' : '') + n; }
  // "{0:HH:mm:ss}" gibi .NET tarih biçimleri o anki saatle yazılır ve her saniye yenilenir.
  function bicimle(f, d) {
    return f.replace(/\{0:([^}]*)\}/g, function (_, b) {
      return b.replace(/yyyy|MM|dd|HH|hh|mm|ss|tt/g, function (p) {
        return p === 'yyyy' ? d.getFullYear() : p === 'MM' ? iki(d.getMonth() + 1) : p === 'dd' ? iki(d.getDate())
          : p === 'HH' ? iki(d.getHours()) : p === 'hh' ? iki(d.getHours() % 12 || 12) : p === 'mm' ? iki(d.getMinutes())
          : p === 'ss' ? iki(d.getSeconds()) : d.getHours() < 12 ? 'AM' : 'PM';
      });
    });
  }
  function yaz(e, deger) {
    if (/\{0:/.test(deger)) e.__bicim = deger; else delete e.__bicim;
    e.textContent = e.__bicim ? bicimle(deger, new Date()) : deger;
  }
  window.selvabexSet = function (ad, deger) {
    deger = deger == null ? '' : String(deger);
    hepsi('data-alan', ad).forEach(function (e) {
      if (e.tagName !== 'IMG') return yaz(e, deger);
      if (deger) e.src = deger; else e.removeAttribute('src');
      e.style.display = deger ? '' : 'none';
    });
  };
  window.selvabexGorunur = function (ad, acik) {
    hepsi('data-alan', ad).forEach(function (e) { e.style.visibility = acik ? '' : 'hidden'; });
  };
  window.selvabexRenk = function (ad, renk) {
    hepsi('data-alan', ad).forEach(function (e) { if (e.tagName === 'IMG') e.style.backgroundColor = renk; else e.style.color = renk; });
  };
  // Adı bir zemine uymazsa renk bütün zeminlere gider.
  window.selvabexZemin = function (renk, ad) {
    var l = ad ? hepsi('data-zemin', ad) : [];
    (l.length ? l : hepsi('data-zemin')).forEach(function (e) { e.style.background = renk; });
  };
  // Kayan yazı: .ky kabındaki .kt metni saniyede hiz*2 piksel sola kayar (0–1000).
  var kayanlar = Array.prototype.map.call(document.querySelectorAll('.ky'), function (k) {
    return { kap: k, yazi: k.querySelector('.kt'), hiz: +(k.getAttribute('data-hiz') || 60) * 2, x: null };
  });
  window.selvabexKayanHiz = function (hiz) { kayanlar.forEach(function (k) { k.hiz = Math.max(0, +hiz || 0) * 2; }); };
  var son = null;
  function kare(t) {
    var dt = son == null ? 0 : Math.min(0.1, (t - son) / 1000); son = t;
    kayanlar.forEach(function (k) {
      if (k.x == null) k.x = k.kap.offsetWidth;
      k.x -= k.hiz * dt;
      if (k.x < -k.yazi.offsetWidth) k.x = k.kap.offsetWidth;
      k.yazi.style.transform = 'translateX(' + k.x + 'px)';
    });
    requestAnimationFrame(kare);
  }
  if (kayanlar.length) requestAnimationFrame(kare);
  // TransitionIn/In girişi, TransitionOut/Out çıkışı oynatır.
  window.selvabexAnimasyon = function (ad) {
    var a = String(ad || '').toLowerCase(), s = a === 'transitionout' || a === 'out' ? 'cikis' : a === 'transitionin' || a === 'in' ? 'giris' : null;
    if (!s) return;
    document.body.classList.remove('giris', 'cikis'); void document.body.offsetWidth; document.body.classList.add(s);
  };
  hepsi('data-alan').forEach(function (e) { if (e.tagName !== 'IMG') yaz(e, e.textContent); });
  setInterval(function () { hepsi('data-alan').forEach(function (e) { if (e.__bicim) e.textContent = bicimle(e.__bicim, new Date()); }); }, 250);
  window.selvabexAnimasyon('In');
})();
