namespace CalleVel.Mode;

/// <summary>性能模式的显示文字：模式名、下发结果摘要、失败项、可能没生效的提示。</summary>
internal static class PerfModeText
{
    internal static string Name(PerfModeDefinition mode)
    {
        if (!string.IsNullOrWhiteSpace(mode.UserName)) return mode.UserName!;
        return mode.Kind switch
        {
            PerfModeKind.Silent => "静音",
            PerfModeKind.Turbo => "狂暴",
            PerfModeKind.TurboSilent => "静音狂暴",
            PerfModeKind.Custom => "自定义 " + mode.Id.Substring("custom".Length),
            _ => "平衡",
        };
    }

    internal static string Summary(PerfApplyOutcome outcome)
    {
        var parts = new List<string>(4);
        void Add(PerfApplyResult result, string label)
        {
            int n = outcome.Steps.Count(s => s.Result == result);
            if (n > 0) parts.Add(label + " " + n + " 项");
        }
        Add(PerfApplyResult.Confirmed, "已确认");
        Add(PerfApplyResult.Sent, "已下发");
        Add(PerfApplyResult.Stale, "可能没生效");
        Add(PerfApplyResult.Failed, "失败");
        return parts.Count == 0 ? "无需下发" : string.Join(" · ", parts);
    }

    /// <summary>失败项名称；AMD 平台功耗墙按 SPL / sPPT / fPPT 称呼。</summary>
    internal static string FailedItems(PerfApplyOutcome outcome, bool amdFields)
        => string.Join("、", outcome.Steps.Where(s => s.Result == PerfApplyResult.Failed)
            .Select(s => Label(s.Step, amdFields) + (string.IsNullOrEmpty(s.Detail) ? "" : "（" + s.Detail + "）")));

    internal static string StaleNote(PerfApplyOutcome outcome)
    {
        var stale = outcome.Steps.Where(s => s.Result == PerfApplyResult.Stale).Select(s => Label(s.Step, false)).ToList();
        return stale.Count == 0 ? "" : " · 可能没生效：" + string.Join("、", stale) + "（可以再点一次『应用』）";
    }

    private static string Label(PerfApplyStep step, bool amd)
    {
        if (step.Verify is ModeSystemSnapshot.Field field)
            return ModeSystemSnapshot.NameOf(field);
        return step.Kind switch
        {
            PerfApplyStepKind.SwitchFirmwareSlot or PerfApplyStepKind.SwitchWuJieVgMode => "切换档位",
            PerfApplyStepKind.ApplyGpuOverclock => "GPU 超频",
            _ => step.WireKey switch
            {
                "PL1" => amd ? "SPL" : "PL1",
                "PL2" => amd ? "sPPT" : "PL2",
                "PL4" => amd ? "fPPT" : "PL4",
                "CpuTccOffsetSwitch" => "CPU 温度墙开关",
                "CpuTccOffset" => "CPU 温度墙",
                "GpuConfigurableTGPTarget" => "GPU 功耗上限",
                "GpuDynamicBoostSwitch" => "GPU 动态加速开关",
                "GpuDynamicBoost" => "GPU 动态加速",
                "FanSwitchSpeedEnabled" => "风扇灵敏度开关",
                "FanSwitchSpeed" => "风扇灵敏度",
                "OverClockingSwitch" => "GPU 超频开关",
                "GpuCoreClockOffsetOC" => "GPU 核心偏移",
                "GpuMemoryClockOffsetOC" => "GPU 显存偏移",
                _ => step.WireKey ?? step.Kind.ToString(),
            },
        };
    }
}

/// <summary>自定义功耗的下发通道判定。</summary>
internal static class PerfModeCapabilities
{
    /// <summary>自定义功耗走 SMU（STAPM / 快慢功率）：SMU 自定义 APU 机型，或 SMU 就绪的非 30 系 Obtaza。</summary>
    internal static bool UsesSmuForCustomPower(bool usesObtaza, bool isObtaza30Series, bool smuReady, bool smuCustomApu)
        => smuCustomApu || (usesObtaza && !isObtaza30Series && smuReady);
}
