/*
 * Maps a charge-limit percentage to the mode-bits value: 95 and above give 0, 66–94 give 16, and
 * 65 and below, including negative inputs, give 32.
 */
namespace CalleVel.Hardware;

/// <summary>
///   充电自适应模式位的纯决策（0x4AC bits[5:4]）：
///     bits[5:4]=16 AdapterChargeStatus——"均衡"，适配器直充用户上限
///     bits[5:4]=32 BatteryChargeStatus——"工作站"，电池主导受控补充
///     bits[5:4]=0  两种工作模式都关闭
/// </summary>
internal static class ChargeModePolicy
{
    internal const int ModeBitsOff = 0;
    internal const int ModeBitsBalanced = 16;            // bits[5:4]=16——AdapterChargeStatus（适配器直充用户上限）
    internal const int ModeBitsWorkstation = 32;         // bits[5:4]=32——BatteryChargeStatus（电池主导补充）

    /// <summary>默认自动路由：≥95％ ⇒ 0；66–94％ ⇒ 16；≤65％ ⇒ 32。</summary>
    internal static int ComputeModeBits(int percent)
    {
        if (percent >= 95) return ModeBitsOff;
        // Examples: 65 gives 32, 66 gives 16, 94 gives 16, 95 gives 0.
        return percent > 65 ? ModeBitsBalanced : ModeBitsWorkstation;
    }
}
