/*
 * Builds one of four Avalonia pages for installing, sizing and running local AI engines and for
 * wiring a client to their API, chosen by the page key given to the constructor. Every command
 * button is made through Btn, so Refresh can disable them all while the session is busy. Every
 * long action goes through Run, which hands the work to Session.RunAsync along with progress, a
 * stop callback and a cancellation token. The state the commands share is the model folder saved
 * in session settings under "strata.models": Refresh shows its free space, and the launch and
 * download flows refuse to start until it exists. Refresh runs again on busy changes, on language
 * changes and when the view is attached.
 */
using System.Text;
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Views;

public sealed partial class LocalAiView : ScrollViewer
{
	/// <summary>
	/// Reporting ScrollViewer as the style key lets this subclass use the ScrollViewer control
	/// theme instead of looking for a theme of its own type.
	/// </summary>
	protected override Type StyleKeyOverride => typeof(ScrollViewer);
	/// <summary>
	/// Filled only by Btn, so Refresh can toggle every command at once; Link buttons are not added
	/// and stay enabled while busy.
	/// </summary>
	private readonly List<Button> _commands = [];
	private readonly ComboBox _model = new()
	{
		ItemsSource = LocalAiKit.Models,
		SelectedIndex = 0,
		MinWidth = 240
	};
	private readonly ComboBox _basaltModel = new()
	{
		ItemsSource = BasaltKit.Models,
		SelectedIndex = 0,
		MinWidth = 240
	};
	/// <summary>
	/// The default matches the address set by the Strata preset button on the Connection page and
	/// the address ModelAsync builds for port 8080.
	/// </summary>
	private readonly TextBox _endpoint = new()
	{
		Text = "http://127.0.0.1:8080/v1",
		MinWidth = 240
	};
	private readonly TextBox _modelId = new()
	{
		PlaceholderText = "ID модели",
		MinWidth = 240
	};
	private readonly CheckBox _envKey = new() { Content = "Использовать STRATA_API_KEY из окружения OpenCode" };
	/// <summary>
	/// MaxLength only limits the digit count; ModelAsync parses the text and rejects anything
	/// outside 1–65535.
	/// </summary>
	private readonly TextBox _port = new()
	{
		Text = "8080",
		Width = 90,
		MaxLength = 5,
		AcceptsReturn = false
	};
	private readonly TextBlock _info = Ui.Note("");
	private readonly TextBlock _terminal = Ui.Note("");
	private readonly TextBlock _agent = Ui.Note("");
	private readonly TextBlock _suggestionText = Ui.Note("");
	private readonly TextBlock _basalt = Ui.Note("");
	/// <summary>
	/// Created only in Models(), so it stays null on the other pages.
	/// </summary>
	private Button? _useSuggestion;
	private LocalAiStorage.Volume? _suggestion;
	/// <summary>
	/// Refresh starts SuggestAsync on the models page only while this is false.
	/// </summary>
	private bool _searchStarted;
	private bool _searching;
	private readonly string _page;
	private readonly StackPanel _apiModels = Ui.VStack(2);
	/// <summary>
	/// Null until the view sits in a Window; commands that need a dialog return silently in that
	/// case.
	/// </summary>
	private Window? Owner => TopLevel.GetTopLevel(this) as Window;
	/// <summary>
	/// Read from settings on every access, so a folder saved by SaveModelFolder is seen at once;
	/// the empty default fails the Directory.Exists checks that callers make.
	/// </summary>
	private string ModelFolder => Session.Settings.Folder("strata.models", "");

	public LocalAiView(string page)
	{
		_page = page;
		// Any key other than the three listed falls back to the engines page.
		Content = page switch
		{
			"models" => Models(),
			"connection" => Connection(),
			"light" => Light(),
			_ => Engines()
		};
		// The margin goes on the content, not on the scroll viewer, so the scroll bar stays flush
		// with the edge.
		if (Content is Control control) control.Margin = new(18, 14);
		HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
		foreach (var box in new[] { _endpoint, _modelId, _port }) box.Classes.Add("field");
		foreach (var note in new[] { _info, _terminal, _agent, _suggestionText, _basalt }) note.TextWrapping = TextWrapping.Wrap;
		Session.BusyChanged += Refresh;
		Lang.Changed += Refresh;
		// Needed because Refresh does nothing while the view is not effectively visible, so a
		// Refresh fired before attach would be lost.
		AttachedToVisualTree += (_, _) => Refresh();
	}

