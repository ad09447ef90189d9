// Stands in for the Rallavik cloud's realtime transcription socket, speaking the protocol that
// TranscriptionService speaks.
//   WS /transcription   "Authorization: Bearer T" (an account) or "X-Install-Id: GUID" (the demo).
//   In:  binary frames of 16 kHz mono float32 (little-endian) audio;
//        {"type":"config","lang":"en"}; {"type":"settings","filterFillerWords":b,"cleanRumbles":b};
//        {"type":"end"} ends the utterance: the final text follows and the socket stays open for the next.
//   Out: {"partial": all text so far} while words grow; {"partial":..., "committed": true} when the
//        recognizer reaches an endpoint (that part is fixed); {"final": text, "isFinal": true} after
//        "end" (capitalised, with a full stop; fillers dropped when filterFillerWords, repeated
//        words collapsed when cleanRumbles; the account's own words written as it spells them, see
//        WordsArea); {"structuredOutput": text} after the final when the
//        account's structuredOutputModeId names a template mode.
//   Errors (then the socket closes): {"error":"Unauthorized"} for an unknown token or no credential;
//        {"error":"INVALID_INSTALL_ID"} for an id that is not a GUID or is already streaming;
//        {"error":"DEMO_EXPIRED"} once the install id has used 300 seconds in all (nothing resets
//        that but the /test/demo hook); {"error":"LIMIT_REACHED","message":...} when a free account
//        has no minutes left (checked at connect and as audio arrives).
//   Demo sessions also get {"demoStatus":"active"|"expired","remainingSeconds","totalUsed","limit":300}
//   at connect and at expiry, and {"demoUsage":{sessionSeconds,totalUsed,remainingSeconds,limit}}
//   for each whole second of audio.
// Recognition is ToneRecognizer with the fixed cloud vocabulary below.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Rallavik.Recognition;

namespace Rallavik.StubServer;

public static class Transcription
{
    // 200 Hz is "hello", each 50 Hz more the next word (see ToneRecognizer).
    public static readonly string[] Vocabulary =
    [
        "hello", "world", "this", "is", "a", "short", "test", "of", "cloud", "dictation",
        "please", "send", "the", "notes", "today", "um", "thanks", "good", "morning", "team",
    ];

    private static readonly HashSet<string> StreamingInstallIds = new();

    public static void Map(WebApplication app) => app.Map("/transcription", async (HttpContext http) =>
    {
        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        var hasBearer = http.Request.Headers.Authorization.Count > 0;
        var account = Store.AccountFromRequest(http.Request);
        var installId = http.Request.Headers["X-Install-Id"].ToString();
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        var session = new Session(socket, account);

        if (account == null && (hasBearer || installId.Length == 0))
        {
            await session.EndWithAsync(new { error = "Unauthorized" });
            return;
        }
        if (account != null)
        {
            await session.RunAsync(http.RequestAborted);
            return;
        }
        // An expired demo says so even while another connection of the id is still closing.
        session.InstallId = installId;
        if (Guid.TryParse(installId, out _) && !await session.DemoStatusAsync()) return;
        bool taken;
        lock (Store.Gate) taken = !Guid.TryParse(installId, out _) || !StreamingInstallIds.Add(installId);
        if (taken)
        {
            await session.EndWithAsync(new { error = "INVALID_INSTALL_ID" });
            return;
        }
        try
        {
            await session.RunAsync(http.RequestAborted);
        }
        finally
        {
            lock (Store.Gate) StreamingInstallIds.Remove(installId);
        }
    });

    private sealed class Session(WebSocket socket, Account? account)
    {
        private readonly ToneRecognizer _recognizer = new(Vocabulary);
        private readonly List<string> _committed = new();
        private string _lastPartial = "";
        private double _sessionSeconds;
        private bool _filterFillers = account?.FilterFillerWords ?? true;
        private bool _cleanRumbles = account?.CleanRumbles ?? true;
        public string? InstallId { get; set; }

        public async Task RunAsync(CancellationToken ct)
        {
            if (account != null && !await AccountHasMinutesAsync(0)) return;

            var message = new MemoryStream();
            var buffer = new byte[16384];
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result;
                try { result = await socket.ReceiveAsync(buffer, ct); }
                catch (Exception e) when (e is WebSocketException or OperationCanceledException) { return; }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var bytes = message.ToArray();
                message.SetLength(0);
                var goOn = result.MessageType == WebSocketMessageType.Binary ? await OnAudioAsync(bytes) : await OnCommandAsync(bytes);
                if (!goOn) return;
            }
        }

        private async Task<bool> OnAudioAsync(byte[] bytes)
        {
            var samples = new float[bytes.Length / sizeof(float)];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * sizeof(float));
            double seconds = (double)samples.Length / ToneRecognizer.SampleRate;
            int wholeBefore = (int)_sessionSeconds;
            _sessionSeconds += seconds;

