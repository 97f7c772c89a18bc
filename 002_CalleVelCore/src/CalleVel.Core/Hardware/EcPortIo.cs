/*
 * Moves single bytes to and from an embedded controller over the ACPI EC port pair 0x62/0x66,
 * preferring a loaded PawnIO module and otherwise using inpoutx64 port I/O. Entry points take the
 * Gate lock and a cross-process named mutex. They then run command, address and data sequences
 * built from WriteCommand, WriteData and ReadData, which poll the status port for IBF/OBF before
 * each byte. Fan and battery writers check the address and value against fixed allowlists, write,
 * and then confirm with majority-vote readback. All state is static and shared, and once Poison is
 * called, every entry point that checks the flag refuses further I/O.
 */
using System.Runtime.InteropServices;

namespace CalleVel.Hardware;

internal static class EcPortIo
{
    /// <summary>
    /// ACPI embedded controller ports: 0x62 carries address and data bytes, and 0x66 takes commands
    /// on write and returns the status byte on read. IsPortAllowed refuses any other port.
    /// </summary>
    private const int PortData = 0x62;
    private const int PortStatus = 0x66;

    /// <summary>
    /// 0x80/0x81 take a single 8-bit register byte. As used here, 0x92/0x93 take a two-byte
    /// address, high byte first and then low byte, before the data phase.
    /// </summary>
    private const byte EcCmdRead = 0x92;
    private const byte EcCmdWrite = 0x93;
    private const byte EcCmdAcpiRead = 0x80;
    private const byte EcCmdAcpiWrite = 0x81;

    /// <summary>
    /// Status bits: OBF (bit0) set means a byte is waiting to be read from 0x62. IBF (bit1) set
    /// means the EC has not yet taken the last byte written.
    /// </summary>
    private const byte StatusObf = 0x01;
    private const byte StatusIbf = 0x02;

    /// <summary>
    /// Shared default for IBF/OBF polling deadlines and for the mutex wait in TryEnterEcMutex.
    /// </summary>
    internal const int TimeoutMs = 250;

    private const string ModuleResourceName = "LWelvolin.LpcACPIEC.bin";
    private const string MutexName = @"Global\Access_EC";
    /// <summary>
    /// Serialises all in-process access to the static state below and to the port sequences.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Set only after a successful Connect and LoadModule in EnsureModule; while it is null,
    /// PortIn/PortOut use inpoutx64.
    /// </summary>
    private static PawnIO.PawnIOWrapper? _pawn;
    /// <summary>
    /// Makes EnsureModule try the PawnIO load only once per process; later calls just report
    /// whether the inpout fallback was enabled.
    /// </summary>
    private static bool _loadAttempted;
    private static bool _inpoutFallback;
    private static string _loadFailure = "";
    /// <summary>
    /// Sticky: Poison sets it, and no member of this class ever clears it.
    /// </summary>
    private static bool _poisoned;
    private static string _poisonReason = "";
    /// <summary>
    /// Counts successful port reads and writes on either backend; DescribeChannel shows it.
    /// </summary>
    private static int _ioCount;
    private static string _lastReadFailure = "";
    /// <summary>
    /// Holds the reason for the latest read-path timeout until NoteReadOutcome copies it into
    /// _lastReadFailure.
    /// </summary>
    private static string _pendingSoftFailure = "";
    internal const int MaxConsecutiveReadFailures = 3;
    private static int _consecutiveReadFailures;
    internal const int InterTransactionDelayMs = 0;
    /// <summary>
    /// Last status byte read from 0x66; -1 means none was read since the last reset.
    /// </summary>
    private static int _lastStatusSeen = -1;
    
    internal const int AcpiFan1TargetAddress = 0xC83C;
    internal const int AcpiFan2TargetAddress = 0xC83D;
    internal const int AcpiFanManualMaskAddress = 0x0B20;
    internal const int AcpiEcUnlockAddress = 0x1060;
    internal const int AcpiFanTargetMaxUnits100Rpm = 68;
    /// <summary>
    /// Bit1 and bit3 of the manual-mask byte; TryWriteAcpiFanManualMask clears both before setting
    /// the ones requested.
    /// </summary>
    private const int AcpiManualMaskBits = 0b_1010;
    private const int AcpiManualMaskBitFan1 = 0b_0010;
    private const int AcpiManualMaskBitFan2 = 0b_1000;
    /// <summary>
    /// Bit7 of the byte at 0x1060; TryUnlockEcRamAcpi and TryUnlockEcRamInpOut set it.
    /// </summary>
    private const int AcpiUnlockBit = 0b_1000_0000;
    private static string _lastAcpiWriteTrace = "";
    
    internal const int WujieFan1DutyAddress = 0x1804;
    internal const int WujieFan2DutyAddress = 0x1809;
    /// <summary>
    /// Largest raw value TryWriteWujieFanDuty accepts.
    /// </summary>
    internal const int WujieFanDutyMaxRaw = 200;

    internal const int BatteryHighParamRegister = 0x814F;
    internal const int BatteryLowParamRegister = 0x8150;
    internal const int BatteryCommandRegister = 0x8149;
    internal const int BatteryTriggerRegister = 0x8148;
    /// <summary>电池模式（只读）：0x48 = 自定义阈值生效。</summary>
    internal const int BatteryModeRegister = 0x83C0;
    
    internal static bool IsPoisoned { get { lock (Gate) return _poisoned; } }

    /// <summary>
    /// Builds a one-line status for display by checking, in order: poisoned, load not yet
    /// attempted, module not loaded, then loaded with the I/O count. The read-failure streak is
    /// appended only when it is non-zero.
    /// </summary>
    internal static string DescribeChannel()
    {
        lock (Gate)
        {
            if (_poisoned) return $"⛔ 已中毒 ⇒ 后续拒绝一切 I/O（原因：{_poisonReason}）";
            if (!_loadAttempted) return "· 尚未尝试（惰性装载：只在真要读 XRAM 时才装载模块）";
            if (_pawn is null || !_pawn.IsModuleLoaded) return $"⛔ 模块未装载（{_loadFailure}）";
            var baseDesc = $"✅ 模块已装载（LpcACPIEC · 端口白名单仅 0x62/0x66）· 已发端口 I/O {_ioCount} 次";
            if (_consecutiveReadFailures > 0)
                baseDesc += $" · ⚠️ 当前已**连续读失败** {_consecutiveReadFailures}/{MaxConsecutiveReadFailures} 次"
                          + $"（⭐ 达到 {MaxConsecutiveReadFailures} 次才升级为全局中毒 ⇒ ⭐ 读到 {MaxConsecutiveReadFailures} 次仍失败说明通道确实坏了；未达上限说明只是**个别地址**不响应 ✅）";
            return baseDesc;
        }
    }

