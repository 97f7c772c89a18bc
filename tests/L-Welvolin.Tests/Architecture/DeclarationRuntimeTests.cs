using CalleVel.Contracts;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;

using Xunit;

namespace LWelvolin.Tests.Architecture;

public class DeclarationRuntimeTests
{
    /// <summary>
    /// Profile tf sets the charge limit upper to 0x7B9 and lower to 0x7D0. Model gm5 overrides only
    /// upper, so the merged entry is upper 0x7A0 and lower 0x7D0.
    /// </summary>
    private const string Json = """
        {"profiles":{"tf":{"chargeLimit":{"channel":"ec","upper":"0x7B9","lower":"0x7D0"},"logoLight":"none","fanCurve":"gcu"}},
         "models":[{"id":"gm5","profile":"tf","match":{"boardPrefixes":["GM5"]},"features":{"chargeLimit":{"channel":"ec","upper":"0x7A0"}}}]}
        """;

    // 本机条目：机型覆盖只改声明的参数，其余落回 profile；none ⇒ 阻断；通道不在支持列表 ⇒ 阻断；未声明 ⇒ 放行。
    [Fact]
    public void MachineEntryMergesProfileAndBlocksDeclaredAbsence()
    {
        var manifests = DeclarationRuntime.Parse(Json);
        // NH5 matches no board prefix, so Match returns null.
        Assert.Null(DeclarationRuntime.Match(manifests, "NH5", "", "", out _));
        var m = DeclarationRuntime.Match(manifests, "GM5HG0A", "", "", out var hit)!;
        // hit names the key that matched, in the form "board=<prefix>".
        Assert.Equal("board=GM5", hit);
        Assert.True(m.TryGetChannel("chargeLimit", out var charge));
        Assert.Equal((0x7A0, 0x7D0), (charge.Address("upper", 0), charge.Address("lower", 0)));
        // logoLight is declared "none", so it blocks whatever channels are offered.
        Assert.True(m.Decide("logoLight", "ec", "hid").Blocks);
        // fanCurve is declared gcu. Offering only ec blocks; offering ec and gcu passes, because
        // one listed channel is enough.
        Assert.True(m.Decide("fanCurve", "ec").Blocks);
        Assert.False(m.Decide("fanCurve", "ec", "gcu").Blocks);
        Assert.Equal(ChannelDecisionKind.NotDeclared, m.Decide("lightbar", "hid").Kind);
    }

    // 后端声明经声明表门控：只有 Supported 会被声明表降为 Unsupported，其余原样。
    [Fact]
    public void DeclarationTableDowngradesOnlySupportedClaims()
    {
        var m = DeclarationRuntime.Match(DeclarationRuntime.Parse(Json), "GM5HG0A", "", "", out _)!;
        var gated = DeclarationGate.Apply(new Dictionary<FeatureId, FeatureDeclaration>
        {
            [FeatureId.LogoLight] = new(FeatureAvailability.Supported, BackendChannel.LocalHid, "usb", "usb:x"),
            [FeatureId.ChargeLimit] = new(FeatureAvailability.Supported, BackendChannel.Local, "ec", "ec:x"),
            [FeatureId.FanCurve] = new(FeatureAvailability.Unknown, BackendChannel.None, "?"),
        }, m);
        // LogoLight was claimed Supported but is declared absent, so it is downgraded, and
        // "declaration:absent" becomes its first source.
        Assert.Equal((FeatureAvailability.Unsupported, "declaration:absent"), (gated[FeatureId.LogoLight].State, gated[FeatureId.LogoLight].Sources[0]));
        Assert.Equal(FeatureAvailability.Supported, gated[FeatureId.ChargeLimit].State);
        // FanCurve stays Unknown even though it is declared. Only Supported claims are ever
        // changed.
        Assert.Equal(FeatureAvailability.Unknown, gated[FeatureId.FanCurve].State);
    }

    // 灯光设置持久化：只改电源时保留效果并标显式；从未保存的通道给默认且不算用户意图。
    [Fact]
    public void LightingPowerSaveKeepsEffectAndMarksIntent()
    {
        // A fresh topic per run keeps the persisted store from carrying state in from earlier
        // runs.
        var topic = "Test_" + Guid.NewGuid().ToString("N") + "/Ctrl";
        Assert.False(LightingSettingsStore.TryLoad(topic, out _));
        // A never-saved topic yields the supplied default effect.
        Assert.Equal("Wave", LightingSettingsStore.Load(topic, "Wave").Effect);
        LightingSettingsStore.Save(topic, new LightChannelSettings("Breath", 3, 2, -1, true, MixColors: [1, 2]));
        // Saving power alone keeps effect, light and mix colours, and sets PowerOn false with
        // PowerExplicit true.
        LightingSettingsStore.SavePower(topic, false, "test");
        Assert.True(LightingSettingsStore.TryLoad(topic, out var s));
        Assert.Equal(("Breath", 3, false, true, 2), (s.Effect, s.Light, s.PowerOn, s.PowerExplicit, s.MixColors!.Length));
        Assert.True(LightingSettingsStore.HasUserLightingIntent());
    }
}
