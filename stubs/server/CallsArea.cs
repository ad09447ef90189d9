// Stands in for the Rallavik cloud's calls: the phone status, contacts and call history, the voice
// token, the Rallavik Voice device records, the meeting phone line and people added to calls, and
// the Twilio side that the WebView2 stand-in (stubs/WebView2/VoicePage.cs) places, joins, answers
// and ends calls through. Calls are state in memory; the far end of a call is played by the server
// (it answers an outgoing call after RingSeconds, a caller gives up after GiveUpSeconds).
//
// GraphQL root fields (Bearer session token):
//   getMyPhoneStatus        { phoneVerified outgoingCallerIdVerified }  false until a test hook sets them
//   contacts                [{ id phoneNumber name }]
//   recordings(limit, source: "phone_call") { items { callerNumber calleeNumber direction callStatus
//                           createdAt suggestedActions { kind status } } }  finished calls, newest first;
//                           a missed incoming call carries an open "call_back" until that number is called
//   addCallParticipant(callSid, phoneNumber) -> bool    rings a number onto a live call; false for a
//                           number that cannot be called, a call that is not live, or the free plan
//   removeCallParticipant(callSid, participantCallSid) -> bool
//   callParticipants(callSid) [{ callSid phoneNumber contactName status }]  the other end and added people
//   startMeetingSession(conferenceRoom) -> bool  false on the free plan ("not available on this plan")
//   heartbeatMeetingSession / endMeetingSession(conferenceRoom) -> bool
//   addMeetingParticipant(room, phoneNumber) / removeMeetingParticipant(room, participantCallSid) -> bool
//   meetingParticipants(room) [{ callSid phoneNumber contactName status }]
// REST (RALLAVIK_API_URL):
//   POST /api/twilio/token   -> { token, identity, voice: { v: 1, incoming: [...], outgoing } }; 401 {error}
//                           signed out, 403 {error} while the phone is not verified. The token is a
//                           JWT (exp one hour on) that only this server accepts.
//   POST   /api/voice/v1/registrations  {deviceId, platform, osVersion, receiveCalls, appVersion,
//                           sdkVersion, debugBuild} -> { deviceId, receiveCalls, presence }; presence is a
//                           grant { ticket, signal, expiresAt, refreshAt } only when "rallavik" is among
//                           the account's incoming engines, else null
//   PATCH  /api/voice/v1/registrations/{deviceId}  {receiveCalls} -> the same shape; 404 when unknown
//   DELETE /api/voice/v1/registrations/{deviceId}  -> 204; 404 when unknown
//   Errors are { code, message } with 401 (no session), 400 (bad body), 404 (unknown device).
// Twilio side ("Authorization: Bearer <voice token>"; 401 { code: 20101|20104, name, message }):
//   POST /twilio/devices/register | /twilio/devices/unregister   this identity takes incoming calls or not
//   POST /twilio/devices/invite    -> { sid, from } of a call ringing this identity (handed out once), or {}
//   POST /twilio/calls  { params: { To } | { meetingConference } } -> { sid, status }. A number that is
//                           not E.164 or is on the refused list fails (status "failed", errorCode
//                           13224/13225, errorMessage); joining a room that is not open fails likewise
//   GET  /twilio/calls/{sid}  -> { sid, status, errorCode, errorMessage }; status ringing, in-progress,
//                           completed, busy, no-answer, canceled or failed
//   POST /twilio/calls/{sid}/answer | /reject | /end
// Test hooks:
//   POST /test/accounts/{email}/phone?verified=true&callerId=true   set what getMyPhoneStatus says
//   POST /test/accounts/{email}/contacts?number=+44...&name=Ann      add a contact
//   POST /test/accounts/{email}/ring?from=+44...   ring the account's registered PC -> { sid }
//                           (409 when no device is registered)
//   POST /test/accounts/{email}/voice-engines?incoming=twilio,rallavik&outgoing=twilio  the voice block
//   GET  /test/accounts/{email}/calls   every call of the account { sid direction from to room status }
//   POST /test/calls/{sid}/hangup       the far end (or the caller) hangs up
//   POST /test/refuse?number=+44...     calls to that number fail with a reason from now on
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Rallavik.StubServer;

