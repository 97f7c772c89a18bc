/*
 * Implements IChargeLimitService over the hardware object that BackendAccessor exposes. Supported
 * combines a board/NUC/EC allowlist with FeatureGate. Read builds a ChargeLimitState from a
 * hardware probe, then overlays the saved restore config and the BatteryControl session values,
 * and each stage falls back to defaults on failure. SaveThreshold and Disable validate input, call
 * the Raw methods, and write BatteryLimitRestore only once the hardware accepts the change. The
 * Raw methods try backends in this order: NUC, UsesObtaza via BatteryLimitWriter, EC direct, then
 * BatteryLimitWriter.
 */
using System;
using L_Welvolin.WpfP0.Resources;
using CalleVel;
using CalleVel.Battery;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;

namespace L_Welvolin.WpfP0.Services;

/// <summary>充电限制：按硬件选择 NUC、板载桥、EC 直写或 BatteryLimitWriter 后端。</summary>
internal sealed class ChargeLimitService : IChargeLimitService
{
    /// <summary>
    /// This config key is shared by SetSliderEnabled, which writes it, and Read, which reports it
    /// as SliderEnabled.
    /// </summary>
    private const string SliderKey = "charge_limit_slider";

    private readonly BackendAccessor _backend;

    internal ChargeLimitService(BackendAccessor backend)
    {
        _backend = backend;
    }

    public bool Supported
    {
        get
        {
            // Hw is read from the accessor on every call rather than cached, so a change of
            // hardware object is picked up. A null hw is reported as unsupported before
            // FeatureGate is consulted.
            var hw = _backend.Hw;
            if (hw is null)
            {
                return false;
            }

            // The allowlist result is only an input here; FeatureGate.ResolveSupportOrLegacy makes
            // the final decision.
            bool allowlist = BatteryLimitPanel.IsSupportedBoard(hw)
                || hw.IsNucUmiFamily
                || EcChargeLimit.IsEcDirectWriteAllowed();
            return FeatureGate.ResolveSupportOrLegacy(FeatureId.ChargeLimit, hw, allowlist);
        }
    }

    public ChargeLimitState Read()
    {
        bool supported = Supported;
        bool on = false;
        // These defaults (60–80%, off, mode 0) are returned when every probe fails and no restore
        // config loads.
        int start = 60;
        int end = 80;
        int mode = 0;

        try
        {
            // BatteryLimitWriter is probed first. Note the out order: high, low, then the register
            // value. The limit counts as on only when the register value equals 72.
            if (BatteryLimitWriter.TryReadState(out int high, out int low, out int reg, out _))
            {
                end = high;
                start = low;
                mode = reg;
                on = reg == 72;
            }
            else
            {
                var h = _backend.Hw;
                if (h is { IsNucUmiFamily: true })
                {
                    if (NucBatteryMode.TryReadPercent(out int p))
                    {
                        end = p;
                        // NUC reports a single percent, so the low bound is derived as p−5,
                        // clamped at 1. For example, p=80 gives start 75, mode 72 and on; p=100
                        // gives start 95, mode 0 and off; p=3 gives start 1.
                        start = Math.Max(1, p - 5);
                        mode = p < 100 ? 72 : 0;
                        on = p < 100;
                    }
                }
                else if (EcChargeLimit.IsEcDirectWriteAllowed())
                {
                    int ecPct = EcChargeLimit.ReadPercent();
                    // An EC reading is used only when it lies in 40–99. Any other value, such as
                    // 100, keeps the 60/80 off defaults.
                    if (ecPct >= 40 && ecPct < 100)
                    {
                        end = ecPct;
                        start = Math.Max(1, ecPct - 5);
                        mode = 72;
                        on = true;
                    }
                }
            }
        }
        catch
        {
            // 探测失败保持默认
        }

        try
        {
            // A loaded restore config replaces low and high even when the hardware probe
            // succeeded. Enabled is OR-ed, so a saved "on" forces on, while a saved "off" cannot
            // clear an on state read from hardware.
            if (BatteryLimitRestore.TryLoad(out bool rOn, out int rLow, out int rHigh))
            {
                on = on || rOn;
                start = rLow;
                end = rHigh;
                if (rOn)
                {
                    mode = 72;
                }
            }
        }
        catch
        {
            // 配置读取失败不阻塞面板
        }

        // A throwing BatteryControl read yields 100 for the display limit and 80 for the mode
        // percent.
        int sessionLimit = SafeCall(BatteryControl.ResolveDisplayLimitPercent, 100);
        int modePct = SafeCall(BatteryControl.SelectedModePercent, 80);

        return new ChargeLimitState(
            Supported: supported,
            Enabled: on,
            LowPercent: start,
            HighPercent: end,
            Mode: mode,
            SliderEnabled: AppConfig.Is(SliderKey),
            DisplayLimitPercent: sessionLimit,
            SelectedModePercent: modePct);
    }

