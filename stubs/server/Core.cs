// The core endpoints of the cloud stand-in (sign-in, account, text, update feed) and their test
// hooks. The transcription socket is in Transcription.cs; other areas live in *Area.cs files.
//
//   GET  /health   answers {ok:true} once the server is up.
// Sign-in (under RALLAVIK_WEB_URL):
//   GET  /auth/desktop?provider=github|google&redirect_uri=http://127.0.0.1:PORT/...&state=S[&email=E]
//        The provider's sign-in page, stood in: it makes or loads the account for the provider
//        (email E, else user@<provider>.test) and redirects (302) to redirect_uri with
//        ?token=T&email=E&state=S. Only a loopback redirect_uri is accepted (400 otherwise).
// GraphQL root fields (POST /graphql, "Authorization: Bearer T"; UNAUTHENTICATED without):
//   me                  { id email name provider filterFillerWords cleanRumbles structuredOutputModeId }
//   userSubscription    { tier }                     "free" unless a test hook set another tier
//   updateUserSettings(filterFillerWords, cleanRumbles, structuredOutputModeId) -> the settings as in me;
//                       an unknown structuredOutputModeId is refused (BAD_USER_INPUT)
//   modes               [{ id name description slug }] the templates (no sign-in needed); id "" is
//                       "None", builtin-* and slug "super" are not offered as templates by the app
//   transformText(text, style, modeId, targetLanguage) -> string; style improve|shorten|formal|
//                       friendly|cleanup|translate (targetLanguage: a language name) or template
//                       (modeId: an id from modes); rule work in TextRules
//   dictationAccess     { unlimited remainingMinutes } paid: unlimited; free: whole minutes left
// Update feed (under RALLAVIK_API_URL):
//   GET  /api/desktop/update?platform=windows&version=V -> { version, downloadUrl, required }
//   GET  /downloads/{file}   the installer named by downloadUrl (a small stand-in file)
// Website (under RALLAVIK_WEB_URL):
//   GET  /dashboard/{page}   a plain page naming the dashboard page (settings = upgrade, recordings)
// Test hooks:
//   POST /test/accounts/{email}[?provider=p]           make or load an account -> { id, email, token }
//   GET  /test/accounts/{email}                        the account as stored (404 when unknown)
//   POST /test/accounts/{email}/tier?value=pro         set the account's tier
//   POST /test/accounts/{email}/minutes?used=N[&free=M] set minutes used (and the free allowance)
//   POST /test/update?version=V[&required=true]        set the newest version and its required flag
//   POST /test/demo/{installId}?used=S                 raise the seconds an install id has used (never lowers them)
namespace Rallavik.StubServer;

public static class Core
{
    // The newest version the update feed offers; a test hook changes it.
    private static string _newestVersion = "1.0.0";
    private static bool _newestRequired;

    // The mode with the empty id is "no template": choosing it clears structuredOutputModeId. The
    // account's own templates have the cloud's 24-hex ids, which the program checks for.
    public static readonly Mode[] Modes =
    [
        new("", "None", "Plain dictation without a template", "none"),
        new("builtin-cleanup", "Clean up", "Removes fillers and repeats and fixes punctuation", "cleanup"),
        new("66a0c0de00000000000000a0", "Super", "The former all-in-one mode", "super"),
        new("66a0c0de00000000000000e1", "Email", "Turns the dictation into an email with a greeting and a sign-off", "email"),
        new("66a0c0de00000000000000b2", "Bullet points", "One bullet for each sentence", "bullets"),
        new("66a0c0de00000000000000d3", "To-do list", "One open task for each sentence", "todo"),
    ];

    public sealed record Mode(string Id, string Name, string Description, string Slug);

    public static Mode? ModeById(string? id) => string.IsNullOrEmpty(id) ? null : Modes.FirstOrDefault(m => m.Id == id);

