using CalleVel;
using CalleVel.Contracts;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;
using CalleVel.Mode;
using L_Welvolin.WpfP0;
using L_Welvolin.WpfP0.Services;
using MQTTnet;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>Routes that reach the EC with no GCU, over an in-memory EC: EC-mode profile switch, fan tiers per mode, NUC/UMI quick switches.</summary>
[Collection("backend")]
public sealed class EcRouteTests : IDisposable
{
    private readonly Dictionary<int, byte> _ec = [];

    /// <summary>
    /// A null value is a read and a byte is a write; an address never written reads as 0. The lock
    /// keeps the dictionary consistent under concurrent calls.
    /// </summary>
    public EcRouteTests() => AcpiDriverEc.Channel = (address, value) =>
    {
        lock (_ec)
        {
            if (value is byte written) _ec[address] = written;
            return _ec.GetValueOrDefault(address);
        }
    };

    /// <summary>
    /// The channel, manifest and backend are process-wide statics, so all three are reset after
    /// each test.
    /// </summary>
    public void Dispose()
    {
        AcpiDriverEc.Channel = null;
        DeclarationRuntime.Manifest = null;
        WpfBackend.Attach(null, null);
    }

    [Fact]
    public async Task EcMode_ProfileServiceSwitchesCustomThroughEcRegisters()
    {
        string before = ModeSettings.ActiveModeId;
        // The test expects this flag to make the profile service switch over EC registers with no
        // GCU.
        AppConfig.Set("gcu_ec_direct", 1);
        try
        {
            var outcome = await PerfModeService.Create(null, null).ActivateAsync("custom1", "test", false);

            Assert.True(outcome!.ModeSwitched);
            Assert.Equal(PerfApplyResult.Confirmed, outcome.Steps.Single(s => s.Step.Kind == PerfApplyStepKind.SwitchFirmwareSlot).Result);
            Assert.Equal((0x10, 0x41), (_ec[0x7AB] & 0x10, _ec[0x706]));  // 自定义档位 + 自定义门控
            Assert.Equal("custom1", ModeSettings.ActiveModeId);
        }
        finally
        {
            AppConfig.Remove("gcu_ec_direct");
            ModeSettings.ActiveModeId = before;
            // The active mode is restored and saved slots cleared so later tests see no custom
            // mode.
            ModeSettings.SaveSlots([]);
        }
    }

    [Fact]
    public void FanTier_LowMidHighAreFixedTiersRememberedPerMode()
    {
        // A manifest declaring EC fan boost with three tiers.
        DeclarationRuntime.Manifest = DeclarationRuntime.Parse("""{"models":[{"id":"t","features":{"fanBoost":{"channel":"ec","tiers":"3"}}}]}""")[0];
        var probe = new BackendProbe(new WelvolinHw(caps: new WelvolinDeviceCapabilities()));

        Assert.True(probe.ApplyFanTier(0, "silent"));
        Assert.Equal(1, _ec[0x751] & 0x07);  // 低 是固定档，不是自动（0）
        Assert.True(probe.ApplyFanTier(2, "balanced"));
        // Tier index 0 is written to the register as 1, but remembered as 0; the current tier
        // reads 2 for silent too, since the register holds the last write.
        Assert.Equal((0, 2, 2), (probe.FanTierRemembered("silent"), probe.FanTierRemembered("balanced"), probe.FanTierCurrent("silent")));
        AppConfig.Remove("ec_fan_tier_silent");
        AppConfig.Remove("ec_fan_tier_balanced");
    }

    [Fact]
    public async Task NucWithoutGcu_QuickSwitchAndFanBoostWriteTheEc()
    {
        var hw = new WelvolinHw(caps: new WelvolinDeviceCapabilities()) { Identity = MachineIdentity.ForTest(model: "NUC X15") };
        WpfBackend.Attach(hw, null);
        var probe = new BackendProbe(hw);

        Assert.True(await probe.SwitchQuickAsync("fnkey", true));
        Assert.True(await probe.SwitchQuickAsync("fanboost", true));
        // fnkey is expected at 0x74E as 0x10, and fanboost as bit 0x40 of 0x751.
        Assert.Equal((0x10, 0x40), (_ec[0x74E], _ec[0x751] & 0x40));
        AppConfig.Remove("fanboost_quick");
    }

    [Fact]
    public async Task GpuPower_DynamicBoostHeadroomUnderFiveWattsIsWritten()
    {
        await using var gcu = await FakeGcu.StartAsync((_, _) => Task.CompletedTask, "Performance/Control");
        using var hw = new WelvolinHw(caps: new WelvolinDeviceCapabilities());
        Assert.True(await hw.ConnectAsync());
        WpfBackend.Attach(hw, null);
        await gcu.Client.PublishStringAsync("Performance/Status", """{"GpuConfigurableTGPMin":80,"GpuConfigurableTGPMax":84}""");
        // Polls up to 100 × 50 ms = 5 s for the status to reach the hardware.
        for (int i = 0; i < 100 && hw.GpuTgpMaximum == 0; i++) await Task.Delay(50);

        // With a TGP range of 80–84, a request of 80 W leaves 84 − 80 = 4 W of boost headroom, so
        // the 25 W asked for is cut to 4.
        Assert.True(WpfBackend.EcGpuPowerTryApply(80, 25, true, out _));
        Assert.Equal(4, _ec[1862]);  // DB 附加功耗只剩 4W
    }
}
