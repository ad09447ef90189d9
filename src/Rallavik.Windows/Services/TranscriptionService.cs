using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Net;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using NAudio.Utils;
using NAudio;
using NAudio.Wave.SampleProviders;
using NAudio.Wave;

using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Dsp;

namespace Rallavik.Windows.Services;

public class TranscriptionService : IDictationEngine, IDisposable
{
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveCts;
    private readonly string _serverUrl;
    private readonly object _connectLock = new();
    private bool _isConnecting;

    // For commit/wait logic
    private TaskCompletionSource<bool>? _finalReceivedTcs;

    // Track if we're in the middle of a session
    private string _accumulatedText = "";
    private string _currentPartial = "";

    /// <summary>
    /// Triggered when a partial (non-final) transcription is received
    /// </summary>
    public event EventHandler<DictationPartial>? PartialTranscriptionReceived;

    /// <summary>
    /// Triggered when a final transcription is received
    /// </summary>
    public event EventHandler<string>? FinalTranscriptionReceived;

    /// <summary>
    /// Triggered when an audio archive URL is received
    /// </summary>
    public event EventHandler<string>? AudioUrlReceived;

    /// <summary>
    /// Triggered when structured output text is received from voice commands
    /// </summary>
    public event EventHandler<string>? StructuredOutputReceived;

    /// <summary>
    /// Triggered when authentication fails
    /// </summary>
    public event EventHandler? AuthenticationError;

    /// <summary>
    /// Triggered when connection state changes
    /// </summary>
    public event EventHandler<bool>? ConnectionStateChanged;

    /// <summary>
    /// Triggered when demo status is received from server (demo users only)
    /// </summary>
    public event EventHandler<DemoStatusEventArgs>? DemoStatusReceived;

    /// <summary>
    /// Triggered when demo ends (limit reached or expired)
    /// </summary>
    public event EventHandler? DemoExpired;

    /// <summary>
    /// Triggered when INVALID_INSTALL_ID error is received (indicates id_taken)
    /// </summary>
    public event EventHandler? InvalidInstallId;

    /// <summary>
    /// Triggered in real time while a Pro recording is in progress, when the server
    /// reports usage from the AudioLength frame. Carries session seconds, total used,
    /// remaining seconds, and the monthly limit. Demo recordings continue to emit
    /// DemoStatusReceived (keeps the existing demo timer path).
    /// </summary>
    public event EventHandler<DemoUsageEventArgs>? DemoUsageReceived;

    /// <summary>
    /// Triggered when the server reports a monthly transcription limit has been reached.
    /// This is not a connection failure; the UI should stop recording and offer an upgrade.
    /// </summary>
    public event EventHandler<string>? LimitReached;

    public bool IsConnected => _socket?.State == WebSocketState.Open;
    public bool IsConnecting => _isConnecting;

    // True once the current session has ended because the monthly limit was exceeded.
    // The app captures this reason before clearing the recorded audio buffer.
    private volatile bool _endedForLimit;
    public bool EndedForLimit => _endedForLimit;

    /// <summary>
    /// Accumulated final text followed by the current partial, separated by a space
    /// </summary>
    public string CurrentDisplayText
    {
        get
        {
            if (string.IsNullOrEmpty(_currentPartial))
                return _accumulatedText;
            if (string.IsNullOrEmpty(_accumulatedText))
                return _currentPartial;
            return _accumulatedText + " " + _currentPartial;
        }
    }

    public TranscriptionService(string serverUrl)
    {
        _serverUrl = serverUrl;
    }

