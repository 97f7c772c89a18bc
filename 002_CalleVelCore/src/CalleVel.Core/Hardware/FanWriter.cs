/*
 * Drives the two fan targets at 0xC83C/0xC83D and the takeover bits 0x02 and 0x08 of mask byte
 * 0xB20 through whichever embedded-controller channel accepts the write. Candidate channels are
 * tried in order, with a fall back to the next on failure. Public entry points take WriteGate and
 * delegate to private Core methods, so a Core method calling another Core method stays inside the
 * same lock. Each success records its channel in _preferred, which reorders later candidate lists
 * when the vendor channel is off. Handing fans back to firmware works in steps: snapshot the old
 * state, optionally pre-spin, clear bits and targets, verify, and restore the snapshot if
 * verification fails. FanEcVerifyStore separately persists a per-series verification flag in a
 * small key=value file.
 */
namespace CalleVel.Hardware;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// 风扇控制：写风扇目标字段（<c>0xC83C</c>/<c>0xC83D</c>，0~68）与接管掩码 <c>0xB20</c> bit1/bit3。
/// 按候选通道（厂商 EC / SMU-EC(LPC) / ACPI-EC）依次尝试，某通道失败时回退到下一个。
/// </summary>
internal static class FanWriter
{
    /// <summary>交回固件后的回读确认观察窗：持续检查 13 转速，不只看瞬时值。</summary>
    private const int HealthyConfirmWindowMs = 3000;

    /// <summary>观察窗内低于此转速的采样计为怠速采样。</summary>
    private const int IdleFloorRpm = 800;

    /// <summary>交回固件前预热：13 当前转速低于此值时先把目标提到 50%。</summary>
    private const int PreSpinBelowRpm = 1200;

    /// <summary>预热目标百分比（34 units = 50%）。</summary>
    private const int PreSpinPercent = 50;

    /// <summary>预热保持时间：写目标后等 EC 响应再交回。</summary>
    private const int PreSpinHoldMs = 1200;

    /// <summary>零转速但温度低于此值时视为正常低温停转，不告警。</summary>
    private const int LowTempIdleC = 45;

    /// <summary>零转速但温度高于或等于此值时判为异常（未接管 / 风扇堵转）并写 ERR 日志。</summary>
    private const int HotNoSpinC = 55;

    /// <summary>
    /// 为 true 时候选通道优先使用厂商 EC 远程通道（0x2E/0x2F），读掩码也先走厂商 EC。
    /// </summary>
    private static volatile bool _vendorEnabled;

    /// <summary>
    /// 启用厂商 EC 通道，之后风扇读写优先经由该通道。
    /// </summary>
    internal static void EnableVendorChannel() { _vendorEnabled = true; }

    /// <summary>
    /// Read without taking WriteGate. Reports the channel of the last successful target, mask or
    /// release write, or None before any success.
    /// </summary>
    internal static FanWriteChannel PreferredChannel => _preferred;

    /// <summary>
    /// 同时写入两个风扇目标（0xC83C/0xC83D）。写 0 目标前要求接管掩码 bit1/bit3 已清（先交回固件再写）。
    /// 按候选通道依次尝试，失败的通道会尝试把风扇交回固件。
    /// </summary>
    /// <param name="fan1Units">FAN1 目标（0~68）。</param>
    /// <param name="fan2Units">FAN2 目标。</param>
    /// <param name="detail">成功 = 实际写入的通道标识 + 写入详情；失败 = 逐通道原因。</param>
    private static bool TrySetFanTargetsCore(int fan1Units, int fan2Units, out string detail, bool allowAcpiEc = true)
    {
        detail = "";
        // Out-of-range units are clamped rather than rejected: -5 becomes 0 and 100 becomes 68, so
        // 34 units is half of full scale.
        int a1 = Math.Clamp(fan1Units, 0, 68);
        int a2 = Math.Clamp(fan2Units, 0, 68);
        // 写 0 目标前只看 B20 bit1/bit3（接管/手动位）是否仍置位。
        if (a1 == 0 || a2 == 0)
        {
            // The guard applies when either fan gets 0 and the mask is readable. 0x0A tests bit1
            // (0x02) and bit3 (0x08), so mask 0x08 refuses the write and 0x04 lets it through. If
            // no channel can read the mask, the guard is skipped and the write proceeds.
            if (TryReadMask(out int mask, out _) && (mask & 0x0A) != 0)
            {
                detail = $"拒绝写 0 目标：接管掩码仍为 0x{mask:X2}（先交回固件再写）";
                // A refusal is logged as an error and no channel is tried.
                Logger.WriteError("[fan] " + detail);
                return false;
            }
        }
        // Candidates is a lazy iterator, so vendor readiness is checked when the loop reaches it.
        // The first channel on which both writes succeed ends the loop.
        foreach (var ch in Candidates(allowAcpiEc))
        {
            if (TryWriteTargetsOn(ch, a1, a2, out var d))
            {
                _preferred = ch;
                // On success, detail keeps only the winning channel's text and drops earlier
                // failures.
                detail = $"通道={ChannelName(ch)} · {d}";
                return true;
            }
            // Failures accumulate per channel, separated by " | ", and are only returned if no
            // channel succeeds.
            detail += (detail.Length == 0 ? "" : " | ") + ChannelName(ch) + "失败：" + d;
            // 该通道失败后清掉可能残留的接管位/目标
            try
            {
                // Before moving on, the failed channel is pushed back toward firmware control so a
                // partial write does not leave a fan held. Exceptions here are swallowed so the
                // next candidate is still tried.
                if (ch == FanWriteChannel.VendorEc)
                {
                    if (ObtazaVendorEc.TryReadByte(0xB20, out var b))
                    {
                        // Only bits 0x0A are cleared and the other bits of 0xB20 are written back
                        // unchanged, e.g. 0x1B becomes 0x11.
                        ObtazaVendorEc.TryWriteByte(0xB20, (byte)(b & ~0x0A));
                        ObtazaVendorEc.TryWriteByte(0xC83C, 0);
                        ObtazaVendorEc.TryWriteByte(0xC83D, 0);
                    }
                }
                else if (ch == FanWriteChannel.AcpiEc) EcPortIo.TryRestoreFanFirmwareAcpi(out _);
                else EcLpcIo.TryRestoreFanFirmware(out _);
            }
            catch { }
        }
        return false;
    }

