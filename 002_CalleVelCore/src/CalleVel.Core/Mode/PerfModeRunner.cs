using System.Globalization;
using CalleVel.Display;
using CalleVel.Hardware;

namespace CalleVel.Mode;

/// <summary>
/// 把一个模式拆成下发步骤并逐步执行：切档与固件槽字段走 GCU（MQTT），EC 直控（无 GCU）时走 EC 档位寄存器与自定义功耗组，
/// 电源计划 / Windows 电源模式 / 睿频模式 / 处理器最大频率 / 刷新率走本机系统接口并当场回读。
/// </summary>
internal static class PerfModeRunner
{
    /// <summary>GCU 拒绝时给出原因（例如控制组件载荷缺失）；返回 null 用通用说明。</summary>
    internal static Func<string?>? RejectedDetailProvider { get; set; }

    internal static List<PerfApplyStep> Plan(PerfModeDefinition mode, int? slot, bool writeFields, bool includeSwitch = true, bool includeSystem = true)
    {
        var steps = new List<PerfApplyStep>();
        PerfModeSettings s = mode.Settings;
        if (includeSwitch)
        {
            bool slotted = mode.IsCustom || mode.IsEmulatedBuiltIn;
            int visual = slotted ? 3 : PerfModeDefinition.VisualIndexFrom(mode.Id);
            steps.Add(new PerfApplyStep(PerfApplyStepKind.SwitchFirmwareSlot, null, null, visual,
                mode.Kind == PerfModeKind.TurboSilent, slotted && slot is int n ? new[] { n } : null, null, null));
        }
        if (writeFields)
            steps.AddRange(FieldSteps(s));
        if (!includeSystem)
            return steps;
        if (!string.IsNullOrWhiteSpace(s.PowerPlanGuid))
            steps.Add(new PerfApplyStep(PerfApplyStepKind.ApplyPowerPlan, null, s.PowerPlanGuid, 0, false, null, PerfApplyVerify.PowerPlan, null));
        if (s.WindowsPowerMode is int overlay)
            steps.Add(new PerfApplyStep(PerfApplyStepKind.ApplyPowerOverlay, null, null, overlay, false, null, PerfApplyVerify.PowerOverlay, null));
        if (s.CpuBoost is int boost)
            steps.Add(new PerfApplyStep(PerfApplyStepKind.ApplyCpuBoost, null, null, boost, false, null, PerfApplyVerify.CpuBoost, null));
        if (s.ProcessorMaxFreqAc is not null || s.ProcessorMaxFreqDc is not null)
            steps.Add(new PerfApplyStep(PerfApplyStepKind.ApplyProcessorMaxFreq, null, null, s.ProcessorMaxFreqAc ?? -1, false,
                new[] { s.ProcessorMaxFreqDc ?? -1 }, PerfApplyVerify.ProcessorMaxFreq, null));
        if (s.RefreshHz is int hz)
            steps.Add(new PerfApplyStep(PerfApplyStepKind.ApplyRefreshRate, null, null, hz, false, null, PerfApplyVerify.RefreshRate, null));
        return steps;
    }

    internal static IEnumerable<PerfApplyStep> FieldSteps(PerfModeSettings settings)
        => settings.FirmwareFields().Select(f => new PerfApplyStep(PerfApplyStepKind.WriteFirmwareField, f.Key,
            f.Value.ToString(CultureInfo.InvariantCulture), 0, false, null, null, null));

