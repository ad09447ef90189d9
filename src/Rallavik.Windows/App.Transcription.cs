using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.Timers;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;

namespace Rallavik.Windows
{
    public partial class App : Application
    {
        private void EndMeeting()
        {
            if (AppState.MeetingPhase != MeetingPhase.Recording || _meetingRecorder == null)
                return;

            var recorder = _meetingRecorder;
            _meetingRecorder = null;
            ClearMeetingFreeLimit();
            ClearMeetingMute();
            MeetingRecordingOver();
            AppState.MeetingPhase = MeetingPhase.Uploading;
            AppState.MeetingAudioHint = null;
            AppState.MeetingLevel = 0f;
            var startedAt = AppState.MeetingStartTime ?? DateTime.UtcNow;
            var room = _bridgeRoom;
            var escalatedAt = _bridgeEscalatedAtSeconds;
            CloseBridge();

            _ = Task.Run(async () =>
            {
                // Stopped first: the stop writes the microphone chunks still held back, which the length includes.
                var path = recorder.Stop();
                var duration = recorder.DurationSeconds;
                var heardSystemAudio = recorder.HeardSystemAudio;
                recorder.Dispose();

                string? error = null;
                string? recordingId = null;
                if (path == null || duration < 3)
                {
                    error = path == null ? "The meeting could not be encoded on this PC." : "That was too short to keep.";
                    if (path != null) { try { System.IO.File.Delete(path); } catch { } }
                }
                else
                {
                    // The call itself no longer needs anything: the microphone went in as its
                    // own track.
                    if (!heardSystemAudio)
                        Console.WriteLine("[App] Meeting had no system audio; uploading the microphone track alone");
                    try
                    {
                        var ticket = await _apiService!.StartMeetingUploadAsync();
                        await _apiService.UploadMeetingAudioAsync(path, ticket.UploadUrl);
                        var title = $"Meeting on the PC, {startedAt.ToLocalTime():d MMM yyyy HH:mm}";
                        recordingId = await _apiService.FinalizeMeetingAsync(
                            ticket.AudioKey, duration, title, room, room != null ? escalatedAt : null,
                            recorder.TrackLayout);
                        try { System.IO.File.Delete(path); } catch { }
                        Console.WriteLine($"[App] Meeting saved as {recordingId} ({(int)duration} s)");
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Finalising refused it. The file is kept.
                        error = ex.Message;
                        Console.WriteLine("[App] Meeting refused: " + ex.Message + "; file kept at " + path);
                    }
                    catch (Exception ex)
                    {
                        error = "Could not upload the meeting. The file is kept at " +
                                System.IO.Path.GetFileName(path) + " in the temporary folder.";
                        Console.WriteLine("[App] Meeting upload failed: " + ex.Message);
                    }
                }

                Dispatcher.UIThread.Post(() =>
                {
                    AppState.MeetingRecordingId = recordingId;
                    AppState.MeetingMessage = error;
                    AppState.MeetingPhase = recordingId != null ? MeetingPhase.Saved : MeetingPhase.Failed;
                });
            });
        }

        // Everything that belongs to one meeting is closed exactly once: the room of the phone
        // bridge, and what it had stored of the audio so far.
        private void DismissMeeting()
        {
            CloseBridge();
            if (_meetingRecorder != null)
            {
                var recorder = _meetingRecorder;
                _meetingRecorder = null;
                _ = Task.Run(() =>
                {
                    var path = recorder.Stop();
                    recorder.Dispose();
                    if (path != null) { try { System.IO.File.Delete(path); } catch { } }
                });
            }
            MeetingRecordingOver();
            ClearMeetingFreeLimit();
            ClearMeetingMute();
            AppState.MeetingStoppedAtFreeLimit = false;
            AppState.MeetingPhase = MeetingPhase.Idle;
            AppState.MeetingStartTime = null;
            AppState.MeetingLevel = 0f;
            HideFloater();
        }

