using CalleVel.Contracts;
using CalleVel.Hardware;
using Xunit;

namespace LWelvolin.Tests.Hardware;

/// <summary>EC lighting plans: what each effect writes to the mode, palette, RGB and trigger registers; visible keyboard effects.</summary>
public class LightingPlanTests
{
    private const int Red = unchecked((int)0xFFFF0000);
    private const int Blue = unchecked((int)0xFF0010F0);

    [Theory]
    [InlineData("Single", true, 2, Red, 0x45, 0x00, 50, 0x60, 0x80)]
    [InlineData("Rainbow", true, 4, Red, 0x85, 0x00, 0, 0xE0, 0x00)]
    [InlineData("Breathing", true, 1, Blue, 0x25, 0x04, 0, 0x60, 0x80)]
    [InlineData("Single", true, 0, Red, 0x05, 0x00, 0, 0x60, 0x80)]  // 亮度 0 ⇒ 交还固件
    [InlineData("Single", false, 3, Red, 0x05, 0x00, 0, 0x60, 0x80)]
    public void LogoPlan_FollowsEffect(string effect, bool on, int level, int argb,
        int mode, int palette, int red, int triggerSet, int triggerClear)
    {
        var plan = EcLogoLight.Compose(0xE4, 0x02, 0x0F, effect, on, level, argb);
        Assert.Equal((byte)mode, plan.ModeIndex);
        Assert.Equal((byte)(0x08 | palette), plan.RgbControl);
        Assert.Equal(red, plan.Red);
        Assert.Equal(((byte)triggerSet, (byte)triggerClear), (plan.TriggerSet, plan.TriggerClear));
        Assert.Equal(on && level > 0 ? 0x10 : 0x12, plan.BacklightWhite);
    }

    [Fact]
    public void SingleZoneKeyboard_OffersOnlyItsFirmwareEffects()
    {
        Assert.Equal(["Single", "Breathing", "Rainbow", "Manual"], KeyboardFirmwareEffects.Visible(1).Select(e => e.Id));
        Assert.True(KeyboardFirmwareEffects.IsSingleZoneRgb(1));
        Assert.Contains(KeyboardFirmwareEffects.Visible(0), e => e.Id == "Wave");
    }
}
