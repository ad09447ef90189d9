using System.Text.Json;

namespace Rallavik.Windows.Services.Voice;

/// <summary>
/// A fetched Rallavik Voice presence grant: the
/// app-registrar ticket and signal keys the registrar answers the bundle
/// with, and the grant's own bounds.
/// </summary>
public sealed record PresenceGrant(string Ticket, string Signal, long ExpiresAt, long RefreshAt)
{
    /// <summary>The one registrar payload shape; keys in that order.</summary>
    public string ToJson() => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["ticket"] = Ticket,
        ["signal"] = Signal,
        ["expiresAt"] = ExpiresAt,
        ["refreshAt"] = RefreshAt,
    });

    /// <summary>Seconds until the ticket stops working, against the given time.</summary>
    public long SecondsLeft(long nowUnix) => ExpiresAt - nowUnix;
}