public static class CallsArea
{
    public const double RingSeconds = 1.5;
    public const double GiveUpSeconds = 30;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Line> Lines = new();
    private static readonly Dictionary<string, (string AccountId, DateTimeOffset Expires)> VoiceTokens = new();
    private static readonly Dictionary<string, Call> Calls = new();
    private static readonly Dictionary<string, Room> Rooms = new();
    private static readonly HashSet<string> Refused = new();

    /// <summary>One account's phone: its status, address book, history, devices and voice block.</summary>
    private sealed class Line
    {
        public bool PhoneVerified, CallerIdVerified, TwilioRegistered;
        public List<(string Id, string Number, string? Name)> Contacts = new();
        public List<Recording> History = new();
        public Dictionary<string, bool> Devices = new();
        public string[] Incoming = ["twilio"];
        public string Outgoing = "twilio";
    }

    private sealed class Recording
    {
        public string? CallerNumber, CalleeNumber;
        public string Direction = "", CallStatus = "";
        public DateTime CreatedAt;
        public string? CallBack;
    }

    private sealed class Call
    {
        public string Sid = NewSid(), AccountId = "", Direction = "", Status = "ringing";
        public string? From, To, Room, ErrorMessage;
        public int? ErrorCode;
        public DateTime CreatedAt = DateTime.UtcNow;
        public bool Answered, Delivered, Recorded;
        public List<Call> Legs = new();
    }

    private sealed class Room
    {
        public string AccountId = "";
        public bool Ended;
        public List<Call> Legs = new();
    }

    public static void Map(WebApplication app)
    {
        MapGraphQl();
        MapToken(app);
        MapRegistrations(app);
        MapTwilio(app);
        MapTestHooks(app);
    }

    // ------------------------------------------------------------------ GraphQL

