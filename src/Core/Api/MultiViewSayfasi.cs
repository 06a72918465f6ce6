/*
 * Serves a transparent 1920×1080 multiview overlay page whose script draws one box per region in
 * the h query parameter and repaints the boxes from the XML status at /api. Each refresh reads the
 * inputs, active, preview and overlays elements. It colours the box borders, fills each number and
 * title label, and sizes two level bars from meterF1 and meterF2. The next poll is scheduled 150
 * ms after the previous one finishes, so requests never overlap. A failed fetch or parse is
 * ignored and retried on the next tick.
 */
namespace CynoBex.Core.Api;

public static class MultiViewSayfasi
{
    /// <summary>
    /// The h parameter is a ;-separated list of x,y,w,h,k regions given as fractions of the frame,
    /// where k is pgm, pvw or a zero-based input index matched as index+1; 0.5,0,0.5,0.5,pgm
    /// becomes a 960×540 box at left 960 following the active input. A box is red when it is pgm or
    /// its input is active or in a non-preview overlay, and green when it is pvw or its input is on
    /// preview; red wins. yuzde maps a linear level over -60..0 dB to 0..100%: 0.1 gives -20 dB,
    /// about 66.7%, and zero, negative or non-numeric values give 0.
    /// </summary>
    public const string Html =
        "<!doctype html><html><head><meta charset=\"utf-8\"><style>\n"
        + "html,body{margin:0;width:1920px;height:1080px;overflow:hidden;background:transparent;font-family:\"Segoe UI\",Arial,sans-serif}\n"
        + ".h{position:absolute;box-sizing:border-box;border:4px solid transparent}\n"
        + ".h.pgm{border-color:#e01b1b}.h.pvw{border-color:#1fae3a}\n"
        + ".ad{position:absolute;left:0;bottom:0;max-width:calc(100% - 26px);padding:2px 10px;background:rgba(0,0,0,.66);color:#fff;font-size:24px;line-height:32px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\n"
        + ".no{color:#e0b350;margin-right:8px;font-weight:600}\n"
        + ".m{position:absolute;right:4px;bottom:4px;top:35%;width:16px;display:flex;gap:2px}\n"
        + ".m div{flex:1;background:rgba(0,0,0,.55);position:relative}\n"
        + ".m i{position:absolute;left:0;right:0;bottom:0;background:linear-gradient(to top,#2ecc40 0,#2ecc40 70%,#ffdc00 85%,#ff4136 100%);background-size:100% 100%}\n"
        + "</style></head><body><script>\n"
        + "document.addEventListener('contextmenu',e=>e.preventDefault(),true);\n"
        + "const q=new URLSearchParams(location.search);\n"
        + "const hc=(q.get('h')||'').split(';').filter(s=>s).map(s=>{const p=s.split(',');return{x:+p[0],y:+p[1],w:+p[2],h:+p[3],k:p[4]}});\n"
        + "const el=hc.map(c=>{const d=document.createElement('div');d.className='h';\n"
        + "  d.style.left=(c.x*1920)+'px';d.style.top=(c.y*1080)+'px';d.style.width=(c.w*1920)+'px';d.style.height=(c.h*1080)+'px';\n"
        + "  const ad=document.createElement('div');ad.className='ad';const no=document.createElement('span');no.className='no';const tx=document.createElement('span');\n"
        + "  ad.appendChild(no);ad.appendChild(tx);d.appendChild(ad);\n"
        + "  const m=document.createElement('div');m.className='m';const a=document.createElement('div'),b=document.createElement('div');\n"
        + "  const ia=document.createElement('i'),ib=document.createElement('i');a.appendChild(ia);b.appendChild(ib);m.appendChild(a);m.appendChild(b);d.appendChild(m);\n"
        + "  document.body.appendChild(d);return{d,ad,no,tx,m,ia,ib}});\n"
        + "function yuzde(v){if(!(v>0))return 0;const db=20*Math.log10(v);return Math.max(0,Math.min(100,(db+60)/60*100))}\n"
        + "async function tik(){\n"
        + "  try{\n"
        + "    const r=await fetch('/api',{cache:'no-store'});const x=new DOMParser().parseFromString(await r.text(),'text/xml');\n"
        + "    const girdiler=[...x.querySelectorAll('inputs > input')];\n"
        + "    const akt=(x.querySelector('vmix > active')||{}).textContent||'';const pvw=(x.querySelector('vmix > preview')||{}).textContent||'';\n"
        + "    const ov=[...x.querySelectorAll('overlays > overlay')].filter(o=>!o.getAttribute('preview')).map(o=>o.textContent.trim()).filter(v=>v);\n"
        + "    hc.forEach((c,i)=>{\n"
        + "      const n=c.k==='pvw'?pvw:c.k==='pgm'?akt:String((+c.k)+1);\n"
        + "      const g=girdiler.find(e=>e.getAttribute('number')===n);const e=el[i];\n"
        + "      const yayinda=c.k==='pgm'||(c.k!=='pvw'&&(n===akt||ov.includes(n)));const onizleme=c.k==='pvw'||(!yayinda&&n===pvw);\n"
        + "      e.d.className='h'+(yayinda?' pgm':onizleme?' pvw':'');\n"
        + "      if(g){e.ad.style.display='';e.no.textContent=n;e.tx.textContent=g.getAttribute('title')||''}else e.ad.style.display='none';\n"
        + "      const metre=g&&g.hasAttribute('meterF1');e.m.style.display=metre?'flex':'none';\n"
        + "      if(metre){e.ia.style.height=yuzde(+g.getAttribute('meterF1'))+'%';e.ib.style.height=yuzde(+g.getAttribute('meterF2'))+'%'}\n"
        + "    });\n"
        + "  }catch(err){}\n"
        + "  setTimeout(tik,150);\n"
        + "}\n"
        + "tik();\n"
        + "</script></body></html>";
}
