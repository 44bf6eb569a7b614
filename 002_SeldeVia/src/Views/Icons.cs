namespace SeldeVia.Views;

// SKELETON (baseline only): the window helper replaces this file.
public static class Icons
{
    public static readonly Dictionary<string, string> Lucide = new();
    public static readonly Dictionary<string, (string Hex, string Data)> Brands = new();
    public static readonly Dictionary<string, IEnumerable<(string Hex, string Data)>> Logos = new();
}
