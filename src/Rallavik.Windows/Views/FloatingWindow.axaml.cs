using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Rallavik.Windows.ViewModels;
using Avalonia.Platform;
using Avalonia;

namespace Rallavik.Windows.Views
{
    public partial class FloatingWindow : Window
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        private const double CardWidth = 440;
        private const double LegacyWidth = 520;

        private ContentControl? _contentHost;
        private Border? _surface;
        private Border? _glassTint;
        private Border? _glassSheen;
        private Border? _glassEdge;
        private AppState? _appState;
        private bool _initialShowDone;

        private ListeningPill? _listeningPill;
        private ListeningCard? _listeningCard;
        private ProcessingPill? _processingPill;
        private NoticePill? _noticePill;
        private MeetingPill? _meetingPill;
        private MeetingResultCard? _meetingResultCard;
        private IncomingCallCard? _incomingCallCard;
        private MeetingAskCard? _meetingAskCard;
        private WordFixAskCard? _wordFixAskCard;
        private CallPicker? _callPicker;
        private CallPill? _callPill;
        private CallResultCard? _callResultCard;
        private ResultCard? _resultCard;
        private ResultAnchorView? _resultAnchor;
        private PixelRect? _resultTextEnd;
        private PixelPoint? _resultFallback;
        private LoginPromptView? _loginPromptView;
        private LimitReachedView? _limitReachedView;
        private DemoExpiredView? _demoExpiredView;
        private ModelMissingView? _modelMissingView;

        private PixelPoint? _pinned;
        private bool _placing;
        private bool _isDictationLayout;
        private PixelPoint? _stripOrigin;
        private bool _keyboardAllowed;

        /// <summary>
        /// Room around the glass card for its drop shadow. The margin insets the
        /// <i>content</i>, so the glass card keeps its exact size; every placement
        /// measures the glass inset, never the window bounds — see <see cref="GlassSize"/>.
        /// </summary>
        public static readonly Thickness ShadowMargin = new(12, 8, 12, 16);

        /// <summary>Content inset (DIPs), applied over the window border.</summary>
        private Thickness Margins => _surface?.Margin ?? default;

        /// <summary>
        /// The scale the window is actually drawn at. A screen's <c>Scaling</c>
        /// is known from the monitor, so it is preferred over <c>RenderScaling</c>.
        /// </summary>
        private double PlacementScale => Screens.ScreenFromPoint(Position)?.Scaling ?? RenderScaling;

        /// <summary>The visible glass card's size in DIPs — the window minus the shadow margin.</summary>
        public Size GlassSize => new(Math.Max(0, Bounds.Width - Margins.Left - Margins.Right),
                                     Math.Max(0, Bounds.Height - Margins.Top - Margins.Bottom));

        private PixelPoint GlassOrigin(PixelPoint window, double scale)
            => new(
                window.X + (int)Math.Round(Margins.Left * scale),
                window.Y + (int)Math.Round(Margins.Top * scale));

        /// <summary>
        /// Places the window so its <b>glass card</b> lands at the given point.
        /// </summary>
        private void MoveGlassTo(PixelPoint glass, double scale)
        {
            _placing = true;
            Position = new(
                glass.X - (int)Math.Round(Margins.Left * scale),
                glass.Y - (int)Math.Round(Margins.Top * scale));
            _placing = false;
        }

        private IntPtr _previousForeground = IntPtr.Zero;
        private IntPtr _hwnd = IntPtr.Zero;

