using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Rallavik.Windows.Services.Voice;

namespace Rallavik.Windows.Services;

/// <summary>
/// The voice the desktop app talks through, owned by the UI process: a hidden WebView2 pointed at the
/// one page product/web-voice.js also works through in a browser. The webview is the cross-platform
/// choice of the same SDK, not a policy that it is always used: when a
/// native engine ships on a platform it replaces this one, and until then the webview is this platform's
/// engine. The SDK stays the fallback, and an
/// engine that cannot be made to work is excluded rather than patched around.
///
/// Exactly one page ever uses the microphone, so exactly one device holds the identity: both hosts
/// answer to the same Client, and two would cancel each other's invites. Meetings run on
/// Twilio and nothing else, so the presence page is the targeted page for every
/// backend plus the Twilio page while a meeting line might share the process.
/// </summary>
public sealed class VoiceClient
{
    private const string HostName = "voice.rallavik.local";

    private VoiceHostWindow? _host;
    private CoreWebView2Controller? _controller;
    private CoreWebView2? _web;
    private bool _pageReady;
    private bool _loading;
    private string? _pendingToken;
    private Dictionary<string, string> _pendingParams = new();
    private string? _preferredMicrophone;
    private bool _mutedWanted;
    private int _recoveryAttempt;
    private CancellationTokenSource? _recoveryCts;
    private DispatcherTimer? _watchdog;
    private VoicePageKind _pageKind;
    private bool _pageSwapPending;
    private bool _freshTokenOnReady;
    private bool _rallavikUnavailable;
    private VoiceEngines _engines = VoiceEngines.TwilioOnly;
    private PresenceKeeper? _presence;
    private DispatcherTimer? _presenceTick;
    private bool _wakeHooked;
    private bool _twilioDropped;
    private bool _incomingAnswered;

    public enum Phase
    {
        Idle,
        Loading,
        Ready,
        Connecting,
        Live,
        Failed,
        /// <summary>This PC's number is ringing: the SDK's invite is held until it is answered or
        /// declined.</summary>
        Incoming,
    }

    public readonly record struct State(Phase Phase, string Detail = "");

    public State Current { get; private set; } = new(Phase.Idle);
    public bool IsOnCall => Current.Phase is Phase.Connecting or Phase.Live;

    /// <summary>When the current call connected. Not the page's CallStatusWriter clock: that one is
    /// Chromium-side and stuck at zero in a hidden WebView2, so the
    /// call timer runs off this instead.</summary>
    public DateTime? LiveSince { get; private set; }

    /// <summary>The call the API will record, announced when it connects.</summary>
    public string? CallSid { get; private set; }

    /// <summary>Why the last call ended, for example "caller_hung_up".
    /// Empty until a call ends.</summary>
    public string LastEndReason { get; private set; } = "";

    public event EventHandler<State>? StateChanged;

    /// <summary>A fresh dial token, fetched when the loaded page expires. Twilio keeps the host's own
    /// connection registered across a token swap, so keeping the registration
    /// going is just a matter of never letting the token run out.</summary>
    public Func<Task<string>>? TokenProvider { get; set; }

    /// <summary>Wanted off the call, independently of whether the API is reachable: the registration
    /// cannot be made while the id provider is down, and still has to happen once it is back.</summary>
    private bool WantsRegistration { get => _wantsRegistration; set { _wantsRegistration = value; UpdateRing(); } }
    private bool _wantsRegistration;

    /// <summary>Whether this PC's number is registered right now, as the page last reported.</summary>
    public bool IsRegistered { get; private set; }

    /// <summary>This PC's live device in the presence grant's shape. Null
    /// keeps the Rallavik Voice page off entirely: the client then stays Twilio-only, as before.</summary>
    public IPresenceRegistrar? PresenceRegistrar { get; set; }

    /// <summary>Asked for when the engines reply with another dial target: the app re-dials the token
    /// endpoint, and a changed reply comes back through UseEngines.</summary>
    public event EventHandler<string>? EnginesRecheckRequested;

    /// <summary>Whether this PC is attached to Rallavik Voice right now (the page's register()
    /// resolved). Twilio registration says nothing about this flag.</summary>
    public bool PresenceRegistered => _presence?.Registered ?? false;

    /// <summary>The page the current engines reply asks for; the page runs and keeps the microphone
    /// only while this is its kind.</summary>
    private VoicePageKind WantedPageKind => VoicePagePolicy.Wanted(_engines, VoicePages.HasRallavikBundle, _rallavikUnavailable);

    /// <summary>Whether the Twilio page may register, dial, or take calls right now. A stop
    /// only counts once the Rallavik page is up: a Twilio-only reply says stop too, and at boot
    /// the app dials-and-registers Twilio in one pass, so pausing here before Rallavik Voice arrives
    /// would leave the identity registered nowhere.</summary>
    private bool KeepsTwilio => VoicePagePolicy.KeepsTwilio(_engines, WantedPageKind);

    /// <summary>The dial targets the token endpoint returned at sign-in time. The
    /// page they belong to may not be loaded yet: a backend whose bundle failed to load waits for the
    /// swap to Twilio, and a swap already under way waits for the call; the swap replays them.</summary>
    public void UseEngines(VoiceEngines engines, string? token)
    {
        bool changed = !_engines.SameAs(engines);
        _engines = engines;
        if (changed)
        {
            Console.WriteLine($"[VoiceClient] Voice engines: {engines}");
        }

        // Rallavik Voice left the v1 set: this PC stops being present at once, so the route moves
        // to Twilio within the presence TTL instead of lingering (invariant 5).
        if (!engines.HasRallavik)
        {
            StopPresence("rallavik is not in the token reply");
        }

        if (!KeepsTwilio)
        {
            // Dialling, registering and taking calls on Twilio are over. The
            // registration goes through the identity provider for the same reason as dialling:
            // this line never wants the webview's microphone.
            if (IsRegistered)
            {
                Eval("window.ssUnregister && window.ssUnregister()");
            }

            IsRegistered = false;
            _twilioDropped = true;
        }
        else if (_twilioDropped)
        {
            _twilioDropped = false;
            CheckRegistration("twilio is in the token reply again");
        }

        if (token is not null && _web is not null && _pageKind != WantedPageKind)
        {
            // The fresher credential is the one the page being shown is about to get.
            _pendingToken = token;
        }

        SwapPageIfNeeded();

        if (engines.HasRallavik && WantsRegistration)
        {
            // The token endpoint may answer a refresh differently from sign-in: start presence
            // from the engines actually granted here, not from the sign-in moment.
            StartPresence();
        }
    }

    /// <summary>Starts this PC's presence grant: registrar, presence token, the
    /// page's connection. A voice-disabled grant leaves Twilio as the only route; so does a page that
    /// cannot come up this launch.</summary>
    private void StartPresence()
    {
        if (WantedPageKind != VoicePageKind.Rallavik)
        {
            return;
        }

        if (PresenceRegistrar is null)
        {
            // No live registrar (no session or device identifier this run): the page is never loaded,
            // so Rallavik Voice stays off and the page policy keeps the Twilio page, as before.
            Console.WriteLine("[VoiceClient] No presence registrar; Rallavik Voice stays off");
            return;
        }

        if (_presence is null)
        {
            _presence = new PresenceKeeper(new PresencePage(this), PresenceRegistrar);
            _presence.WantedChanged += (_, on) => HookWake(on);
            _presence.RecheckRequested += (_, why) => EnginesRecheckRequested?.Invoke(this, why);
        }

        _presence.Start("start");
    }

    private void StopPresence(string reason) => _presence?.Stop(reason);

