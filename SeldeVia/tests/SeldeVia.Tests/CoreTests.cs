/*
 * Checks the process runner Exec, the Log event and its file, KitState's version comparisons, and
 * how Cli.TryRun tells command lines from window starts. The Exec tests drive /bin/sh. The Log
 * test unhooks its listener so that no later line reaches it.
 */
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Tests;

public class CoreTests
{
    [Fact]
    public async Task Exec_collects_output_and_feeds_input_environment_and_folder()
    {
        var seen = new List<string>();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The script reads "hello" from the input, echoes it with GREETING, prints its working
        // folder, writes "oops" to standard error and exits 3; the error line must reach the
        // callback.
        var result = await Exec.RunAsync("/bin/sh", ["-c", "read x; echo \"$x $GREETING\"; pwd; echo oops >&2; exit 3"],
            seen.Add, environment: new Dictionary<string, string> { ["GREETING"] = "world" },
            workingDirectory: folder, input: "hello\n");
        Assert.Equal(3, result.Code);
        Assert.False(result.Ok);
        Assert.Contains("hello world", result.Out);
        Assert.Contains(folder, result.Out);
        Assert.Contains("oops", seen);
    }

    [Fact]
    public async Task Exec_times_out_fails_to_start_and_cancels_through_its_results()
    {
        // A 300 ms limit on a 30 s sleep is reported through TimedOut on the result, not thrown.
        var slow = await Exec.RunAsync("/bin/sh", "-c \"sleep 30\"", timeoutMs: 300);
        Assert.True(slow.TimedOut);
        Assert.False(slow.Ok);

        // A program that cannot start gives code -1 instead of an exception.
        var missing = await Exec.RunAsync("no-such-program.exe", "");
        Assert.Equal(-1, missing.Code);

        // Cancellation, unlike the timeout, ends the call with an OperationCanceledException.
        using var cancel = new CancellationTokenSource(300);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Exec.RunAsync("/bin/sh", ["-c", "sleep 30"], cancel: cancel.Token));
    }

    [Fact]
    public void Exec_which_finds_a_program_on_the_given_path_only()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "tool.exe"), "");
        // Which looks only in the folders of the path string it is given, and passes over the one
        // that does not exist.
        Assert.Equal(Path.Combine(dir, "tool.exe"), Exec.Which("tool.exe", "/nonexistent" + Path.PathSeparator + dir));
        Assert.Null(Exec.Which("tool.exe", "/nonexistent"));
    }

    [Fact]
    public void Log_mirrors_each_line_to_its_listeners_and_to_the_file()
    {
        var lines = new List<(LogLevel, string)>();
        Action<DateTime, LogLevel, string> listen = (_, level, text) => lines.Add((level, text));
        Log.Line += listen;
        try { Log.Warn("core-test line"); }
        finally { Log.Line -= listen; }
        Assert.Contains((LogLevel.Warn, "core-test line"), lines);
        Assert.Contains("core-test line", File.ReadAllText(Log.File));
    }

    /// <summary>
    /// Row by row: installed 1.2.0 under latest 1.3.0 is newer with nothing due; a 1.2.0 download
    /// under latest 1.3.0 is due; an empty version or an empty latest leaves Newer null.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "1.3.0", "", "", true, false)]
    [InlineData("1.3.0", "1.3.0", "x.zip", "1.2.0", false, true)]
    [InlineData("", "1.3.0", "x.zip", "1.3.0", null, false)]
    [InlineData("1.3.0", "", "x.zip", "1.2.0", null, false)]
    public void KitState_compares_installed_and_downloaded_with_latest(string version, string latest,
        string downloaded, string downloadedVersion, bool? newer, bool due)
    {
        var state = new KitState("git", "system", version.Length > 0, version, "", latest, downloaded, downloadedVersion);
        Assert.Equal(newer, state.Newer);
        Assert.Equal(due, state.DownloadDue);
    }

    /// <summary>
    /// Each line is claimed by TryRun yet refused with exit 2: an extra argument to --state, an
    /// unknown kit, action or mode, a repeated flag, and a mode opencode does not take.
    /// </summary>
    [Theory]
    [InlineData("--state", "x")]
    [InlineData("--run", "nothing", "download")]
    [InlineData("--run", "git", "remove")]
    [InlineData("--run", "git", "install", "--mode", "cloud")]
    [InlineData("--run", "git", "install", "--force", "--force")]
    [InlineData("--run", "opencode", "install", "--mode", "system")]
    public void Cli_refuses_a_malformed_line_with_exit_2(params string[] args)
    {
        Assert.True(Cli.TryRun(args, out var exit));
        Assert.Equal(2, exit);
    }

    [Fact]
    public void Cli_leaves_the_window_to_plain_starts_and_shots()
    {
        // Returning false leaves the start to the window, both with no arguments and when --shots
        // comes along with --state.
        Assert.False(Cli.TryRun([], out _));
        Assert.False(Cli.TryRun(["--state", "--shots", "/tmp/x"], out _));
    }
}
