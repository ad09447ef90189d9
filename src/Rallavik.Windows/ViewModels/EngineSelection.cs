using Rallavik.Windows.Services;

namespace Rallavik.Windows.ViewModels;

/// <summary>Where dictation is recognised: by the Rallavik cloud, or on this PC.</summary>
public enum EngineSelection
{
    Cloud,
    Local
}

public static class EngineSelectionExtensions
{
    private const string Key = "Engine";

    public static EngineSelection Load() =>
        Enum.TryParse<EngineSelection>(Settings.GetString(Key), out var engine) ? engine : EngineSelection.Cloud;

    public static void Save(EngineSelection value) => Settings.SetString(Key, value.ToString());
}
