/*
 * Writes UTF-8 text without a byte order mark into path.tmp, then moves that over the target, so a
 * failed write leaves the existing file untouched.
 */
using System.IO;
using System.Text;

namespace SeldeVia.Core;

public static class SafeFile
{
    private static readonly UTF8Encoding Utf8 = new(false);

    public static void WriteAllText(string path, string text)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, Utf8);
        File.Move(tmp, path, overwrite: true);
    }
}
