/*
 * Gets Git for Windows either as a machine-wide install from the official installer or as a
 * portable copy unpacked from the self-extracting archive. It also moves settings between a preset
 * gitconfig and the user's global git config. DownloadAsync asks GitHub for the newest tag,
 * records it with Versions.Put, looks up the asset's SHA-256 digest and hands both to
 * Kit.FetchAsync. InstallAsync and DeployAsync reuse an archive matching Pattern or call
 * DownloadAsync, then run the installer with Arguments or unpack into a staging folder. After
 * either, ApplySettings writes preset keys into the global config, skipping keys changed since
 * they were last written, as remembered under PutId; CaptureSettings fills the preset from the
 * non-personal global keys.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldeVia.Core;

namespace SeldeVia.Kits;

/// <summary>
/// Git for Windows: the official installer and the self-extracting portable archive PortableGit.
/// Both come from the single release git-for-windows/git/releases/tag/v{V}.windows.{N}; the digests
/// of the files are read from that release's entry in the GitHub API.
/// </summary>
public static class GitKit
{
    /// <summary>
    /// Key under which the chosen mode and the last known release version of this kit are looked up
    /// (s.Mode, Versions.Of, Versions.Put).
    /// </summary>
    public const string Id = "git";

    public const string Repo = "git-for-windows/git";

    /// <summary>
    /// The installer's git.exe under Program Files\Git\cmd; Start finds git-bash.exe two folders
    /// above it.
    /// </summary>
    public static string SystemExe => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "cmd", "git.exe");

    /// <summary>
    /// The folder comes from the "git.portable" setting with a default; PortableExe assumes the
    /// same cmd\git.exe layout as the installed copy.
    /// </summary>
    public static string PortableDir(Settings s) => s.Folder("git.portable", Paths.PortableDefault("Git"));
    public static string PortableExe(Settings s) => Path.Combine(PortableDir(s), "cmd", "git.exe");

    /// <summary>The settings of Git live in Presets\Git\gitconfig and are imported into the *global* config key by key —
    /// never by file content.</summary>
    public static string Preset => Path.Combine(Paths.Presets, "Git", "gitconfig");
    /// <summary>
    /// Follows GIT_CONFIG_GLOBAL so that PutId keys name the file that «git config --global»
    /// actually writes; an empty variable counts as unset, and a relative override is resolved
    /// against the current directory.
    /// </summary>
    static string GlobalFile
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable("GIT_CONFIG_GLOBAL");
            return string.IsNullOrEmpty(overridden) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gitconfig") : Path.GetFullPath(overridden);
        }
    }
    /// <summary>Key under which a written value is remembered: «git:&lt;file&gt;:&lt;section&gt;.&lt;key&gt;».</summary>
    static string PutId(string key) => "git:" + GlobalFile + ":" + key;

    static string Pattern(string kind) => kind == "portable" ? @"^PortableGit-(\d+\.\d+\.\d+(?:\.\d+)?)-64-bit\.7z\.exe$" : @"^Git-(\d+\.\d+\.\d+(?:\.\d+)?)-64-bit\.exe$";
    static string Asset(string version, string kind) => kind == "portable" ? $"PortableGit-{version}-64-bit.7z.exe" : $"Git-{version}-64-bit.exe";

    /// <summary>Version of git is «2.54.0.windows.1»; folders, files and GitHub don't need «.1»: only another index is kept.</summary>
    public static string Normalize(string text)
    {
        var m = Regex.Match(text ?? "", @"(\d+\.\d+\.\d+)(?:\.windows\.(\d+))?");
        return !m.Success ? "" : (m.Groups[2].Success && m.Groups[2].Value != "1") ? m.Groups[1].Value + "." + m.Groups[2].Value : m.Groups[1].Value;
    }

    /// <summary>2.54.0 => v2.54.0.windows.1.</summary>
    public static string Tag(string version)
    {
        var p = version.Split('.');
        return p.Length == 4 ? $"v{p[0]}.{p[1]}.{p[2]}.windows.{p[3]}" : "v" + version + ".windows.1";
    }

    /// <summary>What is installed in the folder: ProductVersion of git.exe.</summary>
    public static string VersionOf(string exe)
    {
        // A missing file, missing version info or any read failure gives "", which every caller
        // treats as «not installed».
        try { return File.Exists(exe) ? Normalize(System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).ProductVersion ?? "") : ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Option name is «git.» plus the choice Id, falling back to the choice's own default.
    /// </summary>
    public static bool Wanted(Settings s, Choice c) => s.Option("git." + c.Id, c.OnByDefault);

    /// <summary>
    /// Entries with a Key become installer switches /o:Key=On|Off; entries with Components add
    /// installer component names when wanted. No entry here has both.
    /// </summary>
    public static readonly Choice[] Choices =
    [
        new("path", "GIT В PATH", "Git в системном PATH: команда git работает в любой консоли, редакторе и скрипте (PathOption=Cmd). Выключено — только в Git Bash (BashOnly).", true, "PathOption", "Cmd", "BashOnly"),
        new("vscode", "РЕДАКТОР VS CODE", "Редактор сообщений коммитов — VS Code (EditorOption=VisualStudioCode). Выключено — Блокнот. Если VS Code не найден, установщик возьмёт Vim.", true, "EditorOption", "VisualStudioCode", "Notepad"),
        new("main", "ВЕТКА MAIN", "Первая ветка нового репозитория — main (DefaultBranchOption=main). Выключено — решает Git (master).", true, "DefaultBranchOption", "main", " "),
        new("crlf", "CRLF В WINDOWS", "Перевод строк: при выдаче — CRLF, в коммит — LF (CRLFOption=CRLFAlways, core.autocrlf=true). Выключено — как есть (CRLFCommitAsIs).", true, "CRLFOption", "CRLFAlways", "CRLFCommitAsIs"),
        new("gcm", "МЕНЕДЖЕР ПАРОЛЕЙ", "Git Credential Manager: пароли и токены GitHub и других серверов хранятся в диспетчере учётных данных Windows, вход — через браузер (UseCredentialManager=Enabled).", true, "UseCredentialManager", "Enabled", "Disabled"),
        new("winssl", "СЕРТИФИКАТЫ WINDOWS", "HTTPS через хранилище сертификатов Windows (CURLOption=WinSSL): корпоративные и свои корневые сертификаты работают без настройки. Выключено — OpenSSL со своим набором.", true, "CURLOption", "WinSSL", "OpenSSL"),
        new("fscache", "КЭШ ФАЙЛОВОЙ СИСТЕМЫ", "Кэш файловой системы ускоряет git status в больших папках (PerformanceTweaksFSCache=Enabled).", true, "PerformanceTweaksFSCache", "Enabled", "Disabled"),
        new("symlinks", "СИМВОЛЬНЫЕ ССЫЛКИ", "Символические ссылки в репозиториях (EnableSymlinks=Enabled). Для создания ссылок Windows нужен режим разработчика или права администратора; по умолчанию выключено.", false, "EnableSymlinks", "Enabled", "Disabled"),
        new("menu", "МЕНЮ ПРОВОДНИКА", "«Open Git Bash here» и «Open Git GUI here» в меню папок (компоненты ext\\shellhere, ext\\guihere).", true, Components: ["ext", "ext\\shellhere", "ext\\guihere"]),
        new("lfs", "GIT LFS", "Git Large File Storage: большие файлы в репозиториях (компонент gitlfs).", true, Components: ["gitlfs"]),
        new("assoc", "АССОЦИАЦИИ", "Файлы .gitconfig и .sh открываются средствами Git (компоненты assoc, assoc_sh).", true, Components: ["assoc", "assoc_sh"]),
        new("wt", "ПРОФИЛЬ В TERMINAL", "Профиль Git Bash в Windows Terminal (компонент windowsterminal).", true, Components: ["windowsterminal"]),
        new("desktop", "ЯРЛЫК НА СТОЛЕ", "Ярлык Git Bash на рабочем столе (компонент icons\\desktop).", false, Components: ["icons\\desktop"]),
    ];

    /// <summary>
    /// One option of the settings card: an installer switch /o:Key=On|Off, or a set of components.
    /// </summary>
    public sealed record Choice(string Id, string Label, string Tip, bool OnByDefault,
        string Key = "", string On = "", string Off = "", string[]? Components = null);

    public static List<string> Arguments(Settings s, string log)
    {
        var components = new List<string> { "icons" };
        // «icons» is always in the list. With all defaults:
        // icons,ext,ext\shellhere,ext\guihere,gitlfs,assoc,assoc_sh,windowsterminal; icons\desktop
        // only when that choice is on.
        foreach (var c in Choices.Where(c => c.Components != null && Wanted(s, c))) components.AddRange(c.Components!);
        var args = new List<string>
        {
            "/VERYSILENT", "/NORESTART", "/NOCANCEL", "/SP-",
            "/SUPPRESSMSGBOXES", "/CLOSEAPPLICATIONS", "/RESTARTAPPLICATIONS",
            "/LOG=\"" + log + "\"", "/COMPONENTS=\"" + string.Join(',', components) + "\"",
            // Fixed installer options.
            "/o:SSHOption=OpenSSH", "/o:BashTerminalOption=MinTTY", "/o:GitPullBehaviorOption=Merge",
        };
        // Every keyed choice emits a switch whether on or off, so the installer always gets an
        // explicit answer; with defaults the symlinks choice gives /o:EnableSymlinks=Disabled.
        foreach (var c in Choices.Where(c => c.Key.Length > 0)) args.Add("/o:" + c.Key + "=" + (Wanted(s, c) ? c.On : c.Off));
        return args;
    }

    /// <summary>Git card: is Git for Windows installed, which version, and which archive is already downloaded.</summary>
    public static KitState State(Settings s)
    {
        // The mode selects which git.exe is probed; for portable the reported location is the
        // folder, for system the exe itself, and empty when nothing is found.
        var mode = s.Mode(Id);
        // Portable mode shows its own copy.
        var exe = mode == "portable" ? PortableExe(s) : SystemExe;
        var have = VersionOf(exe);
        // Only the first downloaded file matching this mode's pattern is reported; with none, the
        // default result has null fields that become empty strings below.
        var archive = Kit.Downloaded(Pattern(mode)).FirstOrDefault();
        return new KitState(Id, mode, have.Length > 0, have, have.Length > 0 ? (mode == "portable" ? PortableDir(s) : exe) : "",
            Versions.Of(Id), archive.Path ?? "", archive.Version ?? "");
    }

    /// <summary>Latest GitHub release. Digests of the release files are separately in <see cref="DigestAsync"/>.</summary>
    public static async Task<Latest?> LatestAsync(CancellationToken cancel)
    {
        // Null when no tag is returned; only the normalized version is filled, the other two
        // fields stay empty because digests come from DigestAsync.
        var name = await Net.LatestTagAsync(Repo, cancel);
        return name == null ? null : new Latest(Normalize(name), "", "");
    }

    /// <summary>
    /// Looks up the release by Tag(version) and returns the hex part after «sha256:» of the asset
    /// whose name matches exactly. A cancellation requested through the token propagates; any other
    /// failure, including an OperationCanceledException from elsewhere, is only logged with its
    /// first message line.
    /// </summary>
    static async Task<string> DigestAsync(string version, string name, CancellationToken cancel)
    {
        try
        {
            var json = await Net.GetTextAsync(
                "https://api.github.com/repos/git-for-windows/git/releases/tags/" + Tag(version), 25, cancel);
            using var doc = JsonDocument.Parse(json);
            foreach (var a in doc.RootElement.GetProperty("assets").EnumerateArray())
                if (a.GetProperty("name").GetString() == name
                    && a.TryGetProperty("digest", out var dg) && dg.GetString() is { } d && d.StartsWith("sha256:"))
                    return d[7..];
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception ex) { Log.Warn(Lang.F("суммы релиза не прочитаны ({0}): файл не будет проверен", ex.Message.Split('\n')[0])); }
        // Also reached when no asset matches or it has no sha256 digest; the logged warning says
        // the file then goes unchecked.
        return "";
    }

    /// <summary>Download of the Git for Windows release: «system» — 64-bit installer, «portable» — self-extracting 7z.</summary>
    public static async Task<string> DownloadAsync(string kind, Progress progress, CancellationToken cancel)
    {
        Log.Step(Lang.T("Git: узнаю свежую версию"));
        // Versions.Put stores the version just seen, so State and a later InstallAsync compare
        // against it without asking GitHub again.
        var fresh = await LatestAsync(cancel) ?? throw new InvalidOperationException(Lang.T("GitHub не ответил: свежая версия Git неизвестна"));
        Versions.Put(Id, fresh);
        var name = Asset(fresh.Version, kind);
        Log.Info(Lang.F("свежая версия: {0}, файл: {1}", fresh.Version, name));
        // The digest is fetched before the download so FetchAsync receives it; an empty one comes
        // from DigestAsync's failure paths.
        var hash = await DigestAsync(fresh.Version, name, cancel);
        return await Kit.FetchAsync($"https://github.com/{Repo}/releases/download/{Tag(fresh.Version)}/{name}",
            name, Pattern(kind), hash, progress, cancel);
    }

    /// <summary>
    /// Installation of Git for Windows: the official installer, silently.
    /// Switches: /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL /SP-
    /// /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /LOG="…" /COMPONENTS="…".
    /// The installer runs with administrator rights.
    /// </summary>
    public static async Task InstallAsync(Settings s, bool force, Progress progress, Action<bool> stoppable, CancellationToken cancel)
    {
        // Without force, the installer is skipped only when both versions are known and the
        // available one is not newer; if either is unknown it installs. Settings are still applied
        // when the «git.settings» option (default on) is set.
        var installed = VersionOf(SystemExe);
        var available = Versions.Of(Id);
        if (!force && installed.Length > 0 && available.Length > 0 && !Net.IsNewer(available, installed))
        {
            Log.Ok(Lang.F("Git {0} — последняя версия: установщик не нужен.", installed));
            if (s.Option("git.settings", true)) ApplySettings(SystemExe, true);
            return;
        }
        // Reuses a downloaded installer for the known version or downloads one; the log shows the
        // version parsed from the file name, which may differ from Versions.Of.
        var archive = await Kit.TakeOrDownloadAsync(Pattern("system"), available, () => DownloadAsync("system", progress, cancel));
        var disk = Net.Number(Path.GetFileName(archive));
        Log.Step(Lang.F("Ставлю Git {0}", disk));
        Log.Info(installed.Length > 0 ? Lang.F("установлен: Git {0}", installed) : Lang.T("Git не установлен"));
        var log = Paths.InstallerLog("git-setup");
        var args = Arguments(s, log);
        // The /LOG switch is left out of the logged command line.
        Log.Info(string.Join(' ', args.Where(a => !a.StartsWith("/LOG", StringComparison.Ordinal))));
        Log.Info(Lang.T("Windows спросит права администратора: установка идёт для всей машины."));
        progress("install", 0, 0);
        // Stopping is switched off while the elevated installer runs, since RunElevatedAsync gets
        // no cancellation token, and back on once it returns.
        stoppable(false);
        var code = await Exec.RunElevatedAsync(archive, string.Join(' ', args));
        stoppable(true);
        // -1223 is handled as refused administrator rights; any other non-zero code first copies
        // the error lines found in the installer log into the program log.
        if (code == -1223) throw new InvalidOperationException(Lang.T("права администратора не даны: ничего не установлено"));
        if (code != 0)
        {
            foreach (var l in Kit.LogErrors(log)) Log.Raw(l);
            throw new InvalidOperationException(Lang.F("установщик вернул код {0}. Подробности: {1}", code, log));
        }
        // A zero exit code is not enough: git.exe must also report a readable version afterwards.
        var now = VersionOf(SystemExe);
        if (now.Length == 0) throw new InvalidOperationException(Lang.T("после установки git.exe не найден"));
        Log.Ok(Lang.F("Git {0} — {1}", now, SystemExe));
        if (s.Option("git.settings", true)) ApplySettings(SystemExe, true);
        Log.Ok(Lang.F("Готово. Лог установки: {0}", log));
    }

    /// <summary>Portable Git: the self-extracting 7z is unpacked into the selected folder.</summary>
    public static async Task DeployAsync(Settings s, Progress progress, CancellationToken cancel)
    {
        // Kit.FolderProblem vets the target folder using git-bash.exe as the marker; any git,
        // bash, mintty or git-bash process started from that folder blocks the deploy, reporting
        // the first PID.
        var dir = PortableDir(s);
        var mismatch = Kit.FolderProblem(dir, "git-bash.exe");
        if (mismatch != null) throw new InvalidOperationException(mismatch);
        var alive = Exec.RunningFrom(dir, "git", "bash", "mintty", "git-bash");
        if (alive.Count > 0) throw new InvalidOperationException(
            Lang.F("портативный Git запущен (PID {0}) — закройте его и повторите", alive[0].Id));
        var archive = await Kit.TakeOrDownloadAsync(Pattern("portable"), Versions.Of(Id), () => DownloadAsync("portable", progress, cancel));
        // Kit.RefuseOlder gets the deployed version ("" when none) and the archive's version
        // parsed from its file name.
        Kit.RefuseOlder("Git", VersionOf(PortableExe(s)), Net.Number(Path.GetFileName(archive)));
        progress("unpack", 0, 0);
        // Kit.Deploy receives a callback that fills a staging folder, plus the destination and
        // marker file; it runs on the thread pool because the callback blocks on RunAsync.
        await Task.Run(() => Kit.Deploy(Path.GetFileName(archive), stage =>
        {
            Directory.CreateDirectory(stage);
            // Self-extracting 7z: -o is the target folder, -y answers yes to everything.
            var r = Exec.RunAsync(archive, $"-o\"{stage}\" -y", null, cancel, null, null, null, 1200_000).GetAwaiter().GetResult();
            if (r.Code != 0) throw new InvalidOperationException(Lang.F("самораспаковка вернула код {0}", r.Code));
        }, dir, "git-bash.exe", []), cancel);
        Log.Ok(Lang.F("Портативный Git {0}: {1}", VersionOf(PortableExe(s)), dir));
        // The portable git writes the same global config file as an installed one, so its settings
        // affect both.
        if (s.Option("git.settings", true)) ApplySettings(PortableExe(s), true);
        Log.Info(Lang.T("Портативный Git не в PATH: запуск — git-bash.exe в его папке или полным путём к cmd\\git.exe. Глобальные настройки (~\\.gitconfig) у него общие с установленным."));
    }

    /// <summary>Launch of Git Bash from the installed Git or from the deployed portable one.</summary>
    public static bool Start(Settings s, bool portable)
    {
        // SystemExe's grandparent is the install root, e.g. Program Files\Git\git-bash.exe; false
        // when git-bash.exe is missing, otherwise whatever Exec.Launch returns. --cd-to-home opens
        // the shell in the home folder.
        var bash = portable ? Path.Combine(PortableDir(s), "git-bash.exe") : Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(SystemExe))!, "git-bash.exe");
        return File.Exists(bash) && Exec.Launch(bash, "--cd-to-home");
    }

    /// <summary>Keys of the preset gitconfig: read by git when it is there, otherwise parsed by section and subsection.</summary>
    public static List<(string Key, string Value)> PresetKeys(string? git)
    {
        // An absent preset gives an empty list. git's own parser is preferred; the hand parser
        // below is used when git is missing or «config -f --list» fails.
        var keys = new List<(string, string)>();
        if (!File.Exists(Preset)) return keys;
        if (git != null && File.Exists(git))
        {
            var flat = Exec.RunAsync(git, new[] { "config", "-f", Preset, "--list" }, null, default, null, null, null, 15_000).GetAwaiter().GetResult();
            if (flat.Ok) return Pairs(flat.Out);
        }
        var section = "";
        foreach (var raw in File.ReadAllLines(Preset))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            // Matches [section] or [section "sub"]; e.g. [Remote "Origin"] sets section to
            // remote.Origin. Lines before any header, or without «=» after at least one character,
            // are skipped, so bare boolean keys are not picked up here.
            var m = Regex.Match(line, @"^\[([^\]\s""]+)(?:\s+""([^""]*)"")?\]$");
            if (m.Success) { section = m.Groups[2].Success ? m.Groups[1].Value.ToLowerInvariant() + "." + m.Groups[2].Value : m.Groups[1].Value.ToLowerInvariant(); continue; }
            var eq = line.IndexOf('=');
            if (eq <= 0 || section.Length == 0) continue;
            // Section and key names are lowercased, as git prints them; the subsection keeps its case.
            // A value loses surrounding spaces and double quotes.
            keys.Add((section + "." + line[..eq].Trim().ToLowerInvariant(), line[(eq + 1)..].Trim().Trim('"')));
        }
        return keys;
    }

    /// <summary>
    /// Splits each line at its first «=», so values keep later ones: «alias.lg=log --format=%h»
    /// gives ("alias.lg", "log --format=%h"); lines without «=» are dropped.
    /// </summary>
    static List<(string, string)> Pairs(string text) => text
        .Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Contains('=')).Select(l => (l[..l.IndexOf('=')], l[(l.IndexOf('=') + 1)..])).ToList();

    public static Dictionary<string, string> GlobalKeys(string? git) => Keys(git, "config --global --list");
    public static Dictionary<string, string> EffectiveKeys(string? git) => Keys(git, "config --list");
    /// <summary>
    /// Key lookup ignores case; when git lists a key several times the last value wins. Empty when
    /// git is missing. The user profile is passed to Exec.RunAsync, so the listing does not depend
    /// on the program's current directory.
    /// </summary>
    static Dictionary<string, string> Keys(string? git, string arguments)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (git == null || !File.Exists(git)) return dict;
        var list = Exec.RunAsync(git, arguments, null, default, null, null, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), 15_000).GetAwaiter().GetResult();
        foreach (var (key, value) in Pairs(list.Out)) dict[key] = value;
        return dict;
    }

    /// <summary>
    /// Settings from the preset go into the *global* config key by key with «git config --global», each checked by reading it back.
    /// When guarded, a key whose value was changed since this program set it is left as it is.
    /// </summary>
    public static void ApplySettings(string? git, bool guarded = false)
    {
        Log.Step(Lang.T("Git: настройки Briterel"));
        if (git == null || !File.Exists(git)) throw new InvalidOperationException(Lang.T("git.exe не найден: сначала поставьте Git"));
        var preset = PresetKeys(git);
        if (preset.Count == 0) { Log.Warn(Lang.F("в наборе нет настроек: {0}", Preset)); return; }
        // The global keys are read once, before any write, and only when guarded.
        var now = guarded ? GlobalKeys(git) : null;
        // The global file is backed up before the first key is written.
        Kit.Backup(GlobalFile);
        var failed = new List<string>();
        foreach (var (key, value) in preset)
        {
            // Skipped only when the key exists, differs from the preset, and
            // Kit.ValueChangedSincePut says the current value is not what was remembered under
            // PutId; missing or already-equal keys are written.
            if (now != null && now.TryGetValue(key, out var current) && current != value && Kit.ValueChangedSincePut(PutId(key), current))
            {
                Log.Info(Lang.F("   оставлен как есть: {0} = {1} — менялся после того, как его поставила эта программа", key, current));
                continue;
            }
            var set = Exec.RunAsync(git, new[] { "config", "--global", key, value }, null, default, null, null, null, 15_000).GetAwaiter().GetResult();
            // When the write fails, check is the same failed result; otherwise the value is read
            // back with --get and compared without its trailing newline.
            var check = set.Ok ? Exec.RunAsync(git, new[] { "config", "--global", "--get", key }, null, default, null, null, null, 15_000).GetAwaiter().GetResult() : set;
            var written = check.Out.TrimEnd('\r', '\n');
            // Only a value that reads back exactly is remembered for the guard; any mismatch or
            // non-zero code lands in failed.
            if (set.Ok && check.Ok && written == value) { Log.Ok("   " + key + " = " + value); Kit.RememberValue(PutId(key), value); }
            else { Log.Warn(set.Ok ? Lang.F("   {0}: записано «{1}», git читает «{2}»", key, value, written) : Lang.F("   {0}: git вернул код {1}", key, set.Code)); failed.Add(key); }
        }
        // Throws only after every key has been tried, naming each one that failed.
        if (failed.Count > 0) throw new InvalidOperationException(Lang.F("не перенесено ключей: {0} из {1} — {2}", failed.Count, preset.Count, string.Join(", ", failed)));
    }

    /// <summary>
    /// Keys and values that are personal or machine-specific (login, credentials, tokens, URLs): never taken into the preset.
    /// </summary>
    public static bool Personal(string key, string value) =>
        Regex.IsMatch(key, @"^(user\.|credential\.|http\.|https\.|url\.|safe\.directory|includeif\.|include\.|gpg\.|sendemail\.|github\.|gitlab\.)", RegexOptions.IgnoreCase)
        || value.Contains('@') || Regex.IsMatch(value, @"(token|password|secret)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Non-personal global keys go into a temporary file next to the preset via «git config -f
    /// --add», so git does the quoting; with nothing left to capture it throws before touching the
    /// preset.
    /// </summary>
    public static void CaptureSettings(string git)
    {
        Log.Step(Lang.T("Git: беру настройки с машины"));
        if (!File.Exists(git)) throw new InvalidOperationException(Lang.T("git.exe не найден: сначала поставьте Git"));
        var all = GlobalKeys(git);
        var captured = all.Where(p => !Personal(p.Key, p.Value)).ToList();
        var skipped = all.Count - captured.Count;
        if (captured.Count == 0)
            throw new InvalidOperationException(Lang.T("в глобальных настройках Git нет ничего, кроме личного: набор не изменён"));
        Directory.CreateDirectory(Path.GetDirectoryName(Preset)!);
        Kit.Backup(Preset);
        var tmp = Preset + ".new";
        // Header comments come first; --add appends keys in the order GlobalKeys enumerates them,
        // one value per key.
        File.WriteAllText(tmp, "# Briterel settings of Git: put into the global config key by key (git config --global).\n# Taken from a machine; personal keys (user, credential, url, http) are never here.\n");
        foreach (var (key, value) in captured)
        {
            var set = Exec.RunAsync(git, new[] { "config", "-f", tmp, "--add", key, value }, null, default, null, null, null, 15_000).GetAwaiter().GetResult();
            // The first failing key deletes the temporary file and throws, leaving the preset as
            // it was.
            if (!set.Ok) { File.Delete(tmp); throw new InvalidOperationException(Lang.F("{0}: git вернул код {1} — набор не изменён", key, set.Code)); }
        }
        File.Move(tmp, Preset, true);
        // Captured values count as set by this program: the guard treats them as its own.
        foreach (var (key, value) in captured) Kit.RememberValue(PutId(key), value);
        Log.Ok(Lang.F("в наборе ключей: {0}; личных и машинных пропущено: {1}", captured.Count, skipped));
    }
}
