using System.Diagnostics;
using System.Management;
using CalleVel.Gpu;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 核显省电的本机通道：用 pnputil 把 NVIDIA 独显在 PnP 上停用（进入仅核显）或重新启用（恢复独显），
/// 结果以 <see cref="GpuRouteProbe"/> 回读为准。停用会跨重启保留。任何失败只返回 false 和说明，不抛。
/// </summary>
internal static class WelvolinHardwareInterop
{
    internal static bool SafeEnterIgpuOnlyMode(out string detail) => TrySetDgpuEnabled(false, out detail);

    internal static bool SafeLeaveIgpuOnlyMode(out string detail) => TrySetDgpuEnabled(true, out detail);

    private static bool TrySetDgpuEnabled(bool enable, out string detail)
    {
        try
        {
            var ids = new List<string>();
            using (var searcher = new ManagementObjectSearcher(@"root\CIMV2",
                "SELECT PNPDeviceID FROM Win32_PnPEntity WHERE PNPClass = 'Display' AND PNPDeviceID LIKE 'PCI\\\\VEN_10DE%'"))
            {
                foreach (ManagementBaseObject device in searcher.Get())
                    if (device["PNPDeviceID"] is string id) ids.Add(id);
            }
            if (ids.Count == 0)
            {
                detail = "总线上没有 NVIDIA 独显";
                return false;
            }
            string verb = enable ? "/enable-device" : "/disable-device";
            foreach (string id in ids)
            {
                using var p = Process.Start(new ProcessStartInfo("pnputil.exe", $"{verb} \"{id}\"")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                })!;
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Logger.WriteLine($"[igpu-only] pnputil {verb} {id} ⇒ exit={p.ExitCode} {output.Trim()}");
            }
            var presence = GpuRouteProbe.ReadPresence();
            detail = "独显状态=" + presence;
            return enable ? presence == DgpuPresence.Present : presence is DgpuPresence.Disabled or DgpuPresence.Absent;
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            return false;
        }
    }
}
