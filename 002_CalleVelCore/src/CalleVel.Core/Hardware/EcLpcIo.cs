/*
 * Reads and writes single bytes of embedded-controller memory through an index/data port pair. It
 * uses a PawnIO module that is loaded lazily from an embedded resource, and it falls back to
 * I2ecInpOut when a PawnIO port call returns false. Each EC byte read or write takes the
 * process-wide Gate lock and a named system mutex, then runs SelectSlot and the sub-register
 * sequence of ReadByteCore or WriteByteCore. Writes must pass an address and value whitelist, are
 * read back for verification, and leave a port-level trace. Low-level failures are recorded as
 * soft failures and counted. Three failed transactions in a row, an exception from a port call, or
 * a write to a non-whitelisted address poison the channel, after which all I/O is refused.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using PawnIO;

namespace CalleVel.Hardware;

internal static class EcLpcIo
{
    internal const ulong SlotZero = 0;
    internal const ulong SlotOne = 1;
    internal const ulong DefaultSlot = 1;

    /// <summary>
    /// Slot 0 maps to index port 0x2E, and slot 1 (or any other nonzero value) maps to 0x4E. The
    /// data port is always the next port up, so slot 1 uses 0x4E/0x4F.
    /// </summary>
    internal static ushort IndexPortFor(ulong slot) => (ushort)(slot == 0 ? 0x2E : 0x4E);
    internal static ushort DataPortFor(ulong slot) => (ushort)(IndexPortFor(slot) + 1);

    /// <summary>
    /// These are the sub-registers behind the index/data pair. 0x11 and 0x10 take the high and low
    /// bytes of a 16-bit EC address, and 0x12 then reads or writes the byte at that address.
    /// </summary>
    private const byte SubRegAddressHigh = 0x11;
    private const byte SubRegAddressLow = 0x10;
    private const byte SubRegData = 0x12;

    private const string ModuleResourceName = "LWelvolin.LpcIO.bin";
    /// <summary>
    /// Named system mutex, waited on for at most TimeoutMs per transaction, so that other processes
    /// opening the same name cannot interleave their port sequences with this one.
    /// </summary>
    private const string MutexName = @"Global\Access_ISABUS.HTP.Method";
    internal const int TimeoutMs = 250;

    /// <summary>
    /// Only these three addresses, plus the keyboard brightness register, pass the TryWriteByte
    /// whitelist.
    /// </summary>
    internal const int Fan1TargetAddress = 0xC83C;
    internal const int Fan2TargetAddress = 0xC83D;
    internal const int FanManualMaskAddress = 0x0B20;
    /// <summary>
    /// Largest value TryWriteFanTarget accepts; anything outside 0..68 is refused before any I/O.
    /// </summary>
    internal const int FanTargetMaxUnits100Rpm = 68;
    /// <summary>
    /// Bit 1 (0x02) and bit 3 (0x08) of the byte at 0xB20 are the per-fan manual bits handled by
    /// TryWriteFanManualMask. ManualMaskBits is their union.
    /// </summary>
    private const int ManualMaskBits = 0x0A;
    private const int ManualMaskBitFan1 = 0x02;
    private const int ManualMaskBitFan2 = 0x08;
    /// <summary>
    /// TryUnlockEcRam sets bit 7 of this byte, and TryRestoreEcUnlockRegister can put the saved
    /// value back.
    /// </summary>
    internal const int EcUnlockAddress = 0x1060;
    private const int EcUnlockBit = 0x80;
    internal const int KeyboardBrightnessAddress = 0x1807;
    /// <summary>
    /// Values written to the index port. 0x2E precedes writing a sub-register number to the data
    /// port, and 0x2F precedes the data-port access to that sub-register.
    /// </summary>
    private const byte EcCmdSetIndex = 0x2E;
    private const byte EcCmdAccessData = 0x2F;

    /// <summary>
    /// Slot chosen by the latest successful SelectSlot. EcWriteIndex and EcReadIndex derive their
    /// ports from it, so SelectSlot must run before them in every transaction.
    /// </summary>
    private static ulong _lastSlotUsed = 1;

    /// <summary>
    /// Gate serializes every transaction within this process, while the named mutex covers other
    /// processes. _pawn is assigned only after a fully successful module load.
    /// </summary>
    private static readonly object Gate = new();
    private static PawnIO.PawnIOWrapper? _pawn;
    private static string _loadFailure = "";
    private static string _poisonReason = "";
    private static bool _loadAttempted;
    /// <summary>
    /// Once _poisoned is set, nothing in this class clears it. Every later read, write or raw port
    /// call then fails immediately and reports _poisonReason.
    /// </summary>
    private static bool _poisoned;
    /// <summary>
    /// Count of successful port operations, shown by DescribeChannel.
    /// </summary>
    private static int _ioCount;

    /// <summary>
    /// _ioTraceEnabled is true only inside TryWriteByteOperation, so LastWriteTrace holds the
    /// port-level log of the most recent write operation only.
    /// </summary>
    private static bool _ioTraceEnabled;
    private static readonly StringBuilder _ioTrace = new();
    /// <summary>
    /// Result and Win32 error of the most recent port operation, updated after the PawnIO attempt
    /// and again if the fallback succeeds.
    /// </summary>
    internal static bool LastIoctlOk { get; private set; }
    internal static int LastIoctlError { get; private set; }
    internal static string LastWriteTrace { get { lock (Gate) return _ioTrace.ToString(); } }
    internal static bool IsPoisoned { get { lock (Gate) return _poisoned; } }

    /// <summary>
    /// Failed read and write transactions in a row count toward this limit. Reaching 3 poisons the
    /// channel, and any success resets the count to 0.
    /// </summary>
    internal const int MaxConsecutiveReadFailures = 3;
    private static int _consecutiveReadFailures;
    private static string _lastReadFailure = "";
    /// <summary>
    /// Holds the message of the latest low-level failure until NoteReadOutcome moves it into
    /// _lastReadFailure.
    /// </summary>
    private static string _pendingSoftFailure = "";
    internal static string LastReadFailure { get { lock (Gate) return _lastReadFailure; } }

    /// <summary>
    /// Builds a status line under Gate. The checks run in priority order: poisoned, never
    /// attempted, load failed, then loaded. The failure-count suffix is added only while at least
    /// one failure is pending.
    /// </summary>
    internal static string DescribeChannel()
    {
        lock (Gate)
        {
            if (_poisoned) return $"⛔ 已中毒 ⇒ 后续拒绝一切 I/O（原因：{_poisonReason}）";
            if (!_loadAttempted) return "· 尚未尝试（惰性装载：只在真要读 LPC EC 时才装载模块）";
            if (_pawn is null || !_pawn.IsModuleLoaded) return $"⛔ 模块未装载（{_loadFailure}）";
            string s = $"✅ 模块已装载（LpcIO · 支持 slot 0 = 0x2E/0x2F 与 slot 1 = 0x4E/0x4F · 同一套子寄存器语义 · 最近一次事务用 slot {_lastSlotUsed}（0x{IndexPortFor(_lastSlotUsed):X2}/0x{DataPortFor(_lastSlotUsed):X2}） · 子寄存器白名单仅 0x10/0x11/0x12）· 已发 Execute {_ioCount} 次";
            if (_consecutiveReadFailures > 0)
                s += $" · ⚠️ 当前已**连续读失败** {_consecutiveReadFailures}/{MaxConsecutiveReadFailures} 次（⭐ 达到 {MaxConsecutiveReadFailures} 次才升级为全局中毒 ⇒ ⭐ 未达上限说明只是**个别地址**不响应 ✅）";
            return s;
        }
    }

    /// <summary>
    /// Opens and disposes its own wrapper just to report the Connect result, leaving the shared
    /// _pawn and the load-once flag untouched. Any exception becomes a message naming its type.
    /// </summary>
    internal static string DescribePawnInstalled()
    {
        try
        {
            using var probe = new PawnIO.PawnIOWrapper();
            return probe.Connect() switch
            {
                PawnIO.PawnIOWrapper.ConnectResult.OK =>
                    "" +
                    "✅ 已安装（设备可打开）",
                PawnIO.PawnIOWrapper.ConnectResult.NotInstalled =>
                    "" +
                    "⛔ 未安装（需用户**显式点击**安装，见 Install-PawnIO.ps1）",
                PawnIO.PawnIOWrapper.ConnectResult.AccessDenied =>
                    "" +
                    "⚠️ 已安装但拒绝访问（Win32 error 5 —— 需以管理员运行）",
                _ =>
                    "" +
                    "⚠️ 连接失败：其它错误",
            };
        }
        catch (Exception e) { return $"⚠️ 检测失败：{e.GetType().Name}"; }
    }

    /// <summary>
    /// Reads always go through slot 1, that is ports 0x4E/0x4F.
    /// </summary>
    internal static bool TryReadByte(int address, out int value) => TryReadByteOnSlot(SlotOne, address, out value);

    /// <summary>
    /// Steps run in this order: poison check, lazy module load, mutex, then the port sequence.
    /// Failing to get the mutex poisons the channel, and so does an exception, with the slot and
    /// address in the reason. The outcome feeds the consecutive-failure counter, and value stays -1
    /// on any failure.
    /// </summary>
    internal static bool TryReadByteOnSlot(ulong slot, int address, out int value)
    {
        value = -1;
        lock (Gate)
        {
            if (_poisoned) { _lastReadFailure = $"通道已中毒：{_poisonReason}"; return false; }
            if (!EnsureModule()) { _lastReadFailure = $"模块未装载：{_loadFailure}"; return false; }
            if (!TryEnterMutex(out var mutex, out var held)) { Poison("无法获取 Global\\Access_ISABUS.HTP.Method 互斥体"); return false; }
            try
            {
                bool ok = ReadByteCore(slot, address, out value);
                NoteReadOutcome(ok);
                return ok;
            }
            catch (Exception e) { Poison($"读 LPC EC slot {slot} 0x{address:X4} 抛异常：{e.GetType().Name}"); return false; }
            finally { ReleaseMutex(mutex, held); }
        }
    }

    /// <summary>
    /// Each byte is its own transaction with its own lock and mutex, and failed bytes become -1
    /// while the loop continues. After three failed addresses in a row the channel is poisoned, so
    /// every remaining byte fails at once. A negative count makes the array allocation throw.
    /// </summary>
    internal static bool TryReadBytes(int address, int count, out int[] values)
    {
        values = new int[count];
        bool allOk = true;
        for (int i = 0; i < count; i++)
        {
            if (TryReadByte(address + i, out int v)) values[i] = v;
            else { values[i] = -1; allOk = false; }
        }
        return allOk;
    }

    internal static bool IsFanWriteAddress(int address) =>
        address == Fan1TargetAddress || address == Fan2TargetAddress || address == FanManualMaskAddress;

    internal static bool IsBatteryWriteAddress(int address) =>
        address == 0x8150 || address == 0x8151 || address == 0x8153 || address == 0x8154;

    internal static bool IsKeyboardBrightnessWriteAddress(int address) => address == KeyboardBrightnessAddress;

    /// <summary>
    /// The only four byte values accepted for the keyboard brightness register.
    /// </summary>
    private static readonly byte[] KeyboardBrightnessValues = { 0x00, 0x66, 0xB3, 0xFF };
    internal static bool IsKeyboardBrightnessValue(byte value) =>
        Array.IndexOf(KeyboardBrightnessValues, value) >= 0;

    /// <summary>
    /// Majority vote over stableReads reads of one address; at least two reads must succeed and at
    /// least two must agree. For example, 0x40/0x40/failure gives 0x40 (2/2), 0x40/0x41/0x40 gives
    /// 0x40 (2/3), and 0x40/0x41/0x42 is refused. A stableReads below 2 can never succeed.
    /// </summary>
    internal static bool TryReadByteStable(int address, out int value, out string note, int stableReads = 3)
    {
        value = -1;
        var readings = new int[stableReads];
        int okCount = 0;
        string detail = "";
        for (int i = 0; i < stableReads; i++)
        {
            bool ok = TryReadByte(address, out readings[i]);
            if (ok) okCount++;
            detail += (i > 0 ? "/" : "") + (ok ? $"0x{readings[i]:X2}" : "读不到");
        }
        if (okCount < 2)
        {
            note = $"读 {stableReads} 次仅成功 {okCount} 次（{detail}）";
            return false;
        }
        // For each successful reading, count how many readings equal it; the first value to reach
        // the highest count wins. Failed reads left -1 in readings, and -1 never matches a valid
        // byte.
        int best = -1, bestCount = 0;
        for (int i = 0; i < stableReads; i++)
        {
            if (readings[i] < 0) continue;
            int c = 0;
            for (int j = 0; j < stableReads; j++) if (readings[j] == readings[i]) c++;
            if (c > bestCount) { bestCount = c; best = readings[i]; }
        }
        if (bestCount < 2)
        {
            note = $"读数不一致（{detail}）⇒ 无法判定";
            return false;
        }
        value = best;
        note = $"{detail} ⇒ 取 0x{best:X2}（{bestCount}/{okCount}）";
        return true;
    }

    /// <summary>
    /// The EC counts as reachable only when a stable read of 0x2000 gives 0x55 and a stable read of
    /// 0xC411 is neither 0 nor 0xFF. Both reads run even if the first fails, so the note describes
    /// both.
    /// </summary>
    internal static bool TryReadEcIdentity(out int chipId, out int version, out string note)
    {
        chipId = -1;
        version = -1;
        bool okChip = TryReadByteStable(0x2000, out chipId, out string chipDetail, 3);
        bool okVer = TryReadByteStable(0xC411, out version, out string verDetail, 3);
        bool chipIsEc = okChip && chipId == 0x55;
        bool verValid = okVer && version != 0 && version != 0xFF;
        note = $"0x2000 {chipDetail}（{(chipIsEc ? "0x55 ✅" : "⚠️ 判不可访问")}） · 0xC411 {verDetail}（{(verValid ? "非 0 ✅" : "无效 ⚠️")}）";
        return chipIsEc && verValid;
    }

    /// <summary>
    /// Whitelist gate in front of TryWriteByteOperation. A brightness write with a value outside
    /// the four levels is refused without touching the channel. An address outside the fan and
    /// brightness set, however, poisons the channel for all later I/O.
    /// </summary>
    internal static bool TryWriteByte(int address, byte value, out int readBack)
    {
        readBack = -1;
        if (IsKeyboardBrightnessWriteAddress(address))
        {
            if (!IsKeyboardBrightnessValue(value))
            {
                _lastReadFailure = $"0x1807 只允许 0x00/0x66/0xB3/0xFF（拒绝写 0x{value:X2}）";
                return false;
            }
        }
        else if (!IsFanWriteAddress(address))
        {
            Poison($"EC 写被拒：地址 0x{address:X4} 不在白名单（只允许 0xC83C/0xC83D/0xB20 及 0x1807 的 4 个亮度值）");
            _lastReadFailure = "写地址不在白名单";
            return false;
        }
        return TryWriteByteOperation(address, value, out readBack);
    }

    private static bool TryWriteByteOperation(int address, byte value, out int readBack) =>
        TryWriteByteOperation(address, value, out readBack, verifyReadback: true);

    /// <summary>
    /// Writes, then reads back on slot 1, within one locked, mutex-held transaction. The IBF
    /// pre-check result is only logged in the trace and never stops the write. With verification,
    /// writing 40 must read back 40; a mismatch is reported as a soft failure and counted like a
    /// failed read.
    /// </summary>
    private static bool TryWriteByteOperation(int address, byte value, out int readBack, bool verifyReadback)
    {
        readBack = -1;
        lock (Gate)
        {
            if (_poisoned) { _lastReadFailure = $"通道已中毒：{_poisonReason}"; return false; }
            if (!EnsureModule()) { _lastReadFailure = $"模块未装载：{_loadFailure}"; return false; }
            if (!TryEnterMutex(out var mutex, out var held)) { Poison("无法获取 Global\\Access_ISABUS.HTP.Method 互斥体"); return false; }
            try
            {
                // Clearing here makes LastWriteTrace begin with this write's pre-check line.
                _ioTrace.Clear();
                _ioTraceEnabled = true;
                bool pre = EcPortIo.TryWaitAcpiIbfClear(50, out string preWhy);
                _ioTrace.Append("0x66 IBF 预检：").Append(pre ? "已清" : "⚠️ 未清/不可读（继续）").Append(" · ").Append(preWhy).Append('\n');
                bool wrote = WriteByteCore(SlotOne, address, value);
                int rb = -1;
                // The read-back runs only if the write succeeded; otherwise rb stays -1, which is
                // what callers receive in readBack.
                bool readOk = wrote && ReadByteCore(SlotOne, address, out rb);
                readBack = rb;
                bool ok = wrote && (verifyReadback ? (readOk && rb == value) : true);
                if (!ok)
                    ReportSoftFailure($"EC 写 0x{address:X4}={value} 回读={(readOk ? rb.ToString() : "读不到")}（比对不一致）");
                NoteReadOutcome(ok);
                return ok;
            }
            catch (Exception e) { Poison($"写 LPC EC 0x{address:X4} 抛异常：{e.GetType().Name}"); return false; }
            finally { _ioTraceEnabled = false; ReleaseMutex(mutex, held); }
        }
    }

    /// <summary>
    /// Requires the identity check to pass, then reads 0x1060 and sets bit 7: 0x12 becomes 0x92,
    /// while 0x92 is left unwritten. It calls TryWriteByteOperation directly, so this address does
    /// not go through TryWriteByte's whitelist. before holds the value a caller can later pass to
    /// TryRestoreEcUnlockRegister.
    /// </summary>
    internal static bool TryUnlockEcRam(out int before, out int after, out string note)
    {
        before = -1;
        after = -1;
        if (!TryReadEcIdentity(out _, out _, out string identity))
        {
            note = $"身份未通过 ⇒ ⛔ 不执行解锁（{identity}）";
            return false;
        }
        if (!TryReadByte(EcUnlockAddress, out before))
        {
            note = "读 0x1060 失败 ⇒ ⛔ 不执行解锁";
            return false;
        }
        int desired = before | EcUnlockBit;
        if (before == desired)
        {
            after = before;
            note = $"0x1060=0x{before:X2} ⇒ ⭐ 已解锁（bit7=1），无需写 ✅";
            return true;
        }
        if (!TryWriteByteOperation(EcUnlockAddress, unchecked((byte)desired), out after))
        {
            note = $"写 0x1060 失败（0x{before:X2} → 回读={(after < 0 ? "读不到" : $"0x{after:X2}")}）⇒ ⛔ 不继续";
            return false;
        }
        // Confirmation needs the read-back to equal desired exactly, not just to have bit 7 set.
        bool confirmed = (after & EcUnlockBit) != 0 && after == desired;
        note = $"解锁写：0x1060 0x{before:X2} → 0x{after:X2}（bit7={((after & EcUnlockBit) != 0 ? 1 : 0)} ⇒ {(confirmed ? "确认 ✅" : "未确认 ⚠️")}） · 身份 {identity}";
        return confirmed;
    }

    /// <summary>
    /// Writes back a value saved as before by TryUnlockEcRam. -1 (a failed read) or anything above
    /// 0xFF is refused with no I/O, and success needs an exact read-back.
    /// </summary>
    internal static bool TryRestoreEcUnlockRegister(int originalValue, out int readBack)
    {
        readBack = -1;
        if (originalValue is < 0 or > 0xFF) return false;
        if (!TryWriteByteOperation(EcUnlockAddress, unchecked((byte)originalValue), out readBack)) return false;
        return readBack == originalValue;
    }

    /// <summary>
    /// Accepts only the two fan target addresses and values 0..68. The write then goes through
    /// TryWriteByte, which verifies the read-back.
    /// </summary>
    internal static bool TryWriteFanTarget(int address, int units100Rpm, out int readBack)
    {
        readBack = -1;
        if (address != Fan1TargetAddress &&
            address != Fan2TargetAddress) return false;
        if (units100Rpm < 0 || units100Rpm > FanTargetMaxUnits100Rpm) return false;
        return TryWriteByte(address, unchecked((byte)units100Rpm), out readBack);
    }

    /// <summary>
    /// Read-modify-write of 0xB20 that changes only bits 1 and 3. For current 0x05 with fan 1
    /// manual and fan 2 automatic: 0x05 &amp; ~0x0A = 0x05, plus 0x02 gives 0x07. If the byte
    /// already holds the proposed value, nothing is written and readBack is the current value.
    /// </summary>
    internal static bool TryWriteFanManualMask(bool fan1Manual, bool fan2Manual, out int readBack)
    {
        readBack = -1;
        if (!TryReadByte(FanManualMaskAddress, out int current)) return false;
        int proposed = (current & ~(ManualMaskBitFan1 | ManualMaskBitFan2))
                       | (fan1Manual ? ManualMaskBitFan1 : 0)
                       | (fan2Manual ? ManualMaskBitFan2 : 0);
        // Limits the masked bits to one of four combinations: none, fan 1, fan 2 or both.
        if ((proposed & ManualMaskBits) is not (0 or ManualMaskBitFan1 or ManualMaskBitFan2 or ManualMaskBits)) return false;
        if (current == proposed)
        {
            readBack = current;
            return true;
        }
        return TryWriteByte(FanManualMaskAddress, unchecked((byte)proposed), out readBack);
    }

    /// <summary>
    /// Clears the manual mask first, then zeroes both targets, and every step runs even after an
    /// earlier one fails. Success needs each call to succeed, the mask read-back to show bits 1 and
    /// 3 clear, and both target read-backs to be 0.
    /// </summary>
    internal static bool TryRestoreFanFirmware(out string detail)
    {
        bool maskOk = TryWriteFanManualMask(false, false, out int mask);
        bool maskCleared = mask >= 0 && (mask & ManualMaskBits) == 0;
        bool t1Ok = TryWriteFanTarget(Fan1TargetAddress, 0, out int t1);
        bool t2Ok = TryWriteFanTarget(Fan2TargetAddress, 0, out int t2);
        bool targetsZeroed = t1 == 0 && t2 == 0;
        detail = $"先清掩码 0xB20→0x{(mask < 0 ? "读不到" : mask.ToString("X2"))}（bit1/bit3={(maskCleared ? "已清 ✅" : "⚠️ 未清")}） · 再清目标 0xC83C→{(t1 < 0 ? "读不到" : t1.ToString())} · 0xC83D→{(t2 < 0 ? "读不到" : t2.ToString())}（{(targetsZeroed ? "已归零 ✅" : "⚠️ 未归零")}）";
        return maskOk && maskCleared && t1Ok && t2Ok && targetsZeroed;
    }

    /// <summary>
    /// Selects the slot, writes the high and then the low address byte into sub-registers 0x11 and
    /// 0x10, then reads sub-register 0x12; for 0xC83C that is 0xC8, then 0x3C. A full success is 11
    /// port writes and 1 port read, so _ioCount grows by 12. It stops at the first failed step,
    /// leaving value at -1.
    /// </summary>
    private static bool ReadByteCore(ulong slot, int address, out int value)
    {
        value = -1;
        if (!SelectSlot(slot)) return false;
        if (!EcWriteIndex(SubRegAddressHigh, (byte)((address >> 8) & 0xFF))) return false;
        if (!EcWriteIndex(SubRegAddressLow, (byte)(address & 0xFF))) return false;
        if (!EcReadIndex(SubRegData, out byte data)) return false;
        value = data;
        return true;
    }

    /// <summary>
    /// Uses the same address setup as ReadByteCore, then writes the value to sub-register 0x12, for
    /// 12 port writes in all.
    /// </summary>
    private static bool WriteByteCore(ulong slot, int address, byte value)
    {
        if (!SelectSlot(slot)) return false;
        if (!EcWriteIndex(SubRegAddressHigh, (byte)((address >> 8) & 0xFF))) return false;
        if (!EcWriteIndex(SubRegAddressLow, (byte)(address & 0xFF))) return false;
        return EcWriteIndex(SubRegData, value);
    }

    /// <summary>
    /// Writes command 0x2E to the index port, the sub-register number to the data port, command
    /// 0x2F to the index port, then the value to the data port. The &amp;&amp; chain stops at the
    /// first failed port write.
    /// </summary>
    private static bool EcWriteIndex(byte indexRegister, byte value)
    {
        ushort idx = IndexPortFor(_lastSlotUsed), dat = DataPortFor(_lastSlotUsed);
        return PioOutb(idx, EcCmdSetIndex, "命令 0x2E（设置索引）")
            && PioOutb(dat, indexRegister, $"索引寄存器 0x{indexRegister:X2}")
            && PioOutb(idx, EcCmdAccessData, "命令 0x2F（访问数据）")
            && PioOutb(dat, value, "写入数据");
    }

    /// <summary>
    /// Performs the same first three port writes as EcWriteIndex, then reads the data port instead
    /// of writing it.
    /// </summary>
    private static bool EcReadIndex(byte indexRegister, out byte value)
    {
        value = 0;
        ushort idx = IndexPortFor(_lastSlotUsed), dat = DataPortFor(_lastSlotUsed);
        if (!PioOutb(idx, EcCmdSetIndex, "命令 0x2E（设置索引）")) return false;
        if (!PioOutb(dat, indexRegister, $"索引寄存器 0x{indexRegister:X2}")) return false;
        if (!PioOutb(idx, EcCmdAccessData, "命令 0x2F（访问数据）")) return false;
        return PioInb(dat, out value);
    }

    /// <summary>
    /// Tries PawnIO's ioctl_pio_outb first, and calls I2ecInpOut.TryWritePort only if that returns
    /// false. The PawnIO Win32 error is kept unless the fallback succeeds. A double failure becomes
    /// a soft failure for NoteReadOutcome, an exception poisons the channel, and only successes
    /// increment _ioCount.
    /// </summary>
    private static bool PioOutb(ushort port, byte value, string what)
    {
        try
        {
            bool ok = _pawn!.Execute("ioctl_pio_outb", new ulong[] { port, value }, null);
            LastIoctlOk = ok;
            LastIoctlError = ok ? 0 : _pawn.LastError;
            if (!ok && I2ecInpOut.TryWritePort((short)port, value)) { ok = true; LastIoctlOk = true; LastIoctlError = 0; }
            Trace("pio_outb", port, value, null, ok, LastIoctlError, what);
            if (!ok)
            {
                ReportSoftFailure($"ioctl_pio_outb(0x{port:X2},0x{value:X2} · {what}) 失败（PawnIO/inpoutx64 都不可用，Win32={LastIoctlError}）");
                return false;
            }
            _ioCount++;
            return true;
        }
        catch (Exception e)
        {
            Trace("pio_outb", port, value, null, false, -1, $"异常：{e.GetType().Name}");
            Poison($"PIO 写 0x{port:X2} 抛异常：{e.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// Reads any given port under the same lock, load and mutex steps as a byte read. Failing to
    /// get the mutex only produces a note instead of poisoning, and the result never reaches the
    /// consecutive-failure counter.
    /// </summary>
    internal static bool TryRawPortRead(ushort port, out byte value, out string note)
    {
        value = 0;
        note = string.Empty;
        lock (Gate)
        {
            if (_poisoned) { note = $"通道已中毒：{_poisonReason}"; return false; }
            if (!EnsureModule()) { note = $"模块未装载：{_loadFailure}"; return false; }
            if (!TryEnterMutex(out var mutex, out var held)) { note = "无法获取互斥体"; return false; }
            try
            {
                bool ok = PioInb(port, out value);
                note = ok ? "成功" : $"被拒（Win32={LastIoctlError}）";
                return ok;
            }
            catch (Exception e) { note = $"异常：{e.GetType().Name}"; return false; }
            finally { ReleaseMutex(mutex, held); }
        }
    }

    /// <summary>
    /// Write counterpart of TryRawPortRead with the same handling. It is bound by neither the EC
    /// address whitelist nor the sub-register whitelist.
    /// </summary>
    internal static bool TryRawPortWrite(ushort port, byte value, out string note)
    {
        note = string.Empty;
        lock (Gate)
        {
            if (_poisoned) { note = $"通道已中毒：{_poisonReason}"; return false; }
            if (!EnsureModule()) { note = $"模块未装载：{_loadFailure}"; return false; }
            if (!TryEnterMutex(out var mutex, out var held)) { note = "无法获取互斥体"; return false; }
            try
            {
                bool ok = PioOutb(port, value, "原始端口写");
                note = ok ? "成功" : $"被拒（Win32={LastIoctlError}）";
                return ok;
            }
            catch (Exception e) { note = $"异常：{e.GetType().Name}"; return false; }
            finally { ReleaseMutex(mutex, held); }
        }
    }

    /// <summary>
    /// PawnIO read with the same fallback rule as PioOutb. On success the byte is the low 8 bits of
    /// the first output word; on the fallback path it comes from I2ecInpOut.TryReadPort.
    /// </summary>
    private static bool PioInb(ushort port, out byte value)
    {
        value = 0;
        try
        {
            var input = new ulong[1];
            var output = new ulong[1];
            input[0] = port;
            bool ok = _pawn!.Execute("ioctl_pio_inb", input, output);
            LastIoctlOk = ok;
            LastIoctlError = ok ? 0 : _pawn.LastError;
            // fallbackValue already holds the PawnIO byte on success, so one variable feeds the
            // trace and the returned value on either path.
            byte fallbackValue = ok ? unchecked((byte)(output[0] & 0xFF)) : (byte)0;
            if (!ok && I2ecInpOut.TryReadPort((short)port, out fallbackValue)) { ok = true; LastIoctlOk = true; LastIoctlError = 0; }
            Trace("pio_inb", port, null, ok ? fallbackValue : null, ok, LastIoctlError, "读回");
            if (!ok)
            {
                ReportSoftFailure($"ioctl_pio_inb(0x{port:X2}) 失败（PawnIO/inpoutx64 都不可用，Win32={LastIoctlError}）");
                return false;
            }
            _ioCount++;
            value = fallbackValue;
            return true;
        }
        catch (Exception e)
        {
            Trace("pio_inb", port, null, null, false, -1, $"异常：{e.GetType().Name}");
            Poison($"PIO 读 0x{port:X2} 抛异常：{e.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// Appends one line, such as pio_outb(0x4E, 0x2E) · ioctl_rc=0(OK) · description, adding the
    /// read-back value for reads. It does nothing outside a write operation.
    /// </summary>
    private static void Trace(string ioctl, ushort port, byte? writeValue, int? readValue, bool ok, int win32, string what)
    {
        if (!_ioTraceEnabled) return;
        _ioTrace.Append(ioctl).Append("(0x").Append(port.ToString("X2")).Append(", ");
        if (writeValue.HasValue) _ioTrace.Append("0x").Append(writeValue.Value.ToString("X2"));
        else _ioTrace.Append('—');
        _ioTrace.Append(")");
        if (readValue.HasValue) _ioTrace.Append(" ⇒ 读回=0x").Append(readValue.Value.ToString("X2"));
        _ioTrace.Append(" · ioctl_rc=").Append(ok ? "0(OK)" : $"FAIL(Win32={win32})");
        _ioTrace.Append(" · ").Append(what).Append('\n');
    }

    /// <summary>
    /// Switches the module to the given slot and records it in _lastSlotUsed only on success.
    /// Callers in this class stop at a false result rather than continuing on the previous slot's
    /// ports.
    /// </summary>
    private static bool SelectSlot(ulong slot)
    {
        try
        {
            if (!_pawn!.Execute("ioctl_select_slot", new ulong[] { slot }, null))
            {
                ReportSoftFailure($"选择 LPC 槽位 {slot} 失败（ioctl_select_slot）");
                return false;
            }
            _lastSlotUsed = slot;
            return true;
        }
        catch (Exception e) { Poison($"ioctl_select_slot 抛异常：{e.GetType().Name}"); return false; }
    }

    /// <summary>
    /// Writes a sub-register via ioctl_superio_outb. A register outside 0x10/0x11/0x12 poisons the
    /// channel before any I/O. Unlike PioOutb, there is no fallback and no trace.
    /// </summary>
    private static bool SuperIoOutb(byte reg, byte val, string what)
    {
        if (!IsSubRegAllowed(reg)) { Poison($"子寄存器 0x{reg:X2} 不在白名单（只允许 0x10/0x11/0x12）"); return false; }
        try
        {
            if (!_pawn!.Execute("ioctl_superio_outb", new ulong[] { reg, val }, null))
            {
                ReportSoftFailure($"SuperIO 写子寄存器 0x{reg:X2}（{what}）失败");
                return false;
            }
            _ioCount++;
            return true;
        }
        catch (Exception e) { Poison($"SuperIO 写 0x{reg:X2} 抛异常：{e.GetType().Name}"); return false; }
    }

    /// <summary>
    /// Reads a sub-register via ioctl_superio_inb under the same whitelist and poison rules,
    /// returning the low 8 bits of the first output word.
    /// </summary>
    private static bool SuperIoInb(byte reg, out byte val)
    {
        val = 0;
        if (!IsSubRegAllowed(reg)) { Poison($"子寄存器 0x{reg:X2} 不在白名单（只允许 0x10/0x11/0x12）"); return false; }
        try
        {
            var output = new ulong[1];
            if (!_pawn!.Execute("ioctl_superio_inb", new ulong[] { reg }, output))
            {
                ReportSoftFailure($"SuperIO 读子寄存器 0x{reg:X2} 失败");
                return false;
            }
            _ioCount++;
            val = unchecked((byte)(output[0] & 0xFF));
            return true;
        }
        catch (Exception e) { Poison($"SuperIO 读 0x{reg:X2} 抛异常：{e.GetType().Name}"); return false; }
    }

    private static bool IsSubRegAllowed(byte reg) =>
        reg == SubRegAddressHigh || reg == SubRegAddressLow || reg == SubRegData;

    /// <summary>
    /// Loads the module at most once per process, and must be called under Gate. After a failed
    /// first attempt it keeps returning false with _loadFailure set. Connect, reading the embedded
    /// module and LoadModule must all succeed, and the wrapper is disposed on any failure.
    /// </summary>
    private static bool EnsureModule()
    {
        if (_pawn is not null && _pawn.IsModuleLoaded) return true;
        if (_loadAttempted) return false;
        _loadAttempted = true;

        PawnIO.PawnIOWrapper? pawn = null;
        try
        {
            pawn = new PawnIO.PawnIOWrapper();
            var connect = pawn.Connect();
            if (connect != PawnIO.PawnIOWrapper.ConnectResult.OK)
            {
                _loadFailure = connect switch
                {
                    PawnIO.PawnIOWrapper.ConnectResult.NotInstalled => "PawnIO 驱动未安装（Win32 error 2/3）",
                    PawnIO.PawnIOWrapper.ConnectResult.AccessDenied => "PawnIO 设备拒绝访问（Win32 error 5，需管理员）",
                    _ => $"PawnIO 连接失败：{connect}",
                };
                pawn.Dispose();
                return false;
            }

            var blob = LoadModuleResource();
            if (blob is null || blob.Length == 0)
            {
                _loadFailure = "内嵌资源缺失（LWelvolin.LpcIO.bin）";
                pawn.Dispose();
                return false;
            }

            if (!pawn.LoadModule(blob))
            {
                _loadFailure = "LpcIO 模块装载被拒（LoadModule 返回 false）";
                pawn.Dispose();
                return false;
            }

            _pawn = pawn;
            return true;
        }
        catch (Exception e)
        {
            _loadFailure = $"装载抛异常：{e.GetType().Name}";
            try { pawn?.Dispose(); } catch (Exception) { }
            return false;
        }
    }

    /// <summary>
    /// Copies the named resource stream into a byte array, returning null when no stream is found.
    /// </summary>
    private static byte[]? LoadModuleResource()
    {
        using Stream? stream = PawnIOModuleLoader.Open(ModuleResourceName);
        if (stream is null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Opens or creates the named mutex and waits up to 250 ms; a timeout returns false. An
    /// AbandonedMutexException still gives this thread ownership, so held is set to true for the
    /// later release. Any other exception disposes the mutex and returns true with held false, and
    /// the caller continues.
    /// </summary>
    private static bool TryEnterMutex(out Mutex? mutex, out bool held)
    {
        mutex = null;
        held = false;
        try
        {
            mutex = new Mutex(false, MutexName);
            held = mutex.WaitOne(TimeoutMs);
            if (!held) { mutex.Dispose(); mutex = null; return false; }
            return true;
        }
        catch (AbandonedMutexException)
        {
            held = true;
            return true;
        }
        catch (Exception)
        {
            mutex?.Dispose();
            mutex = null;
            held = false;
            return true;
        }
    }

    /// <summary>
    /// Releases only when ownership was taken, and always disposes. Exceptions are swallowed so the
    /// callers' finally blocks never throw.
    /// </summary>
    private static void ReleaseMutex(Mutex? mutex, bool held)
    {
        try
        {
            if (held) mutex?.ReleaseMutex();
            mutex?.Dispose();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Runs after every byte read or write transaction. Success clears the counter and both failure
    /// messages. Failure increments the counter, moves the pending soft failure into
    /// _lastReadFailure, and poisons the channel on the third failure in a row; fail, fail,
    /// success, fail leaves the count at 1.
    /// </summary>
    private static void NoteReadOutcome(bool ok)
    {
        if (ok)
        {
            _consecutiveReadFailures = 0;
            _lastReadFailure = "";
            _pendingSoftFailure = "";
            return;
        }
        if (_poisoned) return;
        _consecutiveReadFailures++;
        _lastReadFailure = _pendingSoftFailure.Length > 0 ? _pendingSoftFailure : "读失败（未记录具体原因）";
        _pendingSoftFailure = "";
        if (_consecutiveReadFailures >= MaxConsecutiveReadFailures)
            Poison($"连续读失败 {_consecutiveReadFailures} 次（最后一次：{_lastReadFailure}）");
    }

    /// <summary>
    /// Only the latest message survives until NoteReadOutcome consumes it.
    /// </summary>
    private static void ReportSoftFailure(string what) => _pendingSoftFailure = what;

    /// <summary>
    /// Only the first reason is kept; later calls leave it unchanged.
    /// </summary>
    private static void Poison(string reason)
    {
        if (!_poisoned)
        {
            _poisoned = true;
            _poisonReason = reason;
        }
    }
}
