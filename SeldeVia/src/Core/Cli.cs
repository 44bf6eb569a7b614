/*
 * Turns command-line arguments into work and an exit code. TryRun decides whether the arguments
 * are a command-line request at all, attaches to the parent console, and then sends them either to
 * the Basalt server sub-commands or through Parse to State, LatestAsync or RunAsync. Once a
 * command is accepted, log lines are routed to the console through Write and Say. Exit codes
 * follow one scheme throughout: 0 for success, 1 when the work threw or a check failed, and 2 for
 * malformed input, which is followed by the usage text.
 */
using System.Runtime.InteropServices;
using SeldeVia.Kits;

namespace SeldeVia.Core;

/// <summary>
/// Command-line API. Verbs return only after their work has ended, so any
/// script, schedule or AI agent can act on exit codes ('--basalt-server status'
/// for instance) while the window manager never opens.
/// </summary>
public static class Cli
{
    /// <summary>
    /// Printed after every parse error; it covers the verbs Parse accepts, while the Basalt server
    /// sub-commands print their own usage line.
    /// </summary>
    const string Usage =
        "Use: --state | --latest | --run <kit> <download|install> [--mode system|portable] [--force]" +
        " | --basalt-server";

    /// <summary>
    /// Name holds the first argument; Section, Verb, Mode and Force are filled only for --run, and
    /// a null Mode keeps the mode already saved in settings.
    /// </summary>
    public sealed record Command(string Name, string Section = "", string Verb = "",
        string? Mode = null, bool Force = false);

    /// <summary>
    /// Called with -1 (attach to the parent process), so output lands in the terminal that launched
    /// the program; its result is ignored, which is why Say tolerates a missing console.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int processId);

    /// <summary>
    /// Runs a command-line request and returns true once one has been handled.
    /// </summary>
    public static bool TryRun(string[] args, out int exit)
    {
        exit = 0;
        // Not handled, so the caller goes on as usual, when no argument starts with "--" or when
        // "--shots" appears anywhere. Dispatch below looks only at args[0], so "foo --state" gets
        // past this check and then fails in Parse with exit 2.
        if (!args.Any(a => a.StartsWith("--", StringComparison.Ordinal)) || args.Contains("--shots")) return false;
        try
        {
            // Both steps are best effort: the empty catch keeps a missing or odd console from
            // stopping the command, and UTF8Encoding(false) writes no byte-order mark.
            AttachConsole(-1);
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        }
        catch { }
        // Checked before Parse because Parse knows nothing of this verb and would reject it.
        if (args[0] == "--basalt-server")
        {
            exit = BasaltServerAsync(args).GetAwaiter().GetResult();
            return true;
        }
        var error = Parse(args, out var command);
        if (error is not null)
        {
            Say($"[ERROR] {error}");
            Say(Usage);
            exit = 2;
            return true;
        }
        // Subscribed only after parsing succeeds; the Basalt path subscribes its own handler
        // inside BasaltServerAsync, so each log line is printed once.
        Log.Line += (_, level, text) => Write(level, text);
        // command is non-null here because Parse returned no error, and the default arm can only
        // be --run, since Parse builds just three names.
        exit = command!.Name switch
        {
            "--state" => State(),
            "--latest" => LatestAsync().GetAwaiter().GetResult(),
            _ => RunAsync(command!).GetAwaiter().GetResult(),
        };
        return true;
    }

    static void Say(string text)
    {
        // Swallows write failures, such as having no attached console or a closed output stream,
        // so logging can never turn a good result into a crash.
        try { Console.WriteLine(text); } catch { }
    }

