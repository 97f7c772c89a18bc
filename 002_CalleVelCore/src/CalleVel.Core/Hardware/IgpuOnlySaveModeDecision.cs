namespace CalleVel.Hardware;

/// <summary>
/// 集显直连模式切换的纯决策逻辑：模式解析、动作名（IGPU_ONLY_CONNECT_RB_{ON,OFF,AUTO}）、
/// 是否已生效、何时重发、是否回滚。不做任何 I/O。
/// </summary>
internal static class IgpuOnlySaveModeDecision
{
    /// <summary>模式值：0=开，1=关，3=自动，-1=未知。</summary>
    internal const int ModeOn = 0;
    /// <summary>
    /// The values are not contiguous. 2 maps to no mode, so ActionSuffix returns null for it.
    /// </summary>
    internal const int ModeOff = 1;
    internal const int ModeAuto = 3;
    internal const int ModeUnknown = -1;

    /// <summary>ON/OFF/AUTO → 目标模式数值；无效模式返回 false（<see langword="out"/>=<see cref="ModeUnknown"/>）。</summary>
    internal static bool TryResolveTargetMode(string mode, out int targetMode)
    {
        // The match is exact and case-sensitive, so "on" or " ON" resolves to ModeUnknown.
        switch (mode)
        {
            case "ON":
                targetMode = ModeOn;
                return true;
            case "OFF":
                targetMode = ModeOff;
                return true;
            case "AUTO":
                targetMode = ModeAuto;
                return true;
            default:
                targetMode = ModeUnknown;
                return false;
        }
    }

    /// <summary>模式 → 动作名（<see langword="null"/> = 无效模式，调用方直接判失败）。</summary>
    internal static string? ResolveActionName(string mode)
        => TryResolveTargetMode(mode, out int target) ? "IGPU_ONLY_CONNECT_RB_" + ActionSuffix(target) : null;

    /// <summary>目标模式数值 → 动作后缀（OFF=1→"OFF"，AUTO=3→"AUTO"，ON=0→"ON"），无效返回 <see langword="null"/>。</summary>
    internal static string? ActionSuffix(int targetMode)
        => targetMode switch
        {
            ModeOn => "ON",
            ModeOff => "OFF",
            ModeAuto => "AUTO",
            _ => null,
        };

    /// <summary>实际模式与目标模式一致（均非未知）即视为生效。</summary>
    internal static bool IsTargetReached(int actualMode, int targetMode)
    {
        // Unknown never counts as reached, even when both sides are unknown.
        if (actualMode == ModeUnknown || targetMode == ModeUnknown)
            return false;
        return actualMode == targetMode;
    }

    /// <summary>第 1、3、5 次查询时重发命令。</summary>
    internal static bool ShouldResendOnAttempt(int attempt)
        => attempt is 1 or 3 or 5;

    /// <summary>命令已发出但未确认生效，且原模式已知 → 回滚。</summary>
    internal static bool ShouldRollback(bool commandSent, bool confirmed, int previousMode)
        => commandSent && !confirmed && previousMode != ModeUnknown;
}
