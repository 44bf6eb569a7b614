using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using SeldeVia.Core;
using SeldeVia.Kits;
using Xunit;

namespace SeldeVia.Tests;

/// <summary>
/// The Basalt server kit: plan files, the client markdown, the worker with the stand-in engine (stubs/basalt)
/// behind the gateway on 127.0.0.1, and the command line that plans, applies, starts and stops it. The saved plan
/// and key sit where apply leaves them, under ._runtime.
/// </summary>
public class BasaltServerKitTests
{
    static readonly string Server = Directory.CreateDirectory(Path.Combine(Paths.State, "basalt-server")).FullName;
    static readonly string Model = BasaltKit.Models[0].File;

    static string WritePlan(string json, string name = "plan.json")
    {
        var path = Path.Combine(Server, name);
        SafeFile.WriteAllText(path, json);
        return path;
    }

    static string Json(string data = "/tmp/basalt-data", string? model = null, int port = 8081, string address = "",
        int networkPort = 8080, string clients = "") =>
        $$"""{"data":"{{data}}","modelFile":"{{model ?? Model}}","port":{{port}},"address":"{{address}}","networkPort":{{networkPort}},"clients":[{{clients}}],"autoStart":false}""";

    [Fact]
    public void ReadPlanFillsWhatTheFileLeavesOut()
    {
        var plan = BasaltServerKit.ReadPlan(WritePlan($$"""{"DATA":"/srv/models","ModelFile":"{{Model}}","Port":9001,"NetworkPort":9002}""", "short.json"));
        Assert.Equal(("/srv/models", "", 0), (plan.Data, plan.Address, plan.Clients.Length));
        Assert.Equal("http://127.0.0.1:9001/v1", plan.Api.AbsoluteUri);
    }

    [Theory]
    [InlineData("", null, 8081, "", "")]                                  // no data folder
    [InlineData("/d", "Unknown.basalt", 8081, "", "")]                    // a model Basalt does not list
    [InlineData("/d", null, 0, "", "")]                                   // port out of range
    [InlineData("/d", null, 8081, "10.0.0.5", "")]                        // LAN address without clients
    [InlineData("/d", null, 8081, "1", "\"10.0.0.9\"")]                   // not written as dotted IPv4
    [InlineData("/d", null, 8081, "10.0.0.5", "\"10.0.0.9\",\"fe80::1\"")] // an IPv6 client
    [InlineData("/d", null, 8081, "10.0.0.5", "\"10.0.0.9 & calc\"")]      // text that would reach netsh
    public void ReadPlanRefusesWhatCannotRun(string data, string? model, int port, string address, string clients) =>
        Assert.Throws<InvalidDataException>(() => BasaltServerKit.ReadPlan(WritePlan(Json(data, model, port, address, 8080, clients), "bad.json")));

