using System.Globalization;

namespace CalleVel.Mode;

/// <summary>
/// 性能模式持久化（AppConfig）：每个模式一组 perf_{id}_{字段} 键，名称 perf_{id}_name，
/// 自定义档序 perf_custom_ids，活动档 perf_active，固件槽 perf_slot_owner/sig/used_{i}。
/// </summary>
internal static class PerfModeStore
{
    internal const int SlotCount = 5;
    internal const int MaxCustom = 8;

    private static readonly (string Key, Func<PerfModeSettings, int?> Get, Func<PerfModeSettings, int?, PerfModeSettings> Set)[] IntFields =
    {
        ("pl1", s => s.Pl1, (s, v) => s with { Pl1 = v }),
        ("pl2", s => s.Pl2, (s, v) => s with { Pl2 = v }),
        ("pl4", s => s.Pl4, (s, v) => s with { Pl4 = v }),
        ("tgp", s => s.GpuTgp, (s, v) => s with { GpuTgp = v }),
        ("db", s => s.GpuDynamicBoost, (s, v) => s with { GpuDynamicBoost = v }),
        ("tcc", s => s.TccTarget, (s, v) => s with { TccTarget = v }),
        ("occore", s => s.GpuCoreOffset, (s, v) => s with { GpuCoreOffset = v }),
        ("ocmem", s => s.GpuMemoryOffset, (s, v) => s with { GpuMemoryOffset = v }),
        ("fss", s => s.FanSwitchSpeedMs, (s, v) => s with { FanSwitchSpeedMs = v }),
        ("power", s => s.WindowsPowerMode, (s, v) => s with { WindowsPowerMode = v }),
        ("boost", s => s.CpuBoost, (s, v) => s with { CpuBoost = v }),
        ("hz", s => s.RefreshHz, (s, v) => s with { RefreshHz = v }),
        ("freqac", s => s.ProcessorMaxFreqAc, (s, v) => s with { ProcessorMaxFreqAc = v }),
        ("freqdc", s => s.ProcessorMaxFreqDc, (s, v) => s with { ProcessorMaxFreqDc = v }),
        ("gpl", s => s.GpuPowerLimitW, (s, v) => s with { GpuPowerLimitW = v }),
        ("stapm", s => s.StapmTimeSeconds, (s, v) => s with { StapmTimeSeconds = v }),
        ("smuslow", s => s.SmuSlowLimit, (s, v) => s with { SmuSlowLimit = v }),
        ("smuslowt", s => s.SmuSlowTimeSeconds, (s, v) => s with { SmuSlowTimeSeconds = v }),
        ("smufastt", s => s.SmuFastTimeSeconds, (s, v) => s with { SmuFastTimeSeconds = v }),
    };

    private static readonly (string Key, Func<PerfModeSettings, bool?> Get, Func<PerfModeSettings, bool?, PerfModeSettings> Set)[] BoolFields =
    {
        ("dbon", s => s.GpuDynamicBoostOn, (s, v) => s with { GpuDynamicBoostOn = v }),
        ("tccon", s => s.TccOn, (s, v) => s with { TccOn = v }),
        ("ocon", s => s.GpuOverclockOn, (s, v) => s with { GpuOverclockOn = v }),
        ("fanboost", s => s.FanBoost, (s, v) => s with { FanBoost = v }),
        ("fsson", s => s.FanSwitchSpeedOn, (s, v) => s with { FanSwitchSpeedOn = v }),
        ("fanon", s => s.FanCurveOn, (s, v) => s with { FanCurveOn = v }),
    };

    private static readonly string[] OtherFields = { "plan", "fancpu", "fangpu", "tempcpu", "tempgpu" };

    internal static string ActiveModeId
    {
        get => AppConfig.GetString("perf_active") ?? "balanced";
        set
        {
            AppConfig.Set("perf_active", value);
            AppConfig.Flush();
        }
    }

    internal static bool HasStoredActive => AppConfig.Exists("perf_active");

    internal static string? LastCustomId
    {
        get => AppConfig.GetString("perf_last_custom");
        set => AppConfig.Set("perf_last_custom", value);
    }

    /// <summary>用户最后一次主动选的档（开机按它恢复）。</summary>
    internal static string? Intent
    {
        get => AppConfig.GetString("perf_intent");
        set => AppConfig.Set("perf_intent", value);
    }

    /// <summary>办公预设：std（标准）/ eco（节能）。</summary>
    internal static string OfficePreset => AppConfig.GetString("perf_office_preset") ?? "std";

