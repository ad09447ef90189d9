using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Rallavik.Windows.Services.Voice;

/// <summary>
/// Keeps Twilio's SDK registered on the page this app loads, and says so when it is not.
/// </summary>
/// <remarks>
/// <para>
/// The page tells the app what the SDK did, and Twilio will not call a device that is
/// unregistered.
/// </para>
/// <para>
/// Start only records that the page should be registered. Registration happens straight away
/// when the page is ready, otherwise when the page announces itself.
/// </para>
/// <para>
/// Failed registrations are retried after a growing wait, and a watchdog and wake from sleep
/// register again when nothing else is pending.
/// </para>
/// </remarks>
public sealed class PresenceKeeper
{
    /// <summary>How long an unregistered page waits before the watchdog registers it again.</summary>
    public static readonly TimeSpan WatchdogInterval = TimeSpan.FromMinutes(5);

    /// <summary>Wake and the manual recheck arrive together or in quick succession; one re-register is enough.</summary>
    public static readonly TimeSpan WakeDebounce = TimeSpan.FromSeconds(2);

    private readonly IPresencePage _page;
    private readonly IPresenceRegistrar _registrar;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<string> _log;

    /// <summary>
    /// Bumped by <see cref="Stop"/>, so a late registrar answer cannot be delivered to the page
    /// after registration stopped being wanted.
    /// </summary>
    private int _generation;

    /// <summary>How many recoveries in a row have been scheduled; picks the next wait.</summary>
    private int _recoveryAttempt;
    private CancellationTokenSource? _recoveryCts;
    private DateTimeOffset _lastAttempt;
    private DateTimeOffset? _lastWake;

    public PresenceKeeper(
        IPresencePage page,
        IPresenceRegistrar registrar,
        Func<DateTimeOffset>? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Action<string>? log = null)
    {
        _page = page;
        _registrar = registrar;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _delay = delay ?? Task.Delay;
        _log = log ?? (line => Console.WriteLine("[Presence] " + line));
    }

    /// <summary>What the page last reported; "unregistered" until it says otherwise.</summary>
    public string State { get; private set; } = "unregistered";

    /// <summary>Whether the page should be registered right now (the app said Start, and has not said Stop).</summary>
    public bool Wanted { get; private set; }

    public bool Registered => State == "registered";

    /// <summary>Completes when the current recovery wait ends; tests join on this instead of sleeping.</summary>
    public Task? PendingRecovery { get; private set; }

    /// <summary>Twilio refused or the registration lapsed: the app must ask for a fresh token.</summary>
    public event EventHandler<string>? RecheckRequested;

    /// <summary>The app has to know whether it should still be calling the tokens endpoint.</summary>
    public event EventHandler<bool>? WantedChanged;

    /// <summary>
    /// The configuration the page registers with.
    /// </summary>
    public string ConfigJson() => new JsonObject
    {
        ["deviceId"] = _registrar.DeviceId,
        ["osVersion"] = _registrar.OsVersion,
        ["appVersion"] = _registrar.AppVersion,
        ["debugBuild"] = _registrar.DebugBuild,
    }.ToJsonString();

    /// <summary>
    /// Registration should now be wanted. Registers straight away if the page is already there
    /// and no recovery is pending; otherwise it waits for the page to announce itself (the app
    /// watches for that and calls <see cref="OnPageReady"/>).
    /// </summary>
    public void Start(string reason = "start")
    {
        if (!Wanted)
        {
            Wanted = true;
            _recoveryAttempt = 0;
            _log("Wanted (" + reason + ")");
            WantedChanged?.Invoke(this, true);
        }
        if (State == "unregistered" && _recoveryCts == null)
        {
            Register(reason);
        }
    }

    /// <summary>
    /// Registration should stop being wanted.
    /// </summary>
    public void Stop(string reason)
    {
        if (!Wanted)
        {
            return;
        }
        Wanted = false;
        _generation++;
        CancelRecovery();
        // Only while the page can hear it: stopping must not load a page just to unregister.
        if (_page.IsReady)
        {
            _page.Unregister();
        }
        State = "unregistered";
        _log("Stopped (" + reason + ")");
        WantedChanged?.Invoke(this, false);
    }

