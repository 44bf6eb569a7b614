/*
 * Builds the PowerShell 7 page: a column for the machine-wide MSI install with its option chips, a
 * column for the portable zip folder, and a card for the profile both share. The constructor
 * creates every control and wires the buttons to Actions, Versions and PowerShellKit. Read gathers
 * both sides' state, the option states and the profile status into a Snapshot. Show takes that
 * snapshot, keeps it in _snap, and pushes it into the lights, chips, note text, button labels and
 * enabled states. Buttons made by WithBusy are collected so Show can disable them together while
 * the page is busy.
 */
using SeldeVia.Core;
using SeldeVia.Kits;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using static SeldeVia.Core.Lang;

namespace SeldeVia.Views;

/// <summary>PowerShell page: PowerShell 7 — the system-wide MSI (per-machine install — admin rights on Windows) and a portable folder; one shared profile for both.</summary>
public sealed class PowerShellView : KitView
{
    /// <summary>
    /// Kit key passed to Actions and Versions calls, and the Modes entry Read sets through s.Mode.
    /// </summary>
    static string Id => "pwsh";

    /// <summary>
    /// Buttons whose enabled state or label Show recomputes on every refresh.
    /// </summary>
    private readonly Button _profileApply, _profileCapture, _sysStart, _porStart, _install, _reinstall, _deploy, _remove;
    /// <summary>
    /// Stays null until the first Show, so the chip callbacks must tolerate a missing snapshot.
    /// </summary>
    private Snapshot _snap;
    /// <summary>
    /// Each status light pairs a coloured dot with its text; SetLight updates both parts together.
    /// </summary>
    private readonly (Ellipse, TextBlock) _sysInstalled = Light(), _sysLatest = Light(), _porInstalled = Light(), _porLatest = Light();
    private readonly TextBlock _sysFile = Ui.Text(""), _porFile = Ui.Text("");
    private readonly TextBlock _optionsNote = Ui.Note("");
    private readonly (Ellipse, TextBlock) _profile = Light();
    /// <summary>Option chips by id.</summary>
    private readonly Dictionary<string, ToggleButton> _chips = [];
    /// <summary>
    /// Filled only by WithBusy; Show enables or disables every entry according to Free.
    /// </summary>
    private readonly List<Button> _busyButtons = [];

