namespace Rallavik.Windows.Services;

/// <summary>
/// Whether the taskbar is light, so the tray can use its black icons there.
/// </summary>
public static class SystemTheme
{
    /// <summary>
    /// On Windows the personalisation setting; elsewhere the GTK theme, which counts as
    /// light only when it names one that is not dark and does not prefer dark.
    /// </summary>
    public static bool UsesLightTaskbar()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var value = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "SystemUsesLightTheme", 0);
                return value is int light && light != 0;
            }

            var theme = Environment.GetEnvironmentVariable("GTK_THEME");
            var preferDark = false;
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } home
                ? home
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            var ini = Path.Combine(config, "gtk-3.0", "settings.ini");
            if (File.Exists(ini))
            {
                foreach (var line in File.ReadAllLines(ini))
                {
                    var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
                    if (parts.Length != 2) continue;
                    if (parts[0] == "gtk-theme-name" && string.IsNullOrEmpty(theme)) theme = parts[1];
                    if (parts[0] == "gtk-application-prefer-dark-theme") preferDark = parts[1] is "1" or "true";
                }
            }
            return !string.IsNullOrEmpty(theme) && !preferDark
                && !theme.Contains("dark", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SystemTheme] Could not read the theme: " + ex.Message);
            return false;
        }
    }
}
