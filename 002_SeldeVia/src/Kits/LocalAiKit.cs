using System.Text.Json;
using SeldeVia.Core;

namespace SeldeVia.Kits;

// SKELETON (baseline only): the localai helper replaces this file.
public static class LocalAiKit
{
    public sealed record Model(string Id, string Name, string Page);
    public static Model[] Models => throw new NotImplementedException();
    public static IdeKit.Product Desktop => throw new NotImplementedException();
    public static string? StrataTerminal => throw new NotImplementedException();
    public static string? OpenCodeExe => throw new NotImplementedException();
    public static Task InstallTerminalAsync(Progress progress, CancellationToken cancel) => throw new NotImplementedException();
    public static Task DownloadOpenCodeAsync(Progress progress, CancellationToken cancel) => throw new NotImplementedException();
    public static Task InstallOpenCodeAsync(Progress progress, Action<bool> stoppable, CancellationToken cancel) => throw new NotImplementedException();
    public static string[] ModelArgs(Model model, string folder, int port) => throw new NotImplementedException();
    public static Task<JsonElement> StrataAsync(string[] args, CancellationToken cancel, int timeoutMs) => throw new NotImplementedException();
    public static Task<string[]> ModelsAsync(Uri api, CancellationToken cancel, string? key = null) => throw new NotImplementedException();
    public static Uri Endpoint(string text) => throw new NotImplementedException();
    public static string OpenCodeConfig(Uri api, string model, bool envKey) => throw new NotImplementedException();
}
