/*
 * Builds the Windows Terminal tab out of three panels: one for the Store/WinGet-installed
 * terminal, one for a portable copy deployed from a zip, and a shared one for the Cascadia font.
 * The constructor only creates and wires the controls to TerminalKit, Actions, Versions and
 * Session jobs; it shows no state. Read gathers versions, settings-file targets, the .portable
 * marker, the preset summary, the default-terminal choice and font presence into one Snapshot.
 * Show then pushes that Snapshot into the controls, including every enable state. Buttons made
 * through BusyButton are kept in one list so Show can enable or disable them all from Free.
 */
using SeldeVia.Core;
using SeldeVia.Kits;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = System.IO.Path;

namespace SeldeVia.Views;

/// <summary>
/// Windows Terminal: installed (through WinGet, updated by the Store) or
/// deployed portable, plus Briterel's settings.json in every terminal that is found.
/// </summary>
public sealed class TerminalView : KitView
{
    /// <summary>
    /// Only the tab id and four user-visible strings go to the base class here; every status label
    /// and light stays empty until Show runs with a Snapshot.
    /// </summary>
    public TerminalView() : base(Id, "Магазин Windows, настройки Briterel",
        "Windows Terminal из Магазина Windows (на Windows 11 он уже есть; нет его или он старый — ставится и обновляется через WinGet) и настройки Briterel во всех найденных терминалах: схема Briterel с оранжевым курсором, русский интерфейс, три сочетания клавиш.",
        "zip в папку, настройки рядом",
        "Портативный Windows Terminal: zip релиза с GitHub распаковывается в папку, рядом с WindowsTerminal.exe кладётся файл .portable — и терминал держит настройки в settings\\ рядом с собой, ничего не пишет в профиль.")
    {
        // The lambdas below capture this settings object, so option reads and PortableDir(s) are
        // evaluated at click time, not at construction.
        var s = Session.Settings;
        // Made with Ui.Btn rather than BusyButton, so it is not in _busyButtons and stays
        // clickable while a job runs.
        var check = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(force: true), "small",
            "Спросить WinGet, какая версия последняя. Ответ хранится шесть часов.");
        var links = Links(("РЕЛИЗЫ", "https://github.com/microsoft/terminal/releases", "Релизы Windows Terminal на GitHub.", "brand:github"));

        // Both start buttons pass the same Id to Actions.Start, so which copy opens cannot depend
        // on the button that was clicked. This one is enabled only when the installed state says
        // the terminal is installed.
        _sysStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть установленный Windows Terminal.");
        // Show relabels this button between УСТАНОВИТЬ and ОБНОВИТЬ. It also hides the button once
        // the terminal is installed and no newer version is known.
        _winget = BusyButton("УСТАНОВИТЬ", () => WingetAsync(), "small", "Поставить Windows Terminal через WinGet (тот же пакет, что в Магазине; для пользователя, без прав администратора) или обновить его, если вышла новая версия.");
        SystemPanel.Children.Add(Ui.Card("СОСТОЯНИЕ",
            Ui.VStack(8,
                Row("Установлено:", _sysInstalled.light, _sysInstalled.note, _sysStart, _winget),
                Row("Последняя:", _sysLatest.light, _sysLatest.note, check)),
            "Windows Terminal из Магазина: какая версия стоит и какая последняя в WinGet. Обновляет его Магазин; кнопка рядом ставит или обновляет его через WinGet.", links));