        public FloatingWindow()
        {
            AvaloniaXamlLoader.Load(this);

            _contentHost = this.FindControl<ContentControl>("ContentHost");
            _surface = this.FindControl<Border>("Surface");
            _glassTint = this.FindControl<Border>("GlassTint");
            _glassSheen = this.FindControl<Border>("GlassSheen");
            _glassEdge = this.FindControl<Border>("GlassEdge");

            if (_surface is not null)
                _surface.Margin = ShadowMargin;

            Opened += OnWindowOpened;
            SizeChanged += (_, _) => AlignToStrip();

            Activated += (_, _) => { if (_appState is not null) _appState.IsFloaterFocused = true; };
            Deactivated += (_, _) => { if (_appState is not null) _appState.IsFloaterFocused = false; };

            PositionChanged += (_, e) =>
            {
                // Only user drags count: skip our own programmatic moves and
                // any move while the floater is not yet shown or is invisible.
                if (_placing || !_initialShowDone || Opacity <= 0) return;
                // The result anchor follows the text; its moves are not drags.
                if (IsShowingResultAnchor) return;
                // The pin is the glass card's origin, not the window's, at the
                // scale of the display the window was dragged on.
                double dragScale = Screens.ScreenFromPoint(e.Point)?.Scaling ?? 1;
                var glass = GlassOrigin(e.Point, dragScale);
                // In the dictation layout the pin tracks the pill's top edge.
                double pillOffset = _isDictationLayout
                    ? Math.Max(0, GlassSize.Height - FloaterPlacement.StripHeight) * dragScale
                    : 0;
                _pinned = new PixelPoint(glass.X, glass.Y + (int)Math.Round(pillOffset));
                // Keep the strip origin in step with the live drag.
                if (_isDictationLayout)
                    _stripOrigin = _pinned;
            };
        }

        public void SetAppState(AppState appState)
        {
            if (_appState is not null)
                _appState.PropertyChanged -= OnAppStatePropertyChanged;
            _appState = appState;
            _appState.PropertyChanged += OnAppStatePropertyChanged;

            _listeningPill   = new ListeningPill   { DataContext = appState };
            _listeningCard   = new ListeningCard   { DataContext = appState };
            _processingPill  = new ProcessingPill  { DataContext = appState };
            _noticePill      = new NoticePill      { DataContext = appState };
            _meetingPill     = new MeetingPill     { DataContext = appState };
            _meetingResultCard = new MeetingResultCard { DataContext = appState };
            _incomingCallCard = new IncomingCallCard { DataContext = appState };
            _meetingAskCard  = new MeetingAskCard  { DataContext = appState };
            _wordFixAskCard  = new WordFixAskCard  { DataContext = appState };
            _callPicker      = new CallPicker      { DataContext = appState };
            _callPill        = new CallPill        { DataContext = appState };
            _callResultCard  = new CallResultCard  { DataContext = appState };
            _resultCard      = new ResultCard      { DataContext = appState };
            _resultAnchor    = new ResultAnchorView { DataContext = appState };
            _loginPromptView = new LoginPromptView { DataContext = appState };
            _limitReachedView = new LimitReachedView { DataContext = appState };
            _demoExpiredView = new DemoExpiredView { DataContext = appState };
            _modelMissingView = new ModelMissingView { DataContext = appState };

            UpdateContent();
        }
        
