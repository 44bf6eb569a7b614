/*
 * Downloads Git for Windows releases from GitHub and either runs the silent system installer with
 * elevation or unpacks the self-extracting portable archive; it also reports installed state and
 * launches Git Bash. User choices in Choices are resolved against saved Settings by Wanted, and
 * Arguments turns them into the installer command line. DownloadAsync finds the latest tag,
 * converts between release tags and normalized versions with Normalize and Tag, reads the sha256
 * digest, and fetches the file that Pattern describes. InstallAsync and DeployAsync both end by
 * calling ApplySettings when the git.settings option is on. ApplySettings writes the preset into
 * the global config key by key and reads each one back. CaptureSettings does the reverse, dropping
 * personal keys and replacing the preset through a temporary file.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldeVia.Core;

namespace SeldeVia.Kits;

/// <summary>Git for Windows из релизов GitHub: системная установка, портативная версия, запуск Git Bash и перенос
/// глобальных настроек.</summary>
public static class GitKit
{
    /// <summary>
    /// Used as the prefix of settings keys (for example git.path), as the key for the saved mode,
    /// and as the record name in Versions.
    /// </summary>
    public const string Id = "git";
    /// <summary>
    /// Owner and repository, used in both the API tag lookup URL and the release download URL.
    /// </summary>
    public const string Repo = "git-for-windows/git";

    /// <summary>Компоненты и параметры установщика Git for Windows. Поля: Id — ключ выбора в настройках (git.Id),
    /// Label — подпись на кнопке, Tip — что включается или выключается, OnByDefault — состояние, пока пользователь
    /// не выбрал, Key/On/Off — параметр установщика /o:Key= и его значения, Components — компоненты для
    /// /COMPONENTS.</summary>
    public static readonly Choice[] Choices =
    [
        new("path", "GIT В PATH", "Git в системном PATH: команда git работает в любой консоли, редакторе и скрипте "
            + "(PathOption=Cmd). Выключено — только в Git Bash (BashOnly).", true,
            "PathOption", "Cmd", "BashOnly"),
        new("vscode", "РЕДАКТОР VS CODE", "Редактор сообщений коммитов — VS Code (EditorOption=VisualStudioCode). "
            + "Выключено — Блокнот. Если VS Code не найден, установщик возьмёт Vim.", true,
            "EditorOption", "VisualStudioCode", "Notepad"),
        new("main", "ВЕТКА MAIN", "Первая ветка нового репозитория — main (DefaultBranchOption=main). Выключено — "
            + "решает Git (master).", true,
            "DefaultBranchOption", "main", " "),
        new("crlf", "CRLF В WINDOWS", "Перевод строк: при выдаче — CRLF, в коммит — LF (CRLFOption=CRLFAlways, "
            + "core.autocrlf=true). Выключено — как есть (CRLFCommitAsIs).", true,
            "CRLFOption", "CRLFAlways", "CRLFCommitAsIs"),
        new("gcm", "МЕНЕДЖЕР ПАРОЛЕЙ", "Git Credential Manager: пароли и токены GitHub и других серверов хранятся в "
            + "диспетчере учётных данных Windows, вход — через браузер (UseCredentialManager=Enabled).", true,
            "UseCredentialManager", "Enabled", "Disabled"),
        new("winssl", "СЕРТИФИКАТЫ WINDOWS", "HTTPS через хранилище сертификатов Windows (CURLOption=WinSSL): "
            + "корпоративные и свои корневые сертификаты работают без настройки. Выключено — OpenSSL со своим "
            + "набором.", true,
            "CURLOption", "WinSSL", "OpenSSL"),
        new("fscache", "КЭШ ФАЙЛОВОЙ СИСТЕМЫ", "Кэш файловой системы ускоряет git status в больших папках "
            + "(PerformanceTweaksFSCache=Enabled).", true,
            "PerformanceTweaksFSCache", "Enabled", "Disabled"),
        new("symlinks", "СИМВОЛЬНЫЕ ССЫЛКИ", "Символические ссылки в репозиториях (EnableSymlinks=Enabled). Для "
            + "создания ссылок Windows нужен режим разработчика или права администратора; по умолчанию выключено.",
            false, "EnableSymlinks", "Enabled", "Disabled"),
        new("menu", "МЕНЮ ПРОВОДНИКА", "«Open Git Bash here» и «Open Git GUI here» в меню папок (компоненты "
            + "ext\\shellhere, ext\\guihere).", true,
            Components: ["ext", "ext\\shellhere", "ext\\guihere"]),
        new("lfs", "GIT LFS", "Git Large File Storage: большие файлы в репозиториях (компонент gitlfs).", true,
            Components: ["gitlfs"]),
        new("assoc", "АССОЦИАЦИИ", "Файлы .gitconfig и .sh открываются средствами Git (компоненты assoc, "
            + "assoc_sh).", true,
            Components: ["assoc", "assoc_sh"]),
        new("wt", "ПРОФИЛЬ В TERMINAL", "Профиль Git Bash в Windows Terminal (компонент windowsterminal).", true,
            Components: ["windowsterminal"]),
        new("desktop", "ЯРЛЫК НА СТОЛЕ", "Ярлык Git Bash на рабочем столе (компонент icons\\desktop).", false,
            Components: ["icons\\desktop"]),
    ];

    /// <summary>
    /// Start climbs two directory levels up from this path (cmd, then Git) to find git-bash.exe, so
    /// the system install is assumed to follow this layout.
    /// </summary>
    public static string SystemExe
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "cmd", "git.exe");

    /// <summary>
    /// Read from the settings key git.portable, falling back to a default folder from
    /// Paths.PortableDefault; PortableExe, DeployAsync and Start all build on it.
    /// </summary>
    public static string PortableDir(Settings s)
        => s.Folder("git.portable", Paths.PortableDefault("Git"));

    /// <summary>
    /// The portable package keeps git.exe in a cmd subfolder, the same layout as the system
    /// install.
    /// </summary>
    public static string PortableExe(Settings s) => Path.Combine(PortableDir(s), "cmd", "git.exe");

    /// <summary>Набор настроек Git: файл Git/gitconfig среди наборов. Ключи уходят в глобальную конфигурацию
    /// пользователя одним git config --global на ключ.</summary>
    public static string Preset => Path.Combine(Paths.Presets, "Git", "gitconfig");

    /// <summary>Два разных пакета: обычный установщик и портативный 7-Zip архив.</summary>
    private static string Pattern(string kind) => kind == "portable"
        ? "^PortableGit-(\\d+\\.\\d+\\.\\d+(?:\\.\\d+)?)-64-bit\\.7z\\.exe$"
        : "^Git-(\\d+\\.\\d+\\.\\d+(?:\\.\\d+)?)-64-bit\\.exe$";
    private static string Asset(string version, string kind) => kind == "portable"
        ? $"PortableGit-{version}-64-bit.7z.exe"
        : $"Git-{version}-64-bit.exe";

    /// <summary>2.54.0.windows.1 → 2.54.0; 2.54.0.windows.2 → 2.54.0.2.</summary>
    public static string Normalize(string text)
    {
        Match m = Regex.Match(text ?? "", @"(\d+\.\d+\.\d+)(?:\.windows\.(\d+))?");
        // Text with no version yields an empty string; VersionOf passes it on, and State reads an
        // empty version as not installed.
        if (!m.Success) return "";
        // Build 1 is dropped because Tag adds .windows.1 back whenever no fourth number is
        // present, so the two functions round-trip.
        return m.Groups[2].Success && m.Groups[2].Value != "1"
            ? m.Groups[1].Value + "." + m.Groups[2].Value
            : m.Groups[1].Value;
    }

    /// <summary>Нормализованная версия снова получает тег релиза: четвёртое число идёт в .windows.N, без него —
    /// .windows.1.</summary>
    public static string Tag(string version)
    {
        string[] parts = version.Split('.');
        return parts.Length == 4 ? $"v{parts[0]}.{parts[1]}.{parts[2]}.windows.{parts[3]}" : $"v{version}.windows.1";
    }

    public static string VersionOf(string exe)
    {
        // Reads the ProductVersion from the file's version resource instead of running git. Any
        // exception gives the same empty result as a missing file.
        try { return File.Exists(exe) ? Normalize(FileVersionInfo.GetVersionInfo(exe).ProductVersion ?? "") : ""; }
        catch { return ""; }
    }

    /// <summary>Выбор из настроек; без сохранённого выбора — OnByDefault.</summary>
    public static bool Wanted(Settings s, Choice c) => s.Option("git." + c.Id, c.OnByDefault);

    /// <summary>Аргументы установщика: фиксированная часть, выбранные компоненты и параметры /o:.</summary>
    public static List<string> Arguments(Settings s, string log)
    {
        // icons is always included; choices that carry Components add their ids only when wanted.
        // With the defaults, menu, lfs, assoc and wt add their ids, while desktop's icons\desktop
        // stays out.
        var components = new List<string> { "icons" };
        foreach (Choice c in Choices) if (c.Components is { } ids && Wanted(s, c)) components.AddRange(ids);
        // Fixed switches make the run silent, with no restart or cancel prompts, and set three /o:
        // options that no choice controls. The log path and the comma-joined component list are
        // quoted.
        var args = new List<string>
        {
            "/VERYSILENT", "/NORESTART", "/NOCANCEL", "/SP-", "/SUPPRESSMSGBOXES", "/CLOSEAPPLICATIONS",
            "/RESTARTAPPLICATIONS",
            "/LOG=\"" + log + "\"", "/COMPONENTS=\"" + string.Join(',', components) + "\"",
            "/o:SSHOption=OpenSSH", "/o:BashTerminalOption=MinTTY", "/o:GitPullBehaviorOption=Merge",
        };
        // Component-only choices keep the empty Key from the record defaults and are skipped here.
        // For example, with path turned off this adds /o:PathOption=BashOnly.
        foreach (Choice c in Choices) if (c.Key.Length > 0)
                args.Add("/o:" + c.Key + "=" + (Wanted(s, c) ? c.On : c.Off));
        return args;
    }

    public static KitState State(Settings s)
    {
        // Any mode other than portable probes the system git.exe.
        string mode = s.Mode(Id);
        string exe = mode == "portable" ? PortableExe(s) : SystemExe;
        string version = VersionOf(exe);
        (string version, string path) last = Kit.Downloaded(Pattern(mode)).FirstOrDefault();
        // Installed means a version was read. The reported location is the folder for portable and
        // git.exe itself for system.
        return new KitState(Id, mode, version.Length > 0, version,
            version.Length > 0 ? (mode == "portable" ? PortableDir(s) : exe) : "", Versions.Of(Id),
            last.version ?? "", last.path ?? "");
    }

    public static async Task<Latest?> LatestAsync(CancellationToken cancel)
    {
        // A missing tag gives null; DownloadAsync turns that into an exception.
        string? tag = await Net.LatestTagAsync(Repo, cancel);
        return tag is null ? null : new Latest(Normalize(tag), "", "");
    }

    /// <summary>Сумма sha256 файла из описания релиза; не прочитана — пустая строка, и файл не проверяется.</summary>
    private static async Task<string> DigestAsync(string version, string name, CancellationToken cancel)
    {
        // Loads the release description for the tag and looks for the asset with this exact name
        // and a digest property. Only a digest beginning with sha256: is returned, with that
        // 7-character prefix cut off; anything else ends in an empty string.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(
                await Net.GetTextAsync($"https://api.github.com/repos/{Repo}/releases/tags/{Tag(version)}", 25,
                    cancel));
            foreach (JsonElement asset in doc.RootElement.GetProperty("assets").EnumerateArray())
                if (asset.GetProperty("name").GetString() == name
                    && asset.TryGetProperty("digest", out JsonElement element))
                {
                    string digest = element.GetString() ?? "";
                    if (digest.StartsWith("sha256:")) return digest[7..];
                }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Only a cancellation from this token is rethrown. Any other failure, including a
            // cancellation from another source, is logged with the first line of its message and
            // ends in an empty digest.
            throw;
        }
        catch (Exception e)
        {
            Log.Warn(Lang.F("суммы релиза не прочитаны ({0}): файл не будет проверен", e.Message.Split('\n')[0]));
        }
        return "";
    }

    /// <summary>Скачивание установщика указанного вида (system — установщик, portable — архив) из релиза.</summary>
    public static async Task<string> DownloadAsync(string kind, Progress progress, CancellationToken cancel)
    {
        Log.Step(Lang.T("Git: узнаю свежую версию"));
        Latest latest = await LatestAsync(cancel) ?? throw new InvalidOperationException(
            Lang.T("GitHub не ответил: свежая версия Git неизвестна"));
        // Records the found release under Id; InstallAsync and DeployAsync later read it back
        // through Versions.Of.
        Versions.Put(Id, latest);
        string name = Asset(latest.Version, kind);
        Log.Info(Lang.F("свежая версия: {0}, файл: {1}", latest.Version, name));
        // The URL uses Tag of the normalized version, so 2.54.0 downloads from v2.54.0.windows.1.
        // The digest is fetched before FetchAsync starts.
        return await Kit.FetchAsync(
            $"https://github.com/{Repo}/releases/download/{Tag(latest.Version)}/{name}", name, Pattern(kind),
            await DigestAsync(latest.Version, name, cancel), progress, cancel);
    }

    /// <summary>Установка тихим режимом: компоненты и настройки по выбору, установщик запускается с запросом прав
    /// администратора. Код -1223 — запрос отменён.</summary>
    public static async Task InstallAsync(Settings s, bool force, Progress progress, Action<bool> stoppable,
        CancellationToken cancel)
    {
        string installed = VersionOf(SystemExe);
        string latestKnown = Versions.Of(Id);
        // Installation is skipped only when force is off, a version is installed, a latest version
        // is known and it is not newer. If no latest version has been recorded yet, the installer
        // path always runs.
        if (!force && installed.Length > 0 && latestKnown.Length > 0 && !Net.IsNewer(latestKnown, installed))
        {
            Log.Ok(Lang.F("Git {0} — последняя версия: установщик не нужен.", installed));
            // Even when the installer is skipped, the preset is still written into the global
            // config if git.settings is on.
            if (s.Option("git.settings", true)) ApplySettings(SystemExe);
            return;
        }

        string installer = await Kit.TakeOrDownloadAsync(Pattern("system"), latestKnown,
            () => DownloadAsync("system", progress, cancel));
        // The version is taken from the installer's file name for the log lines only.
        string version = Net.Number(Path.GetFileName(installer));
        Log.Step(Lang.F("Ставлю Git {0}", version));
        Log.Info(installed.Length > 0
            ? Lang.F("установлен: Git {0}", installed)
            : Lang.T("Git не установлен"));

        string log = Paths.InstallerLog("git-setup");
        List<string> args = Arguments(s, log);
        // The /LOG argument is left out of the logged command line.
        Log.Info(string.Join(' ', args.Where(a => !a.StartsWith("/LOG", StringComparison.Ordinal))));
        Log.Info(Lang.T("Windows спросит права администратора: установка идёт для всей машины."));
        progress("install", 0, 0);
        // Stopping is disabled while the elevated installer runs, because the cancellation token
        // is not passed to RunElevatedAsync.
        stoppable(false);
        int code = await Exec.RunElevatedAsync(installer, string.Join(' ', args), null);
        stoppable(true);
        if (code == -1223) throw new InvalidOperationException(
            Lang.T("права администратора не даны: ничего не установлено"));
        if (code != 0)
        {
            // Before throwing, error lines from the installer's own log are copied into the
            // program log.
            foreach (string line in Kit.LogErrors(log)) Log.Raw(line);
            throw new InvalidOperationException(Lang.F("установщик вернул код {0}. Подробности: {1}", code, log));
        }
        // An exit code of 0 is not enough: git.exe must also yield a version afterwards, or the
        // install counts as failed.
        string after = VersionOf(SystemExe);
        if (after.Length == 0) throw new InvalidOperationException(Lang.T("после установки git.exe не найден"));
        Log.Ok(Lang.F("Git {0} — {1}", after, SystemExe));
        if (s.Option("git.settings", true)) ApplySettings(SystemExe);
        Log.Ok(Lang.F("Готово. Лог установки: {0}", log));
    }

    /// <summary>Портативная установка: архив уже самораспаковывающийся 7-Zip, компоненты не меняются.</summary>
    public static async Task DeployAsync(Settings s, Progress progress, CancellationToken cancel)
    {
        string dir = PortableDir(s);
        // Kit.FolderProblem checks the target folder, using git-bash.exe as the marker file; any
        // message it returns aborts the deploy before anything is downloaded.
        string guard = Kit.FolderProblem(dir, "git-bash.exe");
        if (guard is not null) throw new InvalidOperationException(guard);
        // Deploy is refused while git, bash, mintty or git-bash processes run from this folder;
        // only the first PID is shown.
        var running = Exec.RunningFrom(dir, "git", "bash", "mintty", "git-bash");
        if (running.Count > 0) throw new InvalidOperationException(
            Lang.F("портативный Git запущен (PID {0}) — закройте его и повторите", running[0].Id));

        string archive = await Kit.TakeOrDownloadAsync(Pattern("portable"), Versions.Of(Id),
            () => DownloadAsync("portable", progress, cancel));

        progress("unpack", 0, 0);
        // Runs on the thread pool because the extraction callback blocks on RunAsync. The archive
        // unpacks into the stage folder passed by Kit.Deploy: -o sets the output folder and -y
        // answers prompts. The timeout is 20 × 60 × 1000 = 1,200,000 ms, or 20 minutes, and a
        // nonzero exit code throws inside the callback.
        await Task.Run(() => Kit.Deploy(Path.GetFileName(archive), stage =>
        {
            Directory.CreateDirectory(stage);
            ExecResult result = Exec
                .RunAsync(archive, "-o\"" + stage + "\" -y", null, cancel, timeoutMs: 20 * 60 * 1000)
                .GetAwaiter().GetResult();
            if (result.Code != 0) throw new InvalidOperationException(
                Lang.F("самораспаковка вернула код {0}", result.Code));
        }, dir, "git-bash.exe"), cancel);
        Log.Ok(Lang.F("Портативный Git {0}: {1}", VersionOf(PortableExe(s)), dir));
        // Uses the portable git.exe to write the global config, which both installs share.
        if (s.Option("git.settings", true)) ApplySettings(PortableExe(s));
        Log.Info(Lang.T("Портативный Git не в PATH: запуск — git-bash.exe в его папке или полным путём к "
            + "cmd\\git.exe. Глобальные настройки (~\\.gitconfig) у него общие с установленным."));
    }

    /// <summary>Git Bash: git-bash.exe в папке системного или портативного Git, запуск в домашней папке.</summary>
    public static bool Start(Settings s, bool portable)
    {
        // For the system install, SystemExe's parent is cmd and its grandparent is the Git root.
        // Returns false when git-bash.exe is missing, and otherwise returns Launch's result.
        string root = portable ? PortableDir(s) : Path.GetDirectoryName(Path.GetDirectoryName(SystemExe))!;
        string exe = Path.Combine(root, "git-bash.exe");
        return File.Exists(exe) && Exec.Launch(exe, "--cd-to-home");
    }

    /// <summary>Пары ключ-значение из набора: читает сам git (config -f --list); если git нет или он не справился —
    /// простой разбор файла по секциям.</summary>
    public static List<(string key, string value)> PresetKeys(string? git)
    {
        var keys = new List<(string key, string value)>();
        if (!File.Exists(Preset)) return keys;
        if (git is not null && File.Exists(git))
        {
            ExecResult result = Exec.RunAsync(git, ["config", "-f", Preset, "--list"]).GetAwaiter().GetResult();
            // When git exits successfully, its --list output is split by Pairs and the manual
            // parser below is skipped.
            if (result.Ok) return Pairs(result.Out);
        }
        // Stays empty until the first header, so key lines before any header are dropped.
        string section = "";
        foreach (string raw in File.ReadAllLines(Preset))
        {
            string line = raw.Trim();
            // Whole-line comments starting with # or ; are skipped; text after a value on the same
            // line is kept.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            // Accepts [section] and [section "sub"]; the subsection keeps its case while the section
            // and key names are lowercased.
            Match header = Regex.Match(line, "^\\[([^\\]\\s\"]+)(?:\\s+\"([^\"]*)\")?\\]$");
            // A header like [Remote "Origin"] gives remote.Origin, and [Core] gives core.
            if (header.Success) { section = header.Groups[2].Success
                ? header.Groups[1].Value.ToLowerInvariant() + "." + header.Groups[2].Value : header.Groups[1].Value.ToLowerInvariant(); continue; }
            // Lines with no '=' or starting with '=' are ignored. For example, "AutoCRLF =
            // \"true\"" under core gives ("core.autocrlf", "true"), with the key lowercased and
            // surrounding quotes trimmed from the value.
            int equals = line.IndexOf('=');
            if (equals > 0 && section.Length > 0)
                keys.Add((section + "." + line[..equals].Trim().ToLowerInvariant(),
                    line[(equals + 1)..].Trim().Trim('"')));
        }
        return keys;
    }

    /// <summary>
    /// Splits each line at its first '=', so a value that contains '=' stays whole. Trailing CR is
    /// removed and lines without '=' are skipped.
    /// </summary>
    private static List<(string key, string value)> Pairs(string text)
        => text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Contains('='))
            .Select(l => (l[..l.IndexOf('=')], l[(l.IndexOf('=') + 1)..])).ToList();

    /// <summary>Глобальные настройки Git (~\.gitconfig); нет git — пусто.</summary>
    public static Dictionary<string, string> GlobalKeys(string? git) => Keys(git, "config --global --list");

    /// <summary>Действующие настройки с учётом уровней системный, глобальный и местный; в каталоге не спрашивает.</summary>
    public static Dictionary<string, string> EffectiveKeys(string? git) => Keys(git, "config --list");

    private static Dictionary<string, string> Keys(string? git, string arguments)
    {
        // Keys compare case-insensitively and later lines overwrite earlier ones. With --list, a
        // key set at several levels keeps the value listed last, and a multi-valued key keeps only
        // its last value.
        var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // File.Exists returns false for null, so a null git gives an empty dictionary.
        if (!File.Exists(git)) return keys;
        // The exit code is not checked; only the Out text is parsed.
        string output = Exec.RunAsync(git!, arguments, workingDirectory: Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile)).GetAwaiter().GetResult().Out;
        foreach ((string key, string value) in Pairs(output)) keys[key] = value;
        return keys;
    }

    /// <summary>Вписывает набор в <c>git config --global</c>: пополняет имеющийся ~\.gitconfig (перед этим —
    /// резервная копия), своё не стирает; каждый ключ проверяется чтением обратно.</summary>
    public static void ApplySettings(string git)
    {
        Log.Step(Lang.T("Git: настройки Briterel"));
        if (!File.Exists(git)) throw new InvalidOperationException(
            Lang.T("git.exe не найден: сначала поставьте Git"));
        List<(string key, string value)> keys = PresetKeys(git);
        if (keys.Count == 0)
        {
            Log.Warn(Lang.F("в наборе нет настроек: {0}", Preset));
            return;
        }
        string? global = Environment.GetEnvironmentVariable("GIT_CONFIG_GLOBAL");
        // Backs up the file that git config --global writes to: GIT_CONFIG_GLOBAL when it is set
        // and non-empty, otherwise .gitconfig in the user profile.
        Kit.Backup(!string.IsNullOrEmpty(global)
            ? global
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gitconfig"));
        var failed = new List<string>();
        foreach ((string key, string value) in keys)
        {
            ExecResult set = Exec.RunAsync(git, ["config", "--global", key, value]).GetAwaiter().GetResult();
            // The read-back runs only after a successful write; otherwise check reuses the write
            // result, so the warning shows the write's exit code.
            ExecResult check = set.Ok
                ? Exec.RunAsync(git, ["config", "--global", "--get", key]).GetAwaiter().GetResult()
                : set;
            // Only the trailing newline is removed before the exact, case-sensitive comparison
            // with the preset value.
            string read = check.Out.TrimEnd('\r', '\n');
            if (set.Ok && check.Ok && read == value)
                Log.Ok("   " + key + " = " + value);
            else
            {
                Log.Warn(set.Ok
                    ? Lang.F("   {0}: записано «{1}», git читает «{2}»", key, value, read)
                    : Lang.F("   {0}: git вернул код {1}", key, set.Code));
                // The loop keeps going after a failure so the remaining keys are still written;
                // the exception at the end gives the count, for example 2 of 15, and lists the
                // keys.
                failed.Add(key);
            }
        }
        if (failed.Count > 0) throw new InvalidOperationException(
            Lang.F("не перенесено ключей: {0} из {1} — {2}", failed.Count, keys.Count, string.Join(", ", failed)));
    }

    /// <summary>
    /// A key counts as personal if it starts with one of these prefixes, in any letter case, or if
    /// its value contains '@' or the words token, password or secret. For example, user.email is
    /// dropped by its key, an alias value containing @{u} is dropped by the '@', and
    /// core.autocrlf=true is kept.
    /// </summary>
    public static bool Personal(string key, string value)
        => Regex.IsMatch(key, "^(user\\.|credential\\.|http\\.|https\\.|url\\.|safe\\.directory|includeif\\.|"
            + "include\\.|gpg\\.|sendemail\\.|github\\.|gitlab\\.)", RegexOptions.IgnoreCase)
            || value.Contains('@')
            || Regex.IsMatch(value, "(token|password|secret)", RegexOptions.IgnoreCase);

    /// <summary>Снимок настроек Git в набор: глобальные ключи без личных (Personal) пишутся командой
    /// git config -f --add во временный файл, который затем заменяет набор; старый набор сохраняется копией.</summary>
    public static void CaptureSettings(string git)
    {
        Log.Step(Lang.T("Git: беру настройки с машины"));
        if (!File.Exists(git)) throw new InvalidOperationException(
            Lang.T("git.exe не найден: сначала поставьте Git"));
        Dictionary<string, string> global = GlobalKeys(git);
        var kept = (from p in global where !Personal(p.Key, p.Value) select p).ToList();
        int skipped = global.Count - kept.Count;
        // When only personal keys remain, this throws before any backup or file write, so the
        // preset is left untouched.
        if (kept.Count == 0) throw new InvalidOperationException(
            Lang.T("в глобальных настройках Git нет ничего, кроме личного: набор не изменён"));
        Directory.CreateDirectory(Path.GetDirectoryName(Preset)!);
        Kit.Backup(Preset);
        string temp = Preset + ".new";
        // The temporary file starts with a comment header, and git then appends each key with
        // --add. Since the source is a dictionary, each key appears once.
        File.WriteAllText(temp, "# Briterel settings of Git: put into the global config key by key (git config"
            + " --global).\n# Taken from a machine; personal keys (user, credential, url, http) are never here.\n");
        foreach ((string key, string value) in kept)
        {
            ExecResult result = Exec
                .RunAsync(git, ["config", "-f", temp, "--add", key, value]).GetAwaiter().GetResult();
            if (!result.Ok)
            {
                // On a failed write the temporary file is deleted and the existing preset stays in
                // place; its backup has already been made.
                File.Delete(temp);
                throw new InvalidOperationException(
                    Lang.F("{0}: git вернул код {1} — набор не изменён", key, result.Code));
            }
        }
        // The preset is replaced only after every key has been written to the temporary file.
        File.Move(temp, Preset, overwrite: true);
        Log.Ok(Lang.F("в наборе ключей: {0}; личных и машинных пропущено: {1}", kept.Count, skipped));
    }

    /// <summary>Один выбор установщика Git for Windows: идентификатор, подпись кнопки, пояснение, состояние по
    /// умолчанию, параметр /o:Key со значениями On/Off или компоненты для /COMPONENTS.</summary>
    public sealed record Choice(string Id, string Label, string Tip, bool OnByDefault,
        string Key = "", string On = "", string Off = "", string[]? Components = null);

}
