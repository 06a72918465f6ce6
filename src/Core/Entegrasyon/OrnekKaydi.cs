using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace CynoBex.Core.Entegrasyon;

// Makinede açık olan Selvabex uygulamalarını bilir: port ve süreç kimliği çakışmasın diye.
// Her örnek kendisini yaşamı boyunca kayıtta işaretler.
public sealed class OrnekKaydi : IDisposable
{
    public sealed record Ornek(string Ad, int Pid, int AmcpPort, int ApiPort, string Surum, DateTime Baslangic);

    static string Yol => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelvabexShared", "ornekler.json");

    readonly int _pid = Environment.ProcessId;

    public OrnekKaydi(string ad, int amcp, int api)
    {
        Guncelle(l =>
        {
            // Drop any older entry under this process ID first, so registering twice never leaves
            // two rows for one process.
            l.RemoveAll(o => o.Pid == _pid);           // aynı PID bayat kayıtları
            l.Add(new Ornek(ad, _pid, amcp, api,
                typeof(OrnekKaydi).Assembly.GetName().Version?.ToString() ?? "", DateTime.Now));
        });
    }

    // Yaşayan örnekler. Ölen süreçler (çökme, görev sonlandırma) listeden silinir.
    public static List<Ornek> Oku()
    {
        try
        {
            if (!File.Exists(Yol)) return new();
            var liste = JsonSerializer.Deserialize<List<Ornek>>(File.ReadAllText(Yol)) ?? new();
            // Entries whose process is gone are filtered on read only; the file keeps them until
            // the next write.
            return liste.Where(o => SurecVar(o.Pid)).ToList();
        }
        catch { return new(); }
    }

    // Makinede çalışan bir Selvabex Playout var mı: önce örnek kaydına, sonra süreç adına bakılır.
    public static bool PlayoutCalisiyor()
    {
        // A registry entry is checked before the process name, so a playout that registered under
        // another executable name is still found.
        if (Oku().Any(o => o.Ad.StartsWith("SelvabexPlayout", StringComparison.OrdinalIgnoreCase))) return true;
        Process[] surecler = Process.GetProcessesByName("SelvabexPlayoutStudio");
        // GetProcessesByName returns handles that must be released; only the count is used.
        foreach (var s in surecler) s.Dispose();
        return surecler.Length > 0;
    }

    static bool SurecVar(int pid)
    {
        // GetProcessById throws once the ID is gone, which counts as not running, like any other
        // error.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    // Paylaşılan dosya; yazmadan önce Mutex.
    static void Guncelle(Action<List<Ornek>> islem)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Yol)!);
            // The Global\ prefix makes this one mutex for every session on the machine, not just
            // the current user's.
            using var mutex = new Mutex(false, @"Global\SelvabexShared.Ornekler");
            // A timeout or an abandoned mutex does not stop the write, so two processes may
            // overlap after 2 s.
            try { mutex.WaitOne(2000); } catch (AbandonedMutexException) { }
            try
            {
                // Reading again under the mutex means each change applies to the latest list, not
                // a cached one.
                var liste = Oku();
                islem(liste);
                File.WriteAllText(Yol, JsonSerializer.Serialize(liste, new JsonSerializerOptions { WriteIndented = true }));
            }
            finally { try { mutex.ReleaseMutex(); } catch { } }
        }
        catch { }
    }

    /// <summary>
    /// Removes only this process's entry; a crash leaves it behind until Oku filters it out.
    /// </summary>
    public void Dispose() => Guncelle(l => l.RemoveAll(o => o.Pid == _pid));
}
