using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using SharpHook;
using SharpHook.Data;
using Rallavik.Windows.Services;
using Rallavik.Windows.Services.Voice;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Rallavik.Windows;

public partial class App : Application
{
    public static AppState AppState { get; } = new();

    private readonly MemoryStream _localSyncAudio = new();
    private readonly object _localSyncLock = new();
    private readonly CloudStallWatch _stallWatch = new();
    private string _lastStructuredOutput = "";
    private DateTime _lastHotkeyTime = DateTime.MinValue;
    private string _suggestionText = "";
    private readonly HoldToTalk _holdToTalk = new();
    private string _lastStreamedText = "";
    private volatile string _latestEngineText = "";
    private volatile string _committedEngineText = "";
    private readonly StreamStabilizer _streamStabilizer = new();
    private string _streamingPrefixText = "";
    private string _streamingSuffixText = "";
    private readonly ConcurrentQueue<string> _streamQueue = new();
    private Typewriter _typewriter = new();
    private readonly AutoResetEvent _streamWake = new(false);
    private DateTime _lastFollow = DateTime.MinValue;
    private VoiceEngines _voiceEngines = VoiceEngines.TwilioOnly;

    /// <summary>Watches the field that a dictation was just inserted into and
    /// reports a word the user corrected there, so it can be offered for the
    /// word list.</summary>
    private readonly WordFixWatcher _wordFixWatcher = new();

    private void InitializeWordFixes()
    {
        _wordFixWatcher.FixFound += (_, fix) =>
        {
            var caret = _uiAutomation?.GetCaretScreenRect();
            Dispatcher.UIThread.Post(() => OfferWordFix(fix, caret));
        };
        AppState.WordFixAddRequested += (_, _) => AddWordFix();
        AppState.WordFixDismissRequested += (_, _) => DismissWordFixAsk();
        AppState.WordFixAskHoverChanged += (_, hovering) => OnWordFixAskHover(hovering);
        AppState.PropertyChanged += (_, e) =>
        {
            // A dictation, meeting or call taking over stops the watch and
            // takes down any open ask.
            if (e.PropertyName == nameof(AppState.LearnWordsFromFixes))
            {
                if (!AppState.LearnWordsFromFixes) _wordFixWatcher.Stop();
            }
            else if (e.PropertyName == nameof(AppState.IsRecording) && AppState.IsRecording ||
                     e.PropertyName == nameof(AppState.IsConnecting) && AppState.IsConnecting ||
                     e.PropertyName == nameof(AppState.MeetingPhase) && AppState.MeetingPhase != MeetingPhase.Idle ||
                     e.PropertyName == nameof(AppState.CallPhase) && AppState.CallPhase != CallPhase.Idle)
            {
                _wordFixWatcher.Stop();
                if (Dispatcher.UIThread.CheckAccess()) ClearWordFixAsk();
                else Dispatcher.UIThread.Post(ClearWordFixAsk);
            }
        };
        StartWordFixTestIfRequested();
    }

    private void StartWordFixWatch(string text, bool guessLanguage = false)
    {
        if (string.IsNullOrWhiteSpace(text) || !AppState.LearnWordsFromFixes ||
            DryRun || DebugFeedPath != null || Program.Args.Contains("--floater-preview") ||
            _uiAutomation is not { } uia)
        {
            return;
        }
        // The language of the dictation that produced the text; none when it
        // is to be guessed from the inserted text itself.
        var language = guessLanguage ? null
            : (AppState.PreferredLanguageCode ?? (AppState.LastDictationWasLocal ? "eng" : null));
        _wordFixWatcher.Watch(
            text,
            uia.CaptureFocusedField,
            inserted => RegularWordCheck(inserted, language));
    }

    /// <summary>The WordFixFinder.RegularWordCheck factory wired to the
    /// installed-dictionary listing + SpellDictionary.Open; prints which
    /// dictionary backed the decision, or the installed listing when no
    /// dictionary covers the text.</summary>
    private static Func<string, bool> RegularWordCheck(string text, string? language)
    {
        var installed = SpellDictionary.InstalledLanguages();
        var check = WordFixFinder.RegularWordCheck(
            text, language,
            installed,
            SpellDictionary.Open,
            out var used);
        Console.WriteLine(used is null
            ? $"[WordFix] No dictionary for {language ?? "this text"} (installed: {string.Join(", ", installed)}); only capitalised words count as names"
            : $"[WordFix] Ordinary words from the {used} dictionary");
        return check;
    }

    /// <summary>Shows the ask card in the floater at the caret, unless the
    /// floater is busy with something else, and starts the countdown.</summary>
    private void OfferWordFix(WordFix fix, (int X, int Y, int Width, int Height)? caret)
    {
        if (AppState.IsRecording || AppState.IsConnecting || AppState.IsProcessingTemplate ||
            AppState.HasIncomingCall ||
            AppState.CallIsActive || AppState.MeetingIsActive || AppState.MeetingAsk != null ||
            AppState.ShowLoginPrompt || AppState.ShowDemoExpired || AppState.ShowLimitReached ||
            AppState.ShowModelMissing)
        {
            Console.WriteLine($"[WordFix] The floater is busy; not asking about \"{fix.Word}\"");
            return;
        }
        if (AppState.ShowSuggestions) ResetSuggestionState();
        AppState.DictationNotice = null;
        AppState.FloaterExpanded = false;
        AppState.WordFixAskRemainingSeconds = AppState.WordFixAskSeconds;
        AppState.WordFixAsk = fix;
        _wordFixAskHovered = false;
        RestartWordFixAskTimer();
        Console.WriteLine($"[WordFix] Asking to add \"{fix.Word}\"");
        _floatingWindow?.PlaceForRecording(caret);
        _floatingWindow?.ShowWithAnimation(false);
    }

