/*
 * Detects and switches a four-valued performance mode (0 to 3) by reading and writing
 * embedded-controller bytes through AcpiDriverEc, and logs register state along the way.
 * TryReadVisualMode decodes the mode from the mode-index, fan-boost clamp, custom-flag and quiet
 * bytes. It also logs changes against _lastReadVisual and writes a deduplicated register snapshot.
 * TryApplyMode derives new register values from the current ones, writes them in a fixed order
 * gated by plCustom switches, then reads back to verify. Only a verified write stamps
 * _lastSelfWriteTicks and sets _selfCustomMode, and the read path uses both to tell this program's
 * changes from external ones and to keep reporting custom mode.
 */
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace CalleVel.Hardware;

internal static partial class GcuEcExperimental
{
    internal static void LogCurrentState(string reason)
    {
        // When disabled, the short-circuit returns before the exchange, so the one-time log slot
        // is kept for the first call made while enabled.
        if (!Enabled || Interlocked.Exchange(ref _probeLogged, 1) != 0) return;
        if (AcpiDriverEc.TryReadByte(ModeIndexAddress, out byte mode)
            && AcpiDriverEc.TryReadByte(TriggerAddress, out byte trigger)
            && AcpiDriverEc.TryReadByte(TurboTriggerAddress, out byte turbo))
        {
            // The result is logged even when the decode fails, in which case it shows -1. The call
            // also updates _lastReadVisual and may log a mode change.
            TryReadVisualMode(out int visual);
            Logger.WriteError($"[gcu-ec] 探针（{reason}）：1963=0x{mode:X2} 1895=0x{trigger:X2} 1115=0x{turbo:X2} 直读模式={visual}");
        }
        else Logger.WriteError("[gcu-ec] 探针失败：ACPIDriver EC 读取不可用");
    }

    /// <summary>
    /// Reads a fixed list of EC bytes, plus five fan points, into one line and logs it only when
    /// the dedup key differs from the previous call's key.
    /// </summary>
    private static void LogRegisterSnapshot(byte mode, byte clamp, byte custom, byte turbo)
    {
        // Exceptions are swallowed because this runs inside TryReadVisualMode's try block, where a
        // throw would turn an otherwise successful mode read into false.
        try
        {
            AcpiDriverEc.TryReadByte(TriggerAddress, out byte trigger);
            AcpiDriverEc.TryReadByte(1832, out byte silent);
            AcpiDriverEc.TryReadByte(1830, out byte led1830);
            AcpiDriverEc.TryReadByte(1831, out byte cam1831);
            AcpiDriverEc.TryReadByte(1989, out byte iso1989);
            AcpiDriverEc.TryReadByte(1831, out byte u727);
            AcpiDriverEc.TryReadByte(1859, out byte db743);
            AcpiDriverEc.TryReadByte(1862, out byte db746);
            AcpiDriverEc.TryReadByte(1834, out byte lvl72A);
            AcpiDriverEc.TryReadByte(1987, out byte k1987);
            AcpiDriverEc.TryReadByte(1904, out byte k1904);
            AcpiDriverEc.TryReadByte(1977, out byte k1977);
            AcpiDriverEc.TryReadByte(2000, out byte k2000);
            AcpiDriverEc.TryReadByte(1958, out byte k1958);
            AcpiDriverEc.TryReadByte(1857, out byte k1857);
            AcpiDriverEc.TryReadByte(FanRampAddress, out byte k1927);
            AcpiDriverEc.TryReadByte(1990, out byte k1990);
            string keys = $" k1987=0x{k1987:X2} k1904=0x{k1904:X2} k1977=0x{k1977:X2} k2000=0x{k2000:X2} k1958=0x{k1958:X2} k1857=0x{k1857:X2} k1927=0x{k1927:X2} k1990=0x{k1990:X2}";
            string extra = $" led1830=0x{led1830:X2} cam1831=0x{cam1831:X2} iso1989=0x{iso1989:X2} u727=0x{u727:X2} db743=0x{db743:X2} db746=0x{db746:X2} fan5={FanFivePoints()} lvl72A=0x{lvl72A:X2}" + keys;
            string snap = $"mode=0x{mode:X2} trigger=0x{trigger:X2} turbo=0x{turbo:X2} silent=0x{silent:X2} clamp=0x{clamp:X2} custom=0x{custom:X2}" + extra;
            // The key omits clamp, so a change in the clamp byte alone produces no new log line.
            // For example, clamp going from 0x10 to 0x50 with everything else unchanged is not
            // logged.
            string snapKey = $"mode=0x{mode:X2} trigger=0x{trigger:X2} turbo=0x{turbo:X2} silent=0x{silent:X2} custom=0x{custom:X2}" + extra;
            if (!string.Equals(snapKey, _lastRegisterSnapshot, StringComparison.Ordinal))
            {
                _lastRegisterSnapshot = snapKey;
                Logger.WriteError("[ec-modespy] " + snap);
            }
        }
        catch { }
    }