    /// <summary>
    /// Connect to the transcription server with authentication
    /// </summary>
    /// <param name="authToken">ID token for server authentication</param>
    /// <param name="languageCode">Language code for transcription (e.g., "en", "ru", "auto")</param>
    /// <exception cref="TranscriptionException">Thrown when connection fails with detailed reason</exception>
    public async Task ConnectAsync(string authToken, string? languageCode = null)
    {
        if (string.IsNullOrEmpty(authToken))
        {
            throw new TranscriptionException(TranscriptionErrorType.NotAuthenticated);
        }

        lock (_connectLock)
        {
            if (IsConnected || _isConnecting)
            {
                Console.WriteLine("[TranscriptionService] Already connected or connecting, skipping");
                return;
            }
            _isConnecting = true;

            // Reset the per-stream state BEFORE any await. We're inside the lock so the
            // reset is atomic against concurrent SendAudioAsync / WaitForFinalAsync calls.
            // A stale _endedForLimit=true from a prior session previously leaked through the
            // reconnect path and wedged sends until app restart.
            ResetStream();
        }

        var totalStopwatch = Stopwatch.StartNew();
        try
        {
            var sw = Stopwatch.StartNew();

            _socket?.Dispose();
            _socket = new ClientWebSocket();

            // Set authorization header
            _socket.Options.SetRequestHeader("Authorization", $"Bearer {authToken}");

            // Enable WebSocket keepalive at transport level
            _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(5);

            Console.WriteLine($"[TranscriptionService] Socket created in {sw.ElapsedMilliseconds}ms");

            // Log DNS resolution for debugging
            var uri = new Uri(_serverUrl);
            Console.WriteLine($"[TranscriptionService] Connecting to {_serverUrl} (host: {uri.Host})");

            // Pre-resolve DNS to identify DNS issues
            sw.Restart();
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(uri.Host);
                Console.WriteLine($"[TranscriptionService] DNS resolved to {string.Join(", ", addresses.Select(a => a.ToString()))} in {sw.ElapsedMilliseconds}ms");
            }
            catch (Exception dnsEx)
            {
                Console.WriteLine($"[TranscriptionService] DNS resolution failed: {dnsEx.Message} (took {sw.ElapsedMilliseconds}ms)");
            }

            sw.Restart();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            await _socket.ConnectAsync(uri, cts.Token);
            Console.WriteLine($"[TranscriptionService] WebSocket connected in {sw.ElapsedMilliseconds}ms (total: {totalStopwatch.ElapsedMilliseconds}ms)");

            ConnectionStateChanged?.Invoke(this, true);

            // Send language configuration as first message
            await SendLanguageConfigAsync(languageCode);

            // Start receive loop
            _receiveCts = new CancellationTokenSource();
            _ = ReceiveLoopAsync(_receiveCts.Token);
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine($"[TranscriptionService] Connection TIMEOUT after {totalStopwatch.ElapsedMilliseconds}ms");
            throw new TranscriptionException(TranscriptionErrorType.ConnectionTimeout);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TranscriptionService] Connection FAILED after {totalStopwatch.ElapsedMilliseconds}ms: {ex.Message}");
            throw new TranscriptionException(TranscriptionErrorType.ConnectionFailed, ex.Message);
        }
        finally
        {
            _isConnecting = false;
        }
    }

    /// <summary>
    /// Connect to the demo transcription server using install ID
    /// </summary>
    /// <param name="installId">Unique install identifier for demo quota tracking</param>
    /// <param name="languageCode">Language code for transcription (e.g., "en", "ru", "auto")</param>
    /// <exception cref="TranscriptionException">Thrown when connection fails with detailed reason</exception>
    public async Task ConnectDemoAsync(string installId, string? languageCode = null)
    {
        if (string.IsNullOrEmpty(installId))
        {
            throw new TranscriptionException(TranscriptionErrorType.NotAuthenticated);
        }

        lock (_connectLock)
        {
            if (IsConnected || _isConnecting)
            {
                Console.WriteLine("[TranscriptionService] Already connected or connecting, skipping");
                return;
            }
            _isConnecting = true;
            ResetStream();
        }

        var totalStopwatch = Stopwatch.StartNew();
        try
        {
            var sw = Stopwatch.StartNew();

            _socket?.Dispose();
            _socket = new ClientWebSocket();

            // Set install ID header for demo auth
            _socket.Options.SetRequestHeader("X-Install-Id", installId);

            // Enable WebSocket keepalive at transport level
            _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(5);

            Console.WriteLine($"[TranscriptionService] Demo socket created in {sw.ElapsedMilliseconds}ms");

            var uri = new Uri(_serverUrl);
            Console.WriteLine($"[TranscriptionService] Demo connecting to {_serverUrl}");

            sw.Restart();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            await _socket.ConnectAsync(uri, cts.Token);
            Console.WriteLine($"[TranscriptionService] Demo WebSocket connected in {sw.ElapsedMilliseconds}ms (total: {totalStopwatch.ElapsedMilliseconds}ms)");

            ConnectionStateChanged?.Invoke(this, true);

            // Send language configuration as first message
            await SendLanguageConfigAsync(languageCode);

            // Start receive loop
            _receiveCts = new CancellationTokenSource();
            _ = ReceiveLoopAsync(_receiveCts.Token);
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine($"[TranscriptionService] Demo connection TIMEOUT after {totalStopwatch.ElapsedMilliseconds}ms");
            throw new TranscriptionException(TranscriptionErrorType.ConnectionTimeout);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TranscriptionService] Demo connection FAILED after {totalStopwatch.ElapsedMilliseconds}ms: {ex.Message}");
            throw new TranscriptionException(TranscriptionErrorType.ConnectionFailed, ex.Message);
        }
        finally
        {
            _isConnecting = false;
        }
    }

    /// <summary>
    /// Resets per-stream state. Must be called (a) under _connectLock at the start of
    /// every new connection, (b) on disconnect, so a stale _endedForLimit = true from
    /// the previous session doesn't permanently wedge SendAudioAsync after a reconnect.
    /// MUST be called before the first _socket write — hence the lock-protected callers.
    /// </summary>
    private void ResetStream()
    {
        _finalReceivedTcs = null;
        _finalArrived = false;
        _endedForLimit = false;
    }

    public async Task DisconnectAsync()
    {
        _receiveCts?.Cancel();

        if (_socket?.State == WebSocketState.Open)
        {
            try
            {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TranscriptionService] Error closing socket: {ex.Message}");
            }
        }

        _socket?.Dispose();
        _socket = null;

        ConnectionStateChanged?.Invoke(this, false);

        ResetAccumulatedText();

        Console.WriteLine("[TranscriptionService] Disconnected");
    }

    public async Task SendAudioAsync(byte[] audioData)
    {
        if (!IsConnected || _endedForLimit) return;

        try
        {
            await _socket!.SendAsync(
                new ArraySegment<byte>(audioData),
                WebSocketMessageType.Binary,
                endOfMessage: true,
                CancellationToken.None
            );
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TranscriptionService] Error sending audio: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends a language configuration message to the server.
    /// Must be called immediately after WebSocket connection is established.
    /// </summary>
    /// <param name="languageCode">Language code (e.g., "en", "ru", "auto") or null for auto</param>
    private async Task SendLanguageConfigAsync(string? languageCode)
    {
        if (string.IsNullOrEmpty(languageCode))
            return;

        try
        {
            var configMessage = JsonSerializer.Serialize(new { type = "config", lang = languageCode });
            var bytes = Encoding.UTF8.GetBytes(configMessage);

            await _socket!.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                endOfMessage: true,
                CancellationToken.None
            );

            Console.WriteLine($"[TranscriptionService] Sent language config: {languageCode}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TranscriptionService] Error sending language config: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends user transcription settings (filler word filtering, rumble cleanup) to the server.
    /// Can be called at any time while connected.
    /// </summary>
    public async Task UpdateSettingsAsync(bool filterFillerWords, bool cleanRumbles)
    {
        if (!IsConnected) return;

        try
        {
            var message = JsonSerializer.Serialize(new { type = "settings", filterFillerWords, cleanRumbles });
            var bytes = Encoding.UTF8.GetBytes(message);

            await _socket!.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                endOfMessage: true,
                CancellationToken.None
            );
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TranscriptionService] Error sending settings: {ex.Message}");
        }
    }

    // Track if final arrived before WaitForFinalAsync was called
    private volatile bool _finalArrived;

    /// <summary>
    /// Sends the "end" command to signal recording is complete, then waits for final transcription
    /// </summary>
    public async Task CommitAsync()
    {
        if (!IsConnected || _endedForLimit) return;

        // Create NEW TCS for this commit cycle
        _finalArrived = false;
        _finalReceivedTcs = new TaskCompletionSource<bool>();

        try
        {
            var endMessage = JsonSerializer.Serialize(new { type = "end" });
            var bytes = Encoding.UTF8.GetBytes(endMessage);
            await _socket!.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                endOfMessage: true,
                CancellationToken.None
            );
            Console.WriteLine("[TranscriptionService] Sent commit message");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TranscriptionService] Error sending commit: {ex.Message}");
        }
    }

    /// <summary>
    /// Waits for the final transcription after commit
    /// </summary>
    public async Task<bool> WaitForFinalAsync(int timeoutMs = 5000)
    {
        // When the monthly limit ended the stream, no final transcription is coming,
        // so don't wait for one. Return whether the final already arrived as-is.
        if (_endedForLimit) return _finalArrived;

        var tcs = _finalReceivedTcs;
        if (tcs == null) return false;

        var delayTask = Task.Delay(timeoutMs);
        var completedTask = await Task.WhenAny(tcs.Task, delayTask);

        return completedTask == tcs.Task && await tcs.Task;
    }

    public void ResetAccumulatedText()
    {
        _accumulatedText = "";
        _currentPartial = "";
    }
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var buffer = new byte[4096];
        var messageBuffer = new List<byte>();

        try
        {
            while (!ct.IsCancellationRequested && _socket?.State == WebSocketState.Open)
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Console.WriteLine("[TranscriptionService] Server closed connection");
                    break;
                }

                messageBuffer.AddRange(buffer.Take(result.Count));

                if (result.EndOfMessage)
                {
                    var text = Encoding.UTF8.GetString(messageBuffer.ToArray());
                    messageBuffer.Clear();

                    HandleTextMessage(text);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal cancellation
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TranscriptionService] Receive error: {ex.Message}");
        }

        ConnectionStateChanged?.Invoke(this, false);
    }

    internal void HandleTextMessage(string text)
    {
        try
        {
            Console.WriteLine($"[TranscriptionService] Raw message: {text}");
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            // Check for partial (typing-in-progress) message
            if (root.TryGetProperty("partial", out var partialProp))
            {
                var partial = partialProp.GetString();
                if (!string.IsNullOrEmpty(partial))
                {
                    Console.WriteLine($"[TranscriptionService] Partial: {partial}");
                    _currentPartial = partial;

                    var isCommitted = root.TryGetProperty("committed", out var committedProp) &&
                                      committedProp.ValueKind == JsonValueKind.True;

                    PartialTranscriptionReceived?.Invoke(this, new DictationPartial(CurrentDisplayText, isCommitted));
                }
            }

            // Check for final (end of session) message
            if (root.TryGetProperty("isFinal", out var isFinalProp) && isFinalProp.GetBoolean())
            {
                if (root.TryGetProperty("final", out var finalProp))
                {
                    var final = finalProp.GetString();
                    if (!string.IsNullOrEmpty(final))
                    {
                        Console.WriteLine($"[TranscriptionService] Final: {final}");
                        _accumulatedText = final;  // Final is the complete accumulated text
                        _currentPartial = "";
                        FinalTranscriptionReceived?.Invoke(this, _accumulatedText);
                    }
                }

                // Signal waiter that final was received
                _finalArrived = true;  // Set flag in case WaitForFinalAsync called LATER
                _finalReceivedTcs?.TrySetResult(true);
            }

            // Check for demo status (remaining time for demo users)
            // Server sends { "demoStatus": "active", "remainingSeconds": 240, "totalUsed": 60, "limit": 300 }
            if (root.TryGetProperty("demoStatus", out var demoStatusProp))
            {
                var status = demoStatusProp.GetString();
                var remaining = root.TryGetProperty("remainingSeconds", out var remProp) ? remProp.GetInt32() : 0;
                var totalUsed = root.TryGetProperty("totalUsed", out var usedProp) ? usedProp.GetInt32() : 0;
                var limit = root.TryGetProperty("limit", out var limitProp) ? limitProp.GetInt32() : 300;
                Console.WriteLine($"[TranscriptionService] Demo status: {status}, remaining: {remaining}s");
                DemoStatusReceived?.Invoke(this, new DemoStatusEventArgs(status ?? "active", remaining, totalUsed, limit));
            }

            // Check for real-time Pro usage (AudioLength frame while recording)
            // Server sends { "demoUsage": { "sessionSeconds": 30, "totalUsed": 60,
            //   "remainingSeconds": 240, "limit": 300 } }
            if (root.TryGetProperty("demoUsage", out var demoUsageProp))
            {
                var sessionSeconds = demoUsageProp.TryGetProperty("sessionSeconds", out var sessProp) ? sessProp.GetInt32() : 0;
                var totalUsed = demoUsageProp.TryGetProperty("totalUsed", out var totalProp) ? totalProp.GetInt32() : 0;
                var remaining = demoUsageProp.TryGetProperty("remainingSeconds", out var remProp) ? remProp.GetInt32() : 0;
                var limit = demoUsageProp.TryGetProperty("limit", out var limitProp) ? limitProp.GetInt32() : 300;
                Console.WriteLine($"[TranscriptionService] Demo usage: session={sessionSeconds}s, total={totalUsed}s, remaining={remaining}s");
                DemoUsageReceived?.Invoke(this, new DemoUsageEventArgs(sessionSeconds, totalUsed, remaining, limit));
            }

            // Check for errors (including authentication errors)
            if (root.TryGetProperty("error", out var errorProp))
            {
                var error = errorProp.GetString();
                Console.WriteLine($"[TranscriptionService] Server error: {error}");

                if (error == "Unauthorized")
                {
                    AuthenticationError?.Invoke(this, EventArgs.Empty);
                }
                else if (error == "DEMO_EXPIRED")
                {
                    DemoExpired?.Invoke(this, EventArgs.Empty);
                }
                else if (error == "INVALID_INSTALL_ID")
                {
                    InvalidInstallId?.Invoke(this, EventArgs.Empty);
                }
                else if (error == "LIMIT_REACHED")
                {
                    // The server has ended this session. End the waiting cycle so
                    // SendAudioAsync stops feeding the closed stream.
                    _endedForLimit = true;
                    _finalReceivedTcs?.TrySetResult(_finalArrived);

                    string? message = null;
                    if (root.TryGetProperty("message", out var messageProp) &&
                        messageProp.ValueKind == JsonValueKind.String)
                    {
                        message = messageProp.GetString();
                    }
                    LimitReached?.Invoke(this, string.IsNullOrWhiteSpace(message)
                 ? "Monthly transcription limit reached"
               : message);
                }
            }

            // Check for audio archive URL
            if (root.TryGetProperty("audioUrl", out var audioUrlProp))
            {
                var audioUrl = audioUrlProp.GetString();
                if (!string.IsNullOrEmpty(audioUrl))
                {
                    Console.WriteLine($"[TranscriptionService] Received audio URL: {audioUrl}");
                    AudioUrlReceived?.Invoke(this, audioUrl);
                }
            }

            // Check for structured output (voice command result)
            if (root.TryGetProperty("structuredOutput", out var structuredOutputProp))
            {
                var structuredOutput = structuredOutputProp.GetString();
                if (!string.IsNullOrEmpty(structuredOutput))
                {
                    Console.WriteLine("[TranscriptionService] Received structured output");
                    StructuredOutputReceived?.Invoke(this, structuredOutput);
                }
            }
        }
        catch (JsonException ex)
        {
            Console.WriteLine($"[TranscriptionService] Failed to parse message: {ex.Message}");
        }
    }

    public void Dispose()
    {
        _receiveCts?.Cancel();
        _receiveCts?.Dispose();
        _socket?.Dispose();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Event args for demo status updates
/// </summary>
public class DemoStatusEventArgs : EventArgs
{
    /// <summary>Demo status: "active" or "expired"</summary>
    public string Status { get; }

    /// <summary>Remaining seconds in the demo</summary>
    public int RemainingSeconds { get; }
    public int TotalUsed { get; }
    public int Limit { get; }

    public DemoStatusEventArgs(string status, int remainingSeconds, int totalUsed, int limit)
    {
        Status = status;
        RemainingSeconds = remainingSeconds;
        TotalUsed = totalUsed;
        Limit = limit;
    }
}

/// <summary>
/// Args for real-time usage updates during a recording (Pro AudioLength frame).
/// SessionSeconds is the running length of the current stream; TotalUsed +
/// RemainingSeconds reflect the server's committed monthly counter.
/// </summary>
public class DemoUsageEventArgs(int sessionSeconds, int totalUsed, int remainingSeconds, int limit) : EventArgs
{
    public int SessionSeconds { get; } = sessionSeconds;
    public int TotalUsed { get; } = totalUsed;
    public int RemainingSeconds { get; } = remainingSeconds;
    public int Limit { get; } = limit;
}
