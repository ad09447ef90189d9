using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Logging;
using Avalonia.Media;
using Avalonia.Threading;
using SharpHook.Native;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;

namespace Rallavik.Windows;

public partial class App : Application
{
    [DllImport("user32.dll")]
    private static extern bool FlashWindow(nint hWnd, bool bInvert);

    private FloatingWindow? _floatingWindow;
    private OnboardingWindow? _onboardingWindow;
    private HotkeyManager? _hotkeyManager;
    private TrayIconService? _trayIcon;
    private AudioRecorder? _audioRecorder;
    private TranscriptionService? _transcriptionService;
    private LocalStreamingEngine? _localEngine;
    private bool _localSyncCollecting;
    private int _languageRequestGeneration;
    private IDictationEngine? _recordingEngine;
    private PasteService? _pasteService;
    private UIAutomationService? _uiAutomation;
    private ApiService? _apiService;
    private const int HotkeyDebounceMs = 300;
    private const int StopBufferMs = 750;
    private System.Timers.Timer? _demoTimer;
    private volatile bool _streamSettled;
    private int _suggestionGeneration;
    private bool _isSuggestionBarHovered; // A pointer is over the suggestion bar
    private bool _isSuggestionMenuOpen;
    private System.Timers.Timer? _suggestionDismissTimer;
    private const int SuggestionDismissMs = 8000;
    private int _streamConsumerActive;
    private volatile bool _typeOut = true;
    private bool _focusRestoredForStreaming;
    private Views.SettingsWindow? _settingsWindow;
    private Timer? _updateCheckTimer;
    private System.Timers.Timer? _handsFreeTimer;
    private ModelDescriptor? _missingModel;

    private MeetingRecorder? _meetingRecorder;
    private Avalonia.Threading.DispatcherTimer? _meetingFreeLimitTimer;
    private volatile bool _cloudStopRunning;
    private int _limitCardPending;
    private bool _watchingUserActions;
    private int _userActionWatchId;
    private volatile bool _userActedAfterDictation;
    private bool _dictatedTextCheckPending;
    private bool _isSyncingFromBackend;

    private VoiceClient? _voiceClient;
    private string? _bridgeRoom;
    private double? _bridgeEscalatedAtSeconds;
    private CancellationTokenSource? _bridgeLoop;
    private EventHandler<VoiceClient.State>? _bridgeStateHandler;
    private EventHandler<VoiceClient.State>? _callStateHandler;
    private CancellationTokenSource? _callParticipantsLoop;
    private bool _registeredForIncoming;
    private bool _incomingHooked;
    private bool _contactsLoading;
    private Task? _bridgeOpening;
    private bool _callEndRequested;
    private int _phoneStatusRetries;
    private Avalonia.Threading.DispatcherTimer? _phoneStatusTimer;
    private const string VoiceBindingSettingsKey = "VoiceBindingRegistered";
    private string? _voiceDeviceId;

    private MeetingDetector? _meetingDetector;
    private Avalonia.Threading.DispatcherTimer? _meetingAskTimer;
    private bool _meetingAskHovered;
    private bool _meetingAskedAbout;
    private DetectedMeeting? _meetingNoticedWhileRecording;
    private Avalonia.Threading.DispatcherTimer? _resultAnchorTimer;
    private bool _anchorLookupPending;
    private bool _anchorFoundText;
    private Avalonia.Threading.DispatcherTimer? _wordFixAskTimer;
    private bool _wordFixAskHovered;

