using CalleVel.Hardware;

namespace CalleVel.Mode;

/// <summary>
/// 性能模式服务：切档、参数更新、固件槽分配、开机恢复、Windows 电源模式跟随、APU 防缩缸。
/// 同一时刻只执行一次下发（切档锁）；结果经 <see cref="Applied"/> 通知，延迟回读由 <see cref="PerfLazyVerifier"/> 升级。
/// </summary>
internal sealed class PerfModeService
{
    private readonly WelvolinService? _service;
    private readonly WelvolinHw? _hw;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly PerfLazyVerifier _verifier;
    private string? _displayed;

    private PerfModeService(WelvolinService? service, WelvolinHw? hw)
    {
        _service = service;
        _hw = hw;
        _verifier = new PerfLazyVerifier(
            step => Task.FromResult(PerfLazyVerifier.CompareLive(Live(), step)),
            outcome => Applied?.Invoke(outcome),
            () => Logger.WriteLine("[perfmode] GPU 超频参数已由固件确认"));
        ActiveChanged += () => ObtazaFanCurveApply.ApplySaved(_hw, ActiveModeId);  // 宝龙达：切档后跑新档存的曲线
    }

    internal static PerfModeService? Instance { get; private set; }

    internal event Action? ActiveChanged;

    internal event Action<PerfApplyOutcome>? Applied;

    internal static PerfModeService Create(WelvolinService? service, WelvolinHw? hw)
    {
        Instance = new PerfModeService(service, hw);
        Logger.WriteLine("[perfmode] 性能模式服务已创建：GCU=" + (service != null ? "有" : "无") + " · 活动档=" + PerfModeStore.ActiveModeId);
        ObtazaFanCurveApply.ApplySaved(hw, PerfModeStore.ActiveModeId);  // 宝龙达：开机跑当前档存的曲线
        return Instance;
    }

    internal IReadOnlyList<PerfModeDefinition> Modes => PerfModeStore.Load();

    internal string ActiveModeId => PerfModeStore.ActiveModeId;

    /// <summary>界面应显示的档：本次运行里最后切到/同步到的档，没有则为已保存的活动档。</summary>
    internal string DisplayedModeId => _displayed ?? ActiveModeId;

    internal int? SlotOf(string modeId) => PerfModeStore.LoadSlots(PerfModeStore.SlotCount).FirstOrDefault(s => s.OwnerModeId == modeId)?.Index;

    internal PerfModeDefinition? AddCustom(string? name)
    {
        PerfModeDefinition? mode = PerfModeStore.AddCustom(null);
        if (mode != null && !string.IsNullOrWhiteSpace(name))
        {
            PerfModeStore.SaveName(mode.Id, name);
            mode = mode with { UserName = name.Trim() };
        }
        return mode;
    }

