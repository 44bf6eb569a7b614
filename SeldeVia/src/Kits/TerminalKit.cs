/*
 * Manages Windows Terminal for the current user in two modes: a Store or WinGet installation,
 * found through per-user package registry keys, and a portable copy unpacked from a GitHub release
 * archive into a chosen folder. Settings flow one way from a single preset file to every detected
 * settings.json through Apply, and back from the first existing one through Capture. State,
 * InstallAsync and DeployAsync compare versions read from Packages, from the version file that
 * DeployAsync writes after unpacking, and from the Versions store. It also switches the default
 * console host through two HKCU values and installs Cascadia TTF fonts per user, registering each
 * one under the HKCU Fonts key.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SeldeVia.Core;

namespace SeldeVia.Kits;

public static class TerminalKit
{
    /// <summary>
    /// Key used both for the mode setting read in State and for the latest portable version kept in
    /// Versions.
    /// </summary>
    public const string Id = "terminal";
    public const string Repo = "microsoft/terminal";
    /// <summary>
    /// Package family folder under %LOCALAPPDATA%\Packages that Targets probes for a LocalState
    /// directory.
    /// </summary>
    const string Family = "Microsoft.WindowsTerminal_8wekyb3d8bbwe";
    const string PreviewFamily = "Microsoft.WindowsTerminalPreview_8wekyb3d8bbwe";
    /// <summary>
    /// Only the subkey names under this key are used; Packages parses them and reads no values.
    /// </summary>
    const string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
    /// <summary>
    /// Written by DeployAsync once unpacking has finished and read back by PortableRelease.
    /// </summary>
    const string VersionFile = ".briterel-version";
    /// <summary>
    /// Versions key holding the latest version found for the Store install, which State reports
    /// when the mode is not portable.
    /// </summary>
    public const string WingetKey = "terminal.winget";

    // Терминал по умолчанию — значения DelegationConsole/DelegationTerminal в HKCU.
    // 00000000-... — «пусть решает Windows».
    const string StartupKey = @"Console\%%Startup";
    /// <summary>
    /// SetDefaultTerminal always writes the Console and Terminal strings of one tuple together,
    /// while DefaultTerminal matches on the Terminal field alone.
    /// </summary>
    public static readonly (string Id, string Name, string Console, string Terminal, string Note)[] Defaults =
    [
        ("wt", "WINDOWS TERMINAL", "{2EACA947-7F5F-4CFA-BA87-8F7FBEEFBE69}",
            "{E12CFF52-A866-4C77-9A90-F570A7AA2C6B}",
            "Консольные программы открываются во вкладках Windows Terminal — с его схемой, шрифтом и сочетаниями клавиш."),
        ("conhost", "КОНСОЛЬ WINDOWS", "{B23D10C0-E52E-411E-9D5B-C09FDF709C7D}",
            "{B23D10C0-E52E-411E-9D5B-C09FDF709C7D}",
            "Консольные программы открываются в классическом окне консоли Windows (conhost), как в Windows 10."),
        ("auto", "ПУСТЬ РЕШАЕТ WINDOWS", "{00000000-0000-0000-0000-000000000000}",
            "{00000000-0000-0000-0000-000000000000}",
            "Windows выбирает сама — обычно Windows Terminal, если он установлен."),
    ];

    // Шрифт Cascadia: архив со страницы последнего релиза microsoft/cascadia-code,
    // файлы в %LOCALAPPDATA%\Microsoft\Windows\Fonts, записи в HKCU\...\Fonts —
    // без прав администратора и без перезагрузки.
    public const string FontRepo = "microsoft/cascadia-code";
    /// <summary>
    /// Called once for each freshly extracted font file; its return value is ignored.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int AddFontResource(string file);
    /// <summary>
    /// Called once after the font loop, with the last argument of 2000 as its timeout and the
    /// result discarded.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

    /// <summary>
    /// The single source for Apply and the destination for Capture.
    /// </summary>
    public static string Preset => Path.Combine(Paths.Presets, "Terminal", "settings.json");

    /// <summary>
    /// The portable folder comes from the "terminal.portable" setting, with
    /// Paths.PortableDefault("Terminal") passed as the fallback.
    /// </summary>
    public static string PortableDir(Settings s) => s.Folder("terminal.portable", Paths.PortableDefault("Terminal"));

    static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// Версии из ключей реестра вида Microsoft.WindowsTerminal_1.26.27255.0_x64__8wekyb3d8bbwe:
    /// подстрока между первым и вторым «_»; Preview отмечается отдельно.
    public static List<(bool Preview, string Version)> Packages()
    {
        var found = new List<(bool Preview, string Version)>();
        try {
            using var key = Registry.CurrentUser.OpenSubKey(PackagesKey);
            // A missing key gives an empty loop rather than a null dereference, so no package
            // means an empty list.
            foreach (string name in key?.GetSubKeyNames() ?? Array.Empty<string>()) {
                // For example, "Microsoft.WindowsTerminal_1.26.27255.0_x64__8wekyb3d8bbwe" splits
                // into part[0] "Microsoft.WindowsTerminal" and part[1] "1.26.27255.0".
                var part = name.Split('_');
                if (part.Length < 2) continue;
                if (part[0] == "Microsoft.WindowsTerminal") found.Add((false, part[1]));
                else if (part[0] == "Microsoft.WindowsTerminalPreview") found.Add((true, part[1]));
            }
        } catch { }
        // Sorted newest first by Net.Compare, so the callers' FirstOrDefault(p => !p.Preview)
        // picks the highest non-Preview version.
        return found.OrderByDescending(p => p.Version, Comparer<string>.Create(Net.Compare)).ToList();
    }

    public static string AssetName(string version) => $"Microsoft.WindowsTerminal_{version}_x64.zip";
    /// <summary>
    /// Must match what AssetName produces; Kit uses it to recognise cached archives and to name
    /// what it downloads.
    /// </summary>
    static string Pattern => @"^Microsoft\.WindowsTerminal_(\d+\.\d+\.\d+\.\d+)_x64\.zip$";

    /// Где лежат настройки, проверяем по наличию папок установки, а не по версии пакета.
    public static List<(string Name, string Path)> Targets()
    {
        var found = new List<(string, string)>();
        foreach (var (family, label) in new[] { (Family, "Магазин"), (PreviewFamily, "Магазин (Preview)") }) {
            var state = Path.Combine(LocalAppData, "Packages", family, "LocalState");
            if (Directory.Exists(state)) found.Add((label, Path.Combine(state, "settings.json")));
        }
        var unpacked = Path.Combine(LocalAppData, "Microsoft", "Windows Terminal");
        if (Directory.Exists(unpacked)) found.Add(("Распакованный", Path.Combine(unpacked, "settings.json")));
        return found;
    }

    /// Версия портативного терминала: записанный при развёртывании выпуск,
    /// а без него — версия файла WindowsTerminal.exe.
    public static string PortableVersion(string dir)
    {
        string exe = Path.Combine(dir, "WindowsTerminal.exe");
        // An empty result is how State tells that no portable terminal is deployed.
        if (!File.Exists(exe)) return "";
        string released = PortableRelease(dir);
        return released.Length > 0 ? released : Kit.FileVersion(exe);
    }

    /// Выпуск, развёрнутый в папку, из файла версии рядом с терминалом.
    public static string PortableRelease(string dir)
    {
        try {
            string file = Path.Combine(dir, VersionFile);
            // A missing file or any read error gives "", which makes PortableVersion fall back to
            // the exe's file version.
            if (File.Exists(file)) return Net.Number(File.ReadAllText(file));
        } catch { }
        return "";
    }

    /// <summary>
    /// The path Apply writes in portable mode, under the deploy folder rather than AppData.
    /// </summary>
    public static string PortableSettings(Settings s) => Path.Combine(PortableDir(s), "settings", "settings.json");

    public static KitState State(Settings s)
    {
        string mode = s.Mode(Id);
        string current, location;
        if (mode == "portable") {
            string exe = Path.Combine(PortableDir(s), "WindowsTerminal.exe");
            current = PortableVersion(PortableDir(s));
            location = current.Length > 0 ? exe : "";
        } else {
            // On an empty list FirstOrDefault returns a default tuple whose Version is null, hence
            // the ?? "".
            current = Packages().FirstOrDefault(p => !p.Preview).Version ?? "";
            location = current.Length > 0 ? Lang.T("Магазин Windows") : "";
        }
        // The default tuple again has null Path and Version, and the archive fields are filled
        // only in portable mode.
        var downloaded = Kit.Downloaded(Pattern).FirstOrDefault();
        string version = mode == "portable" ? Versions.Of(Id) : Versions.Of(WingetKey);
        return new KitState(Id, mode, current.Length > 0, current, location, version,
            mode == "portable" ? downloaded.Path ?? "" : "", mode == "portable" ? downloaded.Version ?? "" : "");
    }

    // ── определение свежей версии ────────────────────────────────────────────

    public static async Task<Latest?> LatestAsync(CancellationToken cancel)
    {
        string? tag = await Net.LatestTagAsync(Repo, cancel);
        // A null tag means the latest version is unknown; otherwise Net.CleanTag turns the tag
        // into a version.
        return tag == null ? null : new Latest(Net.CleanTag(tag));
    }

    // ── WinGet: штатный путь обновления установки из Store ───────────────────

    /// winget.exe из PATH или из WindowsApps пользователя.
    internal static string? Winget()
    {
        // Both the PATH result and the WindowsApps fallback go through the File.Exists check
        // below.
        string file = Exec.Which("winget.exe") ?? Path.Combine(LocalAppData, "Microsoft", "WindowsApps", "winget.exe");
        return File.Exists(file) ? file : null;
    }

    /// Свежая версия по `winget show`; без WinGet — пустая версия.
    public static async Task<Latest?> WingetLatestAsync(CancellationToken cancel)
    {
        string? winget = Winget();
        // Two outcomes differ here: without WinGet the result is an empty version, while a WinGet
        // run whose output holds no version returns null.
        if (winget == null) return new Latest("");
        var run = await Exec.RunAsync(winget,
            "show --id Microsoft.WindowsTerminal --exact --source winget"
            + " --accept-source-agreements --disable-interactivity",
            null, cancel, null, null, null, 120000);
        string version = WingetVersion(run.Out);
        return version.Length > 0 ? new Latest(version) : null;
    }

    /// Первая строка вывода вида «Поле: 1.2.3.4».
    public static string WingetVersion(string output)
    {
        foreach (string line in output.Split('\n')) {
            var m = System.Text.RegularExpressions.Regex.Match(line.Trim(), @"^[^:]+:\s*(\d+(?:\.\d+){1,3})$");
            if (m.Success) return m.Groups[1].Value;
        }
        return "";
    }

    // ── пресет ───────────────────────────────────────────────────────────────

    /// Кратко о пресете для журнала: схема и цвет курсора, шрифт, тема, язык.
    public static string PresetSummary()
    {
        try {
            // Comments and trailing commas are allowed, matching the lenient JSON of terminal
            // settings files.
            using var doc = JsonDocument.Parse(File.ReadAllText(Preset),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var root = doc.RootElement;
            var parts = new List<string>();

            // The scheme and font are read only from profiles.defaults, never from single
            // profiles.
            if (root.TryGetProperty("profiles", out var profiles) && profiles.TryGetProperty("defaults", out var defaults)) {
                if (defaults.TryGetProperty("colorScheme", out var scheme) && scheme.GetString() is { } name) {
                    // The cursor colour comes from the schemes entry whose name equals the default
                    // scheme; if schemes is not an array, EnumerateArray throws into the catch
                    // below.
                    string? cursor = root.TryGetProperty("schemes", out var schemes)
                        ? schemes.EnumerateArray().Where(x => x.TryGetProperty("name", out var n) && n.GetString() == name)
                            .Select(x => x.TryGetProperty("cursorColor", out var c) ? c.GetString() : null).FirstOrDefault()
                        : null;
                    parts.Add(cursor != null
                        ? Lang.F("схема {0} (курсор {1})", name, cursor)
                        : Lang.F("схема {0}", name));
                }
                // The else belongs to the font check, so a defaults block without font.face still
                // adds the generic font wording. size.ToString() gives the raw JSON number text.
                if (defaults.TryGetProperty("font", out var font) && font.TryGetProperty("face", out var face))
                    parts.Add(font.TryGetProperty("size", out var size)
                        ? Lang.F("шрифт {0}, {1}", face.GetString() ?? "", size.ToString())
                        : Lang.F("шрифт {0}", face.GetString() ?? ""));
                else parts.Add(Lang.T("шрифт терминала"));
            }
            if (root.TryGetProperty("theme", out var theme)) parts.Add(Lang.F("тема {0}", theme.GetString() ?? ""));
            if (root.TryGetProperty("language", out var language)) parts.Add(Lang.F("язык {0}", language.GetString() ?? ""));
            return string.Join(" · ", parts);
        } catch (Exception e) {
            return Lang.F("файл не читается: {0}", e.Message);
        }
    }

    static void Apply(IEnumerable<(string Name, string Path)> targets, bool guarded = false)
    {
        // The preset is validated once, before any target is touched, so a missing or broken
        // preset leaves every target unchanged.
        if (!File.Exists(Preset)) throw new FileNotFoundException(Lang.F("не нашёл настройки: {0}", Preset));
        if (Kit.JsonProblem(Preset) is { } bad) throw new InvalidDataException(Lang.F("в файле настроек ошибка JSON: {0}", bad));
        Log.Info(Lang.F("источник: {0}", Preset));
        foreach (var (name, path) in targets) {
            // In guarded mode a target for which Kit.ChangedSincePut is true is reported and kept
            // as it is.
            if (guarded && Kit.ChangedSincePut(path)) { Kit.SayKept(path); continue; }
            // Needed in portable mode, where the settings subfolder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            Kit.Backup(path);
            File.Copy(Preset, path, true);
            // Runs only after a successful copy; an exception from Backup or Copy ends the loop
            // and leaves the remaining targets untouched.
            Kit.RememberPut(path);
            Log.Ok(Lang.F("готово: {0} — {1}", Lang.T(name), path));
        }
        Log.Info(Lang.F("В настройках: {0}", PresetSummary()));
    }

    public static void ApplySystemIfWanted(Settings s)
    {
        // The option defaults to on, and this path is guarded, so changed files are kept.
        if (s.Option("terminal.preset", true)) PutSystem(true);
        else Log.Info(Lang.T("Настройки автора выключены: настройки терминала не трогаю."));
    }

    /// <summary>
    /// Unguarded: every target is overwritten, edited or not.
    /// </summary>
    public static void ApplySystem() => PutSystem(guarded: false);

    static void PutSystem(bool guarded)
    {
        Log.Step(Lang.T("Windows Terminal: перенос настроек"));
        var targets = Targets();
        if (targets.Count == 0) throw new InvalidOperationException(Lang.T("Windows Terminal на этой машине не найден"));
        // A running terminal only causes a warning; the copy still goes ahead.
        if (Process.GetProcessesByName("WindowsTerminal").Length > 0)
            Log.Warn(Lang.T("Терминал запущен. Он подхватит новые настройки сам, но при выходе может записать поверх своё состояние — лучше закрыть его окна."));
        Apply(targets, guarded);
    }

    // ── установка через WinGet ───────────────────────────────────────────────

    /// Ставит или обновляет Windows Terminal через WinGet; итог проверяется по пакетам в реестре.
    public static async Task InstallAsync(Progress progress, CancellationToken cancel)
    {
        string winget = Winget() ?? throw new InvalidOperationException(Lang.T("WinGet не найден: поставьте «Установщик приложений» из Магазина Windows"));
        string installed = Packages().FirstOrDefault(p => !p.Preview).Version ?? "";
        // "upgrade" is chosen only when a non-Preview package is already registered; a
        // Preview-only machine gets "install".
        string verb = installed.Length > 0 ? "upgrade" : "install";
        Log.Step(installed.Length > 0
            ? Lang.F("Windows Terminal {0}: обновляю через WinGet", installed)
            : Lang.T("Windows Terminal: ставлю через WinGet"));
        progress("install", 0, 0);
        // Output is streamed through WingetLine; the exit code is only shown in the error below,
        // and success is judged by reading the registry again.
        var run = await Exec.RunAsync(winget,
            $"{verb} --id Microsoft.WindowsTerminal --exact --source winget"
            + " --accept-package-agreements --accept-source-agreements --disable-interactivity",
            WingetLine, cancel, null, null, null, 0);
        string version = Packages().FirstOrDefault(p => !p.Preview).Version ?? "";
        // Thrown only when no non-Preview package exists after the run.
        if (version.Length == 0) throw new InvalidOperationException(Lang.F("WinGet вернул код {0}, а Windows Terminal так и не появился", run.Code));
        // Equal versions before and after mean WinGet found nothing newer.
        if (installed.Length > 0 && Net.Compare(version, installed) == 0)
            Log.Ok(Lang.F("Windows Terminal {0}: новее нет, обновлять нечего.", version));
        else
            Log.Ok(Lang.F("Windows Terminal {0} установлен.", version));
    }

    /// Строки WinGet в журнал, без пустых строк, вращающегося индикатора и полосы закачки.
    public static void WingetLine(string line)
    {
        string stripped = line.Trim();
        // Drops spinner frames made only of spaces, dashes and slashes or bars, as well as
        // progress-bar lines holding block characters.
        if (stripped.Length == 0 || stripped.All(c => c is ' ' or '-' or '/' or '\\' or '|') || stripped.Contains('█') || stripped.Contains('▒')) return;
        Log.Raw(stripped);
    }

    // ── скачивание ───────────────────────────────────────────────────────────

    public static async Task<string> DownloadAsync(Progress progress, CancellationToken cancel)
    {
        Log.Step(Lang.T("Windows Terminal: узнаю свежую версию"));
        var latest = await LatestAsync(cancel) ?? throw new InvalidOperationException(Lang.T("GitHub не ответил: свежая версия Windows Terminal неизвестна"));
        // Stored so that State and DeployAsync later see this as the latest portable version.
        Versions.Put(Id, latest);
        string asset = AssetName(latest.Version);
        Log.Info(Lang.F("свежая версия: {0}, файл: {1}", latest.Version, asset));
        // The tag is rebuilt as "v" plus the cleaned version. The font download uses the
        // raw tag instead.
        return await Kit.FetchAsync($"https://github.com/{Repo}/releases/download/v{latest.Version}/{asset}",
            asset, Pattern, "", progress, cancel);
    }

    /// Режим portable: архив выпуска разворачивается в выбранную папку, рядом кладётся
    /// файл .portable, и настройки живут в settings\ этой папки, а не в AppData.
    public static async Task DeployAsync(Settings s, bool preset, Progress progress, CancellationToken cancel)
    {
        string dir = PortableDir(s);
        // Kit.FolderProblem vets the target folder before anything else runs.
        if (Kit.FolderProblem(dir, "WindowsTerminal.exe") is { } bad) throw new InvalidOperationException(bad);
        // Processes of both executables running from the folder block the deploy, and the first
        // PID is reported.
        var busy = Exec.RunningFrom(dir, "WindowsTerminal", "OpenConsole");
        if (busy.Count > 0) throw new InvalidOperationException(
            Lang.F("портативный Windows Terminal запущен (PID {0}) — закройте его и повторите", busy[0].Id));

        // A cached archive matching Pattern for the known version is used if present; otherwise
        // DownloadAsync runs.
        string archive = await Kit.TakeOrDownloadAsync(Pattern, Versions.Of(Id), () => DownloadAsync(progress, cancel));
        // The release number comes from the archive file name, not from Versions, so a cached
        // archive records its own version.
        string release = Net.Number(Path.GetFileName(archive));
        // Compared with the release already recorded in the folder before anything is unpacked.
        Kit.RefuseOlder("Windows Terminal", PortableRelease(dir), release);
        // Runs on a pool thread; the list passed to Kit.Deploy names the settings folder and the
        // .portable flag.
        await Task.Run(() => Kit.Deploy(archive, dir, "WindowsTerminal.exe", true,
            null, new[] { "settings", ".portable" }, progress, cancel), cancel);
        // Written only after Deploy returns, so a failed deploy keeps the previous record.
        File.WriteAllText(Path.Combine(dir, VersionFile), release);

        string flag = Path.Combine(dir, ".portable");
        // Created only when missing; existing content is kept.
        if (!File.Exists(flag)) File.WriteAllText(flag, "");
        Log.Ok(Lang.T("Портативный режим включён: файл .portable на месте, настройки останутся в settings\\ рядом."));

        if (preset) {
            Log.Step(Lang.T("Кладу настройки Briterel"));
            // Guarded, so a portable settings file edited since the last put survives a redeploy.
            Apply(new[] { ("Портативный", PortableSettings(s)) }, guarded: true);
        }
        Log.Ok(Lang.F("Портативный Windows Terminal {0}: {1}", PortableVersion(dir), dir));
    }

    /// «Применить»: только настройки, уже развёрнутый терминал не трогаем.
    public static void ApplyPortable(Settings s)
    {
        Log.Step(Lang.T("Портативный Windows Terminal: перенос настроек"));
        if (!File.Exists(Path.Combine(PortableDir(s), "WindowsTerminal.exe")))
            throw new InvalidOperationException(Lang.T("портативный Windows Terminal не развёрнут"));
        // Only WindowsTerminal processes are checked here, and a match only warns; DeployAsync
        // also checks OpenConsole and refuses.
        if (Exec.RunningFrom(PortableDir(s), "WindowsTerminal").Count > 0)
            Log.Warn(Lang.T("Терминал запущен. Он подхватит новые настройки сам, но при выходе может записать поверх своё состояние — лучше закрыть его окна."));
        // Unguarded, unlike the preset step in DeployAsync.
        Apply(new[] { ("Портативный", PortableSettings(s)) });
    }

    public static bool Start(Settings s, bool portable)
    {
        string exe;
        if (portable) {
            exe = Path.Combine(PortableDir(s), "WindowsTerminal.exe");
            // Returns false without launching when the exe is missing.
            return File.Exists(exe) && Exec.Launch(exe);
        }
        exe = Path.Combine(LocalAppData, "Microsoft", "WindowsApps", "wt.exe");
        // The Store terminal starts through wt.exe in the user's WindowsApps folder, with the user
        // profile folder passed as the third argument.
        return File.Exists(exe) && Exec.Launch(exe, "", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    /// Забирает в пресет настройки первой найденной установки.
    public static void Capture()
    {
        Log.Step(Lang.T("Windows Terminal: беру настройки с машины"));
        // Takes the first target, in Targets order, whose settings.json exists.
        string path = Targets().Select(t => t.Path).FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException(Lang.T("на этой машине нет настроек Windows Terminal"));
        if (Kit.JsonProblem(path) is { } bad) throw new InvalidDataException(Lang.F("в настройках терминала ошибка JSON: {0}", bad));
        Directory.CreateDirectory(Path.GetDirectoryName(Preset)!);
        Kit.Backup(Preset);
        File.Copy(path, Preset, true);
        // It is the machine's file that is remembered, not the preset.
        Kit.RememberPut(path);
        Log.Ok(Lang.F("в набор: {0}", path));
        Log.Info(Lang.F("В настройках: {0}", PresetSummary()));
    }

    // ── терминал по умолчанию ────────────────────────────────────────────────

    /// Id из Defaults по значению DelegationTerminal; без значения — «auto», незнакомое — пусто.
    public static string DefaultTerminal()
    {
        try {
            using var key = Registry.CurrentUser.OpenSubKey(StartupKey);
            // A missing key or value counts as "auto"; a value that is not a string also lands
            // here.
            if (key?.GetValue("DelegationTerminal") is not string current) return "auto";
            // Matching ignores case; an unknown value yields the default tuple, whose null Id
            // becomes "".
            return Defaults.FirstOrDefault(d => string.Equals(d.Terminal, current, StringComparison.OrdinalIgnoreCase)).Id ?? "";
        } catch { return ""; }
    }

    public static void SetDefaultTerminal(string id)
    {
        // First throws for an id not in Defaults.
        var def = Defaults.First(d => d.Id == id);
        Log.Step(Lang.F("Терминал по умолчанию: {0}", Lang.T(def.Name)));
        // All is true on an empty list too, so "wt" is refused when no Store package exists or
        // only Preview is installed.
        if (id == "wt" && Packages().All(p => p.Preview))
            throw new InvalidOperationException(Lang.T("Windows Terminal из Магазина не установлен: портативный терминалом по умолчанию стать не может"));
        // CreateSubKey opens the key or creates it if missing.
        using var key = Registry.CurrentUser.CreateSubKey(StartupKey);
        key.SetValue("DelegationConsole", def.Console, RegistryValueKind.String);
        key.SetValue("DelegationTerminal", def.Terminal, RegistryValueKind.String);
        Log.Ok(Lang.F("Терминал по умолчанию: {0}. Действует для консольных программ, запущенных после этого.", Lang.T(def.Name)));
    }

    // ── шрифт Cascadia ───────────────────────────────────────────────────────

    /// Есть ли семейство среди записей Fonts пользователя или машины.
    public static bool FontInstalled(string family = "Cascadia Code NF")
    {
        // HKCU is checked first, then HKLM; an error on one root is ignored and the other is still
        // checked.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
            try {
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
                if (key != null && key.GetValueNames().Any(n => FontEntryIs(n, family))) return true;
            } catch { }
        }
        return false;
    }

    /// Запись Fonts вида «Имя & Имя (TrueType)»: совпадает ли одно из имён с семейством
    /// или с его начертанием Regular.
    public static bool FontEntryIs(string valueName, string family)
    {
        // Example: "Cascadia Code NF Regular & Cascadia Code NF Bold (TrueType)" loses its bracket
        // suffix and splits into two names, and the first equals "Cascadia Code NF" plus "
        // Regular", so it matches.
        return Regex.Replace(valueName, @"\s*\([^)]*\)\s*$", "").Split(new[] { " & " }, StringSplitOptions.None)
            .Select(part => part.Trim())
            .Any(part => part.Equals(family, StringComparison.OrdinalIgnoreCase)
                || part.Equals(family + " Regular", StringComparison.OrdinalIgnoreCase));
    }

    /// Имя шрифта из имени файла: CascadiaCodeNF.ttf → «Cascadia Code NF».
    public static string FontName(string file) =>
        Regex.Replace(Path.GetFileNameWithoutExtension(file), "(?<=[a-z])(?=[A-Z])|(?<=[A-Z]{2})(?=[A-Z][a-z])", " ");

    /// Ставит ttf-файлы последнего выпуска Cascadia для текущего пользователя.
    public static async Task InstallFontAsync(Progress progress, CancellationToken cancel)
    {
        Log.Step(Lang.T("Шрифт Cascadia: узнаю свежую версию"));
        string? latest = await Net.LatestTagAsync(FontRepo, cancel)
            ?? throw new InvalidOperationException(Lang.T("GitHub не ответил: свежая версия Cascadia неизвестна"));
        string version = Net.CleanTag(latest);
        // The file name uses the cleaned version, while the URL below keeps the raw tag.
        string file = $"CascadiaCode-{version}.zip";
        string archive = await Kit.FetchAsync(
            $"https://github.com/{FontRepo}/releases/download/{latest}/{file}",
            file, @"^CascadiaCode-(\d+\.\d+)\.zip$", "", progress, cancel);

        string dir = Path.Combine(LocalAppData, "Microsoft", "Windows", "Fonts");
        Directory.CreateDirectory(dir);
        using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
        // Picks .ttf files directly inside any folder named ttf, with backslashes normalised and
        // case ignored.
        var ttfs = zip.Entries.Where(e => Regex.IsMatch(e.FullName.Replace('\\', '/'), @"(^|/)ttf/[^/]+\.ttf$", RegexOptions.IgnoreCase)).ToList();
        if (ttfs.Count == 0) throw new InvalidDataException(Lang.T("в архиве нет шрифтов ttf"));

        using var reg = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
        int skipped = 0, kept = 0, done = 0;
        foreach (var entry in ttfs) {
            string target = Path.Combine(dir, entry.Name);
            // A file of the same size is only registered again and counted as kept; it is not
            // extracted or loaded again.
            if (File.Exists(target) && new FileInfo(target).Length == entry.Length) {
                reg.SetValue($"{FontName(entry.Name)} (TrueType)", target, RegistryValueKind.String);
                kept++; continue;
            }
            // A family already listed in the user or machine Fonts key, with no file in the user
            // folder, is left alone and counted as skipped.
            if (FontInstalled(FontName(entry.Name)) && !File.Exists(target)) { skipped++; continue; }
            try { System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, target, overwrite: true); }
            catch (IOException) {
                Log.Warn(Lang.F("   {0} занят (шрифт уже загружен) — оставляю прежний", entry.Name));
                continue;
            }
            reg.SetValue($"{FontName(entry.Name)} (TrueType)", target, RegistryValueKind.String);
            AddFontResource(target);
            Log.Ok(Lang.F("   {0} — {1}", FontName(entry.Name), entry.Name));
            done++;
        }
        // Sent once, after all files have been handled.
        SendMessageTimeout(new IntPtr(0xFFFF), 0x1D, IntPtr.Zero, IntPtr.Zero, 0x2, 2000, out _);

        if (kept > 0) Log.Info(Lang.F("   уже стоят те же файлы: {0}", kept));
        if (skipped > 0) Log.Info(Lang.F("   уже есть в Windows, не трогаю: {0}", skipped));
        // With nothing newly extracted, the message says the font was already present.
        Log.Ok(done > 0
            ? Lang.F("Шрифт Cascadia {0} установлен для пользователя: {1} файлов. В Windows Terminal — «Cascadia Code NF» или «Cascadia Mono NF» в профиле.", version, done)
            : Lang.F("Шрифт Cascadia {0} уже стоит для пользователя. В Windows Terminal — «Cascadia Code NF» или «Cascadia Mono NF» в профиле.", version));
    }
}
