using CalleVel;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;

namespace L_Welvolin.WpfP0.Services;

/// <summary>EC 通道（\\.\ACPIDriver）：限充、充电模式位、PL4 单位、GPU 功耗、EC 键盘灯。</summary>
internal static partial class WpfBackend
{
    private const int ChargeModeRegister = 0x4AC;
    /// <summary>
    /// Mask 0x30 covers bits 5:4; modeBits must already be shifted into them, since it is compared
    /// with raw &amp; mask directly.
    /// </summary>
    private const int ChargeModeMask = 0x30;
    private const int ChargeModeWatchIntervalMs = 3000;
    /// <summary>
    /// 10 checks at 3000 ms intervals cover about 27 s after the write.
    /// </summary>
    private const int ChargeModeWatchTicks = 10;

    private static Timer? _chargeModeWatch;

    /// <summary>后端电池保护档对齐结果。</summary>
    internal enum BatteryAlignResult { Skipped, Aligned, Failed }

    // ---- 限充 ----

    internal static bool EcChargeLegacyBlocked => EcChargeLimit.IsLegacyGenerationBlocked();

    internal static bool EcChargeProbeChannelAvailable => EcChargeLimit.ProbeChannelAvailable();

    internal static int EcChargeModeBits(int percent) => ChargeModePolicy.ComputeModeBits(percent);

    internal static string ChargeGateConfigKey => ChargeGatePin.ConfigKey;

    internal static bool ChargeGateEnabled => ChargeGatePin.Enabled;

    internal static void ChargeGateReleaseNow() => ChargeGatePin.TryReleaseNow();

    internal static string ChargeLimitVerdictSuffix => EcChargeLimit.Verdict switch
    {
        ChargeLimitVerdict.Verified => " · " + EcChargeLimit.VerifiedNotice,
        ChargeLimitVerdict.Ineffective => " · " + EcChargeLimit.IneffectiveNotice,
        _ => " · " + EcChargeLimit.PendingNotice,
    };

    /// <summary>EC 直写充电上限（绕过 GCU）。</summary>
    internal static bool EcSetChargeLimitOverride(int percent, out string detail)
    {
        bool ok = EcChargeLimit.TrySet(percent, out int applied, out bool refused);
        detail = ok ? $"EC 充电上限已写入 {applied}%"
            : refused ? $"声明表/固件拒绝 EC 限充（请求 {percent}%）"
            : $"EC 充电上限写入失败（请求 {percent}%）";
        return ok;
    }

    /// <summary>EC 直写后把 GCU 的电池保护档对齐到同一档，避免 GCU 改回。</summary>
    internal static async Task<BatteryAlignResult> AlignBackendBatteryProtectionAsync(int mode)
    {
        // Skipped when the GCU is not connected, so callers can tell "nothing to align" apart from
        // a failure.
        if (Hw is not { IsGcuConnected: true } hw) return BatteryAlignResult.Skipped;
        try
        {
            // Resumes on the caller's context, so the result can be used on the UI thread.
            return await hw.SetBatteryProtection(mode).ConfigureAwait(true) ? BatteryAlignResult.Aligned : BatteryAlignResult.Failed;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[battery-gcu] 电池保护档对齐失败：" + ex.Message);
            return BatteryAlignResult.Failed;
        }
    }

