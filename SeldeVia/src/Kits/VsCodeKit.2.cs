using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using Microsoft.Win32;

using SeldeVia.Core;

namespace SeldeVia.Kits;

/// <summary>
/// VS Code: установка на машину (на всю машину или в профиль пользователя), портативная программа на папке, и то, что вокруг —
/// настройки, клавиши, сниппеты и расширения из списков.
///
/// Настройки и расширения одни и те же для портативного VS Code и для установленного на машину. Различается только, где они лежат:
///  • установленный на машину: %APPDATA%\Code\User, расширения в %USERPROFILE%\.vscode\extensions.
///  • портативный (папка data\ рядом с программой): data\user-data\User, data\extensions.
/// Это развилка в коде (<see cref="UserSettings"/>, <see cref="ExtensionsFolder"/>).
/// </summary>
public static class VsCodeKit
{
  public const string Id = "vscode";

  public static string PortableDir(Settings s) => s.Folder("vscode.portable", Paths.PortableDefault("VSCode"));

  private static string Presets => Path.Combine(Paths.Presets, "VSCode");
  public static string PresetSettings => Path.Combine(Presets, "settings.json");

  /// <summary>Платформа у сервиса обновлений и шаблон имени скачанного файла для вариантов установки. 'user' — User-установщик: без прав администратора, в профиль пользователя. 'system' — на всю машину (нужны права): в Program Files. 'zip' — архив для портативной папки.</summary>
  private static string Platform(string kind) => kind switch { "user" => "win32-x64-user", "zip" => "win32-x64-archive", _ => "win32-x64" };
  private static string Pattern(string kind) => kind switch { "user" => @"^VSCodeUserSetup-x64-(\d+\.\d+\.\d+)\.exe$", "zip" => @"^VSCode-win32-x64-(\d+\.\d+\.\d+)\.zip$", _ => @"^VSCodeSetup-x64-(\d+\.\d+\.\d+)\.exe$" };

  /// <summary>Задача установщика: название, подпись и пояснение.</summary>
  public sealed record SetupTask(string Id, string Label, string Tip);

  /// <summary>
  /// Задачи установщика; по умолчанию все включены.
  /// Выбор сохраняется по НАЗВАНИЮ задачи: оно не меняется между версиями, в отличие от номеров.
  /// </summary>
  public static readonly SetupTask[] Tasks =
  [
    new("addcontextmenufiles", "МЕНЮ ФАЙЛОВ", "«Открыть с помощью Code» в контекстном меню файлов (задача addcontextmenufiles)."),
    new("addcontextmenufolders", "МЕНЮ ПАПОК", "«Открыть с помощью Code» в контекстном меню папок и их фона (задача addcontextmenufolders)."),
    new("associatewithfiles", "АССОЦИАЦИИ", "Code становится редактором для своих типов файлов (задача associatewithfiles)."),
    new("addtopath", "CODE В PATH", "Команда code в PATH: code . открывает папку из любой консоли (задача addtopath)."),
    new("desktopicon", "ЯРЛЫК НА СТОЛЕ", "Ярлык VS Code на рабочем столе (задача desktopicon)."),
  ];
  public static bool TaskOn(Settings s, string id) => s.Option($"vscode.{id}", true);

  /// <summary>Списки расширений из файлов набора: core — ядро, ai — ИИ-агенты, optional — по желанию. Заголовки разделов — вида "# -- Название --".</summary>
  public static readonly string[] Lists = ["core", "ai", "optional"];

  private static string ListFile(string list) => Path.Combine(Presets, list switch { "ai" => "extensions-ai.txt", "optional" => "extensions-optional.txt", _ => "extensions.txt" });

  /// <summary>Список разобран по смыслу: разделы со своими пояснительными строками.</summary>
  public sealed record Section(string List, string Name, string Note, List<string> Ids);

