using CalleVel.Hardware;
using Xunit;

namespace LWelvolin.Tests.App;

public class PowerWallTrackerTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0);

    private static PowerWallTracker Track(int pl1, int pl2, params double[] watts)
    {
        // The limits come from a delegate. Samples are one second apart starting at T0.
        var tracker = new PowerWallTracker(() => (pl1, pl2));
        for (int i = 0; i < watts.Length; i++) tracker.Add(T0.AddSeconds(i), watts[i]);
        return tracker;
    }

    [Theory]
    [InlineData(0, 0, "Unknown", 20.0, 40.0)]
    [InlineData(45, 65, "Unknown", 40.0)]
    [InlineData(45, 65, "ClimbingToPl1", 20.0, 30.0)]
    [InlineData(45, 65, "Below", 30.0, 30.0)]
    [InlineData(45, 65, "ClimbingToPl2", 40.0, 50.0)]
    [InlineData(45, 65, "AtPl2", 60.0, 64.0)]
    [InlineData(45, 45, "Below", 40.0, 50.0)]
    public void Evaluate(int pl1, int pl2, string expected, params double[] watts)
        => Assert.Equal(expected, Track(pl1, pl2, watts).Evaluate(T0.AddSeconds(watts.Length)).ToString());

    [Fact]
    public void OldSamplesDropOutAndDescribeNamesTheWall()
    {
        var tracker = Track(45, 65, 10.0, 30.0);
        // Describe names the latest sample, 30 W, and the PL1 it is climbing toward.
        Assert.Equal("CPU 功耗 30W，正爬向 PL1 45W", tracker.Describe(T0.AddSeconds(2)));
        // By T0+30 s both samples have dropped out, so the verdict falls back to Unknown.
        Assert.Equal(PowerWallVerdict.Unknown, tracker.Evaluate(T0.AddSeconds(30)));
    }
}
