namespace SeldeVia.Kits;

// SKELETON (baseline only): the localai helper replaces this file.
public static class LocalAiStorage
{
    public sealed record Volume(string Folder);
    public static Task<Volume?> SuggestAsync(CancellationToken cancel) => throw new NotImplementedException();
    public static DriveInfo DataDrive(string? path) => throw new NotImplementedException();
}
