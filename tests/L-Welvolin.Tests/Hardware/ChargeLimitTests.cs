using CalleVel.Hardware;
using Xunit;

namespace LWelvolin.Tests.Hardware;

/// <summary>Charge limit: stepped mode bits, upper-register encoding, the write gate and the verdict record.</summary>
[Collection("charge-limit")]
public class ChargeLimitTests
{
    [Theory]
    [InlineData(100, 0, 100)]
    [InlineData(95, 0, 100)]
    [InlineData(94, 16, 80)]
    [InlineData(66, 16, 80)]
    [InlineData(65, 32, 60)]
    [InlineData(40, 32, 60)]
    public void ModeBits_StepToThreeLevels(int percent, int bits, int level)
    {
        Assert.Equal(bits, ChargeModePolicy.ComputeModeBits(percent));
        Assert.Equal(level, EcChargeLimitBitPair.PercentFor(0xC5 | bits));
    }

    [Fact]
    public void ModeBits_BothSetIsNotALevel() => Assert.Equal(-1, EcChargeLimitBitPair.PercentFor(0x30));

    [Theory]
    [InlineData(0, 100)]
    [InlineData(0x80 | 80, 80)]
    [InlineData(10, 40)]
    [InlineData(0x80, 100)]
    public void UpperRegister_DecodesPercent(int raw, int percent) => Assert.Equal(percent, EcChargeLimit.PercentFor(raw));

    [Fact]
    public void UpperRegister_EncodesLimitAndRechargeFloor()
    {
        Assert.Equal((0, 0), (EcChargeLimit.ValueFor(100), EcChargeLimit.LowerValueFor(100)));
        Assert.Equal((80, 75), (EcChargeLimit.ValueFor(80), EcChargeLimit.LowerValueFor(80)));
    }

    [Fact]
    public void TrySet_RejectsOutOfRangeBeforeAnyWrite()
    {
        int writes = 0;
        EcChargeLimit.TrySetOverride = p => { writes++; return (true, p); };
        try
        {
            Assert.False(EcChargeLimit.TrySet(30, out int applied));
            Assert.Equal((-1, 0), (applied, writes));
            Assert.True(EcChargeLimit.TrySet(80, out applied));
            Assert.Equal((80, 1), (applied, writes));
        }
        finally { EcChargeLimit.TrySetOverride = null!; }
    }

    [Fact]
    public void Verdict_IsRecordedAndCleared()
    {
        EcChargeLimit.RecordVerdict(ChargeLimitVerdict.Ineffective);
        Assert.Equal(ChargeLimitVerdict.Ineffective, EcChargeLimit.Verdict);
        EcChargeLimit.RecordVerdict(ChargeLimitVerdict.Verified);
        Assert.Equal(ChargeLimitVerdict.Verified, EcChargeLimit.Verdict);
        EcChargeLimit.RecordVerdict(ChargeLimitVerdict.Pending);
        Assert.Equal(ChargeLimitVerdict.Pending, EcChargeLimit.Verdict);
    }

    [Theory]
    [InlineData(0x17, 0x20, 0x00, false, false, 0x37)] // 共享命令位原样保留
    [InlineData(0x00, 0x01, 0x00, false, false, 0x00)] // 不拥有的共享位不能置
    [InlineData(0x00, 0x01, 0x00, false, true, 0x01)]  // 快捷开关自己的位可以置
    [InlineData(0x10, 0x00, 0x10, true, false, 0x00)]  // USB 脉冲自己的位可以清
    [InlineData(0xE0, 0x00, 0x80, false, false, 0x60)]
    public void TriggerByte_KeepsBitsItDoesNotOwn(int current, int set, int clear, bool usb, bool quick, int expected)
        => Assert.Equal(expected, EcTriggerByte.Compose((byte)current, (byte)set, (byte)clear, usb, quick));
}
