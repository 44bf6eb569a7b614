using System.Text.RegularExpressions;
using SeldeVia.Core;
using Microsoft.Win32;

namespace SeldeVia.Kits;

/// <summary>
/// Python. Кроме самого языка сюда относятся лаунчер <c>py.exe</c>, список установленных версий,
/// PATH и заглушки Магазина, которые на свежих Windows перехватывают команду <c>python</c>.
///
/// **Заглушки Магазина.** Это файлы python.exe / python3.exe нулевого размера в профиле.
/// При запуске они открывают Microsoft Store, а не Python. Поэтому рецепт делает три вещи.
/// (а) Ставит Python с <c>PrependPath=1</c>, чтобы путь попал в начало системного PATH.
/// (б) Ставит лаунчер <c>py.exe</c> в <c>C:\Windows</c>: этот вход от заглушек не зависит.
/// (в) Убирает сами заглушки из профиля.
/// </summary>
public static class PythonKit
{
    public const string Id = "python";

    /// <summary>Линия Python, которую рецепт ставит сам. Свежая в ней узнаётся с python.org.</summary>
    public const string Line = "3.12";

    /// <summary>Каталоги релизов: по нему узнаётся свежая версия, по нему же потом качается установщик.</summary>
    private const string Ftp = "https://www.python.org/ftp/python/";

    public static string TargetDir(Settings s) => s.Folder("python.target", @"C:\Python312");
    public static string PortableDir(Settings s) => s.Folder("python.portable", Paths.PortableDefault("Python"));

    /// <summary>Имя скачанного дистрибутива линии 3.12: установщик .exe или архив .zip.</summary>
    private static string Pattern(string kind) => kind == "zip"
        ? @"^python-(3\.12\.\d+)-amd64\.zip$"
        : @"^python-(3\.12\.\d+)-amd64\.exe$";

    private static string Url(string version, string kind) =>
        $"{Ftp}{version}/python-{version}-amd64.{kind}";

    /// <summary>Включена ли опциональная часть установщика. Дефолт каждой — из <see cref="Options"/>.</summary>
    public static bool Wanted(Settings s, string id) =>
        s.Option("python." + id,
                 Options.First(o => o.Id == id).OnByDefault);

    // ============================================================ состояние

