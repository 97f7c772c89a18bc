namespace CalleVel.Gpu;

/// <summary>
/// 可测试超频抽象：只动 core/memory 偏移。
/// </summary>
public interface IGpuOverclockControl : System.IDisposable
{
    /// <summary>友好名称，如 "NVIDIA GeForce RTX 4070"。</summary>
    string Name { get; }

    /// <summary>探测是否可用。不可用时返回 false，不允许抛出。</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// The ranges are exposed separately from the setters. Whether a given signed value was
    /// accepted is reported only by the setter's bool result.
    /// </summary>
    GpuClockOffsetRange CoreOffset { get; }
    GpuClockOffsetRange MemoryOffset { get; }

    /// <summary>刷新 core/memory 当前偏移。读失败：返回 false，绝不抛出。</summary>
    bool Refresh();

    /// <summary>设置 core 偏移（带符号）。返回是否真的写入了驱动。</summary>
    bool SetCoreOffset(int value);

    /// <summary>设置 memory 偏移（带符号）。返回是否真的写入了驱动。</summary>
    bool SetMemoryOffset(int value);

    /// <summary>
    /// 写操作是否需要提升权限。默认 false，需要的后端自行覆盖。
    /// </summary>
    bool WritesRequireElevation => false;
}
