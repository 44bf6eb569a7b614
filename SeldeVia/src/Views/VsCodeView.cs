/*
 * Builds the VS Code page with three areas: a column for the installed editor, a column for the
 * portable copy, and a shared card for the preset settings and the extension lists. The
 * constructor only creates controls and wires their callbacks. Current state is gathered by Read
 * into an immutable Snapshot, and Show applies that snapshot to the controls. Every button made
 * through BusyBtn or ChooseButton goes into _busyButtons, and every wizard option chip goes into
 * _chips, so that Show can disable them all while Free is false. Choices the user makes are
 * written into Session.Settings, and the session is then notified through Session.Changed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Views;

/// <summary>
/// Раздел VS CODE. Системный и портативный VS Code в два столбца: версия, проверка, загрузки, запуск и установка.
/// Установщика два по виду — VSCodeSetup (на машину) и VSCodeUserSetup (в профиль), а портативный развёртывается
/// распаковкой zip. Что дальше — из набора Briterel: настройки (settings.json, клавиши, сниппеты), расширения из трёх
/// списков галочками и их обновление.
/// </summary>
public sealed class VsCodeView : KitView
{
    /// <summary>
    /// The base receives the page id plus a short and a long caption for each mode. Field
    /// initializers such as the lights and text blocks run before this body, so the rows below can
    /// place them directly; fields assigned in the body must be assigned before a row uses them.
    /// </summary>
    public VsCodeView()
        : base("vscode",
            "установщик, настройки, расширения",
            "VS Code из установщика Microsoft — для всей машины или в профиль — со всеми галочками мастера, затем настройки Briterel "
            + "(вопросы о доверии к папкам выключены) и расширения по спискам.",
            "архив в папку, data рядом",
            "Портативный VS Code: архив Microsoft распаковывается в папку, рядом с Code.exe — папка data, где редактор держит "
            + "настройки и расширения. Сам себя он не обновляет — обновляет эта программа, не трогая data.")
    {
        // The lambdas below that are built from this local keep the settings object read here. The
        // later buttons read Session.Settings again at the moment they are clicked.
        var settings = Session.Settings;
        var installedLink = Links(("CODE.VISUALSTUDIO.COM", "https://code.visualstudio.com/updates", "Что нового в VS Code.", "external-link"));

        // --- Слева: установленный -----------------------------------------------------------------------------
        _sysStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть установленный VS Code.");

        // _sysStart was assigned just above because Row takes the value it holds now. The download
        // button acts only when Portable is false, so clicking it in portable mode does nothing.
        // The task it starts is not awaited.
        SystemPanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Row("Установлено:", _sysInstalled.Dot, _sysInstalled.Text, _sysStart),
            Row("Последняя:", _sysLatest.Dot, _sysLatest.Text, Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small",
                "Спросить сервис обновлений Microsoft, какая версия последняя. Ответ хранится шесть часов.")),
            Row("Загрузки:", null, _sysFile,
                BusyBtn("СКАЧАТЬ УСТАНОВЩИК", () => { if (!Portable) Actions.DownloadAsync(Id); }, "small",
                    "Скачать установщик последней версии выбранного вида (на машину или в профиль) в папку Download. Сумма SHA-256 "
                    + "приходит от сервиса обновлений, файл сверяется с ней."),
                Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download.")),
            Row("Меню Проводника:", null, _menus),
            Row("Доверие к папкам:", null, _trust),
            Row("Расширения:", null, _sysExt)),
            "Установленный VS Code: версия, где он стоит, меню Проводника (на Windows 11 они регистрируются как расширение оболочки, а не старыми ключами реестра), доверие к папкам и расширения.",
            installedLink));

        // The installer kind has two ids, "system" and "user", and the initial selection comes
        // from settings.VsCodeKind. Show later replaces the selection with the kind of the copy
        // already installed, if there is one.
        _kind = new Ui.ChipGroup([
            ("system", "НА МАШИНУ", "Установщик для всей машины (VSCodeSetup): пункты меню появляются у всех пользователей. Нужны права администратора — Windows спросит их."),
            ("user", "В ПРОФИЛЬ", "Установщик в профиль пользователя (VSCodeUserSetup): без прав администратора, только для вас.")],
            settings.VsCodeKind, true);
        // Each change is saved to disk at once and reported to the session. A choice therefore
        // survives a restart even if nothing is installed afterwards.
        _kind.Changed += id =>
        {
            settings.VsCodeKind = id;
            settings.Save();
            Session.Changed();
        };

        // One chip is created for each wizard task in VsCodeKit.Tasks. Its state is read through
        // VsCodeKit.TaskOn and stored as an option named "vscode." plus the task id, so a task id
        // "x" becomes "vscode.x".
        var checks = new WrapPanel();
        foreach (var task in VsCodeKit.Tasks)
        {
            // The id is copied into a local so each getter and setter lambda captures a fixed
            // string instead of reading task.Id later.
            var id = task.Id;
            var chip = OptionChip(task.Label, task.Tip, () => VsCodeKit.TaskOn(settings, id), on => settings.SetOption("vscode." + id, on, true));
            // The chip is registered so Show can disable it while a job runs. Without this step
            // the chip could change options in the middle of an install.
            _chips.Add(chip);
            checks.Children.Add(chip);
        }

        // false means the installer is not forced to run. The hint text describes the same-version
        // skip and the update path, which happen inside Actions.InstallAsync.
        _install = BusyBtn("УСТАНОВИТЬ", () => Actions.InstallAsync(Id, false), "run",
            "Сначала окно выбора: ставить ли настройки автора и какие расширения. Затем ставит VS Code из самого свежего установщика в Download "
            + "(нет его — сначала скачивает) с отмеченными галочками мастера, кладёт настройки и ставит отмеченные расширения. Та же или более новая версия "
            + "уже стоит — установщик не запускается, настройки и расширения делаются. ОБНОВИТЬ (вышла новая версия) — без окна: только установщик, "
            + "настройки и расширения не трогаются.");
        // true forces the installer to run even when the installed version is the same or newer.
        _reinstall = BusyBtn("ПЕРЕУСТАНОВИТЬ", () => Actions.InstallAsync(Id, true), "warn", "То же, но установщик запускается и тогда, когда эта версия уже стоит.");
        // The arguments are portable = false, settings = true, extensions = false: only the preset
        // is written, into the installed editor.
        _sysSettings = BusyBtn("ТОЛЬКО НАСТРОЙКИ", () => Configure(false, true, false), "small",
            "Положить настройки Briterel в установленный VS Code; прежние откладываются рядом с датой в имени.");
        // false targets the installed editor. The dialog is shown first and may cancel the action,
        // as traced in ExtensionsOnly.
        _sysExtensions = BusyBtn("ТОЛЬКО РАСШИРЕНИЯ", () => ExtensionsOnly(false), "small", "Выбрать расширения в окне и поставить отмеченные в установленный VS Code.");
        // A separate toggle is built for each column because an Avalonia control can have only one
        // parent. Both toggles are bound to the same "vscode.settings" option, and Show sets both.
        _sysAuthor = AuthorBox();

        // _kindNote stays empty and hidden until Show finds an installed kind. Only then does it
        // explain why the kind chips are locked.
        SystemPanel.Children.Add(Right(Ui.Card("УСТАНОВКА",
            Ui.VStack(8,
                Ui.HStack(10, Ui.Text("Установщик:", "caption"), _kind.Panel),
                _kindNote,
                Ui.HStack(10, Ui.Text("Мастер:", "caption"), checks),
                _sysAuthor,
                Row("Расширения:", null, _sysChosen, ChooseButton()),
                Ui.Wrap(_install, _reinstall, _sysSettings, _sysExtensions)),
            "Установщик VS Code — это Inno Setup, и все галочки его мастера называются задачами: в тихой установке они перечисляются в /MERGETASKS. Редактор после установки не запускается.")));

        // --- Справа: портативный ---------------------------------------------------------------------
        PortablePanel.Children.Add(Right(FolderCard("vscode.portable", () => VsCodeKit.PortableDir(settings), Paths.PortableDefault("VSCode"),
            "Папка портативного VS Code. Подходит пустая папка или папка, где он уже развёрнут. Пусто — Portable\\VSCode рядом с программой.")));

        // Like _sysStart, this button is enabled by Show only when the portable copy is deployed.
        // It does not depend on Free.
        _porStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть портативный VS Code.");

        // The portable download button acts only when Portable is true, which mirrors the guard on
        // the system card.
        PortablePanel.Children.Add(Ui.Card("СОСТОЯНИЕ",
            Ui.VStack(8,
                Row("Развёрнуто:", _porInstalled.Dot, _porInstalled.Text, _porStart),
                Row("Папка data:", null, _porData),
                Row("Доверие к папкам:", null, _porTrust),
                Row("Расширения:", null, _porExt),
                Row("Последняя:", _porLatest.Dot, _porLatest.Text, Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small",
                    "Спросить сервис обновлений Microsoft, какая версия последняя.")),
                Row("Загрузки:", null, _porFile,
                    BusyBtn("СКАЧАТЬ ZIP", () => { if (Portable) Actions.DownloadAsync(Id); }, "small",
                        "Скачать архив последней версии (VSCode-win32-x64) в папку Download, со сверкой суммы SHA-256."),
                    Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download."))),
            "Портативный VS Code в папке выше. Портативность включается одной папкой: если рядом с Code.exe есть data, редактор держит в ней всё "
            + "своё и ничего не пишет в профиль.",
            Links(("CODE.VISUALSTUDIO.COM", "https://code.visualstudio.com/updates", "Что нового в VS Code.", "external-link"))));

        // This is the portable twin of _sysAuthor. It is bound to the same option, so ticking
        // either toggle changes both after the next Show.
        _porAuthor = AuthorBox();

        // The buttons are assigned inside the expression, which still happens before the
        // constructor ends, so Show never finds them null. The removal target is computed at click
        // time, so a folder changed in the folder card is respected.
        PortablePanel.Children.Add(DeployCard(
            _porAuthor,
            Row("Расширения:", null, _porChosen, ChooseButton()),
            Ui.Wrap(_deploy = BusyBtn("РАЗВЕРНУТЬ", () => Actions.InstallAsync(Id, false), "run",
                    "Сначала окно выбора: ставить ли настройки автора и какие расширения. Затем распаковывает самый свежий архив из Download (нет его — "
                    + "сначала скачивает) в папку выше: программа меняется, data не трогается. Потом настройки и отмеченные расширения. ОБНОВИТЬ (вышла "
                    + "новая версия) — без окна: меняется только программа. Запущенный редактор заменить нельзя."),
                _porSettings = BusyBtn("ТОЛЬКО НАСТРОЙКИ", () => Configure(true, true, false), "small",
                    "Положить настройки Briterel в портативный VS Code (data\\user-data\\User\\settings.json)."),
                _porExtensions = BusyBtn("ТОЛЬКО РАСШИРЕНИЯ", () => ExtensionsOnly(true), "small",
                    "Выбрать расширения в окне и поставить отмеченные в портативный VS Code (в data\\extensions)."),
                _remove = BusyBtn("В КОРЗИНУ", () => RemoveFolderAsync(VsCodeKit.PortableDir(settings), "Code.exe", "Code"), "danger",
                    "Переместить папку портативного VS Code в Корзину вместе с data — его настройками и расширениями."))));

        // --- Общее внизу: настройки набора и расширения, общие для обоих режимов -------------------------------------
        var open = Ui.Btn("ОТКРЫТЬ ФАЙЛ", () =>
        {
            // When the preset settings file does not exist, the click silently does nothing.
            if (File.Exists(VsCodeKit.PresetSettings)) Exec.OpenText(VsCodeKit.PresetSettings);
        }, "small", "Открыть файл настроек Briterel в Блокноте: что в нём, то и кладётся.");
        // The folder is Presets\VSCode under Paths.Presets. It is the same folder that holds the
        // three extension list files named in the hint.
        var lists = Ui.Btn("СПИСКИ", () => Exec.Open(System.IO.Path.Combine(Paths.Presets, "VSCode")), "small",
            "Открыть папку списков: extensions.txt (ядро), extensions-ai.txt (ИИ-агенты), extensions-optional.txt (по желанию). "
            + "Одна строка — один идентификатор; строку можно перенести из одного файла в другой. Заголовок «# --- Имя ---» открывает раздел.",
            "folder-open");
        // Portable is read when the button is clicked, so the capture takes files from whichever
        // editor the page currently shows.
        var take = BusyBtn("ВЗЯТЬ С МАШИНЫ", () => Session.Quick(Lang.T("VS Code: беру настройки с машины"), () => VsCodeKit.Capture(Session.Settings, Portable)), "small",
            "Настройки, клавиши (keybindings.json) и сниппеты VS Code этой машины — установленного или портативного, по режиму страницы — становятся набором. Путь "
            + "ripgrep не берётся: он у каждой машины свой и пишется при установке. Прежние файлы набора откладываются рядом с датой в имени.");
        // The session's cancellation token is passed through, so the user can stop the update
        // through the session's cancel.
        var update = BusyBtn("ОБНОВИТЬ РАСШИРЕНИЯ", () => Session.RunAsync(Lang.T("VS Code: обновить расширения"), async (_, _, cancel) =>
            await VsCodeKit.UpdateExtensionsAsync(Session.Settings, Portable, cancel)), "small",
            "Обновить все расширения до последних версий сейчас — самим VS Code (code --update-extensions), установленного или портативного по "
            + "режиму страницы. Обычно они обновляются и сами: в настройках Briterel включено extensions.autoUpdate.");

        // This card is shared by both modes. _presetContents is refreshed on every Show from
        // VsCodeKit.PresetContents.
        SharedPanel.Children.Add(Ui.Card("НАСТРОЙКИ И РАСШИРЕНИЯ",
            Ui.VStack(8,
                Ui.Wrap(open, lists, take, update),
                Ui.HStack(10, Ui.Text("В наборе:", "caption"), _presetContents)),
            "Общие для обоих режимов. Расширения — из трёх списков в Presets\\VSCode: ядро ставится всегда, из ИИ-агентов — Claude, Codex и Kilo Code "
            + "(Grok — по желанию: это панель над отдельным Grok Build CLI), необязательные — по просьбе. Что ставить, выбирается в окне галочками — "
            + "перед установкой или кнопкой ВЫБРАТЬ РАСШИРЕНИЯ; отметки хранятся в настройках программы."));
    }

    /// <summary>
    /// The value matches the id given to the base constructor. It is passed to Actions so they know
    /// which kit to act on.
    /// </summary>
    private static string Id => "vscode";

    /// <summary>
    /// The option defaults to true when it is missing, so the preset is applied unless the user
    /// unticks it.
    /// </summary>
    private ToggleButton AuthorBox() => SettingsBox("Настройки автора: settings.json, клавиши и сниппеты Briterel",
        "Положить настройки Briterel (Presets\\VSCode\\settings.json, а с ними клавиши и сниппеты, если они есть в наборе). Прежние "
        + "откладываются рядом с датой в имени. Без галочки настройки редактора не трогаются.",
        () => Session.Settings.Option("vscode.settings", true), on => Session.Settings.SetOption("vscode.settings", on, true));

    /// <summary>
    /// It is called once per column, and each resulting button is added to _busyButtons so both are
    /// disabled while a job runs.
    /// </summary>
    private Button ChooseButton()
    {
        var b = Ui.Btn("ВЫБРАТЬ РАСШИРЕНИЯ", () => Choose(), "small",
            "Окно выбора: настройки автора и каждое расширение трёх списков — галочкой. Оно же открывается перед установкой и развёртыванием.", "list-checks");
        _busyButtons.Add(b);
        return b;
    }

    /// <summary>Положить настройки и/или расширения в установленный или портативный VS Code</summary>
    private Task<bool> Configure(bool portable, bool settings, bool extensions) => Session.RunAsync(
        portable ? Lang.T("VS Code (портативный): настройки и расширения") : Lang.T("VS Code: настройки и расширения"), async (progress, _, cancel) =>
            await VsCodeKit.ConfigureAsync(Session.Settings, portable, settings, extensions, progress, cancel, false));

    /// <summary>Окно выбора — без спроса: отметки сохраняются, выбранное ставится при установке</summary>
    private async Task Choose()
    {
        // Without an owner window the dialog cannot be shown, so the method returns without doing
        // anything.
        if (Session.Owner is not { } owner) return;
        // The page refreshes only when the dialog reports true; a cancelled dialog leaves the
        // state untouched.
        if (await ExtensionsWindow.AskAsync(owner, "СОХРАНИТЬ", true, Portable)) Session.Changed();
    }

    /// <summary>Выбрать расширения в окне и сразу поставить отмеченные, без настроек</summary>
    private async Task ExtensionsOnly(bool portable)
    {
        // The dialog is shown only when the session is not busy and an owner window exists. If
        // either check fails, no dialog is shown and execution falls through to Configure.
        if (!Session.Busy && Session.Owner is { } owner
            && !await ExtensionsWindow.AskAsync(owner, "ПОСТАВИТЬ", false, portable))
        {
            // The user closed the dialog without confirming, so nothing is installed.
            return;
        }
        // Only extensions are handled here. The settings flag is false, so the author preset is
        // not written even when its toggle is on.
        await Configure(portable, settings: false, extensions: true);
    }

    /// <summary>Название списка расширений</summary>
    internal static string ListTitle(string list) => list switch
    {
        "ai" => "ИИ-АГЕНТЫ",
        "optional" => "ПО ЖЕЛАНИЮ",
        _ => "ЯДРО"
    };

    /// <summary>Подсказка галочки списка</summary>
    internal static string ListTip(string list) => list switch
    {
        "ai" => "extensions-ai.txt: ИИ-агенты, по разделам. Вынесены из-за веса (Codex — около 830 МБ, Claude Code — около 280 МБ: у каждого "
            + "внутри свой движок) и потому, что без входа в аккаунт бесполезны. Встроенный Copilot сюда не входит: он часть самого VS Code и "
            + "выключен настройкой chat.disableAIFeatures.",
        "optional" => "extensions-optional.txt: то, что либо решает задачу, которой сейчас нет, либо стоит дороже, чем даёт. Включите нужное "
            + "здесь или перенесите строку в extensions.txt.",
        _ => "extensions.txt: ставится всегда. Только то, что подпирает настроенное в settings.json или отвечает тому, из чего состоят проекты."
    };

    /// <summary>
    /// The state of each mode is read from PowerShellView.Clone(settings, mode). The folder trust
    /// checks and the extension scans read the user settings file and the extensions folder of each
    /// mode. PortableData only tests for a data subfolder inside the portable directory. Kind is
    /// empty unless the installed copy exists, in which case it is looked up from where that copy
    /// lives.
    /// </summary>
    protected override object Read()
    {
        var settings = Session.Settings;
        var system = VsCodeKit.State(PowerShellView.Clone(settings, "system"));
        var portable = VsCodeKit.State(PowerShellView.Clone(settings, "portable"));
        return new Snapshot(system, portable, VsCodeKit.MenusState(), VsCodeKit.TrustOff(VsCodeKit.UserSettings(settings, false)),
            VsCodeKit.TrustOff(VsCodeKit.UserSettings(settings, true)),
            VsCodeKit.InstalledExtensions(VsCodeKit.ExtensionsFolder(settings, false)),
            VsCodeKit.InstalledExtensions(VsCodeKit.ExtensionsFolder(settings, true)),
            Directory.Exists(System.IO.Path.Combine(VsCodeKit.PortableDir(settings), "data")),
            VsCodeKit.Sections(),
            system.Installed ? VsCodeKit.InstalledKind(system.Where) : "");
    }

    /// <summary>Идентификатор без издателя: всё после первой точки</summary>
    internal static string Short(string id) => id.Contains('.') ? id[(id.IndexOf('.') + 1)..] : id;

    /// <summary>
    /// Kind holds "system", "user" or an empty string. Show reads the empty string as no installed
    /// copy and unlocks the installer kind choice.
    /// </summary>
    private sealed record Snapshot(KitState System, KitState Portable, string Menus, bool? Trust, bool? PortableTrust,
        HashSet<string> SystemExtensions, HashSet<string> PortableExtensions, bool PortableData, List<VsCodeKit.Section> Sections, string Kind);

    /// <summary>
    /// Show sets the text of every label and decides which buttons are enabled. Buttons depend on
    /// Free and on whether each mode is installed.
    /// </summary>
    protected override void Show(object snapshot)
    {
        // null means the user settings file was not found. true means the trust prompts are off,
        // and false means they are still asked.
        static string TrustText(bool? off) =>
            off == null ? Lang.T("файла настроек нет") : off.Value ? Lang.T("вопросы выключены") : Lang.T("задаются");

        var (system, portable, menus, trust, portableTrust, systemExt, portableExt, portableData, sections, kind) = (Snapshot)snapshot;
        var settings = Session.Settings;

        // An empty kind adds no suffix and "system" adds the whole-machine suffix. Any other
        // non-empty kind is shown as a profile install.
        var kindText = kind.Length == 0 ? "" : kind == "system" ? Lang.T(" (на всю машину)") : Lang.T(" (в профиль)");
        SetLight(_sysInstalled, VersionInk(system), InstalledText(system, "не установлен") + kindText);
        // An empty Latest means no version answer was received, and the dot then takes the neutral
        // ink.
        SetLight(_sysLatest, system.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(system, "Microsoft"));
        _sysFile.Text = DownloadedText(system);
        _menus.Text = menus;
        _trust.Text = TrustText(trust);
        SetLight(_porInstalled, VersionInk(portable), InstalledText(portable, "не развёрнут"));
        SetLight(_porLatest, portable.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(portable, "Microsoft"));
        _porFile.Text = DownloadedText(portable);
        // A dash is shown when nothing is deployed. A deployed copy without a data folder gets a
        // warning, because the editor would then keep its state in the user profile.
        _porData.Text = !portable.Installed ? "—" : portableData ? Lang.T("есть: настройки и расширения в ней") : Lang.T("НЕТ — настройки уйдут в профиль");
        _porTrust.Text = portable.Installed ? TrustText(portableTrust) : "—";

        // Отметки общие для обоих режимов; каждый идентификатор считается один раз
        var all = sections.SelectMany(section => section.Ids.Select(id => (id, section))).DistinctBy(x => x.id, StringComparer.OrdinalIgnoreCase).ToList();
        // A chosen id is checked against the first section it appeared in. For example, an id
        // listed in both the core list and the optional list is counted once and judged by
        // whichever of those sections Sections returned first.
        var chosen = all.Where(x => VsCodeKit.On(settings, x.section, x.id)).Select(x => x.id).ToList();
        // Counts how many chosen ids are present in an installed set. With 12 chosen ids, 30
        // installed extensions and 10 of the chosen among them, the label reads installed 30, of
        // chosen 10 of 12.
        int Present(HashSet<string> set) => chosen.Count(set.Contains);

        _sysExt.Text = system.Installed ? Lang.F("установлено {0}, из отмеченных {1} из {2}", systemExt.Count, Present(systemExt), chosen.Count) : "—";
        _porExt.Text = portable.Installed ? Lang.F("установлено {0}, из отмеченных {1} из {2}", portableExt.Count, Present(portableExt), chosen.Count) : "—";
        // Both columns show the same count because the choices are shared by the two modes.
        _sysChosen.Text = _porChosen.Text = Lang.F("отмечено {0} из {1}", chosen.Count, all.Count);

        // Both toggles are reset from the single shared option, so a change made in one column
        // shows up in the other.
        _sysAuthor.IsChecked = _porAuthor.IsChecked =
            settings.Option("vscode.settings", true);
        // While a job runs, both toggles are locked so the option cannot change in the middle of a
        // run.
        _sysAuthor.IsEnabled = _porAuthor.IsEnabled = Free;
        _presetContents.Text = VsCodeKit.PresetContents();
        // This covers every button registered through BusyBtn and ChooseButton. Some of those
        // buttons are narrowed again by installed state below.
        foreach (var b in _busyButtons) b.IsEnabled = Free;
        foreach (var c in _chips) c.IsEnabled = Free;

        // Вид установщика выбирается только до первой установки
        _kind.SetEnabled(Free && kind.Length == 0);
        // The installed kind takes priority over the stored preference, so the chips always show
        // the kind of the copy that is present.
        _kind.Select(kind.Length > 0 ? kind : settings.VsCodeKind, false);
        // The note is only meaningful when a copy exists, so the text and the visibility are set
        // together from the same test.
        _kindNote.Text = kind.Length > 0 ? Lang.T("Как у стоящего VS Code: установщик другого вида поставил бы вторую копию рядом.") : "";
        _kindNote.IsVisible = kind.Length > 0;

        // The start buttons depend only on installed state, so an editor can still be opened while
        // a job runs.
        _sysStart.IsEnabled = system.Installed;
        _sysSettings.IsEnabled = _sysExtensions.IsEnabled = Free && system.Installed;
        _porStart.IsEnabled = portable.Installed;
        _porSettings.IsEnabled = _porExtensions.IsEnabled = Free && portable.Installed;
        // The button is enabled whenever the folder exists, even when Code.exe is not inside it.
        _remove.IsEnabled = Free && Directory.Exists(VsCodeKit.PortableDir(settings));
        // Only Newer == true gives the update label. A null value, meaning no version comparison
        // was possible, keeps the install label.
        Ui.SetLabel(_install, Lang.T(system.Installed ? (system.Newer == true ? "ОБНОВИТЬ" : "УСТАНОВИТЬ") : "УСТАНОВИТЬ"));
        // A deployed copy with no newer version offers redeploying, and an empty folder offers a
        // first deploy.
        Ui.SetLabel(_deploy, Lang.T(portable.Installed ? (portable.Newer == true ? "ОБНОВИТЬ" : "РАЗВЕРНУТЬ ЗАНОВО") : "РАЗВЕРНУТЬ"));
    }

    /// <summary>
    /// The button is registered so Show can disable it while Free is false.
    /// </summary>
    private Button BusyBtn(string text, Action click, string classes, string tip) { var b = Ui.Btn(text, click, classes, tip); _busyButtons.Add(b); return b; }
    /// <summary>
    /// The dot colour and the caption are always changed together, so a light never shows a stale
    /// pairing.
    /// </summary>
    internal static void SetLight((Ellipse Dot, TextBlock Text) light, string ink, string text) { Ui.SetDot(light.Dot, ink); light.Text.Text = text; }

    // --- Слева: установленный --------------------------
    private readonly Button _sysStart;
    /// <summary>
    /// Each light is a dot and a caption created by Light. SetLight updates both parts at once.
    /// </summary>
    private readonly (Ellipse Dot, TextBlock Text) _sysInstalled = Light(), _sysLatest = Light();
    private readonly TextBlock _sysFile = Ui.Text(""), _menus = Ui.Text(""), _trust = Ui.Text(""), _sysExt = Ui.Text("");
    private readonly Button _install, _reinstall, _sysSettings, _sysExtensions;
    private readonly Ui.ChipGroup _kind;
    private readonly ToggleButton _sysAuthor;
    private readonly TextBlock _sysChosen = Ui.Text(""), _kindNote = Ui.Note("");

    // --- Справа: портативный ---------------------------
    private readonly Button _porStart;
    private readonly (Ellipse Dot, TextBlock Text) _porInstalled = Light(), _porLatest = Light();
    private readonly TextBlock _porFile = Ui.Text(""), _porData = Ui.Text(""), _porTrust = Ui.Text(""), _porExt = Ui.Text("");
    private readonly Button _deploy, _porSettings, _porExtensions, _remove;
    private readonly ToggleButton _porAuthor;
    private readonly TextBlock _porChosen = Ui.Text("");

    // --- Общее: настройки и расширения ---------------------------
    private readonly TextBlock _presetContents = Ui.Text("");

    /// <summary>
    /// The list is filled only in the constructor, including both buttons from ChooseButton. Show
    /// walks it on every refresh to apply Free.
    /// </summary>
    private readonly List<Button> _busyButtons = [];
    /// <summary>
    /// The wizard task chips are kept separately because they are toggles rather than buttons. Show
    /// locks them in the same way as the busy buttons.
    /// </summary>
    private readonly List<ToggleButton> _chips = [];
}
