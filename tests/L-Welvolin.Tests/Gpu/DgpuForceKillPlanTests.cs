using CalleVel.Gpu;
using Xunit;

namespace LWelvolin.Tests.Gpu;

public class DgpuForceKillPlanTests
{
    /// <summary>
    /// The test process has pid 1 in session 1.
    /// </summary>
    private const int Self = 1;
    private const int Session = 1;

    private static DgpuApplication App(int pid, string name, int session = Session, bool started = true)
        => new(pid, name, session, started ? new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc) : null);

    [Fact]
    public void TryPlan_RefusesWithoutForceConfirmation()
    {
        // Without force confirmation the plan is refused before any process is examined.
        var plan = DgpuForceKillPlanBuilder.TryPlan([App(10, "game")], Self, Session, forceConfirmed: false, _ => @"D:\Games\game.exe");
        Assert.True(plan.Refused);
        Assert.Empty(plan.SafeToKill);
    }

    [Fact]
    public void TryPlan_KeepsOnlyProcessesSafeToEnd()
    {
        var paths = new Dictionary<int, string?> { [14] = null, [15] = @"C:\Windows\System32\sys.exe" };
        var plan = DgpuForceKillPlanBuilder.TryPlan(
            [App(Self, "self"), App(10, "game"), App(11, "remote", session: 2), App(12, "dwm"), App(13, "gone", started: false), App(14, "nopath"), App(15, "sys")],
            Self, Session, forceConfirmed: true, app => paths.TryGetValue(app.ProcessId, out var p) ? p : @"D:\Games\" + app.ProcessName + ".exe");
        // Only pid 10 survives. The other six are skipped, each for its own reason.
        Assert.Equal([10], plan.SafeToKill.Select(a => a.ProcessId));
        Assert.Equal(6, plan.Skipped.Count);
    }

    [Theory]
    [InlineData(Self, "self", Session, true, null, "local-process")]
    [InlineData(13, "gone", Session, false, null, "process-already-exited")]
    [InlineData(11, "remote", 2, true, null, "not-current-session")]
    [InlineData(12, "dwm.exe", Session, true, null, "protected-process")]
    [InlineData(15, "sys", Session, true, @"C:\Windows\SysWOW64\sys.exe", "under-system-root")]
    [InlineData(14, "nopath", Session, true, null, "image-path-unavailable")]
    public void DescribeSkipReason(int pid, string name, int session, bool started, string? path, string reason)
        => Assert.Equal(reason, DgpuForceKillPlanBuilder.DescribeSkipReason(App(pid, name, session, started), Self, Session, path));
}
