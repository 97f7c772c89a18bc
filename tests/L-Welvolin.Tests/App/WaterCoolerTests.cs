using System.Drawing;
using CalleVel;
using L_Welvolin.WpfP0.Services;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>Liquid cooler: BLE frames for pump / fan / light profiles, the GCU MAC list, the temperature curve and the start-up restore rule.</summary>
[Collection("roaming")]
public class WaterCoolerTests
{
    [Theory]
    [InlineData(-1, "FE1C0000000000EF")] // 关泵 = (0, 0)
    [InlineData(0, "FE1C012D020000EF")]  // 静音 45% 7V
    [InlineData(2, "FE1C015A000000EF")]  // 极速 90% 11V
    [InlineData(9, "FE1C015A000000EF")]  // 越界按最近一档
    public void PumpProfile_EncodesDutyAndVoltageFrame(int profile, string frame)
    {
        // Profile -1 means pump off and bypasses PumpSetting. Out-of-range profile 9 clamps to the
        // top profile, as 2 does.
        var (duty, voltage) = profile < 0 ? (0, 0) : WaterCoolerBle.PumpSetting(profile);
        Assert.Equal(frame, Convert.ToHexString(WaterCoolerBle.PumpFrame(duty, voltage)));
    }

    [Theory]
    [InlineData(3, 20, 90)]  // 固定档不看温度
    [InlineData(-1, 60, 43)] // 自动：默认曲线 55→35%、65→50% 之间插值
    [InlineData(-1, 30, 0)]  // 低于曲线首点 → 0%，帧里风扇关
    public void FanProfile_FixedOrAdaptiveDuty(int profile, int temperature, int duty)
    {
        // Auto at 60 °C interpolates between 55 → 35% and 65 → 50%: 35 + 5 × 15 / 10 = 42.5, which
        // becomes 43.
        Assert.Equal(duty, WaterCoolerBle.FanDuty(profile, temperature));
        // Frame: FE, CmdFan, on flag (1 only when duty > 0), duty, three zeros, EF.
        Assert.Equal(new byte[] { 0xFE, WaterCoolerBle.CmdFan, (byte)(duty > 0 ? 1 : 0), (byte)duty, 0, 0, 0, 0xEF }, WaterCoolerBle.FanFrame(duty));
    }

    [Fact]
    public void LightProfile_MapsToHeadAndFanFrames()
    {
        var red = Color.FromArgb(0x12, 0x34, 0x56);
        // cyan_breath ignores the given colour; custom_static carries it.
        Assert.Equal("FE1E0100FFFF01EF", Convert.ToHexString(WaterCoolerBle.LightFrames("cyan_breath", red)![0]));
        Assert.Equal("FE1E0112345600EF", Convert.ToHexString(WaterCoolerBle.LightFrames("custom_static", red)![0]));
        // "off" yields two frames, 1E and 1F. An unknown name yields null.
        Assert.Equal(new[] { "FE1E0000000000EF", "FE1F0000000000EF" },
            WaterCoolerBle.LightFrames("off", red)!.Select(Convert.ToHexString));
        Assert.Null(WaterCoolerBle.LightFrames("disco", red));
    }

    [Fact]
    public void GcuMacs_ParseWithOrWithoutSeparators_AndDropGarbage()
    {
        // Colon or dash separators and either case parse. Unparsable or empty entries are dropped,
        // and null input gives an empty list.
        Assert.Equal(new ulong[] { 0xAABBCCDDEEFF, 0x0011223344AB },
            WaterCoolerBle.ParseMacs(new[] { "AA:BB:CC:DD:EE:FF", "00-11-22-33-44-ab", "not-a-mac", "" }));
        Assert.Empty(WaterCoolerBle.ParseMacs(null));
    }

    [Fact]
    public void Curve_PresetSavedThenLoaded_DrivesFanDuty_AndBadConfigFallsBackToDefault()
    {
        WaterCoolerCurve.Save(WaterCoolerCurve.Preset("quiet"));
        var loaded = WaterCoolerCurve.Load();
        Assert.Equal(WaterCoolerCurve.Preset("quiet"), loaded);
        // The quiet preset gives 25% at 60 °C and 80% at 100 °C.
        Assert.Equal(25, WaterCoolerCurve.Evaluate(loaded, 60));
        Assert.Equal(80, WaterCoolerCurve.Evaluate(loaded, 100));

        // One unparsable point discards the whole list and Load returns the default points.
        AppConfig.Set(WaterCoolerCurve.PointsKey, "50:x;60:40");
        Assert.Equal(WaterCoolerCurve.DefaultPoints, WaterCoolerCurve.Load());
        AppConfig.Remove(WaterCoolerCurve.PointsKey);
    }

    [Fact]
    public async Task Restore_SkipsWithoutRoute_AndKeepsSavedProfiles()
    {
        AppConfig.Remove(WaterCoolerRestore.PumpKey);
        // Saving only the fan profile leaves the pump key absent.
        WaterCoolerRestore.Save(fanProfile: 2);
        Assert.False(AppConfig.Exists(WaterCoolerRestore.PumpKey));

        // Routing built with null dependencies stays at Route None. Restore skips, keeps the saved
        // fan profile, and SetFanAsync fails.
        using var routing = new WaterCoolerRoutingService(null!, null!);
        await WaterCoolerRestore.RunOnce(routing);
        Assert.Equal(LiquidCoolingControlRoute.None, routing.Route);
        Assert.Equal(2, AppConfig.Get(WaterCoolerRestore.FanKey));
        Assert.False(await routing.SetFanAsync(1));
        AppConfig.Remove(WaterCoolerRestore.FanKey);
    }
}
