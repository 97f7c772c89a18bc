/*
 * Reads and changes the keyboard backlight by calling the ACPIDriver device directly with
 * DeviceIoControl, without going through EcIo. Each register access in ReadRegister and TryApply
 * opens its own device handle under the Gate lock and closes it before returning. TryApply reads
 * the current byte, works out the target level, then writes it in one of four layouts. The app's
 * white_kbd_scheme setting (percent or wujie) takes precedence, then the declared pf scheme, then
 * a default on/off layout. The pf and default paths read back after a short pause and return
 * whether the register matches; the two configured schemes return only the write result.
 */
using System.Runtime.InteropServices;

namespace CalleVel.Hardware
{
    /// <summary>
    /// 键盘背光：经 ACPIDriver 的 IOCTL 读写 EC 寄存器 0x78C。
    /// </summary>
    internal static class EcKeyboardLight
    {
        internal const int Register = 0x78C;          // 1932
        /// <summary>
        /// Control codes passed to DeviceIoControl for a single-byte read and write; Read and Write
        /// build the input layout for each.
        /// </summary>
        private const uint IoctlEcRead  = 0x9C402508,
                           IoctlEcWrite = 0x9C40250C;
        private const string DevicePath = @"\\.\ACPIDriver";

        // 寄存器位：
        //   bit1 (2)   = PowerDisable —— 1 = 关背光电源
        //   bit0 (1)   = 启用
        //   bit4 (16)  = 允许软件控制
        //   bits5-7    = 亮度档
        private const byte PowerDisableBit = 0x02;    // 1 = 关电源
        private const byte EnableBit = 0x01;          // 1 = 启用
        private const byte SoftwareTakeoverBit = 0x10; // 1 = 允许软件控制
        private const int BrightnessShift = 5;        // 亮度档在 bit5-7
        /// <summary>
        /// Companion registers: PulseTrigger pulses 0x767 after some writes, and only the wujie
        /// scheme uses 0x7AB.
        /// </summary>
        private const int TriggerRegister = 0x767;    // 1895 锁存器
        private const byte TriggerPulse = 0x20;       // bit5 脉冲
        private const int ModeIndexRegister = 0x7AB; // 1963 模式索引
        /// <summary>
        /// Highest level that TryApply writes; TrySetBrightness and TryApply reject anything above
        /// it.
        /// </summary>
        internal const int MaxBrightnessLevel = 2;