    /// <summary>读取接管掩码 0xB20：厂商 EC（已启用且就绪时）→ ACPI-EC → LPC。</summary>
    internal static bool TryReadMask(out int mask, out string detail)
    {
        mask = -1;
        // The vendor path is used only when it is enabled and already ready. Unlike Candidates, it
        // does not call EnsureReady. A single vendor read suffices, while ACPI and LPC each
        // request stableReads: 3. mask stays -1 if all three fail.
        if (_vendorEnabled && ObtazaVendorEc.IsReady && ObtazaVendorEc.TryReadByte(0xB20, out var v))
        {
            mask = v;
            detail = $"厂商EC 0xB20=0x{v:X2}";
            return true;
        }
        if (EcPortIo.TryReadByteStable(0xB20, out var acpiMask, out _, stableReads: 3))
        {
            mask = acpiMask;
            detail = $"ACPI 0xB20=0x{acpiMask:X2}";
            return true;
        }
        if (EcLpcIo.TryReadByteStable(0xB20, out var lpcMask, out _, stableReads: 3))
        {
            mask = lpcMask;
            detail = $"LPC 0xB20=0x{lpcMask:X2}";
            return true;
        }
        detail = "三个通道都读不到 0xB20";
        return false;
    }

    /// <summary>
    /// 写接管掩码 0xB20 的 bit1/bit3。厂商 EC 通道写后回读确认，并在 120ms 后再次确认接管位未被收回。
    /// </summary>
    private static bool TrySetManualMaskCore(bool bit1, bool bit3, out string detail, bool allowAcpiEc = true)
    {
        detail = "";
        // Candidate order and the ACPI exclusion match TrySetFanTargetsCore, but here a failed
        // channel gets no cleanup.
        foreach (var ch in Candidates(allowAcpiEc))
        {
            bool ok;
            string d;
            if (ch == FanWriteChannel.VendorEc)
            {
                // target stays -1 when the current mask cannot be read, and the detail then
                // reports it as unreadable.
                int target = -1;
                string taken = "";
                if (ObtazaVendorEc.TryReadByte(0xB20, out var cur))
                {
                    // Read-modify-write keeps the other bits: with cur 0x05, bit1 set and bit3
                    // clear, want is (0x05 & ~0x0A) | 0x02 = 0x07.
                    byte want = (byte)((cur & ~0x0A) | (bit1 ? 0x02 : 0) | (bit3 ? 0x08 : 0));
                    target = want;
                    // Success needs the write plus a readback whose 0x0A bits equal the wanted
                    // ones; the other bits may differ.
                    ok = ObtazaVendorEc.TryWriteByte(0xB20, want)
                         && ObtazaVendorEc.TryReadByte(0xB20, out var rb)
                         && (rb & 0x0A) == (want & 0x0A);
                    if (ok)
                    {
                        // The second read 120ms later catches the controller taking the bits back
                        // shortly after the write. If they changed, this channel counts as failed.
                        Thread.Sleep(120);
                        bool stillHeld = ObtazaVendorEc.TryReadByte(0xB20, out var rb2) && (rb2 & 0x0A) == (want & 0x0A);
                        taken = stillHeld ? "" : " · 接管位被收回";
                        ok = stillHeld;
                    }
                }
                else
                {
                    ok = false;
                }
                d = $"厂商EC 0xB20 目标=0x{(target < 0 ? "读不到" : target.ToString("X2"))} · 回读确认={ok}{taken}";
            }
            else if (ch == FanWriteChannel.AcpiEc)
            {
                // The ACPI helper does its own write and readback; a readBack below 0 means the
                // byte could not be read.
                ok = EcPortIo.TryWriteAcpiFanManualMask(bit1, bit3, out var readBack, out d);
                d = $"ACPI 0xB20 回读=0x{(readBack < 0 ? "读不到" : readBack.ToString("X2"))} · {d}";
            }
            else
            {
                // The SMU-EC/LPC path returns only success and its own detail, with no readback
                // value here.
                ok = SmuEcAccess.TryWriteManualMask(bit1, bit3, out d);
            }
            if (ok)
            {
                _preferred = ch;
                detail = $"通道={ChannelName(ch)} · {d}";
                return true;
            }
            detail += (detail.Length == 0 ? "" : " | ") + ChannelName(ch) + "失败：" + d;
        }
        return false;
    }

