using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;
using Rallavik.Windows.Services;
using System;
using System.Threading.Tasks;
using NAudio.Wave;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.UIA3;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using System.Runtime.InteropServices;

namespace Rallavik.Windows;

public partial class App : Avalonia.Application
{
    /// <summary>
    /// Closes a cloud recording. A single-utterance stop waits for the final transcript to
    /// come back, which is the slow path. A streamed stop reconciles the text that is already
    /// on screen and puts it on the clipboard at once.
    /// </summary>
    private async Task HandleStopCloudAsync(InputMode inputMode, bool wasDemoMode)
    {
        try
        {
            // Let the tail of the utterance reach the engine before the window closes
            await Task.Delay(StopBufferMs);
            Dispatcher.UIThread.Post(() => _audioRecorder.StopRecording());
            await _transcriptionService.CommitAsync();

            var structuredId = App.AppState.StructuredOutputModeId;
            var templateActive = !string.IsNullOrEmpty(structuredId)
                && Regex.IsMatch(structuredId, "^[a-f0-9]{24}$", RegexOptions.IgnoreCase);

            // A streamed stop takes what is already on screen, so the user need not wait
            // for the final transcript
            if (inputMode == InputMode.Streaming && !templateActive)
            {
                await ReconcileStreamedTextAsync();
                var closeText = string.IsNullOrEmpty(_lastStreamedText)
                    ? App.AppState.LiveTranscription ?? ""
                    : _lastStreamedText;
                closeText = closeText.Trim();

                if (!string.IsNullOrEmpty(closeText))
                {
                    Console.WriteLine($"[App] Streaming fast stop, on-screen text ({closeText.Length} chars)");
                    Dispatcher.UIThread.Post(() => App.AppState.StopRecordingCommand.Execute(null));
                    await _transcriptionService.DisconnectAsync();
                    await _pasteService.CopyToClipboardAsync(closeText);

                    // One utterance finished. A pending limit card carries the reasons;
                    // otherwise the quick close is kept.
                    if (!ShowPendingLimitCard())
                    {
                        FinishWithSuggestions(closeText, false, wasDemoMode, "Inserted");
                    }
                    return;
                }

                // Nothing streamed back in time. Fall through to the single-utterance close,
                // which waits for the final transcript.
                closeText = null;
            }

            // Wait for final transcript with timeout (5s max)
            var finalReceived = await _transcriptionService.WaitForFinalAsync(timeoutMs: 5000);
            if (!finalReceived)
            {
                Console.WriteLine("[App] WARNING: Did not receive final transcript within 5s");
            }

            // The final transcript is posted to the UI thread; read it after that post has run.
            var rawTrimmed = (await Dispatcher.UIThread.InvokeAsync(() => App.AppState.LiveTranscription))?.Trim();
            string? textToInsert;
            bool templateSucceeded;
            string templateContent;

            if (templateActive && !string.IsNullOrEmpty(rawTrimmed))
            {
                // Shows processing UI while we wait for structured output
                Dispatcher.UIThread.Post(() =>
                {
                    App.AppState.IsProcessingTemplate = true;
                    App.AppState.StopRecordingCommand.Execute(null);
                });

                Console.WriteLine("[App] Waiting for structured output from template...");
                var waitTime = 0;
                while (string.IsNullOrEmpty(_lastStructuredOutput) && waitTime < 15000 && !_transcriptionService.EndedForLimit)
                {
                    await Task.Delay(200);
                    waitTime += 200;
                }

                Dispatcher.UIThread.Post(() => App.AppState.IsProcessingTemplate = false);

                if (!string.IsNullOrEmpty(_lastStructuredOutput))
                {
                    Console.WriteLine($"[App] Received structured output ({_lastStructuredOutput.Length} chars) after {waitTime}ms");
                }
                else
                {
                    Console.WriteLine("[App] Structured output timeout - using raw text");
                }
            }
            else
            {
                // Not a template session - hide immediately
                Dispatcher.UIThread.Post(() => App.AppState.StopRecordingCommand.Execute(null));
            }

            await _transcriptionService.DisconnectAsync();

            Console.WriteLine($"[App] Final text ({rawTrimmed?.Length ?? 0} chars): {rawTrimmed}");

            // Use structured output if available, otherwise raw text.
            templateSucceeded = templateActive && !string.IsNullOrEmpty(_lastStructuredOutput);
            templateContent = templateSucceeded ? Dashes.ReplacingDashes(_lastStructuredOutput) : "";
            textToInsert = templateSucceeded ? templateContent : rawTrimmed;

            // Paste-only mode + text should be pasted
            if (inputMode == InputMode.Paste && !string.IsNullOrEmpty(textToInsert))
            {
                Console.WriteLine($"[App] Pasting text...");
                await _pasteService.PasteTextAsync(textToInsert);
            }
            // Streaming mode + text should be pasted
            else if (inputMode == InputMode.Streaming && !string.IsNullOrEmpty(rawTrimmed))
            {
                if (templateSucceeded && _userActedAfterDictation)
                {
                    // The user went on typing and clicking while the template worked.
                    // Pasting now would land in the middle of their new sentence.
                    await _pasteService.CopyToClipboardAsync(templateContent);
                    Console.WriteLine("[App] The user went on before the template came back; it is on the clipboard instead");
                }
                // If template succeeded, paste structured output
                else if (templateSucceeded)
                {
                    Console.WriteLine("[App] Streaming mode with template - pasting structured output");
                    _pasteService.RestoreFocusToPreviousWindow();
                    await Task.Delay(100);

                    // Go to end of textbox
                    _pasteService.SendCtrlEnd();
                    await Task.Delay(50);

                    // Paste structured output after two newlines
                    _pasteService.PasteViaClipboard("\n\n" + templateContent);
                }
                else
                {
                    // Template failed, just put raw text in clipboard
                    await _pasteService.CopyToClipboardAsync(rawTrimmed);
                    Console.WriteLine("[App] Streaming mode - copied to clipboard");
                }
            }
            else
            {
                Console.WriteLine($"[App] No paste: mode={inputMode}, text length={rawTrimmed?.Length ?? 0}");
            }

            // A pending limit card carries any suggestions together with the reasons
            // behind blocked sessions.
            if (ShowPendingLimitCard()) return;

            // When speech was clearly detected but no text came back, say so instead of
            // closing without a word, since the server keeps the audio
            var heardSpeech = false;
            await Dispatcher.UIThread
                .InvokeAsync<bool>(() => heardSpeech = _stallWatch.HeardSpeech);
            if (string.IsNullOrEmpty(textToInsert) && !finalReceived && heardSpeech && !wasDemoMode && App.AppState.IsAuthenticated)
            {
                Console.WriteLine("[App] No text came back for speech; the server keeps the audio");
                ShowDictationNotice("No text came back. Your audio is saved.");
                return;
            }
            FinishWithSuggestions(textToInsert, templateSucceeded, wasDemoMode, "Inserted");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[App] Stop recording error: {ex.Message}");
            Dispatcher.UIThread.Post(() =>
            {
                App.AppState.IsProcessingTemplate = false;
                App.AppState.StopRecordingCommand.Execute(null);
            });
            // A limit is about to be reported by the pending session state. Closing here
            // would race ShowCard and hide the card that carries the reason.
            if (!ShowPendingLimitCard()) HideFloater();
        }
        finally
        {
            _cloudStopRunning = false;
        }
    }
}
