namespace Rallavik.Windows.Views;

/// <summary>The settings window's tabs, in the order SettingsWindow.axaml lays them out.</summary>
public enum SettingsTab
{
    General,
    Words,
    Models,
    Cleanup,
    About
}
