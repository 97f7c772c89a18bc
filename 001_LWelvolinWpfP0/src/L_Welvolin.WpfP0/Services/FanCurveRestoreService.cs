/*
 * Runs the hardware layer's fan curve restore for the current FanCurveTarget and turns its result
 * into an app-side record. The flags and curve arrays are kept as returned, while Detail is
 * replaced by a localized message that Describe chooses from the restore kind and success.
 */
using System.Threading.Tasks;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

internal sealed record FanCurveRestoreOutcome(
    bool Handled,
    bool Success,
    bool ClearSaved,
    bool ReloadFromHardware,
    string Detail,
    byte[] CpuTemps,
    byte[] CpuDuties,
    byte[] GpuTemps,
    byte[] GpuDuties);

internal static class FanCurveRestoreService
{
    internal static async Task<FanCurveRestoreOutcome> RestoreAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so a caller on the UI thread is
        // back on that thread when the record is built and returned.
        FanCurveRestoreResult result = await FanCurveRestorer
            .RestoreAsync(FanCurveTarget.Kind, FanCurveTarget.Hw)
            .ConfigureAwait(true);

        return new FanCurveRestoreOutcome(
            result.Handled,
            result.Success,
            result.ClearSaved,
            result.ReloadFromHardware,
            Describe(result),
            result.CpuTemps,
            result.CpuDuties,
            result.GpuTemps,
            result.GpuDuties);
    }

    /// <summary>
    /// On failure the restorer's Detail is kept, with one exception. A handled failure of kind None
    /// with an empty Detail gets the fallback message about the missing built-in default curve. For
    /// example, Handled=true, Kind=None and Detail of length 0 yield that fallback, while
    /// Handled=false returns the empty Detail unchanged.
    /// </summary>
    private static string Describe(FanCurveRestoreResult result)
    {
        if (!result.Success)
        {
            return result.Kind == FanCurveRestoreKind.None && result.Handled
                ? result.Detail.Length > 0
                    ? result.Detail
                    : L_Welvolin.WpfP0.Resources.WpfStrings.L("找不到内置默认曲线资源", "Built-in default curve resource not found")
                : result.Detail;
        }

        // On success each of the four listed kinds maps to a fixed message and ignores Detail. Any
        // other kind, None included, returns Detail as is.
        return result.Kind switch
        {
            FanCurveRestoreKind.ObtazaDefault =>
                L_Welvolin.WpfP0.Resources.WpfStrings.L("已恢复默认：宝龙达软件闭环已关闭，曲线回到固件默认", "Restored: Obtaza software loop disabled; curve returned to firmware default"),
            FanCurveRestoreKind.NucDefault =>
                L_Welvolin.WpfP0.Resources.WpfStrings.L("已恢复默认：NUC/UMI 风扇表已还原", "Restored: NUC/UMI fan table restored"),
            FanCurveRestoreKind.EcDefault =>
                L_Welvolin.WpfP0.Resources.WpfStrings.L("已恢复默认：同方 EC 风扇表已还原", "Restored: Tongfang EC fan table restored"),
            FanCurveRestoreKind.DefaultCurve =>
                L_Welvolin.WpfP0.Resources.WpfStrings.L("已恢复默认：已写回内置默认风扇曲线", "Restored: built-in default fan curve written"),
            _ => result.Detail
        };
    }
}
