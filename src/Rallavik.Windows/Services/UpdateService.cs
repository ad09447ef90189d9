using System.Text.Json;

namespace Rallavik.Windows.Services;

public enum UpdateStatus
{
    UpToDate,
    UpdateAvailable,
    UpdateRequired,
    CheckFailed,
}

public sealed record UpdateCheckResult(UpdateStatus Status, string? LatestVersion = null, string? DownloadUrl = null);

/// <summary>
/// Asks the update feed for the newest version of the program and compares it with this one. A
/// newer version is offered; when the feed marks it required, this version may no longer be used.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        try
        {
            var url = $"{Config.ApiUrl}/api/desktop/update?platform=windows&version={Uri.EscapeDataString(Config.Version)}";
            using var document = JsonDocument.Parse(await Http.GetStringAsync(url));
            var root = document.RootElement;
            var latest = root.GetProperty("version").GetString();
            var downloadUrl = root.TryGetProperty("downloadUrl", out var d) ? d.GetString() : null;
            var required = root.TryGetProperty("required", out var r) && r.ValueKind == JsonValueKind.True;

            if (!Version.TryParse(latest, out var newest) || !Version.TryParse(Config.Version, out var current))
            {
                Console.WriteLine($"[UpdateService] Cannot compare versions {latest} and {Config.Version}");
                return new UpdateCheckResult(UpdateStatus.CheckFailed);
            }
            if (newest <= current) return new UpdateCheckResult(UpdateStatus.UpToDate, latest, downloadUrl);

            Console.WriteLine($"[UpdateService] Version {latest} is out{(required ? " and required" : "")}");
            return new UpdateCheckResult(required ? UpdateStatus.UpdateRequired : UpdateStatus.UpdateAvailable, latest, downloadUrl);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[UpdateService] Update check failed: " + ex.Message);
            return new UpdateCheckResult(UpdateStatus.CheckFailed);
        }
    }
}
