using System.Globalization;

namespace Rallavik.Windows.Services;

/// <summary>
/// The anonymous identity of this installation, for the cloud demo before signing in: a random id
/// made on first start and kept in the settings, and the demo seconds the server last said it had
/// used, so the remaining time shows before any connection.
/// </summary>
public sealed class InstallIdService
{
    private const string IdKey = "InstallId";
    private const string UsedKey = "DemoUsedSeconds";

    public static InstallIdService Shared { get; } = new();

    public InstallIdService()
    {
        InstallId = Settings.GetString(IdKey);
        if (string.IsNullOrEmpty(InstallId))
        {
            InstallId = Guid.NewGuid().ToString("N");
            Settings.SetString(IdKey, InstallId);
            Console.WriteLine("[InstallIdService] New install id");
        }
    }

    public string? InstallId { get; }

    public int LocalUsedSeconds =>
        int.TryParse(Settings.GetString(UsedKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out var used) ? used : 0;

    /// <summary>
    /// Records the server's total of used demo seconds. The total only grows: a lower number (an
    /// older message arriving late) never gives demo time back.
    /// </summary>
    public void UpdateLocalUsage(int totalUsedSeconds)
    {
        if (totalUsedSeconds <= LocalUsedSeconds) return;
        Settings.SetString(UsedKey, totalUsedSeconds.ToString(CultureInfo.InvariantCulture));
    }
}
