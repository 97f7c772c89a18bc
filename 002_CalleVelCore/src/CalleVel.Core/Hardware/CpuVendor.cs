using PawnIO;

namespace CalleVel.Hardware;

/// <summary>CPU 厂商：Intel 按 CPUID 厂商串，AMD 按 PawnIO.CpuInfo。</summary>
internal static class CpuVendor
{
    internal static bool IsIntel => RuntimeCpuTuning.IsIntel();
    internal static bool IsAmd => CpuInfo.IsAMD;
}