    /// <summary>
    /// Elapsed milliseconds since the last verified mode write, compared against ms. Before any
    /// such write the stored value is 0, so the result is true only while system uptime itself is
    /// within the window.
    /// </summary>
    internal static bool SelfWroteRecently(int ms = 5000) =>
        Environment.TickCount64 - Interlocked.Read(ref _lastSelfWriteTicks) <= ms;

    /// <summary>
    /// Ensures bit 0 of EC byte 1857 is set. If it is already set, it returns true without writing.
    /// Otherwise it sets the bit with a read-modify-write that keeps the other bits.
    /// </summary>
    internal static bool TryEnableHotkeyNotify()
    {
        try
        {
            if (!AcpiDriverEc.TryReadByte(1857, out byte cur)) return false;
            if ((cur & 0x01) != 0) return true;
            byte next = (byte)(cur | 0x01);
            if (!AcpiDriverEc.TryWriteByte(1857, next)) return false;
            // Success depends on the read-back showing bit 0 set, not on the write call alone. For
            // example, cur 0x04 becomes next 0x05, and landed is true only if the read-back has
            // bit 0 set.
            bool landed = AcpiDriverEc.TryReadByte(1857, out byte back) && (back & 0x01) != 0;
            Logger.WriteErrorIfChanged("hotkey-notify", $"[hotkey] 1857 0x{cur:X2} → 0x{next:X2} · 按键上报={landed}");
            return landed;
        }
        catch (Exception ex) { Logger.WriteLine("[hotkey] 设置按键上报位失败：" + ex.Message); return false; }
    }

    internal static bool GcuServiceProcessRunning()
    {
        // A lookup exception is reported as "not running" rather than propagated.
        try { return Process.GetProcessesByName("GCUService").Length > 0 || Process.GetProcessesByName("GCUBridge").Length > 0; }
        catch { return false; }
    }

    /// <summary>
    /// Returns 2 or 0 from the first source that gives an answer. First the declared office PL byte
    /// is compared with the declared silent and balance values. Next, only when boost is off, the
    /// declared fan-tier byte is compared with the tier values. Last, config "perf_office_preset"
    /// equal to "eco" gives 2, and anything else gives 0. For example, if the PL byte reads 5 and
    /// officePlSilent is declared "5", the result is 2.
    /// </summary>
    private static int DecodeOfficeMode(bool boostOn)
    {
        try
        {
            int slot = DeclaredByteAddress("officePlAddr");
            if (slot >= 0 && AcpiDriverEc.TryReadByte(slot, out byte pl))
            {
                int silentSlot = DeclaredByteValue("officePlSilent");
                int balanceSlot = DeclaredByteValue("officePlBalance");
                if (silentSlot >= 0 && pl == silentSlot) return 2;
                if (balanceSlot >= 0 && pl == balanceSlot) return 0;
            }
        }
        catch { }
        try
        {
            // A set boost bit forces the address to -1, which skips the fan-tier stage and goes
            // straight to the config fallback.
            int fanAddress = boostOn ? -1 : DeclaredByteAddress("officeFanTier");
            if (fanAddress >= 0 && AcpiDriverEc.TryReadByte(fanAddress, out byte lut))
            {
                int balanceTier = DeclaredByteValue("fanTierBalance");
                if (balanceTier >= 0 && lut == balanceTier) return 0;
                int silentTier = DeclaredByteValue("fanTierSilent");
                if (silentTier >= 0 && lut == silentTier) return 2;
            }
        }
        catch { }
        return string.Equals(
            AppConfig.GetString("perf_office_preset", null), "eco", StringComparison.OrdinalIgnoreCase)
            ? 2 : 0;
    }

