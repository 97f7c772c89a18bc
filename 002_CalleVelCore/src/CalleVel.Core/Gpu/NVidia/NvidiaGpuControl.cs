using System.Diagnostics;

namespace CalleVel.Gpu.NVidia;

/// <summary>NVIDIA 独显控制入口：NVAPI 的 P0 偏移超频与"正在使用独显的进程"列表。</summary>
internal static class NvidiaGpuControl
{
    /// <summary>NVAPI 可读到 P0 偏移时返回超频控制；否则 null（不抛异常）。</summary>
    internal static IGpuOverclockControl? TryCreateOverclockControl()
    {
        var control = new NvapiOverclockControl(GpuGenerationProvider.Current().MarketingName ?? "NVIDIA GPU");
        if (control.Refresh())
        {
            return control;
        }

        Logger.WriteLine("[gpu-oc] NVAPI 超频不可用：" + NvapiPStates.LastError);
        return null;
    }

    /// <summary>驱动列出的独显占用进程；查询失败返回 false（调用方不得据此判定"无占用"）。</summary>
    internal static bool TryGetActiveDgpuApplications(out IReadOnlyList<DgpuApplication> applications)
    {
        var list = new List<DgpuApplication>();
        applications = list;
        if (!NvapiPStates.TryQueryActiveApps(out var apps))
        {
            Logger.WriteLine("[dgpu-apps] 读取独显占用进程失败：" + NvapiPStates.LastError);
            return false;
        }

        foreach (var (pid, name) in apps)
        {
            list.Add(Snapshot(pid, name));
        }

        return true;
    }

    private static DgpuApplication Snapshot(int pid, string driverName)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            DateTime? started = null;
            try { started = process.StartTime.ToUniversalTime(); } catch { }
            return new DgpuApplication(pid, process.ProcessName, process.SessionId, started);
        }
        catch
        {
            // 进程已退出：会话 / 启动时间留空，安全检查会把它当作"已退出"跳过
            return new DgpuApplication(pid, Path.GetFileNameWithoutExtension(driverName), 0, null);
        }
    }

    private sealed class NvapiOverclockControl(string name) : IGpuOverclockControl
    {
        public string Name { get; } = name;
        public bool IsAvailable { get; private set; }
        public GpuClockOffsetRange CoreOffset { get; } = new();
        public GpuClockOffsetRange MemoryOffset { get; } = new();

        public bool Refresh()
        {
            IsAvailable = NvapiPStates.TryGetP0Offsets(out var core, out var memory);
            if (IsAvailable)
            {
                CoreOffset.Current = core;
                MemoryOffset.Current = memory;
            }

            return IsAvailable;
        }

        public bool SetCoreOffset(int value) => Apply(value, MemoryOffset.Current);

        public bool SetMemoryOffset(int value) => Apply(CoreOffset.Current, value);

        private bool Apply(int core, int memory)
        {
            if (!NvapiPStates.TrySetP0Offsets(core, memory, out var appliedCore, out var appliedMemory))
            {
                Logger.WriteLine("[gpu-oc] " + NvapiPStates.LastError);
                return false;
            }

            CoreOffset.Current = appliedCore;
            MemoryOffset.Current = appliedMemory;
            return true;
        }

        public void Dispose()
        {
        }
    }
}
