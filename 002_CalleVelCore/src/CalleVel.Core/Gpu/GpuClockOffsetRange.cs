namespace CalleVel.Gpu;

/// <summary>一个时钟域（核心 / 显存）的偏移，单位 MHz。</summary>
public sealed class GpuClockOffsetRange
{
    /// <summary>最近一次从驱动读回的当前偏移。</summary>
    public int Current { get; internal set; }
}
