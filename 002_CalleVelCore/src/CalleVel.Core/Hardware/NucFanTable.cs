/*
 * Writes and reads the embedded controller's fan curve table for this machine family. Each CPU and
 * GPU channel has rising temperature thresholds, falling thresholds and duty bytes, followed by a
 * maximum-duty pair and a control byte. Custom curves enter through TryApply, which validates the
 * arrays, normalizes duty and derives the falling thresholds with BuildDown. It then skips
 * repeated or already-present tables and otherwise writes under a semaphore. The three built-in
 * mode tables go through ApplyTable, which rewrites without comparing. Both paths stop when the
 * boost-cooling clamp bit is set, and a successful write ends by setting the latch byte. Every
 * register access tries the ACPI driver first and falls back to port I/O.
 */
namespace CalleVel.Hardware;

/// <summary>
/// NUC 家族的 EC 风扇曲线表读写：三档默认表、自定义曲线下发、
/// 风扇平滑变化与前面板风扇隔离。
/// </summary>
internal static class NucFanTable
{
    // 风扇曲线段地址
    private const int CpuUptBase = 0xF00;       // CPU UpT[0..15]
    private const int CpuDowntBase = 0xF10;     // CPU DownT[0..15]
    private const int CpuDutyBase = 0xF20;      // CPU Duty[0..15]（字节值 = 占空比% × 2）
    private const int GpuUptBase = 0xF30;       // GPU UpT[0..15]
    private const int GpuDowntBase = 0xF40;     // GPU DownT[0..15]
    private const int GpuDutyBase = 0xF50;      // GPU Duty[0..12]
    private const int GpuMax1 = 0xF5D;          // 最大风扇占空比阈
    private const int GpuMax2 = 0xF5E;          // 最大风扇占空比阈（备份）
    private const int TableCtrl = 0xF5F;        // 风扇表控制器（= max(最大占空比, 160)）

    private const int TableLatch = 0x7C6;       // 表锁存：写完表后置 4 通知固件采纳
    private const int ApOemByte = 0x741;        // APOEM：写表前置 bit7 | bit0
    private const int FanBoostClamp = 0x751;    // FanBoost 强冷摘要：bit6 钳制本模式风扇
    private const int FanRamp = 0x787;          // FAN_RAMP_CONT：bit7 启用，bit0-6 步长×100ms
    private const int FanIsolated = 0x7C5;      // 前面板风扇隔离：bit7 隔离
    private const int TriggerByte = 0x767;      // OEM 档触发
    private const int LatchBit = 0x04;

    /// <summary>
    /// Holds one built-in table as raw EC bytes: 0xFF temperatures mark unused trailing segments
    /// and duty bytes are percent times two. ApplyTable uses only DownT[0] of the falling arrays
    /// and recomputes the rest.
    /// </summary>
    private sealed class ModeTable
    {
        public required string Name;
        public required byte[] CpuUp, CpuDown, CpuDuty;   // CPU 16 段
        public required byte[] GpuUp, GpuDown, GpuDuty;   // GPU 13 段（GpuUpT 16 段）
        /// <summary>
        /// MaxDuty reads GPU duty segment 15, which ApplyTable writes to both maximum-duty
        /// registers: Office gives 110 and a control byte of 160, Turbo gives 180 and a control
        /// byte of 180.
        /// </summary>
        public byte MaxDuty => GpuDuty[15];
    }

