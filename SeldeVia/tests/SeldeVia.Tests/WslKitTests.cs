/*
 * Exercises WslKit and WslView against a wsl.exe script placed first on PATH. The static
 * constructor walks up from the build folder to the folder holding stubs/bin/wsl.exe and prepends
 * that bin folder to PATH once per process. Each instance then points WSL_STUB_HOME and the
 * wsl.root folder at its own temporary folder, so distributions from one test do not show in
 * another. Results are read back through WslKit.Distros or by calling wsl.exe directly.
 * WslViewTests instead puts a wsl.exe that exits 1 first on PATH and restores PATH afterwards.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using SeldeVia.Core;
using SeldeVia.Kits;
using SeldeVia.Views;

namespace SeldeVia.Tests;

/// <summary>wsl.exe is the stand-in from stubs/bin, put first on PATH; each test gets its own WSL folder and
/// stand-in state.</summary>
public sealed class WslKitTests
{
    static WslKitTests()
    {
        // Climbs parent folders until one holds stubs/bin/wsl.exe; reaching the drive root without
        // it ends in a null reference.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "stubs", "bin", "wsl.exe"))) repo = repo.Parent!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo.FullName, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    readonly string _dir = Directory.CreateTempSubdirectory("wsl-").FullName;
    readonly Settings _settings = new();

    public WslKitTests()
    {
        // Set per test, so each test's wsl.exe runs get their own state folder, beside a per-test
        // root for distribution folders.
        Environment.SetEnvironmentVariable("WSL_STUB_HOME", Path.Combine(_dir, "stub"));
        _settings.Folders["wsl.root"] = Path.Combine(_dir, "root");
    }

    static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// On Unix the user profile folder is HOME, which TestRoot sets to a temporary folder, so this
    /// file is never the real one; the folder is shared by all tests, which is why the tests delete
    /// the .bak files they make.
    /// </summary>
    static string HostConfig => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wslconfig");

    WslKit.Distro Distro(string name) => WslKit.Distros().Single(d => d.Name == name);

    /// <summary>
    /// ValidateRoot normalises the path and throws when it lies under the system root:
    /// /srv/x/../wsl becomes /srv/wsl, and /SRV/ as the system root rejects /srv/wsl, so case is
    /// ignored in the comparison.
    /// </summary>
    [Theory]
    [InlineData("/srv/wsl", null, "/srv/wsl")]
    [InlineData("/srv/x/../wsl", "C:\\", "/srv/wsl")]
    [InlineData("/srv/wsl", "/SRV/", null)]
    public void RootStaysOffTheSystemDrive(string path, string? sysRoot, string? expected)
    {
        if (expected is null) Assert.Throws<InvalidOperationException>(() => WslKit.ValidateRoot(path, sysRoot));
        else Assert.Equal(expected, WslKit.ValidateRoot(path, sysRoot));
    }

    [Theory]
    [InlineData("my_Ubuntu-24.04", true)]
    [InlineData("..", false)]
    [InlineData("a\\b", false)]
    public void DistroNames(string name, bool valid) => Assert.Equal(valid, WslKit.IsDistroName(name));

    [Fact]
    public void DistroNameLengthIs64() => Assert.Equal([true, false], new[] { 64, 65 }.Select(n => WslKit.IsDistroName(new string('a', n))));

    [Fact]
    public async Task RegisterPlanTakesUnregisteredDisksOfTheFolder()
    {
        // Before any install the root folder does not exist, and PlanRegister throws instead of
        // returning an empty plan.
        Assert.Throws<DirectoryNotFoundException>(() => WslKit.PlanRegister(_settings));
        await WslKit.InstallAsync(_settings, "Debian", "Kept", Ct);
        var root = WslKit.Root(_settings);
        // The plan below leaves out kept, which differs from the registered Kept only in case, the
        // folder with no ext4.vhdx, and the dotted folder, and it sorts the rest by name.
        foreach (var name in new[] { "Back", "Alpha", "kept" }) File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, name)).FullName, "ext4.vhdx"), "");
        Directory.CreateDirectory(Path.Combine(root, "Empty"));
        Directory.CreateDirectory(Path.Combine(root, ".hidden"));
        File.WriteAllText(Path.Combine(root, ".hidden", "ext4.vhdx"), "");

        var plan = WslKit.PlanRegister(_settings);
        Assert.Equal([("Alpha", Path.Combine(root, "Alpha", "ext4.vhdx")), ("Back", Path.Combine(root, "Back", "ext4.vhdx"))],
            plan.Select(d => (d.Name, d.Disk)));

        // Registering the plan empties the next plan; Distros lists the earlier install first,
        // then the registered ones in plan order.
        await WslKit.RegisterAsync(_settings, plan, Ct);
        Assert.Empty(WslKit.PlanRegister(_settings));
        Assert.Equal(["Kept", "Alpha", "Back"], WslKit.Distros().Select(d => d.Name));
    }

    [Fact]
    public async Task HostConfigIsSavedAndRestoredWithTheDefaultDistro()
    {
        await WslKit.InstallAsync(_settings, "Debian", "One", Ct);
        await WslKit.InstallAsync(_settings, "Ubuntu", "Two", Ct);
        File.WriteAllText(HostConfig, "[wsl2]\nmemory=2GB\n");
        // No saved copy exists until SaveHostConfig runs for these settings.
        Assert.False(WslKit.HasSavedConfig(_settings));
        WslKit.SaveHostConfig(_settings);
        Assert.True(WslKit.HasSavedConfig(_settings));

        File.WriteAllText(HostConfig, "changed");
        // The default is switched to Two after the save, so the restore has to make One the
        // default again.
        await WslKit.RunAsync(Ct, "--set-default", "Two");
        await WslKit.RestoreHostConfigAsync(_settings, Ct);

        Assert.Equal("[wsl2]\nmemory=2GB\n", File.ReadAllText(HostConfig));
        // The text that the restore replaced is kept in a .wslconfig.*.bak beside the file.
        var aside = Directory.GetFiles(Path.GetDirectoryName(HostConfig)!, ".wslconfig.*.bak");
        Assert.Contains(aside, f => File.ReadAllText(f) == "changed");
        Assert.Contains("* One ", await Wsl("--list", "--verbose"));
        foreach (var f in aside) File.Delete(f);
    }

    [Fact]
    public void PresetSetsMemoryAndCpusInWsl2AndKeepsTheRest()
    {
        File.WriteAllText(HostConfig, "[wsl2]\nMemory = 4GB\nswap=0\n[experimental]\nprocessors=1\n");
        // In [wsl2] the preset turns Memory = 4GB into memory=8GB, adds processors=4 after it and
        // keeps swap=0, while processors in [experimental] stays as it was.
        WslKit.ApplyHostPreset();
        Assert.Equal("[wsl2]\nmemory=8GB\nprocessors=4\nswap=0\n[experimental]\nprocessors=1\n", File.ReadAllText(HostConfig).ReplaceLineEndings("\n"));
        File.WriteAllText(HostConfig, "[boot]\nsystemd=true\n");
        // Without a [wsl2] section, the preset appends one at the end with both keys.
        WslKit.ApplyHostPreset();
        Assert.Equal("[boot]\nsystemd=true\n[wsl2]\nmemory=8GB\nprocessors=4\n", File.ReadAllText(HostConfig).ReplaceLineEndings("\n"));
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(HostConfig)!, ".wslconfig.*.bak")) File.Delete(f);
    }

    [Fact]
    public async Task DistroIsSetUpCopiedRemovedAndImportedBack()
    {
        await WslKit.InstallAsync(_settings, "Debian", "Box", Ct);
        // The read-back a b| below shows that the script's $1 is "a b" and $2 the empty argument,
        // and that CRLF line endings still run.
        await WslKit.LinuxScriptAsync(Distro("Box"), "set -eu\r\nprintf '%s|%s' \"$1\" \"$2\" > note\r\n", Ct, "root", "a b", "");
        // Feeds |secret on standard input to cat, which appends it to the same note file, giving a
        // b||secret.
        await WslKit.LinuxInputAsync(Distro("Box"), ["sh", "-c", "cat >> note"], "|secret", Ct);

        // The removal leaves a Box-*.vhdx copy in the root, which is then imported under a new
        // name.
        await WslKit.RemoveAsync(_settings, Distro("Box"), Ct, false);
        Assert.Empty(WslKit.Distros());
        var copy = Assert.Single(Directory.GetFiles(WslKit.Root(_settings), "Box-*.vhdx"));

        await WslKit.ImportAsync(_settings, "Back", copy, Ct);
        // The imported distribution keeps the note, and its disk sits at Back/ext4.vhdx under the
        // root.
        Assert.Equal("a b||secret", (await Wsl("-d", "Back", "--exec", "cat", "note")).TrimEnd());
        Assert.True(File.Exists(Path.Combine(WslKit.Root(_settings), "Back", "ext4.vhdx")));
    }

    /// <summary>The stand-in's answer as text: its own verbs in UTF-16LE, a Linux command's output as it is.</summary>
    static async Task<string> Wsl(params string[] args)
    {
        // A first argument of -d marks a Linux command, read with the default encoding.
        var encoding = args[0] == "-d" ? null : System.Text.Encoding.Unicode;
        return (await Exec.RunAsync(Exec.Which("wsl.exe")!, args, encoding: encoding)).Out;
    }
}

/// <summary>The WSL engine page with a wsl.exe that fails, first on PATH (so it runs alone).</summary>
[Collection(AloneCollection.Name)]
public sealed class WslViewTests
{
    [AvaloniaFact]
    public async Task AFailedUpdateEndsAsAFailureNotAsDone()
    {
        var dir = Directory.CreateTempSubdirectory("wsl-fails-").FullName;
        var wsl = Path.Combine(dir, "wsl.exe");
        File.WriteAllText(wsl, "#!/bin/sh\nexit 1\n");
        File.SetUnixFileMode(wsl, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The failing script's folder goes ahead of the bin folder that WslKitTests added, so this
        // wsl.exe is found first.
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
        var notices = new List<(string Text, Level Level)>();
        void Note(string text, Level level) => notices.Add((text, level));
        Session.Notice += Note;
        try
        {
            var window = new Window { Content = new WslView("engine") };
            window.Show();
            window.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "ОБНОВИТЬ WSL")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Polls until the session's job ends, running UI jobs between delays so the view's
            // continuations on the UI thread can proceed.
            while (Session.Busy) { await Task.Delay(50, TestContext.Current.CancellationToken); Dispatcher.UIThread.RunJobs(); }
            Dispatcher.UIThread.RunJobs();
            // The last notice must be the Bad failure message for the update, not a success.
            Assert.Equal(("ОБНОВИТЬ WSL: WSL не обновлён.", Level.Bad), notices.Last());
            window.Close();
        }
        finally
        {
            Session.Notice -= Note;
            // PATH is restored even when an assert fails, so later tests find the earlier wsl.exe
            // again.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
