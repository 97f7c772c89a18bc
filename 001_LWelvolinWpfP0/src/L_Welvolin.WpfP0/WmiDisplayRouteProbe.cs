using System.Management;
using CalleVel.Gpu;

namespace L_Welvolin.WpfP0;

/// <summary>显示路由只读快照：WMI Win32_VideoController 的名称、PNP ID 与当前水平分辨率；查询失败给 Unavailable。</summary>
internal static class WmiDisplayRouteProbe
{
    internal static Task<DisplayRouteSnapshot> ProbeAsync() => Task.Run(Probe);

    internal static DisplayRouteSnapshot Probe()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\CIMV2",
                "SELECT Name, PNPDeviceID, CurrentHorizontalResolution FROM Win32_VideoController");
            var adapters = new List<DisplayAdapterSnapshot>();
            foreach (ManagementBaseObject adapter in searcher.Get())
            {
                using (adapter)
                {
                    adapters.Add(new(adapter["Name"] as string ?? "", adapter["PNPDeviceID"] as string ?? "",
                        Convert.ToInt32(adapter["CurrentHorizontalResolution"] ?? 0)));
                }
            }
            return new DisplayRouteSnapshot(adapters);
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("display-route", "[gpu] 显示路由查询失败：" + ex.Message);
            return DisplayRouteSnapshot.Unavailable;
        }
    }
}