    /// <summary>
    /// Probes with a separate, short-lived wrapper that is disposed at once, so it touches neither
    /// Gate nor the shared _pawn. Exceptions are turned into a message rather than rethrown.
    /// </summary>
    internal static string DescribePawnInstalled()
    {
        try
        {
            using var probe = new PawnIO.PawnIOWrapper();
            return probe.Connect() switch
            {
                PawnIO.PawnIOWrapper.ConnectResult.OK => "✅ 已安装（设备可打开）",
                PawnIO.PawnIOWrapper.ConnectResult.NotInstalled => "⛔ 未安装（需用户**显式点击**安装，见 Install-PawnIO.ps1）",
                PawnIO.PawnIOWrapper.ConnectResult.AccessDenied => "⚠️ 已安装但拒绝访问（Win32 error 5 —— 需以管理员运行）",
                _ => "⚠️ 连接失败：其它错误"
            };
        }
        catch (Exception ex) { return "⚠️ 检测失败：" + ex.GetType().Name; }
    }

    /// <summary>
    /// Reads the 0x66 status byte once, holding the lock and the mutex, and records it in
    /// _lastStatusSeen. Unlike TryReadByte, a mutex timeout here only records a reason and does not
    /// poison the channel.
    /// </summary>
    internal static bool TryReadStatus(out int status)
    {
        status = -1;
        lock (Gate)
        {
            if (_poisoned)
            {
                _lastReadFailure = $"通道已中毒：{_poisonReason}";
                return false;
            }
            if (!EnsureModule())
            {
                _lastReadFailure = $"模块未装载：{_loadFailure}";
                return false;
            }

            if (!TryEnterEcMutex(out var ecMutex, out var held))
            {
                _lastReadFailure = "无法获取 Global\\Access_EC 互斥体";
                return false;
            }

            try
            {
                if (!PortIn(PortStatus, out var value, IoKind.Read)) return false;

                _lastStatusSeen = value;
                status = value;
                return true;
            }
            catch (Exception ex)
            {
                _lastReadFailure = $"读 0x66 异常：{ex.GetType().Name}";
                return false;
            }
            finally { ReleaseEcMutex(ecMutex, held); }
        }
    }

    /// <summary>
    /// Polls TryReadStatus, taking the lock and mutex on each poll, until IBF reads 0. Math.Max
    /// keeps the deadline at least 1 ms away, so a timeout of 0 or below still reads the status
    /// once. A failed status read ends the wait at once, with LastReadFailure as the detail.
    /// </summary>
    internal static bool TryWaitAcpiIbfClear(int timeoutMs, out string detail)
    {
        detail = "";
        var polls = 0;
        var deadline = Environment.TickCount64 + Math.Max(1, timeoutMs);
        while (true)
        {
            if (!TryReadStatus(out var status))
            {
                detail = $"读 0x66 失败：{LastReadFailure}";
                return false;
            }

            if ((status & StatusIbf) == 0)
            {
                detail = $"0x66=0x{status:X2} · IBF=0（轮询 {polls} 次）";
                return true;
            }

            if (Environment.TickCount64 >= deadline)
            {
                detail = $"0x66=0x{status:X2} · IBF=1 超时 {timeoutMs}ms（{polls} 次）";
                return false;
            }

            polls++;
            Thread.Sleep(1);
        }
    }

    /// <summary>测试替身：设置后按地址给出字节（负数 = 读不到），不碰端口。</summary>
    internal static Func<int, int>? ReadByteOverride { get; set; }

    /// <summary>
    /// When ReadByteOverride is set, the hook's result decides success (a negative result means
    /// failure) and neither the lock nor any port is touched. Otherwise one 0x92 read runs under
    /// lock and mutex, and its outcome feeds the consecutive-failure counter. A mutex timeout or an
    /// exception poisons the channel.
    /// </summary>
    internal static bool TryReadByte(int address, out int value)
    {
        value = -1;
        var hook = ReadByteOverride;
        if (hook != null) return (value = hook(address)) >= 0;
        lock (Gate)
        {
            if (_poisoned)
            {
                _lastReadFailure = $"通道已中毒：{_poisonReason}";
                return false;
            }
            if (!EnsureModule())
            {
                _lastReadFailure = $"模块未装载：{_loadFailure}";
                return false;
            }
            if (!TryEnterEcMutex(out var ecMutex, out var held))
            {
                Poison("无法获取 Global\\Access_EC 互斥体");
                return false;
            }
            try
            {
                var ok = ReadByteCore(address, out value);
                NoteReadOutcome(ok);
                return ok;
            }
            catch (Exception ex)
            {
                Poison($"读 0x{address:X4} 抛异常：{ex.GetType().Name}");
                return false;
            }
            finally { ReleaseEcMutex(ecMutex, held); }
        }
    }

    /// <summary>
    /// Reads count consecutive addresses one TryReadByte at a time, so each byte takes and releases
    /// the lock and mutex on its own. A failed byte becomes -1 and the loop goes on; the result is
    /// true only if every byte succeeded, so count 0 gives an empty array and true.
    /// </summary>
    internal static bool TryReadBytes(int address, int count, out int[] values)
    {
        values = new int[count];
        var all = true;
        for (var i = 0; i < count; i++)
        {
            if (!TryReadByte(address + i, out var value))
            {
                values[i] = -1;
                all = false;
                continue;
            }

            values[i] = value;
        }

        return all;
    }

    /// <summary>
    /// Same 0x92 sequence with a short default timeout of 4 ms per wait. It does not call
    /// NoteReadOutcome and swallows exceptions without poisoning, so fast-read failures neither add
    /// to nor reset the failure streak. A write-kind failure inside it could still poison, but the
    /// reads here use IoKind.Read.
    /// </summary>
    internal static bool TryReadByteFast(int address, out int value, int timeoutMs = 4)
    {
        value = -1;
        lock (Gate)
        {
            if (_poisoned) return false;
            if (!EnsureModule()) return false;
            if (!TryEnterEcMutex(out var ecMutex, out var held)) return false;
            try
            {
                return ReadByteCoreFast(address, out value, timeoutMs);
            }
            catch
            {
                return false;
            }
            finally { ReleaseEcMutex(ecMutex, held); }
        }
    }