    /// <summary>写入充电模式位（0x4AC bits[5:4]），随后一段时间内被改回就重申。</summary>
    internal static void StartChargeModeWatch(int modeBits)
    {
        int ticks = 0;
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            // The first callback runs immediately, so ticks 1 to 10 check the register (0 s to 27
            // s) and tick 11 disposes the timer.
            if (++ticks > ChargeModeWatchTicks)
            {
                timer?.Dispose();
                return;
            }
            // A failed read skips this tick without writing; bits that already match need no
            // write.
            if (!EcChargeLimit.TryReadByteAt(ChargeModeRegister, out int raw) || (raw & ChargeModeMask) == modeBits) return;
            // Only bits 5:4 are replaced and the rest keep the value just read: raw 0x1F with
            // modeBits 0x20 gives 0x2F.
            bool ok = EcChargeLimit.TryWriteByteAt(ChargeModeRegister, (raw & ~ChargeModeMask) | modeBits);
            Logger.WriteLine($"[charge-mode] 0x{ChargeModeRegister:X3} 模式位 0x{raw & ChargeModeMask:X2} ⇒ 重申 0x{modeBits:X2}：{(ok ? "OK" : "FAIL")}");
        });
        // A new watch replaces and disposes any earlier one, so only the latest mode bits are
        // re-asserted.
        Interlocked.Exchange(ref _chargeModeWatch, timer)?.Dispose();
        // The single-argument Timer starts idle; starting it only now guarantees the captured
        // timer variable is assigned before the first callback.
        timer.Change(0, ChargeModeWatchIntervalMs);
    }

    internal static void SaveBatteryLimitRestore(bool enabled, int low, int high) => BatteryLimitRestore.SaveConfig(enabled, low, high);

    // ---- PL4 单位（EC 0x0727）----

    internal static bool EcPl4Supported() => EcPl4Unit.IsSupported;

    internal static bool EcPl4TryRead(out bool doubleUnit) => EcPl4Unit.TryRead(out doubleUnit, out _);

    internal static bool EcPl4TryRead(out bool doubleUnit, out byte raw) => EcPl4Unit.TryRead(out doubleUnit, out raw);

    internal static bool EcPl4TryReadWatts(out int watts, out byte raw, out bool doubleUnit) =>
        EcPl4Unit.TryReadPl4(out watts, out raw, out doubleUnit);

    internal static bool EcPl4TrySetDouble(bool doubleUnit, out string detail) => EcPl4Unit.TrySetDouble(doubleUnit, out detail);

    /// <summary>撤销 EC 倍率口径，PL4 回到后端回报的单倍口径。</summary>
    internal static void ClearPl4UnitOverride() => HwOrProgram?.SetPl4UnitDouble(false);

    /// <summary>狂暴档 PL4 的 EC 原始值（未乘单位）。</summary>
    internal static bool TryReadTurboPl4(out int pl4)
    {
        bool ok = EcPl4Unit.TryReadPl4(out _, out byte raw, out _);
        // The raw EC byte, not multiplied by the unit; 0 when the read fails.
        pl4 = ok ? raw : 0;
        return ok;
    }

    /// <summary>声明表给出的狂暴档 PL1/PL2（plCustom.plTurbo = "PL1/PL2"）。</summary>
    internal static bool TryReadTurboPl1Pl2(out int pl1, out int pl2)
    {
        pl1 = pl2 = 0;
        var pair = (DeclarationRuntime.Param("plCustom", "plTurbo") ?? "").Split('/');
        // Expects exactly "PL1/PL2", e.g. "45/90" gives 45 and 90; any other shape returns false,
        // and the outputs are meaningful only on true.
        return pair.Length == 2 && int.TryParse(pair[0].Trim(), out pl1) && int.TryParse(pair[1].Trim(), out pl2);
    }

    internal static bool EcGpuPowerTryApply(int baseTgp, int dbWatts, bool dbOn, out string detail)
    {
        if (HwOrProgram is not { } hw)
        {
            detail = "后端未连接";
            return false;
        }
        return EcGpuPower.TryApply(hw, baseTgp, dbWatts, dbOn, out detail);
    }

    // ---- EC 键盘灯 ----

    internal static bool EcKbdActive => EcKeyboardFacts.Active;
    internal static bool EcKbdIsHid => EcKeyboardFacts.Hid;
    internal static bool EcKbdIsWhite => EcKeyboardFacts.White;
    internal static bool EcKbdIsSingleZone => EcKeyboardFacts.SingleZone;
    internal static bool EcKbdControllable => EcKeyboardFacts.Controllable;
    internal static bool EcKbdBrightnessHidden => EcKeyboardLight.BrightnessHidden;
    internal static bool EcKbdHotkeyByFirmware => EcKeyboardLight.HotkeyByFirmware;

    internal static bool EcKeyboardActiveNow => EcKeyboardFacts.Active;
    internal static bool EcKeyboardControllableNow => EcKeyboardFacts.Controllable;
    internal static bool EcKeyboardIsHidNow => EcKeyboardFacts.Hid;
    internal static bool EcKeyboardIsWhiteNow => EcKeyboardFacts.White;

    internal static bool EcKbdApplyWhite(bool on, int level) => GcuEcKeyboard.ApplyWhite(on, level);

    internal static bool EcKbdTryReadPower(out bool on) => GcuEcKeyboard.TryReadPower(out on);

    /// <summary>读 EC 0x78C：背光是否亮与亮度档。</summary>
    internal static bool EcKeyboardTryGet(out bool on, out int level) => EcKeyboardLight.TryGet(out on, out level);
}
