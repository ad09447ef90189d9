// Stands in for the voice page running in WebView2 with Twilio's Voice SDK: it answers the page's
// JavaScript API (window.ssRegister, ssConnect, ssAnswer, ssReject, ssHangUp, ssUnregister,
// ssUpdateToken, ssSetMic, ssSetMuted, ssSetNativeRing) with the messages the page posts
// ({event, detail}: ready, status, error, connecting, live, disconnected, incoming,
// tokenWillExpire), and does what the SDK would do through the cloud stand-in's Twilio side
// (RALLAVIK_API_URL + /twilio/..., documented in stubs/server/CallsArea.cs). No script runs: which
// functions the page defines is read from its source, and a call to one it lacks does nothing.
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

internal sealed partial class VoicePage
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(400);

    private readonly CoreWebView2 _web;
    private readonly string _html;
    private readonly string _folder;
    private readonly HashSet<string> _functions;
    private readonly HttpClient _http;
    private bool _closed;
    private bool _polling;

    // The SDK's device: the token it holds and whether it is registered for incoming calls.
    private string? _token;
    private bool _registered;
    private bool _expiryTold;

    // The call the page owns, and one ringing here (call SIDs on the Twilio side).
    private string? _call;
    private bool _callAccepted;
    private bool _ringingTold;
    private string? _incoming;
    private bool _hangUpRequested;
    private bool _micMuted;
    private bool _nativeRing;

    public VoicePage(CoreWebView2 web, string html, string folder)
    {
        _web = web;
        _html = html;
        _folder = folder;
        _functions = FunctionPattern().Matches(html).Select(m => m.Groups[1].Value).ToHashSet();
        // The Twilio side is reached where the program reaches the cloud, read as Config.ApiUrl reads it.
        var api = (Environment.GetEnvironmentVariable("RALLAVIK_API_URL") ?? "https://service.example").TrimEnd('/');
        _http = new HttpClient { BaseAddress = new Uri(api + "/"), Timeout = TimeSpan.FromSeconds(15) };
    }

    [GeneratedRegex(@"window\.(ss\w+)\s*=")]
    private static partial Regex FunctionPattern();

    [GeneratedRegex(@"window\.(ss\w+)\((.*)\)\s*(?:;\s*undefined\s*)?$", RegexOptions.Singleline)]
    private static partial Regex CallPattern();

    [GeneratedRegex("<script src=\"([^\"]+)\"")]
    private static partial Regex ScriptPattern();

    /// <summary>The page's load handler: the SDKs it imports are there, or it says which is not.</summary>
    public void Load()
    {
        var sources = ScriptPattern().Matches(_html).Select(m => m.Groups[1].Value).ToList();
        // The Twilio SDK is what this stand-in is; a local import must be in the page's folder.
        if (!sources.Any(s => s.Contains("twilio", StringComparison.OrdinalIgnoreCase)))
        {
            Post("error", "Voice SDK did not load");
        }
        else if (sources.Contains("rallavik-voice.js") && !File.Exists(Path.Combine(_folder, "rallavik-voice.js")))
        {
            Post("error", "Rallavik Voice did not load");
        }
        else
        {
            Post("ready");
        }
    }

    public void Close()
    {
        if (_closed)
        {
            return;
        }

        _closed = true;
        // The page going away drops its socket: Twilio ends its call and forgets its registration.
        var token = _token;
        if (token is not null)
        {
            foreach (var sid in new[] { _call, _incoming }.OfType<string>())
            {
                _ = Send($"twilio/calls/{sid}/end", token);
            }

            if (_registered)
            {
                _ = Send("twilio/devices/unregister", token);
            }
        }
    }

    public void Run(string script)
    {
        var match = CallPattern().Match(script.Trim());
        if (!match.Success)
        {
            Console.WriteLine("[WebView2] Script not understood: " + script);
            return;
        }

        string name = match.Groups[1].Value;
        if (!_functions.Contains(name))
        {
            // Guarded calls (window.ssX && window.ssX()) skip a function the page lacks.
            return;
        }

        JsonArray args;
        try
        {
            args = JsonNode.Parse("[" + match.Groups[2].Value + "]")!.AsArray();
        }
        catch (JsonException)
        {
            Console.WriteLine("[WebView2] Arguments not understood: " + script);
            return;
        }

        string Arg(int i) => args.Count > i && args[i] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
        bool Flag(int i) => args.Count > i && args[i] is JsonValue v && v.TryGetValue(out bool b) && b;

        switch (name)
        {
            case "ssRegister": _ = RegisterAsync(Arg(0)); break;
            case "ssUnregister": _ = UnregisterAsync(); break;
            case "ssUpdateToken": if (_token is not null) { _token = Arg(0); _expiryTold = false; } break;
            case "ssConnect": _ = ConnectAsync(Arg(0), args.Count > 1 ? args[1] as JsonObject : null); break;
            case "ssAnswer": _ = AnswerAsync(); break;
            case "ssReject": _ = RejectAsync(); break;
            case "ssHangUp": _ = HangUpAsync(); break;
            case "ssSetNativeRing": _nativeRing = Flag(0); break;
            case "ssSetMic": ApplyMic(Arg(0)); break;
            case "ssSetMuted":
                _micMuted = Flag(0);
                Post("status", _call is not null
                    ? (_micMuted ? "line muted" : "line unmuted")
                    : (_micMuted ? "line muted when it connects" : "line mute cleared"));
                break;
            default:
                Console.WriteLine($"[WebView2] {name} has no stand-in; nothing happens");
                break;
        }
    }

    private async Task RegisterAsync(string token)
    {
        _token = token;
        _expiryTold = false;
        if (_registered)
        {
            Post("status", "registered for incoming calls");
            return;
        }

        var (ok, reply) = await Send("twilio/devices/register", token);
        if (!ok)
        {
            Post("error", "register: " + ErrorText(reply));
            // A device that cannot register is dropped.
            if (_call is null)
            {
                _token = null;
            }

            return;
        }

        _registered = true;
        Post("status", "device registered");
        Post("status", "registered for incoming calls");
        StartPolling();
    }

    private async Task UnregisterAsync()
    {
        if (!_registered || _token is null)
        {
            return;
        }

        _registered = false;
        await Send("twilio/devices/unregister", _token);
        Post("status", "device unregistered");
    }

    private async Task ConnectAsync(string token, JsonObject? parameters)
    {
        _hangUpRequested = false;
        if (parameters?["meetingConference"] is null)
        {
            _micMuted = false;
        }

        // getUserMedia first, as the page does, so a refused microphone is said at once.
        if (!_web.AskMicrophone())
        {
            Post("error", "microphone: Permission denied");
            return;
        }

        Post("status", "microphone ok (1 track)");
        _token = token;
        _expiryTold = false;
        var (ok, reply) = await Send("twilio/calls", token, new JsonObject { ["params"] = parameters?.DeepClone() });
        if (!ok)
        {
            Post("error", ErrorText(reply));
            return;
        }

        string sid = reply?["sid"]?.GetValue<string>() ?? "";
        if (_hangUpRequested)
        {
            await Send($"twilio/calls/{sid}/end", token);
            Post("disconnected");
            return;
        }

        _call = sid;
        _callAccepted = false;
        _ringingTold = false;
        Post("connecting");
        StartPolling();
    }

    private async Task AnswerAsync()
    {
        if (_incoming is null || _token is null)
        {
            return;
        }

        _hangUpRequested = false;
        _micMuted = false;
        string sid = _incoming;
        _incoming = null;
        _call = sid;
        var (ok, reply) = await Send($"twilio/calls/{sid}/answer", _token);
        if (!ok)
        {
            _call = null;
            Post("error", ErrorText(reply));
            return;
        }

        _callAccepted = true;
        Post("live", sid);
    }

    private async Task RejectAsync()
    {
        if (_incoming is null || _token is null)
        {
            return;
        }

        string sid = _incoming;
        _incoming = null;
        await Send($"twilio/calls/{sid}/reject", _token);
        Post("disconnected");
    }

    private async Task HangUpAsync()
    {
        _hangUpRequested = true;
        if (_call is null || _token is null)
        {
            return;
        }

        string sid = _call;
        _call = null;
        await Send($"twilio/calls/{sid}/end", _token);
        Post("disconnected");
    }

    /// <summary>The browser knows no microphone by the name Windows gives it, so the default stays.</summary>
    private void ApplyMic(string name)
    {
        if (_token is not null && name.Length > 0)
        {
            Post("status", $"microphone \"{name}\" not found, using default");
        }
    }

    private void StartPolling()
    {
        if (_polling)
        {
            return;
        }

        _polling = true;
        _ = PollAsync();
    }

    /// <summary>
    /// What the SDK's signalling socket would hear: the far end answering or hanging up, a call
    /// ringing this device, and the token running out (10 s ahead, as the SDK warns).
    /// </summary>
    private async Task PollAsync()
    {
        while (!_closed && (_registered || _call is not null || _incoming is not null))
        {
            await Task.Delay(PollInterval);
            if (_closed || _token is null)
            {
                break;
            }

            if (!_expiryTold && TokenExpiry(_token) is { } expiry && DateTimeOffset.UtcNow >= expiry.AddSeconds(-10))
            {
                _expiryTold = true;
                Post("tokenWillExpire");
            }

            if (_call is { } sid)
            {
                var (ok, reply) = await Send($"twilio/calls/{sid}", _token, get: true);
                if (ok && _call == sid)
                {
                    Follow(sid, reply!);
                }
            }

            if (_incoming is { } ringing)
            {
                var (ok, reply) = await Send($"twilio/calls/{ringing}", _token, get: true);
                if (ok && _incoming == ringing && reply?["status"]?.GetValue<string>() is "canceled" or "completed")
                {
                    _incoming = null;
                    Post("disconnected");
                }
            }

            if (_registered && _incoming is null)
            {
                var (ok, reply) = await Send("twilio/devices/invite", _token);
                if (ok && reply?["sid"]?.GetValue<string>() is { } invite)
                {
                    if (_call is not null)
                    {
                        // A second call while one is up: the phone takes it.
                        await Send($"twilio/calls/{invite}/reject", _token);
                        continue;
                    }

                    _incoming = invite;
                    Post("status", "incoming ring: " + (_nativeRing ? "app" : "sdk") + ", sdk audio context suspended");
                    Post("incoming", reply["from"]?.GetValue<string>() ?? "");
                }
            }
        }

        _polling = false;
    }

    private void Follow(string sid, JsonNode reply)
    {
        switch (reply["status"]?.GetValue<string>())
        {
            case "ringing":
                if (!_ringingTold)
                {
                    _ringingTold = true;
                    Post("status", "ringing early=false");
                }

                break;
            case "in-progress":
                if (!_callAccepted)
                {
                    _callAccepted = true;
                    Post("live", sid);
                }

                break;
            case "failed":
                _call = null;
                Post("error", $"{reply["errorCode"]} {reply["errorMessage"]}");
                Post("disconnected");
                break;
            case "completed" or "busy" or "no-answer" or "canceled":
                _call = null;
                Post("disconnected");
                break;
        }
    }

    private void Post(string kind, string detail = "") => _web.PostWebMessage(kind, detail);

    /// <summary>The SDK's error text: "Name (code): message", or the transport failure.</summary>
    private static string ErrorText(JsonNode? reply) =>
        reply?["code"] is null
            ? "ConnectionError (31005): " + (reply?["message"]?.GetValue<string>() ?? "no answer")
            : $"{reply["name"]} ({reply["code"]}): {reply["message"]}";

    /// <summary>A Twilio access token is a JWT; its payload's exp is when it stops working.</summary>
    private static DateTimeOffset? TokenExpiry(string token)
    {
        try
        {
            var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var exp = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))?["exp"]?.GetValue<long>();
            return exp is { } seconds ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>One request to the Twilio side with the device's token; false with the error body,
    /// or with only a message when nothing answered.</summary>
    private async Task<(bool Ok, JsonNode? Reply)> Send(string path, string token, JsonObject? body = null, bool get = false)
    {
        try
        {
            using var request = new HttpRequestMessage(get ? HttpMethod.Get : HttpMethod.Post, path);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            if (!get)
            {
                request.Content = JsonContent.Create(body ?? new JsonObject());
            }

            using var response = await _http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            JsonNode? reply = text.Length == 0 ? null : JsonNode.Parse(text);
            return (response.IsSuccessStatusCode, reply);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (false, new JsonObject { ["message"] = e.Message });
        }
    }
}
