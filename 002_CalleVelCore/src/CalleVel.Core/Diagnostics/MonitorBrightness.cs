using System.Runtime.InteropServices;

namespace CalleVel.Diagnostics;

/// <summary>主屏亮度的 DDC/CI 读法（dxva2 GetMonitorBrightness），WMI 读不到时的备选。只读。</summary>
internal static class MonitorBrightness
{
    private const uint MonitorDefaultToPrimary = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PHYSICAL_MONITOR
    {
        public IntPtr hPhysicalMonitor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szPhysicalMonitorDescription;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(long pt, uint flags);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr monitor, out uint count);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr monitor, uint count, [Out] PHYSICAL_MONITOR[] monitors);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetMonitorBrightness(IntPtr physicalMonitor, out uint minimum, out uint current, out uint maximum);

    [DllImport("dxva2.dll")]
    private static extern bool DestroyPhysicalMonitors(uint count, PHYSICAL_MONITOR[] monitors);

    internal static bool TryGet(out int percent, out string error)
    {
        percent = -1;
        error = "";
        try
        {
            var hmon = MonitorFromPoint(0, MonitorDefaultToPrimary);
            if (!GetNumberOfPhysicalMonitorsFromHMONITOR(hmon, out var count) || count == 0)
            {
                error = "没有物理显示器句柄 err=" + Marshal.GetLastWin32Error();
                return false;
            }

            var monitors = new PHYSICAL_MONITOR[count];
            if (!GetPhysicalMonitorsFromHMONITOR(hmon, count, monitors))
            {
                error = "GetPhysicalMonitorsFromHMONITOR err=" + Marshal.GetLastWin32Error();
                return false;
            }

            try
            {
                if (!GetMonitorBrightness(monitors[0].hPhysicalMonitor, out var min, out var cur, out var max) || max <= min)
                {
                    error = "GetMonitorBrightness 不支持（DDC/CI）err=" + Marshal.GetLastWin32Error();
                    return false;
                }

                percent = (int)Math.Round((cur - min) * 100.0 / (max - min));
                return true;
            }
            finally
            {
                DestroyPhysicalMonitors(count, monitors);
            }
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }
}
