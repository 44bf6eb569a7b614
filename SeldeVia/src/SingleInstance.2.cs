/*
 * Keeps one running copy per program directory. Claim takes a named mutex in the session
 * namespace; a later start signals a named event instead and reports false. In the first copy,
 * Listen waits on that event on a background thread and calls a show action for each signal.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SeldeVia.Core;

namespace SeldeVia;

internal static class SingleInstance
{
    private static Mutex? _mutex;
    private static EventWaitHandle? _show;

    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>Имя зависит от каталога программы: копии из разных каталогов не мешают друг другу.</summary>
    private static string Name()
    {
        // Trailing separators are trimmed and case is lowered, so "C:\App\" and "c:\app" give the
        // same name.
        var root = Path.GetFullPath(Paths.Root).TrimEnd('\\', '/').ToLowerInvariant();
        // Only the first 16 hex characters (8 bytes) of the SHA-256 hash are kept.
        return "Local\\SeldeVia-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root))).Substring(0, 16);
    }

    /// <summary>Первый запуск занимает имя. Повторный будит первый и уходит.</summary>
    public static bool Claim()
    {
        // Any failure in creating or opening the handles lets the program start as if it were the
        // first copy.
        try
        {
            var name = Name();
            _mutex = new Mutex(true, name, out var created);
            if (created)
            {
                _show = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-show");
                return true;
            }
            _mutex.Dispose();
            _mutex = null;
            // -1 lets any process, the first copy included, bring its window to the front once it
            // is woken.
            AllowSetForegroundWindow(-1);
            if (EventWaitHandle.TryOpenExisting(name + "-show", out var signal))
                using (signal) signal.Set();
            return false;
        }
        catch { return true; }
    }

    public static void Listen(Action show)
    {
        var signal = _show;
        // There is nothing to wait on when Claim did not create the event, for example when it was
        // skipped or failed.
        if (signal == null) return;
        // The auto-reset event wakes one wait per Set, and show runs on this background thread,
        // not the UI thread.
        new Thread(() =>
        {
            while (signal.WaitOne()) show();
        }) { IsBackground = true, Name = "a second start" }.Start();
    }
}
