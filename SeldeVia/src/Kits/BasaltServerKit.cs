using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using SeldeVia.Core;

namespace SeldeVia.Kits;

/// <summary>
/// The Basalt server of the scenarios: a saved plan, an API key and a worker process of this same program
/// ("--basalt-worker") that keeps the engine on loopback and, with a LAN or VPN address, the key-checking gateway
/// for the listed clients. The worker's phase lives in a file, so every process of the install reads it.
/// </summary>
public static class BasaltServerKit
{
    /// <summary>
    /// Address is empty without LAN access; Clients then play no part.
    /// </summary>
    public sealed record Plan(string Data, string ModelFile, int Port, string Address, int NetworkPort, string[] Clients, bool AutoStart)
    {
        /// <summary>The API as clients reach it: the gateway with an address, else the engine on loopback.</summary>
        [JsonIgnore]
        public Uri Api => Address.Length > 0
            ? new UriBuilder("http", Address, NetworkPort, "/v1").Uri
            : new UriBuilder("http", "127.0.0.1", Port, "/v1").Uri;
    }
    public sealed record Check(Plan Plan, BasaltKit.Model Model, BasaltKit.Weights Weights, long Free, string Gpu, long ExistingSize);
    /// <summary>
    /// Phase: starting, ready, stopped or failed. Pid is the worker's while it starts or serves, else 0.
    /// </summary>
    public sealed record State(string Phase, string? Error, int Pid = 0);

    /// <summary>The model name the engine answers to; the key file is what the gateway and the engine check.</summary>
    const string Alias = "briterel-basalt";
    const string Rule = "Briterel Basalt API";
    const string LogonTask = "Briterel Basalt server";
    static string Folder => Path.Combine(Paths.State, "basalt-server");
    static string PlanFile => Path.Combine(Folder, "plan.json");
    static string KeyFile => Path.Combine(Folder, "api-key.txt");
    static string StatusFile => Path.Combine(Folder, "status.json");
    /// <summary>Its presence asks the worker to stop.</summary>
    static string StopFile => Path.Combine(Folder, "stop");
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static State Status()
    {
        try { return JsonSerializer.Deserialize<State>(File.ReadAllText(StatusFile)) ?? new("stopped", null); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return new("stopped", null); }
    }

    /// <summary>
    /// True while the worker named in the status file lives. The process name must match this program's, so a
    /// number reused after a crash or a restart does not count.
    /// </summary>
    public static bool Running
    {
        get
        {
            if (Status().Pid is not (> 0 and var pid)) return false;
            try
            {
                using var process = Process.GetProcessById(pid);
                using var self = Process.GetCurrentProcess();
                return !process.HasExited && process.ProcessName == self.ProcessName;
            }
            catch (ArgumentException) { return false; }
        }
    }

    static void Write(State state) => SafeFile.WriteAllText(StatusFile, JsonSerializer.Serialize(state));

    public static Plan ReadPlan(string path) =>
        Valid(JsonSerializer.Deserialize<Plan>(File.ReadAllText(path), Json) ?? throw new InvalidDataException(path));

    public static Plan? Saved() => File.Exists(PlanFile) ? ReadPlan(PlanFile) : null;

    /// <summary>
    /// Fills what a JSON plan may leave out and refuses what the engine, the gateway or netsh could not take.
    /// IPv4 addresses must be written in their plain dotted form, because they go into a command line as written.
    /// </summary>
    static Plan Valid(Plan plan)
    {
        plan = plan with { Address = plan.Address ?? "", Clients = plan.Clients ?? [] };
        if (string.IsNullOrWhiteSpace(plan.Data)) throw new InvalidDataException(Lang.T("Укажи папку моделей."));
        if (!BasaltKit.Models.Any(model => model.File == plan.ModelFile))
            throw new InvalidDataException(Lang.F("Нет такой модели Basalt: {0}", plan.ModelFile));
        if (plan.Port is < 1 or > 65535 || plan.NetworkPort is < 1 or > 65535)
            throw new InvalidDataException(Lang.T("Укажи порты от 1 до 65535."));
        if (plan.Address.Length > 0 && (!IsIPv4(plan.Address) || plan.Clients.Length == 0 || !plan.Clients.All(IsIPv4)))
            throw new InvalidDataException(Lang.T("Выбери IPv4 этого ПК и укажи IPv4 хотя бы одного клиента LAN или VPN."));
        return plan;
    }
    static bool IsIPv4(string text) =>
        IPAddress.TryParse(text, out var address) && address.AddressFamily == AddressFamily.InterNetwork && address.ToString() == text;

    public static async Task<Check> InspectAsync(Plan plan, CancellationToken cancel)
    {
        plan = Valid(plan);
        var model = BasaltKit.Models.First(model => model.File == plan.ModelFile);
        var gpu = (await BasaltKit.GpuAsync(cancel)).Split('|', 2)[1];
        var weights = await BasaltKit.MetadataAsync(model, cancel);
        var path = Path.Combine(plan.Data, "Basalt", model.File);
        var drive = LocalAiStorage.DataDrive(path);
        return new Check(plan, model, weights, drive.AvailableFreeSpace, gpu, File.Exists(path) ? new FileInfo(path).Length : 0);
    }

