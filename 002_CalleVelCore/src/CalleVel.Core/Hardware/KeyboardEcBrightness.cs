/*
 * Maps keyboard brightness levels 0..3 to byte values in embedded-controller register 0x1807, and
 * writes them with read-back verification. TrySetLevel first checks the hardware descriptor (Gen30
 * generation plus UsesObtaza). It skips the write if the register already holds the target.
 * Otherwise it tries the port-I/O path and falls back to the LPC path when the read-back does not
 * match. Nonzero levels are stored in AppConfig, so TrySetOff can capture the lit level before
 * writing 0. KeyboardLightingCalibration separately caps a probed brightness maximum at a declared
 * one.
 */
using System;

namespace CalleVel.Hardware;

/// <summary>
/// 30 系小键盘亮度硬件路径：宝龙达 EC 寄存器 0x1807（档位 0..3 对应 OFF/低/中/高）。
/// </summary>
internal static class KeyboardEcBrightness
{
    internal const int RegisterAddress = 0x1807;
    internal const string LastBrightnessKey = "kbd_last_brightness";

    internal static int ValueForLevel(int level)
    {
        // Out-of-range levels return -1 instead of throwing, and callers treat a negative result
        // as invalid. For example, level 4 gives -1, so TrySetLevel logs and writes nothing.
        if (level < 0 || level > 3) return -1;
        return LevelValues[level];
    }

    /// <summary>回读当前档位；读不到或值不合法时返回 false。</summary>
    internal static bool TryReadCurrentLevel(out int level)
    {
        level = -1;
        if (!EcPortIo.TryReadByte(RegisterAddress, out int value)) return false;
        // Only the four exact table bytes are accepted, so any other byte read back (for example
        // 0x80) yields -1 and the method returns false.
        level = LevelFromPwm(value);
        return level >= 0;
    }

    /// <summary>
    /// Defaults to 3 when nothing is stored, and clamps to 1..3 so a stored 0 or out-of-range value
    /// never restores "off" as the remembered brightness.
    /// </summary>
    internal static int GetLastLevel() =>
        Math.Clamp(AppConfig.Get(LastBrightnessKey, 3), 1, 3);

    internal static void RememberCurrentLevel(int level)
    {
        // Level 0 and out-of-range values are ignored, so the stored value stays the last lit
        // level.
        if (level >= 1 && level <= 3) AppConfig.Set(LastBrightnessKey, level);
    }

    /// <summary>
    /// Inverse of LevelValues; the two must list the same four bytes in the same order.
    /// </summary>
    internal static int LevelFromPwm(int pwm) => pwm switch
    {
        0x00 => 0,
        0x66 => 1,
        0xB3 => 2,
        0xFF => 3,
        _ => -1
    };

