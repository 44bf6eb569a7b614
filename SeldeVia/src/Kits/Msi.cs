/*
 * Reads the ProductVersion value of an MSI package through Windows Installer calls in msi.dll.
 * Each step returns an empty string on a nonzero status or an exception. A finally block then
 * closes every handle that was actually opened.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SeldeVia.Kits;

// Minimal MSI reader - just enough to get the ProductVersion property out
// of a package.  Reading through the Windows Installer API avoids taking a
// dependency on a third-party MSI library.
public static class Msi
{
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string path, nint persist, out nint handle);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(nint database, string query, out nint view);

    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(nint view, nint record);

    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(nint view, out nint record);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(nint record, uint field, StringBuilder value, ref uint size);

    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(nint handle);

    public static string ProductVersion(string path)
    {
        // All handles start at zero so the finally block can tell which ones were obtained before
        // a failure.
        nint db = nint.Zero, view = nint.Zero, rec = nint.Zero;
        try
        {
            if (MsiOpenDatabase(path, nint.Zero, out db) != 0) { return ""; }
            // If the package has no ProductVersion row, the fetch below fails and the method
            // returns empty.
            if (MsiDatabaseOpenView(db, "SELECT `Value` FROM `Property` WHERE `Property`='ProductVersion'", out view) != 0) { return ""; }
            if (MsiViewExecute(view, nint.Zero) != 0) { return ""; }
            if (MsiViewFetch(view, out rec) != 0) { return ""; }
            // A value longer than this buffer makes the read fail, and the method returns empty
            // instead of retrying.
            uint size = 256;
            var sb = new StringBuilder((int)size);
            return MsiRecordGetString(rec, 1, sb, ref size) == 0 ? sb.ToString() : "";
        }
        catch
        {
            return "";
        }
        finally
        {
            // Handles are closed in reverse order of opening: record, then view, then database.
            if (rec != nint.Zero) { MsiCloseHandle(rec); }
            if (view != nint.Zero) { MsiCloseHandle(view); }
            if (db != nint.Zero) { MsiCloseHandle(db); }
        }
    }
}
