/*
 * Tests PowerShellKit's pure helpers and its profile copying against files laid under the
 * temporary test root. Each test seeds only what it needs, such as files in Paths.Downloads,
 * entries through Versions.Put, or a fresh Settings with a mode or option chip set, and then
 * checks one result. The results cover which asset and latest version a mode picks, how an
 * installer option's wanted value is chosen, which installer properties Arguments writes, which
 * checksum SumOf takes, and how profiles are swapped with a .bak kept of the text overwritten.
 */
using SeldeVia.Core;
using SeldeVia.Kits;
using Xunit;

namespace SeldeVia.Tests;

public class PowerShellKitTests
{
    /// <summary>
    /// Looks an installer option up by Id; First throws when PowerShellKit.Options has no such id,
    /// so a renamed option fails the test instead of passing by accident.
    /// </summary>
    static PowerShellKit.Option Option(string id) => PowerShellKit.Options.First(o => o.Id == id);

    [Theory]
    [InlineData("system", "PowerShell-7.4.6-win-x64.msi", "7.4.7")]
    [InlineData("portable", "PowerShell-7.5.0-win-x64.zip", "7.5.1")]
    public void StateTakesTheAssetAndTheVersionKeyOfItsMode(string mode, string file, string latest)
    {
        // All three assets sit in Downloads at once, so the mode alone has to select the file:
        // system takes the .msi, portable the .zip, and neither case takes the .msixbundle.
        foreach (var name in new[] { "PowerShell-7.4.6-win-x64.msi", "PowerShell-7.5.0-win-x64.zip", "PowerShell-7.5.0-win-x64.msixbundle" })
            File.WriteAllText(Path.Combine(Paths.Downloads, name), name);
        // The modes read different version keys: with pwsh.msi at 7.4.7 and pwsh at 7.5.1, system
        // reports 7.4.7 and portable 7.5.1, as the InlineData pairs expect.
        Versions.Put("pwsh.msi", new Latest("7.4.7"));
        Versions.Put("pwsh", new Latest("7.5.1"));
        var settings = new Settings();
        settings.Modes["pwsh"] = mode;

        var state = PowerShellKit.State(settings);

        Assert.Equal(file, Path.GetFileName(state.Downloaded));
        Assert.Equal(latest, state.Latest);
        // Nothing is installed under the test root, so both modes report not installed.
        Assert.False(state.Installed);
    }

    [Theory]
    [InlineData("path", null, null, true)]       // the option's own default
    [InlineData("path", "0", null, false)]        // what the installer recorded wins over the default
    [InlineData("path", "0", true, true)]         // a ticked chip wins over both
    public void WantedFollowsTheChipThenTheRecordedValueThenTheDefault(string id, string? recorded, bool? chip, bool wanted)
    {
        var option = Option(id);
        // Saved is the key under which the option's value is recorded, as the text "1" or "0"; an
        // empty dictionary means nothing was recorded.
        var values = recorded is null ? new Dictionary<string, string>() : new() { [option.Saved] = recorded };
        var settings = new Settings();
        // The chip key is "pwsh." plus the option id, and it is set only when the case gives one.
        if (chip is { } on) settings.Options["pwsh." + id] = on;

        Assert.Equal(wanted, PowerShellKit.Wanted(settings, option, values));
        // DefaultOf ignores the chip: it is the recorded value when one exists ("1" reads as
        // true), otherwise the option's OnByDefault.
        Assert.Equal(recorded is null ? option.OnByDefault : recorded == "1", PowerShellKit.DefaultOf(option, values));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ArgumentsSetEveryPropertyAndReinstallOnlyForTheSameVersion(bool reinstall)
    {
        var settings = new Settings();
        settings.Options["pwsh.path"] = false;

        // The dictionary plays the recorded installer values: EnablePSRemoting "1" becomes
        // ENABLE_PSREMOTING=1, while the path chip set to false becomes ADD_PATH=0.
        var args = PowerShellKit.Arguments(settings, new() { ["EnablePSRemoting"] = "1" }, reinstall);

        Assert.Contains("ADD_PATH=0", args);
        Assert.Contains("ENABLE_PSREMOTING=1", args);
        // Properties that neither the chip nor the record touches are still written out, with the
        // values asserted here.
        Assert.Contains("USE_MU=1", args);
        Assert.Contains("ENABLE_MU=1", args);
        Assert.Contains("DISABLE_TELEMETRY=0", args);
        // REINSTALL=ALL is present exactly when reinstall is true.
        Assert.Equal(reinstall, args.Contains("REINSTALL=ALL"));
    }

    /// <summary>
    /// A 64-character hex string used as the checksum value in the sums text below.
    /// </summary>
    const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The sums text always begins with a line for the .zip, so a match must come from the file
    /// name. In the first row the name follows " *" and the line ends in \r\n, yet the bare hash
    /// comes back; in the second row the only other line names the .msixbundle, so SumOf gives an
    /// empty string.
    /// </summary>
    [Theory]
    [InlineData(Hash + " *PowerShell-7.4.6-win-x64.msi\r\n", Hash)]
    [InlineData(Hash + "  PowerShell-7.4.6-win-x64.msixbundle\n", "")]
    public void SumOfReadsOnlyTheLineOfThatFile(string sums, string sum)
        => Assert.Equal(sum, PowerShellKit.SumOf("FFFF PowerShell-7.4.6-win-x64.zip\n" + sums, "PowerShell-7.4.6-win-x64.msi"));

    [Fact]
    public void ProfileGoesToTheMachineAndBackWithDatedBackups()
    {
        // ProfilePath must lie under the temporary test root, so the copying below never touches a
        // real profile.
        Assert.StartsWith(TestRoot.Dir, PowerShellKit.ProfilePath);
        Directory.CreateDirectory(Path.GetDirectoryName(PowerShellKit.PresetProfile)!);
        File.WriteAllText(PowerShellKit.PresetProfile, "# preset\n");
        Directory.CreateDirectory(Path.GetDirectoryName(PowerShellKit.ProfilePath)!);
        File.WriteAllText(PowerShellKit.ProfilePath, "# mine\n");

        // ApplyProfile copies the preset over the machine profile and keeps the replaced text in
        // exactly one .bak matching the pattern beside it.
        PowerShellKit.ApplyProfile();
        Assert.Equal("# preset\n", File.ReadAllText(PowerShellKit.ProfilePath));
        var kept = Directory.GetFiles(Path.GetDirectoryName(PowerShellKit.ProfilePath)!, "Microsoft.PowerShell_profile.ps1.*.bak");
        Assert.Equal("# mine\n", File.ReadAllText(Assert.Single(kept)));

        File.WriteAllText(PowerShellKit.ProfilePath, "# edited\n");
        // CaptureProfile goes the other way: the edited machine profile becomes the preset, and
        // the previous preset text is kept as the single .bak in the preset folder.
        PowerShellKit.CaptureProfile();
        Assert.Equal("# edited\n", File.ReadAllText(PowerShellKit.PresetProfile));
        var presets = Directory.GetFiles(Path.GetDirectoryName(PowerShellKit.PresetProfile)!, "*.bak");
        Assert.Equal("# preset\n", File.ReadAllText(Assert.Single(presets)));
    }
}
