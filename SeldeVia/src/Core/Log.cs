using System.Text;

namespace SeldeVia.Core;

/// <summary>
/// The journal: every line goes to <see cref="Line"/> (the window's journal, the command line's console) and to
/// a daily file under <see cref="Paths.Logs"/>.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>Time, level and text of each line as it is written.</summary>
    public static event Action<DateTime, LogLevel, string>? Line;

    public static string File => Path.Combine(Paths.Logs, $"seldevia-{DateTime.Now:yyyy-MM-dd}.log");

    public static void Info(string text) => Write(LogLevel.Info, text);
    public static void Ok(string text) => Write(LogLevel.Ok, text);
    public static void Warn(string text) => Write(LogLevel.Warn, text);
    public static void Error(string text) => Write(LogLevel.Error, text);
    public static void Step(string text) => Write(LogLevel.Step, text);
    public static void Raw(string text) => Write(LogLevel.Raw, text);

    private static void Write(LogLevel level, string text)
    {
        var at = DateTime.Now;
        lock (Gate)
        {
            // A journal that cannot be written must not stop the work it describes.
            try { System.IO.File.AppendAllText(File, $"{at:HH:mm:ss} {level,-5} {text}{Environment.NewLine}", Encoding.UTF8); }
            catch { }
        }
        Line?.Invoke(at, level, text);
    }
}
