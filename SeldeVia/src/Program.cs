using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia;

internal class Program
{
    /// <remarks>
    /// Hidden modes run this same program without the GUI, detected before it starts: "--basalt-worker" (optionally
    /// with "--at-logon") runs the Basalt worker, "--apply-python-path" writes the Python folders into the machine PATH,
    /// "--hypervisor" changes the hypervisor setting. Each reports its result through the exit code.
    /// </remarks>
    [STAThread]
    public static int Main(string[] args)
    {
        // The list patterns match the whole argument list exactly, so "--basalt-worker" followed
        // by anything but "--at-logon" falls through to the checks below.
        if (args is ["--basalt-worker"]) return BasaltServerKit.RunWorkerAsync(false).GetAwaiter().GetResult();
        if (args is ["--basalt-worker", "--at-logon"]) return BasaltServerKit.RunWorkerAsync(true).GetAwaiter().GetResult();
        // These hidden modes never build the GUI and never claim the single-instance mutex, so
        // they can run while a window of the same install is open.
        if (args is ["--apply-python-path", var line]) return PythonPath.ApplyForMachine(line);
        if (args is ["--hypervisor", var action]) return HypervisorKit.ChangeAsync(action).GetAwaiter().GetResult();
        // This runs after the hidden modes, so their exact argument lists never reach it.
        if (Cli.TryRun(args, out var cliCode)) return cliCode;
        // The bound stops one short of the end, so a trailing "--shots" with no folder is ignored;
        // if it appears more than once, the last folder wins.
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == "--shots") DevShots.Dir = args[i + 1];
        // One running copy per install: a second launch signals the first and ends.
        if (DevShots.Dir is null && !SingleInstance.Claim()) return 0;
        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// The "fonts:JetBrainsMono" key maps to the font folder embedded under Assets. OverlayPopups
    /// draws popups inside the window instead of as separate native windows.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .ConfigureFonts(fonts => fonts.AddFontCollection(new EmbeddedFontCollection(
                new Uri("fonts:JetBrainsMono"),
                new Uri("avares://SeldeVia/Assets/Fonts/JetBrainsMono"))))
            .With(new Win32PlatformOptions { OverlayPopups = true })
            .LogToTrace();
}
