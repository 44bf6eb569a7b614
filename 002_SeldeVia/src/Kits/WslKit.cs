using SeldeVia.Core;

namespace SeldeVia.Kits;

// SKELETON (baseline only): the wsl helper replaces this file.
public static class WslKit
{
    public sealed record Distro(string Name, string Disk);
    public static Task RunAsync(CancellationToken cancel, params string[] args) => throw new NotImplementedException();
    public static string[] OnlineDistros => throw new NotImplementedException();
    public static string Root(Settings s) => throw new NotImplementedException();
    public static List<Distro> Distros() => throw new NotImplementedException();
    public static string ValidateRoot(string path, string? sysRoot) => throw new NotImplementedException();
    public static bool IsDistroName(string name) => throw new NotImplementedException();
    public static Task InstallAsync(Settings s, string source, string name, CancellationToken cancel) => throw new NotImplementedException();
    public static Task<string> ExportAsync(Settings s, Distro distro, bool vhdx, CancellationToken cancel, bool allowShutdown = false) => throw new NotImplementedException();
    public static Task CloneAsync(Settings s, Distro distro, string name, CancellationToken cancel) => throw new NotImplementedException();
    public static Task MoveAsync(Settings s, Distro distro, CancellationToken cancel, bool allowShutdown) => throw new NotImplementedException();
    public static Task RemoveAsync(Settings s, Distro distro, CancellationToken cancel, bool allowShutdown) => throw new NotImplementedException();
    public static Task LinuxPresetAsync(Distro distro, string preset, CancellationToken cancel) => throw new NotImplementedException();
    public static Task ImportAsync(Settings s, string name, string path, CancellationToken cancel) => throw new NotImplementedException();
    public static void ApplyHostPreset() => throw new NotImplementedException();
    public static List<Distro> PlanRegister(Settings s) => throw new NotImplementedException();
    public static bool HasSavedConfig(Settings s) => throw new NotImplementedException();
    public static Task<bool> UpdateAsync(Progress progress, Action<bool> stoppable, CancellationToken cancel) => throw new NotImplementedException();
    public static Task RegisterAsync(Settings s, List<Distro> distros, CancellationToken cancel) => throw new NotImplementedException();
    public static Task RestoreHostConfigAsync(Settings s, CancellationToken cancel) => throw new NotImplementedException();
    public static void SaveHostConfig(Settings s) => throw new NotImplementedException();
    public static Task LinuxScriptAsync(Distro distro, string script, CancellationToken cancel, string user, params string[] args) => throw new NotImplementedException();
    public static Task LinuxInputAsync(Distro distro, string[] command, string stdin, CancellationToken cancel) => throw new NotImplementedException();
}
