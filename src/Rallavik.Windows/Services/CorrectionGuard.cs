namespace Rallavik.Windows.Services;

/// <summary>
/// Tells whether streamed text is still exactly where it was written: the field has to read as
/// the text before the caret at the start, the streamed text, and the text after it. Fields
/// report line breaks in their own way, so those are compared alike.
/// </summary>
public static class CorrectionGuard
{
    public static bool StreamRangeIntact(string? fieldText, string prefix, string streamed, string suffix)
    {
        if (fieldText is null || streamed.Length == 0) return false;
        return WordFixFinder.NormalizeLineEndings(fieldText)
            == WordFixFinder.NormalizeLineEndings(prefix + streamed + suffix);
    }
}
