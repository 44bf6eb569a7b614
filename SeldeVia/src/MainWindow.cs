/*
 * Builds the app's main window and routes the user between pages. The constructor creates one
 * navigation entry per page, then the navigation pane, status line, page column and journal, and
 * hooks them to Session, Log and Versions events. Open marks the chosen button, saves the section
 * and shows a cached page, building it on the first visit. ShowBarAsync reads a kit's state off
 * the UI thread and rebuilds the action bar only if that page is still current. Section, journal
 * height, journal visibility, compact mode, language and theme are written to Session.Settings as
 * the user changes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SeldeVia.Core;
using SeldeVia.Kits;
using SeldeVia.Views;

namespace SeldeVia;

/// <summary>
/// The window: the navigation on the left, the open page, the action bar of a kit page under it, the journal
/// and the status line with progress and Stop at the bottom. Pages are built on their first visit and kept;
/// a page that cannot be built on this machine says so in the status line and is tried again on the next visit.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>One navigation entry: id, title, group heading, Hairline mask (kits use their own mark) and how
    /// its page is built.</summary>
    private sealed record Entry(string Id, string Title, string Group, string Mask, Func<Control> Build);

    /// <summary>
    /// Order here is navigation order. Entry 0 is the fallback page in Open, and the first kit when
    /// Actions.Kits has any ids.
    /// </summary>
    private readonly List<Entry> _entries;
    /// <summary>
    /// Built pages by id, so a revisited page keeps its state. A page that fails to build is not
    /// kept, so the next visit tries again.
    /// </summary>
    private readonly Dictionary<string, Control> _pages = new();
    private readonly Dictionary<string, ToggleButton> _nav = new();
    /// <summary>
    /// Group headings and entry titles that compact mode hides. The marks are not in this list, so
    /// they stay visible.
    /// </summary>
    private readonly List<Control> _navWords = new();
    private readonly ContentControl _page = new();
    private readonly Border _bar = new() { Classes = { "actionbar" } };
    private readonly Grid _root;
    private readonly ScrollViewer _journal = new() { Classes = { "journal" } };
    private readonly StackPanel _journalLines = new() { Margin = new Thickness(10, 6) };
    private readonly GridSplitter _splitter = new() { Height = 4, ResizeDirection = GridResizeDirection.Rows };
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ProgressBar _progress = new() { Width = 180, Minimum = 0, Maximum = 1, IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _stop;
    private readonly ToggleButton _journalChip;
    /// <summary>
    /// _previous is the last page that differs from the current one; Escape returns to it. Both
    /// start empty, so the first Open records no previous page.
    /// </summary>
    private string _current = "", _previous = "";

    public MainWindow()
    {
        var s = Session.Settings;
        Title = "Briterel Dev Manager";
        Width = 1280;
        Height = 860;
        MinWidth = 760;
        MinHeight = 520;
        Session.Owner = this;
        App.SetFontStep(s.FontStep);
        App.SetTheme(s.Theme);

        // Kits come first with an empty group and an empty mask, so they get no heading and use
        // Actions.Icon as their mark.
        _entries =
        [
            .. Actions.Kits.Select(id => new Entry(id, Actions.Title(id), "", "", () => KitPage(id))),
            new("downloads", "ЗАГРУЗКИ", "", "downloads", () => new DownloadsView()),
            new("scenario-install", "ПО ШАГАМ", "УСТАНОВКА", "steps", () => new ScenarioInstallView(Open)),
            new("provider-guide", "ПОДПИСКИ И API", "УСТАНОВКА", "guide", () => new ProviderGuideView(Open)),
            new("dev-tools", "ИНСТРУМЕНТЫ", "УСТАНОВКА", "tools", () => new DevToolsView()),
            .. IdeKit.Products.Select(p => new Entry("ide-" + p.Id, p.Name.ToUpperInvariant(), "IDE", "ide", () => new IdeView(p))),
            new("local-ai-engines", "ДВИЖКИ", "LOCAL AI", "local-ai", () => new LocalAiView("engines")),
            new("local-ai-models", "МОДЕЛИ", "LOCAL AI", "local-ai", () => new LocalAiView("models")),
            new("local-ai-connection", "ПОДКЛЮЧЕНИЕ", "LOCAL AI", "local-ai", () => new LocalAiView("connection")),
            new("local-ai-light", "ЛЁГКИЕ ДВИЖКИ", "LOCAL AI", "local-ai", () => new LocalAiView("light")),
            new("basalt-server", "СЕРВЕР BASALT", "LOCAL AI", "server", () => new BasaltServerView()),
            new("wsl-engine", "ДВИЖОК WSL", "WSL", "wsl", () => new WslView("engine")),
            new("wsl-distros", "ДИСТРИБУТИВЫ", "WSL", "wsl", () => new WslView("distros")),
            new("wsl-linux", "LINUX", "WSL", "wsl", () => new WslView("linux")),
            new("wsl-hypervisor", "ГИПЕРВИЗОР", "WSL", "wsl", () => new WslView("hypervisor")),
            new("ai-transfer", "ПАМЯТЬ И СЕССИИ", "ИИ", "transfer", () => new AiTransferView()),
            new("about", "ABOUT", "", "about", () => new AboutView()),
        ];

        // Navigation: the entries under their group headings, and the compact switch above them.
        var nav = new StackPanel { Spacing = 2, Margin = new Thickness(8, 10) };
        // Flips the setting, saves it at once, then shows or hides the words.
        var compact = Ui.IconBtn("sliders-horizontal", () => { s.CompactNavigation = !s.CompactNavigation; s.Save(); ShowCompact(); },
            null, "Узкая навигация: только значки");
        compact.HorizontalAlignment = HorizontalAlignment.Left;
        nav.Children.Add(compact);
        var group = "";
        foreach (var entry in _entries)
        {
            // A heading is added each time the group differs from the entry before. Kits and
            // downloads share the starting empty group, so they get none. "about" follows "ИИ", so
            // it gets a heading of one space, which only adds the gap.
            if (entry.Group != group)
            {
                group = entry.Group;
                var heading = Ui.Text(group.Length > 0 ? group : " ", "caption");
                heading.Margin = new Thickness(6, 10, 0, 2);
                _navWords.Add(heading);
                nav.Children.Add(heading);
            }
            var button = new ToggleButton { Classes = { "nav" }, HorizontalAlignment = HorizontalAlignment.Stretch };
            var word = Ui.Text(entry.Title);
            word.VerticalAlignment = VerticalAlignment.Center;
            _navWords.Add(word);
            Control mark = entry.Mask.Length == 0 ? Actions.Icon(entry.Id, 18) : Hairline.Icon(entry.Mask, button);
            button.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, Children = { mark, word } };
            ToolTip.SetTip(button, entry.Title);
            // The loop variable is fresh on each pass, so every button opens its own entry's id.
            button.Click += (_, _) => Open(entry.Id);
            _nav[entry.Id] = button;
            nav.Children.Add(button);
        }
        var navPane = new Border
        {
            Classes = { "nav" },
            Child = new ScrollViewer { Content = nav, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled },
        };

        // Status line: the notice or the running operation, its progress, Stop, then the window's switches.
        _stop = Ui.Btn("СТОП", Session.CancelOperation, "small danger", "Остановить текущую операцию");
        // Stays hidden until ShowProgress sees Session.Busy.
        _stop.IsVisible = false;
        _journalChip = Ui.Chip("ЖУРНАЛ", "Журнал: всё, что программа делает (Ctrl+J)");
        _journalChip.Click += (_, _) => ToggleJournal();
        var language = new Ui.ChipGroup([("ru", "RU", "Русский интерфейс"), ("en", "EN", "English interface")], s.LanguageInUse);
        language.Changed += id =>
        {
            s.Language = id;
            s.Save();
            // A page that fails to follow the switch says so in the status line; the others still follow it.
            try { Lang.Language = s.LanguageInUse; }
            catch (Exception ex) { Session.Notify(ex.GetBaseException().Message, Level.Bad); }
        };
        // Any saved theme other than "light" preselects the dark chip.
        var theme = new Ui.ChipGroup([("dark", "ТЁМНАЯ", "Тёмная тема"), ("light", "СВЕТЛАЯ", "Светлая тема")], s.Theme == "light" ? "light" : "dark");
        theme.Changed += id => { s.Theme = id; s.Save(); App.SetTheme(id); };
        var docs = Ui.Btn("F1 DOCS", OpenDocs, "small link", "Документация (F1)");
        var statusRow = new DockPanel { Margin = new Thickness(10, 6, 10, 0) };
        var switches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { _journalChip, language.Panel, theme.Panel, docs } };
        // A DockPanel docks children in the order added, and the last one fills the rest. So
        // switches sit rightmost, busy sits left of them, and _status takes the remaining width.
        DockPanel.SetDock(switches, Dock.Right);
        var busy = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 0, 10, 6),
            Children = { _progress, _stop } };
        DockPanel.SetDock(busy, Dock.Right);
        statusRow.Children.Add(switches);
        statusRow.Children.Add(busy);
        statusRow.Children.Add(_status);
        var statusBar = new Border { Classes = { "status" }, Child = statusRow };

        // Page column: the page, then the kit action bar.
        var pageColumn = new DockPanel();
        // The bar is added before _page, so it docks at the bottom and _page fills the space above
        // it.
        DockPanel.SetDock(_bar, Dock.Bottom);
        pageColumn.Children.Add(_bar);
        pageColumn.Children.Add(_page);
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(pageColumn, 1);
        body.Children.Add(navPane);
        body.Children.Add(pageColumn);

        _journal.Content = _journalLines;
        // Rows: body, splitter, journal at its saved height, status. ShowJournal and the splitter
        // handler both use index 2 as the journal row.
        _root = new Grid { RowDefinitions = new RowDefinitions($"*,Auto,{s.JournalHeight},Auto") };
        Grid.SetRow(_splitter, 1);
        Grid.SetRow(_journal, 2);
        Grid.SetRow(statusBar, 3);
        _root.Children.Add(body);
        _root.Children.Add(_splitter);
        _root.Children.Add(_journal);
        _root.Children.Add(statusBar);
        Content = _root;
        // The journal keeps the height the splitter leaves it.
        _splitter.DragCompleted += (_, _) => { s.JournalHeight = (int)_root.RowDefinitions[2].ActualHeight; s.Save(); };
        // The saved journal and compact states are applied before Lang.Walk translates the whole
        // tree. Later pages are walked in Open and the bar buttons in ShowBarAsync.
        ShowJournal();
        ShowCompact();
        Lang.Walk(this);

        // Every line is queued, so a line logged on the UI thread cannot overtake earlier lines of another thread.
        Log.Line += (at, level, text) => Avalonia.Threading.Dispatcher.UIThread.Post(() => AddLine(at, level, text));
        // The notice text takes the ink of its level. A busy operation overwrites it in
        // ShowProgress.
        Session.Notice += (text, level) => { _status.Text = text; Ui.Ink(_status, Ui.LevelInk(level)); };
        Session.Started += () => _status.Text = "";
        Session.ProgressChanged += ShowProgress;
        // Rebuilding the bar here enables its buttons when an operation ends and disables them
        // while one runs.
        Session.BusyChanged += () => { ShowProgress(); _ = ShowBarAsync(); };
        Session.Refresh += () => _ = ShowBarAsync();
        // Session.UI carries this to the UI thread, where the bar is rebuilt.
        Versions.Changed += () => Session.UI(() => _ = ShowBarAsync());
        KeyDown += OnKey;
        // A second launch of this install brings this window forward.
        SingleInstance.Listen(() => Session.UI(() =>
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
        }));
        // A failure in a page's event handler lands in the status line instead of closing the window.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            // Marking it handled keeps the app running. The message is prefixed with the current
            // page's title, or its id if no entry matches.
            e.Handled = true;
            Session.Notify(Lang.F("{0}: {1}", Lang.T(TitleOf(_current)), e.Exception.GetBaseException().Message), Level.Bad);
        };
        ScalingChanged += (_, _) => PixelGrid.Apply(RenderScaling);
        Opened += (_, _) =>
        {
            PixelGrid.Apply(RenderScaling);
            // When DevShots.Dir is set, the startup version check is skipped.
            if (DevShots.Dir != null) _ = DevShots.RunAsync(this);
            else if (s.CheckOnStart) _ = Versions.CheckAsync(false);
        };
        // A saved section that matches no entry opens the first entry instead.
        Open(s.Section);
    }

    /// <summary>The ids of every page, in navigation order.</summary>
    public IReadOnlyList<string> Pages => _entries.Select(e => e.Id).ToList();

    /// <summary>The page on show.</summary>
    public string Current => _current;

    /// <summary>
    /// Returns the id itself when no entry has it.
    /// </summary>
    private string TitleOf(string id) => _entries.FirstOrDefault(e => e.Id == id)?.Title ?? id;

    /// <summary>
    /// Any id not listed, including "ai", gets an AiView.
    /// </summary>
    private static Control KitPage(string id) => id switch
    {
        "pwsh" => new PowerShellView(),
        "terminal" => new TerminalView(),
        "python" => new PythonView(),
        "vscode" => new VsCodeView(),
        "git" => new GitView(),
        _ => new AiView(),
    };

    /// <summary>Shows a page by id (an unknown id opens the first kit) and remembers it as the section.</summary>
    public void Open(string id)
    {
        var entry = _entries.FirstOrDefault(e => e.Id == id) ?? _entries[0];
        // Reopening the current page leaves _previous unchanged, so Escape still goes back to the
        // last other page.
        if (entry.Id != _current && _current.Length > 0) _previous = _current;
        _current = entry.Id;
        foreach (var (key, button) in _nav) button.IsChecked = key == entry.Id;
        // Settings are written only when the section really changes, not on every click.
        if (Session.Settings.Section != entry.Id) { Session.Settings.Section = entry.Id; Session.Settings.Save(); }
        try
        {
            // The page is built and translated once, then kept.
            if (!_pages.TryGetValue(entry.Id, out var page))
            {
                page = entry.Build();
                Lang.Walk(page);
                _pages[entry.Id] = page;
            }
            _page.Content = page;
        }
        catch (Exception ex)
        {
            // If building threw, nothing was stored; the Remove makes sure no entry for this id
            // survives the failure. The next visit then rebuilds the page.
            _pages.Remove(entry.Id);
            var why = Lang.F("{0}: страница не открывается на этой машине ({1})", Lang.T(entry.Title), ex.GetBaseException().Message);
            _page.Content = new Border { Margin = new Thickness(18, 14), VerticalAlignment = VerticalAlignment.Top,
                Child = Ui.Card(entry.Title, Ui.Note(why)) };
            Session.Notify(why, Level.Bad);
        }
        // The bar is refreshed even after a failure, so it hides or shows for the new page.
        _ = ShowBarAsync();
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // The key offset indexes Actions.Kits: Ctrl+3 gives Key.D3 − Key.D1 = 2, the third kit.
        // This needs at least six kit ids.
        if (ctrl && e.Key is >= Key.D1 and <= Key.D6) Open(Actions.Kits[e.Key - Key.D1]);
        else if (ctrl && e.Key == Key.D7) Open("downloads");
        else if (ctrl && e.Key == Key.D8) Open("about");
        else if (ctrl && e.Key == Key.J) ToggleJournal();
        else if (e.Key == Key.F1) OpenDocs();
        else if (e.Key == Key.Escape && _previous.Length > 0) Open(_previous);
        else return;
        e.Handled = true;
    }

    /// <summary>The documentation folder beside the program.</summary>
    private static void OpenDocs()
    {
        // Docs is looked up beside the program; a missing folder gives a warning, not an
        // exception.
        var docs = Path.Combine(Paths.Root, "Docs");
        if (Directory.Exists(docs)) Exec.Open(docs);
        else Session.Notify(Lang.F("Папки нет: {0}", docs), Level.Warn);
    }

    private void ToggleJournal()
    {
        Session.Settings.JournalOpen = !Session.Settings.JournalOpen;
        Session.Settings.Save();
        ShowJournal();
    }

    private void ShowJournal()
    {
        var open = Session.Settings.JournalOpen;
        _journal.IsVisible = _splitter.IsVisible = open;
        _journalChip.IsChecked = open;
        // An open journal is at least 80 pixels tall: a saved height of 30 shows as 80. A closed
        // journal's row shrinks to 0.
        _root.RowDefinitions[2].Height = open ? new GridLength(Math.Max(80, Session.Settings.JournalHeight)) : new GridLength(0);
    }

    private void ShowCompact()
    {
        foreach (var word in _navWords) word.IsVisible = !Session.Settings.CompactNavigation;
    }

    private void AddLine(DateTime at, LogLevel level, string text)
    {
        // Lines are only added, never removed, and each new line scrolls the journal to its end.
        // Levels not matched below get the muted ink.
        var line = new SelectableTextBlock { Text = $"{at:HH:mm:ss}  {text}", TextWrapping = TextWrapping.Wrap, Classes = { "mono" } };
        Ui.Ink(line, level switch
        {
            LogLevel.Ok => "Run", LogLevel.Warn => "AmberInk", LogLevel.Error => "BurnInk", LogLevel.Step => "SeaInk",
            _ => "TextMuted",
        });
        _journalLines.Children.Add(line);
        _journal.ScrollToEnd();
    }

    private void ShowProgress()
    {
        // Progress and Stop show only while busy; Stop is greyed out when the operation cannot be
        // stopped.
        _progress.IsVisible = _stop.IsVisible = Session.Busy;
        _stop.IsEnabled = Session.Stoppable;
        // A negative progress means unknown. −1 gives a moving bar with its value clamped to 0,
        // while 0.4 fills 40 percent.
        _progress.IsIndeterminate = Session.Progress < 0;
        _progress.Value = Math.Max(0, Session.Progress);
        if (Session.Busy) { _status.Text = Session.BusyText; Ui.Ink(_status, "TextMain"); }
    }

    /// <summary>The action bar of a kit page: its mark and state, and download, install and start.</summary>
    private async Task ShowBarAsync()
    {
        // Copied before the await, since _current can change while the state is read.
        var id = _current;
        if (!Actions.Kits.Contains(id)) { _bar.IsVisible = false; return; }
        _bar.IsVisible = true;
        string state;
        var install = "УСТАНОВИТЬ";
        var force = false;
        try
        {
            // Reading the state runs on the thread pool, so a slow read does not freeze the
            // window.
            var kit = await Task.Run(() => Actions.StateOf(id));
            var portable = kit.Mode == "portable";
            // A non-empty Summary wins. Otherwise an installed kit with a newer version reads
            // "version → latest — where", an installed one reads "version — where", and a missing
            // one reads "не установлено".
            state = kit.Summary.Length > 0 ? kit.Summary
                : kit.Installed ? (kit.Newer == true ? Lang.F("{0} → {1} — {2}", kit.Version, kit.Latest, kit.Where) : Lang.F("{0} — {1}", kit.Version, kit.Where))
                : Lang.T("не установлено");
            // For "ai" the label stays УСТАНОВИТЬ and force stays false.
            if (id != "ai")
            {
                install = portable ? (kit.Installed ? "РАЗВЕРНУТЬ ЗАНОВО" : "РАЗВЕРНУТЬ")
                    : !kit.Installed ? "УСТАНОВИТЬ" : kit.Newer == true ? "ОБНОВИТЬ" : "ПЕРЕУСТАНОВИТЬ";
                // Force is set for a reinstall: installed with Newer false or unknown. For example
                // Installed with Newer null gives ПЕРЕУСТАНОВИТЬ and force true; a newer version
                // gives ОБНОВИТЬ without force.
                force = kit.Installed && kit.Newer != true;
            }
        }
        catch (Exception ex)
        {
            state = Lang.F("состояние не прочитано ({0})", ex.GetBaseException().Message);
        }
        // Another page may have opened while the state was read.
        if (id != _current) return;
        // The busy state is read when the bar is built. BusyChanged rebuilds the bar, so the
        // buttons follow later changes.
        var free = !Session.Busy;
        var text = Ui.Text(state, "note");
        text.TextWrapping = TextWrapping.NoWrap;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.VerticalAlignment = VerticalAlignment.Center;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (Actions.CanDownload(id)) buttons.Children.Add(Ui.Btn("СКАЧАТЬ", () => _ = Actions.DownloadAsync(id), "update"));
        buttons.Children.Add(Ui.Btn(install, () => _ = Actions.InstallAsync(id, force), "run"));
        if (id != "ai") buttons.Children.Add(Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(id)));
        foreach (var button in buttons.Children) button.IsEnabled = free;
        // The buttons are new on every rebuild, so their labels must be translated each time.
        Lang.Walk(buttons);
        var head = Ui.HStack(10, Actions.Icon(id, 20), Ui.Text(Actions.Name(id), "cardtitle"));
        var row = new DockPanel { Margin = new Thickness(14, 8, 14, 2) };
        // Head docks left, buttons right, and the state text fills the middle, cut with an
        // ellipsis when the bar is narrow.
        DockPanel.SetDock(head, Dock.Left);
        DockPanel.SetDock(buttons, Dock.Right);
        text.Margin = new Thickness(14, 0);
        row.Children.Add(head);
        row.Children.Add(buttons);
        row.Children.Add(text);
        _bar.Child = row;
    }
}