    public void OnPageReady()
    {
        // A fresh page has reported nothing yet: until it says otherwise it counts as unregistered.
        State = "unregistered";
        if (Wanted && _recoveryCts == null)
        {
            Register("page ready");
        }
    }

    public void OnPageGone()
    {
        State = "unregistered";
        // A pending recovery stays scheduled.
    }

    public void OnPresence(string state)
    {
        if (state != "registering" && state != "registered" && state != "unregistered")
        {
            return;
        }
        if (state != State)
        {
            _log(char.ToUpperInvariant(state[0]) + state[1..]);
        }
        State = state;
        if (state == "registered")
        {
            _recoveryAttempt = 0;
            CancelRecovery();
        }
    }

    /// <summary>
    /// The page ended the registration through Twilio's error path.
    /// </summary>
    public void OnPresenceError(string detail)
    {
        if (!Wanted)
        {
            return;
        }
        var kind = PresencePolicy.Classify(detail);
        _log($"Error ({kind}): {detail}");
        if (kind is PresenceErrorKind.TicketRefused or PresenceErrorKind.Declined
            or PresenceErrorKind.Lapse)
        {
            // Ask for a fresh token.
            RecheckRequested?.Invoke(this, kind.ToString().ToLowerInvariant());
            // A fresh token is no proof the cause changed, so registration is retried after
            // a growing wait until one succeeds. Nothing stops retrying: a condition that lifts
            // later has to recover without an app restart.
            ScheduleRecovery(kind.ToString().ToLowerInvariant());
        }
    }

    /// <summary>
    /// The computer came back from sleep: register again if nothing else is pending, otherwise
    /// tell the page to check its own state.
    /// </summary>
    /// <remarks>
    /// The debounce only drops a pair of wakes arriving together.
    /// </remarks>
    public void OnWake(string reason)
    {
        if (!Wanted || !_page.IsReady)
        {
            return;
        }
        var now = _clock();
        // A clock that stood still or went back is not a reason to wait.
        if (_lastWake is { } last && now >= last && now - last < WakeDebounce)
        {
            return;
        }
        _lastWake = now;
        _log("Wake (" + reason + ")");
        // Unregistered with no recovery pending: nothing else would register again.
        // Otherwise the SDK is told to check its own state.
        if (State == "unregistered" && _recoveryCts == null)
        {
            Register("wake");
            return;
        }
        _page.Wake();
    }

    public void OnTick()
    {
        if (!Wanted || State != "unregistered" || _recoveryCts != null)
        {
            return;
        }
        if (_clock() - _lastAttempt < WatchdogInterval)
        {
            return;
        }
        Register("watchdog");
    }

    /// <summary>
    /// The page asks the app to do a registrar call (register, receive calls, remove).
    /// Always answered with the same id, with a result or a failure.
    /// </summary>
    public async Task OnRegistrarRequestAsync(string detail)
    {
        string? id = null, op = null;
        bool? on = null;
        string? sdk = null;
        try
        {
            using var doc = JsonDocument.Parse(detail);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.String)
                    id = idProp.GetString();
                if (doc.RootElement.TryGetProperty("op", out var opProp) && opProp.ValueKind == JsonValueKind.String)
                    op = opProp.GetString();
                if (doc.RootElement.TryGetProperty("on", out var onProp) &&
                    onProp.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    on = onProp.GetBoolean();
                if (doc.RootElement.TryGetProperty("sdk", out var sdkProp) && sdkProp.ValueKind == JsonValueKind.String)
                    sdk = sdkProp.GetString();
            }
        }
        catch (JsonException)
        {
        }
        if (string.IsNullOrEmpty(id) || id.Length > 64)
        {
            // Without a usable id there is no way to answer; the page gives up on its own.
            return;
        }

