using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rallavik.Windows.Services.Voice;

/// <summary>The server's answer about this PC's device record.</summary>
public sealed record RegistrationReply(string DeviceId, bool ReceiveCalls, PresenceGrant? Presence);

/// <summary>
/// Why a registrar call failed. The values are the voice SDK's own error codes, because the page
/// hands them on to the SDK as they are and the presence keeper classifies them by number.
/// </summary>
public enum VoiceRegistrationError
{
    /// <summary>No session the server accepts: signed out, or the session was refused.</summary>
    SignedOut = 20101,

    /// <summary>The server failed for a reason of its own.</summary>
    Failed = 31000,

    /// <summary>The server could not be reached, or did not answer in time.</summary>
    Transport = 31005,

    /// <summary>The server refused to register this PC.</summary>
    Declined = 31201,

    /// <summary>The server answered with something that is not a registration.</summary>
    MalformedReply = 31301,

    /// <summary>The server did not understand the request.</summary>
    BadRequest = 31400,

    /// <summary>The device record is gone on the server.</summary>
    Revoked = 53001,
}

/// <summary>A failed registrar call, in the shape the page passes on to the voice SDK.</summary>
public sealed class VoiceRegistrationException : Exception
{
    public VoiceRegistrationException(
        VoiceRegistrationError error, string? detail = null, int? status = null, int? serverCode = null)
        : base($"{(int)error} {detail ?? error.ToString()}" + (status is null ? "" : $" (HTTP {status})"))
    {
        Code = (int)error;
        Text = detail ?? error.ToString();
        ServerCode = serverCode;
    }

    /// <summary>The SDK error code the page raises.</summary>
    public int Code { get; }

    /// <summary>The server's own code from its error body, when it gave one.</summary>
    public int? ServerCode { get; }

    public string Text { get; }
}

/// <summary>The request bodies, paths and answers of /api/voice/v1/registrations.</summary>
public static class VoiceRegistrations
{
    public const string BasePath = "/api/voice/v1/registrations";

    public static string DevicePath(string deviceId) => BasePath + "/" + Uri.EscapeDataString(deviceId);

    public static string ReceiveCallsBody(bool receiveCalls) =>
        new JsonObject { ["receiveCalls"] = receiveCalls }.ToJsonString();

    public static string RegisterBody(string deviceId, string osVersion, bool receiveCalls, string appVersion,
        string sdkVersion, bool debugBuild) => new JsonObject
    {
        ["deviceId"] = deviceId,
        ["platform"] = "windows",
        ["osVersion"] = osVersion,
        ["receiveCalls"] = receiveCalls,
        ["appVersion"] = appVersion,
        ["sdkVersion"] = sdkVersion,
        ["debugBuild"] = debugBuild,
    }.ToJsonString();

    /// <summary>Major.minor.build, which is how the server tells Windows releases apart.</summary>
    public static string OsVersion(Version version) =>
        $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";

    /// <summary>
    /// Reads a registration answer. Null, with the reason in <paramref name="problem"/>, when the
    /// device id or the receive-calls flag is missing or the presence grant is incomplete: a
    /// half-read registration must not pass for a good one.
    /// </summary>
    public static RegistrationReply? ParseReply(string json, out string? problem)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                problem = "not an object";
                return null;
            }
            if (!root.TryGetProperty("deviceId", out var id) || id.ValueKind != JsonValueKind.String ||
                id.GetString()!.Length == 0)
            {
                problem = "no deviceId";
                return null;
            }
            if (!root.TryGetProperty("receiveCalls", out var receive) ||
                receive.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                problem = "no receiveCalls";
                return null;
            }

            PresenceGrant? grant = null;
            if (root.TryGetProperty("presence", out var presence) && presence.ValueKind != JsonValueKind.Null)
            {
                if (presence.ValueKind != JsonValueKind.Object ||
                    !presence.TryGetProperty("ticket", out var ticket) || ticket.ValueKind != JsonValueKind.String ||
                    !presence.TryGetProperty("signal", out var signal) || signal.ValueKind != JsonValueKind.String ||
                    !presence.TryGetProperty("expiresAt", out var expires) || !expires.TryGetInt64(out var expiresAt) ||
                    !presence.TryGetProperty("refreshAt", out var refresh) || !refresh.TryGetInt64(out var refreshAt))
                {
                    problem = "incomplete presence grant";
                    return null;
                }
                grant = new PresenceGrant(ticket.GetString()!, signal.GetString()!, expiresAt, refreshAt);
            }

            problem = null;
            return new RegistrationReply(id.GetString()!, receive.GetBoolean(), grant);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            problem = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// The failure for an answer that was not a success, or for no answer at all
    /// (<paramref name="transportError"/>). The server's error body ({"code", "message"}) gives the
    /// text and the server code; the HTTP status decides what the page is told.
    /// </summary>
    public static VoiceRegistrationException ErrorFor(int? httpStatus, string? body, string? transportError)
    {
        if (httpStatus is null)
        {
            return new VoiceRegistrationException(VoiceRegistrationError.Transport, transportError ?? "no answer");
        }

        string? message = null;
        int? serverCode = null;
        try
        {
            using var document = JsonDocument.Parse(body ?? "");
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (var name in new[] { "message", "error" })
                {
                    if (message is null && root.TryGetProperty(name, out var m) && m.ValueKind == JsonValueKind.String)
                    {
                        message = m.GetString();
                    }
                }
                if (root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var code))
                {
                    serverCode = code;
                }
            }
        }
        catch (JsonException)
        {
            // An error page that is not JSON still fails by its status.
        }

        var error = httpStatus switch
        {
            401 => VoiceRegistrationError.SignedOut,
            403 => VoiceRegistrationError.Declined,
            404 or 410 => VoiceRegistrationError.Revoked,
            400 or 422 => VoiceRegistrationError.BadRequest,
            408 or 429 or >= 500 => VoiceRegistrationError.Transport,
            _ => VoiceRegistrationError.Failed,
        };
        return new VoiceRegistrationException(error, message ?? $"the registrar answered {httpStatus}", httpStatus, serverCode);
    }
}
