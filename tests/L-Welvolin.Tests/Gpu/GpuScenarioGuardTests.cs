using CalleVel.Gpu;
using Xunit;

namespace LWelvolin.Tests.Gpu;

public class GpuScenarioGuardTests
{
    /// <summary>"名称:宽度|名称:宽度"；null = 清单读不到。</summary>
    private static DisplayRouteSnapshot Route(string? spec) => spec == null
        ? DisplayRouteSnapshot.Unavailable
        : new(spec.Split('|').Select(a => a.Split(':')).Select(p => new DisplayAdapterSnapshot(p[0], "", int.Parse(p[1]))).ToList());

    [Theory]
    [InlineData(null, DisplayRouteKind.Unavailable)]
    [InlineData("Intel UHD:0|NVIDIA RTX 4060:0", DisplayRouteKind.Unavailable)]
    [InlineData("Intel UHD:2560|NVIDIA RTX 4060:0", DisplayRouteKind.IgpuOnly)]
    [InlineData("Intel UHD:2560|NVIDIA RTX 4060:1920", DisplayRouteKind.Hybrid)]
    [InlineData("Intel UHD:0|NVIDIA RTX 4060:2560", DisplayRouteKind.DgpuExclusive)]
    public void ClassifyRoute(string? spec, DisplayRouteKind expected)
        => Assert.Equal(expected, GpuScenarioGuard.ClassifyRoute(Route(spec)));

    [Theory]
    [InlineData(null, true, false, false, false, "display-route-unavailable", false, false)]
    [InlineData("NVIDIA RTX 4060:2560", true, false, false, false, "dgpu-owns-only-active-display", false, false)]
    [InlineData("NVIDIA RTX 4060:2560", true, true, false, true, "", true, false)]
    [InlineData("Intel UHD:2560", false, false, false, false, "occupancy-snapshot-unavailable", false, false)]
    [InlineData("Intel UHD:2560", true, true, false, false, "", true, false)]
    [InlineData("Intel UHD:2560", true, true, true, false, "", false, true)]
    [InlineData("Intel UHD:2560", true, false, false, false, "", false, false)]
    public void Evaluate(string? spec, bool snapshotAvailable, bool occupied, bool confirmed, bool overrideDisplay,
        string refusal, bool needsConfirmation, bool forceAllowed)
    {
        var verdict = GpuScenarioGuard.Evaluate(Route(spec), snapshotAvailable, occupied, confirmed, overrideDisplay);
        Assert.Equal(refusal, verdict.RefusalReason);
        Assert.Equal(needsConfirmation, verdict.NeedsForceConfirmation);
        Assert.Equal(forceAllowed, verdict.ForceAllowed);
    }
}
