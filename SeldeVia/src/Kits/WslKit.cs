using System.Text;
using System.Text.RegularExpressions;
using SeldeVia.Core;

namespace SeldeVia.Kits;

/// <summary>
/// WSL through wsl.exe. Distributions live as disks under one chosen folder (Root: Name\ext4.vhdx), which also
/// keeps their copies and the saved host settings, so the folder alone brings WSL back after Windows is
/// reinstalled.
/// </summary>
public static class WslKit
{
    /// <summary>Disk is the ext4.vhdx of a distribution found in the WSL folder; a listed one has none.</summary>
    public sealed record Distro(string Name, string Disk);

    /// <summary>Suggestions for the install box; --list --online gives the whole catalog.</summary>
    public static string[] OnlineDistros { get; } =
        ["Debian", "Ubuntu", "Ubuntu-24.04", "Ubuntu-22.04", "kali-linux", "archlinux", "openSUSE-Tumbleweed"];

    /// <summary>System32 is on PATH on Windows; elsewhere PATH finds a stand-in.</summary>
    static string Exe => Exec.Which("wsl.exe") ?? Path.Combine(Environment.SystemDirectory, "wsl.exe");

    static string HostConfig => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wslconfig");

    static string SavedConfig(Settings settings) => Path.Combine(Root(settings), ".wslconfig");

    static string SavedDefault(Settings settings) => Path.Combine(Root(settings), "default-distro.txt");

    public static string Root(Settings settings) => settings.Folder("wsl.root", Path.Combine(Paths.Root, "WSL"));

