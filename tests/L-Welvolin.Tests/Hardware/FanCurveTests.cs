using CalleVel.Hardware;
using CalleVel.Hardware.FanCurve;
using Xunit;

namespace LWelvolin.Tests.Hardware;

/// <summary>Fan curves: RPM interpolation, raise-now/lower-late hysteresis, table sanity, stores and defaults.</summary>
[Collection("roaming")]
public class FanCurveTests
{
    private static readonly FanCurvePoint[] Points =
        FanCurveEngine.BuildPoints([80, 40, 0, 60, 70, 90], [5000, 2000, 1000, 3000, -5, 8000]);

    [Fact]
    public void BuildPoints_SkipsInvalidAndSortsByTemperature()
        => Assert.Equal([40, 60, 80, 90], Points.Select(p => p.TempC));

    [Theory]
    [InlineData(30, 0, 9000, 2000)]   // 首点以下：首点转速
    [InlineData(50, 0, 9000, 2500)]   // 两点间线性插值
    [InlineData(70, 0, 3500, 3250)]   // 先夹到上界再插值
    [InlineData(95, 0, 9000, 6800)]   // 协议上限 6800
    [InlineData(50, 2600, 9000, 2800)] // 端点先夹到下界再插值
    public void ResolveRpm_InterpolatesWithinBounds(int temp, int min, int max, int expected)
        => Assert.Equal(expected, FanCurveEngine.ResolveRpm(Points, temp, min, max));

    [Theory]
    [InlineData(-1, 0)]
    [InlineData(2599, 25)]
    [InlineData(7000, 68)]
    public void ToUnits100Rpm_FloorsAndCaps(int rpm, int units) => Assert.Equal(units, FanCurveEngine.ToUnits100Rpm(rpm));

    [Fact]
    public void Decider_RaisesAtOnceButLowersOnlyAfterHysteresis()
    {
        var points = FanCurveEngine.BuildPoints([40, 80], [2000, 6000]);
        var decider = new FanCurveDecider();
        Assert.Equal(4000, decider.Decide(points, 60, 0, 6800, 3));
        Assert.Equal(5000, decider.Decide(points, 70, 0, 6800, 3));
        Assert.Null(decider.Decide(points, 69, 0, 6800, 3));
        Assert.Equal(4000, decider.Decide(points, 60, 0, 6800, 3));
        Assert.Null(decider.Decide(points, 60, 0, 6800, 3));
        decider.Reset();
        Assert.Equal(3000, decider.Decide(points, 50, 0, 6800, 3));
    }

    [Theory]
    [InlineData("0,40,50,60", "0,30,50,70", true)]
    [InlineData("0,50,40,60", "0,30,50,70", false)]  // 温度回退
    [InlineData("0,40,50,60", "0,30,20,70", false)]  // 占空比回退
    [InlineData("0,40,50,60", "0,30,50,120", false)] // 超过 100%
    [InlineData("0,40,255,60", "0,30,50,70", false)] // 结束标记后又有点
    [InlineData("0,40,50,60", "0,0,0,0", false)]     // 没有有效点
    public void FanTableLooksSane_FollowsTableRules(string temps, string duties, bool sane)
    {
        static byte[] Pad(string csv, byte fill) => csv.Split(',').Select(byte.Parse).Concat(Enumerable.Repeat(fill, 12)).ToArray();
        Assert.Equal(sane, FanCurveReader.FanTableLooksSane(Pad(temps, 255), Pad(duties, 100)));
        Assert.False(FanCurveReader.FanTableLooksSane(Pad(temps, 255)[..15], Pad(duties, 100)));
    }

    [Fact]
    public void Reader_WithoutHardwareFallsBackToDefaults()
    {
        var load = FanCurveReader.Read(FanCurveBackendKind.Gcu, null!, "custom1");
        Assert.Equal(FanCurveDefaults.CpuTemperatures, load.CpuTemps);
        Assert.Equal(FanCurveDefaults.GpuDutyBytes, load.GpuDuties);
        Assert.False(load.PersistIfMissing);
    }

    [Fact]
    public void FivePoint_SamplesCurveUpToEndMarker()
        => Assert.Equal([30, 40, 50, 60, 60], EcFanFivePoint.Sample([40, 60, 80, 255, 10], [20, 40, 60, 0, 0]));

    [Theory]
    [InlineData(0, null)]
    [InlineData(-3, null)]
    [InlineData(45, 0.45)]
    [InlineData(130, 1.0)]
    public void RingFraction_ZeroMeansNothingDrawn(int duty, double? fraction) => Assert.Equal(fraction, FanRingFraction.FromDuty(duty));

    [Fact]
    public void ObtazaCurve_SavedPerModeLoadsBackAndIsDeleted()
    {
        var saved = ObtazaFanCurveSettings.FromLegacyDuties(Enumerable.Range(0, 16).Select(i => 30 + i * 4).ToArray(),
            Enumerable.Range(0, 13).Select(i => 25 + i * 5).ToArray(), 6000, enabled: true);
        Assert.True(ObtazaFanCurveStore.SaveForMode("custom9", saved, out _));

        var loaded = ObtazaFanCurveStore.LoadForMode("custom9", 6000, out bool fromModeFile);
        Assert.True(fromModeFile && loaded.Enabled && !loaded.IsUnreadableArchive);
        Assert.Equal(saved.Channel1Rpms, loaded.Channel1Rpms);
        Assert.Equal(saved.Channel0Rpms, loaded.Channel0Rpms);

        Assert.True(ObtazaFanCurveStore.DeleteForMode("custom9"));
        Assert.False(ObtazaFanCurveStore.ExistsForMode("custom9"));
    }

    [Theory]
    [InlineData("enabled=1")]
    [InlineData("format=9\nenabled=1")]
    [InlineData("format=4\nenabled=1\nch0temp=30,40")]
    public void ObtazaCurve_UnreadableArchiveIsNeverEnabled(string content)
    {
        var path = ObtazaFanCurveStore.GetModePath("custom8");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        try
        {
            var loaded = ObtazaFanCurveStore.LoadForMode("custom8", 6000, out _);
            Assert.True(loaded.IsUnreadableArchive);
            Assert.False(loaded.Enabled);
        }
        finally { File.Delete(path); }
    }
}
