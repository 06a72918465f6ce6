using System;
using System.Text.RegularExpressions;

namespace CynoBex.Core.Api;

/// <summary>
/// YouTube önizlemesi için gömülü oynatıcı sayfası üretir. Video kimliği doğrulanır; iframe'in
/// origin parametresi yerel API adresine (http://127.0.0.1:PORT) ayarlanır.
/// </summary>
public static class OynaticiSayfasi
{
    /// <summary>
    /// Whitelisting the id to letters, digits, '_' and '-' keeps it from breaking out of the src
    /// URL or the HTML attribute it is pasted into unescaped.
    /// </summary>
    private static readonly Regex Kimlik = new(@"^[A-Za-z0-9_-]{6,20}$");

    public static (int Durum, string Tip, string Govde) Olustur(string sorgu)
    {
        var q = VmixApiSunucusu.SorguCoz(sorgu);
        // A missing "yt" key and a malformed value get the same 400 reply; no page is built from
        // an id that fails the pattern.
        if (!q.TryGetValue("yt", out var yt) || !Kimlik.IsMatch(yt))
            return (400, "text/plain", "Invalid video id");

        // origin = sayfanın sunulduğu yerel taban adresi; IFrame API'si postMessage için bunu kullanır.
        var origin = $"http://127.0.0.1:{VmixApiSunucusu.EtkinPort}";
        // The id is appended without escaping, which is only sound because the regex above already
        // limits its characters.
        var src = "https://www.youtube.com/embed/" + yt +
                  "?autoplay=1&controls=0&rel=0&playsinline=1&modestbranding=1&iv_load_policy=3&enablejsapi=1" +
                  "&origin=" + Uri.EscapeDataString(origin);
        var html = "<!doctype html><html><head><meta charset=\"utf-8\">" +
                   "<meta name=\"referrer\" content=\"strict-origin-when-cross-origin\">\n" +
                   "<style>html,body{margin:0;width:100%;height:100%;overflow:hidden;background:#000}" +
                   "iframe{position:fixed;inset:0;width:100%;height:100%;border:0}</style>\n" +
                   "</head><body>\n" +
                   "<iframe id=\"o\" src=\"" + src + "\" allow=\"autoplay; encrypted-media; picture-in-picture; fullscreen\" " +
                   "allowfullscreen referrerpolicy=\"strict-origin-when-cross-origin\"></iframe>\n" +
                   "<script>\n" +
              // Otomatik oynatma sesli başlamazsa (tarayıcı politikası) oynatıcıya oynat ve sesi aç komutu
              // gönderilir — IFrame API postMessage kanalından.
              "// Otomatik oynatma sesli başlamazsa (tarayıcı politikası) oynatıcıya oynat ve sesi aç komutu gönderilir\n" +
              "const o=document.getElementById('o');\n" +
              "function komut(f,a){try{o.contentWindow.postMessage(JSON.stringify({event:'command',func:f,args:a||[]}),'*')}catch(e){}}\n" +
              "o.addEventListener('load',()=>{let n=0;const t=setInterval(()=>{komut('playVideo');komut('unMute');if(++n>10)clearInterval(t)},1000)});\n" +
              "</script></body></html>";
        // The script retries play and unmute every second for about eleven ticks after load, then
        // stops, since it cannot tell whether the player accepted them.
        return (200, "text/html", html);
    }
}
