using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia;

/// <summary>
/// App-wide state: the one place that tracks the single long operation that may run at a time.
/// Views subscribe to <see cref="Refresh"/>/<see cref="BusyChanged"/>/<see cref="Notice"/> and re-run their
/// (cheap, disk-based) status checks when they fire.
/// </summary>
public static class Session
{
    /// <summary>
    /// This is loaded once, on first use of Session; every view reads and saves this same instance.
    /// </summary>
    public static Settings Settings { get; } = Settings.Load();

    /// <summary>The application window, set at startup: owner for native dialogs (folder picker, message boxes).</summary>
    public static Window? Owner { get; set; }

    /// <summary>Something observable changed: start, progress, finish, install/uninstall, settings saved.</summary>
    public static event Action? Refresh;

    /// <summary>
    /// This is true from the start of RunAsync until its finally block. Quick never sets it.
    /// </summary>
    public static bool Busy { get; private set; }
    public static string BusyText { get; private set; } = "";
    public static bool Stoppable { get; private set; } = true;
    private static CancellationTokenSource? _cancel;

    public static void Changed() => UI(() => Refresh?.Invoke());

    /// <summary>Run on the UI thread: direct when already there, posted otherwise. The single marshalling point
    /// for everything running off the UI thread, such as the long operation's progress callbacks.</summary>
    public static void UI(Action action)
    {
        // On the UI thread the action runs synchronously, before UI returns. From any other thread
        // it is queued and runs later.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    /// <summary>Progress of the running long operation, from 0 to 1; -1 when the total size is unknown.</summary>
    public static double Progress { get; private set; }
    public static event Action? ProgressChanged;

    /// <summary>Raised the moment a long or quick operation starts.</summary>
    public static event Action? Started;

    /// <summary>Stops the running long operation when it can currently be stopped.</summary>
    public static void CancelOperation()
    {
        // A request made while the operation has marked itself unstoppable is dropped, not
        // deferred; the user has to ask again once Stoppable is true.
        if (Stoppable) _cancel?.Cancel();
    }

    /// <summary>
    /// Run a long, non-interactive operation on a thread pool thread, reporting progress into the status
    /// line. Returns false when another operation is already running; never throws (the message goes to the
    /// status line and the log).
    /// </summary>
    public static async Task<bool> RunAsync(string title, Func<Progress, Action<bool>, CancellationToken, Task> work)
    {
        // False covers refusal, cancellation and failure alike.
        if (Busy) { Notify(Lang.F("Занято: {0}", BusyText), Level.Warn); return false; }
        Busy = true;
        BusyText = title;
        // The value -1 shows an indeterminate bar until the first report that carries a known
        // total.
        Progress = -1;
        Stoppable = true;
        _cancel = new CancellationTokenSource();
        UI(() => { Started?.Invoke(); BusyChanged?.Invoke(); ProgressChanged?.Invoke(); });
        Log.Step(title);
        try
        {
            // The progress and stoppable callbacks run on the worker's thread. They write the
            // state directly, and only the events are marshalled through UI.
            await Task.Run(() => work(
                (phase, done, total) =>
                {
                    // For example, done 52428800 of total 209715200 gives 0.25 and "title: 50.0 из
                    // 200.0 МБ". A done value past the total is clamped to 1, and a total of 0 or
                    // less gives -1.
                    Progress = total > 0 ? Math.Min(1, done / (double)total) : -1;
                    // trn: progress phase (download bytes)
                    // trn: progress phase (download bytes, size known)
                    // trn: progress phase (unpacking, extracting an archive)
                    // trn: progress phase (installer running)
                    BusyText = phase switch
                    {
                        "download" when total > 0 => Lang.F("{0}: {1:N1} из {2:N1} МБ", title, done / 1048576.0, total / 1048576.0),
                        "download" => Lang.F("{0}: {1:N1} МБ", title, done / 1048576.0),
                        "unpack" => Lang.F("{0}: распаковка", title),
                        "extensions" => Lang.F("{0}: расширения {1} из {2}", title, done, total),
                        "install" => Lang.F("{0}: работает установщик", title),
                        _ => title,
                    };
                    UI(() => ProgressChanged?.Invoke());
                },
                stoppable => { Stoppable = stoppable; UI(() => BusyChanged?.Invoke()); },
                _cancel.Token));
            Notify(Lang.F("Готово: {0}", title), Level.Ok);
            return true;
        }
        catch (OperationCanceledException)
        {
            // This also catches TaskCanceledException, which derives from
            // OperationCanceledException. A cancel from the token is therefore reported as
            // stopped, not as an error.
            Notify(Lang.F("Остановлено: {0}", title), Level.Warn);
            return false;
        }
        catch (Exception ex)
        {
            // Only the message reaches the status line. Notify writes the same text to the log.
            Notify(Lang.F("{0}: {1}", title, ex.Message), Level.Bad);
            return false;
        }
        finally
        {
            // The reset runs on every outcome, so the busy slot reopens even after a failure or a
            // stop.
            Busy = false;
            BusyText = "";
            Progress = 0;
            Stoppable = true;
            // After this, CancelOperation finds null and does nothing.
            _cancel.Dispose();
            _cancel = null;
            // Changed calls UI again; here it is already on the UI thread, so Refresh fires in the
            // same pass.
            UI(() => { BusyChanged?.Invoke(); ProgressChanged?.Invoke(); Changed(); });
        }
    }

    /// <remarks>
    /// Quick, synchronous operation on the calling thread (add to PATH, terminal settings, kit uninstall). Unlike
    /// <see cref="RunAsync"/> there is no busy slot or progress line; while a long operation runs the action is
    /// refused, not started.
    /// </remarks>
    public static void Quick(string title, Action work)
    {
        if (Busy) { Notify(Lang.F("Занято: {0}", BusyText), Level.Warn); return; }
        // Started is raised even though nothing marks the app busy during a quick operation.
        UI(() => Started?.Invoke());
        try { work(); Notify(Lang.F("Готово: {0}", title), Level.Ok); }
        catch (Exception ex) { Notify(Lang.F("{0}: {1}", title, ex.Message), Level.Bad); }
        // This fires after a failure too, so views re-check their state either way.
        Changed();
    }

    /// <summary>Shows a message in the status line and logs it. Safe to call from any thread.</summary>
    public static void Notify(string text, Level level = Level.Note)
    {
        // The translated text is what gets logged and what listeners receive.
        text = Lang.T(text);
        switch (level)
        {
            case Level.Ok: Log.Ok(text); break;
            case Level.Warn: Log.Warn(text); break;
            case Level.Bad: Log.Error(text); break;
            default: Log.Info(text); break;
        }
        UI(() => Notice?.Invoke(text, level));
    }

    public static event Action<string, Level>? Notice;
    public static event Action? BusyChanged;
}
