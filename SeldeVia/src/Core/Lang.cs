using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace SeldeVia.Core;

/// <summary>
/// The interface language. The code writes its texts in Russian; in English they are looked up in the table
/// embedded as SeldeVia.Core.Lang.en.json (Russian text → English). A text the table lacks shows as it is.
/// </summary>
public static class Lang
{
    private static Dictionary<string, string>? _english, _russian;
    private static string? _language;
    /// <summary>The source text of each followed property, per control.</summary>
    private static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<AvaloniaProperty, string>> Sources = new();
    private static readonly List<WeakReference<AvaloniaObject>> Followed = new();
    private static bool _setting;

    /// <summary>The language switched: views rebuild or re-read their texts.</summary>
    public static event Action? Changed;

    /// <summary>"ru" or "en": Settings.LanguageInUse unless switched since.</summary>
    public static string Language
    {
        get => _language ??= Settings.Load().LanguageInUse;
        set
        {
            if (_language == value) return;
            _language = value;
            foreach (var weak in Followed.ToArray())
                if (weak.TryGetTarget(out var target) && Sources.TryGetValue(target, out var texts))
                    foreach (var (property, source) in texts.ToArray()) Show(target, texts, property, source);
                else Followed.Remove(weak);
            // Every view follows the switch, even when another one fails; the first failure is raised after.
            Exception? failed = null;
            foreach (var follow in Changed?.GetInvocationList() ?? [])
                try { ((Action)follow)(); }
                catch (Exception error) { failed ??= error; }
            if (failed != null) ExceptionDispatchInfo.Throw(failed);
        }
    }

    private static Dictionary<string, string> English => _english ??= Load();

    /// <summary>English → Russian: a text a view translated itself is followed by its Russian source.</summary>
    private static Dictionary<string, string> Russian => _russian ??= English
        .GroupBy(pair => pair.Value).ToDictionary(group => group.Key, group => group.First().Key);

    private static Dictionary<string, string> Load()
    {
        using var stream = typeof(Lang).Assembly.GetManifestResourceStream("SeldeVia.Core.Lang.en.json");
        return stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }

    public static string T(string text)
        => Language == "en" && English.TryGetValue(text, out var english) ? english : text;

    public static string F(string format, params object?[] args)
        => string.Format(CultureInfo.CurrentCulture, T(format), args);

    /// <summary>Keeps the block in the interface language: now, whenever its text is set, and on a switch.</summary>
    public static void Follow(TextBlock block) => Follow(block, TextBlock.TextProperty, block.Text ?? "");

    /// <summary>Keeps a text property in the interface language: a text set since is its new source, anything
    /// else ends the following.</summary>
    private static void Follow(AvaloniaObject target, AvaloniaProperty property, string text)
    {
        if (!Sources.TryGetValue(target, out var texts))
        {
            Sources.Add(target, texts = new());
            Followed.Add(new WeakReference<AvaloniaObject>(target));
            target.PropertyChanged += (_, e) =>
            {
                if (_setting || !texts.ContainsKey(e.Property)) return;
                if (e.NewValue is string changed) Show(target, texts, e.Property, changed);
                else if (e.Property == TextBlock.TextProperty) Show(target, texts, e.Property, "");
                else texts.Remove(e.Property);
            };
        }
        // A property already followed shows what it shows from its kept source.
        Show(target, texts, property, texts.TryGetValue(property, out var source) ? source : text);
    }

    private static void Show(AvaloniaObject target, Dictionary<AvaloniaProperty, string> texts, AvaloniaProperty property, string source)
    {
        if (!English.ContainsKey(source)) source = Russian.GetValueOrDefault(source, source);
        texts[property] = source;
        _setting = true;
        try { target.SetValue(property, T(source)); }
        finally { _setting = false; }
    }

    /// <summary>Translates a freshly built tree: its text blocks (which then follow), plain-text contents, tips and placeholders.</summary>
    public static void Walk(Control root)
    {
        foreach (var node in new ILogical[] { root }.Concat(root.GetLogicalDescendants()))
        {
            if (node is TextBlock block) Follow(block);
            else if (node is ContentControl { Content: string text } content) Follow(content, ContentControl.ContentProperty, text);
            if (node is Control control && ToolTip.GetTip(control) is string tip) Follow(control, ToolTip.TipProperty, tip);
            if (node is TextBox { PlaceholderText: { } hint } box) Follow(box, TextBox.PlaceholderTextProperty, hint);
            if (node is ComboBox { PlaceholderText: { } pick } combo) Follow(combo, ComboBox.PlaceholderTextProperty, pick);
        }
    }
}
