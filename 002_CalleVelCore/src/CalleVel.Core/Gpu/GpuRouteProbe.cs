using System.Management;

namespace CalleVel.Gpu;

/// <summary>NVIDIA 独显是否在 PnP 总线上（WMI Win32_PnPEntity，只读）。</summary>
internal static class GpuRouteProbe
{
    private const int CmProbDisabled = 22;

    internal static DgpuPresence ReadPresence()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\CIMV2",
                "SELECT ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass = 'Display' AND PNPDeviceID LIKE 'PCI\\\\VEN_10DE%'");
            var presence = DgpuPresence.Absent;
            foreach (ManagementBaseObject device in searcher.Get())
            {
                if (Convert.ToInt32(device["ConfigManagerErrorCode"] ?? 0) != CmProbDisabled)
                {
                    return DgpuPresence.Present;
                }

                presence = DgpuPresence.Disabled;
            }

            return presence;
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("gpu-presence", "[gpu] 独显在位查询失败：" + ex.Message);
            return DgpuPresence.Unknown;
        }
    }
}
