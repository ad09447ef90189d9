// Stands in for the chat endpoints of the four LLM providers that the program's CleanupService
// calls with the user's own key (Anthropic messages, OpenAI and xAI chat completions, Google
// generateContent), under /providers/<provider>/ with the providers' own paths and JSON shapes;
// an answer carries only the fields CleanupService reads from it.
// The answer is rule work on the user's text (TextRules), picked from the system prompt: the
// cleanup prompt gets TextRules.Cleanup, a transform prompt the rewrite style it names. A key
// that was not registered is refused as the provider refuses it.
//   POST /providers/anthropic/v1/messages                        x-api-key: KEY
//   POST /providers/openai/v1/chat/completions                   Authorization: Bearer KEY
//   POST /providers/xai/v1/chat/completions                      Authorization: Bearer KEY
//   POST /providers/google/v1beta/models/{model}:generateContent?key=KEY
// Test hook:
//   POST /test/providers/keys?provider=anthropic|openai|xai|google&key=KEY   accept that key
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Rallavik.StubServer;

public static class ProvidersArea
{
    private static readonly ConcurrentDictionary<string, byte> Keys = new(StringComparer.Ordinal);

    public static void Map(WebApplication app)
    {
        app.MapPost("/test/providers/keys", (string provider, string key) =>
        {
            Keys[provider.ToLowerInvariant() + "\n" + key] = 0;
            return Results.Ok(new { provider, accepted = true });
        });

        app.MapPost("/providers/anthropic/v1/messages", async (HttpRequest request) =>
        {
            if (!Accepted("anthropic", request.Headers["x-api-key"]))
                return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "invalid x-api-key" } }, statusCode: 401);
            using var body = await JsonDocument.ParseAsync(request.Body);
            var root = body.RootElement;
            var system = root.TryGetProperty("system", out var s) ? s.GetString() ?? "" : "";
            var user = LastUserText(root.GetProperty("messages"));
            var reply = Answer(system, user);
            return Results.Json(new { content = new[] { new { text = reply } } });
        });

        app.MapPost("/providers/openai/v1/chat/completions", (HttpRequest request) => OpenAICompatible("openai", request));
        app.MapPost("/providers/xai/v1/chat/completions", (HttpRequest request) => OpenAICompatible("xai", request));

        app.MapPost("/providers/google/v1beta/models/{model}:generateContent", async (string? key, HttpRequest request) =>
        {
            // Google answers a key it does not know with 400 INVALID_ARGUMENT, not 401.
            if (!Accepted("google", key))
                return Results.Json(new { error = new { code = 400, message = "API key not valid. Please pass a valid API key.", status = "INVALID_ARGUMENT" } }, statusCode: 400);
            using var body = await JsonDocument.ParseAsync(request.Body);
            var root = body.RootElement;
            var system = root.TryGetProperty("systemInstruction", out var si) ? PartsText(si) : "";
            var user = root.GetProperty("contents").EnumerateArray().Where(c => !c.TryGetProperty("role", out var r) || r.GetString() == "user").Select(PartsText).LastOrDefault() ?? "";
            var reply = Answer(system, user);
            return Results.Json(new { candidates = new[] { new { content = new { parts = new[] { new { text = reply } } } } } });
        });
    }

    private static async Task<IResult> OpenAICompatible(string provider, HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var key = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        if (!Accepted(provider, key))
        {
            var message = $"Incorrect API key provided: {Mask(key)}.";
            return provider == "xai"
                ? Results.Json(new { code = "Client specified an invalid argument", error = message }, statusCode: 401)
                : Results.Json(new { error = new { message, type = "invalid_request_error", param = (string?)null, code = "invalid_api_key" } }, statusCode: 401);
        }
        using var body = await JsonDocument.ParseAsync(request.Body);
        var root = body.RootElement;
        var messages = root.GetProperty("messages");
        var system = string.Join("\n", messages.EnumerateArray().Where(m => m.GetProperty("role").GetString() == "system").Select(m => m.GetProperty("content").GetString()));
        var user = LastUserText(messages);
        var reply = Answer(system, user);
        return Results.Json(new { choices = new[] { new { message = new { content = reply } } } });
    }

    private static bool Accepted(string provider, string? key) =>
        !string.IsNullOrEmpty(key) && Keys.ContainsKey(provider + "\n" + key);

    private static string Mask(string key) => key.Length <= 8 ? "****" : key[..4] + "*****" + key[^4..];

    private static string LastUserText(JsonElement messages) =>
        messages.EnumerateArray().Where(m => m.GetProperty("role").GetString() == "user")
            .Select(m => m.GetProperty("content").GetString()).LastOrDefault() ?? "";

    private static string PartsText(JsonElement content) =>
        content.TryGetProperty("parts", out var parts)
            ? string.Concat(parts.EnumerateArray().Select(p => p.TryGetProperty("text", out var t) ? t.GetString() : ""))
            : "";

    // The cleanup prompt asks for the transcript cleaned; a transform prompt names its style in
    // its instruction and wraps the text in <<< >>> markers.
    private static string Answer(string system, string user)
    {
        var text = Regex.Replace(user.Trim(), @"^<<<\s*|\s*>>>$", "");
        var style = system switch
        {
            _ when system.StartsWith("You are a transcript cleanup editor", StringComparison.Ordinal) => "cleanup",
            _ when system.Contains("Improve the wording") => "improve",
            _ when system.Contains("noticeably shorter") => "shorten",
            _ when system.Contains("formal, professional tone") => "formal",
            _ when system.Contains("warm, friendly tone") => "friendly",
            _ when system.Contains("Translate it into ") => "translate",
            _ => "cleanup",
        };
        var target = Regex.Match(system, @"Translate it into (.+?), keeping") is { Success: true } m ? m.Groups[1].Value : null;
        Console.WriteLine($"[Providers] {style} of {text.Length} chars");
        return TextRules.Rewrite(text, style, target) ?? TextRules.Cleanup(text);
    }
}
