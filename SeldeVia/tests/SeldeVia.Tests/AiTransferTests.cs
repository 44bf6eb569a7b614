/*
 * Builds a source home with two agent profiles in a temporary folder, exports chosen chats and
 * data to a zip through AiTransferKit, then points HOME at a fresh target home and checks the
 * inventory, inspect, import and rollback results. The constructor links a real Python into the
 * portable folder the settings name, and Dispose restores the saved variables and deletes the
 * folder. Run fills a default for every kit argument, so each test names only what it varies. Each
 * import is a preview that returns plan_token, followed by a real run that passes that token and
 * the same job id.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldeVia.Core;
using SeldeVia.Kits;
using Xunit;

namespace SeldeVia.Tests;

/// <summary>
/// AgentTransfer/transfer.py run through AiTransferKit on agent profiles made in temporary home folders. The
/// script finds the profiles under HOME, so these tests switch HOME and run alone.
/// </summary>
[Collection(AloneCollection.Name)]
public sealed class AiTransferTests : IDisposable
{
    /// <summary>
    /// A chat key is an app prefix, a colon and the file's path under that app's profile folder,
    /// matching the files the constructor writes.
    /// </summary>
    private const string Session = "claude:projects/C--Old-app/s1.jsonl";
    private const string Codex = "codex:sessions/2026/01/02/rollout-1.jsonl";
    /// <summary>
    /// The two data categories that inventory reports as default; claude:extras is listed too but
    /// is not default.
    /// </summary>
    private static readonly string[] Data = ["claude:memory", "claude:settings"];
    private readonly string _temp = Directory.CreateTempSubdirectory("transfer-").FullName;
    /// <summary>
    /// Captured before the constructor changes any of these, so Dispose can put them back;
    /// restoring a null value removes the variable again.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = new[] { "HOME", "CODEX_HOME", "APPDATA", "PATH" }
        .ToDictionary(name => name, Environment.GetEnvironmentVariable);
    private readonly string _zip;
    /// <summary>
    /// Passed to AiTransferKit on every Run; its Folders entry is how the kit reaches the linked
    /// interpreter.
    /// </summary>
    private readonly Settings _settings = new();
    /// <summary>
    /// Project root written into the session cwd fields; the import tests either map it to a folder
    /// under _temp or allow it unmapped.
    /// </summary>
    private const string Old = @"C:\Old";

    public AiTransferTests()
    {
        // PythonKit.ExecutableFor finds python.exe in the portable folder of line 3.12: here a link to the real
        // interpreter (a pyenv shim on PATH picks its program by the name it is called with).
        var python = Path.Combine(_temp, "Python");
        Directory.CreateDirectory(python);
        // Asks python3 for its own absolute executable so that the link points at the interpreter
        // itself; this blocks on the result because a constructor cannot await.
        var real = Exec.RunAsync(Exec.Which("python3")!, ["-c", "import sys; print(sys.executable)"]).GetAwaiter().GetResult().Out.Trim();
        File.CreateSymbolicLink(Path.Combine(python, "python.exe"), real);
        _settings.Folders[PythonKit.PortableKey("3.12")] = python;
        // Cleared so that only HOME, which is set next, locates the profiles.
        Environment.SetEnvironmentVariable("CODEX_HOME", null);
        Environment.SetEnvironmentVariable("APPDATA", null);
        var home = Home("source");
        // A summary line, which inventory reports as the chat title, followed by a user line whose
        // cwd lies under Old.
        Write(home, ".claude/projects/C--Old-app/s1.jsonl", "{\"type\":\"summary\",\"summary\":\"Fix the build\"}\n"
            + Json(new { type = "user", cwd = Old + @"\app", message = new { role = "user", content = "hi" } }));
        Write(home, ".claude/projects/C--Old-app/memory/MEMORY.md", "- build notes\n");
        Write(home, ".claude/settings.json", "{\"theme\":\"dark\"}");
        // A sign-in file; the import test checks that it never reaches the target home.
        Write(home, ".claude/.credentials.json", "{\"token\":\"secret\"}");
        Write(home, ".claude/todos/a.json", "[]");
        Write(home, ".codex/sessions/2026/01/02/rollout-1.jsonl", Json(new { type = "session_meta", payload = new { cwd = Old + @"\app", cli_version = "0.50.0" } }));
        // An archived session that inventory flags as archived; no test exports it.
        Write(home, ".codex/archived_sessions/rollout-0.jsonl", Json(new { type = "session_meta", payload = new { cwd = Old } }));
        _zip = Path.Combine(_temp, "copy.zip");
    }

    public void Dispose()
    {
        // Runs even when a test has changed PATH or moved HOME, because the tests share one
        // process.
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(_temp, true);
    }

    private static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Each call moves HOME to a new folder, which is how ExportToNewHome switches from the source
    /// home to the target home.
    /// </summary>
    private string Home(string name)
    {
        var home = Path.Combine(_temp, name);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        return home;
    }

    private static void Write(string home, string relative, string text)
    {
        var path = Path.Combine(home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// The job defaults to a fresh Guid, so a preview and its apply must pass the same job
    /// explicitly; path! lets inventory pass null.
    /// </summary>
    private Task<JsonElement> Run(string command, string? path, bool preview, string[]? chats = null, string[]? data = null,
        Dictionary<string, string>? mapping = null, bool overwrite = false, bool allowPaths = false, bool allowNewer = false,
        bool merge = false, string? token = null, Guid job = default) =>
        AiTransferKit.RunAsync(_settings, command, path!, job == default ? Guid.NewGuid() : job, preview, chats ?? [], data ?? [],
            mapping ?? [], overwrite, allowPaths, allowNewer, merge, token, CancellationToken.None);

    /// <summary>
    /// Maps each action to its count; xUnit's dictionary equality then also proves that no other
    /// action appears.
    /// </summary>
    private static Dictionary<string, int> Counts(JsonElement result) =>
        result.GetProperty("counts").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt32());

    /// <summary>Exports the Claude session, the Codex session and the default Claude data, then moves to a new home.</summary>
    private async Task<string> ExportToNewHome()
    {
        var done = await Run("export", _zip, false, [Session, Codex], Data);
        Assert.True(done.GetProperty("bytes").GetInt64() > 0);
        return Home("target");
    }

    [Fact]
    public async Task InventoryFindsSessionsAndProfileDataButNoSignIn()
    {
        // Inventory reads the live HOME, so it takes no path.
        var found = await Run("inventory", null, true);

        var chats = found.GetProperty("chats").EnumerateArray().ToDictionary(c => c.GetProperty("key").GetString()!);
        Assert.Equal("Fix the build", chats[Session].GetProperty("title").GetString());
        Assert.Equal(Old + @"\app", chats[Codex].GetProperty("cwd").GetString());
        Assert.True(chats["codex:archived_sessions/rollout-0.jsonl"].GetProperty("archived").GetBoolean());
        var data = found.GetProperty("categories").EnumerateArray()
            .ToDictionary(c => c.GetProperty("key").GetString()!, c => c.GetProperty("default").GetBoolean());
        Assert.Equal(new Dictionary<string, bool> { ["claude:memory"] = true, ["claude:settings"] = true, ["claude:extras"] = false }, data);
        var states = found.GetProperty("sources").EnumerateArray().ToDictionary(s => s.GetProperty("app").GetString()!, s => s.GetProperty("state").GetString());
        // Relies on the kit listing the five apps in a fixed order and on the dictionary keeping
        // insertion order; two are found.
        Assert.Equal(["found", "missing", "found", "missing", "missing"], states.Values);
    }

    [Fact]
    public async Task AnUnpackedCopyIsReadAndItsMissingFilesMakeSessionsArchiveOnly()
    {
        await ExportToNewHome();
        var folder = Path.Combine(_temp, "unpacked");
        System.IO.Compression.ZipFile.ExtractToDirectory(_zip, folder);
        // Deleting one exported session from the unpacked copy makes that chat incomplete, adds
        // one warning and marks the codex source partial.
        File.Delete(Path.Combine(folder, "files/codex/sessions/2026/01/02/rollout-1.jsonl"));

        var copy = await Run("inspect", folder, true);

        var complete = copy.GetProperty("chats").EnumerateArray()
            .ToDictionary(c => c.GetProperty("key").GetString()!, c => c.GetProperty("complete").GetBoolean());
        Assert.Equal(new Dictionary<string, bool> { [Session] = true, [Codex] = false }, complete);
        Assert.Equal(1, copy.GetProperty("warnings").GetInt32());
        Assert.Equal("partial", copy.GetProperty("sources").EnumerateArray().Single(s => s.GetProperty("app").GetString() == "codex").GetProperty("state").GetString());
    }

    [Fact]
    public async Task ImportMapsProjectPathsAndRollbackUndoesIt()
    {
        var home = await ExportToNewHome();
        // Maps C:\Old to _temp/New, so the cwd C:\Old\app becomes New/app.
        var mapping = new Dictionary<string, string> { [Old] = Path.Combine(_temp, "New") };
        var job = Guid.NewGuid();

        var plan = await Run("import", _zip, true, [Session, Codex], Data, mapping, job: job);
        // Four adds: two chats and one file for each of the two data categories.
        Assert.Equal(new Dictionary<string, int> { ["ADD"] = 4 }, Counts(plan));
        Assert.Equal(0, plan.GetProperty("foreign").GetInt32());
        // The folder name replaces every character outside A-Z, a-z and 0-9 with '-', the same
        // form that turns C:\Old\app into C--Old-app.
        var project = Path.Combine(home, ".claude", "projects", Regex.Replace(Path.Combine(_temp, "New", "app"), "[^A-Za-z0-9]", "-"));
        Assert.Contains(Path.Combine(project, "s1.jsonl"), File.ReadAllText(plan.GetProperty("plan").GetString()!));

        var done = await Run("import", _zip, false, [Session, Codex], Data, mapping, token: plan.GetProperty("plan_token").GetString(), job: job);
        var text = File.ReadAllText(Path.Combine(project, "s1.jsonl"));
        Assert.Contains(Path.Combine(_temp, "New"), text);
        // The source text holds the path JSON-escaped, so the old root appears as C:\\Old with two
        // backslashes.
        Assert.DoesNotContain(@"C:\\Old", text);
        Assert.True(File.Exists(Path.Combine(project, "memory", "MEMORY.md")));
        Assert.False(File.Exists(Path.Combine(home, ".claude", ".credentials.json")));

        var journal = done.GetProperty("journal").GetString();
        // The rollback preview shows one REMOVE for each of the four added files.
        Assert.Equal(new Dictionary<string, int> { ["REMOVE"] = 4 }, Counts(await Run("rollback", journal, true)));
        await Run("rollback", journal, false);
        // Only files are enumerated, so empty folders left after the rollback do not fail this
        // check.
        Assert.Empty(Directory.EnumerateFiles(home, "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Overwrite turns the clashing settings and memory into REPLACE, while merge changes only
    /// memory, to MERGE; the identical session is SAME in every case.
    /// </summary>
    [Theory]
    [InlineData(false, false, "CONFLICT", "CONFLICT")]
    [InlineData(true, false, "REPLACE", "REPLACE")]
    [InlineData(false, true, "CONFLICT", "MERGE")]
    public async Task PlanFollowsOverwriteAndMemoryMerge(bool overwrite, bool merge, string settings, string memory)
    {
        var home = await ExportToNewHome();
        // Uses the source project folder name, so the unmapped import lands on exactly these
        // files.
        var project = ".claude/projects/C--Old-app/";
        Write(home, ".claude/settings.json", "{\"theme\":\"light\"}");
        Write(home, project + "memory/MEMORY.md", "- local notes\n");
        // A byte-for-byte copy of the exported session, which the plan reports as SAME.
        Write(home, project + "s1.jsonl", File.ReadAllText(Path.Combine(_temp, "source", project, "s1.jsonl")));

        var plan = await Run("import", _zip, true, [Session], Data, overwrite: overwrite, allowPaths: true, merge: merge);
        var lines = File.ReadAllLines(plan.GetProperty("plan").GetString()!);

        Assert.Contains(lines, l => l.StartsWith(settings) && l.Contains("settings.json"));
        Assert.Contains(lines, l => l.StartsWith(memory) && l.Contains("MEMORY.md"));
        Assert.Contains(lines, l => l.StartsWith("SAME") && l.Contains("s1.jsonl"));
        if (memory == "MERGE")
        {
            var job = Guid.NewGuid();
            // A real merge run; the result keeps the local line first and appends the exported
            // one.
            plan = await Run("import", _zip, true, [Session], Data, merge: true, job: job);
            await Run("import", _zip, false, [Session], Data, allowPaths: true, merge: true, token: plan.GetProperty("plan_token").GetString(), job: job);
            Assert.Equal("- local notes\n- build notes\n", File.ReadAllText(Path.Combine(home, project, "memory/MEMORY.md")));
        }
    }

    [Fact]
    public async Task ImportStopsOnUnmappedPathsAndOnAChangedPlan()
    {
        await ExportToNewHome();
        var job = Guid.NewGuid();
        var plan = await Run("import", _zip, true, [Codex], [], job: job);
        // The session's cwd lies under the unmapped Old root, so it counts as one foreign path.
        Assert.Equal(1, plan.GetProperty("foreign").GetInt32());
        var token = plan.GetProperty("plan_token").GetString();

        // Without allowPaths, the apply of a plan with a foreign path is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run("import", _zip, false, [Codex], [], token: token, job: job));
        // Adding Data changes the selection from the previewed one, so the token no longer matches
        // and the apply is refused even with allowPaths.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run("import", _zip, false, [Codex], Data, allowPaths: true, token: token, job: job));
        // The same selection as the preview, plus allowPaths, goes through.
        await Run("import", _zip, false, [Codex], [], allowPaths: true, token: token, job: job);
    }

    [Fact]
    public async Task RollbackRefusesFilesChangedSinceTheImport()
    {
        var home = await ExportToNewHome();
        var job = Guid.NewGuid();
        // No chats are selected, so the journal records only the settings file and the memory
        // file.
        var plan = await Run("import", _zip, true, [], Data, job: job);
        var journal = (await Run("import", _zip, false, [], Data, token: plan.GetProperty("plan_token").GetString(), job: job)).GetProperty("journal").GetString();
        Write(home, ".claude/settings.json", "{\"theme\":\"edited\"}");

        // The file edited after the import becomes a CONFLICT, and the untouched memory file stays
        // a REMOVE.
        Assert.Equal(new Dictionary<string, int> { ["CONFLICT"] = 1, ["REMOVE"] = 1 }, Counts(await Run("rollback", journal, true)));
        // A rollback with a conflict is refused and leaves the edited file in place.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run("rollback", journal, false));
        Assert.True(File.Exists(Path.Combine(home, ".claude/settings.json")));
    }

    /// <summary>
    /// The fake codex reports 0.40.1, which is older than the session's cli_version 0.50.0, so the
    /// session is a CONFLICT unless allowNewer makes it an ADD.
    /// </summary>
    [Theory]
    [InlineData(false, "CONFLICT")]
    [InlineData(true, "ADD")]
    public async Task SessionsFromANewerCodexWaitForPermission(bool allowNewer, string action)
    {
        await ExportToNewHome();
        var bin = Path.Combine(_temp, "bin");
        Write(_temp, "bin/codex", "#!/bin/sh\necho codex-cli 0.40.1\n");
        // Read and execute bits only, which is enough for the shell script to run as codex from
        // PATH.
        File.SetUnixFileMode(Path.Combine(bin, "codex"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // Prepends bin to the saved PATH; Dispose restores the original value.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + _saved["PATH"]);

        var plan = await Run("import", _zip, true, [Codex], [], allowNewer: allowNewer);

        Assert.Equal(new Dictionary<string, int> { [action] = 1 }, Counts(plan));
    }
}