    private static void MapGraphQl()
    {
        Gql.Field("getMyPhoneStatus", call =>
        {
            var line = LineOf(call.RequireAccount());
            lock (Gate) return new { phoneVerified = line.PhoneVerified, outgoingCallerIdVerified = line.CallerIdVerified };
        });

        Gql.Field("contacts", call =>
        {
            var line = LineOf(call.RequireAccount());
            lock (Gate) return line.Contacts.Select(c => new { id = c.Id, phoneNumber = c.Number, name = c.Name }).ToList();
        });

        Gql.Field("recordings", call =>
        {
            var line = LineOf(call.RequireAccount());
            var source = Argument(call, "source") ?? "phone_call";
            var limit = int.TryParse(Argument(call, "limit"), out var n) ? n : 50;
            lock (Gate)
            {
                Tick();
                var items = source != "phone_call"
                    ? []
                    : line.History.OrderByDescending(r => r.CreatedAt).Take(limit).Select(r => new
                    {
                        callerNumber = r.CallerNumber,
                        calleeNumber = r.CalleeNumber,
                        direction = r.Direction,
                        callStatus = r.CallStatus,
                        createdAt = r.CreatedAt.ToString("O"),
                        suggestedActions = r.CallBack is null ? [] : new[] { new { kind = "call_back", status = r.CallBack } },
                    }).ToList<object>();
                return new { items };
            }
        });

        Gql.Field("addCallParticipant", call =>
        {
            var account = call.RequireAccount();
            lock (Gate)
            {
                Tick();
                var main = OwnCall(account, call.String("callSid"));
                return main is { Status: "in-progress" } && account.IsPaid && AddLeg(main.Legs, account, call.String("phoneNumber"));
            }
        });

        Gql.Field("removeCallParticipant", call =>
        {
            var account = call.RequireAccount();
            lock (Gate) return OwnCall(account, call.String("callSid")) is { } main && EndLeg(main.Legs, call.String("participantCallSid"));
        });

        Gql.Field("callParticipants", call =>
        {
            var account = call.RequireAccount();
            lock (Gate)
            {
                Tick();
                if (OwnCall(account, call.String("callSid")) is not { } main) return new List<object>();
                // The other end of the call is the first participant, then the people added to it.
                var far = new Call { Sid = main.Sid, To = main.Direction == "inbound" ? main.From : main.To, Status = main.Status };
                return Roster(account, main.Room is null ? main.Legs.Prepend(far) : main.Legs);
            }
        });

        Gql.Field("startMeetingSession", call =>
        {
            var account = call.RequireAccount();
            var room = call.String("conferenceRoom") ?? throw new GqlError("conferenceRoom is required", "BAD_USER_INPUT");
            // The meeting line is part of the paid plans.
            if (!account.IsPaid) return false;
            lock (Gate)
            {
                if (Rooms.TryGetValue(room, out var existing) && existing.AccountId != account.Id) return false;
                Rooms[room] = new Room { AccountId = account.Id };
                return true;
            }
        });

        Gql.Field("heartbeatMeetingSession", call =>
        {
            var account = call.RequireAccount();
            lock (Gate)
            {
                Tick();
                return OwnRoom(account, call.String("conferenceRoom")) is { Ended: false };
            }
        });

        Gql.Field("endMeetingSession", call =>
        {
            var account = call.RequireAccount();
            lock (Gate)
            {
                if (OwnRoom(account, call.String("conferenceRoom")) is not { } room) return false;
                EndRoom(room);
                return true;
            }
        });

        Gql.Field("addMeetingParticipant", call =>
        {
            var account = call.RequireAccount();
            lock (Gate)
            {
                Tick();
                return OwnRoom(account, call.String("room")) is { Ended: false } room && AddLeg(room.Legs, account, call.String("phoneNumber"));
            }
        });

        Gql.Field("removeMeetingParticipant", call =>
        {
            var account = call.RequireAccount();
            lock (Gate) return OwnRoom(account, call.String("room")) is { } room && EndLeg(room.Legs, call.String("participantCallSid"));
        });

        Gql.Field("meetingParticipants", call =>
        {
            var account = call.RequireAccount();
            lock (Gate)
            {
                Tick();
                // The PC's own line into the room is not a participant.
                return OwnRoom(account, call.String("room")) is { } room
                    ? Roster(account, room.Legs.Where(l => l.Direction == "outbound-dial"))
                    : new List<object>();
            }
        });
    }

    // ------------------------------------------------------------------ voice token

    private static void MapToken(WebApplication app) => app.MapPost("/api/twilio/token", (HttpRequest request) =>
    {
        if (Store.AccountFromRequest(request) is not { } account)
            return Results.Json(new { error = "Not signed in" }, statusCode: 401);
        var line = LineOf(account);
        lock (Gate)
        {
            if (!line.PhoneVerified)
                return Results.Json(new { error = "Verify your phone number on the website to make and take calls." }, statusCode: 403);
            var expires = DateTimeOffset.UtcNow.AddHours(1);
            var token = string.Join('.', B64("{\"alg\":\"HS256\",\"typ\":\"JWT\",\"cty\":\"twilio-fpa;v=1\"}"),
                B64(JsonSerializer.Serialize(new { sub = "stand-in", exp = expires.ToUnixTimeSeconds(), grants = new { identity = account.Id } })),
                B64(Convert.ToHexString(RandomNumberGenerator.GetBytes(16))));
            VoiceTokens[token] = (account.Id, expires);
            return Results.Json(new { token, identity = account.Id, voice = new { v = 1, incoming = line.Incoming, outgoing = line.Outgoing } });
        }
    });

    // ------------------------------------------------------------------ Rallavik Voice devices

