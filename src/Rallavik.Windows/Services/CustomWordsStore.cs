using System.Text.Json;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Services;

/// <summary>
/// The user's own words, kept in a file on this PC. Signed in, the list is the account's: the
/// first sync merges this PC's words into the account's, and after that every change is saved to
/// the account too, so dictation on every device writes the same spelling.
/// </summary>
public sealed class CustomWordsStore
{
    // Before Shared: static fields start in the order written, and Shared reads its file with these.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static CustomWordsStore Shared { get; } = new(Path.Combine(Settings.Folder, "custom-words.json"));

    private readonly object _gate = new();
    private readonly string _path;
    private readonly SemaphoreSlim _syncing = new(1, 1);
    private IReadOnlyList<CustomWord> _words;
    private ApiService? _api;
    private Func<bool>? _canSync;
    private bool _merged;
    private bool _signedIn;

    public CustomWordsStore(string path)
    {
        _path = path;
        _words = Load(path);
    }

    public event EventHandler? Changed;

    /// <summary>Why the last sync with the account failed; null once one succeeds.</summary>
    public string? SyncError { get; private set; }

    /// <summary>The words as a list that never changes; a change makes a new one.</summary>
    public IReadOnlyList<CustomWord> Words => _words;

    public void Attach(ApiService api, AppState state, Func<bool> canSync)
    {
        _api = api;
        _canSync = canSync;
        // Sign-in and sign-out come after Attach, and the state announces each: signing in merges
        // this PC's words with the account's (a failed sync is tried again at the next change), and
        // the next sign-in after a sign-out, maybe to another account, merges again.
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.IsAuthenticated)) WatchAccount();
        };
    }

    private void WatchAccount()
    {
        var signedIn = _canSync?.Invoke() == true;
        if (signedIn == _signedIn) return;
        _signedIn = signedIn;
        if (signedIn) _ = SyncAsync();
        else _merged = false;
    }

    /// <summary>Adds a word from the Words tab; heard-as variants are separated by commas.</summary>
    public void Add(string word, string heardAs) =>
        Put(word, heardAs.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Adds a word learnt from a fix, with the one phrase it was heard as ("" for a fix of capitals).</summary>
    public void Learn(string word, string heardAs) => Put(word, [heardAs.Trim()]);

    public void Remove(CustomWord entry)
    {
        lock (_gate)
            _words = _words.Where(w => !SameWord(w.Word, entry.Word)).ToList();
        SaveAndSync();
    }

    private void Put(string word, IEnumerable<string> heardAs)
    {
        word = word.Trim();
        if (word.Length == 0) return;
        lock (_gate) _words = Merge(_words, [new CustomWord(word, heardAs.ToList())]);
        Console.WriteLine($"[CustomWords] Added \"{word}\"");
        SaveAndSync();
    }

    /// <summary>
    /// The words of the first list with those of the second added: a word already there (in any
    /// capitals) takes the new spelling and gains the new heard-as variants.
    /// </summary>
    private static List<CustomWord> Merge(IReadOnlyList<CustomWord> words, IReadOnlyList<CustomWord> added)
    {
        var result = words.ToList();
        foreach (var entry in added)
        {
            var index = result.FindIndex(w => SameWord(w.Word, entry.Word));
            var known = index >= 0 ? result[index].HeardAs : [];
            var heardAs = known.Concat(entry.HeardAs)
                .Where(h => h.Length > 0 && !string.Equals(h, entry.Word, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var merged = new CustomWord(entry.Word, heardAs);
            if (index >= 0) result[index] = merged;
            else result.Add(merged);
        }
        return result;
    }

    private static bool SameWord(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private void SaveAndSync()
    {
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
        if (_api != null && _canSync?.Invoke() == true) _ = SyncAsync();
    }

    private async Task SyncAsync()
    {
        if (_api is not { } api) return;
        await _syncing.WaitAsync();
        try
        {
            IReadOnlyList<CustomWord> words;
            if (!_merged)
            {
                var account = await api.FetchCustomWordsAsync();
                lock (_gate) words = _words = Merge(account, _words);
                if (!SameList(account, words)) await api.SaveCustomWordsAsync(words);
                _merged = true;
            }
            else
            {
                lock (_gate) words = _words;
                await api.SaveCustomWordsAsync(words);
            }
            SyncError = null;
            Console.WriteLine($"[CustomWords] Synced {words.Count} words with the account");
        }
        catch (Exception ex)
        {
            SyncError = "Your words could not be synced with your account: " + ex.GetBaseException().Message;
            Console.WriteLine("[CustomWords] " + SyncError);
        }
        finally
        {
            _syncing.Release();
        }
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static bool SameList(IReadOnlyList<CustomWord> a, IReadOnlyList<CustomWord> b) =>
        a.Count == b.Count && a.Zip(b).All(p => p.First.Word == p.Second.Word && p.First.HeardAs.SequenceEqual(p.Second.HeardAs));

    private static List<CustomWord> Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<CustomWord>>(File.ReadAllText(path), Json) ?? []
                : [];
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CustomWords] Could not read {path}: {ex.Message}");
            return [];
        }
    }

    private void Save()
    {
        string json;
        lock (_gate) json = JsonSerializer.Serialize(_words, Json);
        File.WriteAllText(_path, json);
    }
}
