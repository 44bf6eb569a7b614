using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace SeldeVia.Core;

/// <summary>
/// Runs and opens programs the Windows way: the shell for folders, links and elevation (UAC), plain child
/// processes for everything whose output is read.
/// </summary>
public static class Exec
{
    /// <summary>ERROR_CANCELLED: the user declined the elevation prompt.</summary>
    private const int Declined = 1223;

    public static bool IsAdmin => Environment.IsPrivilegedProcess;

    /// <summary>PATH as a new process would get it now: the machine's, then the user's (this process's where the
    /// system keeps none of them).</summary>
    public static string FreshPath()
    {
        var parts = new[] { EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.User }
            .Select(target => Environment.GetEnvironmentVariable("Path", target))
            .Where(p => !string.IsNullOrEmpty(p)).ToList();
        return parts.Count > 0 ? string.Join(';', parts) : Environment.GetEnvironmentVariable("PATH") ?? "";
    }

    /// <summary>Full path of a program found on PATH (or on the given list of folders), else null.</summary>
    public static string? Which(string exe, string? path = null)
    {
        foreach (var dir in (path ?? Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (dir.Trim().Length == 0) continue;
            try
            {
                var candidate = Path.Combine(dir.Trim().Trim('"'), exe);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    public static Task<ExecResult> RunAsync(string file, string args, Action<string>? onLine = null,
        CancellationToken cancel = default, Encoding? encoding = null, IDictionary<string, string>? environment = null,
        string? workingDirectory = null, int timeoutMs = 0, string? input = null)
        => RunAsync(new ProcessStartInfo(file, args), onLine, cancel, encoding, environment, workingDirectory, timeoutMs, input);

    public static Task<ExecResult> RunAsync(string file, IEnumerable<string> args, Action<string>? onLine = null,
        CancellationToken cancel = default, Encoding? encoding = null, IDictionary<string, string>? environment = null,
        string? workingDirectory = null, int timeoutMs = 0, string? input = null)
        => RunAsync(new ProcessStartInfo(file, args), onLine, cancel, encoding, environment, workingDirectory, timeoutMs, input);

    /// <summary>
    /// Runs hidden and collects standard output and error, line by line, into Out; onLine sees each line as it
    /// comes. timeoutMs 0 waits for ever; past it the process tree is killed and TimedOut is set. A program that
    /// cannot start gives code -1 with the reason as its output. Cancelling kills the tree and throws.
    /// </summary>
    private static async Task<ExecResult> RunAsync(ProcessStartInfo info, Action<string>? onLine,
        CancellationToken cancel, Encoding? encoding, IDictionary<string, string>? environment,
        string? workingDirectory, int timeoutMs, string? input)
    {
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        info.RedirectStandardInput = input != null;
        info.StandardOutputEncoding = info.StandardErrorEncoding = encoding;
        if (input != null) info.StandardInputEncoding = new UTF8Encoding(false);
        if (workingDirectory != null) info.WorkingDirectory = workingDirectory;
        if (environment != null)
            foreach (var (key, value) in environment) info.Environment[key] = value;

        var output = new StringBuilder();
        void Take(string? line)
        {
            if (line is null) return;
            lock (output) output.AppendLine(line);
            onLine?.Invoke(line);
        }

        using var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => Take(e.Data);
        process.ErrorDataReceived += (_, e) => Take(e.Data);
        try { process.Start(); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return new ExecResult(-1, e.Message, false);
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (input != null)
        {
            try
            {
                await process.StandardInput.WriteAsync(input);
                process.StandardInput.Close();
            }
            catch (IOException) { }
        }

        using var timeout = timeoutMs > 0 ? new CancellationTokenSource(timeoutMs) : new CancellationTokenSource();
        using var both = CancellationTokenSource.CreateLinkedTokenSource(cancel, timeout.Token);
        try { await process.WaitForExitAsync(both.Token); }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            cancel.ThrowIfCancellationRequested();
            lock (output) return new ExecResult(-1, output.ToString(), true);
        }
        // The parameterless wait also drains the redirected streams.
        process.WaitForExit();
        lock (output) return new ExecResult(process.ExitCode, output.ToString(), false);
    }

    /// <summary>Runs with administrator rights through the UAC prompt and waits: the exit code, or -1223 when the
    /// prompt was declined.</summary>
    public static async Task<int> RunElevatedAsync(string file, string args, string? workingDirectory = null)
    {
        var info = new ProcessStartInfo(file, args)
        {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = workingDirectory ?? "",
        };
        try
        {
            using var process = Process.Start(info) ?? throw new InvalidOperationException(Lang.F("не запустился {0}", file));
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == Declined) { return -Declined; }
    }

    /// <summary>Starts a program through the shell and does not wait; false (and a journal line) when it did not start.</summary>
    public static bool Launch(string exe, string args = "", string? workDir = null)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = true,
                WorkingDirectory = workDir ?? Path.GetDirectoryName(exe) ?? "",
            });
            return true;
        }
        catch (Exception e)
        {
            Log.Warn(Lang.F("не запустился {0}: {1}", exe, e.Message));
            return false;
        }
    }

    /// <summary>Opens a folder, file or link with what the system has for it.</summary>
    public static void Open(string target)
    {
        try { using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception e) { Log.Warn(Lang.F("не открылось {0}: {1}", target, e.Message)); }
    }

    /// <summary>Opens a text file in Notepad.</summary>
    public static void OpenText(string file)
        => Launch(Path.Combine(Environment.SystemDirectory, "notepad.exe"), $"\"{file}\"");

    /// <summary>Shows the file selected in its Explorer folder.</summary>
    public static void Reveal(string file)
        => Launch(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), $"/select,\"{file}\"");

    /// <summary>Moves a file or folder to the Recycle Bin; false (and a journal line) when it stayed.</summary>
    public static bool ToRecycleBin(string path)
    {
        try
        {
            const Microsoft.VisualBasic.FileIO.UIOption quiet = Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs;
            const Microsoft.VisualBasic.FileIO.RecycleOption bin = Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin;
            if (Directory.Exists(path)) Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, quiet, bin);
            else Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, quiet, bin);
            return true;
        }
        catch (Exception e)
        {
            Log.Warn(Lang.F("не ушло в корзину {0}: {1}", path, e.Message));
            return false;
        }
    }

    /// <summary>Processes with one of these names (without .exe) whose program lies under the folder.</summary>
    public static List<(int Id, string Path)> RunningFrom(string folder, params string[] names)
    {
        var found = new List<(int Id, string Path)>();
        var root = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        foreach (var name in names)
            foreach (var process in Process.GetProcessesByName(name))
                using (process)
                {
                    try
                    {
                        var file = process.MainModule?.FileName;
                        if (file != null && file.StartsWith(root, StringComparison.OrdinalIgnoreCase)) found.Add((process.Id, file));
                    }
                    catch { }   // another user's or an exiting process
                }
        return found;
    }
}