    /// <summary>
    /// 读取风扇转速单位（0xC834/0xC835）：先 ACPI-EC，失败再 LPC。
    /// </summary>
    internal static bool TryReadRpmUnits(out int fan1Units, out int fan2Units, out string detail)
    {
        fan1Units = -1;
        fan2Units = -1;
        // Both bytes must come from the same path. If either ACPI read fails, both are reread over
        // LPC rather than mixing sources; both units stay -1 on total failure.
        var acpiA = EcPortIo.TryReadByteStable(0xC834, out var a1, out var acpiA1, stableReads: 3);
        var acpiB = EcPortIo.TryReadByteStable(0xC835, out var a2, out var acpiA2, stableReads: 3);
        if (acpiA && acpiB) { fan1Units = a1; fan2Units = a2; detail = $"ACPI 0xC834=0x{a1:X2}（{acpiA1}）· 0xC835=0x{a2:X2}（{acpiA2}）"; return true; }

        var lpcA = EcLpcIo.TryReadByteStable(0xC834, out var l1, out var lpcA1, stableReads: 3);
        var lpcB = EcLpcIo.TryReadByteStable(0xC835, out var l2, out var lpcA2, stableReads: 3);
        if (lpcA && lpcB) { fan1Units = l1; fan2Units = l2; detail = $"LPC 0xC834=0x{l1:X2}（{lpcA1}）· 0xC835=0x{l2:X2}（{lpcA2}）"; return true; }

        detail = $"ACPI 读失败（{(acpiA ? "0xC834 ok" : "0xC834 " + acpiA1)}）· LPC 读失败（{(lpcA ? "ok" : lpcA1)}）";
        return false;
    }

    /// <summary>
    /// 单通道写风扇目标（0xC83C FAN1、0xC83D FAN2）。
    /// 厂商 EC 通道先解锁 ECRAM，写后回读一致才算成功。
    /// </summary>
    private static bool TryWriteTargetsOn(FanWriteChannel channel, int fan1Units, int fan2Units, out string detail)
    {
        detail = "";
        if (channel == FanWriteChannel.VendorEc)
        {
            // ECRAM must be unlocked first; if unlocking fails, neither target is written.
            if (!ObtazaVendorEc.TryUnlockEcRam(out var unlockDetail))
            { detail = $"厂商EC 解锁失败（{unlockDetail}）"; return false; }
            // Each fan is written and read back separately. The second write is attempted even if
            // the first did not verify, so a partial update is possible and shows in detail.
            var n = ObtazaVendorEc.TryWriteByte(0xC83C, (byte)fan1Units)
                    && ObtazaVendorEc.TryReadByte(0xC83C, out var rb1) && rb1 == (byte)fan1Units;
            var n2 = ObtazaVendorEc.TryWriteByte(0xC83D, (byte)fan2Units)
                     && ObtazaVendorEc.TryReadByte(0xC83D, out var rb2) && rb2 == (byte)fan2Units;
            detail = $"厂商EC 0xC83C={fan1Units}（回读={(n ? "一致" : "不一致/读不到")}） · 0xC83D={fan2Units}（回读={(n2 ? "一致" : "不一致/读不到")}） · {unlockDetail}";
            return n && n2;
        }
        if (channel == FanWriteChannel.AcpiEc)
        {
            var a1ok = EcPortIo.TryWriteAcpiFanTarget(0xC83C, fan1Units, out var a1b);
            // LastAcpiWriteTrace holds only the latest write's trace. It is therefore captured
            // right after each call, before the next write replaces it.
            var a1t = EcPortIo.LastAcpiWriteTrace;
            var a2ok = EcPortIo.TryWriteAcpiFanTarget(0xC83D, fan2Units, out var a2b);
            var a2t = EcPortIo.LastAcpiWriteTrace;
            detail = $"ACPI 0xC83C={fan1Units}（回读 {(a1b < 0 ? "读不到" : a1b.ToString())} · {a1t}） · 0xC83D={fan2Units}（回读 {(a2b < 0 ? "读不到" : a2b.ToString())} · {a2t}）";
            return a1ok && a2ok;
        }
        // This path writes both bytes through SmuEcAccess with no readback here; success needs
        // both writes to report true.
        bool a1ok2 = SmuEcAccess.TryWriteEc(0xC83C, (byte)fan1Units, out var s1);
        bool a2ok2 = SmuEcAccess.TryWriteEc(0xC83D, (byte)fan2Units, out var s2);
        detail = $"LPC 0xC83C={fan1Units}（{s1}）· 0xC83D={fan2Units}（{s2}）";
        return a1ok2 && a2ok2;
    }

