/*
 * Installs, deploys and inspects Python for Windows per release line. The line comes from
 * Settings, falling back to the last entry of Lines, and it drives every settings key, default
 * folder, file-name pattern and cached version. Installed copies are found through the PythonCore
 * registry keys, with all-users entries listed before per-user ones. The newest patch release is
 * found from the python.org download listing and fetched through Kit, and its version is stored in
 * Versions so State and InstallAsync can compare against it. InstallAsync decides whether to
 * install by checking the cached version before any download and the installer file's own version
 * after it, then runs the installer elevated. A successful or skipped install ends in
 * AfterInstallAsync, which depending on options removes zero-size stubs, places python3.exe, sets
 * the launcher default, logs what py and PATH resolve to and upgrades pip; DeployAsync instead
 * unpacks the zip into a portable folder.
 */
using System.Text.RegularExpressions;
using SeldeVia.Core;
using Microsoft.Win32;

namespace SeldeVia.Kits;

public static class PythonKit
{
    /// <summary>параметр установщика: галочка в настройках, подсказка и значение по умолчанию.</summary>
    public sealed record Option(string Id, string Label, string Tip, bool OnByDefault);

    /// <summary>один установленный Python на компьютере.</summary>
    public sealed record Installed(string Version, string Path, string Scope);

    /// <summary>
    /// Used as the settings prefix for options ("python.path") and as the mode key in State;
    /// DeployAsync also passes it to Exec.RunningFrom beside "pythonw".
    /// </summary>
    public const string Id = "python";
    /// <summary>
    /// Order matters: Lines[0] gets the unsuffixed settings keys and the plain "Python" portable
    /// folder, and Lines[^1] is the fallback for an unknown saved line in Line and PrimaryLine.
    /// </summary>
    public static readonly string[] Lines = ["3.12", "3.13", "3.14"];
    /// <summary>
    /// Serves both as the directory listing that LatestAsync parses and as the base of every
    /// download URL built by Url.
    /// </summary>
    private const string Ftp = "https://www.python.org/ftp/python/";

    /// <summary>параметры установщика, которые показываются в настройках.</summary>
    public static readonly Option[] Options =
    [
        new("path", "ДОБАВЛЯТЬ ОСНОВНОЙ PYTHON В PATH",
            "При установке основной версии её папки Python и Scripts добавляются в системный PATH. Установка других версий не меняет приоритет.", true),
        new("launcher", "ЛАУНЧЕР PY",
            "Include_launcher=1, InstallLauncherAllUsers=1: py.exe в C:\\Windows — вход, не зависящий от PATH: py -3.12, py -3.14 работают всегда и не путаются, когда рядом стоят несколько версий.", true),
        new("tcltk", "TCL/TK",
            "Include_tcltk=1: tkinter и IDLE. Без них не работают программы с окнами на tkinter.", true),
        new("associate", "АССОЦИАЦИИ .PY",
            "AssociateFiles=1: файлы .py открываются Python. По умолчанию выключено — .py остаются за тем, чем открывали раньше (редактором).", false),
        new("shortcuts", "ЯРЛЫКИ В «ПУСКЕ»",
            "Shortcuts=1: ярлыки Python, IDLE и документации в меню «Пуск». По умолчанию выключено.", false),
        new("doc", "ДОКУМЕНТАЦИЯ",
            "Include_doc=1: документация Python на диске. Не нужна на рабочей машине — есть docs.python.org; экономит место.", false),
        new("test", "ТЕСТЫ",
            "Include_test=1: набор тестов стандартной библиотеки (десятки мегабайт). Нужен только тем, кто собирает сам Python.", false),
        new("stubs", "УБРАТЬ ЗАГЛУШКИ МАГАЗИНА",
            "Заглушки Магазина — файлы python.exe и python3.exe нулевого размера в профиле: вместо Python они открывают Магазин. После установки программа их убирает и кладёт рядом с python.exe его копию python3.exe: заглушки возвращаются с каждым обновлением App Installer, но python3 тогда отвечает настоящий Python — его папка стоит в PATH раньше.", true),
        new("pip", "ОБНОВИТЬ PIP",
            "Установщик несёт тот pip, что был на момент сборки, и через полгода он устаревает. После установки pip обновляется до свежего.", true),
    ];

