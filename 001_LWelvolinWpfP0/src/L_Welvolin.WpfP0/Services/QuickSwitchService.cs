/*
 * Holds a fixed catalogue of quick-switch keys in four labelled groups and decides, key by key,
 * whether each switch is offered, what state it is in, and how to set it. Supports, GetState and
 * SetAsync route each key to one of several places: the app settings (the "osd" key), the local
 * microphone endpoint, the hardware object (fan boost on Obtaza machines), or the backend probe.
 * When no probe is connected, a few keys fall back to BackendProbe's static system read and write.
 * ToggleAsync reads the state and then sets its opposite. The static label helpers turn keys and
 * Chinese group titles into the strings shown for the current UI culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using L_Welvolin.WpfP0.Resources;
using CalleVel;
using CalleVel.Helpers;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// Instances hold no state except the backend accessor, so the probe and hardware objects are
    /// read again on every call and may change between calls.
    /// </summary>
    internal sealed class QuickSwitchService : IQuickSwitchService
    {
        /// <summary>
        /// Array order is the order returned by Groups and, after flattening, by AllItems. Keys are
        /// lowercase, and every lookup in this class compares them case-insensitively. The "wifi"
        /// item uses a literal label instead of a resource string.
        /// </summary>
        private static readonly QuickSwitchGroup[] GroupCatalog = new[]
        {
            new QuickSwitchGroup(WpfStrings.QuickGroupInput, new[]
            {
                new QuickSwitchItem("touchpad", WpfStrings.QuickTouchpad),
                new QuickSwitchItem("wifi", "WiFi"),
                new QuickSwitchItem("bt", WpfStrings.QuickBluetooth),
                new QuickSwitchItem("webcam", WpfStrings.QuickWebcam),
                new QuickSwitchItem("micmute", WpfStrings.QuickMicMute),
                new QuickSwitchItem("numpad", WpfStrings.QuickNumpad),
                new QuickSwitchItem("touchpadtoggle", WpfStrings.QuickTouchpadToggle)
            }),
            new QuickSwitchGroup(WpfStrings.QuickGroupKeyboard, new[]
            {
                new QuickSwitchItem("winkey", WpfStrings.QuickWinKey),
                new QuickSwitchItem("fnkey", WpfStrings.QuickFnKey),
                new QuickSwitchItem("capslock", WpfStrings.QuickCapsLock),
                new QuickSwitchItem("osd", WpfStrings.QuickOsd),
                new QuickSwitchItem("gcuosd", WpfStrings.QuickGcuOsd),
                new QuickSwitchItem("copilot", WpfStrings.QuickCopilot)
            }),
            new QuickSwitchGroup(WpfStrings.QuickGroupPower, new[]
            {
                new QuickSwitchItem("usb", WpfStrings.QuickUsb),
                new QuickSwitchItem("acrecovery", WpfStrings.QuickAcRecovery),
                new QuickSwitchItem("highperf", WpfStrings.QuickHighPerf),
                new QuickSwitchItem("apuboost", WpfStrings.QuickApuBoost),
                new QuickSwitchItem("fanboost", WpfStrings.QuickFanBoost),
                new QuickSwitchItem("deepsleep", WpfStrings.QuickDeepSleep),
                new QuickSwitchItem("gamewhitelist", WpfStrings.QuickGameWhitelist),
                new QuickSwitchItem("cpuadvperf", WpfStrings.QuickCpuAdvPerf),
                new QuickSwitchItem("transparency", WpfStrings.QuickTransparency),
                new QuickSwitchItem("darktheme", WpfStrings.QuickDarkTheme),
                new QuickSwitchItem("monitoroff", WpfStrings.QuickMonitorOff),
                new QuickSwitchItem("winupdate", WpfStrings.QuickWinUpdate)
            }),
            new QuickSwitchGroup(WpfStrings.QuickGroupSleep, new[]
            {
                new QuickSwitchItem("sleepnetoff", WpfStrings.QuickSleepNetOff),
                new QuickSwitchItem("sleepaway", WpfStrings.QuickSleepAway),
                new QuickSwitchItem("sleepsysreq", WpfStrings.QuickSleepSysReq),
                new QuickSwitchItem("sleeprtcwake", WpfStrings.QuickSleepRtcWake),
                new QuickSwitchItem("sleepdeep", WpfStrings.QuickSleepDeep),
                new QuickSwitchItem("sleephibernate", WpfStrings.QuickSleepHibernate)
            })
        };

        /// <summary>
        /// Static fields are initialised in textual order, so this must stay below GroupCatalog.
        /// Placed above it, SelectMany would receive null when the type initialises. The result is
        /// every item of every group, in group order.
        /// </summary>
        private static readonly QuickSwitchItem[] FlatCatalog =
            System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(GroupCatalog, group => group.Items));

        /// <summary>
        /// Probe and Hw on this accessor may be null, and each member below checks for that before
        /// use.
        /// </summary>
        private readonly BackendAccessor _backend;

        internal QuickSwitchService(BackendAccessor backend)
        {
            _backend = backend;
        }

        /// <summary>
        /// Returns the shared static array itself, exposed only through a read-only interface.
        /// </summary>
        public IReadOnlyList<QuickSwitchGroup> Groups
        {
            get { return GroupCatalog; }
        }

        public IReadOnlyList<QuickSwitchItem> AllItems
        {
            get { return FlatCatalog; }
        }

        /// <summary>
        /// Drops every key starting with "sleep", which is the whole Sleep group (sleepnetoff to
        /// sleephibernate). It also drops "deepsleep", which sits in the Power group and would
        /// escape the prefix test. A new array is built on each call.
        /// </summary>
        internal static IReadOnlyList<QuickSwitchItem> CustomButtonQuickItems()
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(FlatCatalog,
                item => !item.Key.StartsWith("sleep", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(item.Key, "deepsleep", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Searches the catalogue case-insensitively, so "MicMute" matches "micmute" and returns
        /// that item's label after NormalizeLabel. An unknown key goes to Label(key, key): with no
        /// resource match, that returns the key itself, or an empty string for a blank key.
        /// </summary>
        internal static string DisplayLabel(string key)
        {
            foreach (QuickSwitchGroup group in GroupCatalog)
            {
                foreach (QuickSwitchItem item in group.Items)
                {
                    if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return NormalizeLabel(item.Key, item.Label);
                    }
                }
            }

            return Label(key, key);
        }

        // The switch means "microphone mute"; a label that reads as "mute" is shown as
        // "microphone" instead.
        private static string NormalizeLabel(string key, string label)
        {
            return string.Equals(key, "micmute", StringComparison.OrdinalIgnoreCase)
                   && label.Contains("静音", StringComparison.Ordinal)
                ? "麦克风"
                : label;
        }

        /// <summary>
        /// For a Chinese UI culture the switch is skipped completely, and the caller's fallback is
        /// returned, or the key if the fallback is blank. Other cultures look the key up in the
        /// resource table after lowercasing it, so a null key becomes "" and reaches the default
        /// case.
        /// </summary>
        internal static string Label(string key, string fallback = null)
        {
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals(
                "zh", StringComparison.OrdinalIgnoreCase))
            {
                return !string.IsNullOrWhiteSpace(fallback) ? fallback : (key ?? string.Empty);
            }

            string value;
            switch ((key ?? string.Empty).ToLowerInvariant())
            {
                case "touchpad": value = WpfStrings.QuickTouchpad; break;
                case "wifi": value = WpfStrings.QuickWifi; break;
                case "bt": value = WpfStrings.QuickBluetooth; break;
                case "webcam": value = WpfStrings.QuickWebcam; break;
                case "micmute": value = WpfStrings.QuickMicMute; break;
                case "numpad": value = WpfStrings.QuickNumpad; break;
                case "touchpadtoggle": value = WpfStrings.QuickTouchpadToggle; break;
                case "winkey": value = WpfStrings.QuickWinKey; break;
                case "fnkey": value = WpfStrings.QuickFnKey; break;
                case "capslock": value = WpfStrings.QuickCapsLock; break;
                case "osd": value = WpfStrings.QuickOsd; break;
                case "gcuosd": value = WpfStrings.QuickGcuOsd; break;
                case "copilot": value = WpfStrings.QuickCopilot; break;
                case "usb": value = WpfStrings.QuickUsb; break;
                case "acrecovery": value = WpfStrings.QuickAcRecovery; break;
                case "highperf": value = WpfStrings.QuickHighPerf; break;
                case "apuboost": value = WpfStrings.QuickApuBoost; break;
                case "fanboost": value = WpfStrings.QuickFanBoost; break;
                case "deepsleep": value = WpfStrings.QuickDeepSleep; break;
                case "gamewhitelist": value = WpfStrings.QuickGameWhitelist; break;
                case "cpuadvperf": value = WpfStrings.QuickCpuAdvPerf; break;
                case "transparency": value = WpfStrings.QuickTransparency; break;
                case "darktheme": value = WpfStrings.QuickDarkTheme; break;
                case "monitoroff": value = WpfStrings.QuickMonitorOff; break;
                case "winupdate": value = WpfStrings.QuickWinUpdate; break;
                case "sleepnetoff": value = WpfStrings.QuickSleepNetOff; break;
                case "sleepaway": value = WpfStrings.QuickSleepAway; break;
                case "sleepsysreq": value = WpfStrings.QuickSleepSysReq; break;
                case "sleeprtcwake": value = WpfStrings.QuickSleepRtcWake; break;
                case "sleepdeep": value = WpfStrings.QuickSleepDeep; break;
                case "sleephibernate": value = WpfStrings.QuickSleepHibernate; break;
                default: value = string.Empty; break;
            }

            // An empty resource string counts as no match and falls through to the fallback, so
            // the result is never empty unless both the fallback and the key are blank.
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            return !string.IsNullOrWhiteSpace(fallback) ? fallback : (key ?? string.Empty);
        }

        /// <summary>
        /// Only "winkey" gets a tooltip; every other key returns null, so callers must accept null.
        /// </summary>
        internal static string Tooltip(string key)
        {
            return string.Equals(key, "winkey", StringComparison.OrdinalIgnoreCase)
                ? WpfStrings.L("仅内置键盘禁用", "Only the built-in keyboard is disabled")
                : null;
        }

        /// <summary>
        /// Maps the four fixed catalogue group titles to the resource titles for the current
        /// culture. Any other title is returned unchanged, so a title that is already localised
        /// passes through.
        /// </summary>
        internal static string GroupTitle(string title)
        {
            switch (title)
            {
                case "输入设备": return WpfStrings.QuickGroupInput;
                case "键盘与热键": return WpfStrings.QuickGroupKeyboard;
                case "电源与系统": return WpfStrings.QuickGroupPower;
                case "睡眠省电": return WpfStrings.QuickGroupSleep;
                default: return title;
            }
        }

        /// <summary>
        /// The order of the checks matters. A blank key is rejected first, then the keys that need
        /// no backend return before the probe check. Every key after that point needs a connected
        /// probe, so with no probe the result is false.
        /// </summary>
        public bool Supports(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // The global on-screen status toggle is always available.
            if (string.Equals(key, "osd", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // These keys need no backend and are always offered.
            if (string.Equals(key, "capslock", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "numpad", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "apuboost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Local mic-mute works off Core Audio, no backend required.
            if (string.Equals(key, "micmute", StringComparison.OrdinalIgnoreCase))
            {
                return AudioEndpointMic.Available;
            }

            // The probe is read into a local once, so every later check in this call uses the same
            // instance even if the accessor changes.
            BackendProbe probe = _backend.Probe;
            if (probe == null)
            {
                return false;
            }

            // GCU-only key, not in the backend quicks list.
            if (string.Equals(key, "gcuosd", StringComparison.OrdinalIgnoreCase))
            {
                return IsGcuMachine();
            }

            // Copilot is offered if any one of three sources allows it: the probe's list, a GCU
            // machine, or the hardware check on the separate Xingyao switch.
            if (string.Equals(key, "copilot", StringComparison.OrdinalIgnoreCase))
            {
                return probe.SupportsQuick(key)
                       || IsGcuMachine()
                       || XingyaoQuickSwitch.IsApplicable(_backend.Hw);
            }

            if (probe.SupportsQuick(key))
            {
                return true;
            }

            // Obtaza fan-boost is controlled through WelvolinHw.TrySetFanBoostViaBackend and
            // can be present even when the backend's generic quick-switch list omits it.
            return IsObtazaFanBoost(key);
        }

        /// <summary>
        /// "osd" defaults to on: with no stored setting, Get returns 1, and 1 != 0 is true.
        /// </summary>
        public bool GetState(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // OSD master toggle: a settings flag, not a backend probe — default On.
            if (string.Equals(key, "osd", StringComparison.OrdinalIgnoreCase))
            {
                return AppConfig.Get("lm_osd_enabled", 1) != 0;
            }

            BackendProbe probe = _backend.Probe;
            if (probe == null)
            {
                // With no probe, Supports is true only for the backend-free keys, so only those
                // keys reach the static read. A null result from that read counts as off.
                return Supports(key) && BackendProbe.ReadSystemQuick(key) == true;
            }

            // Queries the probe under the lowercase literal, whatever casing the caller used.
            if (string.Equals(key, "gcuosd", StringComparison.OrdinalIgnoreCase))
            {
                return probe.QuickState("gcuosd");
            }

            // On Obtaza machines the fan-boost state comes from the static hardware flag rather
            // than from the probe.
            if (IsObtazaFanBoost(key))
            {
                return WelvolinHw.FanBoostActive;
            }

            return probe.QuickState(key);
        }

        /// <summary>
        /// An Obtaza machine is never treated as GCU, and a null Hw counts as not Obtaza. Otherwise
        /// the probe's GCU flag wins over the hardware's, and false is used when neither is
        /// available. Any exception is logged and also gives false.
        /// </summary>
        private bool IsGcuMachine()
        {
            try
            {
                return !(_backend.Hw?.UsesObtaza ?? false)
                       && (_backend.Probe?.IsGcuConnected ?? _backend.Hw?.IsGcuConnected ?? false);
            }
            catch (Exception ex)
            {
                Logger.WriteDebug("[quick-switch] transient FnType detection failure - treating as non-GCU for selector display: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The steps run in this order: the "osd" setting, the offline check, the display
        /// precondition, the support check, the Obtaza fan-boost path, then the generic switch.
        /// Only the last two steps are inside the try. An exception there becomes a failure result
        /// carrying the exception's type name instead of being thrown.
        /// </summary>
        public async Task<ServiceResult> SetAsync(string key, bool on)
        {
            // OSD master toggle: lives in AppConfig, not a backend command.
            if (string.Equals(key, "osd", StringComparison.OrdinalIgnoreCase))
            {
                AppConfig.Set("lm_osd_enabled", on ? 1 : 0);
                // Flushes straight after the Set so the new value is saved at once. The log line
                // then reads it back from the settings.
                AppConfig.Flush();
                Logger.WriteError("[osd] 本地 OSD 总开关=" + (on ? "开" : "关") + "（lm_osd_enabled=" + AppConfig.Get("lm_osd_enabled", 1) + "）");
                // The confirmation notice appears only when the switch is turned on. Turning it
                // off shows nothing.
                if (on) { OsdService.Show("\uE7F4", WpfStrings.QuickOsd, WpfStrings.StateOn); }
                return ServiceResult.Success(on ? WpfStrings.QuickResultOn : WpfStrings.QuickResultOff);
            }

            BackendProbe probe = _backend.Probe;
            // With no probe, an unsupported key reports the backend as offline rather than as
            // unsupported. A supported key, such as "capslock", continues to the system fallback
            // below.
            if (probe == null && !Supports(key))
            {
                return ServiceResult.Fail(WpfStrings.QuickBackendOffline);
            }

            // Turning the display off is refused unless there is a single internal display.
            string blankReason;
            // The single-internal-display rule applies only when turning the display off, that is,
            // on == true. Setting the switch to false is never blocked here. A refusal both shows
            // an error toast and returns the reason.
            if (string.Equals(key, "monitoroff", StringComparison.OrdinalIgnoreCase)
                && on && !VirtualDisplayBlankService.IsSingleInternalDisplay(out blankReason))
            {
                ToastService.Show(blankReason, isError: true);
                return ServiceResult.Fail(blankReason);
            }

            // Reached with a probe connected, or with a supported key. This catches probed keys
            // the backend does not offer.
            if (!Supports(key))
            {
                return ServiceResult.Fail(WpfStrings.QuickUnsupported + key);
            }

            try
            {
                if (IsObtazaFanBoost(key))
                {
                    WelvolinHw hw = _backend.Hw;
                    if (hw == null)
                    {
                        return ServiceResult.Fail(WpfStrings.QuickBackendOffline);
                    }

                    (var attempted, var verified) = await System.Threading.Tasks.Task.Run(() =>
                    {
                        bool setOk = hw.TrySetFanBoostViaBackend(on, out bool v);
                        return (setOk, v);
                    }).ConfigureAwait(false);
                    if (!attempted)
                    {
                        return ServiceResult.Fail(WpfStrings.QuickFanBoostBackendUnavailable);
                    }

                    return verified ? ServiceResult.Success(on ? WpfStrings.QuickFanBoostOnConfirmed : WpfStrings.QuickFanBoostOffConfirmed) : ServiceResult.Fail(on ? WpfStrings.QuickFanBoostOnUnconfirmed : WpfStrings.QuickFanBoostOffUnconfirmed);
                }

                // A connected probe switches asynchronously. Without one, the static system write
                // is used, and a null result counts as failure.
                bool ok = probe != null ? await probe.SwitchQuickAsync(key, on).ConfigureAwait(false) : BackendProbe.SetSystemQuick(key, on) == true;
                // Show the on-screen notice when the switch succeeded, and always for these keys.
                bool confirmsHere = string.Equals(key, "wifi", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(key, "bt", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(key, "touchpad", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(key, "touchpadtoggle", StringComparison.OrdinalIgnoreCase);
                if (ok || confirmsHere) { OsdService.ShowQuickSwitch(key, on); }

                return ok ? ServiceResult.Success(on ? WpfStrings.QuickResultOn : WpfStrings.QuickResultOff) : ServiceResult.Fail(WpfStrings.QuickUnconfirmed + key);
            }
            catch (Exception ex)
            {
                return ServiceResult.Fail(WpfStrings.QuickApplyFailed + ex.GetType().Name);
            }
        }

        /// <summary>
        /// The state is read synchronously, then its opposite is applied. For example, GetState
        /// returning false leads to SetAsync(key, true).
        /// </summary>
        public async Task<ServiceResult> ToggleAsync(string key)
        {
            return await SetAsync(key, !GetState(key)).ConfigureAwait(false);
        }

        /// <summary>
        /// True only for the "fanboost" key, in any casing, on a backend that reports Obtaza.
        /// Supports, GetState and SetAsync all branch on it.
        /// </summary>
        private bool IsObtazaFanBoost(string key)
        {
            return string.Equals(key, "fanboost", StringComparison.OrdinalIgnoreCase) && _backend.IsObtaza;
        }
    }
}
