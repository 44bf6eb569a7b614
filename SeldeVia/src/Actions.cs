using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using SeldeVia.Core;
using SeldeVia.Kits;
using SeldeVia.Views;

namespace SeldeVia;

/// <summary>
/// The six places a program can be put, and the actions that apply to one
/// of them. The kits stay pure plumbing; this is the glue the pages use.
/// It picks the <see cref="Settings"/> mode, then downloads, installs or
/// starts the right thing.
/// </summary>
public static class Actions
{
    /// <summary>Every place a program can live, in the order the pages read.
    /// Everything else — version, mode, presets, paths, glyph, what a click
    /// does — derives from the id alone.</summary>
    public static readonly string[] Kits = { "pwsh", "terminal", "python", "vscode", "git", "ai" };

    /// <summary>The upper-case title of a place; unlike <see cref="Name"/>
    /// no version string joins it.</summary>
    public static string Title(string id) => id switch
    {
        "pwsh" => "POWERSHELL 7",
        "terminal" => "TERMINAL",
        "python" => "PYTHON",
        "git" => "GIT",
        "ai" => "AI CLI",
        _ => "VS CODE",
    };

    /// <summary>The title the page and the tray give a place, version included.</summary>
    public static string Name(string id) => id switch
    {
        "pwsh" => "PowerShell 7",
        "terminal" => "Windows Terminal",
        "python" => "Python " + PythonKit.Line(Session.Settings),
        "git" => "Git",
        "ai" => "AI CLI",
        _ => "VS Code",
    };

    /// <summary>The lucide glyph for a place's mark; the three brands are a
    /// <c>logo:</c> key instead.</summary>
    public static string Glyph(string id) => id switch
    {
        "pwsh" => "terminal",
        "terminal" => "square-terminal",
        "python" => "logo:python",
        "git" => "logo:git",
        "ai" => "bot",
        _ => "logo:vscode",
    };

    /// <summary>The ink key a place's mark is tinted with.</summary>
    public static string Ink(string id) => id switch
    {
        "pwsh" => "AppInkPwsh",
        "terminal" => "AppInkTerminal",
        "python" => "AppInkPython",
        "git" => "AppInkGit",
        "ai" => "AppInkAi",
        _ => "AppInkVsCode",
    };

    /// <summary>The place's mark at <paramref name="size"/>: a logo for the
    /// <c>logo:</c> glyphs, otherwise the glyph tinted with its ink.</summary>
    public static Control Icon(string id, double size)
        => Glyph(id).StartsWith("logo:", StringComparison.Ordinal)
            ? Ui.Logo(Glyph(id)[5..], size)
            : Ui.Icon(Glyph(id), size, false, Ink(id));

    /// <summary>Where a place is put, honouring the chosen method.</summary>
    public static KitState StateOf(string id) => id switch
    {
        "pwsh" => PowerShellKit.State(Session.Settings),
        "terminal" => TerminalKit.State(Session.Settings),
        "python" => PythonKit.State(Session.Settings),
        "git" => GitKit.State(Session.Settings),
        "ai" => AiKit.State(Session.Settings),
        _ => VsCodeKit.State(Session.Settings),
    };

    /// <summary>Whether the <c>portable</c> method is what applies to the place.</summary>
    private static bool Portable(string id) => Session.Settings.Mode(id) == "portable";

    /// <summary>Whether there is an archive to fetch ahead of any install:
    /// AI CLI has none, and the terminal only in its portable method.</summary>
    public static bool CanDownload(string id) => id != "ai" && (id != "terminal" || Portable(id));

    /// <summary>Fetches the archive the place would install from without
    /// applying it; <c>true</c> when an action ran.</summary>
    public static Task<bool> DownloadAsync(string id)
    {
        var s = Session.Settings;
        // The label names the method the download will use, matching the archive kind picked in
        // the switch.
        var portable = Portable(id);
        string method = portable ? Lang.T("портативная сборка") : Lang.T("установщик");
        return Session.RunAsync(Lang.F("{0}: скачать ({1})", Name(id), method), async (progress, _, cancel) =>
        {
            switch (id)
            {
                case "pwsh": await PowerShellKit.DownloadAsync(portable ? "zip" : "msi", progress, cancel); break;
                // The portable flag is not passed here; CanDownload only lets the terminal reach
                // this point in its portable method.
                case "terminal": await TerminalKit.DownloadAsync(progress, cancel); break;
                case "python": await PythonKit.DownloadAsync(s, portable ? "zip" : "exe", progress, cancel); break;
                case "git": await GitKit.DownloadAsync(portable ? "portable" : "system", progress, cancel); break;
                // This case runs an empty task, so the method still returns true.
                case "ai": break;                 // no archive to fetch
                // The installer kind for VS Code comes from the settings rather than a fixed
                // value, unlike the other places.
                default: await VsCodeKit.DownloadAsync(portable ? "zip" : VsCodeKit.Kind(s), progress, cancel); break;
            }
        });
    }

