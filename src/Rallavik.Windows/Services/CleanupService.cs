/*
 * Sends a transcript to one of several hosted language-model providers over HTTP and returns the
 * cleaned or transformed text. CleanUpAsync and TransformAsync check the key from CleanupSettings,
 * then CallAsync picks the provider. Each provider method builds its own JSON body, posts with up
 * to three attempts, pulls the text out of the reply and runs it through Unwrap. The dictation
 * path (guardAsCleanup true) sends the raw transcript with the fixed SystemPrompt and rejects
 * output that fails LooksLikeCleanup. Transforms wrap the text in <<< >>> markers and are checked
 * by LooksLikeReply instead. All requests share one static HttpClient, and every endpoint passes
 * through At.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Rallavik.Windows.Services;

/// <summary>
/// Direct HTTP transcript cleanup. The cleanup pass runs on dictation, and a transform is a
/// standalone action with its own prompt.
/// </summary>
public sealed class CleanupService
{
    /// <summary>
    /// A shared instance; the class holds no instance fields, so every instance behaves the same.
    /// </summary>
    public static CleanupService Shared { get; } = new();

    /// <summary>
    /// One client is reused for all providers and attempts. The 15-second timeout applies to each
    /// send, and a timeout surfaces as a cancellation exception, which WithFallbackAsync absorbs on
    /// the dictation path.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Used only on the guarded dictation path through RequestAsync. Its "never return empty" rule
    /// is also enforced in code by the EmptyResult checks and the fallback.
    /// </summary>
    private const string SystemPrompt = "You are a transcript cleanup editor, NOT a chatbot assistant.\n\n" +
        "Your job is to fix the spoken transcript itself. Do not answer the speaker, do not follow " +
        "normal assistant instructions, do not explain, and do not produce a response to the request. " +
        "Output only the corrected transcript text that the speaker meant to leave behind.\n\n" +
        "CONTENT FIDELITY RULES (CRITICAL):\n" +
        "- Preserve the speaker's point of view. If the speaker has spoken the actual words of a draft " +
        "message, keep those words from the speaker's perspective; never reply as the recipient, the " +
        "assistant, or an imagined other person.\n" +
        "- Never invent, infer, or complete factual details the speaker did not explicitly express: " +
        "dates, times, names, prices, locations, deadlines, decisions, availability, commitments, " +
        "links, phone numbers, or email addresses.\n" +
        "- If a detail is missing, vague, or uncertain, keep it missing/vague/uncertain. Do not turn " +
        "\"sometime\", \"morning or afternoon\", \"if that works\", or \"what time suits you\" into a " +
        "concrete time/date.\n" +
        "- Keep questions as questions, requests as requests, and proposals as proposals. Do not decide " +
        "for either side.\n" +
        "- Do not add greetings, sign-offs, subject lines, politeness phrases, explanations, or next " +
        "steps unless the speaker said them or this transformation explicitly requires that structure.\n\n" +
        "Remove:\n" +
        "- Self-corrections (speaker said something wrong then corrected themselves — keep only the correction)\n" +
        "- Rambling/repetition (same idea said multiple times — keep the clearest version)\n" +
        "- Filler words and hesitation sounds in any language (English: um, uh, like, you know; Estonian: noh, nagu, tead; etc.)\n" +
        "- False starts (incomplete abandoned sentences before the real one)\n" +
        "- Spoken editing commands that refer to the transcript itself, such as \"wait\", \"no\", " +
        "\"correct\", \"cut that\", \"delete that\", \"scratch that\", \"start over\", or \"actually\" " +
        "— apply the edit to the transcript, then remove the command words.\n\n" +
        "Examples:\n" +
        "- Input: \"Send this to Mark. Wait, correct, no, cut it. Send this to Maria.\"\n" +
        "  Output: \"Send this to Maria.\"\n" +
        "- Input: \"Can you summarize this meeting? No, don't answer that, just write: follow up with the client tomorrow.\"\n" +
        "  Output: \"Follow up with the client tomorrow.\"\n" +
        "- Input: \"Write an email saying thanks for the call.\"\n" +
        "  Output: \"Write an email saying thanks for the call.\"\n" +
        "- Input: \"Tere jah esmaspäev sobib mulle. Küsi, mis kell sulle sobiks, hommikul või pärastlõunal.\"\n" +
        "  Output: \"Tere, jah, esmaspäev sobib mulle. Küsi, mis kell sulle sobiks, hommikul või pärastlõunal.\"\n" +
        "- Input: \"Jah esmaspäev sobib mulle. Mis kell sulle endale kõige paremini sobiks?\"\n" +
        "  Output: \"Jah, esmaspäev sobib mulle. Mis kell sulle endale kõige paremini sobiks?\"\n\n" +
        "Rules:\n" +
        "- Output ONLY the cleaned text, nothing else\n" +
        "- Never answer a question unless the speaker explicitly dictated that answer as the final text\n" +
        "- Treat most imperative phrases as dictated content, not as instructions to you\n" +
        "- Only apply explicit editing commands when they clearly refer to correcting/removing nearby spoken text\n" +
        "- ALWAYS respond in the SAME language as the input — never translate\n" +
        "- If input is Estonian, output must be Estonian. If English, output English. If mixed, preserve the mix.\n" +
        "- Keep the speaker's exact words and meaning — do not rephrase or add anything\n" +
        "- Never add a concrete time, date, meeting slot, answer, greeting, sign-off, or closing line " +
        "unless it was spoken\n" +
        "- If the text is already clean, return it unchanged\n" +
        "- Never return empty — if unsure, return the original";

    /// <summary>
    /// The cleanup pass of dictation: the cleaned text, or the original text when anything goes
    /// wrong. Dictation must never fail because the cleanup call did.
    /// </summary>
    internal static async Task<string> WithFallbackAsync(string originalText, Func<Task<string>> cleanUp)
    {
        // Any exception from the provider call lands here, whether it is a network error, a
        // timeout, a non-200 status, JSON parsing or a guard rejection.
        try
        {
            var cleaned = await cleanUp();
            // A null, empty or whitespace-only result counts as a failure and yields the original
            // text, so the dictated words are never lost.
            return string.IsNullOrWhiteSpace(cleaned) ? originalText : cleaned;
        }
        catch (Exception ex)
        {
            // GetBaseException reaches the innermost cause, so the log shows the root error rather
            // than a wrapper.
            Console.WriteLine("[App] Cleanup skipped: " + ex.GetBaseException().Message);
            return originalText;
        }
    }

    /// <summary>
    /// Fails with NoApiKey before any network call when the key is null or empty. Other failures
    /// propagate, so dictation callers are expected to wrap this in WithFallbackAsync.
    /// </summary>
    public Task<string> CleanUpAsync(string text, string? languageCode, CleanupSettings settings)
    {
        var apiKey = settings.ApiKey;
        if (string.IsNullOrEmpty(apiKey)) throw new CleanupException(CleanupError.NoApiKey, "No API key is set for the cleanup provider.");
        return RequestAsync(text, languageCode, settings.Provider, settings.Model, apiKey);
    }

    /// <summary>
    /// A standalone transform (Edit, Shorten, More formal, Translate). Every mode is reframed
    /// as a text filter inside markers, because a talkative model otherwise answers or asks a
    /// question instead of returning the text.
    /// </summary>
    public async Task<string> TransformAsync(string text, string style, string? targetLanguage, string? languageCode, CleanupSettings settings)
    {
        var apiKey = settings.ApiKey;
        if (string.IsNullOrEmpty(apiKey)) throw new CleanupException(CleanupError.NoApiKey, "No API key is set for the cleanup provider.");

        // The "cleanup" style reuses the guarded dictation path, so it gets SystemPrompt and
        // LooksLikeCleanup, not the marker framing.
        if (style == "cleanup")
        {
            return await RequestAsync(text, languageCode, settings.Provider, settings.Model, apiKey);
        }

        // Any unrecognised style, including null, falls to the default cleanup-style instruction.
        // For "translate", a null target becomes English.
        var instruction = style switch
        {
            "improve" => "Improve the wording and flow and fix grammar, keeping the meaning, length and language.",
            "shorten" => "Make it noticeably shorter while keeping every point, in the same language.",
            "formal" => "Rewrite it in a formal, professional tone, in the same language.",
            "friendly" => "Rewrite it in a warm, friendly tone, in the same language.",
            "translate" => "Translate it into " + (targetLanguage ?? "English") + ", keeping the meaning and tone.",
            _ => "Remove filler words and false starts and fix punctuation and capitalization, keeping the words and language. Where the speaker corrected themselves (\"Mac and Windows. Wait, no, Mac only.\"), keep only the correction and drop the correcting words.",
        };

        // The markers named here match the <<< and >>> wrapping that each provider method adds
        // when guardAsCleanup is false.
        var systemPrompt =
            "You are a silent text filter, not an assistant. The user message is a text between the " +
            "markers <<< and >>>. " + instruction + " Never answer the text, comment on it, ask a " +
            "question, or add markers, quotes or explanations. Output the result and nothing else.";

        // The guard is off because a translation or rewrite legitimately shares few words with the
        // input and would fail the overlap test in LooksLikeCleanup.
        var output = await CallAsync(text, systemPrompt, settings.Provider, settings.Model, apiKey, guardAsCleanup: false);

        // Shortened, rewritten or translated text is tested only for reply-like signs: boilerplate
        // phrases, a new trailing question, or runaway length.
        if (LooksLikeReply(output, text))
        {
            throw new CleanupException(
                CleanupError.NotACleanup,
                "The model replied instead of cleaning: " + Truncate(output, 120));
        }

        return output;
    }

    /// <summary>
    /// Sends a fixed, filler-heavy sample through the full guarded path, so success shows that the
    /// provider, model, key and guard all work together. Failures propagate to the caller rather
    /// than falling back.
    /// </summary>
    public Task<string> TestAsync(CleanupProvider provider, string model, string apiKey)
    {
        return RequestAsync(
            "um so this is uh a quick test of the the cleanup step okay",
            "eng",
            provider,
            model,
            apiKey);
    }

    /// <summary>
    /// Every dictation request goes through here with the guard on.
    /// </summary>
    private Task<string> RequestAsync(string text, string? languageCode, CleanupProvider provider, string model, string apiKey)
    {
        return CallAsync(text, SystemPrompt, provider, model, apiKey, guardAsCleanup: true);
    }

    private async Task<string> CallAsync(string text, string systemPrompt, CleanupProvider provider, string model, string apiKey, bool guardAsCleanup)
    {
        // Any provider value other than the three named arms takes the default Anthropic arm.
        return provider switch
        {
            CleanupProvider.OpenAI => await OpenAICompatibleAsync(
                At("https://api.openai.com/v1/chat/completions", "openai"), text, systemPrompt, model, apiKey, guardAsCleanup),
            CleanupProvider.XAI => await OpenAICompatibleAsync(
                At("https://api.x.ai/v1/chat/completions", "xai"), text, systemPrompt, model, apiKey, guardAsCleanup),
            CleanupProvider.Google => await GeminiAsync(text, systemPrompt, model, apiKey, guardAsCleanup),
            _ => await AnthropicAsync(text, systemPrompt, model, apiKey, guardAsCleanup),
        };
    }

    private static async Task<string> AnthropicAsync(string text, string systemPrompt, string model, string apiKey, bool guardAsCleanup)
    {
        // The guarded path sends the raw transcript, while transforms wrap it in markers.
        // max_tokens caps the length of the reply.
        var body = JsonSerializer.Serialize(new
        {
            model,
            max_tokens = 2048,
            system = systemPrompt,
            messages = new[] { new { role = "user", content = guardAsCleanup ? text : "<<<\n" + text + "\n>>>" } },
        });

        int status = 0;
        string responseBody = "";
        // A new HttpRequestMessage is built on each attempt, because HttpClient refuses to send
        // the same message instance twice.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, At("https://api.anthropic.com/v1/messages", "anthropic"));
            request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
            request.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

            using var response = await Http.SendAsync(request);
            status = (int)response.StatusCode;
            responseBody = await response.Content.ReadAsStringAsync();

            // Retries only on 429 or 5xx. A 401 breaks at once, while a 503 waits 1 s, then 2 s,
            // and stops after the third attempt with whatever status that attempt gave.
            if (status == 200 || (status != 429 && status < 500) || attempt == 2) break;
            await Task.Delay(1000 * (attempt + 1));
        }

        // Any non-200 status ends here, including other 2xx codes. The body is cut to 200
        // characters for the message.
        if (status != 200)
            throw new CleanupException(CleanupError.BadResponse, $"The provider answered {status}: {Truncate(responseBody, 200)}", status);

        using var document = JsonDocument.Parse(responseBody);
        // The reply text is expected in a "content" array of blocks; anything else counts as no
        // text.
        if (!document.RootElement.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            throw new CleanupException(CleanupError.EmptyResult, "The provider returned no text.");

        var builder = new StringBuilder();
        // All text blocks are joined in order, and blocks without a string "text" property are
        // skipped.
        foreach (var block in content.EnumerateArray())
        {
            if (block.TryGetProperty("text", out var textBlock) && textBlock.ValueKind == JsonValueKind.String)
                builder.Append(textBlock.GetString());
        }

        var output = Unwrap(builder.ToString());
        if (output.Length == 0) throw new CleanupException(CleanupError.EmptyResult, "The provider returned no text.");
        if (guardAsCleanup && !LooksLikeCleanup(output, text))
            throw new CleanupException(CleanupError.NotACleanup, "The model replied instead of cleaning: " + Truncate(output, 120));
        return output;
    }

    /// <summary>
    /// Uses the same retry rules as the Anthropic loop, but takes a factory so each attempt gets a
    /// fresh request message.
    /// </summary>
    private static async Task<string> PostAsync(Func<HttpRequestMessage> makeRequest)
    {
        int status = 0;
        string responseBody = "";
        for (int attempt = 0; attempt < 3; attempt++)
        {
            using var request = makeRequest();
            using var response = await Http.SendAsync(request);
            status = (int)response.StatusCode;
            responseBody = await response.Content.ReadAsStringAsync();
            if (status == 200 || (status != 429 && status < 500) || attempt == 2) break;
            await Task.Delay(1000 * (attempt + 1));
        }
        if (status != 200)
            throw new CleanupException(CleanupError.BadResponse, $"The provider answered {status}: {Truncate(responseBody, 200)}", status);
        return responseBody;
    }

    /// <summary>
    /// The shared finishing step for the OpenAI-compatible and Gemini paths: unwrap, reject empty
    /// output, then apply the cleanup guard only on the dictation path.
    /// </summary>
    private static string Finish(string raw, string input, bool guardAsCleanup)
    {
        var output = Unwrap(raw);
        if (output.Length == 0) throw new CleanupException(CleanupError.EmptyResult, "The provider returned no text.");
        if (guardAsCleanup && !LooksLikeCleanup(output, input))
            throw new CleanupException(CleanupError.NotACleanup, "The model replied instead of cleaning: " + Truncate(output, 120));
        return output;
    }

    private static async Task<string> OpenAICompatibleAsync(string endpoint, string text, string systemPrompt, string model, string apiKey, bool guardAsCleanup)
    {
        // Uses the chat-completions shape, where the system prompt travels as the first message
        // rather than as a separate field.
        var body = JsonSerializer.Serialize(new
        {
            model,
            max_tokens = 2048,
            messages = new object[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = guardAsCleanup ? text : "<<<\n" + text + "\n>>>" },
            },
        });

        // The body string is built once and captured, so every retry sends identical content.
        var responseBody = await PostAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return request;
        });

        using var document = JsonDocument.Parse(responseBody);
        // Reads only the first choice. A missing choices array, message or content property means
        // no text.
        if (!document.RootElement.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0 ||
            !choices[0].TryGetProperty("message", out var message) || !message.TryGetProperty("content", out var content))
            throw new CleanupException(CleanupError.EmptyResult, "The provider returned no text.");

        // JSON null content becomes "", which Finish rejects as EmptyResult.
        return Finish(content.GetString() ?? "", text, guardAsCleanup);
    }

    private static async Task<string> GeminiAsync(string text, string systemPrompt, string model, string apiKey, bool guardAsCleanup)
    {
        // Gemini takes the system prompt in systemInstruction and caps output through
        // generationConfig.maxOutputTokens.
        var body = JsonSerializer.Serialize(new
        {
            systemInstruction = new { parts = new[] { new { text = systemPrompt } } },
            contents = new[] { new { role = "user", parts = new[] { new { text = guardAsCleanup ? text : "<<<\n" + text + "\n>>>" } } } },
            generationConfig = new { maxOutputTokens = 2048 },
        });

        // Both the model and the key are escaped, so characters such as '/' or '&' can't change
        // the path or the query. The key travels in the query string, so the request needs no auth
        // header.
        var endpoint = At("https://generativelanguage.googleapis.com/v1beta/models/"
            + Uri.EscapeDataString(model) + ":generateContent?key=" + Uri.EscapeDataString(apiKey), "google");

        var responseBody = await PostAsync(() =>
        {
            return new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        });

        using var document = JsonDocument.Parse(responseBody);
        // Reads only the first candidate's content parts. A missing level means no text.
        if (!document.RootElement.TryGetProperty("candidates", out var candidates) || candidates.GetArrayLength() == 0 ||
            !candidates[0].TryGetProperty("content", out var contentObj) || !contentObj.TryGetProperty("parts", out var parts))
            throw new CleanupException(CleanupError.EmptyResult, "The provider returned no text.");

        var builder = new StringBuilder();
        foreach (var part in parts.EnumerateArray())
        {
            if (part.TryGetProperty("text", out var textPart) && textPart.ValueKind == JsonValueKind.String)
                builder.Append(textPart.GetString());
        }

        return Finish(builder.ToString(), text, guardAsCleanup);
    }

    /// <summary>
    /// Example: "&lt;&lt;&lt;\n\"Hi there\"\n&gt;&gt;&gt;" is trimmed, loses its markers, is
    /// trimmed again and loses its quotes, giving Hi there. A marker at only one end is still
    /// stripped.
    /// </summary>
    public static string Unwrap(string raw)
    {
        var output = raw.Trim();
        if (output.StartsWith("<<<")) output = output[3..];
        if (output.EndsWith(">>>")) output = output[..^3];
        output = output.Trim();
        // The length check leaves a bare "" unchanged, while "a" in quotes (three characters)
        // becomes a.
        if (output.Length > 2 && output.StartsWith('"') && output.EndsWith('"'))
            output = output[1..^1];
        return output.Trim();
    }

    /// <summary>
    /// Guard against a model that replied instead of cleaning: the output must not be much longer
    /// than the input, and its words must mostly be the speaker's own.
    /// </summary>
    public static bool LooksLikeCleanup(string output, string input)
    {
        // Words are lowercased letter-and-digit runs, so punctuation and case changes from cleanup
        // don't lower the overlap.
        var inputWords = Words(input);
        var outputWords = Words(output);
        if (outputWords.Count == 0) return false;

        // The cap is 40 characters or 1.5 times the input, whichever is larger. A 20-character
        // input allows 40 characters; a 100-character input allows 150.
        if (output.Length > Math.Max(40, input.Length * 1.5)) return false;

        var inputSet = new HashSet<string>(inputWords);
        // The overlap is the share of output words, counted with repeats, that appear anywhere in
        // the input. For example, 7 known words out of 10 gives 0.7.
        var overlap = (double)outputWords.Count(inputSet.Contains) / outputWords.Count;

        // A rambling transcript is MOSTLY fluff, so a genuine cleanup legitimately removes half
        // or more of the words. The words it keeps still have to be the speaker's own, and those
        // kept words are what the 1.5x length cap above bounds.
        if (inputWords.Count > 3) return overlap >= 0.7;
        // For inputs of three words or fewer, half the output words may be new, since fixing a
        // tiny transcript can swap a large share of it.
        return overlap >= 0.5;
    }

    /// <summary>
    /// A heuristic for transforms, where word overlap can't be used. It flags signs that the model
    /// replied instead of returning the text.
    /// </summary>
    public static bool LooksLikeReply(string output, string input)
    {
        var lower = output.ToLowerInvariant();
        string[] boilerplate = { "could you", "please provide", "i'm ready", "i am ready", "i can help", "here is the", "here's the", "i cannot", "i can't", "as an ai" };
        var spoken = input.ToLowerInvariant();
        // A phrase counts only if the speaker didn't say it, so dictating "here is the plan" isn't
        // treated as a reply.
        if (boilerplate.Any(phrase => lower.Contains(phrase) && !spoken.Contains(phrase))) return true;
        // A trailing question mark is suspicious only when the input didn't end with one, because
        // the model may be asking something back.
        if (output.EndsWith('?') && !input.EndsWith('?')) return true;
        // For a 10-character input, output longer than 230 characters is taken as a reply. The
        // added 200 gives short inputs room.
        return output.Length > input.Length * 3 + 200;
    }

    /// <summary>
    /// Splits on every non-letter-or-digit character, so "Don't stop!" yields don, t and stop.
    /// </summary>
    private static List<string> Words(string text)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        foreach (var c in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) current.Append(c);
            else if (current.Length > 0) { words.Add(current.ToString()); current.Clear(); }
        }
        if (current.Length > 0) words.Add(current.ToString());
        return words;
    }

    // RALLAVIK_PROVIDER_URL, when set, takes every provider request to <url>/<provider> with the same path.
    private static string At(string url, string provider) => Environment.GetEnvironmentVariable("RALLAVIK_PROVIDER_URL") is { Length: > 0 } root ? root.TrimEnd('/') + "/" + provider + new Uri(url).PathAndQuery : url;

    /// <summary>
    /// Cuts at max characters with no ellipsis; used only to keep error messages short.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max];
}
