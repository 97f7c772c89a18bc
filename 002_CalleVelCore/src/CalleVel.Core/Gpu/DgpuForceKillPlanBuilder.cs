/*
 * Turns a confirmed "end process" request into a GpuForceKillPlan without touching any process
 * itself. TryPlan refuses the whole plan when force confirmation is missing. Otherwise it sorts
 * each application into safe or skipped: the local process, anything failing
 * DgpuApplicationSafety.IsSafeCandidate, and anything whose image path is unreadable or not shown
 * to be outside the system root are skipped. DescribeSkipReason repeats the same checks in the
 * same order to give a skipped entry a stable reason key; the caller passes in the image path it
 * read.
 */
using System;
using System.Collections.Generic;

namespace CalleVel.Gpu;

/// <summary>
/// 把"用户点击结束"变成一份执行计划的纯计划器。
/// <para>
/// 只读且无副作用：不碰进程句柄、不做 WMI。逐进程判断交给
/// <see cref="DgpuApplicationSafety.IsSafeCandidate"/> 与 image path 检查，
/// 真正结束由调用方执行。
/// </para>
/// </summary>
internal static class DgpuForceKillPlanBuilder
{
    /// <summary>进程未通过安全候选检查（受保护进程等）。</summary>
    internal const string ReasonProtectedProcess = "protected-process";

    /// <summary>进程不在当前会话中。</summary>
    internal const string ReasonNotCurrentSession = "not-current-session";

    /// <summary>进程在用户确认之前刚好退出。</summary>
    internal const string ReasonAlreadyExited = "process-already-exited";

    /// <summary>计划里夹带了当前进程自己（绝不强杀自己）。</summary>
    internal const string ReasonIsLocalProcess = "local-process";

    /// <summary>取不到 image path（句柄无权限 / 进程已退出）。取不到就不杀。</summary>
    internal const string ReasonImagePathUnavailable = "image-path-unavailable";

    /// <summary>image path 位于 System32 / SysWOW64 下，不杀。</summary>
    internal const string ReasonUnderSystemRoot = "under-system-root";

    /// <summary>未通过强制确认（僵尸/幽灵放弃计时本身绝不触发强制）。</summary>
    internal const string ReasonNotConfirmed = "force-not-confirmed";

    /// <summary>
    /// 计算结束计划。只把"可以安全结束"的交给调用方执行。调用方负责遍历并再做一次
    /// 逐进程前置条件确认（<see cref="DgpuApplicationSafety.IsSafeCandidate"/>），然后才执行。
    /// </summary>
    /// <param name="applications">本轮只读清单。</param>
    /// <param name="currentProcessId">当前进程 ID，用于从计划中剔除自己。</param>
    /// <param name="currentSessionId">当前会话 ID，交给安全候选检查使用。</param>
    /// <param name="forceConfirmed">是否已按住强制键完成确认（僵尸/幽灵放弃计时不得让此参数为 true）。</param>
    /// <param name="readImagePath">
    /// 在取到进程句柄后才读取 image path 的只读函数，返回空/失败 = 取不到 image path。
    /// </param>
    internal static GpuForceKillPlan TryPlan(
        IReadOnlyList<DgpuApplication> applications,
        int currentProcessId,
        int currentSessionId,
        bool forceConfirmed,
        Func<DgpuApplication, string?> readImagePath)
    {
        var safe = new List<DgpuApplication>();
        var skipped = new List<DgpuApplication>();

        // Confirmation is checked before the list is looked at, so an unconfirmed request is
        // Refused with both lists empty, even when applications is null.
        if (!forceConfirmed)
        {
            return new GpuForceKillPlan(safe, skipped, ReasonNotConfirmed, false);
        }

        if (applications == null || applications.Count == 0)
        {
            // Null or empty input is not a refusal: the result is a confirmed plan with nothing to
            // kill.
            return new GpuForceKillPlan(safe, skipped, null, true);
        }

        for (int i = 0; i < applications.Count; i++)
        {
            DgpuApplication app = applications[i];

            // The self check runs before IsSafeCandidate, so the local process is skipped whatever
            // that check would return.
            if (app.ProcessId == currentProcessId)
            {
                skipped.Add(app);
                continue;
            }

            if (!DgpuApplicationSafety.IsSafeCandidate(app, currentProcessId, currentSessionId))
            {
                skipped.Add(app);
                continue;
            }

            string? imagePath;
            try
            {
                // A missing reader or one that throws is treated like an unreadable path:
                // imagePath becomes null.
                imagePath = readImagePath != null ? readImagePath(app) : null;
            }
            catch
            {
                imagePath = null;
            }

            bool? underSystemRoot = DgpuApplicationSafety.IsUnderSystemRoot(imagePath);

            // Only an explicit false lets an entry through. Both true (under the system root) and
            // null (path unknown) skip it, so an unreadable path never reaches SafeToKill.
            if (underSystemRoot != false)
            {
                skipped.Add(app);
                continue;
            }

            safe.Add(app);
        }

        return new GpuForceKillPlan(safe, skipped, null, true);
    }

    /// <summary>
    /// 给已被跳过的条目一个调试用的短原因（稳定键）。
    /// 纯函数：不触碰进程、不做 WMI；路径由调用方读出后传入。
    /// </summary>
    internal static string DescribeSkipReason(
        DgpuApplication application,
        int currentProcessId,
        int currentSessionId,
        string? imagePath)
    {
        if (application.ProcessId == currentProcessId)
        {
            return ReasonIsLocalProcess;
        }

        if (!DgpuApplicationSafety.IsSafeCandidate(application, currentProcessId, currentSessionId))
        {
            // The reason for a failed safety check is inferred in a fixed order. Missing identity
            // data (process or session ID <= 0, no start time, blank name) means already exited.
            // Next comes a session mismatch. Anything else counts as protected.
            if (application.ProcessId <= 0 || application.SessionId <= 0
                || application.StartedAtUtc is null || string.IsNullOrWhiteSpace(application.ProcessName))
            {
                return ReasonAlreadyExited;
            }

            if (application.SessionId != currentSessionId)
            {
                return ReasonNotCurrentSession;
            }

            return ReasonProtectedProcess;
        }

        bool? underSystemRoot = DgpuApplicationSafety.IsUnderSystemRoot(imagePath);
        if (underSystemRoot == true)
        {
            return ReasonUnderSystemRoot;
        }

        // Both false and null from IsUnderSystemRoot end here. For an entry that TryPlan skipped,
        // only null can occur, which is why the unreadable-path key is the fallback.
        return ReasonImagePathUnavailable;
    }
}
