using System.Diagnostics;
using CalleVel.Gpu;
using CalleVel.Gpu.NVidia;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 独显占用快照：Applications = 可替用户结束的程序；Drivers = 占着独显但不能结束的系统 / 驱动进程；
/// LockReasons = 结束进程也解不开的占用（独显在驱动显示器）；InconclusiveDevices = 读不到、无法判定的项（按占用处理）。
/// </summary>
internal sealed record GpuOccupancyInfo(
    IReadOnlyList<DgpuApplication> Applications,
    IReadOnlyList<string> Drivers,
    IReadOnlyList<string> LockReasons,
    IReadOnlyList<string> InconclusiveDevices,
    string Summary)
{
    internal static readonly GpuOccupancyInfo None = new([], [], [], [], "独显无占用");

    internal bool HasDiscreteApp => Applications.Count > 0;

    internal bool HasLockedDiscreteDevice => LockReasons.Count > 0 || InconclusiveDevices.Count > 0;

    internal bool Ready => !HasDiscreteApp && !HasLockedDiscreteDevice;
}

/// <summary>只读评估独显占用（不结束任何进程）：NVAPI 占用进程 + 显示路由。独显已断开时无占用。</summary>
internal static class GpuOccupancyProbe
{
    internal static GpuOccupancyInfo EvaluateOnly(int gpuMode)
    {
        if (GpuRouteProbe.ReadPresence() is DgpuPresence.Absent or DgpuPresence.Disabled) return GpuOccupancyInfo.None;
        var inconclusive = new List<string>();
        var route = WmiDisplayRouteProbe.Probe();
        if (route.Adapters == null) inconclusive.Add("显示路由");
        var locks = route.Adapters?.Where(a => a.IsNvidia && a.HasActiveDisplay).Select(a => "独显正在驱动显示器：" + a.Name).ToList() ?? [];
        if (!NvidiaGpuControl.TryGetActiveDgpuApplications(out var applications)) inconclusive.Add("独显占用进程列表");
        using var self = Process.GetCurrentProcess();
        var closable = DgpuApplicationSafety.FilterClosable(applications, self.Id, self.SessionId);
        var drivers = applications.Except(closable).Select(a => a.ProcessName).Distinct().ToList();
        var info = new GpuOccupancyInfo(closable, drivers, locks, inconclusive,
            $"显卡模式 {gpuMode}：程序 {closable.Count} · 系统/驱动 {drivers.Count} · 锁定 {locks.Count} · 无法判定 {inconclusive.Count}");
        Logger.WriteLineIfChanged("gpu-occupancy", "[gpu-occupancy] " + info.Summary
            + (closable.Count > 0 ? " · " + string.Join(",", closable.Select(a => a.ProcessName)) : ""));
        return info;
    }
}
