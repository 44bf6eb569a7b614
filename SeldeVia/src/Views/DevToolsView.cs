/*
 * Builds a scrolling page of WinGet package checkboxes, split into two cards by each package's
 * Default flag, plus a card showing the Smart App Control state read from the registry. Refresh
 * runs on every checkbox toggle and on Session.BusyChanged. It disables everything while Session
 * is busy, and it enables the install button only when at least one box is checked. Clicking the
 * button shows the chosen names for confirmation. It then runs winget install for each package
 * inside Session.RunAsync and collects any failures into a single error raised at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Views;

// Установка инструментов разработки через WinGet и состояние Smart App Control.
public sealed class DevToolsView : ScrollViewer
{
    /// <summary>
    /// Returning ScrollViewer makes Avalonia style this subclass with the ScrollViewer theme
    /// instead of looking up a style keyed on DevToolsView.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ScrollViewer);
    /// <summary>
    /// Default entries start checked and go to the left card, the rest to the right one; Arguments,
    /// when set, reaches winget through --override.
    /// </summary>
    private static readonly Package[] Packages =
    [
        new(".NET SDK 10 LTS", "Microsoft.DotNet.SDK.10", Default: true),
        new("Node.js LTS", "OpenJS.NodeJS.LTS", Default: true),
        new("uv", "astral-sh.uv", Default: true),
        new("ripgrep", "BurntSushi.ripgrep.MSVC", Default: true),
        new("fd", "sharkdp.fd", Default: true),
        new("fzf", "junegunn.fzf", Default: true),
        new("jq", "jqlang.jq", Default: true),
        new("bat", "sharkdp.bat", Default: true),
        new(".NET SDK 11", "Microsoft.DotNet.SDK.11"),
        new("Rustup", "Rustlang.Rustup"),
        new("Visual Studio Build Tools · C++", "Microsoft.VisualStudio.BuildTools",
            Arguments: "--passive --wait --norestart --add Microsoft.VisualStudio.Workload.VCTools --includeRecommended"),
        new("WinMerge", "WinMerge.WinMerge"),
        new("JetBrains Mono Nerd Font", "DEVCOM.JetBrainsMonoNerdFont"),
    ];

    /// <summary>
    /// Links each package to its checkbox so that Refresh and InstallAsync can read the checked
    /// state.
    /// </summary>
    private readonly Dictionary<Package, CheckBox> _choices = [];
    private readonly Button _install;

    public DevToolsView()
    {
        var main = Ui.VStack(2);
        var extra = Ui.VStack(2);
        foreach (var package in Packages)
        {
            var box = new CheckBox { Content = package.Name, IsChecked = package.Default };
            ToolTip.SetTip(box, package.Id);
            _choices[package] = box;
            (package.Default ? main : extra).Children.Add(box);
            // Re-evaluates the button so that unchecking the last box disables it.
            box.IsCheckedChanged += (_, _) => Refresh();
        }

        // The returned task is discarded, so the click handler returns at once while the install
        // continues asynchronously.
        _install = Ui.Btn("УСТАНОВИТЬ ВЫБРАННЫЕ", () => _ = InstallAsync(), "run");

        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
        columns.Children.Add(Ui.Card("ОСНОВНОЕ", main));
        var card = Ui.Card("ПО ЖЕЛАНИЮ", extra);
        // The optional card goes into the second column; the main card stays in column 0 by
        // default.
        Grid.SetColumn(card, 1);
        columns.Children.Add(card);

        // The state is read once while the view is built, so a later change in Windows is not
        // shown until the view is recreated.
        var sac = Ui.Card("SMART APP CONTROL", Ui.Note(SmartAppControl()));

        Content = Ui.VStack(10,
            Ui.Text("ИНСТРУМЕНТЫ РАЗРАБОТКИ", "big"),
            Ui.Wrap(_install),
            columns,
            sac);
        ((Control)Content!).Margin = new Thickness(18, 14);
        // With horizontal scrolling off, content is measured to the viewport width, so wrapped
        // text and panels fold instead of extending sideways.
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        Session.BusyChanged += Refresh;
        Refresh();
    }

    private static string SmartAppControl()
    {
        // A missing key, a missing value or a non-integer value all end in the "not determined"
        // text; for example, a stored 2 yields "evaluation mode".
        using var key = Microsoft.Win32.Registry.LocalMachine?.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\CI\Policy");
        var value = key?.GetValue("VerifiedAndReputablePolicyState");
        return value is int state
            ? state switch
            {
                1 => "Включён. Windows может заблокировать неподписанную сборку.",
                2 => "В режиме оценки.",
                0 => "Выключен.",
                _ => "Состояние не определено.",
            }
            : "Состояние не определено.";
    }

    private void Refresh()
    {
        foreach (var box in _choices.Values) box.IsEnabled = !Session.Busy;
        // For example, with Session idle and two boxes checked the button is enabled; unchecking
        // both disables it.
        _install.IsEnabled = !Session.Busy && _choices.Values.Any(c => c.IsChecked == true);
    }

    private async Task InstallAsync()
    {
        // The checked set is captured before the confirmation dialog, so toggles made while it is
        // open do not change this run.
        var packages = _choices.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToArray();
        // Without a Window as top level (for example, the view is not attached) the click does
        // nothing.
        if (TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window owner) return;
        if (!await Dialogs.Confirm(owner, string.Join("\n", packages.Select(p => p.Name)),
                "УСТАНОВИТЬ ВЫБРАННЫЕ")) return;

        await Session.RunAsync(Lang.T("ИНСТРУМЕНТЫ РАЗРАБОТКИ"), async (progress, stop, cancel) =>
        {
            // A missing winget aborts the run before any package is touched.
            var winget = TerminalKit.Winget() ??
                throw new InvalidOperationException(Lang.T("WinGet не найден: поставьте «Установщик приложений» из Магазина Windows"));
            var failed = new List<string>();
            foreach (var package in packages)
            {
                // Cancellation is checked only between packages; the token is not passed to
                // Exec.RunAsync, so a winget call already running is not interrupted by this code.
                cancel.ThrowIfCancellationRequested();
                stop(false);
                // --exact pins the match to the full Id, and the agreement and non-interactive
                // flags stop winget from waiting on prompts.
                var args = new List<string> { "install", "--id", package.Id, "--exact", "--source", "winget",
                    "--accept-source-agreements", "--accept-package-agreements", "--disable-interactivity" };
                // The whole override string is passed as one argument after --override.
                if (package.Arguments is not null) args.AddRange(["--override", package.Arguments]);
                Log.Step(package.Name);
                var result = await Exec.RunAsync(winget, args, Log.Raw);
                stop(true);
                // A failure does not stop the loop; if fd and jq fail, the final message lists
                // "fd, jq".
                if (!result.Ok) failed.Add(package.Name);
            }
            if (failed.Count > 0)
                throw new InvalidOperationException(
                    Lang.F("Установка завершилась ошибкой у {0}.", string.Join(", ", failed)));
        });
    }

    private sealed record Package(string Name, string Id, bool Default = false, string? Arguments = null);
}
