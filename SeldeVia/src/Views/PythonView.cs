/*
 * Builds the Python page, where several 3.x lines can sit side by side in two forms: machine-wide
 * installs from python.org installers and portable folders unpacked from the full zip. The
 * constructor wires buttons to Actions, Versions and Session. It records every control whose
 * enabled state, label or visibility later changes in fields, lists and per-line dictionaries.
 * Read gathers a Snapshot of both kit states, the detected Pythons, the py launcher, PATH lookups
 * and stub files, and Show casts that object back and pushes it into the controls. Choosing a
 * primary line starts this same program elevated to rewrite the system PATH, then sets the
 * launcher default and saves the choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Views;

/// <summary>Python: установка нескольких версий рядом, основной выбирается явно.</summary>
public sealed class PythonView : KitView
{
    /// <summary>
    /// Each light pairs a status dot with its caption so SetLight can update both at once:
    /// installed and latest for the system panel, then the same two for the portable panel.
    /// </summary>
    readonly (Ellipse Dot, TextBlock Text) _sysInstalled = KitView.Light();
    readonly (Ellipse Dot, TextBlock Text) _sysLatest = KitView.Light();
    readonly (Ellipse Dot, TextBlock Text) _porInstalled = KitView.Light();
    readonly (Ellipse Dot, TextBlock Text) _porLatest = KitView.Light();
    /// <summary>
    /// These texts are empty until Show fills them from the first snapshot.
    /// </summary>
    readonly TextBlock _sysFile = Ui.Text("", null);
    readonly TextBlock _porFile = Ui.Text("", null);
    readonly TextBlock _launcher = Ui.Text("", null);
    readonly TextBlock _inPath = Ui.Text("", null);
    readonly TextBlock _inPath3 = Ui.Text("", null);
    readonly TextBlock _stubs = Ui.Text("", null);
    readonly TextBlock _primary = Ui.Text("", null);
    readonly TextBlock _pipPath = Ui.Text("", null);
    readonly TextBlock _pyDefault = Ui.Text("", null);
    /// <summary>
    /// Every line from PythonKit.Lines is offered whether installed or not; _setPrimary stays
    /// disabled unless the picked line has a machine folder.
    /// </summary>
    readonly ComboBox _primaryChoice = new()
    {
        ItemsSource = PythonKit.Lines,
        MinWidth = 82,
    };
    readonly Ellipse _inPathDot = Ui.Dot("CrumbInk", 9);
    readonly Ellipse _inPath3Dot = Ui.Dot("CrumbInk", 9);
    /// <summary>
    /// Show clears and rebuilds this panel with one row per detected Python.
    /// </summary>
    readonly StackPanel _pythons = new() { Spacing = 4 };
    /// <summary>
    /// BusyButton fills this list, so Show can switch them all by Free in one pass before the
    /// per-button overrides further down.
    /// </summary>
    readonly List<Button> _busyButtons = new();
    readonly List<ToggleButton> _chips = new();
    /// <summary>
    /// Lines() adds one group per call and is called once per panel, so this holds two groups that
    /// Show keeps on the same line.
    /// </summary>
    readonly List<Ui.ChipGroup> _lines = new();
    /// <summary>
    /// Keyed by line, one folder row per version; Show makes only the current line's row visible,
    /// so switching lines needs no rebuilding.
    /// </summary>
    readonly Dictionary<string, Control> _targets = new();
    readonly Dictionary<string, Control> _portables = new();
    /// <summary>
    /// These buttons are assigned once in the constructor and enabled in Show from snapshot state
    /// rather than only from Free.
    /// </summary>
    readonly Button _sysStart;
    readonly Button _porStart;
    readonly Button _install;
    readonly Button _reinstall;
    readonly Button _pipAll;
    readonly Button _deploy;
    readonly Button _pipPortable;
    readonly Button _remove;
    readonly Button _setPrimary;

    /// <summary>
    /// The base receives the hints and tips for both panels; the body fills SystemPanel first and
    /// PortablePanel second.
    /// </summary>
    public PythonView()
        : base(Id,
               systemHint: "установщик python.org для всех",
               systemTip: "Каждая версия Python ставится в свою папку. В PATH автоматически добавляется только основная версия. " +
                     "При установке Windows спросит права администратора.",
               portableHint: "полный zip python.org в папку",
               portableTip: "Портативный Python: полный архив python.org (тот, что берёт установщик Python Install Manager) распаковывается в папку своей версии — " +
                             "весь Python с pip, ничего не ставится и не пишется в реестр.")
    {
        // The lambdas below close over this settings reference and read it at click time, not at
        // construction.
        var s = Session.Settings;
        var links = Links([("PYTHON.ORG", "https://www.python.org/downloads/windows/", "Python для Windows на python.org.", "external-link")]);

        // --- установка системного Python ------------------------------------

        _sysStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small",
            "Открыть установленный Python выбранной версии в отдельном окне консоли.", null);
        // The portable ПРОВЕРИТЬ button below makes the same CheckAsync call.
        var check = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true, default), "small",
            "Спросить python.org, какой выпуск каждой версии последний с установщиком для Windows. " +
            "Новее 3.12.10 python.org выпускает 3.12 только исходниками — установщика у них нет.", null);
        var download = BusyButton("СКАЧАТЬ УСТАНОВЩИК", () =>
        {
            // Both download buttons call the same DownloadAsync(Id); this guard lets it act only
            // while the portable mode is off, and the zip button uses the opposite guard.
            if (!Portable)
                Actions.DownloadAsync(Id);
        }, "small", "Скачать установщик последнего выпуска выбранной версии (python-3.N.M-amd64.exe) в папку Download.");
        var downloads = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download.", null);
        // Only the cancel token from RunAsync is used; it is passed to UpgradeAllPipAsync.
        _pipAll = BusyButton("ОБНОВИТЬ PIP У ВСЕХ",
            () => Session.RunAsync(Lang.T("pip: обновление у всех Python"), async (_, _, cancel) =>
                await PythonKit.UpgradeAllPipAsync(cancel)),
            "small",
            "Обновить pip у всех Python, которые знает лаунчер py, а не только у того, что первым в PATH: когда рядом стоят несколько версий, обновляются все. " +
            "Где писать нельзя без прав, Windows спросит их. Встроенные рантаймы внутри проектов Briterel сюда не входят: в них pip нет и быть не должно.");

        SystemPanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Lines(),
            KitView.Row("Установлено:", _sysInstalled.Dot, _sysInstalled.Text, _sysStart),
            KitView.Row("Последняя:", _sysLatest.Dot, _sysLatest.Text, check),
            KitView.Row("Загрузки:", null, _sysFile, download, downloads)),
            "Python выбранной версии на машине, последний её выпуск с установщиком на python.org и установщик в Download.", links, null));

        SystemPanel.Children.Add(Ui.Card("В СИСТЕМЕ", Ui.VStack(8,
            _pythons,
            KitView.Row("Лаунчер py:", null, _launcher),
            Ui.Wrap(_pipAll)), null, null, null));

        // First throws if Options holds no "path" entry; this option gets its own chip in the
        // primary card, and the loop further down skips it so it is not shown twice.
        var pathOption = PythonKit.Options.First(o => o.Id == "path");
        // The setter writes the key "python.path" and hands SetOption the option's own default
        // along with the new value.
        var pathChip = OptionChip(pathOption.Label, pathOption.Tip, () => PythonKit.Wanted(s, "path"), on => s.SetOption("python.path", on, pathOption.OnByDefault));
        _chips.Add(pathChip);

        // Set only here; Show never resets the selection, so a pick the user has not applied
        // survives refreshes.
        _primaryChoice.SelectedItem = PythonKit.PrimaryLine(s);
        AutomationProperties.SetName(_primaryChoice, "Основной Python");
        _setPrimary = BusyButton("СДЕЛАТЬ ОСНОВНЫМ", () => SetPrimaryAsync(), "small",
            "Поставить выбранную установленную версию первой в системном PATH и назначить её для команды py.");
        // Recomputed on every selection so the button follows whether the picked line is installed
        // without waiting for the next Show.
        _primaryChoice.SelectionChanged += (_, _) => _setPrimary.IsEnabled = Free && SelectedPrimaryIsInstalled();

        SystemPanel.Children.Add(Right(Ui.Card("ОСНОВНОЙ PYTHON И PATH", Ui.VStack(8,
            KitView.Row("Основная версия:", null, _primary),
            KitView.Row("python в PATH:", _inPathDot, _inPath),
            KitView.Row("python3 в PATH:", _inPath3Dot, _inPath3),
            KitView.Row("pip в PATH:", null, _pipPath),
            KitView.Row("Версия для команды py:", null, _pyDefault),
            KitView.Row("Заглушки Магазина:", null, _stubs),
            Ui.Wrap(_primaryChoice, _setPrimary),
            pathChip),
            "Выбор основной версии действует на команды без номера. Другие версии доступны через py с номером версии.", null, null)));

        // Куда ставить именно эту версию: у каждой свой путь по умолчанию.
        var targets = new Panel();
        // One field per line is created up front in one Panel; Show hides all but the current
        // line's.
        foreach (var l in PythonKit.Lines)
        {
            // The foreach variable is fresh per iteration in C#, so each getter reads the key and
            // default of its own line.
            var target = FolderField(PythonKit.TargetKey(l), () => s.Folder(PythonKit.TargetKey(l), PythonKit.TargetDefault(l)),
                PythonKit.TargetDefault(l),
                "Куда ставить Python этой версии. По умолчанию — C:\\Python и номер версии без точки (C:\\Python314), " +
                "а не Program Files: в Program Files каждый pip install упирается в запрос прав, в своей папке — нет.");
            _targets[l] = target;
            targets.Children.Add(target);
        }

        var options = new WrapPanel();
        foreach (var option in PythonKit.Options.Where(option => option.Id != "path"))
        {
            // The settings key is "python." plus the option id, the same scheme the portable chips
            // use for "python.doc" and "python.pip".
            var chip = OptionChip(option.Label, option.Tip, () => PythonKit.Wanted(s, option.Id), on => s.SetOption("python." + option.Id, on, option.OnByDefault));
            _chips.Add(chip);
            options.Children.Add(chip);
        }

        // force: false lets InstallAsync skip the installer for a line already present;
        // ПЕРЕУСТАНОВИТЬ makes the same call with force: true.
        _install = BusyButton("УСТАНОВИТЬ", () => Actions.InstallAsync(Id, force: false), "run",
            "Ставит Python выбранной версии из самого свежего её установщика в Download " +
            "(нет его — сначала скачивает), проверяет, какой python отвечает, и обновляет pip. " +
            "Эта версия уже стоит — установщик не запускается, остальное делается. " +
            "Другие версии рядом не трогаются. Windows спросит права администратора.");

        _reinstall = BusyButton("ПЕРЕУСТАНОВИТЬ", () => Actions.InstallAsync(Id, force: true), "warn",
            "То же, но установщик запускается и тогда, когда эта версия уже стоит.");

        SystemPanel.Children.Add(Right(Ui.Card("УСТАНОВКА", Ui.VStack(8,
            targets,
            options,
            Ui.Wrap(_install, _reinstall)),
            "Ключи установщика python.org. Выпуск не прошит: берётся самый свежий установщик выбранной версии из Download.", null, null)));

        // --- портативный Python ---------------------------------------------

        // Куда распаковывать именно эту версию: у каждой свой путь по умолчанию.
        var folders = new Panel();
        foreach (var l in PythonKit.Lines)
        {
            // FolderCard, unlike FolderField here, comes from the base view; each card is stored
            // by line so Show can show only the current one.
            var card = FolderCard(PythonKit.PortableKey(l), () => s.Folder(PythonKit.PortableKey(l), PythonKit.PortableDefault(l)),
                PythonKit.PortableDefault(l),
                "Папка портативного Python этой версии. Подходит пустая папка или папка, где он уже развёрнут. " +
                "Пусто — Portable\\Python (3.12) или Portable\\Python и номер версии без точки (Portable\\Python314) рядом с программой.");
            _portables[l] = card;
            folders.Children.Add(card);
        }
        PortablePanel.Children.Add(Right(folders));

        _porStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small",
            "Открыть портативный Python в отдельном окне консоли.", null);
        var checkZip = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true, default), "small",
            "Спросить python.org, какой выпуск каждой версии последний с архивом для Windows.", null);
        var downloadZip = BusyButton("СКАЧАТЬ ZIP", () =>
        {
            if (Portable)
                Actions.DownloadAsync(Id);
        }, "small", "Скачать полный архив последнего выпуска выбранной версии (python-3.N.M-amd64.zip) в папку Download.");
        var portableDownloads = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download.", null);

        // This chip passes false as its default to SetOption, while the pip chip below passes
        // true.
        var docChip = OptionChip("ДОКУМЕНТАЦИЯ", "Распаковывать и папку Doc (документация Python на диске). По умолчанию нет — есть docs.python.org.",
            () => PythonKit.Wanted(s, "doc"), on => s.SetOption("python.doc", on, false));
        var pipChip = OptionChip("ОБНОВИТЬ PIP", "После распаковки обновить pip до свежего.",
            () => PythonKit.Wanted(s, "pip"), on => s.SetOption("python.pip", on, true));
        _chips.Add(docChip);
        _chips.Add(pipChip);

        // РАЗВЕРНУТЬ makes the same InstallAsync(Id, force: false) call as УСТАНОВИТЬ in the
        // system panel.
        _deploy = BusyButton("РАЗВЕРНУТЬ", () => Actions.InstallAsync(Id, force: false), "run",
            "Распаковывает самый свежий архив выбранной версии из Download (нет его — сначала скачивает) в её папку выше. " +
            "При обновлении ваши пакеты (Lib\\site-packages и Scripts) переходят в новую сборку: выпуски одной версии совместимы между собой.");
        // PortableDir is resolved at click time, so the upgrade targets python.exe in the current
        // line's portable folder.
        _pipPortable = BusyButton("ОБНОВИТЬ PIP",
            () => Session.RunAsync(Lang.T("pip: портативный Python"), async (_, _, cancel) =>
                await PythonKit.UpgradePipAsync(System.IO.Path.Combine(PythonKit.PortableDir(s), "python.exe"), cancel)),
            "small", "Обновить pip портативного Python.");
        // The folder is also resolved when clicked; Show enables this button only while that
        // folder exists.
        _remove = BusyButton("В КОРЗИНУ", () => RemoveFolderAsync(PythonKit.PortableDir(s), "python.exe", ["python", "pythonw"]), "danger",
            "Переместить папку портативного Python в Корзину вместе с установленными в него пакетами.");

        PortablePanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Lines(),
            KitView.Row("Развёрнуто:", _porInstalled.Dot, _porInstalled.Text, _porStart, _pipPortable),
            KitView.Row("Последняя:", _porLatest.Dot, _porLatest.Text, checkZip),
            KitView.Row("Загрузки:", null, _porFile, downloadZip, portableDownloads)),
            "Портативный Python выбранной версии в его папке выше, последний её выпуск с архивом на python.org и архив в Download.",
            Links([("PYTHON.ORG", "https://www.python.org/downloads/windows/", "Python для Windows на python.org.", "external-link")]), null));

        // The deploy card is added after the state card, so it appears below it in PortablePanel.
        PortablePanel.Children.Add(KitView.DeployCard(
        [
            Ui.Wrap(docChip, pipChip),
            Ui.Note("Портативный Python не пишет в реестр: лаунчер py его не видит, запуск — полным путём к python.exe. " +
                    "Окружение под задачу: python -m venv .venv."),
            Ui.Wrap(_deploy, _remove)
        ]));
    }

    /// <summary>
    /// The same id goes to the base constructor and to every Actions call on this page.
    /// </summary>
    static string Id => "python";

    /// <summary>
    /// Each call builds a group preselected on the current line; picking writes the shared
    /// PythonLine, saves it and calls Session.Changed, and Show re-selects both groups so they
    /// match.
    /// </summary>
    Control Lines()
    {
        var s = Session.Settings;
        var group = new Ui.ChipGroup(
            PythonKit.Lines.Select(l => (l, l, LineTip(l))),
            PythonKit.Line(s), pick: true);
        group.Changed += id =>
        {
            s.PythonLine = id; // общий на обе установки: версия устанавливаемая, не стоящая
            s.Save(); Session.Changed();
        };
        _lines.Add(group);
        return Ui.HStack(10, Ui.Text("Версия для установки:", "caption"), group.Panel);
    }

    /// <summary>
    /// A null or non-string selection gives false, as does a line for which PythonPath finds no
    /// machine folder.
    /// </summary>
    bool SelectedPrimaryIsInstalled() =>
        _primaryChoice.SelectedItem is string line && PythonPath.MachineFolder(line) is not null;

    /// <summary>
    /// Returns silently while busy, or when there is no window, no selection, no machine folder or
    /// no process path, and again if the user declines the confirmation.
    /// </summary>
    async Task SetPrimaryAsync()
    {
        if (!Free || TopLevel.GetTopLevel(this) is not Window owner || _primaryChoice.SelectedItem is not string line
            || PythonPath.MachineFolder(line) is not { } folder || Environment.ProcessPath is not { } app)
            return;
        var question = Lang.F("Поставить {0} и его Scripts в начало системного PATH? Команда py для твоего профиля будет запускать Python {1}. Windows спросит права администратора.", folder, line);
        if (!await Dialogs.Confirm(owner, question, "СДЕЛАТЬ ОСНОВНЫМ", false))
            return;
        await Session.RunAsync(Lang.F("Основной Python {0}", line), async (_, stoppable, _) =>
        {
            // The task is declared non-stoppable before the elevated process starts.
            stoppable(false);
            // The selected line goes into the argument, so picking 3.13 runs this program elevated
            // with "--apply-python-path 3.13".
            var code = await Exec.RunElevatedAsync(app, "--apply-python-path " + line, null);
            // A non-zero exit throws before the launcher default and settings are touched, so
            // PythonPrimary changes only after the system PATH was applied.
            if (code != 0)
                throw new InvalidOperationException(Lang.F("Не удалось применить системный PATH (код {0}).", code));
            PythonPath.SetLauncherDefault(line);
            Session.Settings.PythonPrimary = line;
            Session.Settings.Save();
            Log.Ok(Lang.F("Python {0} выбран основным. Открой новую консоль, чтобы увидеть изменённый PATH.", line));
        });
    }

    /// <summary>
    /// The discard arm means any line other than 3.12 and 3.13 gets the 3.14 text.
    /// </summary>
    static string LineTip(string line) => line switch
    {
        "3.12" => "Python 3.12 — на нём встроенные рантаймы проектов Briterel (тег колёс cp312). Установщики python.org выпускал для неё до 3.12.10, дальше — только исходники. Папка C:\\Python312.",
        "3.13" => "Python 3.13 — ставится рядом с другими версиями, в C:\\Python313; py -3.13 выбирает её.",
        _ => "Python 3.14 — самая новая версия; ставится рядом с другими, в C:\\Python314. py без номера берёт самую новую из установленных.",
    };

    /// <summary>
    /// Binds a text field to a per-line folder setting, where a stored null means the line's
    /// default.
    /// </summary>
    Grid FolderField(string key, Func<string> current, string fallback, string tip)
    {
        var field = Ui.Field(false, 0);
        field.Text = current();
        Ui.Tip(field, tip);

        void Commit()
        {
            // Trims the input; an empty field or one equal to the fallback ignoring case stores
            // null. With fallback C:\Python314, typing "c:\python314 " stores null, the effective
            // folder stays C:\Python314, and nothing is saved if current() already returns that.
            var text = field.Text?.Trim() ?? "";
            var folder = text.Length == 0 || string.Equals(text, fallback, StringComparison.OrdinalIgnoreCase) ? null : text;
            if ((folder ?? fallback) == current())
                return;
            Session.Settings.SetFolder(key, folder);
            // The field is read back from settings so it shows the value actually in effect.
            field.Text = current();
        }

        async Task PickAsync()
        {
            // Without Session.Owner no dialog can be shown, so the pick is skipped.
            if (Session.Owner is not { } owner)
                return;
            var picked = await Dialogs.PickFolder(owner, Lang.T("Папка установки Python"));
            if (picked is null)
                return;
            // The picked folder goes through Commit, so picking the fallback folder also stores
            // null.
            field.Text = picked;
            Commit();
        }

        field.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                Commit();
        };
        // Enter and lost focus can both commit the same edit; the unchanged check at the top of
        // Commit makes the second call do nothing.
        field.LostFocus += (_, _) => Commit();
        var choose = Ui.Btn("ВЫБРАТЬ…", () => _ = PickAsync(), "small", "Выбрать другую папку для установки.", null);
        // Clears the stored folder, so current() falls back to the line's default.
        var reset = Ui.Btn("ПО УМОЛЧАНИЮ", () =>
        {
            Session.Settings.SetFolder(key, null);
            field.Text = current();
        }, "small", Lang.F("Вернуть папку по умолчанию: {0}", fallback), null);
        // A focused field is not refreshed, so a refresh cannot overwrite text the user is still
        // typing.
        Session.Refresh += () =>
        {
            if (!field.IsFocused)
                field.Text = current();
        };
        return FolderRow(field, choose, reset);
    }

    /// <summary>
    /// Probes the machine: PATH lookups for python, python3 and pip.exe, the py launcher and its
    /// -0p listing, installed Pythons and stub files, all bundled into one Snapshot.
    /// </summary>
    protected override object Read()
    {
        var s = Session.Settings;
        var (inPath, stub) = PythonKit.PythonInPath();
        var (inPath3, stub3) = PythonKit.Python3InPath();
        var launcher = PythonKit.Launcher();

        // py -0p отмечает звёздочкой Python, который берёт команда py без номера.
        var pyDefault = (launcher is null ? "" : Exec.RunAsync(launcher, "-0p", null, default, null, null, null, 2000).GetAwaiter().GetResult().Out)
            .Split('\n')
            .FirstOrDefault(line => line.Contains('*'))
            ?.Split('*', 2)[1].Trim();

        // Two KitStates are computed from settings clones tagged "system" and "portable", one per
        // panel.
        return new Snapshot(PythonKit.State(PowerShellView.Clone(s, "system")), PythonKit.State(PowerShellView.Clone(s, "portable")),
                            PythonKit.Pythons(false),
                            launcher,
                            inPath, stub, inPath3, stub3,
                            Exec.Which("pip.exe", null),
                            pyDefault,
                            PythonKit.StoreStubs());
    }

    /// <summary>
    /// Stub and Stub3 say whether InPath and InPath3 are stub files; Stubs lists every stub path
    /// found.
    /// </summary>
    sealed record Snapshot(KitState System, KitState Portable, List<PythonKit.Installed> Pythons, string? Launcher,
                           string? InPath, bool Stub, string? InPath3, bool Stub3, string? Pip, string? PyDefault, List<string> Stubs);

    protected override void Show(object snapshot)
    {
        var snap = (Snapshot)snapshot;
        var settings = Session.Settings;
        // The line is read from settings, not from the snapshot, so both groups and the per-line
        // rows follow the latest pick.
        var line = PythonKit.Line(settings);

        foreach (var group in _lines)
        {
            group.Select(line, false);
            group.SetEnabled(Free);
        }
        foreach (var (l, target) in _targets)
            target.IsVisible = l == line;
        foreach (var (l, portable) in _portables)
            portable.IsVisible = l == line;

        SetLight(_sysInstalled, VersionInk(snap.System), InstalledText(snap.System, "не установлен"));
        // An empty Latest means no release is known yet and gives the neutral dot.
        SetLight(_sysLatest, snap.System.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(snap.System, "python.org"));
        _sysFile.Text = KitView.DownloadedText(snap.System);

        _pythons.Children.Clear();
        if (snap.Pythons.Count == 0)
            _pythons.Children.Add(Ui.Note("Установленного Python нет."));
        // Each row's dot marks the Python whose version equals the line chosen for installation.
        foreach (var row in snap.Pythons)
            _pythons.Children.Add(KitView.Row("Python " + row.Version + ":", Ui.Dot(row.Version == line ? "Run" : "CrumbInk", 9),
                Ui.Text(Lang.F("{0} — {1}", Lang.T(row.Scope), row.Path), null)));
        // Lang.Walk runs after the rebuild so the fresh rows are covered.
        Lang.Walk(_pythons);

        _launcher.Text = snap.Launcher ?? Lang.T("нет");
        _primary.Text = PythonKit.PrimaryLine(settings);
        _pipPath.Text = snap.Pip ?? Lang.T("нет");
        _pyDefault.Text = snap.PyDefault ?? Lang.T("нет");
        // A null path shows "нет" with a neutral dot; a stub path gets a suffix and the UpdateInk
        // dot; any other path gets the Run dot.
        _inPath.Text = snap.InPath is null ? Lang.T("нет") : snap.Stub ? snap.InPath + Lang.T(" — это заглушка Магазина") : snap.InPath;
        Ui.SetDot(_inPathDot, snap.InPath is null ? "CrumbInk" : snap.Stub ? "UpdateInk" : "Run");
        _inPath3.Text = snap.InPath3 is null ? Lang.T("нет") : snap.Stub3 ? snap.InPath3 + Lang.T(" — это заглушка Магазина") : snap.InPath3;
        Ui.SetDot(_inPath3Dot, snap.InPath3 is null ? "CrumbInk" : snap.Stub3 ? "UpdateInk" : "Run");
        // The suffix depends on whether python or python3 actually resolves to a stub, not merely
        // on stubs existing.
        var hasStubs = snap.Stub || snap.Stub3;
        _stubs.Text = snap.Stubs.Count == 0
            ? Lang.T("нет")
            : string.Join(", ", snap.Stubs.Select(System.IO.Path.GetFileName))
                + Lang.T(hasStubs ? " — перехватывают команду: УСТАНОВИТЬ уберёт их и положит python3.exe рядом с python.exe" : " — перекрыты: python и python3 отвечает настоящий Python");

        SetLight(_porInstalled, VersionInk(snap.Portable), InstalledText(snap.Portable, "не развёрнут"));
        SetLight(_porLatest, snap.Portable.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(snap.Portable, "python.org"));
        _porFile.Text = KitView.DownloadedText(snap.Portable);

        // Blanket enabling by Free runs first; the lines after it override single buttons, so
        // moving them above this loop would undo their extra conditions.
        foreach (var button in _busyButtons)
            button.IsEnabled = Free;
        foreach (var chip in _chips)
            chip.IsEnabled = Free;
        _primaryChoice.IsEnabled = Free;
        _setPrimary.IsEnabled = Free && SelectedPrimaryIsInstalled();

        // Start buttons are not busy buttons, so they depend only on whether something is
        // installed.
        _sysStart.IsEnabled = snap.System.Installed;
        _pipAll.IsEnabled = Free && snap.Launcher is not null;
        _porStart.IsEnabled = snap.Portable.Installed;
        _pipPortable.IsEnabled = Free && snap.Portable.Installed;
        _remove.IsEnabled = Free && Directory.Exists(PythonKit.PortableDir(settings));

        // Newer must be exactly true for the update label; null counts as not newer. The deploy
        // label falls back to "deploy again" when nothing newer is known.
        Ui.SetLabel(_install, Lang.T(!snap.System.Installed ? "УСТАНОВИТЬ" : snap.System.Newer == true ? "ОБНОВИТЬ" : "УСТАНОВИТЬ"));
        Ui.SetLabel(_deploy, Lang.T(!snap.Portable.Installed ? "РАЗВЕРНУТЬ" : snap.Portable.Newer == true ? "ОБНОВИТЬ" : "РАЗВЕРНУТЬ ЗАНОВО"));
    }

    /// <summary>Кнопка, которая недоступна, пока идёт другая операция.</summary>
    Button BusyButton(string text, Action click, string classes, string tip)
    {
        // Registering the button in _busyButtons is what lets Show apply Free to it.
        var button = Ui.Btn(text, click, classes, tip, null);
        _busyButtons.Add(button);
        return button;
    }

    internal static void SetLight((Ellipse Dot, TextBlock Text) light, string ink, string text)
    {
        // Dot colour and caption are set together so the two never show different states.
        Ui.SetDot(light.Dot, ink);
        light.Text.Text = text;
    }
}
