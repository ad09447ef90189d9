// Stands in for the Rallavik cloud's glossary of an account's own words (spelling plus what
// dictation writes instead), which every device signed in to the account shares.
//   GraphQL  query { customWords { word heardAs } }
//   GraphQL  mutation ($words: [CustomWordInput!]!) { setCustomWords(words: $words) { word heardAs } }
// setCustomWords replaces the whole list and answers it as stored. No test hooks.
// Cloud dictation (Transcription.cs) writes the spelling where it heard one of its heard-as phrases.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Rallavik.StubServer;

public static class WordsArea
{
    public sealed record CustomWord(string Word, List<string> HeardAs);

    private const string Key = "customWords";

    public static void Map(WebApplication app)
    {
        Gql.Field("customWords", call =>
        {
            var account = call.RequireAccount();
            lock (Store.Gate) return Words(account);
        });

        Gql.Field("setCustomWords", call =>
        {
            var account = call.RequireAccount();
            if (call.Var("words") is not { ValueKind: JsonValueKind.Array } array)
                throw new GqlError("Variable \"$words\" of required type \"[CustomWordInput!]!\" was not provided.");
            var words = new List<CustomWord>();
            foreach (var item in array.EnumerateArray())
            {
                var word = item.TryGetProperty("word", out var w) ? w.GetString()?.Trim() : null;
                if (string.IsNullOrEmpty(word)) throw new GqlError("A custom word needs a word.");
                var heardAs = item.TryGetProperty("heardAs", out var h) && h.ValueKind == JsonValueKind.Array
                    ? h.EnumerateArray().Select(s => s.GetString()?.Trim() ?? "").Where(s => s.Length > 0).ToList()
                    : [];
                words.Add(new CustomWord(word, heardAs));
            }
            lock (Store.Gate) account.Extra[Key] = words;
            Console.WriteLine($"[Words] {account.Email} has {words.Count} words");
            return words;
        });
    }

    // Where the text has a heard-as phrase (in any capitals, with spaces or hyphens between its
    // words or none), the account's spelling; longer phrases first, so "print pass" wins over "print".
    public static string Apply(Account? account, string text)
    {
        if (account == null || text.Length == 0) return text;
        List<CustomWord> words;
        lock (Store.Gate) words = Words(account);
        var phrases = words.SelectMany(w => w.HeardAs.Select(h => (Parts: h.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries), w.Word)))
            .Where(p => p.Parts.Length > 0).OrderByDescending(p => string.Concat(p.Parts).Length);
        foreach (var (parts, word) in phrases)
            text = Regex.Replace(text, @"(?<![\p{L}\p{N}])" + string.Join(@"[\s\-]*", parts.Select(Regex.Escape)) + @"(?![\p{L}\p{N}])",
                word.Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return text;
    }

    // Loaded from a state file, the list comes back as JSON.
    private static List<CustomWord> Words(Account account) => account.Extra.GetValueOrDefault(Key) switch
    {
        List<CustomWord> words => words,
        JsonElement json => (List<CustomWord>)(account.Extra[Key] = json.Deserialize<List<CustomWord>>(Gql.Json) ?? []),
        _ => [],
    };
}