        /// <summary>当前页签声明的键盘背光档数。</summary>
        internal static int DeclaredLevels { get { return MaxBrightnessLevel; } }
        /// <summary>当前页签是否隐藏亮度滑杆。</summary>
        internal static bool BrightnessHidden { get { return DeclarationRuntime.Flag("keyboardBacklight", "hideBrightness"); } }
        /// <summary>当前页签是否只有白光。</summary>
        internal static bool IsWhiteOnly { get { return DeclarationRuntime.Flag("keyboardBacklight", "whiteOnly"); } }
        /// <summary>生产写入是否执行固件 0x78C 锁存触发。</summary>
        internal static bool LatchEnabled
        {
            // True unless the declared latch parameter is exactly "0" after trimming, so a missing
            // parameter leaves the latch enabled.
            get { return !String.Equals((DeclarationRuntime.Param("keyboardBacklight", "latch") ?? "").Trim(), "0", StringComparison.Ordinal); }
        }
        /// <summary>系统热键是否交给固件处理。</summary>
        internal static bool HotkeyByFirmware
        {
            // The opposite default: true only when the hotkey parameter is exactly "0", so a
            // missing parameter means false.
            get { return String.Equals((DeclarationRuntime.Param("keyboardBacklight", "hotkey") ?? "").Trim(), "0", StringComparison.Ordinal); }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern nint CreateFile(string name, uint access, uint share, nint security,
                                      uint disposition, uint flags, nint template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(nint handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(nint handle, uint code, nint inBuffer, int inSize,
                                           nint outBuffer, int outSize, out int returned,
                                           nint overlapped);

        /// <summary>
        /// Serializes each open, IOCTL and close sequence, so one read-modify-write of 0x78C cannot
        /// interleave with another within this process.
        /// </summary>
        static readonly object Gate = new object();

        internal static bool IsChannelAvailable()
        {
            try
            {
                // Opens for read/write access with shared read/write and open-existing
                // disposition; -1 is INVALID_HANDLE_VALUE. The handle is closed at once, so this
                // only proves the device opens, and the catch turns P/Invoke failures into false.
                var handle = CreateFile(DevicePath, 0xC0000000, 0x3, nint.Zero, 0x3, 0, nint.Zero);
                if (handle == new nint(-1)) return false;
                CloseHandle(handle);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static int ReadRegister()
        {
            lock (Gate)
            {
                // Returns -1 both when the device cannot be opened and when the read itself fails.
                var handle = CreateFile(DevicePath, 0xC0000000, 0x3, nint.Zero, 0x3, 0, nint.Zero);
                if (handle == new nint(-1)) return -1;
                try { return Read(handle, Register); }
                finally { CloseHandle(handle); }
            }
        }

        /// <summary>
        /// 读键盘背光：on = PowerDisable 位为 0 且亮度档 &gt; 0；亮度档取 bit5-7。
        /// </summary>
        internal static bool TryGet(out bool on, out int brightnessLevel)
        {
            on = false;
            brightnessLevel = -1;
            var v = ReadRegister();
            if (v < 0) return false;
            // Three bits are read for the level here, giving 0 to 7. 0x51 gives level 2 with bit1
            // clear, so on; 0x53 gives the same level with PowerDisable set, so off.
            brightnessLevel = (v >> BrightnessShift) & 0x07;
            on = ((v & PowerDisableBit) == 0) && brightnessLevel > 0;
            return true;
        }

        /// <summary>设电源开关。</summary>
        internal static bool TrySetPower(bool on) => TryApply(on, null);

        /// <summary>设亮度档 0~2（0 = 关）。</summary>
        internal static bool TrySetBrightness(int level0to2)
        {
            // Level 0 becomes TryApply(false, 0), which goes through the off path.
            if (level0to2 < 0 || level0to2 > MaxBrightnessLevel) return false;
            return TryApply(level0to2 > 0, level0to2);
        }

        /// <summary>
        /// 读-改-写 0x78C，写后回读校验。level 0=关，1=暗，2=亮。
        /// </summary>
        internal static bool TryApply(bool? on, int? brightnessLevel0to2)
        {
            // Out-of-range levels are rejected before the device is opened.
            if (brightnessLevel0to2 is int bb && (bb < 0 || bb > MaxBrightnessLevel)) return false;
            lock (Gate)
            {
                var handle = CreateFile(DevicePath, 0xC0000000, 0x3, nint.Zero, 0x3, 0, nint.Zero);
                if (handle == new nint(-1))
                {
                    Logger.WriteError("[kbd-ec] 键盘背光：\\\\.\\ACPIDriver 打不开（UWACPIDriver 未装/未运行或权限不足）");
                    return false;
                }
                try
                {
                    var r = Read(handle, Register);
                    if (r < 0)
                    {
                        Logger.WriteError("[kbd-ec] 键盘背光：读 0x78C 失败（EC 通道不通）");
                        return false;
                    }
                    // Target level: on=true keeps a nonzero current level or chooses 2, on=false
                    // chooses 0, and an explicit level overrides both. For example, current 1 with
                    // on=true and no level stays 1. Only two bits are read here.
                    var curLevel = (r >> BrightnessShift) & 0x03;
                    var newLevel = curLevel;
                    if (on.HasValue)
                    {
                        if (on.Value) newLevel = curLevel > 0 ? curLevel : MaxBrightnessLevel;
                        else newLevel = 0;
                    }
                    if (brightnessLevel0to2 is int bl) newLevel = bl;
                    if (newLevel > MaxBrightnessLevel) newLevel = MaxBrightnessLevel;

                    // The app setting wins over the declared scheme; lowercasing it lets "Percent"
                    // match as well.
                    var scheme = (AppConfig.GetString("white_kbd_scheme", null) ?? "").Trim().ToLowerInvariant();
                    if (scheme == "wujie" || scheme == "percent")
                    {
                        var mi = Read(handle, ModeIndexRegister);
                        bool wok;
                        if (scheme == "percent")
                        {
                            // percent writes the level as a raw percentage over the whole
                            // register: 0 → 0, 1 → 33, 2 → 100.
                            var pct = newLevel <= 0 ? 0 : newLevel == 1 ? 33 : 100;
                            wok = Write(handle, Register, unchecked((byte)pct));
                        }
                        else
                        {
                            // wujie: the mode register keeps its low five bits and takes the level
                            // in bits 5-7 plus bit0. Level 2 gives stateBits 0x41, and with 0x7AB
                            // at 0x0A the result is 0x4B. If 0x7AB cannot be read, stateBits is
                            // written alone.
                            var stateBits = newLevel <= 0 ? 0 : ((newLevel & 7) << 5) | 0x01;
                            var nv = mi < 0 ? stateBits : ((mi & 0x1F) | (stateBits & 0xE1));
                            wok = Write(handle, ModeIndexRegister, unchecked((byte)nv));
                            // 0x78C keeps bits 0, 2 and 3, clears PowerDisable and sets takeover
                            // (0x10), or takeover plus PowerDisable (0x12) when turning off. For
                            // example, r = 0x53 turning on gives 0x11.
                            wok &= Write(handle, Register, unchecked((byte)((r & 0x0F & ~PowerDisableBit) | (newLevel > 0 ? 0x10 : 0x12))));
                        }
                        // This scheme always pulses the trigger. The readback only feeds the log,
                        // and success is the write result alone.
                        PulseTrigger(handle);
                        var nvReadWuJie = Read(handle, Register);
                        Logger.WriteError($"[kbd-ec] 键盘背光（{scheme}）：0x78C 0x{(byte)r:X2} -> 0x{nvReadWuJie:X2}（{DescribeLevel(newLevel)} · 0x7AB 0x{(mi < 0 ? "?" : mi.ToString("X2"))}）{(wok ? " 写=成功" : " 写=失败")}");
                        return wok;
                    }
                    else if (String.Equals((DeclarationRuntime.Param("keyboardBacklight", "scheme") ?? "").Trim(), "pf", StringComparison.OrdinalIgnoreCase))
                    {
                        var b = newLevel > 0;
                        // pf keeps bits 0, 2 and 3, forces takeover, puts the two-bit level in
                        // bits 5-6, and sets PowerDisable only for level 0. For example, r = 0x43
                        // at level 1 gives 0x31.
                        var nvPf = ((r | SoftwareTakeoverBit) & 0x1F & ~PowerDisableBit) | ((newLevel & 0x03) << BrightnessShift) | (b ? 0 : PowerDisableBit);
                        var okPf = Write(handle, Register, unchecked((byte)nvPf));
                        // Pulses the latch only when LatchEnabled, then waits 10 ms before reading
                        // back.
                        if (LatchEnabled) PulseTrigger(handle);

                        Thread.Sleep(10);
                        var rb = Read(handle, Register);
                        var lvlPf = rb < 0 ? -1 : (rb >> BrightnessShift) & 0x03;
                        var powPf = rb >= 0 && ((rb & PowerDisableBit) == 0);
                        // Turning on must read back the same level with power enabled; turning off
                        // only needs PowerDisable set, whatever the level bits hold.
                        var consistentPf = okPf && (b ? (lvlPf == newLevel && powPf == true) : powPf == false);
                        Logger.WriteError($"[kbd-ec] 键盘背光：0x78C 0x{(byte)r:X2} -> 0x{unchecked((byte)nvPf):X2}（{DescribeLevel(newLevel)} · pf） ⇒ {(consistentPf ? "回读一致" : $"未确认（写={(okPf ? "成功" : "失败")} · 回读档={(lvlPf < 0 ? "读不到" : lvlPf.ToString())}）")}");
                        // The carousel is stopped for level 0 even if the readback did not confirm
                        // it.
                        if (newLevel == 0) NucKeyboardLighting.StopCarousel();
                        return consistentPf;
                    }
                    else if (newLevel > 0)
                    {
                        // 开：清 PowerDisable 与亮度位，置软件控制位，写入亮度档。
                        int nvB = (r & 0xEF & 0x1F & ~PowerDisableBit) | SoftwareTakeoverBit | (newLevel << BrightnessShift);
                        // Masking with 0xEF & 0x1F and clearing PowerDisable leaves bits 0, 2 and
                        // 3. For example, r = 0x53 at level 2 gives 0x01 | 0x10 | 0x40 = 0x51.
                        // This path sends no latch pulse.
                        bool okB = Write(handle, Register, unchecked((byte)nvB));
                        System.Threading.Thread.Sleep(10);
                        var rbB = Read(handle, Register);
                        var lvlB = rbB < 0 ? -1 : (rbB >> BrightnessShift) & 0x03;
                        var powB = rbB >= 0 && ((rbB & PowerDisableBit) == 0);
                        // Confirmed only when the write succeeded, the two-bit level reads back
                        // equal, and PowerDisable is clear.
                        var consistentB = okB && lvlB == newLevel && powB == true;
                        Logger.WriteError($"[kbd-ec] 键盘背光：0x78C 0x{(byte)r:X2} -> 0x{unchecked((byte)nvB):X2}（{DescribeLevel(newLevel)}） ⇒ {(consistentB ? "回读一致" : $"未确认（写={(okB ? "成功" : "失败")} · 回读档={(lvlB < 0 ? "读不到" : lvlB.ToString())}）")}");
                        return consistentB;
                    }
                    else
                    {
                        // 关：保留其余位，仅置 PowerDisable=1。
                        int nvOff = r | PowerDisableBit; // 置 bit1 PowerDisable=1 关背光
                        // Turning off leaves bits 5-7 untouched, so a later TrySetPower(true)
                        // reads the old level back as curLevel and restores it.
                        bool okOff = Write(handle, Register, unchecked((byte)nvOff));
                        System.Threading.Thread.Sleep(10);
                        var rbOff = Read(handle, Register);
                        var lvlOff = rbOff < 0 ? -1 : (rbOff >> BrightnessShift) & 0x03;
                        var powOff = rbOff >= 0 && ((rbOff & PowerDisableBit) == 0);
                        // Only the PowerDisable bit is checked, and the carousel is stopped only
                        // when the off state was confirmed.
                        var consistentOff = okOff && powOff == false;
                        Logger.WriteError($"[kbd-ec] 键盘背光：0x78C 0x{(byte)r:X2} -> 0x{unchecked((byte)nvOff):X2}（{DescribeLevel(newLevel)}） ⇒ {(consistentOff ? "回读一致" : $"未确认（写={(okOff ? "成功" : "失败")} · 回读档={(lvlOff < 0 ? "读不到" : lvlOff.ToString())}）")}");
                        if (newLevel == 0 && consistentOff) NucKeyboardLighting.StopCarousel();
                        return consistentOff;
                    }
                }
                finally { CloseHandle(handle); }
            }
        }

        /// <summary>
        /// 脉冲 0x767：OR bit5 写入，失败不重试；回读 bit5 未清时再等 300ms 回读一次。
        /// </summary>
        private static void PulseTrigger(nint handle)
        {
            // If 0x767 cannot be read, nothing is written. Only bit5 is added, so the other bits
            // keep their read values.
            var rd = Read(handle, TriggerRegister);
            if (rd < 0) return;
            var nv = rd | TriggerPulse;
            var ok = Write(handle, TriggerRegister, unchecked((byte)nv));
            System.Threading.Thread.Sleep(10);
            var rb = Read(handle, TriggerRegister);
            // If bit5 is still set after 10 ms, it is read once more 300 ms later. The result is
            // only logged, and callers receive no status.
            if (rb >= 0 && (rb & TriggerPulse) != 0) { System.Threading.Thread.Sleep(300); rb = Read(handle, TriggerRegister); }
            Logger.WriteError($"[kbd-ec] 0x767 脉冲 0x{rd:X2} -> 0x{nv:X2} 写入={ok} · 回读={(rb < 0 ? "读不到" : $"0x{rb:X2}")}{(rb >= 0 && (rb & TriggerPulse) == 0 ? "（固件已清 · 已接收）" : "（bit5 未清 · 未被吃掉）")}");
        }

        private static string DescribeLevel(int level) => level switch { 0 => "关", 1 => "暗", 2 => "亮", _ => level.ToString() };

        // ===== 原始 IOCTL =====
        static int Read(nint handle, int address)
        {
            // Input is the address as a 32-bit integer. The first output byte is returned when the
            // call succeeds and reports at least one byte; otherwise the result is -1.
            var inBuf = Marshal.AllocHGlobal(4);
            var outBuf = Marshal.AllocHGlobal(16);
            try
            {
                Marshal.WriteInt32(inBuf, 0, address);
                return DeviceIoControl(handle, IoctlEcRead, inBuf, 4, outBuf, 16, out var returned, nint.Zero) && returned > 0
                    ? Marshal.ReadByte(outBuf) : -1;
            }
            finally { Marshal.FreeHGlobal(inBuf); Marshal.FreeHGlobal(outBuf); }
        }

        static bool Write(nint handle, int address, byte value)
        {
            // Input is the 32-bit address followed by the value byte, sent as 5 of the 8 allocated
            // bytes. The output buffer is supplied but never examined.
            var inBuf = Marshal.AllocHGlobal(8);
            var outBuf = Marshal.AllocHGlobal(16);
            try
            {
                Marshal.WriteInt32(inBuf, 0, address);
                Marshal.WriteByte(inBuf, 4, value);
                return DeviceIoControl(handle, IoctlEcWrite, inBuf, 5, outBuf, 16, out _, nint.Zero);
            }
            finally { Marshal.FreeHGlobal(inBuf); Marshal.FreeHGlobal(outBuf); }
        }
    }
}
