/*
 * Decides once at start-up whether GPU telemetry through NvmlHelper stays on. It reads the UEFI
 * display mode and disables telemetry for the process when that mode decodes to integrated-GPU
 * only. The BIOS manufacturer and product names are used only in the log lines.
 */
using Microsoft.Win32;
using CalleVel;
using CalleVel.Gpu;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services
{
    internal static class NvmlSafetyPolicy
    {
        /// <summary>
        /// 启动时定一次 nvidia-smi 遥测是否安全：UEFI 显示模式为“仅集显”时独显已断电，
        /// 查询会卡住或把独显唤醒，本进程停用 NVIDIA 遥测；其余情况照常（无独显时 NvmlHelper 自己会停）。
        /// </summary>
        internal static void Apply()
        {
            try
            {
                var machine = ReadBiosValue("SystemManufacturer") + " " + ReadBiosValue("SystemProductName");
                // The raw mode is decoded together with the CPU vendor, so one value can map
                // differently on AMD systems. A failed TryRead, any other decoded route, or an
                // exception leaves telemetry on.
                if (UefiGpuMux.TryRead(out var mode, out _, out _)
                    && GpuRouteInference.DecodeOemDisplayMode((byte)mode, CpuVendor.IsAmd) == DisplayRouteKind.IgpuOnly)
                {
                    NvmlHelper.DisableNativeForProcess("UEFI 显示模式=仅集显：独显断电，不启动 nvidia-smi");
                    Logger.WriteLine("[nvml] " + machine + " ⇒ 仅集显模式，停用 NVIDIA 遥测");
                    return;
                }
                Logger.WriteLine("[nvml] " + machine + " ⇒ NVIDIA 遥测照常");
            }
            catch (Exception ex)
            {
                Logger.WriteLine("[nvml] 读取 BIOS/UEFI 显示模式失败（按常规遥测）：" + ex.Message);
            }
        }

        private static string ReadBiosValue(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
            {
                // A missing key or a non-string value gives an empty string.
                return key?.GetValue(name) as string ?? "";
            }
        }
    }
}
