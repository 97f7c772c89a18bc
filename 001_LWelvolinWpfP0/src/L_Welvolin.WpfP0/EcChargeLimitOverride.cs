using CalleVel.Hardware;

namespace L_Welvolin.WpfP0;

/// <summary>EC 本地限充（电池档位直写的上限）回读成电池档位：≥95% 长效、66–94% 平衡、≤65% 工作站。</summary>
internal static class EcChargeLimitOverride
{
    internal static bool TryReadMode(out int mode, out int percent, out string detail)
    {
        mode = -1;
        percent = EcChargeLimit.IsEcDirectWriteAllowed() ? EcChargeLimit.ReadPercent() : -1;
        detail = percent < 0 ? "EC 限充不可读" : $"EC 充电上限 {percent}%";
        if (percent < 0) return false;
        mode = ChargeModePolicy.ComputeModeBits(percent) >> 4;
        return true;
    }
}
