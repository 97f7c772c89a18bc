/*
 * Sets GPU power limits and clock offsets for this machine family. TryApply turns a requested
 * cTGP, a dynamic-boost switch and a wattage into offset, boost and total bytes bounded by NVML's
 * power-limit range. Each byte is written through the ACPI EC driver with read-back, then the low
 * control bits are adjusted and core and memory offsets are optionally set through the NVIDIA
 * overclock control. EC writes happen only when config nuc_gpu_apply is 1 or force is set, and the
 * Probe snapshot is logged on every call. TryApplyOverclock applies only clock offsets and
 * confirms them by reading them back.
 */
using CalleVel.Gpu;
using CalleVel.Gpu.NVidia;

namespace CalleVel.Hardware;

/// <summary>
/// NUC 家族 GPU 功耗的 cTGP / DB（动态增强）寄存器：
///
///   0x743  控制：bit0-1 = 动态增强开启 · bit2 = cTGP 开启
///   0x744  cTGP 偏移，单位 W（相对 NVML 下限）
///   0x745  总功耗，单位 W（基础 + DB）
///   0x746  DB 功耗，单位 W
///
/// NVML 的可调区间（max − min）不超过 25W 或读不到时按固定基础 TGP 处理，不写 cTGP 偏移。
/// </summary>
internal static class NucGpuPower
{
    private const int CtrlAddress = 0x743;
    private const int CtgpOffsetAddress = 0x744;
    private const int DbTotalAddress = 0x745;
    private const int DbMaxAddress = 0x746;
    /// <summary>
    /// Null offsets are not touched and count as confirmed. Refresh runs before Current is read,
    /// and any exception becomes false carrying its type name.
    /// </summary>
    internal static bool TryApplyOverclock(int? coreOffset, int? memoryOffset, out string detail)
    {
        detail = "";
        if (coreOffset is null && memoryOffset is null) { detail = "未启用 GPU 偏移"; return true; }
        try
        {
            using var control = NvidiaGpuControl.TryCreateOverclockControl();
            if (control == null || !control.IsAvailable)
            {
                detail = "GPU 超频驱动不可用";
                return false;
            }
            var core = coreOffset is null || control.SetCoreOffset(coreOffset.Value);
            var memory = memoryOffset is null || control.SetMemoryOffset(memoryOffset.Value);
            control.Refresh();
            var coreRead = control.CoreOffset.Current;
            var memoryRead = control.MemoryOffset.Current;
            var coreConfirmed = coreOffset is null || coreRead == coreOffset.Value;
            var memoryConfirmed = memoryOffset is null || memoryRead == memoryOffset.Value;
            detail = $"GPU 偏移 core={coreOffset?.ToString() ?? "-"}={core}/回读{coreRead} mem={memoryOffset?.ToString() ?? "-"}={memory}/回读{memoryRead}";
            return core && memory && coreConfirmed && memoryConfirmed;
        }
        catch (Exception ex)
        {
            detail = $"GPU 偏移异常={ex.GetType().Name}";
            return false;
        }
    }
    internal static bool TryApply(int ctgp, bool dbOn, int dbWatts, int? coreOffset, int? memoryOffset, out string detail, bool force = false)
    {
        detail = "";
        // Runs and is logged before the config gate, so the snapshot is recorded even when nothing
        // is written.
        var probe = Probe();
        Logger.WriteLine("[nuc-gpu-probe] " + probe);
        // EC 侧 GPU 写入默认关闭，参数仍写入配置供之后重新验证。
        if (!force && AppConfig.Get("nuc_gpu_apply", 0) != 1)
        {
            detail = "GPU参数已保存；硬件下发未启用（当前只有单版本假设，待探针确认）：" + probe;
            return true;
        }
        // Past the gate, a request with no positive cTGP, boost off and no offsets returns false.
        if (ctgp <= 0 && !dbOn && coreOffset is null && memoryOffset is null)
        { detail = "无 GPU 参数"; return false; }

        int nvmlMin = 0, nvmlMax = 0, nvmlCurrent = 0;
        var hasBounds = false;
        // Bounds count only when both limits are positive; exceptions are swallowed and leave
        // hasBounds false.
        try { hasBounds = NvmlHelper.TryGetPowerLimitBounds(out nvmlMin, out nvmlMax, out nvmlCurrent) && nvmlMin > 0 && nvmlMax > 0; }
        catch { }

        // 区间不超过 25W（或读不到）时固定基础 TGP；DB 可调范围取区间并钳到 5..35W。
        var fixedBase = !hasBounds || !(nvmlMax - nvmlMin > 25);
        var dbRange = hasBounds ? Math.Clamp(nvmlMax - nvmlMin, 5, 35) : 25;
        var dbWanted = Math.Clamp(dbWatts, 0, dbRange);
        var ok = true;
        int baseWatts, offset;
        if (fixedBase)
        {
            baseWatts = Math.Max(1, nvmlMin);
            offset = 0;
        }
        else
        {
            var minBase = Math.Max(1, nvmlMin);
            // The upper base leaves room for the full boost range: min 60, max 140 and dbRange 35
            // allow a base of 60..105. cTGP 90 then gives base 90 and offset 30, while cTGP 0 or
            // less gives base 60 and offset 0.
            var maxBase = Math.Max(minBase, nvmlMax - dbRange);
            baseWatts = ctgp > 0 ? Math.Clamp(ctgp, minBase, maxBase) : minBase;
            offset = Math.Max(0, baseWatts - minBase);
        }
        var dbPower = dbOn ? Math.Clamp(dbWanted, 0, dbRange) : 0;
        // For example, base 90 plus 20 W boost gives a total of 110, capped at 255 to fit one
        // byte.
        var total = Math.Clamp(baseWatts + dbPower, 0, 255);

        // Each write is confirmed on its own; a failure lowers ok but the later writes still run.
        ok &= WriteAndConfirm(CtgpOffsetAddress, offset, out var r1);
        ok &= WriteAndConfirm(DbMaxAddress, dbPower, out var r2);
        ok &= WriteAndConfirm(DbTotalAddress, total, out var r3);
        // 控制字节只改低 3 位，其余位保留。
        var prevCtrl = AcpiDriverEc.TryReadByte(CtrlAddress, out var cb) ? (int)cb : 0;
        var flags = (!fixedBase && ctgp > 0 ? 4 : 0) | (dbOn ? 3 : 0);
        var ctrlAfter = (byte)((prevCtrl & 0xF8) | flags);
        ok &= WriteAndConfirm(CtrlAddress, ctrlAfter, out var rCtrl);
        detail += (fixedBase ? $" 固定基础TGP({baseWatts}W档)" : $" cTGP base={baseWatts}W offset={offset}")
            + $" DB={dbPower}W/{dbRange}W total={total}W" + rCtrl + r1 + r2 + r3;
        // Here only the setters' results count; no refresh or read-back follows.
        if (coreOffset is not null || memoryOffset is not null)
        {
            try
            {
                using var control = NvidiaGpuControl.TryCreateOverclockControl();
                if (control == null || !control.IsAvailable)
                {
                    detail += " GPU超频=驱动不可用"; ok = false;
                }
                else
                {
                    var core = coreOffset is null || control.SetCoreOffset(coreOffset.Value);
                    var memory = memoryOffset is null || control.SetMemoryOffset(memoryOffset.Value);
                    detail += $" GPU超频 core={coreOffset?.ToString() ?? "-"}={core} mem={memoryOffset?.ToString() ?? "-"}={memory}";
                    ok &= core && memory;
                }
            }
            catch (Exception ex) { detail += $" GPU超频异常={ex.GetType().Name}"; ok = false; }
        }
        return ok;
    }

