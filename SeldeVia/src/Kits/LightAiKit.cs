/*
 * Installs lightweight local-model runtimes and holds their reference addresses and a product
 * descriptor. One path installs a package through WinGet. The other builds a Python 3.12 virtual
 * environment in a portable folder, installs OpenVINO GenAI with pip and confirms it by importing
 * it. Each failing step throws InvalidOperationException, carrying the exit code where there is
 * one.
 */
using SeldeVia.Core;

namespace SeldeVia.Kits;

/// <summary>Компактные способы выполнить локальную модель без тяжёлого GPU-пакета.</summary>
public static class LightAiKit {
    public const string OpenVinoDocs = "https://docs.openvino.ai/2026/get-started/install-openvino/install-openvino-genai.html";
    public const string OpenVinoModel = "https://huggingface.co/OpenVINO/Qwen3-0.6B-int4-ov";
    public const string LlamaModel = "https://huggingface.co/Qwen/Qwen3-1.7B-GGUF";
    public static readonly IdeKit.Product Lemonade = new("lemonade", "Lemonade", "https://lemonade-server.ai/docs/server/", "lemonade-sdk/lemonade", "lemonade.msi");

    static string OpenVinoFolder => Core.Paths.PortableDefault("OpenVINO GenAI");

    /// <summary>
    /// Cancellation is checked once, then stoppable(false) is called. The WinGet run gets no token,
    /// so it cannot be cancelled once started.
    /// </summary>
    public static async Task InstallLlamaAsync(Action<bool> stoppable, CancellationToken cancel) {
        var winget = TerminalKit.Winget();
        if (winget is null) throw new InvalidOperationException(Core.Lang.T("WinGet не найден: поставьте «Установщик приложений» из Магазина Windows"));
        cancel.ThrowIfCancellationRequested();
        stoppable(false);
        var arguments = new[] { "install", "--id", "ggml.llamacpp", "--exact", "--source", "winget",
            "--accept-source-agreements", "--accept-package-agreements", "--disable-interactivity" };
        var result = await Exec.RunAsync(winget, arguments, Log.Raw, default);
        if (!result.Ok) throw new InvalidOperationException(Core.Lang.F("WinGet вернул код {0}.", result.Code));
    }

    public static async Task InstallOpenVinoAsync(Core.Settings settings, CancellationToken cancel) {
        var python = PythonKit.ExecutableFor(settings, "3.12");
        if (python is null) throw new InvalidOperationException(Core.Lang.T("Для OpenVINO GenAI нужен Python 3.12 из раздела «Среда»."));
        // -E makes the interpreter ignore PYTHON* environment variables. pip below also runs with
        // --isolated and a fixed public index, so user configuration cannot redirect the install.
        var venv = await Exec.RunAsync(python, new[] { "-E", "-m", "venv", OpenVinoFolder }, Log.Raw, cancel);
        if (!venv.Ok) throw new InvalidOperationException(Core.Lang.F("Подготовка Python завершилась с кодом {0}.", venv.Code));
        var pip = await Exec.RunAsync(Path.Combine(OpenVinoFolder, "Scripts", "python.exe"),
            new[] { "-E", "-m", "pip", "--isolated", "install", "--no-input", "--disable-pip-version-check", "--index-url", "https://pypi.org/simple", "openvino-genai" },
            Log.Raw, cancel);
        if (!pip.Ok) throw new InvalidOperationException(Core.Lang.F("Установка OpenVINO GenAI завершилась с кодом {0}.", pip.Code));
        // -I runs isolated and -B writes no bytecode. The installed package version is printed
        // into the log.
        var verify = await Exec.RunAsync(Path.Combine(OpenVinoFolder, "Scripts", "python.exe"),
            new[] { "-I", "-B", "-c", "import openvino_genai; from importlib.metadata import version; print(version('openvino-genai'))" }, Log.Raw, cancel);
        if (!verify.Ok) throw new InvalidOperationException(Core.Lang.T("OpenVINO GenAI не загрузился в тесте импорта Python."));
        Log.Ok(OpenVinoFolder);
    }
}
