/*
 * Thin static pass-through between view models and RuntimeCpuTuning, holding no state of its own.
 * Probing, applying, resetting and FMax capability go through the RuntimeCpuTuning.Instance
 * singleton, while saved settings, auto-apply, the CO range and resume reapply use its static
 * members. The FMax bounds of 0 and 10000 are constants defined in this class, not values read
 * from RuntimeCpuTuning.
 */
using System.Collections.Generic;
using CalleVel.Contracts;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// CPU 调校 service：ViewModel 与 <see cref="RuntimeCpuTuning.Instance"/> 之间的接缝，
    /// 所有调用直接转发到 RuntimeCpuTuning。
    /// </summary>
    internal static class CpuTuningService
    {
        /// <summary>
        /// Both properties read RuntimeCpuTuning on every access; nothing is cached here.
        /// </summary>
        internal static bool PerCoreAutoApplyEnabled => RuntimeCpuTuning.PerCoreAutoApplyEnabled;

        internal static int PerCoreCapacity => RuntimeCpuTuning.PerCoreCapacity;

        /// <summary>
        /// Probe runs on the singleton instance, unlike CoRange and the saved-settings loaders
        /// below, which are static.
        /// </summary>
        internal static CpuTuningProbe Probe() => RuntimeCpuTuning.Instance.Probe();

        internal static (int Minimum, int Maximum) CoRange() => RuntimeCpuTuning.CoRange();

        /// <summary>
        /// coreCount is forwarded unchanged, and the result keeps nullable entries per position.
        /// </summary>
        internal static IReadOnlyList<int?> LoadSavedPerCore(int coreCount) =>
            RuntimeCpuTuning.LoadSavedPerCore(coreCount);

        internal static int? LoadSavedAllCore() => RuntimeCpuTuning.LoadSavedAllCore();

        /// <summary>
        /// Both the per-core list and the all-core value are passed straight through.
        /// </summary>
        internal static void SaveSettings(IReadOnlyList<int> perCore, int allCore) =>
            RuntimeCpuTuning.SaveSettings(perCore, allCore);

        internal static void SetAutoApply(bool enabled) => RuntimeCpuTuning.SetAutoApply(enabled);

        /// <summary>每核偏移整包应用。</summary>
        internal static CpuTuningResult ApplyPerCore(IReadOnlyList<int> margins) =>
            RuntimeCpuTuning.Instance.ApplyPerCore(margins);

        /// <summary>
        /// No range check happens here; the id and value reach RuntimeCpuTuning.Instance.Apply
        /// exactly as passed.
        /// </summary>
        internal static CpuTuningResult Apply(string id, decimal value)
        {
            return RuntimeCpuTuning.Instance.Apply(id, value);
        }

        /// <summary>全核归零。</summary>
        internal static CpuTuningResult ResetAll() => RuntimeCpuTuning.Instance.ResetAll();

        // ========================================================================
        // CPU 频率上限（FMax）
        // ========================================================================

        /// <summary>FMax 下界：0。</summary>
        internal static decimal FMaxMinimum => 0m;

        /// <summary>FMax 上界：10000 MHz。</summary>
        internal static decimal FMaxMaximum => 10000m;

        /// <summary>FMax 是否可写。</summary>
        internal static bool FMaxWritableCapability => RuntimeCpuTuning.Instance.FMaxWritableCapability;

        /// <summary>读取已保存的 FMax；没保存过则空。</summary>
        internal static int? LoadSavedFMax() => RuntimeCpuTuning.LoadSavedFMax();

        /// <summary>保存 FMax 到配置。</summary>
        internal static bool SaveFMax(int mhz) => RuntimeCpuTuning.SaveFMax(mhz);

        /// <summary>恢复后按已保存的 FMax 重新应用。</summary>
        internal static CpuTuningResult ReapplyAfterResume() => RuntimeCpuTuning.ReapplyAfterResume();

        /// <summary>应用 FMax。</summary>
        internal static CpuTuningResult ApplyFMax(decimal mhz) => RuntimeCpuTuning.Instance.ApplyFMax(mhz);
    }
}
