/*
 * Holds two complete HTML pages as string constants, each built from the shared head fragment
 * `Ortak` plus its own body. `Ortak` is a constant and the pages are constant expressions, so the
 * joining is done at compile time. Both pages poll `/api` and parse the reply as XML with
 * `DOMParser`. On every poll they clear the grid and rebuild it from the `inputs > input`
 * elements, comparing each input's `number` attribute as a string with the `active` and `preview`
 * texts. The controller page also sends commands to `/api?Function=...`, while the tally page only
 * reads.
 */
namespace CynoBex.Core.Api;

/// <summary>
/// Tarayıcı/dokunmatik arayüzler. ÇEVRİMDIŞI kullanılabilir: kaynaklar internetten değil gömülü metinden gelir.
/// </summary>
public static class WebSayfalari
{
    // Ortak üst bilgi: küçük düğme ölçüleri, dokunma dostu kontroller.
    private const string Ortak = "<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n" +
        "<style>\n" +
        ":root{--bg:#14171c;--kart:#20252d;--yazi:#e8ecf1;--ikinci:#9aa4b1;--pgm:#d62828;--pvw:#2a9d3a;--vurgu:#c8a24a}\n" +
        "*{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--yazi);font:14px Segoe UI,Arial,sans-serif}\n" +
        "a{color:var(--yazi)}header{padding:10px 16px;background:#0d0f12;display:flex;flex-wrap:wrap;gap:8px 12px;align-items:center}header a{padding:4px 2px}\n" +
        "header b{color:var(--vurgu)}button{background:var(--kart);color:var(--yazi);border:1px solid #3d4550;border-radius:4px;padding:10px 12px;min-height:40px;min-width:64px;font:600 14px Segoe UI,Arial,sans-serif;cursor:pointer;user-select:none;-webkit-user-select:none;-webkit-touch-callout:none;touch-action:manipulation}\n" +
        "button:hover{border-color:#6a747d}button:active{filter:brightness(1.4)}.izgara{display:grid;grid-template-columns:repeat(auto-fill,minmax(160px,1fr));gap:8px;padding:12px 16px}\n" +
        ".girdi{background:var(--kart);border-radius:4px;padding:8px;border-top:4px solid #3d4550}.girdi.p1{border-top-color:var(--pgm)}.girdi.p2{border-top-color:var(--pvw)}\n" +
        ".girdi h4{margin:0 0 6px;font-size:13px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}.girdi div{display:grid;grid-template-columns:repeat(2,1fr);gap:4px}\n" +
        ".girdi button{padding:6px 4px;min-height:32px;min-width:0;font-size:12px}.gecis{display:flex;gap:8px;padding:12px 16px 0;flex-wrap:wrap}\n" +
        "</style>\n" +
        "<script>\n" +
        "// Düğmelerde / tally ekranında uzun basma ya da sağ tık tarayıcı menüsü açmasın (dokunmatik denetleyici)\n" +
        "document.addEventListener('contextmenu',e=>{if(e.target.closest&&e.target.closest('button,.girdi,#t'))e.preventDefault()},true);\n" +
        "</script>";

