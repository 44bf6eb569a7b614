using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVia.Core;

/// Что помнится между запусками. Лежит в папке config сборки, чтобы переносное
/// оставалось переносным целиком.
public sealed class Settings {
    public string Language { get; set; } = "";              // "" — как в системе
    public string Theme { get; set; } = "dark";
    public string Section { get; set; } = "pwsh";
    public bool JournalOpen { get; set; } = true;
    public int JournalHeight { get; set; } = 240;
    public bool CheckOnStart { get; set; } = true;
    public int FontStep { get; set; }

    /// Режим установки по пакетам: "portable" / "system".
    public Dictionary<string, string> Modes { get; set; } = new();

    /// Переносная папка — своя у каждого пакета.
    public Dictionary<string, string> Folders { get; set; } = new();

    /// Простые галочки; хранятся только отклонения от стартового значения.
    public Dictionary<string, bool> Options { get; set; } = new();

    /// VS Code: "system" или "portable"; отмеченные расширения хранятся
    /// раздельно — включённые и выключенные.
    public string VsCodeKind { get; set; } = "system";
    public List<string> ExtensionsOn { get; set; } = new();
    public List<string> ExtensionsOff { get; set; } = new();

    /// <summary>
    /// Any stored value other than "portable", and a missing key, reads as "system".
    /// </summary>
    public string Mode(string kit) => Modes.TryGetValue(kit, out var m) && m == "portable" ? "portable" : "system";
    /// <summary>
    /// Every setter saves at once, so each change reaches disk without a separate save step.
    /// </summary>
    public void SetMode(string kit, string mode) { Modes[kit] = mode == "portable" ? "portable" : "system"; Save(); }

    public string Folder(string key, string fallback) =>
        Folders.TryGetValue(key, out var f) && !string.IsNullOrWhiteSpace(f) ? f : fallback;
    public void SetFolder(string key, string path) {
        // Blank clears the entry so Folder falls back to the caller's default.
        if (string.IsNullOrWhiteSpace(path)) Folders.Remove(key); else Folders[key] = path.Trim();
        Save();
    }

    public bool Option(string key, bool fallback) => Options.TryGetValue(key, out var v) ? v : fallback;
    public void SetOption(string key, bool value, bool fallback) {
        // Storing only deviations lets a changed default take effect for users who never touched
        // the option.
        if (value == fallback) Options.Remove(key); else Options[key] = value;
        Save();
    }

    /// <summary>
    /// JsonIgnore keeps this derived value out of settings.json.
    /// </summary>
    [JsonIgnore] public string LanguageInUse => LanguageFor(Language, System.Globalization.CultureInfo.CurrentUICulture);

    /// Явно выбранный язык; иначе русский для русской системы и английский для прочих.
    public static string LanguageFor(string chosen, System.Globalization.CultureInfo system) => chosen switch {
        "ru" => "ru",
        "en" => "en",
        _ => system.TwoLetterISOLanguageName.Equals("ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en",
    };

    private static string SettingsFile => Path.Combine(Paths.Config, "settings.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static Settings Load() {
        // An unreadable or corrupt file gives defaults instead of an error; a JSON null also
        // yields new settings.
        try { if (System.IO.File.Exists(SettingsFile)) return JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(SettingsFile)) ?? new(); }
        catch { }
        return new Settings();
    }

    public void Save() {
        // A write failure is only logged, so the in-memory settings can differ from the file until
        // the next successful save.
        try { SafeFile.WriteAllText(SettingsFile, JsonSerializer.Serialize(this, JsonOptions)); }
        catch (Exception e) { Log.Warn("settings: " + e.Message); }
    }
}