            if (InstallId != null)
            {
                double used;
                lock (Store.Gate) used = Store.DemoSecondsUsed[InstallId] = Math.Min(Store.DemoSeconds, Store.DemoSecondsUsed.GetValueOrDefault(InstallId) + seconds);
                if (used >= Store.DemoSeconds) return await DemoStatusAsync();
                if ((int)_sessionSeconds > wholeBefore)
                    await SendAsync(new { demoUsage = new { sessionSeconds = (int)_sessionSeconds, totalUsed = (int)used, remainingSeconds = (int)Math.Ceiling(Store.DemoSeconds - used), limit = (int)Store.DemoSeconds } });
            }
            if (account != null && !await AccountHasMinutesAsync(seconds / 60)) return false;

            _recognizer.AcceptWaveform(samples);
            if (_recognizer.IsEndpoint)
            {
                var segment = _recognizer.Text;
                _recognizer.Reset();
                if (segment.Length > 0)
                {
                    _committed.Add(segment);
                    _lastPartial = Filter(string.Join(' ', _committed));
                    if (_lastPartial.Length > 0) await SendAsync(new { partial = _lastPartial, committed = true });
                }
                return true;
            }
            var partial = Filter(string.Join(' ', _committed.Append(_recognizer.Text)));
            if (partial.Length > 0 && partial != _lastPartial)
            {
                _lastPartial = partial;
                await SendAsync(new { partial });
            }
            return true;
        }

        private async Task<bool> OnCommandAsync(byte[] bytes)
        {
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            switch (type)
            {
                case "config":
                    Console.WriteLine($"[Transcription] Language {(root.TryGetProperty("lang", out var lang) ? lang.GetString() : "auto")}");
                    break;
                case "settings":
                    if (root.TryGetProperty("filterFillerWords", out var f)) _filterFillers = f.GetBoolean();
                    if (root.TryGetProperty("cleanRumbles", out var r)) _cleanRumbles = r.GetBoolean();
                    break;
                case "end":
                    _recognizer.InputFinished();
                    var raw = string.Join(' ', _committed.Append(_recognizer.Text).Where(s => s.Length > 0));
                    var final = TextRules.Sentences(Filter(raw));
                    await SendAsync(new { final, isFinal = true });
                    string? modeId;
                    lock (Store.Gate) modeId = account?.StructuredOutputModeId;
                    if (final.Length > 0 && Core.ModeById(modeId) is { } mode)
                        await SendAsync(new { structuredOutput = TextRules.ApplyTemplate(final, mode.Slug) });
                    _recognizer.Reset();
                    _committed.Clear();
                    _lastPartial = "";
                    break;
            }
            return true;
        }

        private string Filter(string text)
        {
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).AsEnumerable();
            if (_filterFillers) words = words.Where(w => w is not ("um" or "uh" or "er" or "erm" or "hmm"));
            if (_cleanRumbles) words = words.Aggregate(new List<string>(), (list, w) =>
            {
                if (list.Count == 0 || !string.Equals(list[^1], w, StringComparison.OrdinalIgnoreCase)) list.Add(w);
                return list;
            });
            return WordsArea.Apply(account, string.Join(' ', words));
        }

        // Sends the demo status; false (and the socket closed) once the demo is used up.
        public async Task<bool> DemoStatusAsync()
        {
            double used;
            lock (Store.Gate) used = Store.DemoSecondsUsed.GetValueOrDefault(InstallId!);
            var expired = used >= Store.DemoSeconds;
            await SendAsync(new
            {
                demoStatus = expired ? "expired" : "active",
                remainingSeconds = (int)Math.Ceiling(Math.Max(0, Store.DemoSeconds - used)),
                totalUsed = (int)used,
                limit = (int)Store.DemoSeconds,
            });
            if (!expired) return true;
            await EndWithAsync(new { error = "DEMO_EXPIRED" });
            return false;
        }

        // Counts the minutes against a free account; false (and the socket closed) when none are left.
        private async Task<bool> AccountHasMinutesAsync(double minutes)
        {
            bool spent;
            lock (Store.Gate)
            {
                account!.DictationMinutesUsed += minutes;
                spent = !account.IsPaid && account.DictationMinutesUsed >= account.FreeDictationMinutes;
            }
            if (!spent) return true;
            await EndWithAsync(new { error = "LIMIT_REACHED", message = $"You have used your {account.FreeDictationMinutes} free minutes this month" });
            return false;
        }

        public async Task EndWithAsync(object message)
        {
            await SendAsync(message);
            if (socket.State == WebSocketState.Open)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }

        private async Task SendAsync(object message)
        {
            if (socket.State != WebSocketState.Open) return;
            var json = JsonSerializer.SerializeToUtf8Bytes(message, Gql.Json);
            await socket.SendAsync(json, WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }
}
