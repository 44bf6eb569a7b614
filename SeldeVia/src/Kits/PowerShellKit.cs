using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SeldeVia.Core;

namespace SeldeVia.Kits;

/// <summary>
/// PowerShell 7 from the releases of PowerShell/PowerShell on GitHub: the LTS MSI for the whole machine
/// (key «pwsh.msi») and the zip of the current release for a portable folder (key «pwsh»). The sums of both
/// come from the release's hashes.sha256. One profile in Documents\PowerShell serves both.
/// </summary>
public static class PowerShellKit
{
    public const string Id = "pwsh";
    public const string Repo = "PowerShell/PowerShell";
    public const string MsiKey = "pwsh.msi";

    /// <summary>The repository's release metadata: LTSReleaseTag names the LTS release.</summary>
    const string Metadata = "https://raw.githubusercontent.com/PowerShell/PowerShell/master/tools/metadata.json";

    /// <summary>Where the MSI writes the options it was installed with; the next install reads them back as PREVIOUS_*.</summary>
    const string PropertiesKey = @"SOFTWARE\Microsoft\PowerShellCore\InstallerProperties";

    /// <summary>
    /// One option of the MSI: the chip, whether it is on when the machine has no recorded value, the value the
    /// installer records under InstallerProperties, and the public properties it sets.
    /// </summary>
    public sealed record Option(string Id, string Label, string Tip, bool OnByDefault, string Saved, string[] Properties);

    public static readonly Option[] Options =
    [
        new("path", "PWSH В PATH", "Папка PowerShell 7 в системном PATH: команда pwsh работает в любой консоли (ADD_PATH).", true, "AddToPath", ["ADD_PATH"]),
        new("mu", "MICROSOFT UPDATE", "Обновления PowerShell 7 приходят через Microsoft Update вместе с обновлениями Windows (USE_MU, ENABLE_MU).", true, "UseMU", ["USE_MU", "ENABLE_MU"]),
        new("explorer", "МЕНЮ ПАПОК", "«Open here with PowerShell 7» в меню папок Проводника (ADD_EXPLORER_CONTEXT_MENU_OPENPOWERSHELL).", true, "AddExplorerContextMenuOpenPowerShell", ["ADD_EXPLORER_CONTEXT_MENU_OPENPOWERSHELL"]),
        new("file", "МЕНЮ ФАЙЛОВ .PS1", "«Run with PowerShell 7» в меню файлов .ps1 (ADD_FILE_CONTEXT_MENU_RUNPOWERSHELL).", true, "AddFileContextMenuRunPowerShell", ["ADD_FILE_CONTEXT_MENU_RUNPOWERSHELL"]),
        new("manifest", "ЖУРНАЛ СОБЫТИЙ", "Манифест журнала событий: сообщения PowerShell 7 видны в «Просмотре событий» Windows (REGISTER_MANIFEST).", true, "RegisterManifest", ["REGISTER_MANIFEST"]),
        new("remoting", "УДАЛЁННОЕ УПРАВЛЕНИЕ", "PowerShell Remoting: к машине можно подключаться через WinRM (ENABLE_PSREMOTING). По умолчанию выключено.", false, "EnablePSRemoting", ["ENABLE_PSREMOTING"]),
        new("telemetry", "БЕЗ ТЕЛЕМЕТРИИ", "Телеметрия PowerShell выключается для всей машины: POWERSHELL_TELEMETRY_OPTOUT=1 (DISABLE_TELEMETRY). По умолчанию выключено.", false, "DisableTelemetry", ["DISABLE_TELEMETRY"]),
    ];