    private static void MapRegistrations(WebApplication app)
    {
        const string path = "/api/voice/v1/registrations";
        app.MapPost(path, async (HttpRequest request) =>
        {
            if (Store.AccountFromRequest(request) is not { } account) return Refuse(401, 20101, "No session");
            var body = await ReadBody(request);
            var deviceId = body?["deviceId"] is JsonValue d && d.TryGetValue(out string? id) ? id : null;
            var receive = body?["receiveCalls"] is JsonValue r && r.TryGetValue(out bool on) && on;
            if (string.IsNullOrEmpty(deviceId) || body?["osVersion"] is null) return Refuse(400, 31400, "deviceId and osVersion are required");
            var line = LineOf(account);
            lock (Gate) line.Devices[deviceId] = receive;
            return Results.Json(Registration(line, deviceId, receive));
        });

        app.MapMethods(path + "/{deviceId}", ["PATCH"], async (HttpRequest request, string deviceId) =>
        {
            if (Store.AccountFromRequest(request) is not { } account) return Refuse(401, 20101, "No session");
            var body = await ReadBody(request);
            if (body?["receiveCalls"] is not JsonValue r || !r.TryGetValue(out bool on)) return Refuse(400, 31400, "receiveCalls is required");
            var line = LineOf(account);
            lock (Gate)
            {
                if (!line.Devices.ContainsKey(deviceId)) return Refuse(404, 53001, "This device is not registered");
                line.Devices[deviceId] = on;
            }
            return Results.Json(Registration(line, deviceId, on));
        });

        app.MapDelete(path + "/{deviceId}", (HttpRequest request, string deviceId) =>
        {
            if (Store.AccountFromRequest(request) is not { } account) return Refuse(401, 20101, "No session");
            var line = LineOf(account);
            lock (Gate) return line.Devices.Remove(deviceId) ? Results.NoContent() : Refuse(404, 53001, "This device is not registered");
        });
    }

    private static object Registration(Line line, string deviceId, bool receiveCalls)
    {
        var now = DateTimeOffset.UtcNow;
        var presence = line.Incoming.Contains("rallavik")
            ? new { ticket = "tk_" + NewSid(), signal = "sg_" + NewSid(), expiresAt = now.AddHours(1).ToUnixTimeSeconds(), refreshAt = now.AddMinutes(45).ToUnixTimeSeconds() }
            : null;
        return new { deviceId, receiveCalls, presence };
    }

    // ------------------------------------------------------------------ Twilio side