    /// <summary>写档位到 0x1807 并回读确认；ACPI 通道不成功时改走 LPC 通道。</summary>
    internal static bool TrySetLevel(int level, ObtazaWmi wmi, out int readback, out int wmi18,
        string source = "未标注")
    {
        readback = -1;
        wmi18 = -1;

        WelvolinHw? hw = Program.hw;
        if (hw == null || hw.DgpuGeneration != Gpu.DgpuGenerationKind.Gen30 || !hw.UsesObtaza)
        {
            string skip = "[kbd] 30 系 EC 键盘：跳过（非宝龙达 · gen=" +
                (hw == null ? "hw=null" : hw.DgpuGeneration.ToString()) + "）";
            if (Logger.TryMarkChanged("kbd30-ec-brightness-skip", skip))
                Logger.WriteError(skip);
            return false;
        }

        // This pre-write value only feeds the logs on the invalid and already-set paths; it is
        // read again after any write.
        wmi18 = ReadWmi18(wmi);

        int value = ValueForLevel(level);
        if (value < 0)
        {
            LogVisible("kbd-ec-invalid-level",
                $"[kbd-ec] ⛔ 写亮度失败：档位={level} 越界（只允许 0..3）⇒ 不写");
            return false;
        }
        byte target = (byte)value;

        int current = -1;
        // Matching the target skips a redundant write. readback is filled only on this path, not
        // when the read fails and execution falls through to the write.
        if (EcPortIo.TryReadByte(RegisterAddress, out current) && current == target)
        {
            readback = current;
            if (level > 0)
            {
                RememberCurrentLevel(level);
                LogOn(level, target);
            }
            LogVisible("kbd-ec-already-" + level,
                $"[kbd-ec] 写亮度：档位={level} 已是目标 0x1807=0x{target:X2}（回读=0x{current:X2} ✅ · WMI18={FormatWmi18(wmi18)}）");
            return true;
        }

        string channel = "ACPI";
        TraceEcWrite(level, target, source, channel);

        bool okWrite = EcPortIo.TryWriteByte(RegisterAddress, target);
        int value1 = -1;
        bool okRead = EcPortIo.TryReadByte(RegisterAddress, out value1);
        // Success needs the write, the read and an exact match. A write that reports success but
        // reads back a different byte still falls through to LPC.
        bool ok = okWrite && okRead && value1 == target;

        if (!ok)
        {
            channel = "LPC";
            TraceEcWrite(level, target, source, channel);
            bool okWriteLpc = EcLpcIo.TryWriteByte(RegisterAddress, target, out _);
            bool okReadLpc = EcLpcIo.TryReadByte(RegisterAddress, out int valueLpc);
            if (okWriteLpc && okReadLpc && valueLpc == target)
            {
                ok = true;
                value1 = valueLpc;
            }
            else
            {
                // Keeps the most informative read-back for the failure log: the LPC value if it
                // could be read, otherwise the port-path value (or -1).
                value1 = okReadLpc ? valueLpc : value1;
            }
        }

        readback = value1;
        wmi18 = ReadWmi18(wmi);

        if (ok)
        {
            if (level > 0)
            {
                RememberCurrentLevel(level);
                LogOn(level, target);
            }
            LogVisible("kbd-ec-ok-" + level + "-" + channel,
                $"[kbd-ec] 写亮度：档位={level} ⇒ 0x1807=0x{target:X2}（回读=0x{readback:X2} ✅ · WMI18={FormatWmi18(wmi18)} · 通道={channel}）");
            return true;
        }

        LogVisible("kbd-ec-fail-" + level + "-" + channel,
            $"[kbd-ec] ⛔ 写亮度失败：档位={level} 目标=0x{target:X2} 回读={(readback >= 0 ? "0x" + readback.ToString("X2") : "读不到")}（WMI18={FormatWmi18(wmi18)} · 通道={channel}）⇒ 不重试");
        return false;
    }

    /// <summary>关灯写：先记住当前档位，再写硬件 OFF。</summary>
    internal static bool TrySetOff(ObtazaWmi wmi, out int readback, out int wmi18, string source = "关灯写(EC)")
    {
        readback = -1;
        wmi18 = -1;

        WelvolinHw? hw = Program.hw;
        if (hw == null || hw.DgpuGeneration != Gpu.DgpuGenerationKind.Gen30 || !hw.UsesObtaza)
        {
            string skip = "[kbd] 30 系 EC 键盘：跳过（非宝龙达 · gen=" +
                (hw == null ? "hw=null" : hw.DgpuGeneration.ToString()) + "）";
            if (Logger.TryMarkChanged("kbd30-ec-brightness-skip", skip))
                Logger.WriteError(skip);
            return false;
        }

        int last = GetLastLevel();
        // A live nonzero register value overrides the stored level, so the remembered level is
        // what the keyboard currently shows.
        if (EcPortIo.TryReadByte(RegisterAddress, out int current) && LevelFromPwm(current) is > 0 and var livePwmLevel)
        {
            last = livePwmLevel;
            RememberCurrentLevel(livePwmLevel);
        }

        // Level 0 makes TrySetLevel skip RememberCurrentLevel, so the level saved just above
        // survives the off write.
        if (!TrySetLevel(0, wmi, out readback, out wmi18, source)) return false;
        LogVisible("kbd30-bright-off",
            $"[kbd] 30 系亮度=OFF：0x1807=0x00（已记忆删除前档位={last}）");
        return true;
    }

