/*
 * Finds the application folder and the build root once, when the type is first used, and builds
 * every other path from them. State, Config, Logs and Downloads create their folder on each
 * access. Presets, PortableDefault and Data only compose a path.
 */
namespace SeldeVia.Core;

/// Где что лежит.
///
/// Корень сборки ищется вверх от папки приложения, а не считается по глубине:
/// так пакет можно переложить без правки кода.
public static class Paths {
    public static string App { get; } = AppContext.BaseDirectory.TrimEnd('\\', '/');
    public static string Root { get; } = FindRoot();

    private static string FindRoot() {
        // The environment variable wins only if it names a folder that exists; otherwise the
        // search below runs.
        var forced = Environment.GetEnvironmentVariable("BRITEREL_SYSTEM_ROOT");
        if (!string.IsNullOrWhiteSpace(forced) && Directory.Exists(forced)) return Path.GetFullPath(forced);
        // Walks up from the application folder to the drive root and takes the first folder with
        // Start.exe or Source\SeldeVia.csproj; if none is found, the application folder itself is
        // the root.
        for (var dir = new DirectoryInfo(App); dir is not null; dir = dir.Parent) {
            if (File.Exists(Path.Combine(dir.FullName, "Start.exe")) ||
                File.Exists(Path.Combine(dir.FullName, "Source", "SeldeVia.csproj"))) return dir.FullName;
        }
        return App;
    }

    public static string State    => Ensure(Path.Combine(Root, "._runtime"));
    public static string Config   => Ensure(Path.Combine(Root, "config"));
    public static string Logs     => Ensure(Path.Combine(State, "logs"));
    public static string Downloads => Ensure(Path.Combine(Root, "Download")); // скачанные установщики
    public static string Presets  => Path.Combine(Root, "Presets");
    public static string PortableDefault(string name) => Path.Combine(Root, "Portable", name);
    /// Данные в папке config рядом с приложением.
    public static string Data(string name) => Path.Combine(App, "config", name);

    /// <summary>
    /// The name has second-level precision, so two calls with the same name within one second
    /// return the same path.
    /// </summary>
    public static string InstallerLog(string what) =>
        Path.Combine(Logs, $"{what}-{DateTime.Now:yyyy-MM-dd_HHmmss}.log");

    private static string Ensure(string dir) { Directory.CreateDirectory(dir); return dir; }
}
