/*
 * Builds a scrollable view where the user picks AI tool sessions and profile data categories, then
 * exports them to a ZIP or imports them from a ZIP or folder, and can also roll back an import
 * from its journal. Export and import state live in two separate Selection objects, and Current
 * picks one by the _importing flag. Mode flips that flag and calls Rebuild, which refills the
 * header, filter combos and category boxes and then has RenderSessions draw one filtered page of
 * sessions. Every back-end step goes through RunAsync, which wraps AiTransferKit.RunAsync inside
 * Session.RunAsync and returns a JsonElement or null. Writes take two runs under one job id: a
 * preview returns counts and a plan token, and only after confirmation does a second run pass that
 * token back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Views;

/// <summary>
/// Derives from ScrollViewer so the whole form scrolls vertically, and every child is built once in
/// the constructor and reused across rebuilds.
/// </summary>
public sealed class AiTransferView : ScrollViewer
{
    /// <summary>
    /// Without this override Avalonia would look up a theme keyed to this derived type and find
    /// none, so the view reuses the stock ScrollViewer template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ScrollViewer);
    /// <summary>
    /// Sessions shown per page; for example, 81 filtered sessions give 3 pages of 40, 40 and 1.
    /// </summary>
    private const int PageSize = 40;
    /// <summary>
    /// Two independent selections let the user switch tabs without losing what was loaded and
    /// ticked on the other side.
    /// </summary>
    private readonly Selection _export = new();
    private readonly Selection _import = new();
    private readonly ToggleButton _exportTab;
    private readonly ToggleButton _importTab;
    private readonly StackPanel _header;
    private readonly StackPanel _body;
    private readonly StackPanel _sessions;
    private readonly TextBlock _summary;
    private readonly TextBlock _inventory;
    private readonly TextBlock _pages;
    private readonly ComboBox _app;
    private readonly ComboBox _project;
    private readonly ComboBox _history;
    private readonly CalendarDatePicker _since;
    private readonly CalendarDatePicker _until;
    private readonly TextBox _search;
    private readonly TextBox _mapping;
    private readonly CheckBox _overwrite;
    private readonly CheckBox _allowPaths;
    private readonly CheckBox _allowNewerCli;
    private readonly CheckBox _mergeMemory;
    private readonly StackPanel _categoryList;
    private readonly Button _write;
    private readonly Button _showPlan;
    private readonly Button _prev;
    private readonly Button _next;
    private readonly Button _scan;
    private readonly Button _zip;
    private readonly Button _folder;
    private readonly Button _rollback;
    private readonly WrapPanel _exportTools;
    private readonly WrapPanel _importTools;
    /// <summary>
    /// Decides which Selection is current, which toolbar the header shows, the label of the write
    /// button and whether the path mapping card is visible.
    /// </summary>
    private bool _importing;
    /// <summary>
    /// Raised while Rebuild refills the combos, so their SelectionChanged events don't reset the
    /// page and re-render once per combo.
    /// </summary>
    private bool _updatingFilters;
    /// <summary>
    /// Zero-based page index; it can step out of range through the prev and next buttons, and
    /// RenderSessions clamps it back.
    /// </summary>
    private int _page;
    private Selection Current => _importing ? _import : _export;
    /// <summary>
    /// Null while the view is not attached to a Window, and every dialog-driven action then returns
    /// without doing anything.
    /// </summary>
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    /// <summary>
    /// Display names keyed by the app identifiers found in the JSON; AppName shows any unknown key
    /// as it is.
    /// </summary>
    private static readonly Dictionary<string, string> Apps = new()
    {
        ["claude"] = "Claude Code",
        ["claude_desktop"] = "Claude Desktop",
        ["codex"] = "Codex",
        ["grok"] = "Grok CLI",
        ["chatgpt"] = "ChatGPT Desktop"
    };

    /// <summary>
    /// Category labels, passed through Lang.T when shown; a category name missing here is shown
    /// raw.
    /// </summary>
    private static readonly Dictionary<string, string> Categories = new()
    {
        ["memory"] = "Память",
        ["settings"] = "Настройки",
        ["instructions"] = "Инструкции и правила",
        ["skills"] = "Навыки",
        ["plugins"] = "Плагины",
        ["automations"] = "Автоматизации",
        ["extras"] = "Дополнительные данные профиля",
        ["cache"] = "Кэш"
    };

    public AiTransferView()
    {
        _exportTab = Ui.Chip("ЭКСПОРТ", null, true);
        _importTab = Ui.Chip("ИМПОРТ", null, true);
        _header = Ui.VStack(6);
        _body = Ui.VStack(10);
        _sessions = Ui.VStack(3);
        _summary = Ui.Note("");
        _inventory = Ui.Note("");
        _pages = Ui.Note("");
        _app = new ComboBox { MinWidth = 142 };
        _project = new ComboBox { MinWidth = 148, MaxWidth = 270 };
        _history = new ComboBox { MinWidth = 130 };
        _since = new CalendarDatePicker { MinWidth = 143 };
        _until = new CalendarDatePicker { MinWidth = 143 };
        _search = new TextBox { PlaceholderText = "Поиск сессий по названию, проекту или ID" };
        _mapping = new TextBox { AcceptsReturn = true, MinHeight = 48, MaxHeight = 108, PlaceholderText = @"C:\Старый проект => S:\Новый проект" };
        _overwrite = new CheckBox { Content = "Заменять изменённые файлы после проверки плана" };
        _allowPaths = new CheckBox { Content = "Разрешить сохранённые абсолютные пути" };
        _allowNewerCli = new CheckBox { Content = "Проверять восстановление сессий на более новых CLI Codex и Grok" };
        _mergeMemory = new CheckBox { Content = "Объединять индексы Markdown-памяти", IsChecked = true };
        _categoryList = Ui.VStack(3);
        // Actions are fire-and-forget; a null path makes LoadAsync run a local inventory into the
        // export selection.
        _scan = Ui.Btn("ОБНАРУЖИТЬ ДАННЫЕ AI", () => _ = LoadAsync(_export, null), "small", icon: "search");
        _zip = Ui.Btn("ОТКРЫТЬ ZIP", () => _ = PickAsync(false), "small", icon: "file-text");
        _folder = Ui.Btn("ОТКРЫТЬ ПАПКУ", () => _ = PickAsync(true), "small", icon: "folder-open");
        _rollback = Ui.Btn("ОТКАТИТЬ ИМПОРТ", () => _ = RollbackAsync(), "small", icon: "rotate-ccw");
        _exportTools = Ui.Wrap(_scan);
        _importTools = Ui.Wrap(_zip, _folder, _rollback);
        _showPlan = Ui.Btn("ОТКРЫТЬ ПЛАН", () =>
        {
            // Plan is only set after a successful import preview, and the file is checked again
            // because it may have been removed since.
            if (Current.Plan is { } path && System.IO.File.Exists(path))
            {
                Exec.OpenText(path);
            }
        }, "small");
        _write = Ui.Btn("ЭКСПОРТ", () => _ = WriteAsync(), "run", icon: "download");
        // The buttons only move the index; RenderSessions keeps it inside the valid range.
        _prev = Ui.Btn("НАЗАД", () => { _page--; RenderSessions(); }, "small");
        _next = Ui.Btn("ДАЛЕЕ", () => { _page++; RenderSessions(); }, "small");

        _exportTab.Click += (_, _) => Mode(false);
        _importTab.Click += (_, _) => Mode(true);
        // Every filter control goes through FiltersChanged, which jumps back to the first page.
        foreach (var combo in new[] { _app, _project, _history })
        {
            combo.SelectionChanged += (_, _) => FiltersChanged();
        }
        _since.SelectedDateChanged += (_, _) => FiltersChanged();
        _until.SelectedDateChanged += (_, _) => FiltersChanged();
        _search.TextChanged += (_, _) => FiltersChanged();
        var dates = Ui.Wrap(Ui.Label("С"), _since, Ui.Label("ПО"), _until,
            Ui.Btn("СБРОСИТЬ ДАТЫ", () => { _since.SelectedDate = null; _until.SelectedDate = null; }, "small"));
        var filters = Ui.Card("ФИЛЬТРЫ СЕССИЙ", Ui.VStack(6, Ui.Wrap(_app, _project, _history), dates, _search));
        var summaryActions = Ui.Wrap(_summary, Ui.Btn("ВСЕ НАЙДЕННЫЕ", () => SelectVisible(true), "small"),
            Ui.Btn("СНЯТЬ ВСЕ", () => SelectVisible(false), "small"));
        var sessions = Ui.Card("СЕССИИ", Ui.VStack(4, summaryActions, _sessions,
            Ui.Wrap(_prev, _pages, _next)));
        var replacement = Ui.Card("ПУТИ ПРОЕКТОВ", Ui.VStack(5,
            Ui.Note("По одной замене на строку. Укажи старый и новый абсолютный путь через =>."), _mapping,
            _allowPaths, _mergeMemory, _overwrite, _allowNewerCli));
        // The order matters: Rebuild toggles _body.Children[3], which must stay the path mapping
        // card shown only on import.
        _body.Children.Add(Ui.Card("ДАННЫЕ ПРОФИЛЕЙ", _categoryList));
        _body.Children.Add(filters);
        _body.Children.Add(sessions);
        _body.Children.Add(replacement);
        _body.Children.Add(Ui.Wrap(_write, _showPlan));
        Content = Ui.VStack(10, Ui.Text("ПАМЯТЬ И СЕССИИ", "big"), Ui.Wrap(_exportTab, _importTab), _header, _body);
        ((Control)Content).Margin = new Thickness(18, 14);
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        // Busy state changes re-run Enable so buttons lock during a run, and a language change
        // rebuilds every label.
        Session.BusyChanged += Enable;
        Lang.Changed += () => Rebuild();
        // Each option that shapes an import plan throws away the previewed plan, so an outdated
        // plan can't be opened.
        _mapping.TextChanged += (_, _) => InvalidatePlan();
        _allowPaths.IsCheckedChanged += (_, _) => InvalidatePlan();
        _overwrite.IsCheckedChanged += (_, _) => InvalidatePlan();
        _allowNewerCli.IsCheckedChanged += (_, _) => InvalidatePlan();
        _mergeMemory.IsCheckedChanged += (_, _) => InvalidatePlan();
        // Starts in export mode, which also does the first Rebuild.
        Mode(false);
    }

    /// <summary>
    /// Switches tabs and keeps both toggle chips mutually exclusive, because each chip is a toggle
    /// that could otherwise be clicked off.
    /// </summary>
    private void Mode(bool import)
    {
        _importing = import;
        _exportTab.IsChecked = !import;
        _importTab.IsChecked = import;
        Rebuild();
    }

    /// <summary>
    /// Redraws everything that depends on the current selection; it is called after mode switches,
    /// loads and language changes.
    /// </summary>
    private void Rebuild()
    {
        var selection = Current;
        _header.Children.Clear();
        _header.Children.Add(_importing ? _importTools : _exportTools);
        // Before anything is loaded there are no sources, so a hint for the current mode is shown
        // instead.
        _inventory.Text = selection.Loaded
            ? string.Join("  ·  ", selection.Sources.Select(s =>
                Lang.F("{0} — {1}, сессий {2}", AppName(s.App), SourceState(s.State), s.Chats)))
            : Lang.T(_importing ? "Открой ZIP или папку с описью копии AI формата 1–3." : "Обнаружь локальные профили, чтобы выбрать данные для экспорта.");
        _inventory.TextWrapping = TextWrapping.Wrap;
        // On import the chosen ZIP or folder path is shown above the inventory line.
        if (_importing && selection.Path is { } path)
        {
            var note = Ui.Note(path);
            note.TextWrapping = TextWrapping.Wrap;
            _header.Children.Add(note);
        }
        _header.Children.Add(_inventory);
        if (selection.Warnings > 0)
        {
            _header.Children.Add(Ui.Note(Lang.F("Предупреждений при чтении: {0}", selection.Warnings)));
        }
        // The body stays hidden until an inventory or inspection has succeeded for this selection.
        _body.IsVisible = selection.Loaded;
        _body.Children[3].IsVisible = _importing;
        Ui.SetLabel(_write, Lang.T(_importing ? "ПРОВЕРИТЬ ПЛАН" : "ЭКСПОРТ"));
        AutomationProperties.SetName(_write, Lang.T(_importing ? "ПРОВЕРИТЬ ПЛАН" : "ЭКСПОРТ"));
        // Selected keys are read before Fill replaces the items, so a filter survives a rebuild
        // whenever its key still exists.
        var selectedApp = Key(_app);
        var selectedProject = Key(_project);
        var selectedHistory = Key(_history);
        _updatingFilters = true;
        // App and project options come from the loaded entries; projects are deduplicated
        // case-insensitively, sorted, and empty ones are skipped.
        Fill(_app, new Choice("", Lang.T("Все приложения")),
            selection.Entries.Select(e => e.App).Distinct().Select(key => new Choice(key, AppName(key))), selectedApp);
        Fill(_project, new Choice("", Lang.T("Все проекты")),
            selection.Entries.Select(e => e.Project).Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).Select(key => new Choice(key, key)), selectedProject);
        Fill(_history, new Choice("", Lang.T("Вся история")), [new("active", Lang.T("Активные")), new("archived", Lang.T("Архив"))], selectedHistory);
        _updatingFilters = false;
        _since.PlaceholderText = Lang.T("Начало периода");
        _until.PlaceholderText = Lang.T("Конец периода");
        _categoryList.Children.Clear();
        // Each checkbox closure captures this selection, so ticks land in the set that was current
        // when the list was built.
        foreach (var category in selection.Categories)
        {
            var label = $"{AppName(category.App)} · {Lang.T(Categories.GetValueOrDefault(category.Name, category.Name))} · {Size(category.Bytes)}";
            var box = new CheckBox { Content = label, IsChecked = selection.Data.Contains(category.Key) };
            box.IsCheckedChanged += (_, _) => Tick(selection.Data, category.Key, box.IsChecked == true);
            _categoryList.Children.Add(box);
        }
        // An empty category list gets a note rather than an empty card.
        if (selection.Categories.Length == 0)
        {
            _categoryList.Children.Add(Ui.Note("Нет данных профилей в этом источнике."));
        }
        // The rebuilt control tree is passed to Lang.Walk once all of its texts have been set.
        if (Content is Control root)
        {
            Lang.Walk(root);
        }
        RenderSessions();
    }

    private static string AppName(string key) => Apps.GetValueOrDefault(key, key);
    /// <summary>
    /// Any state other than the three listed falls back to the unsupported format label.
    /// </summary>
    private static string SourceState(string state) => Lang.T(state switch
    {
        "found" => "найден",
        "missing" => "не найден",
        "partial" => "частично доступен",
        _ => "формат не поддержан"
    });
    /// <summary>
    /// Converts bytes to mebibytes with one decimal; for example, 5,242,880 bytes gives 5.0.
    /// </summary>
    private static string Size(long bytes) => Lang.F("{0:N1} МБ", bytes / 1048576.0);
    /// <summary>
    /// An empty key stands for the "all" choice, which every filter treats as no restriction.
    /// </summary>
    private static string Key(ComboBox combo) => (combo.SelectedItem as Choice)?.Key ?? "";

    /// <summary>
    /// Puts the "all" choice first and selects the entry whose key equals selected, or that first
    /// choice when nothing matches.
    /// </summary>
    private static void Fill(ComboBox combo, Choice first, IEnumerable<Choice> choices, string selected)
    {
        var all = choices.Prepend(first).ToArray();
        combo.ItemsSource = all;
        combo.SelectedItem = all.FirstOrDefault(x => x.Key == selected) ?? first;
    }

    /// <summary>
    /// Ignores events raised while Rebuild is refilling the combos.
    /// </summary>
    private void FiltersChanged()
    {
        if (_updatingFilters)
        {
            return;
        }
        _page = 0;
        RenderSessions();
    }

    /// <summary>
    /// All filters combine with AND. An empty query matches every entry, because Contains with an
    /// empty string is true. Dates are compared by calendar day, so both bounds are inclusive: with
    /// until set to 10 March, an entry updated at 23:59 that day still passes.
    /// </summary>
    private Entry[] Filtered()
    {
        var app = Key(_app);
        var project = Key(_project);
        var history = Key(_history);
        var query = _search.Text?.Trim() ?? "";
        var since = _since.SelectedDate?.Date;
        var until = _until.SelectedDate?.Date;
        return Current.Entries.Where(e =>
            (app.Length == 0 || e.App == app) &&
            (project.Length == 0 || e.Project.Equals(project, StringComparison.OrdinalIgnoreCase)) &&
            (history.Length == 0 || e.Archived == (history == "archived")) &&
            (since is null || e.Updated.Date >= since) &&
            (until is null || e.Updated.Date <= until) &&
            (e.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
             e.Project.Contains(query, StringComparison.OrdinalIgnoreCase) ||
             e.Key.Contains(query, StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    /// <summary>
    /// Selecting adds only the currently filtered entries, and on import only complete ones, to any
    /// earlier picks. Clearing empties the whole chat set, hidden entries included. Category picks
    /// are left alone either way.
    /// </summary>
    private void SelectVisible(bool selected)
    {
        var selection = Current;
        if (selected)
        {
            selection.Chats.UnionWith(Filtered().Where(e => !_importing || e.Complete).Select(e => e.Key));
        }
        else
        {
            selection.Chats.Clear();
        }
        InvalidatePlan();
        RenderSessions();
    }

    /// <summary>
    /// Shared by chat and category checkboxes; both paths drop the import plan and refresh the
    /// summary and button state.
    /// </summary>
    private void Tick(HashSet<string> keys, string key, bool selected)
    {
        if (selected)
        {
            keys.Add(key);
        }
        else
        {
            keys.Remove(key);
        }
        InvalidatePlan();
        UpdateSummary();
    }

    /// <summary>
    /// Page count is the ceiling of filtered count over PageSize, but never below 1; for example, 0
    /// gives 1, 40 gives 1 and 41 gives 2. The clamp then fixes an index left too high after
    /// filtering.
    /// </summary>
    private void RenderSessions()
    {
        var selection = Current;
        var visible = Filtered();
        var pages = Math.Max(1, (visible.Length + PageSize - 1) / PageSize);
        _page = Math.Clamp(_page, 0, pages - 1);
        _sessions.Children.Clear();
        foreach (var entry in visible.Skip(_page * PageSize).Take(PageSize))
        {
            // A session without a usable title is shown by its key.
            var title = string.IsNullOrWhiteSpace(entry.Title) ? entry.Key : entry.Title;
            var meta = $"{AppName(entry.App)} · {entry.Updated.ToString("d", System.Globalization.CultureInfo.CurrentCulture)} · {Size(entry.Bytes)}";
            if (entry.Project.Length > 0)
            {
                meta += " · " + entry.Project;
            }
            if (entry.Archived)
            {
                meta += " · " + Lang.T("Архив");
            }
            if (!entry.Complete)
            {
                meta += " · " + Lang.T("Только для архива");
            }
            var item = Ui.VStack(1,
                new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = meta, Classes = { "note" }, TextTrimming = TextTrimming.CharacterEllipsis });
            // On import, incomplete entries can't be restored natively, so their boxes are
            // disabled.
            var box = new CheckBox
            {
                Content = item,
                IsChecked = selection.Chats.Contains(entry.Key),
                IsEnabled = !_importing || entry.Complete,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            Avalonia.Automation.AutomationProperties.SetName(box, title);
            ToolTip.SetTip(box, title + "\n" + meta);
            // Captures the selection current at render time, as the category boxes do.
            box.IsCheckedChanged += (_, _) => Tick(selection.Chats, entry.Key, box.IsChecked == true);
            _sessions.Children.Add(box);
        }
        if (visible.Length == 0)
        {
            _sessions.Children.Add(Ui.Note(Lang.T("Сессий по этим фильтрам нет.")));
        }
        // Paging controls appear only when there is more than one page, and each button is
        // disabled at its end.
        _prev.IsVisible = _next.IsVisible = _pages.IsVisible = pages > 1;
        _prev.IsEnabled = _page > 0;
        _next.IsEnabled = _page < pages - 1;
        _pages.Text = $"{_page + 1} / {pages}";
        UpdateSummary(visible.Length);
    }

    /// <summary>
    /// found is passed by RenderSessions, which has just filtered; Tick omits it, so the filter
    /// runs again. The total adds the bytes of ticked sessions to the bytes of ticked categories.
    /// </summary>
    private void UpdateSummary(int? found = null)
    {
        var selection = Current;
        var bytes = selection.Entries.Where(e => selection.Chats.Contains(e.Key)).Sum(e => e.Bytes) +
            selection.Categories.Where(c => selection.Data.Contains(c.Key)).Sum(c => c.Bytes);
        _summary.Text = Lang.F("Найдено {0} · выбрано {1} · {2}", found ?? Filtered().Length, selection.Chats.Count, Size(bytes));
        Enable();
    }

    /// <summary>
    /// Only the import selection keeps a plan, so this clears that one whatever the current mode.
    /// </summary>
    private void InvalidatePlan()
    {
        _import.Plan = null;
        _showPlan.IsEnabled = false;
    }

    /// <summary>
    /// Everything locks while a session runs. Writing also needs at least one ticked chat or
    /// category, and the plan button needs an import preview.
    /// </summary>
    private void Enable()
    {
        var idle = !Session.Busy;
        _scan.IsEnabled = _zip.IsEnabled = _folder.IsEnabled = _rollback.IsEnabled = idle;
        _exportTab.IsEnabled = _importTab.IsEnabled = _body.IsEnabled = idle;
        _write.IsEnabled = idle && Current.Chats.Count + Current.Data.Count > 0;
        _showPlan.IsVisible = _importing;
        _showPlan.IsEnabled = idle && _import.Plan is not null;
    }

    /// <summary>
    /// A cancelled picker returns null, and nothing is loaded then.
    /// </summary>
    private async Task PickAsync(bool folder)
    {
        if (Owner is not { } owner)
        {
            return;
        }
        var path = folder
            ? await Dialogs.PickFolder(owner, Lang.T("ОТКРЫТЬ ПАПКУ"))
            : await Dialogs.PickFile(owner, Lang.T("ОТКРЫТЬ ZIP"), "ZIP", ["*.zip"]);
        if (path is not null)
        {
            await LoadAsync(_import, path);
        }
    }

    /// <summary>
    /// A null path runs the local "inventory" command, and a path runs "inspect". The reply must
    /// carry chats, categories, sources and warnings, otherwise GetProperty throws.
    /// </summary>
    private async Task LoadAsync(Selection selection, string? path)
    {
        var result = await RunAsync(path is null ? "ОБНАРУЖИТЬ ДАННЫЕ AI" : "ПРОЧИТАТЬ КОПИЮ AI",
            path is null ? "inventory" : "inspect", path, Guid.NewGuid(), true);
        if (result is not { } data)
        {
            return;
        }
        // Reloading the same source keeps earlier picks. For export both paths are null, so a
        // second scan counts as the same source.
        var sameSource = selection.Loaded && selection.Path == path;
        selection.Path = path;
        selection.Plan = null;
        selection.Loaded = true;
        // An entry counts as complete only when the JSON marks it complete and its restore kind is
        // "native". The updated value is Unix seconds, cut to a whole second and turned into local
        // time.
        selection.Entries = data.GetProperty("chats").EnumerateArray().Select(e => new Entry(
            S(e, "key"), S(e, "app"), S(e, "title"), S(e, "cwd"),
            DateTimeOffset.FromUnixTimeSeconds((long)e.GetProperty("updated").GetDouble()).LocalDateTime,
            e.GetProperty("archived").GetBoolean(), e.GetProperty("complete").GetBoolean() && S(e, "restore") == "native",
            e.GetProperty("size").GetInt64())).ToArray();
        selection.Categories = data.GetProperty("categories").EnumerateArray().Select(e => new Category(
            S(e, "key"), S(e, "app"), S(e, "category"), e.GetProperty("size").GetInt64(),
            e.GetProperty("default").GetBoolean())).ToArray();
        selection.Sources = data.GetProperty("sources").EnumerateArray().Select(e => new Source(
            S(e, "app"), S(e, "state"), e.GetProperty("chats").GetInt32())).ToArray();
        selection.Warnings = data.GetProperty("warnings").GetInt32();
        // A new source starts with no chats and only the categories flagged default.
        if (!sameSource)
        {
            selection.Chats.Clear();
            selection.Data.Clear();
            selection.Data.UnionWith(selection.Categories.Where(e => e.Default).Select(e => e.Key));
        }
        // Drops kept keys that no longer exist; on import it also drops incomplete entries, which
        // can't be ticked there.
        selection.Chats.IntersectWith(selection.Entries.Where(e => path is null || e.Complete).Select(e => e.Key));
        selection.Data.IntersectWith(selection.Categories.Select(e => e.Key));
        _page = 0;
        Rebuild();
    }

    private async Task WriteAsync()
    {
        if (Owner is not { } owner)
        {
            return;
        }
        // The mode is captured up front, so switching tabs during the awaits can't change which
        // kind of run this is.
        var import = _importing;
        var selection = Current;
        // Import writes against the loaded source path, while export asks for a timestamped ZIP
        // name.
        var path = import ? selection.Path : await Dialogs.SaveFile(owner, Lang.T("ЭКСПОРТ"),
            $"Briterel-AI-{DateTime.Now:yyyyMMdd-HHmmss}.zip", "zip", "ZIP");
        if (path is null)
        {
            return;
        }
        // Each non-empty line must be "old => new" with two fully qualified paths. For example,
        // "C:\A => D:\B" passes. A repeated old path, compared case-insensitively, fails TryAdd,
        // and any bad line aborts the whole write.
        var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (import)
        {
            foreach (var line in (_mapping.Text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = line.Split("=>", StringSplitOptions.TrimEntries);
                if (parts.Length != 2 || !Path.IsPathFullyQualified(parts[0]) || !Path.IsPathFullyQualified(parts[1]) || !mapping.TryAdd(parts[0], parts[1]))
                {
                    await Dialogs.Info(owner, Lang.T("Проверь замены путей. Каждая строка должна содержать два абсолютных пути через =>."));
                    return;
                }
            }
        }
        var job = Guid.NewGuid();
        // These options only apply on import and are forced off for export.
        var overwrite = import && _overwrite.IsChecked == true;
        var allowNewer = import && _allowNewerCli.IsChecked == true;
        var mergeMemory = import && _mergeMemory.IsChecked == true;
        var request = import ? "import" : "export";
        // The preview always passes allowPaths as false, so the reply can report stored foreign
        // paths before the user accepts them.
        var preview = await RunAsync("ПРОВЕРИТЬ ПЛАН", request, path, job, true, selection, mapping, overwrite, false, null, allowNewer, mergeMemory);
        if (preview is not { } data)
        {
            return;
        }
        if (import)
        {
            // Storing the plan path enables the plan button even if the user goes no further.
            selection.Plan = S(data, "plan");
            Enable();
        }
        var message = import
            ? Counts(data)
            : Lang.F("Сессий {0} · файлов {1} · {2} до сжатия", data.GetProperty("chats").GetInt32(), data.GetProperty("files").GetInt32(), Size(data.GetProperty("bytes").GetInt64()));
        var allowPaths = import && _allowPaths.IsChecked == true;
        if (import)
        {
            // Stored absolute paths block the import unless the user has allowed them.
            if (data.GetProperty("foreign").GetInt32() > 0)
            {
                message += "\n" + Lang.F("Сохранённых путей для проверки: {0}", data.GetProperty("foreign").GetInt32());
                if (!allowPaths)
                {
                    await Dialogs.Info(owner, message + "\n" + Lang.T("Открой план, затем укажи замены или разреши сохранённые пути."));
                    return;
                }
            }
        }
        // When the plan has no add, replace or merge count there is nothing to apply, so the
        // counts are only shown.
        if (import && !data.GetProperty("counts").EnumerateObject().Any(x => x.Name is "ADD" or "REPLACE" or "MERGE"))
        {
            await Dialogs.Info(owner, message);
            return;
        }
        var action = import ? "ИМПОРТ" : "ЭКСПОРТ";
        // The overwrite flag is handed to the confirmation dialog along with the summary and
        // target path.
        if (!await Dialogs.Confirm(owner, message + "\n\n" + path, action, overwrite))
        {
            return;
        }
        // The apply run reuses the preview's job id and returns its plan_token, now with the real
        // allowPaths value.
        var result = await RunAsync(action, request, path, job, false, selection, mapping, overwrite, allowPaths, S(data, "plan_token"), allowNewer, mergeMemory);
        if (result is not { } done)
        {
            return;
        }
        // Import reports counts plus the journal value, and export reports the path and written
        // size.
        var text = import ? Counts(done) + "\n" + S(done, "journal") : path + "\n" + Size(done.GetProperty("bytes").GetInt64());
        await Dialogs.Info(owner, text.Trim());
    }

    /// <summary>
    /// Rollback follows the same preview-then-apply pattern, using the picked journal file as the
    /// path.
    /// </summary>
    private async Task RollbackAsync()
    {
        if (Owner is not { } owner)
        {
            return;
        }
        var path = await Dialogs.PickFile(owner, Lang.T("ВЫБРАТЬ ЖУРНАЛ ИМПОРТА"), "JSON", ["journal.json"]);
        if (path is null)
        {
            return;
        }
        var job = Guid.NewGuid();
        var preview = await RunAsync("ПРОВЕРИТЬ ПЛАН", "rollback", path, job, true);
        if (preview is not { } data)
        {
            return;
        }
        var message = Counts(data);
        // Any CONFLICT entry in the counts stops the rollback after showing them.
        if (data.GetProperty("counts").TryGetProperty("CONFLICT", out _))
        {
            await Dialogs.Info(owner, message);
            return;
        }
        if (await Dialogs.Confirm(owner, message, "ОТКАТИТЬ ИМПОРТ", true))
        {
            await RunAsync("ОТКАТИТЬ ИМПОРТ", "rollback", path, job, false);
        }
    }

    /// <summary>
    /// One line per count key; names outside the known set are shown raw.
    /// </summary>
    private static string Counts(JsonElement summary) => string.Join("\n", summary.GetProperty("counts").EnumerateObject()
        .Select(entry => Lang.F("{0} — {1}", Lang.T(entry.Name switch { "ADD" => "Добавить", "REPLACE" => "Заменить", "MERGE" => "Объединить", "SAME" => "Уже совпадает", "CONFLICT" => "Конфликт", "RESTORE" => "Восстановить", "REMOVE" => "Убрать добавленные", _ => entry.Name }), entry.Value.GetInt32())));

    /// <summary>
    /// A missing or non-string property gives an empty string, so callers never see null.
    /// </summary>
    private static string S(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Selection sets are copied to arrays before the run starts. The result is captured by the
    /// lambda, and null comes back when Session.RunAsync reports false.
    /// </summary>
    private static async Task<JsonElement?> RunAsync(string title, string command, string? path, Guid job, bool preview,
        Selection? selection = null, Dictionary<string, string>? mapping = null, bool overwrite = false,
        bool allowPaths = false, string? token = null, bool allowNewer = false, bool mergeMemory = false)
    {
        var chats = selection?.Chats.ToArray() ?? [];
        var categories = selection?.Data.ToArray() ?? [];
        JsonElement result = default;
        if (!await Session.RunAsync(Lang.T(title), async (_, stop, cancel) =>
        {
            // stop(false) is called for every command except "inventory".
            if (command != "inventory")
            {
                stop(false);
            }
            result = await AiTransferKit.RunAsync(Session.Settings, command, path, job, preview, chats, categories,
                mapping ?? new Dictionary<string, string>(), overwrite, allowPaths, allowNewer, mergeMemory, token, cancel);
        }))
        {
            return null;
        }
        return result;
    }

    /// <summary>
    /// ToString returns Label, which is the text the combo boxes show for each item.
    /// </summary>
    private sealed record Choice(string Key, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Project holds the session's cwd value from the JSON, and Bytes its size.
    /// </summary>
    private sealed record Entry(string Key, string App, string Title, string Project, DateTime Updated,
        bool Archived, bool Complete, long Bytes);

    private sealed record Category(string Key, string App, string Name, long Bytes, bool Default);
    private sealed record Source(string App, string State, int Chats);

    /// <summary>
    /// Holds one side's loaded data and ticks; Chats and Data contain entry and category keys, and
    /// Plan is the path of the last previewed import plan.
    /// </summary>
    private sealed class Selection
    {
        public Entry[] Entries = [];
        public Category[] Categories = [];
        public Source[] Sources = [];
        public readonly HashSet<string> Chats = [];
        public readonly HashSet<string> Data = [];
        public string? Path;
        public string? Plan;
        public int Warnings;
        public bool Loaded;
    }
}
