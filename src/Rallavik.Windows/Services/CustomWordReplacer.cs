using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Rallavik.Windows.Services;

/// <summary>
/// Writes the user's own spelling where dictation wrote what it heard instead. Matching ignores
/// case, and spaces or hyphens between the words of a heard-as variant ("print pass" also fixes
/// "PrintPass"). The word itself is matched too, so its capitals are put right.
/// </summary>
public static class CustomWordReplacer
{
    private sealed record Compiled(Regex Pattern, Dictionary<string, string> WordByKey);

    // The store hands out a new list on every change, so a list compiles once.
    private static readonly ConditionalWeakTable<IReadOnlyList<CustomWord>, Compiled> Cache = new();

    public static string Apply(string text, IReadOnlyList<CustomWord> words)
    {
        if (text.Length == 0 || words.Count == 0) return text;
        var compiled = Cache.GetValue(words, Compile);
        if (compiled.WordByKey.Count == 0) return text;
        return compiled.Pattern.Replace(text, m =>
            compiled.WordByKey.TryGetValue(Key(m.Value), out var word) ? word : m.Value);
    }

    private static Compiled Compile(IReadOnlyList<CustomWord> words)
    {
        var wordByKey = new Dictionary<string, string>();
        var patterns = new List<string>();
        foreach (var entry in words)
        {
            foreach (var variant in entry.HeardAs.Append(entry.Word))
            {
                var key = Key(variant);
                var parts = variant.Split([' ', '-', '\t'], StringSplitOptions.RemoveEmptyEntries);
                if (key.Length == 0 || !wordByKey.TryAdd(key, entry.Word)) continue;
                patterns.Add(string.Join(@"[\s\-]*", parts.Select(Regex.Escape)));
            }
        }
        // Longer variants first, so "print pass" wins over "print".
        var alternatives = string.Join("|", patterns.OrderByDescending(p => p.Length));
        var pattern = new Regex(@"(?<![\p{L}\p{N}])(?:" + alternatives + @")(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return new Compiled(pattern, wordByKey);
    }

    // What decides whether two spellings are the same variant: letters and digits, lower case.
    private static string Key(string text)
    {
        var key = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (char.IsLetterOrDigit(c)) key.Append(char.ToLowerInvariant(c));
            else if (c != '-' && !char.IsWhiteSpace(c)) key.Append(c);
        }
        return key.ToString();
    }
}