    /// <summary>写风扇目标（允许 ACPI-EC 通道）。</summary>
    internal static bool TrySetFanTargets(int fan1Units, int fan2Units, out string detail)
    {
        // WriteGate serializes every target, mask and release write, so channel probing and
        // cleanup from two callers cannot interleave.
        lock (WriteGate)
            return TrySetFanTargetsCore(fan1Units, fan2Units, out detail, allowAcpiEc: true);
    }

    /// <summary>
    /// 强冷专用写目标：厂商 EC 通道启用时不使用 ACPI-EC 通道。
    /// </summary>
    internal static bool TrySetFanTargetsForBoost(int fan1Units, int fan2Units, out string detail)
    {
        // allowAcpiEc false drops ACPI-EC only while the vendor channel is enabled; otherwise
        // Candidates still offers it.
        lock (WriteGate)
            return TrySetFanTargetsCore(fan1Units, fan2Units, out detail, allowAcpiEc: false);
    }

    /// <summary>
    /// Mask counterpart of TrySetFanTargetsForBoost, with the same ACPI-EC exclusion rule.
    /// </summary>
    internal static bool TrySetManualMaskForBoost(bool bit1, bool bit3, out string detail)
    {
        lock (WriteGate)
            return TrySetManualMaskCore(bit1, bit3, out detail, allowAcpiEc: false);
    }

    /// <summary>写接管掩码 0xB20 bit1/bit3（允许 ACPI-EC 通道）。</summary>
    internal static bool TrySetManualMask(bool bit1, bool bit3, out string detail)
    {
        lock (WriteGate)
            return TrySetManualMaskCore(bit1, bit3, out detail, allowAcpiEc: true);
    }

    /// <summary>
    /// 交回固件（EC 管风扇）：按候选通道清接管掩码与目标，随后在观察窗内回读确认；
    /// 未确认时尝试恢复交回前的目标与掩码。
    /// </summary>
    internal static bool TryReleaseToFirmware(out string detail, int cpuTempC = -1, int gpuTempC = -1)
    {
        // Temperatures default to -1, which JudgeZeroSpin treats as unreadable.
        lock (WriteGate)
            return TryReleaseToFirmwareCore(out detail, cpuTempC, gpuTempC);
    }

