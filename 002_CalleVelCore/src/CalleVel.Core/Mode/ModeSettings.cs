/*
 * Loads and saves per-mode performance settings and keeps a baseline of Windows-side settings
 * (power plan, power mode overlay, CPU boost, processor max frequency, laptop screen refresh rate)
 * so they can be put back when switching modes. ModeSettings mostly passes calls through to
 * PerfModeStore and ModeProfileConfig, but strips firmware slot fields from built-in modes on save
 * and in a one-time migration. ModeSystemSnapshot keeps its state in AppConfig: one baseline key
 * per field, an owned-field list and an enable flag. PrepareForSwitch captures baselines and
 * prepends restore steps, returning the new owned set through an out parameter. That set is
 * written only when it is passed to CommitOwned.
 */
using CalleVel.Hardware;
using CalleVel.Display;
using System.Globalization;

namespace CalleVel.Mode;

// 性能模式编辑设置：加载/保存每个模式独立的配置（内置档与用户自定义模式都走这里）。
internal static class ModeSettings
{
    /// <summary>
    /// Loading never strips anything; firmware slot fields are removed only in Save and in
    /// StripBuiltInSlotFieldsOnce.
    /// </summary>
    internal static PerfModeSettings Load(string modeId)
    {
        return PerfModeStore.LoadSettings(modeId);
    }

    /// <summary>保存；内置档传入时先剥掉固件槽字段（<see cref="BuiltInSlotFields"/>）。</summary>
    internal static void Save(string modeId, PerfModeSettings settings)
    {
        // Custom modes, and built-ins that MustStrip does not flag, are stored exactly as passed
        // in.
        if (BuiltInSlotFields.MustStrip(modeId))
            settings = BuiltInSlotFields.Strip(settings);
        PerfModeStore.SaveSettings(modeId, settings);
    }

    /// <summary>一次性迁移：内置档清掉本不该有的固件槽字段。</summary>
    internal static void StripBuiltInSlotFieldsOnce()
    {
        try
        {
            // The flag value 1 marks the migration as done. It is set only after the loop
            // finishes, so an exception partway through leaves it unset and the migration runs
            // again on the next call.
            if (AppConfig.Get("perf_builtin_strip_v1", 0) == 1)
                return;
            foreach (string id in PerfModeDefinition.BuiltInIds)
            {
                if (!BuiltInSlotFields.MustStrip(id))
                    continue;
                PerfModeSettings raw = PerfModeStore.LoadSettings(id);
                PerfModeSettings stripped = BuiltInSlotFields.Strip(raw);
                // The two values are compared with PerfModeSettings' own equality; when stripping
                // changes nothing, the mode is neither rewritten nor logged.
                if (raw == stripped)
                    continue;
                PerfModeStore.SaveSettings(id, stripped);
                Logger.WriteLine("[perfmode] 内置档清理固件槽字段：" + id + "（风扇曲线保留）");
            }
            AppConfig.Set("perf_builtin_strip_v1", 1);
            AppConfig.Flush();
        }
        catch (Exception e)
        {
            // Only the exception is logged; the migration flag stays unset, so a later call
            // retries.
            Logger.WriteLine("[perfmode] 内置档固件槽字段清理失败：" + e.Message);
        }
    }

    /// <summary>把当前编辑参数记为固件模式 visualMode 的第 profileIndex 个槽。</summary>
    internal static void SaveFirmwareProfile(int visualMode, int profileIndex, PerfModeSettings settings)
    {
        // The slot key is built from both numbers: visualMode 2 with profileIndex 1 is stored
        // under "fw2p1". The settings are written before that slot is selected for the mode.
        PerfModeStore.SaveSettings("fw" + visualMode.ToString() + "p" + profileIndex.ToString(), settings);
        ModeProfileConfig.Set(visualMode, profileIndex);
    }

    internal static int ProfileCount => ModeProfileConfig.Count;

    internal static int GetProfile(int visualMode) => ModeProfileConfig.Get(visualMode);

