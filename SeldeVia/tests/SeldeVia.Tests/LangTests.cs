/*
 * Checks Lang's Russian-to-English table and its language switch. The scan takes each source file
 * the project compiles, masks comments and literals so only code is left, joins literals
 * concatenated with +, finds each Lang.T and Lang.F call by bracket depth, and checks the Russian
 * texts in its argument against the embedded English table, format items included. The UI-thread
 * tests change the process-wide Lang.Language and restore it afterwards.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using SeldeVia.Core;
using Xunit;

namespace SeldeVia.Tests;

[CollectionDefinition("Lang", DisableParallelization = true)]
public sealed class LangCollection
{
    // The tests read the code's own (Russian) texts: the language would otherwise follow this machine's, English.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Russian() => Lang.Language = "ru";
}

/// <summary>The English table (Core/Lang.en.json, embedded) against the Russian texts the built code hands to Lang.</summary>
[Collection("Lang")]
public sealed class LangTests
{
    /// <summary>
    /// Start and End are offsets into the source, with End just past the closing quote; Text is the
    /// decoded content, without what the holes of an interpolated string held.
    /// </summary>
    private sealed record Literal(int Start, int End, string Text, bool Interpolated);

    /// <summary>
    /// Items sorts the matches, so "{0} из {1:N1}" and "{1:N1} of {0}" hold the same items; only a
    /// missing, extra or reformatted item counts as a fault.
    /// </summary>
    private static readonly Regex FormatItem = new(@"\{\d+[^}]*\}");
    private static readonly Regex Russian = new(@"[\u0400-\u04FF]");

    [Fact]
    public void EveryRussianLiteralPassedToLangHasAnEnglishEntry()
    {
        using var stream = typeof(Lang).Assembly.GetManifestResourceStream("SeldeVia.Core.Lang.en.json");
        Assert.NotNull(stream);
        var table = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        var faults = new List<string>();
        var checkedTexts = 0;
        foreach (var file in BuiltSources())
        {
            var source = File.ReadAllText(file);
            // The lexer overwrites this copy in place, so the masked code keeps every offset of
            // the source.
            var code = source.ToCharArray();
            var literals = new List<Literal>();
            var at = 0;
            Lex(source, code, literals, ref at, false);
            var masked = new string(code);
            var groups = Fold(masked, literals);
            // Bare T(/F( only where the file imports Lang with `using static`.
            var calls = new Regex(masked.Contains("using static SeldeVia.Core.Lang;")
                ? @"\bLang\.([TF])\(|(?<![\w.])([TF])\(" : @"\bLang\.([TF])\(");
            foreach (Match call in calls.Matches(masked))
            {
                var open = call.Index + call.Length;
                // For F, only the first argument (the format) is a table key: in Lang.F("Занято:
                // {0}", Lang.F(...)) the scan stops at the comma, and the nested call is matched
                // on its own.
                var end = ArgumentEnd(masked, open, call.Value.EndsWith("F("));
                // Only groups that begin inside the argument and contain a Cyrillic letter are
                // checked; Latin-only texts need no entry.
                foreach (var g in groups.Where(g => g.Start >= open && g.Start < end && Russian.IsMatch(g.Text)))
                {
                    string where() => $"{Path.GetFileName(file)}:{source[..g.Start].Count(c => c == '\n') + 1}";
                    checkedTexts++;
                    // An interpolated text cannot be a fixed key, so it is reported instead of
                    // looked up.
                    if (g.Interpolated) faults.Add($"{where()} interpolated text goes to Lang: {g.Text}");
                    else if (!table.TryGetValue(g.Text, out var english)) faults.Add($"{where()} no English entry: {g.Text}");
                    else if (!Items(g.Text).SequenceEqual(Items(english)))
                        faults.Add($"{where()} format items differ: {g.Text} => {english}");
                }
            }
        }
        // The lower bound guards against a scan that silently finds nothing and so reports no
        // faults.
        Assert.True(checkedTexts > 500, $"only {checkedTexts} texts found: the scan missed the calls");
        Assert.True(faults.Count == 0, string.Join("\n", faults));
    }

    // On the UI thread: switching the language re-sets the text of blocks that other tests' windows left following.
    [AvaloniaFact]
    public void TranslatesInEnglishAndPassesThroughInRussian()
    {
        var settings = new Settings { Language = "en" };
        var before = Lang.Language;
        try
        {
            Switch(settings.LanguageInUse);
            Assert.Equal("INSTALL", Lang.T("УСТАНОВИТЬ"));
            // The inner call is translated first, and the outer one then takes its English result
            // as the argument.
            Assert.Equal("Busy: Git: unpacking", Lang.F("Занято: {0}", Lang.F("{0}: распаковка", "Git")));
            Assert.Equal("строка, которой нет в таблице", Lang.T("строка, которой нет в таблице"));
            settings.Language = "ru";
            Switch(settings.LanguageInUse);
            Assert.Equal("УСТАНОВИТЬ", Lang.T("УСТАНОВИТЬ"));
            Assert.Equal("Занято: Git", Lang.F("Занято: {0}", "Git"));
        }
        finally { Switch(before); }
    }

    /// <summary>A view that fails to follow a switch leaves the others following it; its failure is raised after.</summary>
    [AvaloniaFact]
    public void SwitchReachesEveryViewWhenOneFails()
    {
        var before = Lang.Language;
        var followed = false;
        void Fail() => throw new InvalidOperationException("страница не перестроена");
        void Follow() => followed = true;
        // Fail is hooked before Follow, so Follow running proves that the switch carries on past a
        // handler that throws.
        Lang.Changed += Fail;
        Lang.Changed += Follow;
        try
        {
            Assert.ThrowsAny<Exception>(() => Lang.Language = before == "en" ? "ru" : "en");
            Assert.True(followed);
        }
        finally
        {
            Lang.Changed -= Fail;
            Lang.Changed -= Follow;
            Switch(before);
        }
    }

    /// <summary>Pages other tests left open re-read their state on Lang.Changed; on this machine some of them fail
    /// (the Windows registry), which the window's own switch reports and passes over as well.</summary>
    private static void Switch(string language)
    {
        try { Lang.Language = language; }
        catch (PlatformNotSupportedException) { }
    }

    private static IEnumerable<string> Items(string text) => FormatItem.Matches(text).Select(m => m.Value).Order();

    /// <summary>The .cs files SeldeVia.csproj compiles: every one under src, less its Compile Remove, plus its Compile Include.</summary>
    private static IEnumerable<string> BuiltSources()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "SeldeVia.csproj"))) dir = dir.Parent!;
        var src = Path.Combine(dir.FullName, "src");
        // Paths become relative with forward slashes so the project's globs can match them; build
        // output under bin and obj is left out.
        var files = Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(src, f).Replace('\\', '/'))
            .Where(f => !f.StartsWith("bin/") && !f.StartsWith("obj/")).ToList();
        var built = new HashSet<string>(files);
        // Remove and Include entries apply in file order, each to the files under src that its
        // glob matches.
        foreach (Match m in Regex.Matches(File.ReadAllText(Path.Combine(src, "SeldeVia.csproj")), "<Compile (Remove|Include)=\"([^\"]+)\""))
        {
            var glob = new Regex("^" + Regex.Escape(m.Groups[2].Value).Replace(@"\*\*/", "(.*/)?").Replace(@"\*", "[^/]*") + "$");
            foreach (var f in files.Where(f => glob.IsMatch(f)))
                if (m.Groups[1].Value == "Remove") built.Remove(f); else built.Add(f);
        }
        return built.Select(f => Path.Combine(src, f));
    }

    /// <summary>Lists the string literals (those in interpolation holes too) and masks comments and literal text in code,
    /// so that only code is left for finding calls and brackets.</summary>
    private static void Lex(string s, char[] code, List<Literal> found, ref int i, bool hole)
    {
        // Masking keeps the length, so offsets in the masked copy match the source; comments
        // become spaces and literal text becomes ~.
        void Mask(int from, int to, char with) { for (var k = from; k < to; k++) code[k] = with; }
        while (i < s.Length)
        {
            var c = s[i];
            // Inside a hole, the first } at this level closes it and the caller steps over it; a {
            // opens a nested block such as a lambda body, which is lexed the same way.
            if (hole && c == '}') return;
            if (hole && c == '{') { i++; Lex(s, code, found, ref i, true); i++; continue; }
            if (c == '/' && i + 1 < s.Length && (s[i + 1] == '/' || s[i + 1] == '*'))
            {
                var end = s[i + 1] == '/' ? s.IndexOf('\n', i) : s.IndexOf("*/", i + 2, StringComparison.Ordinal) + 2;
                if (end < 2) end = s.Length;
                Mask(i, end, ' ');
                i = end;
                continue;
            }
            // An escaped character literal ('\n') has its closing quote three characters on, a
            // plain one two; longer escapes are covered by the scan to the quote. Masking keeps
            // '"' or '(' from reading as code.
            if (c == '\'')
            {
                var j = i + (s[i + 1] == '\\' ? 3 : 2);
                while (s[j] != '\'') j++;
                Mask(i, j + 1, '~');
                i = j + 1;
                continue;
            }
            if (c is not ('"' or '$' or '@')) { i++; continue; }
            var prefix = Regex.Match(s.Substring(i, Math.Min(5, s.Length - i)), "^[$@]*\"");
            if (!prefix.Success || (i > 0 && (char.IsLetterOrDigit(s[i - 1]) || s[i - 1] == '_'))) { i++; continue; }
            int start = i, from = i;
            bool interpolated = prefix.Value.Contains('$'), verbatim = prefix.Value.Contains('@');
            i += prefix.Length - 1;
            // A raw literal ends at the first run of as many quotes as opened it; its text is kept
            // as written, and the whole literal, holes included, is masked.
            if (string.CompareOrdinal(s, i, "\"\"\"", 0, 3) == 0)
            {
                var quotes = 0;
                while (s[i + quotes] == '"') quotes++;
                var close = s.IndexOf(new string('"', quotes), i + quotes, StringComparison.Ordinal);
                found.Add(new Literal(start, close + quotes, s[(i + quotes)..close], interpolated));
                i = close + quotes;
                Mask(start, i, '~');
                continue;
            }
            i++;
            var text = new StringBuilder();
            while (true)
            {
                var ch = s[i];
                // A single { opens a hole: the text so far and the brace are masked, the hole's
                // code is lexed and left unmasked so calls in it are still found, and masking
                // resumes at the closing brace.
                if (interpolated && ch == '{' && s[i + 1] != '{')
                {
                    Mask(from, i + 1, '~');
                    i++;
                    Lex(s, code, found, ref i, true);
                    from = i;
                    i++;
                    continue;
                }
                if (interpolated && (ch == '{' || ch == '}')) { text.Append(ch); i += 2; continue; }
                if (verbatim && ch == '"' && s[i + 1] == '"') { text.Append('"'); i += 2; continue; }
                // An escape is kept as written, two characters at a time, so \" does not end the
                // string; Regex.Unescape decodes it once the literal is complete.
                if (!verbatim && ch == '\\') { text.Append(s, i, 2); i += 2; continue; }
                if (ch == '"') break;
                text.Append(ch);
                i++;
            }
            i++;
            Mask(from, i, '~');
            found.Add(new Literal(start, i, verbatim ? text.ToString() : Regex.Unescape(text.ToString()), interpolated));
        }
    }

    /// <summary>Joins `"a" + "b"` into one text, as the compiler does.</summary>
    private static List<Literal> Fold(string masked, List<Literal> literals)
    {
        var groups = new List<Literal>();
        // Literals in holes are recorded before the string around them, so sorting by Start puts
        // them back in source order.
        foreach (var l in literals.OrderBy(l => l.Start))
        {
            var last = groups.Count > 0 ? groups[^1] : null;
            // Two texts join when only + and white space (masked comments included) lie between
            // them, so "Ищу " + "диск" becomes "Ищу диск"; a literal inside a hole starts before
            // the enclosing one ends and stays apart.
            if (last != null && l.Start >= last.End && masked[last.End..l.Start].Trim() == "+")
                groups[^1] = new Literal(last.Start, l.End, last.Text + l.Text, last.Interpolated || l.Interpolated);
            else groups.Add(l);
        }
        return groups;
    }

    /// <summary>Where the call's argument ends: its closing bracket, or for F the first comma at its own level.</summary>
    private static int ArgumentEnd(string masked, int i, bool firstOnly)
    {
        // Depth starts at 0 just after the call's opening bracket; any opening bracket raises it,
        // and a closing bracket at depth 0 is the call's own.
        for (var depth = 0; i < masked.Length; i++)
        {
            var c = masked[i];
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0) return i;
            else if (c == ',' && depth == 0 && firstOnly) return i;
        }
        return i;
    }
}
