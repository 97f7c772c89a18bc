using System.Diagnostics;
using CalleVel.Gpu;
using L_Welvolin.WpfP0;
using Xunit;

namespace LWelvolin.Tests.App;

public class GpuSwitchTests
{
    /// <summary>占用读不到（无 NVIDIA 驱动 / 无 WMI）时不当作「无占用」：按锁定处理，不放行切换。</summary>
    [Fact]
    public void Occupancy_Unreadable_IsNotReady()
    {
        // With no NVIDIA driver or WMI the probe reports a locked discrete device, so Ready is
        // false. The None sentinel stays ready, so "unreadable" and "nothing running" must stay
        // distinct results.
        var occupancy = GpuOccupancyProbe.EvaluateOnly(1);
        Assert.True(occupancy.HasLockedDiscreteDevice);
        Assert.False(occupancy.Ready);
        Assert.True(GpuOccupancyInfo.None.Ready);
    }

    [Theory]
    [InlineData(true, 1, true)]
    [InlineData(true, 0, false)]
    [InlineData(false, 1, false)]
    public void Plan_RestartsOnlyWhatItClosed(bool closeAll, int closed, bool restart)
    {
        // Builds `closed` copies of one program. A restart is expected only when closeAll is set
        // and at least one program was actually closed.
        var reopen = Enumerable.Repeat(("a.exe", @"C:\a.exe"), closed).ToList();
        Assert.Equal(restart, new GpuSwitchPlan(closeAll, GpuSwitchTransport.AcpiIgpu, null, null, reopen).RestartApplications);
    }

    /// <summary>计划里结束的程序还在跑：不切换，把它列为阻断。</summary>
    [Fact]
    public void ColdTransaction_TargetStillRunning_DoesNotSwitch()
    {
        // The test process itself is the planned target, so it is certain to still be running. The
        // transaction must list it as "name(id)" and restart nothing.
        using var self = Process.GetCurrentProcess();
        var running = new DgpuApplication(self.Id, self.ProcessName, self.SessionId, self.StartTime.ToUniversalTime());
        var result = GpuSwitchPipeline.RunColdTransaction(new GpuSwitchPlan(true, GpuSwitchTransport.LegacyEcMux, [running]));
        Assert.False(result.Ok);
        Assert.Equal(0, result.Restarted);
        Assert.Contains($"{self.ProcessName}({self.Id})", result.Blockers);
    }

    [Theory]
    [InlineData(2, 0)]
    [InlineData(0, 1)]
    [InlineData(1, 2)]
    public void RouteInference_DecodesUefiDisplayMode(byte value, int gpuMode)
    {
        // Raw bytes 2, 0 and 1 decode to routes that map to app modes 0, 1 and 2. 0x7F on AMD
        // decodes to null.
        Assert.Equal(gpuMode, GpuRouteInference.ToGpuMode(GpuRouteInference.DecodeOemDisplayMode(value, isAmd: false)!.Value));
        Assert.Null(GpuRouteInference.DecodeOemDisplayMode(0x7F, isAmd: true));
    }

    /// <summary>重启校验：本次开机记下的切换还没重启，不裁决；跨开机才读回。</summary>
    [Fact]
    public async Task RestartVerifier_PendingThisBoot_IsNotJudged()
    {
        // The pending mark is made in this boot, so RunAfterBootAsync has nothing to judge and
        // returns Unknown while the mark survives.
        GpuRestartVerifier.MarkPending(2);
        Assert.True(GpuRestartVerifier.HasPendingThisBoot());
        Assert.Equal(2, GpuRestartVerifier.PendingTarget);
        Assert.Equal(GpuRestartVerdict.Unknown, await GpuRestartVerifier.RunAfterBootAsync(TimeSpan.Zero));
        Assert.True(GpuRestartVerifier.HasPendingSinceMark());
        GpuRestartVerifier.Clear();
        // After Clear the since-mark target reads -1.
        Assert.Equal(-1, GpuRestartVerifier.PendingTargetSinceMark);
    }

    /// <summary>切换门按界面编号（0 集显 / 1 混合 / 2 独显）：只登记了独显直连的机型能切混合与独显，不能切集显。</summary>
    [Fact]
    public void SwitchGate_UsesAppModeNumbers()
    {
        // The only capability set is DgpuDirect. The gate takes the app's 0/1/2 numbering, not
        // firmware values.
        var probe = new BackendProbe(new CalleVel.Hardware.WelvolinHw(new CalleVel.Contracts.WelvolinDeviceCapabilities { DgpuDirect = true }));
        Assert.Equal(new[] { false, true, true }, new[] { 0, 1, 2 }.Select(probe.CanSwitchGpuMode));
    }

    [Fact]
    public void IgpuOnlyGuard_RouteUnreadable_Refuses()
    {
        // The route cannot be read here, so the guard refuses with the localized reason and leaves
        // Requested false.
        Assert.False(IgpuOnlyModeGuard.TryRequestEnable(out string reason));
        Assert.Equal(L_Welvolin.WpfP0.Resources.WpfStrings.IgpuBlockRouteUnavailable, reason);
        Assert.False(IgpuOnlyModeGuard.Requested);
    }

    [Fact]
    public void AlternativeCatalog_NothingRegistered_IsEmpty()
        => Assert.Empty(DgpuAlternativeAppCatalog.LoadInstalledNames());
}
