using System.Management;

namespace CalleVel.Hardware;

/// <summary>同方 Mulong 免驱 WMI（root\WMI:AcpiTest_MULong）：静音狂暴子模式的固件通道。</summary>
internal static class TurboSubModeWmi
{
    /// <summary>静音狂暴写入互斥：EC 1832 与 WMI 两条路不能同时改子模式。</summary>
    internal static readonly object ApplyGate = new();

    /// <summary>AcpiTest_MULong 有实例 ⇒ 固件提供该通道。</summary>
    internal static bool IsSupported()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM AcpiTest_MULong");
            using var instances = searcher.Get();
            return instances.Count > 0;
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("mulong-probe", "[silent-turbo] AcpiTest_MULong 查询失败：" + ex.Message);
            return false;
        }
    }
}
