// Stands in for the Rallavik cloud's account database: accounts (by email), their bearer tokens,
// and the demo usage of install ids. Everything lives in memory; Program.cs may load and save it
// to the JSON file given with --state. Every read or write of shared state holds Store.Gate.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rallavik.StubServer;

public sealed class Account
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string Token { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Name { get; set; } = "";
    // Billing stays "free/unpaid" unless a test hook sets another tier.
    public string Tier { get; set; } = "free";
    public double DictationMinutesUsed { get; set; }
    public int FreeDictationMinutes { get; set; } = Store.DefaultFreeMinutes;
    public bool FilterFillerWords { get; set; } = true;
    public bool CleanRumbles { get; set; } = true;
    public string? StructuredOutputModeId { get; set; }
    // Areas keep their own per-account state here (or in their own dictionaries keyed by Id).
    public Dictionary<string, object?> Extra { get; set; } = new();

    [JsonIgnore] public bool IsPaid => !string.Equals(Tier, "free", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public double RemainingMinutes => IsPaid ? double.PositiveInfinity : Math.Max(0, FreeDictationMinutes - DictationMinutesUsed);
}

public static class Store
{
    public const int DefaultFreeMinutes = 2000;
    // Seconds of cloud dictation an install id may use before signing in; nothing resets it.
    public const double DemoSeconds = 300;

    public static readonly object Gate = new();
    public static readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, double> DemoSecondsUsed = new(StringComparer.Ordinal);

    public static Account? AccountForToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        lock (Gate) return Accounts.Values.FirstOrDefault(a => a.Token == token);
    }

    public static Account? AccountFromRequest(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        const string prefix = "Bearer ";
        return header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? AccountForToken(header[prefix.Length..].Trim())
            : null;
    }

    // Signing in with a provider makes the account on first use and keeps its token afterwards,
    // so a second sign-in on another device sees the same account.
    public static Account SignIn(string provider, string? email)
    {
        provider = string.IsNullOrWhiteSpace(provider) ? "email" : provider.Trim().ToLowerInvariant();
        email = string.IsNullOrWhiteSpace(email) ? $"user@{provider}.test" : email.Trim();
        lock (Gate)
        {
            if (!Accounts.TryGetValue(email, out var account))
            {
                account = new Account
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Email = email,
                    Provider = provider,
                    Name = email.Split('@')[0],
                    Token = NewToken(),
                };
                Accounts[email] = account;
                Console.WriteLine($"[Store] Created account {email} ({provider})");
            }
            return account;
        }
    }

    public static Account? AccountByEmail(string email)
    {
        lock (Gate) return Accounts.GetValueOrDefault(email);
    }

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private sealed record State(List<Account> Accounts, Dictionary<string, double> DemoSecondsUsed);

    public static void Load(string path)
    {
        if (!File.Exists(path)) return;
        var state = JsonSerializer.Deserialize<State>(File.ReadAllText(path));
        if (state == null) return;
        lock (Gate)
        {
            foreach (var account in state.Accounts) Accounts[account.Email] = account;
            foreach (var (id, seconds) in state.DemoSecondsUsed) DemoSecondsUsed[id] = seconds;
        }
    }

    public static void Save(string path)
    {
        string json;
        lock (Gate) json = JsonSerializer.Serialize(new State(Accounts.Values.ToList(), new(DemoSecondsUsed)));
        File.WriteAllText(path, json);
    }
}
