using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SeldeVia.Core;
using SeldeVia.Kits;
using Xunit;

namespace SeldeVia.Tests;

public class LocalAiTests
{
    [Theory]
    [InlineData(" http://127.0.0.1:8080/v1 ", "http://127.0.0.1:8080/v1")]
    [InlineData("127.0.0.1:8080/v1", null)]
    [InlineData("ftp://127.0.0.1/v1", null)]
    [InlineData("http://user:secret@127.0.0.1:8080/v1", null)]
    [InlineData("http://127.0.0.1:8080/v1?key=1", null)]
    [InlineData("http://127.0.0.1:8080/v1#models", null)]
    public void EndpointTakesPlainHttpAddressesOnly(string text, string? expected)
    {
        if (expected is null) Assert.Throws<InvalidOperationException>(() => LocalAiKit.Endpoint(text));
        else Assert.Equal(expected, LocalAiKit.Endpoint(text).AbsoluteUri);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void OpenCodeConfigNamesProviderEndpointAndModel(bool envKey)
    {
        const string model = "qwen3-8b:q4_k_m \"x\"";
        using var json = JsonDocument.Parse(LocalAiKit.OpenCodeConfig(new Uri("http://127.0.0.1:8080/v1/"), model, envKey));
        var provider = json.RootElement.GetProperty("provider").GetProperty("local");
        var options = provider.GetProperty("options");
        Assert.Equal("http://127.0.0.1:8080/v1", options.GetProperty("baseURL").GetString());
        Assert.Equal("@ai-sdk/openai-compatible", provider.GetProperty("npm").GetString());
        Assert.True(provider.GetProperty("models").TryGetProperty(model, out _));
        Assert.Equal("local/" + model, json.RootElement.GetProperty("model").GetString());
        Assert.Equal(envKey, options.TryGetProperty("apiKey", out var key));
        if (envKey) Assert.Equal("{env:STRATA_API_KEY}", key.GetString());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("relative/models")]
    [InlineData("/")]
    public void DataDriveRefusesWhatIsNotAFolderPath(string? path)
    {
        Assert.Throws<IOException>(() => LocalAiStorage.DataDrive(path));
    }

    [Fact]
    public void DataDriveAcceptsAFolderThatDoesNotExistYet()
    {
        var drive = LocalAiStorage.DataDrive(Path.Combine(TestRoot.Dir, "no-such", "models"));
        Assert.True(drive.AvailableFreeSpace > 0);
    }

    [Fact]
    public async Task SuggestedFolderIsOnADriveWithRoom()
    {
        var volume = await LocalAiStorage.SuggestAsync(TestContext.Current.CancellationToken);
        // A machine without 50 GB free on a fixed drive gets no suggestion.
        var room = DriveInfo.GetDrives().Any(drive => drive is { DriveType: DriveType.Fixed, IsReady: true, AvailableFreeSpace: >= 50_000_000_000 });
        Assert.Equal(room, volume is not null);
        if (volume is not null)
        {
            Assert.Equal("LocalAI", Path.GetFileName(volume.Folder));
            Assert.True(LocalAiStorage.DataDrive(volume.Folder).AvailableFreeSpace >= 50_000_000_000);
        }
    }

    [Fact]
    public async Task ModelsAsyncListsIdsAndSendsTheKey()
    {
        using var server = Listen(out var api);
        var answered = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var seen = context.Request.Url!.AbsolutePath + " " + context.Request.Headers["Authorization"];
            var body = Encoding.UTF8.GetBytes("{\"object\":\"list\",\"data\":[{\"id\":\"a\"},{\"id\":\"b\"}]}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            return seen;
        });
        var models = await LocalAiKit.ModelsAsync(api, TestContext.Current.CancellationToken, "k1");
        Assert.Equal(["a", "b"], models);
        Assert.Equal("/v1/models Bearer k1", await answered);
    }

    [Fact]
    public async Task ModelsAsyncFailsOnAnErrorStatus()
    {
        using var server = Listen(out var api);
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            context.Response.StatusCode = 401;
            context.Response.Close();
        });
        await Assert.ThrowsAsync<HttpRequestException>(() => LocalAiKit.ModelsAsync(api, TestContext.Current.CancellationToken));
    }

    [Theory]
    [InlineData("echo \"{\\\"args\\\":\\\"$*\\\"}\"", null, "--models-dir /data/models --host 127.0.0.1 --port 8080")]
    [InlineData("echo '{\"error\":\"preset is not running\"}'; exit 1", typeof(InvalidOperationException), "preset is not running")]
    [InlineData("echo 'not json'", typeof(InvalidDataException), "not json")]
    public async Task StrataAsyncReadsTheJsonStrataPrints(string script, Type? error, string expected)
    {
        var exe = Path.Combine(Paths.PortableDefault("Strata Terminal"), "strata.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        await File.WriteAllTextAsync(exe, "#!/bin/sh\n" + script + "\n", TestContext.Current.CancellationToken);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var args = LocalAiKit.ModelArgs(LocalAiKit.Models[0], "/data", 8080);
        if (error is not null)
        {
            var thrown = await Assert.ThrowsAnyAsync<Exception>(() => LocalAiKit.StrataAsync(args, TestContext.Current.CancellationToken, 10000));
            Assert.IsType(error, thrown);
            Assert.Contains(expected, thrown.Message);
            return;
        }
        var answer = await LocalAiKit.StrataAsync(args, TestContext.Current.CancellationToken, 10000);
        Assert.Contains(expected, answer.GetProperty("args").GetString());
    }

    static HttpListener Listen(out Uri api)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        api = new Uri($"http://127.0.0.1:{port}/v1/");
        return server;
    }
}
