using System.Globalization;
using System.Text.RegularExpressions;

namespace Rallavik.Windows.Services;

/// <summary>
/// The text logic of learning words from fixes: where the dictated phrase sits in a field, which
/// part of the field is still that phrase, and whether what the person changed in it is a
/// mis-heard name worth adding to their words. Ordinary dictionary words are never offered.
/// </summary>
public static partial class WordFixFinder
{
    // A fix larger than this is the person rewriting, not correcting a mis-hearing.
    private const int MaxHeardTokens = 4;
    private const int MaxWordTokens = 3;

    public static string NormalizeLineEndings(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// Where the inserted text starts in the field. With a caret, the occurrence that ends
    /// nearest to it (typing leaves the caret at the end of the insert); without one, only an
    /// occurrence that is the only one, since another could be the person's own words.
    /// </summary>
    public static int? Locate(string fieldText, string inserted, int? caret)
    {
        if (inserted.Length == 0) return null;
        var starts = new List<int>();
        for (var i = fieldText.IndexOf(inserted, StringComparison.Ordinal); i >= 0;
             i = fieldText.IndexOf(inserted, i + 1, StringComparison.Ordinal))
            starts.Add(i);
        if (starts.Count == 0) return null;
        if (caret is not { } at) return starts.Count == 1 ? starts[0] : null;
        return starts.MinBy(start => Math.Abs(start + inserted.Length - at));
    }

    /// <summary>
    /// What now stands where the inserted text was, when everything before and after it is as
    /// it was; null when the text around it changed (that editing is not of our dictation) or
    /// when the inserted text is unchanged.
    /// </summary>
    public static string? EditedRegion(string before, int start, int length, string value)
    {
        if (start < 0 || start + length > before.Length) return null;
        var prefix = before[..start];
        var suffix = before[(start + length)..];
        if (value.Length < prefix.Length + suffix.Length ||
            !value.StartsWith(prefix, StringComparison.Ordinal) ||
            !value.EndsWith(suffix, StringComparison.Ordinal))
            return null;
        var region = value[prefix.Length..(value.Length - suffix.Length)];
        return region == before.Substring(start, length) ? null : region;
    }

    /// <summary>
    /// The fix the person made: the first changed run of words whose new spelling is not a
    /// regular word and is not already known with that heard-as. Words they only added or only
    /// deleted are their own writing and are skipped.
    /// </summary>
    public static WordFix? Fix(string inserted, string editedRegion, IReadOnlyList<CustomWord> words, Func<string, bool> isRegularWord)
    {
        var heard = Token().Matches(inserted).ToList();
        var typed = Token().Matches(editedRegion).ToList();
        foreach (var (h0, hCount, t0, tCount) in ReplacedRuns(heard, typed))
        {
            if (hCount > MaxHeardTokens || tCount > MaxWordTokens) continue;
            var heardAs = inserted[heard[h0].Index..(heard[h0 + hCount - 1].Index + heard[h0 + hCount - 1].Length)];
            var word = editedRegion[typed[t0].Index..(typed[t0 + tCount - 1].Index + typed[t0 + tCount - 1].Length)];
            if (typed.Skip(t0).Take(tCount).All(t => isRegularWord(t.Value))) continue;

            // A mis-heard name sounds like what was written, so its length is of the same order.
            var heardLetters = heardAs.Count(char.IsLetterOrDigit);
            var wordLetters = word.Count(char.IsLetterOrDigit);
            if (wordLetters * 2 < heardLetters || heardLetters * 2 < wordLetters) continue;

            // A lower-case word a letter or two away from what was there is a slip of the
            // keyboard, not a name.
            if (!word.Any(char.IsUpper) && EditDistance(heardAs.ToLowerInvariant(), word) <= 2) continue;

            // Only the capitals changed: the word itself is what to learn.
            if (string.Equals(heardAs, word, StringComparison.OrdinalIgnoreCase)) heardAs = "";
            if (IsKnown(words, word, heardAs)) continue;
            return new WordFix(word, heardAs);
        }
        return null;
    }

    private static bool IsKnown(IReadOnlyList<CustomWord> words, string word, string heardAs) =>
        words.Any(w => w.Word == word &&
            (heardAs.Length == 0 || w.HeardAs.Any(h => string.Equals(h, heardAs, StringComparison.OrdinalIgnoreCase))));

    private static int EditDistance(string a, string b)
    {
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var diagonal = row[0];
            row[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var above = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = above;
            }
        }
        return row[b.Length];
    }

