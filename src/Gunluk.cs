/*
 * Appends each message as a millisecond-timestamped line to log/gunluk.log under the data root,
 * under one lock so concurrent writes do not interleave; I/O and access-denied errors are silently
 * dropped.
 */
using System.IO;
using CynoBex.Core;

namespace CynoBex;

// Program günlüğü: her satır zaman damgasıyla veri klasörünün log/gunluk.log dosyasına eklenir.
public static class Gunluk
{
    private static readonly object Kilit = new();

    public static void Yaz(string metin)
    {
        try
        {
            lock (Kilit)
            {
                // The folder is created on every call, so logging keeps working if the folder is
                // deleted while running.
                var klasor = Directory.CreateDirectory(Path.Combine(Ayarlar.VeriKoku, "log")).FullName;
                File.AppendAllText(Path.Combine(klasor, "gunluk.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {metin}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