    internal static void SetProfile(int visualMode, int profileIndex) => ModeProfileConfig.Set(visualMode, profileIndex);

    /// <summary>
    /// Every read calls PerfModeStore.Load again; nothing is cached here.
    /// </summary>
    internal static IReadOnlyList<PerfModeDefinition> Modes => PerfModeStore.Load();

    internal static string ActiveModeId
    {
        get => PerfModeStore.ActiveModeId;
        set => PerfModeStore.ActiveModeId = value;
    }

    /// <summary>还原应用默认值。</summary>
    internal static void Reset(string modeId)
    {
        PerfModeStore.ResetSettings(modeId);
    }

    internal static void SaveName(string modeId, string name)
    {
        PerfModeStore.SaveName(modeId, name);
    }

    internal static PerfModeDefinition AddCustom(string? seedFromModeId = null)
    {
        return PerfModeStore.AddCustom(seedFromModeId);
    }

    internal static bool RemoveCustom(string modeId)
    {
        return PerfModeStore.RemoveCustom(modeId);
    }

    internal static void SaveSlots(IReadOnlyList<FirmwareSlotState> slots) => PerfModeStore.SaveSlots(slots);
}

/// <summary>模式对系统侧的兜底：切档前按步骤声明记录系统项基线，离开登记过这些项的模式时插入恢复步骤。</summary>
public static class ModeSystemSnapshot
{
    /// <summary>
    /// A missing key counts as enabled because the getter uses IsNotFalse. Turning the switch on
    /// deletes the key, and turning it off stores 0.
    /// </summary>
    private const string EnabledKey = "syssnap_enabled";

    /// <summary>当前模式登记过的项目（逗号分隔字段名）</summary>
    private const string OwnedKey = "syssnap_owned";

    // --- 配置 ----------------------------------------------------------------

    public static bool Enabled
    {
        get => AppConfig.IsNotFalse(EnabledKey);
        set
        {
            if (value)
            {
                AppConfig.Remove(EnabledKey);
                return;
            }
            AppConfig.Set(EnabledKey, 0);
        }
    }

    // --- 字段定义 ------------------------------------------------------------

    public enum Field
    {
        /// <summary>
        /// Member names are what SaveOwned writes into the owned list. Renaming a member makes
        /// LoadOwned silently drop entries already saved under the old name.
        /// </summary>
        PowerPlan,              // 电源计划（SCHEME_GUID）
        PowerOverlay,           // Windows 电源模式 overlay（0/1/2）
        CpuBoost,               // 处理器性能提升模式（睿频模式）
        RefreshHz,              // 屏幕刷新率（内置笔电屏）
        ProcessorMaxFreq,       // 处理器最大频率
    }

    /// <summary>
    /// The default arm covers RefreshHz and any value not listed, so each field reads and writes
    /// its own AppConfig key.
    /// </summary>
    internal static string KeyOf(Field field) => field switch
    {
        Field.PowerPlan => "syssnap_plan",
        Field.PowerOverlay => "syssnap_overlay",
        Field.CpuBoost => "syssnap_boost",
        Field.ProcessorMaxFreq => "syssnap_freq",
        _ => "syssnap_hz",
    };

    public static string NameOf(Field field) => field switch
    {
        Field.PowerPlan => "电源计划",
        Field.PowerOverlay => "Windows 电源模式",
        Field.CpuBoost => "CPU 睿频模式",
        Field.ProcessorMaxFreq => "处理器最大频率",
        _ => "屏幕刷新率",
    };

