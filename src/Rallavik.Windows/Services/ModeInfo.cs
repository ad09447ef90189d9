using System.Text.Json.Serialization;

namespace Rallavik.Windows.Services;

/// <summary>
/// A cleanup mode or template from the account (GraphQL <c>modes { id name description slug }</c>).
/// System.Text.Json matches names case-sensitively, so each property names its field.
/// </summary>
public class ModeInfo
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";

    [JsonPropertyName("name")] public string Name { get; set; } = "";

    [JsonPropertyName("description")] public string? Description { get; set; }

    // Built-in and legacy templates are told apart by their slug.
    [JsonPropertyName("slug")] public string? Slug { get; set; }
}