    /// <summary>
    /// The runs where the typed words replace heard words, as (heard start, heard count, typed
    /// start, typed count), from a longest common subsequence of the two word lists.
    /// </summary>
    private static IEnumerable<(int, int, int, int)> ReplacedRuns(List<Match> heard, List<Match> typed)
    {
        int n = heard.Count, m = typed.Count;
        var common = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
            for (var j = m - 1; j >= 0; j--)
                common[i, j] = heard[i].Value == typed[j].Value
                    ? common[i + 1, j + 1] + 1
                    : Math.Max(common[i + 1, j], common[i, j + 1]);

        int h = 0, t = 0;
        while (h < n || t < m)
        {
            if (h < n && t < m && heard[h].Value == typed[t].Value) { h++; t++; continue; }
            int hStart = h, tStart = t;
            while ((h < n || t < m) && !(h < n && t < m && heard[h].Value == typed[t].Value))
            {
                if (t < m && (h == n || common[h, t + 1] >= common[h + 1, t])) t++;
                else h++;
            }
            if (h > hStart && t > tStart) yield return (hStart, h - hStart, tStart, t - tStart);
        }
    }

    /// <summary>
    /// The check whether a token is a regular word of the text's language: from the installed
    /// dictionary of the given language, or, with no language given, of the installed language
    /// that knows most of the text's words. With no dictionary, only capitalised words count as
    /// names, so every token without a capital is regular.
    /// </summary>
    public static Func<string, bool> RegularWordCheck(string text, string? language, IReadOnlyList<string> installedLanguages, Func<string, Func<string, bool>?> open, out string? usedLanguage)
    {
        usedLanguage = null;
        Func<string, bool>? best = null;
        if (language != null)
        {
            foreach (var installed in installedLanguages.Where(id => IsLanguage(id, language)))
            {
                if (open(installed) is not { } check) continue;
                usedLanguage = installed;
                best = check;
                break;
            }
        }
        else
        {
            var tokens = Token().Matches(text).Select(t => t.Value).Where(t => !t.All(char.IsDigit)).ToList();
            var bestKnown = 0;
            foreach (var installed in installedLanguages)
            {
                if (tokens.Count == 0 || open(installed) is not { } check) continue;
                var known = tokens.Count(check);
                // A language that knows fewer than half the words is not the text's language.
                if (known * 2 < tokens.Count || known <= bestKnown) continue;
                bestKnown = known;
                usedLanguage = installed;
                best = check;
            }
        }
        return best ?? (token => !token.Any(char.IsUpper));
    }

    /// <summary>Whether a dictionary ("en_US") is of a language ("eng", "en" or "en-US").</summary>
    private static bool IsLanguage(string dictionary, string language)
    {
        var code = dictionary.Split('_', '-')[0];
        if (string.Equals(dictionary.Replace('_', '-'), language.Replace('_', '-'), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(code, language, StringComparison.OrdinalIgnoreCase))
            return true;
        try
        {
            return string.Equals(CultureInfo.GetCultureInfo(code).ThreeLetterISOLanguageName, language, StringComparison.OrdinalIgnoreCase);
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }

    // A word: letters and digits, with apostrophes, hyphens, dots or underscores inside it.
    [GeneratedRegex(@"[\p{L}\p{N}]+(?:['’\-._][\p{L}\p{N}]+)*")]
    private static partial Regex Token();
}