    /// <summary>Installs the place, applying its settings too; <c>true</c>
    /// when an action ran. VS Code asks first through the Extensions window,
    /// unless a pending update is being finished without
    /// <paramref name="force"/>; closing that window leaves it undone.</summary>
    public static async Task<bool> InstallAsync(string id, bool force = false)
    {
        var s = Session.Settings;
        // The method is fixed here, once; the task title and the branch inside the run both use
        // this value, so they cannot disagree.
        var portable = Portable(id);
        // Only VS Code asks first, and only for a fresh install or a forced one. A busy session or
        // a missing owner window skips the question and goes straight to the run below.
        if (id == "vscode" && (force || !VsCodeKit.IsUpdate(s)) && !Session.Busy
            && Session.Owner is { } owner
            && !await ExtensionsWindow.AskAsync(owner,
                portable ? "РАЗВЕРНУТЬ" : "УСТАНОВИТЬ", true, portable))
        {
            Log.Info(portable
                ? Lang.T("VS Code: развёртывание не начато — окно выбора закрыто")
                : Lang.T("VS Code: установка не начата — окно выбора закрыто"));
            // Closing the window returns false before any task is queued, so nothing is installed.
            return false;
        }

        return await Session.RunAsync(id == "ai" ? Lang.T("AI CLI: поставить и обновить")
            : portable ? Lang.F("{0}: развернуть портативную сборку", Name(id)) : Lang.F("{0}: установить", Name(id)),
            async (progress, stoppable, cancel) =>
        {
            switch (id)
            {
                case "pwsh":
                    if (portable) await PowerShellKit.DeployAsync(s, progress, cancel);
                    else await PowerShellKit.InstallAsync(s, force, progress, stoppable, cancel);
                    break;
                case "terminal":
                    // The preset option defaults to true when it has never been set.
                    if (portable) await TerminalKit.DeployAsync(s, s.Option("terminal.preset", true), progress, cancel);
                    else
                    {
                        // Install when missing, when newer than the pin, or when
                        // forced; then apply the system-wide settings if wanted.
                        var state = TerminalKit.State(s);
                        // Newer is a nullable flag; only an explicit true counts, so an unknown
                        // version is left alone unless the place is missing or forced.
                        if ((!state.Installed || state.Newer == true) || force)
                            await TerminalKit.InstallAsync(progress, cancel);
                        // The system-wide settings are applied even when the install step above
                        // was skipped.
                        TerminalKit.ApplySystemIfWanted(s);
                    }
                    break;
                case "python":
                    if (portable) await PythonKit.DeployAsync(s, progress, cancel);
                    else await PythonKit.InstallAsync(s, force, progress, stoppable, cancel);
                    break;
                case "git":
                    if (portable) await GitKit.DeployAsync(s, progress, cancel);
                    else await GitKit.InstallAsync(s, force, progress, stoppable, cancel);
                    break;
                // Only the agents picked in the settings are passed; progress is not reported for
                // this step.
                case "ai": await AiKit.InstallAllAsync(Array.FindAll(AiKit.Agents, a => AiKit.Picked(s, a)), cancel); break;
                default:
                    if (portable) await VsCodeKit.DeployAsync(s, progress, cancel);
                    else await VsCodeKit.InstallAsync(s, force, progress, stoppable, cancel);
                    break;
            }
        });
    }

    /// <summary>Opens the place in its chosen method if it is on disk;
    /// warns when there is nothing to start.</summary>
    public static void Start(string id)
    {
        var s = Session.Settings;
        var portable = Portable(id);
        // AI CLI has nothing to start, so this always falls through to the warning below.
        bool started = id switch
        {
            "pwsh" => PowerShellKit.Start(s, portable),
            "terminal" => TerminalKit.Start(s, portable),
            "python" => PythonKit.Start(s, portable),
            "git" => GitKit.Start(s, portable),
            "ai" => false,
            _ => VsCodeKit.Start(s, portable),
        };
        // A false result from a kit is reported as the program not being installed, whatever the
        // reason.
        if (!started)
            Session.Notify(Lang.F("{0}: запускать нечего — программа не установлена", Name(id)), Level.Warn);
    }
}