    /// <summary>
    /// Per-byte loop over TryReadByteFast with the same -1 filling and all-or-nothing result as
    /// TryReadBytes.
    /// </summary>
    internal static bool TryReadBytesFast(int address, int count, out int[] values, int timeoutMs = 4)
    {
        values = new int[count];
        var all = true;
        for (var i = 0; i < count; i++)
        {
            if (!TryReadByteFast(address + i, out var value, timeoutMs))
            {
                values[i] = -1;
                all = false;
                continue;
            }

            values[i] = value;
        }

        return all;
    }

    /// <summary>
    /// Sends command 0x92, then the address high byte and low byte, then waits for OBF and reads
    /// the data byte. For example, 0xC83C goes out as 0xC8 and then 0x3C.
    /// </summary>
    private static bool ReadByteCoreFast(int address, out int value, int timeoutMs)
    {
        value = -1;
        if (!WriteCommand(EcCmdRead, IoKind.Read, timeoutMs)) return false;
        if (!WriteData((byte)((address >> 8) & 0xFF), IoKind.Read, timeoutMs)) return false;
        if (!WriteData((byte)(address & 0xFF), IoKind.Read, timeoutMs)) return false;
        if (!ReadData(out var dataByte, timeoutMs)) return false;
        value = dataByte;
        return true;
    }

    /// <summary>
    /// One 0x93 write under lock and mutex. Write-path timeouts poison through ReportSoftFailure,
    /// and a mutex timeout or an exception poisons here.
    /// </summary>
    internal static bool TryWriteByte(int address, int value)
    {
        lock (Gate)
        {
            if (_poisoned) return false;
            if (!EnsureModule()) return false;
            if (!TryEnterEcMutex(out var ecMutex, out var held))
            {
                Poison("无法获取 Global\\Access_EC 互斥体");
                return false;
            }
            try { return WriteByteCore(address, value); }
            catch (Exception ex)
            {
                Poison($"写 0x{address:X4} 抛异常：{ex.GetType().Name}");
                return false;
            }
            finally { ReleaseEcMutex(ecMutex, held); }
        }
    }

    internal static string LastAcpiWriteTrace { get { lock (Gate) return _lastAcpiWriteTrace; } }

    /// <summary>
    /// Allowlist checked by TryWriteByteVerified; any other address makes it return false before
    /// touching the EC.
    /// </summary>
    internal static bool IsAcpiFanWriteAddress(int address) =>
        address is AcpiFan1TargetAddress
            or AcpiFan2TargetAddress
            or AcpiFanManualMaskAddress
            or AcpiEcUnlockAddress
            or WujieFan1DutyAddress
            or WujieFan2DutyAddress;

    /// <summary>连续读同一地址 attempts 次 · 至少两次一致才当成可信寄存器值 · 取众数。</summary>
    internal static bool TryReadByteStable(int address, out int value, out string note, int stableReads = 3)
    {
        // With fewer than 2 reads, okCount can never reach 2, so stableReads below 2 always fails.
        value = -1;
        var got = new int[stableReads];
        var okCount = 0;
        string part = "";
        for (var i = 0; i < stableReads; i++)
        {
            var ok = TryReadByte(address, out got[i]);
            if (ok) okCount++;
            part += (i > 0 ? "/" : "") + (ok ? $"0x{got[i]:X2}" : "读不到");
        }

        if (okCount < 2)
        {
            note = $"读 {stableReads} 次仅成功 {okCount} 次（{part}）";
            return false;
        }

        // 众数裁决：取出现次数 ≥ 2 的值
        var best = -1;
        var bestCount = 0;
        for (var i = 0; i < stableReads; i++)
        {
            if (got[i] < 0) continue;
            var cnt = 0;
            for (var j = 0; j < stableReads; j++)
                if (got[j] == got[i]) cnt++;
            if (cnt > bestCount)
            {
                bestCount = cnt;
                best = got[i];
            }
        }

        if (bestCount < 2)
        {
            note = $"读数不一致（{part}）⇒ 无法判定";
            return false;
        }

        value = best;
        note = $"{part} ⇒ 取 0x{best:X2}（{bestCount}/{okCount}）";
        return true;
    }

    /// <summary>
    /// 读「芯片身份」+「EC 固件版本」· 两个无副作用的读操作 · 用来判定本机 EC 通道是否可信。
    /// 0x2000 = 芯片身份（须为 0x55）
    /// 0xC411 = 固件版本号（不得为 0x00 / 0xFF）
    /// </summary>
    internal static bool TryReadEcIdentityAcpi(out int chipId, out int version, out string note)
    {
        chipId = -1;
        version = -1;
        // Each identity byte comes from a three-read majority vote, so a successful check costs
        // six EC reads.
        var okId = TryReadByteStable(0x2000, out chipId, out var noteId);
        var okVer = TryReadByteStable(0xC411, out version, out var noteVer);
        var ok = okId && okVer && chipId == 0x55 && version != 0x00 && version != 0xFF;
        note = $"0x2000 {noteId} · 0xC411 {noteVer} ⇒ " + (ok ? "身份通过 ✅" : "身份未通过 ⚠️");
        return ok;
    }

    /// <summary>
    /// 风扇相关地址的 EC 写（0x66=0x93 + 0x62 协议）· 写后三次回读校验 · 过程记录到 LastAcpiWriteTrace。
    /// </summary>
    private static bool TryWriteByteVerified(int address, int value, out int readBack)
    {
        // The IBF pre-check result is only recorded in the trace; the write goes ahead even if IBF
        // did not clear. Success needs the write to succeed, the stable readback to succeed, and
        // the readback to equal value & 0xFF. Each call overwrites _lastAcpiWriteTrace.
        readBack = -1;
        if (!IsAcpiFanWriteAddress(address)) return false;

        var okPre = TryWaitAcpiIbfClear(50, out var detailPre);
        var preTrace = $"0x66 IBF 预检：{(okPre ? "已清" : "⚠️ 未清/不可读（继续）")} · {detailPre}";

        var okW = TryWriteByte(address, value);
        var wTrace = okW ? "write=OK" : $"write=FAIL({LastReadFailure})";

        var okR = TryReadByteStable(address, out readBack, out var roNote);
        var rbTrace = $"回读 {(okR ? $"0x{readBack:X2}" : "读不到")}（{roNote}）";

        var trace = $"ACPI EC 写：cmd=0x93 · addr=0x{address:X4} · data=0x{(value & 0xFF):X2} · {preTrace} · {wTrace} · {rbTrace}";
        lock (Gate) { _lastAcpiWriteTrace = trace; }

        return okW && okR && readBack == (value & 0xFF);
    }

