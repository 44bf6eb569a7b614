/*
 * Handles three kinds of VS Code install on Windows: a per-user setup, a machine-wide setup and a
 * portable zip copy. Sections reads the extension lists in presets\VSCode, and On, Set and Chosen
 * combine them with the explicit ON/OFF lists in Settings to decide which extension ids get
 * installed. InstallAsync and DeployAsync choose the kind, then reuse or download a package
 * through LatestAsync and DownloadAsync. They run the installer or unpack the zip and, unless this
 * is only a program update, call ConfigureAsync, which copies preset settings, keybindings and
 * snippets and installs the chosen extensions through code.cmd. Capture copies the other way, from
 * the machine into the preset folder. DownloadAsync stores the latest version found under
 * "vscode." plus the kind, and State and InstallAsync read it back from there.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SeldeVia.Kits;

/// <summary>
/// VS Code: портативный (zip) и обычный (через установщик).
/// </summary>
public static class VsCodeKit
{
    /// <summary>
    /// Key passed to s.Mode, which gives "portable" for the zip copy, and reported as the kit id in
    /// KitState.
    /// </summary>
    public const string Id = "vscode";

    /// <summary>Папка переносной VS Code (из настроек, по умолчанию — в общей папке портативных программ).</summary>
    public static string PortableDir(Core.Settings s) => s.Folder("vscode.portable", Core.Paths.PortableDefault("VSCode"));

    /// <summary>
    /// Preset folder shared by both directions: PutSettingsAsync and Sections read from it, and
    /// Capture writes into it.
    /// </summary>
    static string Presets => Path.Combine(Core.Paths.Presets, "VSCode");

    /// <summary>Файл настроек VS Code в наборе presets\VSCode.</summary>
    public static string PresetSettings => Path.Combine(Presets, "settings.json");

    /// <summary>
    /// Maps a kind to the platform segment of the update service URLs. Any kind other than "user"
    /// or "zip", including "system", gets the machine-wide setup.
    /// </summary>
    static string Platform(string kind) => kind switch
    {
        "user" => "win32-x64-user",
        "zip" => "win32-x64-archive",
        _ => "win32-x64"
    };

    /// <summary>
    /// Regex for package file names. Group 1 captures a three-part version, so
    /// VSCodeUserSetup-x64-1.2.3.exe yields 1.2.3. The same pattern lets Kit.Downloaded and
    /// TakeOrDownloadAsync recognise files already on disk, and lets DownloadAsync check the name
    /// taken from the URL.
    /// </summary>
    static string Pattern(string kind) => kind switch
    {
        "user" => @"^VSCodeUserSetup-x64-(\d+\.\d+\.\d+)\.exe$",
        "zip" => @"^VSCode-win32-x64-(\d+\.\d+\.\d+)\.zip$",
        _ => @"^VSCodeSetup-x64-(\d+\.\d+\.\d+)\.exe$"
    };

    /// <summary>Включена ли задача установщика (по умолчанию — да).</summary>
    public static bool TaskOn(Core.Settings s, string id) => s.Option("vscode." + id, true);

    /// <summary>
    /// Any list name other than "ai" or "optional", including "core", maps to extensions.txt.
    /// </summary>
    static string ListFile(string list) => Path.Combine(Presets, list switch
    {
        "ai" => "extensions-ai.txt",
        "optional" => "extensions-optional.txt",
        _ => "extensions.txt"
    });

    /// <summary>Задача установщика VS Code: id для /MERGETASKS, подпись и подсказка.</summary>
    public sealed record SetupTask(string Id, string Label, string Tip);

    /// <summary>Задачи установщика VS Code (передаются через /MERGETASKS).</summary>
    public static readonly SetupTask[] Tasks =
    [
        new("addcontextmenufiles", "МЕНЮ ФАЙЛОВ", "«Открыть с помощью Code» в контекстном меню файлов (задача addcontextmenufiles)."),
        new("addcontextmenufolders", "МЕНЮ ПАПОК", "«Открыть с помощью Code» в контекстном меню папок и их фона (задача addcontextmenufolders)."),
        new("associatewithfiles", "АССОЦИАЦИИ", "Code становится редактором для своих типов файлов (задача associatewithfiles)."),
        new("addtopath", "CODE В PATH", "Команда code в PATH: code . открывает папку из любой консоли (задача addtopath)."),
        new("desktopicon", "ЯРЛЫК НА СТОЛЕ", "Ярлык VS Code на рабочем столе (задача desktopicon).")
    ];

    /// <summary>Перечни расширений VS Code: core, ai, optional.</summary>
    public static readonly string[] Lists = ["core", "ai", "optional"];

    /// <summary>Раздел перечня расширений: перечень, заголовок, пояснение и id расширений.</summary>
    public sealed record Section(string List, string Name, string Note, List<string> Ids);

    /// <summary>
    /// Разделы из перечней presets\VSCode: строка «# --- Заголовок» открывает раздел, строки с # — пояснение,
    /// остальные непустые — id расширений.
    /// </summary>
    public static List<Section> Sections()
    {
        // Sections come out in file order: core first, then ai, then optional. A missing list file
        // adds nothing.
        var all = new List<Section>();
        foreach (var name in Lists)
        {
            var file = ListFile(name);
            if (!File.Exists(file)) continue;
            Section? current = null;
            var note = new StringBuilder();
            // Local helper that adds the open section with its collected note trimmed. It clears
            // the note buffer every time, even when no section is open.
            void close() { if (current != null) all.Add(current with { Note = note.ToString().Trim() }); note.Clear(); }
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
            {
                var l = line.Trim();
                // A title line needs "#" followed by at least two dashes. The lazy group and the
                // TrimEnd on the next line drop trailing dashes, so "# --- Python ---" gives the
                // title "Python".
                var title = Regex.Match(l, @"^#\s*-{2,}\s*(.+?)\s*-*$");
                // A new title closes the previous section, so each section gets only the notes
                // written after its own title.
                if (title.Success) { close(); current = new Section(name, title.Groups[1].Value.TrimEnd(' ', '-'), "", []); continue; }
                // Comment lines seen before the first title are discarded. Inside a section, each
                // comment becomes one note line without its leading "#" signs.
                if (l.StartsWith('#')) { if (current != null) note.AppendLine(l.TrimStart('#').Trim()); continue; }
                // A blank line inside a section's notes keeps a paragraph break, and leading
                // blanks are ignored. Any other line is an extension id; an id met before the
                // first title opens a default section whose name depends on the list.
                if (l.Length == 0) { if (current != null && note.Length > 0) note.AppendLine(); continue; }
                (current ??= new Section(name, name == "core" ? "Ядро" : name == "ai" ? "ИИ-агенты" : "По желанию", "", [])).Ids.Add(l);
            }
            // Closes the last section of each file; note is declared per file, so notes never leak
            // into the next list.
            close();
        }
        // Sections that only have notes and no ids are dropped, so the screen shows no empty
        // groups.
        return all.Where(x => x.Ids.Count > 0).ToList();
    }

    /// <summary>
    /// Включён ли раздел по умолчанию: core — да, ai — только claude/codex/kilo, прочие — нет.
    /// </summary>
    public static bool DefaultOn(Section section) => section.List switch
    {
        "core" => true,
        "ai" => Regex.IsMatch(section.Name, @"claude|codex|kilo", RegexOptions.IgnoreCase),
        _ => false
    };

    /// <summary>
    /// Выбрано ли расширение: явные списки включённых и выключенных в Settings, иначе — по умолчанию раздела.
    /// </summary>
    public static bool On(Core.Settings s, Section section, string id)
        => !s.ExtensionsOff.Contains(id, StringComparer.OrdinalIgnoreCase) && (s.ExtensionsOn.Contains(id, StringComparer.OrdinalIgnoreCase) || DefaultOn(section));

    /// <summary>
    /// Чекбоксы меняются только своим ON/OFF-списком Settings.
    /// </summary>
    public static void Set(Core.Settings s, Section section, string id, bool on, bool save = true)
    {
        // Clears the id from both lists, compared case-insensitively, so it is never left in ON
        // and OFF at once.
        s.ExtensionsOn.RemoveAll(x => x.Equals(id, StringComparison.OrdinalIgnoreCase));
        s.ExtensionsOff.RemoveAll(x => x.Equals(id, StringComparison.OrdinalIgnoreCase));
        // Stores the id only when the choice differs from the section default. Switching a core id
        // off puts it in ExtensionsOff; switching it back on leaves no entry at all, so a later
        // change of default still applies to it.
        if (on != DefaultOn(section)) (on ? s.ExtensionsOn : s.ExtensionsOff).Add(id);
        // Passing save false lets a caller change many checkboxes and save once.
        if (save) s.Save();
    }

    /// <summary>
    /// Расширения, которые встанут по текущим чекбоксам, без дублей.
    /// </summary>
    public static List<string> Chosen(Core.Settings s)
        => Sections().SelectMany(x => x.Ids.Where(id => On(s, x, id))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Id расширений, которые уже лежат в папке расширений VS Code.</summary>
    public static HashSet<string> InstalledExtensions(string folder)
    {
        // Case-insensitive, because extension ids are matched against Chosen without regard to
        // case.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Folder names have the form id-version. The lazy group stops at the first hyphen that is
        // followed by digits, a dot and digits, so "ms-python.python-1.2.3" gives
        // "ms-python.python". If the folder is missing or unreadable the set is empty, and then
        // every chosen extension is installed.
        try { foreach (var dir in Directory.EnumerateDirectories(folder)) { var m = Regex.Match(Path.GetFileName(dir), @"^(.+?)-\d+\.\d+"); if (m.Success) set.Add(m.Groups[1].Value); } } catch { }
        return set;
    }

    /// <summary>
    /// Папка расширений VS Code выбранного типа.
    /// </summary>
    public static string ExtensionsFolder(Core.Settings s, bool portable) =>
        portable ? Path.Combine(PortableDir(s), "data", "extensions")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".vscode", "extensions");

    /// <summary>
    /// Консольная команда code установленного VS Code: из PATH (если рядом есть Code.exe), иначе из обычных папок установки.
    /// </summary>
    public static string? FindCode()
    {
        // A code.cmd found on PATH counts only if Code.exe sits one level above its bin folder.
        // This rejects a code.cmd that does not belong to a desktop install.
        var bin = Core.Exec.Which("code.cmd");
        if (bin != null && File.Exists(Path.Combine(Path.GetDirectoryName(bin)!, "..", "Code.exe"))) return bin;
        // Falls back to the per-user install under LocalApplicationData, then the machine-wide one
        // under Program Files, in that order.
        foreach (var p in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Microsoft VS Code", "bin", "code.cmd"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft VS Code", "bin", "code.cmd") })
            if (File.Exists(p)) return p;
        // Null means no usable command. ConfigureAsync and UpdateExtensionsAsync then fail, and
        // SystemExe returns null.
        return null;
    }

    /// <summary>Code.exe системного VS Code — или null, если не стоит.</summary>
    public static string? SystemExe() { var bin = FindCode(); return bin == null ? null : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(bin)!, "..", "Code.exe")); }

    /// <summary>
    /// Machine-wide путь независимо от реестра.
    /// </summary>
    public static bool MachineWide(string exe) => exe.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Вид установки (user/system) по uninstall-записи, без неё — по папке программы.
    /// </summary>
    public static string InstalledKind(string exe)
    {
        // Normalises the program folder and drops the trailing backslash, so it compares equal to
        // an InstallLocation written with or without one.
        var folder = Path.GetDirectoryName(Path.GetFullPath(exe))!.TrimEnd('\\');
        // The current-user hive is checked before the local-machine hive, so a matching per-user
        // entry decides the kind first.
        foreach (var (root, kind) in new[] { (Microsoft.Win32.Registry.CurrentUser, "user"), (Microsoft.Win32.Registry.LocalMachine, "system") })
            try
            {
                using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                // Only entries whose DisplayName starts with "Microsoft Visual Studio Code" are
                // checked, and their InstallLocation must equal the program folder. Registry
                // errors skip just that hive.
                foreach (var name in uninstall?.GetSubKeyNames() ?? []) { using var k = uninstall!.OpenSubKey(name); if (k?.GetValue("DisplayName") is not string dn || !dn.StartsWith("Microsoft Visual Studio Code", StringComparison.OrdinalIgnoreCase)) continue; if (k.GetValue("InstallLocation") is string loc && loc.TrimEnd('\\').Equals(folder, StringComparison.OrdinalIgnoreCase)) return kind; }
            }
            catch { }
        // With no matching entry, a path under Program Files means "system" and anything else
        // means "user".
        return MachineWide(exe) ? "system" : "user";
    }

    /// <summary>Какой VS Code ставить/обновлять именно сейчас: установленный (если есть) или выбранный пользователем</summary>
    public static string Kind(Core.Settings s) { var exe = SystemExe(); return exe == null ? (s.VsCodeKind == "user" ? "user" : "system") : InstalledKind(exe); }

    /// <summary>Состояние VS Code для экрана: режим, версия, путь, свежая версия и скачанный пакет.</summary>
    public static KitState State(Core.Settings s)
    {
        // The mode comes from settings. Portable mode always looks at Code.exe in the portable
        // folder, even when a system install also exists.
        var mode = s.Mode(Id);
        var exe = mode == "portable" ? Path.Combine(PortableDir(s), "Code.exe") : SystemExe() ?? "";
        // An empty file version means not installed. In that case the path is reported empty even
        // though a candidate exe was computed.
        var ver = exe.Length > 0 ? Kit.FileVersion(exe) : "";
        // The kind selects both the downloaded-package pattern and the stored latest version.
        // Portable is always "zip". A found system install uses its real kind, and otherwise the
        // user's choice applies.
        var kind = mode == "portable" ? "zip" : exe.Length > 0 ? InstalledKind(exe) : s.VsCodeKind == "user" ? "user" : "system";
        // Takes the first downloaded package Kit.Downloaded returns for this kind's pattern. When
        // there is none, Path and Version are null and become empty strings below.
        var downloaded = Kit.Downloaded(Pattern(kind)).FirstOrDefault();
        // The latest version is whatever DownloadAsync last stored under this kind. It stays empty
        // until a check has run.
        return new KitState(Id, mode, ver.Length > 0, ver, ver.Length > 0 ? exe : "", Core.Versions.Of("vscode." + kind), downloaded.Path ?? "", downloaded.Version ?? "");
    }

    /// <summary>Меню «Открыть с помощью Code»: меню Windows 11 (PackagedCom) или классическое — для всех или для пользователя.</summary>
    public static string MenusState()
    {
        try
        {
            // The Windows 11 packaged menu registration is looked for first, under LocalMachine
            // only, by a package name containing VisualStudioCode.
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\PackagedCom\Package");
            if (k?.GetSubKeyNames().FirstOrDefault(n => n.Contains("VisualStudioCode", StringComparison.OrdinalIgnoreCase)) != null) return Core.Lang.T("есть (меню Windows 11)");
            // The classic folder menu key is checked machine-wide first, then per user. The first
            // one found sets the answer.
            foreach (var root in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
            {
                using var key = root.OpenSubKey(@"SOFTWARE\Classes\Directory\shell\VSCode");
                if (key != null) return root == Microsoft.Win32.Registry.LocalMachine ? Core.Lang.T("есть, для всех") : Core.Lang.T("есть, для пользователя");
            }
        }
        catch { }
        // Reached when no key is found and also on any registry error, so both show as "none".
        return Core.Lang.T("нет");
    }

    /// <summary>Выключено ли доверие к папкам в settings.json. null — если файла нет или он не читается.</summary>
    public static bool? TrustOff(string settingsFile)
    {
        // VS Code settings may hold comments and trailing commas, so both are allowed when
        // parsing. The result is true only when the property is the literal false; if it is absent
        // or true the result is false, and if the file cannot be read or parsed it is null.
        try { if (!File.Exists(settingsFile)) return null; using var doc = JsonDocument.Parse(File.ReadAllText(settingsFile), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }); return doc.RootElement.TryGetProperty("security.workspace.trust.enabled", out var v) && v.ValueKind == JsonValueKind.False; }
        catch { return null; }
    }

    /// <summary>Файл настроек пользователя VS Code; у переносной копии — data\user-data\User\settings.json.</summary>
    public static string UserSettings(Core.Settings s, bool portable) => portable
        ? Path.Combine(PortableDir(s), "data", "user-data", "User", "settings.json")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Code", "User", "settings.json");

    /// <summary>Свежая стабильная версия VS Code и её SHA-256: сначала сервис обновлений Microsoft, без него — имя файла по перенаправлению update.code.visualstudio.com.</summary>
    public static async Task<Core.Latest?> LatestAsync(string kind, CancellationToken cancel)
    {
        try
        {
            // First source: the update service returns JSON with productVersion, url and
            // sha256hash. A 30-second limit is passed to GetTextAsync.
            using var doc = JsonDocument.Parse(await Core.Net.GetTextAsync($"https://update.code.visualstudio.com/api/update/{Platform(kind)}/stable/latest", 30, cancel));
            var root = doc.RootElement;
            var ver = root.TryGetProperty("productVersion", out var pv) ? pv.GetString() ?? "" : "";
            // An empty or missing productVersion falls through to the redirect method. A missing
            // url throws, and that error is caught and logged below like any other failure.
            if (ver.Length > 0) return new Core.Latest(ver, root.GetProperty("url").GetString() ?? "", root.TryGetProperty("sha256hash", out var sh) ? sh.GetString() ?? "" : "");
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception e) { Core.Log.Info(Core.Lang.F("сервис обновлений VS Code не ответил: {0}", e.Message.Split('\n')[0])); }
        // Cancellation by the caller is rethrown above. Any other failure, including a timeout,
        // only logs and moves on to a HEAD request capped at 60 seconds that still follows the
        // caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel); cts.CancelAfter(TimeSpan.FromSeconds(60));
        using var request = new HttpRequestMessage(HttpMethod.Head, $"https://update.code.visualstudio.com/latest/{Platform(kind)}/stable");
        using var resp = await Core.Net.Client.SendAsync(request, cts.Token);
        // Reads the file name from the address on the response's RequestMessage, relying on it
        // holding the final address after redirects.
        var file = resp.RequestMessage?.RequestUri;
        // Takes the first three-part number in that name, so VSCodeSetup-x64-1.2.3.exe gives
        // 1.2.3. If nothing matches the result is null. This path never knows a SHA-256, so Sha256
        // is empty.
        var m = Regex.Match(file == null ? "" : Path.GetFileName(file.AbsolutePath), @"(\d+\.\d+\.\d+)");
        return m.Success ? new Core.Latest(m.Value, file!.ToString(), "") : null;
    }

    /// <summary>Качает свежий установщик/архив VS Code своей версии.</summary>
    public static async Task<string> DownloadAsync(string kind, Progress progress, CancellationToken cancel)
    {
        Core.Log.Step(Core.Lang.T("VS Code: узнаю свежую версию"));
        // Throws only when both sources in LatestAsync fail to give a version.
        var latest = await LatestAsync(kind, cancel) ?? throw new InvalidOperationException(Core.Lang.T("сервис обновлений VS Code не ответил: свежая версия неизвестна"));
        // Stores the version before the download starts, so State and InstallAsync see it even if
        // the download then fails.
        Core.Versions.Put("vscode." + kind, latest);
        var name = Path.GetFileName(new Uri(latest.Url).AbsolutePath);
        // If the URL ends in a name the pattern does not match, a name is built from the version
        // in the same form, so Kit can find the file later by pattern.
        if (!Regex.IsMatch(name, Pattern(kind), RegexOptions.IgnoreCase)) name = kind == "user" ? $"VSCodeUserSetup-x64-{latest.Version}.exe" : kind == "zip" ? $"VSCode-win32-x64-{latest.Version}.zip" : $"VSCodeSetup-x64-{latest.Version}.exe";
        Core.Log.Info(Core.Lang.F("свежая версия: {0}, файл: {1}", latest.Version, name));
        if (latest.Sha256.Length > 0) Core.Log.Info(Core.Lang.T("сумма SHA-256 известна, проверю после загрузки"));
        // An empty hash is passed through unchanged. The message about checking after download is
        // logged only when the update service supplied a hash.
        return await Kit.FetchAsync(latest.Url, name, Pattern(kind), latest.Sha256, progress, cancel);
    }

    /// <summary>Доступно обновление: VS Code стоит, и свежая версия новее.</summary>
    public static bool IsUpdate(Core.Settings s) => State(s) is { Installed: true, Newer: true };

    /// <summary>
    /// Ставит или обновляет системный VS Code установщиком; если стоящая версия не старее — только кладёт настройки и расширения.
    /// </summary>
    public static async Task InstallAsync(Core.Settings s, bool force, Progress progress, Action<bool> stoppable, CancellationToken cancel)
    {
        // Kind prefers the installed copy's real kind over the user's choice, and machine decides
        // whether the installer runs elevated.
        string kind = Kind(s); bool machine = kind == "system";
        // Tells the user when the installed kind overrides the kind they chose.
        if (SystemExe() != null && kind != (s.VsCodeKind == "user" ? "user" : "system")) Core.Log.Info(machine ? Core.Lang.T("VS Code стоит на всю машину: обновляю его установщиком для машины") : Core.Lang.T("VS Code стоит в профиле: обновляю его установщиком в профиль"));
        var was = SystemExe(); var oldVersion = was != null ? Kit.FileVersion(was) : "";
        var latest = Core.Versions.Of("vscode." + kind);
        // update is true only when a copy is installed and the stored latest version is newer.
        // With force it is false, so a forced run always ends with ConfigureAsync.
        bool update = !force && oldVersion.Length > 0 && latest.Length > 0 && Core.Net.IsNewer(latest, oldVersion);
        // When the stored latest is known and not newer, the installer is skipped entirely and
        // only a guarded configuration runs.
        if (!force && oldVersion.Length > 0 && latest.Length > 0 && !Core.Net.IsNewer(latest, oldVersion))
        { Core.Log.Ok(Core.Lang.F("VS Code {0} уже стоит: установщик не нужен, кладу настройки и расширения.", oldVersion)); await ConfigureAsync(s, false, true, true, progress, cancel, true); Core.Log.Ok(Core.Lang.T("Готово. Про доверие к папкам редактор больше не спросит: security.workspace.trust.enabled выключен.")); return; }
        // Reuses a downloaded file that matches the pattern, or calls DownloadAsync. The stored
        // latest may be empty if no check has run yet.
        var installer = await Kit.TakeOrDownloadAsync(Pattern(kind), latest, () => DownloadAsync(kind, progress, cancel));
        // The version being installed is read from the installer's file name, not from the
        // service.
        string version = Core.Net.Number(Path.GetFileName(installer)); Core.Log.Step(Core.Lang.F("VS Code: установщик {0}, ставится {1}", Path.GetFileName(installer), machine ? Core.Lang.T("на всю машину") : Core.Lang.T("в профиль пользователя")));
        var was2 = SystemExe(); var oldVersion2 = was2 != null ? Kit.FileVersion(was2) : "";
        Core.Log.Info(oldVersion2.Length > 0 ? Core.Lang.F("установлен: VS Code {0} — {1}", oldVersion2, was2) : Core.Lang.T("VS Code не установлен"));
        // Second guard, which applies when the stored latest was unknown above. An installer that
        // is not newer than the installed copy is not run unless force is set, and the method
        // still goes on to configure.
        if (oldVersion2.Length > 0 && Core.Net.Compare(oldVersion2, version) >= 0 && !force) { Core.Log.Ok(Core.Lang.F("VS Code {0} уже стоит: установщик не нужен, кладу настройки и расширения.", oldVersion2)); }
        else
        {
            // The installer replaces the program files, so it refuses to run while any Code
            // process runs from the installed folder.
            if (was2 != null && Core.Exec.RunningFrom(Path.GetDirectoryName(was2)!, ["Code"]).Count > 0) throw new InvalidOperationException(Core.Lang.T("VS Code запущен — закройте все его окна: установщик заменяет программу"));
            // "!runcode" is always first, and every task is listed either by id or negated with
            // "!". The result looks like "!runcode,addcontextmenufiles,!desktopicon,…".
            var mergeTasks = new List<string> { "!runcode" }; foreach (var t in Tasks) mergeTasks.Add(TaskOn(s, t.Id) ? t.Id : "!" + t.Id);
            var log = Core.Paths.InstallerLog("vscode-setup");
            // Silent setup switches, plus a log file that is read on failure.
            var args = $"/VERYSILENT /NORESTART /SP- /MERGETASKS=\"{string.Join(',', mergeTasks)}\" /LOG=\"{log}\"";
            Core.Log.Step(Core.Lang.F("Ставлю VS Code {0}", version));
            Core.Log.Info("/MERGETASKS=" + string.Join(',', mergeTasks));
            progress("install", 0, 0); int rc;
            if (machine)
            {
                Core.Log.Info(Core.Lang.T("Windows спросит права администратора: этот установщик ставит VS Code на всю машину."));
                // The elevated run is not given the cancellation token, so stopping is switched
                // off while it runs and switched back on after it returns.
                stoppable(false); rc = await Core.Exec.RunElevatedAsync(installer, args, null); stoppable(true);
            }
            else rc = (await Core.Exec.RunAsync(installer, args, null, cancel)).Code;
            // -1223 is treated as a refused administrator prompt, and that message is shown
            // instead of the generic exit-code error.
            if (rc == -1223) throw new InvalidOperationException(Core.Lang.T("права администратора не даны: ничего не установлено"));
            // Any other non-zero code prints error lines taken from the installer log, up to 6,
            // then throws with the log path.
            if (rc != 0) { foreach (var line in Kit.LogErrors(log, 6)) Core.Log.Raw(line); throw new InvalidOperationException(Core.Lang.F("установщик вернул код {0}. Подробности: {1}", rc, log)); }
            Core.Log.Ok(Core.Lang.F("установлено, лог: {0}", log));
        }
        // A pure program update leaves settings and extensions as they are and reports the version
        // now installed.
        if (update) { Core.Log.Info(Core.Lang.T("Настройки и расширения не тронуты: обновлена только программа.")); Core.Log.Ok(Core.Lang.F("Готово: VS Code {0} — {1}", Kit.FileVersion(SystemExe() ?? ""), SystemExe() ?? "")); return; }
        // A fresh or forced install runs a guarded configuration, so files the user changed since
        // the last put are kept.
        await ConfigureAsync(s, false, true, true, progress, cancel, true);
        Core.Log.Ok(Core.Lang.T("Готово. Про доверие к папкам редактор больше не спросит: security.workspace.trust.enabled выключен."));
    }

    /// <summary>
    /// Кладёт настройки из набора и ставит выбранные расширения.
    /// </summary>
    /// <param name="guarded">true — файлы, изменённые после прошлой раскладки, не перезаписываются.</param>
    public static async Task ConfigureAsync(Core.Settings s, bool portable, bool settings, bool extensions, Progress progress, CancellationToken cancel, bool guarded = false)
    {
        // The portable copy uses bin\code.cmd in its own folder; a system install uses whatever
        // FindCode finds.
        string? code = portable ? Path.Combine(PortableDir(s), "bin", "code.cmd") : FindCode();
        // Checked before anything is written, so a missing editor leaves settings and extensions
        // untouched.
        if (code == null || !File.Exists(code)) throw new InvalidOperationException(portable ? Core.Lang.T("портативный VS Code не развёрнут") : Core.Lang.T("VS Code не установлен: консольная команда code не найдена"));
        // Settings are copied only when the vscode.settings option is on, which is the default.
        if (settings && s.Option("vscode.settings", true)) { Core.Log.Step(Core.Lang.T("Кладу настройки")); await PutSettingsAsync(s, UserSettings(s, portable), guarded, cancel); }
        // Extensions go into the folder for this kind; that folder is also what
        // InstallExtensionsAsync checks to skip ids already there.
        if (extensions) await InstallExtensionsAsync(s, code, ExtensionsFolder(s, portable), progress, cancel);
    }

    /// <summary>
    /// Кладёт settings.json, keybindings.json и сниппеты из набора в папку пользователя VS Code.
    /// </summary>
    static async Task PutSettingsAsync(Core.Settings s, string target, bool guarded, CancellationToken cancel)
    {
        // Without a preset settings.json the method returns early, so keybindings and snippets are
        // skipped too.
        if (!File.Exists(PresetSettings)) { Core.Log.Warn(Core.Lang.F("нет файла настроек {0} — настройки пропускаю", PresetSettings)); return; }
        var problem = Kit.JsonProblem(PresetSettings);
        // Invalid preset JSON throws before the target is touched.
        if (problem != null) throw new InvalidDataException(Core.Lang.F("в settings.json ошибка JSON: {0}", problem));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // In guarded mode a settings file changed since the last put is kept, and the ripgrep step
        // is skipped with it.
        if (guarded && Kit.ChangedSincePut(target)) Kit.SayKept(target);
        else
        {
            // The old file is backed up before it is overwritten.
            Kit.Backup(target); File.Copy(PresetSettings, target, true); Core.Log.Ok(Core.Lang.F("настройки: {0}", target));
            if (s.Option("vscode.ripgrep", true)) await SetRipgrepAsync(target, cancel);
            // RememberPut runs after the ripgrep edit, so it sees the file in its final form.
            Kit.RememberPut(target);
        }
        var root = Path.GetDirectoryName(target)!;
        if (File.Exists(PresetKeybindings))
        {
            var dst = Path.Combine(root, "keybindings.json");
            if (guarded && Kit.ChangedSincePut(dst)) Kit.SayKept(dst);
            else { Kit.Backup(dst); File.Copy(PresetKeybindings, dst, true); Kit.RememberPut(dst); Core.Log.Ok(Core.Lang.F("клавиши: {0}", dst)); }
        }
        if (Directory.Exists(PresetSnippets))
        {
            var dstDir = Path.Combine(root, "snippets"); Directory.CreateDirectory(dstDir);
            int n = 0;
            foreach (var file in Directory.EnumerateFiles(PresetSnippets))
            {
                var dst = Path.Combine(dstDir, Path.GetFileName(file));
                if (guarded && Kit.ChangedSincePut(dst)) { Kit.SayKept(dst); continue; }
                // A snippet is backed up only when its content differs. An identical file is
                // overwritten without a backup and still counts in n.
                if (File.Exists(dst) && !File.ReadAllBytes(dst).SequenceEqual(File.ReadAllBytes(file))) Kit.Backup(dst);
                File.Copy(file, dst, true); Kit.RememberPut(dst); n++;
            }
            if (n > 0) Core.Log.Ok(Core.Lang.F("сниппеты: {0} — {1}", n, dstDir));
        }
    }

    /// <summary>
    /// Preset keybindings and snippets sit next to PresetSettings, in the same folder.
    /// </summary>
    public static string PresetKeybindings => Path.Combine(Presets, "keybindings.json");
    public static string PresetSnippets => Path.Combine(Presets, "snippets");

    /// <summary>Что сейчас лежит в наборе.</summary>
    public static string PresetContents()
    {
        // Builds a short summary joined by " · ". With all three present it lists settings.json,
        // keybindings.json and the snippet count; with none it says empty.
        var parts = new List<string>();
        if (File.Exists(PresetSettings)) parts.Add("settings.json");
        if (File.Exists(PresetKeybindings)) parts.Add("keybindings.json");
        var snippets = Directory.Exists(PresetSnippets) ? Directory.EnumerateFiles(PresetSnippets).Count() : 0;
        if (snippets > 0) parts.Add(Core.Lang.F("сниппетов: {0}", snippets));
        return parts.Count == 0 ? Core.Lang.T("пусто") : string.Join(" · ", parts);
    }

    /// <summary>
    /// Берёт настройки, клавиши и сниппеты VS Code с машины в набор presets\VSCode; путь ripgrep этой машины в набор не попадает.
    /// </summary>
    public static void Capture(Core.Settings s, bool portable)
    {
        Core.Log.Step(Core.Lang.T("VS Code: беру настройки с машины"));
        // Reads from the settings folder of the chosen kind, portable or system.
        var root = Path.GetDirectoryName(UserSettings(s, portable))!;
        var src = Path.Combine(root, "settings.json");
        // Fails before the preset is changed if the machine has no settings.json or it is not
        // valid JSON.
        if (!File.Exists(src)) throw new InvalidOperationException(Core.Lang.F("на этой машине нет настроек VS Code: {0}", src));
        var problem = Kit.JsonProblem(src);
        if (problem != null) throw new InvalidDataException(Core.Lang.F("в settings.json ошибка JSON: {0}", problem));
        Directory.CreateDirectory(Presets);
        // The current preset settings are backed up before being replaced.
        Kit.Backup(PresetSettings);
        var text = File.ReadAllText(src);
        // Removes any whole line that sets the ripgrep path, with an optional trailing comma,
        // because that path belongs to this machine. PutSettingsAsync adds the right path again on
        // each target.
        text = new Regex(@"^\s*""todo-tree\.ripgrep\.ripgrep""\s*:\s*""[^""]*"",?\s*\r?\n", RegexOptions.Multiline).Replace(text, "");
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(PresetSettings, text, new UTF8Encoding(false));
        // Records the machine file as put, so a later guarded put compares against this state.
        Kit.RememberPut(src);
        Core.Log.Ok(Core.Lang.F("в набор: {0}", src));
        var keys = Path.Combine(root, "keybindings.json");
        // Keybindings are copied only when present; otherwise any preset keybindings stay as they
        // are.
        if (File.Exists(keys)) { Kit.Backup(PresetKeybindings); File.Copy(keys, PresetKeybindings, true); Kit.RememberPut(keys); Core.Log.Ok(Core.Lang.F("в набор: {0}", keys)); }
        var snip = Path.Combine(root, "snippets");
        if (Directory.Exists(snip) && Directory.EnumerateFiles(snip).Any())
        {
            Directory.CreateDirectory(PresetSnippets);
            // Snippets are copied over without backup, and preset snippets missing on the machine
            // stay in the preset.
            foreach (var f in Directory.EnumerateFiles(snip)) { File.Copy(f, Path.Combine(PresetSnippets, Path.GetFileName(f)), true); Kit.RememberPut(f); }
            Core.Log.Ok(Core.Lang.F("в набор: сниппеты — {0}", Directory.EnumerateFiles(snip).Count()));
        }
        Core.Log.Info(Core.Lang.F("В наборе: {0}", PresetContents()));
    }

    /// <summary>
    /// Обновить расширения до свежайших версий: code --update-extensions.
    /// </summary>
    public static async Task UpdateExtensionsAsync(Core.Settings s, bool portable, CancellationToken cancel)
    {
        var code = portable ? Path.Combine(PortableDir(s), "bin", "code.cmd") : FindCode();
        if (code == null || !File.Exists(code)) throw new InvalidOperationException(portable ? Core.Lang.T("портативный VS Code не развёрнут") : Core.Lang.T("VS Code не установлен: консольная команда code не найдена"));
        Core.Log.Step(Core.Lang.T("VS Code: обновляю расширения"));
        // code.cmd is a batch file, so it runs through cmd.exe; /d skips AutoRun commands. The
        // extra outer quotes are there because cmd /c strips one pair, which keeps a path with
        // spaces whole. Output lines are logged as they arrive, except DeprecationWarning noise.
        var r = await Core.Exec.RunAsync(Path.Combine(Environment.SystemDirectory, "cmd.exe"), $"/d /c \"\"{code}\" --update-extensions\"", l => { var t = l.Trim(); if (t.Length > 0 && !t.Contains("DeprecationWarning")) Core.Log.Raw("   " + t); }, cancel, null, null, null, 1800000);
        // A failed update throws, so the success message only appears after a clean run.
        if (!r.Ok) throw new InvalidOperationException(Core.Lang.F("code --update-extensions вернул код {0}", r.Code));
        Core.Log.Ok(Core.Lang.T("Расширения обновлены."));
    }

    /// <summary>
    /// Путь ripgrep — в настройку todo-tree.ripgrep.ripgrep (иначе Todo Tree ругается «No ripgrep binary in PATH»); нет ripgrep — ставится через WinGet.
    /// </summary>
    static async Task SetRipgrepAsync(string settingsFile, CancellationToken cancel)
    {
        var rg = FindRipgrep();
        if (rg == null)
        {
            // WinGet is tried only when ripgrep is missing and winget.exe is on PATH. Its exit
            // code is ignored; the result is checked by searching again.
            var winget = Core.Exec.Which("winget.exe");
            if (winget != null)
            {
                Core.Log.Info(Core.Lang.T("   ripgrep не найден — ставлю через WinGet (нужен Todo Tree для поиска пометок)"));
                await Core.Exec.RunAsync(winget, "install --id BurntSushi.ripgrep.MSVC --exact --source winget --accept-package-agreements --accept-source-agreements --disable-interactivity", TerminalKit.WingetLine, cancel);
                rg = FindRipgrep();
            }
        }
        // With no ripgrep the settings file is left as it is, and only a warning is shown.
        if (rg == null) { Core.Log.Warn(Core.Lang.T("   ripgrep не найден — Todo Tree будет ругаться. Поставить: winget install BurntSushi.ripgrep.MSVC")); return; }
        var text = File.ReadAllText(settingsFile);
        // Serialising the path escapes backslashes, so C:\x\rg.exe becomes "C:\\x\\rg.exe" in the
        // JSON.
        var line = "\"todo-tree.ripgrep.ripgrep\": " + JsonSerializer.Serialize(rg);
        var existing = new Regex(@"""todo-tree\.ripgrep\.ripgrep""\s*:\s*""[^""]*""");
        // Replaces the first existing value, or inserts the key as the first property right after
        // the first line-starting "{". Each "$" is doubled because Regex.Replace treats "$" in the
        // replacement as a group reference.
        text = existing.IsMatch(text) ? existing.Replace(text, line.Replace("$", "$$"), 1) : new Regex(@"^\{", RegexOptions.Multiline).Replace(text, "{\n  " + line.Replace("$", "$$") + ",", 1);
        File.WriteAllText(settingsFile, text, new UTF8Encoding(false));
        Core.Log.Ok(Core.Lang.F("   ripgrep для Todo Tree: {0}", rg));
    }

    static string? FindRipgrep()
    {
        // WinGet places command links in this folder, which may not be on PATH in the current
        // process.
        var winget = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "rg.exe");
        // PATH is tried first. Only the first candidate found is used, because both branches below
        // return.
        foreach (var cand in new[] { Core.Exec.Which("rg.exe"), File.Exists(winget) ? winget : null })
        {
            if (cand == null) continue;
            // A link is resolved to its target, combined with the link's folder when relative, so
            // the setting points at the real rg.exe. If that fails, the candidate is returned as
            // is.
            try { var fi = new FileInfo(cand); return fi.LinkTarget != null ? Path.GetFullPath(Path.Combine(fi.DirectoryName!, fi.LinkTarget)) : fi.FullName; } catch { return cand; }
        }
        return null;
    }

    /// <summary>
    /// Ставит выбранные расширения; уже стоящие пропускает.
    /// </summary>
    static async Task InstallExtensionsAsync(Core.Settings s, string code, string folder, Progress progress, CancellationToken cancel)
    {
        // Chosen is already free of duplicates, compared case-insensitively, so no id runs twice.
        var ids = Chosen(s);
        var there = InstalledExtensions(folder);
        Core.Log.Step(Core.Lang.F("Ставлю расширения: {0}", ids.Count));
        var failed = new List<string>();
        var cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        for (int i = 0; i < ids.Count; i++)
        {
            // Cancellation is checked before each id. Progress reports the index before the work,
            // so the bar shows how many ids are done.
            cancel.ThrowIfCancellationRequested(); progress("extensions", i, ids.Count);
            if (there.Contains(ids[i])) { Core.Log.Info($"   [{i + 1,2}/{ids.Count}] = {ids[i]} {Core.Lang.T("(уже стоит)")}"); continue; }
            // Only ids made of word characters, dots, @ and hyphens are placed on the cmd command
            // line. Others are recorded as failed without running anything.
            if (!Regex.IsMatch(ids[i], @"^[\w.@-]+$")) { Core.Log.Warn(Core.Lang.F("   [{0}/{1}] ! {2} (недопустимый id расширения)", i + 1, ids.Count, ids[i])); failed.Add(ids[i]); continue; }
            // --force lets the command replace an existing copy. Output is captured for the
            // failure report.
            var r = await Core.Exec.RunAsync(cmd, $"/d /c \"\"{code}\" --install-extension {ids[i]} --force\"", null, cancel, null, null, null, 900000);
            var line = $"[{i + 1,2}/{ids.Count}]";
            if (r.Ok) Core.Log.Ok("   " + line + " + " + ids[i]);
            else { Core.Log.Warn(Core.Lang.F("   {0} ! {1} (код {2})", line, ids[i], r.Code)); foreach (var oneLine in r.Out.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0 && !x.Contains("DeprecationWarning")).TakeLast(3)) Core.Log.Raw("      " + oneLine); failed.Add(ids[i]); }
        }
        progress("extensions", ids.Count, ids.Count);
        if (failed.Count == 0) Core.Log.Ok(Core.Lang.F("   встали все: {0}", ids.Count));
        // The grok check runs whenever any chosen id mentions grok, whether or not it installed.
        if (ids.Any(id => id.Contains("grok", StringComparison.OrdinalIgnoreCase))) CheckGrok();
        // Throws only after every id has been tried, so one failure does not stop the rest.
        if (failed.Count > 0) throw new InvalidOperationException(Core.Lang.F("не встало расширений: {0} из {1} — {2}", failed.Count, ids.Count, string.Join(", ", failed)));
    }

    /// <summary>
    /// Есть ли Grok Build CLI, без которого панель расширения Grok пуста.
    /// </summary>
    static void CheckGrok()
    {
        // Looks on PATH first, then in the .grok\bin folder under the user profile. The check only
        // logs and never fails the install.
        var bin = Core.Exec.Which("grok.exe") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".grok", "bin", "grok.exe");
        if (File.Exists(bin)) Core.Log.Info(Core.Lang.F("   Grok Build CLI: {0}", bin));
        else
        {
            Core.Log.Warn(Core.Lang.T("   Grok Build CLI не найден — панель Grok останется пустой"));
            Core.Log.Info(Core.Lang.T("   поставить: irm https://x.ai/cli/install.ps1 | iex; войти: grok login (по подписке SuperGrok или X Premium+)"));
        }
    }

    /// <summary>
    /// Разворачивает переносную VS Code из zip свежей версии; папка data (настройки и расширения) не трогается.
    /// </summary>
    public static async Task DeployAsync(Core.Settings s, Progress progress, CancellationToken cancel)
    {
        var dir = PortableDir(s);
        // Checks the target folder before any download, using Code.exe as the marker file.
        var problem = Kit.FolderProblem(dir, "Code.exe");
        if (problem != null) throw new InvalidOperationException(problem);
        var locked = Core.Exec.RunningFrom(dir, ["Code"]);
        // Files in use cannot be replaced, so a running portable copy stops the deploy and its
        // first PID is shown.
        if (locked.Count > 0) throw new InvalidOperationException(Core.Lang.F("портативный VS Code запущен (PID {0}) — закройте его и повторите", locked[0].Id));
        var update = IsUpdate(s);   // после разворачивания состояние уже от новой версии
        // Reuses a downloaded zip or fetches the latest one, with the version stored under
        // vscode.zip.
        var archive = await Kit.TakeOrDownloadAsync(Pattern("zip"), Core.Versions.Of("vscode.zip"), () => DownloadAsync("zip", progress, cancel));
        var was = Kit.FileVersion(Path.Combine(dir, "Code.exe"));
        // Compares the deployed version with the archive's version before unpacking.
        Kit.RefuseOlder("VS Code", was, Core.Net.Number(Path.GetFileName(archive)));
        if (was.Length > 0) Core.Log.Info(Core.Lang.F("развёрнута версия {0}: меняю программу, data\\ не трогаю — там настройки и расширения", was));
        // Unpacking runs on a worker thread. The data folder is passed as the folder to keep, so
        // settings and extensions survive.
        await Task.Run(() => Kit.Deploy(archive, dir, "Code.exe", false, null, ["data"], progress, cancel), cancel);
        // Makes sure the data tree and the user settings folder exist. A data folder next to
        // Code.exe is what keeps VS Code in portable mode.
        Directory.CreateDirectory(Path.Combine(dir, "data", "user-data", "User"));
        Core.Log.Ok(Core.Lang.T("Портативный режим: папка data на месте, настройки и расширения останутся в ней."));
        if (update) Core.Log.Info(Core.Lang.T("Настройки и расширения не тронуты: обновлена только программа."));
        else await ConfigureAsync(s, true, true, true, progress, cancel, true);
        Core.Log.Ok(Core.Lang.F("Готово: портативный VS Code {0} — {1}", Kit.FileVersion(Path.Combine(dir, "Code.exe")), dir));
        Core.Log.Info(Core.Lang.T("Всё своё редактор держит в data — папку можно унести целиком. Сам себя он не обновляет: обновляет эта программа."));
    }

    /// <summary>
    /// Запускает переносную или системную VS Code.
    /// </summary>
    public static bool Start(Core.Settings s, bool portable)
    {
        var exe = portable ? Path.Combine(PortableDir(s), "Code.exe") : SystemExe();
        // Returns false when no exe is known or the file is missing; otherwise returns the result
        // of Launch.
        return exe != null && File.Exists(exe) && Core.Exec.Launch(exe);
    }

}
