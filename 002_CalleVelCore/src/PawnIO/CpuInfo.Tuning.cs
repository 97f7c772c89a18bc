using System.Management;
using System.Runtime.Intrinsics.X86;
using System.Text.RegularExpressions;
using CalleVel.Hardware;

namespace PawnIO;

/// <summary>
///   CPU 调校事实：物理核数取自 WMI Win32_Processor；AMD 代号按 CPUID family/model 判定。
///   能力判定（UV / 核显 UV / 锁频）看该代号在 <see cref="RyzenSmuService"/> 有无对应命令。
/// </summary>
public static partial class CpuInfo
{
    // 低功耗 U 系列与 EPYC：AMD 不开放 Curve Optimizer
    private static readonly Regex LockedSku = new(@"\bEPYC\b|\b\d{4}U\b", RegexOptions.IgnoreCase);
    private static readonly Lazy<int> Cores = new(QueryPhysicalCores);
    private static readonly Lazy<CpuCodeName> CodeName = new(DetectCodeName);

    internal static int PhysicalCoreCount => Cores.Value;
    internal static CpuCodeName DetectedAmdCodeName => CodeName.Value;

    internal static bool IsSupportedUV() => IsAMD && RyzenSmuService.CurveCommand(DetectedAmdCodeName) is not null;
    internal static bool IsSupportedUViGPU() => IsAMD && RyzenSmuService.SupportsGfxCurve(DetectedAmdCodeName);
    internal static bool IsSupportedClock() => IsAMD && RyzenSmuService.SupportsClock(DetectedAmdCodeName);

    /// <summary>该 SKU 不开放电压调节时返回原因，否则 null。</summary>
    internal static string? SkuTuningRejection(CpuCodeName codeName)
        => LockedSku.IsMatch(Name ?? "") ? $"{Name} ({codeName}) is a locked SKU (U-series / EPYC): no Curve Optimizer" : null;

    private static int QueryPhysicalCores()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT NumberOfCores FROM Win32_Processor");
            var cores = 0;
            foreach (ManagementObject cpu in searcher.Get())
                using (cpu) cores += Convert.ToInt32(cpu["NumberOfCores"] ?? 0);
            return cores;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[cpu] Win32_Processor.NumberOfCores 查询失败：" + ex.Message);
            return 0;
        }
    }

    private static CpuCodeName DetectCodeName()
    {
        if (!X86Base.IsSupported) return CpuCodeName.Unsupported;
        var eax = (uint)X86Base.CpuId(1, 0).Eax;
        var family = (eax >> 8) & 0xF;
        if (family == 0xF) family += (eax >> 20) & 0xFF;
        var model = ((eax >> 4) & 0xF) | ((eax >> 12) & 0xF0);
        var package = (uint)X86Base.CpuId(unchecked((int)0x80000001), 0).Ebx >> 28;
        return (family, model) switch
        {
            (0x17, >= 0xA0 and <= 0xAF) => CpuCodeName.Mendocino,
            (0x19, 0x11) => CpuCodeName.Genoa,
            (0x19, 0x18) => CpuCodeName.StormPeak,
            (0x19, 0x40 or 0x44) => CpuCodeName.Rembrandt,
            (0x19, 0x61) => package == 1 ? CpuCodeName.DragonRange : CpuCodeName.Raphael,
            (0x19, 0x74) => CpuCodeName.Phoenix,
            (0x19, 0x75 or 0x7C) => CpuCodeName.HawkPoint,
            (0x19, 0x78) => CpuCodeName.Phoenix2,
            (0x19, >= 0xA0 and <= 0xAF) => CpuCodeName.Bergamo,
            (0x1A, 0x02) => CpuCodeName.Turin,
            (0x1A, 0x08) => CpuCodeName.ShimadaPeak,
            (0x1A, 0x11) => CpuCodeName.TurinD,
            (0x1A, 0x20 or 0x24) => CpuCodeName.StrixPoint,
            (0x1A, 0x44) => CpuCodeName.GraniteRidge,
            (0x1A, 0x60) => CpuCodeName.KrackanPoint,
            (0x1A, 0x68) => CpuCodeName.KrackanPoint2,
            (0x1A, 0x70) => CpuCodeName.StrixHalo,
            _ => CpuCodeName.Unsupported,
        };
    }
}
