/*
 * Maps a short program id to everything the UI needs to show and act on that program: display
 * names, icon, state, and the download, install and start operations. Every mapping is a switch in
 * which an unmatched id, including "vscode", falls through to the VS Code branch. Download and
 * install pass a title and a delegate to Session.RunAsync, which calls the delegate with progress,
 * a stoppable value and a cancellation token. Start runs directly and posts a warning through
 * Session.Notify when nothing was launched. The choice between the portable and system variants
 * comes from Session.Settings.Mode(id), read when each method is called.
 */
using SeldeVia.Core;
using SeldeVia.Kits;
using SeldeVia.Views;
using Avalonia.Controls;

namespace SeldeVia;

/// <summary>Доступ к программе одним id — из плитки или пункта меню трея: заголовок операции,
/// название, значок, скачать и установить / обновить.</summary>
public static class Actions
{
    /// <summary>
    /// These are the ids the other members accept. "vscode" has no explicit arm anywhere and is
    /// served by the default branches.
    /// </summary>
    public static readonly string[] Kits = ["pwsh", "terminal", "python", "vscode", "git", "ai"];

    public static string Title(string id) => id switch
    {
        "pwsh"     => "POWERSHELL 7",
        "terminal" => "TERMINAL",
        "python"   => "PYTHON 3.12",
        "git"      => "GIT",
        "ai"       => "AI CLI",
        _          => "VS CODE",
    };

    public static string Name(string id) => id switch
    {
        "pwsh"     => "PowerShell 7",
        "terminal" => "Windows Terminal",
        "python"   => "Python 3.12",
        "git"      => "Git",
        "ai"       => "AI CLI",
        _          => "VS Code",
    };

    public static string Glyph(string id) => id switch
    {
        "pwsh"     => "terminal",
        "terminal" => "square-terminal",
        "python"   => "logo:python",
        "git"      => "logo:git",
        "ai"       => "bot",
        _          => "logo:vscode",
    };

    public static string Ink(string id) => id switch
    {
        "pwsh"     => "AppInkPwsh",
        "terminal" => "AppInkTerminal",
        "python"   => "AppInkPython",
        "git"      => "AppInkGit",
        "ai"       => "AppInkAi",
        _          => "AppInkVsCode",
    };

    /// <summary>
    /// Glyph values with the "logo:" prefix are drawn as logos with the prefix cut off, so
    /// "logo:python" becomes Ui.Logo("python", size). Any other glyph is drawn as an icon tinted
    /// with the Ink name.
    /// </summary>
    public static Control Icon(string id, double size) =>
        Glyph(id).StartsWith("logo:", StringComparison.Ordinal)
            ? Ui.Logo(Glyph(id)[5..], size)
            : Ui.Icon(Glyph(id), size, ink: Ink(id));

    public static KitState StateOf(string id) => id switch
    {
        "pwsh"     => PowerShellKit.State(Session.Settings),
        "terminal" => TerminalKit.State(Session.Settings),
        "python"   => PythonKit.State(Session.Settings),
        "git"      => GitKit.State(Session.Settings),
        "ai"       => AiKit.State(Session.Settings),
        _          => VsCodeKit.State(Session.Settings),
    };

    /// <summary>
    /// Only the exact string "portable" counts as portable; any other mode value selects the system
    /// variant.
    /// </summary>
    private static bool Portable(string id) => Session.Settings.Mode(id) == "portable";

    /// <summary>Можно ли скачать: агентов npm сам ставит вместе с установкой, а Windows Terminal
    /// в режиме «системно» уже приходит с Windows 11.</summary>
    public static bool CanDownload(string id) => id != "ai" && (id != "terminal" || Portable(id));

