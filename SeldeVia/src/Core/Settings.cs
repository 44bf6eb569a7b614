/*
 * Holds the user's preferences, stored as indented JSON in settings.json under the Config folder.
 * Load returns defaults when the file is missing, unreadable or deserializes to null. Each Set
 * method changes one entry and then saves the whole object. The getters normalize what they read:
 * Mode yields only "portable" or "system", Folder treats a blank path as missing, and Option falls
 * back when the key is absent.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVia.Core;

public sealed class Settings
{
    public string Language { get; set; } = "";
    public string Theme { get; set; } = "dark";
    public int FontStep { get; set; }
    public string Section { get; set; } = "pwsh";
    public bool JournalOpen { get; set; } = true;
    public int JournalHeight { get; set; } = 240;
    public int JournalWidth { get; set; } = 300;
    /// <summary>Узкий боковой путь: только значки, без наполнения карточек.</summary>
    public bool CompactNavigation { get; set; }
    public Dictionary<string, string> Modes { get; set; } = new();
    public Dictionary<string, string> Folders { get; set; } = new();
    public Dictionary<string, bool> Options { get; set; } = new();
    public bool CheckOnStart { get; set; } = true;
    public string VsCodeKind { get; set; } = "system";
    public string PythonLine { get; set; } = "3.12";
    /// <summary>
    /// Первый набор Python, а не второй: тот занят окружением под VapourSynth и встаёт
    /// вторым, так что на машине со старым 3.12 по умолчанию выходил не новый Python,
    /// а этот закреплённый фаворит таблицы PEP514.
    /// </summary>
    public string PythonPrimary { get; set; } = "3.12";
    public List<string> ExtensionsOn { get; set; } = new();
    public List<string> ExtensionsOff { get; set; } = new();

    /// <summary>
    /// Any stored value other than "portable", and a kit with no entry, both read as "system".
    /// </summary>
    public string Mode(string kit) => Modes.TryGetValue(kit, out var mode) && mode == "portable" ? "portable" : "system";

    public void SetMode(string kit, string mode)
    {
        Modes[kit] = mode == "portable" ? "portable" : "system";
        Save();
    }

    public string Folder(string key, string fallback) => Folders.TryGetValue(key, out var path) && !string.IsNullOrWhiteSpace(path) ? path : fallback;

    public void SetFolder(string key, string path)
    {
        // A blank path removes the key, so Folder returns the caller's fallback again.
        if (string.IsNullOrWhiteSpace(path)) Folders.Remove(key);
        else Folders[key] = path.Trim();
        Save();
    }

    public bool Option(string key, bool fallback) => Options.TryGetValue(key, out var value) ? value : fallback;

    public void SetOption(string key, bool value, bool fallback)
    {
        // A value equal to the fallback is removed, not stored. For example, SetOption("x", true,
        // true) drops x, so a later Option("x", false) returns false.
        if (value == fallback) Options.Remove(key);
        else Options[key] = value;
        Save();
    }

    /// <summary>
    /// JsonIgnore keeps the resolved language out of the file, so only the user's own choice is
    /// saved.
    /// </summary>
    [JsonIgnore]
    public string LanguageInUse => LanguageFor(Language, System.Globalization.CultureInfo.CurrentUICulture);

    /// <summary>
    /// With chosen "" and a ru-RU culture the result is "ru"; with chosen "de" on a de-DE system it
    /// is "en".
    /// </summary>
    public static string LanguageFor(string chosen, System.Globalization.CultureInfo system) => chosen switch
    {
        "ru" => "ru",
        "en" => "en",
        _ => system.TwoLetterISOLanguageName.Equals("ru", System.StringComparison.OrdinalIgnoreCase) ? "ru" : "en"
    };

    private static string SettingsFile => Path.Combine(Paths.Config, "settings.json");

    public static Settings Load()
    {
        // A parse error also gives defaults, and the next Save then overwrites the bad file.
        try { if (File.Exists(SettingsFile)) return JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile)) ?? new Settings(); }
        catch { }
        return new Settings();
    }

    public void Save()
    {
        // Failures are only logged, so no Set method throws when the file cannot be written.
        try { SafeFile.WriteAllText(SettingsFile, JsonSerializer.Serialize(this, JsonOptions)); }
        catch (System.Exception exception) { Log.Warn("settings: " + exception.Message); }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
