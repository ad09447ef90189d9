using Avalonia;
using Avalonia.Threading;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;

namespace Rallavik.Windows;

/// <summary>The floater's visibility, its notices, and what the result card's choices do.</summary>
public partial class App
{
    private const int NoticeSeconds = 4;

    /// <summary>Shows the floater with whatever it has to show. A forced show also takes the focus,
    /// for cards that wait on a click (sign in, demo over, model missing).</summary>
    private void ShowFloater(bool forceShow)
    {
        OnUiThread(() => _floatingWindow?.ShowWithAnimation(forceShow));
    }

    private void HideFloater()
    {
        OnUiThread(() => _floatingWindow?.HideWithAnimation());
    }

    /// <summary>Places the floater below the caret of the field being typed into, then shows it.</summary>
    private void ShowFloaterAtCaret()
    {
        var caret = _uiAutomation?.GetCaretScreenRect();
        OnUiThread(() =>
        {
            _floatingWindow?.PlaceForRecording(caret);
            _floatingWindow?.ShowWithAnimation(false);
        });
    }

    /// <summary>The middle of the primary screen's work area, for the floater's first placement.</summary>
    private PixelPoint GetCenteredPosition()
    {
        var window = _floatingWindow;
        var area = window?.Screens.Primary?.WorkingArea ?? new PixelRect(0, 0, 1280, 800);
        var scale = window?.Screens.Primary?.Scaling ?? 1;
        var width = (int)((window?.Width is double w && !double.IsNaN(w) ? w : FloaterPlacement.StripWidth) * scale);
        var height = (int)((window?.Height is double h && !double.IsNaN(h) ? h : FloaterPlacement.StripHeight) * scale);
        return new PixelPoint(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2);
    }

