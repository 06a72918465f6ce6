/*
 * Before any test runs, the module initializer creates a temp data folder for each process and
 * points CYNOBEX_DATA at it.
 */
using System.Runtime.CompilerServices;
using Xunit;

// Testler ortam değişkenlerini (CYNOBEX_DATA…) paylaşır: sırayla çalışırlar.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CynoBex.Tests;

internal static class TestOrtami
{
    public static readonly string VeriKoku = Path.Combine(Path.GetTempPath(), "cynobex-test-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Kur()
    {
        Directory.CreateDirectory(VeriKoku);
        Environment.SetEnvironmentVariable("CYNOBEX_DATA", VeriKoku);
    }
}
