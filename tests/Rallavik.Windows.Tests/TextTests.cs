using Rallavik.Windows.Services;
using Xunit;

namespace Rallavik.Windows.Tests;

public class TextTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void PendingTextShowsOnlyTheWordsTwoHypothesesAgreeOn()
    {
        var stabilizer = new StreamStabilizer();
        Assert.Equal("", stabilizer.Display("hello wor", committed: false));
        Assert.Equal("hello", stabilizer.Display("hello world", committed: false));
        Assert.Equal("hello world", stabilizer.Display("hello world and", committed: false));
        // The engine takes a shown word back: the screen goes back to what still agrees.
        Assert.Equal("hello", stabilizer.Display("hello word and more", committed: false));
        Assert.Equal("Hello, word and more.", stabilizer.Display("Hello, word and more.", committed: true));
        stabilizer.Reset();
        Assert.Equal("", stabilizer.Display("next", committed: false));
    }

    [Fact]
    public void SpeechLeftUnansweredForFourSecondsIsAStall()
    {
        var watch = new CloudStallWatch();
        watch.Level(0.05f, T0);
        Assert.False(watch.HeardSpeech);
        Assert.False(watch.IsStalled(T0.AddSeconds(10)));

        watch.Level(0.6f, T0.AddSeconds(1));
        watch.Level(0.6f, T0.AddSeconds(3));
        Assert.True(watch.HeardSpeech);
        Assert.False(watch.IsStalled(T0.AddSeconds(4.5)));
        Assert.True(watch.IsStalled(T0.AddSeconds(5)));

        watch.ServerMessage();
        Assert.False(watch.IsStalled(T0.AddSeconds(6)));
        watch.Reset();
        Assert.False(watch.HeardSpeech);
    }

    [Theory]
    [InlineData("Mac \u2014 Windows too", "Mac, Windows too")]
    [InlineData("Mac\u2014Windows", "Mac, Windows")]
    [InlineData("pages 5\u201310", "pages 5-10")]
    [InlineData("Done. \u2014 Next", "Done. Next")]
    [InlineData("a well-known fact", "a well-known fact")]
    public void LongDashesBecomeCommasAndRangesHyphens(string text, string expected) =>
        Assert.Equal(expected, Dashes.ReplacingDashes(text));

    [Fact]
    public void PendingRightToLeftTextWaitsUntilCommittedTextIsRightToLeft()
    {
        Assert.True(RightToLeft.Waits("\u0645\u0631\u062D\u0628\u0627", ""));
        Assert.True(RightToLeft.Waits("Hello \u0645\u0631\u062D\u0628\u0627", "Hello"));
        Assert.False(RightToLeft.Waits("\u0645\u0631\u062D\u0628\u0627 \u0628\u0643", "\u0645\u0631\u062D\u0628\u0627"));
        Assert.False(RightToLeft.Waits("Hello there", "Hello"));
    }

    [Fact]
    public void StreamRangeIsIntactOnlyWhileTheFieldReadsPrefixStreamedSuffix()
    {
        Assert.True(CorrectionGuard.StreamRangeIntact("Dear Ann,\r\nsee you\r\nBob", "Dear Ann,\n", "see you", "\nBob"));
        Assert.False(CorrectionGuard.StreamRangeIntact("Dear Ann,\nsee you soon\nBob", "Dear Ann,\n", "see you", "\nBob"));
        Assert.False(CorrectionGuard.StreamRangeIntact(null, "", "see you", ""));
        Assert.False(CorrectionGuard.StreamRangeIntact("", "", "", ""));
    }

    [Theory]
    [InlineData(false, true, true, true, false, true, CleanupRoute.Rallavik)]
    [InlineData(false, true, true, false, false, true, CleanupRoute.Rallavik)]
    [InlineData(false, true, false, true, true, true, CleanupRoute.OwnKey)]
    [InlineData(false, false, false, true, true, true, CleanupRoute.OwnKey)]
    [InlineData(false, true, false, false, true, true, CleanupRoute.Disabled)]
    [InlineData(false, true, false, true, false, true, CleanupRoute.Disabled)]
    [InlineData(false, true, true, false, true, false, CleanupRoute.Disabled)]
    [InlineData(true, true, true, false, true, true, CleanupRoute.Disabled)]
    public void CleanupRoutes(bool demo, bool authenticated, bool paid, bool local, bool keyReady, bool allowAutomatic, CleanupRoute expected) =>
        Assert.Equal(expected, CleanupPolicy.Route(demo, authenticated, paid, local, keyReady, allowAutomatic));

    [Fact]
    public void ReplyGuardsTellACleanupFromAnAnswer()
    {
        const string input = "um so can you send me the the report by friday";
        Assert.True(CleanupService.LooksLikeCleanup("So can you send me the report by Friday?", input));
        Assert.False(CleanupService.LooksLikeCleanup("Sure, I will send the report to you on Friday morning.", input));
        Assert.False(CleanupService.LooksLikeCleanup(input + " " + input, input));
        Assert.True(CleanupService.LooksLikeReply("Could you paste the text you want cleaned?", "send it"));
        Assert.True(CleanupService.LooksLikeReply("Send it?", "send it"));
        Assert.False(CleanupService.LooksLikeReply("Send it.", "send it"));
        Assert.Equal("Send it.", CleanupService.Unwrap("<<<\n\"Send it.\"\n>>>"));
    }
}
