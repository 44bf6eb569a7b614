namespace SeldeVia;

/// <summary>
/// "--shots &lt;dir&gt;": the window opens each page in turn and saves a picture of it into this folder.
/// </summary>
public static class DevShots
{
    public static string? Dir { get; set; }
}
