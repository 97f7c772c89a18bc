/*
 * Offers one save method for each Mold value. Each method forwards its arguments to the matching
 * apply class in the hardware layer and converts the shared FanCurveApplyOutcome into a
 * FanCurveSaveResult. ToResult derives Dirty from a Failed status and passes PreserveDirty
 * through, while Describe picks a localized message from the status and the Mold. Wujie also has a
 * stop call keyed by an owner object, and two helpers forward per-mode duty persistence to
 * FanCurvePersistence.
 */
using System.Threading.Tasks;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// Success mirrors the outcome's Ok flag, and Dirty is true only when the status was Failed.
/// PreserveDirty defaults to false when it is not given.
/// </summary>
internal sealed record FanCurveSaveResult(
    bool Success,
    bool Dirty,
    string Detail,
    bool PreserveDirty = false);

internal static class FanCurveSaveService
{
    /// <summary>
    /// Mold only selects message wording in Describe and is never passed to the hardware layer.
    /// </summary>
    private enum Mold
    {
        Gcu,
        Wujie,
        Nuc,
        Ec,
        Obtaza
    }

    /// <summary>
    /// This is the only awaited save. Its temperature arrays are optional and go through as null
    /// when omitted, while the other savers require them.
    /// </summary>
    internal static async Task<FanCurveSaveResult> SaveGcuAsync(
        string modeId,
        int[] cpu,
        int[] gpu,
        bool push,
        byte[]? cpuTemps = null,
        byte[]? gpuTemps = null)
    {
        FanCurveApplyOutcome outcome = await GcuFanCurveApply.SaveAsync(
            FanCurveTarget.Hw,
            modeId,
            cpu,
            gpu,
            push,
            cpuTemps,
            gpuTemps);
        return ToResult(outcome, Mold.Gcu);
    }

    internal static FanCurveSaveResult SaveWujie(
        object owner,
        string modeId,
        int[] cpu,
        int[] gpu,
        byte[] cpuTemps,
        byte[] gpuTemps,
        bool independent)
    {
        // owner and independent reach the apply class unchanged. StopWujie forwards an owner and a
        // reason to WujieFanCurveApply.Stop.
        FanCurveApplyOutcome outcome = WujieFanCurveApply.Save(owner, modeId, cpu, gpu, cpuTemps, gpuTemps, independent);
        return ToResult(outcome, Mold.Wujie);
    }

    internal static void StopWujie(object owner, string reason) => WujieFanCurveApply.Stop(owner, reason);

    /// <summary>
    /// The previously saved arrays may be null. They are handed to
    /// FanCurvePersistence.PersistIfMissing together with the current duties.
    /// </summary>
    internal static void PersistDutiesIfMissing(string modeId, int[]? cpuSaved, int[]? gpuSaved, int[] cpu, int[] gpu) =>
        FanCurvePersistence.PersistIfMissing(modeId, cpuSaved, gpuSaved, cpu, gpu);

    internal static void ClearSavedDuties(string modeId) => FanCurvePersistence.ClearDuties(modeId);

    internal static FanCurveSaveResult SaveNuc(
        string modeId,
        int[] cpu,
        int[] gpu,
        byte[] cpuTemps,
        byte[] gpuTemps,
        bool push)
    {
        FanCurveApplyOutcome outcome = NucFanCurveApply.Save(modeId, cpu, gpu, cpuTemps, gpuTemps, push);
        return ToResult(outcome, Mold.Nuc);
    }

    internal static FanCurveSaveResult SaveEc(
        string modeId,
        int[] cpu,
        int[] gpu,
        byte[] cpuTemps,
        byte[] gpuTemps,
        bool push)
    {
        FanCurveApplyOutcome outcome = EcFanCurveApply.Save(modeId, cpu, gpu, cpuTemps, gpuTemps, push);
        return ToResult(outcome, Mold.Ec);
    }

