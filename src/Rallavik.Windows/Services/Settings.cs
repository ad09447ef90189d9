using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rallavik.Windows.Services;

/// <summary>
/// The program's key/value settings, kept as one JSON file in the user's local application data so
/// that every choice survives a restart.
/// </summary>
public static class Settings
{
    private static readonly object Gate = new();
    private static JsonObject? _values;

    public static string Folder
    {
        get
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rallavik");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    private static string FilePath => Path.Combine(Folder, "settings.json");

    public static bool ShowWelcomeOnStartup
    {
        get => GetBool("ShowWelcomeOnStartup", true);
        set => SetBool("ShowWelcomeOnStartup", value);
    }

    public static bool GetBool(string key, bool defaultValue = false)
    {
        lock (Gate)
        {
            return Values()[key] is JsonValue value && value.TryGetValue<bool>(out var result) ? result : defaultValue;
        }
    }

    public static void SetBool(string key, bool value) => Set(key, JsonValue.Create(value));

    public static string? GetString(string key)
    {
        lock (Gate)
        {
            return Values()[key] is JsonValue value && value.TryGetValue<string>(out var result) ? result : null;
        }
    }

    public static void SetString(string key, string? value) => Set(key, value == null ? null : JsonValue.Create(value));

    private static void Set(string key, JsonNode? value)
    {
        lock (Gate)
        {
            var values = Values();
            if (value == null)
            {
                values.Remove(key);
            }
            else
            {
                values[key] = value;
            }
            try
            {
                File.WriteAllText(FilePath, values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Settings] Could not save: " + ex.Message);
            }
        }
    }

    private static JsonObject Values()
    {
        if (_values != null)
        {
            return _values;
        }
        try
        {
            _values = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Settings] Unreadable settings file, starting afresh: " + ex.Message);
        }
        return _values ??= new JsonObject();
    }
}
