using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;
using static CalleVel.Hardware.BackendRouter;

using Xunit;

namespace LWelvolin.Tests.Architecture;

public class BackendRoutingTests
{
    // 规则表首条命中：机型事实 + 运行期可用性 ⇒ 后端与规则号；再经 MachineFacts 换成功能门的后端种类。
    [Theory]
    [InlineData("MRID6-23", true, true, false, false, false, "Obtaza", 1, "ObtazaWmi")]
    [InlineData("GM5HG0A", false, true, true, false, false, "Gcu", 3, "TongfangGcu")]
    [InlineData("GM5HG0A", false, true, false, false, true, "TongfangEc", 6, "TongfangEc")]
    [InlineData("LAPKC20F", false, false, false, true, false, "NucUmiLocal", 5, "NucUmiLocal")]
    [InlineData("GM6IX8B", false, false, false, false, false, "LegacyMifs", 7, "TongfangMifs")]
    [InlineData("", false, false, false, false, false, "Gcu", 9, "TongfangGcu")]
    public void RoutesFirstMatchingRule(string board, bool obtaza, bool gcuInstalled, bool gcuReachable, bool nucReady, bool ecLocal,
        string backend, int rule, string kind)
    {
        // mifsLegacy is set only for GM6IX8B, so only that row can reach the legacy MIFS rule (7).
        // The generation is fixed, so rows differ only in board, Obtaza, GCU and availability
        // facts.
        var identity = MachineIdentity.ForTest(board, obtaza: obtaza, generation: "Gen40", gcuInstalled: gcuInstalled, mifsLegacy: board == "GM6IX8B");
        // Identity is what the machine is; RouteAvailability is what was found reachable or ready
        // at run time. Both feed the first-match rule table.
        var decision = Decide(identity, new RouteAvailability(gcuReachable, nucReady, false, ecLocal));
        // The three values are compared as one tuple, so a failure shows backend, rule number and
        // declaration result together. Every row expects the declaration check to pass.
        Assert.Equal((backend, rule, true), (decision.Backend.ToString(), decision.RuleIndex, decision.DeclarationPassed));
        Assert.Equal(kind, MachineFacts.ToBackendKind(decision.Backend).ToString());
    }

    // 本机后端就绪即算已连接，且每次连接只记一代（NUC 超时补救后 ConnectAsync 再判一次仍是同一次连接）。
    [Fact]
    public void LocalRoutes_AreConnected_AndCountOneGenerationEach()
    {
        using var nuc = new WelvolinHw(new CalleVel.Contracts.WelvolinDeviceCapabilities());
        using var xingyao = new WelvolinHw(new CalleVel.Contracts.WelvolinDeviceCapabilities());
        nuc.MarkNucLocalReady();
        nuc.MarkNucLocalReady();
        xingyao.MarkXingyaoLocalReady();
        // Two MarkNucLocalReady calls still give generation 1, so a repeated readiness signal must
        // not count as a new connection.
        Assert.Equal((true, WelvolinBackendKind.NucUmiLocal, 1), (nuc.IsConnected, nuc.ActiveBackend, nuc.ConnectionGeneration));
        Assert.Equal((true, WelvolinBackendKind.XingyaoPmc, 1), (xingyao.IsConnected, xingyao.ActiveBackend, xingyao.ConnectionGeneration));
    }

    /// <summary>
    /// RunSelfTest returns a text report. The test keys on the "FAIL=0" summary, so that wording
    /// must stay.
    /// </summary>
    [Fact]
    public void RouterSelfTestPasses() => Assert.Contains("FAIL=0", RunSelfTest());

    [Theory]
    [InlineData("{\"version\":1,\"rules\":[{\"index\":1,\"backend\":\"TongfangEc\",\"conditions\":[{\"fact\":\"EcLocalAvailable\"},{\"fact\":\"GcuReachable\",\"expected\":false}]}]}", "file", "")]
    [InlineData("{\"version\":2,\"rules\":[]}", "built-in", "version=")]
    [InlineData("{\"version\":1,\"rules\":[]}", "built-in", "rules 为空")]
    [InlineData("{\"version\":1,\"rules\":[{\"backend\":\"Nope\"}]}", "built-in", "backend 非法")]
    [InlineData("{\"version\":1,\"rules\":[{\"backend\":\"Gcu\",\"conditions\":[{\"fact\":\"Bogus\"}]}]}", "built-in", "fact 非法")]
    [InlineData("{not json", "built-in", "JSON")]
    public void RuleFileFallsBackToBuiltInOnAnyError(string json, string source, string error)
    {
        // The built-in table is one unconditional rule. Assert.Same below checks that fallback
        // returns this very array.
        var builtIn = new[] { new RuleSpec(1, "b", WelvolinBackendKind.Gcu, []) };
        var table = CalleVel.Hardware.BackendRuleStore.Parse(json, builtIn, WelvolinBackendKind.Gcu, "x.json");
        Assert.Equal(source, table.Source);
        Assert.Contains(error, table.Error);
        if (source == "file")
        {
            var r = Assert.Single(table.Rules);
            Assert.Equal(WelvolinBackendKind.TongfangEc, r.Backend);
            // The second condition carries "expected":false, so an explicit false must survive
            // parsing rather than be read as true.
            Assert.False(r.Conditions[1].Expected);
        }
        else Assert.Same(builtIn, table.Rules);
    }
}