    public ServiceResult EnableThresholdRaw(int lowPercent, int highPercent)
    {
        try
        {
            var h = _backend.Hw;
            // The NUC backend takes only highPercent.
            if (h is { IsNucUmiFamily: true })
            {
                return NucBatteryMode.TrySetPercent(highPercent, out string d)
                    ? ServiceResult.Success(d)
                    : ServiceResult.Fail(d);
            }

            // This branch comes before the EC check, so UsesObtaza hardware uses
            // BatteryLimitWriter even when EC direct write is allowed.
            if (_backend.Hw?.UsesObtaza == true)
            {
                if (BatteryLimitWriter.TryEnable(lowPercent, highPercent, allowBridge: true, out string detail))
                {
                    return ServiceResult.Success(detail);
                }

                return ServiceResult.Fail(detail);
            }
            if (EcChargeLimit.IsEcDirectWriteAllowed())
            {
                bool ok = EcChargeLimit.TrySet(highPercent, out int confirmed);
                string d = "EC 限充 high=" + highPercent + "%" + (confirmed > 0 ? " 回读=" + confirmed + "%" : "");
                return ok ? ServiceResult.Success(d) : ServiceResult.Fail(d);
            }

            if (BatteryLimitWriter.TryEnable(lowPercent, highPercent, allowBridge: true, out string detail2))
            {
                return ServiceResult.Success(detail2);
            }

            return ServiceResult.Fail(detail2);
        }
        catch (Exception ex)
        {
            // Only the exception type name goes back to the caller, not its message.
            return ServiceResult.Fail(ex.GetType().Name);
        }
    }

    public ServiceResult DisableThresholdRaw()
    {
        try
        {
            var h = _backend.Hw;
            if (h is { IsNucUmiFamily: true })
            {
                // Disabling on NUC means writing a 100% limit.
                return NucBatteryMode.TrySetPercent(100, out string d2)
                    ? ServiceResult.Success(d2)
                    : ServiceResult.Fail(d2);
            }

            if (_backend.Hw?.UsesObtaza == true)
            {
                if (BatteryLimitWriter.TryDisable(out string detail))
                {
                    return ServiceResult.Success(detail);
                }

                return ServiceResult.Fail(detail);
            }
            if (EcChargeLimit.IsEcDirectWriteAllowed())
            {
                bool ok = EcChargeLimit.TrySet(100, out int confirmed);
                string d = "EC 限充恢复 100%" + (confirmed > 0 ? " 回读=" + confirmed + "%" : "");
                return ok ? ServiceResult.Success(d) : ServiceResult.Fail(d);
            }

            if (BatteryLimitWriter.TryDisable(out string detail2))
            {
                return ServiceResult.Success(detail2);
            }

            return ServiceResult.Fail(detail2);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail(ex.GetType().Name);
        }
    }

    /// <summary>
    /// Checks run in order: support, each bound within 1–99, then low strictly below high. For
    /// example, 0/80 fails the range check and 80/80 fails the order check.
    /// </summary>
    public ServiceResult SaveThreshold(int lowPercent, int highPercent)
    {
        if (!Supported)
        {
            return ServiceResult.Fail(WpfStrings.ChargeUnsupported);
        }

        if (lowPercent < 1
            || lowPercent > 99
            || highPercent < 1
            || highPercent > 99)
        {
            return ServiceResult.Fail(WpfStrings.ChargeRangeInvalid);
        }

        if (lowPercent >= highPercent)
        {
            return ServiceResult.Fail(WpfStrings.ChargeOrderInvalid);
        }

        try
        {
            ServiceResult hardware = EnableThresholdRaw(lowPercent, highPercent);
            if (!hardware.Ok)
            {
                return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_19 + hardware.Detail);
            }

            // The restore config is saved only after the hardware write succeeded.
            BatteryLimitRestore.SaveConfig(true, lowPercent, highPercent);
            return ServiceResult.Success(
                WpfStrings.OriginalStyleWindow_xaml_Text_23 + highPercent + WpfStrings.ChargeStartSeparator + lowPercent + "%" + WpfStrings.ClosingParen);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail(WpfStrings.ChargeEnableExceptionPrefix + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Enable is an alias for SaveThreshold, so it performs the same validation and persistence.
    /// </summary>
    public ServiceResult Enable(int lowPercent, int highPercent) => SaveThreshold(lowPercent, highPercent);

    public ServiceResult Disable()
    {
        if (!Supported)
        {
            return ServiceResult.Fail(WpfStrings.ChargeUnsupported);
        }

        try
        {
            ServiceResult hardware = DisableThresholdRaw();
            if (!hardware.Ok)
            {
                return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_21 + hardware.Detail);
            }

            // The disabled state is saved with zero bounds.
            BatteryLimitRestore.SaveConfig(false, 0, 0);
            return ServiceResult.Success(WpfStrings.OriginalStyleWindow_xaml_Text_20);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail(WpfStrings.ChargeDisableExceptionPrefix + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Only the config key changes here; no hardware is touched.
    /// </summary>
    public ServiceResult SetSliderEnabled(bool on)
    {
        AppConfig.Set(SliderKey, on ? 1 : 0);
        return ServiceResult.Success(on ? WpfStrings.ChargeSliderOn : WpfStrings.ChargeSliderOff);
    }

    /// <summary>
    /// Returns the fallback whenever read throws, for any exception type.
    /// </summary>
    private static int SafeCall(Func<int> read, int fallback)
    {
        try
        {
            return read();
        }
        catch
        {
            return fallback;
        }
    }
}