    private static string WebSocketUrl => Config.TranscriptionWebSocketUrl;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            InitializeServices();
            InitializeFloatingWindow();
            InitializeTrayIcon();
            if (DebugFeedPath == null || DebugManualTrigger)
            {
                InitializeHotkeys();
            }
            InitializeSingleInstanceListener();
            BindAppStateEvents();
            InitializeCalls();
            InitializeMeetingDetection();
            InitializeWordFixes();
            ShowOnboardingIfNeeded();
            StartDebugFeedIfRequested();
            StartMeetingTestIfRequested();
            StartMeetingFileTestIfRequested();
            StartFloaterPreviewIfRequested();
            OpenSettingsIfRequested();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void InitializeServices()
    {
        _audioRecorder = new AudioRecorder();
        _transcriptionService = new TranscriptionService(WebSocketUrl);
        _pasteService = new PasteService();
        _uiAutomation = new UIAutomationService();
        _apiService = new ApiService();

        var wordFixTest = Program.Args.Contains("--wordfix-test");
        CustomWordsStore.Shared.Attach(_apiService, AppState, () => AppState.IsAuthenticated && !wordFixTest);

        _audioRecorder.AudioDataAvailable += OnAudioDataAvailable;
        _audioRecorder.AudioLevelChanged += OnAudioLevelChanged;

        _transcriptionService.PartialTranscriptionReceived += OnPartialTranscription;
        _transcriptionService.FinalTranscriptionReceived += OnFinalTranscription;
        _transcriptionService.StructuredOutputReceived += OnStructuredOutput;
        _transcriptionService.AuthenticationError += OnAuthError;
        _transcriptionService.DemoStatusReceived += OnDemoStatus;
        _transcriptionService.DemoUsageReceived += OnDemoUsage;
        _transcriptionService.DemoExpired += OnDemoExpired;
        _transcriptionService.InvalidInstallId += OnInvalidInstallId;
        _transcriptionService.LimitReached += OnLimitReached;

        _localEngine = new LocalStreamingEngine();
        _localEngine.PartialTranscriptionReceived += OnPartialTranscription;
        _localEngine.FinalTranscriptionReceived += OnFinalTranscription;

        _ = ModelManager.Shared.RefreshManifestAsync(CancellationToken.None);

        AudioInputSelection.Shared.Changed += (_, _) =>
            Dispatcher.UIThread.Post(AppState.RefreshMicrophoneName);

        var usedSeconds = InstallIdService.Shared.LocalUsedSeconds;
        AppState.DemoSecondsRemaining = Math.Max(0, 300 - usedSeconds);

        LoadSavedToken();

        _ = CheckForUpdatesAsync(true);
        _updateCheckTimer = new Timer(_ => _ = CheckForUpdatesAsync(false), null,
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));

