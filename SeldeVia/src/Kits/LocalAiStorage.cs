using SeldeVia.Core;

namespace SeldeVia.Kits;

/// <summary>Папка весов и вспомогательных файлов local AI: на готовом локальном диске, лучше не
/// системном.</summary>
public static class LocalAiStorage
{
    public sealed record Volume(string Folder);

    /// <summary>
    /// Decimal gigabytes, as the pages show them: room for a few models.
    /// </summary>
    const long Room = 50_000_000_000;

    /// <summary>
    /// A LocalAI folder at the root of a ready fixed drive with at least 50 GB free. A drive other
    /// than the system one wins; among those, the one with the most free space. Null when no drive
    /// has room.
    /// </summary>
    public static Task<Volume?> SuggestAsync(CancellationToken cancel) => Task.Run(() =>
    {
        var system = Path.GetPathRoot(Environment.SystemDirectory);
        DriveInfo? best = null;
        foreach (var drive in DriveInfo.GetDrives())
        {
            cancel.ThrowIfCancellationRequested();
            // A drive that cannot be read is skipped, not reported.
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady || !drive.RootDirectory.Exists || drive.AvailableFreeSpace < Room) continue;
                if (best is null || (best.Name != system, best.AvailableFreeSpace).CompareTo((drive.Name != system, drive.AvailableFreeSpace)) < 0) best = drive;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return best is null ? null : new Volume(Path.Combine(best.RootDirectory.FullName, "LocalAI"));
    }, cancel);

    /// <summary>
    /// The drive of a folder or file for weights: a full path, not a drive root, on a ready fixed
    /// drive. The folder itself need not exist yet.
    /// </summary>
    public static DriveInfo DataDrive(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new IOException(Lang.T("Нужен полный путь к папке на локальном диске."));
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)!;
        if (root.TrimEnd('\\').Equals(full.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new IOException(Lang.T("корень диска не годится: выберите папку"));
        DriveInfo? drive = null;
        // A network share has no drive letter, and DriveInfo rejects it with ArgumentException.
        try { drive = new DriveInfo(root); }
        catch (ArgumentException) { }
        if (drive is not { DriveType: DriveType.Fixed, IsReady: true })
            throw new IOException(Lang.F("{0}: нужен готовый локальный диск, не сетевой и не съёмный.", root));
        return drive;
    }
}