    [Fact]
    public void ReadPlanRefusesBrokenJson() =>
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => BasaltServerKit.ReadPlan(WritePlan("{\"data\":", "broken.json")));

    [Fact]
    public void ClientMarkdownCarriesTheGatewayAndTheKey()
    {
        File.Delete(Path.Combine(Server, "api-key.txt"));
        var lan = BasaltServerKit.ReadPlan(WritePlan(Json(address: "10.0.0.5", clients: "\"10.0.0.9\",\"10.0.0.10\""), "lan.json"));
        Assert.Throws<InvalidOperationException>(() => BasaltServerKit.ClientMarkdown(lan));
        SafeFile.WriteAllText(Path.Combine(Server, "api-key.txt"), "k3y\n");
        var text = BasaltServerKit.ClientMarkdown(lan);
        Assert.Contains("`http://10.0.0.5:8080/v1`", text);
        Assert.Contains("Bearer k3y\"", text);
        Assert.Contains("10.0.0.9, 10.0.0.10", text);
        var local = BasaltServerKit.ClientMarkdown(lan with { Address = "" });
        Assert.Contains("`http://127.0.0.1:8081/v1`", local);
        Assert.DoesNotContain("10.0.0.9", local);
    }

    [Fact]
    public async Task WorkerFailsWithoutASavedPlan()
    {
        File.Delete(Path.Combine(Server, "plan.json"));
        Assert.Equal(1, await BasaltServerKit.RunWorkerAsync(false));
        Assert.Equal("failed", BasaltServerKit.Status().Phase);
        Assert.False(BasaltServerKit.Running);
    }

    [Fact]
    public async Task WorkerGatewayAdmitsListedClientsWithTheKey()
    {
        // Only the GPU stand-in goes on PATH, so other tests still find no other program there.
        var stubs = Stubs();
        var gpu = Path.Combine(TestRoot.Dir, "gpu");
        Directory.CreateDirectory(gpu);
        File.Copy(Path.Combine(stubs, "bin", "nvidia-smi.exe"), Path.Combine(gpu, "nvidia-smi.exe"), true);
        Environment.SetEnvironmentVariable("PATH", gpu + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Copy(Path.Combine(stubs, "basalt"), Paths.PortableDefault("Basalt"));
        var data = Path.Combine(TestRoot.Dir, "basalt-data");
        SafeFile.WriteAllText(Path.Combine(data, "Basalt", Model), "weights");
        SafeFile.WriteAllText(Path.Combine(Server, "api-key.txt"), "s3cret");
        int port = FreePort(), networkPort = FreePort();
        WritePlan(Json(data, null, port, "127.0.0.1", networkPort, "\"127.0.0.1\""));

        var worker = BasaltServerKit.RunWorkerAsync(false);
        for (var wait = 0; wait < 60 && BasaltServerKit.Status().Phase is not ("ready" or "failed"); wait++) await Task.Delay(500);
        Assert.Equal(("ready", null), (BasaltServerKit.Status().Phase, BasaltServerKit.Status().Error));
        Assert.True(BasaltServerKit.Running);
        try
        {
            var models = $"http://127.0.0.1:{networkPort}/v1/models";
            Assert.Equal(HttpStatusCode.OK, await GetAsync(models, "127.0.0.1", "Authorization", "Bearer s3cret"));
            Assert.Equal(HttpStatusCode.OK, await GetAsync(models, "127.0.0.1", "x-api-key", "s3cret"));
            Assert.Equal(HttpStatusCode.Unauthorized, await GetAsync(models, "127.0.0.1", "x-api-key", "wrong"));
            Assert.Equal(HttpStatusCode.Unauthorized, await GetAsync(models, "127.0.0.1", null, null));
            // An address outside the list is refused before the key is looked at.
            Assert.Equal(HttpStatusCode.Forbidden, await GetAsync(models, "127.0.0.2", "Authorization", "Bearer s3cret"));
        }
        finally { await BasaltServerKit.StopAsync(CancellationToken.None); }
        Assert.Equal(0, await worker);
        Assert.Equal("stopped", BasaltServerKit.Status().Phase);
        Assert.False(BasaltServerKit.Running);
    }

    /// <summary>
    /// The command line of the built program on a root of its own, with stubs/basalt deployed there: the plan's checks,
    /// apply (the weights from the internet stand-in, then the worker as a second copy of the program), status, stop.
    /// A start whose worker fails (the weights are gone) ends with exit 1 and leaves no stop file, which would stop
    /// the next worker at once.
    /// </summary>
    [Fact]
    public async Task CommandLinePlansAppliesReportsStopsAndFailsAStartCleanly()
    {
        var root = Directory.CreateDirectory(Path.Combine(TestRoot.Dir, "basalt-cli")).FullName;
        Copy(Path.Combine(Stubs(), "basalt"), Path.Combine(root, "Portable", "Basalt"));
        var data = Path.Combine(root, "data");
        var port = FreePort();
        var plan = Path.Combine(root, "plan.json");
        File.WriteAllText(plan, Json(data, port: port));

        var (exit, printed) = await ServerAsync(root, "plan", plan);
        Assert.Equal(0, exit);
        Assert.Contains("\"download\":4096,", printed);
        Assert.Contains($"\"api\":\"http://127.0.0.1:{port}/v1\"", printed);
        try
        {
            (exit, printed) = await ServerAsync(root, "apply", plan);
            Assert.True(exit == 0, printed);
            Assert.Equal(4096, new FileInfo(Path.Combine(data, "Basalt", Model)).Length);
            Assert.Contains("{\"Running\":true,\"Phase\":\"ready\",\"Error\":null}", (await ServerAsync(root, "status")).Printed);
        }
        finally { (exit, printed) = await ServerAsync(root, "stop"); }
        Assert.Equal(0, exit);
        Assert.Contains("{\"Running\":false,\"Phase\":\"stopped\",\"Error\":null}", (await ServerAsync(root, "status")).Printed);

        File.Delete(Path.Combine(data, "Basalt", Model));
        Assert.Equal(1, (await ServerAsync(root, "start")).Exit);
        Assert.Contains("\"Phase\":\"failed\"", (await ServerAsync(root, "status")).Printed);
        Assert.False(File.Exists(Path.Combine(root, "._runtime", "basalt-server", "stop")));
    }

    /// <summary>
    /// "dotnet SeldeVia.dll --basalt-server ..." with the GPU and internet stand-ins. What it prints goes to a file, not
    /// a pipe: the worker it starts keeps its output open.
    /// </summary>
    static async Task<(int Exit, string Printed)> ServerAsync(string root, params string[] args)
    {
        var printed = Path.Combine(root, args[0] + ".txt");
        var start = new ProcessStartInfo("/bin/sh", ["-c", "exec \"$@\" > \"$0\" 2>&1", printed, "dotnet",
            Path.Combine(AppContext.BaseDirectory, "SeldeVia.dll"), "--basalt-server", .. args]);
        start.Environment["BRITEREL_SYSTEM_ROOT"] = root;
        start.Environment["PATH"] = Path.Combine(Stubs(), "bin") + Path.PathSeparator + start.Environment["PATH"];
        foreach (var (name, value) in NetStandIn.Variables) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        await process.WaitForExitAsync(TestContext.Current.CancellationToken);
        return (process.ExitCode, await File.ReadAllTextAsync(printed));
    }

    /// <summary>A GET sent from the given loopback address, with one header when named.</summary>
    static async Task<HttpStatusCode> GetAsync(string url, string from, string? header, string? value)
    {
        using var client = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectCallback = async (context, cancel) =>
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Bind(new IPEndPoint(IPAddress.Parse(from), 0));
                await socket.ConnectAsync(context.DnsEndPoint, cancel);
                return new NetworkStream(socket, true);
            }
        });
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (header != null) request.Headers.TryAddWithoutValidation(header, value);
        using var response = await client.SendAsync(request);
        return response.StatusCode;
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string Stubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "basalt"))) return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs");
    }

    static void Copy(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }
}
