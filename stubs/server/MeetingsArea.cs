// Stands in for the Rallavik cloud's meeting recordings and the account copy of on-device dictations.
// GraphQL root fields ("Authorization: Bearer T"; UNAUTHENTICATED without):
//   meetingAccess        { allowed isFree remainingFreeSeconds reason }  a paid plan: allowed, not free;
//                        the free plan: allowed while free meeting seconds are left (3600 in all,
//                        used up by finalized meetings), remainingFreeSeconds being what is left
//   startMeetingUpload   { uploadUrl audioKey }  uploadUrl is a one-time address on this server
//   finalizeMeeting(input: { audioKey durationSeconds title trackLayout conferenceRoom escalatedAtSeconds })
//                        -> the new meeting's id; the audio must have been uploaded for that key
// REST:
//   PUT  /uploads/{uploadId}            the meeting file (as a storage bucket takes it: no sign-in, the
//                                       address is the permission); 403 for an unknown address
//   POST /api/desktop/local-recordings  (Bearer) { rawTranscript, processedText, durationSeconds,
//                                       platform, languageCode, audioWavBase64? } -> { id }
// Test hooks:
//   GET  /test/meetings/{email}                    the account's meetings, newest last
//   GET  /test/meetings/{email}/{id}/audio          the uploaded file of one meeting
//   POST /test/meetings/{email}/free-seconds?used=N  set the free meeting seconds used
//   GET  /test/local-recordings/{email}            the on-device dictations the account keeps
namespace Rallavik.StubServer;

public static class MeetingsArea
{
    public const int FreeMeetingSeconds = 3600;

    private sealed record Upload(string AccountId, string AudioKey);

    public sealed record Meeting(string Id, string AudioKey, double DurationSeconds, string? Title, string? TrackLayout,
        string? ConferenceRoom, double? EscalatedAtSeconds, int AudioBytes, DateTime CreatedAt);

    public sealed record LocalRecording(string Id, string? RawTranscript, string ProcessedText, double DurationSeconds,
        string? Platform, string? LanguageCode, int AudioBytes, DateTime CreatedAt);

    // All under Store.Gate, keyed by account id.
    private static readonly Dictionary<string, Upload> PendingUploads = new();
    private static readonly Dictionary<string, byte[]> UploadedAudio = new();
    private static readonly Dictionary<string, List<Meeting>> Meetings = new();
    private static readonly Dictionary<string, double> FreeSecondsUsed = new();
    private static readonly Dictionary<string, List<LocalRecording>> LocalRecordings = new();

