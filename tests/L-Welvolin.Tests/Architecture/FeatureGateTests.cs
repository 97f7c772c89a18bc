using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;

using Xunit;

namespace LWelvolin.Tests.Architecture;

public class FeatureGateTests
{
    // 内建矩阵覆盖六个后端的声明、ITE 能力字节、本地证据钩子与消费规则；任何一条 ✗ 即是判定回归。
    [Fact]
    public void SelfTestMatrixHasNoFailure() => Assert.DoesNotContain("✗", FeatureGate.RunSelfTest());

    /// <summary>
    /// The audit is text; the test relies on its "FAIL=0" summary line.
    /// </summary>
    [Fact]
    public void EveryBackendDeclaresConsistently() => Assert.Contains("FAIL=0", FeatureGate.RunDeclarationAudit());

    // 未选定实际后端时退到路由声明的后端；两者都没有则 Unknown。
    [Theory]
    [InlineData("None", "ObtazaWmi", "Supported", "WmiMailbox")]
    [InlineData("TongfangMifs", "ObtazaWmi", "Unsupported", "None")]
    [InlineData("None", "None", "Unknown", "None")]
    public void FallsBackToDeclaredBackend(string actual, string declared, string state, string channel)
    {
        // An actual backend of None falls back to the declared one. The second row shows that a
        // non-None actual wins even though the declared backend would support the feature.
        var facts = new MachineFacts(null, Enum.Parse<BackendKind>(actual), Enum.Parse<BackendKind>(declared));
        var d = FeatureGate.Get(FeatureId.ChargeLimit, facts, new FeatureProbe(false, false, false, null, null));
        Assert.Equal((state, channel), (d.State.ToString(), d.Channel.ToString()));
    }

    // 消费闭合：Supported 带通道 ⇒ 真；Unsupported ⇒ 假；仅厂商自报 ⇒ 假；未覆盖或有本地证据的 Unknown ⇒ 旧判据。
    [Theory]
    [InlineData("Supported", "Local", "", false, true)]
    [InlineData("Supported", "None", "", false, false)]
    [InlineData("Unsupported", "None", "", true, false)]
    [InlineData("Unknown", "None", "registry:a,gcu:b", true, false)]
    [InlineData("Unknown", "None", "registry:a,usb:b", true, true)]
    [InlineData("Unknown", "None", "", true, true)]
    public void ResolveFollowsConsumptionRules(string state, string channel, string sources, bool legacy, bool expected)
    {
        // "".Split(',') yields one empty element, not none, so an empty sources string is mapped
        // to an empty array explicitly.
        var d = new FeatureDecision(FeatureId.LogoLight, Enum.Parse<FeatureAvailability>(state), BackendKind.TongfangEc,
            Enum.Parse<BackendChannel>(channel), "", sources.Length == 0 ? [] : sources.Split(','));
        // Unknown with only registry or gcu sources resolves false even when the legacy flag is
        // true. A usb source counts as local evidence, so the legacy flag decides.
        Assert.Equal(expected, FeatureGate.Resolve(d, legacy));
    }
}
