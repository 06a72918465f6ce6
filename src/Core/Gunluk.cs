using System.IO;
using CynoBex.Core;

namespace CynoBex;

// Program günlüğü: her satır zaman damgasıyla veri klasöründeki gunluk.log dosyasına eklenir.
public static class Gunluk
{
    private static readonly object Kilit = new();

    public static void Yaz(string metin)
    {
        try
        {
            lock (Kilit)
            {
                Directory.CreateDirectory(Ayarlar.VeriKoku);
                File.AppendAllText(Path.Combine(Ayarlar.VeriKoku, "gunluk.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {metin}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