	/// <summary>
	/// The GPU check splits the result at the first '|' and logs only the part after it.
	/// </summary>
	private StackPanel Engines() => Ui.VStack(10,
		Ui.Text("ДВИЖКИ LOCAL AI", "big"),
		Ui.Card("STRATA DESKTOP", Ui.Wrap(Btn("СКАЧАТЬ УСТАНОВЩИК", () => Run("СКАЧАТЬ УСТАНОВЩИК", async (progress, _, ct) => Log.Ok(await IdeKit.DownloadAsync(LocalAiKit.Desktop, false, progress, ct))), "small"),
			Btn("УСТАНОВИТЬ", () => Run("УСТАНОВИТЬ STRATA", (progress, stop, ct) => IdeKit.InstallAsync(LocalAiKit.Desktop, false, progress, stop, ct)), "run"),
			Link("РЕЛИЗЫ", LocalAiKit.Desktop.Site)), icon: ProductMarks.Icon("strata")),
		Ui.Card("STRATA TERMINAL", Ui.VStack(6, _terminal, Ui.Wrap(
			Btn("РАЗВЕРНУТЬ", () => Run("РАЗВЕРНУТЬ STRATA TERMINAL", (progress, _, ct) => LocalAiKit.InstallTerminalAsync(progress, ct)), "run"),
			Link("ДОКУМЕНТАЦИЯ", "https://github.com/example-user/Strata/blob/main/docs/TERMINAL_LAUNCH.md"))), icon: ProductMarks.Icon("strata")),
		Ui.Card("BASALT", Ui.VStack(6, _basalt, Ui.Wrap(
			Btn("ПРОВЕРИТЬ GPU", () => Run("ПРОВЕРИТЬ GPU", async (_, _, ct) => Log.Ok((await BasaltKit.GpuAsync(ct)).Split('|', 2)[1]))),
			Btn("СКАЧАТЬ ZIP", () => Run("СКАЧАТЬ BASALT", async (progress, _, ct) => Log.Ok(await BasaltKit.DownloadAsync(progress, ct))), "small"),
			Btn("РАЗВЕРНУТЬ BASALT", () => Run("РАЗВЕРНУТЬ BASALT", (progress, stop, ct) => BasaltKit.InstallAsync(Session.Settings, progress, stop, ct)), "run"),
			Link("ДОКУМЕНТАЦИЯ", "https://github.com/example-user/basalt/blob/main/docs/running.md"))), icon: ProductMarks.Icon("basalt")));

