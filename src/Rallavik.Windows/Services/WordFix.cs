namespace Rallavik.Windows.Services;

/// <summary>
/// A word the person fixed by hand in text that was just dictated: the spelling they typed, and
/// what dictation had written there instead ("" when only its capitals were changed).
/// </summary>
public sealed record WordFix(string Word, string HeardAs);

/// <summary>An entry of the user's own words: the spelling, and what dictation writes instead.</summary>
public sealed record CustomWord(string Word, IReadOnlyList<string> HeardAs);
