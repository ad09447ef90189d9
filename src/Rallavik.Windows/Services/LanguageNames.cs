using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Services;

/// <summary>
/// English names of the languages Rallavik transcribes, by their ISO 639-3 codes: the codes the
/// language picker stores and the model manifest lists.
/// </summary>
public static class LanguageNames
{
    public static IReadOnlyList<LanguageOption> All { get; } = new[]
    {
        new LanguageOption("eng", "English"), new LanguageOption("est", "Estonian"),
        new LanguageOption("deu", "German"), new LanguageOption("fra", "French"),
        new LanguageOption("spa", "Spanish"), new LanguageOption("ita", "Italian"),
        new LanguageOption("por", "Portuguese"), new LanguageOption("nld", "Dutch"),
        new LanguageOption("swe", "Swedish"), new LanguageOption("fin", "Finnish"),
        new LanguageOption("rus", "Russian"), new LanguageOption("ukr", "Ukrainian"),
        new LanguageOption("ara", "Arabic"), new LanguageOption("ind", "Indonesian"),
        new LanguageOption("jpn", "Japanese"), new LanguageOption("tha", "Thai"),
        new LanguageOption("vie", "Vietnamese"), new LanguageOption("zho", "Chinese"),
    };

    /// <summary>The language's name, or its code as given when it is not one of ours.</summary>
    public static string Name(string code) =>
        All.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))?.Name ?? code;
}
