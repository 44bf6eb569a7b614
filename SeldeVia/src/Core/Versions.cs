using System.Text.Json;
using SeldeVia.Kits;

namespace SeldeVia.Core;

/// <summary>
/// Кэш последних опубликованных версий. Узнаёт их по запросу и держит на диске,
/// чтобы не ждать сеть.
/// </summary>
public static class Versions
{
    private static readonly object Gate = new();
    /// <summary>
    /// Loaded once, on first use of the class; every read and write after that goes through this
    /// in-memory copy under Gate.
    /// </summary>
    private static Cache _cache = Load();

    private static string CacheFile => Path.Combine(Paths.State, "updates.json");

    /// <summary>
    /// An unreadable or corrupt file gives an empty cache, so the next CheckAsync asks every
    /// source.
    /// </summary>
    private static Cache Load()
    {
        try
        {
            if (System.IO.File.Exists(CacheFile))
                return JsonSerializer.Deserialize<Cache>(System.IO.File.ReadAllText(CacheFile)) ?? new();
        }
        catch { /* пустой кэш — спросим заново */ }
        return new Cache();
    }

    /// <summary>Последнее известное для id, или null.</summary>
    public static Latest? Get(string key)
    {
        lock (Gate) return _cache.Known.TryGetValue(key, out var l) ? l : null;
    }

    /// <summary>Версия, которая опубликована (пусто — не узнана).</summary>
    public static string Of(string key) => Get(key)?.Version ?? "";

    /// <summary>Когда спрашивали в последний раз.</summary>
    public static DateTime Checked { get { lock (Gate) return _cache.Checked; } }

    /// <summary>Событие: кэш обновился.</summary>
    public static event Action? Changed;

    /// <summary>Записать одну запись и сохранить.</summary>
    public static void Put(string key, Latest latest)
    {
        lock (Gate)
        {
            _cache.Known[key] = latest;
            Save();
        }
        // Raised outside the lock so handlers never run while Gate is held.
        Changed?.Invoke();
    }

    /// <summary>
    /// Errors are swallowed; the in-memory cache stays current and only persistence is lost.
    /// </summary>
    private static void Save()
    {
        try { SafeFile.WriteAllText(CacheFile, JsonSerializer.Serialize(_cache)); }
        catch { }
    }

    private static Task? _running;

    /// <summary>Спросить репозитории. Без force — только если кэш старее 6 часов (15 минут, если ответили не все).</summary>
    public static Task CheckAsync(bool force, CancellationToken cancel = default)
    {
        lock (Gate)
        {
            // Example: checked at 09:00 with every source answering, so the cache is fresh until
            // 15:00; if any source failed, only until 09:15.
            var age = DateTime.Now - _cache.Checked;
            var maxAge = _cache.Answered ? TimeSpan.FromHours(6) : TimeSpan.FromMinutes(15);
            // An empty cache is always refreshed, whatever its age.
            if (force || age >= maxAge || _cache.Known.Count == 0)
            {
                // Concurrent callers share one running check; the first caller's token cancels it for
                // all.
                if (_running is { IsCompleted: false }) return _running;
                return _running = RunAsync(cancel);
            }
        }
        // Listeners are still notified so they can redraw from the cached data; outside the lock, as in Put.
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    private static async Task RunAsync(CancellationToken cancel)
    {
        var jobs = new (string id, Func<CancellationToken, Task<Latest?>> ask)[]
        {
            ("pwsh", PowerShellKit.LatestAsync),
            ("pwsh.msi", PowerShellKit.LtsAsync),
            ("terminal", TerminalKit.LatestAsync),
            ("terminal.winget", TerminalKit.WingetLatestAsync),
            ("vscode.system", c => VsCodeKit.LatestAsync("system", c)),
            ("vscode.user", c => VsCodeKit.LatestAsync("user", c)),
            ("vscode.zip", c => VsCodeKit.LatestAsync("zip", c)),
            ("git", GitKit.LatestAsync),
            ("gh", GhKit.LatestAsync),
        }.Concat(PythonKit.Lines.SelectMany(line => new[] { "exe", "zip" }.Select(kind => (id: PythonKit.VersionKey(kind, line),
              ask: (Func<CancellationToken, Task<Latest?>>)(c => PythonKit.LatestAsync(kind, line, c))))))
         .Concat(AiKit.Agents.Select(a => (id: "ai." + a.Id, ask: (Func<CancellationToken, Task<Latest?>>)
              (c => AiKit.LatestAsync(a, c)))));
        // параллельно: каждый канал идёт своим хостом
        var rows = await Task.WhenAll(jobs.Select(async j =>
        {
            // A failing source becomes null instead of faulting WhenAll, so the other sources
            // still land.
            try { return (id: j.id, latest: await j.ask(cancel)); }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (Exception ex)
            { Log.Warn(Lang.F("{0}: версия не узнана ({1})", j.id, ex.Message)); return (id: j.id, latest: (Latest?)null); }
        }));
        lock (Gate)
        {
            // Sources that failed keep their previous entry rather than being erased.
            foreach (var (id, latest) in rows)
                if (latest != null) _cache.Known[id] = latest;
            _cache.Checked = DateTime.Now;
            // Any missing answer shortens the next refresh interval to 15 minutes.
            _cache.Answered = rows.All(r => r.latest != null);
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>Новее ли latest, чем installed: null — не с чем сравнить или не разобрать.</summary>
    public static bool? Newer(string installed, string latest)
        => installed.Length == 0 || latest.Length == 0 ? null : Net.IsNewer(latest, installed);

    private sealed class Cache
    {
        public DateTime Checked { get; set; }
        /// <summary>Ответили ли все каналы; иначе спрашивать снова скоро.</summary>
        public bool Answered { get; set; }
        public Dictionary<string, Latest> Known { get; set; } = new();
    }
}
