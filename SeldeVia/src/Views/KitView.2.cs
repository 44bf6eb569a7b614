/*
 * Base Avalonia tab for one kit: a pair of toggles switches between system and portable mode, the
 * choice is stored in Session.Settings under KitId, and only the matching panel is shown.
 * RefreshAsync runs the subclass's Read on a worker thread and passes the result to Show; refresh
 * requests that arrive mid-read are merged into one extra pass. Static helpers turn a KitState
 * into version, latest and download texts and build caption rows, link rows, the folder card and
 * option chips. Handlers that change settings call Session.Changed. Folder removal passes several
 * checks and a confirmation before moving the folder to the Recycle Bin.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SeldeVia.Core;

namespace SeldeVia.Views;

/// <summary>Общий каркас вкладки набора: режим «в системе / портативно», строка версии, ссылки.</summary>
public abstract class KitView : UserControl
{
    protected readonly string KitId;
    readonly ToggleButton _system;
    readonly ToggleButton _portable;
    protected readonly StackPanel SystemPanel;
    protected readonly StackPanel PortablePanel;
    protected readonly StackPanel SharedPanel;
    /// <summary>
    /// _reading is true while a refresh loop runs; _again records a request made during it, so the
    /// loop reads once more instead of starting a second loop.
    /// </summary>
    bool _reading;
    bool _again;

    ToggleButton ModeButton(string icon, string name, string hint, string tip, string mode)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center };
        line.Children.Add(Ui.Icon(icon, 15, false, null));
        line.Children.Add(Ui.Label(name));
        var secondLine = new TextBlock { Text = hint, HorizontalAlignment = HorizontalAlignment.Center };
        secondLine.Classes.Add("hint");
        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(line);
        content.Children.Add(secondLine);
        var button = new ToggleButton { Content = content };
        button.Classes.Add("mode");
        button.Classes.Add("twoline");
        button.Classes.Add(KitId);
        // Gives a stable name per kit and mode, e.g. kit "x" with mode "portable" becomes
        // "Mode_x_portable".
        button.Name = "Mode_" + KitId + "_" + mode;
        AutomationProperties.SetName(button, name);
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) =>
        {
            Session.Settings.SetMode(KitId, mode);
            // A click flips the toggle's own IsChecked; ShowMode then resets both toggles from the
            // stored mode, so clicking the already active mode leaves it checked.
            ShowMode();
            Session.Changed();
        };
        return button;
    }

    /// <summary>
    /// Any stored mode other than "portable" counts as system mode.
    /// </summary>
    public bool Portable => Session.Settings.Mode(KitId) == "portable";

    /// <summary>
    /// Both toggles and both panels come from the same stored value, so exactly one toggle is
    /// checked and one panel visible.
    /// </summary>
    void ShowMode()
    {
        var portable = Portable;
        _system.IsChecked = !portable;
        _portable.IsChecked = portable;
        SystemPanel.IsVisible = !portable;
        PortablePanel.IsVisible = portable;
    }

    /// <summary>
    /// Unlike a button click, this re-reads the kit state instead of calling Session.Changed.
    /// </summary>
    public void SetMode(string mode)
    {
        Session.Settings.SetMode(KitId, mode);
        ShowMode();
        RefreshAsync();
    }

    /// <summary>Состояние набора читается вне UI-потока.</summary>
    protected abstract object Read();
    protected abstract void Show(object snapshot);

    public async Task RefreshAsync()
    {
        // Three calls during one read still cause only one extra pass, because they all just set
        // _again.
        if (_reading) { _again = true; return; }
        _reading = true;
        try
        {
            do
            {
                _again = false;
                // Reapplied on each pass, because the mode may have changed while the previous
                // read was running.
                ShowMode();
                // Read runs on the thread pool; the continuation resumes on the caller's
                // synchronization context, so for UI callers Show runs on the UI thread.
                object state = await Task.Run(Read);
                Show(state);
            }
            while (_again);
        }
        catch (Exception ex)
        {
            // An exception from Read or Show ends the loop, and any pending repeat is dropped;
            // finally still clears _reading so the next call can start.
            Log.Warn(Lang.F("{0}: состояние не прочитано ({1})", KitId, ex.Message));
        }
        finally
        {
            _reading = false;
        }
    }

    /// <summary>Переключатели и выбор папки не нажмёшь, пока программа что-то делает с набором.</summary>
    protected static bool Free => !Session.Busy;

    /// <summary>
    /// Returns a resource key: installed and newer available gives "UpdateInk", installed and
    /// current gives "Run", installed with Newer unknown (null) gives "CrumbInk", not installed
    /// gives "UpdateInk".
    /// </summary>
    protected static string VersionInk(Kits.KitState s) =>
        s.Installed ? (s.Newer == true ? "UpdateInk" : s.Newer == false ? "Run" : "CrumbInk") : "UpdateInk";

    /// <summary>
    /// With Newer true, Version "1.2", Latest "1.3" and Where "w", the result is "1.2 → 1.3 — w";
    /// otherwise the arrow part is left out. A missing kit shows the translated missing text.
    /// </summary>
    protected static string InstalledText(Kits.KitState s, string missing) =>
        s.Installed ? Lang.F(s.Newer == true ? "{0} → {1} — {2}" : "{0} — {1}", s.Newer == true ? new object[] { s.Version, s.Latest, s.Where } : new object[] { s.Version, s.Where }) : Lang.T(missing);
    /// <summary>
    /// An empty Latest means the version is unknown, and the source is shown with an "unknown"
    /// text.
    /// </summary>
    protected static string LatestText(Kits.KitState s, string source) =>
        s.Latest.Length > 0 ? Lang.F("{0}: {1}", source, s.Latest) : Lang.F("{0}: неизвестно", source);
    /// <summary>
    /// Shows file name and size, plus a "newer exists" suffix when DownloadDue is set; an empty
    /// Downloaded path shows a note that the file will be downloaded at install.
    /// </summary>
    protected static string DownloadedText(Kits.KitState s) =>
        s.Downloaded.Length > 0 ? Lang.F("{0} · {1}{2}", Path.GetFileName(s.Downloaded), Kits.Kit.Size(SizeOf(s.Downloaded)),
            s.DownloadDue ? Lang.T(" · есть новее") : "") : Lang.T("пусто: скачается при установке");
    /// <summary>
    /// A missing or unreadable file counts as size 0, so the text still renders.
    /// </summary>
    static long SizeOf(string path) { try { return new FileInfo(path).Length; } catch { return 0; } }

    /// <summary>
    /// A grey dot and an empty text, meant to be passed to Row and updated later by Show.
    /// </summary>
    protected static (Avalonia.Controls.Shapes.Ellipse, TextBlock) Light() => (Ui.Dot("CrumbInk"), Ui.Text(""));

    protected static TrimRow Row(string caption, Avalonia.Controls.Shapes.Ellipse? dot, TextBlock text, params Control[] buttons)
    {
        var label = Ui.Text(caption, "caption");
        label.VerticalAlignment = VerticalAlignment.Center;
        PixelGrid.Word(label);
        // Columns sharing the "caption" group get the same width inside a shared-size scope, so
        // captions of stacked rows line up.
        var head = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "caption" } },
        };
        head.Classes.Add("hcell");
        head.Children.Add(label);
        // The text is the row's Flex child, the one TrimRow shrinks.
        var row = new TrimRow { Spacing = 10, Flex = text };
        row.Classes.Add("hrow");
        row.Children.Add(head);
        if (dot != null) row.Children.Add(dot);
        text.TextWrapping = TextWrapping.NoWrap;
        text.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        text.VerticalAlignment = VerticalAlignment.Center;
        text.PropertyChanged += (_, e) =>
        {
            // The tooltip mirrors the text so a trimmed value can still be read in full; an empty
            // text removes the tip.
            if (e.Property == TextBlock.TextProperty) ToolTip.SetTip(text, string.IsNullOrEmpty(text.Text) ? null : text.Text);
        };
        PixelGrid.Word(text);
        row.Children.Add(text);
        // Кнопки действия удерживают свою ширину; при нехватке места урезается только текст слева.
        foreach (var button in buttons)
        {
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Margin = new Thickness(0);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>Строка ссылок; не влезает — переносится.</summary>
    protected static Control Links(params (string Text, string Url, string? Tip, string Lead)[] links)
    {
        var row = new WrapPanel();
        foreach (var (text, url, tip, lead) in links)
            row.Children.Add(Ui.Btn(text, () => Exec.Open(url), "small link", tip, lead));
        return row;
    }

    protected Border FolderCard(string key, Func<string> current, string fallback, string tip)
    {
        var field = Ui.Field(false, 0);
        field.Text = current();
        Ui.Tip(field, tip);
        void Apply()
        {
            var typed = field.Text?.Trim() ?? "";
            // An empty entry, or one equal to the fallback in any letter case, stores null, which
            // means the default folder.
            var setting = typed.Length == 0 || string.Equals(typed, fallback, StringComparison.OrdinalIgnoreCase) ? null : typed;
            // Skips saving when the effective folder already equals current(); this comparison is
            // case-sensitive, unlike the fallback check above.
            if ((setting ?? fallback) == current()) return;
            Session.Settings.SetFolder(key, setting);
            // Re-reads the field from current() so it shows how the setting resolved, not the raw
            // typed text.
            field.Text = current();
            Session.Changed();
        }
        field.KeyDown += (_, e) => { if (e.Key == Key.Enter) Apply(); };
        // Pressing Enter and then leaving the field saves only once, because the second Apply sees
        // no change.
        field.LostFocus += (_, _) => Apply();
        async Task PickAsync()
        {
            // Without an owner window no dialog opens and nothing changes.
            var folder = Session.Owner is { } owner
                ? await Dialogs.PickFolder(owner, Lang.T("Папка портативной сборки"))
                : null;
            if (folder == null) return;
            field.Text = folder;
            Apply();
        }
        void Open()
        {
            var folder = current();
            if (Directory.Exists(folder)) Exec.Open(folder);
            else Session.Notify(Lang.F("Папки ещё нет: {0}", folder), Level.Note);
        }
        void Reset()
        {
            Session.Settings.SetFolder(key, null);
            field.Text = current();
            Session.Changed();
        }
        var pick = Ui.Btn("ВЫБРАТЬ…", () => { _ = PickAsync(); }, "small", "Выбрать другую папку. Подходит пустая папка или папка, где эта программа уже развёрнута: при обновлении программа заменяет её файлы.");
        var open = Ui.Btn("ОТКРЫТЬ", Open, "small", "Открыть папку в Проводнике.");
        var reset = Ui.Btn("ПО УМОЛЧАНИЮ", Reset, "small", Lang.F("Вернуть папку по умолчанию: {0}", fallback));
        // Keeps the field in sync with settings changed elsewhere, but not while it has focus, so
        // typing is not overwritten.
        Session.Refresh += () => { if (!field.IsFocused) field.Text = current(); };
        return Ui.Card("ПАПКА", FolderRow(field, pick, open, reset), tip);
    }

    protected static Grid FolderRow(TextBox field, params Control[] buttons)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.Classes.Add("hrow");
        var caption = Ui.Text("Папка:", "caption");
        caption.VerticalAlignment = VerticalAlignment.Center;
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // Column 0 holds the caption; the field takes the rest of the width but never less than
        // 200.
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 200 });
        Grid.SetColumn(caption, 0);
        grid.Children.Add(caption);
        Grid.SetColumn(field, 1);
        grid.Children.Add(field);
        field.VerticalAlignment = VerticalAlignment.Center;
        foreach (var button in buttons)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            button.Margin = new Thickness(0);
            button.VerticalAlignment = VerticalAlignment.Center;
            // Each button gets the column just added, so three buttons land in columns 2, 3 and 4.
            Grid.SetColumn(button, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(button);
        }
        return grid;
    }

    /// <summary>Убирает папку портативной сборки в Корзину.</summary>
    protected static async Task RemoveFolderAsync(string folder, string marker, params string[] processes)
    {
        // The checks run in order: folder exists, marker present (FolderProblem returns non-null
        // on a problem), no listed process running from it, owner window present, user confirms. A
        // failed check stops the removal.
        if (!Directory.Exists(folder)) { Session.Notify(Lang.F("Папки нет: {0}", folder), Level.Note); return; }
        if (Kits.Kit.FolderProblem(folder, marker) != null)
        {
            Session.Notify(Lang.F("В папке {0} нет {1}: она не похожа на портативную сборку и не удаляется", folder, marker), Level.Warn);
            return;
        }
        if (Exec.RunningFrom(folder, processes).Count > 0)
        {
            Session.Notify(Lang.T("Программа из этой папки запущена — закройте её и повторите"), Level.Warn);
            return;
        }
        // Without an owner window, or when the user declines, the method returns silently.
        if (Session.Owner is not { } topwin) return;
        if (!await Dialogs.Confirm(topwin, Lang.F("Переместить папку {0} в Корзину? Вместе с ней уйдут её настройки и всё, что в ней лежит.", folder), "В КОРЗИНУ", true))
            return;
        if (Exec.ToRecycleBin(folder)) Session.Notify(Lang.F("В Корзине: {0}", folder), Level.Ok);
        else Session.Notify(Lang.F("Не удалось переместить в Корзину: {0}", folder), Level.Bad);
        // Reached only after a move was attempted, whether it succeeded or not.
        Session.Changed();
    }

    /// <summary>Переключатель настройки: сохраняет выбор и перечитывает вкладку.</summary>
    protected static ToggleButton OptionChip(string label, string tip, Func<bool> get, Action<bool> set)
    {
        var chip = Ui.Chip(label, tip, true);
        chip.IsChecked = get();
        // By the time Click fires, the chip has already toggled, so IsChecked holds the new value.
        chip.Click += (_, _) => { set(chip.IsChecked == true); Session.Changed(); };
        return chip;
    }

}
