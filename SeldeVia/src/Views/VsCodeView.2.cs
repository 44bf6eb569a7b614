/*
 * Builds the VS Code page. It has three panels: one for the installed editor, one for a copy
 * unpacked into a folder, and one for preset settings and extension lists that both share. The
 * constructor wires buttons and chips to Actions, Versions and VsCodeKit calls, and routes each
 * action button through ActionBtn so it can be disabled while the program is busy. Read gathers
 * the state of both modes into a Snapshot record, and Show unpacks that record to set status
 * lights, texts, chip marks, enabled states and button labels. The extension chips are rebuilt by
 * BuildSections only when the section lists change; on every other pass Show only refreshes their
 * marks and tooltips.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Views;

/// <summary>
/// Страница VS Code. Для всей машины — <c>VSCodeSetup</c>, в профиль — <c>VSCodeUserSetup</c>, без прав
/// администратора. Портативный VS Code — архив, распакованный в папку, рядом с Code.exe — папка <c>data</c>,
/// где редактор держит настройки и расширения; обновляет его эта программа, не трогая data.
/// Настройки Briterel и расширения по спискам из Presets\VSCode общие для обоих режимов.
/// </summary>
public sealed class VsCodeView : KitView
{
    /// <summary>
    /// Buttons kept as fields so Show can enable them by install state or relabel them; buttons
    /// that only need disabling while busy stay locals registered through ActionBtn.
    /// </summary>
    readonly Button _sysStart;
    readonly Button _porStart;
    readonly Button _install;
    readonly Button _reinstall;
    readonly Button _sysSettings;
    readonly Button _sysExtensions;
    readonly Button _deploy;
    readonly Button _porSettings;
    readonly Button _porExtensions;
    readonly Button _remove;
    /// <summary>
    /// Chooses between the machine-wide and the per-profile installer; its value lives in
    /// Settings.VsCodeKind and Show re-selects it from there.
    /// </summary>
    readonly Ui.ChipGroup _kind;

    /// <summary>
    /// Each pair is a status dot and its text, updated together through SetLight.
    /// </summary>
    readonly (Ellipse Light, TextBlock Text) _sysInstalled = Light();
    readonly (Ellipse Light, TextBlock Text) _sysLatest = Light();
    readonly (Ellipse Light, TextBlock Text) _porInstalled = Light();
    readonly (Ellipse Light, TextBlock Text) _porLatest = Light();

    /// <summary>
    /// Plain status texts that Show fills from the snapshot; rows of a mode that is not present
    /// show "—".
    /// </summary>
    readonly TextBlock _sysFile = Ui.Text("", null);
    readonly TextBlock _porFile = Ui.Text("", null);
    readonly TextBlock _menus = Ui.Text("", null);
    readonly TextBlock _trust = Ui.Text("", null);
    readonly TextBlock _sysExt = Ui.Text("", null);
    readonly TextBlock _porData = Ui.Text("", null);
    readonly TextBlock _porTrust = Ui.Text("", null);
    readonly TextBlock _porExt = Ui.Text("", null);
    /// <summary>
    /// One-line summary under the extension sections: how many chips are marked and how many of
    /// those are present in the mode the page shows.
    /// </summary>
    readonly TextBlock _extNote = Ui.Note("");
    readonly StackPanel _sections = new() { Spacing = 6 };
    readonly TextBlock _presetContents = Ui.Text("", null);

    /// <summary>
    /// _busyButtons holds every button made by ActionBtn, and _chips holds the wizard-task chips
    /// plus the settings and ripgrep chips; Show sets both lists to Free so nothing can be started
    /// twice.
    /// </summary>
    readonly List<Button> _busyButtons = new();
    readonly List<ToggleButton> _chips = new();

    /// <summary>Ключ построенных разделов: разделы перестраиваются, только когда списки изменились.</summary>
    string _sectionsKey = "";

    /// <summary>
    /// Maps an extension id to its chip and section, ignoring letter case, so ids that differ only
    /// in case share one entry.
    /// </summary>
    readonly Dictionary<string, (ToggleButton Chip, VsCodeKit.Section Section)> _extChips = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Key passed to Actions.Start, DownloadAsync and InstallAsync for every action on this page.
    /// </summary>
    static string Id { get; } = "vscode";

    public VsCodeView() : base("vscode", "установщик, настройки, расширения",
        "VS Code из установщика Microsoft — для всей машины или в профиль — со всеми галочками мастера, затем настройки Briterel (вопросы о доверии к папкам выключены) и расширения по спискам.",
        "архив в папку, data рядом",
        "Портативный VS Code: архив Microsoft распаковывается в папку, рядом с Code.exe — папка data, где редактор держит настройки и расширения. Сам себя он не обновляет — обновляет эта программа, не трогая data.")
    {
        // Captured by the chip handlers below, which read and write options on this Settings
        // object.
        Settings s = Session.Settings;

        // —— состояние установленного ——
        Control links = Links(("CODE.VISUALSTUDIO.COM", "https://code.visualstudio.com/updates", "Что нового в VS Code.", "external-link"));

        _sysStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть установленный VS Code.");
        Button sysCheck = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small",
            "Спросить сервис обновлений Microsoft, какая версия последняя. Ответ хранится шесть часов.");
        // Both download buttons call the same Actions.DownloadAsync(Id); the Portable guard makes
        // this one do nothing while the page is in portable mode, and porDownload does the
        // reverse.
        Button sysDownload = ActionBtn("СКАЧАТЬ УСТАНОВЩИК", () => { if (!Portable) Actions.DownloadAsync(Id); }, "small",
            "Скачать установщик последней версии выбранного вида (на машину или в профиль) в папку Download. Сумма SHA-256 приходит от сервиса обновлений, файл сверяется с ней.");
        Button sysFolder = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download.");

        SystemPanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Row("Установлено:", _sysInstalled.Light, _sysInstalled.Text, _sysStart),
            Row("Последняя:", _sysLatest.Light, _sysLatest.Text, sysCheck),
            Row("Загрузки:", null, _sysFile, sysDownload, sysFolder),
            Row("Меню Проводника:", null, _menus),
            Row("Доверие к папкам:", null, _trust),
            Row("Расширения:", null, _sysExt)), "Установленный VS Code: версия, где он стоит, меню Проводника (на Windows 11 они регистрируются как расширение оболочки, а не старыми ключами реестра), доверие к папкам и расширения.", links));

        // —— установка ——
        _kind = new Ui.ChipGroup(new[]
        {
            ("system", "НА МАШИНУ", "Установщик для всей машины (VSCodeSetup): пункты меню появляются у всех пользователей. Нужны права администратора — Windows спросит их."),
            ("user", "В ПРОФИЛЬ", "Установщик в профиль пользователя (VSCodeUserSetup): без прав администратора, только для вас.")
        }, s.VsCodeKind, true);
        // A new installer kind is saved at once and Session.Changed is raised, so the choice
        // persists even if nothing is installed afterwards.
        _kind.Changed += id => { s.VsCodeKind = id; s.Save(); Session.Changed(); };

        WrapPanel chips = new();
        // One option chip per wizard task; the foreach variable is fresh per iteration, so each
        // lambda reads and writes its own task's option, stored under "vscode." + task.Id.
        foreach (var task in VsCodeKit.Tasks)
        {
            var chip = OptionChip(task.Label, task.Tip, () => VsCodeKit.TaskOn(s, task.Id), on => s.SetOption("vscode." + task.Id, on, true));

            _chips.Add(chip);
            chips.Children.Add(chip);
        }

        // _install and _reinstall differ only in the bool flag; true runs the installer even when
        // the same version is already present, as the tooltip states.
        _install = ActionBtn("УСТАНОВИТЬ", () => Actions.InstallAsync(Id, false), "run",
            "Ставит VS Code из самого свежего установщика в Download (нет его — сначала скачивает) с отмеченными галочками мастера, затем кладёт настройки и ставит отмеченные расширения. Та же или более новая версия уже стоит — установщик не запускается, настройки и расширения делаются.");
        _reinstall = ActionBtn("ПЕРЕУСТАНОВИТЬ", () => Actions.InstallAsync(Id, true), "warn",
            "То же, но установщик запускается и тогда, когда эта версия уже стоит.");
        // Configure arguments are (portable, settings, extensions); each "only" button sets
        // exactly one of the last two.
        _sysSettings = ActionBtn("ТОЛЬКО НАСТРОЙКИ", () => Configure(false, true, false), "small",
            "Положить настройки Briterel в установленный VS Code; прежние откладываются рядом с датой в имени.");
        _sysExtensions = ActionBtn("ТОЛЬКО РАСШИРЕНИЯ", () => Configure(false, false, true), "small",
            "Поставить отмеченные расширения в установленный VS Code.");

        SystemPanel.Children.Add(Ui.Card("УСТАНОВКА", Ui.VStack(8,
            Ui.HStack(10, Ui.Text("Установщик:", "caption"), _kind.Panel),
            Ui.HStack(10, Ui.Text("Мастер:", "caption"), chips),
            Ui.Wrap(_install, _reinstall, _sysSettings, _sysExtensions)), "Установщик VS Code — это Inno Setup, и все галочки его мастера называются задачами: в тихой установке они перечисляются в /MERGETASKS. Редактор после установки не запускается.", null));

        // —— портативный ——
        PortablePanel.Children.Add(FolderCard("vscode.portable", () => VsCodeKit.PortableDir(s), Paths.PortableDefault("VSCode"), "Папка портативного VS Code. Подходит пустая папка или папка, где он уже развёрнут. Пусто — Portable\\VSCode рядом с программой."));

        _porStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть портативный VS Code.");

        Button porCheck = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small",
            "Спросить сервис обновлений Microsoft, какая версия последняя.");
        Button porDownload = ActionBtn("СКАЧАТЬ ZIP", () => { if (Portable) Actions.DownloadAsync(Id); }, "small",
            "Скачать архив последней версии (VSCode-win32-x64) в папку Download, со сверкой суммы SHA-256.");
        Button porFolder = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download.");

        // Same InstallAsync(Id, false) call as _install; Show relabels this one by the portable
        // state instead of the system state.
        _deploy = ActionBtn("РАЗВЕРНУТЬ", () => Actions.InstallAsync(Id, false), "run",
            "Распаковывает самый свежий архив из Download (нет его — сначала скачивает) в папку выше: программа меняется, data не трогается. Затем настройки и отмеченные расширения. Запущенный редактор заменить нельзя.");

        _porSettings = ActionBtn("ТОЛЬКО НАСТРОЙКИ", () => Configure(true, true, false), "small",
            "Положить настройки Briterel в портативный VS Code (data\\user-data\\User\\settings.json).");
        _porExtensions = ActionBtn("ТОЛЬКО РАСШИРЕНИЯ", () => Configure(true, false, true), "small",
            "Поставить отмеченные расширения в портативный VS Code (в data\\extensions).");
        // The folder is resolved from settings at click time, and the exe name and process name
        // are passed along; Show enables this only while that folder exists.
        _remove = ActionBtn("В КОРЗИНУ", () => RemoveFolderAsync(VsCodeKit.PortableDir(s), "Code.exe", new[] { "Code" }), "danger",
            "Переместить папку портативного VS Code в Корзину вместе с data — его настройками и расширениями.");

        PortablePanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Row("Развёрнуто:", _porInstalled.Light, _porInstalled.Text, _porStart),
            Row("Папка data:", null, _porData),
            Row("Доверие к папкам:", null, _porTrust),
            Row("Расширения:", null, _porExt),
            Row("Последняя:", _porLatest.Light, _porLatest.Text, porCheck),
            Row("Загрузки:", null, _porFile, porDownload, porFolder),
            Ui.Wrap(_deploy, _porSettings, _porExtensions, _remove)), "Портативный VS Code в папке выше. Портативность включается одной папкой: если рядом с Code.exe есть data, редактор держит в ней всё своё и ничего не пишет в профиль.", Links(("CODE.VISUALSTUDIO.COM", "https://code.visualstudio.com/updates", "Что нового в VS Code.", "external-link"))));

        // —— настройки и расширения, общие для обоих режимов ——
        var presetSettings = OptionChip("НАСТРОЙКИ BRITEREL", "Класть настройки Briterel (Presets\\VSCode\\settings.json) при установке и развёртывании. Прежние откладываются рядом с датой в имени.", () => s.Option("vscode.settings", true), on => s.SetOption("vscode.settings", on, true));
        // Both shared chips default to on when the option has never been set.
        var ripgrep = OptionChip("RIPGREP ДЛЯ TODO TREE", "Todo Tree ищет пометки через ripgrep. Путь к нему внутри VS Code меняется с каждым обновлением, поэтому берётся отдельно установленный (нет — ставится через WinGet, без прав) и его настоящий путь пишется в настройки.", () => s.Option("vscode.ripgrep", true), on => s.SetOption("vscode.ripgrep", on, true));

        // Added to _chips so they are disabled while busy, like the wizard-task chips.
        _chips.Add(presetSettings);
        _chips.Add(ripgrep);

        // Does nothing when the preset settings file is missing, rather than opening an empty or
        // failing editor.
        Button openFile = Ui.Btn("ОТКРЫТЬ ФАЙЛ", () => { if (File.Exists(VsCodeKit.PresetSettings)) Exec.OpenText(VsCodeKit.PresetSettings); }, "small",
            "Открыть файл настроек Briterel в Блокноте: что в нём, то и кладётся.");
        Button presets = Ui.Btn("СПИСКИ", () => Exec.Open(Path.Combine(Paths.Presets, "VSCode")), "small",
            "Открыть папку списков: extensions.txt (ядро), extensions-ai.txt (ИИ-агенты), extensions-optional.txt (по желанию). Одна строка — один идентификатор; строку можно перенести из одного файла в другой. Заголовок «# --- Имя ---» открывает раздел.", "folder-open");
        // Portable is read at click time, so what gets captured follows the page's current mode,
        // not the mode at construction.
        Button capture = ActionBtn("ВЗЯТЬ С МАШИНЫ", () => Session.Quick(Lang.T("VS Code: беру настройки с машины"), () => VsCodeKit.Capture(Session.Settings, Portable)), "small",
            "Настройки, клавиши (keybindings.json) и сниппеты VS Code этой машины — установленного или портативного, по режиму страницы — становятся набором. Путь ripgrep не берётся: он у каждой машины свой и пишется при установке. Прежние файлы набора откладываются рядом с датой в имени.");
        // Runs through Session.RunAsync so the update gets the session's cancellation token;
        // progress is ignored.
        Button update = ActionBtn("ОБНОВИТЬ РАСШИРЕНИЯ", () => Session.RunAsync(Lang.T("VS Code: обновить расширения"), (_, _, cancel) => VsCodeKit.UpdateExtensionsAsync(Session.Settings, Portable, cancel)), "small",
            "Обновить все расширения до последних версий сейчас — самим VS Code (code --update-extensions), установленного или портативного по режиму страницы. Обычно они обновляются и сами: в настройках Briterel включено extensions.autoUpdate.");

        SharedPanel.Children.Add(Ui.Card("НАСТРОЙКИ И РАСШИРЕНИЯ", Ui.VStack(8,
            Ui.Wrap(presetSettings, ripgrep, openFile, presets, capture, update),
            Ui.HStack(10, Ui.Text("В наборе:", "caption"), _presetContents),
            _extNote,
            _sections), "Общие для обоих режимов. Расширения — из трёх списков в Presets\\VSCode: ядро ставится всегда, из ИИ-агентов — Claude и Codex (Gemini и Grok — по желанию: Gemini теперь отвечает только по лицензии организации, Grok — панель над отдельным Grok Build CLI), необязательные — по просьбе. Каждое расширение можно включить или выключить; отметка хранится в настройках программы. В подсказке раздела — почему в нём именно эти.", null));
    }

    /// <summary>
    /// Picks the title by mode and hands the three flags to VsCodeKit.ConfigureAsync along with the
    /// session's progress and cancellation; the click lambdas discard the returned
    /// Task&lt;bool&gt;.
    /// </summary>
    Task<bool> Configure(bool portable, bool settings, bool extensions)
        => Session.RunAsync(portable ? Lang.T("VS Code (портативный): настройки и расширения") : Lang.T("VS Code: настройки и расширения"),
        (progress, _, cancel) => VsCodeKit.ConfigureAsync(Session.Settings, portable, settings, extensions, progress, cancel));

    /// <summary>
    /// Gathers state for both modes regardless of the page's current mode, because Show fills the
    /// system and portable panels together. For every VsCodeKit call taking a bool, false means the
    /// installed editor and true means the portable one. State is asked once with settings passed
    /// through PowerShellView.Clone for "system" and once for "portable". The data folder check is
    /// a plain Directory.Exists on PortableDir plus "data".
    /// </summary>
    protected override object? Read()
    {
        Settings s = Session.Settings;

        return new Snapshot(
            VsCodeKit.State(PowerShellView.Clone(s, "system")),
            VsCodeKit.State(PowerShellView.Clone(s, "portable")),
            VsCodeKit.MenusState(),
            VsCodeKit.TrustOff(VsCodeKit.UserSettings(s, false)),
            VsCodeKit.TrustOff(VsCodeKit.UserSettings(s, true)),
            VsCodeKit.InstalledExtensions(VsCodeKit.ExtensionsFolder(s, false)),
            VsCodeKit.InstalledExtensions(VsCodeKit.ExtensionsFolder(s, true)),
            Directory.Exists(Path.Combine(VsCodeKit.PortableDir(s), "data")),
            VsCodeKit.Sections());
    }

    /// <summary>Идентификатор без издателя: всё после первой точки.</summary>
    static string Short(string id) => !id.Contains('.') ? id : id.Substring(id.IndexOf('.') + 1);

    /// <summary>
    /// Builds a key from every section's list, name and ids, for example
    /// "core:Git:a.b,c.d|ai:Agents:x.y". An unchanged key returns early, so existing chips and
    /// their click handlers survive repeated Show calls, and only a changed key triggers a rebuild.
    /// </summary>
    void BuildSections(List<VsCodeKit.Section> sections)
    {
        string key = string.Join("|", sections.Select(x => x.List + ":" + x.Name + ":" + string.Join(",", x.Ids)));
        if (key == _sectionsKey) return;

        _sectionsKey = key;
        // Both the panel and the id map are cleared, so no chip of a removed id remains or gets
        // refreshed.
        _sections.Children.Clear();
        _extChips.Clear();

        // Tracks the previous section's list. A header is added whenever List changes, so sections
        // of one list share a header only when adjacent; the order core, core, ai yields two
        // headers.
        string? list = null;
        foreach (var section in sections)
        {
            if (section.List != list)
            {
                list = section.List;
                // Any List value other than "ai" or "optional" is titled and tooltipped as the
                // core list.
                TextBlock title = Ui.Text(list switch
                {
                    "ai" => "ИИ-АГЕНТЫ",
                    "optional" => "ПО ЖЕЛАНИЮ",
                    _ => "ЯДРО"
                }, "cardtitle");
                title.Margin = new Thickness(0, 6, 0, 0);
                ToolTip.SetTip(title, list switch
                {
                    "ai" => "extensions-ai.txt: ИИ-агенты, по разделам. Вынесены из-за веса (Codex — около 830 МБ, Claude Code — около 280 МБ: у каждого внутри свой движок) и потому, что без входа в аккаунт бесполезны. Встроенный Copilot сюда не входит: он часть самого VS Code и выключен настройкой chat.disableAIFeatures.",
                    "optional" => "extensions-optional.txt: то, что либо решает задачу, которой сейчас нет, либо стоит дороже, чем даёт. Включите нужное здесь или перенесите строку в extensions.txt.",
                    _ => "extensions.txt: ставится всегда. Только то, что подпирает настроенное в settings.json или отвечает тому, из чего состоят проекты."
                });
                _sections.Children.Add(title);
            }

            WrapPanel wrap = new() { Orientation = Orientation.Horizontal };
            foreach (string id in section.Ids)
            {
                // Created checked; Show sets the real mark from settings right after the rebuild.
                ToggleButton chip = Ui.Chip(Short(id), null, true);
                // The handler captures this iteration's section and id, stores the chip's new
                // checked state through VsCodeKit.Set, then raises Session.Changed.
                chip.Click += (_, _) =>
                {
                    VsCodeKit.Set(Session.Settings, section, id, chip.IsChecked == true);
                    Session.Changed();
                };
                // Indexer assignment, so an id repeated in a later section replaces the earlier
                // map entry.
                _extChips[id] = (chip, section);
                wrap.Children.Add(chip);
            }

            TextBlock name = Ui.Text(section.Name, "caption");
            name.TextWrapping = TextWrapping.Wrap;
            // Fixed width so the chip column starts at the same x in every row; the Auto column
            // then sizes to this width.
            name.Width = 230;
            name.VerticalAlignment = VerticalAlignment.Top;
            name.Margin = new Thickness(0, 4, 0, 0);
            // Names get a tooltip only when the section has a non-empty Note.
            if (section.Note.Length > 0) ToolTip.SetTip(name, section.Note);

            Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
            Grid.SetColumn(name, 0);
            Grid.SetColumn(wrap, 1);
            row.Children.Add(name);
            row.Children.Add(wrap);
            _sections.Children.Add(row);
        }

        // Runs after all new titles, names and chips exist; on the early return nothing new was
        // created, so it is skipped.
        Lang.Walk(_sections);
    }

    protected override void Show(object? snapshot)
    {
        // The snapshot must be the Snapshot that Read returns; the deconstruction follows the
        // record's positional order.
        var (system, portable, menus, trust, portableTrust, systemExtensions, portableExtensions, portableData, sections) = (Snapshot)snapshot!;
        var s = Session.Settings;
        // The suffix is added only when installed, choosing machine-wide or profile by the install
        // location that VsCodeKit.MachineWide checks.
        string mode = system.Installed ? (VsCodeKit.MachineWide(system.Where) ? Lang.T(" (на всю машину)") : Lang.T(" (в профиль)")) : "";
        SetLight(_sysInstalled, VersionInk(system), InstalledText(system, "не установлен") + mode);
        // An empty Latest string gives the CrumbInk dot, and any known latest version gives
        // SeaInk.
        SetLight(_sysLatest, system.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(system, "Microsoft"));
        _sysFile.Text = DownloadedText(system);
        _menus.Text = menus;
        _trust.Text = TrustText(trust);
        SetLight(_porInstalled, VersionInk(portable), InstalledText(portable, "не развёрнут"));
        SetLight(_porLatest, portable.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(portable, "Microsoft"));
        _porFile.Text = DownloadedText(portable);
        // Three states: "—" when nothing is deployed; otherwise whether the data folder exists,
        // since without it settings go to the profile.
        _porData.Text = !portable.Installed ? "—" : portableData ? Lang.T("есть: настройки и расширения в ней") : Lang.T("НЕТ — настройки уйдут в профиль");
        _porTrust.Text = portable.Installed ? TrustText(portableTrust) : "—";

        // —— разделы расширений: отметки и что из них стоит в показанном режиме ——
        BuildSections(sections);

        // The counts follow the page's mode. With 5 chips marked and 3 of those in the installed
        // set, marked is 5 and present is 3.
        HashSet<string> installed = Portable ? portableExtensions : systemExtensions;
        int marked = 0;
        int present = 0;
        foreach (var (id, (chip, section)) in _extChips)
        {
            bool on = VsCodeKit.On(s, section, id);
            chip.IsChecked = on;
            // Extension chips stay clickable only while the program is not busy.
            chip.IsEnabled = Free;
            bool has = installed.Contains(id);
            if (on)
            {
                marked++;
                if (has) present++;
            }
            // The tooltip shows the full id, then whether it is present in the shown mode, then
            // the section note after a blank line when there is one.
            ToolTip.SetTip(chip, id + "\n" + (has ? Lang.T("Установлено.") : Lang.T("Не установлено.")) + (section.Note.Length > 0 ? "\n\n" + section.Note : ""));
        }

        // The first number counts every installed extension, listed or not; the second counts
        // marked ids present in this mode; the third counts all marked. For example, 40 installed
        // with 10 of 12 marked present gives "установлено 40, из отмеченных 10 из 12".
        _sysExt.Text = system.Installed ? Lang.F("установлено {0}, из отмеченных {1} из {2}", systemExtensions.Count, MarkedIn(systemExtensions), marked) : "—";
        _porExt.Text = portable.Installed ? Lang.F("установлено {0}, из отмеченных {1} из {2}", portableExtensions.Count, MarkedIn(portableExtensions), marked) : "—";
        _presetContents.Text = VsCodeKit.PresetContents();
        // Here present equals MarkedIn of the page's current mode, and the total counts every
        // chip, marked or not.
        _extNote.Text = Lang.F("Отмечено {0} из {1}; в {2} из отмеченных стоит {3}.", marked, _extChips.Count, Portable ? Lang.T("портативном") : Lang.T("установленном"), present);

        // Applied after the per-chip loop, so the busy state wins over anything set earlier in
        // Show.
        foreach (var button in _busyButtons) button.IsEnabled = Free;
        foreach (var chip in _chips) chip.IsEnabled = Free;

        _kind.SetEnabled(Free);
        // Re-syncs the chip group from settings, so the shown kind matches the saved value.
        _kind.Select(s.VsCodeKind, false);
        // The Start buttons depend only on whether that mode is present, not on Free; the settings
        // and extension buttons need both.
        _sysStart.IsEnabled = system.Installed;
        _sysSettings.IsEnabled = _sysExtensions.IsEnabled = Free && system.Installed;
        _porStart.IsEnabled = portable.Installed;
        _porSettings.IsEnabled = _porExtensions.IsEnabled = Free && portable.Installed;
        _remove.IsEnabled = Free && Directory.Exists(VsCodeKit.PortableDir(s));
        // Shows ОБНОВИТЬ only when Newer is true; null or false keep УСТАНОВИТЬ. For the deploy
        // button, an existing copy that is not newer shows РАЗВЕРНУТЬ ЗАНОВО.
        Ui.SetLabel(_install, Lang.T(!system.Installed ? "УСТАНОВИТЬ" : system.Newer == true ? "ОБНОВИТЬ" : "УСТАНОВИТЬ"));
        Ui.SetLabel(_deploy, Lang.T(!portable.Installed ? "РАЗВЕРНУТЬ" : portable.Newer == true ? "ОБНОВИТЬ" : "РАЗВЕРНУТЬ ЗАНОВО"));

        // Counts ids that are both marked in settings and present in the given set, so it never
        // exceeds marked.
        int MarkedIn(HashSet<string> set) => _extChips.Keys.Count(k => VsCodeKit.On(s, _extChips[k].Section, k) && set.Contains(k));

        // null means no settings file was found, true means the trust prompts are off, and false
        // means they are still asked.
        static string TrustText(bool? off) => off switch
        {
            null => Lang.T("файла настроек нет"),
            true => Lang.T("вопросы выключены"),
            false => Lang.T("задаются")
        };
    }

    /// <summary>Кнопка действия: пока программа занята, она выключена.</summary>
    Button ActionBtn(string text, Action click, string classes, string tip)
    {
        // Every button built here is tracked in _busyButtons, which Show uses to disable it while
        // the program is busy.
        Button button = Ui.Btn(text, click, classes, tip, null);
        _busyButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Sets the dot's ink and the text together, so a status pair never shows a colour from one
    /// state with the text of another.
    /// </summary>
    internal static void SetLight((Ellipse Light, TextBlock Text) light, string ink, string text)
    {
        Ui.SetDot(light.Light, ink);
        light.Text.Text = text;
    }

    /// <summary>
    /// The positional order must match both the constructor call in Read and the deconstruction in
    /// Show, since both go by position.
    /// </summary>
    sealed record Snapshot(KitState System, KitState Portable, string Menus,
        bool? Trust, bool? PortableTrust,
        HashSet<string> SystemExtensions, HashSet<string> PortableExtensions, bool PortableData,
        List<VsCodeKit.Section> Sections);
}
