using System.Management;
using CalleVel.Diagnostics;

namespace CalleVel.Display;

/// <summary>内屏亮度：WMI root\wmi WmiMonitorBrightness 读，WmiMonitorBrightnessMethods.WmiSetBrightness 写。</summary>
internal static class ScreenBrightness
{
    private const string Source = "WMI WmiMonitorBrightness";

    internal static bool TryGet(out int percent)
    {
        percent = -1;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT CurrentBrightness FROM WmiMonitorBrightness WHERE Active = TRUE");
            foreach (ManagementBaseObject monitor in searcher.Get())
            {
                percent = Convert.ToInt32(monitor["CurrentBrightness"]);
                BrightnessDiagnosticsState.RecordRead(true, Source, "");
                return true;
            }

            BrightnessDiagnosticsState.RecordRead(false, Source, "没有支持亮度的活动显示器");
        }
        catch (Exception ex)
        {
            BrightnessDiagnosticsState.RecordRead(false, Source, ex.GetType().Name + ": " + ex.Message);
        }

        return false;
    }

    internal static void Set(int percent)
    {
        int requested = Math.Clamp(percent, 0, 100);
        bool ok = false;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT * FROM WmiMonitorBrightnessMethods WHERE Active = TRUE");
            foreach (ManagementObject monitor in searcher.Get())
            {
                monitor.InvokeMethod("WmiSetBrightness", new object[] { 1u, (byte)requested });
                ok = true;
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[brightness] 写入亮度失败：" + ex.Message);
        }

        BrightnessDiagnosticsState.RecordWrite(ok, requested, ok && TryGet(out var applied) ? applied : -1);
    }
}
