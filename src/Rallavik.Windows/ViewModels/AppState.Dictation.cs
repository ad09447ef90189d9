/*
 * Lists the transcription languages and builds the texts that show the current language choice,
 * preferring a pending pick, then the saved pick, then an engine-dependent default. It also
 * derives the countdown text and the sweep angle for the dismiss ring, and maps SelectedLanguage
 * onto PreferredLanguageCode, where "Auto" is stored as a null code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Rallavik.Windows.Services;

namespace Rallavik.Windows.ViewModels;

public partial class AppState
{
    /// <summary>
    /// Each entry pairs a three-letter code with a display name.
    /// </summary>
    public static readonly IReadOnlyList<LanguageOption> TranscriptionLanguages = new[]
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

    /// <summary>
    /// The transcription languages, with "Auto" first.
    /// </summary>
    public IReadOnlyList<LanguageOption> LanguageOptions { get; } =
        new[] { new LanguageOption(null, "Auto") }.Concat(TranscriptionLanguages).ToList();

    private static readonly Dictionary<string, string> ShortLanguageTags = new()
    {
        ["eng"] = "EN", ["est"] = "ET", ["deu"] = "DE", ["fra"] = "FR", ["spa"] = "ES", ["ita"] = "IT",
        ["por"] = "PT", ["nld"] = "NL", ["swe"] = "SV", ["fin"] = "FI", ["rus"] = "RU", ["ukr"] = "UK",
        ["ara"] = "AR", ["ind"] = "ID", ["jpn"] = "JA", ["tha"] = "TH", ["vie"] = "VI", ["zho"] = "ZH",
    };

    /// <summary>
    /// A code that is not in the table is shown uppercased, so "kor" becomes "KOR".
    /// </summary>
    private static string ShortLanguageTag(string code) =>
        ShortLanguageTags.TryGetValue(code, out var tag) ? tag : code.ToUpperInvariant();

    private static string LanguageName(string code) =>
        TranscriptionLanguages.FirstOrDefault(language => language.Code == code)?.Name
        ?? code.ToUpperInvariant();

    // A tag for the language transcription is using: the pending pick while it applies,
    // the picked language, or, with nothing picked, English for the local engine and
    // Auto for the cloud.
    public string LanguageBadgeText
    {
        get
        {
            // A pending "deu" shows as "DE…" until the change is applied.
            if (PendingLanguageCode is { } pending) return ShortLanguageTag(pending) + "…";
            if (PreferredLanguageCode is { } language) return ShortLanguageTag(language);

            // The cloud can detect the language.
            return !IsUsingLocalEngine ? "Auto" : "EN";
        }
    }

    public string LanguageSelectionLabel
    {
        get
        {
            if (PendingLanguageCode is { } pending) return LanguageName(pending) + "…";
            if (PreferredLanguageCode is { } language) return LanguageName(language);

            // The cloud really does auto-detect.
            return !IsUsingLocalEngine ? "Auto" : "English";
        }
    }

    public bool HasLanguageTag => PreferredLanguageCode != null;

    public string SuggestionDismissCountdownText => $"{SuggestionDismissRemainingSeconds}s";

    public double SuggestionDismissSweepAngle
    {
        get
        {
            // The ratio is clamped to the range 0 to 1. For example, 4 seconds left gives 0.5,
            // which is an angle of 179.995 degrees.
            var progress = Math.Clamp((double)SuggestionDismissRemainingSeconds / 8, 0, 1);
            return progress * 359.99;
        }
    }

    public LanguageOption SelectedLanguage
    {
        get => LanguageOptions.FirstOrDefault(l => l.Code == PreferredLanguageCode) ?? LanguageOptions[0];
        set
        {
            // Null is ignored. Picking Auto stores a null code, which makes HasLanguageTag false.
            if (value is not null) PreferredLanguageCode = value.Code;
        }
    }

    public event EventHandler<LanguageOption>? LanguageRequested;

    public void RequestLanguage(LanguageOption language) => LanguageRequested?.Invoke(this, language);

    [ObservableProperty]
    private bool _suggestionUsesCloud;

    partial void OnSuggestionUsesCloudChanged(bool value) => OnPropertyChanged(nameof(HasTemplateModes));
}
