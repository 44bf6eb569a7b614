/*
 * Reads the state of a Windows service by calling advapi32 directly. The code opens the local
 * service manager with connect rights, then the service with query-status rights, reads
 * CurrentState and turns it into a name. Handles are closed in reverse order in finally blocks. A
 * missing service gives "" so callers can tell it apart from "UNKNOWN".
 */
using System.Runtime.InteropServices;

namespace SeldeVia.Core;

/// P/Invoke к диспетчеру служб Windows (OpenSCManager / OpenService / QueryServiceStatus):
/// состояние службы без запуска внешних процессов.
public static class Scm {
    /// <summary>
    /// Must match the native SERVICE_STATUS layout, which is seven 32-bit fields in this order;
    /// only CurrentState is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    /// <summary>
    /// SetLastError is needed so Marshal.GetLastWin32Error can tell why opening failed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Only the rights needed to read status are requested.
    /// </summary>
    private const uint ManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const int ErrorServiceDoesNotExist = 1060;

    /// <summary>
    /// Native state codes 1–7; any other value becomes "UNKNOWN".
    /// </summary>
    private static string Name(uint state) => state switch {
        1 => "STOPPED",
        2 => "START_PENDING",
        3 => "STOP_PENDING",
        4 => "RUNNING",
        5 => "CONTINUE_PENDING",
        6 => "PAUSE_PENDING",
        7 => "PAUSED",
        _ => "UNKNOWN",
    };

    /// Строковое состояние службы: RUNNING / STOPPED / … / "" если службы нет / UNKNOWN
    /// если не удалось ни открыть диспетчер, ни запросить статус службы.
    public static string State(string service) {
        // Null machine and database mean the local computer and its default service database.
        var manager = OpenSCManagerW(null, null, ManagerConnect);
        if (manager == IntPtr.Zero) return "UNKNOWN";
        try {
            var handle = OpenServiceW(manager, service, ServiceQueryStatus);
            // The error code is read right after the failed call, before CloseServiceHandle in the
            // finally block can overwrite it.
            if (handle == IntPtr.Zero) return Marshal.GetLastWin32Error() == ErrorServiceDoesNotExist ? "" : "UNKNOWN";
            try {
                return QueryServiceStatus(handle, out var status) ? Name(status.CurrentState) : "UNKNOWN";
            } finally { CloseServiceHandle(handle); }
        } finally { CloseServiceHandle(manager); }
    }
}