        private void SetMeetingMuted(bool muted)
        {
            var recorder = _meetingRecorder;
            if (muted && (AppState.MeetingPhase != MeetingPhase.Recording || recorder == null))
                return;
            if (AppState.MeetingMuted == muted) return;
            AppState.MeetingMuted = muted;
            if (recorder != null)
            {
                recorder.Muted = muted;
                Console.WriteLine($"[Meeting] Microphone {(muted ? "muted" : "unmuted")} " +
                                  $"at {recorder.DurationSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} s");
            }
            ApplyLineMute();
        }

        private void ClearMeetingMute()
        {
            if (!AppState.MeetingMuted) return;
            AppState.MeetingMuted = false;
            Console.WriteLine("[Meeting] Mute cleared with the meeting");
        }
        private void SyncLocalDictation(string? rawTranscript, string? processedText)
        {
            byte[] audio;
            lock (_localSyncLock)
            {
                audio = _localSyncAudio.ToArray();
                _localSyncAudio.SetLength(0);
            }

            _localSyncCollecting = false;
            if (!AppState.SyncsLocalDictations || string.IsNullOrWhiteSpace(rawTranscript) || _apiService == null)
                return;

            var duration = audio.Length / 4.0 / 16000.0; // float32, 16 kHz
            var wav = audio.Length > 0 ? WavFile.Wav16FromFloat32(audio, 16000) : null;
            var language = AppState.PreferredLanguageCode;
            _ = Task.Run(async () =>
            {
                try
                {
                    await _apiService.UploadLocalRecordingAsync(
                        rawTranscript, processedText, duration, language, wav);
                    Console.WriteLine($"[App] On-device dictation synced to the account ({(int)duration} s)");
                }
                catch (Exception ex)
                {
                    // Not signed in, demo expired or offline: the local text is already
                    // pasted, so there is nothing for the user to do about it.
                    Console.WriteLine("[App] Cloud sync of the on-device dictation failed: " + ex.Message);
                }
            });
        }

        // Lets everything already queued reach the screen. Bounded: at most about a second,
        // cut short as soon as the queue is empty and no consumer is running.
        private async Task WaitForStreamQueueAsync()
        {
            for (int i = 0; i < 25; i++)
            {
                if (_streamQueue.IsEmpty && Volatile.Read(ref _streamConsumerActive) == 0)
                    return;
                await Task.Delay(40);
            }
        }

        public static bool DryRun => Environment.GetCommandLineArgs().Contains("--dry-run");


        private void OnAudioDataAvailable(object? sender, byte[] audioData)
        {
            // Copied only while a local dictation is collecting, so memory does not grow
            // the rest of the time.
            if (_localSyncCollecting && ReferenceEquals(_recordingEngine, _localEngine))
            {
                lock (_localSyncLock) { _localSyncAudio.Write(audioData, 0, audioData.Length); }
            }
            (_recordingEngine ?? _transcriptionService)!.SendAudioAsync(audioData);
        }

        private void OnAudioLevelChanged(object? sender, float level)
        {
            Dispatcher.UIThread.Post(() =>
            {
                AppState.AddAudioLevel(level);

                var now = DateTime.UtcNow;
                _stallWatch.Level(level, now);
                var stalled = AppState.IsRecording
                    && _recordingEngine != null && ReferenceEquals(_recordingEngine, _transcriptionService)
                    && _stallWatch.IsStalled(now);
                if (stalled != AppState.CloudStalled)
                {
                    AppState.CloudStalled = stalled;
                    Console.WriteLine(stalled
                        ? "[App] Cloud has left speech unanswered for 4 s"
                        : "[App] Cloud is answering again");
                }
            });
        }

