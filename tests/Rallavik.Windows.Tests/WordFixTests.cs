using Rallavik.Windows.Services;
using Xunit;

namespace Rallavik.Windows.Tests;

public class WordFixTests
{
    private static readonly HashSet<string> Dictionary = new(StringComparer.OrdinalIgnoreCase)
        { "i", "met", "all", "van", "today", "and", "then", "the", "cat", "see", "you", "tomorrow", "hello" };

    private static bool Regular(string token) => Dictionary.Contains(token);

    private static readonly IReadOnlyList<CustomWord> NoWords = [];

    [Fact]
    public void LocatePicksTheInsertNearestTheCaretAndNeverGuessesWithoutOne()
    {
        const string field = "ok then. ok then.";
        Assert.Equal(9, WordFixFinder.Locate(field, "ok then.", caret: 17));
        Assert.Equal(0, WordFixFinder.Locate(field, "ok then.", caret: 8));
        Assert.Null(WordFixFinder.Locate(field, "ok then.", caret: null));
        Assert.Equal(3, WordFixFinder.Locate("Hi I met all van", "I met all van", caret: null));
        Assert.Null(WordFixFinder.Locate("Hi", "I met", caret: 2));
    }

    [Fact]
    public void EditedRegionIsTheInsertOnlyWhileTheTextAroundItIsUnchanged()
    {
        const string before = "Hi I met all van. Bye";
        Assert.Equal("I met Olvanne.", WordFixFinder.EditedRegion(before, 3, 14, "Hi I met Olvanne. Bye"));
        Assert.Null(WordFixFinder.EditedRegion(before, 3, 14, "Hey I met Olvanne. Bye"));
        Assert.Null(WordFixFinder.EditedRegion(before, 3, 14, before + "!"));
        Assert.Null(WordFixFinder.EditedRegion(before, 3, 14, before));
    }

    [Fact]
    public void AMisheardNameReplacedByHandIsAFixAndAddedWordsAreIgnored()
    {
        var fix = WordFixFinder.Fix("I met all van today", "I met Olvanne today and then", NoWords, Regular);
        Assert.Equal(new WordFix("Olvanne", "all van"), fix);
    }

    [Theory]
    [InlineData("see you tomorrow", "see you tomorow.", null, null)]            // a typo, not a name
    [InlineData("I met all van", "I met the cat", null, null)]                 // dictionary words
    [InlineData("see you tomorrow", "see you Bo", null, null)]                 // a rewrite, not a mis-hearing
    [InlineData("hello rallavik", "hello Rallavik", "Rallavik", "")]           // only the capitals
    [InlineData("I met all van", "I met Olvanne", null, null)]                 // already known
    public void OnlyNewNamesAreFixes(string inserted, string region, string? word, string? heardAs)
    {
        IReadOnlyList<CustomWord> words = [new CustomWord("Olvanne", ["all van"])];
        var fix = WordFixFinder.Fix(inserted, region, words, Regular);
        Assert.Equal(word is null ? null : new WordFix(word, heardAs!), fix);
    }

    [Fact]
    public void RegularWordsComeFromTheInstalledDictionaryOfTheLanguage()
    {
        var installed = SpellDictionary.InstalledLanguages();
        Assert.Contains("en_US", installed);

        var english = WordFixFinder.RegularWordCheck("", "eng", installed, SpellDictionary.Open, out var used);
        Assert.Equal("en_US", used);
        Assert.True(english("Tomorrow"));
        Assert.False(english("Olvanne"));

        var guessed = WordFixFinder.RegularWordCheck("see you at the station tomorrow", null, installed, SpellDictionary.Open, out used);
        Assert.Equal("en_US", used);
        Assert.False(guessed("kubectl"));

        // No dictionary: only capitalised words can be names.
        var none = WordFixFinder.RegularWordCheck("tere homme", "est", installed, SpellDictionary.Open, out used);
        Assert.Null(used);
        Assert.True(none("kubectl"));
        Assert.False(none("Olvanne"));
    }
}