        private void OnAppStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only UI-visible state rebuilds the floating window content.
            switch (e.PropertyName)
            {
                case nameof(AppState.IsRecording):
                case nameof(AppState.ShowLoginPrompt):
                case nameof(AppState.ShowDemoExpired):
                case nameof(AppState.ShowSuggestions):
                case nameof(AppState.FloaterExpanded):
                case nameof(AppState.DictationNotice):
                case nameof(AppState.ShowLimitReached):
                case nameof(AppState.ShowModelMissing):
                case nameof(AppState.IsConnecting):
                case nameof(AppState.MeetingPhase):
                case nameof(AppState.IsProcessingTemplate):
                case nameof(AppState.IsApplyingSuggestion):
                case nameof(AppState.ResultAnchorEnabled):
                case nameof(AppState.ShowAddParticipant):
                case nameof(AppState.CallPhase):
                case nameof(AppState.ShowAddToCall):
                case nameof(AppState.IncomingNumber):
                case nameof(AppState.MeetingAsk):
                case nameof(AppState.WordFixAsk):
                    Dispatcher.UIThread.Post(UpdateContent);
                    break;
            }
        }

        private void UpdateContent()
        {
            if (_appState is null || _contentHost is null) return;

            Avalonia.Controls.Control? next;
            double radius = 22;
            double width = double.NaN;

            // Login/limit/demo/model cards use the wider legacy card width.
            if (_appState.ShowModelMissing)
            {
                next = _modelMissingView; width = LegacyWidth;
            }
            else if (_appState.ShowDemoExpired)
            {
                next = _demoExpiredView; width = LegacyWidth;
            }
            else if (_appState.ShowLoginPrompt)
            {
                next = _loginPromptView; width = LegacyWidth;
            }
            else if (_appState.ShowLimitReached)
            {
                next = _limitReachedView; width = LegacyWidth;
            }
            else if (_appState.HasIncomingCall)
            {
                next = _incomingCallCard;
                ShowNoActivate();
            }
            else if (_appState.CallIsActive)
            {
                switch (_appState.CallPhase)
                {
                    case CallPhase.Picking:
                        next = _callPicker;
                        break;
                    case CallPhase.Live:
                    case CallPhase.Hanging:
                        next = _callPill;
                        radius = _appState.ShowAddToCall ? 22 : 18;
                        break;
                    default:
                        next = _callResultCard;
                        break;
                }
                ShowNoActivate();
            }
            else if (_appState.MeetingIsActive)
            {
                var phase = _appState.MeetingPhase;
                bool live = phase == MeetingPhase.Recording || phase == MeetingPhase.Setup
                         || phase == MeetingPhase.Paused
                         || phase == MeetingPhase.Ending;
                next = live ? _meetingPill : _meetingResultCard;
                radius = live && !_appState.ShowAddParticipant ? 18 : 22;
                if (!live) ShowNoActivate();
            }
            else if (_appState.IsRecording || _appState.IsConnecting)
            {
                next = _appState.FloaterExpanded
                    ? _listeningCard
                    : _listeningPill;
            }
            else if (_appState.IsProcessingTemplate)
            {
                next = _processingPill;
                ShowNoActivate();
            }
            else if (_appState.HasWordFixAsk)
            {
                next = _wordFixAskCard;
                ShowNoActivate();
            }
            else if (_appState.HasMeetingStartAsk)
            {
                next = _meetingAskCard;
                ShowNoActivate();
            }
            else if (_appState.ShowSuggestions)
            {
                // Anchor mode detaches the result from the pill into a small
                // line next to the text.
                next = _appState.ResultAnchorEnabled ? _resultAnchor : _resultCard;
                ShowNoActivate();
            }
            else if (!string.IsNullOrEmpty(_appState.DictationNotice))
            {
                next = _noticePill;
                ShowNoActivate();
            }
            else
            {
                // Nothing to show: clear the content and hide the floater.
                _contentHost.Content = null;
                _isDictationLayout = false;
                Opacity = 0;
                SetKeyboardAllowed(false);
                return;
            }
            // Every main strip (listening/processing/notices/results) shares
            // one strip origin, so the window never jumps between them.
            bool dictationLayout = next == _listeningPill || next == _listeningCard || next == _processingPill
                || next == _resultCard || next == _noticePill;
            if (dictationLayout && !_isDictationLayout)
            {
                // First dictation strip: remember where it appears.
                _stripOrigin ??= GlassOrigin(Position, PlacementScale);
            }
            _isDictationLayout = dictationLayout;
            _contentHost.Width = width;
            if (_surface is not null) _surface.CornerRadius = new CornerRadius(radius);
            if (_glassTint is not null) _glassTint.CornerRadius = new CornerRadius(radius);
            if (_glassSheen is not null) _glassSheen.CornerRadius = new CornerRadius(radius);
            if (_glassEdge is not null) _glassEdge.CornerRadius = new CornerRadius(radius);
            if (!ReferenceEquals(_contentHost.Content, next))
            {
                _contentHost.Content = next;
                Console.WriteLine($"[FloatingWindow] Showing {next?.GetType().Name}");
            }
            // Keyboard focus only for the expanded suggestion card, the call
            // picker, and the add-to-call / add-participant rows.
            SetKeyboardAllowed(
                _appState.IsSuggestionCardVisible
                && !_appState.ResultAnchorEnabled
                && _appState.FloaterExpanded
                && !_appState.IsApplyingSuggestion
                || _appState.CallPhase == CallPhase.Picking
                || _appState.CallIsLive && _appState.ShowAddToCall
                || _appState.MeetingIsRecording && _appState.ShowAddParticipant);
            // Also re-anchors when switching between cards of different sizes.
            AlignToStrip();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == TopLevel.ActualTransparencyLevelProperty)
                UpdateShadowMargin();
        }

        private void UpdateShadowMargin()
        {
            if (_glassTint is null || _surface is null) return;
            // Without composition there is no shadow to make room for.
            bool composited = ActualTransparencyLevel != WindowTransparencyLevel.None;
            _surface.Margin = composited ? ShadowMargin : new Thickness(0);
            Console.WriteLine($"[FloatingWindow] Glass over {ActualTransparencyLevel}");
        }

        /// <summary>
        /// Makes the floater keyboard-capable: the no-activate style is
        /// flipped off, the current foreground is remembered, and the window
        /// is activated. When turned off, the previous foreground window gets
        /// the front back — but only if the floater is still in front.
        /// </summary>
        private void SetKeyboardAllowed(bool allowed)
        {
            if (allowed == _keyboardAllowed) return;
            _keyboardAllowed = allowed;
            if (_hwnd == IntPtr.Zero)
            {
                // No window style to flip where the handle is not taken (off Windows), but the
                // floater still has to take the keys.
                if (allowed) Activate();
                return;
            }
            try
            {
                int style = GetWindowLong(_hwnd, GWL_EXSTYLE);
                SetWindowLong(_hwnd, GWL_EXSTYLE,
                    allowed ? style & ~WS_EX_NOACTIVATE
                            : style | WS_EX_NOACTIVATE);
                if (allowed)
                {
                    IntPtr previous = GetForegroundWindow();
                    if (previous != _hwnd) _previousForeground = previous;
                    Activate();
                }
                else if (_previousForeground != IntPtr.Zero)
                {
                    if (GetForegroundWindow() == _hwnd)
                        SetForegroundWindow(_previousForeground);
                    _previousForeground = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FloatingWindow] Keyboard toggle failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Places the floater for a new recording, below the caret when known,
        /// and makes that point the strip origin.
        /// </summary>
        public void PlaceForRecording((int x, int y, int w, int h)? caret = null)
        {
            var origin = ComputePosition(caret);
            _stripOrigin = origin;
            MoveGlassTo(origin, PlacementScale);
            AlignToStrip(); // the glass may still have the previous card's size
            Console.WriteLine($"[FloatingWindow] Placed at {origin.X},{origin.Y} (caret: {(caret is null ? "none" : $"{caret.Value.x},{caret.Value.y}")}, pinned: {_pinned is not null})");
        }

        /// <summary>
        /// Re-anchors the floater below a new text caret — but only while the
        /// user has not dragged it somewhere and no card is expanded or open.
        /// A new position within a small tolerance of the current one is
        /// skipped, so identical moves don't fire PositionChanged.
        /// </summary>
        public void Follow((int x, int y, int w, int h) caret)
        {
            if (_pinned is not null || (_appState?.FloaterExpanded ?? false) || (_appState?.IsFloaterMenuOpen ?? false)) return;
            var origin = ComputePosition(caret);
            double scale = PlacementScale;
            var glass = GlassOrigin(Position, scale);
            // Tolerances are in DIPs, converted to physical pixels.
            if (Math.Abs(origin.Y - glass.Y) <= 6 * scale &&
                Math.Abs(origin.X - glass.X) <= 40 * scale) return;
            _stripOrigin = origin;
            MoveGlassTo(origin, scale);
        }

        private PixelPoint ComputePosition((int x, int y, int w, int h)? caret)
        {
            if (_pinned is { } pinned) return pinned;

            var caretPoint = caret is { } c
                ? new PixelPoint(c.x, c.y)
                : GlassOrigin(Position, PlacementScale);

            // Anchor on the screen the caret lives on, not Screens.Primary.
            var screen = Screens.ScreenFromPoint(caretPoint)
                ?? Screens.Primary
                ?? Screens.All.FirstOrDefault();
            var workingArea = screen?.WorkingArea ?? new PixelRect(0, 0, 1920, 1080);
            double scale = screen?.Scaling ?? 1.0;

            // Dictation strips (listening, processing, suggestion card) use the
            // pill's size; everything else the card width and glass height.
            bool isDictationStrip = _appState is not null
                && (_appState.IsRecording || _appState.IsConnecting
                    || _appState.IsProcessingTemplate || _appState.IsSuggestionCardVisible);
            int panelWidth = isDictationStrip
                ? (int)(FloaterPlacement.StripWidth * scale)
                : (int)(CardWidth * scale);
            int panelHeight = isDictationStrip
                ? (int)(FloaterPlacement.StripHeight * scale)
                : (int)(Math.Max(GlassSize.Height, 36) * scale);

            // With a caret: just below it. Without: centered near the bottom.
            PixelPoint raw;
            if (caret is { } caretFull)
            {
                raw = new PixelPoint(
                    caretFull.x - (int)(6 * scale),
                    caretFull.y + caretFull.h + (int)(12 * scale));
            }
            else
            {
                raw = new PixelPoint(
                    workingArea.X + (workingArea.Width - panelWidth) / 2,
                    workingArea.Bottom - (int)(96 * scale) - panelHeight);
            }

            int margin = (int)(8 * scale);
            // The upper bound never drops below the lower one, so Math.Clamp
            // stays valid when the panel is larger than the working area.
            int x = Math.Clamp(raw.X, workingArea.X + margin,
                Math.Max(workingArea.X + margin, workingArea.Right  - panelWidth  - margin));
            int y = Math.Clamp(raw.Y, workingArea.Y + margin,
                Math.Max(workingArea.Y + margin, workingArea.Bottom - panelHeight - margin));
            return new PixelPoint(x, y);
        }

        /// <summary>
        /// Whether the detached result anchor is the current content.
        /// </summary>
        private bool IsShowingResultAnchor =>
            _resultAnchor is not null
            && ReferenceEquals(_contentHost?.Content, _resultAnchor);

        /// <summary>
        /// Starts a fresh result anchor: no text end is known yet, so it falls
        /// back to the strip origin (or the current glass origin).
        /// </summary>
        public void ResetResultAnchor()
        {
            _resultTextEnd = null;
            _resultFallback = _stripOrigin ?? GlassOrigin(Position, PlacementScale);
        }

        public void PlaceResultAnchor((int x, int y, int w, int h) end)
        {
            _resultTextEnd = new PixelRect(end.x, end.y, end.w, end.h);
            AlignToStrip();
        }

        private IntPtr _anchorTarget;

        /// <summary>
        /// Follows the text the result belongs to: next to the caret when the target
        /// window reports one, else where the strip was. An anchor for another window
        /// than before starts afresh, so it never points at text in the old one.
        /// </summary>
        public void TrackResultAnchor(IntPtr targetWindow, (int X, int Y, int Width, int Height)? caret)
        {
            if (targetWindow != _anchorTarget)
            {
                _anchorTarget = targetWindow;
                ResetResultAnchor();
            }
            if (caret is { } c)
                PlaceResultAnchor((c.X, c.Y, c.Width, c.Height));
            else
                AlignToStrip();
        }

        /// <summary>
        /// Places the result anchor next to the text end, or re-pins the
        /// dictation strip to its origin so cards of different sizes keep
        /// the floater from jumping around.
        /// </summary>
        private void AlignToStrip()
        {
            if (IsShowingResultAnchor)
            {
                var end = _resultTextEnd is { } e ? e.Position : (_resultFallback ?? GlassOrigin(Position, PlacementScale));
                var endScreen = Screens.ScreenFromPoint(end) ?? Screens.Primary;
                double endScale = endScreen?.Scaling ?? 1;
                var endWorkingArea = endScreen?.WorkingArea ?? new PixelRect(0, 0, 1920, 1080);
                // At least 160 DIPs wide, one 30-DIP line tall.
                var anchorSize = new PixelSize(
                    (int)Math.Round(Math.Max(160, GlassSize.Width) * endScale),
                    (int)Math.Round(30 * endScale));
                MoveGlassTo(ResultAnchorPlacement.Place(
                    _resultTextEnd, end, anchorSize, endWorkingArea, endScale), endScale);
                return;
            }
            if (!_isDictationLayout || _stripOrigin is not { } origin || GlassSize.Height <= 0) return;
            var screen = Screens.ScreenFromPoint(origin) ?? Screens.Primary;
            double scale = screen?.Scaling ?? 1;
            var workingArea = screen?.WorkingArea ?? new PixelRect(0, 0, 1920, 1080);
            // Glass size in DIPs, converted to physical pixels once here.
            var target = new PixelSize(
                (int)Math.Round(GlassSize.Width * scale),
                (int)Math.Round(GlassSize.Height * scale));
            MoveGlassTo(FloaterPlacement.AtStrip(origin, target, workingArea, scale), scale);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);

            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                // The result anchor is clickable, not a drag handle.
                if (IsShowingResultAnchor) return;

                // Don't drag if an interactive control (Button, etc.) was pressed
                if (e.Source == this) return;

                // Walk up the visual tree from the pressed source.
                var current = e.Source as Avalonia.Controls.Control;
                while (current != null && current != this)
                {
                    if (current is Avalonia.Controls.Button ||
                        current is Avalonia.Controls.ComboBox ||
                        current is Avalonia.Controls.TextBox)
                    {
                        return;
                    }
                    current = current.Parent as Avalonia.Controls.Control;
                }

                BeginMoveDrag(e);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || _appState is null || _appState.IsFloaterMenuOpen) return;

            if (_appState.CanUseSuggestionShortcuts && e.KeyModifiers == KeyModifiers.None)
            {
                // Digits on the main row or the number pad pick a style.
                string? command = e.Key switch
                {
                    Key.D1 or Key.NumPad1 => "improve",
                    Key.D2 or Key.NumPad2 => "shorten",
                    Key.D3 or Key.NumPad3 => "formal",
                    Key.D4 or Key.NumPad4 => "friendly",
                    Key.D5 or Key.NumPad5 => "cleanup",
                    _ => null
                };
                if (command is not null)
                {
                    _appState.ApplyStyleCommand.Execute(command);
                    e.Handled = true;
                    return;
                }
            }

            if (e.Key == Key.Escape && _appState is not null)
            {
                // Escape closes the topmost surface first.
                if (_appState.FloaterExpanded)
                    _appState.FloaterExpanded = false;
                else if (_appState.CallPhase == CallPhase.Picking)
                    _appState.DismissCallCommand.Execute(null);
                else if (_appState.ShowAddToCall)
                    _appState.ShowAddToCall = false;
                else if (_appState.ShowAddParticipant)
                    _appState.ShowAddParticipant = false;
                else if (_appState.IsRecording)
                    _appState.CancelDictationCommand.Execute(null);
                else if (_appState.ShowSuggestions)
                    _appState.DismissSuggestionsCommand.Execute(null);
                else if (_appState.HasWordFixAsk)
                    _appState.DismissWordFixAskCommand.Execute(null);
                else if (_appState.ShowLoginPrompt || _appState.ShowLimitReached || _appState.ShowDemoExpired || _appState.ShowModelMissing)
                {
                    _appState.ShowLoginPrompt = false;
                    _appState.ShowLimitReached = false;
                    _appState.ShowDemoExpired = false;
                    _appState.ShowModelMissing = false;
                }
                e.Handled = true;
            }
        }

        public void ShowWithAnimation(bool activate = false)
        {
            if (_appState is null) return;
            // Only show when there is something to display.
            if (!(_appState.ShowLoginPrompt || _appState.ShowLimitReached ||
                  _appState.ShowDemoExpired || _appState.ShowModelMissing ||
                  _appState.IsRecording || _appState.IsConnecting || _appState.IsProcessingTemplate ||
                  _appState.ShowSuggestions || _appState.HasIncomingCall || _appState.CallIsActive ||
                  _appState.MeetingIsActive || _appState.HasMeetingStartAsk || _appState.HasWordFixAsk ||
                  !string.IsNullOrEmpty(_appState.DictationNotice)))
                return;

            ShowNoActivate();
            // Only activate if explicitly asked.
            if (activate) Activate();
        }

        public Task HideWithAnimation()
        {
            SetKeyboardAllowed(false);
            Opacity = 0;
            return Task.CompletedTask;
        }

        private void OnWindowOpened(object? sender, EventArgs e)
        {
            _initialShowDone = true;
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return;
            try
            {
                var handle = TryGetPlatformHandle();
                if (handle is not null && handle.Handle != IntPtr.Zero)
                {
                    _hwnd = handle.Handle;
                    int exStyle = GetWindowLong(_hwnd, GWL_EXSTYLE);
                    SetWindowLong(_hwnd, GWL_EXSTYLE,
                        exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FloatingWindow] Failed to set WS_EX_NOACTIVATE: {ex.Message}");
            }
        }

        public void ShowNoActivate()
        {
            if (!_initialShowDone)
            {
                Show();
                _initialShowDone = true;
            }
            Opacity = 1;
        }
    }
}