    /// <summary>
    /// Все Python, которые Windows записала в реестр. Версий может быть несколько, и у каждой свой путь.
    /// Ключи идут по PEP 514: <c>SOFTWARE\Python\PythonCore\&lt;версия&gt;\InstallPath</c>.
    /// </summary>
    public static List<Installed> Pythons()
    {
        var found = new List<Installed>();
        var hives = new[] { (RegistryHive.LocalMachine, "для всех"), (RegistryHive.CurrentUser, "для пользователя") };
        foreach (var (hive, scope) in hives)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64)
                                            .OpenSubKey(@"SOFTWARE\Python\PythonCore");
                if (root is null) continue;
                foreach (var ver in root.GetSubKeyNames())
                {
                    using var ip = root.OpenSubKey(ver + @"\InstallPath");
                    var path = ip?.GetValue("") as string;
                    if (!string.IsNullOrEmpty(path))
                        found.Add(new Installed(ver, path.TrimEnd('\\'), scope));
                }
            }
            catch { }
        }
        return found;
    }

    /// <summary>
    /// Заглушки Магазина: файлы python.exe / python3.exe нулевого размера в
    /// <c>%LOCALAPPDATA%\Microsoft\WindowsApps</c>.
    /// </summary>
    public static List<string> StoreStubs()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "Microsoft", "WindowsApps");
        try
        {
            return Directory.EnumerateFiles(dir, "python*.exe")
                            .Where(f => new FileInfo(f).Length == 0)
                            .ToList();
        }
        catch { return new(); }
    }

    /// <summary>Лаунчер py.exe: <c>py -3.12</c> не зависит от PATH и от заглушек.</summary>
    public static string? Launcher()
    {
        var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "py.exe");
        return File.Exists(exe) ? exe : Exec.Which("py.exe");
    }

    /// <summary>
    /// Что отвечает на голое «python» в консоли и не заглушка ли это Магазина.
    /// </summary>
    public static (string? Path, bool Stub) PythonInPath()
    {
        var found = Exec.Which("python.exe");
        return (found, found is not null &&
                       found.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>python.exe установленного Python линии <see cref="Line"/>; пустая строка, если его нет.</summary>
    public static string SystemExe()
    {
        var p = Pythons().FirstOrDefault(p => p.Version == Line);
        return p is null ? "" : Path.Combine(p.Path, "python.exe");
    }

    public static KitState State(Settings s)
    {
        var mode = s.Mode(Id);
        var kind = mode == "portable" ? "zip" : "exe";
        var exe = mode == "portable"
            ? Path.Combine(PortableDir(s), "python.exe")
            : SystemExe();
        var current = exe.Length > 0 ? Kit.FileVersion(exe) : "";

        var file = Kit.Downloaded(Pattern(kind)).FirstOrDefault();
        return new KitState(Id, mode, current.Length > 0, current,
                            current.Length > 0 ? exe : "",
                            Versions.Of("python." + kind), file.ver ?? "", file.path ?? "");
    }

    /// <summary>
    /// Свежая версия из листинга каталогов релизов. Каталог может существовать без нужного файла.
    /// Поэтому каждый кандидат проверяется по самому файлу, от новой версии к старой, пока файл
    /// не найдётся.
    /// </summary>
    public static async Task<Latest?> LatestAsync(string kind, CancellationToken cancel)
    {
        var listing = await Net.GetTextAsync(Ftp, 30, cancel);
        var versions = System.Text.RegularExpressions.Regex.Matches(listing, @"href=""(3\.12\.\d+)/""")
                          .Select(m => m.Groups[1].Value).Distinct()
                          .OrderByDescending(v => v, Comparer<string>.Create(Net.Compare)).ToList();

        foreach (var v in versions)
        {
            if (await Net.ExistsAsync(Url(v, kind), cancel))
                return new Latest(v, Url(v, kind));
        }
        return null;
    }

    /// <summary>Качает свежий дистрибутив и запоминает его версию, как у других рецептов.</summary>
    public static async Task<string> DownloadAsync(string kind, Progress progress, CancellationToken cancel)
    {
        Log.Step(Lang.F("Python {0}: узнаю свежую версию с установщиком для Windows", Line));
        var latest = await LatestAsync(kind, cancel)
            ?? throw new InvalidOperationException(Lang.T("python.org не ответил: свежая версия Python неизвестна"));
        Versions.Put("python." + kind, latest);

        var name = "python-" + latest.Version + "-amd64." + kind;
        Log.Info(Lang.F("свежая версия: {0}, файл: {1}", latest.Version, name));
        return await Kit.FetchAsync(latest.Url, name, Pattern(kind), "", progress, cancel);
    }

    /// <summary>
    /// Аргументы тихой установки для всех пользователей. Опциональные части берутся из
    /// <see cref="Options"/>. Отладочные сборки и символы не ставятся никогда, pip ставится всегда.
    /// </summary>
    public static List<string> Arguments(Settings s, string target)
    {
        string On(string id) => Wanted(s, id) ? "1" : "0";
        return new()
        {
            "/quiet",
            "InstallAllUsers=1",                       // в Program Files, в реестре машины
            "TargetDir=\"" + target + "\"",
            "PrependPath=" + On("path"),               // пришит к системному PATH
            "Include_launcher=" + On("launcher"),      // py.exe
            "InstallLauncherAllUsers=" + On("launcher"),  // py.exe в C:\Windows, один для всех
            "AssociateFiles=" + On("associate"),       // .py → Python; дефолт выключен
            "Shortcuts=" + On("shortcuts"),            // ярлыки в «Пуске»; дефолт выключен
            "Include_doc=" + On("doc"),                // документация на диске
            "Include_debug=0",                         // python_d.exe
            "Include_symbols=0",
            "Include_test=" + On("test"),              // набор тестов; десятки мегабайт
            "Include_pip=1",                           // pip — работать без него нельзя
            "Include_tcltk=" + On("tcltk"),            // tkinter и IDLE
        };
    }

    // ============================================================ установка

    public static async Task InstallAsync(Settings s, bool force, Progress progress,
                                          Action<bool> stoppable, CancellationToken cancel)
    {
        var have = Pythons().FirstOrDefault(p => p.Version == Line);
        var want = Versions.Of("python.exe");
        if (have is not null && !force)
        {
            var current = Kit.FileVersion(Path.Combine(have.Path, "python.exe"));
            if (current.Length > 0 && want.Length > 0 && !Net.IsNewer(want, current))
            {
                Log.Ok(Lang.F("Python {0} уже установлен: {1}", current, have.Path));
                await AfterInstallAsync(s, Path.Combine(have.Path, "python.exe"), cancel);
                return;
            }
        }

        var file = await Kit.TakeOrDownloadAsync(Pattern("exe"), want, () => DownloadAsync("exe", progress, cancel));
        var version = Net.Number(Path.GetFileName(file));
        var target = TargetDir(s);
        Log.Step(Lang.F("Python: дистрибутив {0} (версия {1}), папка {2}", Path.GetFileName(file), version, target));
        ShowState();

        // Та же линия 3.12 уже стоит: ставлю поверх, только если дистрибутив новее. Другие линии
        // эта проверка не трогает.
        have = Pythons().FirstOrDefault(p => p.Version == Line);
        if (have is not null && !force)
        {
            var current = Kit.FileVersion(Path.Combine(have.Path, "python.exe"));
            if (current.Length > 0 && !Net.IsNewer(version, current))
            {
                Log.Ok(Lang.F("Python {0} уже установлен: {1}", current, have.Path));
                await AfterInstallAsync(s, Path.Combine(have.Path, "python.exe"), cancel);
                return;
            }
            Log.Info(Lang.F("установлен {0}, ставлю {1} поверх (та же линия {2}, пакеты остаются)", current, version, Line));
        }

        // Лог установщика: из него при сбое показываются ошибки.
        var log = Paths.InstallerLog("python-setup");
        var args = Arguments(s, target);
        Log.Step(Lang.F("Ставлю Python {0}", version));
        Log.Info(Path.GetFileName(file) + " " + string.Join(' ', args));
        Log.Info(Lang.T("Windows спросит права администратора: установка для всех пользователей и запись в системный PATH."));
        progress("install", 0, 0);
        // Пока идёт установщик, прервать его нельзя.
        stoppable(false);
        var code = await Exec.RunElevatedAsync(file, string.Join(' ', args) + " /log \"" + log + "\"");
        stoppable(true);
        if (code == -1223)
            throw new InvalidOperationException(Lang.T("права администратора не даны: ничего не установлено"));
        if (code != 0)
        {
            foreach (var line in Kit.LogErrors(log, 6))
                Log.Raw(line);
            throw new InvalidOperationException(Lang.F("установщик вернул код {0} — Python не установлен. Подробности: {1}", code, log));
        }

        // Код 0 — ещё не доказательство: проверяю, что python.exe на месте (папка линии — заново из реестра: обновление остаётся в ней).
        var exe = Path.Combine(Pythons().FirstOrDefault(p => p.Version == Line)?.Path ?? target, "python.exe");
        if (!File.Exists(exe))
            throw new InvalidOperationException(Lang.F("установщик отработал, но {0} не появился", exe));
        Log.Ok(Lang.F("поставлен: {0}", exe));

        await AfterInstallAsync(s, exe, cancel);
        Log.Ok(Lang.F("Готово. Python {0} стоит в {1}", Kit.FileVersion(exe), Path.GetDirectoryName(exe)));
        Log.Info(Lang.T("В уже открытых окнах PATH прежний — новые консоли увидят его сразу. Окружение под задачу: py -3.12 -m venv .venv"));
    }

    /// <summary>
    /// Что в машине сейчас: установленные Python, лаунчер py и то, что отвечает на «python» в консоли.
    /// </summary>
    private static void ShowState()
    {
        foreach (var p in Pythons())
            Log.Info($"   Python {p.Version,-6} {Lang.T(p.Scope),-18} {p.Path}");
        if (Pythons().Count == 0)
            Log.Info(Lang.T("   установленного Python нет"));

        Log.Info(Lang.F("   лаунчер py: {0}", Launcher() ?? Lang.T("нет")));
        var (exe, stub) = PythonInPath();
        Log.Info(Lang.F("   python в PATH: {0}",
                        exe is null ? Lang.T("нет") : stub ? exe + Lang.T(" — это заглушка Магазина") : exe));
    }

    /// <summary>
    /// Шаги после установки: уборка заглушек, проверка лаунчера и команды «python», обновление pip.
    /// Выполняются и после свежей установки, и когда актуальная версия уже стоит.
    /// </summary>
    private static async Task AfterInstallAsync(Settings s, string exe, CancellationToken cancel)
    {
        if (Wanted(s, "stubs"))
        {
            Log.Step(Lang.T("Убираю заглушки Магазина"));
            var stubs = StoreStubs();
            if (stubs.Count == 0) Log.Info(Lang.T("   их нет"));
            foreach (var f in stubs)
            {
                try
                {
                    File.Delete(f);
                    Log.Ok(Lang.F("   убрана: {0}", Path.GetFileName(f)));
                }
                catch (Exception exception)
                {
                    // Удалить не вышло: подсказываю, как выключить вручную, и иду дальше.
                    Log.Warn(Lang.F("   не смог убрать {0}: {1}", Path.GetFileName(f), exception.Message));
                    Log.Info(Lang.T("   Параметры → Приложения → Дополнительные параметры приложения → Псевдонимы выполнения приложений: выключить python.exe и python3.exe"));
                }
            }
        }

        Log.Step(Lang.T("Проверяю"));
        var launcher = Launcher();
        if (launcher is not null)
        {
            Log.Info(Lang.F("   py: {0}", launcher));
            await Exec.RunAsync(launcher, "--list", l => Log.Raw("   " + l.Trim()), cancel);
        }
        else Log.Warn(Lang.T("   py.exe не найден — проверьте установку"));

        var (path, stub) = PythonInPath();
        if (path is not null)
        {
            if (stub) Log.Warn(Lang.F("   python: {0} — всё ещё заглушка!", path));
            else Log.Info(Lang.F("   python: {0}", path));
        }
        if (Wanted(s, "pip")) await UpgradePipAsync(exe, cancel);
    }

    /// <summary>
    /// Версия pip у данного python.exe; пустая строка, если pip нет или он не ответил.
    /// </summary>
    public static async Task<string> PipVersionAsync(string exe, CancellationToken cancel = default)
    {
        var r = await Exec.RunAsync(exe, "-m pip --version", null, cancel, null, Utf8, null, 60000);
        var m = System.Text.RegularExpressions.Regex.Match(r.Out, @"pip\s+([\d.]+)");
        return r.Ok && m.Success ? m.Groups[1].Value : "";
    }

    public static async Task UpgradePipAsync(string exe, CancellationToken cancel)
    {
        var before = await PipVersionAsync(exe, cancel);
        if (before.Length == 0) { Log.Info(Lang.F("   {0}: pip не установлен, пропускаю", exe)); return; }

        Log.Step(Lang.F("Обновляю pip: {0} (сейчас {1})", exe, before));
        // Если в site-packages писать нельзя (Python в Program Files), pip запускается с повышением
        // через cmd, а его вывод идёт в лог. Путь к exe берётся в свои кавычки внутри внешних,
        // иначе путь с пробелом делится на части.
        int code;
        if (Writable(Path.Combine(Path.GetDirectoryName(exe)!, "Lib", "site-packages")))
            code = (await Exec.RunAsync(exe, "-m pip install --upgrade pip --disable-pip-version-check --no-warn-script-location",
                                        l => Log.Raw("   " + l), cancel, env: Utf8)).Code;
        else
        {
            var log = Paths.InstallerLog("pip");
            Log.Info(Lang.T("   Python стоит там, куда обычному пользователю писать нельзя: Windows спросит права администратора."));
            code = await Exec.RunElevatedAsync(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                           $"/d /c \"\"{exe}\" -m pip install --upgrade pip --disable-pip-version-check > \"{log}\" 2>&1\"");
            if (File.Exists(log))
                foreach (var line in File.ReadAllLines(log))
                    Log.Raw("   " + line);
            if (code == -1223)
                throw new InvalidOperationException(Lang.T("права администратора не даны: pip не обновлён"));
        }
        if (code != 0) throw new InvalidOperationException(Lang.F("pip не обновлён: {0} вернул код {1}", exe, code));

        var after = await PipVersionAsync(exe, cancel);
        if (after.Length > 0 && after != before)
            Log.Ok(Lang.F("   pip {0} → {1}", before, after));
        else
            Log.Ok(Lang.F("   pip {0} — уже свежий", after.Length > 0 ? after : before));
    }

    private static bool Writable(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return false;
            var probe = Path.Combine(dir, ".briterel-write-probe");
            File.WriteAllText(probe, "probe");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Обновляет pip у всех Python, которые показывает лаунчер py (<c>py --list-paths</c>).
    /// Сбой у одной установки не останавливает остальные; в конце перечисляются те, что не обновились.
    /// </summary>
    public static async Task UpgradeAllPipAsync(CancellationToken cancel)
    {
        var launcher = Launcher() ?? throw new InvalidOperationException(Lang.T("лаунчер py.exe не найден — Python в системе не установлен"));

        Log.Step(Lang.T("Обновление pip у всех Python, которые знает лаунчер py"));
        var r = await Exec.RunAsync(launcher, "--list-paths", null, cancel);
        var exes = new List<(string Version, string Exe)>();
        foreach (var line in r.Out.Split('\n'))
        {
            var m = Regex.Match(line, @"^\s*-V:([\d.]+)\S*\s+\*?\s*(.+\\python\.exe)\s*$", RegexOptions.IgnoreCase);
            if (m.Success) exes.Add((m.Groups[1].Value, m.Groups[2].Value.Trim()));
        }
        if (exes.Count == 0) throw new InvalidOperationException(Lang.T("лаунчер py не показал ни одной установки"));
        foreach (var (version, path) in exes) Log.Info($"   Python {version,-6} {path}");

        var failed = new List<string>();
        foreach (var (_, exe) in exes)
        {
            try { await UpgradePipAsync(exe, cancel); }
            catch (Exception e) when (e is not OperationCanceledException) { Log.Warn("   " + e.Message); failed.Add(exe); }
        }
        if (failed.Count > 0)
            throw new InvalidOperationException(Lang.F("pip не обновлён у {0} из {1}: {2}", failed.Count, exes.Count, string.Join(", ", failed)));
    }

    // ============================================================ портативный

    /// <summary>
    /// Разворачивание портативного Python в папку из настроек. В реестр не пишет, поэтому
    /// <c>py -3.12</c> его не видит; запускается он полным путём.
    /// </summary>
    public static async Task DeployAsync(Settings s, Progress progress, CancellationToken cancel)
    {
        var dir = PortableDir(s);
        var problem = Kit.FolderProblem(dir, "python.exe");
        if (problem is not null) throw new InvalidOperationException(problem);

        var busy = Exec.RunningFrom(dir, Id, "pythonw");
        if (busy.Count > 0)
            throw new InvalidOperationException(Lang.F("портативный Python запущен (PID {0}) — закройте его и повторите", busy[0].Pid));

        var archive = await Kit.TakeOrDownloadAsync(Pattern("zip"), Versions.Of("python.zip"),
                                                    () => DownloadAsync("zip", progress, cancel));

        // Документацию без галочки не разворачиваю.
        var skip = Wanted(s, "doc") ? null : new[] { "Doc" };
        // Установленные пакеты и скрипты при обновлении сохраняются.
        var keep = new[] { Path.Combine("Lib", "site-packages"), "Scripts" };
        await Task.Run(() => Kit.Deploy(archive, dir, "python.exe", skip: skip, keep: keep,
                                        progress: progress, cancel: cancel), cancel);

        var exe = Path.Combine(dir, "python.exe");
        Log.Ok(Lang.F("Портативный Python {0}: {1}", Kit.FileVersion(exe), exe));

        // У портативного pip обновляется его же python.exe.
        if (Wanted(s, "pip")) await UpgradePipAsync(exe, cancel);
        Log.Info(Lang.T("Ставить его не нужно и в реестр он не пишет: py -3.12 его не видит, запуск — полным путём к python.exe. Окружение под задачу: python -m venv .venv"));
    }

    /// <summary>
    /// Запуск Python: системного линии <see cref="Line"/> или портативного, напрямую по python.exe,
    /// с рабочей папкой в профиле пользователя.
    /// </summary>
    public static bool Start(Settings s, bool portable)
    {
        var exe = portable
            ? Path.Combine(PortableDir(s), "python.exe")
            : SystemExe();
        return exe.Length > 0 && File.Exists(exe) && Exec.Launch(exe, "", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    /// <summary>Опции установки — каждая галочка с пометкой, зачем она.</summary>
    public static readonly Option[] Options =
    {
        new("path", "В НАЧАЛО PATH",
            "PrependPath=1: путь идёт в начало системного PATH, поэтому заглушка Магазина из профиля больше не перехватывает команду python.",
            true),
        new("launcher", "ЛАУНЧЕР PY",
            "Include_launcher=1, InstallLauncherAllUsers=1: py.exe в C:\\Windows — вход, не зависящий от PATH: py -3.12 работает всегда и не путается, когда рядом встанет другая версия.",
            true),
        new("tcltk", "TCL/TK",
            "Include_tcltk=1: tkinter и IDLE. Без них не работают программы с окнами на tkinter.",
            true),
        new("associate", "АССОЦИАЦИИ .PY",
            "AssociateFiles=1: файлы .py открываются Python. По умолчанию выключено — .py остаются за тем, чем открывали раньше (редактором).",
            false),
        new("shortcuts", "ЯРЛЫКИ В «ПУСКЕ»",
            "Shortcuts=1: ярлыки Python, IDLE и документации в меню «Пуск». По умолчанию выключено.",
            false),
        new("doc", "ДОКУМЕНТАЦИЯ",
            "Include_doc=1: документация Python на диске. Не нужна на рабочей машине — есть docs.python.org; экономит место.",
            false),
        new("test", "ТЕСТЫ",
            "Include_test=1: набор тестов стандартной библиотеки (десятки мегабайт). Нужен только тем, кто собирает сам Python.",
            false),
        new("stubs", "УБРАТЬ ЗАГЛУШКИ МАГАЗИНА",
            "Заглушки Магазина — файлы python.exe и python3.exe нулевого размера в профиле: вместо Python они открывают Магазин. После установки программа их убирает.",
            true),
        new("pip", "ОБНОВИТЬ PIP",
            "Установщик несёт тот pip, что был на момент сборки, и через полгода он устаревает. После установки pip обновляется до свежего.",
            true),
    };

    public sealed record Option(string Id, string Label, string Tip, bool OnByDefault);

    /// <summary>Установленный Python: реестр Windows, PEP 514 → <c>PythonCore\&lt;версия&gt;\InstallPath</c>.</summary>
    public sealed record Installed(string Version, string Path, string Scope);

    /// <summary>
    /// Окружение дочерних процессов pip: ввод-вывод в UTF-8, проверка свежей версии pip выключена.
    /// </summary>
    static readonly Dictionary<string, string> Utf8 = new()
    {
        ["PYTHONUTF8"] = "1",
        ["PYTHONIOENCODING"] = "utf-8",
        ["PIP_DISABLE_PIP_VERSION_CHECK"] = "1",
    };
}
