using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using FlaUI.Core.AutomationElements;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;

namespace Rallavik.Windows
{
    public partial class App : Application
    {
        /// <summary>
        /// Remove someone from the meeting already in progress and refresh the list.
        /// </summary>
        private void RemoveParticipant(ApiService.MeetingParticipant participant)
        {
            var room = _bridgeRoom;
            if (room is null || _apiService is null) return;
            var api = _apiService;

            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try { await api.RemoveMeetingParticipantAsync(room, participant.CallSid); }
                catch (Exception ex) { Console.WriteLine($"[App] Remove participant: {ex.Message}"); }
                await RefreshParticipantsAsync();
            });
        }

        private async Task RefreshParticipantsAsync()
        {
            var room = _bridgeRoom;
            if (room is null || _apiService is null) return;

            try { AppState.Participants = await _apiService.MeetingParticipantsAsync(room); }
            catch (Exception ex) { Console.WriteLine($"[App] Participants: {ex.Message}"); }
        }

        /// <summary>
        /// Bring the live meeting to the phone by joining it from this PC. The line comes up muted or
        /// not, as the meeting's mute setting says.
        /// </summary>
        private async Task OpenBridgeAsync()
        {
            var recorder = _meetingRecorder;
            if (_apiService is not ApiService api || recorder is null)
                throw new InvalidOperationException("The meeting is not recording.");

            AppState.BridgeMessage = null;
            AppState.BridgePhase = BridgePhase.Connecting;

            var room = "meetconf-" + Guid.NewGuid().ToString().ToUpperInvariant();
            var sessionOpen = await api.StartMeetingSessionAsync(room);
            if (!sessionOpen)
                throw new InvalidOperationException("The meeting line is not available on this plan.");

            _bridgeRoom = room;
            _bridgeEscalatedAtSeconds = recorder.DurationSeconds;

            var token = await FetchVoiceTokenAsync();
            Voice.SetMuted(AppState.MeetingMuted);

            if (_bridgeStateHandler is not null) Voice.StateChanged -= _bridgeStateHandler;
            _bridgeStateHandler = (_, state) =>
            {
                switch (state.Phase)
                {
                    case VoiceClient.Phase.Live:
                        AppState.BridgePhase = BridgePhase.Live;
                        break;
                    case VoiceClient.Phase.Failed:
                        AppState.BridgeMessage = state.Detail;
                        AppState.BridgePhase = BridgePhase.Failed;
                        break;
                    case VoiceClient.Phase.Idle:
                    case VoiceClient.Phase.Ready:
                        if (AppState.BridgePhase == BridgePhase.Live)
                        {
                            AppState.BridgeMessage = "The PC dropped out of the call.";
                            AppState.BridgePhase = BridgePhase.Failed;
                        }
                        break;
                }
            };
            Voice.StateChanged += _bridgeStateHandler;
            Voice.Join(room, token);

            // Keep the bridge alive, and keep the participant list the way the other side changes it.
            _bridgeLoop?.Cancel();
            var loop = new CancellationTokenSource();
            _bridgeLoop = loop;
            _ = Task.Run(async () =>
            {
                while (!loop.IsCancellationRequested && _bridgeRoom == room)
                {
                    await api.HeartbeatMeetingSessionAsync(room);
                    await Dispatcher.UIThread.InvokeAsync(RefreshParticipantsAsync);
                    try { await Task.Delay(10000, loop.Token); }
                    catch (OperationCanceledException) { break; }
                }
            });

            Console.WriteLine($"[App] Meeting bridge opened in {room} at {(int)_bridgeEscalatedAtSeconds.GetValueOrDefault()} s");
        }

        /// <summary>
        /// Take the line down: drop the room and clear whatever the PC was showing.
        /// Safe to call when there is nothing to drop.
        /// </summary>
        private void CloseBridge()
        {
            _bridgeLoop?.Cancel();
            _bridgeLoop = null;

            if (_bridgeStateHandler is not null && _voiceClient is not null)
                _voiceClient.StateChanged -= _bridgeStateHandler;
            _bridgeStateHandler = null;

            var room = _bridgeRoom;
            if (room is not null)
            {
                _voiceClient?.HangUp();
                _voiceClient?.SetMuted(false);
                if (_apiService is ApiService api) _ = Task.Run(() => api.EndMeetingSessionAsync(room));
            }

            _bridgeRoom = null;
            _bridgeEscalatedAtSeconds = null;
            _bridgeOpening = null;
            AppState.BridgePhase = BridgePhase.Off;
            AppState.BridgeMessage = null;
            AppState.AddParticipantMessage = null;
            AppState.Participants = Array.Empty<ApiService.MeetingParticipant>();
            AppState.ShowAddParticipant = false;
        }

        /// <summary>
        /// Apply the meeting's mute setting to the PC's microphone on the line, while a bridge is open.
        /// </summary>
        private void ApplyLineMute()
        {
            if (_bridgeRoom is null) return;
            _voiceClient?.SetMuted(AppState.MeetingMuted);
        }

        /// <summary>
        /// Join the meeting that is already recording, for testing.
        /// </summary>
        private void OpenBridgeForTest()
        {
            if (AppState.MeetingPhase != MeetingPhase.Recording || _bridgeRoom is not null) return;
            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try { await OpenBridgeAsync(); }
                catch (Exception ex)
                {
                    AppState.BridgeMessage = ex.Message;
                    AppState.BridgePhase = BridgePhase.Failed;
                }
            });
        }

        /// <summary>
        /// Pick who to call. The call itself does not set up until they are chosen, so backing out of the
        /// picker costs nothing.
        /// </summary>
        private void BeginCall()
        {
            if (!AppState.CanCall || AppState.CallPhase != CallPhase.Idle) return;
            if (AppState.Contacts.Count == 0) LoadContacts();

            AppState.CallMessage = null;
            AppState.CallPhase = CallPhase.Picking;
            AppState.ShowDemoExpired = false;
            AppState.ShowLoginPrompt = false;
            AppState.ShowLimitReached = false;
            ResetSuggestionState();
            ShowFloaterAtCaret();
        }

        /// <summary>
        /// Set a phone call up to the chosen number from this PC.
        /// </summary>
        private void StartCall(string number, string? name)
        {
            var target = number.Trim();
            if (target.Length == 0 || _apiService is null) return;
            if (AppState.CallPhase is not (CallPhase.Idle or CallPhase.Picking)) return;

            var api = _apiService;
            var label = string.IsNullOrEmpty(name) ? target : name;

            _callEndRequested = false;
            AppState.CallLabel = label;
            AppState.CallLiveSince = null;
            AppState.CallPhase = CallPhase.Dialing;
            ShowFloaterAtCaret();

            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    var token = await FetchVoiceTokenAsync();
                    // They may have hung up while the token was fetched.
                    if (AppState.CallPhase != CallPhase.Dialing) return;

                    SubscribeCall(label, $"{label} did not pick up, or the call was refused.");
                    Voice.Call(target, token);

                    Console.WriteLine($"[App] Calling {target}");
                }
                catch (InvalidOperationException ex)
                {
                    AppState.CallMessage = ex.Message;
                    AppState.CallPhase = CallPhase.Failed;
                }
                catch (Exception ex)
                {
                    AppState.CallMessage = "Could not set the call up: " + ex.Message;
                    AppState.CallPhase = CallPhase.Failed;
                }
            });
        }

        /// <summary>
        /// Follow the call through to its end.
        /// </summary>
        private void SubscribeCall(string label, string notConnected)
        {
            if (_callStateHandler is not null) Voice.StateChanged -= _callStateHandler;

            _callStateHandler = (_, state) =>
            {
                switch (state.Phase)
                {
                    case VoiceClient.Phase.Live:
                        AppState.CallLiveSince = Voice.LiveSince ?? DateTime.UtcNow;
                        AppState.CallPhase = CallPhase.Live;
                        StartCallParticipantsPolling();
                        break;
                    case VoiceClient.Phase.Failed:
                        AppState.CallMessage = state.Detail;
                        AppState.CallPhase = CallPhase.Failed;
                        break;
                    case VoiceClient.Phase.Idle:
                    case VoiceClient.Phase.Ready:
                        if (AppState.CallPhase == CallPhase.Live)
                        {
                            AppState.CallSeconds = Math.Max(0,
                                (int)(DateTime.UtcNow - (AppState.CallLiveSince ?? DateTime.UtcNow)).TotalSeconds);
                            AppState.CallPhase = CallPhase.Ended;
                        }
                        else if (AppState.CallPhase == CallPhase.Dialing)
                        {
                            if (_callEndRequested) { DismissCall(); break; }
                            // Picked up on another device: it wins, and this is not an error.
                            if (_voiceClient?.LastEndReason == "answered_elsewhere")
                            {
                                Console.WriteLine("[App] The call was answered on another device");
                                DismissCall();
                                break;
                            }
                            AppState.CallMessage = notConnected;
                            AppState.CallPhase = CallPhase.Failed;
                        }
                        break;
                }
            };

            Voice.StateChanged += _callStateHandler;
        }

        /// <summary>
        /// Hang up whatever is in place: the call itself once it is live, or just the setting-up once it
        /// is still dialing.
        /// </summary>
        private void HangUp()
        {
            if (!AppState.CallIsActive) return;
            _callEndRequested = true;

            // Still ringing: the room may not exist yet, so hanging up the line may end nothing.
            if (AppState.CallPhase == CallPhase.Dialing && _voiceClient?.IsOnCall != true)
            {
                DismissCall();
                return;
            }

            _voiceClient?.HangUp();
        }

        private void DismissCall()
        {
            if (_callStateHandler is not null && _voiceClient is not null)
                _voiceClient.StateChanged -= _callStateHandler;
            _callStateHandler = null;

            _callParticipantsLoop?.Cancel();
            _callParticipantsLoop = null;
            AppState.CallParticipants = Array.Empty<ApiService.MeetingParticipant>();
            AppState.ShowAddToCall = false;
            AppState.AddToCallMessage = null;

            if (_voiceClient?.IsOnCall == true) _voiceClient.HangUp();
            AppState.CallPhase = CallPhase.Idle;
            HideFloater();
        }

        /// <summary>
        /// Add a number to the call already under way: ringing it straight onto the conference.
        /// </summary>
        private void AddToCall(string number, string? name)
        {
            var target = number.Trim();
            var sid = _voiceClient?.CallSid;
            if (AppState.CallPhase != CallPhase.Live || sid is null || _apiService is null || target.Length == 0) return;

            if (sid.StartsWith("SV", StringComparison.Ordinal))
            {
                AppState.AddToCallMessage = "People cannot be added to this call yet.";
                return;
            }

            var api = _apiService;
            AppState.AddToCallMessage = null;

            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    var added = await api.AddCallParticipantAsync(sid, target);
                    if (!added)
                        AppState.AddToCallMessage = $"Rallavik would not call {name ?? target}. Check the number and your plan.";
                    await RefreshCallParticipantsAsync();
                }
                catch (InvalidOperationException ex)
                {
                    AppState.AddToCallMessage = ex.Message;
                }
                catch (Exception ex)
                {
                    AppState.AddToCallMessage = "Could not add them: " + ex.Message;
                }
            });
        }

        private void RemoveFromCall(ApiService.MeetingParticipant participant)
        {
            var sid = _voiceClient?.CallSid;
            if (sid is null || _apiService is null) return;
            var api = _apiService;

            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try { await api.RemoveCallParticipantAsync(sid, participant.CallSid); }
                catch (Exception ex) { Console.WriteLine($"[App] Remove from call: {ex.Message}"); }
                await RefreshCallParticipantsAsync();
            });
        }

        private async Task RefreshCallParticipantsAsync()
        {
            var sid = _voiceClient?.CallSid;
            if (sid is null || _apiService is null) return;

            try { AppState.CallParticipants = await _apiService.CallParticipantsAsync(sid); }
            catch (Exception ex) { Console.WriteLine($"[App] Call participants: {ex.Message}"); }
        }

        /// <summary>
        /// Keep the who-is-on-the-call list fresh while the call is live, and stop the moment it is not,
        /// so nothing polls after the call ends.
        /// </summary>
        private void StartCallParticipantsPolling()
        {
            _callParticipantsLoop?.Cancel();
            var loop = new CancellationTokenSource();
            _callParticipantsLoop = loop;

            _ = Task.Run(async () =>
            {
                while (!loop.IsCancellationRequested && AppState.CallPhase == CallPhase.Live)
                {
                    await Dispatcher.UIThread.InvokeAsync(RefreshCallParticipantsAsync);
                    try { await Task.Delay(10000, loop.Token); }
                    catch (OperationCanceledException) { break; }
                }
            });
        }

        /// <summary>
        /// Register this PC for incoming calls, so a call to the person reaches the PC. Only when they
        /// are signed in and ringing for incoming calls is on.
        /// </summary>
        private void RegisterForIncomingCalls()
        {
            if (!AppState.IsAuthenticated || !AppState.RingForIncomingCalls || _apiService is null) return;

            if (AppState.Contacts.Count == 0) LoadContacts();

            if (!_incomingHooked)
            {
                _incomingHooked = true;
                Voice.StateChanged += (_, state) =>
                {
                    if (state.Phase == VoiceClient.Phase.Incoming)
                    {
                        AppState.IncomingName = ContactName(state.Detail);
                        AppState.IncomingNumber = state.Detail;
                        // The person's name comes from the address book, which may not have loaded yet.
                        if (AppState.Contacts.Count == 0) LoadContacts();
                        ShowFloaterAtCaret();
                        FlashForAttention();
                    }
                    else if (AppState.IncomingNumber is not null
                        && state.Phase is not (VoiceClient.Phase.Incoming or VoiceClient.Phase.Connecting))
                    {
                        AppState.IncomingNumber = null;
                        AppState.IncomingName = null;
                        if (!AppState.CallIsActive && !AppState.MeetingIsActive) HideFloater();
                    }
                };
            }

            if (_registeredForIncoming) return;
            _registeredForIncoming = true;

            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    var token = await FetchVoiceTokenAsync();
                    Voice.Register(token);
                    Console.WriteLine("[App] Registering this PC for incoming calls");
                }
                catch (Exception ex)
                {
                    _registeredForIncoming = false;
                    Console.WriteLine($"[App] Could not register for incoming calls: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// A quiet flash of the taskbar button, for the moment someone is waiting on this app.
        /// </summary>
        private void FlashForAttention()
        {
            try
            {
                if (_floatingWindow?.TryGetPlatformHandle()?.Handle is { } handle && handle != IntPtr.Zero)
                    FlashWindow(handle, true);
            }
            catch
            {
                // A flash is decoration; if it fails the incoming-call notice is still on screen.
            }
        }

        private void AnswerIncomingCall()
        {
            var number = AppState.IncomingNumber;
            if (number is null) return;

            var label = AppState.IncomingName ?? number;
            AppState.IncomingNumber = null;
            AppState.IncomingName = null;

            _callEndRequested = false;
            AppState.CallLabel = label;
            AppState.CallLiveSince = null;
            AppState.CallMessage = null;
            AppState.CallPhase = CallPhase.Dialing;
            SubscribeCall(label, "The call dropped before it connected.");

            Voice.AnswerIncoming();
            Console.WriteLine($"[App] Answered a call from {number} on this PC");
        }

        private void DeclineIncomingCall()
        {
            if (AppState.IncomingNumber is null) return;
            AppState.IncomingNumber = null;
            AppState.IncomingName = null;
            _voiceClient?.RejectIncoming();
            if (!AppState.CallIsActive && !AppState.MeetingIsActive) HideFloater();
        }

        private void StartFloaterPreviewIfRequested()
        {
            var args = Program.Args;
            var flagIndex = Array.IndexOf(args, "--floater-preview");
            if (flagIndex < 0 || flagIndex + 1 >= args.Length) return;

            var which = args[flagIndex + 1];
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(2.5));
                _ = Dispatcher.UIThread.InvokeAsync(() =>
                {
                    switch (which)
                    {
                        case "incoming":
                            AppState.IncomingName = "Sam Carter";
                            AppState.IncomingNumber = "+447700900123";
                            ShowFloaterAtCaret();
                            FlashForAttention();
                            break;
                        case "answered":
                            AppState.IncomingNumber = "+447700900123";
                            AnswerIncomingCall();
                            AppState.CallLabel = "Sam Carter";
                            AppState.CallPhase = CallPhase.Live;
                            AppState.CallLiveSince = DateTime.UtcNow.AddMinutes(-4).AddSeconds(-11);
                            ShowFloaterAtCaret();
                            break;
                        case "addask":
                            AppState.CallLabel = "Sam Carter";
                            AppState.CallLiveSince = DateTime.UtcNow.AddSeconds(-200);
                            AppState.CallPhase = CallPhase.Live;
                            AppState.CallParticipants = new[]
                            {
                                new ApiService.MeetingParticipant("CA1", "+447700900197", "Ben"),
                            };
                            AppState.ShowAddToCall = true;
                            AppState.AddToCallMessage = null;
                            ShowFloaterAtCaret();
                            break;
                        case "add":
                            AppState.CallLabel = "Sam Carter";
                            AppState.CallLiveSince = DateTime.UtcNow.AddSeconds(-200);
                            AppState.CallPhase = CallPhase.Live;
                            AppState.CallParticipants = new[]
                            {
                                new ApiService.MeetingParticipant("CA1", "+447700900197", "Ben"),
                                new ApiService.MeetingParticipant("CA2", "+19985550142", "Jon"),
                            };
                            AppState.ShowAddToCall = true;
                            AppState.AddToCallMessage = null;
                            ShowFloaterAtCaret();
                            break;
                        case "picking":
                            // The picker is for accounts that can call; the preview stands in for one.
                            AppState.CanAddParticipants = true;
                            BeginCall();
                            break;
                        case "limit":
                            ResetSuggestionState();
                            AppState.ShowLimitReached = true;
                            AppState.FloaterExpanded = false;
                            // Without an account or a cleanup key no result card comes up and the
                            // floater is hidden behind it, so the card is shown once the result is in.
                            _ = PresentSuggestionAsync(
                                "Upgrade for more transformation minutes and longer templates.",
                                null, false).ContinueWith(_ => ShowFloaterAtCaret(), TaskScheduler.FromCurrentSynchronizationContext());
                            break;
                        case "wordfix":
                        case "wordfixadded":
                        case "wordfixcase":
                            PreviewWordFix(which);
                            break;
                        case "meetingask":
                        case "callask":
                        case "meetingfree":
                        case "meetingfreesaved":
                        case "meetingend":
                            PreviewMeetingAsk(which);
                            break;
                        case "result":
                        case "compact":
                            PreviewResultAnchor(which == "compact");
                            break;
                    }
                });
            });
        }

        private void InitializeMeetingDetection()
        {
            AppState.MeetingAskRecordRequested += (_, _) => StartMeeting();
            AppState.MeetingAskDismissRequested += (_, _) => DismissMeetingAsk();
            AppState.MeetingAskHoverChanged += (_, hovering) => OnMeetingAskHover(hovering);
            AppState.DetectMeetingsToggled += (_, on) =>
            {
                if (on) StartMeetingDetector();
                else StopMeetingDetector();
            };
            StartMeetingDetector();
        }

        /// <summary>
        /// Whether watching for meetings may run at all right now: the setting is on, and the PC is not
        /// being driven from a debug feed or a command-line preview or test.
        /// </summary>
        private bool MeetingDetectionAllowed =>
            AppState.DetectMeetings
            && DebugFeedPath is null
            && !Program.Args.Contains("--floater-preview")
            && !Program.Args.Contains("--meeting-test");

        private void StartMeetingDetector()
        {
            if (!MeetingDetectionAllowed || _meetingDetector is not null) return;
            var detector = new MeetingDetector();
            detector.Looked += (_, meeting) => Dispatcher.UIThread.Post(() =>
            {
                // A detection from a detector that has since been stopped is discarded whole.
                if (ReferenceEquals(detector, _meetingDetector)) OnMeetingLooked(meeting);
            });
            _meetingDetector = detector;
            detector.Start();
        }

        private void StopMeetingDetector()
        {
            _meetingDetector?.Dispose();
            _meetingDetector = null;
            AppState.DetectedMeeting = null;
            _meetingAskedAbout = false;
            _meetingNoticedWhileRecording = null;
            DismissMeetingAsk();
            Console.WriteLine("[App] Meeting detection off");
        }

        /// <summary>
        /// The single place a meeting observation lands. A detected meeting only ever asks: it never
        /// starts or stops a recording on its own.
        /// </summary>
        private void OnMeetingLooked(DetectedMeeting? meeting)
        {
            if (meeting != AppState.DetectedMeeting)
            {
                _meetingAskedAbout = false;
                AppState.DetectedMeeting = meeting;
            }

            switch (AppState.MeetingPhase)
            {
                case MeetingPhase.Idle:
                    AskAboutMeetingIfDue();
                    break;
                case MeetingPhase.Recording:
                    if (meeting is not null)
                    {
                        // Seen again: the same call, however quiet it went.
                        _meetingAskedAbout = true;
                        _meetingNoticedWhileRecording = meeting;
                        if (AppState.HasMeetingEndAsk) ClearMeetingAsk();
                    }
                    else if (_meetingNoticedWhileRecording is DetectedMeeting noticed)
                    {
                        // The meeting has gone while recording: ask whether it is over.
                        _meetingNoticedWhileRecording = null;
                        ShowMeetingAsk(noticed, end: true);
                    }
                    break;
                default:
                    if (meeting is not null) _meetingAskedAbout = true;
                    break;
            }
        }

        /// <summary>True while the floater has something of its own in it.</summary>
        private bool FloaterHasOtherWork =>
            AppState.IsRecording
            || AppState.IsConnecting
            || AppState.IsProcessingTemplate
            || AppState.ShowSuggestions
            || !string.IsNullOrEmpty(AppState.DictationNotice)
            || AppState.HasIncomingCall
            || AppState.CallIsActive
            || AppState.ShowDemoExpired
            || AppState.ShowLoginPrompt
            || AppState.ShowLimitReached
            || AppState.ShowModelMissing
            || AppState.WordFixAsk is not null;

        /// <summary>
        /// Whether starting is allowed right now at all: signed in, and not dictating or connecting.
        /// </summary>
        private bool CanStartMeeting => AppState.IsAuthenticated && !AppState.IsRecording && !AppState.IsConnecting;

        /// <summary>
        /// Put up "looks like a meeting... want to record it?" if there is one, nothing else wants the
        /// floater, and it can be answered. Never twice about the same one. If something else appears
        /// while it is standing, it is set aside quietly rather than left on top of the new work.
        /// </summary>
        private void AskAboutMeetingIfDue()
        {
            var meeting = AppState.DetectedMeeting;
            if (meeting is null)
            {
                if (AppState.HasMeetingStartAsk)
                {
                    // The meeting has gone: take its question down.
                    DismissMeetingAsk();
                }
                return;
            }

            if (AppState.HasMeetingStartAsk)
            {
                if (FloaterHasOtherWork) SetAsideMeetingAsk();
                return;
            }

            if (_meetingAskedAbout
                || AppState.MeetingAsk is not null
                || !CanStartMeeting
                || FloaterHasOtherWork)
            {
                return;
            }
            _meetingAskedAbout = true;
            ShowMeetingAsk(meeting, end: false);

            // Shown as a peek, not forced open: it is knocking, not answering.
            AppState.FloaterExpanded = false;
            _floatingWindow?.PlaceForRecording(null);
            _floatingWindow?.ShowWithAnimation(false);
        }

        private void ShowMeetingAsk(DetectedMeeting meeting, bool end)
        {
            AppState.MeetingAskRemainingSeconds = AppState.MeetingAskSeconds;
            AppState.MeetingAsk = new AppState.MeetingQuestion(meeting, end);
            _meetingAskHovered = false;
            RestartMeetingAskTimer();
            Console.WriteLine($"[App] Meeting question: {(end ? "over?" : "record?")} {meeting.Name}");
        }

        private void RestartMeetingAskTimer()
        {
            _meetingAskTimer?.Stop();
            _meetingAskTimer = null;
            if (AppState.MeetingAsk is null || _meetingAskHovered) return;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) =>
            {
                if (!ReferenceEquals(timer, _meetingAskTimer) || AppState.MeetingAsk is null)
                {
                    timer.Stop();
                    return;
                }
                if (AppState.HasMeetingStartAsk && FloaterHasOtherWork)
                {
                    SetAsideMeetingAsk();
                    return;
                }
                if (AppState.MeetingAskRemainingSeconds <= 1)
                    DismissMeetingAsk();
                else
                    AppState.MeetingAskRemainingSeconds--;
            };
            _meetingAskTimer = timer;
            timer.Start();
        }

        private void OnMeetingAskHover(bool hovering)
        {
            if (AppState.MeetingAsk is null || hovering == _meetingAskHovered) return;
            _meetingAskHovered = hovering;
            RestartMeetingAskTimer();
        }

        /// <summary>
        /// Say no to the question on screen. If it was about starting, the floater goes away unless
        /// something of its own is still in it; if it was about ending, the floater was already the
        /// recording's control and is left exactly as it was.
        /// </summary>
        private void DismissMeetingAsk()
        {
            var ask = AppState.MeetingAsk;
            if (ask is null) return;
            ClearMeetingAsk();

            if (!ask.IsEnd && !FloaterHasOtherWork) HideFloater();
        }

        /// <summary>
        /// Step back without saying no: the detection stays on, and the question comes back later if
        /// there is still something to ask about.
        /// </summary>
        private void SetAsideMeetingAsk()
        {
            ClearMeetingAsk();
            _meetingAskedAbout = false;
        }

        private void ClearMeetingAsk()
        {
            _meetingAskTimer?.Stop();
            _meetingAskTimer = null;
            _meetingAskHovered = false;
            AppState.MeetingAsk = null;
        }

        /// <summary>A recording is starting: the question comes down.</summary>
        private void MeetingRecordingStarting()
        {
            ClearMeetingAsk();
            // A meeting already on screen when recording began is that recording, not an ending.
            _meetingNoticedWhileRecording = AppState.DetectedMeeting;
            if (AppState.DetectedMeeting is not null) _meetingAskedAbout = true;
        }

        private void MeetingRecordingOver()
        {
            ClearMeetingAsk();
            _meetingNoticedWhileRecording = null;
        }

        /// <summary>Demo-mode preview of the question, and of the recording it is asking to stop.</summary>
        private void PreviewMeetingAsk(string which)
        {
            var meeting = which == "callask"
                ? new DetectedMeeting("WhatsApp", "whatsapp.root")
                : new DetectedMeeting("Google Meet", "chrome");
            AppState.DetectedMeeting = meeting;

            if (which == "meetingfree")
            {
                AppState.MeetingStartTime = DateTime.UtcNow.AddSeconds(-201);
                AppState.MeetingPhase = MeetingPhase.Recording;
                AppState.MeetingFreeSeconds = 600;
                ShowFloaterAtCaret();
                return;
            }

            if (which == "meetingfreesaved")
            {
                // What the finished room shows when the free limit stopped it.
                AppState.MeetingStoppedAtFreeLimit = true;
                AppState.MeetingRecordingId = "preview";
                AppState.MeetingPhase = MeetingPhase.Saved;
                ShowFloaterAtCaret();
                return;
            }

            if (which == "meetingend")
            {
                // 32 minutes in.
                AppState.MeetingStartTime = DateTime.UtcNow.AddSeconds(-1934);
                AppState.MeetingPhase = MeetingPhase.Recording;
                ShowMeetingAsk(meeting, end: true);
                ShowFloaterAtCaret();
                return;
            }

            ShowMeetingAsk(meeting, end: false);

            // A demo, so there is no real caret to sit under: place it without one.
            _floatingWindow?.PlaceForRecording(null);
            _floatingWindow?.ShowWithAnimation(false);
        }

        /// <summary>
        /// Show the floater under the current caret and with a suggestion already on it, so the
        /// result anchor can be seen without dictating anything. Demo-mode only: fakes no paste, and the
        /// countdown behaves exactly as it would after a real result, which is the point.
        /// </summary>
        private void PreviewResultAnchor(bool compact)
        {
            ResetSuggestionState();
            _pasteService?.CapturePreviousWindow();
            _suggestionText = "A compact countdown after dictation.";
            AppState.ResultPreview = _suggestionText;
            AppState.ResultAnchorEnabled = compact;
            AppState.SuggestionUsesCloud = false;
            AppState.SuggestionDismissRemainingSeconds = 8;
            AppState.ShowSuggestions = true;
            AppState.FloaterExpanded = false;

            _floatingWindow?.PlaceForRecording(_uiAutomation?.GetCaretScreenRect());
            if (compact) StartResultAnchorTracking();
            _floatingWindow?.ShowWithAnimation(false);
            RestartSuggestionDismissTimer();
        }

        /// <summary>
        /// Keep the compact countdown beside the text if the window behind it moves or resizes. It does
        /// nothing when that window refuses to say where its text input is.
        /// </summary>
        private void StartResultAnchorTracking()
        {
            StopResultAnchorTracking();
            _floatingWindow?.ResetResultAnchor();
            _anchorFoundText = false;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _resultAnchorTimer = timer;
            timer.Tick += async (_, _) => await TrackResultAnchorAsync(timer);
            timer.Start();
            // Track once straight away rather than wait for the first tick.
            _ = TrackResultAnchorAsync(timer);
        }

        private void StopResultAnchorTracking()
        {
            _resultAnchorTimer?.Stop();
            _resultAnchorTimer = null;
        }

        private async Task TrackResultAnchorAsync(DispatcherTimer timer)
        {
            if (!AppState.ResultAnchorEnabled || _pasteService is not PasteService paste
                || _uiAutomation is not UIAutomationService automation)
            {
                StopResultAnchorTracking();
                return;
            }

            var probe = await Task.Run(() =>
            {
                var target = paste.GetCurrentPasteTarget();
                var caret = target != IntPtr.Zero && automation is { IsCaretTrackingSupported: true }
                    ? automation.GetCaretProbe(target)
                    : new CaretProbe(null, CaretObservation.Unavailable);
                return (target, caret);
            });
            if (!ReferenceEquals(timer, _resultAnchorTimer) || !AppState.ShowSuggestions
                || !AppState.ResultAnchorEnabled || probe.target == IntPtr.Zero)
            {
                return;
            }

            var foundText = probe.caret.Observation == CaretObservation.Found;
            if (foundText != _anchorFoundText)
            {
                _floatingWindow?.PlaceForRecording(probe.caret.Rectangle);
                _anchorFoundText = foundText;
            }
            if (foundText || probe.caret.Observation == CaretObservation.FocusOutsideWindow)
                _floatingWindow?.ResetResultAnchor();
            _floatingWindow?.TrackResultAnchor(probe.target, probe.caret.Rectangle);
        }
    }
}
