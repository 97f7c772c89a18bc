using CalleVel.Hardware;
using L_Welvolin.WpfP0.Services;
using Xunit;

namespace LWelvolin.Tests.App;

public class WpfBackendSensorsGpuTests
{
    /// <summary>
    /// The level is the percent divided by 25, rounded up and clamped to 0..4. For example, 26 → 2
    /// and 150 → 4.
    /// </summary>
    [Theory]
    [InlineData(-5, 0)]
    [InlineData(0, 0)]
    [InlineData(1, 1)]
    [InlineData(25, 1)]
    [InlineData(26, 2)]
    [InlineData(75, 3)]
    [InlineData(100, 4)]
    [InlineData(150, 4)]
    public void PercentMapsToKeyboardLevel(int percent, int level)
        => Assert.Equal(level, WpfBackend.MapPercentToLevel(percent));

    /// <summary>
    /// -1 means the range was not reported, and an equal minimum and maximum cannot be adjusted.
    /// </summary>
    [Theory]
    [InlineData(-1, 100, false)]
    [InlineData(5, 5, false)]
    [InlineData(0, 30, true)]
    public void RangeIsAdjustableOnlyWhenReported(int minimum, int maximum, bool adjustable)
        => Assert.Equal(adjustable, WpfBackend.RangeAdjustable(minimum, maximum));

    /// <summary>
    /// Mode 1 targets the 115 W base maximum plus 25 W boost. Mode 0 targets the 90 W floor with
    /// boost. Mode 2 targets the floor with boost off.
    /// </summary>
    [Theory]
    [InlineData(1, 115, 25, true)]
    [InlineData(0, 90, 25, true)]
    [InlineData(2, 90, 0, false)]
    public void DynamicBoostFollowsPerformanceMode(int mode, int baseTgp, int dbWatts, bool dbOn)
    {
        var range = new EcGpuPower.Capabilities { FloorWatts = 90, BaseMaxWatts = 115, DbMaxWatts = 25 };
        Assert.Equal((baseTgp, dbWatts, dbOn), WpfBackend.GpuDbTargetForMode(mode, range));
    }

    /// <summary>
    /// Names parse case-insensitively; an unknown name returns -1.
    /// </summary>
    [Theory]
    [InlineData("on", 0)]
    [InlineData("OFF", 1)]
    [InlineData("Auto", 3)]
    [InlineData("no_confirm", -1)]
    public void IgpuSaveModeParses(string mode, int expected)
        => Assert.Equal(expected, WpfBackend.ParseIgpuOnlySaveMode(mode));

    [Fact]
    public void LocalScreenEffectIsSavedThenResetToNeutral()
    {
        WpfBackend.ApplyLocalColorProfile("TestMode", 60, 7000, 250, 240, 230, 1.2f, 1.1f, 0.9f);
        var saved = WpfBackend.DefaultColorEffectProfile("TestMode");
        Assert.Equal((60, 7000, 1.2f), (saved.Brightness, saved.ColorTemp, saved.VibrantValue));
        // Applying the effect resets the saved profile to neutral 50 / 6500 K.
        WpfBackend.ApplyLocalColorEffect("TestMode");
        Assert.Equal((50, 6500), (WpfBackend.DefaultColorEffectProfile("TestMode").Brightness, WpfBackend.DefaultColorEffectProfile("TestMode").ColorTemp));
    }
}