    private static void MapTwilio(WebApplication app)
    {
        app.MapPost("/twilio/devices/register", (HttpRequest request) => WithToken(request, line =>
        {
            line.TwilioRegistered = true;
            return Results.Json(new { registered = true });
        }));

        app.MapPost("/twilio/devices/unregister", (HttpRequest request) => WithToken(request, line =>
        {
            line.TwilioRegistered = false;
            return Results.Json(new { registered = false });
        }));

        app.MapPost("/twilio/devices/invite", (HttpRequest request) => WithToken(request, (line, accountId) =>
        {
            var ringing = line.TwilioRegistered
                ? Calls.Values.Where(c => c.AccountId == accountId && c.Direction == "inbound" && c.Status == "ringing" && !c.Delivered)
                    .OrderBy(c => c.CreatedAt).FirstOrDefault()
                : null;
            if (ringing is null) return Results.Json(new { });
            ringing.Delivered = true;
            return Results.Json(new { sid = ringing.Sid, from = ringing.From });
        }));

        app.MapPost("/twilio/calls", async (HttpRequest request) =>
        {
            var body = await ReadBody(request);
            return WithToken(request, (line, accountId) =>
            {
                var parameters = body?["params"] as JsonObject;
                var call = new Call { AccountId = accountId, Direction = "outbound" };
                if (parameters?["meetingConference"]?.GetValue<string>() is { } roomName)
                {
                    call.Direction = "conference";
                    call.Room = roomName;
                    if (Rooms.TryGetValue(roomName, out var room) && room.AccountId == accountId && !room.Ended)
                    {
                        call.Status = "in-progress";
                        call.Answered = true;
                        room.Legs.Add(call);
                    }
                    else
                    {
                        Fail(call, 31404, $"The meeting room {roomName} is not open");
                    }
                }
                else
                {
                    call.To = parameters?["To"]?.GetValue<string>() ?? "";
                    if (Undialable(call.To) is { } problem) Fail(call, problem.Code, problem.Message);
                    // Calling someone back takes up the call-back the history suggested.
                    foreach (var r in line.History.Where(r => r.CallBack == "suggested" && Key(r.CallerNumber) == Key(call.To)))
                        r.CallBack = "done";
                }
                Calls[call.Sid] = call;
                Console.WriteLine($"[Calls] {call.Sid} {call.Direction} to {call.To ?? call.Room}: {call.Status}");
                return Results.Json(new { sid = call.Sid, status = call.Status });
            });
        });

        app.MapGet("/twilio/calls/{sid}", (HttpRequest request, string sid) => WithToken(request, (_, accountId) =>
            Calls.TryGetValue(sid, out var call) && call.AccountId == accountId
                ? Results.Json(new { sid, status = call.Status, errorCode = call.ErrorCode, errorMessage = call.ErrorMessage })
                : Refuse(404, 31404, "No such call")));

        app.MapPost("/twilio/calls/{sid}/{action}", (HttpRequest request, string sid, string action) => WithToken(request, (line, accountId) =>
        {
            if (!Calls.TryGetValue(sid, out var call) || call.AccountId != accountId) return Refuse(404, 31404, "No such call");
            switch (action)
            {
                case "answer" when call.Status == "ringing" && call.Direction == "inbound":
                    call.Status = "in-progress";
                    call.Answered = true;
                    break;
                case "answer":
                    return Refuse(409, 31486, "The call is no longer ringing");
                case "reject" when call.Status == "ringing":
                    End(call, "busy");
                    break;
                case "end":
                    End(call, call.Answered ? "completed" : "canceled");
                    break;
                case not ("reject" or "end"):
                    return Refuse(404, 31404, "No such action");
            }
            Console.WriteLine($"[Calls] {sid} {action}: {call.Status}");
            return Results.Json(new { sid, status = call.Status });
        }));
    }

    // ------------------------------------------------------------------ test hooks