    /// <summary>линия выбранной кнопкой; неизвестное значение — свежая.</summary>
    public static string Line(Settings s) => Lines.Contains(s.PythonLine) ? s.PythonLine : Lines[^1];

    /// <summary>основная линия, которая попадает в PATH; неизвестное значение — свежая, как и у кнопки.</summary>
    public static string PrimaryLine(Settings s) => Lines.Contains(s.PythonPrimary) ? s.PythonPrimary : Lines[^1];

    /// <summary>PATH правится только у основной линии:
    /// поставить Python 3.12 поверх основной 3.14 не должно его переставлять.</summary>
    public static bool InstallsIntoPath(Settings s) => Line(s) == PrimaryLine(s) && Wanted(s, "path");

    /// <summary>
    /// Example: "3.13" becomes "313", used in folder names such as C:\Python313.
    /// </summary>
    private static string Digits(string line) => line.Replace(".", "");
    /// <summary>
    /// Example: Key("python.target", "3.12") gives "python.target", while "3.14" gives
    /// "python.target.3.14", so only the first line keeps the bare key.
    /// </summary>
    private static string Key(string name, string line) => line == Lines[0] ? name : $"{name}.{line}";

    public static string TargetKey(string line) => Key("python.target", line);
    public static string PortableKey(string line) => Key("python.portable", line);
    public static string VersionKey(string kind, string line) => Key($"python.{kind}", line);

    public static string TargetDefault(string line) => $@"C:\Python{Digits(line)}";
    /// <summary>портативная копия линии: у свежей линии — «Python», у остальных — «Python312» и т. п.</summary>
    public static string PortableDefault(string line) => Paths.PortableDefault(line == Lines[0] ? "Python" : $"Python{Digits(line)}");
    /// <summary>
    /// A folder saved under the line's own key wins; otherwise the C:\PythonNNN default is used.
    /// </summary>
    public static string TargetDir(Settings s) => s.Folder(TargetKey(Line(s)), TargetDefault(Line(s)));
    public static string PortableDir(Settings s) => s.Folder(PortableKey(Line(s)), PortableDefault(Line(s)));

    /// <summary>python.exe версии line: сначала установленные по реестру, затем портативная папка линии.</summary>
    public static string? ExecutableFor(Settings settings, string line) =>
        Pythons().Where(p => p.Version == line).Select(p => p.Path)
            .Append(settings.Folder(PortableKey(line), PortableDefault(line)))
            .Select(folder => Path.Combine(folder, "python.exe")).FirstOrDefault(File.Exists);

    /// <summary>имя файла линии: установщик python-3.12.8-amd64.exe или архив с тем же именем и расширением .zip.</summary>
    public static string Pattern(string kind, string line) => $@"^python-({Regex.Escape(line)}\.\d+)-amd64\.{(kind == "zip" ? "zip" : "exe")}$";
    /// <summary>
    /// Example: Url("3.12.8", "exe") gives the Ftp base followed by
    /// "3.12.8/python-3.12.8-amd64.exe".
    /// </summary>
    private static string Url(string version, string kind) => $"{Ftp}{version}/python-{version}-amd64.{kind}";

    /// <summary>параметр выбран: сохранённое значение конфигурации или «по умолчанию».</summary>
    public static bool Wanted(Settings s, string id) => s.Option($"{Id}.{id}", Options.First(o => o.Id == id).OnByDefault);

    // ---------------- состояние на компьютере ----------------

    /// <summary>все установленные Python по реестру: HKLM — для всех, HKCU — для пользователя.</summary>
    public static List<Installed> Pythons(bool machineOnly = false)
    {
        // Machine-wide entries are added before per-user ones, so callers that take FirstOrDefault
        // by version prefer an all-users install.
        var found = new List<Installed>();
        foreach (var (hive, scope) in new[] { (RegistryHive.LocalMachine, "для всех"), (RegistryHive.CurrentUser, "для пользователя") })
        {
            // LocalMachine comes first in the array, so break here skips only the CurrentUser
            // pass.
            if (machineOnly && hive != RegistryHive.LocalMachine) break;
            // The try covers one hive at a time: a failure reading HKCU still leaves the HKLM
            // results in the list.
            try
            {
                // The 64-bit registry view is read explicitly, so the same keys are seen whatever
                // the process bitness; a missing PythonCore key gives null and an empty loop.
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Python\PythonCore");
                // Subkey names are taken as the version, and callers match them with exact
                // equality to a line such as "3.12".
                foreach (var version in root?.GetSubKeyNames() ?? [])
                {
                    // Only a non-empty string default value counts; the trailing backslash is
                    // trimmed so Path.Combine and path comparisons see one form.
                    using var ip = root!.OpenSubKey($@"{version}\InstallPath");
                    if (ip?.GetValue("") is string path && path.Length > 0)
                        found.Add(new Installed(version, path.TrimEnd('\\'), scope));
                }
            }
            catch { }
        }
        return found;
    }

