using System.Globalization;
using System.Runtime.CompilerServices;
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
    private static Dictionary<string, string>? _english;
    private static string? _language;
    private static readonly ConditionalWeakTable<TextBlock, string> Sources = new();
    private static readonly List<WeakReference<TextBlock>> Followed = new();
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
                if (weak.TryGetTarget(out var block) && Sources.TryGetValue(block, out var source)) Show(block, source);
                else Followed.Remove(weak);
            Changed?.Invoke();
        }
    }

    private static Dictionary<string, string> English => _english ??= Load();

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
    public static void Follow(TextBlock block)
    {
        if (!Sources.TryGetValue(block, out _))
        {
            Followed.Add(new WeakReference<TextBlock>(block));
            block.PropertyChanged += (_, e) =>
            {
                if (e.Property == TextBlock.TextProperty && !_setting) Show(block, block.Text ?? "");
            };
        }
        Show(block, block.Text ?? "");
    }

    private static void Show(TextBlock block, string source)
    {
        Sources.AddOrUpdate(block, source);
        _setting = true;
        try { block.Text = T(source); }
        finally { _setting = false; }
    }

    /// <summary>Translates a freshly built tree: its text blocks (which then follow), plain-text contents, tips and placeholders.</summary>
    public static void Walk(Control root)
    {
        foreach (var node in new ILogical[] { root }.Concat(root.GetLogicalDescendants()))
        {
            if (node is TextBlock block) Follow(block);
            else if (node is ContentControl { Content: string text } content) content.Content = T(text);
            if (node is Control control && ToolTip.GetTip(control) is string tip) ToolTip.SetTip(control, T(tip));
            if (node is TextBox { PlaceholderText: { } hint } box) box.PlaceholderText = T(hint);
            if (node is ComboBox { PlaceholderText: { } pick } combo) combo.PlaceholderText = T(pick);
        }
    }
}