    /// <summary>
    /// `f(n,q)` appends `q` to the query unencoded and redraws as soon as the command returns. For
    /// example, pressing CUT on input 3's card fetches `/api?Function=CutDirect&amp;Input=3` and
    /// then calls `yenile`. The grid is also redrawn every 1000 ms from scratch, so nothing set on
    /// a card survives a refresh. A card gets `p1` (red border) if its number equals `active`,
    /// otherwise `p2` (green) if it equals `preview`. When both are the same input, the red border
    /// wins.
    /// </summary>
    public const string Kontrol = "<!doctype html><html><head><title>cynoBex Web Controller</title>" + Ortak +
        "</head><body><header><b>cynoBex</b><span>Web Controller</span><a href=\"/shortcuts\" style=\"margin-left:auto\">Shortcuts</a><a href=\"/titles\">Titles</a><a href=\"/tally\">Tally</a></header>\n" +
        "<div class=\"gecis\">\n" +
        "  <button onclick=\"f('Cut')\">CUT</button><button onclick=\"f('Fade')\">FADE</button><button onclick=\"f('Merge')\">MERGE</button>\n" +
        "  <button onclick=\"f('Wipe')\">WIPE</button><button onclick=\"f('FadeToBlack')\">FTB</button>\n" +
        "  <button onclick=\"f('StartStopRecording')\">REC</button>\n" +
        "  <button onclick=\"f('OverlayInput1Off')\">OV1 OFF</button><button onclick=\"f('OverlayInput2Off')\">OV2 OFF</button>\n" +
        "</div>\n" +
        "<div class=\"izgara\" id=\"g\"></div>\n" +
        "<script>\n" +
        "function f(n,q){fetch('/api?Function='+n+(q||'')).then(yenile)}\n" +
        "function yenile(){fetch('/api').then(r=>r.text()).then(t=>{\n" +
        "  const x=new DOMParser().parseFromString(t,'text/xml');\n" +
        "  const a=x.querySelector('active')?.textContent, p=x.querySelector('preview')?.textContent;\n" +
        "  const g=document.getElementById('g'); g.innerHTML='';\n" +
        "  x.querySelectorAll('inputs > input').forEach(i=>{\n" +
        "    const n=i.getAttribute('number'), d=document.createElement('div');\n" +
        "    d.className='girdi'+(n===a?' p1':n===p?' p2':'');\n" +
        "    const h=document.createElement('h4'); h.textContent=n+'  '+i.getAttribute('title'); d.appendChild(h);\n" +
        "    const b=document.createElement('div');\n" +
        "    [['PVW','PreviewInput'],['CUT','CutDirect'],['FADE','Fade'],['OV1','OverlayInput1']].forEach(([e,fn])=>{\n" +
        "      const k=document.createElement('button'); k.textContent=e; k.onclick=()=>f(fn,'&Input='+n); b.appendChild(k)});\n" +
        "    d.appendChild(b); g.appendChild(d)})})}\n" +
        "yenile(); setInterval(yenile,1000);\n" +
        "</script></body></html>";

    /// <summary>
    /// With no `key` query parameter, the page lists each input as a link to `/tally/?key=&lt;its
    /// key&gt;`. With a key, it shows the fixed, full-screen `#t` box for the one matching input,
    /// or `?` if no input has that key. An input is red if it is active or on an overlay, green if
    /// it is only in preview, and grey otherwise. Overlays that have a `preview` attribute or empty
    /// text are not counted. For example, with active 2, overlay 5 and preview 3, inputs 2 and 5
    /// are red and 3 is green. It polls every 250 ms.
    /// </summary>
    public const string Tally = "<!doctype html><html><head><title>cynoBex Tally</title>" + Ortak +
        "<style>#t{position:fixed;inset:0;display:none;align-items:center;justify-content:center;font-size:8vw;font-weight:600;background:#333}</style>\n" +
        "</head><body><header><b>cynoBex</b><span>Tally</span><a href=\"/\" style=\"margin-left:auto\">Web Controller</a></header>\n" +
        "<div class=\"izgara\" id=\"g\"></div><div id=\"t\"></div>\n" +
        "<script>\n" +
        "const anahtar=new URLSearchParams(location.search).get('key');\n" +
        "function yenile(){fetch('/api').then(r=>r.text()).then(t=>{\n" +
        "  const x=new DOMParser().parseFromString(t,'text/xml');\n" +
        "  const a=x.querySelector('active')?.textContent, p=x.querySelector('preview')?.textContent;\n" +
        "  const ov=[...x.querySelectorAll('overlays > overlay')].filter(o=>!o.getAttribute('preview')).map(o=>o.textContent).filter(v=>v);\n" +
        "  const ler=[...x.querySelectorAll('inputs > input')];\n" +
        "  if(anahtar){const i=ler.find(i=>i.getAttribute('key')===anahtar), e=document.getElementById('t');\n" +
        "    e.style.display='flex'; if(!i){e.textContent='?';return}\n" +
        "    const n=i.getAttribute('number'), d=n===a||ov.includes(n)?'#d62828':n===p?'#2a9d3a':'#333';\n" +
        "    e.style.background=d; e.textContent=i.getAttribute('title'); return}\n" +
        "  const g=document.getElementById('g'); g.innerHTML='';\n" +
        "  ler.forEach(i=>{const n=i.getAttribute('number'), d=document.createElement('a');\n" +
        "    d.className='girdi'+(n===a||ov.includes(n)?' p1':n===p?' p2':''); d.href='/tally/?key='+i.getAttribute('key');\n" +
        "    d.style.textDecoration='none'; d.textContent=n+'  '+i.getAttribute('title'); g.appendChild(d)})})}\n" +
        "yenile(); setInterval(yenile,250);\n" +
        "</script></body></html>";
}
