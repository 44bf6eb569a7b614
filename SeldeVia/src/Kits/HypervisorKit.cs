/*
 * Reports and changes Windows virtualization settings by running PowerShell, bcdedit and dism from
 * the system directory. StatusAsync streams a diagnostic script's output to Log.Raw. ChangeAsync
 * needs admin rights and a listed action. Before each change it snapshots the boot entry's
 * hypervisorlaunchtype and the states of the managed features into a timestamped JSON file and
 * last.json, and exports the boot store. It then applies the action. "restore" replays last.json,
 * setting the features first and the launch type last.
 */
using SeldeVia.Core;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SeldeVia.Kits;

public static class HypervisorKit
{
    /// <summary>
    /// Features snapshotted before each change; restore also rejects any name in last.json not
    /// listed here.
    /// </summary>
    private static readonly string[] Features =
    [
        "VirtualMachinePlatform",
        "HypervisorPlatform",
        "Microsoft-Hyper-V-All",
        "Containers-DisposableClientVM"
    ];

    /// <summary>
    /// The only actions ChangeAsync accepts; any other name returns 1 before anything runs.
    /// </summary>
    internal static readonly string[] Actions =
    [
        "wsl", "coexist", "native-vm",
        "hyperv-on", "hyperv-off",
        "sandbox-on", "sandbox-off",
        "restore"
    ];

    /// <summary>
    /// Launch is "Auto", "Off", or empty when the boot entry had no hypervisorlaunchtype;
    /// Components maps each queried feature to whether it was enabled.
    /// </summary>
    private sealed record Saved(string Launch, Dictionary<string, bool> Components);

    public static async Task StatusAsync(CancellationToken cancel)
    {
        var script = "$ProgressPreference = 'SilentlyContinue'\n" +
                     "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)\n" +
                     "$computer = Get-CimInstance Win32_ComputerSystem -ErrorAction SilentlyContinue\n" +
                     "if ($computer) { \"HypervisorPresent: $($computer.HypervisorPresent)\" }\n" +
                     "$names = 'Microsoft-Windows-Subsystem-Linux','VirtualMachinePlatform','HypervisorPlatform','Microsoft-Hyper-V-All','Containers-DisposableClientVM'\n" +
                     "try {\n" +
                     "    $features = Get-CimInstance Win32_OptionalFeature -ErrorAction Stop\n" +
                     "    foreach ($name in $names) {\n" +
                     "        $state = ($features | Where-Object Name -eq $name).InstallState\n" +
                     "        $label = switch ($state) { 1 { 'Enabled' }; 2 { 'Disabled' }; 3 { 'Absent' }; default { 'Unknown' } }\n" +
                     "        \"$($name): $label\"\n" +
                     "    }\n" +
                     "} catch { 'Optional Windows features: unavailable' }\n" +
                     "try {\n" +
                     "    $guard = Get-CimInstance -Namespace root\\Microsoft\\Windows\\DeviceGuard -ClassName Win32_DeviceGuard -ErrorAction Stop\n" +
                     "    'VBS: ' + (@('Off','Configured','Running')[$guard.VirtualizationBasedSecurityStatus])\n" +
                     "    \"Memory integrity running: $($guard.SecurityServicesRunning -contains 2)\"\n" +
                     "    \"Credential Guard running: $($guard.SecurityServicesRunning -contains 1)\"\n" +
                     "} catch { 'Device Guard: unavailable for this account' }";
        // -EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode, which lets the
        // multi-line script pass as one argument without quoting.
        var result = await Exec.RunAsync(
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"),
            ["-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script))],
            Log.Raw, cancel);
        // Output has already gone to Log.Raw, so only a failed exit is reported, as an exception.
        if (!result.Ok)
            throw new InvalidOperationException(Lang.F("Диагностика гипервизора завершилась с кодом {0}.", result.Code));
    }

    public static async Task<int> ChangeAsync(string action)
    {
        // Past this check, every exception is caught at the end, logged by message, and turned
        // into exit code 1.
        if (!Exec.IsAdmin || !Actions.Contains(action)) return 1;
        try
        {
            var folder = Path.Combine(Paths.State, "hypervisor");
            Directory.CreateDirectory(folder);
            var latest = Path.Combine(folder, "last.json");
            if (action == "restore")
            {
                // A missing or unreadable last.json throws, so restore without an earlier change
                // returns 1.
                var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(latest))
                    ?? throw new InvalidDataException(latest);
                // Limits restore to values a snapshot can produce, so nothing else from the file
                // reaches bcdedit or dism.
                if (saved.Launch is not ("" or "Auto" or "Off") ||
                    saved.Components.Keys.Any(key => !Features.Contains(key)))
                    throw new InvalidDataException(latest);
                foreach (var (name, enabled) in saved.Components) await Feature(name, enabled);
                await Launch(saved.Launch);
                return 0;
            }

            // Command throws if bcdedit fails, so no snapshot or change happens without a readable
            // boot entry.
            var bootEntry = await Command("bcdedit.exe", "/enum", "{current}");
            // Only Auto or Off on its own line is captured; any other or missing value is stored
            // as an empty Launch.
            var launch = Regex.Match(bootEntry, @"(?im)^\s*hypervisorlaunchtype\s+(Auto|Off)\s*$");
            var components = new Dictionary<string, bool>();
            foreach (var item in Features)
            {
                // Call rather than Command: a feature dism cannot query is left out of the
                // snapshot, so restore never touches it. /English keeps the "State :" line
                // parseable in any locale.
                var info = await Call("dism.exe", "/Online", "/English", "/Get-FeatureInfo", "/FeatureName:" + item);
                if (info.Ok)
                {
                    var state = Regex.Match(info.Out, @"(?im)^\s*State\s*:\s*(Enabled|Disabled)\s*$");
                    // Any state other than Enabled or Disabled stops the run before the system is
                    // changed.
                    if (!state.Success)
                        throw new InvalidOperationException(Lang.F("Незавершённое изменение компонента: {0}", item));
                    components[item] = state.Groups[1].Value.Equals("Enabled", StringComparison.OrdinalIgnoreCase);
                }
            }
            // One stamp names both the exported boot store and its matching JSON.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            await Command("bcdedit.exe", "/export", Path.Combine(folder, stamp + ".bcd"));
            var metadata = JsonSerializer.Serialize(new Saved(launch.Success ? launch.Groups[1].Value : "", components));
            SafeFile.WriteAllText(Path.Combine(folder, stamp + ".json"), metadata);
            // last.json is overwritten each time, so restore only returns to the state before the
            // most recent change.
            SafeFile.WriteAllText(latest, metadata);
            switch (action)
            {
                case "wsl":
                case "coexist":
                    await Feature("VirtualMachinePlatform", true);
                    if (action == "coexist") await Feature("HypervisorPlatform", true);
                    // The Auto launch type is set after enabling the features, whether it is "wsl"
                    // or "coexist".
                    await Launch("Auto");
                    break;
                case "native-vm":
                    // "native-vm" changes only the boot launch type and leaves all features as
                    // they are.
                    await Launch("Off");
                    break;
                case "hyperv-on":
                case "hyperv-off":
                    await Feature("Microsoft-Hyper-V-All", action == "hyperv-on");
                    break;
                case "sandbox-on":
                case "sandbox-off":
                    await Feature("Containers-DisposableClientVM", action == "sandbox-on");
                    break;
            }
            return 0;
        }
        catch (Exception ex) { Log.Error(ex.Message); return 1; }
    }

