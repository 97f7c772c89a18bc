/*
 * Logs one diagnostic line of machine evidence the first time LogOnce runs. The line covers two
 * BIOS registry strings, an EC byte read, a UEFI variable read, service registry keys, an NVIDIA
 * video-controller check and TurboSubModeWmi.IsSupported. Each helper catches its own exceptions
 * and falls back to an empty string or false. The outer catch logs the exception type and message
 * instead of the evidence line.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace CalleVel.Hardware;

/// <summary>
/// 强化 hardware 协议只读机型探针：
/// 进程启动时记录一次 BIOS 身份 / UEFI GPU-MUX 变量 / EC 模式等无副作用证据，
/// 供协议推断取证——本探针**只读**，不写任何硬件，不改变生产路径行为。
/// </summary>
internal static class MachineProbeReadOnly
{
    private static int _logged;

    internal static void LogOnce()
    {
        // Exchange returns the previous value, so only the first caller across all threads sees 0
        // and goes on; every later call returns at once.
        if (Interlocked.Exchange(ref _logged, 1) != 0) return;
        try
        {
            var board = ReadRegistryString(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct");
            var model = ReadRegistryString(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
            var ecOk = AcpiDriverEc.TryReadByte(0x07AB, out var ecMode);
            var muxOk = UefiGpuMux.TryRead(out var muxValue, out var muxName, out _);
            var uwacpi = ServiceExists("UWACPIDriver");
            var gcu = ServiceExists("GCUBridge") || ServiceExists("GCUService") || ServiceExists("AiStoneService");
            var nvidia = HasNvidiaDgpu();
            var mulong = TurboSubModeWmi.IsSupported();
            Logger.WriteError(
                $"[machine-probe] board={board} model={model} acpi={ecOk} " +
                $"nvram={(muxOk ? $"{muxName}:0x{muxValue:X2}" : "absent")} uwacpiService={uwacpi} gcuService={gcu} " +
                $"nvidiaDgpu={nvidia} mulongFunctional={mulong} ecMode={(ecOk ? $"0x{ecMode:X2}" : "unreadable")}");
        }
        catch (Exception ex)
        {
            Logger.WriteError($"[machine-probe] failed: {ex.GetType().Name} {ex.Message}");
        }
    }

    private static string ReadRegistryString(string path, string name)
    {
        // A missing key or value yields an empty string rather than null.
        try { return Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + path, name, null)?.ToString() ?? ""; }
        catch { return ""; }
    }

    private static bool ServiceExists(string name)
    {
        try
        {
            // A service counts as present when its key under Services opens; no values inside the
            // key are read.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
            return key != null;
        }
        catch { return false; }
    }

    private static bool HasNvidiaDgpu()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT Name FROM Win32_VideoController");
            // Returns true at the first controller whose Name contains NVIDIA, ignoring case.
            foreach (ManagementObject video in searcher.Get())
                if ((video["Name"]?.ToString() ?? "").Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }
}
