namespace CalleVel.Gpu;

/// <summary>显卡模式切换重启后的读回裁决。</summary>
public enum GpuRestartVerdict
{
    /// <summary>没有待校验的切换，或读不到证据。</summary>
    Unknown,
    Applied,
    NotApplied,
    /// <summary>发现切换请求漏发，已重新下发。</summary>
    Resent,
}