    public static string SystemExe => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "7", "pwsh.exe");

    public static string PortableDir(Settings s) => s.Folder("pwsh.portable", Paths.PortableDefault("PowerShell"));
    static string PortableExe(Settings s) => Path.Combine(PortableDir(s), "pwsh.exe");

    /// <summary>The profile both builds read: CurrentUserCurrentHost of PowerShell 7.</summary>
    public static string ProfilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PowerShell", "Microsoft.PowerShell_profile.ps1");

    public static string PresetProfile => Path.Combine(Paths.Presets, "PowerShell", "Microsoft.PowerShell_profile.ps1");

    /// <summary>«msi» — the LTS installer, «zip» — the portable archive; the capture is the version.</summary>
    static string Pattern(string kind) => $@"^PowerShell-(\d+\.\d+\.\d+)-win-x64\.{kind}$";
    static string Asset(string version, string kind) => $"PowerShell-{version}-win-x64.{kind}";
    static string Key(string kind) => kind == "msi" ? MsiKey : Id;

    /// <summary>Chip unset: the value the installer recorded on this machine, without one — the option's own default.</summary>
    public static bool DefaultOf(Option option, Dictionary<string, string> recorded)
        => recorded.TryGetValue(option.Saved, out var value) ? value == "1" : option.OnByDefault;

    public static bool Wanted(Settings s, Option option, Dictionary<string, string> recorded)
        => s.Option("pwsh." + option.Id, DefaultOf(option, recorded));

    /// <summary>Values under HKLM\…\InstallerProperties; none (or no registry) — empty.</summary>
    public static Dictionary<string, string> Recorded()
    {
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PropertiesKey);
            foreach (var name in key?.GetValueNames() ?? []) found[name] = key!.GetValue(name)?.ToString() ?? "";
        }
        catch { }
        return found;
    }

    /// <summary>Options the installer recorded, by option id: on when it wrote «1». Unrecorded options are absent.</summary>
    public static Dictionary<string, bool> Enabled()
    {
        var recorded = Recorded();
        return Options.Where(o => recorded.ContainsKey(o.Saved)).ToDictionary(o => o.Id, o => recorded[o.Saved] == "1");
    }

    /// <summary>Public properties for msiexec: every option's properties as 1 or 0, so PREVIOUS_* never decides;
    /// REINSTALL=ALL when the same version stays and only the options change.</summary>
    public static List<string> Arguments(Settings s, Dictionary<string, string> recorded, bool reinstall)
    {
        var args = Options.SelectMany(o => o.Properties.Select(p => p + "=" + (Wanted(s, o, recorded) ? "1" : "0"))).ToList();
        if (reinstall) args.AddRange(["REINSTALL=ALL", "REINSTALLMODE=vamus"]);
        return args;
    }

    public static KitState State(Settings s)
    {
        var mode = s.Mode(Id);
        // System mode compares with the LTS line, portable with the current release.
        var kind = mode == "portable" ? "zip" : "msi";
        var exe = mode == "portable" ? PortableExe(s) : SystemExe;
        var version = Kit.FileVersion(exe);
        var file = Kit.Downloaded(Pattern(kind)).FirstOrDefault();
        return new KitState(Id, mode, version.Length > 0, version, version.Length > 0 ? exe : "",
            Versions.Of(Key(kind)), file.Path ?? "", file.Version ?? "");
    }

    /// <summary>The current release (the portable zip's line).</summary>
    public static async Task<Latest?> LatestAsync(CancellationToken cancel)
    {
        var tag = await Net.LatestTagAsync(Repo, cancel);
        return tag == null ? null : new Latest(Net.CleanTag(tag));
    }

    /// <summary>The LTS release (the MSI's line): the newest of LTSReleaseTag in the repository's metadata.</summary>
    public static async Task<Latest?> LtsAsync(CancellationToken cancel)
    {
        using var doc = JsonDocument.Parse(await Net.GetTextAsync(Metadata, 30, cancel));
        var tag = doc.RootElement.GetProperty("LTSReleaseTag").EnumerateArray().Select(t => t.GetString() ?? "")
            .OrderByDescending(t => t, Comparer<string>.Create(Net.Compare)).FirstOrDefault();
        return string.IsNullOrEmpty(tag) ? null : new Latest(Net.CleanTag(tag));
    }

    /// <summary>The sum of one file from hashes.sha256: the line that names it, in either order; none — empty.</summary>
    public static string SumOf(string sums, string name)
    {
        foreach (var line in sums.Split('\n'))
        {
            var parts = line.Split([' ', '\t', '*', '\r'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Contains(name, StringComparer.OrdinalIgnoreCase))
                return parts.FirstOrDefault(p => Regex.IsMatch(p, "^[0-9a-fA-F]{64}$")) ?? "";
        }
        return "";
    }

    /// <summary>«msi» — the LTS installer, «zip» — the current release's archive; checked against hashes.sha256.</summary>
    public static async Task<string> DownloadAsync(string kind, Progress progress, CancellationToken cancel)
    {
        Log.Step(kind == "msi" ? Lang.T("PowerShell 7: узнаю свежую версию LTS") : Lang.T("PowerShell 7: узнаю свежую версию"));
        var latest = await (kind == "msi" ? LtsAsync(cancel) : LatestAsync(cancel))
            ?? throw new InvalidOperationException(Lang.T("GitHub не ответил: свежая версия PowerShell неизвестна"));
        Versions.Put(Key(kind), latest);
        var name = Asset(latest.Version, kind);
        Log.Info(Lang.F("свежая версия: {0}, файл: {1}", latest.Version, name));
        var release = $"https://github.com/{Repo}/releases/download/v{latest.Version}/";
        // The sums are no condition of the download: unread, the file is simply not checked.
        string sha;
        try { sha = SumOf(await Net.GetTextAsync(release + "hashes.sha256", 30, cancel), name); }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception ex) { Log.Warn(Lang.F("суммы релиза не прочитаны ({0}): файл не будет проверен", ex.Message.Split('\n')[0])); sha = ""; }
        return await Kit.FetchAsync(release + name, name, Pattern(kind), sha, progress, cancel);
    }

    /// <summary>
    /// The LTS MSI for the whole machine through elevated msiexec with the ticked options. A newer package
    /// upgrades; the same version with other options is reinstalled (REINSTALL=ALL); same version and options —
    /// nothing, unless forced.
    /// </summary>
    public static async Task InstallAsync(Settings s, bool force, Progress progress, Action<bool> stoppable, CancellationToken cancel)
    {
        var installed = Kit.FileVersion(SystemExe);
        var recorded = Recorded();
        var enabled = Enabled();
        var sameOptions = Options.All(o => Wanted(s, o, recorded) == (enabled.TryGetValue(o.Id, out var on) && on));
        bool Current(string version) => !force && sameOptions && installed.Length > 0 && version.Length > 0 && !Net.IsNewer(version, installed);
        if (Current(Versions.Of(MsiKey)))
        {
            Log.Ok(Lang.F("PowerShell {0} — последняя LTS, опции как отмечено: установщик не нужен.", installed));
            ProfileIfWanted(s);
            return;
        }
        var msi = await Kit.TakeOrDownloadAsync(Pattern("msi"), Versions.Of(MsiKey), () => DownloadAsync("msi", progress, cancel));
        // The package's own ProductVersion; where msi.dll does not read it, the version in the file name.
        var version = Msi.ProductVersion(msi) is { Length: > 0 } read ? read : Net.Number(Path.GetFileName(msi));
        if (Current(version))
        {
            Log.Ok(Lang.F("PowerShell {0} уже стоит с этими опциями: установщик не нужен.", installed));
            ProfileIfWanted(s);
            return;
        }
        var reinstall = installed.Length > 0 && Net.Compare(version, installed) == 0;
        var log = Paths.InstallerLog("msiexec-pwsh");
        var args = Arguments(s, recorded, reinstall);
        Log.Step(reinstall ? Lang.F("PowerShell {0}: ставлю заново с отмеченными опциями", version) : Lang.F("Ставлю PowerShell {0}", version));
        Log.Info(installed.Length > 0 ? Lang.F("установлен: PowerShell {0}", installed) : Lang.T("PowerShell 7 не установлен"));
        Log.Info(string.Join(' ', args));
        Log.Info(Lang.T("Windows спросит права администратора: установка идёт для всей машины."));
        progress("install", 0, 0);
        stoppable(false);
        var code = await Exec.RunElevatedAsync("msiexec.exe", $"/i \"{msi}\" /quiet /norestart /l*v \"{log}\" {string.Join(' ', args)}");
        stoppable(true);
        if (code == -1223) throw new InvalidOperationException(Lang.T("права администратора не даны: ничего не установлено"));
        if (code != 0 && code != 3010)
        {
            foreach (var line in Kit.LogErrors(log, 6)) Log.Raw(line);
            throw new InvalidOperationException(Lang.F("msiexec вернул код {0}. Подробности: {1}", code, log));
        }
        if (code == 3010) Log.Warn(Lang.T("Windows просит перезагрузку, чтобы закончить установку."));
        var now = Kit.FileVersion(SystemExe);
        if (now.Length == 0) throw new InvalidOperationException(Lang.T("после установки pwsh.exe не найден"));
        Log.Ok(Lang.F("PowerShell {0} — {1}", now, SystemExe));
        ProfileIfWanted(s);
        Log.Ok(Lang.F("Готово. Лог установки: {0}", log));
    }

    /// <summary>The current release's zip unpacked into the portable folder; the running one cannot be replaced.</summary>
    public static async Task DeployAsync(Settings s, Progress progress, CancellationToken cancel)
    {
        var dir = PortableDir(s);
        if (Kit.FolderProblem(dir, "pwsh.exe") is { } bad) throw new InvalidOperationException(bad);
        var busy = Exec.RunningFrom(dir, "pwsh");
        if (busy.Count > 0) throw new InvalidOperationException(Lang.F("портативный PowerShell запущен (PID {0}) — закройте его и повторите", busy[0].Id));
        var archive = await Kit.TakeOrDownloadAsync(Pattern("zip"), Versions.Of(Id), () => DownloadAsync("zip", progress, cancel));
        Kit.RefuseOlder("PowerShell", Kit.FileVersion(PortableExe(s)), Net.Number(Path.GetFileName(archive)));
        await Task.Run(() => Kit.Deploy(archive, dir, "pwsh.exe", false, [], [], progress, cancel), cancel);
        Log.Ok(Lang.F("Портативный PowerShell {0}: {1}", Kit.FileVersion(PortableExe(s)), dir));
        ProfileIfWanted(s);
        Log.Info(Lang.T("Портативный PowerShell не в PATH: запуск — кнопкой ЗАПУСТИТЬ или полным путём к pwsh.exe. Профиль у него общий с установленным."));
    }

    public static bool Start(Settings s, bool portable)
    {
        var exe = portable ? PortableExe(s) : SystemExe;
        return File.Exists(exe) && Exec.Launch(exe, "", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    /// <summary>«Перенести профиль»: the preset over the machine's profile, the previous one kept beside with the date.</summary>
    public static void ApplyProfile()
    {
        Log.Step(Lang.T("PowerShell 7: профиль Briterel"));
        PutProfile(false);
    }

    /// <summary>After install and deploy, when «pwsh.profile» is on; a profile edited since it was put stays.</summary>
    static void ProfileIfWanted(Settings s)
    {
        if (!s.Option("pwsh.profile", true)) Log.Info(Lang.T("Настройки автора выключены: профиль PowerShell не трогаю."));
        else if (!File.Exists(PresetProfile)) Log.Warn(Lang.F("нет профиля набора {0} — профиль пропускаю", PresetProfile));
        else PutProfile(true);
    }

    static void PutProfile(bool guarded)
    {
        if (!File.Exists(PresetProfile)) throw new FileNotFoundException(Lang.F("нет профиля набора: {0}", PresetProfile));
        if (guarded && Kit.ChangedSincePut(ProfilePath)) { Kit.SayKept(ProfilePath); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath)!);
        Kit.Backup(ProfilePath);
        File.Copy(PresetProfile, ProfilePath, true);
        Kit.RememberPut(ProfilePath);
        Log.Ok(Lang.F("профиль: {0}", ProfilePath));
    }

    /// <summary>«Взять с машины»: the machine's profile becomes the preset, the previous preset kept beside with the date.</summary>
    public static void CaptureProfile()
    {
        Log.Step(Lang.T("PowerShell 7: беру профиль с машины"));
        if (!File.Exists(ProfilePath)) throw new InvalidOperationException(Lang.F("на этой машине нет профиля PowerShell 7: {0}", ProfilePath));
        Directory.CreateDirectory(Path.GetDirectoryName(PresetProfile)!);
        Kit.Backup(PresetProfile);
        File.Copy(ProfilePath, PresetProfile, true);
        // The machine's profile now matches the preset, so a later guarded put treats it as its own.
        Kit.RememberPut(ProfilePath);
        Log.Ok(Lang.F("в набор: {0}", ProfilePath));
    }
}