    public static Task<bool> DownloadAsync(string id)
    {
        var s = Session.Settings;
        var portable = Portable(id);
        // The kind text only goes into the operation title; the branches below recompute the
        // format from portable.
        var kind = portable
            ? Lang.T("портативная сборка")
            : Lang.T("установщик");
        return Session.RunAsync(Lang.F("{0}: скачать ({1})", Name(id), kind), async (progress, _, cancel) =>
        {
            switch (id)
            {
                case "pwsh":     await PowerShellKit.DownloadAsync(portable ? "zip" : "msi", progress, cancel); break;
                case "terminal": await TerminalKit.DownloadAsync(progress, cancel); break;
                case "python":   await PythonKit.DownloadAsync(portable ? "zip" : "exe", progress, cancel); break;
                case "git":      await GitKit.DownloadAsync(portable ? "portable" : "system", progress, cancel); break;
                // The "ai" case is reached only if a caller ignores CanDownload, and it downloads
                // nothing.
                case "ai": break;                        // npm ставится при установке
                // For VS Code, portable mode downloads the zip. Otherwise a VsCodeKind of "user"
                // picks the user installer, and any other value picks the system one.
                default:         await VsCodeKit.DownloadAsync(portable ? "zip" : s.VsCodeKind == "user" ? "user" : "system", progress, cancel); break;
            }
        });
    }

    public static Task<bool> InstallAsync(string id, bool force = false)
    {
        var s = Session.Settings;
        var portable = Portable(id);
        // AI CLI gets a fixed title, because its install ignores portable mode.
        var title = id == "ai"
            ? Lang.T("AI CLI: поставить и обновить")
            : portable
                ? Lang.F("{0}: развернуть портативную сборку", Name(id))
                : Lang.F("{0}: установить", Name(id));

        return Session.RunAsync(title, async (progress, stoppable, cancel) =>
        {
            switch (id)
            {
                case "pwsh":     if (portable) await PowerShellKit.DeployAsync(s, progress, cancel); else await PowerShellKit.InstallAsync(s, force, progress, stoppable, cancel); break;
                case "terminal":
                    // A portable Terminal deploy also receives the "terminal.preset" option.
                    if (portable) await TerminalKit.DeployAsync(s, s.Option("terminal.preset"), progress, cancel);
                    else
                    {
                        var st = TerminalKit.State(s);
                        // For a system Terminal, the install runs only when it is missing, when
                        // Newer is exactly true (null does not count), or when force is set.
                        // ApplySystem runs in every case, including when the install was skipped.
                        if (!st.Installed || st.Newer == true || force) await TerminalKit.InstallAsync(progress, cancel);
                        TerminalKit.ApplySystem();
                    }
                    break;
                case "python":   if (portable) await PythonKit.DeployAsync(s, progress, cancel);   else await PythonKit.InstallAsync(s, force, progress, stoppable, cancel); break;
                case "git":      if (portable) await GitKit.DeployAsync(s, progress, cancel);      else await GitKit.InstallAsync(s, force, progress, stoppable, cancel); break;
                // AI installs only the agents whose "ai.<Id>" option is on. It ignores force and
                // progress and passes just the cancellation token.
                case "ai":       await AiKit.InstallAllAsync(AiKit.Agents.Where(a => s.Option($"ai.{a.Id}")), cancel); break;
                default:         if (portable) await VsCodeKit.DeployAsync(s, progress, cancel);   else await VsCodeKit.InstallAsync(s, force, progress, stoppable, cancel); break;
            }
        });
    }

    public static void Start(string id)
    {
        var s = Session.Settings;
        var portable = Portable(id);
        var started = id switch
        {
            "pwsh"     => PowerShellKit.Start(s, portable),
            "terminal" => TerminalKit.Start(s, portable),
            "python"   => PythonKit.Start(s, portable),
            "git"      => GitKit.Start(s, portable),
            "ai"       => false,
            _          => VsCodeKit.Start(s, portable),
        };
        // For "ai", started is always false, so starting it always posts this warning.
        if (!started) Session.Notify(Lang.F("{0}: запускать нечего — программа не установлена", Name(id)), Level.Warn);
    }
}