    internal static IReadOnlyList<PerfModeDefinition> Load()
    {
        var modes = new List<PerfModeDefinition>();
        foreach (string id in PerfModeDefinition.BuiltInIds.Concat(LoadCustomOrdinals().Select(n => "custom" + n)))
            modes.Add(new PerfModeDefinition(id, PerfModeDefinition.KindOf(id), AppConfig.GetString(Key(id, "name")), LoadSettings(id)));
        return modes;
    }

    /// <summary>自定义档序号；从未保存过时默认有一个 custom1。</summary>
    internal static IReadOnlyList<int> LoadCustomOrdinals()
    {
        string? raw = AppConfig.GetString("perf_custom_ids");
        if (raw == null) return new[] { 1 };
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0)
            .Where(n => n > 0).Distinct().ToList();
    }

    internal static PerfModeSettings LoadSettings(string modeId)
    {
        var s = PerfModeSettings.Default with
        {
            PowerPlanGuid = AppConfig.GetString(Key(modeId, "plan")),
            CpuFanDuty = ReadArray(Key(modeId, "fancpu")),
            GpuFanDuty = ReadArray(Key(modeId, "fangpu")),
            CpuCurveTemps = ReadArray(Key(modeId, "tempcpu"))?.Select(t => (byte)t).ToArray(),
            GpuCurveTemps = ReadArray(Key(modeId, "tempgpu"))?.Select(t => (byte)t).ToArray(),
        };
        foreach (var f in IntFields)
            s = f.Set(s, AppConfig.Exists(Key(modeId, f.Key)) ? AppConfig.Get(Key(modeId, f.Key), 0) : null);
        foreach (var f in BoolFields)
            s = f.Set(s, AppConfig.Exists(Key(modeId, f.Key)) ? AppConfig.Get(Key(modeId, f.Key), 0) != 0 : null);
        return s;
    }

    internal static void SaveSettings(string modeId, PerfModeSettings settings)
    {
        foreach (var f in IntFields)
            Write(Key(modeId, f.Key), f.Get(settings));
        foreach (var f in BoolFields)
            Write(Key(modeId, f.Key), f.Get(settings) is bool b ? (b ? 1 : 0) : null);
        AppConfig.Set(Key(modeId, "plan"), string.IsNullOrWhiteSpace(settings.PowerPlanGuid) ? null : settings.PowerPlanGuid);
        AppConfig.Set(Key(modeId, "fancpu"), settings.CpuFanDuty is { Length: > 0 } cpu ? string.Join(",", cpu) : null);
        AppConfig.Set(Key(modeId, "fangpu"), settings.GpuFanDuty is { Length: > 0 } gpu ? string.Join(",", gpu) : null);
        AppConfig.Set(Key(modeId, "tempcpu"), settings.CpuCurveTemps is { Length: > 0 } cpuT ? string.Join(",", cpuT) : null);
        AppConfig.Set(Key(modeId, "tempgpu"), settings.GpuCurveTemps is { Length: > 0 } gpuT ? string.Join(",", gpuT) : null);
        AppConfig.Flush();
    }

    /// <summary>清掉该模式保存的全部参数（名称保留）。</summary>
    internal static void ResetSettings(string modeId)
    {
        foreach (string key in IntFields.Select(f => f.Key).Concat(BoolFields.Select(f => f.Key)).Concat(OtherFields))
            AppConfig.Remove(Key(modeId, key));
        AppConfig.Flush();
        Logger.WriteLine("[perfmode] 已还原默认参数：" + modeId);
    }

    internal static void SaveName(string modeId, string name)
    {
        AppConfig.Set(Key(modeId, "name"), string.IsNullOrWhiteSpace(name) ? null : name.Trim());
        AppConfig.Flush();
    }

    /// <summary>新增一个自定义档；给了种子模式时复制它的参数。达到上限返回 null。</summary>
    internal static PerfModeDefinition? AddCustom(string? seedFromModeId)
    {
        var ordinals = LoadCustomOrdinals().ToList();
        if (ordinals.Count >= MaxCustom)
        {
            Logger.WriteLine("[perfmode] 自定义档已达上限 " + MaxCustom);
            return null;
        }
        int next = ordinals.Count == 0 ? 1 : ordinals.Max() + 1;
        string id = "custom" + next.ToString(CultureInfo.InvariantCulture);
        AppConfig.Remove(Key(id, "name"));
        var settings = string.IsNullOrEmpty(seedFromModeId) ? PerfModeSettings.Default : LoadSettings(seedFromModeId);
        SaveSettings(id, settings);
        ordinals.Add(next);
        SaveOrdinals(ordinals);
        Logger.WriteLine("[perfmode] 新建自定义档：" + id + (string.IsNullOrEmpty(seedFromModeId) ? "" : "（参数取自 " + seedFromModeId + "）"));
        return new PerfModeDefinition(id, PerfModeKind.Custom, null, settings);
    }

    /// <summary>删除自定义档；至少保留一个，内置档不可删。</summary>
    internal static bool RemoveCustom(string modeId)
    {
        var ordinals = LoadCustomOrdinals().ToList();
        int index = ordinals.FindIndex(n => "custom" + n == modeId);
        if (index < 0 || ordinals.Count <= 1) return false;
        ordinals.RemoveAt(index);
        SaveOrdinals(ordinals);
        ResetSettings(modeId);
        AppConfig.Remove(Key(modeId, "name"));
        SaveSlots(LoadSlots(SlotCount).Where(s => s.OwnerModeId != modeId).ToList());
        if (ActiveModeId == modeId) AppConfig.Remove("perf_active");
        if (LastCustomId == modeId) LastCustomId = null;
        AppConfig.Flush();
        Logger.WriteLine("[perfmode] 已删除自定义档：" + modeId);
        return true;
    }

    internal static IReadOnlyList<FirmwareSlotState> LoadSlots(int count)
    {
        var slots = new List<FirmwareSlotState>(count);
        for (int i = 0; i < count; i++)
        {
            string? owner = AppConfig.GetString("perf_slot_owner_" + i);
            long used = long.TryParse(AppConfig.GetString("perf_slot_used_" + i), NumberStyles.Integer, CultureInfo.InvariantCulture, out long t) ? t : -1;
            slots.Add(new FirmwareSlotState(i, owner, AppConfig.GetString("perf_slot_sig_" + i), string.IsNullOrEmpty(owner) ? -1 : used));
        }
        return slots;
    }

    /// <summary>整体替换槽位记录：未列出的槽清空。</summary>
    internal static void SaveSlots(IReadOnlyList<FirmwareSlotState> slots)
    {
        for (int i = 0; i < SlotCount; i++)
        {
            FirmwareSlotState? slot = slots.FirstOrDefault(s => s.Index == i && !string.IsNullOrEmpty(s.OwnerModeId));
            AppConfig.Set("perf_slot_owner_" + i, slot?.OwnerModeId);
            AppConfig.Set("perf_slot_sig_" + i, slot?.Signature);
            AppConfig.Set("perf_slot_used_" + i, slot?.LastUsedTicks.ToString(CultureInfo.InvariantCulture));
        }
        AppConfig.Flush();
    }

    /// <summary>给模式找固件槽：已占的槽优先（签名一致则不必重写），否则取空槽或最久未用的槽。</summary>
    internal static FirmwareSlotState ClaimSlot(string modeId, string signature, out bool rewrite)
    {
        var slots = LoadSlots(SlotCount);
        FirmwareSlotState? own = slots.FirstOrDefault(s => s.OwnerModeId == modeId);
        rewrite = own == null || own.Signature != signature;
        return own ?? slots.OrderBy(s => s.LastUsedTicks).First();
    }

    /// <summary>槽已切到并写好：记下占用者、签名与使用时刻。</summary>
    internal static void MarkSlot(int index, string modeId, string signature)
    {
        var slots = LoadSlots(SlotCount).Where(s => s.Index != index).ToList();
        slots.Add(new FirmwareSlotState(index, modeId, signature, DateTime.UtcNow.Ticks));
        SaveSlots(slots);
    }

    private static string Key(string modeId, string field) => "perf_" + modeId + "_" + field;

    private static void Write(string key, int? value)
    {
        if (value is int v) AppConfig.Set(key, v);
        else AppConfig.Remove(key);
    }

    private static int[]? ReadArray(string key)
    {
        string? raw = AppConfig.GetString(key);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var values = new List<int>();
        foreach (string t in raw.Split(',', StringSplitOptions.TrimEntries))
        {
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return null;
            values.Add(v);
        }
        return values.ToArray();
    }

    private static void SaveOrdinals(List<int> ordinals)
    {
        AppConfig.Set("perf_custom_ids", string.Join(",", ordinals));
        AppConfig.Flush();
    }
}

/// <summary>固件档位配置：每个视觉档（0 平衡 / 1 狂暴 / 2 静音）选用第几份配置（0 起）。</summary>
internal static class ModeProfileConfig
{
    internal const int Count = 5;

    internal static int Get(int visualMode) => Math.Clamp(AppConfig.Get("perf_profile_" + visualMode, 0), 0, Count - 1);

    internal static void Set(int visualMode, int profileIndex)
    {
        AppConfig.Set("perf_profile_" + visualMode, Math.Clamp(profileIndex, 0, Count - 1));
        AppConfig.Flush();
        Logger.WriteLine("[perfmode] 视觉档 " + visualMode + " 选用配置 " + (profileIndex + 1));
    }
}
