/*
 * Manages Windows Terminal on this machine: it finds Store installs through the registry package
 * list and settings folders, installs or upgrades them through WinGet, and deploys a portable copy
 * from a GitHub release archive. The settings preset moves both ways. Apply copies it into each
 * found or portable settings.json after a JSON check and a backup, and Capture copies the first
 * existing machine settings back into it. The class also reads and writes the default-terminal
 * choice under the user's Console startup key. It installs the Cascadia font for the current user
 * by extracting the TTF files, registering them in the per-user Fonts key and loading them.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldeVia.Core;
using Microsoft.Win32;

namespace SeldeVia.Kits;

public static class TerminalKit
{
    /// <summary>
    /// Kit identifier, passed to Settings.Mode and Versions and used as the key for this kit's
    /// recorded state.
    /// </summary>
    public const string Id = "terminal";
    /// <summary>
    /// GitHub owner/repository used to look up the latest tag and to build the portable archive's
    /// download URL.
    /// </summary>
    public const string Repo = "microsoft/terminal";
    private const string Family = "Microsoft.WindowsTerminal_8wekyb3d8bbwe";
    private const string PreviewFamily = "Microsoft.WindowsTerminalPreview_8wekyb3d8bbwe";
    /// <summary>
    /// Per-user registry key whose subkey names are the installed package full names, which
    /// Packages splits on '_'.
    /// </summary>
    private const string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
    /// <summary>
    /// File written next to the portable exe after each deploy; PortableVersion prefers it to the
    /// exe's file version.
    /// </summary>
    private const string VersionFile = ".briterel-version";
    private const string StartupKey = @"Console\%%Startup";

    /// <summary>
    /// The preset settings.json that Apply copies out and Capture overwrites.
    /// </summary>
    public static string Preset => Path.Combine(Paths.Presets, "Terminal", "settings.json");
    /// <summary>
    /// Portable install folder: the user's "terminal.portable" folder setting, else the default
    /// portable folder for "Terminal".
    /// </summary>
    public static string PortableDir(Settings s) => s.Folder("terminal.portable", Paths.PortableDefault("Terminal"));

    /// <summary>Архив портативного Терминала — WindowsTerminal_*_x64.zip.</summary>
    private static string Pattern => @"^Microsoft\.WindowsTerminal_(\d+\.\d+\.\d+\.\d+)_x64\.zip$";
    public static string AssetName(string version) => $"Microsoft.WindowsTerminal_{version}_x64.zip";

    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>Установленные пакеты Windows Terminal (Microsoft Store): признак Preview и версия — новее первая.</summary>
    public static List<(bool Preview, string Version)> Packages()
    {
        // Registry or access errors are swallowed below, so the caller gets an empty list rather
        // than an exception.
        var found = new List<(bool Preview, string Version)>();
        try
        {
            using var repo = Registry.CurrentUser.OpenSubKey(PackagesKey);
            foreach (var name in repo?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                var parts = name.Split('_');
                if (parts.Length < 2) { continue; }
                if (parts[0] == "Microsoft.WindowsTerminal") found.Add((false, parts[1]));
                else if (parts[0] == "Microsoft.WindowsTerminalPreview") found.Add((true, parts[1]));
            }
        }
        catch { }
        // Sorted descending with Net.Compare as comparer, so callers taking FirstOrDefault get the
        // top-ranked version.
        return found.OrderByDescending(p => p.Version, Comparer<string>.Create(Net.Compare)).ToList();
    }

    /// <summary>Где лежат settings.json установленного Терминала: пакет, Preview и распакованный.</summary>
    public static List<(string Name, string Path)> Targets()
    {
        // Order matters: Store, then Preview, then unpacked. Capture takes the first of these
        // whose settings.json exists.
        var found = new List<(string, string)>();
        foreach (var (family, name) in new[] { (Family, "Магазин"), (PreviewFamily, "Магазин (Preview)") })
        {
            var state = Path.Combine(LocalAppData, "Packages", family, "LocalState");
            // Only the folder's existence is checked, so a target may list a settings.json that
            // Apply will create.
            if (Directory.Exists(state)) found.Add((name, Path.Combine(state, "settings.json")));
        }
        var unpacked = Path.Combine(LocalAppData, "Microsoft", "Windows Terminal");
        if (Directory.Exists(unpacked)) found.Add(("Распакованный", Path.Combine(unpacked, "settings.json")));
        return found;
    }

    /// <summary>Версия портативного Терминала: из файла рядом, который пишет развёртывание;
    /// без него — file version exe.</summary>
    public static string PortableVersion(string dir)
    {
        var wt = Path.Combine(dir, "WindowsTerminal.exe");
        // Without the exe the version is empty, which State reads as "not installed".
        if (!File.Exists(wt)) return "";
        try
        {
            var record = Path.Combine(dir, VersionFile);
            if (File.Exists(record))
            {
                var number = Net.Number(File.ReadAllText(record));
                // An empty or unparsable record falls through to the exe's file version, as does
                // any read error caught below.
                if (number != null && number.Length > 0) return number;
            }
        }
        catch { }
        return Kit.FileVersion(wt);
    }

    /// <summary>Где лежат настройки у портативного Терминала: папка settings рядом с exe.</summary>
    public static string PortableSettings(Settings s) => Path.Combine(PortableDir(s), "settings", "settings.json");

    /// <summary>
    /// Builds the kit's status for the chosen mode. Portable mode reports the exe path and the
    /// newest downloaded archive. Any other mode reports the non-Preview Store package and leaves
    /// the download fields empty.
    /// </summary>
    public static KitState State(Settings s)
    {
        var mode = s.Mode(Id);
        string version, path;
        if (mode == "portable")
        {
            var exe = Path.Combine(PortableDir(s), "WindowsTerminal.exe");
            version = PortableVersion(PortableDir(s));
            // Installed is judged by a non-empty version, so a folder whose version cannot be read
            // counts as absent.
            path = version.Length > 0 ? exe : "";
        }
        else
        {
            // Показываем только обычный магазинный пакет, Preview не в счёт.
            version = Packages().FirstOrDefault(p => !p.Preview).Version ?? "";
            path = version.Length > 0 ? Lang.T("Магазин Windows") : "";
        }
        // When nothing is downloaded the default entry has null fields, which the ?? "" below
        // turns into empty strings.
        var downloaded = Kit.Downloaded(Pattern).FirstOrDefault();
        return new KitState(Id, mode, version.Length > 0, version, path, Versions.Of(Id),
            mode == "portable" ? downloaded.Version ?? "" : "",
            mode == "portable" ? downloaded.File ?? "" : "");
    }

    public static async Task<Latest?> LatestAsync(CancellationToken cancel)
    {
        var tag = await Net.LatestTagAsync(Repo, cancel);
        // Only the version is known from a tag; the other two Latest fields stay empty.
        return tag == null ? null : new Latest(Net.CleanTag(tag), "", "");
    }

    /// <summary>Что внутри пресета: схема, шрифт и сочетания — коротко.</summary>
    public static string PresetSummary()
    {
        try
        {
            // Comments and trailing commas are allowed here so a hand-edited preset still parses
            // for the summary.
            using var doc = JsonDocument.Parse(File.ReadAllText(Preset),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var root = doc.RootElement;
            var parts = new List<string>();
            if (root.TryGetProperty("profiles", out var profiles) && profiles.TryGetProperty("defaults", out var d))
            {
                if (d.TryGetProperty("colorScheme", out var scheme) && scheme.GetString() is { } name)
                {
                    // The cursor colour comes from the schemes entry whose name equals the default
                    // colorScheme. If "schemes" is not an array, EnumerateArray throws and the
                    // catch below returns the error text.
                    var cursor = root.TryGetProperty("schemes", out var schemes)
                        ? schemes.EnumerateArray().Where(x => x.TryGetProperty("name", out var n) && n.GetString() == name)
                            .Select(x => x.TryGetProperty("cursorColor", out var c) ? c.GetString() : null).FirstOrDefault()
                        : null;
                    // With a matching scheme and cursor colour the part reads like "схема X
                    // (курсор #RRGGBB)"; otherwise only the scheme name is shown.
                    parts.Add(cursor != null ? Lang.F("схема {0} (курсор {1})", name, cursor) : Lang.F("схема {0}", name));
                }
                if (d.TryGetProperty("font", out var font) && font.TryGetProperty("face", out var face))
                    parts.Add(font.TryGetProperty("size", out var size)
                        ? Lang.F("шрифт {0}, {1}", face.GetString() ?? "", size.ToString())
                        : Lang.F("шрифт {0}", face.GetString() ?? ""));
                else parts.Add(Lang.T("шрифт терминала"));
            }
            if (root.TryGetProperty("theme", out var theme)) parts.Add(Lang.F("тема {0}", theme.GetString() ?? ""));
            if (root.TryGetProperty("language", out var lang)) parts.Add(Lang.F("язык {0}", lang.GetString() ?? ""));
            // Parts are joined with " · "; a preset with none of these keys yields an empty
            // string.
            return string.Join(" · ", parts);
        }
        catch (Exception ex) { return Lang.F("файл не читается: {0}", ex.Message); }
    }

    /// <summary>Copy the preset to every given target, after a JSON check and a backup of each target.</summary>
    private static void Apply(IEnumerable<(string Name, string Path)> targets)
    {
        // Both checks run before the loop, so a missing or broken preset leaves every target
        // untouched.
        if (!File.Exists(Preset)) throw new FileNotFoundException(Lang.F("не нашёл настройки: {0}", Preset));
        var broken = Kit.JsonProblem(Preset);
        if (broken != null) throw new InvalidDataException(Lang.F("в файле настроек ошибка JSON: {0}", broken));
        Log.Info(Lang.F("источник: {0}", Preset));
        foreach (var (name, target) in targets)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Each target is backed up right before it is overwritten. If a later copy throws, the
            // earlier targets are already replaced.
            Kit.Backup(target);
            File.Copy(Preset, target, true);
            Log.Ok(Lang.F("готово: {0} — {1}", Lang.T(name), target));
        }
        // The summary is read from the preset, which every target now copies.
        Log.Info(Lang.F("В настройках: {0}", PresetSummary()));
    }

    /// <summary>Перенос настроек в магазинный Терминал на этой машине.</summary>
    public static void ApplySystem()
    {
        Log.Step(Lang.T("Windows Terminal: перенос настроек"));
        // Targets covers the Store, Preview and unpacked locations, so all found installs get the
        // preset at once.
        var targets = Targets();
        if (targets.Count == 0)
            throw new InvalidOperationException(Lang.T("Windows Terminal на этой машине не найден"));
        // This only warns, because a running Terminal still reads the new file; the risk is it
        // writing its own state back on exit.
        if (System.Diagnostics.Process.GetProcessesByName("WindowsTerminal").Length > 0)
            Log.Warn(Lang.T("Терминал запущен. Он подхватит новые настройки сам, но при выходе может записать поверх своё состояние — лучше закрыть его окна."));
        Apply(targets);
    }

    /// <summary>Ставит свежий Windows Terminal из Магазина через WinGet. Уже стоящий обновляет (upgrade),
    /// без установленного — ставит новый (install). Вывод WinGet идёт в журнал построчно.</summary>
    public static async Task InstallAsync(Progress progress, CancellationToken cancel)
    {
        // Falls back to the per-user WindowsApps alias when winget.exe is not found on the search
        // path.
        var winget = Exec.Which("winget.exe") ?? Path.Combine(LocalAppData, "Microsoft", "WindowsApps", "winget.exe");
        if (!File.Exists(winget))
            throw new InvalidOperationException(Lang.T("WinGet не найден: поставьте «Установщик приложений» из Магазина Windows"));
        // Only the non-Preview package decides between upgrade and install; a machine with only
        // Preview gets "install".
        var installed = Packages().FirstOrDefault(p => !p.Preview).Version ?? "";
        var command = installed.Length > 0 ? "upgrade" : "install";
        Log.Step(installed.Length > 0 ? Lang.F("Windows Terminal {0}: обновляю через WinGet", installed) : Lang.T("Windows Terminal: ставлю через WinGet"));
        progress("install", 0, 0);
        // Non-interactive flags plus pre-accepted agreements keep WinGet from waiting on prompts;
        // each output line goes through WingetLine.
        var result = await Exec.RunAsync(winget,
            command + " --id Microsoft.WindowsTerminal --exact --source winget --accept-package-agreements --accept-source-agreements --disable-interactivity",
            WingetLine, cancel);
        // Success is judged by the package being present afterwards, not by WinGet's exit code,
        // which is only reported on failure.
        var after = Packages().FirstOrDefault(p => !p.Preview).Version ?? "";
        if (after.Length == 0)
            throw new InvalidOperationException(Lang.F("WinGet вернул код {0}, а Windows Terminal так и не появился", result.Code));
        // An upgrade that leaves the version unchanged, by Net.Compare, is reported as "nothing
        // newer".
        if (installed.Length > 0 && Net.Compare(after, installed) == 0)
            Log.Ok(Lang.F("Windows Terminal {0}: новее нет, обновлять нечего.", after));
        else Log.Ok(Lang.F("Windows Terminal {0} установлен.", after));
    }

    /// <summary>Строка winget без полосы прогресса и пустых строк — чистый ход установки.</summary>
    public static void WingetLine(string line)
    {
        var text = line.Trim();
        // Drops blank lines, spinner frames made only of space, -, /, \ and |, and progress-bar
        // lines with block characters.
        if (text.Length == 0 || text.All(c => c is ' ' or '-' or '/' or '\\' or '|') || text.Contains('█') || text.Contains('▒'))
            return;
        Log.Raw(text);
    }

    /// <summary>Скачивает свежий архив портативного Терминала с GitHub и возвращает путь к нему.</summary>
    public static async Task<string> DownloadAsync(Progress progress, CancellationToken cancel)
    {
        Log.Step(Lang.T("Windows Terminal: узнаю свежую версию"));
        var latest = await LatestAsync(cancel)
                     ?? throw new InvalidOperationException(Lang.T("GitHub не ответил: свежая версия Windows Terminal неизвестна"));
        // The latest version is recorded before downloading, so State and DeployAsync can compare
        // against it later.
        Versions.Put(Id, latest);
        var file = AssetName(latest.Version);
        Log.Info(Lang.F("свежая версия: {0}, файл: {1}", latest.Version, file));
        // The release path rebuilds the tag as "v" plus the cleaned version, and Pattern tells
        // Kit.FetchAsync which local archives match.
        return await Kit.FetchAsync($"https://github.com/{Repo}/releases/download/v{latest.Version}/{file}", file, Pattern, "", progress, cancel);
    }

    /// <summary>Разворачивает портативный Терминал в его папку, включает портативный режим и по желанию кладёт настройки.</summary>
    public static async Task DeployAsync(Settings s, bool preset, Progress progress, CancellationToken cancel)
    {
        var dir = PortableDir(s);
        // The folder is validated before anything is downloaded or written.
        var problem = Kit.FolderProblem(dir, "WindowsTerminal.exe");
        if (problem != null) throw new InvalidOperationException(problem);
        // OpenConsole is checked as well as WindowsTerminal, since a process from either one runs
        // out of this folder.
        var running = Exec.RunningFrom(dir, new[] { "WindowsTerminal", "OpenConsole" });
        if (running.Count > 0)
            throw new InvalidOperationException(Lang.F("портативный Windows Terminal запущен (PID {0}) — закройте его и повторите", running[0].Id));
        // Kit.TakeOrDownloadAsync is given the recorded version and DownloadAsync as the fallback
        // that fetches the archive.
        var archive = await Kit.TakeOrDownloadAsync(Pattern, Versions.Of(Id), () => DownloadAsync(progress, cancel));
        var release = Net.Number(Path.GetFileName(archive));
        // Runs the blocking extraction off the caller's thread; "settings" and ".portable" are
        // handed to Kit.Deploy along with the exe name.
        await Task.Run(() => Kit.Deploy(archive, dir, "WindowsTerminal.exe", true, null, new[] { "settings", ".portable" }, progress, cancel), cancel);
        // Written after the deploy so PortableVersion reports the release version rather than the
        // exe file version.
        File.WriteAllText(Path.Combine(dir, VersionFile), release);
        var marker = Path.Combine(dir, ".portable");
        // The marker is created empty only when missing, so an existing one is left as is.
        if (!File.Exists(marker)) File.WriteAllText(marker, "");
        Log.Ok(Lang.T("Портативный режим включён: файл .portable на месте, настройки останутся в settings\\ рядом."));
        if (preset)
        {
            Log.Step(Lang.T("Кладу настройки Briterel"));
            // The preset goes into settings\settings.json beside the exe, the same target
            // ApplyPortable uses.
            Apply(new[] { ("Портативный", PortableSettings(s)) });
        }
        Log.Ok(Lang.F("Портативный Windows Terminal {0}: {1}", PortableVersion(dir), dir));
    }

    /// <summary>Перенос настроек в развёрнутый портативный Терминал.</summary>
    public static void ApplyPortable(Settings s)
    {
        Log.Step(Lang.T("Портативный Windows Terminal: перенос настроек"));
        if (!File.Exists(Path.Combine(PortableDir(s), "WindowsTerminal.exe")))
            throw new InvalidOperationException(Lang.T("портативный Windows Terminal не развёрнут"));
        // Only WindowsTerminal processes started from this folder count; as in ApplySystem this
        // only warns.
        if (Exec.RunningFrom(PortableDir(s), new[] { "WindowsTerminal" }).Count > 0)
            Log.Warn(Lang.T("Терминал запущен. Он подхватит новые настройки сам, но при выходе может записать поверх своё состояние — лучше закрыть его окна."));
        Apply(new[] { ("Портативный", PortableSettings(s)) });
    }

    /// <summary>
    /// Returns false without launching when the chosen exe is missing; otherwise it returns
    /// Exec.Launch's result.
    /// </summary>
    public static bool Start(Settings s, bool portable)
    {
        if (portable)
        {
            var exe = Path.Combine(PortableDir(s), "WindowsTerminal.exe");
            return File.Exists(exe) && Exec.Launch(exe);
        }
        var wt = Path.Combine(LocalAppData, "Microsoft", "WindowsApps", "wt.exe");
        // Store mode launches the wt.exe alias in WindowsApps and passes the user profile folder
        // as the third argument.
        return File.Exists(wt) && Exec.Launch(wt, "", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    // --- Capture back from a machine (into the preset) ---------------------------------------

    public static void Capture()
    {
        Log.Step(Lang.T("Windows Terminal: беру настройки с машины"));
        // Uses the first existing file in Targets order, so the Store install wins over Preview
        // and unpacked.
        var source = Targets().Select(t => t.Path).FirstOrDefault(File.Exists)
                     ?? throw new InvalidOperationException(Lang.T("на этой машине нет настроек Windows Terminal"));
        var broken = Kit.JsonProblem(source);
        // A broken source is rejected before the preset is backed up or overwritten.
        if (broken != null) throw new InvalidDataException(Lang.F("в настройках терминала ошибка JSON: {0}", broken));
        Directory.CreateDirectory(Path.GetDirectoryName(Preset)!);
        Kit.Backup(Preset);
        File.Copy(source, Preset, true);
        Log.Ok(Lang.F("в набор: {0}", source));
        Log.Info(Lang.F("В настройках: {0}", PresetSummary()));
    }

    /// <summary>Варианты терминала по умолчанию: значения DelegationConsole и DelegationTerminal
    /// в Console\%%Startup. Нулевые GUID оставляют выбор за Windows.</summary>
    public static readonly (string Id, string Label, string ConsoleClsid, string TerminalClsid, string Note)[] Defaults =
    {
        ("wt", "WINDOWS TERMINAL", "{2EACA947-7F5F-4CFA-BA87-8F7FBEEFBE69}", "{E12CFF52-A866-4C77-9A90-F570A7AA2C6B}",
            "Консольные программы открываются во вкладках Windows Terminal — с его схемой, шрифтом и сочетаниями клавиш."),
        ("conhost", "КОНСОЛЬ WINDOWS", "{B23D10C0-E52E-411E-9D5B-C09FDF709C7D}", "{B23D10C0-E52E-411E-9D5B-C09FDF709C7D}",
            "Консольные программы открываются в классическом окне консоли Windows (conhost), как в Windows 10."),
        ("auto", "ПУСТЬ РЕШАЕТ WINDOWS", "{00000000-0000-0000-0000-000000000000}", "{00000000-0000-0000-0000-000000000000}",
            "Windows выбирает сама — обычно Windows Terminal, если он установлен."),
    };

    /// <summary>Текущий терминал по умолчанию: «auto», если значения нет; "" для незнакомого значения
    /// или при ошибке чтения.</summary>
    public static string DefaultTerminal()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupKey);
            // A missing key or value, or a non-string value, counts as "auto".
            if (key?.GetValue("DelegationTerminal") is not string terminal) return "auto";
            // An unknown CLSID gives the default tuple, whose null Id becomes "".
            return Defaults.FirstOrDefault(d => string.Equals(d.TerminalClsid, terminal, StringComparison.OrdinalIgnoreCase)).Id ?? "";
        }
        catch { return ""; }
    }

    public static void SetDefaultTerminal(string id)
    {
        // First throws for an id not in Defaults, before anything is logged or written.
        var d = Defaults.First(x => x.Id == id);
        Log.Step(Lang.F("Терминал по умолчанию: {0}", Lang.T(d.Label)));
        // All() is also true for an empty list, so this throws both when only Preview is installed
        // and when no package is found.
        if (id == "wt" && Packages().All(p => p.Preview))
            throw new InvalidOperationException(Lang.T("Windows Terminal из Магазина не установлен: портативный терминалом по умолчанию стать не может"));

        // CreateSubKey opens the key or creates it, so the first run writes both values too.
        using var startup = Registry.CurrentUser.CreateSubKey(StartupKey);
        startup.SetValue("DelegationConsole", d.ConsoleClsid, RegistryValueKind.String);
        startup.SetValue("DelegationTerminal", d.TerminalClsid, RegistryValueKind.String);
        Log.Ok(Lang.F("Терминал по умолчанию: {0}. Действует для консольных программ, запущенных после этого.", Lang.T(d.Label)));
    }

    // --- Шрифт Cascadia Code NF --------------------------------------------------------------

    public const string FontRepo = "microsoft/cascadia-code";

    [DllImport("gdi32.dll", EntryPoint = "AddFontResource", CharSet = CharSet.Unicode)]
    private static extern int AddFontResource(string file);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeout")]
    private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, IntPtr lParam,
        uint flags, uint timeout, out IntPtr result);

    /// <summary>Шрифт стоит? По имени в Fonts-реестре пользователя и машины.</summary>
    public static bool FontInstalled(string family = "Cascadia Code NF")
    {
        // The user hive is checked before the machine hive; an unreadable hive is skipped, not
        // treated as failure.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
                if (key?.GetValueNames().Any(n => FontEntryIs(n, family)) == true) return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>Относится ли значение Fonts-реестра к семейству: без хвоста в скобках, по частям составного имени.</summary>
    public static bool FontEntryIs(string valueName, string family)
    {
        // Compound entries "A & B (…)" are registered when a file holds several fonts.
        return Regex.Replace(valueName, @"\s*\([^)]*\)\s*$", "").Split(" & ")
            .Select(p => p.Trim()).Any(part => part.Equals(family, StringComparison.OrdinalIgnoreCase)
                                               || part.Equals(family + " Regular", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Another trace: CascadiaMonoNFItalic splits between o|N and between NF|It, giving "Cascadia
    /// Mono NF Italic".
    /// </summary>
    public static string FontName(string file)
    {
        // Имя шрифта из имени файла: CascadiaCodeNF-Bold → «Cascadia Code NF-Bold».
        return Regex.Replace(Path.GetFileNameWithoutExtension(file), @"(?<=[a-z])(?=[A-Z])|(?<=[A-Z]{2})(?=[A-Z][a-z])", " ");
    }

    /// <summary>Ставит свежий Cascadia Code NF (TTF) на пользователя — без прав администратора.</summary>
    public static async Task InstallFontAsync(Progress progress, CancellationToken cancel)
    {
        Log.Step(Lang.T("Шрифт Cascadia: узнаю свежую версию"));
        // The raw tag builds the download URL; the cleaned tag names the file and the messages.
        var tag = await Net.LatestTagAsync(FontRepo, cancel) ?? throw new InvalidOperationException(Lang.T("GitHub не ответил: свежая версия Cascadia неизвестна"));
        var remote = Net.CleanTag(tag);
        var file = "CascadiaCode-" + remote + ".zip";
        var url = $"https://github.com/{FontRepo}/releases/download/{tag}/{file}";
        // The pattern lets Kit.FetchAsync recognise existing CascadiaCode-X.Y.zip archives.
        var archive = await Kit.FetchAsync(url, file, @"^CascadiaCode-(\d+\.\d+)\.zip$", "", progress, cancel);

        // The per-user fonts folder, so no administrator rights are needed.
        var target = Path.Combine(LocalAppData, "Microsoft", "Windows", "Fonts");
        Directory.CreateDirectory(target);
        using (var zip = ZipFile.OpenRead(archive))
        {
            // Takes .ttf files that sit directly in a folder named ttf at any depth; backslashes
            // are normalised first so either separator matches.
            var ttfs = zip.Entries.Where(e => Regex.IsMatch(e.FullName.Replace('\\', '/'), @"(^|/)ttf/[^/]+\.ttf$", RegexOptions.IgnoreCase)).ToList();
            if (ttfs.Count == 0) throw new InvalidDataException(Lang.T("в архиве нет шрифтов ttf"));
            // Registrations go into the per-user Fonts key, which FontInstalled also checks.
            using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts")!;
            int copied = 0, same = 0, present = 0;
            foreach (var entry in ttfs)
            {
                var dest = Path.Combine(target, entry.Name);
                // A file of the same size is treated as the same font. It is only re-registered
                // and counted as same, not copied again.
                if (File.Exists(dest) && new FileInfo(dest).Length == entry.Length)
                {
                    key.SetValue(FontName(entry.Name) + " (TrueType)", dest, RegistryValueKind.String);
                    same++;
                }
                // Шрифт с этим именем уже стоит из другого файла — не трогаем.
                else if (FontInstalled(FontName(entry.Name)) && !File.Exists(dest))
                    present++;
                else
                {
                    // An IOException, usually a file locked by a loaded font, skips this entry: it
                    // is neither registered nor counted.
                    try { entry.ExtractToFile(dest, true); }
                    catch (IOException) { Log.Warn(Lang.F("   {0} занят (шрифт уже загружен) — оставляю прежний", entry.Name)); continue; }
                    key.SetValue(FontName(entry.Name) + " (TrueType)", dest, RegistryValueKind.String);
                    // Loads the new file into the current session; its return value is ignored.
                    AddFontResource(dest);
                    Log.Ok(Lang.F("   {0} — {1}", FontName(entry.Name), entry.Name));
                    copied++;
                }
            }
            // Windows are notified once, after all files are handled, and the timeout bounds how
            // long this call can wait.
            SendMessageTimeout(new IntPtr(0xffff), 0x1D, IntPtr.Zero, IntPtr.Zero, 0x2, 2000, out _);
            if (same > 0) Log.Info(Lang.F("   уже стоят те же файлы: {0}", same));
            if (present > 0) Log.Info(Lang.F("   уже есть в Windows, не трогаю: {0}", present));
            // Zero copied files, including when every file was skipped or locked, reports the font
            // as already installed.
            Log.Ok(copied > 0
                ? Lang.F("Шрифт Cascadia {0} установлен для пользователя: {1} файлов. В Windows Terminal — «Cascadia Code NF» или «Cascadia Mono NF» в профиле.", remote, copied)
                : Lang.F("Шрифт Cascadia {0} уже стоит для пользователя. В Windows Terminal — «Cascadia Code NF» или «Cascadia Mono NF» в профиле.", remote));
        }
    }
}