    /// <summary>
    /// 交回固件的真正实现。<paramref name="cpuTempC"/>/<paramref name="gpuTempC"/> 只用于诊断
    /// "交回 0 是否对应异常零转速"。
    /// </summary>
    private static bool TryReleaseToFirmwareCore(out string detail, int cpuTempC = -1, int gpuTempC = -1)
    {
        detail = "";
        // The snapshot is read over ACPI only. Targets are read only after a successful mask read,
        // and the later restore needs both targets at 0 or above.
        int preMask = -1, preTarget0 = -1, preTarget1 = -1;
        if (EcPortIo.TryReadByteStable(0xB20, out var pre, out _, stableReads: 3))
        {
            preMask = pre;
            EcPortIo.TryReadByteStable(0xC83C, out preTarget0, out _, stableReads: 3);
            EcPortIo.TryReadByteStable(0xC83D, out preTarget1, out _, stableReads: 3);
        }
        // 已被托管且转速偏低时先把目标提到 50% 再交回。
        PreSpinBeforeRelease(preMask);
        // ACPI-EC is always allowed here. The first channel that reports a release is the only one
        // used, even if its verification then fails.
        foreach (var ch in Candidates())
        {
            bool released;
            string channelDetail;
            if (ch == FanWriteChannel.VendorEc)
            {
                // The mask is cleared and confirmed first; targets are zeroed only after readback
                // shows bits 0x0A clear.
                var maskOk = ObtazaVendorEc.TryReadByte(0xB20, out var b)
                             && ObtazaVendorEc.TryWriteByte(0xB20, (byte)(b & ~0x0A))
                             && ObtazaVendorEc.TryReadByte(0xB20, out var r) && (r & 0x0A) == 0;
                var targetsOk = maskOk && ObtazaVendorEc.TryWriteByte(0xC83C, 0) && ObtazaVendorEc.TryWriteByte(0xC83D, 0);
                released = maskOk && targetsOk;
                channelDetail = $"厂商EC 先清掩码 0xB20{(maskOk ? "已清" : "清除失败")} · 再清目标 0xC83C/0xC83D{(targetsOk ? "已清" : "清除失败")}";
            }
            else if (ch == FanWriteChannel.AcpiEc)
            {
                released = EcPortIo.TryRestoreFanFirmwareAcpi(out channelDetail);
            }
            else
            {
                released = EcLpcIo.TryRestoreFanFirmware(out channelDetail);
            }
            if (!released)
            {
                detail += (detail.Length == 0 ? "" : " | ") + ChannelName(ch) + "失败：" + channelDetail;
                continue;
            }
            // A reported release makes this channel preferred before verification has run.
            _preferred = ch;
            // Verification samples RPM for about three seconds while WriteGate is still held.
            bool ok2 = VerifyReleased(ch, cpuTempC, gpuTempC, out var verifyDetail, out var minRpm, out var maxRpm, out var waited);
            string rpmPart = minRpm < 0 ? "读不到" : $"{minRpm}~{maxRpm} RPM";
            detail = $"通道={ChannelName(ch)} · {channelDetail} · 13={rpmPart}（等待 {waited:0.0}s）· {verifyDetail}";
            Logger.WriteLine($"[fan] 交回固件：先清掩码（{ExtractMaskPart(channelDetail)}）· 再清目标（{ExtractTargetPart(channelDetail)}）· 13={rpmPart} · 回读确认={(ok2 ? "✅" : "⚠\uFE0F 未确认")}");
            if (!ok2)
            {
                // 回读未确认：掩码位/目标没清干净，恢复交回前的接管状态
                Logger.WriteError($"[fan] ⚠\uFE0F 交回固件回读未确认（掩码位/目标没清干净 · 观察 {waited:0.0}s）⇒ 恢复接管（回写原 0xB20/目标）");
                bool reTakeOver = false;
                try
                {
                    // Restore runs only with a full snapshot. It re-enters WriteGate through the
                    // public wrappers, which a C# lock allows on the same thread. Example: preMask
                    // 0x0A gives bit1 and bit3 true, so both fans are retaken with their old
                    // targets.
                    if (preTarget0 >= 0 && preTarget1 >= 0)
                    {
                        bool targetsRestored = TrySetFanTargets(preTarget0, preTarget1, out _);
                        bool maskRestored = TrySetManualMask((preMask & 0x02) != 0, (preMask & 0x08) != 0, out _);
                        reTakeOver = targetsRestored && maskRestored;
                    }
                }
                catch { }
                // The note reports whether the restore worked, but the method still returns false.
                detail += $" · 低转速保护恢复={reTakeOver}";
            }
            return ok2;
        }
        // Reached only when no candidate reports a release; detail then lists each channel's
        // failure.
        return false;
    }

