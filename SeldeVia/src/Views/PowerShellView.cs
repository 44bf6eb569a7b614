/*
 * Builds the PowerShell 7 tab from three panels: a system-wide MSI install, a portable zip folder,
 * and the user profile that both builds share. The constructor creates the controls and wires each
 * button to Actions, Versions or PowerShellKit. Read returns a Snapshot from Snap, which probes
 * both builds on copies of the settings. Show writes that snapshot into the status lights, the
 * option chips, the notes, the button labels and which buttons are enabled. The last shown
 * snapshot is kept in _snap, and the chip callbacks read it; every button made through MakeBusy is
 * enabled or disabled together with Free.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using SeldeVia.Core;
using SeldeVia.Kits;
using static SeldeVia.Core.Lang;
using Button = Avalonia.Controls.Button;
using Path = System.IO.Path;

namespace SeldeVia.Views;

/// <summary>Вкладка «PowerShell 7»: держит сразу две сборки — установленную системой и портативную. Обе
/// обновляются отдельно.</summary>
public sealed class PowerShellView : KitView
{
    /// <summary>
    /// Each status light pairs a coloured dot with its text. There is one light for the installed
    /// and one for the latest version of each build, and SetLight updates both parts together.
    /// </summary>
    readonly (Ellipse Dot, TextBlock Text) _sysInstalled = Light();
    readonly (Ellipse Dot, TextBlock Text) _sysLatest = Light();
    readonly (Ellipse Dot, TextBlock Text) _porInstalled = Light();
    readonly (Ellipse Dot, TextBlock Text) _porLatest = Light();
    readonly TextBlock _sysFile = Ui.Text(""), _porFile = Ui.Text("");
    readonly TextBlock _optionsNote = Ui.Note("");
    readonly (Ellipse Dot, TextBlock Text) _profile = Light();
    /// <summary>
    /// Chips keyed by MSI option Id. The "path" chip is stored here like the others, so Show
    /// updates it too, but it is placed in the PATH card instead of the options wrap panel.
    /// </summary>
    readonly Dictionary<string, ToggleButton> _chips = new();
    readonly TextBlock _inPath = Ui.Text("");

    readonly Button _profileApply, _profileCapture, _sysStart, _porStart, _install, _reinstall, _deploy, _remove;
    /// <summary>
    /// Holds only the buttons created through MakeBusy; Show sets IsEnabled = Free on every one of
    /// them.
    /// </summary>
    readonly List<Button> _busyButtons = new();
    /// <summary>
    /// Stays null until the first Show. The chip callbacks treat a null snapshot as "nothing
    /// wanted" and as an empty set of recorded options.
    /// </summary>
    Snapshot? _snap;

    /// <summary>
    /// One reading of the tab. It holds the state of both builds, the options the installer reports
    /// as enabled and the values it recorded, the profile line and whether it matches the preset,
    /// whether the preset file exists, and the pwsh.exe path found on PATH (null if none).
    /// </summary>
    sealed record Snapshot(KitState System, KitState Portable,
        Dictionary<string, bool> Enabled, Dictionary<string, string> Recorded,
        string Profile, bool ProfileSame, bool PresetThere, string? InPath);

    public PowerShellView() : base(
        "pwsh", "LTS через MSI для всей машины",
        "PowerShell 7 LTS для всей машины. Обновляется в своём канале через Microsoft Update. При установке Windows спросит права администратора.",
        "zip в папку, без установки",
        "Портативный PowerShell 7: zip того же релиза распаковывается в папку. Ничего не ставится и не требует прав; папку можно унести на другую машину.")
    {
        // The lambdas below capture this Settings instance, so chip and checkbox changes are
        // written to it.
        var s = Session.Settings;

        // ── Установка на машину ─────────────────────────────────────────────────────────────
        _sysStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть установленный PowerShell 7 в отдельном окне консоли.");
        var sysFolder = Ui.Btn("ПАПКА", () => Open(Path.GetDirectoryName(PowerShellKit.SystemExe)), "small",
            "Открыть папку установленного PowerShell 7.");
        var sysCheck = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small", "Сверить версию с каналом PowerShell LTS.");
        var sysDown = MakeBusy("СКАЧАТЬ MSI", () => DownloadAsync(false), "small",
            "Скачать MSI PowerShell LTS и сверить SHA-256 с опубликованной суммой.");
        var sysFolderDl = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small",
            "Открыть папку Download: установщики и архивы, которые скачала программа.");

        SystemPanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Row("Установлено:", _sysInstalled.Dot, _sysInstalled.Text, _sysStart, sysFolder),
            Row("Последняя:", _sysLatest.Dot, _sysLatest.Text, sysCheck),
            Row("Загрузки:", null, _sysFile, sysDown, sysFolderDl)),
            "Системная установка использует MSI из канала LTS. У актуального выпуска через Store и портативного ZIP свой канал.",
            Links(("РЕЛИЗЫ", "https://github.com/PowerShell/PowerShell/releases", "Релизы PowerShell на GitHub.", "brand:github"))));

        var chips = new WrapPanel();
        foreach (var o in PowerShellKit.Options)
        {
            // The getter returns false until a snapshot exists, because Wanted needs the recorded
            // values. The setter writes key "pwsh.<Id>" and passes the option's default, computed
            // from the recorded values or from an empty dictionary before the first snapshot.
            var chip = OptionChip(o.Label, o.Tip,
                () => _snap is not null && PowerShellKit.Wanted(s, o, _snap.Recorded),
                v => s.SetOption("pwsh." + o.Id, v, PowerShellKit.DefaultOf(o, _snap?.Recorded ?? new())));
            _chips[o.Id] = chip;
            if (o.Id != "path") chips.Children.Add(chip);
        }
        SystemPanel.Children.Add(Right(Ui.Card("POWERSHELL И PATH",
            Ui.VStack(8, Row("pwsh в PATH:", null, _inPath), _chips["path"]),
            "Фактический результат поиска pwsh.exe по PATH новой консоли. Отметка применяется при установке или переустановке MSI.")));

        _install = MakeBusy("УСТАНОВИТЬ", () => Actions.InstallAsync(Id, false), "run",
            "Ставит PowerShell 7 из самого свежего MSI в Download (нет его — сначала скачивает) с отмеченными опциями. Та же версия уже стоит — доустанавливает опции к ней (REINSTALL=ALL). Всё уже так — ничего не делает.\nmsiexec работает с правами администратора: Windows спросит их.");
        _reinstall = MakeBusy("ПЕРЕУСТАНОВИТЬ", () => Actions.InstallAsync(Id, true), "warn",
            "То же, но и тогда, когда версия и опции уже такие: пакет ставится заново поверх.");
        SystemPanel.Children.Add(Right(Ui.Card("ОПЦИИ УСТАНОВКИ",
            Ui.VStack(8, chips, _optionsNote, Ui.Wrap(_install, _reinstall)),
            "Опции — публичные свойства MSI; их имена прочитаны из самого пакета, а не выдуманы. Выбор переживает обновления: пакет хранит его в PREVIOUS_* и подставляет при следующей установке — кто бы её ни делал, Microsoft Update или WinGet. Что включено сейчас, программа читает там, куда пишет сам установщик: HKLM\\SOFTWARE\\Microsoft\\PowerShellCore\\InstallerProperties.")));

        // ── Портативный ─────────────────────────────────────────────────────────────────────
        PortablePanel.Children.Add(Right(FolderCard("pwsh.portable",
            () => PowerShellKit.PortableDir(s), Paths.PortableDefault("PowerShell"),
            "Папка портативного PowerShell. Подходит пустая папка или папка, где он уже развёрнут. Пусто — Portable\\PowerShell рядом с программой.")));

        _porStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть портативный PowerShell в отдельном окне консоли.");
        // Makes the same call as the system panel's check button; the latest version of both
        // builds comes from that one check.
        var porCheck = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small", "Спросить GitHub, какая версия последняя. Ответ хранится шесть часов.");
        var porDown = MakeBusy("СКАЧАТЬ ZIP", () => DownloadAsync(true), "small",
            "Скачать zip последней версии в папку Download, со сверкой суммы SHA-256 из релиза.");
        var porFolderDl = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download.");
        // Makes the same InstallAsync(Id, false) call as _install. Only the panel and the label
        // set in Show differ here.
        _deploy = MakeBusy("РАЗВЕРНУТЬ", () => Actions.InstallAsync(Id, false), "run",
            "Распаковывает самый свежий zip из Download (нет его — сначала скачивает) в папку выше. Прежняя сборка в этой папке заменяется целиком; запущенную заменить нельзя.");
        _remove = MakeBusy("В КОРЗИНУ", () => RemoveFolderAsync(PowerShellKit.PortableDir(s), "pwsh.exe", ["pwsh"]), "danger",
            "Переместить папку портативного PowerShell в Корзину.");

        PortablePanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Row("Развёрнуто:", _porInstalled.Dot, _porInstalled.Text, _porStart),
            Row("Последняя:", _porLatest.Dot, _porLatest.Text, porCheck),
            Row("Загрузки:", null, _porFile, porDown, porFolderDl)),
            "Портативный PowerShell 7 в папке выше: что там лежит, какая версия последняя и какой zip в Download.",
            Links(("РЕЛИЗЫ", "https://github.com/PowerShell/PowerShell/releases", "Релизы PowerShell на GitHub.", "brand:github"))));

        PortablePanel.Children.Add(DeployCard(
            Ui.Note("Портативной сборке не нужны ни установка, ни права администратора. Профиль и модули пользователя она берёт из «Документов», как и установленная; в PATH её нет — запуск полным путём или кнопкой ЗАПУСТИТЬ."),
            Ui.Wrap(_deploy, _remove)));

        // ── Общее для обеих сборок: профиль пользователя ────────────────────────────────────
        // Две установки читают ОДИН профиль, поэтому и набор профиля один.
        _profileApply = MakeBusy("ПЕРЕНЕСТИ ПРОФИЛЬ", () => Session.Quick(T("PowerShell: профиль Briterel"), PowerShellKit.ApplyProfile), "run",
            "Кладёт профиль Briterel (Presets\\PowerShell) в Documents\\PowerShell\\Microsoft.PowerShell_profile.ps1. Прежний профиль откладывается рядом с датой в имени. Действует в новых окнах PowerShell 7 — и установленного, и портативного.");
        _profileCapture = MakeBusy("ВЗЯТЬ С МАШИНЫ", () => Session.Quick(T("PowerShell: беру профиль с машины"), PowerShellKit.CaptureProfile), "small",
            "Профиль PowerShell 7 этой машины становится набором. Прежний набор откладывается рядом с датой в имени.");
        var profileFile = Ui.Btn("ОТКРЫТЬ ФАЙЛ", () => { if (File.Exists(PowerShellKit.PresetProfile)) Exec.OpenText(PowerShellKit.PresetProfile); }, "small",
            "Открыть профиль набора в Блокноте.");
        var profileHere = Ui.Btn("ОТКРЫТЬ ПРОФИЛЬ", () =>
        {
            if (File.Exists(PowerShellKit.ProfilePath)) Exec.OpenText(PowerShellKit.ProfilePath);
            else Session.Notify(T("Профиля на этой машине нет"), Level.Note);
        }, "small", "Открыть профиль этой машины в Блокноте.");
        var profileOption = SettingsBox("Настройки автора: профиль Briterel",
            "При установке и развёртывании класть профиль Briterel (Presets\\PowerShell) в Documents\\PowerShell; прежний откладывается рядом с датой в имени. Снять — PowerShell 7 ставится чистым, профиль на машине не трогается.",
            () => s.Option("pwsh.profile", true), v => s.SetOption("pwsh.profile", v, true));
        SharedPanel.Children.Add(Right(Ui.Card("ПРОФИЛЬ POWERSHELL", Ui.VStack(8,
            Row("Профиль:", _profile.Dot, _profile.Text),
            profileOption,
            Ui.Wrap(_profileApply, _profileCapture, profileFile, profileHere)),
            "Профиль PowerShell 7 — скрипт, который выполняется в начале каждого окна: кодировка UTF-8, подсказки PSReadLine из истории списком, поиск по истории стрелками. Общий для установленного и портативного PowerShell.")));
    }

    static string Id => "pwsh";

    static void Open(string? folder)
    { if (Directory.Exists(folder)) Exec.Open(folder); else Session.Notify(F("Папки нет: {0}", folder!), Level.Note); }

    /// <summary>
    /// Downloads only when the requested build matches the view's Portable flag, since
    /// Actions.DownloadAsync receives only the kit Id. A click in the other panel does nothing.
    /// </summary>
    async Task DownloadAsync(bool portable) { if (Portable == portable) await Actions.DownloadAsync(Id); }

    /// <summary>
    /// Returns the snapshot as an object; Show casts it back, so any other object type would throw
    /// there.
    /// </summary>
    protected override object Read() => Snap();

    /// <summary>
    /// Gathers everything Show needs without touching controls. State is called once per build,
    /// each time on a clone whose mode is forced to that build.
    /// </summary>
    static Snapshot Snap()
    {
        var s = Session.Settings;
        s.Mode(Id);
        var system = PowerShellKit.State(Clone(s, "system"));
        var portable = PowerShellKit.State(Clone(s, "portable"));   // проба — на КОПИИ, не на той, что на экране
        var profilePath = PowerShellKit.ProfilePath;
        var preset = File.Exists(PowerShellKit.PresetProfile);
        // True only when the preset exists, the machine profile exists, and their full texts are
        // equal as strings. A missing file on either side gives false.
        var same = preset && File.Exists(profilePath) &&
                   File.ReadAllText(profilePath) == File.ReadAllText(PowerShellKit.PresetProfile);
        // An existing profile is described by its path, its formatted size and its last write
        // time. A missing one is shown as "нет:" followed by the path it would have.
        string profile = File.Exists(profilePath)
            ? F("{0} · {1}, изменён {2:dd.MM.yyyy HH:mm}", profilePath, Kit.Size(new FileInfo(profilePath).Length), File.GetLastWriteTime(profilePath))
            : F("нет: {0}", profilePath);
        return new Snapshot(system, portable, PowerShellKit.Enabled(), PowerShellKit.Recorded(), profile, same, preset, Exec.Which("pwsh.exe"));
    }

    /// <summary>Поверхностная копия Settings: словарь «сборка → режим» и его копия независимы, так что
    /// режим, заданный копии, не дотянется до настоящих настроек.</summary>
    internal static Settings Clone(Settings s, string mode)
    {
        // Only Modes is rebuilt as a new set of entries; the other properties are assigned as they
        // stand, so any reference-type value among them is the same object in both Settings.
        var copy = new Settings
        {
            Folders = s.Folders, Options = s.Options, VsCodeKind = s.VsCodeKind, PythonLine = s.PythonLine,
            PythonPrimary = s.PythonPrimary, ExtensionsOn = s.ExtensionsOn, ExtensionsOff = s.ExtensionsOff,
        };
        // All modes are copied first, so kits not listed on the next line keep their real mode in
        // the clone.
        foreach (var (kit, kitMode) in s.Modes) copy.Modes[kit] = kitMode;
        // Forces the same mode onto the pwsh, terminal, python, vscode and git entries of the
        // copy. For example, Clone(s, "portable") sets all five to "portable", and s.Modes is left
        // as it was.
        copy.Modes["pwsh"] = copy.Modes["terminal"] = copy.Modes["python"] = copy.Modes["vscode"] = copy.Modes["git"] = mode;
        return copy;
    }

    protected override void Show(object snapshot)
    {
        var s = (Snapshot)snapshot;
        // Stored before the chips are updated, so their getters and setters use the same recorded
        // values that this pass displays.
        _snap = s;
        var settings = Session.Settings;

        SetLight(_sysInstalled, VersionInk(s.System), InstalledText(s.System, "не установлен"));
        // An empty Latest means no latest version is known yet, so the dot gets the "CrumbInk"
        // colour instead of "SeaInk".
        SetLight(_sysLatest, s.System.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(s.System, "LTS, MSI"));
        _inPath.Text = s.InPath ?? T("нет");
        _sysFile.Text = DownloadedText(s.System);

        SetLight(_porInstalled, VersionInk(s.Portable), InstalledText(s.Portable, "не развёрнут"));
        SetLight(_porLatest, s.Portable.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(s.Portable, "GitHub"));
        _porFile.Text = DownloadedText(s.Portable);

        var pending = new List<string>();
        foreach (var o in PowerShellKit.Options)
        {
            bool want = PowerShellKit.Wanted(settings, o, s.Recorded);
            // An option missing from Enabled counts as off.
            bool have = s.Enabled.TryGetValue(o.Id, out var on) && on;
            _chips[o.Id].IsChecked = want;
            ToolTip.SetTip(_chips[o.Id], T(o.Tip) + "\n\n" +
                (s.System.Installed ? F("Сейчас: {0}.", have ? T("включено") : T("выключено")) : T("PowerShell 7 ещё не установлен.")));
            // Lists only differences on an installed system. For example, an option that is wanted
            // but currently off adds "Label +", and one that is on but unwanted adds "Label −".
            if (s.System.Installed && want != have) pending.Add(T(o.Label) + (want ? " +" : " −"));
        }
        // enabled counts the true entries in Enabled, and total is the number of known options.
        // With 3 on out of 5 and nothing pending, the note reads "Сейчас включено 3 из 5 — так,
        // как отмечено."
        int enabled = s.Enabled.Count(x => x.Value), total = PowerShellKit.Options.Length;
        _optionsNote.Text = !s.System.Installed ? T("Опции применятся при установке.")
            : pending.Count == 0 ? F("Сейчас включено {0} из {1} — так, как отмечено.", enabled, total)
            : F("Сейчас включено {0} из {1}. УСТАНОВИТЬ изменит: {2}", enabled, total, string.Join(", ", pending));

        foreach (var b in _busyButtons) b.IsEnabled = Free;
        foreach (var chip in _chips.Values) chip.IsEnabled = Free;
        // The start buttons are not in _busyButtons; they depend only on whether their build is
        // present, not on Free.
        _sysStart.IsEnabled = s.System.Installed;
        _porStart.IsEnabled = s.Portable.Installed;
        // The trash button also needs the portable folder to exist, so it stays disabled when
        // there is nothing to remove.
        _remove.IsEnabled = Free && Directory.Exists(PowerShellKit.PortableDir(settings));
        // Newer is nullable, and only true turns the label into ОБНОВИТЬ. Both false and null keep
        // УСТАНОВИТЬ.
        Ui.SetLabel(_install, T(!s.System.Installed ? "УСТАНОВИТЬ" : s.System.Newer == true ? "ОБНОВИТЬ" : "УСТАНОВИТЬ"));
        // An installed portable build that is not newer gets РАЗВЕРНУТЬ ЗАНОВО, because deploying
        // replaces the folder contents.
        Ui.SetLabel(_deploy, T(!s.Portable.Installed ? "РАЗВЕРНУТЬ" : s.Portable.Newer == true ? "ОБНОВИТЬ" : "РАЗВЕРНУТЬ ЗАНОВО"));

        // The dot turns "Run" only when the machine profile matches the preset text exactly.
        Ui.SetDot(_profile.Dot, s.ProfileSame ? "Run" : "CrumbInk");
        _profile.Text.Text = s.Profile + (s.ProfileSame ? T(" · как в наборе") : "");
        // Applying needs the preset file and capturing needs a machine profile, so each button is
        // disabled when its source file is missing.
        _profileApply.IsEnabled = Free && s.PresetThere;
        _profileCapture.IsEnabled = Free && File.Exists(PowerShellKit.ProfilePath);
    }

    /// <summary>
    /// Creates the button and registers it in _busyButtons, so Show disables it while Free is
    /// false. Buttons made with Ui.Btn directly stay clickable.
    /// </summary>
    Button MakeBusy(string text, Action click, string classes, string tip)
    {
        var button = Ui.Btn(text, click, classes, tip);
        _busyButtons.Add(button);
        return button;
    }

    internal static void SetLight((Ellipse Dot, TextBlock Text) light, string ink, string text)
    {
        Ui.SetDot(light.Dot, ink);
        light.Text.Text = text;
    }
}