    private static void MapTestHooks(WebApplication app)
    {
        app.MapPost("/test/accounts/{email}/phone", (string email, bool? verified, bool? callerId) => WithAccount(email, line =>
        {
            line.PhoneVerified = verified ?? true;
            line.CallerIdVerified = callerId ?? line.CallerIdVerified;
            return new { phoneVerified = line.PhoneVerified, outgoingCallerIdVerified = line.CallerIdVerified };
        }));

        app.MapPost("/test/accounts/{email}/contacts", (string email, string number, string? name) => WithAccount(email, line =>
        {
            var contact = ("ct_" + NewSid()[2..], number, name);
            line.Contacts.Add(contact);
            return new { id = contact.Item1, phoneNumber = number, name };
        }));

        app.MapPost("/test/accounts/{email}/voice-engines", (string email, string incoming, string? outgoing) => WithAccount(email, line =>
        {
            line.Incoming = incoming.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            line.Outgoing = outgoing ?? "twilio";
            return new { v = 1, incoming = line.Incoming, outgoing = line.Outgoing };
        }));

        app.MapPost("/test/accounts/{email}/ring", (string email, string from) =>
        {
            if (Store.AccountByEmail(email) is not { } account) return Results.NotFound(new { error = "No such account" });
            var line = LineOf(account);
            lock (Gate)
            {
                if (!line.TwilioRegistered) return Results.Conflict(new { error = "No device is registered for this account" });
                var call = new Call { AccountId = account.Id, Direction = "inbound", From = from };
                Calls[call.Sid] = call;
                Console.WriteLine($"[Calls] {call.Sid} ringing {email} from {from}");
                return Results.Json(new { sid = call.Sid });
            }
        });

        app.MapGet("/test/accounts/{email}/calls", (string email) =>
        {
            if (Store.AccountByEmail(email) is not { } account) return Results.NotFound(new { error = "No such account" });
            lock (Gate)
            {
                Tick();
                return Results.Json(Calls.Values.Where(c => c.AccountId == account.Id).OrderBy(c => c.CreatedAt)
                    .Select(c => new { sid = c.Sid, direction = c.Direction, from = c.From, to = c.To, room = c.Room, status = c.Status }));
            }
        });

        app.MapPost("/test/calls/{sid}/hangup", (string sid) =>
        {
            lock (Gate)
            {
                var call = Calls.GetValueOrDefault(sid) ?? Calls.Values.SelectMany(c => c.Legs).FirstOrDefault(l => l.Sid == sid)
                    ?? Rooms.Values.SelectMany(r => r.Legs).FirstOrDefault(l => l.Sid == sid);
                if (call is null) return Results.NotFound(new { error = "No such call" });
                End(call, call.Answered ? "completed" : "canceled");
                return Results.Json(new { sid, status = call.Status });
            }
        });

        app.MapPost("/test/refuse", (string number) =>
        {
            lock (Gate) Refused.Add(number);
            return Results.Json(new { refused = number });
        });
    }

    // ------------------------------------------------------------------ helpers

    private static Line LineOf(Account account)
    {
        lock (Gate)
        {
            if (!Lines.TryGetValue(account.Id, out var line)) Lines[account.Id] = line = new Line();
            return line;
        }
    }

    private static IResult WithAccount(string email, Func<Line, object> change)
    {
        if (Store.AccountByEmail(email) is not { } account) return Results.NotFound(new { error = "No such account" });
        var line = LineOf(account);
        lock (Gate) return Results.Json(change(line));
    }

    private static IResult WithToken(HttpRequest request, Func<Line, IResult> act) => WithToken(request, (line, _) => act(line));