    /// <summary>A short line in the floater that goes by itself, unless something else came up meanwhile.</summary>
    private void ShowDictationNotice(string message)
    {
        OnUiThread(() =>
        {
            AppState.DictationNotice = message;
            _floatingWindow?.ShowWithAnimation(false);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(NoticeSeconds) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (AppState.DictationNotice != message) return;
                AppState.DictationNotice = null;
                if (!FloaterHasOtherWork) HideFloater();
            };
            timer.Start();
        });
    }

    private static void OnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    /// <summary>The meeting pill in its set-up state: the microphone can be chosen before Start.</summary>
    private void BeginMeeting()
    {
        if (!AppState.IsAuthenticated)
        {
            ShowSignIn();
            return;
        }
        if (!CanStartMeeting || AppState.MeetingPhase is not (MeetingPhase.Idle or MeetingPhase.Saved or MeetingPhase.Failed)) return;

        ResetSuggestionState();
        AppState.MeetingMessage = null;
        AppState.MeetingPhase = MeetingPhase.Setup;
        ShowFloaterAtCaret();
    }

    private void CancelMeetingSetup()
    {
        if (AppState.MeetingPhase != MeetingPhase.Setup) return;
        AppState.MeetingPhase = MeetingPhase.Idle;
        HideFloater();
    }

    /// <summary>Start in the set-up pill: the set-up gives way to the recording.</summary>
    private void StartMeetingFromSetup()
    {
        if (AppState.MeetingPhase is MeetingPhase.Setup or MeetingPhase.Failed) AppState.MeetingPhase = MeetingPhase.Idle;
        StartMeeting();
    }

    /// <summary>Puts a finished text on the result card as a dictation's result would be.</summary>
    private Task PresentSuggestionAsync(string text, string? title, bool usedTemplate) =>
        Task.Run(() => FinishWithSuggestions(text, usedTemplate, false, title ?? "Inserted"));

    /// <summary>
    /// Rewrites the inserted text in the style chosen on the card and puts the rewrite in its place:
    /// through the account for cloud dictations, with the user's own provider key for on-device ones.
    /// </summary>
    private void ApplySuggestion(string style, string? modeId = null, string? targetLanguage = null)
    {
        var text = _suggestionText;
        var route = AppState.GetCleanupRoute(AppState.LastDictationWasLocal);
        if (string.IsNullOrEmpty(text) || AppState.IsApplyingSuggestion || route == CleanupRoute.Disabled) return;

        var generation = _suggestionGeneration;
        var watch = WatchUserActions();
        // The rewrite is this program's own edit, not the user's fix of a word: the word-fix watch
        // stops here and follows the text the card holds once the rewrite is through.
        _wordFixWatcher.Stop();
        StopSuggestionDismissTimer();
        AppState.ApplyingStyle = style;
        AppState.IsApplyingSuggestion = true;
        var language = AppState.PreferredLanguageCode;
        Console.WriteLine($"[App] Applying {style} through {route}");

        _ = Task.Run(async () =>
        {
            string? result = null;
            string? error = null;
            try
            {
                result = route == CleanupRoute.Rallavik
                    ? await _apiService!.TransformTextAsync(text, style, modeId, targetLanguage)
                    : await CleanupService.Shared.TransformAsync(text, style, targetLanguage, language, CleanupSettings.Shared);
                result = string.IsNullOrWhiteSpace(result) ? null : Dashes.ReplacingDashes(result.Trim());
                if (result == null)
                {
                    error = "Nothing came back";
                }
                else if (result != text && !await ReplaceInsertedTextAsync(text, result))
                {
                    // The field would not take the rewrite; it is on the clipboard instead.
                    await _pasteService!.CopyToClipboardAsync(result);
                    error = "The field could not be changed; the rewrite is on the clipboard";
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            Dispatcher.UIThread.Post(() =>
            {
                StopWatchingUserActions(watch);
                if (generation != _suggestionGeneration) return;
                AppState.IsApplyingSuggestion = false;
                AppState.ApplyingStyle = null;
                if (error == null && result != null)
                {
                    _suggestionText = result;
                    AppState.ResultPreview = result;
                    Console.WriteLine($"[App] {style} applied ({result.Length} chars)");
                }
                else
                {
                    Console.WriteLine($"[App] {style} not applied: {error}");
                }
                StartWordFixWatch(_suggestionText!, guessLanguage: targetLanguage != null);
                AppState.SuggestionDismissRemainingSeconds = 8;
                RestartSuggestionDismissTimer();
            });
        });
    }

    /// <summary>The account's templates, for the card's template menu.</summary>
    private async Task ReloadModesAsync()
    {
        if (_apiService == null || !AppState.IsAuthenticated) return;
        try
        {
            var modes = await _apiService.FetchModesAsync();
            Dispatcher.UIThread.Post(() =>
            {
                AppState.AvailableModes.Clear();
                foreach (var mode in modes) AppState.AvailableModes.Add(mode);
                Console.WriteLine($"[App] {modes.Count} modes loaded");
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine("[App] Modes could not be loaded: " + ex.Message);
        }
    }

    /// <summary>
    /// Puts <paramref name="replacement"/> where <paramref name="insertedText"/> stands in the field it
    /// was inserted into, with the caret after it. False when the text is not there any more.
    /// </summary>
    private async Task<bool> ReplaceInsertedTextAsync(string insertedText, string replacement)
    {
        if (_uiAutomation is not { } automation || _pasteService is not { } paste) return false;
        return await Task.Run(() =>
        {
            paste.RestoreFocusToPreviousWindow();
            Thread.Sleep(100);
            string before, after;
            // The pasted text can land a moment after Ctrl+V, so the field is read again shortly
            // before the text counts as gone, as the word-fix watch does when it first reads it.
            for (var attempt = 0; ; attempt++)
            {
                if (automation.GetTextAroundCursor() is { } around && around.Before.EndsWith(insertedText, StringComparison.Ordinal))
                {
                    before = around.Before[..^insertedText.Length];
                    after = around.After;
                    break;
                }
                var full = automation.GetCurrentText();
                var at = full?.LastIndexOf(insertedText, StringComparison.Ordinal) ?? -1;
                if (full != null && at >= 0)
                {
                    before = full[..at];
                    after = full[(at + insertedText.Length)..];
                    break;
                }
                if (attempt == 2)
                {
                    Console.WriteLine("[App] The inserted text is not in the field any more; nothing replaced");
                    return false;
                }
                Thread.Sleep(600);
            }

            var text = before + replacement + after;
            var caret = before.Length + replacement.Length;
            return automation.SetFullTextSmooth(text, paste.PreviousWindowHandle, caret) || automation.SetFullText(text);
        });
    }
}
