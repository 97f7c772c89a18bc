namespace CalleVel.Gpu;

/// <summary>NVIDIA 独显在 PnP 总线上的状态。</summary>
public enum DgpuPresence
{
    /// <summary>查询失败，不下结论。</summary>
    Unknown,
    Present,
    /// <summary>设备在但被禁用（CM_PROB_DISABLED）。</summary>
    Disabled,
    /// <summary>总线上没有 NVIDIA 显示设备（无独显，或核显直连模式下独显被固件断开）。</summary>
    Absent,
}
