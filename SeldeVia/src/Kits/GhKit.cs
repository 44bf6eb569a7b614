/*
 * Installs and drives the GitHub CLI. It finds the executable for the current mode, either system
 * (under Program Files) or portable (in a settings folder). It reads the newest release tag and
 * downloads the matching msi or zip, checking it against the release checksums when they can be
 * read. The zip is deployed into a folder, while the msi goes through elevated msiexec.
 * InstallAsync reads the cached latest version that DownloadAsync stores through Versions.Put.
 * Sign-in and sign-out run gh in a separate console.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SeldeVia.Core;

namespace SeldeVia.Kits;

/// <summary>GitHub CLI — нужен для входа в свой аккаунт GitHub и работы с репозиториями.</summary>
public static class GhKit
{
    public const string Repo = "cli/cli";

    public static string SystemExe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GitHub CLI", "gh.exe");

    /// <summary>
    /// The portable folder comes from the setting "gh.portable", falling back to the shared
    /// portable default.
    /// </summary>
    public static string PortableDir(Settings s) => s.Folder("gh.portable", Paths.PortableDefault("GitHub CLI"));
    /// <summary>
    /// The bin subfolder matches the path handed to Kit.Deploy when the zip is installed.
    /// </summary>
    public static string PortableExe(Settings s) => Path.Combine(PortableDir(s), "bin", "gh.exe");

    // Сборка gh одного вида на режим: msi — для 'system', zip — для 'portable'.
    static string Pattern(string kind) => kind == "zip" ? @"^gh_(\d+\.\d+\.\d+)_windows_amd64\.zip$" : @"^gh_(\d+\.\d+\.\d+)_windows_amd64\.msi$";

    /// <summary>Папка входа gh: по умолчанию %AppData%\GitHub CLI, переменная GH_CONFIG_DIR её переопределяет.</summary>
    static string ConfigDir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("GH_CONFIG_DIR");
            // An empty GH_CONFIG_DIR counts as unset, because only a non-empty value overrides the
            // default.
            return env is { Length: > 0 } ? env : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GitHub CLI");
        }
    }

    /// <summary>Вход в GitHub есть, если в папке входа лежит hosts.yml.</summary>
    public static bool SignedIn => File.Exists(Path.Combine(ConfigDir, "hosts.yml"));

    /// <summary>Сначала gh своего режима, затем другого, затем найденный в PATH.</summary>
    public static string Exe(Settings s)
    {
        // gh has no mode of its own and follows the mode stored for "git".
        var (own, other) = s.Mode("git") == "portable" ? (PortableExe(s), SystemExe) : (SystemExe, PortableExe(s));
        // Returns an empty string when no candidate exists, and callers test Length == 0 for that
        // case.
        return File.Exists(own) ? own : File.Exists(other) ? other : Exec.Which("gh.exe") ?? "";
    }

    public static string VersionOf(string exe) => AiKit.VersionOf(exe);

    public static async Task<Latest?> LatestAsync(System.Threading.CancellationToken cancel)
    {
        var tag = await Net.LatestTagAsync(Repo, cancel);
        // A missing tag gives null; otherwise only the version is filled, after Net.CleanTag
        // tidies the tag.
        return tag == null ? null : new Latest(Net.CleanTag(tag), "", "");
    }

    static async Task<string> DownloadAsync(string kind, Progress progress, System.Threading.CancellationToken cancel)
    {
        Log.Step(Lang.T("GitHub CLI: узнаю свежую версию"));
        // Without a known version no asset name can be built, so the download stops here.
        var latest = await LatestAsync(cancel) ?? throw new InvalidOperationException(Lang.T("GitHub не ответил: свежая версия GitHub CLI неизвестна"));
        // Caching the version lets a later InstallAsync compare against it without asking GitHub.
        Versions.Put("gh", latest);
        // For kind "zip" the name is gh_<version>_windows_amd64.zip, which Pattern("zip") also
        // matches.
        var name = $"gh_{latest.Version}_windows_amd64.{kind}";
        // Суммы релиза — не условие загрузки: если их не прочитать, файл просто не проверяется.
        string sha;
        try
        {
            // Each checksum line is 64 hex digits, whitespace, an optional '*' and a file name.
            // The first line naming this asset supplies the hash, and no match leaves it empty.
            sha = (await Net.GetTextAsync($"https://github.com/{Repo}/releases/download/v{latest.Version}/gh_{latest.Version}_checksums.txt", 30, cancel))
                .Split('\n')
                .Select(l => System.Text.RegularExpressions.Regex.Match(l.Trim(), @"^([0-9a-fA-F]{64})\s+\*?(.+)$"))
                .Where(m => m.Success && m.Groups[2].Value == name)
                .Select(m => m.Groups[1].Value)
                .FirstOrDefault() ?? "";
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception ex) { Log.Warn(Lang.F("суммы релиза не прочитаны ({0}): файл не будет проверен", ex.Message.Split('\n')[0])); sha = ""; }
        return await Kit.FetchAsync($"https://github.com/{Repo}/releases/download/v{latest.Version}/{name}", name, Pattern(kind), sha, progress, cancel);
    }

    public static async Task InstallAsync(Settings s, Progress progress, Action<bool> stoppable, System.Threading.CancellationToken cancel)
    {
        var portable = s.Mode("git") == "portable";
        var exe = portable ? PortableExe(s) : SystemExe;
        var have = VersionOf(exe);

        var latest = Versions.Of("gh");
        // Skips work only when both versions are known and the cached one is not newer. If either
        // is empty, installation proceeds.
        if (have.Length > 0 && latest.Length > 0 && !Net.IsNewer(latest, have)) { Log.Ok(Lang.F("GitHub CLI {0} — последняя версия.", have)); return; }

        // The lambda defers DownloadAsync, so it runs only when Kit.TakeOrDownloadAsync calls it.
        var file = await Kit.TakeOrDownloadAsync(Pattern(portable ? "zip" : "msi"), latest, () => DownloadAsync(portable ? "zip" : "msi", progress, cancel));

        if (portable)
        {
            var dir = PortableDir(s);
            // Overwriting the folder while a gh process runs from it is refused.
            if (Exec.RunningFrom(dir, "gh").Count > 0)
                throw new InvalidOperationException(Lang.T("портативный GitHub CLI запущен — закройте его и повторите"));

            await Task.Run(() => Kit.Deploy(file, dir, Path.Combine("bin", "gh.exe"), false, null, [], progress: progress, cancel: cancel), cancel);
        }
        else
        {
            var log = Paths.InstallerLog("msiexec-gh");
            Log.Step(Lang.F("Ставлю GitHub CLI {0}", Net.Number(Path.GetFileName(file))));
            Log.Info(Lang.T("Windows спросит права администратора: установка идёт для всей машины."));

            progress("install", 0, 0);
            // Stopping is disabled while the elevated installer runs and re-enabled once it
            // returns.
            stoppable(false);
            // /quiet /norestart keeps msiexec silent and writes a verbose log for the error report
            // below.
            var code = await Exec.RunElevatedAsync("msiexec.exe", $"/i \"{file}\" /quiet /norestart /l*v \"{log}\"");
            stoppable(true);

            // 1223 is the Windows "operation cancelled" code, returned when the elevation prompt
            // is declined.
            if (code == -1223)
                throw new InvalidOperationException(Lang.T("права администратора не даны: ничего не установлено"));
            // 3010 is the msiexec success code that asks for a reboot, so it is not treated as
            // failure.
            if (code != 0 && code != 3010)
            {
                foreach (var ln in Kit.LogErrors(log, 6)) Log.Raw(ln);
                throw new InvalidOperationException(Lang.F("msiexec вернул код {0}. Подробности: {1}", code, log));
            }
        }

        // The version is read again from the executable to report what actually got installed.
        Log.Ok(Lang.F("GitHub CLI {0} — {1}", VersionOf(exe), exe));
    }

    /// <summary>Вход в GitHub: gh auth login --web в отдельной консоли; --git-protocol https настраивает git на вход через gh.</summary>
    public static bool SignIn(Settings s)
    {
        var exe = Exe(s);
        if (exe.Length == 0) { Log.Warn(Lang.T("GitHub CLI не установлен: входить нечем")); return false; }

        Log.Step(Lang.T("GitHub CLI: вход — gh auth login --web"));
        var cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        // cmd /k keeps the console open after gh finishes. The result only says whether the
        // console started, and SignedIn is what reflects a completed login.
        return Exec.Launch(cmd, $"/k \"title GitHub CLI & \"{exe}\" auth login --web --hostname github.com --git-protocol https\"", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    public static bool SignOut(Settings s)
    {
        var exe = Exe(s);
        // Unlike SignIn, a missing gh returns false without logging a warning.
        if (exe.Length == 0) return false;
        Log.Step(Lang.T("GitHub CLI: выход — gh auth logout"));
        var cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        return Exec.Launch(cmd, $"/k \"title GitHub CLI & \"{exe}\" auth logout --hostname github.com\"", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }
}
