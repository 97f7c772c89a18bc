using CalleVel.Diagnostics;
using Xunit;

namespace LWelvolin.Tests.Display;

public class DiagnosticReportTests
{
    public static TheoryData<string, Func<string>> Reports => new()
    {
        { "[显示配置]", DiagnosticDisplayInfo.Build },
        { "[配置与注册表]", DiagnosticConfigInfo.Build },
        { "[强化机型分流（只读）]", DiagnosticBackendRouteInfo.Build },
        { "宝龙达", DiagnosticObtazaInfo.Build },
    };

    /// <summary>诊断包各节在没有对应硬件的机器上也要能生成（失败项写说明，不抛出）。</summary>
    [Theory]
    [MemberData(nameof(Reports))]
    public void Report_BuildsWithoutHardware(string header, Func<string> build)
        => Assert.Contains(header, build());

    [Fact]
    public void DisplayReport_DoesNotClaimAnInternalPanel()
        => Assert.Contains("device=(null)", DiagnosticDisplayInfo.Build());

    /// <summary>
    /// The first two and last two characters are kept when the length allows. Four characters are
    /// fully masked, and empty stays empty.
    /// </summary>
    [Theory]
    [InlineData("SN12345678", "SN******78")]
    [InlineData("ABCD", "****")]
    [InlineData("", "")]
    public void Mask(string value, string masked)
        => Assert.Equal(masked, DiagnosticGcuEvidenceInfo.Mask(value));
}