    /// <summary>
    /// Engine (only when not yet deployed), weights, key (kept once made), plan, then the firewall rule and the
    /// task at logon as the plan and the previous plan ask, then the worker and one answer from its engine.
    /// </summary>
    public static async Task ApplyAsync(Plan plan, Settings settings, Progress progress, Action<bool> stoppable, CancellationToken cancel)
    {
        if (Running || BasaltKit.Running) throw new InvalidOperationException(Lang.T("Сначала останови Basalt."));
        var check = await InspectAsync(plan, cancel);
        plan = check.Plan;
        if (!BasaltKit.Ready) await BasaltKit.InstallAsync(settings, progress, stoppable, cancel);
        await BasaltKit.DownloadModelAsync(check.Model, check.Weights, plan.Data, progress, cancel);
        if (!File.Exists(KeyFile)) SafeFile.WriteAllText(KeyFile, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
        var old = Saved();
        SafeFile.WriteAllText(PlanFile, JsonSerializer.Serialize(plan));
        progress("install", 0, 0);
        // The rule admits only the listed clients to the gateway's address and port. netsh and schtasks need
        // administrator rights; a rule or task is removed only when the previous plan had made it.
        var cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        var delete = $"netsh advfirewall firewall delete rule name=\"{Rule}\"";
        if (plan.Address.Length > 0)
            await ElevatedAsync(cmd, $"/d /c {delete} >nul & netsh advfirewall firewall add rule name=\"{Rule}\" dir=in action=allow protocol=TCP localip={plan.Address} localport={plan.NetworkPort} remoteip={string.Join(',', plan.Clients)} profile=any");
        else if (old?.Address.Length > 0)
            await ElevatedAsync(cmd, "/d /c " + delete);
        var schtasks = Path.Combine(Environment.SystemDirectory, "schtasks.exe");
        if (plan.AutoStart)
            await ElevatedAsync(schtasks, $"/Create /F /TN \"{LogonTask}\" /SC ONLOGON /RL LIMITED /TR \"\\\"{Environment.ProcessPath}\\\" --basalt-worker --at-logon\"");
        else if (old?.AutoStart == true)
            await ElevatedAsync(schtasks, $"/Delete /F /TN \"{LogonTask}\"");
        await StartAsync(cancel);
        await GenerateAsync(plan, cancel);
    }

    static async Task ElevatedAsync(string file, string arguments)
    {
        var code = await Exec.RunElevatedAsync(file, arguments);
        if (code == -1223) throw new InvalidOperationException(Lang.T("Права администратора не даны."));
        if (code != 0) throw new InvalidOperationException(Lang.F("{0} вернул код {1}.", Path.GetFileName(file), code));
    }

    /// <summary>One short answer from the engine on loopback proves the model generates.</summary>
    static async Task GenerateAsync(Plan plan, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new UriBuilder("http", "127.0.0.1", plan.Port, "/v1/chat/completions").Uri)
        {
            Content = JsonContent.Create(new { model = Alias, max_tokens = 16, messages = new[] { new { role = "user", content = "Ответь одним словом: готов?" } } })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ReadKey());
        using var response = await Net.Client.SendAsync(request, cancel);
        string? answer = null;
        if (response.IsSuccessStatusCode)
        {
            using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
            answer = reply.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
        }
        if (string.IsNullOrWhiteSpace(answer))
            throw new InvalidOperationException(Lang.F("Basalt не ответил на пробный запрос · код {0}", (int)response.StatusCode));
        Log.Ok(answer);
    }

    /// <summary>
    /// Starts the worker as a separate process that outlives this one and waits for its ready or failed phase.
    /// Under "dotnet SeldeVia.dll" the program path is the host, so the assembly goes first.
    /// </summary>
    public static async Task StartAsync(CancellationToken cancel)
    {
        var plan = Saved() ?? throw new InvalidOperationException(Lang.T("Сначала примени план сервера Basalt."));
        if (Running || BasaltKit.Running) throw new InvalidOperationException(Lang.T("Сначала останови Basalt."));
        File.Delete(StopFile);
        Write(new State("starting", null));
        var app = Environment.ProcessPath ?? throw new InvalidOperationException(Lang.T("Basalt не удалось запустить."));
        var start = new ProcessStartInfo(app) { UseShellExecute = false, CreateNoWindow = true };
        if (Path.GetFileNameWithoutExtension(app) == "dotnet") start.ArgumentList.Add(typeof(BasaltServerKit).Assembly.Location);
        start.ArgumentList.Add("--basalt-worker");
        using var worker = Process.Start(start) ?? throw new InvalidOperationException(Lang.T("Basalt не удалось запустить."));
        try
        {
            while (true)
            {
                await Task.Delay(1_000, cancel);
                var state = Status();
                if (state.Phase == "ready") { Log.Ok(plan.Api.AbsoluteUri); return; }
                if (state.Phase == "failed") throw new InvalidOperationException(state.Error);
                if (worker.HasExited) throw new InvalidOperationException(Lang.F("Basalt не запустился · код {0}", worker.ExitCode));
            }
        }
        // A start given up here, a stop among them, asks a worker still starting to stop. A worker that failed or
        // exited has ended by itself: a stop file left for it would stop the next worker at once.
        catch (OperationCanceledException) when (!worker.HasExited) { SafeFile.WriteAllText(StopFile, ""); throw; }
    }

