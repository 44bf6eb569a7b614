/*
 * Starts the executable in the App subfolder beside the launcher, with the launcher's folder as
 * its working directory, and reports the outcome through exit codes: 0 when started, 2 when the
 * file is missing, 1 when starting fails. A single --self-test argument only checks that the file
 * exists.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class StartLauncher
{
    [STAThread]
    private static int Main(string[] args)
    {
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // The base directory may end with a separator; trimming it gives a plain folder path for
        // building appPath and for the working directory.
        string launcherDirectory = baseDirectory.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string appPath = Path.Combine(Path.Combine(launcherDirectory, "App"), "SeldeVia.exe");

        // Exactly one argument is needed, and its case is ignored. The check returns 0 or 1
        // without showing a dialog or starting anything.
        if (args.Length == 1 && String.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase)) {
            return File.Exists(appPath) ? 0 : 1;
        }

        if (!File.Exists(appPath)) {
            ShowError("App\\SeldeVia.exe was not found next to Start.exe.\r\n" +
                "Build it with builder_main.cmd, step [01] BUILD APP.\r\n\r\n" +
                "Рядом со Start.exe нет App\\SeldeVia.exe.\r\n" +
                "Соберите программу: builder_main.cmd, шаг [01] BUILD APP.");
            return 2;
        }

        try {
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = appPath;
            startInfo.WorkingDirectory = launcherDirectory;
            startInfo.UseShellExecute = true;
            // The using block disposes the Process object right away, so the launcher never waits
            // for the started app.
            using (Process.Start(startInfo)) { }
            return 0;
        }
        catch (Exception ex) {
            // For a non-Win32 exception the expression is null, which is not 1223, so a message is
            // shown. Only a Win32Exception with native code 1223 exits silently, and it still
            // returns 1.
            if ((ex as Win32Exception)?.NativeErrorCode != 1223) {
                ShowError("Could not start Briterel System Manager.\r\n\r\n" +
                    "Не удалось запустить Briterel System Manager.\r\n\r\n" + ex.Message);
            }
            return 1;
        }
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(
            message,
            "Briterel System Manager",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}
