using System;
using System.Threading;
using System.Threading.Tasks;

namespace Rallavik.Windows.Services;

/// <summary>
/// Keeps watching a field after a dictated phrase was typed, to find out whether the person
/// fixed a mis-hearing themselves.
/// </summary>
/// <remarks>
/// Only for a phrase we typed into a field that can be read, so it is text we ourselves
/// inserted: this never reports anything that was not ours.
/// </remarks>
public sealed class WordFixWatcher
{
    private int _generation;

    /// <summary>Raised when the person fixed a word of the dictated phrase by hand.</summary>
    public event EventHandler<WordFix>? FixFound;

    /// <param name="inserted">The phrase that was typed.</param>
    /// <param name="capture">Reads the field the phrase was typed into.</param>
    /// <param name="regularWordCheck">
    /// Builds the check whether a token is a regular word. Asked only when a reading is judged,
    /// and at most once per watch.
    /// </param>
    public void Watch(string inserted, Func<ITextFieldReader?> capture, Func<string, Func<string, bool>> regularWordCheck)
    {
        int generation = Interlocked.Increment(ref _generation);

        string text = WordFixFinder.NormalizeLineEndings(inserted.Trim());
        if (text.Length == 0)
        {
            return;
        }

        _ = Task.Run(() => RunAsync(text, capture, regularWordCheck, generation));
    }

    public void Stop() => Interlocked.Increment(ref _generation);

    private bool IsCurrent(int generation) => Volatile.Read(ref _generation) == generation;

    private async Task RunAsync(string inserted, Func<ITextFieldReader?> capture, Func<string, Func<string, bool>> regularWordCheck, int generation)
    {
        // Declared outside the try so the finally can dispose it.
        ITextFieldReader? field = null;
        try
        {
            field = capture();
            if (field is null || !IsCurrent(generation))
            {
                return;
            }

            // Let the phrase finish going in before reading: insertion is a burst of key
            // events, and reading mid burst can catch half of it.
            await Task.Delay(TimeSpan.FromMilliseconds(800));

            // Find where the phrase is in the field. The phrase can land a moment after the
            // field was first read, hence the short retry. The caret offset narrows the search
            // where the field reports one.
            WordFixWatch? watch = null;
            for (int attempt = 0; attempt < 3 && watch is null; attempt++)
            {
                if (attempt > 0) await Task.Delay(TimeSpan.FromMilliseconds(600));
                if (!IsCurrent(generation)) return;

                string? before = field.ReadText(WordFixWatch.MaxFieldLength);
                if (before is null || before.Length > WordFixWatch.MaxFieldLength)
                {
                    continue;
                }
                int? caret = field.CaretOffset(WordFixWatch.MaxFieldLength);
                if (WordFixFinder.Locate(before, inserted, caret) is { } startChar)
                {
                    watch = new WordFixWatch(before, startChar, inserted, DateTime.UtcNow);
                }
            }

            if (watch is null)
            {
                Log("The dictated text was not found in " + field.Description + "; not watching");
                return;
            }

            Log("Watching " + field.Description + " for two minutes");
            // The regular word check is built only when a reading is judged, and at most once.
            Func<string, bool>? isRegularWord = null;
            while (true)
            {
                await Task.Delay(WordFixWatch.Poll);
                if (!IsCurrent(generation)) return;

                string? reading;
                try
                {
                    reading = field.ReadText(WordFixWatch.MaxFieldLength);
                }
                catch
                {
                    // The field went away; a missing reading stops the watch.
                    reading = null;
                }

                var (step, editedRegion) = watch.Observe(reading, DateTime.UtcNow);
                if (step == WordFixWatch.Step.Stop)
                {
                    Log("Stopped watching (time up, or the field is gone or too long)");
                    return;
                }
                if (step != WordFixWatch.Step.Judge || editedRegion is null) continue;

                isRegularWord ??= regularWordCheck(inserted);
                if (WordFixFinder.Fix(inserted, editedRegion, CustomWordsStore.Shared.Words, isRegularWord) is { } fix)
                {
                    Log($"Fixed by hand: \"{fix.HeardAs}\" -> \"{fix.Word}\"");
                    if (IsCurrent(generation))
                    {
                        FixFound?.Invoke(this, fix);
                    }
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Log($"Watch ended: {ex.Message}");
        }
        finally
        {
            field?.Dispose();
        }
    }

    private static void Log(string line)
    {
        Console.WriteLine("[WordFix] " + line);
    }
}
