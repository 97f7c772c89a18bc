/*
 * Sends lighting settings to the hardware backend after checking that each feature is supported,
 * and reads and writes the matching local settings. Per-channel settings go through
 * LightingSettingsStore, with most wrappers turning exceptions into defaults or silent no-ops. The
 * auto-off timer lives in AppConfig and is matched against the hardware value by
 * LightingIdleTimerPolicy. Effect, power and intent requests first check support with
 * FeatureGate.ResolveSupportOrLegacy, passing flags reported by the probe. They then call the
 * BackendProbe, its service, the local EC keyboard or the local HID/EC channels. The probe,
 * hardware and service are read from the shared BackendAccessor on every call, and a static flag
 * ensures the old timer key is migrated once per process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using L_Welvolin.WpfP0.Resources;
using CalleVel;
using CalleVel.Contracts;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 灯效服务：按后端能力门禁下发灯光设置，不碰 UI。
/// </summary>
internal sealed class LightingService : ILightingService
{
    /// <summary>自动关灯计时器的本地配置键。</summary>
    private const string IdleSecondsKey = "lighting_idle_seconds";

    /// <summary>「使用电池时关灯」的本地配置键。</summary>
    private const string OffOnBatteryKey = "lighting_off_on_battery";

    /// <summary>
    /// Gives access to Probe, Hw, Service and IsObtaza. Methods read these properties each time
    /// instead of caching them, so every call sees whatever backend is current at that moment.
    /// </summary>
    private readonly BackendAccessor _backend;

    /// <summary>本进程内旧配置键迁移只做一次。</summary>
    private static bool _idleSecondsMigrated;

    /// <summary>
    /// Only stores the accessor. Nothing touches hardware or configuration until a member is
    /// called.
    /// </summary>
    internal LightingService(BackendAccessor backend)
    {
        _backend = backend;
    }

    #region 通道配置（仅本地）

    /// <summary>
    /// If the store throws, this returns settings built from defaultEffect plus fixed fallback
    /// values, so callers always get a usable object.
    /// </summary>
    public LightChannelSettings LoadChannel(string topic, string defaultEffect)
    {
        try { return LightingSettingsStore.Load(topic, defaultEffect); }
        catch { return new LightChannelSettings(defaultEffect, 4, 1, -1, true); }
    }

    /// <summary>
    /// The out value is set to default before the try, so it is assigned even if TryLoad throws and
    /// the method returns false.
    /// </summary>
    public bool TryLoadChannel(string topic, out LightChannelSettings settings)
    {
        settings = default;
        try { return LightingSettingsStore.TryLoad(topic, out settings); }
        catch { return false; }
    }

    /// <summary>
    /// Write failures are swallowed, so the caller cannot tell whether the settings were saved.
    /// </summary>
    public void SaveChannel(string topic, LightChannelSettings settings)
    {
        try { LightingSettingsStore.Save(topic, settings); }
        catch { }
    }

    /// <summary>
    /// Passes the trigger text to the store together with the power state. As with SaveChannel,
    /// exceptions are ignored.
    /// </summary>
    public void SaveChannelPower(string topic, bool powerOn, string trigger)
    {
        try { LightingSettingsStore.SavePower(topic, powerOn, trigger); }
        catch { }
    }

    /// <summary>
    /// If the store throws, this reports that the user has no saved lighting intent.
    /// </summary>
    public bool HasUserLightingIntent
    {
        get { try { return LightingSettingsStore.HasUserLightingIntent(); } catch { return false; } }
    }

    #endregion

    #region 自动关灯 / 电池关灯

    /// <summary>
    /// 可选档位：<see cref="LightingCatalog.LightingCloseTimerOptions"/>。
    /// </summary>
    public IReadOnlyList<LightIdleOption> LightIdleOptions
    {
        // Builds a new list on every read. If enumerating the catalog throws partway through, the
        // items already added are still returned.
        get
        {
            var list = new List<LightIdleOption>();
            try
            {
                foreach (var (label, seconds, supportMask) in LightingCatalog.LightingCloseTimerOptions)
                    list.Add(new LightIdleOption(label, seconds, supportMask));
            }
            catch { }
            return list;
        }
    }

    /// <summary>本地保存的自动关灯秒数。</summary>
    public int LightIdleSeconds
    {
        // Migration runs before the read, so an old value is copied into the new key before the
        // first lookup. A missing key reads as 0.
        get
        {
            MigrateIdleSecondsKeyOnce();
            return AppConfig.Get(IdleSecondsKey, 0);
        }
    }

    /// <summary>
    /// 保存本地自动关灯秒数，按「用户修改」同步到硬件，并写入当前键盘对象。
    /// </summary>
    public ServiceResult SetLightIdleSeconds(int seconds)
    {
        // Negative input is clamped to 0. For example, -30 is stored as 0.
        var s = Math.Max(0, seconds);
        AppConfig.Set(IdleSecondsKey, s);
        AppConfig.Flush();
        // Passes userChanged = true, so the policy treats this as a user edit rather than a
        // startup reconcile.
        SyncHardwareLightIdleTimer(true);
        try
        {
            // Also updates the live keyboard object when one exists. Any exception here is
            // ignored, and the saved config stays in place.
            var kb = WpfBackend.rgb;
            if (kb != null)                          // 本进程当场生效
            {
                // Integer division turns seconds into whole minutes. For example, 90 s gives 1 and
                // 59 s gives 0.
                kb.CloseTimerMinutes = s / 60;
                kb.SaveConfig();
            }
        }
        catch { }
        // Reports success whatever the hardware sync did, because SyncHardwareLightIdleTimer only
        // logs its failures.
        return ServiceResult.Success(WpfStrings.LightAutoOffSaved);
    }

    /// <summary>
    /// Copies the old key's value into the new key at most once per process.
    /// </summary>
    private static void MigrateIdleSecondsKeyOnce()
    {
        if (_idleSecondsMigrated)
            return;
        _idleSecondsMigrated = true;
        // The sentinel -1 tells an absent key apart from a stored 0. Any stored value, including
        // 0, stops the migration.
        if (AppConfig.Get(IdleSecondsKey, -1) >= 0)
            return;
        var legacy = AppConfig.Get("light_autooff_seconds", 0);
        // Only a positive old value is carried over. A value of 0 or below leaves the new key
        // absent.
        if (legacy > 0)
            AppConfig.Set(IdleSecondsKey, legacy);
    }

    /// <summary>
    /// 启动时把本地自动关灯秒数同步给硬件；本地键已存在即视为用户改过。
    /// </summary>
    public void ApplyHardwareLightIdleTimer()
    {
        // A stored 0 counts as a user change. Only a missing key makes userChanged false.
        var userChanged = AppConfig.Get(IdleSecondsKey, -1) >= 0;
        SyncHardwareLightIdleTimer(userChanged);
    }

    /// <summary>经 <see cref="LightingIdleTimerPolicy"/> 判定后跳过、采用后端值或推送本地值；失败只记日志。</summary>
    private void SyncHardwareLightIdleTimer(bool userChanged)
    {
        // All steps run inside one try. Any exception is logged with its message and never reaches
        // the caller.
        try
        {
            if (_backend.IsObtaza) return;                        // 该后端不写硬件计时器
            var svc = _backend.Service;
            // When no service is available, nothing is synced and local config is left unchanged.
            if (svc == null) return;

            var localSeconds = AppConfig.Get(IdleSecondsKey, 0);
            // Only non-zero values outside the option table are snapped. The snapped value is
            // saved before the policy runs, so later reads see the corrected value.
            if (localSeconds > 0 && !LightingIdleTimerPolicy.IsKnown(localSeconds))
            {
                var snapped = LightingIdleTimerPolicy.Snap(localSeconds);
                AppConfig.Set(IdleSecondsKey, snapped);
                AppConfig.Flush();
                Logger.WriteError($"[light-idle] 本地值非法：{localSeconds} 秒 ⇒ 归一到 {snapped} 秒");
                localSeconds = snapped;
            }

            // An unknown hardware value is passed as -1 when Hw is null. The log text shows it as
            // unknown.
            var estimatedMinutes = _backend.Hw?.CloseTimerMinutes ?? -1;
            // The code treats Skip and Adopt specially. Every other action falls through to the
            // push at the end.
            var action = LightingIdleTimerPolicy.Decide(localSeconds, estimatedMinutes, userChanged);
            var estimateText = estimatedMinutes < 0 ? "(未知)" : $"{estimatedMinutes} 分钟";
            if (action == IdleTimerAction.Skip)
            {
                Logger.WriteErrorIfChanged("light-idle-skip",
                    $"[light-idle] 跳过推送：本地={localSeconds} 秒 · 后端={estimateText}");
                return;
            }

            if (action == IdleTimerAction.Adopt)
            {
                // Converts the backend's minutes into seconds. For example, 5 minutes gives 300 s,
                // and that value is adopted only if 300 is in the option table.
                var backendSeconds = estimatedMinutes * 60;
                if (!LightingIdleTimerPolicy.IsKnown(backendSeconds))
                {
                    Logger.WriteError(
                        $"[light-idle] 跳过采用：后端={estimateText} 不在档位表内 · 本地保持 {localSeconds} 秒");
                    return;
                }

                // Adopt only rewrites local config. Nothing is sent to the hardware on this path.
                AppConfig.Set(IdleSecondsKey, backendSeconds);
                AppConfig.Flush();
                Logger.WriteError(
                    $"[light-idle] 采用后端值：本地={localSeconds} 秒 → {backendSeconds} 秒（后端={estimateText}；不缩小后端的关灯时间）");
                return;
            }

            Logger.WriteErrorIfChanged("light-idle-push",
                $"[light-idle] 推送：本地={localSeconds} 秒 · 后端={estimateText}{(userChanged ? "（用户修改）" : "（本地更长）")}");
            // The hardware is given seconds, while the keyboard object in SetLightIdleSeconds is
            // given minutes.
            svc.PublishKeyboardCloseTimerSeconds(localSeconds);
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[light] 同步 GCU 自动关灯计时器失败：" + ex.Message);
        }
    }

    /// <summary>电池关灯开关；与 <see cref="SetLightOffOnBattery" /> 配对。</summary>
    public bool LightOffOnBattery => AppConfig.Is(OffOnBatteryKey);

    /// <summary>
    /// Only stores the flag as 1 or 0 and flushes. No hardware call is made here, and the result is
    /// always success.
    /// </summary>
    public ServiceResult SetLightOffOnBattery(bool on)
    {
        AppConfig.Set(OffOnBatteryKey, on ? 1 : 0);
        AppConfig.Flush();
        return ServiceResult.Success(on ? WpfStrings.LightOffOnBatteryOnLong : WpfStrings.LightOffOnBatteryOffShort);
    }

    /// <summary>
    /// 键盘灯效下拉项：按键盘类型取 <see cref="KeyboardFirmwareEffects"/> 的可见项。
    /// </summary>
    public IReadOnlyList<(string Code, string Name)> VisibleKeyboardEffects
    {
        // Uses keyboard type 0 when Hw is null. An exception during enumeration returns whatever
        // was collected so far.
        get
        {
            var list = new List<(string, string)>();
            try
            {
                var kt = _backend.Hw?.Capabilities.KeyboardType ?? 0;
                foreach (var (code, name) in KeyboardFirmwareEffects.Visible(kt))
                    list.Add((code, name));
            }
            catch { }
            return list;
        }
    }

    #endregion

    #region 单通道灯效

    /// <summary>
    /// Each of these channel setters passes a feature id, a support flag read from the probe (false
    /// when the probe or Hw is null), a probe call and a display name. RunProbeGatedAsync checks
    /// support, and RunProbeAsync then re-reads the probe and rejects an empty effect.
    /// </summary>
    public Task<ServiceResult> SetKeyboardEffectAsync(string effectId)
        => RunProbeGatedAsync(FeatureId.KeyboardLight,
            _backend.Probe?.Hw?.SupportsKeyboard ?? false,
            (probe, effect) => probe.SetKeyboardEffectAsync(effect),
            effectId, WpfStrings.HidKeyboardWindow_Text_9);

    public Task<ServiceResult> SetLightbarEffectAsync(string effectId)
        => RunProbeGatedAsync(FeatureId.Lightbar,
            _backend.Probe?.SupportsLightbar ?? false,
            (probe, effect) => probe.SetLightbarEffectAsync(effect),
            effectId, WpfStrings.LightChannelLightbar);

    /// <summary>
    /// The logo flag comes from probe.Hw. The lightbar, hinge and sync flags are properties on the
    /// probe itself.
    /// </summary>
    public Task<ServiceResult> SetLogoEffectAsync(string effectId)
        => RunProbeGatedAsync(FeatureId.LogoLight,
            _backend.Probe?.Hw?.SupportsLogoLight ?? false,
            (probe, effect) => probe.SetLogoEffectAsync(effect),
            effectId, WpfStrings.LightChannelLogo);

    public Task<ServiceResult> SetHingeEffectAsync(string effectId)
        => RunProbeGatedAsync(FeatureId.HingeLight,
            _backend.Probe?.SupportsHingeLight ?? false,
            (probe, effect) => probe.SetHingeEffectAsync(effect),
            effectId, WpfStrings.LightChannelHinge);

    /// <summary>联动灯效（HidLightbar_Sync/Ctrl）。</summary>
    public Task<ServiceResult> SetSyncEffectAsync(string effectId)
        => RunProbeGatedAsync(FeatureId.SyncLight,
            _backend.Probe?.SupportsSyncLight ?? false,
            (probe, effect) => probe.SetSyncEffectAsync(effect),
            effectId, WpfStrings.LightChannelSync);

    /// <summary>
    /// Checks for a probe before the gate, so a missing probe returns the missing-probe message
    /// instead of the keyboard power failure.
    /// </summary>
    public async Task<ServiceResult> SetKeyboardPowerAsync(bool on)
    {
        var probe = _backend.Probe;
        if (probe == null)
            return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_51);

        // 键盘灯门禁
        if (!FeatureGate.ResolveSupportOrLegacy(FeatureId.KeyboardLight, _backend.Hw,
                probe.Hw?.SupportsKeyboard ?? false))
            return ServiceResult.Fail(WpfStrings.LightKeyboardPowerFailed);

        try
        {
            // ConfigureAwait(false) lets the rest of the method run off the caller's context. A
            // false result becomes a failure, not an exception.
            var ok = await probe.SetKeyboardPowerAsync(on).ConfigureAwait(false);
            return ok
                ? ServiceResult.Success(on ? WpfStrings.LightKeyboardOn : WpfStrings.LightKeyboardOff)
                : ServiceResult.Fail(WpfStrings.LightKeyboardPowerFailed);
        }
        catch (Exception ex)
        {
            // Only the exception's type name is added to the message. The exception message text
            // is dropped.
            return ServiceResult.Fail(WpfStrings.LightKeyboardPowerExceptionPrefix + ex.GetType().Name);
        }
    }

    /// <summary>单通道开关：键盘按键盘门禁，其余通道按各自门禁，再交给探测对象下发。</summary>
    public async Task<ServiceResult> SetLightPowerAsync(string topic, bool on)
    {
        var probe = _backend.Probe;
        if (probe == null)
            return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_51);

        bool supported;
        // Compared ordinally, so the topic must match exactly, including case.
        if (string.Equals(topic, "Keyboard/Ctrl", StringComparison.Ordinal))
        {
            supported = FeatureGate.ResolveSupportOrLegacy(FeatureId.KeyboardLight, _backend.Hw,
                probe.Hw?.SupportsKeyboard ?? false);
        }
        else
        {
            var feature = FeatureForLightTopic(topic);
            // Any topic not listed gives false. The same topics give a null feature, so supported
            // is false for them either way.
            var legacy = topic switch
            {
                "HidLightbar/Ctrl" => probe.SupportsLightbar,
                "HidLightbar_Logo/Ctrl" => probe.Hw?.SupportsLogoLight ?? false,
                "HidLightbar_Hinge/Ctrl" => probe.SupportsHingeLight,
                "HidLightbar_Sync/Ctrl" => probe.SupportsSyncLight,
                _ => false,
            };
            // The short-circuit skips the gate call for unknown topics.
            supported = feature.HasValue && FeatureGate.ResolveSupportOrLegacy(feature.Value, _backend.Hw, legacy);
        }
        if (!supported)
            return ServiceResult.Fail(WpfStrings.LightPowerFailed);

        try
        {
            // Support was already checked above. This call is the only hardware action, and its
            // boolean result picks success or failure.
            var ok = await probe.SetLightPowerAsync(topic, on).ConfigureAwait(false);
            return ok ? ServiceResult.Success(on ? WpfStrings.LightPowerOn : WpfStrings.LightPowerOff)
                      : ServiceResult.Fail(WpfStrings.LightPowerFailed);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail(WpfStrings.LightPowerExceptionPrefix + ex.GetType().Name);
        }
    }

    /// <summary>
    /// 通道灯效意图：门禁后按 EC Logo、关灯、本地 HID、Intel NUC 灯条或服务通道下发。
    /// 键盘通道不走这里。
    /// </summary>
    public async Task<ServiceResult> ApplyLightIntentAsync(SetLightIntent intent)
    {
        var probe = _backend.Probe;
        if (probe == null)
            return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_51);

        // The keyboard topic is refused here because ApplyKeyboardIntentAsync handles it.
        if (string.Equals(intent.Topic, "Keyboard/Ctrl", StringComparison.Ordinal))
            return ServiceResult.Fail(WpfStrings.L("键盘灯意图走键盘通道", "keyboard intent handled separately"));

        FeatureId? feature = FeatureForLightTopic(intent.Topic);
        if (!feature.HasValue)
            return ServiceResult.Fail(WpfStrings.LightPowerFailed);

        try
        {
            // The logo also counts as supported when the local experimental logo gate is on, even
            // if Hw does not report logo support.
            var support = intent.Topic switch
            {
                "HidLightbar/Ctrl" => probe.SupportsLightbar,
                "HidLightbar_Logo/Ctrl" => probe.Hw?.SupportsLogoLight == true || GcuEcExperimental.LocalLogoLight,
                "HidLightbar_Hinge/Ctrl" => probe.SupportsHingeLight,
                "HidLightbar_Sync/Ctrl" => probe.SupportsSyncLight,
                _ => false,
            };
            // The shadow log is written before the real decision and is given the raw support
            // flag. The logo has its own logging entry point.
            if (feature == FeatureId.LogoLight)
                FeatureGateShadow.LogLogoLight(probe.Hw, support, "app-intent", "dispatch");
            else
                FeatureGateShadow.LogFeature(feature.Value, probe.Hw, support, "app-intent", "dispatch");
            // This gate uses probe.Hw. The same feature is checked again for each routing branch
            // below.
            if (!FeatureGate.ResolveSupportOrLegacy(feature.Value, probe.Hw, support))
                return ServiceResult.Fail(WpfStrings.LightPowerFailed);

            // When the logo feature resolves to the LocalEc channel, the probe and service are
            // skipped entirely.
            if (feature == FeatureId.LogoLight
                && FeatureGate.Get(FeatureId.LogoLight, probe.Hw).Channel == BackendChannel.LocalEc)
            {
                // When switching on, brightness is at least 1, so Light 0 with On true sends 1.
                // Switching off always sends 0.
                var logoLight = intent.On ? Math.Max(1, intent.Light) : 0;
                var okLogo = EcLogoLight.TryApply(intent.Effect, intent.On, logoLight, intent.Speed, intent.ColorArgb,
                    out var detLogo, IteLightingLocal.LogoChannelOverride == 3);
                Logger.WriteError(
                    $"[ec-logo] 交互下发 {intent.Topic} on={intent.On} ⇒ " + (okLogo ? "OK" : "失败：" + detLogo));
                return okLogo
                    ? ServiceResult.Success(intent.On ? WpfStrings.LightSavedApplied : WpfStrings.LightPowerOff)
                    : ServiceResult.Fail(WpfStrings.LightSavedUnconfirmed);
            }

            // Switching off only sends power-off for the topic. Effect, brightness and color are
            // ignored.
            if (!intent.On)
            {
                var offOk = await probe.SetLightPowerAsync(intent.Topic, false).ConfigureAwait(false);
                return offOk ? ServiceResult.Success(WpfStrings.LightPowerOff) : ServiceResult.Fail(WpfStrings.LightPowerFailed);
            }

            // The power-on result is not checked. The effect is sent whether or not this call
            // succeeded.
            await probe.SetLightPowerAsync(intent.Topic, true).ConfigureAwait(false);

            var svc = probe.Service;
            var hasSvc = svc != null;
            // Only lightbar, logo and hinge count as known channels here. Sync reaches the router
            // with knownChannel false.
            var knownChannel = string.Equals(intent.Topic, "HidLightbar/Ctrl", StringComparison.Ordinal)
                || string.Equals(intent.Topic, "HidLightbar_Logo/Ctrl", StringComparison.Ordinal)
                || string.Equals(intent.Topic, "HidLightbar_Hinge/Ctrl", StringComparison.Ordinal);
            // The local lightbar path is ruled out on machines where IsIntelNucMachine is true.
            // Sync never has a local gate.
            var hasLocalGate = intent.Topic switch
            {
                "HidLightbar/Ctrl" => LocalLightbarSupported && !(probe.Hw?.IsIntelNucMachine ?? false),
                "HidLightbar_Logo/Ctrl" => LocalLogoSupported,
                "HidLightbar_Hinge/Ctrl" => GcuEcExperimental.LocalHingeLight,
                _ => false,
            };
            // Code below handles the Unavailable and LocalHid plans. Any other plan goes on to the
            // lightbar branch or the service call.
            var plan = LightingChannelRouting.Decide(hasSvc, knownChannel, hasLocalGate);

            if (plan == LightingChannelPlan.Unavailable)
            {
                Logger.WriteError(
                    $"[light-plan] {intent.Topic} ⇒ 不可用（服务={hasSvc} · 已知通道={knownChannel} · 本地通道={hasLocalGate}）");
                return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_51);
            }

            if (plan == LightingChannelPlan.LocalHid)
            {
                // Always passes on = true, because the off case already returned above.
                var okLocal = TryApplyLocalLightChannel(intent.Topic, intent.Effect, true,
                    intent.Light, intent.Speed, intent.ColorArgb, out var detLocal);
                Logger.WriteError(
                    $"[local-light] {intent.Topic} effect={intent.Effect} light={intent.Light} speed={intent.Speed} ⇒ " +
                    (okLocal ? "已下发" : "失败：" + detLocal));
                return okLocal ? ServiceResult.Success(WpfStrings.LightSavedApplied) : ServiceResult.Fail(WpfStrings.LightSavedUnconfirmed);
            }

            // A color is sent only for single-color effects. Otherwise the color is null and the
            // backend keeps its own.
            System.Drawing.Color? singleColor = KeyboardFirmwareEffects.IsSingleColorEffect(intent.Effect)
                ? Color.FromArgb(intent.ColorArgb) : null;
            // On this lightbar the color is forced for every effect except Off, None or empty.
            // This widens the single-color rule above.
            if (intent.Topic == "HidLightbar/Ctrl" && probe.Hw?.IsIntelNucMachine == true)
            {
                if (intent.Effect is not ("Off" or "None" or ""))
                    singleColor = Color.FromArgb(intent.ColorArgb);
                var nucOk = probe.ApplyIntelNucLightbar(intent.Effect, intent.Light, singleColor);
                Logger.WriteError(
                    $"[umi-lightbar] apply topic={intent.Topic} effect={intent.Effect} light={intent.Light} raw={nucOk}");
                return nucOk ? ServiceResult.Success(WpfStrings.SentSuffix) : ServiceResult.Fail(WpfStrings.ApplyFailedSuffix);
            }

            // This is the final route for any plan not handled above. It passes the fixed argument
            // "None" and true with the intent's effect, light and speed.
            var ok = await svc!.SetLightEffect(intent.Topic, intent.Effect, intent.Light, intent.Speed, "None",
                singleColor, true).ConfigureAwait(false);
            return ok ? ServiceResult.Success(WpfStrings.SentSuffix) : ServiceResult.Fail(WpfStrings.ApplyFailedSuffix);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail(WpfStrings.ExceptionPrefix + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Maps the four non-keyboard topics to features. Keyboard/Ctrl and any other topic map to
    /// null, which callers treat as unsupported or unknown.
    /// </summary>
    private static FeatureId? FeatureForLightTopic(string topic) => topic switch
    {
        "HidLightbar_Logo/Ctrl" => FeatureId.LogoLight,
        "HidLightbar/Ctrl" => FeatureId.Lightbar,
        "HidLightbar_Hinge/Ctrl" => FeatureId.HingeLight,
        "HidLightbar_Sync/Ctrl" => FeatureId.SyncLight,
        _ => null,
    };

    /// <summary>
    /// 通道开关意图的单一入口：键盘走 <see cref="SetKeyboardPowerAsync"/>，
    /// 其余通道经门禁后走 <see cref="SetLightPowerAsync"/>。开不开只认 <see cref="SetLightPowerIntent.On"/>。
    /// </summary>
    public Task<ServiceResult> ApplyLightPowerIntentAsync(SetLightPowerIntent intent)
    {
        // Returns completed tasks for early failures, so the method itself is not async. Only the
        // delegated calls do awaited work.
        var probe = _backend.Probe;
        if (probe == null)
            return Task.FromResult(ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_51));

        if (string.Equals(intent.Topic, "Keyboard/Ctrl", StringComparison.Ordinal))
        {
            // The keyboard topic goes straight to SetKeyboardPowerAsync, which does its own
            // gating, before any shadow logging.
            return SetKeyboardPowerAsync(intent.On);
        }

        var feature = FeatureForLightTopic(intent.Topic);
        if (!feature.HasValue)
            return Task.FromResult(ServiceResult.Fail(WpfStrings.LightPowerFailed));
        var support = intent.Topic switch
        {
            "HidLightbar/Ctrl" => probe.SupportsLightbar,
            "HidLightbar_Logo/Ctrl" => probe.Hw?.SupportsLogoLight == true || GcuEcExperimental.LocalLogoLight,
            "HidLightbar_Hinge/Ctrl" => probe.SupportsHingeLight,
            "HidLightbar_Sync/Ctrl" => probe.SupportsSyncLight,
            _ => false,
        };
        FeatureGateShadow.LogFeature(feature.Value, probe.Hw, support, "app-intent-power", "dispatch");
        // This gate uses probe.Hw. SetLightPowerAsync then checks the same feature again against
        // _backend.Hw, so both must allow it.
        if (!FeatureGate.ResolveSupportOrLegacy(feature.Value, probe.Hw, support))
            return Task.FromResult(ServiceResult.Fail(WpfStrings.LightPowerFailed));

        return SetLightPowerAsync(intent.Topic, intent.On);
    }
    #endregion

    #region 键盘与本地通道

    /// <summary>键盘灯开关解析：HID 单键按电源镜像或保存设置，其余按 EC 回读；不可用时为 null。</summary>
    public bool? ResolveKeyboardSwitchState()
    {
        // Returns null when the local EC keyboard is not active. Callers treat null as unknown,
        // not as off.
        if (!GcuEcKeyboard.Active)
            return null;
        if (GcuEcKeyboard.IsHid)
        {
            // HID 单键键盘没有回读通道：有键盘对象时按电源镜像，否则按保存的开关解析。
            var rgb = WpfBackend.rgb;
            if (rgb != null)
            {
                Logger.WriteLineIfChanged("ec-kbd-switch",
                    "[gcu-ec-kbd] 键盘灯开关：HID 单键无回读 ⇒ 按电源镜像显示=" + rgb.KbPowerOn);
                return rgb.KbPowerOn;
            }
            // The "Single" default only matters when nothing has been saved for the keyboard
            // channel.
            var ch = LightingSettingsStore.Load("Keyboard/Ctrl", "Single");
            var resolved = LightingState.ResolveSwitchWithoutReadback(ch.PowerExplicit, ch.PowerOn);
            Logger.WriteLineIfChanged("ec-kbd-switch",
                "[gcu-ec-kbd] 键盘灯开关：HID 单键未连接 ⇒ 按保存设置显示=" + resolved
                + "（显式=" + ch.PowerExplicit + " · 保存值=" + ch.PowerOn + "）");
            return resolved;
        }
        // Non-HID EC keyboards report their real power state. A failed read gives null instead of
        // a guess.
        return GcuEcKeyboard.TryReadPower(out var on) ? on : null;
    }

    /// <summary>保活读回：HID 单键无回读通道 ⇒ false（日志不刷屏）。</summary>
    public bool TryReadKeyboardPowerReadback(out bool on)
    {
        // on is set to false before any early return, so the out value is defined on every path.
        on = false;
        if (!GcuEcKeyboard.Active)
            return false;
        if (GcuEcKeyboard.IsHid)
        {
            Logger.WriteLineIfChanged("kbd-keepalive-hid",
                "[light] 保活：HID 单键键盘没有回读通道 ⇒ 不做自动补点（灯灭需 Fn 或界面重新开）。");
            return false;
        }
        // Only non-HID EC keyboards reach this read. The return value tells whether the reading is
        // valid.
        return GcuEcKeyboard.TryReadPower(out on);
    }

    /// <summary>通道的保存效果。</summary>
    public string LoadChannelEffect(string topic, string defaultEffect)
        => LightingSettingsStore.Load(topic, defaultEffect).Effect;

    /// <summary>通道保存的开关状态 `(on, explicit)`。</summary>
    public (bool On, bool Explicit) LoadChannelPower(string topic)
    {
        // Unlike LoadChannel, this has no exception handling, so store failures reach the caller.
        var ch = LightingSettingsStore.Load(topic, "Single");
        return (ch.PowerOn, ch.PowerExplicit);
    }

    /// <summary>保存通道效果：读档后只改效果，其余字段不动。</summary>
    public void SaveChannelEffect(string topic, string effect)
    {
        // Loads using the new effect as the default, so a channel saved for the first time gets
        // the same effect. All other fields keep their stored values.
        var ch = LightingSettingsStore.Load(topic, effect);
        ch.Effect = effect;
        LightingSettingsStore.Save(topic, ch);
    }

    /// <summary>保存的亮度不大于 0 时写入 Light=1，使通道可见。</summary>
    public void EnsureChannelVisible(string topic, string defaultEffect)
    {
        var ch = LightingSettingsStore.Load(topic, defaultEffect);
        // For example, a stored 0 or -1 is rewritten as 1. Positive values are left alone and
        // nothing is written.
        if (ch.Light <= 0)
        {
            ch.Light = 1;
            LightingSettingsStore.Save(topic, ch);
        }
    }

    /// <summary>当前保存效果是否为指定效果（不区分大小写）；从未保存过的通道不算。</summary>
    public bool ChannelEffectIs(string topic, string effect)
        => LightingSettingsStore.TryLoad(topic, out var ch) && string.Equals(ch.Effect, effect, StringComparison.OrdinalIgnoreCase);

    /// <summary>按通道判活：未知通道原样返回 legacy；其余经 <see cref="FeatureGate.ResolveSupportOrLegacy"/> 并记影子日志。</summary>
    public bool ResolveChannelSupport(string topic, bool legacySupport, string callSite)
    {
        // Returns the gated result, but the shadow log is given the legacy flag and written after
        // the decision.
        var feature = FeatureForLightTopic(topic);
        if (feature == null)
            return legacySupport;
        var routed = FeatureGate.ResolveSupportOrLegacy(feature.Value, _backend.Hw, legacySupport);
        FeatureGateShadow.LogFeature(feature.Value, _backend.Hw, legacySupport, callSite, "visibility");
        return routed;
    }

    /// <summary>
    /// Only writes a shadow log and makes no decision. Topics without a feature, including the
    /// keyboard, log nothing.
    /// </summary>
    public void LogChannelShadow(string topic, bool legacySupport, string callSite, string kind = "visibility")
    {
        var feature = FeatureForLightTopic(topic);
        if (feature != null)
            FeatureGateShadow.LogFeature(feature.Value, _backend.Hw, legacySupport, callSite, kind);
    }

    // ---- 本机 EC 键盘 ----

    public bool EcKeyboardActive => EcKeyboardFacts.Active;
    /// <summary>
    /// These properties pass through to EcKeyboardFacts on every read. No values are cached here.
    /// </summary>
    public bool EcKeyboardHid => EcKeyboardFacts.Hid;
    public bool EcKeyboardWhite => EcKeyboardFacts.White;
    public bool EcKeyboardSingleZone => EcKeyboardFacts.SingleZone;
    public bool EcKeyboardControllable => EcKeyboardFacts.Controllable;
    public string EcKeyboardKind => EcKeyboardFacts.Kind;

    /// <summary>
    /// Only marks the EC keyboard active. Nothing is sent to it here.
    /// </summary>
    public void EnsureEcKeyboardReady() => GcuEcKeyboard.MarkActive();

    public bool ApplyEcKeyboard(string effect, bool on, int? light = null)
        => GcuEcKeyboard.ApplyFromSettings(effect, on, light);

    public bool ApplyEcWhiteKeyboard(int level)
    {
        // Clamps the level to 0..2, so 5 becomes 2 and -1 becomes 0. Level 0 also sends on =
        // false.
        var lv = Math.Clamp(level, 0, 2);
        return GcuEcKeyboard.ApplyWhite(lv > 0, lv);
    }

    /// <summary>快捷键亮度直通 EC 键盘。</summary>
    public bool ApplyEcHotkeyBrightness(int level) => GcuEcKeyboard.ApplyHotkeyBrightness(level);

    /// <summary>本地灯条/Logo 通道能力门。</summary>
    public bool LocalLightbarSupported => GcuEcExperimental.LocalLightbar;
    /// <summary>
    /// Reads the experimental gate each time. ApplyLightIntentAsync uses it to decide whether a
    /// local route exists for the logo.
    /// </summary>
    public bool LocalLogoSupported => GcuEcExperimental.LocalLogoLight;

    /// <summary>从 HID 刷新本地灯光通道信息。</summary>
    public void RefreshLocalLightEvidence() => IteLightingLocal.RefreshFromHid();

    /// <summary>本机灯效通道：按通道经本地 HID / EC 下发灯效。</summary>
    public bool TryApplyLocalLightChannel(string topic, string effect, bool on, int light, int speed, int colorArgb, out string detail)
    {
        // Chooses the local route by exact topic string. Sync and keyboard fall through to the
        // unsupported message, and detail is set on every path.
        if (string.Equals(topic, "HidLightbar/Ctrl", StringComparison.Ordinal))
            return IteLightingLocal.TryApplyLightbar(effect, on, light, speed, colorArgb, out detail);
        if (string.Equals(topic, "HidLightbar_Logo/Ctrl", StringComparison.Ordinal))
        {
            // Override value 2 sends the logo to the EC path with the last flag false. Every other
            // value uses the HID logo call.
            if (IteLightingLocal.LogoChannelOverride == 2)
                return EcLogoLight.TryApply(effect, on, light, speed, colorArgb, out detail, false);
            return IteLightingLocal.TryApplyLogo(effect, on, light, speed, colorArgb, out detail);
        }
        if (string.Equals(topic, "HidLightbar_Hinge/Ctrl", StringComparison.Ordinal))
            return IteLightingLocal.TryApplyHinge(effect, on, light, speed, colorArgb, out detail);
        detail = "不支持的通道：" + topic;
        return false;
    }
    // ---- 固件键盘灯效 ----

    /// <summary>按键盘类型取可见的固件灯效。</summary>
    public IReadOnlyList<(string Code, string Name)> VisibleFirmwareKeyboardEffects(int keyboardType)
        => LightingFacts.VisibleFirmwareKeyboardEffects(keyboardType);

    /// <summary>单区键盘的固件灯效。</summary>
    public IReadOnlyList<(string Code, string Name)> SingleZoneFirmwareKeyboardEffects => LightingFacts.SingleZoneFirmwareKeyboardEffects;

    #endregion

    #region 意图驱动下发

    /// <summary>
    /// 统一键盘灯意图下发：UI 只声明效果/亮度/速度/颜色/开关，分支由本服务按后端决定。
    /// 门禁与 <see cref="SetKeyboardPowerAsync"/> 一致。
    /// </summary>
    public async Task<ServiceResult> ApplyKeyboardIntentAsync(SetKeyboardIntent intent)
    {
        // The gate here checks probe.Hw, the same object that supplies the legacy flag.
        var probe = _backend.Probe;
        if (probe == null)
            return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_51);

        var supportsKeyboard = probe.Hw?.SupportsKeyboard ?? false;
        FeatureGateShadow.LogKeyboardLight(probe.Hw, supportsKeyboard, "app-intent", "dispatch");

        if (!FeatureGate.ResolveSupportOrLegacy(FeatureId.KeyboardLight, probe.Hw, supportsKeyboard))
            return ServiceResult.Fail(WpfStrings.LightKeyboardPowerFailed);

        try
        {
            // 本机 EC 键盘：灯只走本地 EC。
            if (GcuEcKeyboard.Active)
            {
                // On the EC path only effect, power and brightness are passed. Speed and color are
                // not sent.
                return GcuEcKeyboard.ApplyFromSettings(intent.Effect, intent.On, intent.Light)
                    ? ServiceResult.Success(WpfStrings.LightSavedApplied)
                    : ServiceResult.Fail(WpfStrings.LightSavedUnconfirmed);
            }

            if (!intent.On)
            {
                // 关：只下发电源关，不带 effect。
                return await probe.SetKeyboardPowerAsync(false).ConfigureAwait(false)
                    ? ServiceResult.Success(WpfStrings.LightKeyboardOff)
                    : ServiceResult.Fail(WpfStrings.LightKeyboardPowerFailed);
            }

            // 开：先开电源，再下发 effect；有亮度时再单独写亮度。
            await probe.SetKeyboardPowerAsync(true).ConfigureAwait(false); // 开
            // If the service is missing, this fails after power has already been switched on
            // above.
            var svc = probe.Service;
            if (svc == null)
                return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_51);

            // A color is sent only when Hw uses Obtaza or the effect is exactly "Single" (ordinal,
            // case-sensitive). For example, "Breath" on a non-Obtaza backend sends no color.
            System.Drawing.Color? colorOpt = (!(probe.Hw?.UsesObtaza ?? false)
                && !string.Equals(intent.Effect, "Single", StringComparison.Ordinal))
                ? (System.Drawing.Color?)null
                : System.Drawing.Color.FromArgb(intent.ColorArgb);
            var effectOk = await svc.SetKeyboardEffect(intent.Effect, intent.Light, intent.Speed, "None", colorOpt, true).ConfigureAwait(false);
            // Brightness is written again only after a successful effect with Light > 0. The
            // result of that call does not change the returned outcome.
            if (effectOk && intent.Light > 0)
                await svc.SetKeyboardBrightnessPreservingEffect(intent.Light).ConfigureAwait(false);
            return effectOk ? ServiceResult.Success(WpfStrings.LightSavedApplied) : ServiceResult.Fail(WpfStrings.LightSavedUnconfirmed);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail(WpfStrings.LightPowerExceptionPrefix + ex.GetType().Name);
        }
    }

    #endregion

    #region Helpers

    /// <summary>通道门禁：不支持时直接失败，否则交给 <see cref="RunProbeAsync"/>。</summary>
    private Task<ServiceResult> RunProbeGatedAsync(FeatureId feature, bool legacySupport,
        Func<BackendProbe, string, Task<bool>> apply, string effectId, string displayName)
    {
        // The gate uses _backend.Hw and runs before the probe null check, so an unsupported
        // feature fails even when no probe exists.
        if (!FeatureGate.ResolveSupportOrLegacy(feature, _backend.Hw, legacySupport))
            return Task.FromResult(ServiceResult.Fail(displayName + WpfStrings.ApplyFailedSuffix));
        return RunProbeAsync(apply, effectId, displayName);
    }

    /// <summary>
    /// Shared by all channel effect setters. The result text is always the display name plus a
    /// sent, failed or exception suffix.
    /// </summary>
    private async Task<ServiceResult> RunProbeAsync(Func<BackendProbe, string, Task<bool>> apply, string effectId, string displayName)
    {
        var probe = _backend.Probe;
        if (probe == null)
            return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_51);
        // A null, empty or whitespace effect id, such as "  ", is rejected before the probe is
        // called.
        if (string.IsNullOrWhiteSpace(effectId))
            return ServiceResult.Fail(displayName + WpfStrings.IsEmptySuffix);

        try
        {
            // Runs the per-channel probe call. Its boolean result picks success or failure, and
            // exceptions are reported by type name only.
            var ok = await apply(probe, effectId).ConfigureAwait(false);
            return ok ? ServiceResult.Success(displayName + WpfStrings.SentSuffix)
                      : ServiceResult.Fail(displayName + WpfStrings.ApplyFailedSuffix);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail(displayName + WpfStrings.ExceptionPrefix + ex.GetType().Name);
        }
    }

    #endregion
}
