/*
 * Builds a scrollable page of checkboxes, each paired with an install delegate and grouped into
 * cards, plus buttons that open other sections by id through the supplied callback. Add records
 * every checkbox and its delegate in one shared step list, in page order. Refresh keeps the run
 * button and checkboxes in line with the local run flag and Session.Busy. InstallAsync confirms
 * the checked steps, then runs them one at a time, unchecking each success and stopping at the
 * first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Threading.Tasks;
namespace SeldeVia.Views;

internal sealed class ScenarioInstallView : ScrollViewer
{
    /// <summary>
    /// Makes this subclass use the ScrollViewer theme, so it is styled like a plain ScrollViewer.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ScrollViewer);
    private readonly Button _install;
    private bool _running;
    /// <summary>
    /// Entries are kept in the order Add was called, which is both the page order and the run
    /// order.
    /// </summary>
    private readonly List<(CheckBox Box, Func<Task<bool>> Install)> _steps = new();

    public ScenarioInstallView(Action<string> open)
    {
        _install = Ui.Btn("УСТАНОВИТЬ ВЫБРАННОЕ ПО ПОРЯДКУ", () => _ = InstallAsync(), "run");
        // The environment card's steps are added first, as the page shows them first.
        var environment = Ui.Card("СРЕДА", Ui.Wrap(
            Standard("PowerShell 7", "pwsh"), Standard("Windows Terminal", "terminal"), Standard("Python", "python"),
            Standard("Git", "git"), Ui.Btn("ИНСТРУМЕНТЫ", () => open("dev-tools"))));
        var ides = new List<Control> { Standard("VS Code", "vscode") };
        // Portable mode is used only when the product has a non-empty Portable value and the saved
        // mode for its id is "portable".
        ides.AddRange(Kits.IdeKit.Products.Select(product => Add(product.Name, () => Run(
            product.Name,
            (progress, stop, ct) => Kits.IdeKit.InstallAsync(
                product,
                product.Portable.Length > 0 && Session.Settings.Mode(product.Id) == "portable",
                progress,
                stop,
                ct)))));
        ides.Add(Standard("AI CLI", "ai"));
        ides.Add(Add("OpenCode", () => Run("OpenCode", Kits.LocalAiKit.InstallOpenCodeAsync)));
        var root = Ui.VStack(10, Ui.Text("УСТАНОВКА ПО ШАГАМ", "big"), _install,
            environment,
            Ui.Card("IDE И AI-АГЕНТЫ", Ui.Wrap(ides.ToArray())),
            Ui.Card("LOCAL AI", Ui.Wrap(
                Add("Strata Desktop", () => Run("Strata Desktop", (p, stop, ct) =>
                    Kits.IdeKit.InstallAsync(Kits.LocalAiKit.Desktop, false, p, stop, ct))),
                Add("Strata Terminal", () => Run("Strata Terminal", (p, _, ct) => Kits.LocalAiKit.InstallTerminalAsync(p, ct))),
                Add("Lemonade", () => Run("Lemonade", (p, stop, ct) =>
                    Kits.IdeKit.InstallAsync(Kits.LightAiKit.Lemonade, false, p, stop, ct))),
                Add("OpenVINO GenAI", () => Run("OpenVINO GenAI", (_, _, ct) => Kits.LightAiKit.InstallOpenVinoAsync(Session.Settings, ct))),
                Add("llama.cpp", () => Run("llama.cpp", (_, stop, ct) => Kits.LightAiKit.InstallLlamaAsync(stop, ct))),
                Ui.Btn("СЕРВЕР BASALT", () => open("basalt-server")))),
            Ui.Card("WSL И ПЕРЕНОС", Ui.Wrap(
                Ui.Btn("ДВИЖОК WSL", () => open("wsl-engine")),
                Ui.Btn("ДИСТРИБУТИВЫ", () => open("wsl-distros")),
                Ui.Btn("ПАМЯТЬ И СЕССИИ", () => open("ai-transfer")))));
        root.Margin = new Thickness(18, 14); Content = root;
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        // Keeps the controls disabled while any session work runs, not only this page's own run.
        Session.BusyChanged += Refresh;
        Refresh();
    }

    private Control Standard(string name, string id) => Add(name, () => Actions.InstallAsync(id, false));

    private Control Add(string label, Func<Task<bool>> install)
    {
        var box = new CheckBox { Content = Ui.Text(label), Margin = new Thickness(0, 0, 12, 4) };
        // Toggling a box re-checks whether there is anything for the run button to run.
        box.IsCheckedChanged += (_, _) => Refresh();
        _steps.Add((box, install));
        return box;
    }

    /// <summary>
    /// The bool that Session.RunAsync returns is what InstallAsync uses to decide whether to
    /// continue.
    /// </summary>
    private static Task<bool> Run(string title, Func<Kits.Progress, Action<bool>, System.Threading.CancellationToken, Task> install) =>
        Session.RunAsync(title, install);

    private void Refresh()
    {
        _install.IsEnabled = !_running && !Session.Busy && _steps.Any(static step => step.Box.IsChecked == true);
        // Boxes are locked during a run, so the plan cannot change partway through.
        foreach (var step in _steps) step.Box.IsEnabled = !_running && !Session.Busy;
    }

    private async Task InstallAsync()
    {
        // The confirmation needs an owning Window, so the method does nothing if the page is not
        // hosted in one.
        if (_running || Session.Busy || TopLevel.GetTopLevel(this) is not Window owner) return;
        var plan = _steps.Where(static step => step.Box.IsChecked == true).ToArray();
        var message = Core.Lang.T("Запустить установки по порядку? Шаги используют текущие настройки разделов.") + "\n\n" +
            string.Join("\n", plan.Select(static item => ((TextBlock)item.Box.Content!).Text));
        // With nothing checked, the method returns before the dialog is shown.
        if (plan.Length == 0 || !await Dialogs.Confirm(owner, message, "УСТАНОВИТЬ ВЫБРАННОЕ ПО ПОРЯДКУ")) return;
        _running = true; Refresh();
        try
        {
            foreach (var item in plan)
            {
                // With the plan A, B, C, if B fails then A is unchecked while B and C stay
                // checked, so the next run starts again at B.
                if (!await item.Install()) return;
                item.Box.IsChecked = false;
            }
        }
        finally { _running = false; Refresh(); }
    }
}
