/*
 * Talks to the backend over HTTP for the Windows client: GraphQL queries and mutations posted to
 * the /graphql endpoint, plus REST calls for local recording uploads, the voice token and voice
 * device registration. One shared HttpClient carries every request except the meeting audio PUT,
 * and the bearer header that SetAuthToken sets applies to all later requests on it. GraphQL calls
 * go through one of two senders. SendQueryAsync logs any failure and returns null, so its callers
 * fall back to empty results. SendRawAsync throws on failure and returns a JsonDocument, which
 * callers pick apart with the Str and Bool helpers. Nested records carry the parsed results back
 * to callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Rallavik.Windows.Services.Voice;

namespace Rallavik.Windows.Services
{
    public class ApiService
    {
        /// <summary>
        /// Shared by every request except the meeting audio PUT. Its GraphQL BaseAddress and its
        /// Authorization header apply to the GraphQL posts, and the header also travels with the
        /// REST calls, which pass absolute URIs built from Config.ApiUrl.
        /// </summary>
        private readonly HttpClient _httpClient;

        public ApiService()
        {
            // BaseAddress is the GraphQL endpoint itself, not a folder, so the GraphQL senders
            // post to the empty relative URI "", which resolves to exactly this address.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(Config.ApiUrl + "/graphql")
            };
        }

        /// <summary>
        /// Changes the client's default header, so the token takes effect for every later request
        /// through _httpClient, GraphQL and REST alike; null removes the header rather than sending
        /// an empty bearer value.
        /// </summary>
        public void SetAuthToken(string token)
        {
            if (token != null)
            {
                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);
            }
            else
            {
                _httpClient.DefaultRequestHeaders.Authorization = null;
            }
        }

        public async Task<List<ModeInfo>> FetchModesAsync()
        {
            var query = new
            {
                query = @"
                query GetModes {
                    modes {
                        id
                        name
                        description
                        slug
                    }
                }"
            };
            var response = await SendQueryAsync<ModesResponse>(query);
            // SendQueryAsync turns transport and server failures into null, and a missing data or
            // modes field falls through here too, so callers get an empty list and cannot tell "no
            // modes" from a failed request.
            return response?.Data?.Modes ?? new List<ModeInfo>();
        }

        public async Task<UserSettings?> FetchUserSettingsAsync()
        {
            var query = new
            {
                query = @"
                query GetMe {
                    me {
                        filterFillerWords
                        cleanRumbles
                        structuredOutputModeId
                    }
                }"
            };
            var response = await SendQueryAsync<MeResponse>(query);
            // Null when the request failed, when the reply had no data, or when me was null.
            return response?.Data?.Me;
        }

        public async Task<string?> FetchSubscriptionTierAsync()
        {
            var query = new { query = "query { userSubscription { tier } }" };
            var response = await SendQueryAsync<SubscriptionResponse>(query);
            // The tier is lower-cased with the invariant culture so comparisons ignore case and
            // the machine's locale; for example "Pro" becomes "pro". Any failure along the way
            // yields null.
            return response?.Data?.UserSubscription?.Tier?.ToLowerInvariant();
        }

        public async Task UpdateUserSettingsAsync(bool filterFillerWords, bool cleanRumbles, string? structuredOutputModeId)
        {
            // The anonymous variables object takes its property names from the parameter names,
            // which is what makes them match $filterFillerWords, $cleanRumbles and
            // $structuredOutputModeId, so renaming a parameter changes the JSON key. A null mode
            // id goes out as JSON null. The reply is only checked by SendRawAsync, which throws on
            // HTTP or GraphQL errors, and is then disposed unread.
            var query = new
            {
                query = @"
                mutation UpdateSettings($filterFillerWords: Boolean!, $cleanRumbles: Boolean!, $structuredOutputModeId: String) {
                    updateUserSettings(filterFillerWords: $filterFillerWords, cleanRumbles: $cleanRumbles, structuredOutputModeId: $structuredOutputModeId) {
                        filterFillerWords
                        cleanRumbles
                        structuredOutputModeId
                    }
                }",
                variables = new { filterFillerWords, cleanRumbles, structuredOutputModeId }
            };
            (await SendRawAsync(query)).Dispose();
        }

        public async Task UploadLocalRecordingAsync(
            string? rawTranscript,
            string processedText,
            double durationSeconds,
            string? languageCode,
            byte[]? audioWav)
        {
            // A dictionary rather than an anonymous type lets audioWavBase64 be added only when
            // there is audio. The other keys are always present, and null values such as a missing
            // languageCode are sent as JSON null.
            var payload = new Dictionary<string, object?>
            {
                ["rawTranscript"] = rawTranscript,
                ["processedText"] = processedText,
                ["durationSeconds"] = durationSeconds,
                ["platform"] = "windows",
                ["languageCode"] = languageCode
            };
            if (audioWav != null)
            {
                // Base64 grows the payload by about a third: 3 MB of WAV becomes about 4 MB of
                // text in the JSON body.
                payload["audioWavBase64"] = Convert.ToBase64String(audioWav);
            }

            var json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The absolute URI bypasses the client's GraphQL BaseAddress, while the bearer header
            // from SetAuthToken still goes along.
            using var response = await _httpClient.PostAsync(new Uri(Config.ApiUrl + "/api/desktop/local-recordings"), content);
            // Failure throws with the status code and the raw reply body so the caller sees the
            // server's reason; on success the body is never read.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException($"Local recording upload answered {(int)response.StatusCode}: {body}");
            }
        }

        public async Task<string?> TransformTextAsync(string text, string style, string? modeId = null, string? targetLanguage = null)
        {
            var query = new
            {
                query = @"
                mutation TransformText($text: String!, $style: String!, $modeId: String, $targetLanguage: String) {
                    transformText(text: $text, style: $style, modeId: $modeId, targetLanguage: $targetLanguage)
                }",
                variables = new { text, style, modeId, targetLanguage }
            };
            // Null covers both a failed request and a reply without transformText; modeId and
            // targetLanguage go out as JSON null when not given.
            var response = await SendQueryAsync<TransformResponse>(query);
            return response?.Data?.TransformText;
        }

        /// <summary>GraphQL success data or null; keeps one place for the HTTP/GraphQL shape.</summary>
        private class GqlResponse<T>
        {
            /// <summary>
            /// Only data is mapped. A GraphQL errors array is ignored on this path, so an error
            /// reply with null data reads the same as an empty answer.
            /// </summary>
            [JsonPropertyName("data")] public T? Data { get; set; }
        }

        private class ModesResponse
        {
            [JsonPropertyName("modes")] public List<ModeInfo>? Modes { get; set; }
        }

        private class MeResponse
        {
            [JsonPropertyName("me")] public UserSettings? Me { get; set; }
        }

        private class TransformResponse
        {
            [JsonPropertyName("transformText")] public string? TransformText { get; set; }
        }

        private class SubscriptionResponse
        {
            [JsonPropertyName("userSubscription")] public UserSubscriptionInfo? UserSubscription { get; set; }

            public class UserSubscriptionInfo
            {
                [JsonPropertyName("tier")] public string? Tier { get; set; }
            }
        }

        // --- Custom words glossary --------------------------------------

        public async Task<List<CustomWord>> FetchCustomWordsAsync()
        {
            // Unlike the SendQueryAsync methods, failures here throw: HTTP and GraphQL errors come
            // from SendRawAsync, and GetProperty raises KeyNotFoundException when data or
            // customWords is absent.
            var root = (await SendRawAsync(new { query = "query { customWords { word heardAs } }" })).RootElement;
            return DecodeCustomWords(root.GetProperty("data").GetProperty("customWords"));
        }

        public async Task<List<CustomWord>> SaveCustomWordsAsync(IReadOnlyList<CustomWord> words)
        {
            // Each CustomWord is projected to a {word, heardAs} object shaped like
            // CustomWordInput. The list returned is the server's saved set, decoded again, not the
            // input echoed back.
            var query = new
            {
                query = "mutation SetCustomWords($words: [CustomWordInput!]!) { setCustomWords(words: $words) { word heardAs } }",
                variables = new { words = words.Select(w => new { word = w.Word, heardAs = w.HeardAs }).ToArray() }
            };
            var root = (await SendRawAsync(query)).RootElement;
            return DecodeCustomWords(root.GetProperty("data").GetProperty("setCustomWords"));
        }

        private static List<CustomWord> DecodeCustomWords(JsonElement array)
        {
            var words = new List<CustomWord>();
            // A null or non-array value, for example customWords being JSON null, yields an empty
            // list instead of throwing.
            if (array.ValueKind != JsonValueKind.Array) return words;
            foreach (var item in array.EnumerateArray())
            {
                var word = Str(item, "word");
                // An entry without a string word is dropped whole, heard-as forms included.
                if (word == null) continue;
                var heardAs = new List<string>();
                // heardAs is optional: missing or non-array gives an empty list, and non-string
                // members are skipped, so ["teh", 3] keeps only "teh".
                if (item.TryGetProperty("heardAs", out var heard) && heard.ValueKind == JsonValueKind.Array)
                    foreach (var s in heard.EnumerateArray())
                        if (s.ValueKind == JsonValueKind.String) heardAs.Add(s.GetString()!);
                words.Add(new CustomWord(word, heardAs));
            }
            return words;
        }

        // --- Meeting recording ----------------------------------------

        public record MeetingUploadTicket(string UploadUrl, string AudioKey);

        /// <summary>Whether a meeting would fit into what the user has left.</summary>
        public record MeetingAccess(bool Allowed, bool IsFree, int? RemainingFreeSeconds, string? Reason);

        public async Task<MeetingAccess?> FetchMeetingAccessAsync(TimeSpan timeout)
        {
            // Every exception is caught and logged, including a missing field from GetProperty and
            // GetInt32 on a non-integer, so the result is either a complete MeetingAccess or null.
            try
            {
                var request = SendRawAsync(new { query = "query { meetingAccess { allowed isFree remainingFreeSeconds reason } }" });
                // Races the request against the timeout. When the delay wins, the method stops
                // waiting and returns null; the request itself is not cancelled here.
                if (await Task.WhenAny(request, Task.Delay(timeout)) != request)
                {
                    Console.WriteLine("[ApiService] meetingAccess did not answer in time");
                    return null;
                }
                var root = (await request).RootElement;
                var access = root.GetProperty("data").GetProperty("meetingAccess");
                // remainingFreeSeconds and reason are optional, and a JSON null or absent value
                // becomes a C# null. allowed and isFree are required and throw into the catch when
                // missing.
                int? remaining = access.TryGetProperty("remainingFreeSeconds", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetInt32() : null;
                var reason = access.TryGetProperty("reason", out var reasonElement) && reasonElement.ValueKind == JsonValueKind.String
                    ? reasonElement.GetString()
                    : null;
                return new MeetingAccess(access.GetProperty("allowed").GetBoolean(), access.GetProperty("isFree").GetBoolean(), remaining, reason);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ApiService] meetingAccess failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Whether the user has any dictation minutes left. Null means no answer in time, a failed
        /// request, or a reply without a remaining count.
        /// </summary>
        public async Task<bool?> FetchHasDictationMinutesAsync(TimeSpan timeout)
        {
            try
            {
                var request = SendRawAsync(new { query = "query { dictationAccess { unlimited remainingMinutes } }" });
                if (await Task.WhenAny(request, Task.Delay(timeout)) != request)
                {
                    Console.WriteLine("[ApiService] dictationAccess did not answer in time");
                    return null;
                }
                var root = (await request).RootElement;
                var access = root.GetProperty("data").GetProperty("dictationAccess");
                // unlimited short-circuits to true before remainingMinutes is read.
                if (access.GetProperty("unlimited").GetBoolean()) return true;
                // Traces: remainingMinutes 12 gives true, 0 or a negative count gives false, and
                // null or absent gives null.
                return access.TryGetProperty("remainingMinutes", out var minutes) && minutes.ValueKind == JsonValueKind.Number
                    ? minutes.GetInt32() > 0
                    : null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ApiService] dictationAccess failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>Reserve an upload URL.</summary>
        public async Task<MeetingUploadTicket> StartMeetingUploadAsync()
        {
            // Throws on HTTP, GraphQL or missing-field failures. uploadUrl feeds
            // UploadMeetingAudioAsync and audioKey feeds FinalizeMeetingAsync.
            var root = (await SendRawAsync(new { query = "mutation { startMeetingUpload { uploadUrl audioKey } }" })).RootElement;
            var ticket = root.GetProperty("data").GetProperty("startMeetingUpload");
            return new MeetingUploadTicket(ticket.GetProperty("uploadUrl").GetString()!, ticket.GetProperty("audioKey").GetString()!);
        }

        /// <summary>PUT the file to storage over a client of its own — it is large, and it is not our API.</summary>
        public async Task UploadMeetingAudioAsync(string filePath, string uploadUrl)
        {
            // A fresh client sends none of _httpClient's default headers to the storage URL, the
            // bearer token included. The ten-minute timeout replaces HttpClient's default of 100
            // seconds to leave room for large files.
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // The file is streamed from disk rather than loaded into memory, and the stream stays
            // open until the PUT completes.
            await using var stream = File.OpenRead(filePath);
            using var content = new StreamContent(stream);
            // The content type is fixed to audio/mp4 whatever the file's extension.
            content.Headers.ContentType = new MediaTypeHeaderValue("audio/mp4");
            using var response = await client.PutAsync(uploadUrl, content);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException($"Meeting upload answered {(int)response.StatusCode}: {body}");
            }
        }

        /// <summary>
        /// Start the transcription. The answer is the id of the meeting the backend creates.
        /// </summary>
        public async Task<string?> FinalizeMeetingAsync(string audioKey, double durationSeconds, string? title,
            string? conferenceRoom = null, double? escalatedAtSeconds = null, string? trackLayout = null)
        {
            // Only audioKey and durationSeconds are always sent. Optional fields are left out of
            // the input object entirely rather than sent as null.
            var input = new Dictionary<string, object?>
            {
                ["audioKey"] = audioKey,
                ["durationSeconds"] = durationSeconds
            };
            // Whitespace-only strings count as absent, so a title of "  " is not sent.
            if (!string.IsNullOrWhiteSpace(title)) input["title"] = title;
            if (!string.IsNullOrWhiteSpace(trackLayout)) input["trackLayout"] = trackLayout;
            if (!string.IsNullOrWhiteSpace(conferenceRoom))
            {
                input["conferenceRoom"] = conferenceRoom;
                // escalatedAtSeconds is sent only together with a conference room; given without
                // one, it is dropped.
                if (escalatedAtSeconds.HasValue) input["escalatedAtSeconds"] = escalatedAtSeconds;
            }

            var root = (await SendRawAsync(new
            {
                query = "mutation FinalizeMeeting($input: FinalizeMeetingInput!) { finalizeMeeting(input: $input) }",
                variables = new { input }
            })).RootElement;
            // GetString returns null when finalizeMeeting is JSON null, and throws when it is some
            // other non-string kind.
            return root.GetProperty("data").GetProperty("finalizeMeeting").GetString();
        }

        // --- Phone: verified numbers and the caller's token --------------

        /// <summary>
        /// What the backend believes about the current user's phone setup. outgoingCallerIdVerified
        /// tells whether outgoing calls can show the user's own number.
        /// </summary>
        public record PhoneStatus(bool PhoneVerified, bool OutgoingCallerIdVerified);

        public async Task<PhoneStatus?> FetchPhoneStatusAsync()
        {
            var root = (await SendRawAsync(new { query = "query { getMyPhoneStatus { phoneVerified outgoingCallerIdVerified } }" })).RootElement;
            var status = root.GetProperty("data").GetProperty("getMyPhoneStatus");
            // Bool reads anything but JSON true as false, so a missing flag means not verified.
            // Only a missing data or getMyPhoneStatus throws.
            return new PhoneStatus(Bool(status, "phoneVerified"), Bool(status, "outgoingCallerIdVerified"));
        }

        /// <summary>The Twilio access token the phone needs to place and receive calls.</summary>
        public async Task<string?> FetchTwilioTokenAsync()
            => (await FetchVoiceTokenAsync()).Token;

        /// <summary>The token beside the engines the backend allows for it.</summary>
        public async Task<VoiceToken> FetchVoiceTokenAsync()
        {
            // The token endpoint is a REST POST with an empty JSON object, carrying the bearer
            // header set by SetAuthToken.
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(new Uri(Config.ApiUrl + "/api/twilio/token"), content);
            // The body is read before the status is checked because an error message in it takes
            // precedence.
            var body = await response.Content.ReadAsStringAsync();

            // An { "error": "..." } answer wins over the status code, even when the answer is
            // otherwise unreadable.
            JsonDocument? json = null;
            // An unparseable body leaves json null instead of throwing, so the status check below
            // decides.
            try { json = JsonDocument.Parse(body); } catch { }
            using var _ = json; // document is the source of the elements below; dispose it on every path.
            // For example, a 403 with {"error":"no number"} throws InvalidOperationException("no
            // number"), while a 500 with an HTML page throws HttpRequestException.
            if (json != null && json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
            {
                throw new InvalidOperationException(error.GetString()!);
            }
            if (!response.IsSuccessStatusCode || json == null)
            {
                throw new HttpRequestException($"Rallavik answered {(int)response.StatusCode} for the voice token");
            }

            // token is tried before accessToken and the first string value wins. VoiceEngines.Read
            // gets the same root object while the document is still alive.
            foreach (var name in new[] { "token", "accessToken" })
            {
                if (json.RootElement.TryGetProperty(name, out var token) && token.ValueKind == JsonValueKind.String)
                {
                    return new VoiceToken(token.GetString()!, VoiceEngines.Read(json.RootElement));
                }
            }
            // A successful reply with neither field, or with non-string values in them, ends here.
            throw new InvalidOperationException("The voice token was not in the reply");
        }

        /// <summary>
        /// The device names itself and what it means. <paramref name="body"/> is sent verbatim,
        /// because re-serialising it would break what its signature covers.
        /// </summary>
        public Task<RegistrationReply> RegisterVoiceDeviceAsync(string body, CancellationToken ct = default)
            => SendVoiceRegistrationAsync(HttpMethod.Post, "/api/voice/v1/registrations", body, ct);

        /// <summary>Flip receiveCalls without re-asserting the instance.</summary>
        public Task<RegistrationReply> SetVoiceReceiveCallsAsync(string deviceId, bool receiveCalls, CancellationToken ct = default)
            => SendVoiceRegistrationAsync(new HttpMethod("PATCH"), VoiceRegistrations.DevicePath(deviceId),
                VoiceRegistrations.ReceiveCallsBody(receiveCalls), ct);

        /// <summary>Sign this device out.</summary>
        public async Task UnregisterVoiceDeviceAsync(string deviceId, CancellationToken ct = default)
        {
            // Only the status is checked; a successful reply body is not read.
            using var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(Config.ApiUrl + VoiceRegistrations.DevicePath(deviceId)));
            using var response = await SendVoiceAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                throw VoiceRegistrations.ErrorFor((int)response.StatusCode, await response.Content.ReadAsStringAsync(), null);
            }
        }

        private async Task<RegistrationReply> SendVoiceRegistrationAsync(HttpMethod method, string path, string body, CancellationToken ct)
        {
            // The caller's body string goes out as is; nothing here re-serialises it.
            using var request = new HttpRequestMessage(method, new Uri(Config.ApiUrl + path))
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            using var response = await SendVoiceAsync(request, ct);
            // The text is read before the status check so the error path and the parser see the
            // same body.
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw VoiceRegistrations.ErrorFor((int)response.StatusCode, text, null);
            }

            // ParseReply signals failure by returning null, with a description in its out
            // parameter that goes into the exception detail.
            var reply = VoiceRegistrations.ParseReply(text, out var problem);
            if (reply == null)
            {
                // A registrar that changed its answer reads as a failure, not as success.
                throw new VoiceRegistrationException(VoiceRegistrationError.MalformedReply, detail:
                    "the registrar's answer did not read: " + problem, status: (int)response.StatusCode);
            }
            return reply;
        }

        /// <summary>One bounded clock over the whole exchange; 20s is the client's budget.</summary>
        private async Task<HttpResponseMessage> SendVoiceAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Accept is added per request rather than on the shared client, so it affects only the
            // voice registration calls.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Linking keeps the caller's token in force while adding the 20-second limit;
            // whichever fires first cancels the send.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            try
            {
                return await _httpClient.SendAsync(request, timeout.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Transport failures and cancellations, whether from the 20-second limit or the
                // caller's own token, are rethrown as the exception from
                // VoiceRegistrations.ErrorFor with no status or body. Callers therefore do not
                // receive a bare TaskCanceledException.
                throw VoiceRegistrations.ErrorFor(null, null, ex.Message);
            }
        }

        public sealed record VoiceToken(string Token, VoiceEngines Engines);

        // --- Contacts and recent calls ----------------------------------

        public record Contact(string Id, string PhoneNumber, string? Name)
        {
            /// <summary>The name when there is one, the number otherwise — what the UI shows.</summary>
            public string Label => string.IsNullOrEmpty(Name) ? PhoneNumber : Name!;
        }

        /// <summary>
        /// FetchRecentCallsAsync derives Missed and OpenCallBack from direction, callStatus and
        /// suggestedActions. CreatedAt is in UTC.
        /// </summary>
        public record RecentCall(string Number, bool Outgoing, bool Missed, DateTime CreatedAt, bool OpenCallBack);

        /// <summary>
        /// Status defaults to "in-progress" and otherwise holds the backend's string as given.
        /// </summary>
        public record MeetingParticipant(string CallSid, string PhoneNumber, string? ContactName, string Status = "in-progress")
        {
            public string Label => string.IsNullOrEmpty(ContactName) ? PhoneNumber : ContactName!;

            /// <summary>
            /// Hyphens become spaces for display, so "no-answer" shows as "no answer".
            /// </summary>
            public string StatusLabel => Status.Replace('-', ' ');

            /// <summary>
            /// IsLive and IsDone are exact, case-sensitive matches; any other status value is
            /// neither.
            /// </summary>
            public bool IsLive => Status == "in-progress";

            public bool IsDone => Status == "completed";
        }

        public async Task<List<Contact>> FetchContactsAsync()
        {
            var document = await SendRawAsync(new { query = "query { contacts { id phoneNumber name } }" });
            var contacts = new List<Contact>();
            // Throws when data or contacts is missing, or when contacts is not an array.
            var items = document.RootElement.GetProperty("data").GetProperty("contacts");
            foreach (var item in items.EnumerateArray())
            {
                var number = Str(item, "phoneNumber");
                // Entries without a phone number are skipped. A missing id falls back to the
                // number, so Id is never null.
                if (!string.IsNullOrEmpty(number))
                    contacts.Add(new Contact(Str(item, "id") ?? number, number, Str(item, "name")));
            }
            return contacts;
        }

        /// <summary>
        /// Numbers called before. Not a call log — only calls whose recording reached the backend
        /// appear, so empty does not mean never.
        /// </summary>
        public async Task<List<RecentCall>> FetchRecentCallsAsync()
        {
            // Asks for the 50 newest phone_call recordings; older calls never appear in the list.
            var root = (await SendRawAsync(new
            {
                query = "query { recordings(limit: 50, source: \"phone_call\", sortBy: \"createdAt\", sortOrder: \"desc\") { items { callerNumber calleeNumber direction callStatus createdAt suggestedActions { kind status } } } }"
            })).RootElement;

            var calls = new List<RecentCall>();
            var items = root.GetProperty("data").GetProperty("recordings").GetProperty("items");
            foreach (var item in items.EnumerateArray())
            {
                // direction is lower-cased and tested by prefix, so "OUTBOUND" and "outgoing" both
                // count as outgoing.
                var direction = (Str(item, "direction") ?? "").ToLowerInvariant();
                var outgoing = direction.StartsWith("out");
                // Outgoing calls show the callee, falling back to the caller when calleeNumber is
                // absent; every other direction, "missed" included, shows the caller.
                var number = (outgoing ? Str(item, "calleeNumber") : null) ?? Str(item, "callerNumber") ?? "";
                var created = Str(item, "createdAt");
                // Rows without a number or a parseable createdAt are skipped. AssumeUniversal
                // treats a timestamp without an offset as UTC, and AdjustToUniversal converts, so
                // 12:00 at +02:00 becomes 10:00 UTC.
                if (string.IsNullOrEmpty(number) || created == null || !DateTime.TryParse(created, null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                        out var at)) continue;

                var status = (Str(item, "callStatus") ?? "").ToLowerInvariant();

                // Backend recording actions: a "call_back" the backend suggests but the user has
                // not taken yet. Turns a missed-call row into a one-action callback opportunity.
                var openCallBack = false;
                if (item.TryGetProperty("suggestedActions", out var suggested) && suggested.ValueKind == JsonValueKind.Array)
                {
                    foreach (var act in suggested.EnumerateArray())
                    {
                        // One matching action is enough to set the flag, and later entries cannot
                        // clear it.
                        if (Str(act, "kind") == "call_back" && Str(act, "status") == "suggested")
                        {
                            openCallBack = true;
                        }
                    }
                }

                // A row is missed when direction is "missed" or callStatus is "missed" or
                // "no-answer", so an outgoing call with status no-answer is both outgoing and
                // missed.
                calls.Add(new RecentCall(number, outgoing,
                    direction == "missed" || status == "missed" || status == "no-answer", at, openCallBack));
            }
            return calls;
        }

        /// <summary>Claim the meeting room.</summary>
        public async Task<bool> StartMeetingSessionAsync(string conferenceRoom)
        {
            var root = (await SendRawAsync(new
            {
                query = "mutation S($conferenceRoom: String!) { startMeetingSession(conferenceRoom: $conferenceRoom) }",
                variables = new { conferenceRoom }
            })).RootElement;
            // True only when startMeetingSession is JSON true; false, null and a missing field all
            // read as false. HTTP and GraphQL errors throw instead.
            return Bool(root.GetProperty("data"), "startMeetingSession");
        }

        public async Task HeartbeatMeetingSessionAsync(string conferenceRoom)
        {
            // Heartbeat and end never throw: failures are logged and dropped, so a failed
            // heartbeat does not interrupt the caller.
            try
            {
                await SendRawAsync(new { query = "mutation H($conferenceRoom: String!) { heartbeatMeetingSession(conferenceRoom: $conferenceRoom) }", variables = new { conferenceRoom } });
            }
            catch (Exception ex) { Console.WriteLine("[ApiService] Heartbeat failed: " + ex.Message); }
        }

        public async Task EndMeetingSessionAsync(string conferenceRoom)
        {
            try
            {
                await SendRawAsync(new { query = "mutation E($conferenceRoom: String!) { endMeetingSession(conferenceRoom: $conferenceRoom) }", variables = new { conferenceRoom } });
            }
            catch (Exception ex) { Console.WriteLine("[ApiService] End session failed: " + ex.Message); }
        }

        public async Task<bool> AddMeetingParticipantAsync(string room, string phoneNumber)
        {
            var root = (await SendRawAsync(new
            {
                query = "mutation A($room: String!, $phoneNumber: String!) { addMeetingParticipant(room: $room, phoneNumber: $phoneNumber) }",
                variables = new { room, phoneNumber }
            })).RootElement;
            // The room mutations return their boolean through Bool, while errors from SendRawAsync
            // propagate.
            return Bool(root.GetProperty("data"), "addMeetingParticipant");
        }

        public async Task<bool> RemoveMeetingParticipantAsync(string room, string participantCallSid)
        {
            var root = (await SendRawAsync(new
            {
                query = "mutation R($room: String!, $participantCallSid: String!) { removeMeetingParticipant(room: $room, participantCallSid: $participantCallSid) }",
                variables = new { room, participantCallSid }
            })).RootElement;
            return Bool(root.GetProperty("data"), "removeMeetingParticipant");
        }

        /// <summary>The roster Twilio knows.</summary>
        public async Task<List<MeetingParticipant>> MeetingParticipantsAsync(string room)
        {
            var root = (await SendRawAsync(new
            {
                query = "query P($room: String!) { meetingParticipants(room: $room) { callSid phoneNumber contactName status } }",
                variables = new { room }
            })).RootElement;
            // The room roster and the call roster share the Participants mapping.
            return Participants(root.GetProperty("data").GetProperty("meetingParticipants"));
        }

        public async Task<bool> AddCallParticipantAsync(string callSid, string phoneNumber)
        {
            var root = (await SendRawAsync(new
            {
                query = "mutation A($callSid: String!, $phoneNumber: String!) { addCallParticipant(callSid: $callSid, phoneNumber: $phoneNumber) }",
                variables = new { callSid, phoneNumber }
            })).RootElement;
            // Call participants mirror the room methods but are keyed by the call's callSid
            // instead of a room name.
            return Bool(root.GetProperty("data"), "addCallParticipant");
        }

        public async Task<bool> RemoveCallParticipantAsync(string callSid, string participantCallSid)
        {
            var root = (await SendRawAsync(new
            {
                query = "mutation R($callSid: String!, $participantCallSid: String!) { removeCallParticipant(callSid: $callSid, participantCallSid: $participantCallSid) }",
                variables = new { callSid, participantCallSid }
            })).RootElement;
            return Bool(root.GetProperty("data"), "removeCallParticipant");
        }

        public async Task<List<MeetingParticipant>> CallParticipantsAsync(string callSid)
        {
            var root = (await SendRawAsync(new
            {
                query = "query P($callSid: String!) { callParticipants(callSid: $callSid) { callSid phoneNumber contactName status } }",
                variables = new { callSid }
            })).RootElement;
            return Participants(root.GetProperty("data").GetProperty("callParticipants"));
        }

        // One mapping for both roster shapes — they are the same record over GraphQL.
        private static List<MeetingParticipant> Participants(JsonElement array)
        {
            var list = new List<MeetingParticipant>();
            // A null or non-array value gives an empty list.
            if (array.ValueKind != JsonValueKind.Array) return list;
            foreach (var p in array.EnumerateArray())
            {
                var callSid = Str(p, "callSid");
                var number = Str(p, "phoneNumber");
                var status = Str(p, "status");
                // An entry missing callSid, phoneNumber or status is skipped; contactName is
                // optional.
                if (callSid != null && number != null && status != null)
                    list.Add(new MeetingParticipant(callSid, number, Str(p, "contactName"), status));
            }
            return list;
        }

        /// <summary>
        /// Returns null for a non-object element, a missing property or a non-string value, so
        /// {"word": 5} yields null rather than "5".
        /// </summary>
        private static string? Str(JsonElement element, string name)
            => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        /// <summary>
        /// Only JSON true returns true; false, null, a missing property and the string "true" all
        /// return false.
        /// </summary>
        private static bool Bool(JsonElement element, string name)
            => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Returns a JsonDocument that the caller owns and must dispose; every error path throws
        /// instead of returning null.
        /// </summary>
        private async Task<JsonDocument> SendRawAsync(object query)
        {
            var json = JsonSerializer.Serialize(query);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync("", content);
            var body = await response.Content.ReadAsStringAsync();
            // The body is read but left out of this message.
            if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Rallavik answered {(int)response.StatusCode}");
            var document = JsonDocument.Parse(body);
            // A 200 reply can still carry GraphQL errors, and any non-empty errors array fails the
            // call even when data is also present.
            if (document.RootElement.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0)
            {
                // Only the first error's message is surfaced; without one, the generic text is
                // used.
                var message = errors[0].TryGetProperty("message", out var m) ? m.GetString() : null;
                // Disposed before throwing because the caller never receives this document.
                document.Dispose();
                throw new InvalidOperationException(message ?? "The request was refused");
            }
            return document;
        }

        /// <summary>
        /// Counterpart to SendRawAsync: every failure, from an HTTP status to an exception while
        /// serialising, sending or deserialising, is logged and turned into null.
        /// </summary>
        private async Task<GqlResponse<T>?> SendQueryAsync<T>(object query)
        {
            try
            {
                var json = JsonSerializer.Serialize(query);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await _httpClient.PostAsync("", content);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"[ApiService] HTTP Error {response.StatusCode}: {error}");
                    return null;
                }

                var responseJson = await response.Content.ReadAsStringAsync();
                // Only data is deserialised, and the JsonPropertyName attributes make the property
                // names match case-sensitively.
                return JsonSerializer.Deserialize<GqlResponse<T>>(responseJson);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ApiService] Error: " + ex.Message);
                return null;
            }
        }
    }
}