	private StackPanel Light() => Ui.VStack(10, Ui.Text("ЛЁГКИЕ ДВИЖКИ", "big"),
		Ui.Card("LEMONADE", Ui.VStack(6, Ui.Note("Официальный установщик. Модель и совместимый бэкенд выбираются в Lemonade."),
			Ui.Wrap(Btn("УСТАНОВИТЬ LEMONADE", () => Run("УСТАНОВИТЬ LEMONADE", (progress, stop, ct) => IdeKit.InstallAsync(LightAiKit.Lemonade, false, progress, stop, ct)), "run"),
				Link("ДОКУМЕНТАЦИЯ", LightAiKit.Lemonade.Site))), icon: ProductMarks.Icon("lemonade")),
		Ui.Card("OPENVINO GENAI", Ui.VStack(6, Ui.Note("Локальная среда Python. Стартовая модель для CPU — Qwen3 0.6B INT4."),
			Ui.Wrap(Btn("РАЗВЕРНУТЬ OPENVINO", () => Run("РАЗВЕРНУТЬ OPENVINO", (_, _, ct) => LightAiKit.InstallOpenVinoAsync(Session.Settings, ct)), "run"),
				Link("МОДЕЛЬ", "https://huggingface.co/OpenVINO/Qwen3-0.6B-int4-ov"),
				Link("ДОКУМЕНТАЦИЯ", "https://docs.openvino.ai/2026/get-started/install-openvino/install-openvino-genai.html"))), icon: ProductMarks.Icon("openvino")),
		Ui.Card("LLAMA.CPP", Ui.VStack(6, Ui.Note("WinGet. Для первого запуска на CPU — Qwen3 1.7B GGUF Q4_K_M."),
			Ui.Wrap(Btn("УСТАНОВИТЬ LLAMA.CPP", () => Run("УСТАНОВИТЬ LLAMA.CPP", (_, stop, ct) => LightAiKit.InstallLlamaAsync(stop, ct)), "run"),
				Link("МОДЕЛЬ", "https://huggingface.co/Qwen/Qwen3-1.7B-GGUF"),
				Link("РЕЛИЗЫ", "https://github.com/ggml-org/llama.cpp/releases/latest"))), icon: ProductMarks.Icon("llama")));

	/// <summary>
	/// Builds the folder card and one card per engine, Strata and Basalt, with two chips that
	/// switch which card is shown.
	/// </summary>
	private StackPanel Models()

