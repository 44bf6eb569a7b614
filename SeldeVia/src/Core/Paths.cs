/*
 * Resolves the folders the program reads and writes. Root is fixed once, when the type is first
 * used: a BRITEREL_SYSTEM_ROOT variable naming an existing folder wins; otherwise the search
 * climbs from the executable's folder to the first ancestor holding Start.exe or
 * Source\SeldeVia.csproj, and falls back to the executable's folder. State, Config, Logs and
 * Downloads create their folder each time they are read, while Presets, PortableDefault and Data
 * only build paths. Data is under App, not Root.
 */
using System;
using System.IO;

namespace SeldeVia.Core;

public static class Paths
{
    public static string App { get; } = AppContext.BaseDirectory.TrimEnd('\\', '/');

    public static string Root { get; } = FindRoot();

    private static string FindRoot()
    {
        var env = Environment.GetEnvironmentVariable("BRITEREL_SYSTEM_ROOT");
        if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env)) return Path.GetFullPath(env);
        // The folder that carries Start.exe - light or full - is the package.
        for (var dir = new DirectoryInfo(App); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "Start.exe"))) return dir.FullName;
            if (File.Exists(Path.Combine(dir.FullName, "Source", "SeldeVia.csproj"))) return dir.FullName;
        }
        return App;
    }

    /// <summary>Внутреннее состояние - не рядом с пользовательскими настройками.</summary>
    public static string State => Ensure(Path.Combine(Root, "._runtime"));
    public static string Config => Ensure(Path.Combine(Root, "config"));
    public static string Logs => Ensure(Path.Combine(State, "logs"));
    public static string Downloads => Ensure(Path.Combine(Root, "Download"));
    public static string Presets => Path.Combine(Root, "Presets");

    public static string PortableDefault(string name) => Path.Combine(Root, "Portable", name);
    public static string Data(string name) => Path.Combine(App, "config", name);

    /// <summary>
    /// Local time to the second makes the name, so two logs for the same what started within one
    /// second get the same path.
    /// </summary>
    public static string InstallerLog(string what) => Path.Combine(Logs, $"{what}-{DateTime.Now:yyyy-MM-dd_HHmmss}.log");

    private static string Ensure(string dir) { Directory.CreateDirectory(dir); return dir; }
}
