/*
 * Starts, stops and cancels dictation on the on-device engine or the cloud demo connection, runs
 * the demo countdown, handles spoken-language changes that may need a model download, and starts
 * meetings with an optional free-time limit. Each start clears per-dictation state on the UI
 * thread, then connects off the UI thread and posts back to begin capture. StopRecording routes to
 * the local or cloud stop path by checking which engine was stored in _recordingEngine at start.
 * Command-line switches drive meeting tests and a WAV-fed local dictation in place of the
 * microphone.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Rallavik.Windows;

public partial class App : Application
{
	/// <summary>
	/// Needs an installed model for the preferred language; without one it shows the download
	/// prompt and records nothing.
	/// </summary>
	private void StartLocalRecording(InputMode mode, string? feedWav = null)
	{
		var model = ModelManager.Shared.InstalledModelForLanguage(AppState.PreferredLanguageCode);
		
		if (model == null)
		{
			ShowModelMissingPrompt();
			return;
		}
		Console.WriteLine($"[App] Starting LOCAL recording in {mode} mode with {model.Id}");
		ResetSuggestionState();
		AppState.ShowLimitReached = false;


		// The previous window is captured before the floater is shown at the caret further down.
		_pasteService!.CapturePreviousWindow();

		AppState.InputMode = mode;
		AppState.IsDemoMode = false;
		_lastStreamedText = "";
		_latestEngineText = "";
		_committedEngineText = "";
		_streamStabilizer.Reset();
		_streamSettled = false;
		_typeOut = true;
		StopWatchingUserActions();
		_userActedAfterDictation = false;
		_streamingPrefixText = "";
		_streamingSuffixText = "";
		_lastStructuredOutput = "";
		_focusRestoredForStreaming = false;
		
		AppState.LiveTranscription = "";

		
		// Drains text queued by an earlier dictation so none of it is emitted into this one.
		while (_streamQueue.TryDequeue(out _)) { }

		_recordingEngine = _localEngine;
		// Sync audio is shared with other threads, so it is cleared under the same lock; it is
		// collected only when local dictations are set to sync.
		lock (_localSyncLock) _localSyncAudio.SetLength(0);
		_localSyncCollecting = AppState.SyncsLocalDictations;
		// IsConnecting stays true while the engine loads the model, and is cleared on both the
		// success and failure paths.
		AppState.IsConnecting = true;
		ShowFloaterAtCaret();

		// Loading runs off the UI thread, and every AppState change after it is posted back to the
		// UI thread.
		Task.Run(async () =>
		{
			try
			{
				await _localEngine!.StartAsync(model);
				Dispatcher.UIThread.Post(() =>
				{
					AppState.IsConnecting = false;
					AppState.StartRecordingCommand.Execute(null);
					AppState.RecordingStartTime = DateTime.UtcNow;
					ArmHandsFreeStopUnlessHeld();

					// A WAV path, when given, stands in for the microphone.
					// The default launch never passes one.
					if (feedWav != null) FeedWavAsync(feedWav);
					else _audioRecorder!.StartRecording();
					Console.WriteLine("[App] Local audio recording started");
				});
			}
			catch (Exception ex)
			{
				// Clearing _recordingEngine on failure stops StopRecording from treating a later
				// stop as a local one.
				Console.WriteLine($"[App] Local engine failed to start: {ex.Message}");
				_recordingEngine = null;
				Dispatcher.UIThread.Post(() =>
				{
					AppState.IsConnecting = false;
					AppState.StopRecordingCommand.Execute(null);
					HideFloater();
				});
			}
		});
	}

	private void StartDemoRecording(InputMode mode)
	{
		// Refuses a second start while a dictation is running or the cloud service is still
		// connected or connecting.
		if (AppState.IsRecording || AppState.IsConnecting || (_transcriptionService?.IsConnected ?? false) || (_transcriptionService?.IsConnecting ?? false))
		{
			Console.WriteLine("[App] Already recording or connecting, ignoring demo start");
			return;
		}

		var installId = InstallIdService.Shared.InstallId;
		if (string.IsNullOrEmpty(installId))
		{
			// Demo access is keyed to the install ID, so without one the login prompt is shown
			// instead.
			Console.WriteLine("[App] No install ID available for demo");
			AppState.ShowLoginPrompt = true;
			ShowFloater(forceShow: true);
			return;
		}

		Console.WriteLine($"[App] Starting DEMO recording in {mode} mode ({AppState.DemoSecondsRemaining}s remaining)");
		ResetSuggestionState();
		AppState.ShowLimitReached = false;
		// Interlocked keeps this reset atomic with respect to other threads touching the pending
		// limit card flag.
		Interlocked.Exchange(ref _limitCardPending, 0);

		_pasteService!.CapturePreviousWindow();
		AppState.InputMode = mode;
		AppState.IsDemoMode = true;
		AppState.IsConnecting = true;
		// Demo dictation uses the cloud transcription service as its engine, which sends
		// StopRecording down the cloud stop path.
		_recordingEngine = _transcriptionService;
		_stallWatch.Reset();
		AppState.CloudStalled = false;
		AppState.DictationNotice = null;
		_lastStreamedText = "";
		_latestEngineText = "";
		_committedEngineText = "";
		_streamStabilizer.Reset();
		_streamSettled = false;
		_typeOut = true;
		StopWatchingUserActions();
		_userActedAfterDictation = false;
		_lastStructuredOutput = "";
		_focusRestoredForStreaming = false;

		
		// Text accumulated by the service in an earlier session would otherwise be prepended to
		// this one.
		_transcriptionService!.ResetAccumulatedText();
		AppState.LiveTranscription = "";
		
		while (_streamQueue.TryDequeue(out _)) { }

		ShowFloaterAtCaret();

		Task.Run(async () =>
		{
			try
			{
				await _transcriptionService!.ConnectDemoAsync(installId, AppState.PreferredLanguageCode);
				Dispatcher.UIThread.Post(() =>
				{
					AppState.IsConnecting = false;
					AppState.StartRecordingCommand.Execute(null);
					AppState.RecordingStartTime = DateTime.UtcNow;
					ArmHandsFreeStopUnlessHeld();
					_audioRecorder!.StartRecording();
					// The countdown starts only once the connection is up and the microphone is
					// running, so connecting time is not charged.
					StartDemoTimer();
					Console.WriteLine("[App] Demo audio recording started");
				});
			}
			catch (Exception ex)
			{
				Console.WriteLine($"[App] Demo connection failed: {ex.Message}");
				Dispatcher.UIThread.Post(() =>
				{
					AppState.IsConnecting = false;
					// A failed connection also leaves demo mode, so the next start is not counted
					// as a demo.
					AppState.IsDemoMode = false;
					AppState.StopRecordingCommand.Execute(null);
					HideFloater();
				});
			}
		});
	}

	/// <summary>
	/// Stopping any running timer first keeps at most one countdown alive.
	/// </summary>
	private void StartDemoTimer()
	{
		StopDemoTimer();

		// System.Timers.Timer fires on a pool thread, so each tick posts its work to the UI
		// thread.
		_demoTimer = new System.Timers.Timer(1000);
		_demoTimer.Elapsed += (_, _) =>
		{
			Dispatcher.UIThread.Post(() =>
			{
				// Ticks arriving after the demo or the recording ended do nothing.
				if (!AppState.IsDemoMode || !AppState.IsRecording) return;

				// Clamped at zero; with 3 seconds left, ticks leave 2, 1, then 0, and the third
				// tick ends the dictation.
				AppState.DemoSecondsRemaining = Math.Max(0, AppState.DemoSecondsRemaining - 1);

				if (AppState.DemoSecondsRemaining <= 0)
				{
					StopDemoTimer();
					StopRecording();
					AppState.HandleDemoExpired();
					ShowFloater(forceShow: true);
				}
			});
		};
		_demoTimer.Start();
	}

	/// <summary>
	/// Safe to call repeatedly: a null timer is skipped and the field is nulled after disposal.
	/// </summary>
	private void StopDemoTimer()
	{
		_demoTimer?.Stop();
		_demoTimer?.Dispose();
		_demoTimer = null;
	}

	private void StopRecording()
	{
		// Ignored unless recording, so repeated stop requests run the stop path once.
		if (!AppState.IsRecording) { Console.WriteLine("[App] Not recording, ignoring stop"); return; }
		Console.WriteLine("[App] Stopping recording");
		StopDemoTimer();
		DisarmHandsFreeStop();
		_holdToTalk.Clear();
		// In streaming mode, pending typed-out text is flushed and watching for the user's own
		// actions starts.
		if (AppState.InputMode == InputMode.Streaming)
		{
			FlushTypewriter();
			if (!_watchingUserActions) WatchUserActions();
		}

		// Compares by reference against the engine chosen at start; local dictation has its own
		// stop path.
		if (ReferenceEquals(_recordingEngine, _localEngine) && _localEngine != null)
		{
			StopLocalRecording();
			return;
		}

		// Mode and demo state are read before IsDemoMode is cleared, because HandleStopCloudAsync
		// runs later on a pool thread.
		var wasDemoMode = AppState.IsDemoMode;
		var inputMode = AppState.InputMode;
		AppState.LastDictationWasLocal = false;
		AppState.IsDemoMode = false;
		_cloudStopRunning = true;
		Task.Run(() => HandleStopCloudAsync(inputMode, wasDemoMode));
	}

	/// <summary>
	/// Unlike StopRecording, this disconnects both engines whatever was in use and hides the
	/// floater at once.
	/// </summary>
	private void CancelRecording()
	{
		if (!AppState.IsRecording) return;
		
		Console.WriteLine("[App] Recording cancelled");
		StopDemoTimer();
		DisarmHandsFreeStop();
		StopWatchingUserActions();
		_holdToTalk.Clear();
		AppState.IsDemoMode = false;
		_audioRecorder?.StopRecording();
		AppState.IsConnecting = false;
		AppState.CancelRecordingCommand.Execute(null);
		_transcriptionService?.DisconnectAsync();
		_localEngine?.DisconnectAsync();
		_recordingEngine = null;
		HideFloater();
	}

	private void StopLocalRecording()
	{
		AppState.LastDictationWasLocal = true;
		// InputMode is read here, before the background stop handler runs, so a later change
		// cannot affect it.
		var inputMode = AppState.InputMode;

		Task.Run(() => HandleStopLocalAsync(inputMode));
	}

	/// <summary>
	/// The value after --meeting-test is the meeting length in seconds; a missing or non-numeric
	/// value leaves the test off.
	/// </summary>
	private void StartMeetingTestIfRequested()
	{
		var args = Program.Args;
		var index = Array.IndexOf(args, "--meeting-test");
		if (index < 0 || index + 1 >= args.Length || !double.TryParse(args[index + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) return;

		Console.WriteLine($"[MeetingTest] starting in 3 s, recording {seconds:0} s");
		Task.Run(async () =>
		{
			await Task.Delay(3000);
			Dispatcher.UIThread.Post(StartMeeting);
			await Task.Delay(TimeSpan.FromSeconds(seconds));
			Dispatcher.UIThread.Post(EndMeeting);
			// Polls up to 600 times at 500 ms, about 5 minutes, logging the bridge state every
			// fourth poll (every 2 s).
			for (var i = 0; i < 600; i++)
			{
				await Task.Delay(500);
				var phase = AppState.MeetingPhase;
				if (i % 4 == 0 && AppState.BridgePhase != BridgePhase.Off)
					Console.WriteLine($"[MeetingTest] line: {AppState.BridgePhase} {AppState.BridgeMessage}");
				if (phase == MeetingPhase.Saved)
				{
					Console.WriteLine("[MeetingTest] saved recording " + AppState.MeetingRecordingId);
					break;
				}
				if (phase == MeetingPhase.Failed)
				{
					Console.WriteLine("[MeetingTest] failed: " + AppState.MeetingMessage);
					break;
				}
				// Still Idle after more than 10 polls (about 5.5 s) means StartMeeting returned at
				// one of its guards.
				if (phase == MeetingPhase.Idle && i > 10)
				{
					Console.WriteLine("[MeetingTest] meeting never started (signed out, Lite, or a recording was running)");
					break;
				}
			}
			Console.Out.Flush();
			// Output is flushed before the app shuts down so the last test lines are not lost.
			Dispatcher.UIThread.Post(Shutdown);
		});
	}

	private void StartMeetingFileTestIfRequested()
	{
		var args = Program.Args;
		var index = Array.IndexOf(args, "--meeting-file-test");
		// The value after --meeting-file-test is the length; the optional mute and unmute times
		// are kept only when in range, and sorted by time.
		if (index < 0 || index + 1 >= args.Length || !TryParseSeconds(args[index + 1], out var seconds)) return;

		var steps = new List<(double At, bool Mute)>();
		if (MeetingFileTestSeconds(args, "--meeting-mute-at") is double muteAt) steps.Add((muteAt, true));
		if (MeetingFileTestSeconds(args, "--meeting-unmute-at") is double unmuteAt) steps.Add((unmuteAt, false));
		steps = steps
			.Where(step => IsMeetingFileTestStepInRange(step, seconds))
			.OrderBy(step => step.At)
			.ToList();

		// With both steps, the log reads for example "mute at 12 s, unmute at 20.5 s".
		Console.WriteLine($"[MeetingFileTest] starting in 3 s, recording {seconds:0.#} s, nothing uploaded; "
			+ (steps.Count == 0
				? "no mute"
				: string.Join(", ", steps.Select(step => $"{(step.Mute ? "mute" : "unmute")} at {step.At:0.#} s"))));
		Task.Run(() => RunMeetingFileTestAsync(args, seconds, steps));
	}

	private static bool TryParseSeconds(string text, out double seconds)
	{
		// Invariant culture makes "1.5" parse on any locale; negative values and NaN fail the
		// check and are rejected.
		return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= 0;
	}

	/// <summary>
	/// The value after --local-engine-wav; if that switch is the last argument there is no path and
	/// this returns null.
	/// </summary>
	private static string? DebugFeedPath
	{
		get
		{
			var args = Program.Args;
			var index = Array.IndexOf(args, "--local-engine-wav");
			if (index < 0 || index + 1 >= args.Length) return null;
			return args[index + 1];
		}
	}

	/// <summary>
	/// Manual triggering applies only together with a WAV path.
	/// </summary>
	private static bool DebugManualTrigger => DebugFeedPath != null && Program.Args.Contains("--manual-trigger");

	private void StartDebugFeedIfRequested()
	{
		var path = DebugFeedPath;
		if (path == null) return;

		Console.WriteLine("[App] Debug feed from " + path + " in 3 s (engine forced to local)");
		// The WAV feed always runs on the local engine, and --language, when present, overrides
		// the spoken language.
		AppState.Engine = EngineSelection.Local;
		var languageIndex = Array.IndexOf(Program.Args, "--language");
		if (languageIndex >= 0 && languageIndex + 1 < Program.Args.Length)
			AppState.PreferredLanguageCode = Program.Args[languageIndex + 1];
		// With --manual-trigger the WAV feed is armed but waits for a normal start instead of the
		// timer.
		if (DebugManualTrigger) return;

		// One-shot timer: it stops itself on the first tick, so the feed starts once, 3 s after
		// launch.
		var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
		timer.Tick += (_, _) =>
		{
			timer.Stop();
			StartLocalRecording(InputMode.Paste, path);
		};
		timer.Start();
	}

	private async Task FeedWavAsync(string path)
	{
		try
		{
			var samples = WavFile.ReadMono16k(path);
			// 1600-sample chunks sent every 100 ms give 16,000 samples per second of pacing.
			const int chunkSamples = 1600;
			if (Program.Args.Contains("--floater-expanded"))
				Dispatcher.UIThread.Post(() => { AppState.FloaterExpanded = true; });

			foreach (var chunk in WavFile.Chunks(samples, chunkSamples))
			{
				// Stops feeding as soon as the dictation ends; _recordingEngine is reread per
				// chunk because a stop or failure may clear it.
				if (!AppState.IsRecording) return;
				var engine = _recordingEngine;
				if (engine != null) await engine.SendAudioAsync(chunk);
				var level = RmsLevel(chunk);
				Dispatcher.UIThread.Post(() => AppState.AddAudioLevel(level));
				await Task.Delay(100);
			}
			Console.WriteLine("[App] Debug feed finished");
			// With manual triggering the dictation is left running for the user to stop.
			if (!DebugManualTrigger) Dispatcher.UIThread.Post(StopRecording);
		}
		catch (Exception ex)
		{
			Console.WriteLine("[App] Debug feed failed: " + ex.Message);
		}
	}

	/// <summary>
	/// Reads the chunk as 32-bit floats and maps loudness from -40 dB to 0 dB onto 0 to 1; an RMS
	/// of 0.1 gives -20 dB, then (−20+40)/40 = 0.5.
	/// </summary>
	private static float RmsLevel(byte[] chunk)
	{
		var count = chunk.Length / 4;
		if (count == 0) return 0f;

		var samples = new float[count];
		Buffer.BlockCopy(chunk, 0, samples, 0, chunk.Length);
		var sum = 0f;
		foreach (var sample in samples) sum += sample * sample;
		// The 0.0001 floor keeps Log10 away from zero on silence, giving -80 dB, which clamps to
		// 0.
		var db = 20f * MathF.Log10(MathF.Max(MathF.Sqrt(sum / count), 0.0001f));
		return MathF.Max(0f, MathF.Min(1f, (db + 40f) / 40f));
	}

	private async Task SelectLanguageAsync(LanguageOption language)
	{
		// Each call takes a new generation number, and later steps give up if a newer selection
		// has started since, so only the newest request commits its result.
		var generation = Interlocked.Increment(ref _languageRequestGeneration);
		// The cloud engine needs no model, so the language applies immediately.
		if (!AppState.IsUsingLocalEngine)
		{
			AppState.PendingLanguageCode = null;
			AppState.PreferredLanguageCode = language.Code;
			return;
		}

		// A null code (Auto) falls back to English for on-device models.
		var code = language.Code ?? "eng";
		var manager = ModelManager.Shared;
		var descriptor = manager.ModelForLanguage(code);
		if (descriptor == null)
		{
			AppState.PendingLanguageCode = null;
			Console.WriteLine("[App] No on-device model for " + code);
			return;
		}

		try
		{
			AppState.PendingLanguageCode = code;
			if (!manager.IsInstalled(descriptor.Id))
			{
				// A download already in progress is waited on by polling every 200 ms rather than
				// started twice.
				if (manager.IsDownloading(descriptor.Id))
				{
					while (manager.IsDownloading(descriptor.Id)) await Task.Delay(200);
				}
				else
				{
					// Models from other publishers need the user's consent; declining clears the
					// pending code only if no newer selection took over.
					if (descriptor.IsThirdParty && !await ConfirmModelDownloadAsync(descriptor))
					{
						if (generation == Volatile.Read(ref _languageRequestGeneration))
							AppState.PendingLanguageCode = null;
						return;
					}
					await manager.DownloadAsync(descriptor, CancellationToken.None);
				}
			}

			if (generation != Volatile.Read(ref _languageRequestGeneration)) return;

			var installed = manager.InstalledModelForLanguage(code);
			if (installed == null)
				throw new InvalidOperationException("The " + language.Name + " model is not installed.");

			// During a local dictation or while it connects, the running engine switches to the
			// new model in place.
			if (ReferenceEquals(_recordingEngine, _localEngine) && (AppState.IsRecording || AppState.IsConnecting))
				await _localEngine!.SwitchModelAsync(installed);

			if (generation != Volatile.Read(ref _languageRequestGeneration)) return;

			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				AppState.PreferredLanguageCode = code;
				AppState.PendingLanguageCode = null;
			});
			Console.WriteLine("[App] Spoken language is now " + code);
		}
		catch (Exception ex)
		{
			Console.WriteLine("[App] Language switch failed: " + ex.Message);
			// A failure clears the pending code only for the newest request, leaving a newer one's
			// pending state alone.
			if (generation == Volatile.Read(ref _languageRequestGeneration))
				await Dispatcher.UIThread.InvokeAsync(() => { AppState.PendingLanguageCode = null; });
		}
	}

	private async Task<bool> ConfirmModelDownloadAsync(ModelDescriptor model)
	{
		var detail = $"This model is not published by Rallavik. It downloads from {model.DownloadHost} ({model.SizeLabel}) and runs on this PC like the others. License: {model.License}. By downloading you accept the publisher's terms.\n\n{model.Attribution}";
		Action? openSource = null;
		// The source-page button is offered only for absolute http or https URLs.
		if (Uri.TryCreate(model.Source, UriKind.Absolute, out var source)
			&& (source.Scheme == Uri.UriSchemeHttps || source.Scheme == Uri.UriSchemeHttp))
		{
			openSource = () => Process.Start(new ProcessStartInfo { FileName = source.ToString(), UseShellExecute = true });
		}

		var dialog = new ConfirmWindow($"Download {model.Name} from {model.DownloadHost}?", detail, "Download", openSource == null ? null : "Open source page", openSource);
		// The dialog is owned by the active window, else the floater; with neither it is shown
		// modeless and its Confirmed value is read after it closes.
		Window? owner = (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault(window => window.IsActive);
		owner ??= _floatingWindow;
		if (owner == null)
		{
			var closed = new TaskCompletionSource();
			dialog.Closed += (_, _) => closed.TrySetResult();
			dialog.Show();
			await closed.Task;
			return dialog.Confirmed;
		}
		return await dialog.ShowDialog<bool>(owner);
	}

	private void ShowModelMissingPrompt()
	{
		var code = AppState.PreferredLanguageCode;
		var name = LanguageNames.Name(code ?? "eng");
		var model = ModelManager.Shared.ModelForLanguage(code);
		// Kept so StartMissingModelDownload and OnModelProgress act on the model named in the
		// prompt.
		_missingModel = model;
		var autoNote = code == null ? " (Auto uses English on this PC)" : "";

		if (model == null)
		{
			AppState.ModelMissingTitle = "No on-device model for " + name;
			AppState.ModelMissingDetail = "That language is available in the Rallavik cloud.";
			AppState.ModelMissingCanDownload = false;
		}
		else if (ModelManager.Shared.IsDownloading(model.Id))
		{
			AppState.ModelMissingTitle = "Downloading the " + name + " model";
			// Progress is a fraction, truncated to whole percent: 0.427 shows 42%.
			AppState.ModelMissingDetail = $"{(int)(ModelManager.Shared.Progress(model.Id) * 100)}% of {model.SizeLabel}. Press the hotkey again when it is ready.";
			AppState.ModelMissingCanDownload = false;
		}
		else
		{
			AppState.ModelMissingTitle = "The " + name + " model is not downloaded yet" + autoNote;
			AppState.ModelMissingDetail = model.IsThirdParty
				? model.SizeLabel + ", from " + model.DownloadHost + " under the publisher's terms. Runs on this PC, free."
				: model.SizeLabel + ", once. Runs on this PC, free and offline.";
			AppState.ModelMissingAction = "Download (" + model.SizeLabel + ")";
			AppState.ModelMissingCanDownload = true;
		}
		AppState.ModelMissingDownloading = model != null && ModelManager.Shared.IsDownloading(model.Id);
		AppState.ShowModelMissing = true;
		ShowFloater(forceShow: true);
		Console.WriteLine("[App] Model missing prompt for " + name);
	}

	private void StartMissingModelDownload()
	{
		var descriptor = _missingModel;
		if (descriptor == null) return;

		// Models from other publishers are not downloaded from here; the Models tab of settings
		// opens instead.
		if (descriptor.IsThirdParty)
		{
			AppState.ShowModelMissing = false;
			HideFloater();
			OpenSettings(SettingsTab.Models);
			return;
		}

		AppState.ModelMissingCanDownload = false;
		AppState.ModelMissingDownloading = true;
		AppState.ModelMissingTitle = "Downloading the " + LanguageNames.Name(AppState.PreferredLanguageCode ?? "eng") + " model";
		AppState.ModelMissingDetail = "0% of " + descriptor.SizeLabel;
		Task.Run(() => DownloadMissingModelAsync(descriptor));
	}

	private void OnModelProgress(object? sender, (string Id, double Progress) e)
	{
		// Progress for any other model is ignored.
		if (_missingModel == null || e.Id != _missingModel.Id) return;

		Dispatcher.UIThread.Post(() =>
		{
			// Only updates while the prompt is still shown and downloading.
			if (AppState.ShowModelMissing && AppState.ModelMissingDownloading)
				AppState.ModelMissingDetail = $"{(int)(e.Progress * 100)}% of {_missingModel.SizeLabel}";
		});
	}

	private void StartMeeting()
	{
		// Meetings need a signed-in user and no dictation, and may start only from Idle or Saved.
		if (!AppState.IsAuthenticated || AppState.IsRecording || AppState.IsConnecting) return;

		var phase = AppState.MeetingPhase;
		if (phase is not (MeetingPhase.Idle or MeetingPhase.Saved)) return;

		AppState.ShowDemoExpired = false;
		AppState.ShowLoginPrompt = false;
		AppState.ShowLimitReached = false;
		ResetSuggestionState();
		MeetingRecordingStarting();
		ClearMeetingMute();
		AppState.MeetingPhase = MeetingPhase.Starting;
		AppState.MeetingMessage = null;
		AppState.MeetingRecordingId = null;
		AppState.MeetingStoppedAtFreeLimit = false;
		ClearMeetingFreeLimit();
		ShowFloaterAtCaret();
		StartMeetingRecorderAsync();
	}

	private async Task StartMeetingRecorderAsync()
	{
		// Access is fetched with a 4-second timeout; a null result lets the meeting start with no
		// free-time limit.
		ApiService.MeetingAccess? access = _apiService == null
			? null
			: await _apiService.FetchMeetingAccessAsync(TimeSpan.FromSeconds(4));
		// The phase is checked again after the await; if it left Starting meanwhile, this start is
		// abandoned.
		if (AppState.MeetingPhase != MeetingPhase.Starting) return;

		if (access != null && !access.Allowed)
		{
			Console.WriteLine("[App] Meeting refused before recording: " + access.Reason);
			AppState.MeetingMessage = access.Reason ?? "Meetings need a plan. Choose one at app-site.example/pricing.";
			AppState.MeetingPhase = MeetingPhase.Failed;
			return;
		}

		var recorder = new MeetingRecorder();
		recorder.LevelChanged += (_, level) =>
			Dispatcher.UIThread.Post(() => { AppState.MeetingLevel = level; });
		try
		{
			recorder.Start();
			_meetingRecorder = recorder;
			AppState.MeetingStartTime = DateTime.UtcNow;
			AppState.MeetingPhase = MeetingPhase.Recording;
			AppState.MeetingAudioHint = AudioDevices.MeetingAudioHint();
			if (!AppState.CanAddParticipants.HasValue) RefreshPhoneReady();
			if (access != null && access.IsFree && access.RemainingFreeSeconds is int freeSeconds)
				LimitMeetingToFreeSeconds(freeSeconds);
			Console.WriteLine("[App] Meeting recording started");
			if (Program.Args.Contains("--meeting-bridge")) OpenBridgeForTest();
		}
		catch (Exception ex)
		{
			Console.WriteLine("[App] Meeting could not start: " + ex.Message);
			// The recorder is disposed on failure and never stored, so _meetingRecorder holds only
			// a started recorder.
			recorder.Dispose();
			ClearMeetingMute();
			AppState.MeetingMessage = "Could not capture the call's audio. Check that a microphone and a playback device are available in Windows sound settings.";
			AppState.MeetingPhase = MeetingPhase.Failed;
		}
	}

	private void LimitMeetingToFreeSeconds(int seconds)
	{
		AppState.MeetingFreeSeconds = seconds;
		_meetingFreeLimitTimer?.Stop();
		// Max(1, …) keeps the interval positive; with 0 seconds left the meeting ends after 1
		// second.
		_meetingFreeLimitTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, seconds)) };
		_meetingFreeLimitTimer.Tick += (_, _) =>
		{
			_meetingFreeLimitTimer?.Stop();
			// If the meeting already ended, the tick only stops the timer.
			if (AppState.MeetingPhase != MeetingPhase.Recording) return;
			Console.WriteLine($"[App] Free meeting minutes used up after {seconds} s; ending the meeting");
			AppState.MeetingStoppedAtFreeLimit = true;
			EndMeeting();
		};
		_meetingFreeLimitTimer.Start();
		Console.WriteLine($"[App] Meeting on free minutes: stops at {seconds} s");
	}

	/// <summary>
	/// Stops the timer and clears the shown limit.
	/// </summary>
	private void ClearMeetingFreeLimit()
	{
		_meetingFreeLimitTimer?.Stop();
		_meetingFreeLimitTimer = null;
		AppState.MeetingFreeSeconds = null;
	}
}
