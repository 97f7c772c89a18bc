namespace CalleVel.Gpu;

/// <summary>只读显卡清单中的一块显示适配器（NVIDIA dGPU 或 iGPU）。</summary>
/// <param name="Name">Win32_VideoController.Name（如 "NVIDIA GeForce RTX 4060 Laptop GPU"）。</param>
/// <param name="PnpDeviceId">PNP 设备 ID，供厂商识别（NVIDIA 为 VEN_10DE）。</param>
/// <param name="CurrentHorizontalResolution">
/// Win32_VideoController.CurrentHorizontalResolution：该适配器当前所驱动显示器的水平分辨率；
/// 大于 0 视为"该适配器正在使用一块显示器"。
/// </param>
internal readonly record struct DisplayAdapterSnapshot(
    string Name,
    string PnpDeviceId,
    int CurrentHorizontalResolution)
{
    /// <summary>是否真的驱动着一块显示器（无显示器时分辨率为 0 或空）。</summary>
    internal bool HasActiveDisplay => CurrentHorizontalResolution > 0;

    /// <summary>名称或 PNP ID 任一含 NVIDIA 厂商标识即视为 NVIDIA 适配器。</summary>
    internal bool IsNvidia =>
        (Name != null && Name.IndexOf("NVIDIA", System.StringComparison.OrdinalIgnoreCase) >= 0)
        || (PnpDeviceId != null && PnpDeviceId.IndexOf("VEN_10DE", System.StringComparison.OrdinalIgnoreCase) >= 0);
}