    /// <summary>
    /// The folder must survive a reinstall of Windows, so nothing on the system drive is taken. Returns the full
    /// path.
    /// </summary>
    public static string ValidateRoot(string path, string? sysRoot)
    {
        var full = Path.GetFullPath(path);
        if (sysRoot is not null && full.StartsWith(sysRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(Lang.T("Папку WSL выбери не на системном диске: переустановка Windows её сотрёт."));
        return full;
    }

    /// <summary>
    /// Letters, digits, '.', '_' and '-', up to 64, starting with a letter or digit: the name is also a folder
    /// under the WSL folder, so "." and ".." are out.
    /// </summary>
    public static bool IsDistroName(string name) => Regex.IsMatch(name, "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$");

    /// <summary>Runs wsl.exe, whose own output is UTF-16LE, into the journal; a failure throws.</summary>
    public static async Task RunAsync(CancellationToken cancel, params string[] args)
    {
        var result = await Exec.RunAsync(Exe, args, Log.Raw, cancel, Encoding.Unicode);
        if (!result.Ok) throw new InvalidOperationException(Lang.F("wsl {0} завершился с кодом {1}.", string.Join(' ', args), result.Code));
    }

    public static List<Distro> Distros() => List().Select(d => new Distro(d.Name, "")).ToList();

    /// <summary>
    /// The rows of wsl --list --verbose below its header; * marks the default. No engine or no distribution gives
    /// none.
    /// </summary>
    static List<(string Name, bool Default)> List()
    {
        // Called on the window's thread: the run goes to the pool so that its continuations do not wait for it.
        var result = Task.Run(() => Exec.RunAsync(Exe, ["--list", "--verbose"], null, default, Encoding.Unicode, timeoutMs: 30000)).GetAwaiter().GetResult();
        if (!result.Ok) return [];
        return result.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Skip(1)
            .Select(row => (row.TrimStart('*', ' ').Split(' ')[0], row.StartsWith('*'))).ToList();
    }

    /// <summary>The folder of a new distribution under the WSL folder; the name must fit WSL.</summary>
    static string Folder(Settings settings, string name)
        => IsDistroName(name) ? Path.Combine(Root(settings), name) : throw new ArgumentException(Lang.T("Укажи новое имя дистрибутива."));

    /// <summary>From the catalog straight into the WSL folder, without the first start.</summary>
    public static async Task InstallAsync(Settings settings, string source, string name, CancellationToken cancel)
    {
        var folder = Folder(settings, name);
        Log.Step(Lang.F("Устанавливаю {0} как {1}: {2}", source, name, folder));
        await RunAsync(cancel, "--install", source, "--name", name, "--location", folder, "--no-launch");
    }

    /// <summary>A .vhd or .vhdx is taken as a disk; any other file (.wsl, .tar, .tar.gz, .tar.xz) as an archive.</summary>
    public static async Task ImportAsync(Settings settings, string name, string path, CancellationToken cancel)
    {
        var folder = Folder(settings, name);
        Log.Step(Lang.F("Импортирую {0} как {1}: {2}", path, name, folder));
        if (Regex.IsMatch(path, @"\.vhdx?$", RegexOptions.IgnoreCase)) await RunAsync(cancel, "--import", name, folder, path, "--vhd");
        else await RunAsync(cancel, "--import", name, folder, path);
    }

    /// <summary>A copy beside the disks in the WSL folder, named with the time; returns its path.</summary>
    public static async Task<string> ExportAsync(Settings settings, Distro distro, bool vhdx, CancellationToken cancel, bool allowShutdown = false)
    {
        var root = Root(settings);
        Directory.CreateDirectory(root);
        var file = Path.Combine(root, $"{distro.Name}-{DateTime.Now:yyyyMMdd-HHmmss}.{(vhdx ? "vhdx" : "tar")}");
        Log.Step(Lang.F("Копирую {0}: {1}", distro.Name, file));
        // An archive is read from the running system; a disk is copied only while nothing runs on it.
        if (vhdx) await StoppedAsync(distro, cancel, allowShutdown, () => RunAsync(cancel, "--export", distro.Name, file, "--vhd"));
        else await RunAsync(cancel, "--export", distro.Name, file);
        return file;
    }

    /// <summary>Through an archive, which goes once the copy is registered.</summary>
    public static async Task CloneAsync(Settings settings, Distro distro, string name, CancellationToken cancel)
    {
        var folder = Folder(settings, name);
        var archive = await ExportAsync(settings, distro, false, cancel);
        try { await RunAsync(cancel, "--import", name, folder, archive); }
        finally { File.Delete(archive); }
    }

    /// <summary>The disk goes to Name under the WSL folder.</summary>
    public static async Task MoveAsync(Settings settings, Distro distro, CancellationToken cancel, bool allowShutdown)
    {
        var folder = Path.Combine(Root(settings), distro.Name);
        Log.Step(Lang.F("Переношу {0}: {1}", distro.Name, folder));
        await StoppedAsync(distro, cancel, allowShutdown, () => RunAsync(cancel, "--manage", distro.Name, "--move", folder));
    }

    /// <summary>The distribution is unregistered only once the copy of its disk is in the WSL folder.</summary>
    public static async Task RemoveAsync(Settings settings, Distro distro, CancellationToken cancel, bool allowShutdown)
    {
        Log.Ok(await ExportAsync(settings, distro, true, cancel, allowShutdown));
        await RunAsync(cancel, "--unregister", distro.Name);
    }

    /// <summary>
    /// Runs work once the distribution is stopped. If its disk is still locked, allowShutdown stops every
    /// distribution and tries once more.
    /// </summary>
    static async Task StoppedAsync(Distro distro, CancellationToken cancel, bool allowShutdown, Func<Task> work)
    {
        await RunAsync(cancel, "--terminate", distro.Name);
        try { await work(); }
        catch (InvalidOperationException) when (allowShutdown)
        {
            Log.Warn(Lang.T("Диск занят: останавливаю все дистрибутивы WSL."));
            await RunAsync(cancel, "--shutdown");
            await work();
        }
    }

    /// <summary>The disks of the WSL folder (Name\ext4.vhdx) that no registered distribution has the name of.</summary>
    public static List<Distro> PlanRegister(Settings settings)
    {
        var root = Root(settings);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(Lang.F("Нет папки WSL: {0}", root));
        var registered = Distros().Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Directory.EnumerateDirectories(root).Order(StringComparer.OrdinalIgnoreCase)
            .Select(folder => new Distro(Path.GetFileName(folder), Path.Combine(folder, "ext4.vhdx")))
            .Where(d => IsDistroName(d.Name) && !registered.Contains(d.Name) && File.Exists(d.Disk)).ToList();
    }

    public static async Task RegisterAsync(Settings settings, List<Distro> plan, CancellationToken cancel)
    {
        foreach (var distro in plan)
        {
            Log.Step(Lang.F("Регистрирую {0}: {1}", distro.Name, distro.Disk));
            await RunAsync(cancel, "--import-in-place", distro.Name, distro.Disk);
        }
    }

    public static bool HasSavedConfig(Settings settings) => File.Exists(SavedConfig(settings)) || File.Exists(SavedDefault(settings));

    /// <summary>The host's .wslconfig and the name of the default distribution, into the WSL folder.</summary>
    public static void SaveHostConfig(Settings settings)
    {
        Directory.CreateDirectory(Root(settings));
        if (File.Exists(HostConfig))
        {
            File.Copy(HostConfig, SavedConfig(settings), true);
            Log.Ok(Lang.F("Сохранён: {0}", SavedConfig(settings)));
        }
        else Log.Info(Lang.F("Нет {0}: сохранять нечего.", HostConfig));
        var name = List().FirstOrDefault(d => d.Default).Name;
        if (name is null) return;
        SafeFile.WriteAllText(SavedDefault(settings), name);
        Log.Ok(Lang.F("Дистрибутив по умолчанию: {0}", name));
    }

    /// <summary>The host's current .wslconfig is set aside beside it before the saved one takes its place.</summary>
    public static async Task RestoreHostConfigAsync(Settings settings, CancellationToken cancel)
    {
        if (!HasSavedConfig(settings)) { Log.Info(Lang.T("В папке WSL нет сохранённых настроек.")); return; }
        if (File.Exists(SavedConfig(settings)))
        {
            Kit.Backup(HostConfig);
            File.Copy(SavedConfig(settings), HostConfig, true);
            Log.Ok(Lang.F("Восстановлен: {0}", HostConfig));
        }
        if (File.Exists(SavedDefault(settings)))
            await RunAsync(cancel, "--set-default", File.ReadAllText(SavedDefault(settings)).Trim());
    }

    /// <summary>
    /// memory=8GB and processors=4 in the [wsl2] section of the host's .wslconfig; the other lines stay and the
    /// previous file is set aside beside it.
    /// </summary>
    public static void ApplyHostPreset()
    {
        var lines = File.Exists(HostConfig) ? File.ReadAllLines(HostConfig).ToList() : [];
        Kit.Backup(HostConfig);
        var section = lines.FindIndex(line => line.Trim().Equals("[wsl2]", StringComparison.OrdinalIgnoreCase));
        if (section < 0) { lines.Add("[wsl2]"); section = lines.Count - 1; }
        for (var i = section + 1; i < lines.Count && !lines[i].TrimStart().StartsWith('[');)
            if (Regex.IsMatch(lines[i], @"^\s*(memory|processors)\s*=", RegexOptions.IgnoreCase)) lines.RemoveAt(i); else i++;
        lines.InsertRange(section + 1, ["memory=8GB", "processors=4"]);
        SafeFile.WriteAllText(HostConfig, string.Join(Environment.NewLine, lines) + Environment.NewLine);
        Log.Ok(Lang.F("Пресет 8 ГБ / 4 CPU записан: {0}. Действует после перезапуска WSL.", HostConfig));
    }

    /// <summary>wsl --update runs an installer, so it is not stopped halfway. False when it failed.</summary>
    public static async Task<bool> UpdateAsync(Progress progress, Action<bool> stoppable, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        progress("install", 0, 0);
        stoppable(false);
        var result = await Exec.RunAsync(Exe, ["--update"], Log.Raw, default, Encoding.Unicode);
        stoppable(true);
        if (!result.Ok) { Log.Error(Lang.F("WSL не обновлён: wsl --update завершился с кодом {0}.", result.Code)); return false; }
        Log.Ok(Lang.T("WSL обновлён."));
        return true;
    }

    /// <summary>
    /// Shell presets written into the profile of the distribution's default user; what was there is set aside
    /// beside it with the time in its name.
    /// </summary>
    public static Task LinuxPresetAsync(Distro distro, string preset, CancellationToken cancel)
        => LinuxScriptAsync(distro, """
set -eu
aside() { if [ -e "$1" ]; then mv -- "$1" "$1.bak.$(date +%Y%m%d-%H%M%S)"; fi; mkdir -p -- "$1"; }
need() { for tool; do command -v "$tool" >/dev/null || { echo "$tool is not installed: apply the BASE package set first." >&2; exit 3; }; done; }
editor() { sed -i '/^export EDITOR=/d' ~/.bashrc 2>/dev/null || true; echo "export EDITOR=$1 VISUAL=$1" >> ~/.bashrc; }
case "$1" in
micro)
  need micro; aside ~/.config/micro; editor micro
  printf '{\n  "colorscheme": "monokai",\n  "tabsize": 4,\n  "tabstospaces": true\n}\n' > ~/.config/micro/settings.json ;;
mc)
  need mc; aside ~/.config/mc
  printf '[Midnight-Commander]\nuse_internal_edit=true\nskin=modarin256\n' > ~/.config/mc/ini ;;
neovim)
  need nvim; aside ~/.config/nvim; editor nvim
  printf 'vim.opt.number = true\nvim.opt.expandtab = true\nvim.opt.shiftwidth = 4\nvim.opt.mouse = "a"\nvim.opt.clipboard = "unnamedplus"\n' > ~/.config/nvim/init.lua ;;
lazyvim)
  need nvim git; aside ~/.config/nvim; editor nvim
  git clone --depth 1 https://github.com/LazyVim/starter ~/.config/nvim
  rm -rf ~/.config/nvim/.git ;;
*) echo "unknown preset: $1" >&2; exit 2 ;;
esac
""", cancel, "", preset);

    /// <summary>
    /// A bash script run inside the distribution as the user (empty: its default user), with args as $1, $2...
    /// that no shell reads as code. Its standard input is empty, so nothing waits for an answer.
    /// </summary>
    public static Task LinuxScriptAsync(Distro distro, string script, CancellationToken cancel, string user, params string[] args)
        => LinuxAsync(distro, user, ["bash", "-c", script.ReplaceLineEndings("\n"), "bash", .. args], "", cancel);

    /// <summary>A command run as root with the text on its standard input, which never shows in the journal.</summary>
    public static Task LinuxInputAsync(Distro distro, string[] command, string stdin, CancellationToken cancel)
        => LinuxAsync(distro, "root", command, stdin, cancel);

    static async Task LinuxAsync(Distro distro, string user, string[] command, string input, CancellationToken cancel)
    {
        string[] who = user.Length > 0 ? ["-u", user] : [];
        var result = await Exec.RunAsync(Exe, ["-d", distro.Name, .. who, "--exec", .. command], Log.Raw, cancel, input: input);
        if (!result.Ok) throw new InvalidOperationException(Lang.F("{0}: команда Linux завершилась с кодом {1}.", distro.Name, result.Code));
    }
}
