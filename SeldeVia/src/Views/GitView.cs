/*
 * Builds a page for Git with three panels: a machine-wide install, a portable copy in a chosen
 * folder, and a shared area for GitHub CLI and a preset of global Git settings. Read gathers
 * everything into one Snapshot: both modes' states, gh path, version, latest version and sign-in,
 * the preset keys and the keys Git reports as in effect. Show pushes that Snapshot into the status
 * lights, button labels and a per-key comparison list. The constructor wires buttons to Actions,
 * GhKit and GitKit, and Show enables or disables them.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;

using SeldeVia.Core;
using SeldeVia.Kits;


namespace SeldeVia.Views;


/// <summary>Git: Git для всей машины, портативный Git, GitHub CLI и набор глобальных настроек Git с ручным переносом и ручным снимком с машины.</summary>
public sealed class GitView : KitView
{
	readonly Button _sysStart;
	readonly Button _install;
	readonly Button _reinstall;
	readonly Button _porStart;
	readonly Button _deploy;
	readonly Button _remove;
	readonly Button _ghInstall;
	readonly Button _ghIn;
	readonly Button _ghOut;
	readonly Button _apply;
	readonly Button _capture;
	/// <summary>
	/// Each light pairs a dot with its text; SetLight always updates both together.
	/// </summary>
	readonly (Ellipse Dot, TextBlock Text) _sysInstalled = Light();
	readonly (Ellipse Dot, TextBlock Text) _sysLatest = Light();
	readonly (Ellipse Dot, TextBlock Text) _porInstalled = Light();
	readonly (Ellipse Dot, TextBlock Text) _porLatest = Light();
	readonly (Ellipse Dot, TextBlock Text) _gh = Light();
	readonly (Ellipse Dot, TextBlock Text) _ghSigned = Light();
	readonly TextBlock _sysFile = Ui.Text("", null);
	readonly TextBlock _porFile = Ui.Text("", null);
	readonly TextBlock _presetNote = Ui.Note("");
	readonly StackPanel _keys = new StackPanel { Spacing = 2 };
	/// <summary>
	/// Every button made through Busy lands here, so Show can enable them all at once only while
	/// Free.
	/// </summary>
	readonly List<Button> _busyButtons = new();
	/// <summary>
	/// Holds the installer option chips and the settings-after-install chip; like busy buttons,
	/// they follow Free.
	/// </summary>
	readonly List<ToggleButton> _chips = new();

	/// <summary>
	/// Key passed to Actions.Start, DownloadAsync and InstallAsync so they act on this page's kit.
	/// </summary>
	static string Id => "git";

	/// <summary>Файл гита раздела: установленный выбранного режима, иначе системный, иначе найденный в PATH, иначе путь выбранного режима.</summary>
	string GitExe()
	{
		var set = Session.Settings;
		// Starts from the executable of the current mode.
		string exe = Portable ? GitKit.PortableExe(set) : GitKit.SystemExe;
		// Fallback chain: the mode's file, then the system install, then git.exe found on PATH,
		// and finally the mode's path even if missing. For example, in portable mode with no
		// portable copy but a system install, the system path wins. Because the last branch may
		// not exist, callers check File.Exists.
		return File.Exists(exe) ? exe
			: File.Exists(GitKit.SystemExe) ? GitKit.SystemExe
			: Exec.Which("git.exe") is { } onPath ? onPath
			: exe;
	}

	protected override object? Read()
	{
		var set = Session.Settings;
		string git = GitExe(), gh = GhKit.Exe(set);
		// exe is null when no Git file exists, so PresetKeys gets null and the effective-key
		// lookup is skipped in favour of an empty dictionary.
		string? exe = File.Exists(git) ? git : null;
		return new Snapshot(GitKit.State(PowerShellView.Clone(set, "system")), GitKit.State(PowerShellView.Clone(set, "portable")),
			gh, GhKit.VersionOf(gh), Versions.Of("gh"), GhKit.SignedIn,
			  GitKit.PresetKeys(exe),
			  exe == null ? [] : GitKit.EffectiveKeys(exe),
			  git);
	}

	/// <summary>
	/// Global maps each key to the value currently in effect; Git is the resolved path, shown in
	/// the note and used to enable the settings buttons.
	/// </summary>
	private sealed record Snapshot(
		KitState System, KitState Portable, string GhExe, string GhVersion, string GhLatest, bool GhSigned,
		List<(string Key, string Value)> Preset,
		Dictionary<string, string> Global, string Git);

	protected override void Show(object? snapshot)
	{
		// The cast requires the object to be the Snapshot built by Read.
		var s = (Snapshot)snapshot!;
		var set = Session.Settings;
		SetLight(_sysInstalled, VersionInk(s.System), InstalledText(s.System, "не установлен"));
		// An empty Latest means no latest version is known, so the dot falls back to CrumbInk.
		SetLight(_sysLatest, s.System.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(s.System, "GitHub"));
		_sysFile.Text = DownloadedText(s.System);
		SetLight(_porInstalled, VersionInk(s.Portable), InstalledText(s.Portable, "не развёрнут"));
		SetLight(_porLatest, s.Portable.Latest.Length == 0 ? "CrumbInk" : "SeaInk", LatestText(s.Portable, "GitHub"));
		_porFile.Text = DownloadedText(s.Portable);
		// Three-way result: true when a newer gh exists, false when current, null otherwise.
		bool? ghNewer = Versions.Newer(s.GhVersion, s.GhLatest);
		// Colour choice: no gh file or a newer release gives UpdateInk, up to date gives Run, and
		// an undecided comparison gives CrumbInk. With gh installed and newer, the text reads like
		// "2.40 → 2.45 — path".
		SetLight(_gh,
			s.GhExe.Length == 0 ? "UpdateInk"
			: ghNewer == true ? "UpdateInk"
			: ghNewer == false ? "Run" : "CrumbInk",
			s.GhExe.Length == 0
				? s.GhLatest.Length > 0 ? Lang.F("не установлен · последняя {0}", s.GhLatest) : Lang.T("не установлен")
				: ghNewer == true ? Lang.F("{0} → {1} — {2}", s.GhVersion, s.GhLatest, s.GhExe)
				: Lang.F("{0} — {1}", s.GhVersion, s.GhExe));
		SetLight(_ghSigned, s.GhSigned ? "Run" : "CrumbInk", s.GhSigned ? Lang.T("вход выполнен (github.com)") : Lang.T("вход не выполнен"));
		// The label reads "update" only when gh is installed and a newer release exists; every
		// other case keeps "install".
		Ui.SetLabel(_ghInstall, Lang.T(s.GhExe.Length == 0 ? "УСТАНОВИТЬ" : ghNewer == true ? "ОБНОВИТЬ" : "УСТАНОВИТЬ"));
		// The key list is rebuilt from scratch on every Show, so stale rows never remain.
		_keys.Children.Clear();
		int matching = 0;
		foreach ((string key, string wanted) in s.Preset)
		{
			// A key missing from the effective settings gives null, which the text below reports
			// separately from a differing value. Comparison is exact string equality, so "True"
			// and "true" count as different.
			string? have = s.Global.TryGetValue(key, out var v) ? v : null;
			if (have == wanted) matching++;
			var line = Ui.Text(have == wanted ? $"{key} = {wanted}"
					: have == null ? Lang.F("{0} = {1} · у вас нет", key, wanted) : Lang.F("{0} = {1} · у вас {2}", key, wanted, have),
				"mono");
			line.FontSize = 11;
			var row = Ui.HStack(8, Ui.Dot(have == wanted ? "Run" : "UpdateInk", 7), line);
			_keys.Children.Add(row);
		}
		// Runs after all rows are added so it reaches every new line.
		Lang.Walk(_keys);
		_presetNote.Text = s.Preset.Count == 0 ? Lang.T("Набор пуст или Git не найден.")
			: Lang.F("В наборе ключей: {0}; у вас так же: {1}. Git: {2}", s.Preset.Count, matching, s.Git);
		foreach (var button in _busyButtons) button.IsEnabled = Free;
		foreach (var chip in _chips) chip.IsEnabled = Free;
		// Start buttons ignore Free and depend only on whether that mode is installed.
		_sysStart.IsEnabled = s.System.Installed;
		_porStart.IsEnabled = s.Portable.Installed;
		// Removal also needs the portable folder to exist on disk.
		_remove.IsEnabled = Free && Directory.Exists(GitKit.PortableDir(set));
		_ghIn.IsEnabled = Free && s.GhExe.Length > 0;
		// Signing out needs gh present and an active sign-in.
		_ghOut.IsEnabled = Free && s.GhExe.Length > 0 && s.GhSigned;
		// Both settings buttons need the resolved Git to exist, since GitExe can return a missing
		// path.
		_apply.IsEnabled = _capture.IsEnabled = Free && File.Exists(s.Git);
		Ui.SetLabel(_install, Lang.T(s.System.Installed && s.System.Newer == true ? "ОБНОВИТЬ" : "УСТАНОВИТЬ"));
		// Three labels: update when installed and outdated, redeploy when installed and current,
		// deploy when absent.
		Ui.SetLabel(_deploy, Lang.T(s.Portable.Installed && s.Portable.Newer == true ? "ОБНОВИТЬ" : s.Portable.Installed ? "РАЗВЕРНУТЬ ЗАНОВО" : "РАЗВЕРНУТЬ"));
	}

	/// <summary>
	/// Same as Ui.Btn, but registers the button so Show ties it to Free.
	/// </summary>
	Button Busy(string text, Action click, string classes, string tip)
	{
		var button = Ui.Btn(text, click, classes, tip, null);
		_busyButtons.Add(button);
		return button;
	}

	internal static void SetLight((Ellipse Dot, TextBlock Text) light, string ink, string text)
	{
		Ui.SetDot(light.Dot, ink);
		light.Text.Text = text;
	}

	/// <summary>
	/// The base receives the page id plus a title and description for the system mode and for the
	/// portable mode.
	/// </summary>
	public GitView() : base("git", "Git for Windows для всей машины",
		"Git for Windows из релиза на GitHub для всей машины — с галочками мастера установщика: Git в PATH, редактор VS Code, ветка main, менеджер паролей, сертификаты Windows, меню Проводника. Нужны права администратора: Windows спросит их при установке.",
		"PortableGit в папку",
		"Портативный Git: самораспаковывающийся PortableGit того же релиза — Git, Git Bash и всё нужное в одной папке, ничего не ставится и не требует прав.")
	{
		var set = Session.Settings;
		var info = Links(("РЕЛИЗЫ", "https://github.com/git-for-windows/git/releases", "Релизы Git for Windows на GitHub.", "brand:github"));

		_sysStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть Git Bash установленного Git.");
		// Not made through Busy, so checking stays available while other work runs.
		var sysCheck = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small", "Спросить GitHub, какая версия последняя. Ответ хранится шесть часов.");
		// Acts only in system mode; the portable download button below does the reverse, so each
		// button works only in its own mode.
		var sysDown = Busy("СКАЧАТЬ УСТАНОВЩИК", () => { if (!Portable) Actions.DownloadAsync(Id); },
			"small", "Скачать установщик Git for Windows (Git-…-64-bit.exe) последней версии в папку Download, со сверкой суммы SHA-256 из релиза.");
		var openDown = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download.");
		SystemPanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
			Row("Установлено:", _sysInstalled.Dot, _sysInstalled.Text, _sysStart),
			Row("Последняя:", _sysLatest.Dot, _sysLatest.Text, sysCheck),
			Row("Загрузки:", null, _sysFile, sysDown, openDown)),
			"Git на машине, последняя версия Git for Windows на GitHub и установщик в Download.", info));

		var options = new WrapPanel();
		foreach (var choice in GitKit.Choices)
		{
			// Each chip reads its state through GitKit.Wanted and stores it under "git." plus the
			// choice id, with the choice's own default.
			var chip = OptionChip(choice.Label, choice.Tip, () => GitKit.Wanted(set, choice), on => set.SetOption("git." + choice.Id, on, choice.OnByDefault));
			_chips.Add(chip);
			options.Children.Add(chip);
		}
		// The second argument is the only difference from the reinstall button below: true runs
		// the installer even when that version is already installed.
		_install = Busy("УСТАНОВИТЬ", () => Actions.InstallAsync(Id, false), "run",
			"Ставит Git for Windows из самого свежего установщика в Download (нет его — сначала скачивает) с отмеченными галочками мастера, затем кладёт настройки Briterel. Последняя версия уже стоит — установщик не запускается. Windows спросит права администратора.");
		_reinstall = Busy("ПЕРЕУСТАНОВИТЬ", () => Actions.InstallAsync(Id, true), "warn", "То же, но установщик запускается и тогда, когда эта версия уже стоит: так меняются галочки мастера у стоящего Git.");
		SystemPanel.Children.Add(Ui.Card("УСТАНОВКА", Ui.VStack(8, options, Ui.Wrap(_install, _reinstall)),
			"Установщик Git for Windows — Inno Setup; каждая страница его мастера задаётся ключом /o:Имя=Значение (имена — из его install.iss), компоненты — /COMPONENTS. Остальное как предлагает мастер: OpenSSH, MinTTY, git pull со слиянием."));

		PortablePanel.Children.Add(FolderCard("git.portable", () => GitKit.PortableDir(set), Paths.PortableDefault("Git"),
			"Папка портативного Git. Подходит пустая папка или папка, где он уже развёрнут. Пусто — Portable\\Git рядом с программой."));
		_porStart = Ui.Btn("ЗАПУСТИТЬ", () => Actions.Start(Id), "small", "Открыть Git Bash портативного Git.");
		var porCheck = Ui.Btn("ПРОВЕРИТЬ", () => Versions.CheckAsync(true), "small", "Спросить GitHub, какая версия последняя.");
		var porDown = Busy("СКАЧАТЬ", () => { if (Portable) Actions.DownloadAsync(Id); },
			"small", "Скачать PortableGit (…-64-bit.7z.exe) последней версии в папку Download, со сверкой суммы SHA-256.");
		var porDownFolder = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download.");
		// Calls the same Actions.InstallAsync(Id, false) as the system install button.
		_deploy = Busy("РАЗВЕРНУТЬ", () => Actions.InstallAsync(Id, false), "run",
			"Распаковывает самый свежий PortableGit из Download (нет его — сначала скачивает) рядом с папкой выше и ставит на её место, затем кладёт настройки Briterel. Запущенный Git заменить нельзя.");
		// Passes the portable folder together with the executable and process names to
		// RemoveFolderAsync.
		_remove = Busy("В КОРЗИНУ", () => RemoveFolderAsync(GitKit.PortableDir(set), "git-bash.exe", "git", "bash", "mintty"), "danger", "Переместить папку портативного Git в Корзину.");
		PortablePanel.Children.Add(Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
			Row("Развёрнуто:", _porInstalled.Dot, _porInstalled.Text, _porStart),
			Row("Последняя:", _porLatest.Dot, _porLatest.Text, porCheck),
			Row("Загрузки:", null, _porFile, porDown, porDownFolder),
			Ui.Note("Портативный Git не в PATH: запуск — git-bash.exe в его папке или полным путём к cmd\\git.exe. Глобальные настройки (~\\.gitconfig) у него общие с установленным."),
			Ui.Wrap(_deploy, _remove)),
			"Портативный Git в папке выше, последняя версия на GitHub и PortableGit в Download.",
			Links(("РЕЛИЗЫ", "https://github.com/git-for-windows/git/releases", "Релизы Git for Windows на GitHub.", "brand:github"))));

		// Runs inside Session.RunAsync, forwarding its progress, stoppable flag and cancellation
		// token unchanged to GhKit.InstallAsync.
		_ghInstall = Busy("УСТАНОВИТЬ", () => Session.RunAsync(Lang.T("GitHub CLI: установить"), async (progress, stoppable, cancel) =>
				await GhKit.InstallAsync(set, progress, stoppable, cancel)), "run",
			"Ставит GitHub CLI в режиме этой страницы: в систему — MSI релиза (Windows спросит права администратора), портативно — " +
			"zip в Portable\\GitHub CLI. Файл сверяется с суммами релиза. Последняя версия уже стоит — ничего не делает.");
		// The notice appears only when SignIn returns true.
		_ghIn = Busy("ВОЙТИ", () => { if (GhKit.SignIn(set)) Session.Notify(Lang.T("GitHub CLI: вход открыт в отдельном окне — нажмите Enter, введите код в браузере."), Level.Note); }, "small link",
			"Вход в GitHub через браузер (OAuth): в отдельном окне консоли gh покажет одноразовый код и попросит нажать Enter, в браузере код вводится на github.com/login/device. " +
			"Git после этого ходит на GitHub по HTTPS с этим входом.");
		_ghOut = Busy("ВЫЙТИ", () => GhKit.SignOut(set), "small", "Выход из GitHub в GitHub CLI (gh auth logout) — в отдельном окне: gh может спросить, из какой учётной записи выйти.");
		SharedPanel.Children.Add(Ui.Card("GITHUB CLI", Ui.VStack(8,
				Row("Установлено:", _gh.Dot, _gh.Text, _ghInstall),
				Row("Вход:", _ghSigned.Dot, _ghSigned.Text, _ghIn, _ghOut)),
			"GitHub CLI (gh): репозитории, pull request, релизы и действия GitHub из консоли. Ставится в режиме этой страницы; вход — OAuth в браузере.",
			Links(("CLI.GITHUB.COM", "https://cli.github.com", "GitHub CLI: руководство.", "brand:github"))));

		_apply = Busy("ПЕРЕНЕСТИ НАСТРОЙКИ", () =>
		{
			// The Git path is resolved on click, before the task starts, so the task uses the
			// executable found at that moment.
			string git = GitExe();
			// The callback ignores all three arguments and returns a completed task, so
			// ApplySettings runs synchronously inside it.
			Session.RunAsync(Lang.T("Git: перенести настройки"), (_, _, _) =>
			{
				GitKit.ApplySettings(git);
				return Task.CompletedTask;
			});
		}, "run", "Ставит ключи набора в глобальные настройки Git (git config --global) по одному; остальное в ~\\.gitconfig — имя, почта, вход — остаётся. Прежний ~\\.gitconfig откладывается рядом с датой в имени.");
		_capture = Busy("ВЗЯТЬ С МАШИНЫ", () =>
		{
			// Resolved at click time, as for the apply button.
			string git = GitExe();
			Session.RunAsync(Lang.T("Git: взять настройки с машины"), (_, _, _) =>
			{
				GitKit.CaptureSettings(git);
				return Task.CompletedTask;
			});
		}, "small", "Глобальные настройки Git этой машины становятся набором — без личного и машинного (user, credential, url, http, safe.directory и всё, где похоже на адрес с логином или токен). Прежний набор откладывается рядом.");
		// Does nothing when the preset file does not exist.
		var openPreset = Ui.Btn("ОТКРЫТЬ ФАЙЛ", () => { if (File.Exists(GitKit.Preset)) Exec.OpenText(GitKit.Preset); }, "small", "Открыть набор (Presets\\Git\\gitconfig) в Блокноте.");
		// Stored under "git.settings", on by default both when read and when written.
		var follow = OptionChip("ПРИ УСТАНОВКЕ", "Класть настройки Briterel после установки и развёртывания Git.",
			() => set.Option("git.settings", true), on => set.SetOption("git.settings", on, true));
		// Added to _chips so this chip is also disabled while work runs.
		_chips.Add(follow);
		SharedPanel.Children.Add(Ui.Card("НАСТРОЙКИ GIT", Ui.VStack(8, _presetNote, _keys, Ui.Wrap(_apply, _capture, openPreset, follow)),
			"Набор Presets\\Git\\gitconfig: ключи, которые ставятся в глобальные настройки Git. Рядом с каждым — что действует у вас сейчас (системные настройки Git и ~\\.gitconfig): зелёный — так же, оранжевый — иначе или нет."));
	}
}