    /// <summary>
    /// Drives the related local-AI server from the command line, so agents and
    /// schedules can start and stop it without opening the window: the same
    /// Basalt runtime ('basalt-server'), tuning catalogue and dated plans. Bad
    /// input fails as an exception, never as a process exit from inside a kit.
    /// </summary>
    static async Task<int> BasaltServerAsync(string[] args)
    {
        // After 90 minutes the token cancels whichever operation honours it, and the resulting
        // exception ends up as exit 1 below.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(90));
        Log.Line += (_, level, text) => Write(level, text);
        try
        {
            // List patterns match only an exact argument count, so a missing path or an extra
            // argument falls through to the usage line and exit 2.
            if (args is ["--basalt-server", "catalog", var path])
            {
                var storage = await LocalAiStorage.SuggestAsync(cancel.Token);
                // The data folder is empty when storage suggests none; the api port is fixed at
                // 8080, while the chat port comes from BasaltKit.
                SafeFile.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new
                {
                    data = storage?.Folder ?? "",
                    chat = BasaltKit.Port,
                    api = 8080,
                    models = BasaltKit.Models.Select(model => new
                    { model.Name, model.File, model.Context, prompt = model.ExpertTiers }),
                }));
                return 0;
            }
            if (args is ["--basalt-server", "plan", var planPath])
            {
                // Reads the plan and inspects it without applying anything, then prints a one-line
                // JSON summary that scripts can parse.
                var checks = await BasaltServerKit.InspectAsync(BasaltServerKit.ReadPlan(planPath), cancel.Token);
                Say(System.Text.Json.JsonSerializer.Serialize(new
                {
                    model = checks.Model.Name, gpu = checks.Gpu, download = checks.Weights.Size,
                    free = checks.Free, exists = checks.ExistingSize, data = checks.Plan.Data,
                    api = checks.Plan.Api.AbsoluteUri,
                }));
                return 0;
            }
            if (args is ["--basalt-server", "apply", var applyPath])
            {
                // Progress and status callbacks are discarded, so the outcome shows only through
                // log lines and the exit code.
                await BasaltServerKit.ApplyAsync(BasaltServerKit.ReadPlan(applyPath), Settings.Load(),
                    new Progress(delegate { }), _ => { }, cancel.Token);
                return 0;
            }
            if (args is ["--basalt-server", "status"])
            {
                var state = BasaltServerKit.Status();
                Say(System.Text.Json.JsonSerializer.Serialize(new
                { BasaltServerKit.Running, state.Phase, state.Error }));
                return 0;
            }
            if (args is ["--basalt-server", "start"])
            {
                await BasaltServerKit.StartAsync(cancel.Token);
                return 0;
            }
            if (args is ["--basalt-server", "stop"])
            {
                await BasaltServerKit.StopAsync(cancel.Token);
                return 0;
            }
            if (args is ["--basalt-server", "client-md", var mdPath])
            {
                // A missing saved plan throws, which the catch below turns into a logged error and
                // exit 1.
                var plan = BasaltServerKit.Saved() ?? throw new InvalidOperationException("Apply a Basalt server plan first.");
                SafeFile.WriteAllText(mdPath, BasaltServerKit.ClientMarkdown(plan));
                Say(Path.GetFullPath(mdPath));
                return 0;
            }
            Say("Use: --basalt-server catalog <output.json> | plan|apply <plan.json> | status | start | stop | client-md <output.md>");
            return 2;
        }
        catch (Exception e)
        {
            // Any failure in a kit, including bad input, ends here as a logged message and exit 1,
            // so the process never exits from inside a kit.
            Log.Error(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Every prefix is seven characters wide, plus one space, so message text lines up; levels not
    /// listed here get blank padding.
    /// </summary>
    static void Write(LogLevel level, string text) =>
        Say(level switch
        {
            LogLevel.Ok => "[OK]   ",
            LogLevel.Warn => "[WARN] ",
            LogLevel.Error => "[ERROR]",
            LogLevel.Step => "[STEP] ",
            _ => "       ",
        } + " " + text);

    /// <summary>
    /// Logs how every section currently checks out per mode: exactly what
    /// pressing Check showed on the General tab, without starting the window.
    /// </summary>
    static int State()
    {
        // Five sections times two modes gives ten lines, each describing one section as if that
        // mode were chosen.
        foreach (var section in new[] { "pwsh", "terminal", "python", "vscode", "git" })
            foreach (var mode in new[] { "system", "portable" })
            {
                // Settings are reloaded on every pass so the mode forced here does not carry over
                // into the next section; the default arm is "vscode".
                var s = Settings.Load();
                s.Modes[section] = mode;
                var state = section switch
                {
                    "pwsh" => PowerShellKit.State(s),
                    "terminal" => TerminalKit.State(s),
                    "python" => PythonKit.State(s),
                    "git" => GitKit.State(s),
                    _ => VsCodeKit.State(s),
                };
                // Fixed-width columns: "-" means not installed or not downloaded, and "?" means
                // the latest version is unknown.
                Say($"{section,-9} {mode,-9} installed={(state.Installed ? state.Version : "-"),-14} " +
                    $"latest={(state.Latest.Length > 0 ? state.Latest : "?"),-14} " +
                    $"downloaded={(state.Downloaded.Length > 0 ? Path.GetFileName(state.Downloaded) : "-")}  {state.Where}");
            }
        // SignedIn is nullable and printed as yes, no or "?" when it cannot be told.
        foreach (var a in AiKit.States())
            Say($"ai.{a.Agent.Id,-11} installed={(a.Installed ? a.Version : "-"),-14} latest={(a.Latest.Length > 0 ? a.Latest : "?"),-14} signed-in={(a.SignedIn is { } o ? (o ? "yes" : "no") : "?")}  {a.Exe}");
        // gh is looked up with the saved settings, not per mode, and an empty path means not
        // installed.
        var gh = GhKit.Exe(Settings.Load());
        Say($"gh        installed={(gh.Length > 0 ? GhKit.VersionOf(gh) : "-"),-14} latest={(Versions.Of("gh") is { Length: > 0 } g ? g : "?"),-14} signed-in={(GhKit.SignedIn ? "yes" : "no")}  {gh}");
        // Always 0: this verb reports state and never fails on what it finds.
        return 0;
    }

    static async Task<int> LatestAsync()
    {
        // force: true refreshes release information instead of relying on what is cached.
        await Versions.CheckAsync(force: true);
        // Python contributes two keys per line (exe and zip), and each AI agent adds an "ai." key.
        string[] released = new[] { "pwsh", "pwsh.msi", "terminal", "terminal.winget" }
            .Concat(PythonKit.Lines.SelectMany(l => new[] { PythonKit.VersionKey("exe", l), PythonKit.VersionKey("zip", l) }))
            .Concat(["vscode.system", "vscode.user", "vscode.zip", "git", "gh"])
            .Concat(AiKit.Agents.Select(a => "ai." + a.Id)).ToArray();
        foreach (var key in released) Say($"{key,-14} {(Versions.Of(key) is { Length: > 0 } v ? v : "?")}");
        // Exits 1 if any key has no version, except "terminal.winget", which may legitimately be
        // empty.
        return released.All(k => Versions.Of(k).Length > 0 || k == "terminal.winget") ? 0 : 1;
    }

    /// <summary>
    /// Sections accepted by --run besides those IdeKit.Find recognises.
    /// </summary>
    static readonly string[] Sections = ["pwsh", "terminal", "python", "vscode", "git", "gh", "ai", "opencode"];

    /// <summary>Returns null when valid, else the reason the line is malformed.</summary>
    public static string? Parse(string[] args, out Command? command)
    {
        command = null;
        // ElementAtOrDefault avoids an index exception on empty arguments, which then fail as
        // Unknown option ''.
        var verb = args.ElementAtOrDefault(0) ?? "";
        switch (verb)
        {
            case "--state":
            case "--latest":
                if (args.Length > 1) return $"{verb} takes nothing more, not '{args[1]}'.";
                command = new Command(verb);
                break;
            case "--run":
                var section = args.ElementAtOrDefault(1) ?? "";
                var action = args.ElementAtOrDefault(2) ?? "";
                if (!Sections.Contains(section) && IdeKit.Find(section) is null)
                    return $"Unknown section '{section}'.";
                if (action is not ("download" or "install"))
                    return $"Unknown action '{action}': download or install.";
                string? mode = null;
                bool force = false;
                // Options come after the action, in any order and at most once each. For "--run
                // git install --mode portable --force", i=3 reads "portable" and moves i to 4,
                // then i=5 sets force. A second --mode, once set, falls to the else branch.
                for (int i = 3; i < args.Length; i++)
                {
                    if (args[i] == "--mode" && mode is null)
                        mode = args.ElementAtOrDefault(++i) ?? "";
                    else if (args[i] == "--force" && !force)
                        force = true;
                    else
                        return $"Unknown or repeated option '{args[i]}'.";
                    // Checked after each option, so a trailing "--mode" with no value yields ""
                    // and is rejected here.
                    if (mode is not (null or "system" or "portable"))
                        return $"--mode takes system or portable, not '{mode}'.";
                }
                // A null mode is allowed for opencode; only an explicit system mode is refused.
                if (section == "opencode" && mode == "system")
                    return "OpenCode uses the portable mode.";
                command = new Command(verb, section, action, mode, force);
                break;
            default:
                return $"Unknown option '{verb}'.";
        }
        return null;
    }

    static async Task<int> RunAsync(Command command)
    {
        var (section, verb, force) = (command.Section, command.Verb, command.Force);
        var settings = Settings.Load();
        // The override applies to the loaded settings object that the kits receive below.
        if (command.Mode is not null) settings.Modes[section] = command.Mode;
        var portable = settings.Mode(section) == "portable";
        // Prints at most one line per 10% step. With done=37 and total=100, s=3 and "30%" prints
        // once; when s reaches 10 the step resets, so the next phase reporting through the same
        // callback starts again at 0%. A total of 0 or less is ignored.
        long step = -1;
        Progress progress = (phase, done, total) =>
        {
            if (total <= 0) return;
            var s = done * 10 / total;
            if (s > step) { step = s; Say($"        {phase} {s * 10}%"); }
            if (s >= 10) step = -1;
        };
        // A 60-minute cap; cancellation surfaces as an exception and exit 1.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(60));
        try
        {
            // OpenCode is handled first and ignores the mode, since Parse already refused system.
            if (section == "opencode")
            {
                if (verb == "download") await LocalAiKit.DownloadOpenCodeAsync(progress, cancel.Token);
                else await LocalAiKit.InstallOpenCodeAsync(progress, _ => { }, cancel.Token);
                Log.Ok("done");
                return 0;
            }
            // IDE sections come before the built-in ones and receive the portable flag directly.
            var ide = IdeKit.Find(section);
            if (ide is not null)
            {
                if (verb == "download")
                    await IdeKit.DownloadAsync(ide, portable, progress, cancel.Token);
                else
                    await IdeKit.InstallAsync(ide, portable, progress, _ => { }, cancel.Token);
                Log.Ok("done");
                return 0;
            }
            if (verb == "download")
                switch (section)
                {
                    // For download, system mode fetches the msi package and portable mode fetches
                    // the zip.
                    case "pwsh" when !portable:
                        await PowerShellKit.DownloadAsync("msi", progress, cancel.Token);
                        break;
                    case "pwsh":
                        await PowerShellKit.DownloadAsync("zip", progress, cancel.Token);
                        break;
                    case "python":
                        await PythonKit.DownloadAsync(settings, portable ? "zip" : "exe", progress, cancel.Token);
                        break;
                    case "terminal":
                        await TerminalKit.DownloadAsync(progress, cancel.Token);
                        break;
                    case "git" when !portable:
                        await GitKit.DownloadAsync("system", progress, cancel.Token);
                        break;
                    case "git":
                        await GitKit.DownloadAsync("portable", progress, cancel.Token);
                        break;
                    case "gh":
                    case "ai":
                        // Download is a no-op for gh and ai, yet it still logs done and exits 0.
                        Say("[INFO] nothing to download: installed by its own installer");
                        break;
                    default:
                        // Default is vscode: portable takes the zip, and otherwise the package
                        // kind comes from settings.
                        await VsCodeKit.DownloadAsync(portable ? "zip" : VsCodeKit.Kind(settings), progress, cancel.Token);
                        break;
                }
            else
                switch (section)
                {
                    // For install, portable mode deploys the files rather than running an
                    // installer, and the same pattern holds for terminal, python, git and vscode.
                    case "pwsh" when portable:
                        await PowerShellKit.DeployAsync(settings, progress, cancel.Token);
                        break;
                    case "pwsh":
                        await PowerShellKit.InstallAsync(settings, force, progress, _ => { }, cancel.Token);
                        break;
                    case "terminal" when portable:
                        await TerminalKit.DeployAsync(settings, settings.Option("terminal.preset", true), progress, cancel.Token);
                        break;
                    case "terminal":
                        var terminal = TerminalKit.State(settings);
                        // Installs only when Terminal is missing, a newer release exists or
                        // --force is given; the system settings step still runs every time.
                        if (!terminal.Installed || terminal.Newer == true || force)
                            await TerminalKit.InstallAsync(progress, cancel.Token);
                        TerminalKit.ApplySystemIfWanted(settings);
                        break;
                    case "python" when portable:
                        await PythonKit.DeployAsync(settings, progress, cancel.Token);
                        break;
                    case "python":
                        await PythonKit.InstallAsync(settings, force, progress, _ => { }, cancel.Token);
                        break;
                    case "git" when portable:
                        await GitKit.DeployAsync(settings, progress, cancel.Token);
                        break;
                    case "git":
                        await GitKit.InstallAsync(settings, force, progress, _ => { }, cancel.Token);
                        break;
                    case "gh":
                        // gh follows its own section mode by copying it into the git mode before
                        // GhKit reads the settings.
                        settings.Modes["git"] = settings.Mode(section);
                        await GhKit.InstallAsync(settings, progress, _ => { }, cancel.Token);
                        break;
                    case "ai":
                        // Installs only the agents picked in settings, and no progress is
                        // reported.
                        await AiKit.InstallAllAsync(AiKit.Agents.Where(a => AiKit.Picked(settings, a)), cancel.Token);
                        break;
                    default:
                        if (portable)
                            await VsCodeKit.DeployAsync(settings, progress, cancel.Token);
                        else
                            await VsCodeKit.InstallAsync(settings, force, progress, _ => { }, cancel.Token);
                        break;
                }
            // Reached after any download or install branch without an exception.
            Log.Ok("done");
            return 0;
        }
        catch (Exception e)
        { Log.Error(e.Message); return 1; }
    }
}