    /// <summary>
    /// Asks the worker to stop and waits ten seconds; a worker still there then is ended with its engine.
    /// </summary>
    public static async Task StopAsync(CancellationToken cancel)
    {
        if (!Running) { Log.Info(Lang.T("Сервер остановлен")); return; }
        SafeFile.WriteAllText(StopFile, "");
        for (var wait = 0; wait < 20 && Running; wait++) await Task.Delay(500, cancel);
        if (Running)
        {
            using var process = Process.GetProcessById(Status().Pid);
            process.Kill(true);
            Write(new State("stopped", null));
        }
        Log.Ok(Lang.T("Сервер остановлен"));
    }

    /// <summary>
    /// The worker: the engine with the key on 127.0.0.1, the gateway on the plan's address when it has one, then
    /// it serves until the stop file appears (exit 0) or the engine ends (failed, exit 1). At logon it leaves at
    /// once if the plan no longer starts there, and waits up to two minutes for the address to come up.
    /// </summary>
    public static async Task<int> RunWorkerAsync(bool atLogon)
    {
        if (Running) return 1;
        var stop = new CancellationTokenSource();
        WebApplication? gateway = null;
        try
        {
            var plan = Saved() ?? throw new InvalidOperationException(Lang.T("Сначала примени план сервера Basalt."));
            if (atLogon && !plan.AutoStart) return 0;
            Write(new State("starting", null, Environment.ProcessId));
            _ = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                    if (File.Exists(StopFile)) stop.Cancel();
                    else await Task.Delay(500);
            });
            var key = ReadKey();
            for (var wait = 0; atLogon && plan.Address.Length > 0 && wait < 120 && !Addresses().Contains(plan.Address); wait++)
                await Task.Delay(1_000, stop.Token);
            await BasaltKit.StartAsync(BasaltKit.Models.First(model => model.File == plan.ModelFile), plan.Data, plan.Port, KeyFile, key, stop.Token);
            if (plan.Address.Length > 0)
            {
                gateway = BasaltApiGateway.Create(IPAddress.Parse(plan.Address), plan.NetworkPort, plan.Port,
                    plan.Clients.Select(IPAddress.Parse).ToHashSet(), key);
                await gateway.StartAsync(stop.Token);
            }
            Write(new State("ready", null, Environment.ProcessId));
            Log.Ok(plan.Api.AbsoluteUri);
            while (BasaltKit.Running) await Task.Delay(1_000, stop.Token);
            throw new InvalidOperationException(Lang.T("Basalt завершил работу."));
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            Write(new State("stopped", null));
            return 0;
        }
        catch (Exception error)
        {
            Log.Error(error.Message);
            Write(new State("failed", error.Message));
            return 1;
        }
        finally
        {
            stop.Cancel();
            if (gateway is not null) { await gateway.StopAsync(); await gateway.DisposeAsync(); }
            BasaltKit.Stop();
            File.Delete(StopFile);
        }
    }

    /// <summary>What a client machine needs: the addresses for OpenAI and Anthropic clients, the model and the key.</summary>
    public static string ClientMarkdown(Plan plan)
    {
        var root = plan.Api.GetLeftPart(UriPartial.Authority);
        var key = ReadKey();
        var lines = new List<string>
        {
            "# " + Lang.F("Сервер Basalt · {0}", BasaltKit.Models.FirstOrDefault(model => model.File == plan.ModelFile)?.Name ?? plan.ModelFile),
            "",
            Lang.T("Ключ даёт доступ к серверу: храни этот файл как пароль."),
            "",
            "| | |",
            "|---|---|",
            $"| OpenAI API | `{root}/v1` |",
            $"| Anthropic API | `{root}` |",
            $"| {Lang.T("Модель")} | `{Alias}` |",
            $"| {Lang.T("Ключ")} | `{key}` |",
        };
        if (plan.Address.Length > 0) lines.Add($"| {Lang.T("Клиенты")} | {string.Join(", ", plan.Clients)} |");
        lines.AddRange(["", Lang.T("Ключ передаётся в заголовке `Authorization: Bearer <ключ>` или `x-api-key: <ключ>`."), "",
            "```", $"curl {root}/v1/models -H \"Authorization: Bearer {key}\"", "```", ""]);
        return string.Join("\n", lines);
    }

    /// <summary>IPv4 addresses of this PC's working adapters, loopback left out.</summary>
    public static string[] Addresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
        .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
        .Select(unicast => unicast.Address)
        .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
        .Select(address => address.ToString()).Distinct().Order().ToArray();

    public static string ReadKey() => File.Exists(KeyFile)
        ? File.ReadAllText(KeyFile).Trim()
        : throw new InvalidOperationException(Lang.T("Сначала примени план сервера Basalt."));
}
