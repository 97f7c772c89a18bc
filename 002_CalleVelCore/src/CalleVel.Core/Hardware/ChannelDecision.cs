/*
 * Pairs a decision kind with detail text; Blocks flags Absent and UnsupportedChannel, and ToString
 * appends non-empty detail in parentheses.
 */
namespace CalleVel.Hardware;

/// <summary>
/// 某项能力的执行决策（TPFanCtrl 集成形）：
/// </summary>
public readonly record struct ChannelDecision(ChannelDecisionKind Kind, string Detail)
{
    /// <summary>已声明了硬件 / 通道但硬件不存在 —— 必须给明确提示，绝不假装生效。</summary>
    public bool Blocks => Kind is ChannelDecisionKind.Absent or ChannelDecisionKind.UnsupportedChannel;

    public override string ToString() =>
        Kind + (string.IsNullOrEmpty(Detail) ? "" : $"({Detail})");
}
