namespace Rallavik.Windows.ViewModels;

/// <summary>
/// Entry shown in the target-language picker.
/// </summary>
public record LanguageOption(string Code, string Name);

/// <summary>
/// A pending suggestion request.
/// </summary>
public record SuggestionRequest(string Style, string ModeId, string TargetLanguage);