    // 声明为空或不合法时返回 -1
    private static int DeclaredByteAddress(string name)
    {
        // Accepts hex with a 0x prefix or plain decimal. For example, "0x1A" and "26" both give
        // 26. Unparsable or overflowing text gives -1 through the catch. A negative decimal parses
        // as is, and callers treat it as undeclared because they test for >= 0.
        string s = DeclarationRuntime.Param("modeSpy", name);
        if (string.IsNullOrWhiteSpace(s)) return -1;
        s = s.Trim();
        try { return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(s, 16) : int.Parse(s, CultureInfo.InvariantCulture); }
        catch { return -1; }
    }
    /// <summary>
    /// Declared comparison values use the same hex-or-decimal parsing and the same -1 sentinel.
    /// </summary>
    private static int DeclaredByteValue(string name) => DeclaredByteAddress(name);

    internal static bool TryReadVisualMode(out int visualMode)
    {
        visualMode = -1;
        if (!Enabled) return false;
        try
        {
            // All four bytes are required, and any failed read returns false with visualMode left
            // at -1. The quiet byte below is optional.
            if (!AcpiDriverEc.TryReadByte(ModeIndexAddress, out byte mode)
                || !AcpiDriverEc.TryReadByte(FanBoostClampAddress, out byte clamp)
                || !AcpiDriverEc.TryReadByte(CustomModeFlagAddress, out byte custom)
                || !AcpiDriverEc.TryReadByte(TurboTriggerAddress, out byte turbo)) return false;
            bool hasQuiet = AcpiDriverEc.TryReadByte(QuietModeAddress, out byte quiet);
            bool byMemory = PlSwitch("customByMemory");
            // The hardware latch counts only when customByMemory is declared off. Because PlSwitch
            // defaults to true, the latch is ignored when nothing is declared.
            bool customLatched = !byMemory && (custom & 0x3F) != 0;
            bool selfCustom = Volatile.Read(ref _selfCustomMode) != 0;
            // Bit 0x40 is removed before the nibble tests because TryApplyMode carries it over
            // unchanged from the old clamp. For example, clamp 0xE0 gives memClamp 0xA0.
            int memClamp = clamp & ~0x40;
            // Mapping examples: with officePreset on, clamp 0x10 gives 3 and 0x00 gives 1. With it
            // off, clamp 0xA0 gives 2, 0x10 gives 1, 0x00 with mode bit 0x10 gives 1, and 0x00
            // with mode 0x00 gives 0.
            if (customLatched && selfCustom) visualMode = 3;
            else if (DeclarationRuntime.Flag("officePreset", "enabled"))
            {
                int nibble = memClamp & 0xF0;
                if (nibble == 0xA0) visualMode = DecodeOfficeMode((clamp & 0x40) != 0);
                else if (nibble == 0x10) visualMode = 3;
                else visualMode = 1;
            }
            else if ((memClamp & 0xF0) == 0xA0) visualMode = 2;
            else if ((memClamp & 0xF0) == 0x10) visualMode = 1;
            else if ((mode & 0x10) != 0) visualMode = 1;
            else visualMode = 0;
            bool clampSaysTurbo = (mode & 0x10) != 0;
            bool clampSaysSilent = (memClamp & 0xF0) == 0x10;
            bool clampSaysEco = (memClamp & 0xF0) == 0xA0;
            // A disagreement between the mode bit 0x10 and a clamp nibble of 0x10 is logged,
            // except for custom or 0xA0 clamps. The log key embeds both bytes.
            if (!(customLatched && selfCustom) && !clampSaysEco && clampSaysTurbo != clampSaysSilent)
                Logger.WriteErrorIfChanged("ec-mode-conflict-" + mode + "-" + clamp,
                    $"[gcu-ec] 档位判据冲突：mode=0x{mode:X2} clamp=0x{clamp:X2} ⇒ 以 clamp 为准（判为 {visualMode}）");
            // Custom mode set by this program stays at 3 while customByMemory is on or within 60 s
            // of its own verified write. Otherwise the flag is dropped, so later reads report the
            // decoded mode.
            if (visualMode != 3 && Volatile.Read(ref _selfCustomMode) != 0)
            {
                if (byMemory || SelfWroteRecently(60_000)) visualMode = 3;
                else Volatile.Write(ref _selfCustomMode, 0);
            }
            // An office-mode 2 must be confirmed. With quietBit, bit 0x04 of the quiet byte must
            // be set, and if that byte is unreadable the stored OfficePreset must not be "std".
            // Without quietBit, the declared plSilent pair must match the PL registers. If
            // confirmation fails, the result drops to 0.
            if (visualMode == 2 && DeclarationRuntime.Flag("officePreset", "enabled"))
            {
                bool quietOk;
                if (DeclarationRuntime.Flag("officePreset", "quietBit"))
                    quietOk = hasQuiet ? (quiet & 0x04) != 0
                        : !string.Equals(CalleVel.Mode.PerfModeStore.OfficePreset, "std", StringComparison.OrdinalIgnoreCase);
                else
                    quietOk = TierSlotsMatch("plSilent");
                if (!quietOk) visualMode = 0;
            }
            Logger.WriteErrorIfChanged("gcu-ec-visual-raw",
                $"[gcu-ec] 视觉档读回 mode=0x{mode:X2} turbo=0x{turbo:X2} custom=0x{custom:X2} clamp=0x{clamp:X2} quiet={(hasQuiet ? "0x" + quiet.ToString("X2") : "--")} ⇒ {visualMode}");
            LogRegisterSnapshot(mode, clamp, custom, turbo);
            // The first successful read only seeds the value. Later changes are logged with
            // whether this program wrote within 5 s and whether the GCU processes are running.
            if (_lastReadVisual < 0) _lastReadVisual = visualMode;
            else if (_lastReadVisual != visualMode)
            {
                bool self = SelfWroteRecently(5000);
                Logger.WriteError("[gcu-ec] 视觉档 " + _lastReadVisual + " → " + visualMode +
                    (self ? "（本程序近期写过 EC）" : "（本程序近期未写 EC ⇒ 外部改档：GCU 服务/固件）") +
                    (GcuServiceProcessRunning() ? " · GCU 进程在跑" : ""));
                _lastReadVisual = visualMode;
            }
            return true;
        }
        catch { return false; }
    }