    /// <summary>
    /// Unlike the other savers, temperatures here are int arrays, and the loop and sync flags are
    /// forwarded alongside push.
    /// </summary>
    internal static FanCurveSaveResult SaveObtaza(
        string modeId,
        int[] cpu,
        int[] gpu,
        int[] cpuTemps,
        int[] gpuTemps,
        bool push,
        bool loopOn,
        bool syncOn)
    {
        FanCurveApplyOutcome outcome = ObtazaFanCurveApply.SaveAndApply(
            FanCurveTarget.Hw,
            modeId,
            cpu,
            gpu,
            cpuTemps,
            gpuTemps,
            push,
            loopOn,
            syncOn);
        return ToResult(outcome, Mold.Obtaza);
    }

    private static FanCurveSaveResult ToResult(FanCurveApplyOutcome outcome, Mold mold)
    {
        // Dirty is set only for Failed. A Blocked, Pending or SavedOnly status gives Dirty=false
        // whatever Ok says, because Success and Dirty come from separate fields.
        bool dirty = outcome.Status == FanCurveApplyStatus.Failed;

        return new FanCurveSaveResult(
            outcome.Ok,
            dirty,
            Describe(outcome, mold),
            outcome.PreserveDirty);
    }

    /// <summary>
    /// Status is matched first and Mold second. SavedOnly differs only for Obtaza, and Blocked and
    /// Pending use one message for every Mold. Applied, and any status not listed (Failed
    /// included), switch on Mold. Wujie, Nuc and Ec append outcome.Detail, while Gcu and Obtaza do
    /// not. For example, Applied with Nuc and Detail "x" gives the NUC/UMI written prefix followed
    /// by "x".
    /// </summary>
    private static string Describe(FanCurveApplyOutcome outcome, Mold mold) => outcome.Status switch
    {
        FanCurveApplyStatus.SavedOnly =>
            mold == Mold.Obtaza
                ? L_Welvolin.WpfP0.Resources.WpfStrings.L("宝龙达风扇曲线已保存（未随档位下发）", "Obtaza fan curve saved (not pushed with profile)")
                : L_Welvolin.WpfP0.Resources.WpfStrings.FanCurveWindow_xaml_Text_4,
        FanCurveApplyStatus.Blocked =>
            L_Welvolin.WpfP0.Resources.WpfStrings.L("强冷进行中，请先关闭强冷再保存曲线", "Fan boost is active; turn it off before saving the fan curve"),
        FanCurveApplyStatus.Pending =>
            L_Welvolin.WpfP0.Resources.WpfStrings.L("宝龙达风扇曲线已保存，切到该档后应用", "Obtaza fan curve saved; applies when this profile is active"),
        FanCurveApplyStatus.Applied => mold switch
        {
            Mold.Gcu => L_Welvolin.WpfP0.Resources.WpfStrings.FanCurveWindow_xaml_Text_5,
            Mold.Wujie => L_Welvolin.WpfP0.Resources.WpfStrings.L("无界 EC 曲线已启动：", "Wujie EC curve started: ") + outcome.Detail,
            Mold.Nuc => L_Welvolin.WpfP0.Resources.WpfStrings.L("NUC/UMI 风扇曲线已写入：", "NUC/UMI fan curve written: ") + outcome.Detail,
            Mold.Ec => L_Welvolin.WpfP0.Resources.WpfStrings.L("风扇曲线已写入 EC：", "Fan curve written to EC: ") + outcome.Detail,
            _ => L_Welvolin.WpfP0.Resources.WpfStrings.L("宝龙达风扇曲线已保存并应用", "Obtaza fan curve saved and applied")
        },
        _ => mold switch
        {
            Mold.Gcu => L_Welvolin.WpfP0.Resources.WpfStrings.FanCurveWindow_xaml_Text_6,
            Mold.Wujie => L_Welvolin.WpfP0.Resources.WpfStrings.L("无界 EC 曲线启动失败：", "Failed to start Wujie EC curve: ") + outcome.Detail,
            Mold.Nuc => L_Welvolin.WpfP0.Resources.WpfStrings.L("NUC/UMI 风扇曲线写入失败：", "Failed to write NUC/UMI fan curve: ") + outcome.Detail,
            Mold.Ec => L_Welvolin.WpfP0.Resources.WpfStrings.L("风扇曲线写入失败：", "Failed to write fan curve: ") + outcome.Detail,
            _ => L_Welvolin.WpfP0.Resources.WpfStrings.L("宝龙达风扇曲线保存失败", "Failed to save Obtaza fan curve")
        }
    };
}