    /// <summary>The Twilio side accepts only the voice tokens this server issued, until they expire.</summary>
    private static IResult WithToken(HttpRequest request, Func<Line, string, IResult> act)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        lock (Gate)
        {
            if (!VoiceTokens.TryGetValue(token, out var grant))
                return Results.Json(new { code = 20101, name = "AccessTokenInvalid", message = "Invalid access token" }, statusCode: 401);
            if (grant.Expires < DateTimeOffset.UtcNow)
                return Results.Json(new { code = 20104, name = "AccessTokenExpired", message = "Access token expired or expiration date invalid" }, statusCode: 401);
            var line = Lines.GetValueOrDefault(grant.AccountId) ?? (Lines[grant.AccountId] = new Line());
            Tick();
            return act(line, grant.AccountId);
        }
    }

    /// <summary>Moves every call on with the clock: the far end picks up after RingSeconds, a caller
    /// nobody answers gives up after GiveUpSeconds.</summary>
    private static void Tick()
    {
        var now = DateTime.UtcNow;
        foreach (var call in Calls.Values.Concat(Calls.Values.SelectMany(c => c.Legs)).Concat(Rooms.Values.SelectMany(r => r.Legs)).ToList())
        {
            if (call.Status != "ringing") continue;
            var age = (now - call.CreatedAt).TotalSeconds;
            if (call.Direction == "inbound" && age > GiveUpSeconds) End(call, "no-answer");
            else if (call.Direction != "inbound" && age > RingSeconds)
            {
                call.Status = "in-progress";
                call.Answered = true;
            }
        }
    }

    private static void Fail(Call call, int code, string message)
    {
        call.Status = "failed";
        call.ErrorCode = code;
        call.ErrorMessage = message;
        Record(call);
    }

    /// <summary>Ends a call and the people added to it, and keeps it in the account's history.</summary>
    private static void End(Call call, string status)
    {
        if (call.Status is "completed" or "busy" or "no-answer" or "canceled" or "failed") return;
        call.Status = status;
        foreach (var leg in call.Legs) End(leg, leg.Answered ? "completed" : "canceled");
        if (call.Room is { } name && Rooms.TryGetValue(name, out var room)) room.Legs.Remove(call);
        Record(call);
    }

    private static void EndRoom(Room room)
    {
        room.Ended = true;
        foreach (var leg in room.Legs.ToList()) End(leg, leg.Answered ? "completed" : "canceled");
    }

    /// <summary>A finished phone call (not a meeting line, not an added leg) joins the history.</summary>
    private static void Record(Call call)
    {
        if (call.Recorded || call.Direction is not ("outbound" or "inbound") || !Lines.TryGetValue(call.AccountId, out var line)) return;
        call.Recorded = true;
        var missed = call.Direction == "inbound" && call.Status == "no-answer" || call.Direction == "inbound" && call.Status == "canceled";
        line.History.Add(new Recording
        {
            CallerNumber = call.From,
            CalleeNumber = call.To,
            Direction = call.Direction,
            CallStatus = missed ? "no-answer" : call.Status,
            CreatedAt = call.CreatedAt,
            CallBack = missed ? "suggested" : null,
        });
    }

    private static bool AddLeg(List<Call> legs, Account account, string? number)
    {
        if (number is null || Undialable(number) is not null) return false;
        legs.Add(new Call { AccountId = account.Id, Direction = "outbound-dial", To = number });
        return true;
    }

    private static bool EndLeg(List<Call> legs, string? sid)
    {
        if (legs.FirstOrDefault(l => l.Sid == sid) is not { } leg) return false;
        End(leg, leg.Answered ? "completed" : "canceled");
        return true;
    }

    private static List<object> Roster(Account account, IEnumerable<Call> legs)
    {
        var contacts = LineOf(account).Contacts;
        return legs.Select(l => (object)new
        {
            callSid = l.Sid,
            phoneNumber = l.To ?? "",
            contactName = contacts.FirstOrDefault(c => Key(c.Number) == Key(l.To)).Name,
            status = l.Status,
        }).ToList();
    }

    private static Call? OwnCall(Account account, string? sid) =>
        sid is not null && Calls.TryGetValue(sid, out var call) && call.AccountId == account.Id ? call : null;

    private static Room? OwnRoom(Account account, string? name) =>
        name is not null && Rooms.TryGetValue(name, out var room) && room.AccountId == account.Id ? room : null;

    private static (int Code, string Message)? Undialable(string number) =>
        !Regex.IsMatch(number, @"^\+[1-9]\d{6,14}$") ? (13224, $"{number} is not a valid phone number; numbers are dialled in E.164 form, like +447700900123")
        : Refused.Contains(number) ? (13225, $"Calls to {number} are not allowed")
        : null;

    /// <summary>A number's last eight digits, so +44 7700 900123 and 07700900123 match.</summary>
    private static string Key(string? number)
    {
        var digits = new string((number ?? "").Where(char.IsDigit).ToArray());
        return digits.Length <= 8 ? digits : digits[^8..];
    }

    /// <summary>An argument given as a variable or written into the query, as recordings(source: "phone_call").</summary>
    private static string? Argument(GqlCall call, string name) =>
        call.String(name) ?? (Regex.Match(call.Query, name + @"\s*:\s*""?([\w-]+)") is { Success: true } m ? m.Groups[1].Value : null);

    private static IResult Refuse(int status, int code, string message) => Results.Json(new { code, message }, statusCode: status);

    private static async Task<JsonNode?> ReadBody(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string NewSid() => "CA" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
