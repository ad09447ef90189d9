namespace Rallavik.Windows.Services;

/// <summary>
/// Starts Rallavik when the user signs in, through an XDG autostart entry
/// (~/.config/autostart/rallavik.desktop), which the desktop session reads at login.
/// </summary>
public static class LaunchAtLogin
{
    private static string EntryPath
    {
        get
        {
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } home
                ? home
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(config, "autostart", "rallavik.desktop");
        }
    }

    public static bool IsEnabled => File.Exists(EntryPath);

    public static void Set(bool enabled)
    {
        try
        {
            if (!enabled)
            {
                File.Delete(EntryPath);
                Console.WriteLine("[LaunchAtLogin] Removed " + EntryPath);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(EntryPath)!);
            // The running executable, quoted as the Desktop Entry spec asks for paths with spaces.
            var exec = Environment.ProcessPath ?? "rallavik";
            // Started through the dotnet host, the process is dotnet itself, which needs the program's dll.
            if (Path.GetFileNameWithoutExtension(exec) == "dotnet")
                exec += "\" \"" + System.Reflection.Assembly.GetEntryAssembly()!.Location;
            File.WriteAllText(EntryPath,
                "[Desktop Entry]\nType=Application\nName=" + Build.ProductName + "\nExec=\"" + exec + "\"\n" +
                "X-GNOME-Autostart-enabled=true\n");
            Console.WriteLine("[LaunchAtLogin] Wrote " + EntryPath);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[LaunchAtLogin] Could not change the autostart entry: " + ex.Message);
        }
    }
}