    /// <summary>
    /// Only the two target addresses and values 0..68 pass; for example, 30 is written as the byte
    /// 0x1E and must read back as 0x1E.
    /// </summary>
    internal static bool TryWriteAcpiFanTarget(int address, int units100Rpm, out int readBack)
    {
        readBack = -1;
        if (address != AcpiFan1TargetAddress && address != AcpiFan2TargetAddress) return false;
        if (units100Rpm < 0 || units100Rpm > AcpiFanTargetMaxUnits100Rpm) return false;
        return TryWriteByteVerified(address, units100Rpm, out readBack);
    }

    /// <summary>
    /// Only the two duty addresses and raw values 0..200 pass; the value is written as one byte.
    /// </summary>
    internal static bool TryWriteWujieFanDuty(int address, int rawValue, out int readBack)
    {
        readBack = -1;
        if (address != WujieFan1DutyAddress && address != WujieFan2DutyAddress) return false;
        if (rawValue < 0 || rawValue > WujieFanDutyMaxRaw) return false;
        return TryWriteByteVerified(address, rawValue, out readBack);
    }

    /// <summary>
    /// Read-modify-write: only bit1 and bit3 change. For example, before=0xFF with fan1 manual only
    /// gives 0xFF &amp; ~0x0A = 0xF5, then | 0x02 = 0xF7. If the stable read fails, nothing is
    /// written.
    /// </summary>
    internal static bool TryWriteAcpiFanManualMask(bool fan1Manual, bool fan2Manual, out int readBack, out string note)
    {
        readBack = -1;
        note = "";
        var okBefore = TryReadByteStable(AcpiFanManualMaskAddress, out var before, out var noteBefore);
        if (!okBefore)
        {
            note = $"读当前 0xB20 失败：{noteBefore}";
            return false;
        }

        var target = before & ~AcpiManualMaskBits;
        if (fan1Manual) target |= AcpiManualMaskBitFan1;
        if (fan2Manual) target |= AcpiManualMaskBitFan2;

        // 当前值已是目标值 ⇒ 不再发写
        if (before == target)
        {
            readBack = before;
            note = $"0xB20 已是目标值 0x{before:X2}，无需写 ✅";
            return true;
        }

        var okWrite = TryWriteByteVerified(AcpiFanManualMaskAddress, target, out readBack);
        note = $"0xB20 0x{before:X2} → 回读 0x{(readBack < 0 ? "读不到" : $"{readBack:X2}")} ⇒ ok={okWrite}";
        return okWrite;
    }

    /// <summary>
    /// 风扇手动控制前先校验 EC 身份 · 再解锁 EC RAM 权限（0x1060 置位 bit7）。
    /// </summary>
    internal static bool TryUnlockEcRamAcpi(out int before, out int after, out string note)
    {
        // The identity check is a gate: without chip 0x55 and a plausible version byte, 0x1060 is
        // neither read nor written. For example, before=0x12 gives target 0x92, while before=0x80
        // already matches and is not written.
        before = -1;
        after = -1;
        var okId = TryReadEcIdentityAcpi(out _, out _, out var idNote);
        if (!okId)
        {
            note = $"身份未通过 ⇒ ⛔ 不解锁（{idNote}）";
            return false;
        }

        var okBefore = TryReadByteStable(AcpiEcUnlockAddress, out before, out var noteBefore);
        if (!okBefore)
        {
            note = $"读 0x1060 失败：{noteBefore}";
            return false;
        }

        var target = before | AcpiUnlockBit;
        // 已解锁 ⇒ 不重复写
        if (before == target)
        {
            after = before;
            note = $"0x1060=0x{before:X2} ⇒ 已解锁（bit7=1），无需写 ✅";
            return true;
        }

        var okWrite = TryWriteByteVerified(AcpiEcUnlockAddress, target, out after);
        // Success also needs bit7 set in the readback, on top of the exact-match check in
        // TryWriteByteVerified.
        var unlocked = (after & AcpiUnlockBit) != 0;
        note = $"解锁 0x1060 0x{before:X2} → 回读 0x{(after < 0 ? "读不到" : $"{after:X2}")}（bit7={(unlocked ? "1" : "0")}）⇒ ok={okWrite && unlocked}";
        return okWrite && unlocked;
    }

    /// <summary>把 0x1060 恢复为给定的原值。</summary>
    internal static bool TryRestoreEcUnlockRegisterAcpi(int originalValue, out int readBack)
    {
        // Writes the given 0..255 value verbatim through the verified path, which accepts 0x1060
        // because it is in IsAcpiFanWriteAddress.
        readBack = -1;
        if (originalValue < 0 || originalValue > 0xFF) return false;
        return TryWriteByteVerified(AcpiEcUnlockAddress, originalValue, out readBack);
    }

    /// <summary>
    /// Clears the manual mask first, then sets both fan targets to 0. The three individual traces
    /// are captured after each step because each verified write replaces _lastAcpiWriteTrace, and
    /// they are then stored joined with newlines. The overall result needs every step to succeed,
    /// the mask bits to be cleared in the readback, and both targets to read back as 0.
    /// </summary>
    internal static bool TryRestoreFanFirmwareAcpi(out string detail)
    {
        var okMask = TryWriteAcpiFanManualMask(false, false, out var maskBack, out var noteMask);
        var m1 = LastAcpiWriteTrace;

        var okFan1 = TryWriteAcpiFanTarget(AcpiFan1TargetAddress, 0, out var fan1Back);
        var f1Trace = LastAcpiWriteTrace;

        var okFan2 = TryWriteAcpiFanTarget(AcpiFan2TargetAddress, 0, out var fan2Back);
        var f2Trace = LastAcpiWriteTrace;

        var maskCleared = maskBack >= 0 && ((maskBack & AcpiManualMaskBits) == 0);
        var zeroOk = fan1Back == 0 && fan2Back == 0;
        detail = $"先清掩码 0xB20→0x{(maskBack < 0 ? "读不到" : $"{maskBack:X2}")}（bit1/bit3={(maskCleared ? "已清 ✅" : "⚠️ 未清")} · {noteMask}） · 再清目标 0xC83C→{(fan1Back < 0 ? "读不到" : fan1Back.ToString())} · 0xC83D→{(fan2Back < 0 ? "读不到" : fan2Back.ToString())}（{(zeroOk ? "已归零 ✅" : "⚠️ 未归零")}）";
        lock (Gate) { _lastAcpiWriteTrace = $"{m1}\n{f1Trace}\n{f2Trace}"; }
        return okMask && maskCleared && okFan1 && okFan2 && zeroOk;
    }

