namespace SeldeVia.Core;

/// Запись файла без риска оставить полузаписанный: пишем во временный и переименовываем.
public static class SafeFile {
    public static void WriteAllText(string path, string text) {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // A fixed ".tmp" name means two concurrent writers to the same path would share one
        // temporary file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, Utf8);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// No BOM is written, so readers that do not expect a byte-order mark still parse the file.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);
}
