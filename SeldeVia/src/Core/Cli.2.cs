/*
 * Turns command-line options into calls on the kits and returns an exit code for the terminal.
 * TryRun decides whether the terminal path applies, then Parse checks the arguments and builds a
 * Command. Next, the shared Log is hooked to the console, and the command runs to completion on
 * the calling thread. Each kit gets the loaded Settings, which are changed in memory where a
 * --mode option or a dependent section needs it.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SeldeVia.Kits;

namespace SeldeVia.Core;

/// <summary>
/// Drives the same Settings and the same kits as the window, from a terminal only, so a
/// factory machine can be set up with no window and no focus to manage. Returns false when
/// no argument is an option or when screenshots are asked for (--shots), so those still get
/// the window.
/// </summary>
public static class Cli
{
    const string Usage = "Use: --state | --latest | --run <pwsh|terminal|python|vscode|git|gh|ai> <download|install> [--mode system|portable] [--force]";

    // On Windows a WinExe has no console attached; attach the parent's so output reaches the
    // terminal. A failure to attach is ignored.
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int processId);

    /// <summary>
    /// When this returns true, exit is 0 on success, 1 when a run or version check fails, and 2
    /// when the arguments do not parse.
    /// </summary>
    public static bool TryRun(string[] args, out int exit)
    {
        exit = 0;
        if (!args.Any(a => a.StartsWith("--", StringComparison.Ordinal)) || args.Contains("--shots"))
            return false;

        // -1 asks for the parent process's console; UTF-8 without a byte order mark is set so text
        // reaches the terminal intact, and the empty catch keeps a missing console from stopping
        // the run.
        try { AttachConsole(-1); Console.OutputEncoding = new UTF8Encoding(false); } catch { }

        if (Parse(args, out var cmd) is { } bad) { Say("[ERROR] " + bad); Say(Usage); exit = 2; return true; }

        // Hooked only after parsing succeeds, so kit log lines from here on are echoed with a
        // level mark.
        Log.Line += (_, level, text) => Write(level, text);
        // GetAwaiter().GetResult() blocks until the task ends and rethrows its exception unwrapped
        // rather than as an AggregateException.
        exit = cmd.Name switch
        {
            "--state" => State(),
            "--latest" => LatestAsync().GetAwaiter().GetResult(),
            _ => RunAsync(cmd).GetAwaiter().GetResult(),
        };
        return true;
    }

    /// <summary>
    /// The sections that --run accepts.
    /// </summary>
    static readonly string[] Sections = ["pwsh", "terminal", "python", "vscode", "git", "gh", "ai"];

    /// <summary>
    /// Returns an error message and a null command, or null and a command. For example, "--run git
    /// install --mode portable --force" gives Command("--run", "git", "install", "portable", true),
    /// while a second --force or --mode falls through to the last else and is rejected.
    /// </summary>
    public static string Parse(string[] args, out Command? command)
    {
        command = null;
        // The option must come first: "foo --state" is rejected as Unknown option 'foo'.
        var a0 = args.ElementAtOrDefault(0) ?? "";
        if (a0 is "--state" or "--latest")
        {
            if (args.Length > 1) return $"{a0} takes nothing more, not '{args[1]}'.";
            command = new Command(a0);
            return null;
        }
        if (a0 != "--run") return $"Unknown option '{a0}'.";

        var section = args.ElementAtOrDefault(1) ?? "";
        var verb = args.ElementAtOrDefault(2) ?? "";
        if (!Sections.Contains(section)) return $"Unknown section '{section}'.";
        if (verb != "download" && verb != "install") return $"Unknown action '{verb}': download or install.";

        string mode = null; var force = false;
        for (var i = 3; i < args.Length; i++)
            if (args[i] == "--mode" && mode is null)
            {
                // ++i consumes the value so the loop skips it, and a trailing --mode with no value
                // reads as "" and is rejected.
                mode = args.ElementAtOrDefault(++i) ?? "";
                if (mode != "system" && mode != "portable") return $"--mode takes system or portable, not '{mode}'.";
            }
            else if (args[i] == "--force" && !force) force = true;
            else return $"Unknown or repeated option '{args[i]}'.";

        command = new Command(a0, section, verb, mode, force);
        return null;
    }

    /// <summary>
    /// Console write errors are swallowed so output problems never end a run.
    /// </summary>
    static void Say(string text) { try { Console.WriteLine(text); } catch { } }

    static void Write(LogLevel level, string text)
    {
        // Every mark is seven characters wide, so the text after it lines up in a column.
        var mark = level switch { LogLevel.Ok => "[OK]   ", LogLevel.Warn => "[WARN] ", LogLevel.Error => "[ERROR]", LogLevel.Step => "[STEP] ", _ => "       " };
        Say(mark + " " + text);
    }

    /// <summary>Machine-readable state: one line per (kit, mode), for scripts and checks.</summary>
    static int State()
    {
        // Ten lines come from five kits times two modes, and Settings are loaded fresh each pass
        // so one pass's mode override does not leak into the next. Any kit not matched in the
        // switch falls to VsCodeKit.
        foreach (var k in new[] { "pwsh", "terminal", "python", "vscode", "git" })
            foreach (var m in new[] { "system", "portable" })
            {
                var settings = Settings.Load();
                settings.Modes[k] = m;
                var s = k switch { "pwsh" => PowerShellKit.State(settings), "terminal" => TerminalKit.State(settings), "python" => PythonKit.State(settings), "git" => GitKit.State(settings), _ => VsCodeKit.State(settings) };
                Say($"{k,-9} {m,-9} installed={(s.Installed ? s.Version : "-"),-14} latest={(s.Latest.Length > 0 ? s.Latest : "?"),-14} downloaded={(s.Downloaded.Length > 0 ? Path.GetFileName(s.Downloaded) : "-")}  {s.Where}");
            }
        // One line per AI agent, with sign-in state in place of a download.
        foreach (var s in AiKit.States())
            Say($"ai.{s.Agent.Id,-6} installed={(s.Installed ? s.Version : "-"),-14} latest={(s.Latest.Length > 0 ? s.Latest : "?"),-14} signed-in={(s.SignedIn ? "yes" : "no")}  {s.Exe}");
        // An empty path means gh was not found, shown as "-".
        var gh = GhKit.Exe(Settings.Load());
        Say($"gh        installed={(gh.Length > 0 ? GhKit.VersionOf(gh) : "-"),-14} latest={(Versions.Of("gh") is { Length: > 0 } ghl ? ghl : "?"),-14} signed-in={(GhKit.SignedIn ? "yes" : "no")}  {gh}");
        return 0;
    }

    /// <summary>Latest version of every kit, after a forced check.</summary>
    static async Task<int> LatestAsync()
    {
        // true forces a fresh check, and any name with no known version prints "?".
        await Versions.CheckAsync(true);
        var names = new[] { "pwsh", "terminal", "python.exe", "python.zip", "vscode.system", "vscode.user", "vscode.zip", "git", "gh" }
            .Concat(AiKit.Agents.Select(a => "ai." + a.Id)).ToArray();
        foreach (var n in names) Say($"{n,-14} {(Versions.Of(n) is { Length: > 0 } v ? v : "?")}");
        // Exit 1 tells scripts that at least one latest version could not be found.
        return names.All(n => Versions.Of(n).Length > 0) ? 0 : 1;
    }

    static async Task<int> RunAsync(Command command)
    {
        var s = Settings.Load();
        // The --mode value changes only the in-memory settings for this run, and s.Mode then gives
        // the effective mode.
        if (command.Mode != null) s.Modes[command.Section] = command.Mode;
        var portable = s.Mode(command.Section) == "portable";
        // step holds the last tenth printed. With total 200, done 70 gives tenth 3 and prints
        // "30%" once; later calls in that tenth print nothing. Reaching 10 resets step so the next
        // phase prints again from 0%. A total of zero or less means the size is unknown and
        // nothing is printed.
        long step = -1;
        void Report(string phase, long done, long total)
        {
            if (total <= 0) return;
            var tenth = done * 10 / total;
            if (tenth > step) { step = tenth; Say($"        {phase} {tenth * 10}%"); }
            if (tenth >= 10) step = -1;
        }

        // Caps the whole download or install at sixty minutes.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(60));
        try
        {
            if (command.Verb == "download")
            {
                switch (command.Section)
                {
                    case "pwsh": await PowerShellKit.DownloadAsync(portable ? "zip" : "msi", Report, cancel.Token); break;
                    case "terminal": await TerminalKit.DownloadAsync(Report, cancel.Token); break;
                    case "python": await PythonKit.DownloadAsync(portable ? "zip" : "exe", Report, cancel.Token); break;
                    case "git": await GitKit.DownloadAsync(portable ? "portable" : "system", Report, cancel.Token); break;
                    case "ai": case "gh": Say("[INFO] nothing to download: installed by its own installer"); break;
                    // VS Code downloads the zip when portable; otherwise it downloads the user or
                    // system installer, as chosen by VsCodeKind.
                    default: await VsCodeKit.DownloadAsync(!portable ? (s.VsCodeKind == "user" ? "user" : "system") : "zip", Report, cancel.Token); break;
                }
            }
            else
            {
                switch (command.Section)
                {
                    case "pwsh":
                        if (portable) await PowerShellKit.DeployAsync(s, Report, cancel.Token);
                        else await PowerShellKit.InstallAsync(s, command.Force, Report, _ => { }, cancel.Token);
                        break;
                    case "terminal":
                        // The terminal.preset option is on unless it is set off.
                        if (portable) await TerminalKit.DeployAsync(s, s.Option("terminal.preset", true), Report, cancel.Token);
                        else
                        {
                            var t = TerminalKit.State(s);
                            // The system terminal is installed only when it is missing, a newer
                            // version exists, or --force is given. ApplySystem runs in every case.
                            if (!t.Installed || t.Newer == true || command.Force)
                                await TerminalKit.InstallAsync(Report, cancel.Token);
                            TerminalKit.ApplySystem();
                        }
                        break;
                    case "python":
                        if (portable) await PythonKit.DeployAsync(s, Report, cancel.Token);
                        else await PythonKit.InstallAsync(s, command.Force, Report, _ => { }, cancel.Token);
                        break;
                    case "git":
                        if (portable) await GitKit.DeployAsync(s, Report, cancel.Token);
                        else await GitKit.InstallAsync(s, command.Force, Report, _ => { }, cancel.Token);
                        break;
                    case "gh":
                        // Copies gh's effective mode into git's entry before the settings are
                        // passed to GhKit.
                        s.Modes["git"] = s.Mode(command.Section);
                        await GhKit.InstallAsync(s, Report, _ => { }, cancel.Token);
                        break;
                    case "ai":
                        // Installs only agents whose ai.<id> option is on, which is the default,
                        // and reports no progress.
                        await AiKit.InstallAllAsync(AiKit.Agents.Where(a => s.Option("ai." + a.Id, true)), cancel.Token);
                        break;
                    default:
                        if (portable) await VsCodeKit.DeployAsync(s, Report, cancel.Token);
                        else await VsCodeKit.InstallAsync(s, command.Force, Report, _ => { }, cancel.Token);
                        break;
                }
            }
            Log.Ok("done");
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception from a kit is logged as an error line and turned into exit 1.
            Log.Error(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// --state and --latest use only Name, and the defaults fill the rest.
    /// </summary>
    public sealed record Command(string Name, string Section = "", string Verb = "", string? Mode = null, bool Force = false);
}