    /// <summary>电池寿命管理 · 写充电阈值相关 EC 寄存器
    /// 寄存器：0x8148=触发 · 0x8149=命令 · 0x814F=高字节参数 · 0x8150=低字节参数</summary>
    internal static bool TryWriteBatteryByte(int address, byte value, out int readBack)
    {
        // Writes are refused unless the address is one of the four battery registers and the value
        // passes the per-register range rule below.
        readBack = -1;
        if (address != BatteryHighParamRegister
            && address != BatteryLowParamRegister
            && address != BatteryCommandRegister
            && address != BatteryTriggerRegister) return false;
        // 范围过滤：
        //   0x814F / 0x8150：充电百分比 1~100
        //   0x8149         ：命令寄存器（13 充满 · 14 智能 · 15 自定义）
        //   0x8148         ：触发位（仅允许 0x10）
        if (address is BatteryHighParamRegister or BatteryLowParamRegister
            && (value < 1 || value > 100)) return false;
        if (address == BatteryCommandRegister
            && value != 13 && value != 14 && value != 15) return false;
        if (address == BatteryTriggerRegister && value != 0x10) return false;

        // 主通道写失败时 · 回退 inpoutx64.dll 端口 I/O · 不再直接失败。
        if (!TryWriteByte(address, value))
            return TryWriteByteInpOutAcpi(address, value, out readBack, true);
        // 3 次取多数值（过滤瞬间抖动）
        return TryReadByteStable(address, out readBack, out _) && readBack == value;
    }

    /// <summary>触发脉冲：写 0x8148=0x10 · 让 EC 固件执行已写入的电池命令与参数。</summary>
    internal static bool TryWriteBatteryTriggerPulse(out int readBack)
    {
        // 1) 主通道
        readBack = -1;
        // On the primary path the readback is informational only: true is returned whatever
        // TryReadByteStable gives.
        if (TryWriteByte(BatteryTriggerRegister, 0x10))
        {
            TryReadByteStable(BatteryTriggerRegister, out readBack, out _);
            return true;
        }
        // 2) inpoutx64 回退（不回读校验）
        return TryWriteByteInpOutAcpi(BatteryTriggerRegister, 0x10, out readBack, false);
    }

    /// <summary>经 inpoutx64.dll 端口 I/O 直接写 0x66/0x62（0x93 协议）· verifyReadback 时再回读比对。</summary>
    internal static bool TryWriteByteInpOutAcpi(int address, byte value, out int readBack, bool verifyReadback = true)
    {
        // Holds Gate and the EC mutex across the whole write and its optional readback. Every byte
        // is preceded by an IBF wait: command 0x93 goes to 0x66, then the high address byte, the
        // low address byte and the value go to 0x62. Failures here log but never poison.
        readBack = -1;
        lock (Gate)
        {
            if (_poisoned) return false;
            if (!I2ecInpOut.CanUsePortIo(out var portIoFailure))
            {
                Logger.WriteLineIfChanged("ec-inpout-unavailable",
                    $"[ec-inpout] 不可用：{portIoFailure}");
                return false;
            }

            if (!TryEnterEcMutex(out var ecMutex, out var held)) return false;
            try
            {
                if (!WaitIbfClearInpOut()
                    || !I2ecInpOut.TryWritePort(PortStatus, EcCmdWrite)
                    || !WaitIbfClearInpOut()
                    || !I2ecInpOut.TryWritePort(PortData, (byte)((address >> 8) & 0xFF))
                    || !WaitIbfClearInpOut()
                    || !I2ecInpOut.TryWritePort(PortData, (byte)(address & 0xFF))
                    || !WaitIbfClearInpOut()
                    || !I2ecInpOut.TryWritePort(PortData, value))
                {
                    Logger.WriteLineIfChanged("ec-inpout-writefail",
                        $"[ec-inpout] 写 0x{address:X4}=0x{value:X2} 失败");
                    return false;
                }

                if (!verifyReadback) return true;

                if (!TryReadByteInpOutAcpi(address, out readBack))
                    return false;

                var okInpOut = readBack == value;
                Logger.WriteLine($"[ec-inpout] 写 0x{address:X4}=0x{value:X2} 回读=0x{readBack:X2} ⇒ {okInpOut}");
                return okInpOut;
            }
            finally { ReleaseEcMutex(ecMutex, held); }
        }
    }

    /// <summary>
    /// Runs the 0x92 read sequence directly on inpoutx64 and takes neither Gate nor the EC mutex
    /// itself. Inside TryWriteByteInpOutAcpi it runs while both are already held. It does not check
    /// the poisoned flag.
    /// </summary>
    internal static bool TryReadByteInpOutAcpi(int address, out int value)
    {
        value = -1;
        if (!I2ecInpOut.CanUsePortIo(out _)) return false;

        if (!WaitIbfClearInpOut()) return false;
        if (!I2ecInpOut.TryWritePort(PortStatus, EcCmdRead)) return false;
        if (!WaitIbfClearInpOut()) return false;
        if (!I2ecInpOut.TryWritePort(PortData, (byte)((address >> 8) & 0xFF))) return false;
        if (!WaitIbfClearInpOut()) return false;
        if (!I2ecInpOut.TryWritePort(PortData, (byte)(address & 0xFF))) return false;

        if (!WaitObfSetInpOut()) return false;
        if (!I2ecInpOut.TryReadPort(PortData, out var raw)) return false;

        value = raw;
        return true;
    }

