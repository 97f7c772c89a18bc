namespace CalleVel.Gpu;

/// <summary>注册表显示适配器类下的一块显卡。</summary>
/// <param name="Name">DriverDesc，如 "NVIDIA GeForce RTX 4060 Laptop GPU"。</param>
/// <param name="VendorId">PCI 厂商号（十六进制四位，如 "10DE"）；读不到为空串。</param>
internal sealed record GpuAdapter(string Name, string VendorId)
{
    internal bool IsNvidia => VendorId.Equals("10DE", StringComparison.OrdinalIgnoreCase)
                              || Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);
}