        // Besides Free, Show enables this only when at least one settings target was found.
        _apply = BusyButton("ПЕРЕНЕСТИ НАСТРОЙКИ", () => Session.Quick(Lang.T("Windows Terminal: перенос настроек"), TerminalKit.ApplySystem), "run",
            "Кладёт файл настроек Briterel во все найденные терминалы — из Магазина и распакованный. Прежние настройки откладываются рядом с датой в имени: вернуть их можно обычным копированием. Сначала файл проверяется на правильность JSON: подложить сломанный — значит получить терминал с настройками по умолчанию и не понять почему.");
        // Not a busy button. If the preset file is missing, the click silently does nothing.
        var edit = Ui.Btn("ОТКРЫТЬ ФАЙЛ", () =>
        {
            if (File.Exists(TerminalKit.Preset)) Exec.OpenText(TerminalKit.Preset);
        }, "small", "Открыть файл настроек Briterel (Presets\\Terminal\\settings.json) в Блокноте: что в нём, то и переносится.");
        // Show enables this only when at least one found target file actually exists, since there
        // would be nothing to take otherwise.
        _capture = BusyButton("ВЗЯТЬ С МАШИНЫ", () => Session.Quick(Lang.T("Windows Terminal: беру настройки с машины"), TerminalKit.Capture), "small",
            "Настройки Windows Terminal этой машины (из Магазина, иначе распакованного) становятся набором — так набор не отстаёт от того, что поменяли в самом терминале. Прежний набор откладывается рядом с датой в имени.");
        // This toggle and _preset on the portable panel read and write the same "terminal.preset"
        // option, defaulting to true. Show sets both from that option, so a change in one appears
        // in the other on the next refresh.
        _presetSystem = SettingsBox("Настройки автора: схема, клавиши и шрифт Briterel", PresetTip,
            () => s.Option("terminal.preset", true), on => s.SetOption("terminal.preset", on, true));
        SystemPanel.Children.Add(KitView.Right(Ui.Card("НАСТРОЙКИ BRITEREL",
            Ui.VStack(8,
                Ui.HStack(10, Ui.Text("В файле:", "caption"), _summary, edit),
                _targets,
                _presetSystem,
                Ui.Wrap(_apply, _capture)),
            "Файл Presets\\Terminal\\settings.json: схема Briterel (оранжевый курсор #FF9807), русский интерфейс, три сочетания клавиш, профиль PowerShell по умолчанию. Шрифт — Cascadia Mono, как в самом терминале. Терминал держит настройки в разных местах в зависимости от того, откуда он поставлен; файл кладётся во все найденные.")));

        // Chips are built from the Id, Name and Note of each Defaults entry. The current registry
        // choice preselects one.
        _default = new Ui.ChipGroup(TerminalKit.Defaults.Select(d => (d.Id, d.Name, d.Note)), TerminalKit.DefaultTerminal(), true);
        // Fires only on a user choice. Show selects with raise: false, so a refresh that moves the
        // selection does not write the registry again.
        _default.Changed += id => Session.Quick(Lang.T("Терминал по умолчанию"), () => TerminalKit.SetDefaultTerminal(id));
        SystemPanel.Children.Add(Ui.Card("ТЕРМИНАЛ ПО УМОЛЧАНИЮ",
            Ui.VStack(8, _default.Panel, _defaultNote),
            "Windows 11: в каком окне открываются консольные программы — cmd, PowerShell, установщики, всё, что запускается без своего окна. Хранится в реестре пользователя (HKCU\\Console\\%%Startup), прав не нужно. Портативный Windows Terminal терминалом по умолчанию стать не может: Windows находит его по регистрации установленного пакета."));

        // ---- portable Windows Terminal ----
        PortablePanel.Children.Add(KitView.Right(FolderCard("terminal.portable", () => TerminalKit.PortableDir(s),
            Paths.PortableDefault("Terminal"),
            "Папка портативного Windows Terminal. Подходит пустая папка или папка, где он уже развёрнут. Пусто — Portable\\Terminal рядом с программой.")));

