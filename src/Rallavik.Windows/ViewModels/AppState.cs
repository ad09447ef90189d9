/*
 * Holds the observable state and commands that the tray menu and the floating window bind to,
 * covering dictation, meetings, meeting-end and word-fix questions, phone participants and calls.
 * The toolkit source generator turns each [ObservableProperty] field into a property and calls the
 * matching partial On…Changed hook after a change, and those hooks raise change notices for every
 * computed property that reads the field. Commands do no work themselves: each one raises a
 * …Requested event, and subscribers outside this class act on it and then write the results back
 * into these properties. Three settings are read from Settings when the object is built and
 * written back whenever they change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Rallavik.Windows.Services;
using Contact = Rallavik.Windows.Services.ApiService.Contact;
using MeetingParticipant = Rallavik.Windows.Services.ApiService.MeetingParticipant;

namespace Rallavik.Windows.ViewModels;

/// <summary>
/// Single observable state shared by the tray menu and the floating recording window.
/// </summary>
public partial class AppState : ObservableObject
{
    /// <summary>
    /// Changing this flag runs OnIsRecordingChanged, which refreshes CanCall and clears
    /// CloudStalled when recording ends.
    /// </summary>
    [ObservableProperty]
    private bool _isRecording;

    // The cloud server is taking too long or not answering.
    [ObservableProperty]
    private bool _cloudStalled;

    [ObservableProperty]
    private string? _dictationNotice;

    [ObservableProperty]
    private string _liveTranscription = string.Empty;

    [ObservableProperty]
    private InputMode _inputMode;

    public ObservableCollection<float> AudioLevels { get; } = new();

    /// <summary>Cleanup modes offered below the dictation result.</summary>
    public ObservableCollection<ModeInfo> AvailableModes { get; } = new();

    [ObservableProperty]
    private bool _showLoginPrompt;

    [ObservableProperty]
    private bool _showLimitReached;

    [ObservableProperty]
    private bool _isAuthenticated;

    [ObservableProperty]
    private string? _authToken;

    [ObservableProperty]
    private string? _userEmail;

    [ObservableProperty]
    private bool _isDemoMode;

    /// <summary>
    /// Starts at the full allowance and is only changed from outside this class; nothing in this
    /// class counts it down.
    /// </summary>
    [ObservableProperty]
    private int _demoSecondsRemaining = 300; // 5 minutes = 300 seconds

    [ObservableProperty]
    private bool _showDemoExpired;

    [ObservableProperty]
    private bool _isConnecting;

    public AppState()
    {
        // An ObservableCollection reports its own item changes but does not raise PropertyChanged
        // on its owner, so these handlers forward every add, remove or clear as a notice on
        // AppState.
        AvailableModes.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasTemplateModes));
        AudioLevels.CollectionChanged += (_, _) => OnAudioLevelsChanged();
    }

    /// <summary>
    /// CanCall reads IsRecording, so it must be refreshed here. Clearing CloudStalled when
    /// recording stops means a stall flag from one recording is not still set when the next one
    /// starts.
    /// </summary>
    partial void OnIsRecordingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCall));
        if (!value)
        {
            CloudStalled = false;
        }
    }

    partial void OnInputModeChanged(InputMode value) => OnPropertyChanged(nameof(ModeLabel));

    /// <summary>
    /// Any change of token clears the dictation limit, including a change to null.
    /// </summary>
    partial void OnAuthTokenChanged(string? value) => ClearDictationLimit();

    partial void OnIsConnectingChanged(bool value)
    {
        OnPropertyChanged(nameof(ListeningLabel));
        OnPropertyChanged(nameof(CanCall));
    }

    // ------------------------------------------------------------------ recording
    public event EventHandler? RecordingStopRequested;
    public event EventHandler? RecordingCancelRequested;

    /// <summary>
    /// The generator exposes this as FinishDictationCommand. Like every other command here, it only
    /// raises an event, and the subscriber decides what stopping means.
    /// </summary>
    [RelayCommand]
    private void FinishDictation() => RecordingStopRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void CancelDictation() => RecordingCancelRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Clears the text and levels left from the last session before new ones arrive, so old bars
    /// and words do not show at the start.
    /// </summary>
    [RelayCommand]
    private void StartRecording()
    {
        IsRecording = true;
        LiveTranscription = string.Empty;
        AudioLevels.Clear();
    }

    /// <summary>
    /// Unlike CancelRecording, this keeps LiveTranscription and AudioLevels, so the last text can
    /// still be read after recording stops.
    /// </summary>
    [RelayCommand]
    private void StopRecording()
    {
        IsRecording = false;
    }

    [RelayCommand]
    private void CancelRecording()
    {
        IsRecording = false;
        LiveTranscription = string.Empty;
        AudioLevels.Clear();
    }

    /// <summary>
    /// The inner GetBool reads the CleanupEnabled setting and passes it as the default, so that
    /// stored value is used until AutoCleanup itself has been saved.
    /// </summary>
    [ObservableProperty]
    private bool _autoCleanup = Settings.GetBool("AutoCleanup", Settings.GetBool("CleanupEnabled"));

    partial void OnAutoCleanupChanged(bool value) => Settings.SetBool("AutoCleanup", value);

    /// <summary>
    /// Watch for meetings and ask whether to record. On by default.
    /// </summary>
    [ObservableProperty]
    private bool _detectMeetings = Settings.GetBool("DetectMeetings", true);

    public event EventHandler<bool>? DetectMeetingsToggled;

    /// <summary>
    /// Saves the choice first and then raises DetectMeetingsToggled with the new value, so a
    /// subscriber that reads Settings sees the saved value.
    /// </summary>
    partial void OnDetectMeetingsChanged(bool value)
    {
        Settings.SetBool("DetectMeetings", value);
        DetectMeetingsToggled?.Invoke(this, value);
    }

    /// <summary>
    /// Learn words from on-screen corrections. On by default.
    /// </summary>
    [ObservableProperty]
    private bool _learnWordsFromFixes = Settings.GetBool("LearnWordsFromFixes", true);

    partial void OnLearnWordsFromFixesChanged(bool value) => Settings.SetBool("LearnWordsFromFixes", value);

    // ------------------------------------------------------------------ meeting
    [ObservableProperty]
    private MeetingPhase _meetingPhase;

    [ObservableProperty]
    private DateTime? _meetingStartTime;

    [ObservableProperty]
    private float _meetingLevel;

    [ObservableProperty]
    private string? _meetingAudioHint;

    [ObservableProperty]
    private string? _meetingMessage;

    [ObservableProperty]
    private string? _meetingRecordingId;

    [ObservableProperty]
    private int? _meetingFreeSeconds;

    [ObservableProperty]
    private bool _meetingStoppedAtFreeLimit;

    [ObservableProperty]
    private bool _meetingMuted;

    [ObservableProperty]
    private DetectedMeeting? _detectedMeeting;

    public bool HasMeetingAudioHint => !string.IsNullOrEmpty(MeetingAudioHint);

    /// <summary>
    /// The text depends on MeetingStoppedAtFreeLimit, and it is refreshed by that flag's change
    /// hook.
    /// </summary>
    public string MeetingSavedText => MeetingStoppedAtFreeLimit
        ? "Your free meeting minutes ran out, so the recording stopped there. The notes appear in your account in a few minutes. Meetings of any length come with a plan."
        : "Transcribing and telling the speakers apart. The notes appear in your account in a few minutes.";

    public bool MeetingIsActive => MeetingPhase != MeetingPhase.Idle;

    public bool MeetingIsRecording => MeetingPhase == MeetingPhase.Recording;

    public bool MeetingIsSetup => MeetingPhase == MeetingPhase.Setup;

    /// <summary>
    /// The checks run in order, so a Starting phase wins over an open end question, and an end
    /// question wins over Muted. For example, when Recording is muted and an end question for a
    /// call is open, the label reads "Call over?".
    /// </summary>
    public string MeetingLabel
    {
        get
        {
            if (MeetingPhase == MeetingPhase.Starting) return "Starting";
            if (MeetingEndAsk is { } ending) return ending.IsCall ? "Call over?" : "Meeting over?";
            return MeetingIsMuted ? "Muted" : "Meeting";
        }
    }

    /// <summary>
    /// Muted alone is not enough: during Setup or Starting the muted flag does not make the label
    /// read "Muted".
    /// </summary>
    public bool MeetingIsMuted => MeetingMuted && MeetingIsRecording;

    public string MeetingMuteTip => MeetingMuted
        ? "Microphone muted. Click to unmute."
        : "Mute your microphone. The recording and anyone on the meeting's phone line stop hearing you.";

    public string MeetingMuteMenuLabel => MeetingMuted ? "Unmute microphone" : "Mute microphone";

    public string MeetingMuteButtonLabel => MeetingMuted ? "Unmute" : "Mute";

    public event EventHandler? MeetingStartRequested;
    public event EventHandler? MeetingEndRequested;
    public event EventHandler? MeetingDismissRequested;
    public event EventHandler? MeetingOpenRequested;
    public event EventHandler? MeetingMuteToggleRequested;

    [RelayCommand]
    private void StartMeeting() => MeetingStartRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void EndMeeting() => MeetingEndRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void DismissMeeting() => MeetingDismissRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenMeeting() => MeetingOpenRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void ToggleMeetingMute() => MeetingMuteToggleRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Every property listed here reads MeetingPhase, and a binding that reads a computed property
    /// only updates when that property's name is raised, so a new phase-based property must also be
    /// added to this list.
    /// </summary>
    partial void OnMeetingPhaseChanged(MeetingPhase value)
    {
        OnPropertyChanged(nameof(MeetingIsActive));
        OnPropertyChanged(nameof(MeetingIsRecording));
        OnPropertyChanged(nameof(MeetingIsSetup));
        OnPropertyChanged(nameof(MeetingIsMuted));
        OnPropertyChanged(nameof(MeetingLabel));
        OnPropertyChanged(nameof(ShowsParticipantsButton));
        OnPropertyChanged(nameof(CanCall));
        OnPropertyChanged(nameof(MeetingIsBusy));
        OnPropertyChanged(nameof(MeetingResultTitle));
        OnPropertyChanged(nameof(MeetingResultBody));
    }

    partial void OnMeetingAudioHintChanged(string? value) => OnPropertyChanged(nameof(HasMeetingAudioHint));

    partial void OnMeetingStoppedAtFreeLimitChanged(bool value)
    {
        OnPropertyChanged(nameof(MeetingSavedText));
        OnPropertyChanged(nameof(MeetingResultBody));
    }

    /// <summary>
    /// The mute wording and MeetingIsMuted both read MeetingMuted, so each of them is raised
    /// whenever the flag flips.
    /// </summary>
    partial void OnMeetingMutedChanged(bool value)
    {
        OnPropertyChanged(nameof(MeetingIsMuted));
        OnPropertyChanged(nameof(MeetingMuteTip));
        OnPropertyChanged(nameof(MeetingMuteMenuLabel));
        OnPropertyChanged(nameof(MeetingMuteButtonLabel));
        OnPropertyChanged(nameof(MeetingLabel));
    }

    // ------------------------------------------------------------------ meeting questions
    /// <summary>
    /// A question about a detected meeting: whether to start recording it, or whether it is over.
    /// </summary>
    public sealed record MeetingQuestion(DetectedMeeting Meeting, bool IsEnd);

    /// <summary>
    /// A start question and an end question are kept apart by pattern-matching on IsEnd. When
    /// MeetingAsk is null, both this property and MeetingEndAsk return null.
    /// </summary>
    public DetectedMeeting? MeetingStartAsk => MeetingAsk is { IsEnd: false } ask ? ask.Meeting : null;

    public DetectedMeeting? MeetingEndAsk => MeetingAsk is { IsEnd: true } ask ? ask.Meeting : null;

    public bool HasMeetingStartAsk => MeetingStartAsk is not null;

    public bool HasMeetingEndAsk => MeetingEndAsk is not null;

    public string MeetingAskTitle => MeetingStartAsk?.Name ?? "";

    /// <summary>
    /// When there is no start question, IsCall == true is false, so the meeting wording is
    /// returned.
    /// </summary>
    public string MeetingAskSubtitle =>
        MeetingStartAsk?.IsCall == true ? "Record this call?" : "Record this meeting?";

    public bool MeetingAskIsCall => MeetingStartAsk?.IsCall == true;

    /// <summary>
    /// Turns the seconds left into an arc of just under a full turn. For example, 10 of 20 seconds
    /// gives 0.5 × 359.99 = 179.995 degrees. The clamp keeps negative counts at 0 and counts above
    /// 20 at a full arc.
    /// </summary>
    public double MeetingAskSweepAngle =>
        Math.Clamp(MeetingAskRemainingSeconds / (double)MeetingAskSeconds, 0, 1) * 359.99;

    /// <summary>
    /// For an end question, dismissing means recording carries on, so the wording says "Keep
    /// recording" instead of "Not now".
    /// </summary>
    public string MeetingAskDismissTip => HasMeetingEndAsk
        ? $"Keep recording · Esc. Closes by itself in {MeetingAskRemainingSeconds}s."
        : $"Not now · Esc. Closes by itself in {MeetingAskRemainingSeconds}s.";

    /// <summary>
    /// The detected meeting that can be recorded now, if any.
    /// </summary>
    public DetectedMeeting? MeetingToRecord =>
        IsAuthenticated && MeetingPhase == MeetingPhase.Idle && !CallIsActive ? DetectedMeeting : null;

    /// <summary>
    /// Time left on a question, in seconds.
    /// </summary>
    public const int MeetingAskSeconds = 20;

    /// <summary>
    /// Setting this field runs OnMeetingAskChanged, which raises every property derived from the
    /// question, MeetingLabel included, because the label shows the end question.
    /// </summary>
    [ObservableProperty]
    private MeetingQuestion? _meetingAsk;

    /// <summary>
    /// The value comes from outside this class. Each change redraws the sweep arc and the countdown
    /// inside the dismiss tip.
    /// </summary>
    [ObservableProperty]
    private int _meetingAskRemainingSeconds;

    public event EventHandler? MeetingAskRecordRequested;
    public event EventHandler? MeetingAskDismissRequested;

    [RelayCommand]
    private void RecordDetectedMeeting() => MeetingAskRecordRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void DismissMeetingAsk() => MeetingAskDismissRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler<bool>? MeetingAskHoverChanged;

    /// <summary>
    /// Lets the view report when the pointer enters or leaves the question card. This only forwards
    /// the state to subscribers through MeetingAskHoverChanged.
    /// </summary>
    public void NotifyMeetingAskHover(bool hovering) =>
        MeetingAskHoverChanged?.Invoke(this, hovering);

    partial void OnMeetingAskChanged(MeetingQuestion? value)
    {
        OnPropertyChanged(nameof(MeetingStartAsk));
        OnPropertyChanged(nameof(MeetingEndAsk));
        OnPropertyChanged(nameof(HasMeetingStartAsk));
        OnPropertyChanged(nameof(HasMeetingEndAsk));
        OnPropertyChanged(nameof(MeetingAskTitle));
        OnPropertyChanged(nameof(MeetingAskSubtitle));
        OnPropertyChanged(nameof(MeetingAskIsCall));
        OnPropertyChanged(nameof(MeetingAskDismissTip));
        OnPropertyChanged(nameof(MeetingLabel));
    }

    partial void OnMeetingAskRemainingSecondsChanged(int value)
    {
        OnPropertyChanged(nameof(MeetingAskSweepAngle));
        OnPropertyChanged(nameof(MeetingAskDismissTip));
    }

    // ------------------------------------------------------------------ word fixes
    /// <summary>
    /// A correction of a word Rallavik wrote, waiting for the "Add to words" question.
    /// </summary>
    [ObservableProperty]
    private WordFix? _wordFixAsk;

    public bool HasWordFixAsk => WordFixAsk is not null;

    /// <summary>
    /// The curly quotes are part of the text shown. When there is no fix, the title is the empty
    /// string.
    /// </summary>
    public string WordFixAskTitle => WordFixAsk is { } fix ? "Add “" + fix.Word + "” to your words?" : "";

    /// <summary>
    /// The property pattern fails when HeardAs is null or empty, so both cases fall through to the
    /// generic line. For example, when HeardAs is "rally vick", the subtitle reads Dictation wrote
    /// “rally vick”.
    /// </summary>
    public string WordFixAskSubtitle => WordFixAsk switch
    {
        null => "",
        { HeardAs.Length: > 0 } fix => "Dictation wrote “" + fix.HeardAs + "”",
        _ => "Dictation will spell it this way",
    };

    /// <summary>
    /// Reads IsAuthenticated, but it is only refreshed when WordFixAsk changes, through
    /// OnWordFixAskChanged.
    /// </summary>
    public string WordFixAddTip => IsAuthenticated
        ? "Dictation writes it your way from now on, on every device signed in to your account."
        : "Dictation on this PC writes it your way from now on.";

    /// <summary>
    /// Uses the same arc rule as MeetingAskSweepAngle, based on WordFixAskSeconds. For example, 5
    /// of 20 seconds gives 0.25 × 359.99 ≈ 90 degrees.
    /// </summary>
    public double WordFixAskSweepAngle =>
        Math.Clamp(WordFixAskRemainingSeconds / (double)WordFixAskSeconds, 0, 1) * 359.99;

    public string WordFixAskDismissTip => $"Not now · Esc. Closes by itself in {WordFixAskRemainingSeconds}s.";

    /// <summary>
    /// Seconds left on the question.
    /// </summary>
    public const int WordFixAskSeconds = 20;

    [ObservableProperty]
    private int _wordFixAskRemainingSeconds;

    public event EventHandler? WordFixAddRequested;
    public event EventHandler? WordFixDismissRequested;

    [RelayCommand]
    private void AddWordFix() => WordFixAddRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void DismissWordFixAsk() => WordFixDismissRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler<bool>? WordFixAskHoverChanged;

    public void NotifyWordFixAskHover(bool hovering) =>
        WordFixAskHoverChanged?.Invoke(this, hovering);

    /// <summary>
    /// Raises every property derived from the pending fix. The sweep and the dismiss tip depend
    /// only on the seconds, so they are raised by the other hook below.
    /// </summary>
    partial void OnWordFixAskChanged(WordFix? value)
    {
        OnPropertyChanged(nameof(HasWordFixAsk));
        OnPropertyChanged(nameof(WordFixAskTitle));
        OnPropertyChanged(nameof(WordFixAskSubtitle));
        OnPropertyChanged(nameof(WordFixAddTip));
    }

    partial void OnWordFixAskRemainingSecondsChanged(int value)
    {
        OnPropertyChanged(nameof(WordFixAskSweepAngle));
        OnPropertyChanged(nameof(WordFixAskDismissTip));
    }

    // ------------------------------------------------------------------ participants
    [ObservableProperty]
    private bool? _canAddParticipants;

    /// <summary>
    /// Who is on the recording and who is being rung.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<MeetingParticipant> _participants = Array.Empty<MeetingParticipant>();

    /// <summary>
    /// Contacts and suggestions are replaced as whole lists. The generated setter raises a notice
    /// only when a different list instance is assigned.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<Contact> _contacts = Array.Empty<Contact>();

    [ObservableProperty]
    private IReadOnlyList<SuggestedPerson> _suggestedPeople = Array.Empty<SuggestedPerson>();

    [ObservableProperty]
    private BridgePhase _bridgePhase;

    [ObservableProperty]
    private string? _bridgeMessage;

    [ObservableProperty]
    private string? _addParticipantMessage;

    [ObservableProperty]
    private bool _showAddParticipant;

    /// <summary>
    /// Shown only while recording, when participants can be added or someone was ever added. People
    /// whose call has ended still count, so the button stays visible after everyone has hung up.
    /// </summary>
    public bool ShowsParticipantsButton =>
        MeetingPhase == MeetingPhase.Recording
        && (CanAddParticipants == true || Participants.Count > 0);

    /// <summary>
    /// Counts everyone, ended calls included, unlike LiveParticipantCount.
    /// </summary>
    public bool HasParticipants => Participants.Count > 0;

    /// <summary>
    /// Everyone except the ones whose call has ended.
    /// </summary>
    public int LiveParticipantCount => Participants.Count(p => !p.IsDone);

    public bool BridgeIsLive => BridgePhase == BridgePhase.Live;

    public bool BridgeIsConnecting => BridgePhase == BridgePhase.Connecting;

    public bool BridgeIsOff => BridgePhase == BridgePhase.Off;

    public bool BridgeHasFailed => BridgePhase == BridgePhase.Failed;

    public event EventHandler? ContactsWanted;
    public event EventHandler<string>? ParticipantAddRequested;
    public event EventHandler<MeetingParticipant>? ParticipantRemoveRequested;

    /// <summary>
    /// Flips the panel flag. Its change hook asks for contacts only when the panel opens.
    /// </summary>
    [RelayCommand]
    private void ToggleAddParticipant() => ShowAddParticipant = !ShowAddParticipant;

    [RelayCommand]
    private void RemoveParticipant(MeetingParticipant participant) =>
        ParticipantRemoveRequested?.Invoke(this, participant);

    /// <summary>
    /// The number is passed on as given. This class does not check or format it.
    /// </summary>
    public void RequestAddParticipant(string number) =>
        ParticipantAddRequested?.Invoke(this, number);

    /// <summary>
    /// CanCall and CallShowsAddButton both require CanAddParticipants == true, so a change from
    /// null to true makes calling possible.
    /// </summary>
    partial void OnCanAddParticipantsChanged(bool? value)
    {
        OnPropertyChanged(nameof(ShowsParticipantsButton));
        OnPropertyChanged(nameof(CanCall));
        OnPropertyChanged(nameof(CallShowsAddButton));
    }

    partial void OnBridgePhaseChanged(BridgePhase value)
    {
        OnPropertyChanged(nameof(BridgeIsLive));
        OnPropertyChanged(nameof(BridgeIsConnecting));
        OnPropertyChanged(nameof(BridgeIsOff));
        OnPropertyChanged(nameof(BridgeHasFailed));
    }

    /// <summary>
    /// These derived values read the list when asked, so they only refresh when a new list is
    /// assigned, not when a list's contents change.
    /// </summary>
    partial void OnParticipantsChanged(IReadOnlyList<MeetingParticipant> value)
    {
        OnPropertyChanged(nameof(ShowsParticipantsButton));
        OnPropertyChanged(nameof(HasParticipants));
        OnPropertyChanged(nameof(LiveParticipantCount));
    }

    /// <summary>
    /// Raises ContactsWanted only when the panel opens, not when it closes, so subscribers can load
    /// contacts each time it is shown.
    /// </summary>
    partial void OnShowAddParticipantChanged(bool value)
    {
        if (value)
        {
            ContactsWanted?.Invoke(this, EventArgs.Empty);
        }
    }

    // ------------------------------------------------------------------ calls
    [ObservableProperty]
    private CallPhase _callPhase;

    /// <summary>
    /// What the other side is called on the card — a saved name, or what was dialled.
    /// </summary>
    [ObservableProperty]
    private string _callLabel = "";

    [ObservableProperty]
    private int _callSeconds;

    [ObservableProperty]
    private string? _callMessage;

    [ObservableProperty]
    private DateTime? _callLiveSince;

    [ObservableProperty]
    private IReadOnlyList<MeetingParticipant> _callParticipants = Array.Empty<MeetingParticipant>();

    [ObservableProperty]
    private bool _showAddToCall;

    [ObservableProperty]
    private string? _addToCallMessage;

    /// <summary>
    /// True only when at least one other person has not hung up. An empty list gives false.
    /// </summary>
    public bool CallHasOthers => CallParticipants.Any(p => !p.IsDone);

    /// <summary>
    /// People on the call, the caller included.
    /// </summary>
    public int CallHeadCount => CallParticipants.Count(p => !p.IsDone) + 1;

    public bool CallHasParticipants => CallParticipants.Count > 0;

    public bool CallIsActive => CallPhase != CallPhase.Idle;

    public bool CallIsLive => CallPhase == CallPhase.Live;

    public bool CallIsDialing => CallPhase == CallPhase.Dialing;

    public bool CallHasEnded => CallPhase == CallPhase.Ended;

    public bool CallHasFailed => CallPhase == CallPhase.Failed;

    /// <summary>
    /// The add button is shown only once the call is live and adding participants is known to be
    /// possible.
    /// </summary>
    public bool CallShowsAddButton => CallIsLive && CanAddParticipants == true;

    /// <summary>
    /// What the finished card says at the top.
    /// </summary>
    public string CallResultTitle => CallPhase == CallPhase.Ended
        ? "Call with " + CallLabel + " ended"
        : CallPhase == CallPhase.Dialing ? "Calling " + CallLabel + "…" : "Call not made";

    /// <summary>
    /// The length is minutes and zero-padded seconds. For example, CallSeconds 125 gives 125 / 60 =
    /// 2 and 125 % 60 = 5, shown as "2:05". Outside Ended, the body is CallMessage, or empty when
    /// that is null.
    /// </summary>
    public string CallResultBody => CallPhase == CallPhase.Ended
        ? $"{CallSeconds / 60}:{CallSeconds % 60:D2}. The transcript, summary and follow-ups land in your account in a few minutes."
        : CallMessage ?? "";

    /// <summary>
    /// Whether a call can be started now.
    /// </summary>
    public bool CanCall =>
        CanAddParticipants == true && !IsRecording && !IsConnecting && MeetingPhase == MeetingPhase.Idle;

    /// <summary>
    /// The tuple carries the dialled number and an optional display name. RequestCall and
    /// RequestAddToCall fill it.
    /// </summary>
    public event EventHandler<(string Number, string? Name)>? CallStartRequested;
    public event EventHandler? CallHangUpRequested;
    public event EventHandler? CallDismissRequested;
    public event EventHandler<(string Number, string? Name)>? CallAddRequested;
    public event EventHandler<MeetingParticipant>? CallRemoveRequested;

    [RelayCommand]
    private void HangUp() => CallHangUpRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void DismissCall() => CallDismissRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void ToggleAddToCall() => ShowAddToCall = !ShowAddToCall;

    [RelayCommand]
    private void RemoveFromCall(MeetingParticipant participant) => CallRemoveRequested?.Invoke(this, participant);

    public void RequestCall(string number, string? name) =>
        CallStartRequested?.Invoke(this, (number, name));

    public void RequestAddToCall(string number, string? name) =>
        CallAddRequested?.Invoke(this, (number, name));

    /// <summary>
    /// Raises every flag and card text that reads CallPhase. A new phase-based property needs a
    /// line here, or bindings will show stale values.
    /// </summary>
    partial void OnCallPhaseChanged(CallPhase value)
    {
        OnPropertyChanged(nameof(CallIsActive));
        OnPropertyChanged(nameof(CallIsLive));
        OnPropertyChanged(nameof(CallIsDialing));
        OnPropertyChanged(nameof(CallHasEnded));
        OnPropertyChanged(nameof(CallHasFailed));
        OnPropertyChanged(nameof(CallShowsAddButton));
        OnPropertyChanged(nameof(CallResultTitle));
        OnPropertyChanged(nameof(CallResultBody));
    }

    /// <summary>
    /// The title embeds the label, so renaming the other side refreshes it. The body does not use
    /// the label, so it is not raised.
    /// </summary>
    partial void OnCallLabelChanged(string value) => OnPropertyChanged(nameof(CallResultTitle));

    /// <summary>
    /// Only the Ended body shows the duration, but the body is raised on every tick because the
    /// phase is not checked here.
    /// </summary>
    partial void OnCallSecondsChanged(int value) => OnPropertyChanged(nameof(CallResultBody));

    partial void OnCallMessageChanged(string? value) => OnPropertyChanged(nameof(CallResultBody));

    /// <summary>
    /// All three values are computed from the list, so any new list refreshes them, including the
    /// head count that adds the caller.
    /// </summary>
    partial void OnCallParticipantsChanged(IReadOnlyList<MeetingParticipant> value)
    {
        OnPropertyChanged(nameof(CallHasOthers));
        OnPropertyChanged(nameof(CallHeadCount));
        OnPropertyChanged(nameof(CallHasParticipants));
    }

    /// <summary>
    /// Same rule as the participant panel: contacts are requested only when the add-to-call panel
    /// opens.
    /// </summary>
    partial void OnShowAddToCallChanged(bool value)
    {
        if (value)
        {
            ContactsWanted?.Invoke(this, EventArgs.Empty);
        }
    }
}
