namespace Rallavik.Windows.Services;

/// <summary>
/// Right-to-left text typed into a field can flip the field's direction as more of it arrives.
/// When the language is not forced, the cloud's pending text may switch script from one
/// hypothesis to the next, so pending right-to-left text is held back until committed text has
/// shown that the dictation really is right-to-left.
/// </summary>
public static class RightToLeft
{
    public static bool Waits(string text, string committedText)
    {
        var pending = text.StartsWith(committedText, StringComparison.Ordinal) ? text[committedText.Length..] : text;
        return HasRightToLeft(pending) && !HasRightToLeft(committedText);
    }

    // Hebrew, Arabic, Syriac, Thaana, N'Ko and the presentation forms of Hebrew and Arabic.
    private static bool HasRightToLeft(string text)
    {
        foreach (var c in text)
        {
            if (c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF')
                return true;
        }
        return false;
    }
}
