/*
 * Implements IPerformanceService by forwarding calls to the backend objects in BackendAccessor. It
 * reads Probe or Hw again on each call, so a missing backend gives a failure result instead of an
 * error. Mode switches go through the probe's SwitchModeResultAsync. SetModeAsync maps the outcome
 * to a localized ServiceResult, while SetModeResultAsync returns it raw. Fan boost has two paths:
 * when IsObtaza is set, state and writes go through WelvolinHw; otherwise the probe's "fanboost"
 * quick switch is used. Exceptions from backend calls become failure results, Failed or false.
 */
using System;
using System.Collections.Generic;
using CalleVel.Mode;
using L_Welvolin.WpfP0.Resources;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// 性能模式实现：切换走 BackendProbe.SwitchModeResultAsync，
    /// 风扇加速走后端快捷开关（或硬件后端直写并回读确认）。
    /// 模式集合取自 ModeSettings.Modes。
    /// </summary>
    internal sealed class PerformanceService : IPerformanceService
    {
        private readonly BackendAccessor _backend;

        internal PerformanceService(BackendAccessor backend)
        {
            _backend = backend;
        }

        /// <summary>
        /// -1 means no probe is available.
        /// </summary>
        public int CurrentMode => _backend.Probe?.CurrentMode ?? -1;

        public string ModeLabel(int mode) => PerformanceModeLabel.Of(mode);

        public async System.Threading.Tasks.Task<ServiceResult> SetModeAsync(int mode)
        {
            BackendProbe? probe = _backend.Probe;
            // The same missing-backend string is used by SetFanBoostAsync.
            if (probe is null) return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_51);

            try
            {
                CalleVel.Hardware.WelvolinService.ModeSwitchResult result =
                    await probe.SwitchModeResultAsync(mode).ConfigureAwait(false);
                // Superseded gets its own message. Any other value besides Success maps to the
                // generic failure text.
                return result switch
                {
                    CalleVel.Hardware.WelvolinService.ModeSwitchResult.Success
                        => ServiceResult.Success(WpfStrings.OriginalStyleWindow_xaml_Text_8),
                    CalleVel.Hardware.WelvolinService.ModeSwitchResult.Superseded
                        => ServiceResult.Fail(WpfStrings.PerfModeSuperseded),
                    _ => ServiceResult.Fail(WpfStrings.PerfModeFailed),
                };
            }
            catch (Exception ex)
            {
                // Only the exception's type name is shown, not its message.
                return ServiceResult.Fail(WpfStrings.PerfModeExceptionPrefix + ex.GetType().Name);
            }
        }

        /// <summary>切换模式并返回原始结果；无后端或异常时返回 Failed</summary>
        public async System.Threading.Tasks.Task<CalleVel.Hardware.WelvolinService.ModeSwitchResult> SetModeResultAsync(int mode)
        {
            BackendProbe? probe = _backend.Probe;
            if (probe is null) return CalleVel.Hardware.WelvolinService.ModeSwitchResult.Failed;
            // Every exception becomes Failed, so callers cannot tell an exception from a backend
            // failure.
            try { return await probe.SwitchModeResultAsync(mode).ConfigureAwait(false); }
            catch { return CalleVel.Hardware.WelvolinService.ModeSwitchResult.Failed; }
        }

        public async System.Threading.Tasks.Task<bool> SwitchFanBoostRawAsync(bool on)
        {
            BackendProbe? probe = _backend.Probe;
            if (probe is null) return false;
            // This method ignores IsObtaza and always uses the probe's quick switch, unlike
            // SetFanBoostAsync.
            try { return await probe.SwitchQuickAsync("fanboost", on).ConfigureAwait(false); }
            catch { return false; }
        }

        public IReadOnlyList<PerfModeDefinition> Modes
        {
            get
            {
                // An exception while reading ModeSettings.Modes yields an empty list instead of
                // propagating.
                try { return ModeSettings.Modes; }
                catch { return Array.Empty<PerfModeDefinition>(); }
            }
        }

        public bool FanBoostSupported
        {
            get
            {
                BackendProbe? probe = _backend.Probe;
                // IsObtaza machines report support even when Probe is null.
                if (_backend.IsObtaza) return true;
                return probe?.SupportsQuick("fanboost") ?? false;
            }
        }

        public bool FanBoostOn
        {
            get
            {
                // 该机型直接读取硬件层的风扇加速状态
                if (_backend.IsObtaza) return CalleVel.Hardware.WelvolinHw.FanBoostActive;
                // Without a probe this reports off.
                return _backend.Probe?.QuickState("fanboost") ?? false;
            }
        }

        public async System.Threading.Tasks.Task<ServiceResult> SetFanBoostAsync(bool on)
        {
            // 该机型经硬件后端写入并回读确认
            if (_backend.IsObtaza)
            {
                CalleVel.Hardware.WelvolinHw? hw = _backend.Hw;
                if (hw is null) return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_51);
                try
                {
                    // False means the hardware backend could not perform the write. True with
                    // fanConfirmed false is still reported as a failure, using the unconfirmed
                    // text for the requested direction.
                    if (!hw.TrySetFanBoostViaBackend(on, out bool fanConfirmed))
                        return ServiceResult.Fail(WpfStrings.QuickFanBoostBackendUnavailable);
                    return fanConfirmed
                        ? ServiceResult.Success(on
                            ? WpfStrings.QuickFanBoostOnConfirmed
                            : WpfStrings.QuickFanBoostOffConfirmed)
                        : ServiceResult.Fail(on
                            ? WpfStrings.QuickFanBoostOnUnconfirmed
                            : WpfStrings.QuickFanBoostOffUnconfirmed);
                }
                catch (Exception ex)
                {
                    return ServiceResult.Fail(WpfStrings.FanBoostExceptionPrefix + ex.GetType().Name);
                }
            }

            // Non-Obtaza path: the probe's quick switch decides success, with no separate
            // confirmation.
            BackendProbe? probe = _backend.Probe;
            if (probe is null) return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_51);
            try
            {
                bool ok = await probe.SwitchQuickAsync("fanboost", on).ConfigureAwait(false);
                return ok
                    ? ServiceResult.Success(on ? WpfStrings.FanBoostOn : WpfStrings.FanBoostOff)
                    : ServiceResult.Fail(WpfStrings.FanBoostFailed);
            }
            catch (Exception ex)
            {
                return ServiceResult.Fail(WpfStrings.FanBoostExceptionPrefix + ex.GetType().Name);
            }
        }

        public async System.Threading.Tasks.Task<ServiceResult> ToggleFanBoostAsync()
        {
            // The target is the inverse of FanBoostOn at call time. On IsObtaza machines that is
            // the hardware flag; otherwise it is the probe's quick state.
            return await SetFanBoostAsync(!FanBoostOn).ConfigureAwait(false);
        }
    }
}