    /// <summary>(Re)starts the 20-second auto-dismiss countdown (and its
    /// visible seconds) over the current ask - paused while the mouse is
    /// over the card, so an ask being read is never pulled out from under
    /// you.</summary>
    private void RestartWordFixAskTimer()
    {
        _wordFixAskTimer?.Stop();
        _wordFixAskTimer = null;
        if (AppState.WordFixAsk == null || _wordFixAskHovered) return;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            if (!ReferenceEquals(timer, _wordFixAskTimer) || AppState.WordFixAsk == null)
            {
                timer.Stop();
                return;
            }
            if (AppState.WordFixAskRemainingSeconds <= 1) DismissWordFixAsk();
            else AppState.WordFixAskRemainingSeconds -= 1;
        };
        _wordFixAskTimer = timer;
        timer.Start();
    }

    private void OnWordFixAskHover(bool hovering)
    {
        if (AppState.WordFixAsk == null || hovering == _wordFixAskHovered) return;
        _wordFixAskHovered = hovering;
        RestartWordFixAskTimer();
    }

    /// <summary>The add: the word goes in with the heard-as variant, then a
    /// small notice confirms it.</summary>
    private void AddWordFix()
    {
        var fix = AppState.WordFixAsk;
        if (fix == null) return;
        CustomWordsStore.Shared.Learn(fix.Word, fix.HeardAs);
        Console.WriteLine($"[WordFix] Added \"{fix.Word}\" (heard as \"{fix.HeardAs}\")");
        ClearWordFixAsk();
        ShowDictationNotice(fix.Word + " is in your words");
    }

    /// <summary>The ask goes. The floater goes with it, unless something
    /// else is still showing in it.</summary>
    private void DismissWordFixAsk()
    {
        if (AppState.WordFixAsk == null) return;
        ClearWordFixAsk();
        if (FloaterHasOtherWork) return;
        HideFloater();
    }

    /// <summary>Clears the ask together with its countdown.</summary>
    private void ClearWordFixAsk()
    {
        _wordFixAskTimer?.Stop();
        _wordFixAskTimer = null;
        _wordFixAskHovered = false;
        AppState.WordFixAsk = null;
    }

    /// <summary>Sets up the ask for a design preview (floater-preview
    /// mode: canned words) and its little acknowledgment.</summary>
    private void PreviewWordFix(string which)
    {
        switch (which)
        {
            case "wordfixadded":
                ShowDictationNotice("Olvanne is in your words");
                _floatingWindow?.PlaceForRecording();
                break;
            case "wordfixcase":
                OfferWordFix(new WordFix("Rallavik", ""), null);
                break;
            default:
                OfferWordFix(new WordFix("Olvanne", "all van"), null);
                break;
        }
    }

    /// <summary>"--wordfix-test text": four seconds after the start (time to
    /// focus a text field), pastes the text into the window in front as a
    /// dictation insert does and watches the field, so the capture can be
    /// verified end to end without a working microphone.</summary>
    private void StartWordFixTestIfRequested()
    {
        var args = Program.Args;
        var index = Array.IndexOf(args, "--wordfix-test");
        if (index < 0 || index + 1 >= args.Length) return;
        var text = args[index + 1];
        Console.WriteLine($@"[WordFixTest] Inserting ""{text}"" into the window in front in 4 s");
        _ = Task.Run(async () =>
        {
            await Task.Delay(4000);
            _pasteService!.CapturePreviousWindow();
            await _pasteService.PasteTextAsync(text);
            Console.WriteLine("[WordFixTest] Inserted; watching the field");
            StartWordFixWatch(text);
        });
    }

    /// <summary>Registers this PC with the server for incoming calls.</summary>
    private sealed class PresenceRegistrar : IPresenceRegistrar
    {
        private readonly App _app;

        public PresenceRegistrar(App app)
        {
            _app = app;
        }

        public string DeviceId => _app.VoiceDeviceId;

        public string OsVersion => VoiceRegistrations.OsVersion(Environment.OSVersion.Version);

        public string AppVersion => Config.Version;

        public bool DebugBuild => false;

        private ApiService Api =>
            _app._apiService ?? throw new VoiceRegistrationException(VoiceRegistrationError.SignedOut, "signed out");

        public async Task<RegistrationReply> RegisterAsync(string sdkVersion, CancellationToken ct)
        {
            var wanted = App.AppState.RingForIncomingCalls;
            var body = VoiceRegistrations.RegisterBody(DeviceId, OsVersion, wanted, AppVersion, sdkVersion, DebugBuild);
            var reply = await Api.RegisterVoiceDeviceAsync(body, ct);
            Settings.SetBool(VoiceBindingSettingsKey, true);
            if (reply.ReceiveCalls == wanted) return reply;
            Console.WriteLine($"[App] Receive Calls for this PC was {(reply.ReceiveCalls ? "on" : "off")} on the server; setting it {(wanted ? "on" : "off")}");
            return await Api.SetVoiceReceiveCallsAsync(DeviceId, wanted, ct);
        }

        public Task<RegistrationReply> SetReceiveCallsAsync(bool on, CancellationToken ct) =>
            Api.SetVoiceReceiveCallsAsync(DeviceId, on, ct);

        public async Task RemoveAsync(CancellationToken ct)
        {
            await Api.UnregisterVoiceDeviceAsync(DeviceId, ct);
            Settings.SetBool(VoiceBindingSettingsKey, false);
        }
    }
}
