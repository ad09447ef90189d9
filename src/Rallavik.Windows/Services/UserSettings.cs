using System.Text.Json.Serialization;

namespace Rallavik.Windows.Services;

/// <summary>
/// The account's dictation settings (GraphQL <c>me { filterFillerWords cleanRumbles structuredOutputModeId }</c>),
/// mirrored by AppState's FilterFillerWords, CleanRumbles and StructuredOutputModeId.
/// </summary>
public class UserSettings
{
    [JsonPropertyName("filterFillerWords")] public bool FilterFillerWords { get; set; } = true;

    [JsonPropertyName("cleanRumbles")] public bool CleanRumbles { get; set; }

    [JsonPropertyName("structuredOutputModeId")] public string? StructuredOutputModeId { get; set; }
}
