// Stand-in for the maker's firewall helper GuvenlikDuvari (Selvabex.Guvenlik, not served; placed in Selvabex.Arayuz,
// the one Selvabex namespace its caller MainWindow.Kartlar.cs imports). Called for MixerMotoru.GuvenlikDuvariGerekli
// (job needing the permission, engine executable): reads the Windows Firewall rules through the HNetCfg.FwPolicy2
// COM object and repairs them with an elevated netsh.
using System.ComponentModel;
using System.Diagnostics;

namespace Selvabex.Arayuz;

public static class GuvenlikDuvari
{
    /// <summary>Programın gelen bağlantılarını engelleyen kuralları siler, izin kuralı yoksa
    /// "<c>program (iş)</c>" adıyla ekler; yönetici izni ister. Başarıda hata null.</summary>
    public static (bool tamam, string? hata) FirlatKesinDurumuOnar(string is_, string exe)
    {
        if (!OperatingSystem.IsWindows()) return (false, OrtakMetin.T("gd_yalniz_windows"));
        var (izin, engelleyen) = Kurallar(exe);
        // Names cmd would read as quotes or variables are left alone.
        var komutlar = engelleyen.Where(n => n.IndexOfAny(['"', '%']) < 0)
            .Select(n => $"netsh advfirewall firewall delete rule name=\"{n}\" dir=in program=\"{exe}\"").ToList();
        if (!izin)
            komutlar.Add($"netsh advfirewall firewall add rule name=\"{Path.GetFileNameWithoutExtension(exe)} ({is_})\" dir=in action=allow program=\"{exe}\" enable=yes profile=any");
        if (komutlar.Count == 0) return (true, null);
        var psi = new ProcessStartInfo("cmd.exe", "/c " + string.Join(" && ", komutlar))
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using var p = Process.Start(psi)!;
            if (!p.WaitForExit(60_000)) return (false, OrtakMetin.T("gd_netsh", "-"));
            CynoBex.Gunluk.Yaz($"Güvenlik duvarı onarımı ({is_}): {exe}, çıkış {p.ExitCode}");
            return p.ExitCode == 0 ? (true, null) : (false, OrtakMetin.T("gd_netsh", p.ExitCode));
        }
        // 1223: the user declined the elevation prompt.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return (false, OrtakMetin.T("gd_izin_yok")); }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>Programa ait etkin, gelen yöndeki kurallar: izin veren var mı, engelleyenlerin adları.
    /// Kurallar okunamazsa izin yok ve engelleyen yok sayılır, onarım yalnız izin kuralı ekler.</summary>
    private static (bool izin, List<string> engelleyen) Kurallar(string exe)
    {
        var engelleyen = new List<string>();
        bool izin = false;
        try
        {
            if (Type.GetTypeFromProgID("HNetCfg.FwPolicy2") is not { } tur) return (false, engelleyen);
            dynamic ilke = Activator.CreateInstance(tur)!;
            foreach (dynamic kural in ilke.Rules)
            {
                // NET_FW_RULE_DIR_IN = 1, NET_FW_ACTION_BLOCK = 0.
                if (!(bool)kural.Enabled || (int)kural.Direction != 1 || kural.ApplicationName is not string uygulama) continue;
                if (!string.Equals(Environment.ExpandEnvironmentVariables(uygulama), exe, StringComparison.OrdinalIgnoreCase)) continue;
                if ((int)kural.Action == 0) engelleyen.Add((string)kural.Name);
                else izin = true;
            }
        }
        catch (Exception ex) { CynoBex.Gunluk.Yaz("Güvenlik duvarı kuralları okunamadı: " + ex.Message); }
        return (izin, engelleyen);
    }
}
