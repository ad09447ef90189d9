using System.Text.Json;

namespace Rallavik.Windows.Services;

/// <summary>
/// Secrets (provider API keys, the sign-in token) by account name. Windows keeps them in the
/// credential store; here they live in a file in the settings folder that only the user can read.
/// </summary>
public static class SecretStore
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(Settings.Folder, "secrets.json");

    public static string? Read(string account)
    {
        lock (Gate)
        {
            return Load().TryGetValue(account, out var value) ? value : null;
        }
    }

    public static void Write(string value, string account)
    {
        lock (Gate)
        {
            var secrets = Load();
            secrets[account] = value;
            Save(secrets);
        }
    }

    public static void Delete(string account)
    {
        lock (Gate)
        {
            var secrets = Load();
            if (secrets.Remove(account))
            {
                Save(secrets);
            }
        }
    }

    private static Dictionary<string, string> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SecretStore] Unreadable secrets file: " + ex.Message);
            return new();
        }
    }

    private static void Save(Dictionary<string, string> secrets)
    {
        File.WriteAllText(FilePath, JsonSerializer.Serialize(secrets));
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }
}
