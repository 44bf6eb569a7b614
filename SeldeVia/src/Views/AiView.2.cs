/*
 * Pieces of the AI page, which shows one row per agent with its installed version, sign-in state
 * and action buttons. RefreshAsync reads agent states on the thread pool, and Show applies them to
 * every row. Several reload handlers all funnel into RefreshAsync, which folds calls arriving
 * during a read into one extra pass. Sign-out asks for confirmation and then runs as a Session
 * background operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Views;

public sealed class AiView : UserControl
{
    private readonly List<Row> _rows;
    private readonly List<Button> _busyButtons;
    /// <summary>
    /// _reading is true while a read is in progress; _again records that another request arrived
    /// meanwhile.
    /// </summary>
    private bool _reading, _again;
    /// <summary>
    /// Builds one row from a caption cell, a status dot, the status text and the buttons. The
    /// caption column shares its width across rows through SharedSizeGroup "caption". The status
    /// text is given to TrimRow as Flex and is cut with an ellipsis.
    /// </summary>
    private static TrimRow RowOf(string caption, (Avalonia.Controls.Shapes.Ellipse, TextBlock) light,
        params Control[] buttons)
    {
        var title = Ui.Text(caption, "caption");
        title.VerticalAlignment = VerticalAlignment.Center;
        PixelGrid.Word(title);
        var head = new Grid { VerticalAlignment = VerticalAlignment.Center, ColumnDefinitions = { new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "caption" } } }.Also(g => g.Classes.Add("hcell"));
        head.Children.Add(title);
        var row = new TrimRow { Spacing = 10, Flex = light.Item2 }.Also(flow => flow.Classes.Add("hrow"));
        row.Children.Add(head);
        row.Children.Add(light.Item1);
        light.Item2.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        light.Item2.VerticalAlignment = VerticalAlignment.Center;
        PixelGrid.Word(light.Item2);
        row.Children.Add(light.Item2);
        foreach (var b in buttons)
        {
            b.VerticalAlignment = VerticalAlignment.Center;
            // Button margins are cleared so the only gaps between buttons come from the row's
            // Spacing of 10.
            b.Margin = default;
            row.Children.Add(b);
        }
        return row;
    }

    public async Task RefreshAsync()
    {
        if (_reading) { _again = true; return; } // уже читаем — перечитаем после
        _reading = true;
        try
        {
            do
            {
                _again = false;
                // States are read on the thread pool; after the await, Show runs on the captured
                // context, so a call made on the UI thread updates the rows there.
                var states = await Task.Run(AiKit.States);
                Show(states);
            } while (_again); // пришло, пока читали, — прочитать ещё раз после, а не отбросить
        }
        catch (Exception ex) { Log.Warn(Lang.F("{0}: состояние не прочитано ({1})", "ai", ex.Message)); }
        finally { _reading = false; }
    }

    private void Show(List<AiKit.AgentState> states)
    {
        var idle = !Session.Busy;
        foreach (var row in _rows)
        {
            // First throws if the list has no state for this row's agent; RefreshAsync catches
            // that and logs it as a warning.
            var st = states.First(x => x.Agent.Id == row.Agent.Id);
            // Dot for an installed agent: Newer true gives UpdateInk, false gives Run, null gives
            // CrumbInk; an agent that is not installed gets UpdateInk.
            var version = st.Installed ? st.Newer is true ? "UpdateInk" : st.Newer == false ? "Run" : "CrumbInk" : "UpdateInk";
            Ui.SetDot(row.Version.Item1, version);
            // Example: installed 1.2, Latest 1.3 and Newer true show "1.2 → 1.3 — exe"; an empty
            // Version shows "?".
            row.Version.Item2.Text = st.Installed
                ? st.Newer is true ? Lang.F("{0} → {1} — {2}", st.Version, st.Latest, st.Exe) : Lang.F("{0} — {1}", st.Version.Length > 0 ? st.Version : "?", st.Exe)
                : st.Latest.Length > 0 ? Lang.F("не установлен · последняя {0}", st.Latest) : Lang.T("не установлен");
            Ui.SetDot(row.Signed.Item1, st.SignedIn ? "Run" : "CrumbInk");
            row.Signed.Item2.Text = st.SignedIn ? Lang.T("вход выполнен") : Lang.T("вход не выполнен");

            Ui.SetLabel(row.Install, Lang.T(st.Installed ? st.Newer == true ? "ОБНОВИТЬ" : "УСТАНОВИТЬ" : "УСТАНОВИТЬ"));
            // Install stays enabled when Newer is null and is disabled only for an installed agent
            // known to be up to date; every button except Start also needs Session to be idle.
            row.Install.IsEnabled = idle && (!st.Installed || st.Newer != false);
            row.SignIn.IsEnabled = idle && st.Installed;
            row.SignOut.IsEnabled = idle && st.Installed && st.SignedIn;
            row.Start.IsEnabled = st.Installed;
            row.Pick.IsEnabled = idle;
        }
    }

    private sealed class Row
    {
        public AiKit.Agent Agent = null!;
        public (Avalonia.Controls.Shapes.Ellipse, TextBlock) Version;
        public (Avalonia.Controls.Shapes.Ellipse, TextBlock) Signed;
        public Button Install = null!;
        public Button SignIn = null!;
        public Button SignOut = null!;
        public Button Start = null!;
        public ToggleButton Pick = null!;
    }

    private Button TrackedButton(string text, Action click, string classes, string tip)
    {
        var b = Ui.Btn(text, click, classes, tip);
        _busyButtons.Add(b);
        return b;
    }

    private void Reload()
    {
        // The returned task is not awaited here; RefreshAsync logs its own exceptions.
        RefreshAsync();
    }

    private void ReloadIfVisible()
    {
        if (IsEffectivelyVisible) RefreshAsync();
    }

    private void ReloadOnUiThread()
    {
        // Marshalled to the UI thread, so this handler can be called from any thread.
        Session.UI(delegate { RefreshAsync(); });
    }

    private void ReloadOnEvent()
    {
        RefreshAsync();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // Timer reloads are skipped while the view is hidden or a Session operation is running.
        if (IsEffectivelyVisible && !Session.Busy) RefreshAsync();
    }

    private void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        RefreshAsync();
    }

    private async Task SignOutAsync(AiKit.Agent a)
    {
        var owner = Session.Owner;
        // With no owner window no dialog can be shown, so sign-out does nothing.
        if (owner is null) return;
        if (!await Dialogs.Confirm(owner,
            Lang.F("Выйти из аккаунта в {0}? Чтобы снова работать, нужно будет войти через браузер.", a.Name),
            "ВЫЙТИ", danger: true)) return;
        // The progress reporter and the stoppable callback go unused; only the cancellation token
        // is passed to AiKit.
        await Session.RunAsync(Lang.F("{0}: выйти", a.Name), async (_, __, cancel) => await AiKit.SignOutAsync(a, cancel));
    }
}
