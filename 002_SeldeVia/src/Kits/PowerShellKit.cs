using SeldeVia.Core;

namespace SeldeVia.Kits;

// SKELETON (baseline only): the pwsh helper replaces this file.
public static class PowerShellKit
{
    public sealed record Option(string Id, string Label, string Tip);
    public static Option[] Options => throw new NotImplementedException();
    public static string SystemExe => throw new NotImplementedException();
    public static string ProfilePath => throw new NotImplementedException();
    public static string PresetProfile => throw new NotImplementedException();
    public static string PortableDir(Settings s) => throw new NotImplementedException();
    public static KitState State(Settings s) => throw new NotImplementedException();
    public static Task<Latest?> LatestAsync(CancellationToken cancel) => throw new NotImplementedException();
    public static Task<string> DownloadAsync(string kind, Progress progress, CancellationToken cancel) => throw new NotImplementedException();
    public static Task InstallAsync(Settings s, bool force, Progress progress, Action<bool> stoppable, CancellationToken cancel) => throw new NotImplementedException();
    public static Task DeployAsync(Settings s, Progress progress, CancellationToken cancel) => throw new NotImplementedException();
    public static bool Start(Settings s, bool portable) => throw new NotImplementedException();
    public static bool Wanted(Settings s, Option option, Dictionary<string, string> recorded) => throw new NotImplementedException();
    public static bool DefaultOf(Option option, Dictionary<string, string> recorded) => throw new NotImplementedException();
    public static Dictionary<string, bool> Enabled() => throw new NotImplementedException();
    public static Dictionary<string, string> Recorded() => throw new NotImplementedException();
    public static void ApplyProfile() => throw new NotImplementedException();
    public static void CaptureProfile() => throw new NotImplementedException();
}