        private void OnPartialTranscription(object? sender, DictationPartial partial)
        {
            var text = Dashes.ReplacingDashes(WithOwnWords(sender, partial.Text));
            Console.WriteLine($"[App] Partial transcription received: {text}");
            _latestEngineText = text; // the full running text: committed + pending, always newest

            if (partial.IsCommitted) _committedEngineText = text;

            bool streaming = AppState.InputMode == InputMode.Streaming && AppState.IsRecording && !_streamSettled;
            // Right-to-left text can flip direction when more of it arrives. With no language
            // forced, the cloud engine's pending text is held back until the script is known.
            bool waitForDirection = streaming && !partial.IsCommitted
                && ReferenceEquals(sender, _transcriptionService)
                && string.IsNullOrEmpty(AppState.PreferredLanguageCode)
                && RightToLeft.Waits(text, _committedEngineText);
            // The screen is only ever written from this queue, so what is on screen and
            // what the stabilizer compares against are always the same text.
            var shown = streaming && !waitForDirection
                ? _streamStabilizer.Display(text, partial.IsCommitted)
                : text;

            Dispatcher.UIThread.Post(() =>
            {
                _stallWatch.ServerMessage();
                if (AppState.CloudStalled)
                    AppState.CloudStalled = false;
                AppState.LiveTranscription = shown;
            });

            if (streaming && !waitForDirection)
                EnqueueStreamText(shown);
        }

        // Words from the user's own dictionary replace what the recogniser writes, before
        // the screen and the paste get it. Only on-device dictation.
        private string WithOwnWords(object? sender, string text)
        {
            if (sender == null || !ReferenceEquals(sender, _localEngine)) return text;
            return CustomWordReplacer.Apply(text, CustomWordsStore.Shared.Words);
        }

        private async Task ReconcileStreamedTextAsync()
        {
            _streamSettled = true;
            if (_userActedAfterDictation)
                return;

            var final = _latestEngineText.Trim();
            if (string.IsNullOrEmpty(final) || final == _lastStreamedText)
                return;

            Console.WriteLine($"[App] Reconciling the screen with the engine's latest text: {_lastStreamedText.Length} -> {final.Length} chars");
            EnqueueStreamText(final);
            // Give the typewriter up to three seconds to catch up.
            var deadline = DateTime.UtcNow.AddSeconds(3);
            while ((!_streamQueue.IsEmpty || Volatile.Read(ref _streamConsumerActive) == 1) && DateTime.UtcNow < deadline)
                await Task.Delay(20);
        }

        // ------------------------------------------------------------------
        // Streaming typewriter
        // ------------------------------------------------------------------

        // Text to be typed into the target field. Control characters are stripped; text
        // holding a character outside the accepted classes is rejected and logged.
        private void EnqueueStreamText(string newText)
        {
            var clean = new string(newText.Where(c => !char.IsControl(c) || c == ' ').ToArray());
            foreach (var c in clean)
            {
                if (c == ' ' || char.IsAscii(c) || char.IsLetter(c) || char.IsDigit(c) || char.IsPunctuation(c) || char.IsSymbol(c) || char.IsWhiteSpace(c)
                    || char.IsSurrogate(c) || char.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)
                    continue;
                Console.WriteLine($"[App] Skipping text with invalid character U+{(int)c:X4}: {newText[..Math.Min(40, newText.Length)]}");
                System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rallavik", "stream.log"), $"{DateTime.Now:HH:mm:ss.fff} REJECTED: U+{(int)c:X4} in '{newText[..Math.Min(40, newText.Length)]}'\n");
                return;
            }
            if (string.IsNullOrWhiteSpace(clean))
                return;

            // Only the newest text matters: the consumer takes the last queued entry.
            _streamQueue.Enqueue(clean);
            if (Interlocked.CompareExchange(ref _streamConsumerActive, 1, 0) == 0)
                Task.Run(ProcessStreamQueue);
            else
                _streamWake.Set();
        }

        // Switches letter-by-letter typing off: the running pass writes its whole target at
        // once and stops.
        private void FlushTypewriter()
        {
            _typeOut = false;
            _streamWake.Set();
        }