    /// <summary>
    /// 交回后检查：掩码 bit1/bit3 已清 + 目标读回 0，然后在观察窗内每 500ms 轮询 13 转速用于诊断。
    /// 不二次写入。
    /// </summary>
    /// <param name="minRpm">观察窗内最低 13 RPM（-1=全程读不到）</param>
    /// <param name="maxRpm">观察窗内最高 13 RPM</param>
    /// <param name="waitedSeconds">实际观察时长</param>
    private static bool VerifyReleased(FanWriteChannel channel, int cpuTempC, int gpuTempC,
        out string verifyDetail, out int minRpm, out int maxRpm, out double waitedSeconds)
    {
        minRpm = -1;
        maxRpm = -1;
        bool maskClean = false;
        bool targetsClean = false;
        // Each channel checks its own readback: vendor uses single reads, while ACPI and LPC
        // request three stable reads. Any failed read counts as not clean.
        if (channel == FanWriteChannel.VendorEc)
        {
            maskClean = ObtazaVendorEc.TryReadByte(0xB20, out var m0) && (m0 & 0x0A) == 0;
            var t0a = ObtazaVendorEc.TryReadByte(0xC83C, out var t0 );
            var t0b = ObtazaVendorEc.TryReadByte(0xC83D, out var t1 );
            targetsClean = t0a && t0b && t0 == 0 && t1 == 0;
        }
        else if (channel == FanWriteChannel.AcpiEc)
        {
            maskClean = EcPortIo.TryReadByteStable(0xB20, out var m, out _, stableReads: 3) && (m & 0x0A) == 0;
            var tA = EcPortIo.TryReadByteStable(0xC83C, out var v0, out _, stableReads: 3);
            var tB = EcPortIo.TryReadByteStable(0xC83D, out var v1, out _, stableReads: 3);
            targetsClean = tA && tB && v0 == 0 && v1 == 0;
        }
        else
        {
            maskClean = EcLpcIo.TryReadByteStable(0xB20, out var m, out _, stableReads: 3) && (m & 0x0A) == 0;
            var tA = EcLpcIo.TryReadByteStable(0xC83C, out var v0, out _, stableReads: 3);
            var tB = EcLpcIo.TryReadByteStable(0xC83D, out var v1, out _, stableReads: 3);
            targetsClean = tA && tB && v0 == 0 && v1 == 0;
        }

        long t = Environment.TickCount64;
        bool readAny = false;
        int minLowObs = 0;
        int lastRpm = -1;
        // Samples roughly every 500ms for at least HealthyConfirmWindowMs, about seven samples in
        // all. RPM never changes the return value.
        while (Environment.TickCount64 - t <= HealthyConfirmWindowMs)
        {
            int got = ReadWmiRpmForRelease();
            if (got >= 0)
            {
                readAny = true;
                // minRpm starts at -1, so the first readable sample sets both bounds.
                if (minRpm < 0 || got < minRpm) minRpm = got;
                if (got > maxRpm) maxRpm = got;
                lastRpm = got;
                // Samples below IdleFloorRpm are only counted for the detail; low speed after
                // release is left to firmware policy.
                if (got < IdleFloorRpm) minLowObs++;
            }
            Thread.Sleep(500);
        }
        waitedSeconds = (Environment.TickCount64 - t) / 1000.0;
        verifyDetail = $"掩码位已清={maskClean} · 目标0={targetsClean} · 13={(readAny ? $"{minRpm}~{maxRpm} RPM（低于怠速采样 {minLowObs} 次，归 EC 策略）" : "读不到")}";
        // Only the last readable sample is judged, so an early zero followed by spinning adds no
        // zero-speed note.
        verifyDetail += JudgeZeroSpin(lastRpm, cpuTempC, gpuTempC);
        // True only when the mask bits and both targets read back clean.
        return maskClean && targetsClean;
    }

    /// <summary>
    /// 13 = 0 时输出可区分的原因：温度够低（正常停转）vs 温度高（可能未接管/堵转），
    /// 零转速分支用于诊断。
    /// </summary>
    private static string JudgeZeroSpin(int lastRpm, int cpuTempC, int gpuTempC)
    {
        // A nonzero or unread (-1) last sample yields no note.
        if (lastRpm != 0) return "";
        // Temperatures at 0 or below count as unreadable, which covers the -1 defaults.
        bool cOk = cpuTempC  > 0;
        bool gOk = gpuTempC > 0;
        int hottest = Math.Max(cOk ? cpuTempC : -1, gOk ? gpuTempC : -1);
        string tempPart = $"CPU {(cOk ? cpuTempC + "℃" : "读不到")} / GPU {(gOk ? gpuTempC + "℃" : "读不到")}";
        // With both readings, both must be at or below LowTempIdleC; with only one, that one
        // decides. CPU 40 with GPU unreadable is a normal idle stop. CPU 50 / GPU 60 gives hottest
        // 60 and the error branch. CPU 50 / GPU 48 lands in the middle band, as does having
        // neither reading (hottest -1).
        bool coolBothOrKnown = cOk && gOk ? (cpuTempC <= LowTempIdleC && gpuTempC <= LowTempIdleC) : (hottest >= 0 && hottest <= LowTempIdleC);
        if (coolBothOrKnown)
            return $" · 零转速＝低温停转（{tempPart}，EC 正常策略）";
        else if (hottest >= HotNoSpinC)
        {
            // 只记日志，不自动重新接管
            Logger.WriteError($"[fan] ⚠\uFE0F 交回后零转速但温度不低（{tempPart}）⇒ 疑似未接管或风扇堵转；仅记录，⛔ 未自动抢回控制权");
            return $" · ⚠\uFE0F 零转速但温度 {hottest}℃ ⇒ 异常（未接管/堵转）";
        }
        return $" · 零转速 · {tempPart}（中间区间，仅记录）";
    }