  public static List<Section> Sections() {
    List<Section> all = [];
    foreach (string which in Lists) {
      string path = ListFile(which); if (!File.Exists(path)) continue;
      Section? current = null; StringBuilder note = new();
      // Flush stores the note collected so far into the current section and clears it for the
      // next. It is called before each new header and once at the end of the file.
      void Flush() { if (current != null) all.Add(current with { Note = note.ToString().Trim() }); note.Clear(); }
      foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
        string line = raw.Trim();
        // A header is "#" then at least two dashes, e.g. "# -- Claude --" gives "Claude". The lazy
        // group plus TrimEnd drops the closing dashes.
        Match h = Regex.Match(line, @"^#\s*-{2,}\s*(.+?)\s*-*$");
        if (h.Success) { Flush(); current = new Section(which, h.Groups[1].Value.TrimEnd(' ', '-'), "", []); continue; }
        // Comment lines before the first header have no section and are dropped.
        if (line.StartsWith('#')) { if (current != null) note.AppendLine(line.TrimStart('#').Trim()); continue; }
        // A blank line inside a note becomes a paragraph break, but only after some note text, so
        // leading blanks add nothing.
        if (line.Length == 0) { if (current != null && note.Length > 0) note.AppendLine(); continue; }
        // Ids that appear before any header go into a section named after the list itself.
        current ??= new Section(which, which == "core" ? "Ядро" : which == "ai" ? "ИИ-агенты" : "По желанию", "", []);
        current.Ids.Add(line);
      }
      Flush();
    }
    // Sections made only of a header and notes, with no ids, are not shown.
    return all.Where(x => x.Ids.Count > 0).ToList();
  }

  /// <summary>Что по умолчанию отмечено: ядро — да; ИИ-агенты — разделы Claude и Codex; остальное — нет.</summary>
  public static bool DefaultOn(Section section) => section.List switch {
    "core" => true,
    "ai" => Regex.IsMatch(section.Name, "claude|codex", RegexOptions.IgnoreCase),
    _ => false,
  };
  /// <summary>Отмечено ли. Выбор — список отменённых и поставленных вручную: не трогал — как по умолчанию.</summary>
  public static bool On(Settings s, Section section, string id) => !s.ExtensionsOff.Contains(id, StringComparer.OrdinalIgnoreCase) && (s.ExtensionsOn.Contains(id, StringComparer.OrdinalIgnoreCase) || DefaultOn(section));
  public static void Set(Settings s, Section section, string id, bool on) {
    s.ExtensionsOn.RemoveAll(x => x.Equals(id, StringComparison.OrdinalIgnoreCase));
    s.ExtensionsOff.RemoveAll(x => x.Equals(id, StringComparison.OrdinalIgnoreCase));
    // Only deviations from the default are stored, and the id is removed from both lists first, so
    // it never sits in both. An id set back to its default leaves no trace and follows any later
    // change of DefaultOn.
    if (on != DefaultOn(section)) (on ? s.ExtensionsOn : s.ExtensionsOff).Add(id);
    s.Save();
  }
  /// <summary>
  /// One id can appear in several sections; it is installed once. It counts as chosen if any of its
  /// sections has it on.
  /// </summary>
  public static List<string> Chosen(Settings s) => Sections().SelectMany(x => x.Ids.Where(id => On(s, x, id))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

  /// <summary>Что стоит: по папкам расширений (издатель.имя-версия).</summary>
  public static HashSet<string> InstalledExtensions(string folder) {
    HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
    // A folder "publisher.name-1.2.3" gives "publisher.name". The lazy group stops at the first
    // "-digit.digit". Any error, such as a missing folder, gives an empty set, so every chosen
    // extension is then installed.
    try { foreach (string d in Directory.EnumerateDirectories(folder)) { Match m = Regex.Match(Path.GetFileName(d), @"^(.+?)-\d+\.\d+"); if (m.Success) set.Add(m.Groups[1].Value); } } catch { }
    return set;
  }

  public static string ExtensionsFolder(Settings s, bool portable) => portable ? Path.Combine(PortableDir(s), "data", "extensions") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".vscode", "extensions");

  public static string UserSettings(Settings s, bool portable) => portable ? Path.Combine(PortableDir(s), "data", "user-data", "User", "settings.json") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Code", "User", "settings.json");

  /// <summary>Где стоит code: консольная обёртка code.cmd лежит в bin, а Code.exe — уровнем выше.</summary>
  public static string? FindCode() {
    // A code.cmd found on PATH is accepted only if Code.exe sits one level above it. Otherwise the
    // two usual install locations are tried: per-user first, then Program Files.
    string? inPath = Exec.Which("code.cmd"); if (inPath != null && File.Exists(Path.Combine(Path.GetDirectoryName(inPath)!, "..", "Code.exe"))) return inPath;
    foreach (string c in new[] {
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Microsoft VS Code", "bin", "code.cmd"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft VS Code", "bin", "code.cmd") })
      if (File.Exists(c)) return c;
    return null;
  }
  /// <summary>Программа установленного VS Code: Code.exe уровнем выше обёртки code.cmd.</summary>
  public static string? SystemExe() {
    // GetFullPath collapses the "..", so the path can be compared by prefix in MachineWide.
    string? code = FindCode(); return code == null ? null : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(code)!, "..", "Code.exe"));
  }
  /// <summary>На весь комп ли поставлен: внутри Program Files.</summary>
  public static bool MachineWide(string exe) => exe.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase);

  /// <summary>Состояние VS Code — переносимого или установленного, по этой машине: версия установленного, последняя известная и скачанный файл.</summary>
  public static KitState State(Settings s) {
    string mode = s.Mode(Id);
    // In installed mode with nothing found, exe is "", which gives an empty version and reports
    // the program as not installed.
    string exe = mode == "portable" ? Path.Combine(PortableDir(s), "Code.exe") : SystemExe() ?? "";
    string installed = exe.Length > 0 ? Kit.FileVersion(exe) : "";
    string kind = mode == "portable" ? "zip" : (s.VsCodeKind == "user" ? "user" : "system");
    (string file, string version) = Kit.Downloaded(Pattern(kind)).FirstOrDefault();
    return new(Id, mode, installed.Length > 0, installed, installed.Length > 0 ? exe : "", Versions.Of($"vscode.{kind}"), file ?? "", version ?? "");
  }

  /// <summary>Есть ли пункты «Открыть с помощью Code» в контекстном меню проводника: пакет VisualStudioCode в HKLM\SOFTWARE\Classes\PackagedCom\Package (меню Windows 11) или ключ SOFTWARE\Classes\Directory\shell\VSCode — для всех или для пользователя.</summary>
  public static string MenusState() {
    try { using RegistryKey? pc = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\PackagedCom\Package");
      if (pc?.GetSubKeyNames().FirstOrDefault(n => n.Contains("VisualStudioCode", StringComparison.OrdinalIgnoreCase)) != null) return Lang.T("есть (меню Windows 11)");
      foreach (RegistryKey hive in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser }) {
        using RegistryKey? key = hive.OpenSubKey(@"SOFTWARE\Classes\Directory\shell\VSCode");
        if (key != null) return ReferenceEquals(hive, Microsoft.Win32.Registry.LocalMachine) ? Lang.T("есть, для всех") : Lang.T("есть, для пользователя");
      }
    } catch { }
    return Lang.T("нет");
  }
  /// <summary>Отключена ли у этого VS Code проверка доверия к папкам: null — настроек нет или они не читаются.</summary>
  public static bool? TrustOff(string settingsFile) {
    try {
      if (!File.Exists(settingsFile)) return null;
      using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(settingsFile), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
      return doc.RootElement.TryGetProperty("security.workspace.trust.enabled", out JsonElement e) && e.ValueKind == JsonValueKind.False;
    } catch { return null; }
  }

  /// <summary>Свежая версия VS Code и точная ссылка — у сервиса обновлений VS Code. Не ответил — берём версию из имени файла, куда ведёт ссылка на последнюю сборку.</summary>
  public static async Task<Latest?> LatestAsync(string kind, CancellationToken cancel) {
    try {
    string json = await Net.GetTextAsync($"https://update.code.visualstudio.com/api/update/{Platform(kind)}/stable/latest", 30, cancel);
    using JsonDocument doc = JsonDocument.Parse(json);
    JsonElement root = doc.RootElement;
    string version = root.TryGetProperty("productVersion", out JsonElement pv) ? pv.GetString() ?? "" : "";
    if (version.Length > 0) return new Latest(version, root.GetProperty("url").GetString() ?? "", root.TryGetProperty("sha256hash", out JsonElement sh) ? sh.GetString() ?? "" : "");
    } catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
    catch (Exception ex) { Log.Info(Lang.F("сервис обновлений VS Code не ответил: {0}", ex.Message.Split('\n')[0])); }
    // Запасной путь: куда перенаправляет ссылка на последнюю сборку — в имени файла версия.
    using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
    // This path has its own 60-second limit, still linked to the caller's token.
    cts.CancelAfter(TimeSpan.FromSeconds(60));
    using HttpRequestMessage request = new(HttpMethod.Head, $"https://update.code.visualstudio.com/latest/{Platform(kind)}/stable");
    using HttpResponseMessage response = await Net.Client.SendAsync(request, cts.Token);
    // After redirects, RequestMessage.RequestUri holds the final address, whose file name carries
    // the version.
    Uri? address = response.RequestMessage?.RequestUri;
    Match m = Regex.Match(address == null ? "" : Path.GetFileName(address.AbsolutePath), @"(\d+\.\d+\.\d+)");
    // The fallback has no hash, so the download is then not checked against a sum.
    return m.Success ? new Latest(m.Value, address!.ToString(), "") : null;
  }

  /// <summary>Свежий установщик: точная ссылка из сервиса обновлений, сумма — его же.</summary>
  public static async Task<string> DownloadAsync(string kind, Progress progress, CancellationToken cancel) {
    Log.Step(Lang.T("VS Code: узнаю свежую версию"));
    Latest latest = await LatestAsync(kind, cancel) ?? throw new InvalidOperationException(Lang.T("сервис обновлений VS Code не ответил: свежая версия неизвестна"));
    Versions.Put($"vscode.{kind}", latest);
    string name = Path.GetFileName(new Uri(latest.Url).AbsolutePath);
    // If the URL's file name does not fit the pattern, a matching name is built, so Kit.Downloaded
    // and TakeOrDownloadAsync can find the file later.
    if (!Regex.IsMatch(name, Pattern(kind), RegexOptions.IgnoreCase)) name = kind switch { "user" => $"VSCodeUserSetup-x64-{latest.Version}.exe", "zip" => $"VSCode-win32-x64-{latest.Version}.zip", _ => $"VSCodeSetup-x64-{latest.Version}.exe" };
    Log.Info(Lang.F("свежая версия: {0}, файл: {1}", latest.Version, name));
    if (latest.Sha256.Length > 0) Log.Info(Lang.T("сумма SHA-256 известна, проверю после загрузки"));
    return await Kit.FetchAsync(latest.Url, name, Pattern(kind), latest.Sha256, progress, cancel);
  }

  /// <summary>
  /// Установка или обновление ПРОГРАММЫ VS Code: взять или скачать установщик, запустить его тихо (/VERYSILENT) с выбранными задачами, дождаться,
  /// и сразу после — настройки и расширения через общий код. Запущенный VS Code мешает установщику — закрыть просим заранее.
  /// Если уже стоит последняя известная версия — установщик не нужен, кладём только настройки и расширения.
  /// </summary>
  public static async Task InstallAsync(Settings s, bool force, Progress progress, Action<bool> stoppable, CancellationToken cancel) {
    string kind = s.VsCodeKind == "user" ? "user" : "system";
    bool machine = kind == "system";
    string? exeBefore = SystemExe(); string before = exeBefore != null ? Kit.FileVersion(exeBefore) : "";
    string latest = Versions.Of($"vscode.{kind}");
    // Уже стоит последняя известная версия: установщик не качаем
    if (!force && before.Length > 0 && latest.Length > 0 && !Net.IsNewer(latest, before)) {
      Log.Ok(Lang.F("VS Code {0} уже стоит: установщик не нужен, кладу настройки и расширения.", before));
      await ConfigureAsync(s, portable: false, settings: true, extensions: true, progress, cancel);
      Log.Ok(Lang.T("Готово. Про доверие к папкам редактор больше не спросит: security.workspace.trust.enabled выключен."));
      return;
    }

    string installer = await Kit.TakeOrDownloadAsync(Pattern(kind), latest, () => DownloadAsync(kind, progress, cancel));
    string version = Net.Number(Path.GetFileName(installer));
    Log.Step(Lang.F("VS Code: установщик {0}, ставится {1}", Path.GetFileName(installer), machine ? Lang.T("на всю машину") : Lang.T("в профиль пользователя")));
    string? exeNow = SystemExe(); string now = exeNow != null ? Kit.FileVersion(exeNow) : ""; Log.Info(now.Length > 0 ? Lang.F("установлен: VS Code {0} — {1}", now, exeNow) : Lang.T("VS Code не установлен"));

    // This is the second check, now against the version taken from the installer's own file name,
    // which may differ from the cached latest.
    if (now.Length > 0 && Net.Compare(now, version) >= 0 && !force)
      Log.Ok(Lang.F("VS Code {0} уже стоит: установщик не нужен, кладу настройки и расширения.", now));
    else {
      // Only Code processes running from the installed folder block the install; a portable copy
      // elsewhere does not.
      if (exeNow != null && Exec.RunningFrom(Path.GetDirectoryName(exeNow)!, "Code").Count > 0) throw new InvalidOperationException(Lang.T("VS Code запущен — закройте все его окна: установщик заменяет программу"));
      // Задачи установщика: ровно в нашем выборе; выключенная — строка "!имя".
      List<string> tasks = ["!runcode"]; // не запускать VS Code после установки
      // Every task is passed explicitly, on or "!" off, so the installer's own defaults or earlier
      // choices cannot turn on something that is unchecked here.
      foreach (SetupTask t in Tasks) tasks.Add(TaskOn(s, t.Id) ? t.Id : $"!{t.Id}");
      string log = Paths.InstallerLog("vscode-setup");
      string argument = $"/VERYSILENT /NORESTART /SP- /MERGETASKS=\"{string.Join(',', tasks)}\" /LOG=\"{log}\"";
      Log.Step(Lang.F("Ставлю VS Code {0}", version)); Log.Info("/MERGETASKS=" + string.Join(',', tasks));
      progress("install", 0, 0);
      int exit;
      if (machine) { // на весь комп — с правами администратора; выход -1223 — отказ в UAC
        Log.Info(Lang.T("Windows спросит права администратора: этот установщик ставит VS Code на всю машину."));
        // The elevated run gets no cancel token, so the Stop control is disabled while it runs and
        // enabled again afterwards. An exception thrown inside skips the re-enable.
        stoppable(false); exit = await Exec.RunElevatedAsync(installer, argument, null); stoppable(true);
      } else
        exit = (await Exec.RunAsync(installer, argument, null, cancel)).Code;
      if (exit == -1223) throw new InvalidOperationException(Lang.T("права администратора не даны: ничего не установлено"));
      // The last error lines from the installer log are shown before the throw, so the cause is
      // visible without opening the log.
      if (exit != 0) { foreach (string l in Kit.LogErrors(log, 6)) Log.Raw(l); throw new InvalidOperationException(Lang.F("установщик вернул код {0}. Подробности: {1}", exit, log)); }
      Log.Ok(Lang.F("установлено, лог: {0}", log));
    }
    await ConfigureAsync(s, portable: false, settings: true, extensions: true, progress, cancel);
    Log.Ok(Lang.T("Готово. Про доверие к папкам редактор больше не спросит: security.workspace.trust.enabled выключен."));
  }

  /// <summary>
  /// Настройки и расширения для VS Code — одинаково для установленного на машину и для портативного:
  /// меняется только, где лежат настройки и куда встают расширения (<see cref="UserSettings"/>, <see cref="ExtensionsFolder"/>).
  /// </summary>
  public static async Task ConfigureAsync(Settings s, bool portable, bool settings, bool extensions, Progress progress, CancellationToken cancel) {
    string? code = portable ? Path.Combine(PortableDir(s), "bin", "code.cmd") : FindCode();
    if (code == null || !File.Exists(code)) throw new InvalidOperationException(portable ? Lang.T("портативный VS Code не развёрнут") : Lang.T("VS Code не установлен: консольная команда code не найдена"));
    // The settings step can be turned off by the "vscode.settings" option even when requested.
    // Extensions depend only on the argument.
    if (settings && s.Option("vscode.settings", true)) { Log.Step(Lang.T("Кладу настройки")); await PutSettingsAsync(s, UserSettings(s, portable), cancel); }
    if (extensions) await InstallExtensionsAsync(s, code, ExtensionsFolder(s, portable), progress, cancel);
  }

  private static async Task PutSettingsAsync(Settings s, string target, CancellationToken cancel) {
    if (!File.Exists(PresetSettings)) { Log.Warn(Lang.F("нет файла настроек {0} — настройки пропускаю", PresetSettings)); return; }
    string? broken = Kit.JsonProblem(PresetSettings);
    if (broken != null) throw new InvalidDataException(Lang.F("в settings.json ошибка JSON: {0}", broken));
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    // The current file is backed up before the preset overwrites it. The ripgrep edit then runs on
    // the copied preset.
    Kit.Backup(target);
    File.Copy(PresetSettings, target, true);
    Log.Ok(Lang.F("настройки: {0}", target));
    if (s.Option("vscode.ripgrep", true)) await SetRipgrepAsync(target, cancel);

    string dir = Path.GetDirectoryName(target)!;
    if (File.Exists(PresetKeybindings)) { string k = Path.Combine(dir, "keybindings.json"); Kit.Backup(k); File.Copy(PresetKeybindings, k, true); Log.Ok(Lang.F("клавиши: {0}", k)); }
    if (Directory.Exists(PresetSnippets)) {
      string sdir = Path.Combine(dir, "snippets"); Directory.CreateDirectory(sdir);
      int n = 0;
      foreach (string f in Directory.EnumerateFiles(PresetSnippets)) {
        string to = Path.Combine(sdir, Path.GetFileName(f));
        // A snippet file is backed up only if its content differs, so repeated runs do not pile up
        // identical backups.
        if (File.Exists(to) && !File.ReadAllBytes(to).AsSpan().SequenceEqual(File.ReadAllBytes(f))) Kit.Backup(to);
        File.Copy(f, to, true); n++;
      }
      if (n > 0) Log.Ok(Lang.F("сниппеты: {0} — {1}", n, sdir));
    }
  }

  public static string PresetKeybindings => Path.Combine(Presets, "keybindings.json");
  public static string PresetSnippets => Path.Combine(Presets, "snippets");
  public static string PresetContents() {
    List<string> what = [];
    if (File.Exists(PresetSettings)) what.Add("settings.json");
    if (File.Exists(PresetKeybindings)) what.Add("keybindings.json");
    int snippets = Directory.Exists(PresetSnippets) ? Directory.EnumerateFiles(PresetSnippets).Count() : 0;
    if (snippets > 0) what.Add(Lang.F("сниппетов: {0}", snippets));
    return what.Count > 0 ? string.Join(" · ", what) : Lang.T("пусто");
  }

  /// <summary>Взять настройки, клавиши и сниппеты с этой машины — в набор. Снимает только то, что есть.</summary>
  public static void Capture(Settings s, bool portable) {
    Log.Step(Lang.T("VS Code: беру настройки с машины"));
    string dir = Path.GetDirectoryName(UserSettings(s, portable))!;
    string settings = Path.Combine(dir, "settings.json");
    if (!File.Exists(settings)) throw new InvalidOperationException(Lang.F("на этой машине нет настроек VS Code: {0}", settings));
    string? broken = Kit.JsonProblem(settings);
    if (broken != null) throw new InvalidDataException(Lang.F("в settings.json ошибка JSON: {0}", broken));
    Directory.CreateDirectory(Presets);
    // The preset is backed up before it is replaced by this machine's settings.
    Kit.Backup(PresetSettings);
    string json = File.ReadAllText(settings);
    // Путь к ripgrep в набор не тащим: на другой машине он другой.
    json = Regex.Replace(json, "^\\s*\"todo-tree\\.ripgrep\\.ripgrep\"\\s*:\\s*\"[^\"]*\",?\\s*\\r?\\n", "", RegexOptions.Multiline);
    File.WriteAllText(PresetSettings, json, new UTF8Encoding(false));
    Log.Ok(Lang.F("в набор: {0}", settings));
    string keys = Path.Combine(dir, "keybindings.json");
    if (File.Exists(keys)) { Kit.Backup(PresetKeybindings); File.Copy(keys, PresetKeybindings, true); Log.Ok(Lang.F("в набор: {0}", keys)); }
    string snips = Path.Combine(dir, "snippets");
    // Snippet files are copied over presets with the same name. Preset snippets that are absent on
    // this machine stay.
    if (Directory.Exists(snips) && Directory.EnumerateFiles(snips).Any()) {
      Directory.CreateDirectory(PresetSnippets);
      foreach (string f in Directory.EnumerateFiles(snips)) File.Copy(f, Path.Combine(PresetSnippets, Path.GetFileName(f)), true);
      Log.Ok(Lang.F("в набор: сниппеты — {0}", Directory.EnumerateFiles(snips).Count()));
    }
    Log.Info(Lang.F("В наборе: {0}", PresetContents()));
  }

  /// <summary>Обновить расширения, что встали. code --update-extensions обновляет ВСЕ установленные расширения — и чужие тоже, не только наш набор.</summary>
  public static async Task UpdateExtensionsAsync(Settings s, bool portable, CancellationToken cancel) {
    string? code = portable ? Path.Combine(PortableDir(s), "bin", "code.cmd") : FindCode();
    if (code == null || !File.Exists(code)) throw new InvalidOperationException(portable ? Lang.T("портативный VS Code не развёрнут") : Lang.T("VS Code не установлен: консольная команда code не найдена"));
    Log.Step(Lang.T("VS Code: обновляю расширения"));
    // With /c, cmd strips the outer pair of quotes, leaving the quoted code.cmd path intact. /d
    // skips AutoRun commands. The timeout is 1,800,000 ms, which is 30 minutes.
    ExecResult r = await Exec.RunAsync(Path.Combine(Environment.SystemDirectory, "cmd.exe"), $"/d /c \"\"{code}\" --update-extensions\"", line => { string t = line.Trim(); if (t.Length > 0 && !t.Contains("DeprecationWarning")) Log.Raw("   " + t); }, cancel, null, null, null, 1800000);
    if (!r.Ok) throw new InvalidOperationException(Lang.F("code --update-extensions вернул код {0}", r.Code));
    Log.Ok(Lang.T("Расширения обновлены."));
  }

  /// <summary>Todo Tree не находит свой rg без повода — прописать путь в настройки. Обновляем settings.json БЕЗ перезаписи: VS Code терпит комментарии и запятые, а полная перезапись их убьёт.</summary>
  private static async Task SetRipgrepAsync(string settingsFile, CancellationToken cancel) {
    string? rg = FindRipgrep();
    if (rg == null && Exec.Which("winget.exe") is { } winget) {
      Log.Info(Lang.T("   ripgrep не найден — ставлю через WinGet (нужен Todo Tree для поиска пометок)"));
      await Exec.RunAsync(winget, "install --id BurntSushi.ripgrep.MSVC --exact --source winget --accept-package-agreements --accept-source-agreements --disable-interactivity", TerminalKit.WingetLine, cancel);
      rg = FindRipgrep();
    }
    if (rg == null) { Log.Warn(Lang.T("   ripgrep не найден — Todo Tree будет ругаться. Поставить: winget install BurntSushi.ripgrep.MSVC")); return; }
    string t = File.ReadAllText(settingsFile);
    // JsonSerializer.Serialize adds the quotes and escapes backslashes, e.g. C:\tools\rg.exe
    // becomes "C:\\tools\\rg.exe". The existing-value pattern below stops at the first quote, so
    // an escaped quote inside an old value is not matched.
    string line = $"\"todo-tree.ripgrep.ripgrep\": {JsonSerializer.Serialize(rg)}"; // JSON-экранирование путей (обратные слэши)
    Regex existing = new("\"todo-tree\\.ripgrep\\.ripgrep\"\\s*:\\s*\"[^\"]*\"");
    // Regex.Replace treats "$" in the replacement as a group reference, so a "$" in the path is
    // doubled to stay literal. Count 1 changes only the first match. When the key is missing, the
    // line is inserted right after the first "{" that starts a line, with a trailing comma because
    // more keys follow. This only works if such a "{" exists.
    t = existing.IsMatch(t) ? existing.Replace(t, line.Replace("$", "$$"), 1) : new Regex("^\\{", RegexOptions.Multiline).Replace(t, "{\n  " + line.Replace("$", "$$") + ",", 1);
    File.WriteAllText(settingsFile, t, new UTF8Encoding(false));
    Log.Ok(Lang.F("   ripgrep для Todo Tree: {0}", rg));
  }

  private static string? FindRipgrep() {
    string winget = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "rg.exe");
    foreach (string? c in new[] { Exec.Which("rg.exe"), File.Exists(winget) ? winget : null })
      if (c != null) try { FileInfo fi = new(c); return fi.LinkTarget != null ? Path.GetFullPath(Path.Combine(fi.DirectoryName!, fi.LinkTarget)) : fi.FullName; } catch { return c; }
    return null;
  }

  private static async Task InstallExtensionsAsync(Settings s, string code, string folder, Progress progress, CancellationToken cancel) {
    List<string> ids = Chosen(s);
    HashSet<string> there = InstalledExtensions(folder);
    Log.Step(Lang.F("Ставлю расширения: {0}", ids.Count));
    List<string> failed = [];
    string cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
    for (int i = 0; i < ids.Count; i++) {
      cancel.ThrowIfCancellationRequested();
      progress("extensions", i, ids.Count);
      // The installed set is read once before the loop, so an id is judged only by the folders
      // present at the start.
      if (there.Contains(ids[i])) { Log.Info($"   [{i + 1,2}/{ids.Count}] = {ids[i]} " + Lang.T("(уже стоит)")); continue; }
      // Ids go into a cmd command line, so only letters, digits, "_", ".", "@" and "-" are let
      // through. Anything else counts as failed without being run.
      if (!Regex.IsMatch(ids[i], @"^[\w.@-]+$")) { Log.Warn(Lang.F("   [{0}] ! {1}: недопустимое имя расширения", i + 1, ids[i])); failed.Add(ids[i]); continue; }
      // The timeout is 900,000 ms, which is 15 minutes per extension.
      ExecResult r = await Exec.RunAsync(cmd, $"/d /c \"\"{code}\" --install-extension {ids[i]} --force\"", null, cancel, null, null, null, 900000); // --force — свежая версия без лишних вопросов
      string pos = $"[{i + 1,2}/{ids.Count}]";
      if (r.Ok) Log.Ok("   " + pos + " + " + ids[i]);
      else {
        Log.Warn(Lang.F("   {0} ! {1} (код {2})", pos, ids[i], r.Code));
        // Only the last three non-empty lines of output are shown, without DeprecationWarning
        // noise.
        foreach (string l in r.Out.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.Contains("DeprecationWarning")).TakeLast(3))
          Log.Raw("      " + l);
        failed.Add(ids[i]);
      }
    }
    progress("extensions", ids.Count, ids.Count);
    if (failed.Count == 0) Log.Ok(Lang.F("   встали все: {0}", ids.Count));
    if (ids.Any(id => id.Contains("grok", StringComparison.OrdinalIgnoreCase))) CheckGrok();
    // The throw comes after the Grok check and after every id has been tried, so one failure does
    // not stop the rest.
    if (failed.Count > 0) throw new InvalidOperationException(Lang.F("не встало расширений: {0} из {1} — {2}", failed.Count, ids.Count, string.Join(", ", failed)));
  }

  private static void CheckGrok() {
    // When grok.exe is not on PATH, the default per-user location is checked instead.
    string? grok = Exec.Which("grok.exe") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".grok", "bin", "grok.exe");
    if (File.Exists(grok)) Log.Info(Lang.F("   Grok Build CLI: {0}", grok));
    else { Log.Warn(Lang.T("   Grok Build CLI не найден — панель Grok останется пустой")); Log.Info(Lang.T("   поставить: irm https://x.ai/cli/install.ps1 | iex; войти: grok login (по подписке SuperGrok или X Premium+)")); }
  }

  /// <summary>
  /// Портативный VS Code = та же программа на своей папке с data\: программа меняется, data\
  /// (расширения, настройки) остаётся. Запущенный из папки VS Code не трогаем — просим закрыть.
  /// После развёртывания — настройки и расширения через общий код.
  /// </summary>
  public static async Task DeployAsync(Settings s, Progress progress, CancellationToken cancel) { string dir = PortableDir(s);
    string? broken = Kit.FolderProblem(dir, "Code.exe");
    if (broken != null) throw new InvalidOperationException(broken);
    // Only Code processes started from this folder block deployment. An installed VS Code may keep
    // running.
    List<(int, string)> running = Exec.RunningFrom(dir, "Code"); if (running.Count > 0) throw new InvalidOperationException(Lang.F("портативный VS Code запущен (PID {0}) — закройте его и повторите", running[0].Item1));
    string archive = await Kit.TakeOrDownloadAsync(Pattern("zip"), Versions.Of("vscode.zip"), () => DownloadAsync("zip", progress, cancel));
    string now = Kit.FileVersion(Path.Combine(dir, "Code.exe")); if (now.Length > 0) Log.Info(Lang.F("развёрнута версия {0}: меняю программу, data\\ не трогаю — там настройки и расширения", now));
    // "data" is excluded from replacement, so settings and extensions survive an update of the
    // program.
    await Task.Run(() => Kit.Deploy(archive, dir, "Code.exe", false, null, ["data"], progress, cancel), cancel);
    // The User folder is created here because ConfigureAsync writes settings into it before the
    // editor has ever run.
    Directory.CreateDirectory(Path.Combine(dir, "data", "user-data", "User")); // папки на месте до первого запуска
    Log.Ok(Lang.T("Портативный режим: папка data на месте, настройки и расширения останутся в ней."));
    await ConfigureAsync(s, portable: true, settings: true, extensions: true, progress, cancel);
    Log.Ok(Lang.F("Готово: портативный VS Code {0} — {1}", Kit.FileVersion(Path.Combine(dir, "Code.exe")), dir));
    Log.Info(Lang.T("Всё своё редактор держит в data — папку можно унести целиком. Сам себя он не обновляет: обновляет эта программа."));
  }

  /// <summary>Запуск портативного или установленного VS Code, если программа на месте.</summary>
  public static bool Start(Settings s, bool portable) { string? exe = portable ? Path.Combine(PortableDir(s), "Code.exe") : SystemExe(); return exe != null && File.Exists(exe) && Exec.Launch(exe, "", null); }
}
