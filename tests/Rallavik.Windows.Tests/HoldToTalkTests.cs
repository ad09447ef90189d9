using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;
using Xunit;

namespace Rallavik.Windows.Tests;

public class HoldToTalkTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void HoldingPastTheThresholdStopsAndATapGoesHandsFree()
    {
        var hold = new HoldToTalk();
        hold.Pressed(InputMode.Paste, T0);
        Assert.False(hold.RunsHandsFree);
        Assert.Equal(HoldRelease.Stop, hold.Released(InputMode.Paste, T0.AddSeconds(1.2), recording: true));

        hold.Pressed(InputMode.Paste, T0);
        Assert.Equal(HoldRelease.HandsFree, hold.Released(InputMode.Paste, T0.AddSeconds(0.3), recording: true));
        Assert.True(hold.RunsHandsFree);
    }

    [Fact]
    public void ReleaseOfAnotherKeyOrAfterTheRecordingEndedMeansNothing()
    {
        var hold = new HoldToTalk();
        hold.Pressed(InputMode.Paste, T0);
        Assert.Equal(HoldRelease.Nothing, hold.Released(InputMode.Streaming, T0.AddSeconds(2), recording: true));
        Assert.Equal(HoldRelease.Nothing, hold.Released(InputMode.Paste, T0.AddSeconds(2), recording: false));
        // The press was used up by the release above, so a second release finds nothing held.
        Assert.Equal(HoldRelease.Nothing, hold.Released(InputMode.Paste, T0.AddSeconds(3), recording: true));
    }
}
