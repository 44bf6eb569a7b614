using SeldeVia.Core;

namespace SeldeVia.Kits;

// SKELETON (baseline only): the basalt helper replaces this file.
public static class BasaltServerKit
{
    public sealed record Plan(string Data, string ModelFile, int Port, string Address, int NetworkPort, string[] Clients, bool AutoStart)
    {
        public Uri Api => throw new NotImplementedException();
    }
    public sealed record Check(Plan Plan, BasaltKit.Model Model, BasaltKit.Weights Weights, long Free, string Gpu, long ExistingSize);
    public sealed record State(string Phase, string? Error);
    public static State Status() => throw new NotImplementedException();
    public static bool Running => false;
    public static Task<int> RunWorkerAsync(bool atLogon) => throw new NotImplementedException();
    public static Plan ReadPlan(string path) => throw new NotImplementedException();
    public static Task<Check> InspectAsync(Plan plan, CancellationToken cancel) => throw new NotImplementedException();
    public static Task ApplyAsync(Plan plan, Settings s, Progress progress, Action<bool> stoppable, CancellationToken cancel) => throw new NotImplementedException();
    public static Task StartAsync(CancellationToken cancel) => throw new NotImplementedException();
    public static Task StopAsync(CancellationToken cancel) => throw new NotImplementedException();
    public static Plan? Saved() => throw new NotImplementedException();
    public static string ClientMarkdown(Plan plan) => throw new NotImplementedException();
    public static string[] Addresses() => throw new NotImplementedException();
    public static string ReadKey() => throw new NotImplementedException();
}