        Console.WriteLine("[App] Services initialized");
    }

    private void LoadSavedToken()
    {
        var token = TokenStorage.LoadToken();
        if (string.IsNullOrEmpty(token))
        {
            return;
        }

        AppState.AuthToken = token;
        AppState.IsAuthenticated = true;
        Console.WriteLine("[App] Restored saved authentication");
        _apiService?.SetAuthToken(token);
        _ = LoadUserSettingsAsync();
    }

    private async Task CheckForUpdatesAsync(bool atLaunch)
    {
        var result = await UpdateService.CheckForUpdatesAsync();

        var notifyInTray = result.Status == UpdateStatus.UpdateAvailable
            || (result.Status == UpdateStatus.UpdateRequired && !atLaunch);
        if (notifyInTray && result.LatestVersion != null && result.DownloadUrl != null)
        {
            Dispatcher.UIThread.Post(() => _trayIcon?.ShowUpdateAvailable(result.LatestVersion, result.DownloadUrl));
            return;
        }

        if (result.Status == UpdateStatus.UpdateRequired && result.LatestVersion != null && result.DownloadUrl != null)
        {
            Dispatcher.UIThread.Post(() => ShowUpdateRequiredDialog(result.LatestVersion, result.DownloadUrl));
        }
    }

    private void ShowUpdateRequiredDialog(string version, string downloadUrl)
    {
        Console.WriteLine("[App] Update required: v" + version);
        Process.Start(new ProcessStartInfo
        {
            FileName = downloadUrl,
            UseShellExecute = true
        });
        Shutdown();
    }

    private void InitializeFloatingWindow()
    {
        _floatingWindow = new FloatingWindow();
        _floatingWindow.SetAppState(AppState);
        _floatingWindow.Position = GetCenteredPosition();
        _floatingWindow.Show();
        _floatingWindow.Opacity = 0;
        Console.WriteLine("[App] Floating window initialized (shown + opacity=0)");
    }

    private void InitializeTrayIcon()
    {
        _trayIcon = new TrayIconService();
        _trayIcon.Initialize(AppState);

        _trayIcon.ShowFloaterRequested += (_, _) => ToggleRecording(InputMode.Paste);
        _trayIcon.StreamingRequested += (_, _) => ToggleRecording(InputMode.Streaming);
        _trayIcon.MeetingRequested += (_, _) =>
        {
            switch (AppState.MeetingPhase)
            {
                case MeetingPhase.Setup:
                    CancelMeetingSetup();
                    return;
                case MeetingPhase.Recording:
                    EndMeeting();
                    return;
            }

            if (AppState.MeetingToRecord != null)
            {
                StartMeeting();
                return;
            }
            BeginMeeting();
        };
        _trayIcon.CallRequested += (_, _) =>
        {
            if (AppState.CallIsActive)
            {
                DismissCall();
                return;
            }
            BeginCall();
        };
        _trayIcon.MenuOpened += (_, _) =>
        {
            if (AppState.IsAuthenticated)
            {
                RefreshPhoneReady();
            }
        };

        AppState.MeetingEndRequested += (_, _) => EndMeeting();
        AppState.MeetingDismissRequested += (_, _) => DismissMeeting();
        AppState.MeetingMuteToggleRequested += (_, _) => SetMeetingMuted(!AppState.MeetingMuted);
        AppState.MeetingOpenRequested += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(Config.WebUrl + "/dashboard/recordings") { UseShellExecute = true });
            }
            catch
            {
            }
            DismissMeeting();
        };

        _trayIcon.QuitRequested += (_, _) => Shutdown();
        _trayIcon.SettingsRequested += (_, _) => OpenSettings(SettingsTab.General);
        _trayIcon.ModelsRequested += (_, _) => OpenSettings(SettingsTab.Models);
        _trayIcon.SignOutRequested += (_, _) => SignOut();
        _trayIcon.SignInRequested += (_, _) => ShowSignIn();
        _trayIcon.WelcomeGuideRequested += (_, _) => ShowOnboarding();

        Console.WriteLine("[App] Tray icon initialized");
    }

    private void SignOut()
    {
        TeardownCalls();
        AppState.IsAuthenticated = false;
        AppState.AuthToken = null;
        AppState.UserEmail = null;
        TokenStorage.ClearToken();
        Console.WriteLine("[App] Signed out");
    }

    private void ShowSignIn()
    {
        // The card's demo button pastes into the window in front now, before the floater takes the focus.
        _pasteService!.CapturePreviousWindow();
        AppState.ShowLoginPrompt = true;
        ShowFloater(true);
    }

    private void InitializeSingleInstanceListener()
    {
        SingleInstanceService.ListenForActivation(() =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (AppState.IsRecording || AppState.IsConnecting || AppState.IsProcessingTemplate || AppState.ShowSuggestions)
                {
                    ShowFloater(true);
                    return;
                }
                ShowOnboarding();
            });
        });
    }

    private void InitializeHotkeys()
    {
        _hotkeyManager = new HotkeyManager();
        _hotkeyManager.UserKeyPressed += key =>
        {
            if (AppState.ShouldDismissAnchorOnTyping)
            {
                DismissSuggestions();
            }
            var isEnter = key is KeyCode.VcEnter or KeyCode.VcNumPadEnter;
            UserActed(isEnter ? "Enter" : "A key");
        };
        _hotkeyManager.UserClicked += () => UserActed("A click");

        ApplyShortcuts();
        ShortcutStore.Shared.Changed += (_, _) => ApplyShortcuts();

        _hotkeyManager.Start();
    }

    private void ApplyShortcuts()
    {
        var hotkeys = _hotkeyManager;
        if (hotkeys == null)
        {
            return;
        }

        hotkeys.UnregisterAll();
        foreach (var action in Enum.GetValues<ShortcutAction>())
        {
            var mode = action == ShortcutAction.Stream ? InputMode.Streaming : InputMode.Paste;
            hotkeys.Register(ShortcutStore.Shared.Get(action),
                () => ShortcutPressed(mode),
                () => ShortcutReleased(mode),
                null,
                false);
        }

        hotkeys.Register(new KeyShortcut(KeyCode.VcEscape, HotkeyModifiers.None),
            EscapePressed,
            null,
            () => !AppState.IsFloaterFocused
                && !AppState.IsFloaterMenuOpen
                && (AppState.IsRecording
                    || AppState.ShowSuggestions
                    || AppState.ShowModelMissing
                    || AppState.MeetingAsk != null
                    || AppState.WordFixAsk != null
                    || AppState.ShowLimitReached),
            true);

        Console.WriteLine($"[App] Hotkeys: {ShortcutStore.Shared.Get(ShortcutAction.Paste).Display} (Paste), {ShortcutStore.Shared.Get(ShortcutAction.Stream).Display} (Streaming)");
    }

    private void ShortcutPressed(InputMode mode)
    {
        if (AppState.IsRecording)
        {
            _holdToTalk.Clear();
            StopRecording();
            return;
        }

        _holdToTalk.Pressed(mode, DateTime.UtcNow);
        StartRecording(mode);
    }

    private void ShortcutReleased(InputMode mode)
    {
        var now = DateTime.UtcNow;
        switch (_holdToTalk.Released(mode, now, AppState.IsRecording))
        {
            case HoldRelease.Stop:
                Console.WriteLine($"[App] Hold-to-talk release after {_holdToTalk.HeldSeconds(now):0.00}s");
                StopRecording();
                break;
            case HoldRelease.HandsFree:
                ArmHandsFreeStop();
                break;
        }
    }

    private void ArmHandsFreeStopUnlessHeld()
    {
        if (_holdToTalk.RunsHandsFree)
        {
            ArmHandsFreeStop();
        }
    }

    private void ArmHandsFreeStop()
    {
        const int handsFreeLimitSeconds = 300;

        DisarmHandsFreeStop();
        var timer = new System.Timers.Timer(handsFreeLimitSeconds * 1000) { AutoReset = false };
        timer.Elapsed += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (_handsFreeTimer != timer)
            {
                return;
            }
            if (AppState.IsRecording)
            {
                Console.WriteLine("[App] Hands-free limit reached, stopping");
                StopRecording();
            }
        });
        _handsFreeTimer = timer;
        timer.Start();
        Console.WriteLine($"[App] Hands-free: stops by itself after {handsFreeLimitSeconds} s");
    }

    private void DisarmHandsFreeStop()
    {
        _handsFreeTimer?.Stop();
        _handsFreeTimer?.Dispose();
        _handsFreeTimer = null;
    }

    private void EscapePressed()
    {
        if (AppState.IsFloaterMenuOpen)
        {
            return;
        }
        if (AppState.FloaterExpanded)
        {
            AppState.FloaterExpanded = false;
            return;
        }
        if (AppState.IsRecording)
        {
            CancelRecording();
            return;
        }
        if (AppState.ShowSuggestions)
        {
            DismissSuggestions();
            return;
        }
        if (AppState.WordFixAsk != null)
        {
            DismissWordFixAsk();
            return;
        }
        if (AppState.ShowModelMissing)
        {
            AppState.ShowModelMissing = false;
            HideFloater();
            return;
        }
        if (AppState.ShowLimitReached)
        {
            AppState.ShowLimitReached = false;
            HideFloater();
            return;
        }
        if (AppState.MeetingAsk != null)
        {
            DismissMeetingAsk();
        }
    }

    private void BindAppStateEvents()
    {
        AppState.FloaterShowRequested += (_, _) => ShowFloater(false);
        AppState.FloaterHideRequested += (_, _) => HideFloater();
        AppState.TryDemoRequested += (_, _) => StartDemoRecording(AppState.InputMode);
        AppState.SuggestionRequested += (_, req) => ApplySuggestion(req.Style, req.ModeId, req.TargetLanguage);
        AppState.SuggestionsDismissRequested += (_, _) => DismissSuggestions();
        AppState.SuggestionBarHoverChanged += (_, hovering) => OnSuggestionBarHover(hovering);
        AppState.SuggestionMenuOpenChanged += (_, open) => OnSuggestionMenuOpen(open);
        AppState.RecordingStopRequested += (_, _) => StopRecording();
        AppState.RecordingCancelRequested += (_, _) => CancelRecording();
        AppState.ModelMissingDownloadRequested += (_, _) => StartMissingModelDownload();
        AppState.LanguageRequested += (_, language) => _ = SelectLanguageAsync(language);

        ModelManager.Shared.ProgressChanged += OnModelProgress;

        AppState.LocalEngineChosen += (_, _) =>
        {
            if (ModelManager.Shared.InstalledModelForLanguage(AppState.PreferredLanguageCode) == null)
            {
                ShowModelMissingPrompt();
            }
        };

        AppState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "FloaterExpanded" or "IsFloaterFocused")
            {
                RestartSuggestionDismissTimer();
            }

            if (e.PropertyName == "ResultAnchorEnabled")
            {
                if (AppState.ResultAnchorEnabled && AppState.IsSuggestionCardVisible)
                {
                    StartResultAnchorTracking();
                }
                else
                {
                    StopResultAnchorTracking();
                }
            }

            if (AppState.ShowSuggestions && !AppState.IsSuggestionCardVisible)
            {
                if (Dispatcher.UIThread.CheckAccess())
                {
                    ResetSuggestionState();
                }
                else
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (AppState.ShowSuggestions && !AppState.IsSuggestionCardVisible)
                        {
                            ResetSuggestionState();
                        }
                    });
                }
            }

            if (e.PropertyName == "IsRecording")
            {
                _trayIcon?.SetRecordingState(AppState.IsRecording);
                if (!AppState.IsRecording)
                {
                    DisarmHandsFreeStop();
                }
            }
            else if (e.PropertyName == "IsAuthenticated")
            {
                if (AppState.IsAuthenticated && AppState.AuthToken != null)
                {
                    _apiService?.SetAuthToken(AppState.AuthToken);
                    _ = LoadUserSettingsAsync();
                }
            }
            else if (e.PropertyName == "FilterFillerWords" || e.PropertyName == "CleanRumbles" || e.PropertyName == "StructuredOutputModeId")
            {
                _ = SyncUserSettingsAsync();
            }
        };
    }

    private void ToggleRecording(InputMode mode)
    {
        Console.WriteLine($"[App] ToggleRecording called: mode={mode}, isRecording={AppState.IsRecording}");

        var now = DateTime.UtcNow;
        if ((now - _lastHotkeyTime).TotalMilliseconds < HotkeyDebounceMs)
        {
            Console.WriteLine("[App] Hotkey debounced");
            return;
        }
        _lastHotkeyTime = now;

        if (AppState.IsRecording)
        {
            StopRecording();
            return;
        }
        StartRecording(mode);
    }

    private void StartRecording(InputMode mode)
    {
        if (AppState.IsRecording || AppState.IsConnecting
            || (_transcriptionService?.IsConnected ?? false)
            || (_transcriptionService?.IsConnecting ?? false))
        {
            Console.WriteLine("[App] Already recording or connecting, ignoring");
            return;
        }

        if (AppState.IsUsingLocalEngine)
        {
            StartLocalRecording(mode, DebugFeedPath);
            return;
        }

        if (!AppState.IsAuthenticated)
        {
            if (AppState.DemoSecondsRemaining > 0 && InstallIdService.Shared.InstallId != null)
            {
                StartDemoRecording(mode);
                return;
            }
            if (AppState.DemoSecondsRemaining <= 0)
            {
                AppState.ShowDemoExpired = true;
                ShowFloater(true);
                return;
            }
            AppState.ShowLoginPrompt = true;
            ShowFloater(true);
            return;
        }

        if (AppState.IsDictationLimitReached(DateTime.UtcNow))
        {
            Console.WriteLine("[App] Free dictation minutes used up this month; the limit card, no stream");
            ShowLimitCard();
            _ = RecheckDictationLimitAsync();
            return;
        }

        Console.WriteLine($"[App] Starting recording in {mode} mode");

        ResetSuggestionState();
        AppState.ShowLimitReached = false;
        Interlocked.Exchange(ref _limitCardPending, 0);

        _pasteService!.CapturePreviousWindow();

        AppState.InputMode = mode;
        _lastStreamedText = "";
        _latestEngineText = "";
        _committedEngineText = "";
        _streamStabilizer.Reset();
        _streamSettled = false;
        _typeOut = true;
        StopWatchingUserActions(null);
        _userActedAfterDictation = false;
        _streamingPrefixText = "";
        _streamingSuffixText = "";
        _lastStructuredOutput = "";
        _focusRestoredForStreaming = false;
        _transcriptionService!.ResetAccumulatedText();
        AppState.LiveTranscription = "";
        while (_streamQueue.TryDequeue(out _))
        {
        }

        _recordingEngine = _transcriptionService;
        _stallWatch.Reset();
        AppState.CloudStalled = false;
        AppState.DictationNotice = null;

        AppState.StartRecordingCommand.Execute(null);
        AppState.RecordingStartTime = DateTime.UtcNow;
        ArmHandsFreeStopUnlessHeld();
        ShowFloaterAtCaret();

        Task.Run(async () =>
        {
            try
            {
                if (AppState.AuthToken != null)
                {
                    await _transcriptionService.ConnectAsync(AppState.AuthToken, AppState.PreferredLanguageCode);
                }

                Dispatcher.UIThread.Post(() =>
                {
                    _audioRecorder!.StartRecording();
                    Console.WriteLine("[App] Audio recording started");
                });
            }
            catch (TranscriptionException ex) when (ex.ErrorType == TranscriptionErrorType.NotAuthenticated)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    AppState.StopRecordingCommand.Execute(null);
                    AppState.ShowLoginPrompt = true;
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("[App] Failed to connect: " + ex.Message);
                Dispatcher.UIThread.Post(() =>
                {
                    AppState.StopRecordingCommand.Execute(null);
                    HideFloater();
                });
            }
        });
    }
}