    /// <summary>按顺序执行；相邻的固件槽字段合成一次 GCU 自定义详情下发。</summary>
    internal static async Task<List<PerfApplyStepOutcome>> RunAsync(IReadOnlyList<PerfApplyStep> steps, WelvolinService? service)
    {
        var results = new List<PerfApplyStepOutcome>(steps.Count);
        for (int i = 0; i < steps.Count;)
        {
            if (steps[i].Kind != PerfApplyStepKind.WriteFirmwareField)
            {
                results.Add(await RunOneAsync(steps[i++], service).ConfigureAwait(false));
                continue;
            }
            var batch = new List<PerfApplyStep>();
            while (i < steps.Count && steps[i].Kind == PerfApplyStepKind.WriteFirmwareField)
                batch.Add(steps[i++]);
            if (service == null && GcuEcExperimental.Enabled)
            {
                results.AddRange(EcFields(batch));
                continue;
            }
            string detail = "";
            bool ok = false;
            try
            {
                ok = service != null && await service.SetCustomDetail(batch.ToDictionary(s => s.WireKey!, s => s.Value!)).ConfigureAwait(false);
                if (!ok) detail = RejectedDetail(service, "GCU 未接受自定义参数");
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + " " + ex.Message;
            }
            Logger.WriteLine("[perfmode] 固件槽字段 " + string.Join(",", batch.Select(s => s.WireKey + "=" + s.Value)) + " ⇒ " + (ok ? "已下发" : "失败 " + detail));
            results.AddRange(batch.Select(s => new PerfApplyStepOutcome(s, ok ? PerfApplyResult.Sent : PerfApplyResult.Failed, detail)));
        }
        return results;
    }

    private static async Task<PerfApplyStepOutcome> RunOneAsync(PerfApplyStep step, WelvolinService? service)
    {
        try
        {
            return step.Kind switch
            {
                PerfApplyStepKind.SwitchFirmwareSlot => await SwitchAsync(step, service).ConfigureAwait(false),
                PerfApplyStepKind.ApplyPowerPlan => Local(step, WinPowerPlan.SetActive(step.Value!)),
                PerfApplyStepKind.ApplyPowerOverlay => Local(step, PowerNative.SetOverlayIndex(step.Number, true)),
                PerfApplyStepKind.ApplyCpuBoost => Local(step, WinPowerPlan.TrySetBoost(step.Number)),
                PerfApplyStepKind.ApplyProcessorMaxFreq => Local(step, PowerNative.TrySetProcessorMaxFreq(step.Number, step.Extra?[0] ?? -1)),
                PerfApplyStepKind.ApplyRefreshRate => Local(step, ScreenNative.IsDisplayChangeSuccess(ScreenNative.SetRefreshRate(null, step.Number))),
                _ => new PerfApplyStepOutcome(step, PerfApplyResult.Failed, "本路线不支持该步骤"),
            };
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[perfmode] 步骤 " + step.Kind + " 异常：" + ex.Message);
            return new PerfApplyStepOutcome(step, PerfApplyResult.Failed, ex.GetType().Name + " " + ex.Message);
        }
    }

    private static async Task<PerfApplyStepOutcome> SwitchAsync(PerfApplyStep step, WelvolinService? service)
    {
        bool ec = service == null && GcuEcExperimental.Enabled;
        if (service == null && !ec)
            return new PerfApplyStepOutcome(step, PerfApplyResult.Failed, RejectedDetail(null, ""));
        PerfApplyResult switched = PerfApplyResult.Confirmed;
        if (ec)
        {
            // EC 直控（无 GCU）：档位直写 EC 并回读；没有固件槽，槽号不用
            bool ok = GcuEcExperimental.TryApplyMode(step.Number, out string detail);
            Logger.WriteLine("[perfmode] EC 切档 视觉档=" + step.Number + " ⇒ " + detail);
            if (!ok)
                return new PerfApplyStepOutcome(step, PerfApplyResult.Failed, detail);
        }
        else
        {
            if (step.Extra is [int slot]
                && !await service!.SetCustomDetail(new Dictionary<string, string> { ["CustomProfileIndex"] = slot.ToString(CultureInfo.InvariantCulture) }).ConfigureAwait(false))
                return new PerfApplyStepOutcome(step, PerfApplyResult.Failed, RejectedDetail(service, "GCU 未接受自定义槽 " + (slot + 1)));
            var result = await service!.SwitchMode(step.Number).ConfigureAwait(false);
            Logger.WriteLine("[perfmode] 切档 视觉档=" + step.Number + (step.Extra is [int s] ? " 槽=" + (s + 1) : "") + " ⇒ " + result);
            if (result is not (WelvolinService.ModeSwitchResult.Success or WelvolinService.ModeSwitchResult.Applied))
                return new PerfApplyStepOutcome(step, PerfApplyResult.Failed, RejectedDetail(service, "GCU 拒绝切档（" + result + "）"));
            if (result != WelvolinService.ModeSwitchResult.Success) switched = PerfApplyResult.Sent;
        }
        if (step.Number == 1 && (step.On || AppConfig.Get("turbo_submode_silent", 0) == 1))
        {
            if (!(ec ? GcuEcExperimental.TrySetSilentTurbo(step.On, out _) : await service!.SwitchTurboSubMode(step.On).ConfigureAwait(false)))
                return new PerfApplyStepOutcome(step, PerfApplyResult.Failed, "静音狂暴子模式未生效");
            AppConfig.Set("turbo_submode_silent", step.On ? 1 : 0);
        }
        return new PerfApplyStepOutcome(step, switched, "");
    }

