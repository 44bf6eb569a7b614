/*
 * Builds the Windows Terminal page out of three panels: the Store-installed terminal with its
 * settings transfer and default-terminal choice, the portable copy in a chosen folder, and a
 * shared card for the Cascadia font. The constructor only wires buttons to Session, Actions and
 * TerminalKit calls and places the empty status controls. Read gathers every fact into one
 * Snapshot, and Show pushes that snapshot into the controls. Buttons made through BusyButton are
 * kept in _busyButtons, so that Show can first switch them all by Free and then narrow some of
 * them by their own condition.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Views;

/// <summary>Windows Terminal: установленный из Магазина — системные настройки — и портативный.</summary>
public sealed class TerminalView : KitView
{
    /// <summary>
    /// The one key passed to the base class and to Actions.Start, DownloadAsync and InstallAsync;
    /// the system and portable start buttons both use it.
    /// </summary>
    static string Id => "terminal";

    /// <summary>Кнопки, которые гаснут, пока идёт другое дело.</summary>
    readonly List<Button> _busyButtons = [];

    /// <summary>
    /// After the id come two pairs of short and long texts: the first pair is about the Store build
    /// and its settings, the second about the portable zip.
    /// </summary>
    public TerminalView() : base(Id, "Магазин Windows, настройки Briterel",
        "Windows Terminal из Магазина Windows (на Windows 11 он уже есть; нет его или он старый — ставится и обновляется через WinGet) и настройки Briterel во всех найденных терминалах: схема Briterel с оранжевым курсором, русский интерфейс, три сочетания клавиш.",
        "zip в папку, настройки рядом",
        "Портативный Windows Terminal: zip релиза с GitHub распаковывается в папку, рядом с WindowsTerminal.exe кладётся файл .portable — и терминал держит настройки в settings\\ рядом с собой, ничего не пишет в профиль.")
    {
        // The lambdas below capture this Settings instance, so PortableDir(s) and the
        // terminal.preset option are read through it on every click, not copied at construction.
        Settings s = Session.Settings;

        // --- Системный ---

        Button check = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small",
            "Спросить GitHub, какая версия последняя. Ответ хранится шесть часов.");
        Control links = Links(("РЕЛИЗЫ", "https://github.com/microsoft/terminal/releases", "Релизы Windows Terminal на GitHub.", "brand:github"));

        // A plain button, not a busy one: Show enables it only by whether the system terminal is
        // installed, whatever Free is.
        _sysStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть установленный Windows Terminal.");
        // Show relabels this button between УСТАНОВИТЬ and ОБНОВИТЬ and hides it when nothing
        // needs doing.
        _winget = BusyButton("УСТАНОВИТЬ", () => WingetAsync(), "small",
            "Поставить Windows Terminal через WinGet (тот же пакет, что в Магазине; для пользователя, без прав администратора) или обновить его, если вышла новая версия.");
        SystemPanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Row("Установлено:", _sysInstalled.Light, _sysInstalled.Note, _sysStart, _winget),
            Row("Последняя:", _sysLatest.Light, _sysLatest.Note, check)),
            "Windows Terminal из Магазина: какая версия стоит и какая последняя на GitHub. Обновляет его Магазин; кнопка рядом ставит или обновляет его через WinGet.", links));

        // Show enables this only when Free and at least one settings target was found.
        _apply = BusyButton("ПЕРЕНЕСТИ НАСТРОЙКИ", () => Session.Quick(Lang.T("Windows Terminal: перенос настроек"), TerminalKit.ApplySystem), "run",
            "Кладёт файл настроек Briterel во все найденные терминалы — из Магазина и распакованный. Прежние настройки откладываются рядом с датой в имени: вернуть их можно обычным копированием. Сначала файл проверяется на правильность JSON: подложить сломанный — значит получить терминал с настройками по умолчанию и не понять почему.");
        // The click does nothing when the preset file is missing.
        Button open = Ui.Btn("ОТКРЫТЬ ФАЙЛ", () => { if (File.Exists(TerminalKit.Preset)) Exec.OpenText(TerminalKit.Preset); }, "small",
            "Открыть файл настроек Briterel (Presets\\Terminal\\settings.json) в Блокноте: что в нём, то и переносится.");
        _capture = BusyButton("ВЗЯТЬ С МАШИНЫ", () => Session.Quick(Lang.T("Windows Terminal: беру настройки с машины"), TerminalKit.Capture), "small",
            "Настройки Windows Terminal этой машины (из Магазина, иначе распакованного) становятся набором — так набор не отстаёт от того, что поменяли в самом терминале. Прежний набор откладывается рядом с датой в имени.");
        SystemPanel.Children.Add(Ui.Card("НАСТРОЙКИ BRITEREL", Ui.VStack(8,
            Ui.HStack(10, Ui.Text("В файле:", "caption"), _summary, open),
            _targets,
            Ui.Wrap(_apply, _capture)),
            "Файл Presets\\Terminal\\settings.json: схема Briterel (оранжевый курсор #FF9807), русский интерфейс, три сочетания клавиш, профиль PowerShell по умолчанию. Шрифт — Cascadia Mono, как в самом терминале. Терминал держит настройки в разных местах в зависимости от того, откуда он поставлен; файл кладётся во все найденные."));

        // Chips come from TerminalKit.Defaults as (Id, Name, Note); the starting selection is
        // whatever DefaultTerminal() reports at construction time.
        _default = new Ui.ChipGroup(TerminalKit.Defaults.Select(d => (d.Id, d.Name, d.Note)), TerminalKit.DefaultTerminal());
        // Each chip change writes the new default at once through Session.Quick; Show later
        // re-selects the current value without animation.
        _default.Changed += id => Session.Quick(Lang.T("Терминал по умолчанию"), () => TerminalKit.SetDefaultTerminal(id));
        SystemPanel.Children.Add(Ui.Card("ТЕРМИНАЛ ПО УМОЛЧАНИЮ", Ui.VStack(8, _default.Panel, _defaultNote),
            "Windows 11: в каком окне открываются консольные программы — cmd, PowerShell, установщики, всё, что запускается без своего окна. Хранится в реестре пользователя (HKCU\\Console\\%%Startup), прав не нужно. Портативный Windows Terminal терминалом по умолчанию стать не может: Windows находит его по регистрации установленного пакета."));

        // --- Портативный ---

        PortablePanel.Children.Add(FolderCard("terminal.portable", () => TerminalKit.PortableDir(s), Paths.PortableDefault("Terminal"),
            "Папка портативного Windows Terminal. Подходит пустая папка или папка, где он уже развёрнут. Пусто — Portable\\Terminal рядом с программой."));

        _porStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть портативный Windows Terminal.");
        Button check2 = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small", "Спросить GitHub, какая версия последняя.");
        // The click does nothing unless Portable is true.
        Button download = BusyButton("СКАЧАТЬ ZIP", () => { if (Portable) Actions.DownloadAsync(Id); }, "small", "Скачать zip последней версии (x64) с GitHub в папку Download.");
        Button downloads = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download.");

        // Defaults to on when the option was never stored; Show reads the same key again, so the
        // chip always mirrors the saved value.
        _preset = OptionChip("НАСТРОЙКИ BRITEREL",
            "Класть настройки Briterel в портативный терминал при развёртывании (в settings\\settings.json рядом с ним). Выключено — терминал заведёт свои по умолчанию.",
            () => s.Option("terminal.preset", true), on => s.SetOption("terminal.preset", on));
        _deploy = BusyButton("РАЗВЕРНУТЬ", () => Actions.InstallAsync(Id, false), "run",
            "Распаковывает самый свежий zip из Download (нет его — сначала скачивает) в папку выше и включает портативный режим (файл .portable). settings\\ и .portable при обновлении остаются.");
        _applyPortable = BusyButton("ПЕРЕНЕСТИ НАСТРОЙКИ", () => Session.Quick(Lang.T("Портативный Windows Terminal: перенос настроек"), () => TerminalKit.ApplyPortable(s)), "small",
            "Положить настройки Briterel в портативный терминал сейчас; прежние откладываются рядом с датой в имени.");
        _remove = BusyButton("В КОРЗИНУ", () => RemoveFolderAsync(TerminalKit.PortableDir(s), "WindowsTerminal.exe", ["WindowsTerminal", "OpenConsole"]), "danger",
            "Переместить папку портативного Windows Terminal в Корзину вместе с его настройками.");

        PortablePanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Row("Развёрнуто:", _porInstalled.Light, _porInstalled.Note, _porStart),
            Row("Режим:", null, _porMarker),
            Row("Настройки:", null, _porSettings, _applyPortable),
            Row("Последняя:", _porLatest.Light, _porLatest.Note, check2),
            Row("Загрузки:", null, _porFile, download, downloads),
            Ui.Wrap(_preset),
            Ui.Wrap(_deploy, _remove)),
            "Портативный Windows Terminal в папке выше: версия, портативный режим, его настройки и zip в Download.",
            Links(("РЕЛИЗЫ", "https://github.com/microsoft/terminal/releases", "Релизы Windows Terminal на GitHub.", "brand:github"))));

        // Session.RunAsync supplies progress, an unused second argument and a cancellation token;
        // only progress and cancel reach InstallFontAsync.
        _fontInstall = BusyButton("УСТАНОВИТЬ ШРИФТ", () => Session.RunAsync(Lang.T("Шрифт Cascadia: установить"),
            async (progress, _, cancel) => await TerminalKit.InstallFontAsync(progress, cancel)), "run",
            "Скачивает последний релиз Cascadia с GitHub и ставит для пользователя (без прав администратора) Cascadia Code и Cascadia Mono с вариантами NF (Nerd Font — значки в строке приглашения и списках файлов) и PL (Powerline). Начертание, которое уже есть в Windows (в Windows 11 — Cascadia Mono), не трогается; те же файлы повторно не ставятся.");
        SharedPanel.Children.Add(Ui.Card("ШРИФТ", Ui.VStack(8, Row("Cascadia NF:", _font.Light, _font.Note, _fontInstall)),
            "Шрифт терминала со значками: Cascadia Code NF и Cascadia Mono NF от Microsoft. Выбирается в профиле Windows Terminal (Шрифт) или в его настройках.",
            Links(("РЕЛИЗЫ", "https://github.com/microsoft/cascadia-code/releases", "Релизы Cascadia на GitHub.", "brand:github"))));
    }

    /// <summary>
    /// Same pattern as the font install: the progress and the token from Session.RunAsync go
    /// straight to TerminalKit.InstallAsync.
    /// </summary>
    async Task WingetAsync() => await Session.RunAsync(Lang.T("Windows Terminal: WinGet"),
        async (progress, _, cancel) => await TerminalKit.InstallAsync(progress, cancel));

    /// <summary>
    /// These fields are declared after the constructor, but their initializers run before its body,
    /// so the status pairs and text blocks already exist when the constructor places them.
    /// </summary>
    readonly Button _sysStart, _porStart, _winget, _apply, _deploy, _applyPortable, _remove;
    readonly ToggleButton _preset;
    readonly Ui.ChipGroup _default;
    readonly Button _fontInstall, _capture;
    /// <summary>
    /// Each field gets its own dot and note pair from Light(); Show recolours the dot and rewrites
    /// the note through SetLight.
    /// </summary>
    readonly (Ellipse Light, TextBlock Note) _sysInstalled = Light(), _sysLatest = Light();
    readonly (Ellipse Light, TextBlock Note) _porInstalled = Light(), _porLatest = Light();
    readonly TextBlock _porFile = Ui.Text(""), _summary = Ui.Note(""), _porMarker = Ui.Text(""), _porSettings = Ui.Text("");
    readonly StackPanel _targets = new() { Spacing = 4 };
    readonly TextBlock _defaultNote = Ui.Note("");
    readonly (Ellipse Light, TextBlock Note) _font = Light();

    /// <summary>
    /// One settings file as Show lists it: label, path, whether it exists, size, last write time
    /// and how many backup copies lie beside it.
    /// </summary>
    sealed record Target(string Kind, string Path, bool Exists, long Size, DateTime Changed, int Backups);

    /// <summary>
    /// Fills a Target from the file system; a missing file gives Size 0 and a default Changed, and
    /// Describe shows neither.
    /// </summary>
    static Target Look(string kind, string path)
    {
        var file = new FileInfo(path);
        var backups = 0;
        // Counts siblings named settings.json.*.bak; any failure while enumerating leaves 0.
        // Example: settings.json plus two such .bak files gives Backups = 2.
        try { backups = file.Directory is { Exists: true } d ? d.EnumerateFiles("settings.json.*.bak").Count() : 0; } catch { }
        return new Target(kind, path, file.Exists, file.Exists ? file.Length : 0, file.Exists ? file.LastWriteTime : default, backups);
    }

    /// <summary>
    /// Gathers every fact Show needs into one Snapshot, so Show itself only reads files again for
    /// the portable folder check.
    /// </summary>
    protected override object Read()
    {
        Settings s = Session.Settings;
        // The two KitStates come from the settings cloned with "system" and "portable"; Preview is
        // true when any entry from Packages() is installed.
        return new Snapshot(TerminalKit.State(PowerShellView.Clone(s, "system")),
            TerminalKit.State(PowerShellView.Clone(s, "portable")),
            TerminalKit.Packages().Any(p => p.Installed),
            TerminalKit.Targets().Select(t => Look(t.Kind, t.Path)).ToList(),
            Look("Портативный", TerminalKit.PortableSettings(s)),
            File.Exists(System.IO.Path.Combine(TerminalKit.PortableDir(s), ".portable")),
            TerminalKit.PresetSummary(),
            TerminalKit.DefaultTerminal(),
            TerminalKit.FontInstalled("Cascadia Code NF"),
            TerminalKit.FontInstalled("Cascadia Code PL"));
    }

    /// <summary>
    /// Example: an existing file with 3 backups reads as size, "изменён" with date and time, then
    /// ", отложенных копий: 3"; with 0 backups the tail is empty; a missing file reads "файла пока
    /// нет".
    /// </summary>
    static string Describe(Target t) => t.Exists
        ? Lang.F("{0}, изменён {1:dd.MM.yyyy HH:mm}{2}", Kit.Size(t.Size), t.Changed, t.Backups > 0 ? Lang.F(", отложенных копий: {0}", t.Backups) : "")
        : Lang.T("файла пока нет");

    protected override void Show(object snapshot)
    {
        var st = (Snapshot)snapshot;
        Settings s = Session.Settings;

        SetLight(_sysInstalled, VersionInk(st.System), InstalledText(st.System, "не установлен") + (st.Preview ? Lang.T(" · есть и Preview") : ""));
        // An empty Latest means no answer about the newest version yet, shown with CrumbInk; any
        // value gives SeaInk.
        SetLight(_sysLatest, st.System.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(st.System, "GitHub"));

        _summary.Text = st.Summary;
        // The target rows are rebuilt from scratch on every Show; an empty list gets one hint
        // pointing to the install button.
        _targets.Children.Clear();
        if (st.Targets.Count == 0)
            _targets.Children.Add(Ui.Note("Windows Terminal не найден: поставьте его кнопкой УСТАНОВИТЬ выше."));
        // Each row's folder button captures its own t, so it opens that target's directory, and
        // the tooltip shows the full path.
        foreach (Target t in st.Targets)
            _targets.Children.Add(Row(Lang.T(t.Kind) + ":", Ui.Dot(t.Exists ? "Run" : "CrumbInk"), Ui.Text(Describe(t)),
                Ui.Btn("ПАПКА", () => Exec.Open(System.IO.Path.GetDirectoryName(t.Path)!), "small", t.Path)));
        // Runs after the rows are added, so the freshly created rows go through Lang.Walk too.
        Lang.Walk(_targets);

        Ui.SetLabel(_winget, Lang.T(!st.System.Installed ? "УСТАНОВИТЬ" : "ОБНОВИТЬ"));
        // Visible when not installed, or when Newer is exactly true; any other value hides the
        // button for an installed terminal.
        _winget.IsVisible = !st.System.Installed || st.System.Newer == true;

        SetLight(_porInstalled, VersionInk(st.Portable), InstalledText(st.Portable, "не развёрнут"));
        SetLight(_porLatest, st.Portable.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(st.Portable, "GitHub"));
        _porFile.Text = DownloadedText(st.Portable);
        // Three cases: not deployed shows a dash, otherwise it reports whether the .portable
        // marker is present or missing.
        _porMarker.Text = !st.Portable.Installed ? "—" : st.Marker ? Lang.T("портативный: файл .portable на месте") : Lang.T("файла .portable нет — настройки уйдут в профиль");
        _porSettings.Text = !st.Portable.Installed ? "—" : Describe(st.PortableSettings);

        // First every BusyButton button gets the common busy state; the lines below then narrow some
        // of them by their own condition. Reversing this order would re-enable buttons that should
        // stay off.
        foreach (Button b in _busyButtons) b.IsEnabled = Free;
        _sysStart.IsEnabled = st.System.Installed;
        // This is stricter than the common busy state: with no targets there is nowhere to copy
        // settings.
        _apply.IsEnabled = Free && st.Targets.Count > 0;
        _porStart.IsEnabled = st.Portable.Installed;
        _applyPortable.IsEnabled = Free && st.Portable.Installed;
        // Depends on the folder existing, not on a detected deployment, so a folder without the
        // terminal can still be removed.
        _remove.IsEnabled = Free && Directory.Exists(TerminalKit.PortableDir(s));
        _preset.IsChecked = s.Option("terminal.preset", true);
        // Example: deployed with Newer true gives ОБНОВИТЬ; deployed and current gives РАЗВЕРНУТЬ
        // ЗАНОВО; not deployed gives РАЗВЕРНУТЬ.
        Ui.SetLabel(_deploy, Lang.T(!st.Portable.Installed ? "РАЗВЕРНУТЬ" : st.Portable.Newer == true ? "ОБНОВИТЬ" : "РАЗВЕРНУТЬ ЗАНОВО"));

        // Терминал по умолчанию: выбранный всегда из списка; если зарегистрирован другой
        // (например, Windows Terminal Preview), ни один сегмент не включён и пояснение рядом.
        if (st.Default.Length > 0) _default.Select(st.Default, animate: false);
        else _default.Clear();
        // The chip group is not one of the busy buttons, so it follows Free through its own call.
        _default.SetEnabled(Free);
        _defaultNote.Text = st.Default.Length > 0 ? "" : Lang.T("Сейчас выбран другой терминал (например, Windows Terminal Preview).");
        // The note shows only when Default is empty, that is, when no chip matches the registered
        // terminal.
        _defaultNote.IsVisible = _defaultNote.Text.Length > 0;
        // Needs at least one settings file that actually exists, not just a found target location.
        _capture.IsEnabled = Free && st.Targets.Any(t => t.Exists);

        // The NF check alone decides the dot and the button label; PL only refines the text.
        // Example: NF yes and PL no gives "установлен" and ОБНОВИТЬ.
        Ui.SetDot(_font.Light, st.FontNf ? "Run" : "CrumbInk");
        _font.Note.Text = st.FontNf ? (st.FontPl ? Lang.T("установлен (NF и PL)") : Lang.T("установлен")) : Lang.T("не установлен");
        Ui.SetLabel(_fontInstall, Lang.T(st.FontNf ? "ОБНОВИТЬ" : "УСТАНОВИТЬ ШРИФТ"));
    }

    /// <summary>
    /// Every button that must be disabled while another task runs has to be created here; a button
    /// made with Ui.Btn directly ignores Free in Show.
    /// </summary>
    Button BusyButton(string text, Action click, string classes, string? tip = null)
    {
        Button b = Ui.Btn(text, click, classes, tip);
        _busyButtons.Add(b);
        return b;
    }

    /// <summary>
    /// Sets the dot colour and the note text of one status pair together; it is internal so other
    /// views can reuse the same pairs.
    /// </summary>
    internal static void SetLight((Ellipse Light, TextBlock Note) light, string ink, string text)
    {
        Ui.SetDot(light.Light, ink);
        light.Note.Text = text;
    }

    /// <summary>Снимок для Show: состояния обоих терминалов, найденные файлы настроек,
    /// терминал по умолчанию и шрифт.</summary>
    sealed record Snapshot(KitState System, KitState Portable, bool Preview, List<Target> Targets, Target PortableSettings,
        bool Marker, string Summary, string Default, bool FontNf, bool FontPl);
}
