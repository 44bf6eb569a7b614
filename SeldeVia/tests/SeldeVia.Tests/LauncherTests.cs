using System.Diagnostics;

namespace SeldeVia.Tests;

/// <summary>Start.exe, the launcher, run under Mono from a package folder laid out as the README says.</summary>
public class LauncherTests
{
    static string Launcher()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var start = Path.Combine(dir.FullName, "Start", "src", "bin", "Debug", "net48", "Start.exe");
            if (File.Exists(start)) return start;
        }
        throw new FileNotFoundException("Start.exe: build the solution first");
    }

    static int Run(string package, params string[] args)
    {
        var info = new ProcessStartInfo("mono", [Path.Combine(package, "Start.exe"), .. args]) { WorkingDirectory = package };
        using var process = Process.Start(info)!;
        Assert.True(process.WaitForExit(30_000));
        return process.ExitCode;
    }

    [Fact]
    public void Self_test_says_whether_the_app_lies_beside_it_and_a_start_runs_the_app()
    {
        var package = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Launcher(), Path.Combine(package, "Start.exe"));
        Assert.Equal(1, Run(package, "--self-test"));

        // The app here is a script standing in for App/SeldeVia.exe: it leaves a mark in its working folder.
        var app = Path.Combine(package, "App", "SeldeVia.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(app)!);
        File.WriteAllText(app, "#!/bin/sh\ntouch started\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Assert.Equal(0, Run(package, "--self-test"));

        Assert.Equal(0, Run(package));
        var mark = Path.Combine(package, "started");
        for (var i = 0; i < 50 && !File.Exists(mark); i++) Thread.Sleep(100);
        Assert.True(File.Exists(mark));
    }
}
