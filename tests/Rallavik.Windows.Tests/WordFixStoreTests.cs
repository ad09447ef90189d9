using Rallavik.Windows.Services;
using Xunit;

namespace Rallavik.Windows.Tests;

// Compiled once CustomWordsStore and WordFixWatcher are in the build (they need ApiService).
public class WordFixStoreTests
{
    [Fact]
    public void WordsMergeByWordAndStayOnThisPc()
    {
        var path = Path.Combine(Path.GetTempPath(), "rallavik-words-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var store = new CustomWordsStore(path);
            var changes = 0;
            store.Changed += (_, _) => changes++;
            store.Add("PrintBest", "print pass, bring best, Print Pass");
            store.Learn("printBest", "print test");
            store.Learn("Olvanne", "");
            Assert.Equal(3, changes);

            var words = new CustomWordsStore(path).Words;
            Assert.Equal(["printBest", "Olvanne"], words.Select(w => w.Word));
            Assert.Equal(["print pass", "bring best", "print test"], words[0].HeardAs);
            Assert.Empty(words[1].HeardAs);

            store.Remove(words[0]);
            Assert.Equal(["Olvanne"], new CustomWordsStore(path).Words.Select(w => w.Word));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task AWordFixedByHandInTheFieldIsReported()
    {
        const string before = "Notes: ";
        const string inserted = "I met corn bee today.";
        var reads = 0;
        var field = new FakeField(() => ++reads == 1 ? before + inserted : before + "I met Quarnby today. And");
        var watcher = new WordFixWatcher();
        var found = new TaskCompletionSource<WordFix>();
        watcher.FixFound += (_, fix) => found.TrySetResult(fix);

        watcher.Watch(" " + inserted + "\r\n", () => field, _ => token => token != "Quarnby");

        var fix = await found.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Equal(new WordFix("Quarnby", "corn bee"), fix);
    }

    private sealed class FakeField(Func<string> text) : ITextFieldReader
    {
        public string Description => "a test field";
        public string? ReadText(int maxLength) => text();
        public int? CaretOffset(int maxLength) => null;
        public void Dispose() { }
    }
}