    /// <summary>读系统当前值（字符串形式）；读取失败返回 false。只读、不写任何系统状态。</summary>
    public static bool TryReadCurrent(Field field, out string text)
    {
        // Every failure path returns false with text left as "".
        text = "";
        switch (field)
        {
            case Field.PowerPlan:
                string? plan = WinPowerPlan.GetActivePlan();
                if (string.IsNullOrWhiteSpace(plan))
                    return false;
                text = plan;
                return true;
            case Field.PowerOverlay:
                int? ov = PowerNative.GetOverlayIndex();
                if (ov == null)
                    return false;
                // Invariant culture keeps the text parseable by the int.TryParse calls in
                // TryBuildRestoreStep.
                text = ov.Value.ToString(CultureInfo.InvariantCulture);
                return true;
            case Field.CpuBoost:
                // Only the first out value is recorded; the second is discarded, so a later
                // restore step carries one boost value.
                if (!WinPowerPlan.TryGetBoost(out int ac, out _))
                    return false;
                text = ac.ToString(CultureInfo.InvariantCulture);
                return true;
            case Field.ProcessorMaxFreq:
                if (!PowerNative.TryGetProcessorMaxFreq(out int min, out int max))
                    return false;
                // Stored as two integers joined by a comma, for example "a,b". TryBuildRestoreStep
                // splits this back into the step value and the single-element array.
                text = min.ToString(CultureInfo.InvariantCulture) + "," + max.ToString(CultureInfo.InvariantCulture);
                return true;
            default:
                int hz = CalleVel.Display.ScreenNative.GetRefreshRate(CalleVel.Display.ScreenNative.FindLaptopScreen(false));
                // A rate of zero or below is treated as a failed read, and no baseline is recorded
                // for it.
                if (hz <= 0)
                    return false;
                text = hz.ToString(CultureInfo.InvariantCulture);
                return true;
        }
    }

    // --- 基线记忆 ------------------------------------------------------------

    public static string? Get(Field field) => AppConfig.GetString(KeyOf(field), null);

    /// <summary>仅当该项没有记录值时记下系统当前值。</summary>
    internal static void CaptureIfMissing(Field field)
    {
        // The first recorded value is kept until RecaptureAll overwrites it or ClearBaseline
        // removes it; later captures leave it unchanged.
        if (Get(field) != null)
            return;
        if (!TryReadCurrent(field, out string current))
            return;
        AppConfig.Set(KeyOf(field), current);
        Logger.WriteLine("[syssnap] 记录基线：" + NameOf(field) + " = " + current);
    }

    /// <summary>重新记录基线：无条件覆盖已记录的旧值。</summary>
    public static int RecaptureAll()
    {
        int written = 0;
        foreach (Field f in RestoreOrder)
        {
            // A field that cannot be read keeps its previous baseline, so the count can be below
            // five, for example "4/5".
            if (!TryReadCurrent(f, out string cur))
                continue;
            AppConfig.Set(KeyOf(f), cur);
            written++;
        }
        Logger.WriteLine("[syssnap] 用户重记基线：" + written + "/" + RestoreOrder.Length + " 项");
        return written;
    }

    /// <summary>清理基线记忆与登记集合；总开关保持原值。</summary>
    public static void ClearBaseline()
    {
        // Walks RestoreOrder, so every Field listed there loses its baseline key. The enable flag
        // is left alone.
        foreach (Field f in RestoreOrder)
            AppConfig.Remove(KeyOf(f));
        AppConfig.Remove(OwnedKey);
        Logger.WriteLine("[syssnap] 已清理基准记忆（自动恢复开关未变）");
    }

    /// <summary>清掉全部记录并关闭总开关。</summary>
    public static void Clear()
    {
        ClearBaseline();
        // Stores 0 instead of removing the key, because a missing key would read back as enabled.
        AppConfig.Set(EnabledKey, 0);
    }

    // --- 归属判据 ------------------------------------------------------------

