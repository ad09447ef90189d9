using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Services;

/// <summary>
/// English names of the languages Rallavik transcribes, by their ISO 639-3 codes: the codes the
/// language picker stores and the model manifest lists.
/// </summary>
public static class LanguageNames
{
    public static IReadOnlyList<LanguageOption> All => AppState.TranscriptionLanguages;

    /// <summary>The language's name, or its code as given when it is not one of ours.</summary>
    public static string Name(string code) =>
        All.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))?.Name ?? code;
}
