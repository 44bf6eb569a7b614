using System.Runtime.CompilerServices;

namespace SeldeVia.Tests;

/// <summary>
/// Points the program's package root (Paths.Root) at a fresh temporary folder before any test touches it, so
/// that settings, downloads and logs never land in the build tree; the home folder is a temp one too (with
/// Documents, which reads as empty where the folder does not exist).
/// </summary>
static class TestRoot
{
    public static string Dir { get; } = Path.Combine(Path.GetTempPath(), "seldevia-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("BRITEREL_SYSTEM_ROOT", Dir);
        Directory.CreateDirectory(Path.Combine(Dir, "home", "Documents"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Dir, "home"));
    }
}
