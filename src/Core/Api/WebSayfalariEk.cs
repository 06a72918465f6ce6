/*
 * Holds two more HTML pages as constants, built from the shared style block `Stil` and the
 * navigation header `Ust`. Each page fetches its data once on load with `cache:'no-store'` and
 * never polls again, so changes appear only after a reload. The Shortcuts page reads a JSON list
 * from `/api/shortcuts`. The Titles page reads the same XML state from `/api`. Both send commands
 * as `Function` query strings to `/api`.
 */
namespace CynoBex.Core.Api;

/// <summary>
/// Web Controller üst şeridine eklenen «Shortcuts» ve «Titles» sayfaları.
/// </summary>
public static class WebSayfalariEk
{
    /// <summary>
    /// Contains only CSS and no script. `.k` styles a shortcut card and `.b` a title block, and the
    /// header here has no flex wrapping.
    /// </summary>
    const string Stil = "<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n" +
        "<style>\n" +
        ":root{--bg:#14171c;--kart:#20252d;--yazi:#e8ecf1;--ikinci:#9aa4b1;--vurgu:#c8a24a}\n" +
        "*{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--yazi);font:14px Segoe UI,Arial,sans-serif}\n" +
        "a{color:var(--yazi)}header{padding:10px 16px;background:#0d0f12;display:flex;gap:14px;align-items:center}header b{color:var(--vurgu)}\n" +
        "button{background:var(--kart);color:var(--yazi);border:1px solid #333a44;border-radius:4px;padding:10px 12px;font-size:14px;cursor:pointer}\n" +
        "button:active{filter:brightness(1.4)}.izgara{display:grid;grid-template-columns:repeat(auto-fill,minmax(180px,1fr));gap:8px;padding:12px 16px}\n" +
        ".k{background:var(--kart);border-radius:4px;padding:8px}.k small{color:var(--ikinci);display:block;margin-top:4px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\n" +
        ".b{background:var(--kart);border-radius:4px;padding:10px;margin:10px 16px}.b h4{margin:0 0 8px}\n" +
        ".b label{display:block;color:var(--ikinci);font-size:12px;margin-top:6px}.b input{width:100%;padding:8px;background:#0d0f12;color:var(--yazi);border:1px solid #333a44;border-radius:4px;font-size:14px}\n" +
        "</style>";
    /// <summary>
    /// Links all four pages, including Web Controller at `/`.
    /// </summary>
    const string Ust = "<header><b>cynoBex</b><a href=\"/\">Web Controller</a><a href=\"/shortcuts\">Shortcuts</a><a href=\"/titles\">Titles</a><a href=\"/tally\">Tally</a></header>";

    /// <summary>
    /// Groups the list entries by their `tus` field and makes one button per distinct key. Clicking
    /// it sends `KeyPress` with the key URL-encoded. The caption joins each bound action as
    /// `fonksiyon · girdi · deger`, using ` → ` in list order, and leaves out empty or missing
    /// `girdi`/`deger`. For example, two `F1` entries with functions Cut and Fade, plus girdi 2 on
    /// the second, produce one F1 button captioned `Cut → Fade · 2`.
    /// </summary>
    public const string Kisayollar = "<!doctype html><html><head><title>cynoBex Shortcuts</title>" + Stil + "</head><body>" + Ust + "<div class=\"izgara\" id=\"g\"></div>\n" +
        "<script>\n" +
        "fetch('/api/shortcuts',{cache:'no-store'}).then(r=>r.json()).then(l=>{\n" +
        "  const g=document.getElementById('g'),tuslar={};\n" +
        "  l.forEach(k=>{(tuslar[k.tus]=tuslar[k.tus]||[]).push(k)});\n" +
        "  Object.keys(tuslar).forEach(t=>{\n" +
        "    const d=document.createElement('div');d.className='k';const b=document.createElement('button');b.style.width='100%';b.textContent=t;\n" +
        "    b.onclick=()=>fetch('/api?Function=KeyPress&Value='+encodeURIComponent(t));d.appendChild(b);\n" +
        "    const s=document.createElement('small');s.textContent=tuslar[t].map(k=>k.fonksiyon+(k.girdi?' · '+k.girdi:'')+(k.deger?' · '+k.deger:'')).join(' → ');\n" +
        "    d.appendChild(s);g.appendChild(d)})});\n" +
        "</script></body></html>";

    /// <summary>
    /// Builds a block only for inputs that have at least one descendant `text` element; all other
    /// inputs are skipped. Each field's input box remembers its `name` in `data-ad`. Apply fires
    /// one `SetText` request per field without waiting, so the requests can finish in any order.
    /// Overlay 1 puts the input on overlay 1 without applying edits first.
    /// </summary>
    public const string Basliklar = "<!doctype html><html><head><title>cynoBex Titles</title>" + Stil + "</head><body>" + Ust + "<div id=\"g\"></div>\n" +
        "<script>\n" +
        "fetch('/api',{cache:'no-store'}).then(r=>r.text()).then(t=>{\n" +
        "  const x=new DOMParser().parseFromString(t,'text/xml'),g=document.getElementById('g');\n" +
        "  x.querySelectorAll('inputs > input').forEach(i=>{\n" +
        "    const alanlar=[...i.querySelectorAll('text')];if(!alanlar.length)return;\n" +
        "    const n=i.getAttribute('number'),d=document.createElement('div');d.className='b';\n" +
        "    const h=document.createElement('h4');h.textContent=n+'  '+i.getAttribute('title');d.appendChild(h);\n" +
        "    alanlar.forEach(a=>{const ad=a.getAttribute('name'),l=document.createElement('label');l.textContent=ad;\n" +
        "      const e=document.createElement('input');e.value=a.textContent;e.dataset.ad=ad;d.appendChild(l);d.appendChild(e)});\n" +
        "    const b=document.createElement('button');b.textContent='Apply';b.style.marginTop='10px';\n" +
        "    b.onclick=()=>d.querySelectorAll('input').forEach(e=>fetch('/api?Function=SetText&Input='+n+'&SelectedName='+encodeURIComponent(e.dataset.ad)+'&Value='+encodeURIComponent(e.value)));\n" +
        "    const ac=document.createElement('button');ac.textContent='Overlay 1';ac.style.margin='10px 0 0 8px';ac.onclick=()=>fetch('/api?Function=OverlayInput1&Input='+n);\n" +
        "    d.appendChild(b);d.appendChild(ac);g.appendChild(d)})});\n" +
        "</script></body></html>";
}
