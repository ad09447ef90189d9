using System;
using Avalonia;
using Avalonia.Controls;
using Rallavik.Windows.ViewModels;
using Avalonia.Threading;

namespace Rallavik.Windows.Services
{
    /// <summary>
    /// Manages the Avalonia TrayIcon - the system tray/menu bar icon with context menu.
    /// Equivalent to MenuBarManager + PopoverView from the macOS app.
    /// </summary>
    public class TrayIconService : IDisposable
    {
        private TrayIcon? _trayIcon;
        private NativeMenu? _contextMenu;
        private AppState? _appState;

        // Icons loaded from embedded resources (source PNGs named after the mic
        // state: bar marks, hollow mic, live red-dot mic). PNG - not ICO - because
        // Avalonia's WindowIcon only loads PNG/Bitmap for standalone icons; a
        // Windows .ico asset fails silently and the tray renders as empty space.
        private WindowIcon? _idleIcon;
        private WindowIcon? _recordingIcon;
        private WindowIcon? _idleIconBlack;
        private WindowIcon? _recordingIconBlack;
        private WindowIcon? _meetingIcon;
        private WindowIcon? _meetingIconBlack;
        // Initialised so the watcher doesn't swap icons before the first check.
        private bool _lightTaskbar;

        // Current state, kept so the icon can be recomposed when the taskbar
        // theme flips.
        private bool _recording;
        private DetectedMeeting? _meetingWaiting;
        private DispatcherTimer? _themeTimer;

        // Menu items that can be updated dynamically
        private NativeMenuItem? _userItem;
        private NativeMenuItem? _signOutItem;
        private NativeMenuItem? _signInItem;
        private NativeMenuItem? _updateItem;
        private NativeMenuItem? _engineCloudItem;
        private NativeMenuItem? _engineLocalItem;
        private NativeMenuItem? _modelItem;
        private NativeMenuItem? _pasteItem;
        private NativeMenuItem? _streamItem;
        private NativeMenuItem? _meetingItem;
        private NativeMenuItem? _muteItem;
        private NativeMenuItem? _callItem;
        private NativeMenuItem? _ringItem;
        private NativeMenuItem? _detectItem;
        private NativeMenuItem? _autoCleanItem;
        private NativeMenuItem? _compactCountdownItem;
        // The release a tray click should open.
        private string? _updateUrl;
        private string? _updateVersion;

        // Events
        public event EventHandler? ShowFloaterRequested;
        public event EventHandler? StreamingRequested;
        public event EventHandler? MeetingRequested;
        public event EventHandler? CallRequested;
        /// <summary>Fires just before the menu opens - the host refreshes the
        /// hotkey chord fields so the shown shortcuts are current.</summary>
        public event EventHandler? MenuOpened;
        public event EventHandler? QuitRequested;
        public event EventHandler? SettingsRequested;
        public event EventHandler? ModelsRequested;
        public event EventHandler? SignOutRequested;
        public event EventHandler? SignInRequested;
        /// <summary>
        /// Fires when the user picks "Welcome Guide" from the tray menu. The
        /// host decides where the guide opens - there is no welcome window
        /// while signed in, so the guide occupies the main window.
        /// </summary>
        public event EventHandler? WelcomeGuideRequested;