    /// <summary>切档前处理：为本次声明的项目记录基线，并为上一模式登记过的项目插入恢复步骤。</summary>
    internal static IReadOnlyList<PerfApplyStep> PrepareForSwitch(string modeId, IReadOnlyList<PerfApplyStep> steps, out HashSet<Field> ownAfter, bool forceRestore = false)
    {
        // Every early return leaves ownAfter null, and CommitOwned ignores null, so the saved
        // owned list stays as it was.
        ownAfter = null!;
        string prevId = PerfModeStore.ActiveModeId ?? "";
        // Counts as a re-apply only when a mode was already active and its id matches ordinally;
        // an empty previous id never does.
        bool reapply = !string.IsNullOrEmpty(prevId) && string.Equals(prevId, modeId, StringComparison.Ordinal);

        bool declaresBoost = false;
        for (int i = 0; i < steps.Count; i++)
        {
            if (steps[i].Kind == PerfApplyStepKind.ApplyCpuBoost)
            {
                declaresBoost = true;
                break;
            }
        }
        bool declaresOverlay = false;
        for (int i = 0; i < steps.Count; i++)
        {
            if (steps[i].Kind == PerfApplyStepKind.ApplyPowerOverlay)
            {
                declaresOverlay = true;
                break;
            }
        }
        // These two scans only produce log messages. The fields are actually excluded inside
        // DeclaredFields and LoadOwned.
        if (declaresOverlay && OverlayOwnedOutside())
            Logger.WriteErrorIfChanged("syssnap-overlay-gcu", "[syssnap] 高性能电源开关已开 ⇒ Windows 电源模式由它统一决定（GCU/按档位下发），快照不登记也不恢复这一项");
        if (declaresBoost && ApuGuardOwnsBoost())
            Logger.WriteErrorIfChanged("syssnap-apuboost", "[syssnap] APU 防缩缸开启 ⇒ 处理器性能提升模式由它独占（优先于基准），快照不登记也不恢复这一项");

        // Steps come back unchanged when the feature is off, or when the mode is re-applied, or
        // when no firmware-slot or VG switch step is present and forceRestore is false. Example:
        // enabled, no switch step, not forced, so nothing happens.
        if ((!Enabled || (!forceRestore && !HasSwitch(steps))) || reapply)
        {
            string skipSig = "syssnap-skip:" + modeId + ":" + prevId;
            Logger.WriteErrorIfChanged(skipSig,
                "[syssnap] 本次未参与切档恢复：开关=" + (Enabled ? "开" : "关") + " · 有切档步="
                + (HasSwitch(steps) ? "是" : "否") + " · 同档重应用=" + (reapply ? "是" : "否") + "（当前档=" + prevId + "，本次=" + modeId + "） · 已登记归属=" + LoadOwned().Count + " 项");
            return steps;
        }

        HashSet<Field> declared = DeclaredFields(steps);
        HashSet<Field> owned = LoadOwned();

        // Baselines are captured before any step, restore or new, runs. A missing baseline
        // therefore records the system state from before this switch.
        foreach (Field f in declared)
            CaptureIfMissing(f);

        var revertOwn = new HashSet<Field>();
        var revert = new List<PerfApplyStep>(4);
        var revertNames = new List<string>(4);
        // A field is owned but has no usable baseline is not restored. It also carries over into
        // ownAfter.
        foreach (Field f in RestoreOrder)
        {
            if (owned.Contains(f) && TryBuildRestoreStep(f, out PerfApplyStep revertStep))
            {
                revert.Add(revertStep);
                revertNames.Add(NameOf(f));
                revertOwn.Add(f);
            }
        }
        // 新登记集合 = 本次声明的项目 + 未被恢复的旧登记项
        ownAfter = new HashSet<Field>(declared);
        foreach (Field f in owned)
        {
            if (!revertOwn.Contains(f))
                ownAfter.Add(f);
        }

        if (revert.Count == 0)
        {
            Logger.WriteLine("[syssnap] 上一个模式无系统项自定义 ⇒ 不恢复（本次将改：" + (declared.Count == 0 ? "无" : string.Join("、", declared)) + "）");
            return steps;
        }
        Logger.WriteErrorIfChanged("syssnap-restore", "[syssnap] 离开带系统项的模式 ⇒ 恢复基线：" + string.Join("、", revertNames) + "（本次将改：" + (declared.Count == 0 ? "无" : string.Join("、", declared)) + "）");
        // Restore steps go first, so the new mode's own steps run afterward and win for any field
        // both touch.
        var prefixed = new List<PerfApplyStep>(revert.Count + steps.Count);
        prefixed.AddRange(revert);
        prefixed.AddRange(steps);
        return prefixed;
    }