    /// <summary>
    /// Builds one log line from the four control registers and three more EC bytes, read through
    /// the ACPI driver only. It adds NVML min, max and current, or fixed text when NVML fails or
    /// throws.
    /// </summary>
    internal static string Probe()
    {
        string Hex(int address) => AcpiDriverEc.TryReadByte(address, out var v) ? $"0x{address:X3}=0x{v:X2}" : $"0x{address:X3}=读取失败";

        var nvml = "NVML不可用";
        try
        {
            if (NvmlHelper.TryGetPowerLimitBounds(out var nvmlMin, out var nvmlMax, out var nvmlCurrent))
                nvml = $"NVML min={nvmlMin} max={nvmlMax} current={nvmlCurrent}";
        }
        catch { }
        return "cTGP/DB " + string.Join(" ",
            Hex(CtrlAddress), Hex(CtgpOffsetAddress), Hex(DbTotalAddress), Hex(DbMaxAddress),
            Hex(0x7C4), Hex(0x7D4), Hex(0x7D5))
            + " · " + nvml;
    }

    /// <summary>
    /// Read-modify-write of one control bit; confirmation checks only that bit in the read-back.
    /// For example, turning on bit 2 with 0x03 writes 0x07.
    /// </summary>
    private static bool SetControlBit(int bit, bool on, out string detail)
    {
        detail = "";
        if (!AcpiDriverEc.TryReadByte(CtrlAddress, out var value)) { detail = $" ctrl{bit}=读失败"; return false; }
        var next = on ? value | (1 << bit) : value & ~(1 << bit);
        var written = AcpiDriverEc.TryWriteByte(CtrlAddress, next);
        var confirmed = written & AcpiDriverEc.TryReadByte(CtrlAddress, out var now) && ((now >> bit) & 1) == (on ? 1 : 0);
        detail += $" ctrl{bit}={(on ? 1 : 0)}={confirmed}";
        return confirmed;
    }

    /// <summary>
    /// &amp; ensures the read-back is attempted even after a failed write; success needs the write,
    /// the read and an equal value.
    /// </summary>
    private static bool WriteAndConfirm(int address, int value, out string detail)
    {
        var written = AcpiDriverEc.TryWriteByte(address, value);
        var confirmed = written & AcpiDriverEc.TryReadByte(address, out var read) && read == value;
        detail = $" 0x{address:X3}={value}={(confirmed ? "ok" : "fail")}";
        return confirmed;
    }
}