        private void ProcessStreamQueue()
        {
            try
            {
            while (true)
            {
                string? target = null;
                while (_streamQueue.TryDequeue(out var t)) target = t;

                if (!AppState.IsRecording || _userActedAfterDictation)
                {
                    _typewriter = new Typewriter();
                    if (target != null) continue;
                    return;
                }

                if (target != null && target != _typewriter.Target && target != _lastStreamedText)
                {
                    Console.WriteLine($"[App] Stream: '{target[..Math.Min(60, target.Length)]}' ({target.Length} chars)");
                    var tail = target.Length > 50 ? target[^50..] : target;
                    System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rallavik", "stream.log"), $"{DateTime.Now:HH:mm:ss.fff} TEXT: [{tail}]\n");
                }

                if (target != null) _typewriter.Aim(target);

                string? toWrite;
                if (_typeOut)
                {
                    toWrite = _typewriter.Step(_lastStreamedText);
                }
                else
                {
                    // Typing out is off: the whole target goes in at once.
                    toWrite = _typewriter.Target;
                    _typewriter = new Typewriter();
                }
                if (toWrite == null) return; // nothing to type

                if (toWrite != _lastStreamedText)
                {
                    var tickAt = DateTime.UtcNow;
                    if (!WriteStreamText(toWrite))
                    {
                        var abandoned = _typewriter.Target;
                        if (abandoned != null)
                        {
                            _lastStreamedText = abandoned;
                            _typewriter = new Typewriter();
                        }
                    }

                    if (_typewriter.Target != null)
                    {
                        var wait = Typewriter.Tick - (DateTime.UtcNow - tickAt);
                        if (wait > TimeSpan.Zero) _streamWake.WaitOne(wait);
                    }
                }
            }
            }
            finally
            {
                // A new text may have been enqueued between the empty check and releasing the
                // consumer slot, so the queue is checked once more until it is really empty.
                Interlocked.Exchange(ref _streamConsumerActive, 0);
                if (!_streamQueue.IsEmpty && Interlocked.CompareExchange(ref _streamConsumerActive, 1, 0) == 0)
                    Task.Run(ProcessStreamQueue);
            }
        }

        private bool WriteStreamText(string text)
        {
            // The first write in this dictation: put the focus back on the field and
            // read what is around the caret so the insertion goes in at the real position.
            if (!_focusRestoredForStreaming)
            {
                _pasteService!.RestoreFocusToPreviousWindow();
                System.Threading.Thread.Sleep(100);
                _focusRestoredForStreaming = true;

                var around = _uiAutomation?.GetTextAroundCursor();
                if (around.HasValue)
                {
                    _streamingPrefixText = around.Value.Before;
                    _streamingSuffixText = around.Value.After;
                }
                else
                {
                    // Could not find the caret: insert at the end of the field.
                    _streamingPrefixText = _uiAutomation?.GetCurrentText() ?? "";
                    _streamingSuffixText = "";
                }
                Console.WriteLine($"[App] Captured text around cursor: prefix={_streamingPrefixText.Length}, suffix={_streamingSuffixText.Length}");
            }
            else if (!_pasteService!.IsTargetFocused())
            {
                // Something else stole the focus mid-dictation: give it back before writing,
                // otherwise the text goes into the wrong window.
                Console.WriteLine("[App] Target window lost focus during streaming, restoring...");
                _pasteService.RestoreFocusToPreviousWindow();
                System.Threading.Thread.Sleep(50);
            }

            // Build the FULL field value: existing text + current streaming text + existing suffix.
            var fullText = _streamingPrefixText + text + _streamingSuffixText;

            // Write via UIA with the caret placed right after the streamed text; a plain
            // full-text set is the fallback.
            var previousHwnd = _pasteService!.PreviousWindowHandle;
            var cursor = _streamingPrefixText.Length + text.Length;
            var ok = _uiAutomation!.SetFullTextSmooth(fullText, previousHwnd, cursor);
            if (!ok)
            {
                ok = _uiAutomation.SetFullText(fullText);
                Console.WriteLine($"[App] SetFullTextSmooth failed, fallback={ok}");
            }

            _lastStreamedText = text;
            FollowCaret();
            return ok;
        }