    /// <summary>恢复步骤的顺序。</summary>
    private static readonly Field[] RestoreOrder = { Field.PowerOverlay, Field.CpuBoost, Field.ProcessorMaxFreq, Field.RefreshHz, Field.PowerPlan };

    /// <summary>本次步骤声明要改动的项目。</summary>
    private static HashSet<Field> DeclaredFields(IReadOnlyList<PerfApplyStep> steps)
    {
        var set = new HashSet<Field>();
        for (int i = 0; i < steps.Count; i++)
        {
            switch (steps[i].Kind)
            {
                case PerfApplyStepKind.ApplyPowerPlan:
                    set.Add(Field.PowerPlan);
                    break;
                case PerfApplyStepKind.ApplyPowerOverlay:
                    set.Add(Field.PowerOverlay);
                    set.Add(Field.PowerPlan); // overlay 会改写电源计划，一并纳入恢复
                    break;
                case PerfApplyStepKind.ApplyCpuBoost:
                    set.Add(Field.CpuBoost);
                    break;
                case PerfApplyStepKind.ApplyProcessorMaxFreq:
                    set.Add(Field.ProcessorMaxFreq);
                    break;
                case PerfApplyStepKind.ApplyRefreshRate:
                    set.Add(Field.RefreshHz);
                    break;
            }
        }
        // Fields owned by another setting are removed from the declared set, so they are neither
        // captured nor owned. PowerPlan added alongside an overlay stays in.
        if (ApuGuardOwnsBoost())
            set.Remove(Field.CpuBoost);
        if (OverlayOwnedOutside())
            set.Remove(Field.PowerOverlay);
        return set;
    }