    // 保守式风扇表：三档厂商数据同一格式
    private static readonly ModeTable Office = new()
    {
        Name = "Office",
        CpuUp = [0, 45, 51, 56, 62, 67, 73, 78, 84, 89, 95, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
        CpuDown = [48, 58, 60, 62, 64, 66, 68, 70, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
        CpuDuty = [0, 60, 60, 60, 60, 70, 70, 90, 110, 110, 110, 110, 110, 110, 110, 110],
        GpuUp = [0, 45, 50, 54, 59, 64, 68, 73, 78, 82, 87, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
        GpuDown = [48, 56, 58, 58, 60, 63, 65, 67, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
        GpuDuty = [0, 60, 60, 60, 60, 70, 70, 90, 110, 110, 110, 110, 110, 110, 110, 110],
    };

    /// <summary>
    /// Same rising thresholds as Office. Its falling thresholds and duty bytes climb further, with
    /// duty reaching 160 (80 %) from segment 9.
    /// </summary>
    private static readonly ModeTable Gaming = new()
    {
        Name = "Gaming",
        CpuUp = [0, 45, 51, 56, 62, 67, 73, 78, 84, 89, 95, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
        CpuDown = [48, 58, 61, 65, 69, 73, 76, 79, 82, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
        CpuDuty = [0, 60, 70, 80, 100, 110, 120, 130, 150, 160, 160, 160, 160, 160, 160, 160],
        GpuUp = [0, 45, 50, 54, 59, 64, 68, 73, 78, 82, 87, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
        GpuDown = [48, 58, 61, 65, 69, 73, 76, 79, 82, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
        GpuDuty = [0, 60, 70, 80, 100, 110, 120, 130, 150, 160, 160, 160, 160, 160, 160, 160],
    };

    /// <summary>
    /// Extends the Gaming curve with a tenth duty step of 180 (90 %) and one more falling
    /// threshold, 85.
    /// </summary>
    private static readonly ModeTable Turbo = new()
    {
        Name = "Turbo",
        CpuUp = [0, 45, 51, 56, 62, 67, 73, 78, 84, 89, 95, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
        CpuDown = [48, 58, 61, 65, 69, 73, 76, 79, 82, 85, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
        CpuDuty = [0, 60, 70, 80, 100, 110, 120, 130, 150, 160, 180, 180, 180, 180, 180, 180],
        GpuUp = [0, 45, 50, 54, 59, 64, 68, 73, 78, 82, 87, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
        GpuDown = [48, 58, 61, 65, 69, 73, 76, 79, 82, 85, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
        GpuDuty = [0, 60, 70, 80, 100, 110, 120, 130, 150, 160, 180, 180, 180, 180, 180, 180],
    };

    /// <summary>
    /// 尚未记录默认表时，以 Gaming 表作为退出时复原用的默认表。
    /// </summary>
    internal static bool CaptureDefaultOnce()
    {
        // Only sets Gaming when no table has been chosen yet; a table already picked by
        // TryApplyDefaultMode is kept, and the method returns true in every case.
        if (_lastDefault == null)
            _lastDefault = Gaming;
        return true;
    }

    /// <summary>
    /// Table most recently chosen by TryApplyDefaultMode or CaptureDefaultOnce; while still null,
    /// TryRestoreDefault falls back to Gaming.
    /// </summary>
    private static ModeTable? _lastDefault;

    /// <summary>
    /// 按当前模式写默认风扇表（用户选的模式决定），而不是写死 Gaming。
    /// </summary>
    internal static bool TryRestoreDefault(out string detail)
    {
        // Both steps run even if the table write fails, and the result is false if either fails;
        // the two detail texts are joined with " · ".
        var table = _lastDefault ?? Gaming;
        var okTable = ApplyTable(table, out detail);
        // 写表后把前面板风扇退回自动调速（FanIsolated = 0）
        var okIso = TrySetFanIsolated(false, out var isoDetail);
        detail += " · " + isoDetail;
        return okTable && okIso;
    }

    /// <summary>退出时按模式应用厂商默认风扇表，不再沿用 WMI 写死默认值。</summary>
    internal static bool TryApplyDefaultMode(int visualMode, out string detail)
    {
        detail = "";
        // Mode mapping: 2 → Office, 0 → Gaming, 1 and 5 → Turbo. Any other value, for example 3,
        // is treated as a custom mode: nothing is written and the call still reports success.
        var table = visualMode switch
        {
            2 => Office,
            0 => Gaming,
            1 or 5 => Turbo,
            _ => (ModeTable?)null,
        };
        if (table == null)
        {
            detail = "自定义档不应用默认风扇表";
            return true;
        }

        // Stored before writing, so a later TryRestoreDefault targets this same table even if this
        // write fails.
        _lastDefault = table;
        var okTable = ApplyTable(table, out detail);
        var okIso = TrySetFanIsolated(false, out var isoDetail);
        detail += " · " + isoDetail;
        return okTable && okIso;
    }
    /// <summary>
    /// Rewrites the whole table from a built-in ModeTable without the repeat and identical-table
    /// checks of TryApplyLocked. Success needs every table write to succeed and read-backs of the
    /// first maximum-duty register and the control byte to equal what was written. The APOEM, latch
    /// and trigger writes are not counted.
    /// </summary>
    private static bool ApplyTable(ModeTable table, out string detail)
    {
        detail = "";

        // 强冷打开时固件钳制风扇输出，不再改写风扇表。
        if (TryRead(FanBoostClamp, out var fanBoost) && (fanBoost & 0x40) != 0)
        {
            detail = "强冷开启，跳过风扇表写入（保持强冷全速）";
            return true;
        }

        // 先置 APOEM bit0，锁存置起再清零，然后置 APOEM bit7|bit0 再写表。
        if (TryRead(ApOemByte, out var apValue))
            TryWrite(ApOemByte, apValue | 0x01);
        TryWrite(TableLatch, LatchBit);
        TryWrite(TableLatch, 0);            // 置起→清零：边沿通知固件采纳新表
        if (TryRead(ApOemByte, out apValue))
            TryWrite(ApOemByte, apValue | 0x81);

        var ok = true;
        // Falling thresholds are derived from the rising ones rather than taken from the table.
        // Only index 0 comes from the stored DownT, because BuildDown leaves index 0 at zero.
        var cpuDown = BuildDown(table.CpuUp);
        var gpuDown = BuildDown(table.GpuUp);
        cpuDown[0] = table.CpuDown[0];     // DownT[0] = 下表待机段
        gpuDown[0] = table.GpuDown[0];
        for (var i = 0; i < 16; i++) ok &= TryWrite(CpuUptBase + i, table.CpuUp[i]);
        for (var i = 0; i < 16; i++) ok &= TryWrite(CpuDowntBase + i, cpuDown[i]);
        // Duty segment 0 is written as 0 whatever the table holds.
        for (var i = 0; i < 16; i++) ok &= TryWrite(CpuDutyBase + i, i == 0 ? 0 : table.CpuDuty[i]);
        for (var i = 0; i < 16; i++) ok &= TryWrite(GpuUptBase + i, table.GpuUp[i]);
        for (var i = 0; i < 16; i++) ok &= TryWrite(GpuDowntBase + i, gpuDown[i]);
        for (var i = 0; i < 13; i++) ok &= TryWrite(GpuDutyBase + i, i == 0 ? 0 : table.GpuDuty[i]);
        // The control byte never drops below 160: Office (max 110) and Gaming (max 160) both give
        // 160.
        var maxDuty = table.MaxDuty; var ctrl = Math.Max((int)maxDuty, 160);
        ok &= TryWrite(GpuMax1, maxDuty);
        ok &= TryWrite(GpuMax2, maxDuty);
        ok &= TryWrite(TableCtrl, ctrl);
        // The latch is set only after every table byte, then EcTriggerByte.TryApply is called with
        // EcTriggerByte.Latch; its result is not checked.
        TryWrite(TableLatch, LatchBit);
        EcTriggerByte.TryApply(EcTriggerByte.Latch, 0, false, false);
        var okMax1 = TryRead(GpuMax1, out var rb1);
        var okCtrl = TryRead(TableCtrl, out var rbC);
        detail = $"{table.Name} 默认表已应用 · maxDuty={maxDuty} ctrl={ctrl}（回读 {rbC}）";
        return ok && okMax1 && rb1 == maxDuty && okCtrl && rbC == ctrl;
    }

    /// <summary>
    /// 风扇速度平滑变化：bit7 启用，低 7 位为步长×100ms（100~12700ms）。
    /// enabled=false 时写 0x81。
    /// </summary>
    internal static bool TrySetFanRamp(bool enabled, int speedMs, out string detail)
    {
        detail = "";
        // When enabled, speed is clamped to 100..12700 ms and integer-divided by 100 into the low
        // 7 bits. For example, 1500 ms → 0x80 | 15 = 0x8F, 1550 ms → 0x8F, 50 ms → 0x81, 12700 ms
        // → 0xFF.
        var value = enabled
            ? 0x80 | (Math.Clamp(speedMs, 100, 12700) / 100)
            : 0x81;
        if (!TryWrite(FanRamp, value)) { detail = "FanRamp 写入失败"; return false; }
        // Success needs a read-back equal to the written value; a failed read leaves rb at -1,
        // which never matches.
        var ok = TryRead(FanRamp, out var rb) && rb == value;
        detail = $"FanRamp=0x{value:X2} 回读=0x{rb:X2}";
        return ok;
    }

    /// <summary>0x7C5 最高位：前面板风扇隔离。写表时置 1、恢复自动时归 0。</summary>
    internal static bool TrySetFanIsolated(bool enabled, out string detail)
    {
        detail = "";
        // 强冷若已接管（0x751 bit6 置位）就不动这条隔离链，否则会撕掉强冷
        if (enabled && TryRead(FanBoostClamp, out var fb) && (fb & 0x40) != 0)
        {
            detail = "强冷开启，跳过风扇曲线写入";
            return false;
        }

        if (!TryRead(FanIsolated, out var raw)) { detail = "FanIsolated 读取失败"; return false; }
        // Read-modify-write of bit 7 only, for example raw 0x05 → 0x85 when enabling and 0x85 →
        // 0x05 when disabling.
        var value = enabled ? raw | 0x80 : raw & ~0x80;
        if (!TryWrite(FanIsolated, value)) { detail = "FanIsolated 写入失败"; return false; }
        var ok = TryRead(FanIsolated, out var rb) && rb == value;
        detail = $"FanIsolated=0x{value:X2} 回读=0x{rb:X2}";
        return ok;
    }

    /// <summary>
    /// 声明表 fanCurve.gpuCurve 为 "0" 时本机不支持 GPU 风扇曲线。
    /// </summary>
    internal static bool GpuCurveSupported =>
        !string.Equals(DeclarationRuntime.Param("fanCurve", "gpuCurve"), "0", StringComparison.Ordinal);

    /// <summary>
    /// Labels the request with a fixed source text for logs and detail, and includes the GPU curve.
    /// </summary>
    internal static bool TryApply(byte[] cpuTemps, int[] cpuDuties, byte[] gpuTemps, int[] gpuDuties, out string detail)
    {
        return TryApply(cpuTemps, cpuDuties, gpuTemps, gpuDuties, "应用", out detail);
    }

    /// <summary>
    /// The declaration and legacy dual-mode checks need no EC access and run before _writeGate is
    /// taken, so they return false without waiting. Everything else runs under the one-slot
    /// semaphore, so two curve writes never interleave, and the release in finally frees the gate
    /// even if TryApplyLocked throws.
    /// </summary>
    internal static bool TryApply(byte[] cpuTemps, int[] cpuDuties, byte[] gpuTemps, int[] gpuDuties, string source, out string detail, bool includeGpu = true)
    {
        // 声明表判定无风扇曲线通道时不写任何寄存器。
        if (DeclarationRuntime.FeatureBlocked("fanCurve", "ec", "gcu"))
        {
            detail = "声明表判定本机无风扇曲线通道，未写任何寄存器";
            return false;
        }
        // 老双模：曲线由固件维护，软件不注入。
        if (UefiGpuMux.IsLegacyDualModeConfirmed)
        {
            detail = $"老双模模具：风扇表由固件维护，软件不注入（{source}）";
            Logger.WriteLine("[fan] " + detail);
            return false;
        }

        _writeGate.Wait();
        try
        {
            return TryApplyLocked(cpuTemps, cpuDuties, gpuTemps, gpuDuties, source, includeGpu, out detail);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Expects 16 rising temperatures and 16 duty percentages per channel; GPU duty needs 16
    /// entries although only 13 duty bytes are written. With includeGpu false, GPU temperatures are
    /// still required and used in the signature and comparison. In that case the GPU duty and
    /// falling arrays are copies of the CPU ones, and no GPU curve register is written.
    /// </summary>
    private static bool TryApplyLocked(byte[] cpuTemps, int[] cpuDuties, byte[] gpuTemps, int[] gpuDuties, string source, bool includeGpu, out string detail)
    {
        detail = "";
        if (cpuTemps.Length != 16 || gpuTemps.Length != 16 || cpuDuties.Length != 16 || gpuDuties.Length != 16)
        { detail = "风扇曲线必须是 16 段"; return false; }

        if (TryRead(FanBoostClamp, out var fanBoost) && (fanBoost & 0x40) != 0)
        {
            detail = "强冷开启，跳过风扇曲线写入";
            return false;
        }

        var cpuDutyBytes = NormalizeDuty(cpuDuties);
        var gpuDutyBytes = includeGpu ? NormalizeDuty(gpuDuties) : (byte[])cpuDutyBytes.Clone();
        if (includeGpu)
        {
            // 高温段 13~15 保持同档，不低于段 12 与段 15 的较大值。
            var gpuCriticalDuty = Math.Max(gpuDutyBytes[12], gpuDutyBytes[15]);
            gpuDutyBytes[13] = Math.Max(gpuDutyBytes[13], gpuCriticalDuty);
            gpuDutyBytes[14] = Math.Max(gpuDutyBytes[14], gpuCriticalDuty);
            gpuDutyBytes[15] = gpuCriticalDuty;
        }
        var cpuDown = BuildDown(cpuTemps);
        var gpuDown = includeGpu ? BuildDown(gpuTemps) : (byte[])cpuDown.Clone();
        // maxDuty is the larger final segment of the two channels; ctrl lifts it to at least 160,
        // so 120 → 160 and 200 → 200.
        var maxDuty = Math.Max(cpuDutyBytes[15], gpuDutyBytes[15]);
        var ctrl = Math.Max((int)maxDuty, 160);

        // The signature is stored in detail and combines base64 of the raw temperature arrays with
        // the normalized duty bytes. The same signature within 3 s of the last write or match
        // returns true without touching the EC. _lastAppliedAt starts at MinValue, so the first
        // call never skips.
        detail = Convert.ToBase64String(cpuTemps) + "|" + string.Join(',', cpuDutyBytes) + "|" + Convert.ToBase64String(gpuTemps) + "|" + string.Join(',', gpuDutyBytes);
        if (detail == _lastSignature && (DateTime.UtcNow - _lastAppliedAt).TotalSeconds < 3)
        {
            detail = $"3 秒内重复下发同一张表，已跳过（来源={source}）";
            Logger.WriteLine("[fan] 下发跳过：" + detail);
            return true;
        }
        // 与 EC 现表逐字节一致就不重写。
        if (TableMatches(cpuTemps, cpuDown, cpuDutyBytes, gpuTemps, gpuDown, gpuDutyBytes, maxDuty, ctrl))
        {
            _lastSignature = detail;
            _lastAppliedAt = DateTime.UtcNow;
            detail = $"EC 现表与目标表一致，未重写（来源={source}）";
            Logger.WriteLine("[fan] 下发跳过：" + detail);
            return true;
        }

        // 置 APOEM bit7|bit0，清锁存后写表，最后置锁存让固件重载。
        if (TryRead(ApOemByte, out var apOemValue))
            TryWrite(ApOemByte, apOemValue | 0x80 | 0x01);
        // The latch is cleared before the first table byte and set again only after all bytes,
        // with no set-then-clear pulse beforehand as in ApplyTable.
        TryWrite(TableLatch, 0);
        // Writing stops at the first failure and names the segment in detail. The latch then stays
        // cleared and the signature is not updated, so an immediate retry is not skipped.
        for (var i = 0; i < 16; i++)
            if (!TryWrite(CpuUptBase + i, cpuTemps[i])) { detail = $"CPU UpT 写入失败@{i}"; return false; }
        for (var i = 0; i < 16; i++)
            if (!TryWrite(CpuDowntBase + i, cpuDown[i])) { detail = $"CPU DownT 写入失败@{i}"; return false; }
        for (var i = 0; i < 16; i++)
            if (!TryWrite(CpuDutyBase + i, cpuDutyBytes[i])) { detail = $"CPU Duty 写入失败@{i}"; return false; }
        if (includeGpu)
        {
            for (var i = 0; i < 16; i++)
                if (!TryWrite(GpuUptBase + i, gpuTemps[i])) { detail = $"GPU UpT 写入失败@{i}"; return false; }
            for (var i = 0; i < 16; i++)
                if (!TryWrite(GpuDowntBase + i, gpuDown[i])) { detail = $"GPU DownT 写入失败@{i}"; return false; }
            // GPU Duty 只有 13 段：段 13~15 不写入，否则会覆盖 0xF5D-0xF5F
            for (var i = 0; i < 13; i++)
                if (!TryWrite(GpuDutyBase + i, gpuDutyBytes[i])) { detail = $"GPU Duty 写入失败@{i}"; return false; }
        }
        // Non-short-circuit & attempts all four writes even if one fails, so the latch is still
        // set after a failed maximum-duty write.
        if (!(TryWrite(GpuMax1, maxDuty) & TryWrite(GpuMax2, maxDuty) & TryWrite(TableCtrl, ctrl) & TryWrite(TableLatch, LatchBit)))
        { detail = "最大占空比阈值 / 表控制器 / 锁存写入失败"; return false; }
        // The signature is recorded only after a complete successful write; detail is then
        // replaced by a readable summary.
        _lastSignature = detail;
        _lastAppliedAt = DateTime.UtcNow;
        Logger.WriteLine("[fan] 下发来源=" + source);
        detail = $"CPU={string.Join(',', cpuDutyBytes)} GPU={string.Join(',', gpuDutyBytes)} max={maxDuty} ctrl={ctrl}";
        return true;
    }

    /// <summary>
    /// 从 EC 当前表提取温升曲线与占空比百分比（用于网页调速页「读取」），
    /// 并挤掉占位段：温度 255 表示到头，重复的 0 温度段只保留第一个。
    /// </summary>
    internal static bool TryReadCurrent(out byte[] cpuUpT, out byte[] cpuDuty, out byte[] gpuUpT, out byte[] gpuDuty)
    {
        // Reads only rising thresholds and duty bytes; falling thresholds are ignored. Duty bytes
        // are halved into percent and capped at 100, so 0xFF (255) → 127 → 100. GPU segments
        // 13..15 reuse duty byte 12 through Math.Min, since only 13 GPU duty bytes exist.
        var cpuUptRaw = new byte[16]; var cpuDutyPct = new byte[16];
        var gpuUptRaw = new byte[16]; var gpuDutyPct = new byte[16];
        for (var i = 0; i < 16; i++)
        {
            // One failed read aborts everything, returning zero-filled arrays and false.
            if (!TryRead(CpuUptBase + i, out var cUp) || !TryRead(CpuDutyBase + i, out var cDu)
                || !TryRead(GpuUptBase + i, out var gUp) || !TryRead(GpuDutyBase + Math.Min(i, 12), out var gDu))
            {
                cpuUpT = new byte[16]; cpuDuty = new byte[16]; gpuUpT = new byte[16]; gpuDuty = new byte[16];
                return false;
            }
            cpuUptRaw[i] = (byte)cUp;
            cpuDutyPct[i] = (byte)Math.Clamp(cDu / 2, 0, 100);
            gpuUptRaw[i] = (byte)gUp;
            gpuDutyPct[i] = (byte)Math.Clamp(gDu / 2, 0, 100);
        }
        cpuUpT = SqueezePlaceholders(cpuUptRaw, cpuDutyPct, out cpuDuty);
        gpuUpT = SqueezePlaceholders(gpuUptRaw, gpuDutyPct, out gpuDuty);
        return true;
    }

    /// <summary>
    /// Copies segments in order until the first 255 and drops every 0-temperature segment after the
    /// first, then pads to 16 with 255 and the last kept duty. For example, temps 0,0,45,60,255…
    /// with duties 0,0,30,50 → temps 0,45,60,255… and duties 0,30,50,50…. If the first temperature
    /// is 255, all temps become 255 and all duties 0.
    /// </summary>
    private static byte[] SqueezePlaceholders(byte[] temps, byte[] duties, out byte[] squeezedDuties)
    {
        var t = new byte[16]; var d = new byte[16];
        var len = 0; var zeroCopied = false;
        for (var i = 0; i < 16 && len < 16; i++)
        {
            if (temps[i] == 255) break;
            if (temps[i] == 0)
            {
                if (zeroCopied) continue;        // 只保留第一个 0 温度段
                zeroCopied = true;
            }
            t[len] = temps[i]; d[len] = duties[i]; len++;
        }
        var fallback = len > 0 ? d[len - 1] : (byte)0;
        for (var i = len; i < 16; i++) { t[i] = 255; d[i] = fallback; }
        squeezedDuties = d;
        return t;
    }

    // ---------- 内部 ----------

    private static bool TableMatches(byte[] cpuUp, byte[] cpuDown, byte[] cpuDuty, byte[] gpuUp, byte[] gpuDown, byte[] gpuDuty, int maxDuty, int ctrl)
    {
        // Returns false at the first difference or failed read. GPU duty is compared only for
        // segments 0..12, matching what gets written, then both maximum-duty registers and the
        // control byte are checked.
        for (var i = 0; i < 16; i++)
        {
            if (!TryRead(CpuUptBase + i, out var v) || v != cpuUp[i]) return false;
            if (!TryRead(CpuDowntBase + i, out v) || v != cpuDown[i]) return false;
            if (!TryRead(CpuDutyBase + i, out v) || v != cpuDuty[i]) return false;
            if (!TryRead(GpuUptBase + i, out v) || v != gpuUp[i]) return false;
            if (!TryRead(GpuDowntBase + i, out v) || v != gpuDown[i]) return false;
        }
        for (var i = 0; i < 13; i++)
            if (!TryRead(GpuDutyBase + i, out var v) || v != gpuDuty[i]) return false;
        if (!TryRead(GpuMax1, out var max1) || max1 != maxDuty) return false;
        if (!TryRead(GpuMax2, out var max2) || max2 != maxDuty) return false;
        if (!TryRead(TableCtrl, out var c) || c != ctrl) return false;
        return true;
    }

    /// <summary>3 秒内重复下发同一张表时跳过。</summary>
    private static DateTime _lastAppliedAt = DateTime.MinValue;
    /// <summary>
    /// Empty until the first successful write or match; it and _lastAppliedAt are read and written
    /// only in TryApplyLocked, under _writeGate.
    /// </summary>
    private static string _lastSignature = string.Empty;

    /// <summary>串行化风扇表写入。</summary>
    private static readonly SemaphoreSlim _writeGate = new(1, 1);

    /// <summary>
    /// A running maximum makes the bytes non-decreasing even when percents drop, for example 0, 30,
    /// 25, 50, 120 → 0, 60, 60, 100, 200.
    /// </summary>
    private static byte[] NormalizeDuty(int[] percents)
    {
        // 百分比 ×2 转成字节值，并保持逐段单调不减。
        var bytes = new byte[16];
        var prev = 0;
        for (var i = 0; i < 16; i++)
        {
            var dutyByte = Math.Clamp(percents[i], 0, 100) * 2;
            prev = Math.Max(prev, dutyByte);
            bytes[i] = (byte)prev;
        }
        return bytes;
    }

    /// <summary>
    /// Index 0 is left 0 for the caller. A 0xFF rising threshold yields 0xFF without advancing the
    /// running value, and a 0 threshold yields 0 and resets it. For example, rising 0, 45, 51, 56,
    /// 62, 0xFF → falling 0, 37, 43, 51, 57, 0xFF; the running maximum keeps values non-decreasing,
    /// and the min keeps each at or below its rising threshold.
    /// </summary>
    private static byte[] BuildDown(byte[] upt)
    {
        var down = new byte[16];
        var running = 0;
        for (var i = 1; i < 16; i++)
        {
            if (upt[i] == 0xFF) { down[i] = 0xFF; continue; }
            // 回差：55℃ 及以下 8℃，其余 5℃；结果单调不减且不超过 UpT。
            var diff = upt[i] <= 55 ? 8 : 5;
            var v = Math.Max(running, upt[i] - diff);
            v = Math.Max(0, Math.Min(v, upt[i]));
            down[i] = (byte)v;
            running = v;
        }
        return down;
    }


    /// <summary>
    /// Tries the ACPI driver, then TryReadByteStable with the argument 3. Value is -1 when both
    /// fail, so it never equals a byte in read-back comparisons.
    /// </summary>
    private static bool TryRead(int address, out int value)
    {
        if (AcpiDriverEc.TryReadByte(address, out var kernelValue)) { value = kernelValue; return true; }
        if (EcPortIo.TryReadByteStable(address, out var port, out var detail, 3)) { value = port; return true; }
        value = -1; return false;
    }

    /// <summary>
    /// Port I/O is attempted only when the ACPI driver write returns false.
    /// </summary>
    private static bool TryWrite(int address, int value)
    {
        return AcpiDriverEc.TryWriteByte(address, value)
            || EcPortIo.TryWriteByte(address, value);
    }
}