    private static async Task Launch(string state)
    {
        // An empty state means the snapshot had no hypervisorlaunchtype. The value is deleted only
        // when the boot entry's output mentions it.
        if (state.Length > 0)
            await Command("bcdedit.exe", "/set", "{current}", "hypervisorlaunchtype", state);
        else if ((await Command("bcdedit.exe", "/enum", "{current}")).Contains("hypervisorlaunchtype", StringComparison.OrdinalIgnoreCase))
            await Command("bcdedit.exe", "/deletevalue", "{current}", "hypervisorlaunchtype");
    }

    private static async Task Feature(string name, bool enabled)
    {
        var arguments = new List<string>
        {
            "/Online", "/English", enabled ? "/Enable-Feature" : "/Disable-Feature",
            "/FeatureName:" + name, "/NoRestart"
        };
        // /All also enables required parent features; it is added only when enabling.
        if (enabled) arguments.Add("/All");
        var result = await Call("dism.exe", [.. arguments]);
        // DISM exit code 3010 means success with a restart pending, so it is accepted like 0.
        if (result.Code != 0 && result.Code != 3010)
            throw new InvalidOperationException($"DISM {name}: {result.Code}");
    }

    private static async Task<string> Command(string file, params string[] args)
    {
        var result = await Call(file, args);
        // Unlike Call, a failed run throws here, naming the tool and its exit code.
        if (!result.Ok) throw new InvalidOperationException($"{file}: {result.Code}");
        return result.Out;
    }
    /// <summary>
    /// Resolves the tool inside the system directory. Output also goes to Log.Raw, and no
    /// cancellation token is passed.
    /// </summary>
    private static Task<Core.ExecResult> Call(string file, params string[] args) =>
        Exec.RunAsync(Path.Combine(Environment.SystemDirectory, file), args, Log.Raw);
}