    /// <summary>
    /// Reads 0x1060 over inpoutx64 and writes only when bit7 is clear. For example, 0x12 is
    /// rewritten as 0x92 and verified by readback, while 0x80 returns at once with after=0x80.
    /// </summary>
    internal static bool TryUnlockEcRamInpOut(out int after)
    {
        after = -1;
        if (!TryReadByteInpOutAcpi(AcpiEcUnlockAddress, out var before)) return false;
        if ((before & AcpiUnlockBit) != 0)
        {
            after = before;
            return true;
        }

        return TryWriteByteInpOutAcpi(AcpiEcUnlockAddress, (byte)(before | AcpiUnlockBit), out after);
    }

    /// <summary>
    /// Unlike WaitIbfClear, a failed port read here does not end the wait; it just retries until
    /// the deadline.
    /// </summary>
    private static bool WaitIbfClearInpOut(int timeoutMs = TimeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            if (I2ecInpOut.TryReadPort(PortStatus, out var status) && (status & StatusIbf) == 0)
                return true;
            if (Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Same polling pattern as WaitIbfClearInpOut, waiting for OBF to be set.
    /// </summary>
    private static bool WaitObfSetInpOut(int timeoutMs = TimeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            if (I2ecInpOut.TryReadPort(PortStatus, out var status) && (status & StatusObf) != 0)
                return true;
            if (Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(1);
        }
    }

    /// <summary>8 位窗口写实验：0x66←0x81（写命令）+ 0x62←reg + 0x62←value ·
    /// 只允许 reg=0x60（0x1060 低字节）。</summary>
    internal static bool TryWriteByteEc81Experiment(int reg, int value, out string trace)
    {
        // The reg and value checks run before any lock or I/O, so a rejected call leaves all
        // shared state untouched.
        trace = "";
        if (reg != 0x60) { trace = "拒绝：0x81 实验只允许 reg=0x60（0x1060 低字节）"; return false; }
        if (value < 0 || value > 255) { trace = "拒绝：value 超出 byte"; return false; }

        lock (Gate)
        {
            if (_poisoned) { trace = $"通道已中毒：{_poisonReason}"; return false; }
            if (!EnsureModule()) { trace = $"模块未装载：{_loadFailure}"; return false; }
            if (!TryEnterEcMutex(out var ecMutex, out var held))
            {
                Poison("无法获取 Global\\Access_EC 互斥体");
                trace = "无法获取 Global\\Access_EC 互斥体";
                return false;
            }
            try
            {
                // Reset so the trace shows only status bytes seen during this transaction.
                _lastStatusSeen = -1;
                // Uses IoKind.Write, so an IBF timeout in any of the three steps poisons the
                // channel through ReportSoftFailure.
                if (!WriteCommand(EcCmdAcpiWrite, IoKind.Write))
                {
                    trace = "0x66←0x81 失败（等 IBF 超时）· " + DescribeLastStatus();
                    return false;
                }
                trace += $"0x66←0x81（写命令）· {DescribeLastStatus()}\n";

                if (!WriteData((byte)reg, IoKind.Write))
                {
                    trace += $"0x62←0x{reg:X2}（地址）失败 · {DescribeLastStatus()}";
                    return false;
                }
                trace += $"0x62←0x{reg:X2}（8 位地址）· {DescribeLastStatus()}\n";

                if (!WriteData((byte)value, IoKind.Write))
                {
                    trace += $"0x62←0x{value:X2}（数据）失败 · {DescribeLastStatus()}";
                    return false;
                }
                trace += $"0x62←0x{value:X2}（数据）· {DescribeLastStatus()}";
                return true;
            }
            catch (Exception ex)
            {
                Poison($"0x81 实验写抛异常：{ex.GetType().Name}");
                trace = "异常：" + ex.GetType().Name;
                return false;
            }
            finally { ReleaseEcMutex(ecMutex, held); }
        }
    }

    internal static bool TryRestoreEc81Experiment(int originalValue, out string trace)
    {
        // Rewrites register 0x60 with the given value through the same 0x81 path and checks.
        return TryWriteByteEc81Experiment(0x60, originalValue, out trace);
    }

    /// <summary>
    /// 0x92 read: command, then the high and low address bytes, each after IBF clears, then the
    /// data byte after OBF sets.
    /// </summary>
    private static bool ReadByteCore(int address, out int value)
    {
        value = -1;
        SettleBeforeTransaction();
        if (!WriteCommand(EcCmdRead, IoKind.Read)) return false;
        if (!WriteData((byte)((address >> 8) & 0xFF), IoKind.Read)) return false;
        if (!WriteData((byte)(address & 0xFF), IoKind.Read)) return false;
        if (!ReadData(out var dataByte)) return false;

        value = dataByte;
        return true;
    }

    /// <summary>
    /// 0x80 read with an 8-bit register. After sending, it sleeps a fixed 5 ms and reads 0x62
    /// directly instead of polling OBF; the status read in between only refreshes _lastStatusSeen.
    /// </summary>
    private static bool ReadByteAcpiCore(int reg, out int value)
    {
        value = -1;
        SettleBeforeTransaction();
        if (!WriteCommand(EcCmdAcpiRead, IoKind.Read)) return false;
        if (!WriteData((byte)(reg & 0xFF), IoKind.Read)) return false;
        Thread.Sleep(5);
        if (PortIn(PortStatus, out var statusByte, IoKind.Read)) _lastStatusSeen = statusByte;
        return PortIn(PortData, out var dataByte, IoKind.Read) && (value = dataByte) >= 0;
    }

    /// <summary>标准空间读取（0x80 命令）· 只允许 8 位地址 0x00~0xFF。</summary>
    internal static bool TryReadByteAcpi(int reg, out int value)
    {
        // The range check runs before the lock; out-of-range registers fail without any port
        // access.
        value = -1;
        if (reg < 0 || reg > 255)
        {
            _lastReadFailure = $"标准空间地址越界：0x{reg:X4}（只允许 0x00~0xFF）";
            return false;
        }
        lock (Gate)
        {
            if (_poisoned) { _lastReadFailure = $"通道已中毒：{_poisonReason}"; return false; }
            if (!EnsureModule()) { _lastReadFailure = $"模块未装载：{_loadFailure}"; return false; }
            if (!TryEnterEcMutex(out var ecMutex, out var held)) { Poison("无法获取 Global\\Access_EC 互斥体"); return false; }
            try
            {
                // Shares the consecutive-failure counter with TryReadByte, so failures on either
                // path add to the same streak.
                var ok = ReadByteAcpiCore(reg, out value);
                NoteReadOutcome(ok);
                return ok;
            }
            catch (Exception ex)
            {
                Poison($"读标准空间 0x{reg:X2} 抛异常：{ex.GetType().Name}");
                return false;
            }
            finally { ReleaseEcMutex(ecMutex, held); }
        }
    }

    /// <summary>
    /// 0x93 write: command, then the high address byte, the low address byte and the low 8 bits of
    /// value, each sent after IBF clears.
    /// </summary>
    private static bool WriteByteCore(int address, int value)
    {
        SettleBeforeTransaction();
        if (!WriteCommand(EcCmdWrite, IoKind.Write)) return false;
        if (!WriteData((byte)((address >> 8) & 0xFF), IoKind.Write)) return false;
        if (!WriteData((byte)(address & 0xFF), IoKind.Write)) return false;
        return WriteData((byte)(value & 0xFF), IoKind.Write);
    }

    private static bool WriteCommand(byte command, IoKind kind, int timeoutMs = TimeoutMs)
    {
        // Any command outside the four known ones poisons the channel before the port is touched.
        if (command != EcCmdRead && command != EcCmdWrite && command != EcCmdAcpiRead && command != EcCmdAcpiWrite)
        {
            Poison($"命令 0x{command:X2} 不在白名单（只允许 0x92/0x93/0x80/0x81）");
            return false;
        }
        if (!WaitIbfClear(kind, timeoutMs)) return false;
        return PortOut(PortStatus, command, kind);
    }

    private static bool WriteData(byte data, IoKind kind, int timeoutMs = TimeoutMs)
    {
        if (!WaitIbfClear(kind, timeoutMs)) return false;
        return PortOut(PortData, data, kind);
    }

    private static bool ReadData(out byte data, int timeoutMs = TimeoutMs)
    {
        data = 0;
        if (!WaitObfSet(IoKind.Read, timeoutMs)) return false;
        return PortIn(PortData, out data, IoKind.Read);
    }

    /// <summary>
    /// Reads the status at least once even if the deadline has already passed. A failed port read
    /// returns at once without any timeout report. On timeout, kind decides whether this poisons
    /// the channel (Write) or only records a reason (Read).
    /// </summary>
    private static bool WaitIbfClear(IoKind kind, int timeoutMs = TimeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            if (!PortIn(PortStatus, out var status, kind)) return false;
            _lastStatusSeen = status;
            if ((status & StatusIbf) == 0) return true;

            if (Environment.TickCount64 >= deadline)
            {
                ReportSoftFailure(kind, $"等 IBF 清空超时（{timeoutMs}ms · 最后状态 = 0x{status:X2} ⇒ EC 未取走我们写入的字节）");
                return false;
            }
            Thread.Sleep(1);
        }
    }

    private static bool WaitObfSet(IoKind kind, int timeoutMs = TimeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            if (!PortIn(PortStatus, out var status, kind)) return false;
            _lastStatusSeen = status;
            if ((status & StatusObf) != 0) return true;

            if (Environment.TickCount64 >= deadline)
            {
                ReportSoftFailure(kind, $"等 OBF 置位超时（{timeoutMs}ms · 最后状态 = 0x{status:X2} ⇒ EC 未给出可读字节）");
                return false;
            }
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Port reads go through PawnIO's ioctl_pio_read when the module is loaded, otherwise through
    /// inpoutx64. Only the low byte of the 64-bit result is kept. An exception poisons the channel,
    /// while a plain false return is a soft failure graded by kind.
    /// </summary>
    private static bool PortIn(ushort port, out byte value, IoKind kind)
    {
        value = 0;
        if (!IsPortAllowed(port))
        {
            Poison($"端口 0x{port:X2} 不在白名单（只允许 0x62/0x66）");
            return false;
        }

        try
        {
            if (_pawn is not null && _pawn.IsModuleLoaded)
            {
                var outVals = new ulong[1];
                var ok = _pawn.Execute("ioctl_pio_read", new ulong[] { port }, outVals);
                if (!ok)
                {
                    ReportSoftFailure(kind, $"端口读 0x{port:X2} 失败（Execute 返回 false）");
                    return false;
                }
                _ioCount++;
                value = (byte)(outVals[0] & 0xFF);
                return true;
            }

            if (I2ecInpOut.TryReadPort((short)port, out value))
            {
                _ioCount++;
                return true;
            }

            ReportSoftFailure(kind, $"端口读 0x{port:X2} 失败（PawnIO/inpoutx64 都不可用）");
            return false;
        }
        catch (Exception ex)
        {
            Poison($"端口读 0x{port:X2} 抛异常：{ex.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// Mirror of PortIn for writes through ioctl_pio_write or inpoutx64, with the same whitelist,
    /// counter and failure grading.
    /// </summary>
    private static bool PortOut(ushort port, byte value, IoKind kind)
    {
        if (!IsPortAllowed(port))
        {
            Poison($"端口 0x{port:X2} 不在白名单（只允许 0x62/0x66）");
            return false;
        }

        try
        {
            if (_pawn is not null && _pawn.IsModuleLoaded)
            {
                var ok = _pawn.Execute("ioctl_pio_write", new ulong[] { port, value }, null);
                if (!ok)
                {
                    ReportSoftFailure(kind, $"端口写 0x{port:X2} 失败（Execute 返回 false）");
                    return false;
                }
                _ioCount++;
                return true;
            }

            if (I2ecInpOut.TryWritePort((short)port, value))
            {
                _ioCount++;
                return true;
            }

            ReportSoftFailure(kind, $"端口写 0x{port:X2} 失败（PawnIO/inpoutx64 都不可用）");
            return false;
        }
        catch (Exception ex)
        {
            Poison($"端口写 0x{port:X2} 抛异常：{ex.GetType().Name}");
            return false;
        }
    }

    private static bool IsPortAllowed(ushort port) => port is PortData or PortStatus;

    /// <summary>
    /// Enables the fallback only if inpoutx64 reports it is usable, and replaces _loadFailure with
    /// a message saying the fallback is in use.
    /// </summary>
    private static bool TryUseInpoutFallback(string reason)
    {
        if (!I2ecInpOut.CanUsePortIo(out var portIoFailure)) return false;
        _inpoutFallback = true;
        _loadFailure = $"PawnIO 不可用（{reason}）⇒ 已回退 inpoutx64 端口 I/O";
        Logger.WriteError($"[ec] {_loadFailure} · {portIoFailure}");
        return true;
    }

    /// <summary>
    /// Attempts the load once: connect, read the embedded module, and load it. Each failure branch
    /// disposes the wrapper and leaves _pawn null, so the result falls back to whether inpoutx64
    /// was enabled. A failed first attempt is never retried, because _loadAttempted stays true.
    /// </summary>
    private static bool EnsureModule()
    {
        if (_pawn is not null && _pawn.IsModuleLoaded) return true;
        if (_loadAttempted) return _inpoutFallback;
        _loadAttempted = true;

        PawnIO.PawnIOWrapper? wrapper = null;
        try
        {
            wrapper = new PawnIO.PawnIOWrapper();
            var connect = wrapper.Connect();
            if (connect == PawnIO.PawnIOWrapper.ConnectResult.NotInstalled)
            {
                _loadFailure = "PawnIO 驱动未安装（Win32 error 2/3）";
                _ = TryUseInpoutFallback(_loadFailure);
                wrapper.Dispose();
                return _inpoutFallback;
            }

            if (connect == PawnIO.PawnIOWrapper.ConnectResult.AccessDenied)
            {
                _loadFailure = "PawnIO 设备拒绝访问（Win32 error 5，需管理员）";
                _ = TryUseInpoutFallback(_loadFailure);
                wrapper.Dispose();
                return _inpoutFallback;
            }

            if (connect != PawnIO.PawnIOWrapper.ConnectResult.OK)
            {
                _loadFailure = $"PawnIO 连接失败：{connect}";
                _ = TryUseInpoutFallback(_loadFailure);
                wrapper.Dispose();
                return _inpoutFallback;
            }

            var blob = LoadModuleResource();
            if (blob is null || blob.Length == 0)
            {
                _loadFailure = $"内嵌资源 {ModuleResourceName} 缺失或为空";
                _ = TryUseInpoutFallback(_loadFailure);
                wrapper.Dispose();
                return _inpoutFallback;
            }

            if (!wrapper.LoadModule(blob))
            {
                _loadFailure = "模块装载被拒（LoadModule 返回 false）";
                _ = TryUseInpoutFallback(_loadFailure);
                wrapper.Dispose();
                return _inpoutFallback;
            }

            _pawn = wrapper;
            return true;
        }
        catch (Exception ex)
        {
            _loadFailure = $"装载抛异常：{ex.GetType().Name}：{ex.Message}";
            _ = TryUseInpoutFallback(_loadFailure);
            wrapper?.Dispose();
            return _inpoutFallback;
        }
    }

    /// <summary>
    /// Returns null when the resource cannot be opened; otherwise the whole stream is copied into a
    /// byte array.
    /// </summary>
    private static byte[]? LoadModuleResource()
    {
        using var stream = PawnIOModuleLoader.Open(ModuleResourceName);
        if (stream is null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    // 与其它进程共用 Mutex("Global\\Access_EC") 串行化 EC 访问
    private static bool TryEnterEcMutex(out Mutex? mutex, out bool held)
    {
        // Waits up to TimeoutMs for the named global mutex; a timeout disposes it and returns
        // false. An abandoned mutex still gives ownership to the waiter, so it counts as held. Any
        // other exception returns true with no mutex held, and the caller proceeds without it.
        mutex = null; held = false;
        try
        {
            mutex = new Mutex(false, MutexName);
            held = mutex.WaitOne(TimeoutMs);
            if (!held) { mutex.Dispose(); mutex = null; return false; }
            return true;
        }
        catch (AbandonedMutexException) { held = true; return true; }
        catch (Exception) { mutex?.Dispose(); mutex = null; held = false; return true; }
    }

    private static void ReleaseEcMutex(Mutex? mutex, bool held)
    {
        // Releases only when the mutex is owned, always disposes it, and swallows errors so the
        // finally blocks cannot throw.
        try { if (held) mutex!.ReleaseMutex(); mutex?.Dispose(); }
        catch (Exception) { }
    }

    // IBF/OBF 超时的处置分级：写路径超时 = EC 没取走我们写入的字节 ⇒ 硬中毒。
    // 读路径超时只记为软失败（返回 false）· 由 NoteReadOutcome 按连续失败次数决定是否中毒。
    private static void ReportSoftFailure(IoKind kind, string reason)
    {
        if (kind == IoKind.Write) Poison($"写路径 · {reason}");
        else _pendingSoftFailure = reason;   // 交给上抛者：若该次读失败他自己知道原因
    }

    /// <summary>
    /// A success resets the streak and clears both failure reasons. Each failure adds one, taking
    /// its reason from the pending soft failure. The third in a row (MaxConsecutiveReadFailures)
    /// poisons the channel, so fail, fail, success, fail leaves the count at 1. When the channel is
    /// already poisoned, the count is left alone.
    /// </summary>
    private static void NoteReadOutcome(bool ok)
    {
        if (ok)
        {
            _consecutiveReadFailures = 0;
            _lastReadFailure = "";
            _pendingSoftFailure = "";
        }
        else
        {
            if (_poisoned) return;               // 已中毒（如单次的 port I/O 异常）
            _consecutiveReadFailures++;
            _lastReadFailure = _pendingSoftFailure.Length > 0 ? _pendingSoftFailure : "读失败（未记录具体原因）";
            _pendingSoftFailure = "";
            if (_consecutiveReadFailures >= MaxConsecutiveReadFailures)
                Poison($"连续读失败 {_consecutiveReadFailures} 次（最后一次：{_lastReadFailure}）");
        }
    }

    private static void SettleBeforeTransaction()
    {
    }

    internal static string LastReadFailure { get { lock (Gate) return _lastReadFailure; } }

    internal static int LastStatusSeen { get { lock (Gate) return _lastStatusSeen; } }

    /// <summary>
    /// Reads _lastStatusSeen without taking Gate; it is called from inside the locked 0x81 sequence
    /// to annotate each step.
    /// </summary>
    internal static string DescribeLastStatus()
    {
        var s = _lastStatusSeen;
        if (s < 0) return "status=未读到";
        return $"status=0x{s:X2}（IBF={((s & StatusIbf) != 0 ? "1" : "0")} · OBF={((s & StatusObf) != 0 ? "1" : "0")}）";
    }

    private static void Poison(string reason)
    {
        // Keeps the first reason, so later faults never overwrite the cause that DescribeChannel
        // shows.
        if (_poisoned) return;
        _poisoned = true;
        _poisonReason = reason;
    }

    private enum IoKind { Read, Write }
}
