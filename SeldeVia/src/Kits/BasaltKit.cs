/*
 * Installs and runs a portable local inference engine on one NVIDIA GPU, and downloads model
 * weight files for it. InstallAsync downloads and deploys the engine archive and adds CUDA runtime
 * DLLs from NVIDIA's redistributable manifest when they are missing. It then builds a Python
 * virtual environment from requirements.txt and runs the binary once as a check; Ready tests for
 * the same three pieces. MetadataAsync pins a model file to a repository commit with its SHA-256
 * and size, which DownloadModelAsync uses to skip or verify the download. StartAsync launches the
 * engine with the CUDA folder first on PATH and polls its models endpoint; the single child
 * process is held in _process, which Stop kills and clears.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldeVia.Core;

namespace SeldeVia.Kits
{
    /// <summary>Портативная локальная нейросеть Basalt: CUDA-движок без встроенных
    /// весов и SHA256-манифест модели на Hugging Face.</summary>
    public static class BasaltKit
    {
        /// <summary>
        /// Descriptor handed to IdeKit for the release lookup, the portable install folder and the
        /// archive download; Exe is relative to that folder.
        /// </summary>
        private static readonly IdeKit.Product Product = new(
            "basalt", "Basalt", "https://github.com/lantalin/basalt/releases/latest",
            "lantalin/basalt", "", "basalt-v{version}-windows-x64.zip", "bin/basalt.exe");
        /// <summary>
        /// Base URL for both the JSON manifest and the archive paths it lists, which are relative
        /// to it.
        /// </summary>
        const string NvidiaRedist = "https://developer.download.nvidia.com/compute/cuda/redist/";

        /// <summary>
        /// Context becomes --max-context at start, and ExpertTiers adds --resident-experts.
        /// </summary>
        public sealed record Model(string Name, string Repo, string File,
            int Context, bool ExpertTiers = false)
        {
            /// <summary>
            /// Browser page on the main branch, unlike the download URL from MetadataAsync, which
            /// is pinned to a commit.
            /// </summary>
            public string Site => "https://huggingface.co/" + Repo + "/blob/main/" + File;
            public override string ToString() => Name;
        }
        /// <summary>
        /// Several entries share one repository; File tells them apart and is also the local file
        /// name under data/Basalt.
        /// </summary>
        public static readonly Model[] Models =
        [
            new("Inkling 2 Mini NVFP4-MX8", "talveria/Inkling-2-Mini-Basalt",
                "Inkling-2-Mini-NVFP4-MX8.basalt", 16_384),
            new("Qwen Flash-Next UD-IQ1_S", "talveria/Qwen3.8-Flash-Next-Basalt",
                "Qwen3.8-FN-UD-IQ1_S.basalt", 8_192, true),
            new("Qwen Flash-Next UD-IQ3_XXS", "talveria/Qwen3.8-Flash-Next-Basalt",
                "Qwen3.8-FN-UD-IQ3_XXS.basalt", 32_768, true),
            new("Qwen3.8-27B QUASAR NVFP4", "talveria/Qwen3.8-27B-Basalt",
                "Qwen3.8-27B-QUASAR-NVFP4.basalt", 8_192)
        ];
        public const string Docs = "https://github.com/lantalin/basalt/blob/main/docs/running.md";
        public const int Port = 8081;
        /// <summary>
        /// Default address for Port; StartAsync builds its own address from whatever port it is
        /// given.
        /// </summary>
        public static readonly Uri Api = new($"http://127.0.0.1:{Port}/v1");
        const string CudaFolder = "cuda-13.0.2";
        /// <summary>
        /// One engine process at a time, shared by StartAsync, Running and Stop.
        /// </summary>
        static Process? _process;
        static string Folder => IdeKit.PortableFolder(Product);
        static string Engine => Path.Combine(Folder, Product.Exe);
        static string Cuda => Path.Combine(Folder, CudaFolder);
        /// <summary>
        /// Interpreter of the virtual environment InstallAsync creates, in the Windows Scripts
        /// layout.
        /// </summary>
        static string Venv => Path.Combine(Folder, ".venv", "Scripts", "python.exe");
        /// <summary>
        /// False both when nothing was started and when the started process has exited.
        /// </summary>
        public static bool Running => _process is { HasExited: false };
        /// <summary>
        /// CUDA counts as installed only when all three DLLs are present in the Cuda folder.
        /// </summary>
        static bool CudaReady => new[] { "cudart64_13.dll", "cublas64_13.dll", "cublasLt64_13.dll" }
            .All(name => File.Exists(Path.Combine(Cuda, name)));
        public static bool Ready => File.Exists(Engine) && File.Exists(Venv) && CudaReady;

        public static Task<string> DownloadAsync(Progress progress, CancellationToken cancel) =>
            IdeKit.DownloadAsync(Product, true, progress, cancel);

        /// <summary>
        /// Steps run in order: Python 3.12 and stopped servers are checked, then the archive is
        /// downloaded, the installed version is checked with Kit.RefuseOlder, files are deployed,
        /// CUDA is added if missing, then venv, pip and the probe run. Any failing step throws and
        /// leaves the later steps undone.
        /// </summary>
        public static async Task InstallAsync(Settings settings, Progress progress,
            Action<bool> stoppable, CancellationToken cancel)
        {
            if (PythonKit.ExecutableFor(settings, "3.12") is not { } python)
                throw new InvalidOperationException(Lang.T("Для сервера Basalt нужен Python 3.12 из раздела «Среда»."));
            // Both this kit's process and the scenario server are checked, because Deploy replaces
            // files in the folder they run from.
            if (Running || BasaltServerKit.Running)
                throw new InvalidOperationException(Lang.T("Сначала останови Basalt."));
            var archive = await DownloadAsync(progress, cancel);
            // Read before Deploy, so it is the version already on disk, if any.
            var installed = Kit.FileVersion(Engine);
            Kit.RefuseOlder("Basalt", installed, IdeKit.LatestVersion(Product, true));
            Kit.Deploy(archive, Folder, Product.Exe, true, null, [CudaFolder, ".venv"], progress, cancel);
            if (!CudaReady) await InstallCudaAsync(progress, cancel);
            // Zero counts mark the install stage, since venv and pip report no byte totals.
            progress.Invoke("install", 0, 0);
            // -E makes Python ignore PYTHON* environment variables while the venv is created.
            await RunPythonAsync(python, ["-E", "-m", "venv", Path.Combine(Folder, ".venv")], cancel);
            var requirements = Path.Combine(Folder, "requirements.txt");
            // --isolated and the fixed index keep user pip configuration and other indexes out;
            // requirements.txt comes from the deployed archive.
            await RunPythonAsync(Venv,
                ["-E", "-m", "pip", "--isolated", "install", "--no-input", "--disable-pip-version-check",
                 "--index-url", "https://pypi.org/simple", "-r", requirements], cancel);
            await ProbeBinaryAsync(cancel);
            Log.Ok(Folder);
        }
        /// <summary>
        /// Output goes to Log.Raw; a failed exit becomes an exception with its code, which aborts
        /// InstallAsync.
        /// </summary>
        static async Task RunPythonAsync(string python, string[] arguments, CancellationToken cancel)
        {
            var result = await Exec.RunAsync(python, arguments, Log.Raw, cancel, workingDirectory: Folder);
            if (!result.Ok) throw new InvalidOperationException(Lang.F("Подготовка Python для Basalt завершилась с кодом {0}.", result.Code));
        }
        /// <summary>
        /// Fetches the cudart and cuBLAS Windows archives listed in the NVIDIA manifest, then
        /// extracts their DLLs into a stage folder that Kit.Deploy installs as Cuda.
        /// </summary>
        static async Task InstallCudaAsync(Progress progress, CancellationToken cancel)
        {
            var manifestText = await Net.GetTextAsync(NvidiaRedist + "redistrib_13.0.2.json", 20, cancel);
            using var manifest = JsonDocument.Parse(manifestText);
            var archives = new List<string>();
            foreach (var component in new[] { "cuda_cudart", "libcublas" })
            {
                var package = manifest.RootElement.GetProperty(component).GetProperty("windows-x86_64");
                var path = package.GetProperty("relative_path").GetString() ?? "";
                var sha = package.GetProperty("sha256").GetString() ?? "";
                // The path must have the form
                // component/windows-x86_64/component-windows-x86_64-<version>-archive.zip and the
                // hash must be 64 hex digits; anything else rejects the manifest before any
                // download.
                if (!Regex.IsMatch(path, "^" + component + "/windows-x86_64/" + component + @"-windows-x86_64-[0-9.]+-archive\.zip$")
                    || !Regex.IsMatch(sha, "^[0-9a-fA-F]{64}$"))
                    throw new InvalidDataException("NVIDIA CUDA manifest");
                var file = Path.GetFileName(path);
                // Passes the manifest hash and a file-name pattern that captures the version.
                archives.Add(await Kit.FetchAsync(NvidiaRedist + path, file, "^" + component + @"-windows-x86_64-([0-9.]+)-archive\.zip$", sha, progress, cancel));
            }
            Kit.Deploy("CUDA 13.0.2", stage =>
            {
                foreach (var archive in archives)
                {
                    using var zip = ZipFile.OpenRead(archive);
                    foreach (var entry in zip.Entries)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Keeps entries of the form top/bin/x.dll (three parts) or
                        // top/bin/x64/x.dll (four parts) whose name is a plain .dll file name,
                        // extracted flat into stage. A DLL name present in both archives would
                        // make ExtractToFile throw, since it does not overwrite.
                        var parts = entry.FullName.Split('/');
                        if ((parts.Length == 3 && parts[1] == "bin" ||
                             parts.Length == 4 && parts[1] == "bin" && parts[2] == "x64")
                            && Regex.IsMatch(entry.Name, @"^[A-Za-z0-9_.-]+\.dll$"))
                            entry.ExtractToFile(Path.Combine(stage, entry.Name));
                    }
                    // Only a license directly under the archive's top folder is used; it is saved
                    // as <archive name>-LICENSE.txt so both archives' licenses can coexist.
                    var license = zip.Entries.FirstOrDefault(entry => entry.FullName.Count(character => character == '/') == 1
                        && entry.Name is "LICENSE" or "LICENSE.txt");
                    if (license is not null)
                        license.ExtractToFile(Path.Combine(stage, Path.GetFileNameWithoutExtension(archive) + "-LICENSE.txt"));
                }
                // Without this check, missing cuBLAS DLLs would only surface when the engine
                // starts.
                if (!File.Exists(Path.Combine(stage, "cublas64_13.dll")) || !File.Exists(Path.Combine(stage, "cublasLt64_13.dll")))
                    throw new InvalidDataException("NVIDIA cuBLAS libraries");
            }, Cuda, "cudart64_13.dll", []);
        }
        /// <summary>
        /// The CUDA folder comes first, so its DLLs are found before any on the system PATH.
        /// </summary>
        static string CudaPath => Cuda + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// Runs "serve --help" with a 20 s limit to check that the executable and its DLLs load; a
        /// failed exit throws.
        /// </summary>
        public static async Task ProbeBinaryAsync(CancellationToken cancel)
        {
            var result = await Exec.RunAsync(Engine, ["serve", "--help"], null, cancel,
                environment: new Dictionary<string, string> { ["PATH"] = CudaPath }, workingDirectory: Folder, timeoutMs: 20_000);
            if (!result.Ok) throw new InvalidOperationException(Lang.F("Basalt не запустился · код {0}", result.Code));
        }
        /// <summary>
        /// Returns "index|name · capability · driver" for the first GPU with compute capability
        /// 12.0 and driver major 580 or higher. For example, the row "0, X, 12.0, 580.88" gives
        /// "0|X · 12.0 · 580.88". If nvidia-smi fails or no row matches, it throws.
        /// </summary>
        public static async Task<string> GpuAsync(CancellationToken cancel)
        {
            // Tries a PATH lookup first, then the copy in the system directory.
            var smi = Exec.Which("nvidia-smi.exe") ?? Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");
            var result = await Exec.RunAsync(smi, ["--query-gpu=index,name,compute_cap,driver_version", "--format=csv,noheader"], null, cancel, timeoutMs: 10_000);
            if (result.Ok)
                foreach (var row in result.Out.Split('\n'))
                {
                    // Rows without exactly four fields, such as a trailing empty line, are
                    // skipped.
                    var fields = row.Split(',', StringSplitOptions.TrimEntries);
                    if (fields.Length == 4 && int.TryParse(fields[0], out _)
                        && fields[2] == "12.0" && Version.TryParse(fields[3], out var driver) && driver.Major >= 580)
                        return fields[0] + "|" + fields[1] + " · " + fields[2] + " · " + fields[3];
                }
            throw new InvalidOperationException(Lang.T("Basalt требует NVIDIA Blackwell (compute capability 12.0) и драйвер ветки 580 или новее."));
        }
        static string WeightPath(Model model, string data) => Path.Combine(data, "Basalt", model.File);
        /// <summary>
        /// blobs=true adds LFS hashes and sizes to the listing. Single throws if the file is absent
        /// or listed twice. The download URL uses the commit sha, so it keeps matching the hash
        /// even if main moves.
        /// </summary>
        public static async Task<Weights> MetadataAsync(Model model, CancellationToken cancel)
        {
            using var document = JsonDocument.Parse(await Net.GetTextAsync("https://huggingface.co/api/models/" + model.Repo + "?blobs=true", 25, cancel));
            var root = document.RootElement;
            var revision = root.GetProperty("sha").GetString() ?? "";
            var file = root.GetProperty("siblings").EnumerateArray().Single(entry => entry.GetProperty("rfilename").GetString() == model.File);
            var sha = file.GetProperty("lfs").GetProperty("sha256").GetString() ?? "";
            var size = file.GetProperty("size").GetInt64();
            // Requires a 40-character and a 64-character lowercase hex string and a positive size.
            if (size <= 0 || !Regex.IsMatch(revision, "^[a-f0-9]{40}$") || !Regex.IsMatch(sha, "^[a-f0-9]{64}$"))
                throw new InvalidDataException("Basalt model inventory");
            return new Weights($"https://huggingface.co/{model.Repo}/resolve/{revision}/{Uri.EscapeDataString(model.File)}?download=true", sha, size);
        }
        /// <summary>
        /// A file with matching size and hash is kept; size is compared first, so the slower hash
        /// runs only on same-size files. Free space is checked only when a download is needed.
        /// </summary>
        public static async Task DownloadModelAsync(Model model, Weights weights, string data,
            Progress progress, CancellationToken cancel)
        {
            var path = WeightPath(model, data);
            var disk = LocalAiStorage.DataDrive(path);
            var ready = File.Exists(path) && new FileInfo(path).Length == weights.Size;
            if (ready) ready = string.Equals(await Net.Sha256Async(path, cancel), weights.Sha256, StringComparison.OrdinalIgnoreCase);
            if (ready) { Log.Ok(path); return; }
            // Uses decimal gigabytes: 20,000,000,000 bytes shows as 20.0.
            if (disk.AvailableFreeSpace < weights.Size)
                throw new IOException(Lang.F("На разделе {0} нужно {1:N1} ГБ. Свободно {2:N1} ГБ.",
                    disk.Name, weights.Size / 1_000_000_000.0, disk.AvailableFreeSpace / 1_000_000_000.0));
            await Net.DownloadAsync(weights.Url, path, (done, total) => progress("download", done, total),
                cancel, weights.Sha256);
            Log.Ok(path);
        }
        /// <summary>Запускает выбранную модель на одном GPU с KV-кэшем int8
        /// на фиксированном порту.</summary>
        public static Task StartAsync(Model model, string data, CancellationToken cancel)
        {
            if (BasaltServerKit.Running)
                throw new InvalidOperationException(Lang.T("Сначала останови сервер Basalt в сценариях."));
            return StartAsync(model, data, Port, null, null, cancel);
        }
        /// <summary>
        /// Checks run in order: not already running, deployed, weights present, port free, GPU
        /// suitable. Only after all of them pass is a process started.
        /// </summary>
        internal static async Task StartAsync(Model model, string data, int port,
            string? keyFile, string? key, CancellationToken cancel)
        {
            if (Running) throw new InvalidOperationException(Lang.T("Сначала останови Basalt."));
            var path = WeightPath(model, data);
            LocalAiStorage.DataDrive(path);
            if (!Ready) throw new InvalidOperationException(Lang.T("Сначала разверни Basalt и его зависимости."));
            if (!File.Exists(path)) throw new FileNotFoundException(Lang.T("Сначала скачай выбранную модель Basalt."), path);
            // The port counts as taken when a listener is on loopback or a wildcard address; a
            // listener bound to another specific address does not block it.
            if (System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Any(listener => listener.Port == port
                    && (IPAddress.IsLoopback(listener.Address) || listener.Address.Equals(IPAddress.Any) || listener.Address.Equals(IPAddress.IPv6Any))))
                throw new InvalidOperationException(Lang.F("Порт {0} уже занят.", port));
            // Only the GPU index before '|' is passed as --gpu.
            var gpu = (await GpuAsync(cancel)).Split('|')[0];
            var startInfo = new ProcessStartInfo(Engine) { WorkingDirectory = Folder, UseShellExecute = false, CreateNoWindow = true };
            startInfo.Environment["PATH"] = CudaPath;
            startInfo.Environment["PYTHONUTF8"] = "1";
            foreach (var argument in new[] { "serve", "--model", path, "--host", "127.0.0.1",
                "--port", port.ToString(CultureInfo.InvariantCulture), "--gpu", gpu, "--max-context", model.Context.ToString(CultureInfo.InvariantCulture), "--kv", "int8" })
                startInfo.ArgumentList.Add(argument);
            if (model.ExpertTiers) startInfo.ArgumentList.Add("--resident-experts");
            // With a key file, the process gets the alias and the key, and its HOME and
            // USERPROFILE point to data/Basalt/Runtime.
            if (keyFile is not null)
            {
                foreach (var argument in new[] { "--alias", "briterel-basalt", "--api-key-file", keyFile })
                    startInfo.ArgumentList.Add(argument);
                var runtime = Path.Combine(data, "Basalt", "Runtime");
                LocalAiStorage.DataDrive(runtime);
                Directory.CreateDirectory(runtime);
                startInfo.Environment["HOME"] = runtime;
                startInfo.Environment["USERPROFILE"] = runtime;
            }
            var api = new UriBuilder("http", "127.0.0.1", port, "/v1").Uri;
            // Releases the object of an earlier process before it is replaced.
            _process?.Dispose();
            _process = Process.Start(startInfo) ?? throw new InvalidOperationException(Lang.T("Basalt не удалось запустить."));
            try
            {
                var timeout = Stopwatch.StartNew();
                // Polls every 1.5 s for up to five minutes, failing early if the process exits.
                while (timeout.Elapsed < TimeSpan.FromMinutes(5))
                {
                    cancel.ThrowIfCancellationRequested();
                    if (_process.HasExited) throw new InvalidOperationException(Lang.F("Basalt не запустился · код {0}", _process.ExitCode));
                    try
                    {
                        var models = await LocalAiKit.ModelsAsync(api, cancel, key);
                        // Without a key, any listed model means the server is up. With a key, it
                        // waits for the "briterel-basalt" alias passed at start, so another server
                        // answering on the port is not mistaken for this one.
                        if (key == null ? models.Length > 0 : models.Contains("briterel-basalt")) { Log.Ok(api.AbsoluteUri); return; }
                    }
                    catch (HttpRequestException) { }
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { }
                    await Task.Delay(1_500, cancel);
                }
                throw new TimeoutException(Lang.T("Basalt не открыл API в течение пяти минут."));
            }
            catch { Stop(); throw; }
        }
        /// <summary>
        /// Returns at once when nothing was started. Kill(true) ends the whole process tree, and
        /// the object is disposed after at most a 3 s wait.
        /// </summary>
        public static void Stop()
        {
            if (_process is null) return;
            if (!_process.HasExited) { _process.Kill(true); _process.WaitForExit(3_000); }
            _process.Dispose();
            _process = null;
        }
        /// <summary>
        /// Produced by MetadataAsync and consumed by DownloadModelAsync: a commit-pinned URL, a
        /// lowercase hex SHA-256 and the size in bytes.
        /// </summary>
        public sealed record Weights(string Url, string Sha256, long Size);
    }
}