	{
		_useSuggestion = Btn("ИСПОЛЬЗОВАТЬ ПРЕДЛОЖЕННУЮ", UseSuggestionAsync, "small");
		_useSuggestion.IsVisible = false;
		var appPort = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center }; appPort.Children.Add(Ui.Label("Порт")); appPort.Children.Add(_port);
		var setup = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, ItemSpacing = 16, LineSpacing = 8 }; setup.Children.Add(_model); setup.Children.Add(appPort);
		var strata = Ui.Card("STRATA", Ui.VStack(8, setup,
			Ui.Note("Один слот · loopback. План Strata покажет размер загрузки и предупреждения по ресурсам."),
			Ui.Wrap(Btn("ПРОВЕРИТЬ ПЛАН", () => ModelAsync(false), "small"), Btn("ЗАПУСТИТЬ", () => ModelAsync(true), "run"),
				Btn("ОСТАНОВИТЬ", StopAsync, "small"), Btn("КАРТОЧКА МОДЕЛИ", () =>
				{
					if (_model.SelectedItem is LocalAiKit.Model model) Exec.Open(model.Page);
					return Task.CompletedTask;
				}, "small"))), icon: ProductMarks.Icon("strata"));
		var basalt = Ui.Card("BASALT", Ui.VStack(8, _basaltModel,
			Ui.Note("Один слот · 127.0.0.1:8081 · сервер работает, пока открыт Dev Manager."),
			Ui.Wrap(Btn("СКАЧАТЬ ВЕСА", DownloadBasaltAsync, "small"), Btn("ЗАПУСТИТЬ", StartBasaltAsync, "run"),
				Btn("ОСТАНОВИТЬ", StopBasaltAsync, "small"), Btn("КАРТОЧКА МОДЕЛИ", () =>
				{
					if (_basaltModel.SelectedItem is BasaltKit.Model model) Exec.Open(model.Site);
					return Task.CompletedTask;
				}, "small"))), icon: ProductMarks.Icon("basalt"));
		var strataTab = Ui.Chip("Strata");
		var basaltTab = Ui.Chip("Basalt");
		// Both chips start checked, and the ShowAi(false) call below then sets the real state,
		// showing Strata.
		strataTab.IsChecked = basaltTab.IsChecked = true;
		// ShowAi resets both IsChecked values on every click, so clicking the active chip cannot
		// uncheck it and the pair acts like radio buttons.
		strataTab.Click += (_, _) => ShowAi(false);
		basaltTab.Click += (_, _) => ShowAi(true);
		ShowAi(false);
		return Ui.VStack(10,
			Ui.Text("МОДЕЛИ LOCAL AI", "big"),
			Ui.Card("ПАПКА МОДЕЛЕЙ", Ui.VStack(6, _info, _suggestionText, Ui.Wrap(_useSuggestion!,
				Btn("ВЫБРАТЬ ПАПКУ", PickModelsAsync, "small"),
				Btn("НАЙТИ ДИСК", SuggestAsync, "small"),
				Btn("ОТКРЫТЬ", () =>
				{
					if (Directory.Exists(ModelFolder)) Exec.Open(ModelFolder);
					return Task.CompletedTask;
				}, "small")))),
			Ui.Wrap(strataTab, basaltTab), strata, basalt);

		// Captures both cards and both chips, keeping the visible card and the checked chip in
		// step.
		void ShowAi(bool useBasalt)
		{
			strata.IsVisible = !useBasalt;
			strataTab.IsChecked = !useBasalt;
			basalt.IsVisible = useBasalt;
			basaltTab.IsChecked = useBasalt;
		}
	}
	private StackPanel Connection() => Ui.VStack(10,
		Ui.Text("ПОДКЛЮЧЕНИЕ LOCAL AI", "big"),
		Ui.Card("OPENAI-СОВМЕСТИМЫЙ API", Ui.VStack(6, _endpoint,
			Ui.Wrap(Btn("ПРОВЕРИТЬ API", CheckAsync, "run"), Ui.Btn("Strata", () => _endpoint.Text = "http://127.0.0.1:8080/v1", "small"), Ui.Btn("Basalt", () => _endpoint.Text = BasaltKit.Api.AbsoluteUri, "small")),
			_apiModels)),
		Ui.Card("OPENCODE", Ui.VStack(7, _agent,
			Ui.Wrap(Btn("РАЗВЕРНУТЬ OPENCODE", () => Run("РАЗВЕРНУТЬ OPENCODE", LocalAiKit.InstallOpenCodeAsync)), Link("ДОКУМЕНТАЦИЯ", "https://opencode.ai/docs/providers/#custom")),
			_modelId, _envKey,
			Ui.Note("Сохрани отдельный opencode.json для проекта. Параметры существующего файла можно сверить перед переносом."),
			Ui.Wrap(Btn("СОХРАНИТЬ OPENCODE.JSON", SaveOpenCodeAsync, "run")))));

	/// <summary>
	/// Wraps the command in a lambda for Ui.Btn and registers the button so Refresh can disable it
	/// while Session.Busy is set.
	/// </summary>
	private Button Btn(string name, Func<Task> command, string style = "small")
	{
		var button = Ui.Btn(name, () => command(), style);
		_commands.Add(button);
		return button;
	}

	private static Button Link(string name, string address) => Ui.Btn(name, () => Exec.Open(address));

	/// <summary>
	/// Public so other views can call it; it re-applies translated texts, the busy state and the
	/// folder status.
	/// </summary>
	public void Refresh()
	{
		if (!IsEffectivelyVisible) return;
		_port.SetValue(AutomationProperties.NameProperty, Lang.T("Порт"));
		foreach (var button in _commands) button.IsEnabled = !Session.Busy;
		_terminal.Text = LocalAiKit.StrataTerminal ?? Lang.T("Strata Terminal ещё не развёрнут.");
		_basalt.Text = Lang.T(BasaltKit.Ready
			? "Basalt и зависимости развёрнуты."
			: "Windows x64 · NVIDIA Blackwell · CUDA 13 и окружение Python в папке Basalt.");
		_agent.Text = LocalAiKit.OpenCodeExe ?? Lang.T("OpenCode ещё не развёрнут.");
		// Set first as the fallback, then replaced below when the saved folder exists.
		_info.Text = Lang.T("Выбери папку на диске данных для весов и вспомогательных файлов.");
		if (Directory.Exists(ModelFolder))
		{
			try
			{
				var drive = LocalAiStorage.DataDrive(ModelFolder);
				// Free space is shown in decimal gigabytes: 250,000,000,000 bytes becomes 250.0.
				_info.Text = Lang.F("{0} · свободно {1:N1} ГБ", ModelFolder, drive.AvailableFreeSpace / 1_000_000_000d);
			}
			catch (Exception error) when (error is IOException || error is ArgumentException || error is UnauthorizedAccessException) { _info.Text = error.Message; }
		}
		// Starts the drive search only once, discarding the task, the first time the models page
		// becomes visible.
		if (_page == "models" && !_searchStarted) _ = SuggestAsync();
	}

	private async Task PickModelsAsync()
	{
		if (Owner is not { } owner) return;
		var folder = await Dialogs.PickFolder(owner, Lang.T("ПАПКА МОДЕЛЕЙ"));
		if (folder is null) return;
		// A picked folder already exists, so it is not created.
		SaveModelFolder(folder, false);
	}

	private Task UseSuggestionAsync()
	{
		// A suggested folder may not exist yet, so SaveModelFolder is asked to create it.
		if (_suggestion is { } volume) SaveModelFolder(volume.Folder, true);
		return Task.CompletedTask;
	}

	/// <summary>
	/// The order matters: DataDrive validates the path first, so a throw there stops before a
	/// directory is created or the setting is written.
	/// </summary>
	private void SaveModelFolder(string path, bool create)
	{
		Session.Quick(Lang.T("ПАПКА МОДЕЛЕЙ"), () =>
		{
			LocalAiStorage.DataDrive(path);
			if (create) Directory.CreateDirectory(path);
			Session.Settings.SetFolder("strata.models", path);
		});
		Refresh();
	}

	/// <summary>
	/// With launch false it only shows the plan; with true it confirms, re-checks space and starts
	/// the model, then probes its API.
	/// </summary>
	private async Task ModelAsync(bool launch)
	{
		if (Owner is not { } owner || _model.SelectedItem is not LocalAiKit.Model model) return;
		var folder = ModelFolder;
		if (!Directory.Exists(folder))
		{
			await Dialogs.Info(owner, Lang.T("Выбери доступную папку моделей."));
			return;
		}
		// For example, "0" or "70000" fails the range check, and so does non-numeric text.
		if (!int.TryParse(_port.Text, out var port) || port is < 1 or > 65535)
		{
			await Dialogs.Info(owner, Lang.T("Нужен порт от 1 до 65535."));
			return;
		}
		DriveInfo drive;
		// Space is measured on the drive holding the models subfolder; only IOException is turned
		// into a dialog here.
		try { drive = LocalAiStorage.DataDrive(Path.Combine(folder, "models")); }
		catch (IOException error) { await Dialogs.Info(owner, error.Message); return; }
		var args = LocalAiKit.ModelArgs(model, folder, port);
		// Filled from inside the Run lambda; when Run reports failure the method returns before
		// plan is read.
		JsonElement plan = default;
		if (!await Run("ПРОВЕРИТЬ ПЛАН", async (_, _, ct) =>
		{
			var result = await LocalAiKit.StrataAsync([.. args, "--plan"], ct, 60000);
			plan = result.GetProperty("plan");
		})) return;
		var download = plan.GetProperty("download");
		var gb = download.GetProperty("gb").GetDouble();
		var address = $"http://127.0.0.1:{port}/v1";
		var text = Lang.F("{0}\nПапка {1}\nЗагрузка весов и дополнений {2:N1} ГБ\nAPI {3}", model.Name, folder, gb, address);
		// Only a JSON true literal counts; a missing key, false or a string adds no note.
		if (download.TryGetProperty("engine_missing", out var missing) && missing.ValueKind == JsonValueKind.True)
			text += "\n" + Lang.T("Strata также скачает подходящий движок, если он доступен для этой видеокарты.");
		if (plan.TryGetProperty("warnings", out var warnings) && warnings.ValueKind == JsonValueKind.Array)
			foreach (var warning in warnings.EnumerateArray()) if (warning.ValueKind == JsonValueKind.String) text += "\n" + warning.GetString();
		// If the plan names an engine folder, it must also pass the DataDrive check before
		// anything else happens.
		if (plan.GetProperty("model").TryGetProperty("folder", out var engineFolder) && engineFolder.ValueKind == JsonValueKind.String)
		{
			try { LocalAiStorage.DataDrive(engineFolder.GetString()); }
			catch (IOException error) { await Dialogs.Info(owner, text + "\n\n" + error.Message); return; }
		}
		// A 10% margin is added: a 20 GB plan needs 22 GB, that is 22,000,000,000 free bytes; zero
		// or negative sizes need nothing.
		var required = gb > 0 ? gb * 1.1 : 0;
		if (drive.AvailableFreeSpace < required * 1_000_000_000d)
		{
			await Dialogs.Info(owner, text + "\n\n" + Lang.F("Нужно около {0:N1} ГБ с запасом на подготовку. Свободно {1:N1} ГБ.", required, drive.AvailableFreeSpace / 1_000_000_000d));
			return;
		}
		if (!launch)
		{
			await Dialogs.Info(owner, text);
			return;
		}
		if (!await Dialogs.Confirm(owner, text, "ЗАПУСТИТЬ")) return;
		await Run("ЗАПУСТИТЬ МОДЕЛЬ STRATA", async (_, _, ct) =>
		{
			// User selection could be invalidated between preview and launch.
			var selectedDrive = LocalAiStorage.DataDrive(Path.Combine(folder, "models"));
			// The same limit is applied again to fresh drive data, because free space may shrink
			// while the confirm dialog is open.
			if (selectedDrive.AvailableFreeSpace < required * 1_000_000_000d)
				throw new IOException(Lang.F("На разделе {0} нужно {1:N1} ГБ. Свободно {2:N1} ГБ.", selectedDrive.Name, required, selectedDrive.AvailableFreeSpace / 1_000_000_000d));
			await LocalAiKit.StrataAsync([.. args, "--yes", "--no-tui"], ct, 0);
			// After the launch, the models list is read from the local address; an empty list
			// counts as a failure, so Run reports an error.
			var models = await LocalAiKit.ModelsAsync(new Uri(address), ct);
			if (models.Length == 0) throw new InvalidOperationException(Lang.T("API ответил, список моделей пуст."));
			Log.Ok(Lang.F("API доступен, моделей {0}.", models.Length));
		});
	}

	private async Task StopAsync()
	{
		if (Owner is not { } owner || _model.SelectedItem is not LocalAiKit.Model model) return;
		if (!await Dialogs.Confirm(owner, Lang.T("Остановить выбранный профиль Strata? Текущие ответы прервутся."), "ОСТАНОВИТЬ", true)) return;
		await Run("ОСТАНОВИТЬ МОДЕЛЬ STRATA", async (_, stop, ct) =>
		{
			stop(false);
			// The preset name is "Briterel-" followed by the model Id, so it stops only the
			// profile of the model selected in the combo box.
			await LocalAiKit.StrataAsync(["launch", "--stop", "--preset", "Briterel-" + model.Id, "--output", "json"], ct, 30000);
		});
	}

	private async Task DownloadBasaltAsync()
	{
		if (Owner is not { } owner || _basaltModel.SelectedItem is not BasaltKit.Model model) return;
		var folder = ModelFolder;
		if (!Directory.Exists(folder))
		{
			await Dialogs.Info(owner, Lang.T("Выбери доступную папку моделей."));
			return;
		}
		BasaltKit.Weights? weights = null;
		// Metadata is fetched inside Run; a failed Run or a null result ends the flow before any
		// dialog.
		if (!await Run("ПРОВЕРИТЬ ПЛАН", async (_, _, ct) => weights = await BasaltKit.MetadataAsync(model, ct)) || weights is null) return;
		// Copied into a non-nullable local so the download lambda below captures a value that is
		// known to be set.
		var metadata = weights;
		// Size is in bytes, shown in decimal gigabytes; weights are placed under a Basalt
		// subfolder of the models folder.
		var text = Lang.F("{0}\nПапка {1}\nЗагрузка {2:N1} ГБ", model.Name, Path.Combine(folder, "Basalt"), metadata.Size / 1_000_000_000d);
		if (!await Dialogs.Confirm(owner, text, "СКАЧАТЬ ВЕСА")) return;
		await Run("СКАЧАТЬ ВЕСА", (progress, _, ct) => BasaltKit.DownloadModelAsync(model, metadata, folder, progress, ct));
	}

	/// <summary>
	/// Unlike the Strata flow, it needs no owner window and does not check that the folder exists
	/// before calling StartAsync.
	/// </summary>
	private Task StartBasaltAsync()
	{
		if (_basaltModel.SelectedItem is not BasaltKit.Model model) return Task.CompletedTask;
		var folder = ModelFolder;
		return Run("ЗАПУСТИТЬ BASALT", (_, _, ct) => BasaltKit.StartAsync(model, folder, ct));
	}

	private async Task StopBasaltAsync()
	{
		// Stops only when a window is present, BasaltKit.Running is true and the user confirms;
		// Session.Quick runs the synchronous Stop.
		if (Owner is { } owner && BasaltKit.Running &&
			await Dialogs.Confirm(owner, Lang.T("Остановить Basalt? Текущие ответы прервутся."), "ОСТАНОВИТЬ", true))
			Session.Quick(Lang.T("ОСТАНОВИТЬ BASALT"), BasaltKit.Stop);
	}

	private async Task CheckAsync()
	{
		// The text is read before Run, so edits made while the check runs do not affect it.
		var input = _endpoint.Text ?? "";
		var models = Array.Empty<string>();
		if (!await Run("ПРОВЕРИТЬ API", async (_, _, ct) => models = await LocalAiKit.ModelsAsync(LocalAiKit.Endpoint(input), ct))) return;
		// The list is cleared only after a successful check, so a failed check keeps the previous
		// results.
		_apiModels.Children.Clear();
		_apiModels.Children.Add(Ui.Note(Lang.F("API доступен, моделей {0}.", models.Length)));
		// At most 12 model IDs get buttons; each one copies its ID into the model ID field.
		foreach (var model in models.Take(12))
		{
			var button = Ui.Btn(model, () => _modelId.Text = model, "small");
			_apiModels.Children.Add(button);
		}
		// With exactly one model, its ID fills the field directly.
		if (models.Length == 1) _modelId.Text = models[0];
	}

	private async Task SaveOpenCodeAsync()
	{
		if (Owner is not { } owner) return;
		var model = (_modelId.Text ?? "").Trim();
		// The trimmed ID must be 1 to 256 characters long and contain no control characters.
		if (model.Length is > 256 or 0 || model.Any(char.IsControl))
		{
			await Dialogs.Info(owner, Lang.T("Укажи ID модели из списка API."));
			return;
		}
		Uri endpoint;
		// A malformed endpoint is reported in a dialog before the save dialog opens.
		try { endpoint = LocalAiKit.Endpoint(_endpoint.Text ?? ""); }
		catch (InvalidOperationException error) { await Dialogs.Info(owner, error.Message); return; }
		if (await Dialogs.SaveFile(owner, Lang.T("СОХРАНИТЬ OPENCODE.JSON"), "opencode.json", "json", "JSON") is not { } path) return;
		var config = LocalAiKit.OpenCodeConfig(endpoint, model, _envKey.IsChecked == true);
		await Run("СОХРАНИТЬ OPENCODE.JSON", async (_, _, ct) =>
		{
			// FileMode.CreateNew makes the write throw if the file already exists, so an existing
			// opencode.json is never overwritten; Run reports the error.
			await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
			// Encoding.UTF8.GetBytes writes no byte order mark.
			await stream.WriteAsync(Encoding.UTF8.GetBytes(config), ct);
			Log.Ok(path);
		});
	}

	/// <summary>
	/// The title is translated here, so callers pass the plain key. The returned bool tells callers
	/// whether the work succeeded, and they stop on false.
	/// </summary>
	private Task<bool> Run(string title, Func<Progress, Action<bool>, CancellationToken, Task> work) =>
		Session.RunAsync(Lang.T(title), work);
}