    /// <summary>
    /// 交回固件前预热：B20 有接管位且 13 当前转速低于 <see cref="PreSpinBelowRpm"/> 时，
    /// 先把目标提到 <see cref="PreSpinPercent"/> 并等待 EC 响应，再继续交回流程。
    /// 预热写失败或读不到 13 时跳过，不影响交回主流程。
    /// </summary>
    private static void PreSpinBeforeRelease(int preMask)
    {
        try
        {
            // preMask -1 (snapshot unreadable) or no takeover bit means firmware already drives
            // the fans.
            if (preMask < 0 || (preMask & 0x0A) == 0) return;   // 没被托管，无需预热
            int rpm = ReadWmiRpmForRelease();
            if (rpm < 0 || rpm >= PreSpinBelowRpm) return;       // 读不到或转速已够高，无需预热
            // Calls the Core method directly because the caller already holds WriteGate; 34 is
            // half of the 68-unit maximum.
            if (!TrySetFanTargetsCore(34, 34, out var preDetail, allowAcpiEc: true))
            {
                Logger.WriteLine($"[fan] 交回前预热跳过：写目标失败（{preDetail}）");
                return;
            }
            Logger.WriteLine($"[fan] 交回前预热：13={rpm} RPM ⇒ 提到 {PreSpinPercent}% 保持气流，{PreSpinHoldMs}ms 后再交回（{preDetail}）");
            // This sleep holds WriteGate for PreSpinHoldMs so the fans can speed up before the
            // bits are cleared.
            Thread.Sleep(PreSpinHoldMs);
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[fan] 交回前预热失败（已忽略，继续交回）：{ex.Message}");
        }
    }

    /// <summary>读 WMI 风扇转速（两个风扇中较大者）用于交回前预热与观察窗；读不到返回 -1。</summary>
    private static int ReadWmiRpmForRelease()
    {
        try
        {
            // The WMI object is disposed after each read. A null object, a failed read or an
            // exception all map to -1.
            using var w = ObtazaWmi.TryCreate();
            // Taking the larger fan means one spinning fan is enough to skip pre-spin.
            if (w != null && w.TryReadFanSpeeds(out var f))
                return Math.Max(f.First, f.Second);
        }
        catch { }
        return -1;
    }

    private static string ExtractMaskPart(string channelDetail)
    {
        // Slices the vendor detail: "厂商EC 先清掩码 0xB20已清 · 再清目标 0xC83C/0xC83D已清" yields "先清掩码
        // 0xB20已清". Text from other channels lacks the marker and is returned whole.
        int i = channelDetail.IndexOf("先清掩码", StringComparison.Ordinal);
        if (i < 0) return channelDetail;
        int j = channelDetail.IndexOf("· 再清目标", i, StringComparison.Ordinal);
        return j >= 0 ? channelDetail.Substring(i, j - i).TrimEnd(' ') : channelDetail.Substring(i);
    }

    private static string ExtractTargetPart(string channelDetail)
    {
        // For the same vendor text this returns "再清目标 0xC83C/0xC83D已清"; other text is returned
        // whole.
        int i = channelDetail.IndexOf("再清目标", StringComparison.Ordinal);
        return i >= 0 ? channelDetail.Substring(i) : channelDetail;
    }

    /// <summary>
    /// 候选写入通道：厂商 EC 启用时为 厂商 EC（就绪时）→ SMU-EC → ACPI-EC（允许时）；
    /// 否则按上次成功的通道排序 SMU-EC / ACPI-EC。
    /// </summary>
    private static IEnumerable<FanWriteChannel> Candidates(bool allowAcpiEc = true)
    {
        // When enabled, the vendor channel is offered only if EnsureReady succeeds at that point
        // in enumeration, and SMU-EC always follows it.
        if (_vendorEnabled)
        {
            if (ObtazaVendorEc.EnsureReady())
                yield return FanWriteChannel.VendorEc;
            yield return FanWriteChannel.SmuEcLpc;
            if (allowAcpiEc)
                yield return FanWriteChannel.AcpiEc;
            yield break;
        }
        // Without the vendor channel, both remaining channels are always offered, ordered by the
        // last success; any value other than SmuEcLpc puts ACPI-EC first.
        if (_preferred == FanWriteChannel.SmuEcLpc)
        {
            yield return FanWriteChannel.SmuEcLpc;
            yield return FanWriteChannel.AcpiEc;
        }
        else
        {
            yield return FanWriteChannel.AcpiEc;
            yield return FanWriteChannel.SmuEcLpc;
        }
    }

    /// <summary>
    /// Used in every detail string and log line; None and unknown values both map to "None".
    /// </summary>
    internal static string ChannelName(FanWriteChannel channel) => channel switch
    {
        FanWriteChannel.AcpiEc => "ACPI-EC",
        FanWriteChannel.SmuEcLpc => "SMU-EC(=LPC)",
        FanWriteChannel.VendorEc => "厂商驱动(0x2E/0x2F)",
        _ => "None",
    };