    public static void Map(WebApplication app)
    {
        Gql.Field("meetingAccess", call =>
        {
            var account = call.RequireAccount();
            lock (Store.Gate)
            {
                if (account.IsPaid)
                    return new { allowed = true, isFree = false, remainingFreeSeconds = (int?)null, reason = (string?)null };
                var left = (int)Math.Max(0, FreeMeetingSeconds - FreeSecondsUsed.GetValueOrDefault(account.Id));
                return left > 0
                    ? new { allowed = true, isFree = true, remainingFreeSeconds = (int?)left, reason = (string?)null }
                    : new { allowed = false, isFree = true, remainingFreeSeconds = (int?)0, reason = (string?)"Your free meeting minutes are used up." };
            }
        });

        Gql.Field("startMeetingUpload", call =>
        {
            var account = call.RequireAccount();
            var uploadId = Guid.NewGuid().ToString("N");
            var audioKey = $"meetings/{account.Id}/{uploadId}.m4a";
            lock (Store.Gate) PendingUploads[uploadId] = new Upload(account.Id, audioKey);
            var request = call.Http.Request;
            return new { uploadUrl = $"{request.Scheme}://{request.Host}/uploads/{uploadId}", audioKey };
        });

        app.MapPut("/uploads/{uploadId}", async (string uploadId, HttpRequest request) =>
        {
            Upload? upload;
            lock (Store.Gate) PendingUploads.Remove(uploadId, out upload);
            if (upload == null) return Results.StatusCode(StatusCodes.Status403Forbidden);
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            lock (Store.Gate) UploadedAudio[upload.AudioKey] = body.ToArray();
            Console.WriteLine($"[Meetings] Stored {body.Length} bytes as {upload.AudioKey}");
            return Results.Ok();
        });

        Gql.Field("finalizeMeeting", call =>
        {
            var account = call.RequireAccount();
            var input = call.Var("input") ?? throw new GqlError("input is required", "BAD_USER_INPUT");
            string? Text(string name) => input.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
            double? Number(string name) => input.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetDouble() : null;

            var audioKey = Text("audioKey") ?? throw new GqlError("audioKey is required", "BAD_USER_INPUT");
            var duration = Number("durationSeconds") ?? throw new GqlError("durationSeconds is required", "BAD_USER_INPUT");
            lock (Store.Gate)
            {
                // A key is the account's own only: it names the account it was handed to.
                if (!audioKey.StartsWith($"meetings/{account.Id}/", StringComparison.Ordinal) || !UploadedAudio.TryGetValue(audioKey, out var audio))
                    throw new GqlError("No audio was uploaded for that key", "BAD_USER_INPUT");
                var meeting = new Meeting(Guid.NewGuid().ToString("N"), audioKey, duration, Text("title"), Text("trackLayout"),
                    Text("conferenceRoom"), Number("escalatedAtSeconds"), audio.Length, DateTime.UtcNow);
                if (!Meetings.TryGetValue(account.Id, out var list)) Meetings[account.Id] = list = new();
                list.Add(meeting);
                if (!account.IsPaid) FreeSecondsUsed[account.Id] = FreeSecondsUsed.GetValueOrDefault(account.Id) + Math.Ceiling(duration);
                Console.WriteLine($"[Meetings] {account.Email} finalized {meeting.Id} ({duration:0} s, {meeting.TrackLayout ?? "no layout"})");
                return meeting.Id;
            }
        });

        app.MapPost("/api/desktop/local-recordings", async (HttpRequest request) =>
        {
            var account = Store.AccountFromRequest(request);
            if (account == null) return Results.Unauthorized();
            var body = await request.ReadFromJsonAsync<LocalRecordingBody>(Gql.Json);
            if (body == null || string.IsNullOrWhiteSpace(body.ProcessedText)) return Results.BadRequest("processedText is required");
            var audioBytes = 0;
            if (body.AudioWavBase64 != null)
            {
                try { audioBytes = Convert.FromBase64String(body.AudioWavBase64).Length; }
                catch (FormatException) { return Results.BadRequest("audioWavBase64 is not base64"); }
            }
            var recording = new LocalRecording(Guid.NewGuid().ToString("N"), body.RawTranscript, body.ProcessedText,
                body.DurationSeconds, body.Platform, body.LanguageCode, audioBytes, DateTime.UtcNow);
            lock (Store.Gate)
            {
                if (!LocalRecordings.TryGetValue(account.Id, out var list)) LocalRecordings[account.Id] = list = new();
                list.Add(recording);
            }
            Console.WriteLine($"[Meetings] {account.Email} synced an on-device dictation ({body.DurationSeconds:0} s)");
            return Results.Json(new { id = recording.Id }, Gql.Json);
        });

        app.MapGet("/test/meetings/{email}", (string email) => ForAccount(email, a => Meetings.GetValueOrDefault(a.Id) ?? []));
        app.MapGet("/test/meetings/{email}/{id}/audio", (string email, string id) =>
        {
            lock (Store.Gate)
            {
                var account = Store.Accounts.GetValueOrDefault(email);
                var meeting = account == null ? null : Meetings.GetValueOrDefault(account.Id)?.FirstOrDefault(m => m.Id == id);
                return meeting == null ? Results.NotFound() : Results.File(UploadedAudio[meeting.AudioKey], "audio/mp4");
            }
        });
        app.MapPost("/test/meetings/{email}/free-seconds", (string email, double used) =>
            ForAccount(email, a => FreeSecondsUsed[a.Id] = used));
        app.MapGet("/test/local-recordings/{email}", (string email) => ForAccount(email, a => LocalRecordings.GetValueOrDefault(a.Id) ?? []));
    }

    private sealed record LocalRecordingBody(string? RawTranscript, string? ProcessedText, double DurationSeconds,
        string? Platform, string? LanguageCode, string? AudioWavBase64);

    private static IResult ForAccount(string email, Func<Account, object> answer)
    {
        lock (Store.Gate)
            return Store.Accounts.TryGetValue(email, out var account) ? Results.Json(answer(account), Gql.Json) : Results.NotFound();
    }
}
