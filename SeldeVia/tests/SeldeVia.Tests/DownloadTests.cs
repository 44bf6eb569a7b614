using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldeVia.Core;
using SeldeVia.Kits;
using Xunit;

[assembly: AssemblyFixture(typeof(SeldeVia.Tests.NetStandIn))]

namespace SeldeVia.Tests;

/// <summary>
/// The stand-in for the internet (stubs/net/standin.py) on a free loopback port, serving the releases written here,
/// for the whole test run. Net.Client is one HttpClient that takes the default proxy at its first request, whichever
/// test makes it, so the proxy and the trusted CA are set before any test runs: HttpClient.DefaultProxy (loopback
/// addresses bypass it, for tests of local servers), and SSL_CERT_FILE in the process's native environment, which is
/// where .NET's OpenSSL reads it (Environment.SetEnvironmentVariable does not reach it on Linux).
/// </summary>
public sealed class NetStandIn : IDisposable
{
    public const string Releases = """
        {"github": {"git-for-windows/git": [{"tag": "v2.49.1.windows.2", "assets": {"Git-2.49.1.2-64-bit.exe": null, "PortableGit-2.49.1.2-64-bit.7z.exe": null}}],
                    "Zaneris/passenger": [{"tag": "v0.9.2", "assets": {"Passenger-windows-x64-portable.zip": ["Passenger/Passenger.exe"]}}]},
         "huggingface": {"talveria/Inkling-2-Mini-Basalt": {"Inkling-2-Mini-NVFP4-MX8.basalt": 4096}}}
        """;

    /// <summary>The variables the stand-in prints for a program run as a process: its proxy and its CA.</summary>
    public static Dictionary<string, string> Variables { get; private set; } = [];

    readonly Process _process;

    public NetStandIn()
    {
        var dir = Path.Combine(TestRoot.Dir, "net");
        Directory.CreateDirectory(dir);
        var data = Path.Combine(dir, "releases.json");
        File.WriteAllText(data, Releases);
        var script = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(script, "stubs", "net", "standin.py"))) script = Path.GetDirectoryName(script)!;
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(script, "stubs", "net", "standin.py"), "--port", "0", "--data", data, "--state", dir })
            start.ArgumentList.Add(a);
        _process = Process.Start(start)!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        var said = _process.StandardOutput.ReadLine() + " " + _process.StandardOutput.ReadLine();
        Variables = Regex.Matches(said, @"(\w+)=(\S+)").ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value);
        setenv("SSL_CERT_FILE", Variables["SSL_CERT_FILE"], 1);
        HttpClient.DefaultProxy = new WebProxy(Variables["HTTPS_PROXY"], BypassOnLocal: true);
    }

    public void Dispose() { _process.Kill(); _process.Dispose(); }

    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);
}

public sealed class DownloadTests
{
    /// <summary>
    /// Git's download job: the latest tag from the GitHub redirect (v2.49.1.windows.2 is version 2.49.1.2), the
    /// digest from the release JSON, the file into Download/ and checked. A stale file of the same name already
    /// there is replaced, not handed out.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task GitDownloadFetchesTheLatestReleaseAndChecksItsDigest(bool stale)
    {
        var cancel = TestContext.Current.CancellationToken;
        var target = Path.Combine(Paths.Downloads, "Git-2.49.1.2-64-bit.exe");
        if (stale) File.WriteAllText(target, "changed after download");

        var file = await GitKit.DownloadAsync("system", (_, _, _) => { }, cancel);

        Assert.Equal(target, file);
        Assert.Equal("2.49.1.2", Versions.Of("git"));
        using var release = JsonDocument.Parse(await Net.GetTextAsync("https://api.github.com/repos/git-for-windows/git/releases/tags/v2.49.1.windows.2", cancel: cancel));
        var digest = release.RootElement.GetProperty("assets").EnumerateArray()
            .Single(a => a.GetProperty("name").GetString() == "Git-2.49.1.2-64-bit.exe").GetProperty("digest").GetString();
        Assert.Equal(digest, "sha256:" + await Net.Sha256Async(file, cancel));
    }

    /// <summary>
    /// The command line: a download into Download/, a portable install into Portable/, then the state and the latest
    /// versions it prints. The stand-in serves no other kit, so --latest knows Git and fails for the keys left unknown.
    /// </summary>
    [Fact]
    public void CommandLineDownloadsInstallsAndPrintsStateAndLatest()
    {
        var target = Path.Combine(Paths.Downloads, "Git-2.49.1.2-64-bit.exe");
        File.Delete(target);
        var (exit, printed) = RunCommandLine("--run", "git", "download");
        Assert.Equal(0, exit);
        Assert.True(File.Exists(target));
        Assert.Contains("[OK]    done", printed);

        var passenger = Paths.PortableDefault("Passenger");
        (exit, printed) = RunCommandLine("--run", "passenger", "install", "--mode", "portable");
        Assert.Equal((0, "0.9.2"), (exit, File.ReadAllText(Path.Combine(passenger, ".briterel-version"))));
        Assert.True(File.Exists(Path.Combine(passenger, "Passenger.exe")));
        Assert.Contains("[OK]    " + passenger, printed);

        (exit, printed) = RunCommandLine("--state");
        Assert.Equal(0, exit);
        Assert.Matches(@"git +system +installed=- +latest=2\.49\.1\.2 +downloaded=Git-2\.49\.1\.2-64-bit\.exe", printed);

        (exit, printed) = RunCommandLine("--latest");
        Assert.Equal(1, exit);
        Assert.Matches(@"(?m)^git +2\.49\.1\.2$", printed);
        Assert.Matches(@"(?m)^vscode\.zip +\?$", printed);
    }

    /// <summary>Cli.TryRun with what it prints to the console.</summary>
    static (int Exit, string Printed) RunCommandLine(params string[] args)
    {
        var console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            Assert.True(Cli.TryRun(args, out var exit));
            return (exit, printed.ToString());
        }
        finally { Console.SetOut(console); }
    }
}