    /// <summary>Loads the page the engines reply wants when the one on screen is another kind and a swap
    /// is safe. This is also the first-load path: a backend whose bundle
    /// failed to load waits for the swap to Twilio here, carrying the Twilio token. A load already under
    /// way is left alone, so nothing loads twice.</summary>
    private void SwapPageIfNeeded()
    {
        VoicePageKind wanted = WantedPageKind;
        VoicePageSwap swap = VoicePagePolicy.SwapFor(
            pageExists: _web is not null || _loading,
            loaded: _pageKind,
            wanted,
            loading: _loading,
            callOnPage: IsOnCall || Current.Phase is Phase.Incoming,
            // A connect queued before the swap could have asked for anything: the Twilio page never
            // says no to a queued connect, so letting one through would dial there while P=1.
            dialQueued: _pendingParams.Count > 0);

        if (swap == VoicePageSwap.None)
        {
            _pageSwapPending = false;
            return;
        }

        if (swap == VoicePageSwap.AfterTheCall)
        {
            if (!_pageSwapPending)
            {
                Console.WriteLine($"[VoiceClient] The {wanted} page waits for the call to end");
            }

            _pageSwapPending = true;
            return;
        }

        _pageSwapPending = false;
        Console.WriteLine($"[VoiceClient] Swapping the {_pageKind} page for the {wanted} page");
        ClosePage();
        IsRegistered = false;
        _freshTokenOnReady = WantsRegistration;
        if (WantsRegistration || (_presence?.Wanted ?? false))
        {
            LoadPage();
        }
        else
        {
            Set(Phase.Idle);
        }
    }

    /// <summary>Registers (or unregisters) the wake hooks a presence keeper attaches to: sleep and
    /// network changes and the keeper's own 1 minute tick.</summary>
    private void HookWake(bool on)
    {
        if (on == _wakeHooked)
        {
            return;
        }

        _wakeHooked = on;
        if (on)
        {
            try
            {
                SystemEvents.PowerModeChanged += OnPowerModeChanged;
            }
            catch (Exception e)
            {
                Console.WriteLine($"[VoiceClient] No power events: {e.Message}");
            }

            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            _presenceTick = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _presenceTick.Tick += (_, _) => _presence?.OnTick();
            _presenceTick.Start();
        }
        else
        {
            try
            {
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            }
            catch
            {
                // Nothing to unhook.
            }

            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            _presenceTick?.Stop();
            _presenceTick = null;
        }
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
        {
            Dispatcher.UIThread.Post(() => Wake("resume from sleep"));
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() => Wake("network address changed"));
    }