    internal static bool TrySetSilentTurbo(bool silent, out string detail)
    {
        // Holds the same ApplyGate lock as other holders, so the 1832 read-modify-write cannot
        // interleave with them.
        lock (TurboSubModeWmi.ApplyGate) return TrySetSilentTurboUnlocked(silent, out detail);
    }

    private static bool TrySetSilentTurboUnlocked(bool silent, out string detail)
    {
        detail = "";
        if (!Enabled) { detail = "EC 通道未启用"; return false; }
        try
        {
            if (!AcpiDriverEc.TryReadByte(1832, out byte value))
            { detail = "读取 1832 失败"; return false; }
            // Only bit 0 changes. For example, value 0x06 becomes 0x07 for silent, and 0x07
            // becomes 0x06 otherwise.
            byte next = (byte)(silent ? value | 0x01 : value & ~0x01);
            bool w = AcpiDriverEc.TryWriteByte(1832, next);
            bool r = AcpiDriverEc.TryReadByte(1832, out byte back);
            // Success requires the write, the read-back, and a matching bit 0. Other bits in the
            // read-back are not compared.
            bool ok = w && r && (back & 0x01) == (next & 0x01);
            detail = $"1832 0x{value:X2}->0x{next:X2}/0x{back:X2} silent={silent}";
            Logger.WriteError("[gcu-ec] 静音狂暴 " + detail + " ⇒ " + (ok ? "OK" : "FAIL"));
            return ok;
        }
        catch (Exception ex) { detail = ex.GetType().Name + " " + ex.Message; Logger.WriteError("[gcu-ec] 静音狂暴异常：" + detail); return false; }
    }

