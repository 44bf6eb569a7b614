using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using SeldeVia.Kits;
using Microsoft.Win32;

namespace SeldeVia.Core;

public static class PythonPath
{
    private const string MachineEnvironment = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);

    /// <summary>
    /// The machine folder of the chosen Python line, or null when it is not a full
    /// local path that holds python.exe.
    /// </summary>
    public static string? MachineFolder(string line)
    {
        // Only a line listed in PythonKit.Lines is looked up.
        if (!PythonKit.Lines.Contains(line)) return null;
        var entry = PythonKit.Pythons(machineOnly: true).FirstOrDefault(p => p.Version == line);
        var folder = entry?.Path;
        // Relative and UNC paths are refused, so the machine PATH only gets a folder on a local
        // drive.
        if (folder == null
            || !Path.IsPathFullyQualified(folder)
            || folder.StartsWith(@"\\", StringComparison.Ordinal)
            || !File.Exists(Path.Combine(folder, "python.exe")))
            return null;
        return folder;
    }

    private static string Comparable(string value)
    {
        // "\"C:/Python312/\"" → "C:\Python312". Variables are expanded, so "%ProgramFiles%\X"
        // matches its expanded form.
        return Environment.ExpandEnvironmentVariables(value.Trim().Trim('"')).TrimEnd('\\', '/').Replace('/', '\\');
    }

    public static bool Same(string a, string b) => string.Equals(Comparable(a), Comparable(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Puts the stable folder first and the Scripts folder second.
    /// </summary>
    public static string Promote(string path, string folder)
    {
        string scripts = Path.Combine(folder, "Scripts");
        // Both folders are dropped wherever they stood and put in front: "C:\A;C:\Py;D:\B" with
        // C:\Py → "C:\Py;C:\Py\Scripts;C:\A;D:\B". Trailing semicolons are trimmed; empty inner
        // entries are kept.
        return string.Join(';', new[] { folder, scripts }.Concat(path.Split(';').Where(entry => !Same(entry, folder) && !Same(entry, scripts)))).TrimEnd(';');
    }

    /// <summary>
    /// Sets the line the py launcher picks by default for the user.
    /// </summary>
    public static void SetLauncherDefault(string line) => Environment.SetEnvironmentVariable("PY_PYTHON", line, EnvironmentVariableTarget.User);

    // Puts the chosen line first in the machine PATH, with a python3.exe copy beside python.exe.
    internal static int ApplyForMachine(string line)
    {
        try
        {
            // Without admin rights the machine key cannot be written, so the call returns 1 before
            // touching anything.
            var folder = Exec.IsAdmin ? MachineFolder(line) : null;
            // A folder containing ";" would split into two PATH entries.
            if (folder == null || folder.Contains(';')) return 1;
            var launcher = Path.Combine(folder, "python3.exe");
            // An existing python3.exe is left as it is.
            if (!File.Exists(launcher)) File.Copy(Path.Combine(folder, "python.exe"), launcher);
            using var key = Registry.LocalMachine.OpenSubKey(MachineEnvironment, writable: true);
            if (key == null) return 1;
            // The value has to keep its REG_EXPAND_SZ type, or pip dies on every
            // folder that carries a %VARIABLE% - which is the whole drive choice.
            var path = key.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
            var wanted = Promote(path, folder);
            if (wanted != path)
                key.SetValue("Path", wanted, path.Length == 0 ? RegistryValueKind.ExpandString : key.GetValueKind("Path"));
            // Sends WM_SETTINGCHANGE to every top-level window with SMTO_ABORTIFHUNG and a 2 s
            // limit, so running programs reread the environment and a hung window cannot stall
            // this. The result is not checked.
            SendMessageTimeout(new IntPtr(0xffff), 0x1A, IntPtr.Zero, "Environment", 0x2, 2000, out _);
            return 0;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is SecurityException) { return 1; }
    }
}