        _porStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть портативный Windows Terminal.");
        // Same forced check as the system panel's button, and likewise not a busy button.
        var porCheck = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(force: true), "small", "Спросить GitHub, какая версия последняя.");
        // The click does nothing unless Portable is true.
        var zip = BusyButton("СКАЧАТЬ ZIP", () => { if (Portable) Actions.DownloadAsync(Id); }, "small", "Скачать zip последней версии (x64) с GitHub в папку Download.");
        var folder = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download.");
        _preset = SettingsBox("Настройки автора: схема, клавиши и шрифт Briterel", PresetTip,
            () => s.Option("terminal.preset", true), on => s.SetOption("terminal.preset", on, true));

        // Show relabels this button by the portable state: РАЗВЕРНУТЬ, РАЗВЕРНУТЬ ЗАНОВО or
        // ОБНОВИТЬ.
        _deploy = BusyButton("РАЗВЕРНУТЬ", () => Actions.InstallAsync(Id, false), "run",
            "Распаковывает самый свежий zip из Download (нет его — сначала скачивает) в папку выше и включает портативный режим (файл .portable). settings\\ и .portable при обновлении остаются.");
        _applyPortable = BusyButton("ПЕРЕНЕСТИ НАСТРОЙКИ", () => Session.Quick(Lang.T("Портативный Windows Terminal: перенос настроек"), () => TerminalKit.ApplyPortable(s)), "small",
            "Положить настройки Briterel в портативный терминал сейчас; прежние откладываются рядом с датой в имени.");
        // Show enables this only when the portable folder exists, re-evaluated from the current
        // settings on each refresh.
        _remove = BusyButton("В КОРЗИНУ", () => RemoveFolderAsync(TerminalKit.PortableDir(s), "WindowsTerminal.exe", "WindowsTerminal", "OpenConsole"), "danger",
            "Переместить папку портативного Windows Terminal в Корзину вместе с его настройками.");

        PortablePanel.Children.Add(Ui.Card("СОСТОЯНИЕ",
            Ui.VStack(8,
                Row("Развёрнуто:", _porInstalled.light, _porInstalled.note, _porStart),
                Row("Режим:", null, _porMarker),
                Row("Настройки:", null, _porSettings, _applyPortable),
                Row("Последняя:", _porLatest.light, _porLatest.note, porCheck),
                Row("Загрузки:", null, _porFile, zip, folder)),
            "Портативный Windows Terminal в папке выше: версия, портативный режим, его настройки и zip в Download.",
            Links(("РЕЛИЗЫ", "https://github.com/microsoft/terminal/releases", "Релизы Windows Terminal на GitHub.", "brand:github"))));
        // The deploy card takes the portable copy of the preset toggle, not _presetSystem.
        PortablePanel.Children.Add(DeployCard(_preset, Ui.Wrap(_deploy, _remove)));

        // Show switches the label to ОБНОВИТЬ once Cascadia Code NF is found.
        _fontInstall = BusyButton("УСТАНОВИТЬ ШРИФТ", () => Session.RunAsync(Lang.T("Шрифт Cascadia: установить"),
                async (progress, _, cancel) => await TerminalKit.InstallFontAsync(progress, cancel)), "run",
            "Скачивает последний релиз Cascadia с GitHub и ставит для пользователя (без прав администратора) Cascadia Code и Cascadia Mono с вариантами NF (Nerd Font — значки в строке приглашения и списках файлов) и PL (Powerline). Начертание, которое уже есть в Windows (в Windows 11 — Cascadia Mono), не трогается; те же файлы повторно не ставятся.");
        SharedPanel.Children.Add(Ui.Card("ШРИФТ",
            Ui.VStack(8,
                Row("Cascadia NF:", _font.light, _font.note, _fontInstall)),
            "Шрифт терминала со значками: Cascadia Code NF и Cascadia Mono NF от Microsoft. Выбирается в профиле Windows Terminal (Шрифт) или в его настройках.",
            Links(("РЕЛИЗЫ", "https://github.com/microsoft/cascadia-code/releases", "Релизы Cascadia на GitHub.", "brand:github"))));
    }

    /// <summary>
    /// Static because it is used in the base(...) call, before any instance member can be read.
    /// </summary>
    private static string Id => "terminal";
    /// <summary>
    /// One tip text is shared by both preset toggles because both control the same option.
    /// </summary>
    private const string PresetTip = "При установке и развёртывании класть настройки Briterel (Presets\\Terminal\\settings.json) — во все найденные терминалы или в портативный (settings\\settings.json рядом с ним). Снять — терминал ставится чистым, со своими настройками по умолчанию; то, что уже лежит, не трогается.";

    /// <summary>
    /// Runs the WinGet install or update as a Session job that reports progress and can be
    /// cancelled; the job's middle argument is ignored.
    /// </summary>
    private async Task WingetAsync() =>
        await Session.RunAsync(Lang.T("Windows Terminal: WinGet"),
            async (progress, _, cancel) => await TerminalKit.InstallAsync(progress, cancel));

    /// <summary>A settings file as the tab describes it.</summary>
    private static Target Look(string kind, string path)
    {
        // FileInfo on a missing path does not throw: Exists is false and no length is read.
        var file = new FileInfo(path);
        // Counts sibling files matching settings.json.*.bak. For example, two such files give
        // Backups = 2.
        int backups = 0;
        try
        {
            // For a path with no parent folder, DirectoryName is null and Directory.Exists returns
            // false. The null-forgiving call is therefore reached only with a real folder.
            backups = Directory.Exists(file.DirectoryName)
                ? Directory.EnumerateFiles(file.DirectoryName!, "settings.json.*.bak").Count() : 0;
        }
        catch { }
        // For a missing file, Size is 0 and Changed is default(DateTime); Describe never prints
        // them because it checks Exists first.
        return new Target(kind, path, file.Exists, file.Exists ? file.Length : 0,
            file.Exists ? file.LastWriteTime : default, backups);
    }

    /// <summary>
    /// Does all file, registry and package queries up front, so Show only has to touch controls.
    /// </summary>
    protected override object Read()
    {
        var s = Session.Settings;
        // Each panel gets its state from a settings clone tagged "system" or "portable". Show uses
        // sys for the installed panel and portable for the portable panel.
        var sys = TerminalKit.State(PowerShellView.Clone(s, "system"));
        var portable = TerminalKit.State(PowerShellView.Clone(s, "portable"));
        var targets = TerminalKit.Targets().Select(t => Look(t.Name, t.Path)).ToList();
        // Preview is true if any package entry has Preview set. It only adds a suffix to the
        // installed text.
        var preview = TerminalKit.Packages().Any(p => p.Preview);
        var portSettings = TerminalKit.PortableSettings(s);
        // The portable mode check only tests whether a file named .portable exists in the portable
        // folder.
        var portMarker = File.Exists(Path.Combine(TerminalKit.PortableDir(s), ".portable"));
        var text = TerminalKit.PresetSummary();
        var def = TerminalKit.DefaultTerminal();
        // Only the Code NF and Code PL names are checked. Show counts the font as installed on NF
        // alone, and PL only adds to the note.
        var fontNf = TerminalKit.FontInstalled("Cascadia Code NF");
        var fontPl = TerminalKit.FontInstalled("Cascadia Code PL");
        return new Snapshot(sys, portable, preview, targets, Look("Портативный", portSettings), portMarker, text, def, fontNf, fontPl);
    }

    /// <summary>
    /// With Backups 0 the suffix is an empty string; with 3 it appends ", отложенных копий: 3".
    /// </summary>
    private static string Describe(Target t) => t.Exists
        ? Lang.F("{0}, изменён {1:dd.MM.yyyy HH:mm}{2}", Kit.Size(t.Size), t.Changed,
            t.Backups > 0 ? Lang.F(", отложенных копий: {0}", t.Backups) : "")
        : Lang.T("файла пока нет");

    protected override void Show(object snapshot)
    {
        // Positional deconstruction, so the order here must match the Snapshot record's parameter
        // list.
        var (sys, portable, preview, targets, portSettings, marker, text, def, fontNf, fontPl) = (Snapshot)snapshot;
        var s = Session.Settings;
        SetLight(_sysInstalled, VersionInk(sys),
            InstalledText(sys, "не установлен") + (preview ? Lang.T(" · есть и Preview") : ""));
        // An empty Latest string means no answer yet and picks CrumbInk instead of SeaInk.
        SetLight(_sysLatest, sys.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(sys, "WinGet"));
        _summary.Text = text;
        // The target rows are rebuilt on every Show; each ПАПКА button captures its own target's
        // path.
        _targets.Children.Clear();
        if (targets.Count == 0)
            _targets.Children.Add(Ui.Note("Windows Terminal не найден: поставьте его кнопкой УСТАНОВИТЬ выше."));
        foreach (var t in targets)
            _targets.Children.Add(Row(Lang.T(t.Kind) + ":", Ui.Dot(t.Exists ? "Run" : "CrumbInk", 9),
                Ui.Text(Describe(t)),
                Ui.Btn("ПАПКА", () => Exec.Open(Path.GetDirectoryName(t.Path)!), "small", t.Path)));
        // Called after the rows are added, so it sees the newly built rows.
        Lang.Walk(_targets);

        Ui.SetLabel(_winget, Lang.T(sys.Installed ? "ОБНОВИТЬ" : "УСТАНОВИТЬ"));
        // Newer is nullable. An installed terminal whose newer state is null or false hides the
        // button.
        _winget.IsVisible = !sys.Installed || sys.Newer == true;

        SetLight(_porInstalled, VersionInk(portable), InstalledText(portable, "не развёрнут"));
        SetLight(_porLatest, portable.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(portable, "GitHub"));
        _porFile.Text = DownloadedText(portable);
        // Both portable lines show a dash until the portable copy is deployed.
        _porMarker.Text = !portable.Installed ? "—"
            : marker ? Lang.T("портативный: файл .portable на месте") : Lang.T("файла .portable нет — настройки уйдут в профиль");
        _porSettings.Text = !portable.Installed ? "—" : Describe(portSettings);

        // This broad assignment must come first: the lines below override it for buttons that also
        // need a found target, a deployed copy or an existing folder.
        foreach (var b in _busyButtons) b.IsEnabled = Free;
        _sysStart.IsEnabled = sys.Installed;
        _apply.IsEnabled = Free && targets.Count > 0;
        _porStart.IsEnabled = portable.Installed;
        _applyPortable.IsEnabled = Free && portable.Installed;
        _remove.IsEnabled = Free && Directory.Exists(TerminalKit.PortableDir(s));
        // Keeps both preset toggles in step with the single stored option.
        _preset.IsChecked = _presetSystem.IsChecked = s.Option("terminal.preset", true);
        // Not installed gives РАЗВЕРНУТЬ; installed with Newer true gives ОБНОВИТЬ; installed with
        // Newer false or null gives РАЗВЕРНУТЬ ЗАНОВО.
        Ui.SetLabel(_deploy, Lang.T(portable.Installed ? (portable.Newer == true ? "ОБНОВИТЬ" : "РАЗВЕРНУТЬ ЗАНОВО") : "РАЗВЕРНУТЬ"));
        // An empty def means the current choice matched none of the chips, so the selection is
        // cleared and the note below explains why.
        if (def.Length > 0) _default.Select(def, raise: false);
        else _default.Clear();
        _default.SetEnabled(Free);
        _defaultNote.Text = def.Length > 0 ? "" : Lang.T("Сейчас выбран другой терминал (например, Windows Terminal Preview).");
        // The note takes no space when its text is empty.
        _defaultNote.IsVisible = _defaultNote.Text.Length > 0;
        _capture.IsEnabled = Free && targets.Any(t => t.Exists);
        Ui.SetDot(_font.light, fontNf ? "Run" : "CrumbInk");
        // NF and PL together give "установлен (NF и PL)" and NF alone gives "установлен". Without
        // NF the note says not installed, even if PL is present.
        _font.note.Text = fontNf ? fontPl ? Lang.T("установлен (NF и PL)") : Lang.T("установлен") : Lang.T("не установлен");
        Ui.SetLabel(_fontInstall, Lang.T(fontNf ? "ОБНОВИТЬ" : "УСТАНОВИТЬ ШРИФТ"));
    }

    /// <summary>A button that is disabled while a job is running.</summary>
    private Button BusyButton(string text, Action click, string classes, string tip)
    {
        var button = Ui.Btn(text, click, classes, tip);
        _busyButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Sets a light's dot colour and its note text together, so the two never disagree.
    /// </summary>
    internal static void SetLight((Ellipse light, TextBlock note) target, string ink, string text)
    {
        Ui.SetDot(target.light, ink);
        target.note.Text = text;
    }

    /// <summary>
    /// Describes one settings file as the tab shows it; Kind is a display label that Show passes
    /// through Lang.T.
    /// </summary>
    private sealed record Target(string Kind, string Path, bool Exists, long Size, DateTime Changed, int Backups);

    /// <summary>
    /// Everything Read collects in one pass, so Show can apply a single consistent picture.
    /// </summary>
    private sealed record Snapshot(KitState System, KitState Portable, bool Preview, List<Target> Targets,
        Target PortableSettings, bool Marker, string Summary, string Default, bool FontNf, bool FontPl);

    /// <summary>
    /// All assigned once in the constructor; Show only changes their labels, visibility and enabled
    /// state.
    /// </summary>
    private readonly Button _sysStart, _porStart, _winget, _apply, _deploy, _applyPortable, _remove;

    private readonly (Ellipse light, TextBlock note) _sysInstalled = Light(), _sysLatest = Light();
    private readonly (Ellipse light, TextBlock note) _porInstalled = Light(), _porLatest = Light();
    private readonly TextBlock _porFile = Ui.Text("");
    private readonly TextBlock _summary = Ui.Note("");
    private readonly TextBlock _porMarker = Ui.Text("");
    private readonly TextBlock _porSettings = Ui.Text("");
    private readonly ToggleButton _preset, _presetSystem;
    /// <summary>
    /// Filled only by Show, which clears it first on every refresh.
    /// </summary>
    private readonly StackPanel _targets = new() { Spacing = 4 };
    private readonly List<Button> _busyButtons = [];
    /// <summary>
    /// Built from TerminalKit.Defaults; Show selects or clears it from the registry value.
    /// </summary>
    private readonly Ui.ChipGroup _default;
    private readonly TextBlock _defaultNote = Ui.Note("");
    private readonly (Ellipse light, TextBlock note) _font = Light();
    private readonly Button _fontInstall, _capture;
}
