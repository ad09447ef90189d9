// Stands in for the Rallavik cloud's language model for text: plain, deterministic rules applied
// to the user's own words (cleanup of dictation, and the rewrite styles of transformText).
using System.Text.RegularExpressions;

namespace Rallavik.StubServer;

public static partial class TextRules
{
    private static readonly string[] Fillers = ["um", "umm", "uh", "uhh", "er", "erm", "ah", "hmm", "mm"];

    // Drop fillers (um, uh, er, "like" set off by commas), collapse repeated words, capitalise
    // sentence starts and end with a full stop.
    public static string Cleanup(string text)
    {
        var t = " " + text.Trim() + " ";
        foreach (var filler in Fillers)
            t = Regex.Replace(t, $@"(?<=[\s,.!?])\s*{filler}\b[,.]?", "", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @",\s*like\s*,", ",", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"(?<=^\s*|[.!?]\s+)like,\s*", "", RegexOptions.IgnoreCase);
        t = RepeatedWord().Replace(t, "$1");
        return Sentences(t);
    }

    // Tidies spacing and punctuation, capitalises "i" and sentence starts, and ends the text with a
    // full stop unless it already ends with sentence punctuation.
    public static string Sentences(string text)
    {
        var t = Regex.Replace(text, @"\s+", " ").Trim();
        t = Regex.Replace(t, @"\s+([,.!?;:])", "$1");
        t = Regex.Replace(t, @"^[,;:\s]+", "");
        if (t.Length == 0) return "";
        t = Regex.Replace(t, @"\bi\b", "I");
        t = Regex.Replace(t, @"(^|[.!?]\s+)(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        if (!".!?".Contains(t[^1])) t = t.TrimEnd(',', ';', ':') + ".";
        return t;
    }

    [GeneratedRegex(@"\b(\w+)(?:\s+\1\b)+", RegexOptions.IgnoreCase)]
    private static partial Regex RepeatedWord();
}
