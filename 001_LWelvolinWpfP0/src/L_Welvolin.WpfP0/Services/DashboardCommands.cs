/*
 * Routes dashboard commands to the hardware services. When an AppServices instance is present,
 * each call goes to its QuickSwitches, Performance, Gpu, Battery, ChargeLimit, Lighting or Display
 * member. When it is null, quick switches fall back to the BackendProbe and the other service
 * calls return a failed result instead of throwing. After a successful webcam switch, the probe's
 * stored state for the key and the camera PnP cache are both invalidated, and then the probe is
 * given the new camera state. Liquid-cooler calls get a routing service from a factory on every
 * call and report false when none is available.
 */
using System.Threading.Tasks;
using System.Drawing;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// Holds only the three references fixed at construction. Any of them may be null, and every
    /// public method checks the one it needs before using it.
    /// </summary>
    internal sealed class DashboardCommands : IDashboardCommands
    {
        /// <summary>
        /// Primary backend. When it is null, quick toggles take the probe path and the other calls
        /// return a not-ready failure.
        /// </summary>
        private readonly AppServices _services;
        /// <summary>
        /// Used on both paths: it is the fallback switcher when services are absent, and it is the
        /// state holder refreshed after a service-side switch.
        /// </summary>
        private readonly BackendProbe _probe;
        /// <summary>
        /// Optional factory that is invoked on each liquid call rather than once, so the service it
        /// returns can differ from call to call.
        /// </summary>
        private readonly System.Func<WaterCoolerRoutingService> _water;

        internal DashboardCommands(
            AppServices services,
            BackendProbe probe,
            System.Func<WaterCoolerRoutingService> water = null)
        {
            _services = services;
            _probe = probe;
            _water = water;
        }

        /// <summary>
        /// Flips one quick switch and returns whether the backend accepted it. The camera state
        /// recorded afterwards comes from the state read before the switch, not from a read after
        /// it.
        /// </summary>
        public async Task<bool> ToggleQuickAsync(string key)
        {
            if (_services != null)
            {
                // Captured before the toggle because the toggle changes it. It is only meaningful
                // for the webcam key with a probe present; otherwise it is false and never used.
                // The key match ignores case, so "WebCam" also counts.
                var wasCameraOn = System.String.Equals(key, "webcam", System.StringComparison.OrdinalIgnoreCase)
                                  && _probe != null && _probe.QuickState("webcam");
                var result = await _services.QuickSwitches.ToggleAsync(key).ConfigureAwait(false);
                if (result.Ok)
                {
                    // Invalidates the probe's stored state for this key only after a successful
                    // switch, so a failed switch leaves the previous view in place.
                    _probe?.InvalidateQuickState(key);
                    if (System.String.Equals(key, "webcam", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // quick-toggle 改摄像头状态后让 PnP 缓存失效
                        CalleVel.Hardware.CameraPnpControl.InvalidateCache();
                    }
                }
                // Runs after the invalidation, so the explicit camera value is the last thing
                // written. For example, if the camera was on (wasCameraOn true) and the toggle
                // succeeds, the probe is told false.
                if (result.Ok && System.String.Equals(key, "webcam", System.StringComparison.OrdinalIgnoreCase) && _probe != null)
                {
                    _probe.SetCameraQuickState(!wasCameraOn);
                }
                return result.Ok;
            }
            // Without services or a probe there is nothing to switch through, so the method
            // reports failure.
            if (_probe == null)
            {
                return false;
            }
            // The target is the inverse of the probe's current view. For example, if the probe
            // reports true, SwitchQuickAsync is asked for false, and on success the camera state
            // is recorded as false.
            var current = _probe.QuickState(key);
            var ok = await _probe.SwitchQuickAsync(key, !current).ConfigureAwait(false);
            if (ok)
            {
                _probe.InvalidateQuickState(key);
                if (System.String.Equals(key, "webcam", System.StringComparison.OrdinalIgnoreCase))
                {
                    CalleVel.Hardware.CameraPnpControl.InvalidateCache();
                }
            }
            if (ok && System.String.Equals(key, "webcam", System.StringComparison.OrdinalIgnoreCase))
            {
                _probe.SetCameraQuickState(!current);
            }
            return ok;
        }

        /// <summary>
        /// Follows the same flow as ToggleQuickAsync but takes an explicit target. No prior state
        /// read is needed, and the camera state recorded is simply on.
        /// </summary>
        public async Task<bool> SetQuickAsync(string key, bool on)
        {
            if (_services != null)
            {
                var result = await _services.QuickSwitches.SetAsync(key, on).ConfigureAwait(false);
                if (result.Ok)
                {
                    _probe?.InvalidateQuickState(key);
                    if (System.String.Equals(key, "webcam", System.StringComparison.OrdinalIgnoreCase))
                    {
                        CalleVel.Hardware.CameraPnpControl.InvalidateCache();
                    }
                }
                if (result.Ok && System.String.Equals(key, "webcam", System.StringComparison.OrdinalIgnoreCase) && _probe != null)
                {
                    _probe.SetCameraQuickState(on);
                }
                return result.Ok;
            }
            if (_probe == null)
            {
                return false;
            }
            // Fallback when services are absent: the switch goes directly through the probe with
            // the requested value.
            var ok = await _probe.SwitchQuickAsync(key, on).ConfigureAwait(false);
            if (ok)
            {
                _probe.InvalidateQuickState(key);
                if (System.String.Equals(key, "webcam", System.StringComparison.OrdinalIgnoreCase))
                {
                    CalleVel.Hardware.CameraPnpControl.InvalidateCache();
                }
            }
            if (ok && System.String.Equals(key, "webcam", System.StringComparison.OrdinalIgnoreCase))
            {
                _probe.SetCameraQuickState(on);
            }
            return ok;
        }

        /// <summary>
        /// The service-backed methods from here on share one guard. With no services they return a
        /// completed task holding a failed result with a localized not-ready message; otherwise
        /// they return the service's task unchanged.
        /// </summary>
        public Task<ServiceResult> SetPerformanceModeAsync(int visualMode)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Performance.SetModeAsync(visualMode);
        }

        public Task<CalleVel.Hardware.WelvolinService.ModeSwitchResult> SetPerformanceModeResultAsync(int visualMode)
        {
            if (_services == null)
            {
                // This variant returns a mode-switch result rather than a ServiceResult, so the
                // not-ready case maps to WriteFail.
                return Task.FromResult(CalleVel.Hardware.WelvolinService.ModeSwitchResult.WriteFail);
            }
            return _services.Performance.SetModeResultAsync(visualMode);
        }

        public Task<ServiceResult> SetFanBoostAsync(bool on)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Performance.SetFanBoostAsync(on);
        }

        public Task<ServiceResult> ToggleFanBoostAsync()
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Performance.ToggleFanBoostAsync();
        }

        public Task<ServiceResult> SetGpuModeAsync(int mode)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Gpu.SwitchAsync(mode);
        }

        public Task<ServiceResult> RequestGpuRestartAsync(int mode)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Gpu.RequestRestartAsync(mode);
        }

        public Task<ServiceResult> SetBatteryModeAsync(int mode)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Battery.SetModeAsync(mode);
        }

        /// <summary>
        /// SaveThreshold is synchronous. It runs on the caller's thread, and its result is wrapped
        /// in an already completed task.
        /// </summary>
        public Task<ServiceResult> SaveChargeLimitAsync(int lowPercent, int highPercent)
        {
            return Task.FromResult(_services == null
                ? ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready"))
                : _services.ChargeLimit.SaveThreshold(lowPercent, highPercent));
        }

        /// <summary>
        /// Synchronous pass-through that returns the same not-ready failure as the async methods,
        /// but directly rather than in a task.
        /// </summary>
        public ServiceResult EnableChargeLimitRaw(int lowPercent, int highPercent)
        {
            if (_services == null)
            {
                return ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready"));
            }
            return _services.ChargeLimit.EnableThresholdRaw(lowPercent, highPercent);
        }

        public ServiceResult DisableChargeLimitRaw()
        {
            if (_services == null)
            {
                return ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready"));
            }
            return _services.ChargeLimit.DisableThresholdRaw();
        }

        /// <summary>
        /// Like SaveChargeLimitAsync, this wraps a synchronous call in a completed task.
        /// </summary>
        public Task<ServiceResult> SetChargeSliderEnabledAsync(bool on)
        {
            return Task.FromResult(_services == null
                ? ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready"))
                : _services.ChargeLimit.SetSliderEnabled(on));
        }

        /// <summary>
        /// The topic string is forwarded unchanged. This class does not check it, or the effect
        /// names used by the lighting methods below.
        /// </summary>
        public Task<ServiceResult> SetLightPowerAsync(string topic, bool on)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Lighting.SetLightPowerAsync(topic, on);
        }

        public Task<ServiceResult> SetKeyboardEffectAsync(string effect)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Lighting.SetKeyboardEffectAsync(effect);
        }

        public Task<ServiceResult> SetLightbarEffectAsync(string effect)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Lighting.SetLightbarEffectAsync(effect);
        }

        public Task<ServiceResult> SetLogoEffectAsync(string effect)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Lighting.SetLogoEffectAsync(effect);
        }

        public Task<ServiceResult> SetHingeEffectAsync(string effect)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Lighting.SetHingeEffectAsync(effect);
        }

        public Task<ServiceResult> SetSyncEffectAsync(string effect)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Lighting.SetSyncEffectAsync(effect);
        }

        /// <summary>
        /// This class applies no range check to seconds before passing it on.
        /// </summary>
        public ServiceResult SetLightIdleSeconds(int seconds)
        {
            if (_services == null)
            {
                return ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready"));
            }
            return _services.Lighting.SetLightIdleSeconds(seconds);
        }

        public ServiceResult SetLightOffOnBattery(bool on)
        {
            if (_services == null)
            {
                return ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready"));
            }
            return _services.Lighting.SetLightOffOnBattery(on);
        }

        /// <summary>
        /// The percent value is passed on without any range check here.
        /// </summary>
        public ServiceResult SetBrightness(int percent)
        {
            if (_services == null)
            {
                return ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready"));
            }
            return _services.Display.SetBrightness(percent);
        }

        public Task<ServiceResult> SetRefreshRateAsync(int hertz)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Display.SetRefreshRateAsync(hertz);
        }

        public Task<ServiceResult> SetAutoRefreshAsync(bool on)
        {
            if (_services == null)
            {
                return Task.FromResult(ServiceResult.Fail(Resources.WpfStrings.L("服务未就绪", "Service not ready")));
            }
            return _services.Display.SetAutoRefreshAsync(on);
        }

        /// <summary>
        /// Returns false without calling anything when there is no factory or the factory yields
        /// null. Otherwise it returns the cooler's own result.
        /// </summary>
        public async Task<bool> SetLiquidFanAsync(int profile)
        {
            var water = _water?.Invoke();
            var ok = water != null;
            if (ok)
            {
                ok = await water.SetFanAsync(profile).ConfigureAwait(false);
            }
            return ok;
        }

        /// <summary>
        /// Resolves the cooler the same way as SetLiquidFanAsync and passes the profile name and
        /// color through unchanged.
        /// </summary>
        public async Task<bool> ApplyLiquidLightAsync(string profile, Color color)
        {
            var water = _water?.Invoke();
            var ok = water != null;
            if (ok)
            {
                ok = await water.ApplyLightAsync(profile, color).ConfigureAwait(false);
            }
            return ok;
        }
    }
}
