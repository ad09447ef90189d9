// Stands in for the Rallavik cloud's GraphQL endpoint. It does not parse GraphQL fully: it finds
// the root fields of the operation's root selection and answers each through a resolver that an
// area registers with Gql.Field. Resolvers read their arguments from the request's variables and
// shape their answer to what the program selects.
//   POST /graphql  {query, variables}  ->  {"data": {"<field>": ...}}  or  {"data": null, "errors": [...]}
using System.Text.Json;

namespace Rallavik.StubServer;

public sealed class GqlError(string message, string code = "BAD_REQUEST") : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class GqlCall
{
    public required string Query { get; init; }
    public required JsonElement Variables { get; init; }
    public required HttpContext Http { get; init; }
    public Account? Account { get; init; }

    public Account RequireAccount() => Account ?? throw new GqlError("Not authenticated", "UNAUTHENTICATED");

    // A variable, or null when it is absent or JSON null.
    public JsonElement? Var(string name) =>
        Variables.ValueKind == JsonValueKind.Object && Variables.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null
            ? v : null;

    public string? String(string name) => Var(name) is { } v ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;
}

public static class Gql
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly Dictionary<string, Func<GqlCall, object?>> Fields = new(StringComparer.Ordinal);

    public static void Field(string name, Func<GqlCall, object?> resolve)
    {
        lock (Fields) Fields[name] = resolve;
    }

    public static void Map(WebApplication app) => app.MapPost("/graphql", async (HttpContext http) =>
    {
        using var body = await JsonDocument.ParseAsync(http.Request.Body);
        var query = body.RootElement.TryGetProperty("query", out var q) ? q.GetString() ?? "" : "";
        var variables = body.RootElement.TryGetProperty("variables", out var v) && v.ValueKind == JsonValueKind.Object
            ? v.Clone()
            : JsonDocument.Parse("{}").RootElement;
        var call = new GqlCall { Query = query, Variables = variables, Http = http, Account = Store.AccountFromRequest(http.Request) };

        var data = new Dictionary<string, object?>();
        try
        {
            foreach (var field in RootFields(query))
            {
                Func<GqlCall, object?>? resolve;
                lock (Fields) Fields.TryGetValue(field, out resolve);
                if (resolve == null) throw new GqlError($"Cannot query field \"{field}\"", "GRAPHQL_VALIDATION_FAILED");
                data[field] = resolve(call);
            }
        }
        catch (GqlError e)
        {
            Console.WriteLine($"[Gql] {e.Code}: {e.Message}");
            return Results.Json(new { data = (object?)null, errors = new[] { new { message = e.Message, extensions = new { code = e.Code } } } }, Json);
        }
        return Results.Json(new { data }, Json);
    });

    // The names of the root selection's fields: the words at depth one of the first brace block,
    // skipping each field's arguments and sub-selection.
    public static List<string> RootFields(string query)
    {
        var names = new List<string>();
        int i = 0;
        // Skip the operation header (its variable definitions may hold parentheses) up to the first '{'.
        while (i < query.Length && query[i] != '{')
            i = query[i] == '(' ? SkipBlock(query, i, '(', ')') : i + 1;
        i++;
        while (i < query.Length)
        {
            char c = query[i];
            if (c == '}') break;
            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < query.Length && (char.IsLetterOrDigit(query[i]) || query[i] == '_')) i++;
                var name = query[start..i];
                int j = SkipSpace(query, i);
                if (j < query.Length && query[j] == ':') continue; // an alias: the field name follows
                names.Add(name);
                if (j < query.Length && query[j] == '(') j = SkipSpace(query, SkipBlock(query, j, '(', ')'));
                if (j < query.Length && query[j] == '{') j = SkipBlock(query, j, '{', '}');
                i = j;
                continue;
            }
            i++;
        }
        return names;
    }

    private static int SkipSpace(string s, int i)
    {
        while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ',')) i++;
        return i;
    }

    // From an opening bracket at i to just past its matching close, stepping over string literals.
    private static int SkipBlock(string s, int i, char open, char close)
    {
        int depth = 0;
        for (; i < s.Length; i++)
        {
            if (s[i] == '"')
            {
                for (i++; i < s.Length && s[i] != '"'; i++) if (s[i] == '\\') i++;
            }
            else if (s[i] == open) depth++;
            else if (s[i] == close && --depth == 0) return i + 1;
        }
        return s.Length;
    }
}
