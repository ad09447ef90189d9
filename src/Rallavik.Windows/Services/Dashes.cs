using System.Text.RegularExpressions;

namespace Rallavik.Windows.Services;

/// <summary>
/// Recognisers and language models write long dashes that people do not type. Between numbers a
/// dash is a range and becomes a hyphen; between words it is a pause and becomes a comma.
/// </summary>
public static partial class Dashes
{
    public static string ReplacingDashes(string text)
    {
        if (text.IndexOfAny(['\u2014', '\u2013']) < 0) return text;
        var result = NumberRange().Replace(text, "$1-$2");
        // A dash after a punctuation mark needs no comma of its own.
        result = AfterPunctuation().Replace(result, "$1 ");
        result = BetweenWords().Replace(result, ", ");
        return result;
    }

    [GeneratedRegex(@"(\d)\s*[\u2013\u2014]\s*(\d)")]
    private static partial Regex NumberRange();

    [GeneratedRegex(@"([,.;:!?])\s*[\u2013\u2014]+\s*")]
    private static partial Regex AfterPunctuation();

    [GeneratedRegex(@"\s*[\u2013\u2014]+\s*")]
    private static partial Regex BetweenWords();
}
