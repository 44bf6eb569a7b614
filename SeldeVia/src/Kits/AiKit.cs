/*
 * Manages a fixed list of console coding agents: it finds each executable, reads its version by
 * running it, installs or updates it, adds its folder to the user PATH, and opens sign-in,
 * sign-out and launch. States builds one AgentState per agent from FindExe, VersionOf, the stored
 * latest version and the sign-in probe, and State folds these into a KitState summary.
 * InstallAsync first tries the agent's own update command, weighs the result with Judge, and falls
 * back to the authors' installer script run through Windows PowerShell. VersionOf keeps a shared
 * cache keyed by exe path and write time, so every check made after an update passes fresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SeldeVia.Core;
using Microsoft.Win32;

namespace SeldeVia.Kits
{
    public static class AiKit
    {
        public const string Id = "ai";

        /// <summary>
        /// An empty Update, Login or Logout means the agent has no such command. SignedIn may
        /// return null when sign-in cannot be probed. Exotic agents are left out of State unless
        /// installed, and Picked does not select them by default.
        /// </summary>
        public sealed record Agent(string Id, string Name, string Logo, string Script, string LatestUrl,
            string[] Exes, string ExeName, string Update, string Login, string Logout,
            Func<bool?> SignedIn, string Site, string Note, bool Exotic = false);

        public sealed record AgentState(Agent Agent, string Exe, string Version, string Latest, bool? SignedIn)
        {
            /// <summary>
            /// FindExe returns "" when nothing is found, so an empty Exe means not installed.
            /// </summary>
            public bool Installed => Exe.Length > 0;
            /// <summary>
            /// State reads this as true (update available), false (current) or null (unknown).
            /// </summary>
            public bool? Newer => Versions.Newer(Version, Latest);
        }

        /// <summary>
        /// States reports agents in this order. The antigravity entry has no login or logout
        /// command and a probe that always returns null, so SignOutAsync skips it and SignIn runs
        /// it with no arguments.
        /// </summary>
        public static readonly Agent[] Agents =
        [
            new("claude", "Claude Code", "claude",
                "https://claude.ai/install.ps1",
                "https://downloads.claude.ai/claude-code-releases/latest",
                [Path.Combine(Home, ".local", "bin", "claude.exe")], "claude.exe",
                "update", "auth login", "auth logout",
                () => File.Exists(Path.Combine(Home, ".claude", ".credentials.json")),
                "https://code.claude.com/docs",
                "Агент Anthropic в консоли. Вход — по подписке Claude (Pro, Max, Team, Enterprise) в браузере; с ключом API счёт идёт отдельно. Обновляется сам и командой claude update."),
            new("codex", "Codex", "openai",
                "https://chatgpt.com/codex/install.ps1",
                "https://releases.openai.com/codex/channels/latest",
                [Path.Combine(LocalAppData, "Programs", "OpenAI", "Codex", "bin", "codex.exe")], "codex.exe",
                "", "login", "logout",
                () => File.Exists(Path.Combine(Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } home
                    ? home : Path.Combine(Home, ".codex"), "auth.json")),
                "https://developers.openai.com/codex/cli",
                "Агент OpenAI в консоли. Вход — по аккаунту ChatGPT в браузере (codex login). Обновление — тем же установщиком, он заменяет версию."),
            new("grok", "Grok Build", "grok",
                "https://x.ai/cli/install.ps1",
                "https://x.ai/cli/stable",
                [Path.Combine(Home, ".grok", "bin", "grok.exe")], "grok.exe",
                "update", "login --oauth", "logout",
                () => File.Exists(Path.Combine(Home, ".grok", "auth.json")),
                "https://x.ai/cli",
                "Агент xAI в консоли (Grok Build CLI); на нём же работает панель Grok в VS Code. Вход — по подписке SuperGrok или X Premium+ в браузере (grok login). Обновляется командой grok update."),
            new("antigravity", "Antigravity CLI", "icon:orbit",
                "https://antigravity.google/cli/install.ps1",
                "https://antigravity-cli-auto-updater-974169037036.us-central1.run.app/manifests/windows_amd64.json",
                [Path.Combine(LocalAppData, "agy", "bin", "agy.exe")], "agy.exe",
                "update", "", "",
                () => null,
                "https://antigravity.google/docs/install/",
                "Агент Google в консоли (agy), пришёл на смену Gemini CLI. Вход — аккаунтом Google в браузере при первом запуске; вход agy хранит в диспетчере учётных данных Windows, выход — командой /logout в самом agy. Обновляется сам в фоне и командой agy update.",
                Exotic: true)
        ];

        /// <summary>
        /// Maps an exe path to its last write time (UTC) and the version read at that time. Keys
        /// ignore case because Windows paths do.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime At, string Version)> Known =
            new(StringComparer.OrdinalIgnoreCase);

        private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// Used only by EnsureInUserPath to tell running windows that the environment changed.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint SendMessageTimeout(nint window, uint message, nint wParam,
            string lParam, uint flags, uint timeout, out nint result);

        /// <summary>
        /// Search order: the listed absolute paths, then a PATH lookup by ExeName, then for codex
        /// alone a .cmd wrapper. The result is "" when all three fail.
        /// </summary>
        public static string FindExe(Agent a)
        {
            var found = a.Exes.FirstOrDefault(File.Exists);
            if (found is null)
            {
                found = Exec.Which(a.ExeName);
                // старый способ первого запуска ставил codex.exe как .cmd-обертку
                found ??= a.Id == "codex" ? Exec.Which("codex.cmd") : null;
            }
            return found ?? "";
        }

        /// <summary>Версию читают запуском программы с --version, а не запоминают при установке:
        /// агент могли обновить и без панели. Результат кэшируется по дате изменения exe,
        /// поэтому после обновления программа читается заново.</summary>
        public static string VersionOf(string exe, bool fresh = false)
        {
            // A missing exe yields "" without starting a process.
            if (exe.Length == 0 || !File.Exists(exe)) return "";
            var at = File.GetLastWriteTimeUtc(exe);
            // The cache is used only while the file's write time is unchanged. An update that
            // rewrites the exe therefore forces a new run even without fresh.
            if (!fresh && Known.TryGetValue(exe, out var hit) && hit.At == at) return hit.Version;
            // A .cmd file cannot be started directly, so it runs as cmd.exe /d /c "\"path\"
            // --version". The outer quotes are stripped by cmd and the inner ones protect spaces
            // in the path. The call blocks for up to 20 seconds.
            var r = Exec.RunAsync(
                exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ? Path.Combine(Environment.SystemDirectory, "cmd.exe") : exe,
                exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ? "/d /c \"\"" + exe + "\" --version\"" : "--version",
                timeoutMs: 20000).GetAwaiter().GetResult();
            var version = Net.Number(r.Out);
            // An empty result is cached too, so an exe that prints no version is not rerun until
            // its write time changes.
            Known[exe] = (at, version);
            return version;
        }

        /// <summary>
        /// Runs each agent's --version synchronously, so a call can take several seconds.
        /// </summary>
        public static List<AgentState> States() => Agents.Select(a =>
        {
            var exe = FindExe(a);
            return new AgentState(a, exe, VersionOf(exe), Versions.Of("ai." + a.Id), a.SignedIn());
        }).ToList();

        /// <summary>
        /// The setting key is "ai." plus the agent Id. When the setting is absent, only non-exotic
        /// agents count as picked.
        /// </summary>
        public static bool Picked(Settings s, Agent a) => s.Option("ai." + a.Id, !a.Exotic);

        public static KitState State(Settings s)
        {
            var agents = States().Where(x => !x.Agent.Exotic || x.Installed).ToList();
            var installed = agents.Count(x => x.Installed);
            var signedIn = agents.Count(x => x.Installed && x.SignedIn == true);
            // For example, 3 installed out of 3 listed with 2 signed in gives the label "3/3" and
            // the summary "3 из 3 · вход 2".
            return new KitState(Id, "system", installed > 0, $"{installed}/{agents.Count}")
            {
                Summary = Lang.F("{0} из {1} · вход {2}", installed, agents.Count, signedIn),
                AllCurrent = installed < agents.Count || agents.Any(x => x.Newer == true) ? false
                    : agents.All(x => x.Newer == false) ? true : null
            };
        }

        public static async Task<Latest?> LatestAsync(Agent a, CancellationToken cancel)
        {
            // The body is either plain version text or a JSON object. In the JSON case tag_name
            // wins over version. Malformed JSON throws, which InstallAsync swallows.
            var text = (await Net.GetTextAsync(a.LatestUrl, 25, cancel)).Trim();
            if (text.StartsWith('{'))
            {
                using var doc = JsonDocument.Parse(text);
                text = doc.RootElement.TryGetProperty("tag_name", out var t) ? t.GetString() ?? ""
                    : doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            }
            var version = Net.Number(text);
            // Null when no version number can be extracted.
            return version.Length > 0 ? new Latest(version) : null;
        }

        /// <summary>
        /// Path begins with the system and PowerShell directories so the installer finds its tools
        /// first, followed by the value from Exec.FreshPath.
        /// </summary>
        private static Dictionary<string, string> ScriptEnvironment() => new()
        {
            ["POWERSHELL_TELEMETRY_OPTOUT"] = "1",
            ["Path"] = Environment.SystemDirectory + ";"
                + Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0") + ";"
                + Exec.FreshPath()
        };

        // Установщик авторов выполняется так же, как в их инструкции: irm <скрипт> | iex.
        private static async Task<int> RunScriptAsync(Agent a, CancellationToken cancel)
        {
            var powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            // Output is set to UTF-8 to match the decoding below, and progress bars are silenced.
            // All streams are merged and cut to 300-column lines. The catch prints the error and
            // exits 1, so a failed script gives a nonzero code.
            var command = "[Console]::OutputEncoding=[Text.Encoding]::UTF8; $ProgressPreference='SilentlyContinue'; [Net.ServicePointManager]::SecurityProtocol=[Net.SecurityProtocolType]::Tls12; try { & { irm '" + a.Script + "' | iex } *>&1 | Out-String -Stream -Width 300 } catch { $_ | Out-String -Stream -Width 300; exit 1 }";
            // -EncodedCommand expects Base64 of UTF-16LE text, which avoids quoting the script URL
            // on the command line.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
            Log.Info("irm " + a.Script + " | iex");
            // Runs in the home directory with a 20-minute timeout, logging each cleaned nonblank
            // line.
            var result = await Exec.RunAsync(powershell,
                "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                line => { var c = Clean(line); if (c.Length > 0) Log.Raw("   " + c); },
                cancel, Encoding.UTF8, ScriptEnvironment(), Home, timeoutMs: 1200000);
            return result.Code;
        }

        private static string Clean(string line) =>
            Regex.Replace(line, "\\x1B\\[[0-9;?]*[A-Za-z]", "").Trim();

        public enum Outcome { Reached, Moved, Stuck }

        /// <summary>
        /// With before 1.0 and latest 1.2: after "" is Stuck, 1.2 is Reached, 1.1 is Moved and 1.0
        /// is Stuck. With latest unknown, any readable after counts as Reached. With before empty
        /// (a fresh install), an after below latest is Moved.
        /// </summary>
        public static Outcome Judge(string before, string after, string latest)
        {
            if (after.Length == 0) return Outcome.Stuck;
            if (latest.Length == 0 || !Net.IsNewer(latest, after)) return Outcome.Reached;
            if (before.Length > 0 && !Net.IsNewer(after, before)) return Outcome.Stuck;
            return Outcome.Moved;
        }

        public static async Task InstallAsync(Agent a, bool force, CancellationToken cancel)
        {
            var exe = FindExe(a);
            var version = VersionOf(exe);
            var latest = Versions.Of("ai." + a.Id);
            // Nothing to do when the agent is installed, the run is not forced and the known
            // latest is not newer. PATH is still ensured.
            if (exe.Length > 0 && !force && latest.Length > 0 && !Net.IsNewer(latest, version))
            {
                Log.Ok(Lang.F("{0} {1} — последняя версия.", a.Name, version));
                EnsureInUserPath(Path.GetDirectoryName(exe));
                return;
            }
            if (latest.Length == 0)
            {
                // The latest version is fetched only when none is stored. Fetch errors are
                // ignored, but cancellation still propagates through the when filter.
                try { if (await LatestAsync(a, cancel) is { Version.Length: > 0 } l) { Versions.Put("ai." + a.Id, l); latest = l.Version; } }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
            // Starting at Stuck makes the installer script run whenever the update command is
            // skipped.
            var outcome = Outcome.Stuck;
            if (exe.Length > 0 && a.Update.Length > 0)
            {
                Log.Step(Lang.F("{0} {1}: обновляю его собственной командой", a.Name, version));
                Log.Info(a.ExeName + " " + a.Update);
                var update = await Exec.RunAsync(exe, a.Update, line =>
                {
                    var c = Clean(line);
                    if (c.Length > 0) Log.Raw("   " + c);
                }, cancel, Encoding.UTF8, null, Home, timeoutMs: 1200000);
                // FindExe runs again because the update may have placed the exe elsewhere. fresh
                // rereads even if the write time did not change.
                var after = VersionOf(FindExe(a), true);
                outcome = Judge(version, after, latest);
                // A nonzero exit code counts as failure only when the latest version was not
                // reached.
                if (update.Code != 0 && outcome != Outcome.Reached) outcome = Outcome.Stuck;
                if (outcome == Outcome.Stuck)
                    Log.Warn(update.Code != 0
                        ? Lang.F("   {0} {1} вернул код {2}: обновляю установщиком авторов", a.ExeName, a.Update, update.Code)
                        : Lang.F("   после {0} {1} стоит {2}, а последняя — {3}: обновляю установщиком авторов",
                            a.ExeName, a.Update, after.Length > 0 ? after : "?", latest));
            }
            else
                Log.Step(exe.Length > 0
                    ? Lang.F("{0} {1}: обновляю установщиком авторов", a.Name, version)
                    : Lang.F("{0}: ставлю установщиком авторов", a.Name));

            if (outcome == Outcome.Stuck)
            {
                // The script runs only when the update command was absent or left the agent Stuck.
                var code = await RunScriptAsync(a, cancel);
                if (code != 0) throw new InvalidOperationException(Lang.F("установщик {0} вернул код {1}", a.Name, code));
            }
            var installed = FindExe(a);
            if (installed.Length == 0)
                throw new InvalidOperationException(Lang.F("{0}: после установки программа не найдена", a.Name));
            var result = VersionOf(installed, true);
            outcome = Judge(version, result, latest);
            // A Stuck result throws only for an existing install. On a fresh install it only
            // warns, showing "?" for versions it cannot read.
            if (outcome == Outcome.Stuck && exe.Length > 0)
                throw new InvalidOperationException(result.Length == 0
                    ? Lang.F("{0}: версия после обновления не читается — {1}", a.Name, installed)
                    : Lang.F("{0} не обновился: стоит {1}, а последняя — {2}", a.Name, result, latest));
            if (outcome == Outcome.Reached)
                Log.Ok(Lang.F("{0} {1} — {2}", a.Name, result, installed));
            else
                Log.Warn(Lang.F("{0} {1} — {2}; последняя — {3}",
                    a.Name, result.Length > 0 ? result : "?", installed, latest.Length > 0 ? latest : "?"));
            EnsureInUserPath(Path.GetDirectoryName(installed));
        }

        /// <summary>Каталог агента добавляется в PATH пользователя без удаления уже выставленных
        /// записей — PATH единый у множества приложений, и его перезапись ломала бы чужие запуски.
        /// Действует для новых окон, а не для запущенных программ: у тех среда уже задана.</summary>
        public static void EnsureInUserPath(string dir)
        {
            try
            {
                // Skips directories already on PATH. The comparison trims spaces, ignores a
                // trailing backslash and ignores case, so "C:\A\bin\" matches "c:\a\bin".
                if (Exec.FreshPath().Split(';').Any(p =>
                    string.Equals(p.Trim().TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) return;
                using var key = Registry.CurrentUser.CreateSubKey("Environment")!;
                // Reads the raw value so %VAR% entries survive, then writes it back as
                // ExpandString. Trailing semicolons are trimmed before appending.
                var current = key.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
                key.SetValue("Path", current.Length == 0 ? dir : current.TrimEnd(';') + ";" + dir, RegistryValueKind.ExpandString);
                // Broadcasts to all top-level windows (HWND_BROADCAST) with SMTO_ABORTIFHUNG and a
                // 3-second timeout, so a hung window cannot block the call.
                SendMessageTimeout(new IntPtr(0xffff), WmSettingChange, IntPtr.Zero, "Environment", 2, 3000, out _);
                Log.Ok(Lang.F("   {0} — в PATH пользователя: новые консоли найдут команду", dir));
            }
            catch (Exception ex) { Log.Warn(Lang.F("   не добавил {0} в PATH пользователя: {1}", dir, ex.Message)); }
        }

        const uint WmSettingChange = 0x001A;

        /// <summary>
        /// Installs never force. Each failure is logged and collected, and one exception naming
        /// every failed agent is thrown at the end. Cancellation is checked before each agent and
        /// rethrown at once.
        /// </summary>
        public static async Task InstallAllAsync(IEnumerable<Agent> which, CancellationToken cancel)
        {
            var failed = new List<string>();
            foreach (var a in which)
            {
                cancel.ThrowIfCancellationRequested();
                try { await InstallAsync(a, false, cancel); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Log.Error(Lang.F("{0}: {1}", a.Name, ex.Message));
                    failed.Add(a.Name);
                }
            }
            if (failed.Count > 0)
                throw new InvalidOperationException(Lang.F("не встали: {0}", string.Join(", ", failed)));
        }

        public static bool SignIn(Agent a)
        {
            var exe = FindExe(a);
            if (exe.Length == 0)
            {
                Log.Warn(Lang.F("{0} не установлен: входить нечем", a.Name));
                return false;
            }
            Log.Step(Lang.F("{0}: вход — {1}", a.Name, (a.ExeName + " " + a.Login).Trim()));
            // cmd /k keeps the window open after the command ends. The title shows the agent name.
            // With an empty Login the agent starts with no arguments.
            return Exec.Launch(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                $"/k \"title {a.Name} & \"{exe}\" {a.Login}\"", Home);
        }

        /// <summary>Выход — из самой панели, без окна консоли:
        /// `claude auth logout`, `codex logout`, `grok logout`.</summary>
        public static async Task SignOutAsync(Agent a, CancellationToken cancel)
        {
            var exe = FindExe(a);
            // Returns silently when the agent is missing or has no logout command.
            if (exe.Length == 0 || a.Logout.Length == 0) return;
            Log.Step(Lang.F("{0}: выход — {1} {2}", a.Name, a.ExeName, a.Logout));
            // A .cmd wrapper goes through cmd /d /c, as in VersionOf.
            var wrapper = exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase);
            // Allows 60 seconds. A nonzero exit only logs a warning and does not throw.
            var result = await Exec.RunAsync(wrapper ? Path.Combine(Environment.SystemDirectory, "cmd.exe") : exe,
                wrapper ? "/d /c \"\"" + exe + "\" " + a.Logout + "\"" : a.Logout,
                line => { var c = Clean(line); if (c.Length > 0) Log.Raw("   " + c); }, cancel, Encoding.UTF8, null, Home, timeoutMs: 60000);
            if (result.Code == 0) Log.Ok(Lang.F("{0}: выход выполнен", a.Name));
            else Log.Warn(Lang.F("   {0} {1} вернул код {2}", a.ExeName, a.Logout, result.Code));
        }

        public static bool Start(Agent a)
        {
            var exe = FindExe(a);
            // Returns false when the agent is not installed. Otherwise it opens the same cmd /k
            // window as SignIn, without arguments.
            return exe.Length > 0 && Exec.Launch(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                $"/k \"title {a.Name} & \"{exe}\"\"", Home);
        }
    }
}
