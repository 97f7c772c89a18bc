/*
 * Picks the fan-curve backend from the fan family detected in the hardware snapshot. For families
 * it does not recognise, it falls back to GCU, or to EC when the local fan-curve experiment flag
 * is on.
 */
namespace CalleVel.Hardware.FanCurve;

/// <summary>
/// 风扇曲线后端选择；触发判据依赖已采集的快照（FanChannel.Family / GcuEcExperimental）。
/// </summary>
internal static class FanCurveBackendFactory
{
    /// <summary>
    /// 按机型族挑选曲线后端；纯读快照。未知族保留 GCU 兜底。
    /// </summary>
    internal static FanCurveBackendKind Resolve(WelvolinHw hw)
    {
        if (hw == null)
        {
            return FanCurveBackendKind.None;
        }

        // Known families return immediately; any other family value leaves the switch and reaches
        // the fallback below.
        switch (FanChannel.FamilyOf(hw))
        {
            case FanChannel.Family.ObtazaLocal:
                return FanCurveBackendKind.Obtaza;
            case FanChannel.Family.WujieTable:
                return FanCurveBackendKind.Wujie;
            case FanChannel.Family.NucUmiLocal:
                return FanCurveBackendKind.NucUmi;
            case FanChannel.Family.TongfangEc:
                return FanCurveBackendKind.Ec;
        }

        // 未知族：默认 GCU，启用本地风扇曲线时回落 EC。
        if (GcuEcExperimental.LocalFanCurve)
        {
            return FanCurveBackendKind.Ec;
        }
        return FanCurveBackendKind.Gcu;
    }
}