        public void Initialize(AppState appState)
        {
            _appState = appState;
            _appState.PropertyChanged += OnAppStateChanged;
            CleanupSettings.Shared.PropertyChanged += OnCleanupSettingsChanged;
            // Hotkey changes rebuild the shortcuts view, so watching the view
            // catches rebinds and in-app assistant changes alike.
            ShortcutStore.Shared.Changed += OnShortcutsChanged;
            // Download/unload state changes what "Recognise on this PC" does -
            // and arrives from another thread, so the handlers hop to the UI.
            ModelManager.Shared.InstalledChanged += OnModelsChanged;
            ModelManager.Shared.CatalogChanged += OnModelsChanged;

            // Build context menu
            _contextMenu = new NativeMenu();

            // App info
            var infoItem = new NativeMenuItem($"{Build.ProductName} v{Config.Version}")
            {
                IsEnabled = false
            };
            _contextMenu.Add(infoItem);
            _contextMenu.Add(new NativeMenuItemSeparator());

            // Account / authentication
            _userItem = new NativeMenuItem("Not signed in") { IsEnabled = false };
            _signOutItem = new NativeMenuItem("Sign out") { IsVisible = false };
            _signOutItem.Click += (_, _) => SignOutRequested?.Invoke(this, EventArgs.Empty);
            _signInItem = new NativeMenuItem("Sign in...");
            _signInItem.Click += (_, _) => SignInRequested?.Invoke(this, EventArgs.Empty);
            _engineCloudItem = new NativeMenuItem("Recognise in the cloud")
            {
                ToggleType = NativeMenuItemToggleType.Radio
            };
            _engineCloudItem.Click += (_, _) =>
            {
                if (_appState != null) _appState.Engine = EngineSelection.Cloud;
            };
            _engineLocalItem = new NativeMenuItem("Recognise on this PC")
            {
                ToggleType = NativeMenuItemToggleType.Radio
            };
            _engineLocalItem.Click += (_, _) =>
            {
                if (_appState != null) _appState.Engine = EngineSelection.Local;
            };

            _contextMenu.Add(_userItem);
            _contextMenu.Add(_signOutItem);
            _contextMenu.Add(_signInItem);
            _contextMenu.Add(new NativeMenuItemSeparator());
            _contextMenu.Add(_engineCloudItem);
            _contextMenu.Add(_engineLocalItem);
            _modelItem = new NativeMenuItem("Model");
            _modelItem.Click += (_, _) => ModelsRequested?.Invoke(this, EventArgs.Empty);
            _contextMenu.Add(_modelItem);
            _contextMenu.Add(new NativeMenuItemSeparator());

            // Recording actions
            _pasteItem = new NativeMenuItem("Start (Auto Paste)");
            _pasteItem.Click += (_, _) => ShowFloaterRequested?.Invoke(this, EventArgs.Empty);
            _contextMenu.Add(_pasteItem);

            _streamItem = new NativeMenuItem("Start (Stream)");
            _streamItem.Click += (_, _) => StreamingRequested?.Invoke(this, EventArgs.Empty);
            _contextMenu.Add(_streamItem);

            // Sanitize toggle — applies to voice and meeting transcripts.
            _autoCleanItem = new NativeMenuItem("Auto clean")
            {
                ToggleType = NativeMenuItemToggleType.CheckBox,
                IsVisible = false
            };
            _autoCleanItem.Click += (_, _) =>
            {
                if (_appState != null) _appState.AutoCleanup = !_appState.AutoCleanup;
            };
            _contextMenu.Add(_autoCleanItem);

            // On-word anchor for the result window - the countdown sits
            // directly above the dictated sentence instead of at the panel.
            _compactCountdownItem = new NativeMenuItem("Compact countdown")
            {
                ToggleType = NativeMenuItemToggleType.CheckBox,
                IsChecked = appState.ResultAnchorEnabled
            };
            _compactCountdownItem.Click += (_, _) =>
            {
                if (_appState != null)
                    _appState.ResultAnchorEnabled = !_appState.ResultAnchorEnabled;
            };
            _contextMenu.Add(_compactCountdownItem);

            _callItem = new NativeMenuItem("Call") { IsVisible = false };
            _callItem.Click += (_, _) => CallRequested?.Invoke(this, EventArgs.Empty);
            _contextMenu.Add(_callItem);

            _meetingItem = new NativeMenuItem("Meeting") { IsVisible = false };
            _meetingItem.Click += (_, _) => MeetingRequested?.Invoke(this, EventArgs.Empty);
            _contextMenu.Add(_meetingItem);

            // Mute-mic toggle appended after Meeting - only visible while a
            // meeting is being recorded (macOS shows it under the Meeting row).
            _muteItem = new NativeMenuItem("Mute microphone") { IsVisible = false };
            _muteItem.Click += (_, _) => _appState?.ToggleMeetingMuteCommand.Execute(null);
            _contextMenu.Add(_muteItem);

            _detectItem = new NativeMenuItem("Detect meetings")
            {
                ToggleType = NativeMenuItemToggleType.CheckBox,
                IsVisible = false
            };
            _detectItem.Click += (_, _) =>
            {
                if (_appState != null) _appState.DetectMeetings = !_appState.DetectMeetings;
            };
            _contextMenu.Add(_detectItem);

            // Standalone device ring - there is no matching control window,
            // so the toggle lives here rather than in a Windows Settings page.
            _ringItem = new NativeMenuItem("Ring this PC for incoming calls")
            {
                ToggleType = NativeMenuItemToggleType.CheckBox,
                IsVisible = false
            };
            _ringItem.Click += (_, _) =>
            {
                if (_appState != null)
                    _appState.RingForIncomingCalls = !_appState.RingForIncomingCalls;
            };
            _contextMenu.Add(_ringItem);

            _contextMenu.Add(new NativeMenuItemSeparator());

            // Update the meeting section (notably the detected-meeting title) each time
            // the menu opens, and let the host refresh the chord fields, which
            // are only known once the hotkey handler starts - after this points.
            _contextMenu.Opening += (_, _) =>
            {
                UpdateMeetingDisplay();
                MenuOpened?.Invoke(this, EventArgs.Empty);
            };

            // An update appears as its own item rather than a WPF-era balloon tip; it
            // only means a newer version exists, never that the running app is outdated.
            _updateItem = new NativeMenuItem("Update available!") { IsVisible = false };
            _contextMenu.Add(_updateItem);

            var welcomeGuide = new NativeMenuItem("Welcome Guide");
            welcomeGuide.Click += (_, _) => WelcomeGuideRequested?.Invoke(this, EventArgs.Empty);
            _contextMenu.Add(welcomeGuide);

            var settingsItem = new NativeMenuItem("Settings...");
            settingsItem.Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
            _contextMenu.Add(settingsItem);

            _contextMenu.Add(new NativeMenuItemSeparator());

            var quitItem = new NativeMenuItem("Quit");
            quitItem.Click += (_, _) => QuitRequested?.Invoke(this, EventArgs.Empty);
            _contextMenu.Add(quitItem);

            // Load icon from embedded resources
            _idleIcon = LoadEmbeddedIcon("tray-icon.png");
            _recordingIcon = LoadEmbeddedIcon("tray-icon-recording.png") ?? _idleIcon;
            _idleIconBlack = LoadEmbeddedIcon("tray-icon-black.png") ?? _idleIcon;
            _recordingIconBlack = LoadEmbeddedIcon("tray-icon-black-recording.png") ?? _idleIconBlack;
            _meetingIcon = LoadEmbeddedIcon("tray-icon-dot.png") ?? _idleIcon;
            _meetingIconBlack = LoadEmbeddedIcon("tray-icon-black-dot.png") ?? _idleIconBlack;
            _lightTaskbar = SystemTheme.UsesLightTaskbar();

            _trayIcon = new TrayIcon()
            {
                ToolTipText = $"{Build.ProductName} - Voice to Text",
                Menu = _contextMenu,
                Icon = CurrentIcon(),
                IsVisible = true
            };

            // Avalonia gives us no theme-changed event, so poll the one value
            // the menu bar icon depends on - cheap, and the only reliable
            // option on Windows.
            _themeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _themeTimer.Tick += (_, _) =>
            {
                // Dots stay on regardless of theme.
                var light = SystemTheme.UsesLightTaskbar();
                if (light != _lightTaskbar)
                {
                    _lightTaskbar = light;
                    if (_trayIcon != null) _trayIcon.Icon = CurrentIcon();
                    Console.WriteLine($"[TrayIconService] Taskbar theme changed, light={light}");
                }
            };
            _themeTimer.Start();

            // A left click opens the floater; the menu stays on right-click.
            _trayIcon.Clicked += (_, _) => ShowFloaterRequested?.Invoke(this, EventArgs.Empty);

            // Register with Avalonia's TrayIcons collection
            var trayIcons = TrayIcon.GetIcons(Avalonia.Application.Current!);
            if (trayIcons == null)
            {
                trayIcons = new TrayIcons();
                TrayIcon.SetIcons(Avalonia.Application.Current!, trayIcons);
            }
            trayIcons.Add(_trayIcon);

            UpdateAuthDisplay();
            UpdateEngineDisplay();
            UpdateShortcutLabels();

            Console.WriteLine("[TrayIconService] Tray icon initialized");
        }