        // The caret's screen position is queried a few times per second: it is a cross-process
        // call and the window only ever needs to arrive at roughly the right place.
        private void FollowCaret()
        {
            var now = DateTime.UtcNow;
            if ((now - _lastFollow).TotalMilliseconds < 250)
                return;
            _lastFollow = now;

            var caret = _uiAutomation?.GetCaretScreenRect();
            if (!caret.HasValue)
                return;

            Dispatcher.UIThread.Post(() =>
            {
                if (AppState.IsRecording)
                    _floatingWindow?.Follow(caret.Value);
            });
        }

        private static int GetCommonPrefixLength(string a, string b)
        {
            var max = Math.Min(a.Length, b.Length);
            var i = 0;
            while (i < max && a[i] == b[i])
                i++;
            return i;
        }

        private void OnFinalTranscription(object? sender, string text)
        {
            text = Dashes.ReplacingDashes(WithOwnWords(sender, text));
            Console.WriteLine($"[App] Final transcription received: {text}");
            Dispatcher.UIThread.Post(() =>
            {
                _stallWatch.ServerMessage();
                AppState.LiveTranscription = text;
            });
            // Only before the stop settles the screen; the stop then waits for this text to be written.
            if (AppState.InputMode == InputMode.Streaming && AppState.IsRecording && !_streamSettled && !_userActedAfterDictation)
            {
                _latestEngineText = text;
                EnqueueStreamText(text);
            }
        }