    internal async Task<PerfApplyOutcome?> ActivateAsync(string modeId, string reason, bool userInitiated)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { return await ActivateCoreAsync(modeId, reason, userInitiated, false).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>改参数并立即按新参数切到该档；正在切档时返回 null（调用方等空闲后重试）。</summary>
    internal async Task<PerfApplyOutcome?> UpdateAsync(string modeId, Func<PerfModeSettings, PerfModeSettings> edit, string reason, bool userInitiated)
    {
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
            return null;
        try
        {
            ModeSettings.Save(modeId, edit(ModeSettings.Load(modeId)));
            return await ActivateCoreAsync(modeId, reason, userInitiated, true).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    internal async Task<bool> WaitForActivationIdleAsync(TimeSpan timeout)
    {
        if (!await _gate.WaitAsync(timeout).ConfigureAwait(false))
            return false;
        _gate.Release();
        return true;
    }

    private async Task<PerfApplyOutcome?> ActivateCoreAsync(string modeId, string reason, bool userInitiated, bool rewrite)
    {
        PerfModeDefinition? mode = PerfModeStore.Load().FirstOrDefault(m => m.Id == modeId);
        if (mode == null)
        {
            Logger.WriteLine("[perfmode] 切档被忽略：模式不存在 " + modeId + "（" + reason + "）");
            return null;
        }
        FirmwareSlotState? slot = null;
        string signature = mode.Settings.FirmwareSignature();
        if (mode.IsCustom || mode.IsEmulatedBuiltIn)
        {
            slot = PerfModeStore.ClaimSlot(modeId, signature, out bool changed);
            rewrite |= changed;
        }
        // EC 直控没有固件槽：每次切档都重写字段
        var plan = PerfModeRunner.Plan(mode, slot?.Index, rewrite || _service == null);
        if (slot == null && FirmwareProfile(modeId) is { } profile)
            plan.InsertRange(1, PerfModeRunner.FieldSteps(profile));
        var steps = ModeSystemSnapshot.PrepareForSwitch(modeId, plan, out var owned);
        var results = await PerfModeRunner.RunAsync(steps, _service).ConfigureAwait(false);
        bool switched = results.Any(r => r.Step.Kind == PerfApplyStepKind.SwitchFirmwareSlot && r.Result != PerfApplyResult.Failed);
        if (switched)
        {
            PerfModeStore.ActiveModeId = modeId;
            _displayed = modeId;
            ModeSystemSnapshot.CommitOwned(modeId, owned);
            if (mode.IsCustom) PerfModeStore.LastCustomId = modeId;
            if (slot != null && !results.Any(r => r.Step.Kind == PerfApplyStepKind.WriteFirmwareField && r.Result == PerfApplyResult.Failed))
                PerfModeStore.MarkSlot(slot.Index, modeId, signature);
        }
        if (userInitiated) PerfModeStore.Intent = modeId;
        var outcome = new PerfApplyOutcome { ModeId = modeId, Steps = results, ModeSwitched = switched };
        Logger.WriteLine("[perfmode] 切到 " + modeId + "（" + reason + "）⇒ " + (switched ? "已切换" : "未切换") + " · " + PerfModeText.Summary(outcome)
                         + (outcome.AnyFailed ? " · 失败项：" + PerfModeText.FailedItems(outcome, false) : ""));
        Publish(outcome);
        if (switched) ActiveChanged?.Invoke();
        return outcome;
    }

    /// <summary>不切档，只重发一组步骤（重放 / 固件档配置）。</summary>
    private async Task<PerfApplyOutcome?> RunWithoutSwitchAsync(string modeId, IReadOnlyList<PerfApplyStep> steps, string reason)
    {
        if (steps.Count == 0) return null;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var outcome = new PerfApplyOutcome { ModeId = modeId, Steps = await PerfModeRunner.RunAsync(steps, _service).ConfigureAwait(false) };
            Logger.WriteLine("[perfmode] 重发 " + modeId + "（" + reason + "）⇒ " + PerfModeText.Summary(outcome));
            Publish(outcome);
            return outcome;
        }
        finally { _gate.Release(); }
    }

    private void Publish(PerfApplyOutcome outcome)
    {
        _verifier.Register(outcome, _hw?.IsGcuConnected == true);
        Applied?.Invoke(outcome);
    }

    /// <summary>固件已被别处切到 modeId（按键 / EC / 主窗口切档）：登记活动档；内置档选了固件档配置时补发该配置。</summary>
    internal void NotifyExternalSwitch(string modeId)
    {
        bool changed = modeId != DisplayedModeId;
        PerfModeStore.ActiveModeId = modeId;
        _displayed = modeId;
        if (changed) Logger.WriteLine("[perfmode] 外部切档同步 ⇒ " + modeId);
        if (_service != null && FirmwareProfile(modeId) is { } profile)
            _ = RunWithoutSwitchAsync(modeId, PerfModeRunner.FieldSteps(profile).ToList(), "固件档配置");
        ActiveChanged?.Invoke();
    }

    /// <summary>内置档在固件档配置里选中的那份参数（fw{视觉档}p{配置}）；没编辑过固件槽字段返回 null。</summary>
    private static PerfModeSettings? FirmwareProfile(string modeId)
    {
        int visual = PerfModeDefinition.VisualIndexFrom(modeId);
        if (visual is < 0 or > 2) return null;
        PerfModeSettings profile = PerfModeStore.LoadSettings("fw" + visual + "p" + ModeProfileConfig.Get(visual));
        return profile.NeedsFirmwareSlot ? profile : null;
    }

    internal void RememberIntent(string modeId) => PerfModeStore.Intent = modeId;

    /// <summary>重放当前档：自定义档重发固件槽字段；includeLight 时连同本机系统项一起重放。</summary>
    internal Task ReplayAsync(string reason, bool includeLight)
    {
        PerfModeDefinition? mode = Modes.FirstOrDefault(m => m.Id == DisplayedModeId);
        return mode == null
            ? Task.CompletedTask
            : RunWithoutSwitchAsync(mode.Id, PerfModeRunner.Plan(mode, null, mode.IsCustom, false, includeLight), reason);
    }

    /// <summary>开机：按上次主动选的档恢复（自定义档总要重切；内置档只在固件当前档不同时切）。</summary>
    internal async Task ReplayBootIntentOnStartupAsync()
    {
        string? intent = PerfModeStore.Intent;
        if (_service == null || intent == null || Modes.All(m => m.Id != intent)) return;
        int visual = PerfModeDefinition.VisualIndexFrom(intent);
        if (visual != 3 && _service.CurrentMode == visual) return;
        await ActivateAsync(intent, "开机恢复上次选择", false).ConfigureAwait(false);
    }

    /// <summary>开机：固件当前是内置档而记录的活动档对不上时，以固件为准。</summary>
    internal Task ReconcileForStartupAsync()
    {
        int visual = _service?.CurrentMode ?? -1;
        string active = ActiveModeId;
        if (visual is >= 0 and <= 2 && PerfModeDefinition.VisualIndexFrom(active) is var recorded and not 3 && recorded != visual)
        {
            string id = PerfModeDefinition.BuiltInId(visual switch { 1 => PerfModeKind.Turbo, 2 => PerfModeKind.Silent, _ => PerfModeKind.Balanced });
            Logger.WriteLine("[perfmode] 开机对齐：记录=" + active + " · 固件视觉档=" + visual + " ⇒ " + id);
            NotifyExternalSwitch(id);
        }
        return Task.CompletedTask;
    }

    /// <summary>开机：重放当前档的本机系统项（电源计划 / 电源模式 / 睿频 / 最大频率 / 刷新率）。</summary>
    internal Task ReplayLocalProfileOnStartupAsync()
    {
        PerfModeDefinition? mode = Modes.FirstOrDefault(m => m.Id == DisplayedModeId);
        return mode == null
            ? Task.CompletedTask
            : RunWithoutSwitchAsync(mode.Id, PerfModeRunner.Plan(mode, null, false, false), "开机重放本机设置");
    }

    // --- Windows 电源模式跟随档位 -------------------------------------------

    /// <summary>当前档自己设了 Windows 电源模式就用它，否则按档位跟随。</summary>
    internal void ApplyWindowsPowerOverlayForActiveMode()
    {
        string id = DisplayedModeId;
        if (PerfModeStore.LoadSettings(id).WindowsPowerMode is int own)
        {
            Logger.WriteLineIfChanged("perf-overlay", "[perfmode] Windows 电源模式 ⇒ " + own + "（" + id + " 自设）· " + PowerNative.SetOverlayIndex(own, true));
            return;
        }
        int visual = PerfModeDefinition.VisualIndexFrom(id);
        if (visual is >= 0 and <= 2)
            ApplyWindowsPowerOverlayForUiMode(visual, id == "silentturbo");
    }

    /// <summary>高性能电源开关开着时按视觉档切 Windows 电源模式：静音 → 最佳能效，平衡 / 静音狂暴 → 平衡，狂暴 → 最佳性能。</summary>
    internal void ApplyWindowsPowerOverlayForUiMode(int uiMode, bool silentTurbo = false, bool normalizeSelector = true)
    {
        if (AppConfig.Get("bd_power_overlay", 1) == 0) return;
        int overlay = uiMode switch { 2 => 0, 0 => 1, 1 => silentTurbo ? 1 : 2, _ => -1 };
        if (overlay < 0) return;
        bool ok = PowerNative.SetOverlayIndex(overlay, normalizeSelector);
        Logger.WriteLineIfChanged("perf-overlay", "[perfmode] Windows 电源模式跟随视觉档 " + uiMode + " ⇒ " + overlay + " · " + ok);
    }

    internal static void SetWindowsPowerOverlayEnabledStatic(bool on)
    {
        AppConfig.Set("bd_power_overlay", on ? 1 : 0);
        AppConfig.Flush();
        Logger.WriteLine("[perfmode] 高性能电源开关 ⇒ " + (on ? "开" : "关"));
        if (on) Instance?.ApplyWindowsPowerOverlayForActiveMode();
    }

    // --- APU 防缩缸：独占处理器性能提升模式（禁用睿频） ---------------------

    internal static bool ApuAntiDegradeStaticEnabled => AppConfig.Get("apuboost", 0) == 1;

    internal bool ApuAntiDegradeEnabled => ApuAntiDegradeStaticEnabled;

    /// <summary>开：睿频模式改为禁用；关：交回当前档设定 / 记录的基线（都没有则 Windows 默认“高效”）。</summary>
    internal static bool SetApuAntiDegradeStatic(bool on)
    {
        AppConfig.Set("apuboost", on ? 1 : 0);
        AppConfig.Flush();
        int boost = 0;
        if (!on)
            boost = PerfModeStore.LoadSettings(Instance?.DisplayedModeId ?? PerfModeStore.ActiveModeId).CpuBoost
                    ?? (int.TryParse(ModeSystemSnapshot.Get(ModeSystemSnapshot.Field.CpuBoost), out int baseline) ? baseline : 2);
        bool ok = WinPowerPlan.TrySetBoost(boost);
        Logger.WriteLine("[perfmode] APU 防缩缸 ⇒ " + (on ? "开" : "关") + " · 睿频模式=" + boost + " · " + (ok ? "成功" : "失败"));
        return ok;
    }

    internal void ApplyApuAntiDegradeOnStartup()
    {
        if (!ApuAntiDegradeStaticEnabled) return;
        Logger.WriteLine("[perfmode] 开机重放 APU 防缩缸：睿频模式=0 · " + WinPowerPlan.TrySetBoost(0));
    }

    // --- 风扇曲线记录 -------------------------------------------------------

    internal void RecordFanCurves(string modeId, int[] cpu, int[] gpu)
        => PerfModeStore.SaveSettings(modeId, PerfModeStore.LoadSettings(modeId) with { CpuFanDuty = cpu, GpuFanDuty = gpu });

    internal void RecordFanCurveEnabled(string modeId, bool on)
        => PerfModeStore.SaveSettings(modeId, PerfModeStore.LoadSettings(modeId) with { FanCurveOn = on });

    /// <summary>Obtaza：关掉两路最大风扇手动开关，风扇交回固件，回读确认。</summary>
    internal bool ResetObtazaFanToFirmwareDefault()
    {
        ObtazaFanCurveApply.Stop();
        using ObtazaWmi? wmi = ObtazaWmi.TryCreate();
        if (wmi == null)
        {
            Logger.WriteError("[reset] Obtaza WMI 不可用，风扇未交回固件");
            return false;
        }
        bool written = wmi.TrySetFanManualSwitch(0, false) & wmi.TrySetFanManualSwitch(1, false);
        bool confirmed = wmi.TryReadFanManualSwitches(out bool cpuOn, out bool gpuOn) && !cpuOn && !gpuOn;
        Logger.WriteError("[reset] Obtaza 风扇交回固件：写入=" + written + " · 回读确认=" + confirmed);
        return written && confirmed;
    }

    private PerfLiveSnapshot? Live()
    {
        WelvolinHw? hw = _hw;
        if (hw == null || !hw.IsGcuConnected) return null;
        return new PerfLiveSnapshot
        {
            Pl1 = hw.Pl1 > 0 ? hw.Pl1 : null,
            Pl2 = hw.Pl2 > 0 ? hw.Pl2 : null,
            Pl4 = hw.Pl4 > 0 ? hw.Pl4 : null,
            TccOn = hw.TccSwitch,
            TccTarget = hw.TccTarget > 0 ? hw.TccTarget : null,
            GpuTgp = hw.GpuTgp > 0 ? hw.GpuTgp : null,
            GpuDynamicBoostOn = hw.GpuDynamicBoostSwitch,
            GpuDynamicBoost = hw.GpuDynamicBoost >= 0 ? hw.GpuDynamicBoost : null,
            FanSwitchSpeedOn = hw.FanSwitchSpeedEnabled,
            FanSwitchSpeedMs = hw.FanSwitchSpeed > 0 ? hw.FanSwitchSpeed : null,
            GpuOverclockOn = hw.OcSwitch,
            GpuCoreOffset = hw.GpuCoreClockOffset,
            GpuMemoryOffset = hw.GpuMemClockOffset,
        };
    }
}
