/*
 * Read-only diagnostics for a fan embedded controller: fixed register addresses, a state snapshot
 * read from several registers, and a text report. Describe checks the platform flag and then calls
 * TryReadState. TryReadState reads the mode, two duties, the CPU temperature and two two-byte fan
 * speeds through ReadByteAny. ReadByteAny tries the active EC transport first and falls back to
 * stable port reads. After a successful snapshot, Describe appends the LPC probe text that
 * ProbeLpcPath builds from DescribeLpc.
 */
using System;
using System.Text;

namespace CalleVel.Hardware {
    /// <summary>
    /// 无界平台风扇 EC 寄存器布局与只读探针：读取模式字、两路风扇占空比、CPU 温度与风扇转速。
    /// </summary>
    static class WujieFanEc {
        internal const int RegisterMode = 0x200D;     // bit0/1 = 11 ⇒ 读写模式
        internal const int RegisterDutyFan1 = 0x1804; // 主扇占空比 0..200
        internal const int RegisterDutyFan2 = 0x1809; // 副扇占空比 0..200
        internal const int RegisterCpuTemp = 0x043E;  // CPU 温度（℃）
        internal const int RegisterFan1RpmHigh = 0x0464; // 主扇转速高位，低位 +1
        internal const int RegisterFan2RpmHigh = 0x046C; // 副扇转速高位，低位 +1
        internal const int RegisterFanTableFan1 = 3872; // 0x0F20 主扇曲线占空比
        internal const int RegisterFanTableFan2 = 3920; // 0x0F50 副扇曲线占空比
        internal const int FanTableGpuDutyLength = 13;
        internal const int RegisterFanTableMax1 = 3933; // 0x0F5D
        internal const int RegisterFanTableMax2 = 3934; // 0x0F5E
        internal const int RegisterFanTableCtrl = 3935; // 0x0F5F
        internal const int FanTableCtrlFloor = 160;
        internal const int TableDownHysteresisC = 3; // 降档温度迟滞(℃)
        internal const int FanTableDutyMax = 200;       // 占空比满量程
        internal const int RegisterFanTableLatch = 1990; // 0x07C6 曲线锁存：写 0x04
        internal const int TableLatchBit = 0x04;
        internal const int RegisterFanIsolate = 1989; // 0x07C5 曲线隔离：bit7(0x80)
        internal const int RegisterCpuUpT = 3840; // 0x0F00 CPU 升档阈值
        internal const int RegisterCpuDownT = 3856; // 0x0F10 CPU 降档阈值
        internal const int RegisterGpuUpT = 3888; // 0x0F30 GPU 升档阈值
        internal const int RegisterGpuDownT = 3904; // 0x0F40 GPU 降档阈值
        internal const int RegisterCustomMode = 1798; // 0x0706 风扇模式
        internal const int RegisterRampRate = 1927; // 0x0787
        internal const int RegisterFanSoftStart1 = 3873; // 0x0F21
        internal const int RegisterFanSoftStart2 = 3921; // 0x0F51
        internal const int RegisterRestartHandshake = 1955; // 0x07A3
        internal const int RestartHandshakeBit = 0x40;

        internal const int FanTableActiveLength = 16;
        internal const int TableHeartbeatMs = 10000; // 档位表心跳(ms)
        /// <summary>
        /// With the 200 full scale of FanTableDutyMax, 8 raw equals a 4% duty tolerance.
        /// </summary>
        internal const int TableDriftToleranceRaw = 8; // 漂移容差(raw): 8/200
        internal const int TableLatchPulseMs = 50;

        internal const int HandoffResumeTemperatureC = 48; // 风扇交还 EC 的温度门槛(℃)
        internal const int FanFloorPercent = 20;       // 风扇转速下限(%)
        internal const int TableFanFloorPercent = 5;

