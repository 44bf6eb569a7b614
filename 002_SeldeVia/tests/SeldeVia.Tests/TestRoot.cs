using System.Runtime.CompilerServices;

namespace SeldeVia.Tests;

/// <summary>
/// Points the program's package root (Paths.Root) at a fresh temporary folder before any test touches it, so
/// that settings, downloads and logs never land in the build tree or the home folder.
/// </summary>
static class TestRoot
{
    public static string Dir { get; } = Path.Combine(Path.GetTempPath(), "seldevia-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("BRITEREL_SYSTEM_ROOT", Dir);
        // The user's profile (HOME on Linux) too: files kept there, such as .wslconfig, stay in the temp folder.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Dir, "home")).FullName);
    }
}
