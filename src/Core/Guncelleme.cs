using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Velopack;

namespace CynoBex.Core
{
    /// <summary>Velopack ile güncelleme denetimi, indirme ve uygulama.</summary>
    public static class Guncelleme
    {
        /// <summary>Ortam değişkeni verilmediğinde kullanılan güncelleme adresi.</summary>
        public const string VarsayilanAdres = "https://vendor.example/mixer-update";

        /// <summary>Güncelleme adresi; <c>CYNOBEX_UPDATE_URL</c> doluysa o kullanılır.</summary>
        public static string Adres => Environment.GetEnvironmentVariable("CYNOBEX_UPDATE_URL") is { Length: > 0 } e
            ? e : VarsayilanAdres;

        private static UpdateManager? _um;
        private static UpdateInfo? _bilgi;

        /// <summary>
        /// The manager is created once from the address read on first use; later changes to the
        /// environment variable are ignored.
        /// </summary>
        private static UpdateManager Yonetici => _um ??= new UpdateManager(Adres);

        /// <summary>Uygulama Velopack ile kurulu mu; denetlenemezse false.</summary>
        public static bool Kurulu
        {
            // Any error from Velopack is treated as "not installed", so checks are skipped rather
            // than thrown.
            get { try { return Yonetici.IsInstalled; } catch { return false; } }
        }

        /// <summary>Kurulu sürüm; okunamazsa uygulamanın kendi sürümü.</summary>
        public static string SimdikiSurum
        {
            get { try { return Yonetici.CurrentVersion?.ToString() ?? Views.MainWindow.Surum; } catch { return Views.MainWindow.Surum; } }
        }

        /// <summary>Güncelleme arar; yeni sürüm varsa numarasını, yoksa ya da kurulu değilse null döndürür.</summary>
        public static async Task<string?> DenetleAsync()
        {
            if (!Kurulu) return null;
            // The check result is kept because downloading and applying both require it.
            _bilgi = await Yonetici.CheckForUpdatesAsync();
            return _bilgi?.TargetFullRelease?.Version?.ToString();
        }

        /// <summary>Bulunan sürümün geçerli dildeki notları.</summary>
        public static string Notlar => SurumNotlari.Sec(_bilgi?.TargetFullRelease?.NotesMarkdown, Dil.Kod);

        /// <summary>Kurulu sürümün uygulamaya gömülü notları.</summary>
        public static string KuruluNotlar
        {
            get
            {
                using var akis = typeof(Guncelleme).Assembly.GetManifestResourceStream("release-notes.md");
                // An assembly without the embedded notes resource gives an empty string.
                return akis is null ? "" : SurumNotlari.Sec(new StreamReader(akis).ReadToEnd(), Dil.Kod);
            }
        }

        /// <summary>İndirilen güncellemeyi uygular ve uygulamayı yeniden başlatır.</summary>
        public static void UygulaVeBaslat()
        {
            // DenetleAsync must find an update first; calling this before that throws.
            if (_bilgi is null) throw new InvalidOperationException("Önce güncelleme denetlenmeli.");
            Yonetici.ApplyUpdatesAndRestart(_bilgi.TargetFullRelease);
        }

        /// <summary>Bulunan güncellemeyi indirir; ilerleme yüzde olarak bildirilir.</summary>
        public static async Task IndirAsync(Action<int> ilerleme, CancellationToken iptal = default)
        {
            // The progress callback receives whole-number percentages from Velopack.
            if (_bilgi is null) throw new InvalidOperationException("Önce güncelleme denetlenmeli.");
            await Yonetici.DownloadUpdatesAsync(_bilgi, ilerleme, iptal);
        }

        /// <summary>Uygulama kapanınca güncellemeyi uygular ve verilen argümanlarla yeniden başlatır.</summary>
        public static void CikistaUygula(string[] yenidenBaslatArgumanlari)
        {
            if (_bilgi is null) throw new InvalidOperationException("Önce güncelleme denetlenmeli.");
            // This waits for this process to exit, then applies the update and restarts with the
            // given arguments.
            Yonetici.WaitExitThenApplyUpdates(_bilgi.TargetFullRelease, silent: false, restart: true,
                restartArgs: yenidenBaslatArgumanlari);
        }
    }
}
