using System;
using System.Runtime.InteropServices;

namespace SeldeVia.Core;

/// <summary>
/// Service state read straight from the service control manager. It asks the system,
/// so a background no longer says a process is alive when it is not - the dead one
/// that was left behind after a crash is a stopped service, and is shown as one.
/// </summary>
public static class Scm
{
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        /// <summary>
        /// Field order follows SERVICE_STATUS. CurrentState has to stay second to be read
        /// correctly.
        /// </summary>
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManagerW(string machine, string database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Only the connect and query-status rights are requested, since a state read needs no more.
    /// </summary>
    private const uint ManagerConnect = 0x0001, ServiceQueryStatus = 0x0004;
    private const int ErrorServiceDoesNotExist = 1060;

    /// <summary>
    /// These are the service state codes 1-7 that SERVICE_STATUS reports.
    /// </summary>
    private static string Name(uint state) => state switch
    {
        1 => "STOPPED",
        2 => "START_PENDING",
        3 => "STOP_PENDING",
        4 => "RUNNING",
        5 => "CONTINUE_PENDING",
        6 => "PAUSE_PENDING",
        7 => "PAUSED",
        _ => "UNKNOWN",
    };

    /// <summary>"" when the service is not installed, UNKNOWN when the manager refuses.</summary>
    public static string State(string service)
    {
        var manager = OpenSCManagerW(null, null, ManagerConnect);
        if (manager == IntPtr.Zero) return "UNKNOWN";
        try
        {
            var handle = OpenServiceW(manager, service, ServiceQueryStatus);
            if (handle == IntPtr.Zero)
                return Marshal.GetLastWin32Error() == ErrorServiceDoesNotExist ? "" : "UNKNOWN";
            // The service handle is closed before the manager handle in the outer finally.
            try { return QueryServiceStatus(handle, out var status) ? Name(status.CurrentState) : "UNKNOWN"; }
            finally { CloseServiceHandle(handle); }
        }
        finally { CloseServiceHandle(manager); }
    }
}
