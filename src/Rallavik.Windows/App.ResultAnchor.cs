using Avalonia;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;

namespace Rallavik.Windows;

public partial class App : Application
{
    private async Task ResultAnchorTimerTickAsync(DispatcherTimer timer)
    {
        // Bail before launching the UI Automation worker: this tick belongs to a
        // replaced timer, anchoring is off, the suggestion is gone/hidden or being
        // applied, a menu is open, or the suggestion bar is hovered.
        if (_anchorLookupPending || _resultAnchorTimer != timer || !AppState.ResultAnchorEnabled ||
            !AppState.IsSuggestionCardVisible || AppState.IsApplyingSuggestion ||
            AppState.IsFloaterMenuOpen || AppState.IsFloaterFocused ||
            _isSuggestionBarHovered || _uiAutomation == null)
        {
            return;
        }
        if (_pasteService?.IsTargetFocused() != true)
        {
            DismissSuggestions();
            return;
        }

        // Captured before the await so the worker's result can be thrown away if a newer
        // suggestion replaced this one in the meantime.
        var generation = _suggestionGeneration;
        var expected = _suggestionText;
        // Set before awaiting so that ticks firing during the lookup return at the first check.
        // The finally clears it even if the worker throws.
        _anchorLookupPending = true;
        try
        {
            // Runs on a worker thread. The failure flag is read in the same call, right after the
            // lookup it describes.
            var result = await Task.Run(() =>
                (_uiAutomation!.TryGetFocusedCaretScreenBounds(),
                 _uiAutomation.LastFocusReadFailed));
            var caret = result.Item1;
            var readFailed = result.Item2;

            // Ignore stale results: the suggestion (or the timer) changed while
            // the worker was running.
            if (_resultAnchorTimer != timer || generation != _suggestionGeneration ||
                !AppState.IsSuggestionCardVisible || AppState.IsApplyingSuggestion ||
                AppState.IsFloaterMenuOpen || _isSuggestionBarHovered ||
                expected != _suggestionText)
            {
                return;
            }

            if (caret.HasValue)
            {
                // Matched the dictated text — latch once.
                if (!_anchorFoundText)
                {
                    Console.WriteLine("[Anchor] At the dictated text");
                }
                _anchorFoundText = true;
                _floatingWindow?.PlaceResultAnchor(caret.Value);
            }
            else if (_anchorFoundText && readFailed)
            {
                // Previously matched; now the text can no longer be found
                // (scrolled away or edited) — dismiss.
                Console.WriteLine("[Anchor] Text moved out of view or changed; dismissed");
                DismissSuggestions();
            }
        }
        finally
        {
            _anchorLookupPending = false;
        }
    }
}
