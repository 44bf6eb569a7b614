using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using SeldeVia.Core;

namespace SeldeVia.Kits;

/// <summary>Strata (приложение и терминальный запуск моделей) и агент OpenCode для локального
/// OpenAI-совместимого API.</summary>
public static class LocalAiKit
{
    public sealed record Model(string Id, string Name, string Repo, string Quant)
    {
        /// <summary>
        /// The model card, not a download URL.
        /// </summary>
        public string Page => "https://huggingface.co/" + Repo;
        public override string ToString() => Name;
    }

    public static readonly Model[] Models =
    [
        new("qwen3-4b", "Qwen3 4B Q4_K_M", "Qwen/Qwen3-4B-GGUF", "Q4_K_M"),
        new("qwen3-8b", "Qwen3 8B Q4_K_M", "Qwen/Qwen3-8B-GGUF", "Q4_K_M"),
        new("qwen3-14b", "Qwen3 14B Q4_K_M", "Qwen/Qwen3-14B-GGUF", "Q4_K_M"),
        new("qwen3-32b", "Qwen3 32B Q4_K_M", "Qwen/Qwen3-32B-GGUF", "Q4_K_M"),
    ];

    const string Repo = "example-user/Strata";
    public static readonly IdeKit.Product Desktop = new("strata", "Strata", "https://github.com/" + Repo + "/releases/latest", Repo, "Strata-Desktop-{version}-x64.exe");
    static readonly IdeKit.Product Terminal = new("strata-terminal", "Strata Terminal", "https://github.com/" + Repo + "/releases/latest", Repo, "", "strata-terminal-{version}-windows-x64.zip", "strata.exe");
    static readonly IdeKit.Product OpenCode = new("opencode", "OpenCode", "https://opencode.ai/docs/", "sst/opencode", "", "opencode-windows-x64.zip", "opencode.exe");

    static string TerminalExe => Path.Combine(IdeKit.PortableFolder(Terminal), Terminal.Exe);
    static string OpenCodePath => Path.Combine(IdeKit.PortableFolder(OpenCode), OpenCode.Exe);

    /// <summary>
    /// The deployed copy first, then one on PATH (Strata Desktop may bring its own command line).
    /// Null when there is none.
    /// </summary>
    public static string? StrataTerminal => File.Exists(TerminalExe) ? TerminalExe : Exec.Which("strata.exe");
    public static string? OpenCodeExe => File.Exists(OpenCodePath) ? OpenCodePath : Exec.Which("opencode.exe");

    public static Task InstallTerminalAsync(Progress progress, CancellationToken cancel) =>
        IdeKit.InstallAsync(Terminal, true, progress, _ => { }, cancel);

    public static Task DownloadOpenCodeAsync(Progress progress, CancellationToken cancel) =>
        IdeKit.DownloadAsync(OpenCode, true, progress, cancel);

    /// <summary>
    /// OpenCode is portable only: the release zip goes to Portable\OpenCode.
    /// </summary>
    public static Task InstallOpenCodeAsync(Progress progress, Action<bool> stoppable, CancellationToken cancel) =>
        IdeKit.InstallAsync(OpenCode, true, progress, stoppable, cancel);

    /// <summary>
    /// One slot on loopback under the preset Briterel-&lt;id&gt;, which stop names again. The
    /// weights go to the models subfolder of the chosen folder.
    /// </summary>
    public static string[] ModelArgs(Model model, string folder, int port) =>
        ["launch", "--preset", "Briterel-" + model.Id, "--model", model.Repo, "--quant", model.Quant,
         "--models-dir", Path.Combine(folder, "models"), "--host", "127.0.0.1", "--port", port.ToString(CultureInfo.InvariantCulture),
         "--slots", "1", "--output", "json"];

    /// <summary>
    /// Runs Strata Terminal and reads the JSON it prints. A timeout of 0 waits as long as Strata
    /// runs. A failed run throws with Strata's own "error" text when it gave one.
    /// </summary>
    public static async Task<JsonElement> StrataAsync(string[] args, CancellationToken cancel, int timeoutMs)
    {
        var exe = StrataTerminal ?? throw new InvalidOperationException(Lang.T("Сначала разверни Strata Terminal."));
        var result = await Exec.RunAsync(exe, args, null, cancel, timeoutMs: timeoutMs);
        if (result.TimedOut) throw new TimeoutException(Lang.T("Strata не ответила вовремя."));
        JsonElement answer;
        try
        {
            using var json = JsonDocument.Parse(result.Out);
            answer = json.RootElement.Clone();
        }
        // The first line of what it printed instead, for example the reason it did not start.
        catch (JsonException) { throw new InvalidDataException(Lang.F("Strata ответила не JSON · код {0}: {1}", result.Code, result.Out.Trim().Split('\n')[0])); }
        if (!result.Ok)
            throw new InvalidOperationException(answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString() : Lang.F("Strata завершилась с кодом {0}.", result.Code));
        return answer;
    }

    /// <summary>
    /// GET &lt;api&gt;/models of an OpenAI-compatible server: the ids it lists. Each request has
    /// its own ten-second limit, which surfaces as a cancellation the caller did not ask for.
    /// </summary>
    public static async Task<string[]> ModelsAsync(Uri api, CancellationToken cancel, string? key = null)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(TimeSpan.FromSeconds(10));
        using var request = new HttpRequestMessage(HttpMethod.Get, api.AbsoluteUri.TrimEnd('/') + "/models");
        if (key is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var response = await Net.Client.SendAsync(request, limit.Token);
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(limit.Token));
        return [.. json.RootElement.GetProperty("data").EnumerateArray().Select(model => model.GetProperty("id").GetString() ?? "")];
    }

    /// <summary>
    /// An absolute http or https address without credentials, query or fragment, since /models is
    /// appended to it and it is written into opencode.json.
    /// </summary>
    public static Uri Endpoint(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
            || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidOperationException(Lang.T("Укажи адрес API вида http://127.0.0.1:8080/v1."));
        return uri;
    }

    /// <summary>
    /// A project opencode.json with one OpenAI-compatible provider "local" and the model as
    /// default. With envKey, OpenCode takes the key from STRATA_API_KEY in its own environment.
    /// </summary>
    public static string OpenCodeConfig(Uri endpoint, string model, bool envKey)
    {
        var options = new JsonObject { ["baseURL"] = endpoint.AbsoluteUri.TrimEnd('/') };
        if (envKey) options["apiKey"] = "{env:STRATA_API_KEY}";
        return new JsonObject
        {
            ["$schema"] = "https://opencode.ai/config.json",
            ["provider"] = new JsonObject
            {
                ["local"] = new JsonObject
                {
                    ["npm"] = "@ai-sdk/openai-compatible",
                    ["name"] = "Local AI",
                    ["options"] = options,
                    ["models"] = new JsonObject { [model] = new JsonObject { ["name"] = model } },
                },
            },
            ["model"] = "local/" + model,
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
