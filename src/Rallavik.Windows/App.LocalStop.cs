/*
 * Finishes a local dictation, runs a scripted meeting-recording test, and downloads a missing
 * speech model. Each flow does its slow work off the UI thread. It changes AppState and the
 * floater through Dispatcher.UIThread. In dictation, text goes from the local engine through
 * custom-word and dash replacement and optional cleanup. It is then pasted, replaces text already
 * typed, or is copied. On any exception the recording state is reset and the floater hidden.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Identifiers;
using FlaUI.UIA3;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using SharpHook;
using SharpHook.Native;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Rallavik.Windows;

public partial class App : Avalonia.Application
{
    /// <summary>
    /// The engine must disconnect only after the stream queue drains, and _lastStreamedText is read
    /// after that wait. The catch clears _recordingEngine and the processing flag, so a failed stop
    /// still leaves the app ready to record again.
    /// </summary>
    private async Task HandleStopLocalAsync(InputMode inputMode)
    {
        try
        {
            // Let the stream flush last words the user spoke.
            await Task.Delay(StopBufferMs);
            // Post returns without waiting for the recorder to stop, so the 120 ms pause comes
            // between the queued stop and the commit that asks the engine for its final result.
            Dispatcher.UIThread.Post(() => _audioRecorder.StopRecording());
            await Task.Delay(120);
            await _localEngine.CommitAsync();
            // A timeout only logs a warning; the flow goes on with whatever CurrentText holds at
            // that moment.
            bool localReceivedFinal = await _localEngine.WaitForFinalAsync(timeoutMs: 5000);
            if (!localReceivedFinal)
            {
                Console.WriteLine("[App] WARNING: local final not received in time");
            }
            var rawText = CustomWordReplacer.Apply(_localEngine.CurrentText.Trim(), CustomWordsStore.Shared.Words);
            rawText = Dashes.ReplacingDashes(rawText);

            await WaitForStreamQueueAsync();
            await _localEngine.DisconnectAsync();
            _recordingEngine = null;
            Console.WriteLine($"[App] Local final ({rawText.Length} chars): {rawText}");

            // Nothing was heard: release the layer.
            if (rawText.Length == 0)
            {
                Dispatcher.UIThread.Post(() =>
                    AppState.StopRecordingCommand.Execute(null));
                HideFloater();
                return;
            }

            // Text already streamed into the target is what may need replacing. If nothing was
            // streamed, the raw text stands in for it. For example, streamed "hello world " gives
            // insertedTrimmed "hello world".
            var insertedText = !string.IsNullOrEmpty(_lastStreamedText) ? _lastStreamedText : rawText;
            var insertedTrimmed = insertedText.Trim();
            bool cleanupAttempted = false;
            // The lambda returns rawText unchanged unless the route is OwnKey. So cleanupAttempted
            // becomes true only when the cleanup service is actually called, and the label and
            // stop command are shown first.
            string cleaned = await CleanupService.WithFallbackAsync(rawText, async () =>
            {
                var cfg = CleanupSettings.Shared;
                if (AppState.AutomaticCleanupRoute != CleanupRoute.OwnKey)
                    return rawText;
                cleanupAttempted = true;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    AppState.ProcessingLabel = "Cleaning up";
                    AppState.IsProcessingTemplate = true;
                    AppState.StopRecordingCommand.Execute(null);
                });
                return Dashes.ReplacingDashes(await CleanupService.Shared.CleanUpAsync(
                    rawText, AppState.PreferredLanguageCode, cfg));
            });
            // Compared against rawText, not against the inserted text, so the title reflects
            // whether cleanup changed the words.
            var cleanedUp = cleaned != rawText;
            // Runs whether or not cleanup ran, so the processing flag set inside the lambda is
            // always cleared before insertion.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                AppState.IsProcessingTemplate = false;
                AppState.StopRecordingCommand.Execute(null);
            });
            // Dry run skips every insertion path, but it still syncs the dictation and shows the
            // result panel.
            if (DryRun)
            {
                SyncLocalDictation(rawText, cleaned);
                Console.WriteLine($"[App] DRY RUN, not inserting: {cleaned}");
                FinishWithSuggestions(cleaned, usedTemplate: false, wasDemoMode: false,
                    title: cleanedUp ? "Inserted, cleaned up" : "Inserted",
                    cleanupAttempted: cleanupAttempted);
                return;
            }
            // In paste mode the whole cleaned text is pasted. Otherwise the text was already
            // streamed in, so it is replaced only if it differs; if it matches, it is just copied
            // to the clipboard.
            if (inputMode == InputMode.Paste)
            {
                await _pasteService.PasteTextAsync(cleaned);
            }
            else if (insertedTrimmed != cleaned)
            {
                if (!await ReplaceInsertedTextAsync(insertedTrimmed, cleaned))
                {
                    // When replacement fails, the text left in place is what gets synced and
                    // reported, and the title drops "cleaned up".
                    cleaned = insertedTrimmed;
                    cleanedUp = false;
                }
            }
            else
            {
                await _pasteService.CopyToClipboardAsync(cleaned);
            }
            SyncLocalDictation(rawText, cleaned);
            FinishWithSuggestions(
                cleaned,
                usedTemplate: false,
                wasDemoMode: false,
                title: cleanedUp ? "Inserted, cleaned up" : "Inserted",
                cleanupAttempted: cleanupAttempted);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[App] Local stop error: " + ex.Message);
            _recordingEngine = null;
            Dispatcher.UIThread.Post(() =>
            {
                AppState.IsProcessingTemplate = false;
                AppState.StopRecordingCommand.Execute(null);
            });
            HideFloater();
        }
    }

    /// <summary>
    /// Reads the value after a flag. For ["--t","12"] with "--t" it gives 12. It gives null if the
    /// flag is absent, is the last argument, or its value does not parse.
    /// </summary>
    private static double? MeetingFileTestSeconds(string[] args, string flag)
    {
        int index = Array.IndexOf(args, flag);
        if (index < 0 || index + 1 >= args.Length ||
            !TryParseSeconds(args[index + 1], out double value))
            return null;
        return value;
    }

    /// <summary>
    /// The bound is strict: a step at exactly the test length is out of range.
    /// </summary>
    private static bool IsMeetingFileTestStepInRange((double At, bool Mute) step, double seconds) => step.At < seconds;

    /// <summary>
    /// After a 3 s pause, starts a meeting recording only if none is running. It applies each mute
    /// step at its time offset, stops at the given length, and logs the result. The app shuts down
    /// even when the recording could not start.
    /// </summary>
    internal async Task RunMeetingFileTestAsync(
        string[] args, double seconds, System.Collections.Generic.List<(double At, bool Mute)> steps)
    {
        await Task.Delay(TimeSpan.FromSeconds(3));
        // The steps are times into the recording: the clock starts with the capture, not after the floater is up.
        var clock = new Stopwatch();
        if (await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (AppState.MeetingPhase != MeetingPhase.Idle || _meetingRecorder != null)
                return false;
            var recorder = new MeetingRecorder();
            recorder.LevelChanged += (_, level) => Dispatcher.UIThread.Post(() =>
                AppState.MeetingLevel = level);
            // The clock starts right after Start succeeds, so step times count from the start of
            // capture.
            try { recorder.Start(); clock.Start(); }
            catch (Exception ex)
            {
                Console.WriteLine($"[MeetingFileTest] could not start: {ex.Message}");
                recorder.Dispose();
                return false;
            }
            _meetingRecorder = recorder;
            ClearMeetingMute();
            AppState.MeetingStartTime = DateTime.UtcNow;
            AppState.MeetingPhase = MeetingPhase.Recording;
            ShowFloaterAtCaret();
            return true;
        }))
        {
            // Waits until the clock reaches the target. At 10 s with 4.2 s elapsed it waits 5.8 s;
            // a target already passed runs at once. Steps therefore fire in list order, not sorted
            // by time.
            async Task GoTo(double at)
            {
                var wait = at - clock.Elapsed.TotalSeconds;
                if (wait > 0) await Task.Delay(TimeSpan.FromSeconds(wait));
            }
            foreach (var step in steps)
            {
                await GoTo(step.At);
                bool muted = step.Mute;
                await Dispatcher.UIThread.InvokeAsync(() => SetMeetingMuted(muted));
            }
            await GoTo(seconds);
            // The recorder is detached and the meeting state reset on the UI thread. Stop and
            // Dispose then run back on this task.
            var recorder = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var r = _meetingRecorder;
                _meetingRecorder = null;
                ClearMeetingMute();
                AppState.MeetingPhase = MeetingPhase.Idle;
                AppState.MeetingStartTime = null;
                AppState.MeetingLevel = 0;
                HideFloater();
                return r;
            });
            if (recorder is not null)
            {
                // Duration and the system-audio flag are read before Stop and Dispose. Stop(true)
                // returns the kept file path or null.
                double length = recorder.DurationSeconds;
                bool heard = recorder.HeardSystemAudio;
                var kept = recorder.Stop(true);
                recorder.Dispose();
                Console.WriteLine($"[MeetingFileTest] kept {kept ?? "(no m4a)"} and {recorder.WavPath}: " +
                    $"{length:0.00} s, layout {recorder.TrackLayout}, system audio heard {heard}");
            }
        }
        // Flushes console output before the shutdown is queued.
        Console.Out.Flush();
        Dispatcher.UIThread.Post(Shutdown);
    }

    /// <summary>
    /// Downloads the model. If the missing-model panel is still open, it shows a ready message with
    /// the paste shortcut. On failure it shows the error and re-enables the download button.
    /// </summary>
    private async Task DownloadMissingModelAsync(
        ModelDescriptor descriptor)
    {
        try
        {
            await ModelManager.Shared.DownloadAsync(descriptor);
            Dispatcher.UIThread.Post(() =>
            {
                // If the panel was closed during the download, the ready message and the auto-hide
                // are skipped.
                if (!AppState.ShowModelMissing) return;
                AppState.ModelMissingDownloading = false;
                AppState.ModelMissingTitle = "Ready";
                AppState.ModelMissingDetail =
                    "Press " + ShortcutStore.Shared.Get(ShortcutAction.Paste).Display +
                    " to dictate.";
                // A one-shot timer: it stops on its first tick and closes the panel after 4 s,
                // unless the panel was already dismissed.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    if (AppState.ShowModelMissing)
                    {
                        AppState.ShowModelMissing = false;
                        HideFloater();
                    }
                };
                timer.Start();
            });
        }
        catch (Exception ex)
        {
            Dispatcher.UIThread.Post(() =>
            {
                AppState.ModelMissingDownloading = false;
                AppState.ModelMissingCanDownload = true;
                AppState.ModelMissingTitle = "Download failed";
                AppState.ModelMissingDetail = ex.Message;
            });
        }
    }
}
