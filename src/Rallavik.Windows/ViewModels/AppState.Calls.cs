/*
 * Holds the observable state behind a ringing call, a short ranked list of people to call, the
 * suggestion card shown after a dictation, cleanup routing, and engine, language and floater
 * options. Fields marked ObservableProperty become toolkit-generated properties that raise change
 * notifications. The partial On…Changed hooks re-raise notifications for getters computed from
 * those fields, and some hooks also write the value to Settings. Commands change no state of their
 * own here: they raise events that other code handles, and that code then sets these properties.
 * RankSuggested, ContactKey and RelativeTime are static and depend only on their arguments.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Rallavik.Windows.Services;
using Contact = Rallavik.Windows.Services.ApiService.Contact;
using RecentCall = Rallavik.Windows.Services.ApiService.RecentCall;

namespace Rallavik.Windows.ViewModels;

public partial class AppState
{
    // ------------------------------------------------------------------ incoming call
    /// <summary>
    /// The number of a call that is ringing. Null is nothing to show.
    /// </summary>
    [ObservableProperty]
    private string? _incomingNumber;

    [ObservableProperty]
    private string? _incomingName;

    /// <summary>
    /// A ringing call is signalled only by a non-null number; the name alone never makes one show.
    /// </summary>
    public bool HasIncomingCall => IncomingNumber is not null;

    /// <summary>
    /// With no name the number becomes the title, and with neither the title is empty.
    /// </summary>
    public string IncomingTitle => IncomingName ?? IncomingNumber ?? "";

    /// <summary>
    /// When a name is known, the subtitle shows the number instead of the fixed line.
    /// </summary>
    public string IncomingSubtitle => IncomingName is null ? "Calling your Rallavik number" : IncomingNumber ?? "";

    /// <summary>
    /// Ring for an incoming call. On by default.
    /// </summary>
    [ObservableProperty]
    private bool _ringForIncomingCalls = Settings.GetBool("RingForIncomingCalls", true);

    /// <summary>
    /// Carries the new on/off value after it has been saved.
    /// </summary>
    public event EventHandler<bool>? RingForIncomingCallsToggled;

    /// <summary>Which tune rings.</summary>
    [ObservableProperty]
    private string _ringtoneId = Ringtones.ChosenId;

    public event EventHandler<string>? RingtoneChanged;

    public event EventHandler? IncomingAnswerRequested;
    public event EventHandler? IncomingDeclineRequested;

    /// <summary>
    /// Only raises the event; answering the call is left to whoever subscribes.
    /// </summary>
    [RelayCommand]
    private void AnswerIncoming() => IncomingAnswerRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void DeclineIncoming() => IncomingDeclineRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// HasIncomingCall, IncomingTitle and IncomingSubtitle are plain getters, so bindings learn of
    /// changes only through these notifications.
    /// </summary>
    partial void OnIncomingNumberChanged(string? value)
    {
        OnPropertyChanged(nameof(HasIncomingCall));
        OnPropertyChanged(nameof(IncomingTitle));
        OnPropertyChanged(nameof(IncomingSubtitle));
    }

    /// <summary>
    /// The name feeds the title and subtitle but not HasIncomingCall.
    /// </summary>
    partial void OnIncomingNameChanged(string? value)
    {
        OnPropertyChanged(nameof(IncomingTitle));
        OnPropertyChanged(nameof(IncomingSubtitle));
    }

    /// <summary>
    /// Saves the value first, so listeners that read Settings see the new choice.
    /// </summary>
    partial void OnRingForIncomingCallsChanged(bool value)
    {
        Settings.SetBool("RingForIncomingCalls", value);
        RingForIncomingCallsToggled?.Invoke(this, value);
    }

    partial void OnRingtoneIdChanged(string value)
    {
        Ringtones.ChosenId = value;
        RingtoneChanged?.Invoke(this, value);
    }

    // ------------------------------------------------- who to ring
    /// <summary>
    /// Normalises a number for matching: its digits, never more than the last eight.
    /// </summary>
    public static string ContactKey(string number)
    {
        // For example, "+1 (555) 123-4567" gives the digits "15551234567", and the last eight,
        // "51234567", become the key. Matching on the tail lets the same number with and without a
        // country prefix share a key.
        var digits = new string(number.Where(char.IsDigit).ToArray());
        return digits.Length <= 8 ? digits : digits[^8..];
    }

    /// <summary>
    /// Ranks the people behind recent calls by a score that fades over time, each with the
    /// reason it is suggested — "Missed 2h ago", "3 calls · last 20m ago", "Call back".
    /// </summary>
    public static List<SuggestedPerson> RankSuggested(
        IEnumerable<RecentCall> calls, IEnumerable<Contact> contacts, DateTime? now = null)
    {
        // Callers can pass a fixed time, so scores and "ago" texts can be reproduced.
        var at = now ?? DateTime.UtcNow;

        var byNumber = new Dictionary<string, SuggestedEntry>();
        foreach (var call in calls)
        {
            var key = ContactKey(call.Number);
            // Numbers with no digits at all cannot be matched, so their calls are dropped.
            if (key.Length == 0) continue;

            // Calls stamped later than now count as zero seconds old instead of gaining weight.
            var ageSeconds = Math.Max(0, (at - call.CreatedAt).TotalSeconds);
            // The weight halves every 172800 seconds (48 hours): a call that is two days old
            // counts 0.5, and one that is four days old counts 0.25.
            var weight = Math.Pow(0.5, ageSeconds / 172800);
            // Outgoing calls weigh the most, then answered incoming calls, then missed ones.
            var kind = call.Outgoing ? 1.0 : (call.Missed ? 0.6 : 0.9);

            if (!byNumber.TryGetValue(key, out var entry)) entry = new SuggestedEntry();
            entry.Score += kind * weight;
            entry.Count++;
            // LastAt starts at DateTime.MinValue, so the first call always sets it. Because the
            // comparison is strict, among calls with the same time the first one seen keeps its
            // number and missed flag.
            if (call.CreatedAt > entry.LastAt)
            {
                entry.LastAt = call.CreatedAt;
                entry.LastMissed = call.Missed;
                entry.Number = call.Number;
            }
            // A pending callback counts only if that call is under 259200 seconds (72 hours) old.
            if (call.OpenCallBack && ageSeconds < 259200) entry.CallBack = true;

            // SuggestedEntry is a class, so later calls change the stored object directly; this
            // store matters only for an entry that was just created.
            byNumber[key] = entry;
        }

        var names = new Dictionary<string, string>();
        foreach (var contact in contacts)
        {
            // For contacts that share a key, the first one with a non-empty name gives the name.
            var key = ContactKey(contact.PhoneNumber);
            if (!names.ContainsKey(key) && !string.IsNullOrEmpty(contact.Name)) names[key] = contact.Name!;
        }

        return byNumber.Select(pair =>
            {
                var entry = pair.Value;
                // The count term grows slowly: one call adds 0.8, and three calls add 1.6.
                // Example: one missed call exactly 48 hours old scores 0.6 × 0.5 + 0.8 = 1.1, and
                // it gets no missed bonus because the bonus needs strictly less than 172800
                // seconds.
                var score = entry.Score + 0.8 * Math.Log2(1 + entry.Count);
                // A pending callback adds 5, which outweighs most decayed call scores.
                if (entry.CallBack) score += 5;
                if (entry.LastMissed && (at - entry.LastAt).TotalSeconds < 172800)
                    score += 1.5;
                var last = RelativeTime(entry.LastAt, at);
                // The reason follows a fixed order: callback first, then a missed last call, then
                // the call count.
                var reason = entry.CallBack
                    ? "Call back"
                    : entry.LastMissed
                        ? "Missed " + last
                        : $"{entry.Count} call{(entry.Count == 1 ? "" : "s")} · last {last}";
                // The number shown is the raw number of the most recent call, not the normalised
                // key.
                return (score, Person: new SuggestedPerson(
                    entry.Number,
                    names.GetValueOrDefault(pair.Key),
                    entry.Count,
                    entry.LastAt,
                    reason));
            })
            .OrderByDescending(item => item.score)
            .Take(6)
            .Select(item => item.Person)
            .ToList();
    }

    /// <summary>
    /// "now", "20m ago", "2h ago", "3d ago", "4w ago", "2mo ago", "1y ago".
    /// </summary>
    public static string RelativeTime(DateTime then, DateTime now)
    {
        var interval = now - then;
        // A negative interval, where then is after now, also returns "now".
        if (interval.TotalMinutes < 1) return "now";
        if (interval.TotalHours < 1) return $"{(int)interval.TotalMinutes}m ago";
        if (interval.TotalDays < 1) return $"{(int)interval.TotalHours}h ago";
        if (interval.TotalDays < 7) return $"{(int)interval.TotalDays}d ago";
        // Days are divided down with integer truncation. From 35 days the text switches to months,
        // so 40 days gives "1mo ago", and 364 days gives "12mo ago".
        if (interval.TotalDays < 35) return $"{(int)(interval.TotalDays / 7)}w ago";
        if (interval.TotalDays < 365) return $"{(int)(interval.TotalDays / 30)}mo ago";
        return $"{(int)(interval.TotalDays / 365)}y ago";
    }

    public record SuggestedPerson(string Number, string? Name, int Calls, DateTime LastAt, string Reason)
    {
        /// <summary>
        /// Falls back to the number when there is no name or the name is empty.
        /// </summary>
        public string Label => !string.IsNullOrEmpty(Name) ? Name : Number;
    }

    /// <summary>
    /// Totals for one normalised number while RankSuggested walks through the calls.
    /// </summary>
    private sealed class SuggestedEntry
    {
        public double Score;
        public int Count;
        public bool LastMissed;
        public bool CallBack;
        public DateTime LastAt = DateTime.MinValue;
        public string Number = "";
    }

    // ------------------------------------------------------------------ suggestion card
    public bool IsSuggestionCardVisible =>
        ShowSuggestions && !ShowModelMissing && !ShowDemoExpired && !ShowLoginPrompt && !ShowLimitReached
        && !HasIncomingCall && !CallIsActive && MeetingPhase == MeetingPhase.Idle && !IsRecording && !IsConnecting
        && !IsProcessingTemplate;

    /// <summary>
    /// Blocks a second apply while a rewrite is already running.
    /// </summary>
    public bool CanApplySuggestion => IsSuggestionCardVisible && !IsApplyingSuggestion;

    /// <summary>
    /// Keyboard shortcuts need the expanded, focused floater with its menu closed, and the result
    /// anchor turned off.
    /// </summary>
    public bool CanUseSuggestionShortcuts =>
        CanApplySuggestion && !ResultAnchorEnabled && FloaterExpanded && IsFloaterFocused && !IsFloaterMenuOpen;

    /// <summary>
    /// Typing elsewhere may dismiss an anchored result only while the floater is neither focused
    /// nor showing its menu.
    /// </summary>
    public bool ShouldDismissAnchorOnTyping =>
        ResultAnchorEnabled && CanApplySuggestion && !IsFloaterFocused && !IsFloaterMenuOpen;

    /// <summary>Whether a new transcript may close the card.</summary>
    public bool CanAutoDismissSuggestions =>
        CanApplySuggestion && !FloaterExpanded && !IsFloaterFocused && !IsFloaterMenuOpen;

    /// <summary>
    /// Resets the card completely. The countdown goes to 0 rather than back to its starting value
    /// of 8, and the floater collapses and closes its menu.
    /// </summary>
    internal void ClearSuggestions()
    {
        ShowSuggestions = false;
        IsApplyingSuggestion = false;
        ApplyingStyle = null;
        SuggestionDismissRemainingSeconds = 0;
        FloaterExpanded = false;
        IsFloaterMenuOpen = false;
    }

    [ObservableProperty]
    private bool _cloudSyncLocal = Settings.GetBool("CloudSyncLocal");

    partial void OnCloudSyncLocalChanged(bool value) => Settings.SetBool("CloudSyncLocal", value);

    /// <summary>
    /// Local dictations are synced only when the setting is on and a user is signed in.
    /// </summary>
    public bool SyncsLocalDictations => CloudSyncLocal && IsAuthenticated;

    [ObservableProperty] private string? _subscriptionTier;

    /// <summary>The month in which a dictation request hit the monthly limit.</summary>
    private (int Year, int Month)? _dictationLimitMonth;

    /// <summary>
    /// A missing tier counts as unpaid. Any tier other than "free", in any letter case, counts as
    /// paid.
    /// </summary>
    public bool IsPaidPlan =>
        SubscriptionTier is not null &&
        !string.Equals(SubscriptionTier, "free", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the year and month are kept, so the limit lapses by itself once a later month begins.
    /// </summary>
    public void NoteDictationLimitReached(DateTime utcNow) =>
        _dictationLimitMonth = (utcNow.Year, utcNow.Month);

    public bool IsDictationLimitReached(DateTime utcNow)
    {
        var limit = _dictationLimitMonth;
        return limit is not null &&
            limit.Value.Year == utcNow.Year &&
            limit.Value.Month == utcNow.Month;
    }

    public void ClearDictationLimit() => _dictationLimitMonth = null;

    /// <summary>
    /// Whether the transcription that produced the current suggestion came from the local
    /// engine.
    /// </summary>
    public bool LastDictationWasLocal { get; set; }

    /// <summary>
    /// Passes demoMode as false on every call. An automatic request allows local cleanup only when
    /// AutoCleanup is on; a manual request always allows it.
    /// </summary>
    public CleanupRoute GetCleanupRoute(bool isLocal, bool automatic = false) =>
        CleanupPolicy.Route(
            demoMode: false,
            authenticated: IsAuthenticated,
            paidPlan: IsPaidPlan,
            isLocal: isLocal,
            cleanupModelReady: CleanupSettings.Shared.IsReady,
            allowLocalAutomatically: !automatic || AutoCleanup);

    /// <summary>Whether the dictation that produced the current suggestion can be refined.</summary>
    public bool CloudRefineAvailable =>
        GetCleanupRoute(LastDictationWasLocal) == CleanupRoute.Rallavik;

    /// <summary>Whether the current engine has a cleanup route.</summary>
    public bool CanAutoClean => GetCleanupRoute(IsUsingLocalEngine) != CleanupRoute.Disabled;

    /// <summary>Route a newly inserted transcript may choose with automatic cleanup enabled.</summary>
    public CleanupRoute AutomaticCleanupRoute => GetCleanupRoute(LastDictationWasLocal, automatic: true);

    public string ListeningLabel => IsConnecting ? "Starting" : "Listening";

    /// <summary>
    /// Any style not listed here, apart from null, shows the general rewrite label.
    /// </summary>
    public string ApplyingLabel => ApplyingStyle switch
    {
        "cleanup" => "Cleaning up…",
        "translate" => "Translating…",
        "template" => "Applying template…",
        null => "",
        _ => "Rewriting…",
    };

    /// <summary>
    /// Slugs in this set are kept out of RefineTemplateModes.
    /// </summary>
    public static readonly HashSet<string> LegacyRefineTemplateSlugs = new() { "super" };

    /// <summary>
    /// Templates that can be applied to a result; built-in and legacy ones are left out.
    /// </summary>
    public IEnumerable<ModeInfo> RefineTemplateModes
        => AvailableModes.Where(m =>
            !string.IsNullOrEmpty(m.Id)
            && !LegacyRefineTemplateSlugs.Contains(m.Slug ?? "")
            && !m.Id.StartsWith("builtin-", StringComparison.OrdinalIgnoreCase));

    /// <summary>Template processing needs the cloud.</summary>
    public bool HasTemplateModes => SuggestionUsesCloud && RefineTemplateModes.Any();

    /// <summary>
    /// With no mode id stored, the getter returns the entry whose Id is the empty string, if one
    /// exists. The setter stores null for a null mode or an empty id, so both map back to that
    /// default entry.
    /// </summary>
    public ModeInfo? SelectedMode
    {
        get => !string.IsNullOrEmpty(StructuredOutputModeId)
            ? AvailableModes.FirstOrDefault(m => m.Id == StructuredOutputModeId)
            : AvailableModes.FirstOrDefault(m => m.Id == "");
        set => StructuredOutputModeId = !string.IsNullOrEmpty(value?.Id) ? value.Id : null;
    }

    [ObservableProperty]
    private string? _structuredOutputModeId;

    /// <summary>
    /// SelectedMode is computed from the stored id, so it needs its own change notification.
    /// </summary>
    partial void OnStructuredOutputModeIdChanged(string? value) => OnPropertyChanged(nameof(SelectedMode));

    [ObservableProperty] private bool _isProcessingTemplate;

    // ------------------------------------------------------------------ suggestions
    /// <summary>
    /// Whether the suggestion card is present at all.
    /// </summary>
    [ObservableProperty]
    private bool _showSuggestions;

    // True while a rewrite of the result is running.
    [ObservableProperty]
    private bool _isApplyingSuggestion;

    // Which action is running — cleanup, translate or template — for the status line.
    [ObservableProperty]
    private string? _applyingStyle;

    /// <summary>
    /// 8 is the full countdown. SuggestionDismissSweepAngle in the dictation file divides by the
    /// same 8.
    /// </summary>
    [ObservableProperty]
    private int _suggestionDismissRemainingSeconds = 8;

    /// <summary>
    /// Read from Settings, with true as the default, when the state is created, and saved again by
    /// OnResultAnchorEnabledChanged.
    /// </summary>
    [ObservableProperty] private bool _resultAnchorEnabled =
        Settings.GetBool("ResultAnchorEnabled", true);

    [ObservableProperty]
    private bool _filterFillerWords = true;

    [ObservableProperty]
    private bool _cleanRumbles;

    [ObservableProperty]
    private string _processingLabel = "Formatting";

    [ObservableProperty]
    private string _resultTitle = "Inserted";

    public event EventHandler<SuggestionRequest>? SuggestionRequested;
    public event EventHandler? SuggestionsDismissRequested;
    public event EventHandler<bool>? SuggestionBarHoverChanged;

    [RelayCommand]
    private void ApplyStyle(string style) =>
        SuggestionRequested?.Invoke(this, new SuggestionRequest(style, null, null));

    [RelayCommand]
    private void ApplyTranslate(string languageName) =>
        SuggestionRequested?.Invoke(this, new SuggestionRequest("translate", null, languageName));

    [RelayCommand]
    private void ApplyTemplate(ModeInfo? mode)
    {
        // A mode without an id cannot be sent as a template request, so it is ignored.
        if (string.IsNullOrEmpty(mode?.Id)) return;
        SuggestionRequested?.Invoke(this, new SuggestionRequest("template", mode.Id, null));
    }

    [RelayCommand]
    private void DismissSuggestions() => SuggestionsDismissRequested?.Invoke(this, EventArgs.Empty);

    public void NotifySuggestionBarHover(bool hovering) =>
        SuggestionBarHoverChanged?.Invoke(this, hovering);

    public event EventHandler<bool>? SuggestionMenuOpenChanged;

    /// <summary>
    /// Sets the flag before raising the event, so handlers already see the menu as open or closed.
    /// </summary>
    public void NotifySuggestionMenuOpen(bool open)
    {
        IsFloaterMenuOpen = open;
        SuggestionMenuOpenChanged?.Invoke(this, open);
    }

    /// <summary>
    /// Starting a rewrite collapses the floater. Finishing one leaves the expansion as it is.
    /// </summary>
    partial void OnIsApplyingSuggestionChanged(bool value)
    {
        if (value)
        {
            FloaterExpanded = false;
        }
    }

    partial void OnApplyingStyleChanged(string? value) => OnPropertyChanged(nameof(ApplyingLabel));

    partial void OnSuggestionDismissRemainingSecondsChanged(int value)
    {
        OnPropertyChanged(nameof(SuggestionDismissCountdownText));
        OnPropertyChanged(nameof(SuggestionDismissSweepAngle));
    }

    /// <summary>
    /// Switching the anchor mode also collapses the floater.
    /// </summary>
    partial void OnResultAnchorEnabledChanged(bool value)
    {
        Settings.SetBool("ResultAnchorEnabled", value);
        FloaterExpanded = false;
    }

    /// <summary>
    /// The picked language's code while the change is applying.
    /// </summary>
    [ObservableProperty] private string? _pendingLanguageCode;

    [ObservableProperty] private string? _preferredLanguageCode =
        Settings.GetString("PreferredLanguageCode");

    /// <summary>
    /// Saves the code, then refreshes every getter that reads it, including the ones in the
    /// dictation file.
    /// </summary>
    partial void OnPreferredLanguageCodeChanged(string? value)
    {
        Settings.SetString("PreferredLanguageCode", value);
        OnPropertyChanged(nameof(SelectedLanguage));
        OnPropertyChanged(nameof(LanguageBadgeText));
        OnPropertyChanged(nameof(LanguageSelectionLabel));
        OnPropertyChanged(nameof(HasLanguageTag));
    }

    partial void OnPendingLanguageCodeChanged(string? value)
    {
        OnPropertyChanged(nameof(LanguageBadgeText));
        OnPropertyChanged(nameof(LanguageSelectionLabel));
    }

    [ObservableProperty] private EngineSelection _engine =
        EngineSelectionExtensions.Load();

    /// <summary>
    /// Saves the choice and refreshes the labels that depend on the engine, since the default
    /// language tag differs between local and cloud.
    /// </summary>
    partial void OnEngineChanged(EngineSelection value)
    {
        EngineSelectionExtensions.Save(value);
        OnPropertyChanged(nameof(IsUsingLocalEngine));
        OnPropertyChanged(nameof(EngineLabel));
        OnPropertyChanged(nameof(LanguageBadgeText));
        OnPropertyChanged(nameof(LanguageSelectionLabel));
    }

    public bool IsUsingLocalEngine => Engine == EngineSelection.Local;

    public string EngineLabel => IsUsingLocalEngine ? "On this PC" : "Cloud";

    public string ModeLabel => InputMode == InputMode.Streaming ? "Type live" : "Paste when done";

    [ObservableProperty]
    private bool _floaterExpanded;

    public string FloaterExpansionLabel => FloaterExpanded ? "Collapse transcript" : "Expand transcript";

    public string CorrectionExpansionLabel => FloaterExpanded ? "Collapse correction tools" : "More correction tools";

    [RelayCommand]
    private void ToggleFloaterExpansion()
    {
        // The toggle does nothing unless a recording is running or starting, or a suggestion can
        // be applied.
        if (IsRecording || IsConnecting || CanApplySuggestion)
        {
            FloaterExpanded = !FloaterExpanded;
        }
    }

    partial void OnFloaterExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(FloaterExpansionLabel));
        OnPropertyChanged(nameof(CorrectionExpansionLabel));
    }

    [ObservableProperty]
    private bool _isFloaterFocused;

    [ObservableProperty] private bool _isFloaterMenuOpen;

    [ObservableProperty]
    private DateTime? _recordingStartTime;

    [ObservableProperty]
    private string _microphoneName = AudioInputSelection.Shared.ShortName;

    /// <summary>
    /// Reads the short name again from the shared audio input selection, so a device change shows
    /// up.
    /// </summary>
    public void RefreshMicrophoneName() => MicrophoneName = AudioInputSelection.Shared.ShortName;

    [ObservableProperty]
    private bool _showModelMissing;

    public bool ModelMissingCanUseCloud => true;

    [ObservableProperty]
    private string _modelMissingTitle = "";

    [ObservableProperty]
    private string _modelMissingDetail = "";

    [ObservableProperty]
    private string _modelMissingAction = "Download";

    [ObservableProperty]
    private bool _modelMissingCanDownload;

    [ObservableProperty]
    private bool _modelMissingDownloading;
}
