using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia;

/// <summary>
/// One running copy per install. A second launch starts no GUI: it signals the first copy through an event and
/// the existing window comes forward. The mutex and event are per session and per folder, named from a hash of
/// the install folder.
/// </summary>
internal static class SingleInstance
{
    private static Mutex? _mutex;                  // the lifetime is the process's: the kernel frees it on exit
    private static EventWaitHandle? _show;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);   // -1: any process (the first copy may be elevated)

    /// <summary>
    /// The path is normalised first, so "C:\Tools\WV\" and "c:\tools\wv" give the same name.
    /// "Local\" scopes the name to the login session, and 16 hex characters keep the first 8 bytes
    /// of the hash.
    /// </summary>
    private static string Name()
    {
        var folder = Path.GetFullPath(Paths.Root).TrimEnd('\\', '/').ToLowerInvariant();
        return @"Local\SeldeVia-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(folder)))[..16];
    }

    /// <summary>False when a copy of this install is already running — it raises its window and the second process ends.</summary>
    public static bool Claim()
    {
        try
        {
            var name = Name();
            // With initiallyOwned true, owner is false only when another process already created
            // the mutex under this name.
            _mutex = new Mutex(true, name, out var owner);
            if (owner)
            {
                // Only the owner creates the event. AutoReset means each Set releases one wait, so
                // each later launch raises the window once.
                _show = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-show");
                return true;
            }
            _mutex.Dispose();
            _mutex = null;
            // This is called before signalling, so the first copy may take the foreground when it
            // raises its window.
            AllowSetForegroundWindow(-1);
            // If the first copy has not created the event yet, no signal is sent, but this launch
            // still ends.
            if (EventWaitHandle.TryOpenExisting(name + "-show", out var existing))
                using (existing) existing.Set();
            return false;
        }
        catch
        {
            return true;    // a refused event: start normally rather than refuse over plumbing
        }
    }

    /// <summary>Runs on a background thread for the whole process life: each signal means another launch of this
    /// install, and <paramref name="show"/> reacts to it.</summary>
    public static void Listen(Action show)
    {
        var signal = _show;
        // There is no event when Claim was skipped or threw, so there is nothing to wait on.
        if (signal is null) return;
        // The show callback runs on this background thread, not the UI thread, so it must marshal
        // any UI work itself.
        new Thread(() => { while (signal.WaitOne()) show(); }) { IsBackground = true, Name = "a second start" }.Start();
    }
}
