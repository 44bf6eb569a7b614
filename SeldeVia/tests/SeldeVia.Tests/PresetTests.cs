/*
 * Checks the run-time files the build ships beside the program through the program's own readers,
 * in a collection with parallelization off because the tests change process-wide environment
 * variables. Each PresetTests instance copies the shipped Presets folder under Paths.Presets
 * before its test. On Dispose it restores GIT_CONFIG_GLOBAL and deletes its temporary folder. The
 * git tests point GIT_CONFIG_GLOBAL at a file in that folder, so git reads and writes a throwaway
 * global config. The remaining tests read the VS Code, terminal and WSL presets and build the
 * provider guide view.
 */
using SeldeVia.Core;
using SeldeVia.Kits;
using Xunit;

namespace SeldeVia.Tests;

/// <summary>
/// These tests change process-wide variables (HOME, GIT_CONFIG_GLOBAL, PATH), so they run alone, after the
/// parallel tests.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AloneCollection
{
    /// <summary>
    /// Other classes join the collection by this name; WslViewTests does, because it puts a failing
    /// wsl.exe first on PATH.
    /// </summary>
    public const string Name = "Run-time files";
}

/// <summary>
/// The shipped run-time files, read by the program's own readers. The build copies them next to SeldeVia.dll;
/// each test lays the shipped Presets under the test package root (Paths.Presets) first.
/// </summary>
[Collection(AloneCollection.Name)]
public sealed class PresetTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, which Dispose removes
    /// with its contents.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("presets-").FullName;
    /// <summary>
    /// The value from before the test, null when unset; Dispose writes it back, and writing null
    /// removes the variable.
    /// </summary>
    private readonly string? _global = Environment.GetEnvironmentVariable("GIT_CONFIG_GLOBAL");

    public PresetTests()
    {
        var shipped = Path.Combine(AppContext.BaseDirectory, "Presets");
        // Copies every shipped file, subfolders included, to the same relative path under
        // Paths.Presets, overwriting whatever an earlier test left there.
        foreach (var file in Directory.EnumerateFiles(shipped, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Paths.Presets, Path.GetRelativePath(shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GIT_CONFIG_GLOBAL", _global);
        Directory.Delete(_temp, true);
    }

    [Theory]
    [InlineData("LICENSE")]
    [InlineData("Docs/LLM_PROVIDERS_RU.md")]
    [InlineData("config/llm-providers.json")]
    [InlineData("Presets/PowerShell/Microsoft.PowerShell_profile.ps1")]
    public void BuildPutsEachFileWhereItsReaderLooks(string relative) =>
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, relative)), relative);

    private string GitWithGlobal(string text)
    {
        // Without git on PATH the test fails with this message instead of running against nothing.
        var git = Exec.Which("git") ?? throw new InvalidOperationException("git is needed for this test");
        var global = Path.Combine(_temp, ".gitconfig");
        File.WriteAllText(global, text);
        // From here on, git processes started by this test read this file as their global config,
        // until Dispose restores the earlier value.
        Environment.SetEnvironmentVariable("GIT_CONFIG_GLOBAL", global);
        return git;
    }

    [Fact]
    public void GitPresetGoesIntoGlobalConfigAndLeavesPersonalKeys()
    {
        var git = GitWithGlobal("[user]\n\tname = Me\n\temail = me@example.org\n[core]\n\tautocrlf = false\n");
        // Reading the shipped preset with git and with the fallback parser (null) must give the
        // same key-value pairs.
        var preset = GitKit.PresetKeys(git);
        // git's own reading and the fallback parser agree on the shipped file, and it holds nothing personal.
        Assert.Equal(preset, GitKit.PresetKeys(null));
        Assert.NotEmpty(preset);
        // Personal judges each key and value; the capture test below shows user.email and
        // credential.helper being judged personal, and the shipped preset must contain no such
        // pair.
        Assert.DoesNotContain(preset, p => GitKit.Personal(p.Key, p.Value));

        GitKit.ApplySettings(git);

        var global = GitKit.GlobalKeys(git);
        // Every preset key lands in the global config with its value, while user.name is left as
        // it was.
        Assert.All(preset, p => Assert.Equal(p.Value, global[p.Key]));
        Assert.Equal("Me", global["user.name"]);
    }

    [Fact]
    public void GitCaptureKeepsOnlyKeysThatAreNotPersonal()
    {
        var git = GitWithGlobal("[user]\n\temail = me@example.org\n[credential]\n\thelper = manager\n"
            + "[core]\n\tautocrlf = input\n[alias]\n\tst = status\n");

        // CaptureSettings writes the global config back into the preset file, so PresetKeys(null)
        // below reads what was captured.
        GitKit.CaptureSettings(git);

        // Only core.autocrlf and alias.st survive, in the order they stand in the config; the
        // email and the credential helper are dropped.
        Assert.Equal([("core.autocrlf", "input"), ("alias.st", "status")], GitKit.PresetKeys(null));
    }

    [Fact]
    public void VsCodeListsGiveSectionsWithTheirDefaults()
    {
        var sections = VsCodeKit.Sections();

        // The lists of the sections, in first-seen order, must equal VsCodeKit.Lists, so every
        // list has a section and no section names another list.
        Assert.Equal(VsCodeKit.Lists, sections.Select(s => s.List).Distinct());
        // Each id has the publisher.name form: one dot between two runs of letters, digits and
        // hyphens.
        Assert.All(sections.SelectMany(s => s.Ids), id => Assert.Matches(@"^[A-Za-z0-9-]+\.[A-Za-z0-9-]+$", id));
        // Each section needs a note; its name is the failure message.
        Assert.All(sections, s => Assert.False(string.IsNullOrWhiteSpace(s.Note), s.Name));
        // Core always; of the AI agents Claude Code, Codex and Kilo Code; nothing optional.
        Assert.Equal(["Claude Code", "Codex", "Kilo Code"], sections.Where(s => s.List == "ai" && VsCodeKit.DefaultOn(s)).Select(s => s.Name));
        var chosen = VsCodeKit.Chosen(new Settings());
        Assert.Contains("gruntfuggly.todo-tree", chosen);
        Assert.DoesNotContain(sections.Where(s => s.List == "optional").SelectMany(s => s.Ids), chosen.Contains);
    }

    [Fact]
    public void VsCodeSettingsAreValidAndTurnWorkspaceTrustOff()
    {
        // JsonProblem gives null for a file that parses; every snippet file in the preset folder
        // is checked the same way.
        Assert.Null(Kit.JsonProblem(VsCodeKit.PresetSettings));
        Assert.Null(Kit.JsonProblem(VsCodeKit.PresetKeybindings));
        Assert.All(Directory.GetFiles(VsCodeKit.PresetSnippets), file => Assert.Null(Kit.JsonProblem(file)));
        Assert.True(VsCodeKit.TrustOff(VsCodeKit.PresetSettings));
        // The summary counts snippet files, so adding a snippet file to the preset changes this
        // expected text.
        Assert.Equal("settings.json · keybindings.json · сниппетов: 1", VsCodeKit.PresetContents());
    }

    [Fact]
    public void TerminalPresetIsPutIntoThePortableTerminal()
    {
        var settings = new Settings();
        // The temp folder becomes the portable terminal folder, made to look installed by an empty
        // WindowsTerminal.exe.
        settings.Folders["terminal.portable"] = _temp;
        File.WriteAllText(Path.Combine(_temp, "WindowsTerminal.exe"), "");

        TerminalKit.ApplyPortable(settings);

        // ApplyPortable copies the preset unchanged to the settings path that PortableSettings
        // derives from that folder.
        Assert.Equal(File.ReadAllText(TerminalKit.Preset), File.ReadAllText(TerminalKit.PortableSettings(settings)));
        Assert.Equal("схема Briterel (курсор #FF9807) · шрифт Cascadia Mono · язык ru-RU", TerminalKit.PresetSummary());
    }

    [Fact]
    public async Task WslPackageScriptTakesTheOptionsInOrderAndSkipsPackagesTheReleaseLacks()
    {
        // The distribution's APT, recorded: apt-cache knows only git.
        var log = Path.Combine(_temp, "apt.log");
        // This apt-get appends its arguments to apt.log, and this apt-cache succeeds only when its
        // second argument is git, so git is the only package the release has.
        File.WriteAllText(Path.Combine(_temp, "apt-get"), $"#!/bin/sh\necho \"$*\" >> '{log}'\n");
        File.WriteAllText(Path.Combine(_temp, "apt-cache"), "#!/bin/sh\n[ \"$2\" = git ]\n");
        // Both scripts need the execute bit to be run from PATH.
        foreach (var tool in new[] { "apt-get", "apt-cache" })
            File.SetUnixFileMode(Path.Combine(_temp, tool), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var script = Path.Combine(Paths.Presets, "WSL", "briterel-packages.sh");

        // The expected log shows 5 as Acquire::Retries and 30 as both timeouts; the temp folder
        // leads PATH, so the script's apt-get and apt-cache are these two.
        var run = await Exec.RunAsync("/bin/sh", [script, "full-upgrade", "1", "5", "30", "", "0", "git", "no-such"],
            environment: new Dictionary<string, string> { ["PATH"] = _temp + ":/usr/bin:/bin" });

        Assert.True(run.Ok, run.Out);
        var options = "-o Acquire::Retries=5 -o Acquire::http::Timeout=30 -o Acquire::https::Timeout=30 -o Acquire::ForceIPv4=true --no-install-recommends";
        // Three calls in order: update, the full upgrade, and an install of git alone, since
        // apt-cache does not know no-such.
        Assert.Equal([options + " update", options + " -y full-upgrade", options + " -y install git"], File.ReadAllLines(log));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void ProviderGuideReadsEveryProvider()
    {
        // The view is looked up by name in the program's assembly and built with a callback that
        // ignores its argument.
        var type = typeof(AiKit).Assembly.GetType("SeldeVia.Views.ProviderGuideView")!;
        var view = (Avalonia.Controls.ScrollViewer)Activator.CreateInstance(type, new Action<string>(_ => { }))!;

        var root = (Avalonia.Controls.StackPanel)view.Content!;
        // The second child of the root panel is the provider picker, and the third is the details
        // panel.
        var choices = Assert.IsType<Avalonia.Controls.ComboBox>(root.Children[1]);
        // A missing file or bad JSON would put a note here instead of the details panel.
        Assert.IsType<Avalonia.Controls.ContentControl>(root.Children[2]);
        // One entry per provider in the shipped config, with the first one preselected.
        Assert.Equal(5, choices.ItemCount);
        Assert.Equal(0, choices.SelectedIndex);
    }
}