    public static void Map(WebApplication app)
    {
        app.MapGet("/health", () => Results.Ok(new { ok = true }));

        app.MapGet("/auth/desktop", (string? provider, string? redirect_uri, string? state, string? email) =>
        {
            if (!Uri.TryCreate(redirect_uri, UriKind.Absolute, out var callback) || !callback.IsLoopback)
                return Results.BadRequest("redirect_uri must be a loopback address");
            var account = Store.SignIn(provider ?? "", email);
            var query = $"token={Uri.EscapeDataString(account.Token)}&email={Uri.EscapeDataString(account.Email)}&state={Uri.EscapeDataString(state ?? "")}";
            var separator = string.IsNullOrEmpty(callback.Query) ? "?" : "&";
            Console.WriteLine($"[Auth] {account.Email} signed in with {account.Provider}");
            return Results.Redirect(callback.GetLeftPart(UriPartial.Path) + callback.Query + separator + query);
        });

        Gql.Field("me", call => Me(call.RequireAccount()));
        Gql.Field("userSubscription", call => new { tier = call.RequireAccount().Tier });
        Gql.Field("updateUserSettings", call =>
        {
            var account = call.RequireAccount();
            var modeId = call.String("structuredOutputModeId");
            if (!string.IsNullOrEmpty(modeId) && ModeById(modeId) == null)
                throw new GqlError($"Unknown mode {modeId}", "BAD_USER_INPUT");
            lock (Store.Gate)
            {
                if (call.Var("filterFillerWords") is { } filter) account.FilterFillerWords = filter.GetBoolean();
                if (call.Var("cleanRumbles") is { } rumbles) account.CleanRumbles = rumbles.GetBoolean();
                account.StructuredOutputModeId = string.IsNullOrEmpty(modeId) ? null : modeId;
            }
            return Me(account);
        });
        Gql.Field("modes", _ => Modes);
        Gql.Field("transformText", call =>
        {
            call.RequireAccount();
            var text = call.String("text") ?? throw new GqlError("text is required", "BAD_USER_INPUT");
            var style = call.String("style") ?? throw new GqlError("style is required", "BAD_USER_INPUT");
            if (style == "template")
            {
                var mode = ModeById(call.String("modeId")) ?? throw new GqlError("Unknown mode", "BAD_USER_INPUT");
                return TextRules.ApplyTemplate(text, mode.Slug);
            }
            return TextRules.Rewrite(text, style, call.String("targetLanguage"))
                   ?? throw new GqlError($"Unknown style {style}", "BAD_USER_INPUT");
        });
        Gql.Field("dictationAccess", call =>
        {
            var account = call.RequireAccount();
            lock (Store.Gate)
                return account.IsPaid
                    ? new { unlimited = true, remainingMinutes = (int?)null }
                    : new { unlimited = false, remainingMinutes = (int?)(int)Math.Floor(account.RemainingMinutes) };
        });

        app.MapGet("/api/desktop/update", (HttpRequest request) =>
        {
            lock (Store.Gate)
            {
                var version = _newestVersion;
                var downloadUrl = $"{request.Scheme}://{request.Host}/downloads/Rallavik-{version}-setup.exe";
                return Results.Json(new { version, downloadUrl, required = _newestRequired }, Gql.Json);
            }
        });
        // The website's dashboard pages that the program opens in the browser (upgrade, recordings);
        // the stand-in only names the page, since the browser here is a fetch.
        app.MapGet("/dashboard/{**page}", (string? page) =>
            Results.Content($"<!DOCTYPE html><html><body><h1>Rallavik dashboard: {System.Net.WebUtility.HtmlEncode(page)}</h1></body></html>", "text/html"));
        app.MapGet("/downloads/{file}", (string file) =>
            Results.Text($"Rallavik installer stand-in: {file}\n", "application/octet-stream"));

        app.MapPost("/test/accounts/{email}", (string email, string? provider) =>
        {
            var account = Store.SignIn(provider ?? "email", email);
            return Results.Json(new { account.Id, account.Email, account.Token }, Gql.Json);
        });
        app.MapGet("/test/accounts/{email}", (string email) =>
            Store.AccountByEmail(email) is { } account ? Results.Json(account, Gql.Json) : Results.NotFound());
        app.MapPost("/test/accounts/{email}/tier", (string email, string value) =>
            WithAccount(email, a => a.Tier = value));
        app.MapPost("/test/accounts/{email}/minutes", (string email, double used, int? free) =>
            WithAccount(email, a =>
            {
                a.DictationMinutesUsed = used;
                if (free.HasValue) a.FreeDictationMinutes = free.Value;
            }));
        app.MapPost("/test/update", (string version, bool? required) =>
        {
            lock (Store.Gate)
            {
                _newestVersion = version;
                _newestRequired = required ?? false;
            }
            return Results.Ok();
        });
        app.MapPost("/test/demo/{installId}", (string installId, double used) =>
        {
            lock (Store.Gate) Store.DemoSecondsUsed[installId] = Math.Max(used, Store.DemoSecondsUsed.GetValueOrDefault(installId));
            return Results.Ok();
        });
    }

    private static object Me(Account a)
    {
        lock (Store.Gate)
            return new { a.Id, a.Email, a.Name, a.Provider, a.FilterFillerWords, a.CleanRumbles, a.StructuredOutputModeId };
    }

    private static IResult WithAccount(string email, Action<Account> change)
    {
        lock (Store.Gate)
        {
            if (!Store.Accounts.TryGetValue(email, out var account)) return Results.NotFound();
            change(account);
            return Results.Json(account, Gql.Json);
        }
    }
}
