namespace Rallavik.Windows.Services.Voice;

/// <summary>
/// The voice page as the presence keeper drives it: the page registers this PC's presence, wakes it
/// after sleep, and hears back from the registrar calls the app made for it.
/// </summary>
public interface IPresencePage
{
    /// <summary>Whether the page that can hold presence is loaded and has said it is ready.</summary>
    bool IsReady { get; }

    void Register(string configJson);

    void Wake();

    void Unregister();

    /// <summary>Answers the page's registrar request <paramref name="id"/> with a result.</summary>
    void RegistrarDone(string id, string resultJson);

    /// <summary>Answers the page's registrar request <paramref name="id"/> with a failure.</summary>
    void RegistrarFailed(string id, int code, string text, int? serverCode);
}

/// <summary>
/// This PC's device record on the server (/api/voice/v1/registrations), made and changed on behalf
/// of the page's registrar.
/// </summary>
public interface IPresenceRegistrar
{
    string DeviceId { get; }

    string OsVersion { get; }

    string AppVersion { get; }

    bool DebugBuild { get; }

    Task<RegistrationReply> RegisterAsync(string sdkVersion, CancellationToken ct);

    Task<RegistrationReply> SetReceiveCallsAsync(bool on, CancellationToken ct);

    Task RemoveAsync(CancellationToken ct);
}

/// <summary>What a presence error means for this PC; see <see cref="PresencePolicy.Classify"/>.</summary>
public enum PresenceErrorKind
{
    /// <summary>The server removed the registration; only a new one brings the PC back.</summary>
    Revoked,

    /// <summary>The ticket or token was refused and a fresh one is needed.</summary>
    TicketRefused,

    /// <summary>The registration was declined.</summary>
    Declined,

    /// <summary>The connection dropped or the transport failed; registering again may be enough.</summary>
    Lapse,

    /// <summary>Nothing this app can act on.</summary>
    Other,
}
