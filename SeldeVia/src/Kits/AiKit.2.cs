using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldeVia.Core;
using Microsoft.Win32;

namespace SeldeVia.Kits;

/// <summary>
/// Программы-агенты, которые живут в консоли: установка, вход в аккаунт,
/// обновление тем, что умеет сама программа.
///
/// Вход во всех трёх — по подписке, в браузере; своего токена внутри системы
/// ни один не просит: хранят его в своём же файле после входа.
/// Claude и Codex ставятся скриптами их авторов;
/// Grok Build отдаётся тому же скрипту, но обновление идёт подкомандой самой
/// программы (<c>grok update</c>).
/// </summary>
public static class AiKit {
    public const string Id = "ai";

    /// <summary>Описание агента: откуда ставится, где лежит и какими командами с ним работать.</summary>
    public sealed record Agent(
        string Id,
        string Name,
        // Ключ значка агента.
        string Logo,
        string Script,
        string LatestUrl,
        string[] Exes,
        string ExeName,
        // Аргументы обновления самой программы; пусто — обновляется скриптом.
        string Update,
        string Login,
        string Logout,
        Func<string> AuthFile,
        // Page with the program's own instructions, for the help card.
        string Site,
        string Note);

    public static readonly Agent[] Agents = [
        new("claude", "Claude Code", "claude",
            "https://claude.ai/install.ps1",
            "https://downloads.claude.ai/claude-code-releases/latest",
            [Path.Combine(Home, ".local", "bin", "claude.exe")],
            "claude.exe", "update", "auth login", "auth logout",
            () => Path.Combine(Home, ".claude", ".credentials.json"),
            "https://code.claude.com/docs",
            "Агент Anthropic в консоли. Вход — по подписке Claude (Pro, Max, Team, Enterprise) в браузере; с ключом API счёт идёт отдельно. Обновляется сам и командой claude update."),
        new("codex", "Codex", "openai",
            "https://chatgpt.com/codex/install.ps1",
            "https://releases.openai.com/codex/channels/latest",
            [Path.Combine(LocalAppData, "Programs", "OpenAI", "Codex", "bin", "codex.exe")],
            "codex.exe", "",
            "login", "logout",
            () => Path.Combine(Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } ch ? ch : Path.Combine(Home, ".codex"), "auth.json"),
            "https://developers.openai.com/codex/cli",
            "Агент OpenAI в консоли. Вход — по аккаунту ChatGPT в браузере (codex login). Обновление — тем же установщиком, он заменяет версию."),
        new("grok", "Grok Build", "grok",
            "https://x.ai/cli/install.ps1",
            "https://x.ai/cli/stable",
            [Path.Combine(Home, ".grok", "bin", "grok.exe")],
            "grok.exe", "update",
            "login --oauth", "logout",
            () => Path.Combine(Home, ".grok", "auth.json"),
            "https://x.ai/cli",
            "Агент xAI в консоли (Grok Build CLI); на нём же работает панель Grok в VS Code. Вход — по подписке SuperGrok или X Premium+ в браузере (grok login). Обновляется командой grok update.")];

    /// Версия exe не запускается заново на каждый показ экрана —
    /// кэшируем по файлу и его дате изменения.
    private static readonly ConcurrentDictionary<string, (DateTime written, string version)> Known =
        new(StringComparer.OrdinalIgnoreCase);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint window, uint message,
                                                  nint wParam, string lParam,
                                                  uint flags, uint timeout, out nint result);

    // ── где что живёт ──
    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>По каким путям искать исполняемый файл. Первый делает Exes, дальше — PATH.</summary>
    public static string FindExe(Agent a)
        => a.Exes.FirstOrDefault(File.Exists) ?? Exec.Which(a.ExeName) ?? (a.Id == "codex" ? Exec.Which("codex.cmd") : null)
        ?? "";

    /// <returns>Номер версии из того, что напечатала сама программа на <c>--version</c>.</returns>
    public static string VersionOf(string exe) {
        // Returns "" without running anything when there is no path or no file.
        if (exe.Length == 0 || !File.Exists(exe)) return "";
        var written = File.GetLastWriteTimeUtc(exe);
        // A hit only counts while the file's write time is unchanged, so an update that replaces
        // the exe forces a fresh run. An empty result is cached as well.
        if (Known.TryGetValue(exe, out var hit) && hit.written == written) return hit.version;
        // A .cmd file can't be started directly, so it runs through cmd.exe. /d skips AutoRun. cmd
        // /c strips the outer pair of quotes, which leaves the quoted path intact.
        var run = exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
            ? new {
                exe = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                arguments = "/d /c \"\"" + exe + "\" --version\""
            }
            : new { exe, arguments = "--version" };
        // This blocks the calling thread for up to 20 s per uncached exe.
        var result = Exec.RunAsync(run.exe, run.arguments, timeoutMs: 20000)
            .GetAwaiter().GetResult();
        var version = Net.Number(result.Out);
        Known[exe] = (written, version);
        return version;
    }

    public sealed record AgentState(Agent Agent, string Exe, string Version, string Latest, bool SignedIn) {
        public bool Installed  => Exe.Length > 0;
        public bool? Newer     => Versions.Newer(Version, Latest);
    }

    public static List<AgentState> States()
        => Agents.Select(a => {
            var exe = FindExe(a);
            return new AgentState(a, exe, VersionOf(exe), Versions.Of("ai." + a.Id),
                File.Exists(a.AuthFile()));
        }).ToList();

    public static KitState State(Settings s) {
        var states = States();
        var installed = states.Count(x => x.Installed);
        // An auth file left by an agent that is not installed is not counted.
        var signedIn = states.Count(x => x.Installed && x.SignedIn);
        // false if any agent is missing or any is behind. true only when every comparison says not
        // newer. null when some comparison is unknown (Newer is null) and none is behind.
        bool? allCurrent = installed < states.Count ? false
            : states.Any(x => x.Newer == true) ? false
            : states.All(x => x.Newer == false) ? true : null;
        return new(Id, "system", installed > 0, $"{installed}/{states.Count}", "", "", "", "") {
            Summary = Lang.F("{0} из {1} · вход {2}", installed, states.Count, signedIn),
            AllCurrent = allCurrent,
        };
    }

    /// <summary>
    /// Что отдают сами авторы: голую строку версии или JSON с полем
    /// <c>tag_name</c> или <c>version</c>.
    /// </summary>
    public static async Task<Latest?> LatestAsync(Agent a, CancellationToken cancel) {
        var raw = (await Net.GetTextAsync(a.LatestUrl, timeoutSec: 25, cancel: cancel)).Trim();
        // Input is treated as JSON only when it starts with '{'. tag_name wins over version; if
        // neither is present, the result is "" and the method returns null.
        if (raw.StartsWith('{')) {
            using var doc = JsonDocument.Parse(raw);
            raw = doc.RootElement.TryGetProperty("tag_name", out var tag) ? tag.GetString() ?? ""
                : doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
        }
        var version = Net.Number(raw);
        return version.Length > 0 ? new(version, "", "") : null;
    }

    // ── запуск скриптов авторов ──

    /// <summary>
    /// Окружение под скрипты авторов: без телеметрии PowerShell, в его собственном PATH.
    /// Путь берётся свежий, а не из окружения процесса.
    /// </summary>
    private static Dictionary<string, string> ScriptEnvironment()
        => new() {
            ["POWERSHELL_TELEMETRY_OPTOUT"] = "1",
            ["Path"] = Environment.SystemDirectory + ";"
                     + Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0") + ";"
                     + Exec.FreshPath(),
        };

    /// <summary>
    /// Авторы дают <c>irm ссылка | iex</c>. Вызов кодируется в Base64 [UTF-16LE]
    /// и исполняется как `-EncodedCommand` — это полностью обходит экранирование кавычек и путей.
    /// Ошибка скрипта даёт код выхода 1.
    /// </summary>
    private static async Task<int> RunScriptAsync(Agent a, CancellationToken cancel) {
        var powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        // *>&1 merges every PowerShell stream into the output so onLine sees warnings and errors
        // too. Width 300 stops Out-String wrapping long lines. The catch turns a terminating error
        // into exit code 1.
        var script = "[Console]::OutputEncoding=[Text.Encoding]::UTF8; "              // кириллица из ответов сервера
                   + "$ProgressPreference='SilentlyContinue'; "                       // без прогресса irm в консоли
                   + "[Net.ServicePointManager]::SecurityProtocol=[Net.SecurityProtocolType]::Tls12; "
                   + $"try {{ & {{ irm '{a.Script}' | iex }} *>&1 | Out-String -Stream -Width 300 }} "
                   + "catch { $_ | Out-String -Stream -Width 300; exit 1 }";
        // -EncodedCommand expects Base64 of UTF-16LE, which is what Encoding.Unicode produces.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        Log.Info($"irm {a.Script} | iex");
        var r = await Exec.RunAsync(powershell,
            $"-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}",
            onLine: line => { if (Clean(line) is { Length: > 0 } c) Log.Raw("   " + c); },
            cancel: cancel, encoding: System.Text.Encoding.UTF8,
            environment: ScriptEnvironment(), workingDirectory: Home, timeoutMs: 20 * 60 * 1000);
        return r.Code;
    }

    /// <summary>
    /// Strips ANSI CSI sequences such as ESC[32m or ESC[?25l, so colour and cursor codes don't
    /// reach the log.
    /// </summary>
    private static string Clean(string line) => Regex.Replace(line, @"\x1B\[[0-9;?]*[A-Za-z]", "").Trim();

    /// <summary>Ставит программу или обновляет её.</summary>
    public static async Task InstallAsync(Agent a, bool force, CancellationToken cancel) {
        var exe = FindExe(a);
        var version = VersionOf(exe);
        var latest = Versions.Of("ai." + a.Id);
        // The agent is skipped only when it is installed, not forced, and the latest version is
        // known and not newer. An unknown latest version ("") falls through to an update. PATH is
        // still ensured on the skip path.
        if (exe.Length > 0 && !force && latest.Length > 0 && !Net.IsNewer(latest, version)) {
            Log.Ok(Lang.F("{0} {1} — последняя версия.", a.Name, version));
            EnsureInUserPath(Path.GetDirectoryName(exe));
            return;
        }
        // The agent's own update command is used only when it is installed and Update is
        // non-empty. Codex has an empty Update, so it always goes through the script. A failure
        // here only warns; the check after the install decides.
        if (exe.Length > 0 && a.Update.Length > 0) {
            Log.Step(Lang.F("{0} {1}: обновляю его собственной командой", a.Name, version));
            Log.Info($"{a.ExeName} {a.Update}");
            var r = await Exec.RunAsync(exe, a.Update,
                onLine: line => { if (Clean(line) is { Length: > 0 } c) Log.Raw("   " + c); },
                cancel: cancel, encoding: System.Text.Encoding.UTF8, workingDirectory: Home,
                timeoutMs: 20 * 60 * 1000);
            if (r.Code != 0) Log.Warn(Lang.F("   {0} {1} вернул код {2}", a.ExeName, a.Update, r.Code));
        } else {
            Log.Step(exe.Length > 0 ? Lang.F("{0} {1}: обновляю установщиком авторов", a.Name, version)
                                    : Lang.F("{0}: ставлю установщиком авторов", a.Name));
            var code = await RunScriptAsync(a, cancel);
            // Unlike the update command, a failing script aborts the install.
            if (code != 0) throw new InvalidOperationException(Lang.F("установщик {0} вернул код {1}", a.Name, code));
        }
        // Searched again because the installer may put the exe on a different path than before.
        var after = FindExe(a);
        if (after.Length == 0) throw new InvalidOperationException(Lang.F("{0}: после установки программа не найдена", a.Name));
        Log.Ok(Lang.F("{0} {1} — {2}", a.Name, VersionOf(after), after));
        EnsureInUserPath(Path.GetDirectoryName(after));
    }

    /// <summary>
    /// Дописывает папку в PATH пользователя в реестре, если её там ещё нет,
    /// и оповещает систему, чтобы новые консоли нашли команду.
    /// </summary>
    /// <remarks>
    /// Пути сравниваются без учёта регистра — в Windows путь один.
    /// </remarks>
    public static void EnsureInUserPath(string dir) {
        try {
            var all = Exec.FreshPath().Split(';');
            // The check is made against Exec.FreshPath(), not the registry value. Trailing
            // backslashes are ignored, so "C:\x\" matches "C:\x". On a match, nothing is written
            // and no broadcast is sent.
            if (all.Any(p => string.Equals(p.Trim().TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) return;

            using var key = Registry.CurrentUser.CreateSubKey("Environment")!;
            // Reads the raw value so that entries like %USERPROFILE%\bin stay unexpanded. Writing
            // them back as ExpandString keeps them that way.
            var cur = key.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
            // An empty value becomes just dir. Otherwise a trailing ';' is dropped first, so
            // "C:\a;" plus dir gives "C:\a;dir", with no empty entry between them.
            key.SetValue("Path", cur.Length == 0 ? dir : cur.TrimEnd(';') + ";" + dir, RegistryValueKind.ExpandString);
            // Broadcasts WM_SETTINGCHANGE (0x001A) with "Environment" to every top-level window
            // (0xFFFF) so that new consoles see the new PATH. The 0x0002 flag is SMTO_ABORTIFHUNG,
            // so a hung window cannot block this call, and each window gets at most 3000 ms.
            SendMessageTimeout(new(0xFFFF), 0x001A, 0, "Environment", 0x0002, 3000, out _);
            Log.Ok(Lang.F("   {0} — в PATH пользователя: новые консоли найдут команду", dir));
        } catch (Exception e) { Log.Warn(Lang.F("   не добавил {0} в PATH пользователя: {1}", dir, e.Message)); }
    }

    /// <summary>Быстрое действие: поставить или догнать собственным установщиком авторов.</summary>
    public static async Task InstallAllAsync(IEnumerable<Agent> which, CancellationToken cancel) {
        var failed = new List<string>();
        foreach (var a in which) {
            cancel.ThrowIfCancellationRequested();
            try { await InstallAsync(a, force: false, cancel); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { Log.Error(Lang.F("{0}: {1}", a.Name, e.Message)); failed.Add(a.Name); }
        }
        // Thrown only after every agent has been tried, listing the names that failed.
        if (failed.Count > 0) throw new InvalidOperationException(Lang.F("не встали: {0}", string.Join(", ", failed)));
    }

    // ── вход по подписке ──

    // Вход по подписке — в отдельной консоли: авторы открывают браузер сами и ждут
    // подтверждения в консоли. Заголовок окна — имя агента.

    /// <summary>Входит по подписке в отдельной консоли.</summary>
    public static bool SignIn(Agent a) {
        var exe = FindExe(a);
        if (exe.Length == 0) { Log.Warn(Lang.F("{0} не установлен: входить нечем", a.Name)); return false; }
        Log.Step(Lang.F("{0}: вход — {1} {2}", a.Name, a.ExeName, a.Login));
        // /k keeps the console open after login. The whole command sits in one outer pair of
        // quotes, because cmd strips the first and last quote characters.
        return Exec.Launch(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
            $"/k \"title {a.Name} & \"{exe}\" {a.Login}\"", Home);
    }

    /// <summary>
    /// Выход из подписки — командой самой программы;
    /// её файл авторизации мы не трогаем.
    /// </summary>
    public static async Task SignOutAsync(Agent a, CancellationToken cancel) {
        var exe = FindExe(a);
        if (exe.Length == 0) return;
        Log.Step(Lang.F("{0}: выход — {1} {2}", a.Name, a.ExeName, a.Logout));
        // A .cmd wrapper goes through cmd /d /c, as in VersionOf.
        var wrapper = exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase);
        var r = await Exec.RunAsync(wrapper ? Path.Combine(Environment.SystemDirectory, "cmd.exe") : exe,
            wrapper ? "/d /c \"\"" + exe + "\" " + a.Logout + "\"" : a.Logout,
            onLine: line => { if (Clean(line) is { Length: > 0 } c) Log.Raw("   " + c); },
            cancel: cancel, encoding: System.Text.Encoding.UTF8, workingDirectory: Home, timeoutMs: 60_000);
        if (r.Code == 0) Log.Ok(Lang.F("{0}: выход выполнен", a.Name));
        else Log.Warn(Lang.F("   {0} {1} вернул код {2}", a.ExeName, a.Logout, r.Code));
    }

    /// <summary>
    /// Запускает программу в новом окне консоли — дальше с ней работает сам
    /// пользователь, в том числе на кириллице, которая через pipe ломается.
    /// </summary>
    public static bool Start(Agent a) {
        var exe = FindExe(a);
        return exe.Length > 0 && Exec.Launch(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                                             $"/k \"title {a.Name} & \"{exe}\"\"", Home);
    }
}
