using CalleVel;
using CalleVel.Battery;
using CalleVel.Hardware;
using Xunit;

namespace LWelvolin.Tests.Battery;

/// <summary>Stepless charge slider: EC writes only after a user gesture, the limit is remembered and re-asserted.</summary>
[Collection("charge-limit")]
public class BatteryControlTests : IDisposable
{
    /// <summary>
    /// Every EC write, in order. Tests assert the exact sequence.
    /// </summary>
    private readonly List<int> _writes = new();
    private int _ecPercent = 100;

    /// <summary>
    /// xUnit builds a new instance per test, so each test starts from this reset state. The
    /// collection keeps these static overrides from being shared with parallel tests.
    /// </summary>
    public BatteryControlTests()
    {
        AppConfig.Set("ec_charge_limit", "1");
        // chargeFull is static, so a 100% result from an earlier test would otherwise leak in.
        BatteryControl.chargeFull = false;
        // The override both records the write and makes the fake EC report it, so later reads see
        // the written percent.
        EcChargeLimit.TrySetOverride = p => { _writes.Add(p); _ecPercent = p; return (true, p); };
        EcChargeLimit.ReadPercentOverride = () => _ecPercent;
    }

    public void Dispose()
    {
        EcChargeLimit.TrySetOverride = null!;
        EcChargeLimit.ReadPercentOverride = null!;
        AppConfig.Remove("ec_charge_limit");
    }

    [Fact]
    public void Slider_WritesOncePerGestureAndRemembersLimit()
    {
        // Without a captured gesture nothing is written.
        Assert.False(BatteryControl.ApplyChargeLimitFromUserGesture(70));
        Assert.True(BatteryControl.CaptureChargeLimitGesture());
        Assert.True(BatteryControl.ApplyChargeLimitFromUserGesture(70));
        // One captured gesture allows exactly one write, so the second apply is refused.
        Assert.False(BatteryControl.ApplyChargeLimitFromUserGesture(60));
        Assert.Equal(new[] { 70 }, _writes);
        Assert.Equal(70, BatteryControl.ResolveDisplayLimitPercent());
        Assert.Equal(ChargeLimitVerdict.Pending, EcChargeLimit.Verdict);
    }

    [Fact]
    public void FullCharge_ShowsHundredAndStopsReassert()
    {
        BatteryControl.CaptureChargeLimitGesture();
        // Writing 100 marks chargeFull, and later AutoBattery calls add no writes, even with
        // desired set.
        BatteryControl.ApplyChargeLimitFromUserGesture(100);
        Assert.True(BatteryControl.chargeFull);
        Assert.Equal(100, BatteryControl.ResolveDisplayLimitPercent());
        BatteryControl.AutoBattery(desired: true);
        Assert.Equal(new[] { 100 }, _writes);
    }

    [Theory]
    [InlineData(80, false, 0)]   // EC 仍是记忆值 ⇒ 不重写
    [InlineData(100, false, 1)]  // 固件改回 100 ⇒ 重写
    [InlineData(80, true, 1)]    // desired ⇒ 无条件重写
    public void AutoBattery_ReassertsRememberedLimit(int ecNow, bool desired, int rewrites)
    {
        BatteryControl.CaptureChargeLimitGesture();
        BatteryControl.ApplyChargeLimitFromUserGesture(80);
        // This simulates firmware changing the EC value after the remembered write.
        _ecPercent = ecNow;
        BatteryControl.AutoBattery(desired);
        Assert.Equal(1 + rewrites, _writes.Count);
        Assert.All(_writes, p => Assert.Equal(80, p));
    }

    [Theory]
    [InlineData(0, 80)]
    [InlineData(80, 80)]
    [InlineData(60, 101)]
    public void ThresholdWriter_RejectsInvalidRangeBeforeTouchingEc(int low, int high)
    {
        // (0,80), (80,80) and (60,101) are all out of range. allowBridge is true, so the refusal
        // must come from the range check.
        Assert.False(BatteryLimitWriter.TryEnable(low, high, allowBridge: true, out string detail));
        Assert.Contains("无效", detail);
    }
}