    /// <summary>
    /// A blank or undeclared switch counts as on. Only "0" or a case-insensitive "false" turns it
    /// off, so a value such as "no" still returns true.
    /// </summary>
    private static bool PlSwitch(string key)
    {
        string v = DeclarationRuntime.Param("plCustom", key);
        if (string.IsNullOrWhiteSpace(v)) return true;
        v = v.Trim();
        return !(v == "0" || string.Equals(v, "false", StringComparison.OrdinalIgnoreCase));
    }

    internal static bool TrySetCustomModeGate()
    {
        // The index is read before the switch test, so a read failure returns false even when
        // modeIndex is switched off.
        if (!AcpiDriverEc.TryReadByte(ModeIndexAddress, out byte idx)) return false;
        if (!PlSwitch("modeIndex")) return true;
        // Keeps bits 5 to 7 and bit 0, sets 0x10 and clears bits 1 to 3. For example, 0xA3 becomes
        // 0xB1.
        return AcpiDriverEc.TryWriteByte(ModeIndexAddress, (byte)(idx & 0xE0 | 0x10 | (idx & 0x01)));
    }

    /// <summary>
    /// Writes the fan-boost clamp, optional PL slots, custom flag, fan ramp, mode index, trigger,
    /// turbo trigger and latch bits in that order. It then verifies the index, trigger and clamp by
    /// reading them back.
    /// </summary>
    internal static bool TryApplyMode(int visualMode, out string detail)
    {
        detail = "";
        if (!Enabled) { detail = "EC 通道未启用"; return false; }
        if (visualMode is < 0 or > 3) { detail = "EC 通道只处理静音/平衡/狂暴/自定义"; return false; }
        try
        {
            // Despite its name, clamp holds the trigger byte here, and clampLimit holds the
            // fan-boost clamp byte.
            if (!AcpiDriverEc.TryReadByte(ModeIndexAddress, out byte idx) || !AcpiDriverEc.TryReadByte(TriggerAddress, out byte clamp)
                || !AcpiDriverEc.TryReadByte(FanBoostClampAddress, out byte clampLimit))
            { detail = "读取 1963/1895/1873 失败"; return false; }
            bool canReadCustom = AcpiDriverEc.TryReadByte(CustomModeFlagAddress, out byte customByte);
            bool selfCustom = Volatile.Read(ref _selfCustomMode) != 0;
            bool leavingSelfCustom = visualMode != 3 && selfCustom;
            if (visualMode != 3 && !selfCustom && canReadCustom && (customByte & 0x3F) != 0)
                Logger.WriteErrorIfChanged("gcu-ec-custom-latch",
                    $"[gcu-ec] 自定义门控回读 0x{customByte:X2}（记忆里不是自定义）⇒ 按内置档处理，写档后清一次");
            // For example, idx 0xA3 gives 0xB1 for modes 1 and 3, and 0xA1 for modes 0 and 2.
            byte mode = (byte)((idx & 0xE0) | (visualMode == 1 || visualMode == 3 ? 0x10 : 0x00) | (idx & 0x01));
            // Only bit 0x10 of the old trigger survives. For example, old 0x37 gives 0x38 for mode
            // 2 and 0x30 for every other mode.
            byte trigger = (byte)((clamp & 0x10) | (visualMode == 2 ? 0x28 : 0x20));
            bool office = DeclarationRuntime.Flag("officePreset", "enabled");
            // These nibbles are the ones TryReadVisualMode decodes. With office on, 1 maps to
            // 0x00, 3 to 0x10 and others to 0xA0. With office off, 2 maps to 0xA0, 1 and 3 to
            // 0x10, and 0 to 0x00.
            byte clampValue = office
                ? visualMode switch { 1 => (byte)0x00, 3 => (byte)0x10, _ => (byte)0xA0 }
                : visualMode == 2 ? (byte)0xA0 : (visualMode == 1 || visualMode == 3 ? (byte)0x10 : (byte)0x00);
            clampValue |= (byte)(clampLimit & 0x40);
            bool quietWrite = true;
            // The quiet bit 0x04 is set only for mode 2. No write is issued if the byte would not
            // change. A read failure sets quietWrite to false, and that value appears only in the
            // log text.
            if (office && DeclarationRuntime.Flag("officePreset", "quietBit"))
            {
                if (AcpiDriverEc.TryReadByte(QuietModeAddress, out byte oldQuiet))
                {
                    byte q = (byte)((oldQuiet & ~0x04) | (visualMode == 2 ? 0x04 : 0));
                    quietWrite = q == oldQuiet || AcpiDriverEc.TryWriteByte(QuietModeAddress, q);
                    Logger.WriteErrorIfChanged("gcu-ec-quiet-bit", $"[gcu-ec] 节能开关 0x{oldQuiet:X2} ⇒ 0x{q:X2}（{(visualMode == 2 ? "节能" : "非节能")}）write={quietWrite}");
                }
                else { quietWrite = false; Logger.WriteErrorIfChanged("gcu-ec-quiet-bit", "[gcu-ec] 节能开关位读取失败，本次未写"); }
            }
            bool flagOn = PlSwitch("customFlag");
            bool trigOn = PlSwitch("trigger"), turboOn = PlSwitch("turbo"), idxOn = PlSwitch("modeIndex"), rampOn = PlSwitch("ramp");
            bool skipClamp = visualMode == 3 && !PlSwitch("customClamp");
            // With skipClamp, the clamp write is skipped and counted as both written and verified.
            bool clampOk = skipClamp || AcpiDriverEc.TryWriteByte(FanBoostClampAddress, clampValue);
            bool builtInPlOk = true;
            // For non-custom modes, this writes the declared "p1/p2" pair for the mode's tier into
            // the PL registers. A malformed pair is skipped and builtInPlOk stays true. Mode 1
            // waits 60 ms after a successful clamp write before writing the pair.
            if (DeclarationRuntime.Flag("plCustom", "builtInPl") && visualMode != 3)
            {
                string tier = visualMode == 2 ? "plSilent" : visualMode == 1 ? "plTurbo" : "plBalance";
                var pair = (DeclarationRuntime.Param("plCustom", tier) ?? "").Split('/');
                if (pair.Length == 2 && int.TryParse(pair[0].Trim(), out int p1) && int.TryParse(pair[1].Trim(), out int p2))
                {
                    if (clampOk && visualMode == 1) Thread.Sleep(60);
                    bool w1 = AcpiDriverEc.TryWriteByte(EcPlCustom.RegisterPl1, (byte)p1);
                    bool w2 = AcpiDriverEc.TryWriteByte(EcPlCustom.RegisterPl2, (byte)p2);
                    bool r1 = AcpiDriverEc.TryReadByte(EcPlCustom.RegisterPl1, out byte o1);
                    bool r2 = AcpiDriverEc.TryReadByte(EcPlCustom.RegisterPl2, out byte o2);
                    builtInPlOk = w1 && w2;
                    Logger.WriteErrorIfChanged("gcu-ec-builtin-pl", $"[gcu-ec] 内置档槽值 {tier} 写 {p1}/{p2} W ⇒ 回读 {(r1 ? o1.ToString() : "读取失败")}/{(r2 ? o2.ToString() : "读取失败")} W");
                }
            }
            // A pre-clear with 0x40 happens only when leaving custom mode that this program had
            // set and the customFlag switch is on. Otherwise the value starts as true.
            bool customFlagOk = visualMode == 3 || !leavingSelfCustom || !flagOn
                || AcpiDriverEc.TryWriteByte(CustomModeFlagAddress, 0x40);
            // Ramp values are 0x81 for custom, 0x00 for mode 1 and 0x83 for modes 0 and 2.
            bool rampOk = !rampOn || AcpiDriverEc.TryWriteByte(FanRampAddress, visualMode == 3 ? (byte)0x81 : visualMode == 1 ? (byte)0x00 : (byte)0x83);
            bool idxOk = !idxOn || AcpiDriverEc.TryWriteByte(ModeIndexAddress, mode);
            bool trigOk = !trigOn || AcpiDriverEc.TryWriteByte(TriggerAddress, trigger);
            bool turboOk = !turboOn || AcpiDriverEc.TryWriteByte(TurboTriggerAddress, visualMode == 2 ? (byte)0x01 : (byte)0x00);
            bool hasLatch = true;
            // Custom mode sets bits 0x80 at 1830, 0x40 at 1831 and 0x80 at 1989 with
            // read-modify-writes whose failures are ignored, then writes 0x41 to the flag.
            if (visualMode == 3)
            {
                if (AcpiDriverEc.TryReadByte(1830, out byte ledLock))
                    AcpiDriverEc.TryWriteByte(1830, (byte)(ledLock | 0x80));
                if (AcpiDriverEc.TryReadByte(1831, out byte camLock))
                    AcpiDriverEc.TryWriteByte(1831, (byte)(camLock | 0x40));
                if (AcpiDriverEc.TryReadByte(1989, out byte isoLock))
                    AcpiDriverEc.TryWriteByte(1989, (byte)(isoLock | 0x80));
                if (flagOn)
                {
                    customFlagOk = AcpiDriverEc.TryWriteByte(CustomModeFlagAddress, 0x41);
                    bool customFlagReadBack = AcpiDriverEc.TryReadByte(CustomModeFlagAddress, out byte customAfter);
                    Logger.WriteErrorIfChanged("gcu-ec-custom-flag",
                        $"[gcu-ec] 自定义标志写后 0x{(customFlagReadBack ? customAfter.ToString("X2") : "读取失败")}");
                }
            }
            else
            {
                if (flagOn) customFlagOk = AcpiDriverEc.TryWriteByte(CustomModeFlagAddress, 0x40);
                if (AcpiDriverEc.TryReadByte(1830, out byte ledLock))
                    hasLatch &= AcpiDriverEc.TryWriteByte(1830, (byte)(ledLock & ~0x80));
                if (AcpiDriverEc.TryReadByte(1831, out byte camLock))
                    hasLatch &= AcpiDriverEc.TryWriteByte(1831, (byte)(camLock & ~0x40));
                if (AcpiDriverEc.TryReadByte(1989, out byte isoLock))
                    AcpiDriverEc.TryWriteByte(1989, (byte)(isoLock & ~0x80));
                bool silentCleared = true;
                if (flagOn)
                {
                    // Retries the clear up to three times, 20 ms apart, while the low six bits
                    // stay set. It stops early on a read failure or once the bits are clear.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        if (!AcpiDriverEc.TryReadByte(CustomModeFlagAddress, out byte left) || (left & 0x3F) == 0) break;
                        silentCleared &= AcpiDriverEc.TryWriteByte(CustomModeFlagAddress, 0x40);
                        Thread.Sleep(20);
                    }
                    if (AcpiDriverEc.TryReadByte(CustomModeFlagAddress, out byte after))
                    {
                        silentCleared &= (after & 0x3F) == 0;
                        Logger.WriteErrorIfChanged("gcu-ec-custom-clear",
                            $"[gcu-ec] 自定义使能位回读 0x{after:X2}" + (silentCleared ? "（使能位已清）" : "（仍被锁存，需检查写序）"));
                    }
                }
                // A flag that fails to clear only counts against success when leaving custom mode
                // that this program had set.
                customFlagOk &= silentCleared || !leavingSelfCustom;
            }
            bool idxRead = AcpiDriverEc.TryReadByte(ModeIndexAddress, out byte idxAfter);
            bool trigRead = AcpiDriverEc.TryReadByte(TriggerAddress, out byte trigAfter);
            bool clampRead = AcpiDriverEc.TryReadByte(FanBoostClampAddress, out byte clampAfter);
            // Only bits 1 to 4 are compared. For example, writing 0xB1 and reading back 0xB0 still
            // verifies. Trigger and clamp need exact matches.
            bool idxVerified = !idxOn || (idxRead && (idxAfter & 0x1E) == (mode & 0x1E));
            bool trigVerified = !trigOn || (trigRead && trigAfter == trigger);
            bool clampVerified = skipClamp || (clampRead && clampAfter == clampValue);
            string what = $"mode 0x{idx:X2}->0x{mode:X2}/0x{idxAfter:X2} " +
                $"trigger 0x{clamp:X2}->0x{trigger:X2}/0x{trigAfter:X2} " +
                $"clamp->0x{clampValue:X2}/0x{clampAfter:X2} turbo={visualMode == 2} custom={visualMode == 3} quiet={quietWrite} " +
                $"write={idxOk}/{trigOk}/{turboOk}/{clampOk}/{customFlagOk}/{rampOk}";
            bool stagesWritten = idxOk && trigOk && turboOk && clampOk && customFlagOk && builtInPlOk;
            detail = idxVerified && trigVerified && clampVerified ? "档位已切换" : stagesWritten ? "档位已切换（未验证）" : "档位未切换";
            // Only a verified switch stamps the write time and records custom or non-custom state.
            // TryReadVisualMode depends on both.
            if (idxVerified && trigVerified && clampVerified)
            {
                Interlocked.Exchange(ref _lastSelfWriteTicks, Environment.TickCount64);
                Volatile.Write(ref _selfCustomMode, visualMode == 3 ? 1 : 0);
                if (visualMode != 3) ScheduleCustomFlagRecheck();
            }
            Logger.WriteError("[gcu-ec] EC 模式切换 " + what + " ⇒ " + (idxVerified && trigVerified && clampVerified ? "OK" : "FAIL"));
            // The ramp write, the PL slot writes and the quiet bit do not affect the returned
            // result.
            return idxOk && trigOk && turboOk && clampOk && customFlagOk && idxVerified && trigVerified && clampVerified;
        }
        catch (Exception ex) { detail = ex.GetType().Name + " " + ex.Message; Logger.WriteError("[gcu-ec] EC 模式切换异常：" + detail); return false; }
    }

    /// <summary>
    /// Arms a one-shot timer for 1500 ms with no period, and the callback disposes it in finally.
    /// If the custom flag's low six bits have been latched again by then, it writes 0x40 once more
    /// and logs the read-back.
    /// </summary>
    private static void ScheduleCustomFlagRecheck()
    {
        try
        {
            System.Threading.Timer? t = null;
            t = new System.Threading.Timer(_ =>
            {
                try
                {
                    // _selfCustomMode is re-read when the timer fires, so switching into custom
                    // mode within the 1.5 s stops the clear.
                    if (Volatile.Read(ref _selfCustomMode) == 0
                        && AcpiDriverEc.TryReadByte(CustomModeFlagAddress, out byte late) && (late & 0x3F) != 0)
                    {
                        bool w = AcpiDriverEc.TryWriteByte(CustomModeFlagAddress, 0x40);
                        bool r = AcpiDriverEc.TryReadByte(CustomModeFlagAddress, out byte chk);
                        Logger.WriteError($"[gcu-ec] 离开自定义复查：1.5s 后被锁回 0x{late:X2}（再次清除={w}，回读={(r ? "0x" + chk.ToString("X2") : "读取失败")}）");
                    }
                }
                catch (Exception ex) { Logger.WriteError("[gcu-ec] 离开自定义复查失败：" + ex.GetType().Name + " " + ex.Message); }
                finally { t?.Dispose(); }
            }, null, 1500, Timeout.Infinite);
        }
        catch (Exception ex) { Logger.WriteError("[gcu-ec] 离开自定义复查排程失败：" + ex.GetType().Name + " " + ex.Message); }
    }

    /// <summary>
    /// -1 until the first successful decode. After that it holds the last reported mode for change
    /// logging.
    /// </summary>
    private static int _lastReadVisual = -1;
    private static string _lastRegisterSnapshot = "";
}