    private void OnNetworkAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable)
        {
            Dispatcher.UIThread.Post(() => Wake("network available"));
        }
    }

    private void Wake(string reason) => _presence?.OnWake(reason);

    /// <summary>The meeting's own line.</summary>
    public void Join(string room, string token)
    {
        Connect(token, new Dictionary<string, string> { ["meetingConference"] = room });
    }

    /// <summary>An ordinary line to a number, as the browser widget does: To=E.164, forwarded for real.</summary>
    public void Call(string number, string token)
    {
        Connect(token, new Dictionary<string, string> { ["To"] = number });
    }

    /// <summary>Registers for incoming calls and keeps it: registration happens on the host too, loaded
    /// with the call helper's dummy token, and Twilio lets a registration survive a
    /// token swap only because the host is the one connection doing it. A
    /// recycled page is loaded with the same kept credentials when the app prepares the next PC.</summary>
    public void Register(string token)
    {
        _pendingToken = token;
        _pendingParams = new Dictionary<string, string>();
        WantsRegistration = true;
        _recoveryAttempt = 0;
        StartKeepingRegistration();
        if (_engines.HasRallavik)
        {
            // Rallavik Voice rides the same sign-in; the grant arrives with the
            // engines reply already in Unity. /register alone never gives it.
            StartPresence();
        }

        if (_web is null)
        {
            LoadPage();
        }
        else
        {
            RegisterIfReady();
        }
    }

    public void Unregister()
    {
        StopKeepingRegistration();
        StopPresence("unregister");
        Eval("window.ssUnregister && window.ssUnregister()");
    }

    /// <summary>Checks every few minutes rather than waiting on any specific notification: whatever
    /// took the registration (sign-in, sleep, the network, a failed refresh) all end at the same
    /// place, not registered with a page that still wants to be.</summary>
    private void StartKeepingRegistration()
    {
        if (_watchdog is not null)
        {
            return;
        }

        _watchdog = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _watchdog.Tick += (_, _) => CheckRegistration("watchdog");
        _watchdog.Start();
    }

    private void StopKeepingRegistration()
    {
        WantsRegistration = false;
        IsRegistered = false;
        _recoveryCts?.Cancel();
        _recoveryCts = null;
        _recoveryAttempt = 0;
        _watchdog?.Stop();
        _watchdog = null;
    }

    /// <summary>Acts only when there is something to undo. A registration that is still up — a token swap
    /// keeps it — never gets touched: unregistering just to re-register would drop the identity for
    /// nothing.</summary>
    private void CheckRegistration(string reason)
    {
        if (!WantsRegistration || IsRegistered || !KeepsTwilio)
        {
            return;
        }

        _recoveryAttempt = 0;
        ScheduleRecovery(reason);
    }

    /// <summary>One pending retry at most; whatever asks later just waits for the one already on its way
    /// rather than racing it. Backs off with no limit on attempts (VoiceRegistrationPolicy).</summary>
    private async void ScheduleRecovery(string reason)
    {
        if (!WantsRegistration || _recoveryCts is not null)
        {
            return;
        }

        int delay = VoiceRegistrationPolicy.RecoveryDelaySeconds(_recoveryAttempt);
        _recoveryAttempt++;
        Console.WriteLine($"[VoiceClient] Registration lost ({reason}); registering again in {delay} s");

        var cts = new CancellationTokenSource();
        _recoveryCts = cts;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(delay), cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        if (ReferenceEquals(_recoveryCts, cts))
        {
            _recoveryCts = null;
        }

        if (cts.IsCancellationRequested)
        {
            return;
        }

        await ReregisterAsync();
    }

    /// <summary>Loading the page dials, so it waits for the call, for a token, and for a page that is
    /// already up: registering again on every retry (the earlier build) re-READY'd a page that was
    /// loaded and already registering, and each re-registration invalidates the previous one. A page that
    /// failed to load is replaced outright, carrying the same credentials.</summary>
    private async Task ReregisterAsync()
    {
        if (!WantsRegistration || IsRegistered || !KeepsTwilio)
        {
            return;
        }

        // While a call is up the page being torn down would be hanging that call up: give it its turn
        // and look again then.
        if (IsOnCall)
        {
            ScheduleRecovery("call in progress");
            return;
        }

        Func<Task<string>>? provider = TokenProvider;
        string token;
        try
        {
            if (provider is null)
            {
                throw new InvalidOperationException("no token provider");
            }

            token = await provider();
        }
        catch (Exception e)
        {
            ScheduleRecovery("no token, probably offline: " + e.Message);
            return;
        }

        _pendingToken = token;

        if (_web is null || !_pageReady)
        {
            LoadPage();
        }
        else
        {
            // The page kept its credentials and its identity when the registration lapsed ("twilioError"
            // drops it before the page is destroyed, so the stale identity is never re-registered);
            // registering again is all that is left to do.
            RegisterIfReady();
        }
    }

    /// <summary>The app's own ringer when it can tell this PC's own audio route apart from another
    /// device's, the page's Twilio one otherwise (the decision lives in
    /// VoiceRegistrationPolicy for the tests). Made when the call comes in: attaching it earlier would
    /// play another app's present tone if that fails.</summary>
    private Ringer? _ringer;

    private Ringer Ringer => _ringer ??= new Ringer(Ringtones.Find(Ringtones.ChosenId));

    private void UpdateRing()
    {
        if (VoiceRegistrationPolicy.ShouldRing(Current.Phase, WantsRegistration, _incomingAnswered))
        {
            Ringer.Start();
        }
        else
        {
            _ringer?.Stop();
        }
    }

    /// <summary>The tone the app's own ringer plays; falls back to the page's while this PC's output is
    /// busy with other audio.</summary>
    public void SetRingtone(string id)
    {
        Ringtone? tone = Ringtones.Find(id);
        if (tone is null)
        {
            return;
        }

        Ringer.Use(tone);
        ApplyRingMode();
    }

    /// <summary>The page's own two-tone ring, since the app's ringer then handles the sound; told
    /// whenever either side changes, so each ring event is played exactly once (see UpdateRing).</summary>
    private void ApplyRingMode()
    {
        if (_web is null || !_pageReady)
        {
            return;
        }

        Eval("window.ssSetNativeRing(" + (Ringer.IsAvailable ? "true" : "false") + ")");
    }

    /// <summary>Takes the pending invite; the call moves to Connecting once the page has the microphone.</summary>
    public void AnswerIncoming()
    {
        _incomingAnswered = true;
        UpdateRing();
        Eval("window.ssAnswer && window.ssAnswer()");
    }

    /// <summary>Declines the pending invite: the caller's dial ends and no call appears here.</summary>
    public void RejectIncoming()
    {
        Eval("window.ssReject && window.ssReject()");
        if (Current.Phase == Phase.Incoming)
        {
            // No Twilio event confirms the rejection to the page, so the state is taken back here.
            Set(_pageReady ? Phase.Ready : Phase.Idle);
        }
    }

    public void HangUp()
    {
        // A connect already queued must not push a call again once the page gets around to it.
        _pendingParams = new Dictionary<string, string>();

        // Nothing connected yet (the page is still loading, or has connected but not reported it):
        // the requested hang-up still has to reach the webview, or the call goes on anyway once the
        // page catches up. Twilio tolerates the redundant disconnect once a call exists.
        if (Current.Phase is Phase.Loading or Phase.Connecting)
        {
            if (_web is null || !_pageReady)
            {
                Set(Phase.Idle);
            }
        }

        Eval("window.ssHangUp && window.ssHangUp()");
    }

    /// <summary>The capture device a new call starts on, by the name Windows shows.
    /// The browser's device ids are its own, so the page matches by label instead, allowing the cut short
    /// one Windows puts in the setting; when no label matches, the system default is used, as before. A
    /// switch during a call moves the track live; null follows the default again.</summary>
    public void SetPreferredMicrophone(string? name)
    {
        _preferredMicrophone = name;
        Eval("window.ssSetMic && window.ssSetMic(" + JsonSerializer.Serialize(name ?? "") + ")");
    }

    /// <summary>The meeting's Mute button: the line this PC has with the room stops
    /// sending this PC's microphone out, so the room of a meeting hears nothing of what is said here. On
    /// the line the SDK's own mute; before one is up it is wanted the moment one connects. A plain or
    /// answered call always starts heard.</summary>
    public void SetMuted(bool on)
    {
        _mutedWanted = on;
        Eval("window.ssSetMuted && window.ssSetMuted(" + (on ? "true" : "false") + ")");
    }

    /// <summary>Drops this PC off the identity so a caller gets "not available" rather than ringing an
    /// unwatched device forever. The page is closed as well: a webview kept around would hold the
    /// Rallavik microphone open with no reason left to have one.</summary>
    public void Teardown()
    {
        _mutedWanted = false;
        StopKeepingRegistration();
        StopPresence("teardown");
        HookWake(false);
        _pageSwapPending = false;
        Eval("window.ssUnregister && window.ssUnregister()");
        ClosePage();
        LiveSince = null;
        CallSid = null;
        Set(Phase.Idle);
    }

    /// <summary>Destroys the webview and its host window. The next LoadPage builds both afresh.
    /// Nothing else may keep the microphone after this.</summary>
    private void ClosePage()
    {
        if (_web is not null)
        {
            _web.WebMessageReceived -= OnWebMessage;
            _web.PermissionRequested -= OnPermissionRequested;
        }

        try
        {
            _controller?.Close();
        }
        catch
        {
        }

        _controller = null;
        _web = null;

        try
        {
            _host?.Close();
        }
        catch
        {
        }

        _host = null;
        _pageReady = false;
        _loading = false;
        _presence?.OnPageGone();
    }

    /// <summary>The loaded page cannot do the job (it failed to load), so it is closed and the state
    /// reports the failure.</summary>
    private void DropPage(string reason)
    {
        ClosePage();
        Set(Phase.Failed, reason);
    }

    private void Connect(string token, Dictionary<string, string> parameters)
    {
        _pendingParams = parameters;
        _pendingToken = token;
        LiveSince = null;
        CallSid = null;
        LastEndReason = "";

        if (_web is not null && _pageReady)
        {
            ConnectIfReady();
        }
        else
        {
            LoadPage();
        }
    }

    private async void LoadPage()
    {
        if (_loading)
        {
            return;
        }

        _loading = true;
        _pageReady = false;
        _pageKind = WantedPageKind;
        Set(Phase.Loading);

        try
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rallavik");
            string pageDir = Path.Combine(root, "voice");
            Directory.CreateDirectory(pageDir);

            if (_pageKind == VoicePageKind.Rallavik && !WriteRallavikBundle(pageDir))
            {
                // The grant is in hand but this build cannot run it (bundle missing): Twilio
                // simply takes the lines alone, as before this engine existed.
                _pageKind = VoicePageKind.Twilio;
            }

            File.WriteAllText(
                Path.Combine(pageDir, "index.html"),
                _pageKind == VoicePageKind.Rallavik
                    ? "<!doctype html><html><head><meta charset=\"utf-8\">\n" +
                      "<script src=\"https://cdn.jsdelivr.net/npm/@twilio/voice-sdk@2.18.5/dist/twilio.min.js\" integrity=\"sha384-LUG7DmzDPWNKRYoqyGpV4d/IByMLiya/oUhMSc/4/6hi0wbzO/8PffM4lzeFEYS8\" crossorigin=\"anonymous\"></script>\n" +
                      "<script src=\"rallavik-voice.js\"></script>\n" +
                      "</head><body><script>\n" +
                      "const post = (event, detail) => window.chrome.webview.postMessage({ event, detail: detail || '' });\n" +
                      "const errText = (e) => (e && e.message ? e.message : String(e));\n" +
                      "// Two engines in one page. `device` is Twilio's, as on the Twilio page;\n" +
                      "// `ssv` is Rallavik Voice's, built from the presence grant the app\n" +
                      "// fetched from the API. `call` and `incoming` hold a call of either.\n" +
                      "let device = null, ssv = null, call = null, incoming = null;\n" +
                      "const fromSsv = new WeakSet();\n" +
                      "const ssvBusy = () => !!((call && fromSsv.has(call)) || (incoming && fromSsv.has(incoming)));\n" +
                      "let hangUpRequested = false;\n" +
                      "// The app rings for an incoming call itself when it has a tone; the\n" +
                      "// SDKs' rings are then off so a call never rings twice.\n" +
                      "let nativeRing = false;\n" +
                      "const applyRing = () => {\n" +
                      "  try { if (device && device.audio) device.audio.incoming(!nativeRing); } catch (e) {}\n" +
                      "  try { if (ssv && ssv.audio && ssv.audio.incoming) ssv.audio.incoming(!nativeRing); } catch (e) {}\n" +
                      "};\n" +
                      "window.ssSetNativeRing = (on) => { nativeRing = !!on; applyRing(); };\n" +
                      "const ringContextState = () => { try { const ctx = Twilio.Device.audioContext; return ctx ? ctx.state : 'none'; } catch (e) { return 'unknown'; } };\n" +
                      "// Why an SDK call was cancelled (answered_elsewhere, caller_hung_up,\n" +
                      "// deadline, failed), however the SDK hands it over. Twilio gives none.\n" +
                      "const cancelReason = (c, arg) => {\n" +
                      "  const r = (typeof arg === 'string' && arg) || (arg && typeof arg.reason === 'string' && arg.reason) || (typeof c.cancelReason === 'string' && c.cancelReason) || '';\n" +
                      "  return /^[a-z_]{1,32}$/.test(r) ? r : '';\n" +
                      "};\n" +
                      "// A Twilio call's events, exactly as on the Twilio page; `call` is set by\n" +
                      "// whoever owns the call (connect or answer), never here: a ringing call\n" +
                      "// that is declined must not be left as the current call, or every later\n" +
                      "// one is rejected on arrival.\n" +
                      "const wireCall = (c) => {\n" +
                      "  c.on('accept', () => {\n" +
                      "    // A line muted before it was up is muted again as it connects.\n" +
                      "    if (micMuted && call === c) { applyMute(c); post('status', 'line muted as it connected'); }\n" +
                      "    post('live', (c.parameters && c.parameters.CallSid) || '');\n" +
                      "  });\n" +
                      "  c.on('ringing', hasEarlyMedia => post('status', 'ringing early=' + hasEarlyMedia));\n" +
                      "  c.on('reconnecting', e => post('status', 'reconnecting ' + (e && e.message || '')));\n" +
                      "  c.on('warning', (name) => post('status', 'warning ' + name));\n" +
                      "  c.on('disconnect', () => { if (call === c) call = null; post('disconnected'); });\n" +
                      "  c.on('cancel', () => { if (incoming === c) incoming = null; if (call === c) call = null; post('disconnected'); });\n" +
                      "  c.on('reject', () => { if (incoming === c) incoming = null; if (call === c) call = null; post('disconnected'); });\n" +
                      "  c.on('error', e => post('error', (e && e.code ? e.code + ' ' : '') + errText(e)));\n" +
                      "};\n" +
                      "// A Rallavik call: the same events, with the differences above. One\n" +
                      "// end per call, whichever of cancel, reject or disconnect comes first.\n" +
                      "// Calls the app is ending (Decline, Hang up) are still its to hear\n" +
                      "// about, though the page has let go of them already.\n" +
                      "const ssvEnding = new WeakSet();\n" +
                      "const shown = (c) => incoming === c || call === c || ssvEnding.has(c);\n" +
                      "const wireSsvCall = (c) => {\n" +
                      "  fromSsv.add(c);\n" +
                      "  let ended = false;\n" +
                      "  const end = (reason) => {\n" +
                      "    if (ended) return;\n" +
                      "    ended = true;\n" +
                      "    const onScreen = shown(c);\n" +
                      "    if (incoming === c) incoming = null;\n" +
                      "    if (call === c) call = null;\n" +
                      "    if (!onScreen) { post('status', 'a rallavik call not on screen ended' + (reason ? ': ' + reason : '')); return; }\n" +
                      "    if (reason) post('status', 'cancelled: ' + reason);\n" +
                      "    post('disconnected', reason);\n" +
                      "  };\n" +
                      "  c.on('accept', () => {\n" +
                      "    if (call !== c) return;\n" +
                      "    if (micMuted) { applyMute(c); post('status', 'line muted as it connected'); }\n" +
                      "    post('live', (c.parameters && c.parameters.CallSid) || '');\n" +
                      "  });\n" +
                      "  c.on('reconnecting', e => post('status', 'reconnecting ' + (e && e.message || '')));\n" +
                      "  c.on('reconnected', () => post('status', 'reconnected'));\n" +
                      "  c.on('warning', (name) => post('status', 'warning ' + name));\n" +
                      "  c.on('disconnect', () => end(''));\n" +
                      "  c.on('reject', () => end(''));\n" +
                      "  c.on('cancel', (arg) => end(cancelReason(c, arg)));\n" +
                      "  // Only a call this PC answered can fail on screen; before that the\n" +
                      "  // other devices still ring and nothing here is the user's.\n" +
                      "  c.on('error', e => {\n" +
                      "    const text = (e && e.code && errText(e).indexOf(String(e.code)) < 0 ? e.code + ' ' : '') + errText(e);\n" +
                      "    if (call === c) post('error', text); else post('status', 'rallavik call error: ' + text);\n" +
                      "  });\n" +
                      "};\n" +
                      "// An invite this PC will not show: let go of it without a reply.\n" +
                      "const letGo = (c, why) => {\n" +
                      "  try { if (c.ignore) c.ignore(); } catch (e) {}\n" +
                      "  post('status', why);\n" +
                      "};\n" +
                      "const ensureDevice = (token) => {\n" +
                      "  if (device) return device;\n" +
                      "  device = new Twilio.Device(token, { codecPreferences: ['opus', 'pcmu'], logLevel: 'error' });\n" +
                      "  applyRing();\n" +
                      "  // A device error while a call is up (a signalling blip, 31005) does not\n" +
                      "  // end the call; reported as status so the call UI stays honest.\n" +
                      "  device.on('error', e => post(call ? 'status' : 'error', (call ? 'device error: ' : '') + errText(e)));\n" +
                      "  device.on('registered', () => post('status', 'device registered'));\n" +
                      "  device.on('unregistered', () => post('status', 'device unregistered'));\n" +
                      "  device.on('tokenWillExpire', () => post('tokenWillExpire'));\n" +
                      "  device.on('incoming', (c) => {\n" +
                      "    // A second call while one is up or a Twilio call rings: let the phone take it.\n" +
                      "    if (call || (incoming && !fromSsv.has(incoming))) { try { c.reject(); } catch (e) {} return; }\n" +
                      "    // A Rallavik call rings here already: one call on screen at a\n" +
                      "    // time, and the phone still rings for this one.\n" +
                      "    if (incoming && fromSsv.has(incoming)) { letGo(c, 'twilio invite let go: a rallavik call rings'); return; }\n" +
                      "    incoming = c;\n" +
                      "    wireCall(c);\n" +
                      "    post('status', 'incoming ring: ' + (nativeRing ? 'app' : 'sdk') + ', sdk audio context ' + ringContextState());\n" +
                      "    post('incoming', (c.parameters && c.parameters.From) || '');\n" +
                      "  });\n" +
                      "  return device;\n" +
                      "};\n" +
                      "window.ssRegister = async (token) => {\n" +
                      "  try {\n" +
                      "    const d = ensureDevice(token);\n" +
                      "    try { d.updateToken(token); } catch (e) {}\n" +
                      "    if (d.state === 'registered') { post('status', 'registered for incoming calls'); return; }\n" +
                      "    await d.register();\n" +
                      "    post('status', 'registered for incoming calls');\n" +
                      "  } catch (e) {\n" +
                      "    post('error', 'register: ' + errText(e));\n" +
                      "    // A device that cannot register is dropped, so the next attempt builds\n" +
                      "    // a fresh one instead of nursing a dead socket.\n" +
                      "    if (!call && device) { try { device.destroy(); } catch (e2) {} device = null; }\n" +
                      "  }\n" +
                      "};\n" +
                      "window.ssUnregister = async () => { try { if (device) await device.unregister(); } catch (e) {} };\n" +
                      "// ── Rallavik Voice: this PC's presence ──\n" +
                      "// The SDK keeps the presence socket; the app runs its registrar and\n" +
                      "// tells it about a wake.\n" +
                      "const SSV_TOKEN = 'app-registrar';\n" +
                      "let presenceConfig = null;\n" +
                      "const readConfig = (json) => {\n" +
                      "  try {\n" +
                      "    const c = typeof json === 'string' ? JSON.parse(json) : json;\n" +
                      "    return c && typeof c.deviceId === 'string' && typeof c.osVersion === 'string' ? c : null;\n" +
                      "  } catch (e) { return null; }\n" +
                      "};\n" +
                      "const ssvError = (code, text, serverCode) => {\n" +
                      "  try { return new Rallavik.RallavikError(code, text, serverCode == null ? undefined : { serverCode }); }\n" +
                      "  catch (e) { const err = new Error(text); err.code = code; return err; }\n" +
                      "};\n" +
                      "// The SDK's registrar, answered by the app (POST, PATCH, DELETE\n" +
                      "// /api/voice/v1/registrations with its session). 20 s at most, as the\n" +
                      "// SDK's own registrar.\n" +
                      "let registrarSeq = 0;\n" +
                      "const registrarWaits = new Map();\n" +
                      "const askApp = (op, extra) => new Promise((resolve, reject) => {\n" +
                      "  const id = 'r' + (++registrarSeq);\n" +
                      "  const timer = setTimeout(() => { if (registrarWaits.delete(id)) reject(ssvError(31005, 'the app did not answer the registrar call')); }, 20000);\n" +
                      "  registrarWaits.set(id, { resolve, reject, timer });\n" +
                      "  post('registrar', JSON.stringify(Object.assign({ id, op, sdk: String(Rallavik.version || '') }, extra || {})));\n" +
                      "});\n" +
                      "window.ssRegistrarDone = (id, json) => {\n" +
                      "  const w = registrarWaits.get(id);\n" +
                      "  if (!w) return;\n" +
                      "  registrarWaits.delete(id);\n" +
                      "  clearTimeout(w.timer);\n" +
                      "  try { w.resolve(JSON.parse(json)); } catch (e) { w.reject(ssvError(31301, 'the registrar answer did not read')); }\n" +
                      "};\n" +
                      "window.ssRegistrarFailed = (id, code, text, serverCode) => {\n" +
                      "  const w = registrarWaits.get(id);\n" +
                      "  if (!w) return;\n" +
                      "  registrarWaits.delete(id);\n" +
                      "  clearTimeout(w.timer);\n" +
                      "  w.reject(ssvError(code, text, serverCode));\n" +
                      "};\n" +
                      "const appRegistrar = {\n" +
                      "  register: () => askApp('register'),\n" +
                      "  setReceiveCalls: (on) => askApp('receiveCalls', { on: !!on }),\n" +
                      "  remove: () => askApp('remove').then(() => undefined)\n" +
                      "};\n" +
                      "let ssvRetired = false;\n" +
                      "const presenceDevice = (cfg) => {\n" +
                      "  if (ssv) return ssv;\n" +
                      "  ssvRetired = false;\n" +
                      "  ssv = new Rallavik.Device(SSV_TOKEN, {\n" +
                      "    platform: 'windows', osVersion: cfg.osVersion, deviceId: cfg.deviceId, appVersion: cfg.appVersion || undefined,\n" +
                      "    debugBuild: !!cfg.debugBuild, codecPreferences: ['opus', 'pcmu'], logLevel: 'error', registrar: appRegistrar\n" +
                      "  });\n" +
                      "  applyRing();\n" +
                      "  ssv.on('registering', () => post('presence', 'registering'));\n" +
                      "  ssv.on('registered', () => post('presence', 'registered'));\n" +
                      "  ssv.on('unregistered', () => post('presence', 'unregistered'));\n" +
                      "  ssv.on('error', e => {\n" +
                      "    // Retired by the server (revoked) or taken over (4409): the ticket\n" +
                      "    // it holds must not bring it back, the API decides again.\n" +
                      "    if (e && e.code === 53001) ssvRetired = true;\n" +
                      "    post('presenceError', (e && e.code && errText(e).indexOf(String(e.code)) < 0 ? e.code + ' ' : '') + errText(e));\n" +
                      "  });\n" +
                      "  ssv.on('incoming', (c) => {\n" +
                      "    // Busy with a call or another invite: let go of without a reply, so\n" +
                      "    // a busy PC never attaches and never declines a call another\n" +
                      "    // device can take.\n" +
                      "    if (call || incoming) { fromSsv.add(c); letGo(c, 'rallavik invite dropped: busy'); return; }\n" +
                      "    incoming = c;\n" +
                      "    wireSsvCall(c);\n" +
                      "    post('status', 'incoming ring (rallavik): ' + (nativeRing ? 'app' : 'sdk'));\n" +
                      "    post('incoming', (c.parameters && c.parameters.From) || '');\n" +
                      "  });\n" +
                      "  return ssv;\n" +
                      "};\n" +
                      "const dropPresenceDevice = () => {\n" +
                      "  if (!ssv || ssvBusy()) return;\n" +
                      "  try { ssv.destroy(); } catch (e) {}\n" +
                      "  ssv = null;\n" +
                      "};\n" +
                      "window.ssPresenceRegister = async (json) => {\n" +
                      "  const cfg = readConfig(json);\n" +
                      "  if (!cfg) { post('presenceError', 'register: no device config'); return; }\n" +
                      "  presenceConfig = cfg;\n" +
                      "  // After a revoke a new device, so the register asks the API for a\n" +
                      "  // grant instead of reusing the ticket the old one holds. Never under\n" +
                      "  // a call: that call lives on the old device.\n" +
                      "  if (ssv && ssvRetired && !ssvBusy()) { dropPresenceDevice(); post('status', 'presence device replaced after a revoke'); }\n" +
                      "  let d;\n" +
                      "  try { d = presenceDevice(cfg); } catch (e) { post('presenceError', 'register: ' + errText(e)); return; }\n" +
                      "  if (d.state === 'registered') { post('presence', 'registered'); return; }\n" +
                      "  // register() also ends a pause after a refused session or a stop.\n" +
                      "  // A failure was told already, as the SDK's `error` (presenceError).\n" +
                      "  try { await d.register(); } catch (e) {}\n" +
                      "};\n" +
                      "// After sleep or a network change: the SDK drops its socket without a\n" +
                      "// handshake and registers again.\n" +
                      "window.ssPresenceWake = () => {\n" +
                      "  if (!ssv) { if (presenceConfig) window.ssPresenceRegister(presenceConfig); return; }\n" +
                      "  try {\n" +
                      "    if (typeof ssv.wake === 'function') { ssv.wake(); post('status', 'presence woken'); return; }\n" +
                      "  } catch (e) { post('presenceError', 'wake: ' + errText(e)); }\n" +
                      "  // No wake in this SDK: a new device; the server closes the old socket (4409).\n" +
                      "  if (ssvBusy()) return;\n" +
                      "  dropPresenceDevice();\n" +
                      "  if (presenceConfig) window.ssPresenceRegister(presenceConfig);\n" +
                      "};\n" +
                      "window.ssPresenceUnregister = async () => {\n" +
                      "  presenceConfig = null;\n" +
                      "  try { if (ssv) await ssv.unregister(); } catch (e) {}\n" +
                      "  dropPresenceDevice();\n" +
                      "  post('presence', 'unregistered');\n" +
                      "};\n" +
                      "// The chosen microphone, by label, on both engines. The browser's\n" +
                      "// device ids are its own, so the match is on the name Windows shows\n" +
                      "// (which may be cut short); empty means the system default.\n" +
                      "let preferredMic = '';\n" +
                      "const applyMic = async () => {\n" +
                      "  const targets = [device, ssv].filter(d => d && d.audio && d.audio.setInputDevice);\n" +
                      "  if (!targets.length) return;\n" +
                      "  try {\n" +
                      "    if (!preferredMic) { for (const d of targets) await d.audio.unsetInputDevice(); if (micMuted) applyMute(call); return; }\n" +
                      "    const devices = await navigator.mediaDevices.enumerateDevices();\n" +
                      "    const match = devices.find(d => d.kind === 'audioinput' && d.label && (d.label === preferredMic || d.label.indexOf(preferredMic) >= 0 || preferredMic.indexOf(d.label) >= 0));\n" +
                      "    if (match) { for (const d of targets) await d.audio.setInputDevice(match.deviceId); post('status', 'microphone set to ' + match.label); }\n" +
                      "    else {\n" +
                      "      post('status', 'microphone \"' + preferredMic + '\" not found, using default');\n" +
                      "      // Twilio's device falls back to the default by itself; ours is\n" +
                      "      // told, so it never asks for a microphone that is gone.\n" +
                      "      if (ssv && ssv.audio && ssv.audio.unsetInputDevice) await ssv.audio.unsetInputDevice();\n" +
                      "    }\n" +
                      "  } catch (e) { post('status', 'microphone switch failed: ' + errText(e)); }\n" +
                      "  // A switched microphone is a new track: a muted line stays muted.\n" +
                      "  if (micMuted) applyMute(call);\n" +
                      "};\n" +
                      "window.ssSetMic = (name) => { preferredMic = name || ''; applyMic(); };\n" +
                      "// The meeting's Mute on its line: the callers stop hearing this PC.\n" +
                      "let micMuted = false;\n" +
                      "const applyMute = (c) => {\n" +
                      "  if (!c || !c.mute) return;\n" +
                      "  try { c.mute(micMuted); } catch (e) { post('status', 'line mute failed: ' + errText(e)); }\n" +
                      "};\n" +
                      "window.ssSetMuted = (on) => {\n" +
                      "  micMuted = !!on;\n" +
                      "  applyMute(call);\n" +
                      "  post('status', call ? (micMuted ? 'line muted' : 'line unmuted') : (micMuted ? 'line muted when it connects' : 'line mute cleared'));\n" +
                      "};\n" +
                      "window.ssUpdateToken = (token) => { try { if (device) device.updateToken(token); } catch (e) {} };\n" +
                      "window.ssAnswer = async () => { try { hangUpRequested = false; micMuted = false; if (incoming) { const c = incoming; incoming = null; call = c; await applyMic(); c.accept(); } } catch (e) { post('error', String(e)); } };\n" +
                      "window.ssReject = () => { try { if (incoming) { if (fromSsv.has(incoming)) ssvEnding.add(incoming); incoming.reject(); incoming = null; } } catch (e) {} };\n" +
                      "// Outgoing calls and the meeting line stay on Twilio until M1.\n" +
                      "window.ssConnect = async (token, params) => {\n" +
                      "  hangUpRequested = false;\n" +
                      "  if (!(params && params.meetingConference)) micMuted = false;\n" +
                      "  try {\n" +
                      "    try {\n" +
                      "      const probe = await navigator.mediaDevices.getUserMedia({ audio: true });\n" +
                      "      post('status', 'microphone ok (' + probe.getAudioTracks().length + ' track)');\n" +
                      "      probe.getTracks().forEach(t => t.stop());\n" +
                      "    } catch (e) { post('error', 'microphone: ' + errText(e)); return; }\n" +
                      "    const d = ensureDevice(token);\n" +
                      "    d.updateToken(token);\n" +
                      "    await applyMic();\n" +
                      "    const c = await d.connect({ params });\n" +
                      "    if (hangUpRequested) { try { c.disconnect(); } catch (e) {} post('disconnected'); return; }\n" +
                      "    call = c;\n" +
                      "    wireCall(c);\n" +
                      "    if (micMuted) applyMute(c);\n" +
                      "    post('connecting');\n" +
                      "  } catch (e) { post('error', errText(e)); }\n" +
                      "};\n" +
                      "window.ssHangUp = () => { hangUpRequested = true; try { if (call) { if (fromSsv.has(call)) ssvEnding.add(call); call.disconnect(); call = null; } } catch (e) {} };\n" +
                      "window.addEventListener('load', () => {\n" +
                      "  if (typeof Twilio === 'undefined') { post('error', 'Voice SDK did not load'); return; }\n" +
                      "  if (typeof Rallavik === 'undefined' || !Rallavik || typeof Rallavik.Device !== 'function') { post('error', 'Rallavik Voice did not load'); return; }\n" +
                      "  post('status', 'rallavik voice ' + (Rallavik.version || 'unknown'));\n" +
                      "  post('ready');\n" +
                      "});\n" +
                      "</script></body></html>"
                    : "<!doctype html><html><head><meta charset=\"utf-8\">\n" +
                      "<script src=\"https://cdn.jsdelivr.net/npm/@twilio/voice-sdk@2.18.5/dist/twilio.min.js\" integrity=\"sha384-LUG7DmzDPWNKRYoqyGpV4d/IByMLiya/oUhMSc/4/6hi0wbzO/8PffM4lzeFEYS8\" crossorigin=\"anonymous\"></script>\n" +
                      "</head><body><script>\n" +
                      "const post = (event, detail) => window.chrome.webview.postMessage({ event, detail: detail || '' });\n" +
                      "let device = null, call = null, incoming = null;\n" +
                      "let hangUpRequested = false;\n" +
                      "// The app rings for an incoming call itself when it has a tone; the\n" +
                      "// SDK's ring, played through an AudioContext nothing resumes, is then\n" +
                      "// off so a call never rings twice. Until the app says so, the SDK rings.\n" +
                      "let nativeRing = false;\n" +
                      "const applyRing = () => { try { if (device && device.audio) device.audio.incoming(!nativeRing); } catch (e) {} };\n" +
                      "window.ssSetNativeRing = (on) => { nativeRing = !!on; applyRing(); };\n" +
                      "// The context the SDK's sounds play through, for the log: suspended or\n" +
                      "// interrupted, its ring is silent.\n" +
                      "const ringContextState = () => { try { const ctx = Twilio.Device.audioContext; return ctx ? ctx.state : 'none'; } catch (e) { return 'unknown'; } };\n" +
                      "// Wires a call's events; `call` is set by whoever owns the call (connect\n" +
                      "// or answer), never here: a ringing call that is declined must not be\n" +
                      "// left as the current call, or every later one is rejected on arrival.\n" +
                      "const wireCall = (c) => {\n" +
                      "  c.on('accept', () => {\n" +
                      "    // A line muted before it was up is muted again as it connects: the\n" +
                      "    // SDK may only have had its microphone track from here on.\n" +
                      "    if (micMuted && call === c) { applyMute(c); post('status', 'line muted as it connected'); }\n" +
                      "    post('live', (c.parameters && c.parameters.CallSid) || '');\n" +
                      "  });\n" +
                      "  c.on('ringing', hasEarlyMedia => post('status', 'ringing early=' + hasEarlyMedia));\n" +
                      "  c.on('reconnecting', e => post('status', 'reconnecting ' + (e && e.message || '')));\n" +
                      "  c.on('warning', (name) => post('status', 'warning ' + name));\n" +
                      "  c.on('disconnect', () => { if (call === c) call = null; post('disconnected'); });\n" +
                      "  c.on('cancel', () => { if (incoming === c) incoming = null; if (call === c) call = null; post('disconnected'); });\n" +
                      "  c.on('reject', () => { if (incoming === c) incoming = null; if (call === c) call = null; post('disconnected'); });\n" +
                      "  c.on('error', e => post('error', (e && e.code ? e.code + ' ' : '') + (e && e.message ? e.message : String(e))));\n" +
                      "};\n" +
                      "const ensureDevice = (token) => {\n" +
                      "  if (device) return device;\n" +
                      "  device = new Twilio.Device(token, { codecPreferences: ['opus', 'pcmu'], logLevel: 'error' });\n" +
                      "  applyRing();\n" +
                      "  // A device error while a call is up (a signalling blip, 31005) does not\n" +
                      "  // end the call; reported as status so the call UI stays honest.\n" +
                      "  device.on('error', e => post(call ? 'status' : 'error', (call ? 'device error: ' : '') + (e && e.message ? e.message : String(e))));\n" +
                      "  device.on('registered', () => post('status', 'device registered'));\n" +
                      "  device.on('unregistered', () => post('status', 'device unregistered'));\n" +
                      "  device.on('tokenWillExpire', () => post('tokenWillExpire'));\n" +
                      "  device.on('incoming', (c) => {\n" +
                      "    // A second call while one is up or rings: let the phone take it.\n" +
                      "    if (call || incoming) { try { c.reject(); } catch (e) {} return; }\n" +
                      "    incoming = c;\n" +
                      "    wireCall(c);\n" +
                      "    post('status', 'incoming ring: ' + (nativeRing ? 'app' : 'sdk') + ', sdk audio context ' + ringContextState());\n" +
                      "    post('incoming', (c.parameters && c.parameters.From) || '');\n" +
                      "  });\n" +
                      "  return device;\n" +
                      "};\n" +
                      "window.ssRegister = async (token) => {\n" +
                      "  try {\n" +
                      "    const d = ensureDevice(token);\n" +
                      "    try { d.updateToken(token); } catch (e) {}\n" +
                      "    if (d.state === 'registered') { post('status', 'registered for incoming calls'); return; }\n" +
                      "    await d.register();\n" +
                      "    post('status', 'registered for incoming calls');\n" +
                      "  } catch (e) {\n" +
                      "    post('error', 'register: ' + (e && e.message ? e.message : String(e)));\n" +
                      "    // A device that cannot register is dropped, so the next attempt builds\n" +
                      "    // a fresh one instead of nursing a dead socket.\n" +
                      "    if (!call && device) { try { device.destroy(); } catch (e2) {} device = null; }\n" +
                      "  }\n" +
                      "};\n" +
                      "window.ssUnregister = async () => { try { if (device) await device.unregister(); } catch (e) {} };\n" +
                      "// The chosen microphone, by label. The browser's device ids are its own,\n" +
                      "// so the match is on the name Windows shows (which may be cut short);\n" +
                      "// empty means the system default.\n" +
                      "let preferredMic = '';\n" +
                      "const applyMic = async () => {\n" +
                      "  if (!device || !device.audio) return;\n" +
                      "  try {\n" +
                      "    if (!preferredMic) { await device.audio.unsetInputDevice(); if (micMuted) applyMute(call); return; }\n" +
                      "    const devices = await navigator.mediaDevices.enumerateDevices();\n" +
                      "    const match = devices.find(d => d.kind === 'audioinput' && d.label && (d.label === preferredMic || d.label.indexOf(preferredMic) >= 0 || preferredMic.indexOf(d.label) >= 0));\n" +
                      "    if (match) { await device.audio.setInputDevice(match.deviceId); post('status', 'microphone set to ' + match.label); }\n" +
                      "    else post('status', 'microphone \"' + preferredMic + '\" not found, using default');\n" +
                      "  } catch (e) { post('status', 'microphone switch failed: ' + (e && e.message ? e.message : String(e))); }\n" +
                      "  // A switched microphone is a new track: a muted line stays muted.\n" +
                      "  if (micMuted) applyMute(call);\n" +
                      "};\n" +
                      "window.ssSetMic = (name) => { preferredMic = name || ''; applyMic(); };\n" +
                      "// The meeting's Mute on its line: the callers stop hearing this PC.\n" +
                      "// Wanted before the line is up as well; a plain or answered call\n" +
                      "// always starts heard, a meeting's Mute is never carried into one.\n" +
                      "let micMuted = false;\n" +
                      "const applyMute = (c) => {\n" +
                      "  if (!c || !c.mute) return;\n" +
                      "  try { c.mute(micMuted); } catch (e) { post('status', 'line mute failed: ' + (e && e.message ? e.message : String(e))); }\n" +
                      "};\n" +
                      "window.ssSetMuted = (on) => {\n" +
                      "  micMuted = !!on;\n" +
                      "  applyMute(call);\n" +
                      "  post('status', call ? (micMuted ? 'line muted' : 'line unmuted') : (micMuted ? 'line muted when it connects' : 'line mute cleared'));\n" +
                      "};\n" +
                      "window.ssUpdateToken = (token) => { try { if (device) device.updateToken(token); } catch (e) {} };\n" +
                      "window.ssAnswer = async () => { try { hangUpRequested = false; micMuted = false; if (incoming) { const c = incoming; incoming = null; call = c; await applyMic(); c.accept(); } } catch (e) { post('error', String(e)); } };\n" +
                      "window.ssReject = () => { try { if (incoming) { incoming.reject(); incoming = null; } } catch (e) {} };\n" +
                      "window.ssConnect = async (token, params) => {\n" +
                      "  hangUpRequested = false;\n" +
                      "  if (!(params && params.meetingConference)) micMuted = false;\n" +
                      "  try {\n" +
                      "    // Take the microphone first and say how it went: the SDK would\n" +
                      "    // otherwise sit in \"connecting\" without a word.\n" +
                      "    try {\n" +
                      "      const probe = await navigator.mediaDevices.getUserMedia({ audio: true });\n" +
                      "      post('status', 'microphone ok (' + probe.getAudioTracks().length + ' track)');\n" +
                      "      probe.getTracks().forEach(t => t.stop());\n" +
                      "    } catch (e) { post('error', 'microphone: ' + (e && e.message ? e.message : String(e))); return; }\n" +
                      "    const d = ensureDevice(token);\n" +
                      "    d.updateToken(token);\n" +
                      "    await applyMic();\n" +
                      "    const c = await d.connect({ params });\n" +
                      "    // Hang up pressed while the call was being set up: end it now.\n" +
                      "    if (hangUpRequested) { try { c.disconnect(); } catch (e) {} post('disconnected'); return; }\n" +
                      "    call = c;\n" +
                      "    wireCall(c);\n" +
                      "    // Muted from the first moment, before the line is even answered.\n" +
                      "    if (micMuted) applyMute(c);\n" +
                      "    post('connecting');\n" +
                      "  } catch (e) { post('error', e && e.message ? e.message : String(e)); }\n" +
                      "};\n" +
                      "window.ssHangUp = () => { hangUpRequested = true; try { if (call) { call.disconnect(); call = null; } } catch (e) {} };\n" +
                      "window.addEventListener('load', () => post(typeof Twilio === 'undefined' ? 'error' : 'ready', typeof Twilio === 'undefined' ? 'Voice SDK did not load' : ''));\n" +
                      "</script></body></html>");

            _host = new VoiceHostWindow();
            _host.Show();

            IPlatformHandle? platform = _host.TryGetPlatformHandle();
            nint handle = platform?.Handle ?? nint.Zero;
            if (handle == nint.Zero)
            {
                throw new InvalidOperationException("no window for the voice client");
            }

            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(root, "WebView2"));
            _controller = await environment.CreateCoreWebView2ControllerAsync(handle);
            _controller.Bounds = new System.Drawing.Rectangle(0, 0, 4, 4);
            _controller.IsVisible = true;

            _web = _controller.CoreWebView2;
            _web.Settings.AreDefaultContextMenusEnabled = false;
            _web.Settings.AreDevToolsEnabled = false;
            _web.Settings.IsStatusBarEnabled = false;
            _web.Settings.IsZoomControlEnabled = false;
            _web.PermissionRequested += OnPermissionRequested;
            _web.WebMessageReceived += OnWebMessage;
            _web.NavigationCompleted += (_, e) =>
            {
                if (!e.IsSuccess)
                {
                    DropPage($"The voice client page failed to load ({e.WebErrorStatus}).");
                }
            };
            _web.SetVirtualHostNameToFolderMapping(
                HostName, pageDir, CoreWebView2HostResourceAccessKind.Allow);
            _web.Navigate($"https://{HostName}/index.html");
            Console.WriteLine($"[VoiceClient] WebView2 {environment.BrowserVersionString} loading the voice page");
        }
        catch (Exception e)
        {
            Console.WriteLine($"[VoiceClient] Could not start: {e.Message}");
            ClosePage();
            Set(Phase.Failed,
                "Calls need the Microsoft Edge WebView2 Runtime, which Windows 11 and Microsoft Edge install. " +
                e.Message);
        }
    }

    /// <summary>Copies the vendored Rallavik Voice page next to its host page.
    /// False when the bundle is not in this build, so the caller keeps the client Twilio-only.</summary>
    private bool WriteRallavikBundle(string pageDir)
    {
        try
        {
            System.Reflection.Assembly assembly = typeof(VoiceClient).Assembly;
            IReadOnlyDictionary<string, string> resources = VoicePages.BundleResources(assembly);
            if (!resources.ContainsKey("rallavik-voice.js"))
            {
                throw new FileNotFoundException("the Rallavik Voice bundle is not in this build");
            }

            foreach ((string file, string resource) in resources)
            {
                using Stream input = assembly.GetManifestResourceStream(resource)
                    ?? throw new FileNotFoundException(resource);
                using FileStream output = File.Create(Path.Combine(pageDir, file));
                input.CopyTo(output);
            }

            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine("[VoiceClient] Rallavik Voice unavailable, Twilio only: " + e.Message);
            _rallavikUnavailable = true;
            StopPresence("bundle unavailable");
            return false;
        }
    }

    /// <summary>Grants microphone requests made by the embedded page and nothing else.</summary>
    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        e.State = e.PermissionKind == CoreWebView2PermissionKind.Microphone
            ? CoreWebView2PermissionState.Allow
            : CoreWebView2PermissionState.Deny;
        e.Handled = true;
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string kind;
        string detail = "";
        try
        {
            using JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson);
            if (!document.RootElement.TryGetProperty("event", out JsonElement eventElement) ||
                eventElement.ValueKind != JsonValueKind.String)
            {
                return;
            }

            kind = eventElement.GetString()!;
            if (document.RootElement.TryGetProperty("detail", out JsonElement detailElement) &&
                detailElement.ValueKind == JsonValueKind.String)
            {
                detail = detailElement.GetString() ?? "";
            }
        }
        catch
        {
            // The page's messages are always JSON; anything else in transit is not meant for here.
            return;
        }

        Console.WriteLine($"[VoiceClient] {kind}" + (detail.Length == 0 ? "" : ": " + detail));

        switch (kind)
        {
            case "ready":
                _pageReady = true;
                _loading = false;
                // A connect is about to dial with the token and microphone already in hand; claiming
                // "Ready" for that window would overwrite the Connecting the call sets.
                if (_pendingParams.Count == 0)
                {
                    Set(Phase.Ready);
                }

                ApplyRingMode();
                if (_preferredMicrophone is not null)
                {
                    SetPreferredMicrophone(_preferredMicrophone);
                }

                // Muted before the page dials takes effect then, instead of being carried in
                // _pendingParams: this is an UI preference, not a call's business.
                if (_mutedWanted)
                {
                    SetMuted(true);
                }

                if (_freshTokenOnReady)
                {
                    // The page was replaced on its way out with nothing to carry over; fetch the
                    // credential now, not the one it was loaded with (ReregisterAsync makes it so).
                    _freshTokenOnReady = false;
                    if (WantsRegistration)
                    {
                        _ = ReregisterAsync();
                    }
                }
                else
                {
                    RegisterIfReady();
                }

                ConnectIfReady();

                // Only the Rallavik page registers as presence and keeps the calls; the Twilio page
                // loaded for the Twilio engine's lines and the meeting line stays a live Twilio device.
                if (_pageKind == VoicePageKind.Rallavik)
                {
                    _presence?.OnPageReady();
                }

                // A swap that waited for this page can happen now (the Twilio page after a stop).
                // A connect was replayed just above, before this, so it meets the page first.
                if (_pageSwapPending)
                {
                    SwapPageIfNeeded();
                }

                break;

            case "incoming":
                _incomingAnswered = false;
                LastEndReason = "";
                Set(Phase.Incoming, detail);
                break;

            case "tokenWillExpire":
                // With the call helper's dummy token this is the ordinary event: the registration is
                // held by hand. A genuine failure is the
                // registration lapsing, and gets its own path.
                if (IsRegistered || !WantsRegistration)
                {
                    RefreshToken();
                }
                else
                {
                    CheckRegistration("token expiring while unregistered");
                }

                break;

            case "connecting":
                Set(Phase.Connecting);
                break;

            case "live":
                LiveSince = DateTime.UtcNow;
                CallSid = detail.Length == 0 ? null : detail;
                Set(Phase.Live);
                break;

            case "disconnected":
                LastEndReason = detail;
                // Hanging up before the page ever reported ready must not jump back to Ready while the
                // page is still loading.
                if (IsOnCall || Current.Phase is Phase.Incoming)
                {
                    // The page keeps its registration across a call, so ending
                    // one lands back at Ready rather than Idle: this PC is callable again.
                    Set(_pageReady ? Phase.Ready : Phase.Idle);
                }

                if (_pageSwapPending)
                {
                    // A swap that waited for the call happens now.
                    SwapPageIfNeeded();
                }

                break;

            case "presence":
                _presence?.OnPresence(detail);
                break;

            case "presenceError":
                _presence?.OnPresenceError(detail);
                break;

            case "registrar":
                // A request from the registrar the app gave the engine.
                if (_presence is not null && _pageKind == VoicePageKind.Rallavik)
                {
                    _ = _presence.OnRegistrarRequestAsync(detail);
                }

                break;

            case "error":
                if (!_pageReady && _pageKind == VoicePageKind.Rallavik && detail == "Rallavik Voice did not load")
                {
                    // One page per run: the bundle is absent, so Twilio is what this PC gets for
                    // good this launch. The dial, registration and calls go to the page that starts now.
                    _rallavikUnavailable = true;
                    StopPresence("bundle did not load");
                    ClosePage();
                    _freshTokenOnReady = WantsRegistration;
                    LoadPage();
                    break;
                }

                if (!_pageReady)
                {
                    // The page never finished loading (a failed SDK import, a WebView2 error): there is
                    // no call state to preserve, so the page is simply replaced. The credentials stay
                    // pending, so the next attempt carries them over.
                    DropPage(detail.Length == 0 ? "The voice client did not load." : detail);

                    if (WantsRegistration)
                    {
                        ScheduleRecovery("page failed");
                    }

                    break;
                }

                // A failed connect must not leave the hint up or the widget stranded on "Connecting".
                // A registration error that lands while a call is being set up (the browser case: the
                // page dialled a token the API had refreshed off the page) fails the call, not the
                // widget: the page is healthy underneath.
                if (IsOnCall || _pendingParams.Count > 0)
                {
                    Set(Phase.Failed, detail.Length == 0 ? "The call could not be set up." : detail);
                    break;
                }

                // The registration lapsed while nothing is being set up (a token refresh failed, or
                // Twilio dropped the registration that kept). Same recovery the error path elsewhere
                // gets, keyed to the same wording the user already sees.
                if (WantsRegistration && VoiceRegistrationPolicy.IsRegistrationLapse(detail))
                {
                    IsRegistered = false;
                    ScheduleRecovery(detail);
                    break;
                }

                Set(Phase.Failed, detail.Length == 0 ? "The call could not be set up." : detail);
                break;

            case "status":
                // Registration status from the page: the line the SDK's telling of the outcome is
                // logged on. A device error while a call is up is not this (the page prefixes those).
                if (detail == "device registered" || detail == "registered for incoming calls")
                {
                    IsRegistered = true;
                    _recoveryAttempt = 0;
                    _recoveryCts?.Cancel();
                    _recoveryCts = null;
                }
                else if (detail == "device unregistered")
                {
                    IsRegistered = false;

                    // Twilio does this quietly on its own when a registration lapses, with no error at
                    // all: the UI then showed its normal state while nothing would ever ring again.
                    if (WantsRegistration)
                    {
                        ScheduleRecovery("unregistered");
                    }
                }

                break;
        }
    }

    private void RegisterIfReady()
    {
        if (_pendingToken is null || _web is null || !_pageReady || !KeepsTwilio)
        {
            return;
        }

        // JsonSerializer escapes the quote, backslash and control characters, so the token cannot
        // break out of the JavaScript string it is embedded into.
        Eval("window.ssRegister(" + JsonSerializer.Serialize(_pendingToken) + ")");
    }

    private void ConnectIfReady()
    {
        if (_pendingToken is null || _web is null || !_pageReady || _pendingParams.Count == 0)
        {
            return;
        }

        LiveSince = null;
        CallSid = null;
        Set(Phase.Connecting);
        string parameters = JsonSerializer.Serialize(_pendingParams);
        Eval($"window.ssConnect({JsonSerializer.Serialize(_pendingToken)}, {parameters})");
        _pendingParams = new Dictionary<string, string>();
    }

    /// <summary>Fetches a fresh token for the page, retrying a few times with a growing pause. When every
    /// attempt fails the registration lapses, and VoiceRegistrationPolicy's recovery takes over.</summary>
    private async void RefreshToken()
    {
        Func<Task<string>>? provider = TokenProvider;
        if (provider is null)
        {
            return;
        }

        for (int attempt = 0; attempt < 4; attempt++)
        {
            if (attempt > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(8 * attempt));
            }

            try
            {
                string token = await provider();
                if (_web is null)
                {
                    return; // torn down while waiting
                }

                Eval("window.ssUpdateToken(" + JsonSerializer.Serialize(token) + ")");
                return;
            }
            catch (Exception e)
            {
                Console.WriteLine($"[VoiceClient] Token refresh failed: {e.Message}");
            }
        }

        Console.WriteLine("[VoiceClient] Token refresh gave up; the registration will lapse");
    }

    private void Eval(string script)
    {
        CoreWebView2? web = _web;
        if (web is null)
        {
            return;
        }

        // The script's own result is not wanted; "; undefined" keeps it from being serialized back.
        _ = web.ExecuteScriptAsync(script + "; undefined");
    }

    private void Set(Phase phase, string detail = "")
    {
        var state = new State(phase, detail);
        if (state == Current)
        {
            return;
        }

        Current = state;
        UpdateRing();
        StateChanged?.Invoke(this, state);
    }

    /// <summary>This PC's presence grant surface, driven on the UI thread; every
    /// persisted-record and backoff decision is the PresenceKeeper's, which the tests cover.</summary>
    private sealed class PresencePage : IPresencePage
    {
        private readonly VoiceClient _client;
        public PresencePage(VoiceClient client) => _client = client;

        public bool IsReady => _client._web is not null && _client._pageReady &&
            _client._pageKind == VoicePageKind.Rallavik;

        public void Register(string configJson) => _client.Eval(
            "window.ssPresenceRegister && window.ssPresenceRegister(" + JsonSerializer.Serialize(configJson) + ")");

        public void Wake() => _client.Eval("window.ssPresenceWake && window.ssPresenceWake()");

        public void Unregister() => _client.Eval("window.ssPresenceUnregister && window.ssPresenceUnregister()");

        public void RegistrarDone(string id, string resultJson) => _client.Eval(
            "window.ssRegistrarDone && window.ssRegistrarDone(" + JsonSerializer.Serialize(id) + ", " +
            JsonSerializer.Serialize(resultJson) + ")");

        public void RegistrarFailed(string id, int code, string text, int? serverCode) => _client.Eval(
            "window.ssRegistrarFailed && window.ssRegistrarFailed(" + JsonSerializer.Serialize(id) + ", " +
            code + ", " + JsonSerializer.Serialize(text) + ", " + (serverCode?.ToString() ?? "null") + ")");
    }
}
