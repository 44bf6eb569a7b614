/*
 * Builds and refreshes the Python page of a kit view, with one panel for the python.org installer
 * and one for the portable archive. The constructor lays out cards of status lights, buttons and
 * option chips, and wires the buttons to Actions, Versions, Session and PythonKit calls. Every
 * button and chip that must wait for a running action goes into a list. Read gathers machine state
 * into a Snapshot record, and Show casts that object back and repaints lights, texts, the list of
 * found Pythons, button labels and enabled states from it. FolderField keeps a folder setting and
 * its text box in step through Enter, leaving the box, a folder picker, a reset button and
 * Session.Refresh.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using SeldeVia.Core;
using SeldeVia.Kits;
using static SeldeVia.Core.Lang;

namespace SeldeVia.Views;

/// <summary>
/// Python 3.12 with python.org — two ways, like the others: the system
/// installer and the portable kit (python.org's full archive).
///
/// The system installer is what this page was made for: it exists so the
/// things the installer leaves wrong are found, not assumed right. Where
/// Python goes is a setting ("Куда ставить", default C:\Python312), not
/// off the installer dialog. pip working
/// everywhere is the point of the whole thing; pip is upgraded right
/// after the install.
/// </summary>
public sealed class PythonView : KitView
{
    /// <summary>
    /// The start buttons are not made through BusyButton, so Show enables them from the installed
    /// state alone, whatever Free is.
    /// </summary>
    private readonly Button _sysStart, _porStart;
    /// <summary>
    /// All six are made through BusyButton and so sit in _busyButtons. Show first enables them by
    /// Free, then narrows _pipAll, _pipPortable and _remove with extra conditions.
    /// </summary>
    private readonly Button _install, _reinstall, _pipAll, _deploy, _pipPortable, _remove;
    /// <summary>
    /// Each light pairs a dot with its text, and SetLight changes both together.
    /// </summary>
    private readonly (Ellipse, TextBlock) _sysInstalled = Light();
    private readonly (Ellipse, TextBlock) _sysLatest = Light();
    private readonly (Ellipse, TextBlock) _porInstalled = Light();
    private readonly (Ellipse, TextBlock) _porLatest = Light();
    private readonly TextBlock _sysFile = Ui.Text("");
    private readonly TextBlock _porFile = Ui.Text("");
    private readonly TextBlock _launcher = Ui.Text("");
    private readonly TextBlock _inPath = Ui.Text("");
    private readonly TextBlock _stubs = Ui.Text("");
    private readonly Ellipse _inPathDot = Ui.Dot("CrumbInk", 9);
    /// <summary>
    /// Cleared and refilled on every Show, with one row per Python in the snapshot.
    /// </summary>
    private readonly StackPanel _pythons = new() { Spacing = 4 };
    /// <summary>
    /// Only BusyButton adds to this list, so every button made that way is enabled or disabled
    /// together in Show.
    /// </summary>
    private readonly List<Button> _busyButtons = [];
    /// <summary>
    /// Holds the installer option chips and the portable doc and pip chips, which are toggled along
    /// with the busy buttons.
    /// </summary>
    private readonly List<ToggleButton> _chips = [];

    public PythonView()
        : base("python",
               "установщик python.org для всех",
               "Python 3.12 с python.org для всех пользователей — в свою папку (C:\\Python312: pip работает без запроса прав), с путём в начале системного PATH, лаунчером py и без лишнего. Нужны права администратора: Windows спросит их при установке.",
               "полный zip python.org в папку",
               "Портативный Python 3.12: полный архив python.org (тот, что берёт установщик Python Install Manager) распаковывается в папку — весь Python с pip, ничего не ставится и не пишется в реестр.")
    {
        // The chip getters and setters and the folder lambdas call PythonKit through this settings
        // object when they run, so they see the values current at click time.
        var s = Session.Settings;
        var links = Links(("PYTHON.ORG", "https://www.python.org/downloads/windows/", "Python для Windows на python.org.", "external-link"));

        // --- System — what is on this machine and an installer in Download
        _sysStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть установленный Python 3.12 в отдельном окне консоли.");
        var check = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small",
            "Спросить python.org, какая версия 3.12 последняя с установщиком для Windows. Новее 3.12.10 python.org выпускает 3.12 только исходниками — установщика у них нет.");
        // The guard lets this button act only when Portable is false. The ZIP button below carries
        // the reverse check, though both call the same DownloadAsync.
        var fetch = BusyButton("СКАЧАТЬ УСТАНОВЩИК", () => { if (!Portable) Actions.DownloadAsync(Id); }, "small",
            "Скачать установщик (python-3.12.N-amd64.exe) последней версии в папку Download.");
        var folder = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download.");
        // Runs under Session.RunAsync with a title and passes only the cancellation token on to
        // PythonKit. Show keeps it disabled when no py launcher was found.
        _pipAll = BusyButton("ОБНОВИТЬ PIP У ВСЕХ", () => Session.RunAsync(T("pip: обновление у всех Python"), async (_, _, cancel) =>
                await PythonKit.UpgradeAllPipAsync(cancel)), "small",
            "Обновить pip у всех Python, которые знает лаунчер py, а не только у того, что первым в PATH: когда рядом встанет 3.13, обновятся оба. Где писать нельзя без прав, Windows спросит их. Встроенные рантаймы внутри проектов Briterel сюда не входят: в них pip нет и быть не должно.");

        SystemPanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Row("Python 3.12:", _sysInstalled.Item1, _sysInstalled.Item2, _sysStart),
            Row("Последняя:", _sysLatest.Item1, _sysLatest.Item2, check),
            Row("Загрузки:", null, _sysFile, fetch, folder)),
            "Python 3.12 на машине, последняя версия 3.12 с установщиком на python.org и установщик в Download.", links));

        // --- Python — what is actually there: py can see more than one
        SystemPanel.Children.Add(Ui.Card("В СИСТЕМЕ", Ui.VStack(8,
            _pythons,
            Row("Лаунчер py:", null, _launcher),
            Row("python в PATH:", _inPathDot, _inPath),
            Row("Заглушки Магазина:", null, _stubs),
            Ui.Wrap(_pipAll)),
            "То, что обычно и ломается: все Python, что знает реестр (и те, что не в PATH), лаунчер py, какой python отвечает в новой консоли и не перехватывает ли его заглушка из Магазина."));

        // --- Install — the settings of the installer invocation
        var dir = FolderField("python.target", () => PythonKit.TargetDir(s),
            "C:\\Python312", "Куда ставить Python. По умолчанию C:\\Python312, а не Program Files: в Program Files каждый pip install упирается в запрос прав, в своей папке — нет.");
        var options = new WrapPanel();
        // Makes one chip per entry in PythonKit.Options. Each stores its value under "python."
        // plus the option Id, with that option's OnByDefault passed to SetOption as the default.
        foreach (var option in PythonKit.Options)
        {
            var chip = OptionChip(option.Label, option.Tip,
                () => PythonKit.Wanted(s, option.Id), v => s.SetOption("python." + option.Id, v, option.OnByDefault));
            _chips.Add(chip);
            options.Children.Add(chip);
        }

        // Install and reinstall differ only in the boolean passed to InstallAsync. Show relabels
        // this button ОБНОВИТЬ when a newer version is known.
        _install = BusyButton("УСТАНОВИТЬ", () => Actions.InstallAsync(Id, false), "run",
            "Ставит Python 3.12 из самого свежего установщика в Download (нет его — сначала скачивает) с отмеченными ключами, затем убирает заглушки Магазина, проверяет, какой python отвечает, и обновляет pip. Python 3.12 уже стоит — установщик не запускается, остальное делается. Windows спросит права администратора.");
        _reinstall = BusyButton("ПЕРЕУСТАНОВИТЬ", () => Actions.InstallAsync(Id, true), "warn",
            "То же, но установщик запускается и тогда, когда Python 3.12 уже стоит.");

        SystemPanel.Children.Add(Ui.Card("УСТАНОВКА", Ui.VStack(8,
            dir, options, Ui.Wrap(_install, _reinstall)),
            "Ключи установщика python.org. Версия не прошита: берётся самый свежий python-3.12.N-amd64.exe из Download."));

        // --- Portable — python.org's own full archive, unpacked
        PortablePanel.Children.Add(FolderCard("python.portable", () => PythonKit.PortableDir(s), Paths.PortableDefault("Python"),
            "Папка портативного Python. Подходит пустая папка или папка, где он уже развёрнут. Пусто — Portable\\Python рядом с программой."));

        _porStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть портативный Python в отдельном окне консоли.");
        var porCheck = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small", "Спросить python.org, какая версия 3.12 последняя с архивом для Windows.");
        var porFetch = BusyButton("СКАЧАТЬ ZIP", () => { if (Portable) Actions.DownloadAsync(Id); }, "small",
            "Скачать полный архив python-3.12.N-amd64.zip последней версии в папку Download.");
        var porFolder = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download.");

        // These chips read through the same PythonKit.Wanted as the installer options, keyed "doc"
        // and "pip", with false and true passed to SetOption as their defaults.
        var doc = OptionChip("ДОКУМЕНТАЦИЯ", "Распаковывать и папку Doc (документация Python на диске). По умолчанию нет — есть docs.python.org.",
            () => PythonKit.Wanted(s, "doc"), v => s.SetOption("python.doc", v, false));
        var pip = OptionChip("ОБНОВИТЬ PIP", "После распаковки обновить pip до свежего.",
            () => PythonKit.Wanted(s, "pip"), v => s.SetOption("python.pip", v, true));
        _chips.Add(doc);
        _chips.Add(pip);

        // Makes the same InstallAsync call as _install. Show sets its label to РАЗВЕРНУТЬ,
        // ОБНОВИТЬ or РАЗВЕРНУТЬ ЗАНОВО.
        _deploy = BusyButton("РАЗВЕРНУТЬ", () => Actions.InstallAsync(Id, false), "run",
            "Распаковывает самый свежий архив из Download (нет его — сначала скачивает) в папку выше. При обновлении ваши пакеты (Lib\\site-packages и Scripts) переходят в новую сборку: 3.12.N совместимы между собой.");
        // The python.exe path is built from the portable folder setting on each click, so a
        // changed folder takes effect without rebuilding the view.
        _pipPortable = BusyButton("ОБНОВИТЬ PIP", () => Session.RunAsync(T("pip: портативный Python"), async (_, _, cancel) =>
                await PythonKit.UpgradePipAsync(Path.Combine(PythonKit.PortableDir(s), "python.exe"), cancel)), "small",
            "Обновить pip портативного Python.");
        // The folder is resolved at click time. Show enables this button only while that folder
        // exists.
        _remove = BusyButton("В КОРЗИНУ", () => RemoveFolderAsync(PythonKit.PortableDir(s), "python.exe", "python", "pythonw"), "danger",
            "Переместить папку портативного Python в Корзину вместе с установленными в него пакетами.");

        PortablePanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Row("Развёрнуто:", _porInstalled.Item1, _porInstalled.Item2, _porStart, _pipPortable),
            Row("Последняя:", _porLatest.Item1, _porLatest.Item2, porCheck),
            Row("Загрузки:", null, _porFile, porFetch, porFolder),
            Ui.Wrap(doc, pip),
            Ui.Note("Портативный Python не пишет в реестр: лаунчер py его не видит, запуск — полным путём к python.exe. Окружение под задачу: python -m venv .venv."),
            Ui.Wrap(_deploy, _remove)),
            "Портативный Python 3.12 в папке выше, последняя версия с архивом на python.org и архив в Download.",
            Links(("PYTHON.ORG", "https://www.python.org/downloads/windows/", "Python для Windows на python.org.", "external-link"))));
    }


    /// <summary>
    /// One id string shared by every Actions call on this page.
    /// </summary>
    private static string Id => "python";

    /// <summary>A folder setting edited in place — Enter or leaving
    /// the box confirms. Empty or the default reverts to the default;
    /// otherwise what was typed is kept.</summary>
    private Grid FolderField(string key, Func<string> current, string fallback, string tip)
    {
        var field = Ui.Field();
        field.Text = current();
        Ui.Tip(field, tip);
        field.KeyDown += (_, e) =>
        {
            // Enter is the only key that commits; any other key just edits the text.
            if (e.Key == Avalonia.Input.Key.Enter) Commit();
        };
        // Pressing Enter and then leaving the box commits twice. The second call finds nothing
        // changed and returns early.
        field.LostFocus += (_, _) => Commit();
        void Commit()
        {
            // Null text counts as empty, and surrounding spaces are dropped before any comparison.
            var text = field.Text?.Trim() ?? "";
            // Empty text, or the fallback in any letter case, becomes null, which stores "use the
            // default" rather than a literal path. For example, " c:\python312 " trims to
            // "c:\python312", matches the fallback ignoring case, and gives null.
            var value = text.Length == 0 || string.Equals(text, fallback, StringComparison.OrdinalIgnoreCase) ? null : text;
            // Skips the write when the effective value, with null read as the fallback, already
            // equals current(). This == comparison is case-sensitive.
            if ((value ?? fallback) == current()) return;
            Session.Settings.SetFolder(key, value);
            // Reloads the box from the setting so it shows the value as stored; after an empty
            // entry it shows the default path.
            field.Text = current();
        }
        // A picked folder goes through the same Commit as typed text.
        var browse = Ui.Btn("ВЫБРАТЬ…", () => Browse(), "small", "Выбрать другую папку для установки.");
        var reset = Ui.Btn("ПО УМОЛЧАНИЮ", () =>
        {
            // Null clears the override, the same result Commit gives for empty text.
            Session.Settings.SetFolder(key, null);
            field.Text = current();
        }, "small", F("Вернуть папку по умолчанию: {0}", fallback));
        // A refresh leaves a focused box alone, so it does not overwrite text still being typed.
        Session.Refresh += () => { if (!field.IsFocused) field.Text = current(); };
        return FolderRow(field, browse, reset);

        async Task Browse()
        {
            // Without an owner window no picker opens and nothing changes.
            if (Session.Owner is not { } owner) return;
            var folder = await Dialogs.PickFolder(owner, T("Папка установки Python"));
            // A cancelled picker returns null and leaves both the box and the setting as they
            // were.
            if (folder == null) return;
            field.Text = folder;
            Commit();
        }
    }

    protected override object Read()
    {
        var s = Session.Settings;
        // Gives the python path that answers through PATH, or null, and whether that path is a
        // Store stub.
        var (inPath, stub) = PythonKit.PythonInPath();
        // Each mode's state comes from the settings passed through PowerShellView.Clone with
        // "system" or "portable".
        return new Snapshot(PythonKit.State(PowerShellView.Clone(s, "system")),
            PythonKit.State(PowerShellView.Clone(s, "portable")),
            PythonKit.Pythons(), PythonKit.Launcher(), inPath, stub, PythonKit.StoreStubs());
    }

    protected override void Show(object snapshot)
    {
        // The cast only succeeds for the Snapshot that Read returns.
        var snap = (Snapshot)snapshot;
        var s = Session.Settings;

        SetLight(_sysInstalled, VersionInk(snap.System), InstalledText(snap.System, "не установлен"));
        // An empty Latest string gets the neutral CrumbInk dot; any known version gets SeaInk.
        SetLight(_sysLatest, snap.System.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(snap.System, "python.org"));
        _sysFile.Text = DownloadedText(snap.System);

        _pythons.Children.Clear();
        // With no Pythons found, a note replaces the empty list.
        if (snap.Pythons.Count == 0) _pythons.Children.Add(Ui.Note("Установленного Python нет."));
        foreach (var it in snap.Pythons)
            _pythons.Children.Add(Row($"Python {it.Version}:", Ui.Dot(it.Version == "3.12" ? "Run" : "CrumbInk", 9),
                Ui.Text(F("{0} — {1}", T(it.Scope), it.Path))));
        Walk(_pythons);

        _launcher.Text = snap.Launcher ?? T("нет");
        // Three cases: null shows "нет", a stub shows the path with the Store note, and anything
        // else shows the plain path. The dot on the next line follows the same three cases.
        _inPath.Text = snap.InPath == null ? T("нет")
            : snap.Stub ? snap.InPath + T(" — это заглушка Магазина") : snap.InPath;
        Ui.SetDot(_inPathDot, snap.InPath == null ? "CrumbInk" : snap.Stub ? "UpdateInk" : "Run");
        // Only file names are listed, not full stub paths.
        _stubs.Text = snap.Stubs.Count == 0 ? T("нет") : string.Join(", ", snap.Stubs.Select(Path.GetFileName));

        SetLight(_porInstalled, VersionInk(snap.Portable), InstalledText(snap.Portable, "не развёрнут"));
        SetLight(_porLatest, snap.Portable.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(snap.Portable, "python.org"));
        _porFile.Text = DownloadedText(snap.Portable);

        // The blanket Free pass must come first. The lines below override it for buttons that also
        // need a launcher, a deployed portable Python or an existing folder, so moving it later
        // would drop those conditions.
        foreach (var b in _busyButtons) b.IsEnabled = Free;
        foreach (var c in _chips) c.IsEnabled = Free;
        _sysStart.IsEnabled = snap.System.Installed;
        _pipAll.IsEnabled = Free && snap.Launcher != null;
        _porStart.IsEnabled = snap.Portable.Installed;
        _pipPortable.IsEnabled = Free && snap.Portable.Installed;
        // The folder is checked now, not taken from the snapshot, so this follows the folder
        // setting as it is at this moment.
        _remove.IsEnabled = Free && Directory.Exists(PythonKit.PortableDir(s));

        // Newer is compared with true, so null and false both keep УСТАНОВИТЬ. The label becomes
        // ОБНОВИТЬ only over an existing install.
        Ui.SetLabel(_install, T(!snap.System.Installed ? "УСТАНОВИТЬ" : snap.System.Newer == true ? "ОБНОВИТЬ" : "УСТАНОВИТЬ"));
        // A deployed portable Python that is not older than the latest offers РАЗВЕРНУТЬ ЗАНОВО,
        // not a plain deploy.
        Ui.SetLabel(_deploy, T(!snap.Portable.Installed ? "РАЗВЕРНУТЬ" : snap.Portable.Newer == true ? "ОБНОВИТЬ" : "РАЗВЕРНУТЬ ЗАНОВО"));
    }

    /// <summary>A button disabled while a kit action runs, together with the kit's controls.</summary>
    private Button BusyButton(string text, Action click, string classes, string tip)
    {
        var b = Ui.Btn(text, click, classes, tip);
        // Registering here is what lets Show switch this button with Free.
        _busyButtons.Add(b);
        return b;
    }

    internal static void SetLight((Ellipse, TextBlock) light, string ink, string text)
    {
        // Sets the dot colour and the text together, so a light never shows one without the other.
        Ui.SetDot(light.Item1, ink);
        light.Item2.Text = text;
    }

    /// <summary>Everything <see cref="Show"/> displays.</summary>
    private sealed record Snapshot(KitState System, KitState Portable, List<PythonKit.Installed> Pythons,
        string? Launcher, string? InPath, bool Stub, List<string> Stubs);
}