        private void OnDemoStatus(object? sender, DemoStatusEventArgs e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                AppState.DemoSecondsRemaining = e.RemainingSeconds;
                InstallIdService.Shared.UpdateLocalUsage(e.TotalUsed);
                Console.WriteLine($"[App] Demo status: remaining={e.RemainingSeconds}s, used={e.TotalUsed}s");
            });
        }

        private void OnDemoUsage(object? sender, DemoUsageEventArgs e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                AppState.DemoSecondsRemaining = e.RemainingSeconds;
                InstallIdService.Shared.UpdateLocalUsage(e.TotalUsed);
                Console.WriteLine($"[App] Demo usage: session={e.SessionSeconds}s, remaining={e.RemainingSeconds}s");
            });
        }

        private void OnDemoExpired(object? sender, EventArgs e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                Console.WriteLine("[App] Demo expired!");
                _audioRecorder!.StopRecording();
                StopDemoTimer();
                AppState.StopRecordingCommand.Execute(null);
                AppState.HandleDemoExpired();
                ShowFloater(true);
            });
        }

        private void OnInvalidInstallId(object? sender, EventArgs e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                Console.WriteLine("[App] Invalid install ID");
                _audioRecorder!.StopRecording();
                StopDemoTimer();
                AppState.StopRecordingCommand.Execute(null);
                AppState.IsDemoMode = false;
                AppState.ShowLoginPrompt = true;
                ShowFloater(true);
            });
        }

        private void OnLimitReached(object? sender, string message)
        {
            // A limit signal means the account has nothing left.
            Dispatcher.UIThread.Post(() =>
            {
                Console.WriteLine("[App] Dictation limit reached: " + message);
                AppState.NoteDictationLimitReached(DateTime.UtcNow);

                if (_cloudStopRunning)
                {
                    Interlocked.Exchange(ref _limitCardPending, 1);
                    return;
                }
                if (AppState.IsRecording && ReferenceEquals(sender, _recordingEngine))
                {
                    // The engine taking the current audio hit the limit: stop, and leave the
                    // card pending for when the stop is through.
                    Interlocked.Exchange(ref _limitCardPending, 1);
                    StopRecording();
                }
            });
        }

        // Shows the limit card if one is waiting; true if it did.
        private bool ShowPendingLimitCard()
        {
            if (Interlocked.Exchange(ref _limitCardPending, 0) == 0) return false;
            Dispatcher.UIThread.Post(ShowLimitCard);
            return true;
        }

        private void ShowLimitCard()
        {
            StopWatchingUserActions();
            AppState.ShowLimitReached = true;
            ShowFloater(false);
        }

        // Asks whether the account has dictation minutes again and lifts the limit if so.
        private async Task RecheckDictationLimitAsync()
        {
            if (_apiService == null) return;
            var has = await _apiService.FetchHasDictationMinutesAsync(TimeSpan.FromSeconds(4));
            if (has != true) return;

            Console.WriteLine("[App] The account can dictate again; the next start asks the server");
            Dispatcher.UIThread.Post(() => AppState.ClearDictationLimit());
        }


        private void OnStructuredOutput(object? sender, string text)
        {
            _lastStructuredOutput = text;
        }

        private void OnAuthError(object? sender, EventArgs e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                AppState.IsAuthenticated = false;
                AppState.AuthToken = null;
                AppState.ShowLoginPrompt = true;
                TokenStorage.ClearToken();
            });
        }

        // ------------------------------------------------------------------
        // Suggestion bar lifecycle
        // ------------------------------------------------------------------

        private int WatchUserActions()
        {
            _userActedAfterDictation = false;
            _watchingUserActions = true;
            return ++_userActionWatchId;
        }

        // Ends the watch only if it is still the watch that started it: a suggestion may
        // be applied while the dictation itself is still on screen, and the finish that
        // follows it must not stop the watch the apply has running.
        private void StopWatchingUserActions(int? id = null)
        {
            if (id == null || id.Value == _userActionWatchId)
                _watchingUserActions = false;
        }

        private void UserActed(string action)
        {
            if (!_watchingUserActions) return;
            if (!_userActedAfterDictation)
            {
                _userActedAfterDictation = true;
                Console.WriteLine($"[App] {action} after the dictation: nothing more goes into it unless the dictated text is found first");
            }

            // While a suggestion is being applied, check shortly whether the dictated text
            // is still in the field; if it is gone, the suggestions are dismissed.
            if (!AppState.IsApplyingSuggestion || _dictatedTextCheckPending) return;
            _dictatedTextCheckPending = true;
            var generation = _suggestionGeneration;
            var text = _suggestionText;
            _ = Task.Run(async () =>
            {
                bool there = true;
                try
                {
                    await Task.Delay(250);
                    there = DictatedTextStillThere(text);
                }
                finally
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        _dictatedTextCheckPending = false;
                        if (there || generation != _suggestionGeneration || !AppState.IsApplyingSuggestion) return;
                        Console.WriteLine("[App] The dictated text is no longer there; the correction will not go in");
                        DismissSuggestions();
                    });
                }
            });
        }

        // Whether the text is currently in the focused field.
        private bool DictatedTextStillThere(string text)
        {
            if (string.IsNullOrEmpty(text) || _uiAutomation == null || _pasteService?.IsTargetFocused() != true)
                return false;
            // Streaming keeps exactly what was written: if that text no longer sits between
            // the remembered prefix and suffix, the user has typed or deleted around it.
            if (text == _lastStreamedText
                && CorrectionGuard.StreamRangeIntact(
                    _uiAutomation.GetCurrentText(), _streamingPrefixText, text, _streamingSuffixText))
                return true;
            var around = _uiAutomation.GetTextAroundCursor();
            return around.HasValue && around.Value.Before.EndsWith(text);
        }

        private void FinishWithSuggestions(
            string insertedText, bool usedTemplate, bool wasDemoMode, string title = "Inserted",
            bool cleanupAttempted = false)
        {
            StartWordFixWatch(insertedText);

            var route = AppState.GetCleanupRoute(AppState.LastDictationWasLocal, false);
            var usesCloud = route == CleanupRoute.Rallavik;
            Dispatcher.UIThread.Post(() => AppState.SuggestionUsesCloud = usesCloud);

            var cloudAvailable = route != CleanupRoute.Disabled;
            // The user acted and the dictated text is gone from the field: there is
            // nothing left to suggest for.
            var dictatedTextGone = _userActedAfterDictation && !DictatedTextStillThere(insertedText ?? "");
            if (!usedTemplate && !wasDemoMode && cloudAvailable && !dictatedTextGone && !string.IsNullOrEmpty(insertedText))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    ResetSuggestionState();
                    _suggestionText = insertedText;
                    AppState.ResultPreview = insertedText;
                    AppState.SuggestionDismissRemainingSeconds = 8;
                    AppState.ResultTitle = title;
                    AppState.ShowSuggestions = true;
                    if (AppState.IsSuggestionCardVisible)
                    {
                        if (AppState.ResultAnchorEnabled)
                            StartResultAnchorTracking();
                        _floatingWindow?.ShowWithAnimation(false);
                        RestartSuggestionDismissTimer();
                        // Automatic cleanup runs once, unless it was already tried.
                        if (!cleanupAttempted && AppState.AutomaticCleanupRoute != CleanupRoute.Disabled)
                            ApplySuggestion("cleanup");
                    }
                    if (!AppState.IsApplyingSuggestion)
                        StopWatchingUserActions();
                });

                // Modes only matter with cloud cleanup; load them if none are known yet.
                if (usesCloud && !AppState.AvailableModes.Any(m => !string.IsNullOrEmpty(m.Id)))
                    ReloadModesAsync();
            }
            else
            {
                // The card never appears: the window hide lives on it, so whatever was
                // raised on the way here has to come off on its own.
                if (dictatedTextGone)
                    Console.WriteLine("[App] The dictated text went on without the app (sent or edited); no result card");
                if (!FloaterHasOtherWork) HideFloater();
                Dispatcher.UIThread.Post(() => StopWatchingUserActions());
            }
        }

        private void RestartSuggestionDismissTimer()
        {
            StopSuggestionDismissTimer();
            if (!AppState.CanAutoDismissSuggestions || _isSuggestionBarHovered || _isSuggestionMenuOpen)
                return;

            var seconds = AppState.SuggestionDismissRemainingSeconds;
            if (seconds <= 0)
            {
                DismissSuggestions();
                return;
            }

            var timer = new System.Timers.Timer(1000) { AutoReset = true };
            var generation = _suggestionGeneration;
            timer.Elapsed += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (generation != _suggestionGeneration ||
                    _suggestionDismissTimer != timer ||
                    !AppState.CanAutoDismissSuggestions ||
                    _isSuggestionBarHovered ||
                    _isSuggestionMenuOpen)
                {
                    return;
                }

                if (AppState.SuggestionDismissRemainingSeconds <= 1)
                    DismissSuggestions();
                else
                    AppState.SuggestionDismissRemainingSeconds -= 1;
            });

            _suggestionDismissTimer = timer;
            timer.Start();
        }

        private void StopSuggestionDismissTimer()
        {
            _suggestionDismissTimer?.Stop();
            _suggestionDismissTimer?.Dispose();
            _suggestionDismissTimer = null;
        }

        private void OnSuggestionBarHover(bool hovering)
        {
            _isSuggestionBarHovered = hovering;
            if (!AppState.ShowSuggestions)
                return;
            if (hovering)
                StopSuggestionDismissTimer();
            else
                RestartSuggestionDismissTimer();
        }

        private void OnSuggestionMenuOpen(bool open)
        {
            _isSuggestionMenuOpen = open;
            if (!AppState.ShowSuggestions)
                return;
            if (open)
                StopSuggestionDismissTimer();
            else
                RestartSuggestionDismissTimer();
        }

        // One-way public dismiss path (manual × click, timer expiry). Distinct
        // from ResetSuggestionState so internal recording-start cleanup doesn't
        // also hide the floating window a second time.
        private void DismissSuggestions()
        {
            var wasShowing = AppState.ShowSuggestions;
            ResetSuggestionState();
            if (wasShowing)
                HideFloater();
        }

        private void ResetSuggestionState()
        {
            Dispatcher.UIThread.VerifyAccess();
            AppState.ClearSuggestions();
            StopResultAnchorTracking();
            StopSuggestionDismissTimer();
            _suggestionGeneration++;
            _suggestionText = "";
            AppState.ResultPreview = "";
            _isSuggestionBarHovered = false;
            _isSuggestionMenuOpen = false;
        }
    }
}