    /// <summary>заглушки Магазина — python*.exe нулевого размера в профиле.</summary>
    public static List<string> StoreStubs()
    {
        // The per-user WindowsApps folder is where the app execution alias stubs live.
        string apps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps");
        // Zero length is what marks a stub; a missing folder or access error throws and yields an
        // empty list.
        try { return Directory.EnumerateFiles(apps, "python*.exe").Where(f => new FileInfo(f).Length == 0).ToList(); }
        catch { return []; }
    }

    /// <summary>лаунчер py.exe: в C:\Windows, иначе — по PATH.</summary>
    public static string? Launcher()
    {
        // The copy in the Windows folder is preferred; only when it is absent is PATH searched
        // through Exec.Which.
        string sys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "py.exe");
        return File.Exists(sys) ? sys : Exec.Which("py.exe");
    }

    /// <summary>что «python3» и «python» находят в PATH процесса: путь и признак
    /// того, что это заглушка Магазина.</summary>
    public static (string? Path, bool Stub) Python3InPath()
    {
        string? path = Exec.Which("python3.exe");
        // A path is flagged as a stub purely by containing \WindowsApps\ (case-insensitive),
        // without the size check StoreStubs uses.
        return (path, path != null && path.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same lookup and stub test as Python3InPath, for python.exe; AfterInstallAsync checks both
    /// names.
    /// </summary>
    public static (string? Path, bool Stub) PythonInPath()
    {
        string? path = Exec.Which("python.exe");
        return (path, path != null && path.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>system python.exe: из реестра по выбранной линии.</summary>
    public static string SystemExe(Settings s) => Pythons().FirstOrDefault(p => p.Version == Line(s)) is { } found ? Path.Combine(found.Path, "python.exe") : "";

    public static KitState State(Settings s)
    {
        // The mode picks both the artifact kind (zip for portable, exe otherwise) and where the
        // executable is looked for.
        string mode = s.Mode(Id);
        string kind = mode == "portable" ? "zip" : "exe";
        string exe = mode == "portable" ? Path.Combine(PortableDir(s), "python.exe") : SystemExe(s);
        // An empty path (no registry entry for the line) or an unreadable file version leaves
        // version empty, which State reports as not installed with no path.
        string version = exe.Length > 0 ? Kit.FileVersion(exe) : "";
        // Only the first downloaded file matching the line's pattern is reported; its null fields
        // become empty strings.
        var downloaded = Kit.Downloaded(Pattern(kind, Line(s))).FirstOrDefault();
        return new(Id, mode, version.Length > 0, version, version.Length > 0 ? exe : "",
            Versions.Of(VersionKey(kind, Line(s))), downloaded.Path ?? "", downloaded.Version ?? "");
    }

    /// <summary>свежая версия линии: версии из списка python.org по убыванию, берём первую,
    /// чей файл есть на сервере.</summary>
    public static async Task<Latest?> LatestAsync(string kind, string line, CancellationToken cancel)
    {
        // The listing is HTML; only its href entries are used below.
        string listing = await Net.GetTextAsync(Ftp, 30, cancel);
        // Regex.Escape keeps the dots literal, so line "3.12" captures directories like "3.12.8/"
        // but not "3.120.1/"; duplicates are removed and Net.Compare orders them highest first.
        var versions = Regex.Matches(listing, $@"href=""({Regex.Escape(line)}\.\d+)/""").Select(m => m.Groups[1].Value)
            .Distinct().OrderByDescending(v => v, Comparer<string>.Create(Net.Compare)).ToList();
        // A version directory can exist without this kind of file, so each candidate is checked in
        // turn and the first with an existing file wins; none found gives null.
        foreach (string version in versions)
            if (await Net.ExistsAsync(Url(version, kind), cancel))
                return new(version, Url(version, kind), "");
        return null;
    }

    public static async Task<string> DownloadAsync(Settings s, string kind, Progress progress, CancellationToken cancel)
    {
        string line = Line(s);
        Log.Step(Lang.F("Python {0}: узнаю свежую версию с установщиком для Windows", line));
        // A null result means no usable version, and the download stops here.
        var latest = await LatestAsync(kind, line, cancel) ?? throw new InvalidOperationException(Lang.T("python.org не ответил: свежая версия Python неизвестна"));
        // Storing the version under the kind- and line-specific key lets State and InstallAsync
        // compare against it later without a network call.
        Versions.Put(VersionKey(kind, line), latest);
        string name = $"python-{latest.Version}-amd64.{kind}";
        Log.Info(Lang.F("свежая версия: {0}, файл: {1}", latest.Version, name));
        // The pattern lets Kit recognise the file by name later in TakeOrDownloadAsync.
        return await Kit.FetchAsync(latest.Url, name, Pattern(kind, line), "", progress, cancel);
    }

    /// <summary>ключи тихой установки. InstallAllUsers=1 всегда: установка для всех пользователей
    /// и запись в системный PATH требуют прав администратора (Exec.RunElevatedAsync).</summary>
    public static List<string> Arguments(Settings s, string target)
    {
        // Each option becomes "1" or "0" from its saved value or default; PrependPath uses
        // InstallsIntoPath instead, so a non-primary line never gets onto PATH.
        string On(string id) => Wanted(s, id) ? "1" : "0";
        return
        [
            "/quiet", "InstallAllUsers=1", $"TargetDir=\"{target}\"",
            $"PrependPath={(InstallsIntoPath(s) ? 1 : 0)}", "AppendPath=0",
            $"Include_launcher={On("launcher")}", $"InstallLauncherAllUsers={On("launcher")}",
            $"AssociateFiles={On("associate")}", $"Shortcuts={On("shortcuts")}",
            $"Include_doc={On("doc")}", "Include_debug=0", "Include_symbols=0", $"Include_test={On("test")}",
            "Include_pip=1", $"Include_tcltk={On("tcltk")}",
        ];
    }

    public static async Task InstallAsync(Settings s, bool force, Progress progress, Action<bool> stoppable, CancellationToken cancel)
    {
        string line = Line(s);
        // First check, before any download: it uses only the cached latest version, so with
        // nothing cached (empty) this check is skipped.
        var present = Pythons().FirstOrDefault(p => p.Version == line);
        string latest = Versions.Of(VersionKey("exe", line));
        if (present != null && !force)
        {
            string installed = Kit.FileVersion(Path.Combine(present.Path, "python.exe"));
            // Installed counts as current when the cached latest is not newer than it; force
            // bypasses this check and the one after the download.
            if (installed.Length > 0 && latest.Length > 0 && !Net.IsNewer(latest, installed))
            {
                Log.Ok(Lang.F("Python {0} уже установлен: {1}", installed, present.Path));
                // A skipped install still runs the after-install steps, so stub removal and the
                // pip upgrade happen anyway.
                await AfterInstallAsync(s, Path.Combine(present.Path, "python.exe"), cancel);
                return;
            }
        }
        // A local file matching the pattern is used when present; otherwise the lambda downloads
        // the latest installer.
        string setup = await Kit.TakeOrDownloadAsync(Pattern("exe", line), latest,
            () => DownloadAsync(s, "exe", progress, cancel));
        // The version to install comes from the installer's file name, which can differ from the
        // cached latest when an older local file was taken.
        string wanted = Net.Number(Path.GetFileName(setup));
        string target = TargetDir(s);
        Log.Step(Lang.F("Python: дистрибутив {0} (версия {1}), папка {2}", Path.GetFileName(setup), wanted, target));
        // Logs the installs, launcher and PATH state before the installer runs.
        ShowState();
        // Second check against the real installer version, so a local installer no newer than what
        // is installed is not run again.
        var existing = Pythons().FirstOrDefault(p => p.Version == line);
        if (existing != null && !force)
        {
            string installed = Kit.FileVersion(Path.Combine(existing.Path, "python.exe"));
            if (installed.Length > 0 && !Net.IsNewer(wanted, installed))
            {
                Log.Ok(Lang.F("Python {0} уже установлен: {1}", installed, existing.Path));
                await AfterInstallAsync(s, Path.Combine(existing.Path, "python.exe"), cancel);
                return;
            }
            // Same line with an older build: the installer runs over it.
            Log.Info(Lang.F("установлен {0}, ставлю {1} поверх (та же линия {2}, пакеты остаются)", installed, wanted, line));
        }
        // The installer writes its own log here; on failure its error lines are shown.
        string log = Paths.InstallerLog("python-setup");
        var args = Arguments(s, target);
        Log.Step(Lang.F("Ставлю Python {0}", wanted));
        Log.Info($"{Path.GetFileName(setup)} {string.Join(' ', args)}");
        Log.Info(Lang.T("Windows спросит права администратора: установка для всех пользователей и запись в системный PATH."));
        progress("install", 0, 0);
        // Stopping is disabled while the elevated installer runs and re-enabled once it returns an
        // exit code.
        stoppable(false);
        int code = await Exec.RunElevatedAsync(setup, $"{string.Join(' ', args)} /log \"{log}\"");
        stoppable(true);
        // -1223: запрос прав администратора отклонён
        if (code == -1223) throw new InvalidOperationException(Lang.T("права администратора не даны: ничего не установлено"));
        // On a non-zero code, up to 6 error lines from the installer log are printed before the
        // exception.
        if (code != 0)
        {
            foreach (string logLine in Kit.LogErrors(log, 6))
                Log.Raw(logLine);
            throw new InvalidOperationException(Lang.F("установщик вернул код {0} — Python не установлен. Подробности: {1}", code, log));
        }
        // The line's folder is read again: an upgrade of the same line stays where that line already was.
        string exe = Path.Combine(Pythons().FirstOrDefault(p => p.Version == line)?.Path ?? target, "python.exe");
        // The exe is looked up through the registry again, falling back to target, and its absence
        // after a zero exit code is treated as failure.
        if (!File.Exists(exe)) throw new InvalidOperationException(Lang.F("установщик отработал, но {0} не появился", exe));
        Log.Ok(Lang.F("поставлен: {0}", exe));
        await AfterInstallAsync(s, exe, cancel);
        Log.Ok(Lang.F("Готово. Python {0} стоит в {1}", Kit.FileVersion(exe), Path.GetDirectoryName(exe)));
        // The message notes that consoles opened before the install keep their old PATH.
        Log.Info(Lang.F("В уже открытых окнах PATH прежний — новые консоли увидят его сразу. Окружение под задачу: py -{0} -m venv .venv", line));
    }

    /// <summary>
    /// Read-only diagnostics: nothing here changes state.
    /// </summary>
    private static void ShowState()
    {
        foreach (var p in Pythons())
            Log.Info($"   Python {p.Version,-6} {Lang.T(p.Scope),-18} {p.Path}");
        // Pythons() is read a second time here just to detect the empty case.
        if (Pythons().Count == 0) Log.Info(Lang.T("   установленного Python нет"));
        Log.Info(Lang.F("   лаунчер py: {0}", Launcher() ?? Lang.T("нет")));
        var (path, stub) = PythonInPath();
        // Shows whether python.exe on the current PATH is a WindowsApps stub.
        Log.Info(Lang.F("   python в PATH: {0}", path == null ? Lang.T("нет") : stub ? path + Lang.T(" — это заглушка Магазина") : path));
    }

    /// <summary>
    /// Runs after a fresh install and after either "already installed" skip in InstallAsync.
    /// </summary>
    private static async Task AfterInstallAsync(Settings s, string exe, CancellationToken cancel)
    {
        // Stubs are removed only for the primary line with the PATH option on, since only then is
        // this Python's folder prepended to PATH ahead of them.
        if (InstallsIntoPath(s) && Wanted(s, "stubs"))
        {
            Log.Step(Lang.T("Убираю заглушки Магазина"));
            var stubs = PythonKit.StoreStubs();
            if (stubs.Count == 0) Log.Info(Lang.T("   их нет"));
            foreach (string stub in stubs)
            {
                try
                {
                    // A failed delete is logged with the manual route through Windows settings;
                    // the remaining stubs are still tried.
                    File.Delete(stub);
                    Log.Ok(Lang.F("   убрана: {0}", Path.GetFileName(stub)));
                }
                catch (Exception ex)
                {
                    Log.Warn(Lang.F("   не смог убрать {0}: {1}", Path.GetFileName(stub), ex.Message));
                    Log.Info(Lang.T("   Параметры → Приложения → Дополнительные параметры приложения → Псевдонимы выполнения приложений: выключить python.exe и python3.exe"));
                }
            }
            // The python3.exe copy is made after the stubs are removed, so "python3" resolves to
            // this install.
            await Python3BesideAsync(exe);
        }
        if (InstallsIntoPath(s))
        {
            string? winner = Exec.Which("python.exe");
            // The launcher default is set only when python.exe found on PATH is this very exe,
            // keeping py's default in step with PATH.
            if (winner != null && PythonPath.Same(winner, exe)) PythonPath.SetLauncherDefault(PrimaryLine(s));
        }
        Log.Step(Lang.T("Проверяю"));
        string? py = Launcher();
        if (py != null)
        {
            Log.Info(Lang.F("   py: {0}", py));
            // py --list output is logged line by line as a check of which versions the launcher
            // sees.
            await Exec.RunAsync(py, "--list", l => Log.Raw("   " + l.Trim()), cancel);
        }
        else Log.Warn(Lang.T("   py.exe не найден — проверьте установку"));
        // Each name is checked separately; a missing one is skipped and one still resolving into
        // WindowsApps is warned about.
        foreach (var (label, (found, stub)) in new[] { ("python", PythonInPath()), ("python3", Python3InPath()) })
        {
            if (found == null) continue;
            if (stub) Log.Warn(Lang.F("   {0}: {1} — всё ещё заглушка!", label, found));
            else Log.Info(Lang.F("   {0}: {1}", label, found));
        }
        // The pip upgrade runs last, after all PATH and launcher checks.
        if (Wanted(s, "pip")) await UpgradePipAsync(exe, cancel);
    }

    /// <summary>python3.exe рядом с python.exe — копия: «python3» из PATH находит её раньше
    /// заглушки Магазина. В папку без права записи копирует cmd с правами администратора.</summary>
    private static async Task Python3BesideAsync(string exe)
    {
        // The copy goes into the same folder as python.exe, so PATH finds it where it finds
        // python.exe.
        string copy = Path.Combine(Path.GetDirectoryName(exe)!, "python3.exe");
        // The writability probe decides between a plain copy and an elevated cmd copy.
        if (PythonKit.Writable(Path.GetDirectoryName(exe)!))
        {
            // Overwrite is true, so an existing python3.exe is replaced by the current python.exe.
            try { File.Copy(exe, copy, true); Log.Ok(Lang.F("   python3: {0} — заглушка Магазина его больше не перехватит", copy)); }
            catch (Exception ex) { Log.Warn(Lang.F("   не смог положить {0}: {1}", copy, ex.Message)); }
            return;
        }
        Log.Info(Lang.T("   Python стоит там, куда обычному пользователю писать нельзя: Windows спросит права администратора."));
        // /d skips cmd AutoRun commands and /c runs the copy then exits; output goes to nul and
        // only the exit code is used.
        int code = await Exec.RunElevatedAsync(Path.Combine(Environment.SystemDirectory, "cmd.exe"), $"/d /c copy /y \"{exe}\" \"{copy}\" >nul");
        if (code == 0) Log.Ok(Lang.F("   python3: {0} — заглушка Магазина его больше не перехватит", copy));
        else Log.Warn(Lang.F("   не смог положить {0}: код {1}", copy, code));
    }

    /// <summary>версия pip у Python из «pip X.Y from ...»; не удалось узнать — пустая строка.</summary>
    public static async Task<string> PipVersionAsync(string exe, CancellationToken cancel = default)
    {
        // Runs with the Utf8 environment so output is read as UTF-8.
        var res = await Exec.RunAsync(exe, "-m pip --version", null, cancel, null, Utf8, null, 60_000);
        // Example: output "pip 24.0 from …" yields "24.0".
        var match = Regex.Match(res.Out, @"pip\s+([\d.]+)");
        // Both a successful run and a match are required; otherwise "" signals that pip is absent
        // or unusable.
        return res.Ok && match.Success ? match.Groups[1].Value : "";
    }

    public static async Task UpgradePipAsync(string exe, CancellationToken cancel)
    {
        string before = await PipVersionAsync(exe, cancel);
        // An empty version means pip could not be queried, so nothing is upgraded.
        if (before.Length == 0)
        {
            Log.Info(Lang.F("   {0}: pip не установлен, пропускаю", exe));
            return;
        }
        Log.Step(Lang.F("Обновляю pip: {0} (сейчас {1})", exe, before));
        int code;
        string pythonDir = Path.GetDirectoryName(exe)!;
        // Write access to site-packages decides whether pip can run as the current user or needs
        // elevation.
        if (Writable(Path.Combine(pythonDir, "Lib", "site-packages")))
        {
            code = (await Exec.RunAsync(exe, "-m pip install --upgrade pip --disable-pip-version-check --no-warn-script-location",
                line => Log.Raw("   " + line), cancel, null, Utf8, null, 0)).Code;
        }
        else
        {
            // The elevated run's output cannot be streamed here, so it is redirected to this log
            // and read back afterwards.
            string log = Paths.InstallerLog("pip");
            Log.Info(Lang.T("   Python стоит там, куда обычному пользователю писать нельзя: Windows спросит права администратора."));
            // The outer quotes wrap the whole command so cmd keeps the quoted exe path and the
            // redirection intact.
            code = await Exec.RunElevatedAsync(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                $"/d /c \"\"{exe}\" -m pip install --upgrade pip --disable-pip-version-check > \"{log}\" 2>&1\"");
            if (File.Exists(log)) foreach (string line in File.ReadAllLines(log)) Log.Raw("   " + line);
            // -1223: запрос прав администратора отклонён
            if (code == -1223) throw new InvalidOperationException(Lang.T("права администратора не даны: pip не обновлён"));
        }
        // Reached for both paths; the declined-elevation code was already turned into its own
        // message above.
        if (code != 0) throw new InvalidOperationException(Lang.F("pip не обновлён: {0} вернул код {1}", exe, code));
        string after = await PipVersionAsync(exe, cancel);
        // Equal versions before and after are reported as pip already current.
        if (after.Length > 0 && after != before) Log.Ok(Lang.F("   pip {0} → {1}", before, after));
        else Log.Ok(Lang.F("   pip {0} — уже свежий", after.Length > 0 ? after : before));
    }

    /// <summary>в папку можно писать без прав администратора: пробный файл создаётся и удаляется.</summary>
    private static bool Writable(string dir)
    {
        try
        {
            // A missing folder counts as not writable, which sends callers down the elevated path.
            if (!Directory.Exists(dir)) return false;
            string probe = Path.Combine(dir, ".briterel-write-probe");
            // Writing and deleting a real file tests actual permission; any exception means not
            // writable.
            File.WriteAllText(probe, "probe");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>лаунчер py перечисляет все установки независимо от PATH — pip обновляется у всех.
    /// Один отказавший прогон не обрывает остальные, итог — исключение со счётом.</summary>
    public static async Task UpgradeAllPipAsync(CancellationToken cancel)
    {
        string? py = Launcher();
        if (py == null) throw new InvalidOperationException(Lang.T("лаунчер py.exe не найден — Python в системе не установлен"));
        Log.Step(Lang.T("Обновление pip у всех Python, которые знает лаунчер py"));
        // --list-paths gives every install py knows, independent of PATH.
        var listing = await Exec.RunAsync(py, "--list-paths", null, cancel);
        var exes = new List<(string Version, string Exe)>();
        foreach (string line in listing.Out.Split('\n'))
        {
            // Example: " -V:3.12 *  C:\Python312\python.exe" gives version "3.12" and that path;
            // the optional "*" default marker is skipped, and only lines ending in python.exe
            // match.
            var m = Regex.Match(line, @"^\s*-V:([\d.]+)\S*\s+\*?\s*(.+\\python\.exe)\s*$", RegexOptions.IgnoreCase);
            if (m.Success) exes.Add((m.Groups[1].Value, m.Groups[2].Value.Trim()));
        }
        // An empty parse is treated as an error rather than a silent no-op.
        if (exes.Count == 0) throw new InvalidOperationException(Lang.T("лаунчер py не показал ни одной установки"));
        foreach (var (version, exe) in exes)
            Log.Info($"   Python {version,-6} {exe}");
        var failed = new List<string>();
        foreach (var (_, exe) in exes)
        {
            try { await UpgradePipAsync(exe, cancel); }
            catch (Exception ex) when (ex is not OperationCanceledException) { Log.Warn("   " + ex.Message); failed.Add(exe); }
        }
        // The exception lists every exe whose upgrade failed, with the count out of the total.
        if (failed.Count > 0)
            throw new InvalidOperationException(Lang.F("pip не обновлён у {0} из {1}: {2}", failed.Count, exes.Count, string.Join(", ", failed)));
    }

    /// <summary>портативная копия выбранной линии из архива в своей папке. Запущенный из этой папки
    /// Python мешает перезаписи файлов — тогда отказ; Lib\site-packages и Scripts сохраняются.</summary>
    public static async Task DeployAsync(Settings s, Progress progress, CancellationToken cancel)
    {
        string line = Line(s);
        string dir = PortableDir(s);
        // A non-null result is a message describing why the folder cannot be used.
        string? blocker = Kit.FolderProblem(dir, "python.exe");
        if (blocker != null) throw new InvalidOperationException(blocker);
        var busy = Exec.RunningFrom(dir, Id, "pythonw");
        // Files of a running copy would block overwriting, so deployment stops before any
        // download.
        if (busy.Count > 0) throw new InvalidOperationException(Lang.F("портативный Python запущен (PID {0}) — закройте его и повторите", busy[0].Id));
        string archive = await Kit.TakeOrDownloadAsync(Pattern("zip", line), Versions.Of(VersionKey("zip", line)),
            () => DownloadAsync(s, "zip", progress, cancel));
        // Compares the version already in the folder with the archive's file-name version before
        // anything is unpacked.
        Kit.RefuseOlder("Python", Kit.FileVersion(Path.Combine(dir, "python.exe")), Net.Number(Path.GetFileName(archive)));
        // The Doc folder is left out unless the documentation option is on.
        string[]? skip = Wanted(s, "doc") ? null : ["Doc"];
        // These folders survive redeploys, so installed packages and their scripts stay.
        string[] keep = [Path.Combine("Lib", "site-packages"), "Scripts"];
        // The unpack runs on a worker thread so the caller is not blocked.
        await Task.Run(() => Kit.Deploy(archive, dir, "python.exe", false, skip, keep, progress, cancel), cancel);
        string exe = Path.Combine(dir, "python.exe");
        Log.Ok(Lang.F("Портативный Python {0}: {1}", Kit.FileVersion(exe), exe));
        // The portable copy gets the pip upgrade on its own exe when that option is on.
        if (Wanted(s, "pip")) await UpgradePipAsync(exe, cancel);
        Log.Info(Lang.F("Ставить его не нужно и в реестр он не пишет: py -{0} его не видит, запуск — полным путём к python.exe. Окружение под задачу: python -m venv .venv", line));
    }

    /// <summary>с полным путём: его нет — запустили бы из PATH чужую версию.</summary>
    public static bool Start(Settings s, bool portable)
    {
        // An empty SystemExe result (no registry entry for the line) or a missing file returns
        // false instead of launching a python.exe found on PATH.
        string exe = portable ? Path.Combine(PortableDir(s), "python.exe") : PythonKit.SystemExe(s);
        return exe.Length > 0 && File.Exists(exe) && Exec.Launch(exe, "", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    /// <summary>
    /// Passed to every pip run: UTF-8 mode and UTF-8 stdio keep the parsed and logged output
    /// readable, and pip's own version-check notice is turned off.
    /// </summary>
    private static readonly Dictionary<string, string> Utf8 = new()
    {
        ["PYTHONUTF8"] = "1", ["PYTHONIOENCODING"] = "utf-8", ["PIP_DISABLE_PIP_VERSION_CHECK"] = "1",
    };
}