    /// <summary>
    /// The captions and descriptions come in two pairs: the MSI side first, then the portable zip
    /// side.
    /// </summary>
    public PowerShellView() : base(
        "pwsh", "MSI для всей машины, все опции",
        "Ставит PowerShell 7 из MSI релиза для всей машины — с опциями, которых не даёт WinGet: пункты меню Проводника, PATH, журнал событий и, главное, обновления через Microsoft Update. Нужны права администратора: Windows спросит их при установке.",
        "zip в папку, без установки",
        "Портативный PowerShell 7: zip того же релиза распаковывается в папку. Ничего не ставится и не требует прав; папку можно унести на другую машину.")
    {
        // The live settings object, captured by the chip and folder lambdas below, so changes made
        // through them are written straight into the session settings.
        var s = Session.Settings;

        // ── left column: system version ──

        _sysStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть установленный PowerShell 7 в отдельном окне консоли.");
        // The null-forgiving operator covers GetDirectoryName's nullable result; Open reports a
        // note instead of failing when the folder is absent.
        var openSys = Ui.Btn("ПАПКА", () => Open(Path.GetDirectoryName(PowerShellKit.SystemExe)!), "small",
            "Открыть папку установленного PowerShell 7.");
        var check = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small",
            "Спросить GitHub, какая версия последняя. Ответ хранится шесть часов.");
        // DownloadAsync(false) does nothing unless the page is currently in system mode, so this
        // button cannot fetch a file for the other side.
        var getMsi = WithBusy("СКАЧАТЬ MSI", () => DownloadAsync(false), "small",
            "Скачать MSI последней версии в папку Download. Файл сверяется с суммой SHA-256 из релиза (hashes.sha256); прежний MSI убирается.");
        var openFiles = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small",
            "Открыть папку Download: установщики и архивы, которые скачала программа.");

        SystemPanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Row("Установлено:", _sysInstalled.Item1, _sysInstalled.Item2, _sysStart, openSys),
            Row("Последняя:", _sysLatest.Item1, _sysLatest.Item2, check),
            Row("Загрузки:", null, _sysFile, getMsi, openFiles)),
            "Что стоит на машине, какая версия последняя на GitHub и какой MSI лежит в Download. Внизу окна — журнал: в нём всё, что программа делает.",
            Links(("РЕЛИЗЫ", "https://github.com/PowerShell/PowerShell/releases",
                "Релизы PowerShell на GitHub.", "brand:github"))));

        // Option chips — checked = the option is wanted for the next install.
        var chips = new WrapPanel();
        // One chip per option. A chip shows as checked only once a snapshot exists, and only if
        // Wanted says so given the values the installer recorded. A toggle is stored as setting
        // "pwsh.<id>" along with that option's default. Before the first snapshot the default is
        // computed from an empty record.
        foreach (var o in PowerShellKit.Options)
        {
            var chip = OptionChip(o.Label, o.Tip,
                () => _snap is not null && PowerShellKit.Wanted(s, o, _snap.Recorded),
                on => s.SetOption($"pwsh.{o.Id}", on, PowerShellKit.DefaultOf(o, _snap?.Recorded ?? [])));
            // The chips are keyed by option id so Show can find each one again when it refreshes
            // the state.
            _chips[o.Id] = chip; chips.Children.Add(chip);
        }

        // Install and reinstall make the same call and differ only in the force flag passed to
        // InstallAsync.
        _install = WithBusy("УСТАНОВИТЬ", () => Actions.InstallAsync(Id, false), "run",
            "Ставит PowerShell 7 из самого свежего MSI в Download (нет его — сначала скачивает) с отмеченными опциями. Та же версия уже стоит — доустанавливает опции к ней (REINSTALL=ALL). Всё уже так — ничего не делает.\nmsiexec работает с правами администратора: Windows спросит их.");
        _reinstall = WithBusy("ПЕРЕУСТАНОВИТЬ", () => Actions.InstallAsync(Id, true), "warn",
            "То же, но и тогда, когда версия и опции уже такие: пакет ставится заново поверх.");

        SystemPanel.Children.Add(Ui.Card("ОПЦИИ УСТАНОВКИ", Ui.VStack(8, chips,
                _optionsNote, Ui.Wrap(_install, _reinstall)),
            "Опции — публичные свойства MSI; их имена прочитаны из самого пакета, а не выдуманы. Выбор переживает обновления: пакет хранит его в PREVIOUS_* и подставляет при следующей установке — кто бы её ни делал, Microsoft Update или WinGet. Что включено сейчас, программа читает там, куда пишет сам установщик: HKLM\\SOFTWARE\\Microsoft\\PowerShellCore\\InstallerProperties."));

        // ── right column: portable version ──

        PortablePanel.Children.Add(FolderCard("pwsh.portable", () => PowerShellKit.PortableDir(s), Paths.PortableDefault("PowerShell"),
            "Папка портативного PowerShell. Подходит пустая папка или папка, где он уже развёрнут. Пусто — Portable\\PowerShell рядом с программой."));

        // Same action as _sysStart. Show enables each Start button only when its own side reports
        // Installed.
        _porStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть портативный PowerShell в отдельном окне консоли.");
        var checkPor = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small",
            "Спросить GitHub, какая версия последняя. Ответ хранится шесть часов.");
        var getZip = WithBusy("СКАЧАТЬ ZIP", () => DownloadAsync(true), "small",
            "Скачать zip последней версии в папку Download, со сверкой суммы SHA-256 из релиза.");
        var openPorFiles = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small",
            "Открыть папку Download.");

        // Makes the same call as _install. Only the panel it sits in and the label Show gives it
        // differ.
        _deploy = WithBusy("РАЗВЕРНУТЬ", () => Actions.InstallAsync(Id, false), "run",
            "Распаковывает самый свежий zip из Download (нет его — сначала скачивает) в папку выше. Прежняя сборка в этой папке заменяется целиком; запущенную заменить нельзя.");
        // Moves the folder from PowerShellKit.PortableDir(s) to the Recycle Bin, passing the
        // executable name and the process name "pwsh" as further arguments.
        _remove = WithBusy("В КОРЗИНУ", () => RemoveFolderAsync(PowerShellKit.PortableDir(s), "pwsh.exe", ["pwsh"]), "danger",
            "Переместить папку портативного PowerShell в Корзину.");

        PortablePanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Row("Развёрнуто:", _porInstalled.Item1, _porInstalled.Item2, _porStart),
            Row("Последняя:", _porLatest.Item1, _porLatest.Item2, checkPor),
            Row("Загрузки:", null, _porFile, getZip, openPorFiles),
            Ui.Note("Портативной сборке не нужны ни установка, ни права администратора. Профиль и модули пользователя она берёт из «Документов», как и установленная; в PATH её нет — запуск полным путём или кнопкой выше."),
            Ui.Wrap(_deploy, _remove)),
            "Портативный PowerShell 7 в папке выше: что там лежит, какая версия последняя и какой zip в Download.",
            Links(("РЕЛИЗЫ", "https://github.com/PowerShell/PowerShell/releases",
                "Релизы PowerShell на GitHub.", "brand:github"))));

        // ── shared profile ──

        _profileApply = WithBusy("ПЕРЕНЕСТИ ПРОФИЛЬ", () => Session.Quick(T("PowerShell: профиль Briterel"), PowerShellKit.ApplyProfile), "run",
            "Кладёт профиль Briterel (Presets\\PowerShell) в Documents\\PowerShell\\Microsoft.PowerShell_profile.ps1. Прежний профиль откладывается рядом с датой в имени. Действует в новых окнах PowerShell 7 — и установленного, и портативного.");
        _profileCapture = WithBusy("ВЗЯТЬ С МАШИНЫ", () => Session.Quick(T("PowerShell: беру профиль с машины"), PowerShellKit.CaptureProfile), "small",
            "Профиль PowerShell 7 этой машины становится набором. Прежний набор откладывается рядом с датой в имени.");
        // When the preset file is missing, nothing happens and no notice is shown; openMine below
        // reports a note in that case.
        var openProfile = Ui.Btn("ОТКРЫТЬ ФАЙЛ", () => { if (File.Exists(PowerShellKit.PresetProfile)) Exec.OpenText(PowerShellKit.PresetProfile); },
            "small", "Открыть профиль набора в Блокноте.");
        var openMine = Ui.Btn("ОТКРЫТЬ ПРОФИЛЬ", () => { if (File.Exists(PowerShellKit.ProfilePath)) Exec.OpenText(PowerShellKit.ProfilePath);
            else Session.Notify(T("Профиля на этой машине нет"), Level.Note); }, "small",
            "Открыть профиль этой машины в Блокноте.");

        SharedPanel.Children.Add(Ui.Card("ПРОФИЛЬ POWERSHELL", Ui.VStack(8,
            Row("Профиль:", _profile.Item1, _profile.Item2),
            Ui.Wrap(_profileApply, _profileCapture, openProfile, openMine)),
            "Профиль PowerShell 7 — скрипт, который выполняется в начале каждого окна: кодировка UTF-8, подсказки PSReadLine из истории списком, поиск по истории стрелками. Общий для установленного и портативного PowerShell."));
    }

    /// <summary>
    /// Opens the folder if it exists and otherwise posts a note naming the missing path.
    /// </summary>
    private static void Open(string folder)
    {
        if (Directory.Exists(folder)) Exec.Open(folder);
        else Session.Notify(F("Папки нет: {0}", folder), Level.Note);
    }

    /// <summary>Downloads the release file only for the side the page currently works with.</summary>
    private async Task DownloadAsync(bool portable) { if (Portable == portable) await Actions.DownloadAsync(Id); }

    /// <summary>
    /// Reads the state of both sides regardless of the current mode, by giving PowerShellKit.State
    /// a settings copy fixed to each mode in turn.
    /// </summary>
    protected override object Read()
    {
        var s = Session.Settings;
        s.Mode(Id);
        var sys = PowerShellKit.State(Clone(s, "system"));
        var por = PowerShellKit.State(Clone(s, "portable"));

        // The machine profile path, not the preset's.
        var profilePath = PowerShellKit.ProfilePath;
        // Compares the full text of the two files. The result is false whenever either file is
        // missing, so a missing profile never counts as matching the preset.
        var presetSame = File.Exists(PowerShellKit.PresetProfile) && File.Exists(profilePath)
                         && File.ReadAllText(profilePath) == File.ReadAllText(PowerShellKit.PresetProfile);
        // Formats the profile status, for example "path · size, изменён 05.03.2024 14:20", or
        // "нет: path" when the file is absent.
        var profile = File.Exists(profilePath)
            ? F("{0} · {1}, изменён {2:dd.MM.yyyy HH:mm}", profilePath, Kit.Size(new FileInfo(profilePath).Length), File.GetLastWriteTime(profilePath))
            : F("нет: {0}", profilePath);

        // The argument order must match the Snapshot record: system, portable, enabled options,
        // recorded options, profile text, match flag, preset present.
        return new Snapshot(sys, por, PowerShellKit.Enabled(), PowerShellKit.Recorded(), profile, presetSame, File.Exists(PowerShellKit.PresetProfile));
    }

    /// <summary>Settings for one side: a copy with that kit's mode, every kit sharing it.</summary>
    internal static Settings Clone(Settings s, string mode)
    {
        // Folders, Options, the VS Code kind and the extension lists are assigned as they are, not
        // rebuilt. Only Modes is filled entry by entry below, so overriding modes never changes
        // the session's own Modes.
        var copy = new Settings { Folders = s.Folders, Options = s.Options, VsCodeKind = s.VsCodeKind,
            ExtensionsOn = s.ExtensionsOn, ExtensionsOff = s.ExtensionsOff };
        foreach (var (k, v) in s.Modes) copy.Modes[k] = v;
        // The same mode is forced on the four keys pwsh, python, vscode and terminal, so any kit
        // state read through this copy resolves to one side.
        copy.Modes["pwsh"] = copy.Modes["python"] = copy.Modes["vscode"] = copy.Modes["terminal"] = mode;
        return copy;
    }

    /// <summary>
    /// Runs after Read; the snapshot is kept in _snap so the chip callbacks can reach the recorded
    /// option values.
    /// </summary>
    protected override void Show(object snapshot)
    {
        var snap = (Snapshot)snapshot;
        _snap = snap;
        var s = Session.Settings;

        SetLight(_sysInstalled, VersionInk(snap.System), InstalledText(snap.System, "не установлен"));
        // An empty Latest means no version is known yet, and the light then uses the CrumbInk
        // colour.
        SetLight(_sysLatest, snap.System.Latest == "" ? "CrumbInk" : "SeaInk", LatestText(snap.System, "GitHub"));
        _sysFile.Text = DownloadedText(snap.System);
        SetLight(_porInstalled, VersionInk(snap.Portable), InstalledText(snap.Portable, "не развёрнут"));
        SetLight(_porLatest, snap.Portable.Latest == "" ? "CrumbInk" : "SeaInk", LatestText(snap.Portable, "GitHub"));
        _porFile.Text = DownloadedText(snap.Portable);

        // Collects the options that the next install would change. These can exist only when the
        // system version is installed.
        var pending = new List<string>();
        foreach (var o in PowerShellKit.Options)
        {
            var want = PowerShellKit.Wanted(s, o, snap.Recorded);
            // An option with no entry in Enabled counts as off.
            var cur = snap.Enabled.TryGetValue(o.Id, out var b) && b;
            _chips[o.Id].IsChecked = want;
            ToolTip.SetTip(_chips[o.Id], T(o.Tip) + "\n\n" + (snap.System.Installed
                ? F("Сейчас: {0}.", cur ? T("включено") : T("выключено"))
                : T("PowerShell 7 ещё не установлен.")));
            // For example, an option that is wanted but currently off adds "<label> +"; one that
            // is on but unwanted adds "<label> −".
            if (snap.System.Installed && want != cur) pending.Add(T(o.Label) + (want ? " +" : " −"));
        }
        // Counts every true entry in Enabled, while the total shown next to it is the number of
        // known options.
        var onCount = snap.Enabled.Count(x => x.Value);
        _optionsNote.Text = !snap.System.Installed ? T("Опции применятся при установке.") : pending.Count == 0
            ? F("Сейчас включено {0} из {1} — так, как отмечено.", onCount, PowerShellKit.Options.Length)
            : F("Сейчас включено {0} из {1}. УСТАНОВИТЬ изменит: {2}", onCount, PowerShellKit.Options.Length, string.Join(", ", pending));

        // The specific rules below for _remove, _profileApply and _profileCapture must run after
        // these loops, because those buttons are also in _busyButtons and would otherwise keep
        // only the Free state.
        foreach (var btn in _busyButtons) btn.IsEnabled = Free;
        foreach (var chip in _chips.Values) chip.IsEnabled = Free;
        _sysStart.IsEnabled = snap.System.Installed;
        _porStart.IsEnabled = snap.Portable.Installed;
        _remove.IsEnabled = Free && Directory.Exists(PowerShellKit.PortableDir(s));
        // Newer is nullable, so only an explicit true selects the update label; false or unknown
        // keeps the install label.
        Ui.SetLabel(_install, T(!snap.System.Installed ? "УСТАНОВИТЬ" : snap.System.Newer == true ? "ОБНОВИТЬ" : "УСТАНОВИТЬ"));
        // The portable button has three labels: deploy when nothing is there, update when a newer
        // version exists, and redeploy otherwise.
        Ui.SetLabel(_deploy, T(!snap.Portable.Installed ? "РАЗВЕРНУТЬ" : snap.Portable.Newer == true ? "ОБНОВИТЬ" : "РАЗВЕРНУТЬ ЗАНОВО"));

        Ui.SetDot(_profile.Item1, snap.ProfileSame ? "Run" : "CrumbInk");
        _profile.Item2.Text = snap.Profile + (snap.ProfileSame ? T(" · как в наборе") : "");
        // Applying needs the preset file; capturing needs an existing machine profile.
        _profileApply.IsEnabled = Free && snap.PresetThere;
        _profileCapture.IsEnabled = Free && File.Exists(PowerShellKit.ProfilePath);
    }

    /// <summary>A button that is disabled while the page is busy.</summary>
    private Button WithBusy(string text, Action click, string classes, string tip)
    {
        // Every button created here goes into _busyButtons, so Show always controls its enabled
        // state.
        var button = Ui.Btn(text, click, classes, tip, null);
        _busyButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Sets the dot colour by ink name and replaces the light's text.
    /// </summary>
    internal static void SetLight((Ellipse, TextBlock) light, string ink, string text)
    {
        Ui.SetDot(light.Item1, ink);
        light.Item2.Text = text;
    }

    /// <summary>
    /// An immutable result from Read. Recorded holds the installer's stored values and Enabled
    /// holds each option's current on/off state.
    /// </summary>
    private sealed record Snapshot(KitState System, KitState Portable, Dictionary<string, bool> Enabled, Dictionary<string, string> Recorded,
                                   string Profile, bool ProfileSame, bool PresetThere);
}