    /// <summary>高性能电源开关开启时，Windows 电源模式由它决定。</summary>
    private static bool OverlayOwnedOutside()
    {
        try
        {
            // Any non-zero value counts as owned elsewhere, and a config read that throws counts
            // as not owned.
            return AppConfig.Get("bd_power_overlay", 0) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>APU 防缩缸开启时，处理器性能提升模式由它独占。</summary>
    private static bool ApuGuardOwnsBoost()
    {
        try
        {
            // Only exactly 1 counts here, unlike the non-zero test for the overlay.
            return AppConfig.Get("apuboost", 0) == 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>用记录的基线值生成恢复步骤。</summary>
    private static bool TryBuildRestoreStep(Field field, out PerfApplyStep step)
    {
        step = null!;
        string? v = Get(field);
        // A blank or missing baseline yields no restore step, and the field stays in the owned
        // set.
        if (string.IsNullOrWhiteSpace(v))
            return false;
        switch (field)
        {
            case Field.PowerPlan:
                step = new PerfApplyStep(PerfApplyStepKind.ApplyPowerPlan, null, v, 0, false, null, PerfApplyVerify.PowerPlan, null);
                return true;
            case Field.PowerOverlay:
                // Only overlay indexes 0 to 2 are accepted; a value outside that range produces no
                // step.
                if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int overlayIndex) || overlayIndex < 0 || overlayIndex > 2)
                    return false;
                step = new PerfApplyStep(PerfApplyStepKind.ApplyPowerOverlay, null, null, overlayIndex, false, null, PerfApplyVerify.PowerOverlay, null);
                return true;
            case Field.CpuBoost:
                if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int boost))
                    return false;
                step = new PerfApplyStep(PerfApplyStepKind.ApplyCpuBoost, null, null, boost, false, null, PerfApplyVerify.CpuBoost, null);
                return true;
            case Field.ProcessorMaxFreq:
                string[] parts = v.Split(',', StringSplitOptions.TrimEntries);
                // The baseline must split into exactly two integers. The first becomes the step
                // value and the second goes in the one-element array.
                if (parts.Length != 2
                    || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int acFreq)
                    || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int dcFreq))
                    return false;
                step = new PerfApplyStep(PerfApplyStepKind.ApplyProcessorMaxFreq, null, null, acFreq, false, new[] { dcFreq }, PerfApplyVerify.ProcessorMaxFreq, null);
                return true;
            default:
                // As when reading, a non-positive rate counts as invalid.
                if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int refreshHz) || refreshHz <= 0)
                    return false;
                step = new PerfApplyStep(PerfApplyStepKind.ApplyRefreshRate, null, null, refreshHz, false, null, PerfApplyVerify.RefreshRate, null);
                return true;
        }
    }

    private static bool HasSwitch(IReadOnlyList<PerfApplyStep> steps)
    {
        for (int i = 0; i < steps.Count; i++)
        {
            PerfApplyStepKind k = steps[i].Kind;
            // Only these two step kinds count as a mode switch for the check in PrepareForSwitch.
            if (k is PerfApplyStepKind.SwitchWuJieVgMode or PerfApplyStepKind.SwitchFirmwareSlot)
                return true;
        }
        return false;
    }

    private static void SaveOwned(HashSet<Field> owned)
    {
        // 空集合：删除记录
        if (owned.Count == 0)
        {
            // An empty set deletes the key, so LoadOwned returns an empty set instead of parsing
            // "".
            AppConfig.Remove(OwnedKey);
            return;
        }
        // Enum values join as their names, for example "PowerOverlay,RefreshHz".
        AppConfig.Set(OwnedKey, string.Join(",", owned));
    }

    /// <summary>读登记集合。</summary>
    private static HashSet<Field> LoadOwned()
    {
        var set = new HashSet<Field>();
        string? raw = AppConfig.GetString(OwnedKey, null);
        if (string.IsNullOrWhiteSpace(raw))
            return set;
        foreach (string tok in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Parsing ignores case, and unknown or blank tokens are skipped rather than failing
            // the load.
            if (Enum.TryParse<Field>(tok, true, out Field f))
                set.Add(f);
        }
        // Applies the same filter as DeclaredFields, so fields owned earlier are not restored
        // while their external owner is on.
        if (ApuGuardOwnsBoost())
            set.Remove(Field.CpuBoost);
        if (OverlayOwnedOutside())
            set.Remove(Field.PowerOverlay);
        return set;
    }

    /// <summary>切档成功后保存登记集合。</summary>
    internal static void CommitOwned(string modeId, HashSet<Field>? owned)
    {
        // A null set comes from an early return in PrepareForSwitch and leaves the stored list
        // untouched.
        if (owned == null)
            return;
        SaveOwned(owned);
    }

    /// <summary>该步骤改动的项目</summary>
    internal static IEnumerable<Field> FieldsOfStep(PerfApplyStep step)
    {
        // Maps each step kind to one field. Unlike DeclaredFields, an overlay step does not also
        // yield PowerPlan, and no external-owner filtering is applied.
        switch (step.Kind)
        {
            case PerfApplyStepKind.ApplyPowerPlan:
                yield return Field.PowerPlan;
                break;
            case PerfApplyStepKind.ApplyPowerOverlay:
                yield return Field.PowerOverlay;
                break;
            case PerfApplyStepKind.ApplyCpuBoost:
                yield return Field.CpuBoost;
                break;
            case PerfApplyStepKind.ApplyProcessorMaxFreq:
                yield return Field.ProcessorMaxFreq;
                break;
            case PerfApplyStepKind.ApplyRefreshRate:
                yield return Field.RefreshHz;
                break;
        }
    }
}

internal static class PerfApplyGate
{
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an active mode always passes. An inactive custom mode
    /// passes only when usesObtaza or wujieApu is set, and an inactive built-in never does.
    /// </summary>
    internal static bool ShouldApplyLocalCustom(bool usesObtaza, bool isCustom, bool isActive, bool wujieApu = false)
        => (usesObtaza || wujieApu) && isCustom || isActive;
}
