/*
 * Runs a transfer command through an external Python 3.12 script started as a child process. The
 * request goes in as one JSON object on standard input, and the result comes back as a marked JSON
 * line on standard output. The state directory, under the app's state path, is handed to the
 * script with each request.
 */
using System.Text.Json;
using SeldeVia.Core;

namespace SeldeVia.Kits;

public static class AiTransferKit
{
    /// <summary>
    /// Only output lines starting with this marker carry the reply, so any other text the script
    /// prints is ignored.
    /// </summary>
    private const string ResultPrefix = "::transfer::";
    public static string State => Path.Combine(Paths.State, "agent-transfer");

    public static async Task<JsonElement> RunAsync(Settings settings, string command, string path, Guid job, bool preview,
        string[]? chats, string[]? categories, Dictionary<string, string>? mapping, bool overwrite,
        bool allowSavedPaths, bool allowNewer, bool mergeMemory, string? planToken, CancellationToken cancel)
    {
        var python = PythonKit.ExecutableFor(settings, "3.12");
        if (python is null)
            throw new InvalidOperationException(Lang.T("Для переноса установи Python 3.12 в разделе «Среда» или разверни его портативную сборку."));
        var script = Path.Combine(AppContext.BaseDirectory, "AgentTransfer", "transfer.py");
        // Serialized with member names as written, so job goes out as id and allowSavedPaths as
        // allow_saved_paths.
        var request = new { command, path, id = job, preview, chats, categories, mapping, overwrite, state = State,
            allow_saved_paths = allowSavedPaths, allow_newer = allowNewer, merge_memory = mergeMemory, plan_token = planToken };
        // -E makes the interpreter ignore PYTHON* variables, -B stops it writing .pyc files, and
        // -X utf8 forces UTF-8 mode.
        var arguments = new[] { "-E", "-B", "-X", "utf8", script };
        var result = await Exec.RunAsync(python, arguments, null, cancel,
            environment: new Dictionary<string, string>
            {
                ["PYTHON_ZSTANDARD_IMPORT_POLICY"] = "cext"
            },
            workingDirectory: Path.GetDirectoryName(script), input: JsonSerializer.Serialize(request));
        // If several marker lines appear, the last one wins.
        var lastResult = result.Out.Split('\n').LastOrDefault(line => line.StartsWith(ResultPrefix, StringComparison.Ordinal));
        // A zero exit code with no marker line still counts as failure.
        if (!result.Ok || lastResult is null)
        {
            Log.Warn(Lang.F("Движок переноса завершился с кодом {0}.", result.Code));
            throw new InvalidOperationException(Lang.T("Проверь, что Python 3.12 запускается и файлы переноса на месте."));
        }
        using var document = JsonDocument.Parse(lastResult[ResultPrefix.Length..]);
        // An error property takes precedence over any result.
        if (document.RootElement.TryGetProperty("error", out var error)) throw new InvalidOperationException(error.GetString());
        // Clone is needed because the document is disposed on return, which would leave the
        // element unusable.
        return document.RootElement.GetProperty("result").Clone();
    }
}
