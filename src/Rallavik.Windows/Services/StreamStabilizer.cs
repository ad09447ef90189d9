namespace Rallavik.Windows.Services;

/// <summary>
/// Decides how much of a streamed transcript goes on screen. A pending hypothesis keeps changing
/// at its end, and typing a word that the next hypothesis takes back makes the field flicker, so
/// pending text is shown only as far as two hypotheses in a row agree on whole words. Committed
/// text is final and is shown as it is.
/// </summary>
public sealed class StreamStabilizer
{
    private string _previous = "";

    public string Display(string text, bool committed)
    {
        var shown = committed ? text : AgreedWords(text, _previous);
        _previous = text;
        return shown;
    }

    public void Reset() => _previous = "";

    // The longest common beginning of both texts that ends on a word boundary of both.
    private static string AgreedWords(string text, string previous)
    {
        var length = 0;
        var max = Math.Min(text.Length, previous.Length);
        while (length < max && text[length] == previous[length]) length++;
        if (length == text.Length && (length == previous.Length || char.IsWhiteSpace(previous[length]))) return text;
        var endsOnBoundary = length < text.Length && char.IsWhiteSpace(text[length])
            && (length == previous.Length || char.IsWhiteSpace(previous[length]));
        if (!endsOnBoundary)
        {
            while (length > 0 && !char.IsWhiteSpace(text[length - 1])) length--;
        }
        return text[..length].TrimEnd();
    }
}
