using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace CynoBex.Core.Engine;

/// <summary>
/// selvabex Engine'in FFmpeg çıkışları (ADD … FILE / STREAM) için kodlayıcı seçimi ve argümanları.
/// </summary>
public static class Kodlayici
{
    /// <summary>Kayıtta seçilebilen kodlayıcılar; "auto" makinedeki en uygun H.264 kodlayıcısıdır.</summary>
    public static readonly string[] KayitKodlayicilari =
        ["auto", "h264_nvenc", "hevc_nvenc", "av1_nvenc", "libx264", "libx265", "prores", "dnxhr_hq", "mpeg2video", "mjpeg", "ffv1"];

    // Motor kanalının biçimi (motor açılınca atanır): aynıysa ölçekleme ve kare hızı dönüşümü yapılmaz.
    public static string KanalCozunurluk { get; set; } = "1920x1080";
    public static int KanalFps { get; set; } = 50;
    public static bool KanalIlerlemeli { get; set; } = true;

    private static readonly Lazy<bool> Nvenc = new(() =>
    {
        if (!NativeLibrary.TryLoad(OperatingSystem.IsWindows() ? "nvEncodeAPI64.dll" : "libnvidia-encode.so.1", out var h)) return false;
        NativeLibrary.Free(h);
        return true;
    });

    /// <summary>Seçimi gerçek kodlayıcıya çevirir: "auto" NVENC varsa h264_nvenc, yoksa libx264;
    /// NVENC olmayan makinede *_nvenc yazılım eşine döner.</summary>
    public static string Coz(string? secim)
    {
        var k = (secim ?? "").Trim().ToLowerInvariant();
        if (k is "" or "auto") return Nvenc.Value ? "h264_nvenc" : "libx264";
        if (k.EndsWith("_nvenc") && !Nvenc.Value)
            return k switch { "hevc_nvenc" => "libx265", "av1_nvenc" => "libsvtav1", _ => "libx264" };
        return k;
    }

    /// <summary>Yalnız iç kare (GOP'suz) kodlayıcılar: parçalı MP4 yok, ses PCM.</summary>
    public static bool IcKare(string kod) =>
        kod.StartsWith("prores") || kod.StartsWith("dnxh") || kod is "mjpeg" or "ffv1";

    /// <summary>Dosya kaydı video argümanları (sonunda boşlukla); ses argümanlarını çağıran ekler.</summary>
    public static string KayitArgumanlari(string kod, int kbps, int fps, string cozunurluk)
    {
        var sb = new StringBuilder();
        if (kod.StartsWith("prores")) sb.Append("-codec:v prores_ks -profile:v 3 -pix_fmt:v yuv422p10le ");
        else if (kod.StartsWith("dnxhr")) sb.Append($"-codec:v dnxhd -profile:v {kod} -pix_fmt:v yuv422p ");
        else if (kod == "ffv1") sb.Append("-codec:v ffv1 -level:v 3 -pix_fmt:v yuv422p ");
        else if (kod == "mjpeg") sb.Append($"-codec:v mjpeg -b:v {kbps}k -pix_fmt:v yuvj422p ");
        else
        {
            sb.Append($"-codec:v {kod} ").Append(kod.EndsWith("_nvenc") ? "-preset:v p5 " : kod.StartsWith("libx26") ? "-preset:v veryfast " : "");
            sb.Append($"-b:v {kbps}k -maxrate:v {kbps * 3 / 2}k -bufsize:v {kbps * 2}k -g:v {Math.Max(1, fps)} ");
            sb.Append(kod == "mpeg2video" ? "-pix_fmt:v yuv422p " : "-pix_fmt:v yuv420p ");
        }
        bool donusum = Suzgec(sb, fps, cozunurluk, false);
        // Geçmeli kanal dönüştürülmeden kaydedilirse geçmeli kodlanır.
        if (!KanalIlerlemeli && !donusum && !IcKare(kod)) sb.Append("-flags:v +ildct+ilme ");
        return sb.ToString();
    }

    /// <summary>Canlı yayın video argümanları (sonunda boşlukla): profil, hız, anahtar kare aralığı, CBR/VBR.</summary>
    public static string YayinArgumanlari(string kod, int kbps, int fps, string cozunurluk, string profil, string hiz, int anahtarKareSn, bool cbr)
    {
        bool nvenc = kod.EndsWith("_nvenc");
        var sb = new StringBuilder($"-codec:v {kod} ");
        // p1..p7 yalnız NVENC'in, ultrafast..slow yalnız x264/x265'in hız adlarıdır.
        var hizGecerli = !string.IsNullOrWhiteSpace(hiz) && (nvenc == Regex.IsMatch(hiz, @"^p[1-7]$"));
        if (nvenc || kod.StartsWith("libx26")) sb.Append($"-preset:v {(hizGecerli ? hiz : nvenc ? "p4" : "veryfast")} ");
        if (kod is "libx264" or "h264_nvenc" && !string.IsNullOrWhiteSpace(profil)) sb.Append($"-profile:v {profil} ");
        sb.Append(cbr
            ? (nvenc ? "-rc:v cbr " : "") + $"-b:v {kbps}k -minrate:v {kbps}k -maxrate:v {kbps}k -bufsize:v {kbps}k "
            : $"-b:v {kbps}k -maxrate:v {kbps * 3 / 2}k -bufsize:v {kbps * 2}k ");
        if (cbr && kod == "libx264") sb.Append("-x264-params:v nal-hrd=cbr ");
        int kare = Math.Max(1, fps * Math.Max(1, anahtarKareSn));
        sb.Append($"-g:v {kare} -keyint_min:v {kare} -pix_fmt:v yuv420p ");
        Suzgec(sb, fps, cozunurluk, true);
        return sb.ToString();
    }

    /// <summary>Kanal biçiminden farklı çözünürlük ya da kare hızı için video süzgeci; geçmeli kaynak
    /// dönüştürülürken (yayında her zaman) önce deinterlace edilir. Dönüşüm yapıldıysa true.</summary>
    private static bool Suzgec(StringBuilder sb, int fps, string cozunurluk, bool ilerlemeliGerekli)
    {
        var f = new List<string>();
        var m = Regex.Match(cozunurluk ?? "", @"^(\d+)x(\d+)$");
        bool olcek = m.Success && cozunurluk != KanalCozunurluk;
        bool hiz = fps > 0 && fps != KanalFps;
        if (!KanalIlerlemeli && (olcek || hiz || ilerlemeliGerekli)) f.Add("yadif");
        if (olcek) f.Add($"scale={m.Groups[1].Value}:{m.Groups[2].Value}");
        if (hiz) f.Add($"fps={fps}");
        if (f.Count > 0) sb.Append("-filter:v \"").Append(string.Join(",", f)).Append("\" ");
        return f.Count > 0;
    }
}
