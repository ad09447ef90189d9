using System.Collections.Concurrent;
using WeCantSpell.Hunspell;

namespace Rallavik.Windows.Services;

/// <summary>
/// The Hunspell dictionaries installed on this machine (a .dic with its .aff, named by language
/// as in "en_US"), in the program's own folder or the system's. Word fixes use them to tell
/// ordinary words from names.
/// </summary>
public static class SpellDictionary
{
    private static readonly ConcurrentDictionary<string, Func<string, bool>?> Opened = new();

    private static IEnumerable<string> Folders =>
        [Path.Combine(Settings.Folder, "dictionaries"), "/usr/share/hunspell", "/usr/share/myspell"];

    public static IReadOnlyList<string> InstalledLanguages() =>
        Folders.Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder, "*.dic"))
            .Where(dic => File.Exists(Path.ChangeExtension(dic, ".aff")))
            .Select(dic => Path.GetFileNameWithoutExtension(dic))
            .Distinct()
            .Order(StringComparer.Ordinal)
            .ToList();

    /// <summary>The word check of an installed dictionary, loaded once; null when it cannot be read.</summary>
    public static Func<string, bool>? Open(string language) => Opened.GetOrAdd(language, Load);

    private static Func<string, bool>? Load(string language)
    {
        var dic = Folders.Select(folder => Path.Combine(folder, language + ".dic")).FirstOrDefault(File.Exists);
        if (dic is null) return null;
        try
        {
            var words = WordList.CreateFromFiles(dic, Path.ChangeExtension(dic, ".aff"));
            return words.Check;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SpellDictionary] Could not read {dic}: {ex.Message}");
            return null;
        }
    }
}