    private static void LogOn(int level, byte target) =>
        LogVisible("kbd30-bright-on",
            $"[kbd] 30 系亮度=ON：0x1807=0x{target:X2}（档位={level} · 上次亮度记忆={GetLastLevel()}）");

    /// <summary>
    /// Exceptions and failed reads both map to -1, which FormatWmi18 prints as unreadable.
    /// </summary>
    private static int ReadWmi18(ObtazaWmi? wmi)
    {
        if (wmi == null) return -1;
        try
        {
            return wmi.TryReadByte(ObtazaWmi.Function.RgbKeyboardBrightness, out byte value)
                ? value
                : -1;
        }
        catch { return -1; }
    }

    private static string FormatWmi18(int wmi18) => wmi18 < 0 ? "读不到" : wmi18.ToString();

    private static void TraceEcWrite(int level, byte target, string source, string channel)
    {
        bool displayOn = Program.hw != null && Program.hw.KeyboardPower;
        Logger.WriteError(
            $"[kbd-trace] 写 0x1807=0x{target:X2} ← 来源={source} · 档位={level} · 电源意图={(displayOn ? "开" : "关")} · 通道={channel} · 调用链={DescribeEcCallChain(3)}");
    }

    private static string DescribeEcCallChain(int maxFrames)
    {
        try
        {
            // Skipping 2 frames drops this method and TraceEcWrite, so with maxFrames 3 the chain
            // normally reads TrySetLevel ← its caller ← that caller's caller.
            var trace = new System.Diagnostics.StackTrace(2, fNeedFileInfo: false);
            var sb = new System.Text.StringBuilder();
            // A negative maxFrames becomes 0, and the count never exceeds the available frames.
            int n = Math.Min(Math.Max(0, maxFrames), trace.FrameCount);
            for (int i = 0; i < n; i++)
            {
                var method = trace.GetFrame(i)?.GetMethod();
                if (method == null) continue;
                if (sb.Length > 0) sb.Append(" ← ");
                sb.Append(method.DeclaringType?.Name).Append('.').Append(method.Name);
            }
            return sb.Length > 0 ? sb.ToString() : "n/a";
        }
        catch { return "n/a"; }
    }

    private static void LogVisible(string key, string message)
    {
        // Each call site passes its own key (TrySetLevel builds keys from level and channel), so
        // the key decides which messages are compared with each other.
        if (Logger.TryMarkChanged(key, message))
            Logger.WriteError(message);
    }

    /// <summary>
    /// The index is the level: 0→0x00, 1→0x66, 2→0xB3, 3→0xFF.
    /// </summary>
    private static readonly byte[] LevelValues = [0x00, 0x66, 0xB3, 0xFF];
}

/// <summary>30 系键盘 LED 控制面读回后的安全范围。</summary>
internal sealed class KeyboardLightingCalibration
{
    private KeyboardLightingCalibration(bool brightnessProbed, int brightnessMax, string detail)
    {
        BrightnessProbed = brightnessProbed;
        BrightnessMax = brightnessMax;
        Detail = detail;
    }

    internal bool BrightnessProbed { get; }
    internal int BrightnessMax { get; }
    internal string Detail { get; }

    internal static KeyboardLightingCalibration Conservative(int declaredBrightnessMax, string reason)
    {
        // A declared maximum of 0 or less becomes 1, so BrightnessMax is at least 1.
        int safe = Math.Max(1, declaredBrightnessMax);
        return new KeyboardLightingCalibration(false, safe,
            "保守回退（" + reason + "）：亮度上限=" + safe + "（声明值）");
    }

    internal static KeyboardLightingCalibration FromProbe(
        int declaredBrightnessMax, int probedBrightnessMax, string detail)
    {
        int declared = Math.Max(1, declaredBrightnessMax);
        bool probed = probedBrightnessMax >= 1;
        // A probe result below 1 counts as not probed and the declared value is used. Otherwise
        // the probe is capped at the declared maximum: declared 3, probed 5 gives 3; probed 2
        // gives 2.
        int safe = probed ? Math.Clamp(probedBrightnessMax, 1, declared) : declared;
        return new KeyboardLightingCalibration(probed, safe, detail);
    }
}
