/*
 * Entry point: command-line modes run with no UI and return their exit code. Otherwise a "--shots"
 * argument sets DevShots.Dir, the single-instance check runs unless that is set, and the Avalonia
 * desktop app starts with the embedded JetBrains Mono fonts.
 */
using System;
using Avalonia;
using SeldeVia.Core;

namespace SeldeVia;

internal class Program
{
    /// <summary>
    /// Командные режимы не стартуют интерфейс вовсе. Если они сработали —
    /// отдаём код возврата, программа завершается, диалога нет.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (Cli.TryRun(args, out var code)) return code;

        // Takes the value after each "--shots", so the last one wins; a trailing "--shots" with no
        // value is ignored because of i + 1 < args.Length.
        for (var i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--shots") DevShots.Dir = args[i + 1];

        // A second ordinary start exits with 0 once Claim has woken the first; with DevShots.Dir
        // set the check is skipped, so such runs never block on another copy.
        if (DevShots.Dir == null && !SingleInstance.Claim()) return 0;

        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .ConfigureFonts(fonts => fonts.AddFontCollection(new Avalonia.Media.Fonts.EmbeddedFontCollection(
                new Uri("fonts:JetBrainsMono"),
                new Uri("avares://SeldeVia/Assets/Fonts/JetBrainsMono"))))
            .With(new Win32PlatformOptions { OverlayPopups = true })
            .LogToTrace();
}