    /// <summary>EC 直控（无 GCU）：功耗墙写 EC 自定义功耗组并回读（双倍 PL4 倍率按半值）；其余固件槽字段 EC 不下发，如实报失败。</summary>
    private static IEnumerable<PerfApplyStepOutcome> EcFields(List<PerfApplyStep> batch)
    {
        int? Watts(string key) => batch.FirstOrDefault(s => s.WireKey == key)?.Value is { } v ? int.Parse(v, CultureInfo.InvariantCulture) : null;
        int? pl4 = Watts("PL4");
        bool ok;
        string detail;
        try
        {
            if (pl4 is int p4 && EcPl4Unit.TryRead(out bool doubleUnit, out _) && doubleUnit)
                pl4 = Math.Max(0, p4 / 2);
            ok = NucPerformanceMode.TryApplyCustom(Watts("PL1"), Watts("PL2"), pl4, null, out detail);
        }
        catch (Exception ex)
        {
            ok = false;
            detail = ex.GetType().Name + " " + ex.Message;
        }
        Logger.WriteLine("[perfmode] EC 功耗墙 " + string.Join(",", batch.Where(s => s.WireKey is "PL1" or "PL2" or "PL4").Select(s => s.WireKey + "=" + s.Value)) + " ⇒ " + (ok ? "已确认 " : "失败 ") + detail);
        return batch.Select(s => s.WireKey is "PL1" or "PL2" or "PL4"
            ? new PerfApplyStepOutcome(s, ok ? PerfApplyResult.Confirmed : PerfApplyResult.Failed, ok ? "" : detail)
            : new PerfApplyStepOutcome(s, PerfApplyResult.Failed, "EC 直控不下发该项"));
    }

    /// <summary>系统项写完当场回读：一致 ⇒ 已确认；不一致 ⇒ 失败；读不到 ⇒ 已下发。</summary>
    private static PerfApplyStepOutcome Local(PerfApplyStep step, bool written)
    {
        if (!written)
            return new PerfApplyStepOutcome(step, PerfApplyResult.Failed, "系统接口写入失败");
        if (step.Verify is not ModeSystemSnapshot.Field field || !ModeSystemSnapshot.TryReadCurrent(field, out string now))
            return new PerfApplyStepOutcome(step, PerfApplyResult.Sent, "");
        bool same = field switch
        {
            ModeSystemSnapshot.Field.PowerPlan => string.Equals(now, step.Value, StringComparison.OrdinalIgnoreCase),
            ModeSystemSnapshot.Field.ProcessorMaxFreq => now.Split(',') is [var ac, var dc]
                && (step.Number < 0 || ac == step.Number.ToString(CultureInfo.InvariantCulture))
                && (step.Extra?[0] is not int want || want < 0 || dc == want.ToString(CultureInfo.InvariantCulture)),
            _ => now == step.Number.ToString(CultureInfo.InvariantCulture),
        };
        return new PerfApplyStepOutcome(step, same ? PerfApplyResult.Confirmed : PerfApplyResult.Failed,
            same ? "" : "回读为 " + now);
    }

    private static string RejectedDetail(WelvolinService? service, string fallback)
        => RejectedDetailProvider?.Invoke() ?? (service == null ? "GCU 未连接" : fallback);
}