    /// <summary>
    /// Written only by Core methods, which run under WriteGate.
    /// </summary>
    private static FanWriteChannel _preferred = FanWriteChannel.None;
    private static readonly object WriteGate = new();
}

/// <summary>
/// 风扇 EC 验证标记持久化（%APPDATA%\MechrevoLite\fan_ec_verified.cfg）。
/// 先查本系列键（_30/_40），也认旧共享键（向后兼容已有标记文件）。
/// 结果按系列缓存在内存中。
/// </summary>
internal static class FanEcVerifyStore
{
    /// <summary>
    /// Accepted for both series on read, while Save only ever writes the _30 or _40 suffixed key.
    /// </summary>
    private const string SharedKey = "fan_ec_verified";

    /// <summary>
    /// null means not yet loaded. After the first Load or a successful Save, the value comes from
    /// memory without rereading the file.
    /// </summary>
    private static bool? _cached30;
    private static bool? _cached40;

    /// <summary>
    /// The file sits in a CalleVel folder under the roaming application-data directory.
    /// </summary>
    private static string ConfigPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalleVel", "fan_ec_verified.cfg");

    /// <summary>读布尔配置文件（本系列键或旧共享键为 1 即视为已验证）。</summary>
    internal static bool Load(bool is30Series)
    {
        // A cached false is kept as well, so a marker added to the file later is not seen until
        // Save updates the cache.
        var cached = is30Series ? _cached30 : _cached40;
        if (cached != null) return cached.Value;

        var result = false;
        try
        {
            var path = ConfigPath();
            if (!File.Exists(path)) result = false;
            else
            {
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    // Lines are trimmed; blank lines and "#" lines are skipped, as are lines whose
                    // "=" is missing or first.
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    var eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var key = line.Substring(0, eq).Trim();
                    var val = line.Substring(eq + 1).Trim();
                    // Only the exact trimmed value "1" counts; "true" or "01" do not.
                    if (val != "1") continue;
                    // The shared key validates either series, but suffixed keys only their own, so
                    // fan_ec_verified_40=1 leaves the 30-series result false.
                    if (key == SharedKey) { result = true; break; }
                    if (is30Series && key == SharedKey + "_30") { result = true; break; }
                    if (!is30Series && key == SharedKey + "_40") { result = true; break; }
                }
            }
        }
        catch
        {
            // Read errors count as not verified and are cached like any other result.
            result = false;
        }
        if (is30Series) _cached30 = result; else _cached40 = result;
        return result;
    }

    /// <summary>写布尔配置文件（本系列键）并更新缓存。</summary>
    internal static bool Save(bool is30Series, bool verified, out string detail)
    {
        detail = "";
        try
        {
            var path = ConfigPath();
            var dir = Path.GetDirectoryName(path) ?? "";
            if (dir.Length > 0) Directory.CreateDirectory(dir);
            var key = is30Series ? SharedKey + "_30" : SharedKey + "_40";
            var content =
                "# L-Welvolin fan EC verification (written by a verification command only)\n" +
                $"{key}={(verified ? "1" : "0")}\n";
            // The whole file is replaced with a single key, so the other series' key and the
            // shared key are removed from disk.
            File.WriteAllText(path, content);
            // The cache is updated only after the write succeeds.
            if (is30Series) _cached30 = verified; else _cached40 = verified;
            detail = $"{path} ⇒ {key}={(verified ? "1" : "0")}";
            return true;
        }
        catch (Exception ex)
        {
            detail = $"写配置失败：{ex.GetType().Name} {ex.Message}";
            return false;
        }
    }

    internal static string GetConfigPath() => ConfigPath();

    /// <summary>
    /// Checks only that the file exists, not that it holds a verified value.
    /// </summary>
    internal static bool MarkerExists()
    {
        try { return File.Exists(ConfigPath()); }
        catch { return false; }
    }

    /// <summary>
    /// 仅写当前系列 marker 为 verified，不验证风扇写入链路；结果只记日志。
    /// </summary>
    internal static bool MarkVerifiedFromTest(bool is30Series, out string detail)
    {
        // Writes the marker without testing any fan channel; success or failure is only logged.
        var ok = Save(is30Series, verified: true, out detail);
        if (ok)
            Logger.WriteLine($"[fan] ✅ 已写入验证标记（重启 LM 后放开风扇曲线/强冷 UI）· {detail}");
        else
            Logger.WriteLine($"[fan] ⚠\uFE0F 验证标记写入失败（UI 仍保持隐藏）· {detail}");
        return ok;
    }
}
