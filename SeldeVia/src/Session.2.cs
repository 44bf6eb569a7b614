/*
 * Process-wide state for background work shared by the views. Only one operation runs at a time,
 * guarded by Busy, and its text, progress and stoppability are published through events raised on
 * the Avalonia UI thread. RunAsync runs long work on the thread pool and turns progress callbacks
 * into Progress and BusyText. Quick runs short work inline. Both report results through Notify and
 * end with Changed, so Refresh subscribers re-read their state.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using SeldeVia.Core;

namespace SeldeVia;
public static class Session
{
    public static event Action? Refresh;
    public static void Changed()
        => UI(() => Refresh?.Invoke());

    /// <summary>
    /// Runs the action at once on the UI thread, otherwise posts it; a posted action may not have
    /// run yet when UI returns.
    /// </summary>
    public static void UI(Action action)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) action();
        else Avalonia.Threading.Dispatcher.UIThread.Post(action);
    }

    /// <summary>
    /// Exists only while RunAsync runs: CancelOperation cancels it, and the finally block disposes
    /// it and clears it.
    /// </summary>
    private static System.Threading.CancellationTokenSource? _cancel;
    public static Settings Settings { get; } = Settings.Load();
    public static Window? Owner { get; set; }
    public static bool Busy { get; private set; }
    public static string BusyText { get; private set; } = "";
    public static event Action? BusyChanged;
    /// <summary>0..1 — долго идущая работа, -1 — бегущая черта. 0 — её нет.</summary>
    public static double Progress { get; private set; }
    public static event Action? ProgressChanged;
    public static bool Stoppable { get; private set; } = true;
    public static event Action? Started;

    /// <summary>Оборвать работу, если её можно остановить.</summary>
    public static void CancelOperation()
    {
        // Once the work has marked itself unstoppable through its callback, stop requests are
        // ignored.
        if (Stoppable) _cancel?.Cancel();
    }

    /// <summary>Долгая работа (скачивание, установка) в фоне: ход — в Progress и BusyText, итог — в журнале.</summary>
    public static async Task<bool> RunAsync(string title,
        Func<Kits.Progress, Action<bool>, System.Threading.CancellationToken, Task> work)
    {
        // A second call while busy logs a warning naming the current task and returns false
        // without running the work.
        if (Busy) { Notify(Lang.F("Занято: {0}", BusyText), Level.Warn); return false; }
        // Starts as an indeterminate bar (-1) and stoppable until the work reports otherwise.
        Busy = true; BusyText = title; Progress = -1; Stoppable = true;
        _cancel = new System.Threading.CancellationTokenSource();
        UI(delegate { Started?.Invoke(); BusyChanged?.Invoke(); ProgressChanged?.Invoke(); });
        Log.Step(title);
        try
        {
            // The work gets a progress reporter, a callback that toggles whether stopping is
            // allowed, and the cancellation token; running it on the thread pool keeps the UI
            // thread free.
            await Task.Run(() => work(new Kits.Progress((phase, done, total) =>
            {
                // Example: done 52428800 and total 104857600 give 0.5 and, for "download", "title:
                // 50.0 из 100.0 МБ"; total 0 returns to the running bar, and done above total is
                // capped at 1.
                Progress = total > 0 ? Math.Min(1, (double)done / total) : -1;
                BusyText = phase switch
                {
                    "download" => total > 0
                        ? Lang.F("{0}: {1:N1} из {2:N1} МБ", title, done / 1048576.0, total / 1048576.0)
                        : Lang.F("{0}: {1:N1} МБ", title, done / 1048576.0),
                    "unpack" => Lang.F("{0}: распаковка", title),
                    "extensions" => Lang.F("{0}: расширения {1} из {2}", title, done, total),
                    "install" => Lang.F("{0}: работает установщик", title),
                    _ => title,
                };
                // Progress and BusyText are written on the worker thread; only the event is
                // marshalled to the UI thread.
                UI(delegate { ProgressChanged?.Invoke(); });
            }), stoppable => { Stoppable = stoppable; UI(delegate { BusyChanged?.Invoke(); }); }, _cancel.Token));
            Notify(Lang.F("Готово: {0}", title), Level.Ok);
            return true;
        }
        catch (OperationCanceledException) { Notify(Lang.F("Остановлено: {0}", title), Level.Warn); return false; }
        catch (Exception ex) { Notify(Lang.F("{0}: {1}", title, ex.Message), Level.Bad); return false; }
        finally
        {
            // Runs after success, failure and cancellation alike, so the next RunAsync is
            // accepted.
            Busy = false; BusyText = ""; Progress = 0; Stoppable = true;
            _cancel!.Dispose(); _cancel = null;
            UI(delegate { BusyChanged?.Invoke(); ProgressChanged?.Invoke(); Changed(); });
        }
    }

    public static event Action<string, Level>? Notice;
    /// <summary>Быстрое действие без прогресса: итог — в журнале и уведомлении.</summary>
    public static void Quick(string title, Action work)
    {
        // Refuses while RunAsync is busy but never sets Busy itself, and the work runs on the
        // calling thread.
        if (Busy) { Notify(Lang.F("Занято: {0}", BusyText), Level.Warn); return; }
        UI(delegate { Started?.Invoke(); });
        try { work(); Notify(Lang.F("Готово: {0}", title), Level.Ok); }
        catch (Exception ex) { Notify(Lang.F("{0}: {1}", title, ex.Message), Level.Bad); }
        // Runs whether the work succeeded or threw, so views re-read their state in both cases.
        Changed();
    }

    public static void Notify(string text, Level level = Level.Note)
    {
        // Translated before logging, so the log and Notice carry the same string; any level other
        // than Ok, Warn or Bad is logged as Info.
        text = Lang.T(text);
        switch (level)
        {
            case Level.Ok: Log.Ok(text); break;
            case Level.Warn: Log.Warn(text); break;
            case Level.Bad: Log.Error(text); break;
            default: Log.Info(text); break;
        }
        UI(delegate { Notice?.Invoke(text, level); });
    }
}