        /// <summary>
        /// A null Program.hw gives null, which "== true" maps to false; any exception while reading
        /// the flag also yields false.
        /// </summary>
        internal static bool IsWujiePlatform() {
            try {
                return Program.hw?.WujieSmuApu == true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Every output gets a sentinel before any read (mode 0, the numbers -1), so a failed read
        /// leaves -1. Success depends only on the mode and both duties; temperature or fan speed
        /// failures leave -1 but do not fail the call.
        /// </summary>
        internal static bool TryReadState(out byte mode, out int duty1, out int duty2,
                                          out int tempC, out int fan1Rpm, out int fan2Rpm,
                                          out string detail) {
            mode = 0;
            duty1 = duty2 = tempC = fan1Rpm = fan2Rpm = -1;
            try {
                bool modeOk = ReadByteAny(RegisterMode, out var m, out var err1);
                bool d1Ok = ReadByteAny(RegisterDutyFan1, out var d1, out var err2);
                bool d2Ok = ReadByteAny(RegisterDutyFan2, out var d2, out var err3);
                bool tempOk = ReadByteAny(RegisterCpuTemp, out var te, out var err4);
                int f1lo = 0, f2lo = 0;
                // The low byte sits one address above the high byte. Because && short-circuits, it
                // is read only after the high byte succeeds, and f1lo stays 0 otherwise.
                bool f1Ok = ReadByteAny(RegisterFan1RpmHigh, out var f1, out _) && ReadByteAny(RegisterFan1RpmHigh + 1, out f1lo, out _);
                bool f2Ok = ReadByteAny(RegisterFan2RpmHigh, out var f2, out _) && ReadByteAny(RegisterFan2RpmHigh + 1, out f2lo, out _);
                // 转速 = (hi << 8) | lo
                int[] f1a = new[] { f1 & 0xFF, f1lo & 0xFF }, f2a = new[] { f2 & 0xFF, f2lo & 0xFF };
                bool f1Flat = f1Ok;
                bool f2Flat = f2Ok;
                mode = modeOk ? (byte)m : (byte)0;
                // A failed read, or a negative value, reports -1 rather than whatever the reader
                // left in d1.
                duty1 = d1Ok && d1 >= 0 ? d1 : -1;
                duty2 = d2Ok && d2 >= 0 ? d2 : -1;
                // Only 0..127 counts as a temperature; for example, a raw 200 becomes -1.
                tempC = tempOk && te >= 0 && te < 128 ? te : -1;
                // Example: high 0x0C and low 0x1C give (12 << 8) | 28 = 3100 rpm.
                if (f1Flat && f1a.Length == 2) { fan1Rpm = ((f1a[0] & 0xFF) << 8) | (f1a[1] & 0xFF); }
                if (f2Flat && f2a.Length == 2) { fan2Rpm = ((f2a[0] & 0xFF) << 8) | (f2a[1] & 0xFF); }
                // The detail text covers only mode and duties, each shown as its value or as the
                // error text from ReadByteAny.
                detail = "mode=" + (modeOk ? "0x" + m.ToString("X2") : "读取失败(" + err1 + ")")
                   + " · duty1=" + (d1Ok ? d1.ToString() : "读取失败(" + err2 + ")")
                   + " · duty2=" + (d2Ok ? d2.ToString() : "读取失败(" + err3 + ")");
                return modeOk && d1Ok && d2Ok;
            } catch (Exception ex) {
                // The out values already hold their sentinels here, because they were assigned
                // before the try block.
                detail = ex.GetType().Name + " " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A transport is selected lazily, only when none is active. The selection result is
        /// discarded, so a failed selection still falls through to the port reader below.
        /// </summary>
        private static bool ReadByteAny(int address, out int value, out string note) {
            // 驱动通道 → ACPI-EC 双通道。
            if (EcIo.Active == EcTransport.None) EcIo.TrySelect(out _);
            if (EcIo.TryReadByte(address, out value, out var errDrv)) { note = EcIo.Detail; return true; }
            // If the driver path fails, the port-based stable read is tried with 3 as its last
            // argument, and note names that path.
            if (EcPortIo.TryReadByteStable(address, out value, out var errAcpi, 3)) { note = "ACPI-EC"; return true; }
            // Both error texts are joined so the caller can see why each path failed.
            note = errDrv + "；ACPI-EC：" + errAcpi; return false;
        }

        /// <summary>
        /// LPC EC-RAM 只读探测：验证无界占空比/温度/模式地址在 LPC 通道上可读。
        /// </summary>
        private static string ProbeLpcPath() {
            var sb = new StringBuilder();
            sb.AppendLine("[无界风扇 · LPC EC-RAM 只读探测（宝龙达同款通道，仅读）]");
            try {
                sb.AppendLine("LPC EC-RAM 基准（温度 0x043E / 转速 0x0464）：" + DescribeLpc(RegisterCpuTemp) + " · " + DescribeLpc(RegisterFan1RpmHigh));
                sb.AppendLine("无界占空比（0x1800/0x1801/0x1804/0x1806/0x1809）：" + DescribeLpc(0x1800) + " · " + DescribeLpc(0x1801) + " · " + DescribeLpc(RegisterDutyFan1) + " · " + DescribeLpc(0x1806) + " · " + DescribeLpc(RegisterDutyFan2));
                sb.AppendLine("模式/转速（0x200D / 0xC834 / 0xC835）：" + DescribeLpc(RegisterMode) + " · " + DescribeLpc(0xC834) + " · " + DescribeLpc(0xC835));
                // Both duties must lie in 0..FanTableDutyMax (200). Short-circuiting means fan 2
                // is read only after fan 1 passes.
                bool dutyOk = EcLpcIo.TryReadByte(RegisterDutyFan1, out var dProbe) && dProbe >= 0 && dProbe <= FanTableDutyMax
                    && EcLpcIo.TryReadByte(RegisterDutyFan2, out var dProbe2) && dProbe2 >= 0 && dProbe2 <= FanTableDutyMax;
                // The temperature must be strictly between 0 and 120, which is tighter than the
                // 0..127 accepted by TryReadState.
                bool tempOk = EcLpcIo.TryReadByte(RegisterCpuTemp, out var tProbe) && tProbe > 0 && tProbe < 120;
                sb.AppendLine(dutyOk && tempOk
                    ? "结论：LPC 通道可读无界占空比/温度 ⇒ 写入也可尝试改走 PawnIO（不依赖 inpoutx64）。"
                    : "结论：LPC 通道读不到（或值不合理）⇒ 写入仍需 inpoutx64（I2EC）或自研 PawnIO I2EC 模块。");
            } catch (Exception ex) {
                // An exception ends the probe, but the lines already appended are kept.
                sb.AppendLine("LPC 探测异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
            // TrimEnd removes the trailing newline, so Describe's AppendLine adds exactly one line
            // break after the probe.
            return sb.ToString().TrimEnd();
        }

        private static string DescribeLpc(int address) {
            // A failed read is shown inline as unreadable instead of failing the whole line.
            return EcLpcIo.TryReadByte(address, out var v)
                ? "0x" + address.ToString("X4") + "=0x" + v.ToString("X2") : "0x" + address.ToString("X4") + "=读不到";
        }

        internal static string Describe() {
            var sb = new StringBuilder();
            sb.AppendLine("[无界风扇 EC（只读探针）]");
            try {
                sb.AppendLine("平台识别：" + (IsWujiePlatform() ? "命中（WujieSmuApu）" : "未命中（本机不是无界 APU，跳过）"));
                // This early return skips the trailing blank line that the normal path appends at
                // the end.
                if (!IsWujiePlatform()) { return sb.ToString(); }
                // The text from the selection is printed as the channel whether or not the
                // selection succeeded.
                EcIo.TrySelect(out var ch);
                sb.AppendLine("EC 通道：" + ch + " · ACPIDriver=" + (AcpiDriverEc.IsAvailable() ? "在" : "不在") + " · I2EC=" + (I2ecInpOut.IsAvailable ? "可用" : "不可用"));
                if (!TryReadState(out byte mode, out int duty1, out int duty2, out int tempC, out int f1rpm, out int f2rpm, out string rawDetail)) {
                    sb.AppendLine("读取失败：" + rawDetail);
                    // A failed read is reported as unavailable rather than unsupported, and it
                    // returns before the LPC probe and the trailing blank line.
                    sb.AppendLine("结论：通道/地址不可用（未写入任何占空比；不据此判定不支持）");
                    return sb.ToString();
                }
                // Read-write mode means both low bits are set. For example, 0x03 and 0x07 qualify,
                // but 0x01 does not.
                sb.AppendLine($"模式 0x200D=0x{mode:X2}（bit0/1={((mode & 0x03) == 0x03 ? "读写模式" : "非读写模式")}）");
                sb.AppendLine($"占空比：主扇={duty1}/200 · 副扇={duty2}/200 · CPU={tempC}℃ · 主扇={f1rpm}rpm · 副扇={f2rpm}rpm");
                sb.AppendLine("参考语义：占空比 0..200 → 0..100%；低于 20% 副扇可能被判堵转闭锁；写曲线只走 table 后端（0x0F20/0x0F50 前 8 字节 + 0x07C6 写 0x04 锁存 + 0x07C5 bit7 隔离），写表失败即交还 EC 原生曲线。");
                sb.AppendLine("边界：本段只读。");
                sb.AppendLine(ProbeLpcPath());
            } catch (Exception ex) {
                sb.AppendLine("风扇 EC 探针异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
            // The blank line separates this section from the next one, on both the success path
            // and the exception path.
            sb.AppendLine();
            return sb.ToString();
        }
    }
}