        // Captured before the await: Stop bumps this while the request is in flight, and a
        // stale answer must not reach the page.
        int generation = _generation;
        try
        {
            switch (op)
            {
                case "register":
                    _lastAttempt = _clock();
                    var reply = await _registrar.RegisterAsync(sdk, CancellationToken.None);
                    if (generation != _generation) return;
                    _page.RegistrarDone(id, ResultJson(reply));
                    break;
                case "receiveCalls":
                    if (on.HasValue)
                    {
                        var receiveCallsReply = await _registrar.SetReceiveCallsAsync(on.Value, CancellationToken.None);
                        if (generation != _generation) return;
                        _page.RegistrarDone(id, ResultJson(receiveCallsReply));
                    }
                    else
                    {
                        _page.RegistrarFailed(id, 31400, "unknown registrar call " + op, null);
                    }
                    break;
                case "remove":
                    await _registrar.RemoveAsync(CancellationToken.None);
                    if (generation != _generation) return;
                    _page.RegistrarDone(id, "null");
                    break;
                default:
                    _page.RegistrarFailed(id, 31400, "unknown registrar call " + op, null);
                    break;
            }
        }
        catch (VoiceRegistrationException ex)
        {
            _log($"Registrar {op}: {ex.Message}");
            // A stale completion is dropped, not delivered into the current page.
            if (generation == _generation) _page.RegistrarFailed(id, ex.Code, ex.Text, ex.ServerCode);
        }
        catch (Exception ex)
        {
            _log($"Registrar {op}: {ex.Message}");
            if (generation == _generation) _page.RegistrarFailed(id, 31005, ex.Message, null);
        }
    }

    /// <summary>
    /// The page's result: the device id, whether calls are being received, and the
    /// server's <b>presence grant</b> when there is one.
    /// </summary>
    public static string ResultJson(RegistrationReply reply) => new JsonObject
    {
        ["deviceId"] = reply.DeviceId,
        ["receiveCalls"] = reply.ReceiveCalls,
        ["presence"] = reply.Presence is null
            ? null
            : JsonNode.Parse(reply.Presence.ToJson()),
    }.ToJsonString();

    private void Register(string reason)
    {
        if (!Wanted || !_page.IsReady)
        {
            return;
        }
        _lastAttempt = _clock();
        _log("Registering (" + reason + ")");
        _page.Register(ConfigJson());
    }

    /// <summary>
    /// Waits out the current recovery delay and asks the page for a registration. One at a
    /// time; a success or <see cref="Stop"/> cancels it.
    /// </summary>
    private void ScheduleRecovery(string reason)
    {
        if (!Wanted || _recoveryCts != null)
        {
            return;
        }
        var delay = TimeSpan.FromSeconds(VoiceRegistrationPolicy.RecoveryDelaySeconds(_recoveryAttempt));
        _recoveryAttempt++;
        _log($"Registration gone ({reason}); registering again in {(int)delay.TotalSeconds} s");
        var cts = new CancellationTokenSource();
        _recoveryCts = cts;
        PendingRecovery = RunRecoveryAsync(delay, cts);
    }

    private async Task RunRecoveryAsync(TimeSpan delay, CancellationTokenSource cts)
    {
        try
        {
            await _delay(delay, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Released before the checks below, so a later error can schedule again.
        if (ReferenceEquals(_recoveryCts, cts))
        {
            _recoveryCts = null;
        }
        if (cts.IsCancellationRequested || !Wanted || Registered)
        {
            return;
        }
        Register("recovery");
    }

    private void CancelRecovery()
    {
        _recoveryCts?.Cancel();
        _recoveryCts = null;
    }
}

/// <summary>Classifies Twilio's voice error codes for the presence keeper.</summary>
public static class PresencePolicy
{
    public static PresenceErrorKind Classify(string detail)
    {
        // A removed registration.
        if (HasCode(detail, "53001")) return PresenceErrorKind.Revoked;
        // The access token was refused, so a new one is needed.
        if (HasCode(detail, "20101") || HasCode(detail, "20104")) return PresenceErrorKind.TicketRefused;
        // Twilio declined the registration.
        if (HasCode(detail, "31201")) return PresenceErrorKind.Declined;
        // The signaling connection dropping and the transport failing.
        if (new[] { "31005", "31009", "31000", "31301", "53000" }.Any(code => HasCode(detail, code)))
            return PresenceErrorKind.Lapse;
        // An unknown code: nothing for this app to do.
        return PresenceErrorKind.Other;
    }

    // The codes are matched as text in the SDK's message. Case-sensitivity does not matter for digits.
    internal static bool HasCode(string text, string code) => text.Contains(code, StringComparison.Ordinal);
}
