namespace CalleVel.Gpu;

/// <summary>正在使用 NVIDIA 独显的一个进程（只读快照）。</summary>
/// <param name="ProcessId">进程 ID。</param>
/// <param name="ProcessName">进程名（不含 .exe）。</param>
/// <param name="SessionId">所在会话；读不到（进程已退出）为 0。</param>
/// <param name="StartedAtUtc">启动时间；读不到（已退出 / 无权限）为 null。</param>
internal sealed record DgpuApplication(int ProcessId, string ProcessName, int SessionId, DateTime? StartedAtUtc);
