/*
 * Keeps the iGPU-only attempt state in AppConfig across a reboot. MarkAttempt sets a pending flag
 * before the restart. At the next startup RecordBootVerdict consumes and clears it, writing 1 or 0
 * to the verified key only when the target mode is 0 and the verdict is Applied or NotApplied.
 * HasVerdict and TrySucceeded read that key back, treating a missing value as -1. The answer
 * helpers store the user's yes/no/unknown choice under a separate key.
 */
using System;

namespace CalleVel.Gpu;

/// <summary>
/// "iGPU-only"重启项的 D1 状态机。
/// <para>
/// 该项仅改启动项并重启，"按钮是否实质上实现了 iGPU-only" <b>未经独立验证</b>，
/// 任何"已实现 / 已确认"措辞均禁止出现，直到用户触发一次 switch 且重启后读回的
/// 真实显示路由给出结论。
/// </para>
/// <para>
/// 状态读写自 <see cref="AppConfig"/>；"这次重启的目标是 iGPU-only"的判据在于
/// <c>igpu_attempt_pending == 1</c> 且 targetMode == 0。
/// </para>
/// </summary>
internal static class IgpuOnlyAttempt
{
    /// <summary>AppConfig 布尔记忆（yes/no/unknown）。</summary>
    internal const string AnswerKey = "igpu_only_answer";

    /// <summary>尝试后读回的路由验证三态（-1 = 尚无结论，0 = 未通过，1 = 已通过）。</summary>
    internal const string VerifiedKey = "igpu_route_verified";

    /// <summary>1 = 已触发一次"非 automatic"重启、等待重启后读回，0 = 无待处理尝试。</summary>
    internal const string AttemptPendingKey = "igpu_attempt_pending";

    /// <summary>AppConfig 布尔记忆取值。</summary>
    internal const string AnswerYes = "yes";
    internal const string AnswerNo = "no";
    internal const string AnswerUnknown = "unknown";

    /// <summary>用户的回答是否仍不确定（既不是 yes 也不是 no）。</summary>
    internal static bool AnswerIsUncertain
    {
        get
        {
            // A null value becomes empty. Missing, "unknown" and any other string all count as
            // uncertain; only a case-insensitive yes or no does not.
            string raw = AppConfig.GetString(AnswerKey) ?? string.Empty;
            if (string.Equals(raw, AnswerYes, StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, AnswerNo, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>是否已有一次 iGPU-only 尝试的裁决可用（-1=无；0=未通过；1=已通过）。</summary>
    internal static bool HasVerdict => AppConfig.Get(VerifiedKey, -1) >= 0;

    /// <summary>是否已确认本机型 iGPU-only 模式可用（verified == 1）。</summary>
    internal static bool TrySucceeded => AppConfig.Get(VerifiedKey, -1) == 1;

    /// <summary>记住 D0 的用户回答：yes / no。</summary>
    internal static void RememberAnswer(bool show)
    {
        AppConfig.Set(AnswerKey, show ? AnswerYes : AnswerNo);
    }

    /// <summary>记住"不知道"的回答。</summary>
    internal static void RememberUnknownAnswer()
    {
        AppConfig.Set(AnswerKey, AnswerUnknown);
    }

    /// <summary>
    /// 触发一次"非 automatic"模式切换时调用：仅打一个待记账标记，
    /// 由启动时的 RecordBootVerdict 消费；不改 VerifiedKey。
    /// </summary>
    internal static void MarkAttempt()
    {
        AppConfig.Set(AttemptPendingKey, 1);
        // The flag is flushed at once so it is on disk before the reboot that follows.
        AppConfig.Flush();
        Logger.WriteLine("[igpu-d1] iGPU-only attempt marked pending; the real display route will be read back after this reboot");
    }

    /// <summary>
    /// 启动时对待记账标记做一次判决：Applied / NotApplied 落账到 VerifiedKey；
    /// 其它裁决不落账（没有证据就保持空）；targetMode ≠ 0 时直接丢弃本次尝试。
    /// 无论哪种情况，待记账标记都会被清除。
    /// </summary>
    internal static void RecordBootVerdict(int targetMode, GpuRestartVerdict verdict)
    {
        // Without a pending flag this returns early, so a later startup call records nothing.
        if (AppConfig.Get(AttemptPendingKey, 0) != 1)
        {
            return;
        }
        // The flag is cleared before any branch, so each attempt is judged at most once whatever
        // the outcome.
        AppConfig.Set(AttemptPendingKey, 0);
        if (targetMode != 0)
        {
            AppConfig.Flush();
            Logger.WriteLine($"[igpu-d1] iGPU-only attempt superseded (pending target={targetMode}); nothing recorded");
            return;
        }

        int recorded;
        switch (verdict)
        {
            case GpuRestartVerdict.Applied:
                recorded = 1;
                break;
            case GpuRestartVerdict.NotApplied:
                recorded = 0;
                break;
            // Any other verdict leaves VerifiedKey untouched, so an earlier 0 or 1 stays in
            // effect.
            default:
                AppConfig.Flush();
                Logger.WriteLine($"[igpu-d1] iGPU-only attempt verdict={verdict}; no conclusion, nothing recorded");
                return;
        }

        // Example: target 0 with Applied stores 1, after which HasVerdict and TrySucceeded both
        // read true.
        AppConfig.Set(VerifiedKey, recorded);
        AppConfig.Flush();
        Logger.WriteLine($"[igpu-d1] iGPU-only attempt verdict={verdict} -> igpu_route_verified={recorded} ({(recorded == 1 ? "iGPU-only works on this machine; keep the button" : "iGPU-only did not take effect; stop guessing and hide the button")})");
    }
}