        private void OnAppStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppState.ResultAnchorEnabled))
            {
                // The menu can be open while the setting changes elsewhere
                // (onboarding) - keep its check mark in step with the flag.
                Dispatcher.UIThread.Post(() =>
                {
                    if (_compactCountdownItem != null && _appState != null)
                        _compactCountdownItem.IsChecked = _appState.ResultAnchorEnabled;
                });
            }
            if (e.PropertyName is nameof(AppState.MeetingPhase) or nameof(AppState.MeetingMuted)
                or nameof(AppState.IsConnecting) or nameof(AppState.CallPhase)
                or nameof(AppState.CanAddParticipants) or nameof(AppState.RingForIncomingCalls)
                or nameof(AppState.IsRecording) or nameof(AppState.AutoCleanup)
                or nameof(AppState.DetectedMeeting) or nameof(AppState.DetectMeetings))
            {
                Dispatcher.UIThread.Post(UpdateMeetingDisplay);
            }

            if (e.PropertyName is nameof(AppState.IsAuthenticated) or nameof(AppState.UserEmail))
            {
                Dispatcher.UIThread.Post(UpdateAuthDisplay);
            }
            else if (e.PropertyName is nameof(AppState.Engine) or nameof(AppState.PreferredLanguageCode))
            {
                Dispatcher.UIThread.Post(UpdateEngineDisplay);
            }

            if (e.PropertyName is nameof(AppState.Engine) or nameof(AppState.SubscriptionTier))
            {
                Dispatcher.UIThread.Post(UpdateMeetingDisplay);
            }
        }

        // Cleanup is the tray's "Auto clean" - refresh when it changes from
        // anywhere, including the Settings window.
        private void OnCleanupSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Dispatcher.UIThread.Post(UpdateMeetingDisplay);
        }

        private void UpdateAuthDisplay()
        {
            if (_appState == null || _userItem == null) return;

            UpdateMeetingDisplay();
            if (_appState.IsAuthenticated)
            {
                // Mac shows the user's name; the shell's AppState carries the email.
                _userItem.Header = _appState.UserEmail ?? "Signed in";
                _signOutItem!.IsVisible = true;
                _signInItem!.IsVisible = false;
            }
            else
            {
                _userItem.Header = "Not signed in";
                _signOutItem!.IsVisible = false;
                _signInItem!.IsVisible = true;
            }
        }

        // Menu rows mirror the macOS PopoverView recording/call buttons. Meeting
        // rows only appear while signed in.
        private void UpdateMeetingDisplay()
        {
            if (_appState == null || _meetingItem == null || _callItem == null
                || _ringItem == null || _detectItem == null) return;

            var signedIn = _appState.IsAuthenticated;
            var detected = _appState.MeetingToRecord;

            _meetingItem.IsVisible = signedIn;
            _meetingItem.Header = _appState.MeetingPhase switch
            {
                MeetingPhase.Setup => "Close",
                MeetingPhase.Recording => "End meeting",
                _ when detected != null => $"Record {detected.Name}",
                _ => "Meeting"
            };
            // Mute only makes sense mid-recording.
            if (_muteItem != null)
            {
                _muteItem.IsVisible = signedIn && _appState.MeetingPhase == MeetingPhase.Recording;
                _muteItem.Header = _appState.MeetingMuteMenuLabel;
            }
            _detectItem.IsVisible = signedIn;
            _detectItem.IsChecked = _appState.DetectMeetings;
            // Mirrors the macOS popover: a synced-down setting reaching local
            // Free tier shows checked-but-off.
            if (_autoCleanItem != null)
            {
                _autoCleanItem.IsVisible = _appState.CanAutoClean;
                _autoCleanItem.IsChecked = _appState.AutoCleanup;
            }
            SetMeetingWaiting(detected);

            _meetingItem.IsEnabled = _appState.MeetingPhase is MeetingPhase.Idle
                    or MeetingPhase.Setup or MeetingPhase.Recording &&
                !_appState.CallIsActive;

            var callsAvailable = signedIn && _appState.CanAddParticipants == true;
            _callItem.IsVisible = callsAvailable;
            _callItem.Header = _appState.CallIsActive ? "Hang up" : "Call";
            _callItem.IsEnabled = _appState.CallIsActive || _appState.CanCall;

            _ringItem.IsVisible = callsAvailable;
            _ringItem.IsChecked = _appState.RingForIncomingCalls;
        }

        // Radio marks which engine new recordings use; the Model entry opens the
        // model manager.
        private void UpdateEngineDisplay()
        {
            if (_appState == null || _engineCloudItem == null || _engineLocalItem == null ||
                _modelItem == null) return;

            var useLocal = _appState.IsUsingLocalEngine;
            _engineCloudItem.IsChecked = !useLocal;
            _engineLocalItem.IsChecked = useLocal;
            // The spoken language is the picker's job, not the menu's - name it
            // here so dictating Greek doesn't look broken next to the model name.
            var code = _appState.PreferredLanguageCode;
            var language = LanguageNames.Name(code ?? "eng");
            var model = ModelManager.Shared.ModelForLanguage(code);
            _modelItem.IsVisible = useLocal;
            _modelItem.Header = model == null
                ? $"No on-device model for {language} yet"
                : ModelManager.Shared.IsInstalled(model.Id)
                    ? $"{language} model ready ({model.SizeLabel})"
                    : $"Download the {language} model ({model.SizeLabel})...";
        }

        // The shortcuts are user-set, so the menu labels follow them.
        // Avalonia's NativeMenu has no shortcut display (unlike NSMenu on Mac),
        // so the chord is spaced out after the label instead.
        private void UpdateShortcutLabels()
        {
            if (_pasteItem != null)
                _pasteItem.Header = "Start (Auto Paste)       " + ShortcutStore.Shared.Get(ShortcutAction.Paste).Display;
            if (_streamItem != null)
                _streamItem.Header = "Start (Stream)       " + ShortcutStore.Shared.Get(ShortcutAction.Stream).Display;
        }

        private void OnShortcutsChanged(object? sender, EventArgs e) =>
            Dispatcher.UIThread.Post(UpdateShortcutLabels);

        /// <summary>
        /// Shows an "Update available: v..." item. Replaces the WPF-era balloon tip: an
        /// update only means a newer version exists, never that this app is outdated.
        /// </summary>
        public void ShowUpdateAvailable(string version, string downloadUrl)
        {
            if (_updateVersion != version)
            {
                _updateVersion = version;
                if (_trayIcon != null)
                {
                    _trayIcon.Icon = CurrentIcon();
                    _trayIcon.ToolTipText = CurrentToolTip();
                }
            }
            if (_updateItem == null) return;
            _updateItem.Header = $"Update available: v{version}";
            _updateItem.IsVisible = true;

            if (_updateUrl == null)
                _updateItem.Click += (_, _) =>
                {
                    if (_updateUrl == null) return;
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = _updateUrl,
                        UseShellExecute = true
                    });
                };
            _updateUrl = downloadUrl;
        }

        private static WindowIcon? LoadEmbeddedIcon(string file)
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // The SDK flattens project folders into the resource name, so the _icons path segment is dropped.
                var resource = $"Rallavik.Windows.Resources.{file}";
                using var stream = assembly.GetManifestResourceStream(resource);
                if (stream == null)
                {
                    Console.WriteLine($"[TrayIconService] Resource not found: {resource}");
                    return null;
                }
                return new WindowIcon(stream);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TrayIconService] Failed to load icon: {ex.Message}");
                return null;
            }
        }

        /// <summary>True while something wants the dotted icon: a live meeting
        /// or a pending update. The recording icon outranks either dot.</summary>
        private bool Dotted => _meetingWaiting != null || _updateVersion != null;

        /// <summary>The icon for the current state, chosen by theme: the black
        /// set on a light taskbar, the white set otherwise.</summary>
        private WindowIcon? CurrentIcon() => _lightTaskbar
            ? (_recording ? _recordingIconBlack : (Dotted ? _meetingIconBlack : _idleIconBlack))
            : (_recording ? _recordingIcon : (Dotted ? _meetingIcon : _idleIcon));

        private string CurrentToolTip()
        {
            if (_recording) return $"{Build.ProductName} - Listening";
            if (_meetingWaiting != null) return $"{Build.ProductName} - {_meetingWaiting.Name} is on, not recorded";
            if (_updateVersion != null) return $"{Build.ProductName} - Update available: v{_updateVersion}";
            return $"{Build.ProductName} - Voice to Text";
        }

        public void SetRecordingState(bool isRecording)
        {
            _recording = isRecording;
            if (_trayIcon == null) return;
            _trayIcon.Icon = CurrentIcon();
            _trayIcon.ToolTipText = CurrentToolTip();
        }

        // Meeting detection's entire trace: the icon gets a dot while a meeting tool has a
        // microphone open but the app isn't recording - "Microsoft Teams is on, not recorded"
        // as a tooltip on the tray icon. Nothing else happens; recording stays opt-in.
        private void SetMeetingWaiting(DetectedMeeting? meeting)
        {
            if (meeting == _meetingWaiting) return;
            _meetingWaiting = meeting;
            if (_trayIcon == null) return;
            _trayIcon.Icon = CurrentIcon();
            _trayIcon.ToolTipText = CurrentToolTip();
        }

        private void OnModelsChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(UpdateEngineDisplay);

        public void Dispose()
        {
            CleanupSettings.Shared.PropertyChanged -= OnCleanupSettingsChanged;
            ShortcutStore.Shared.Changed -= OnShortcutsChanged;
            ModelManager.Shared.InstalledChanged -= OnModelsChanged;
            ModelManager.Shared.CatalogChanged -= OnModelsChanged;
            if (_appState != null) _appState.PropertyChanged -= OnAppStateChanged;
            _themeTimer?.Stop();
            _themeTimer = null;
            if (_trayIcon != null)
            {
                var trayIcons = TrayIcon.GetIcons(Avalonia.Application.Current!);
                trayIcons?.Remove(_trayIcon);
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            GC.SuppressFinalize(this);
        }
    }
}
