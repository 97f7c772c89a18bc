/*
 * Picks and tries backend candidates for a declared backend kind. Probe gets the declaration from
 * BackendRouter.DecideAndLog, narrows the static Candidates table through CandidatesFor and logs
 * the order. It then returns the first candidate whose TryCreate gives a non-null object, keeping
 * null results and exceptions as attempt notes. LogDeclaredVsActual stores the actual kind and a
 * fallback flag in static int fields, which the volatile accessors read. It logs at normal or
 * error level depending on whether the declared and actual routes match. RunProbeSelfTest checks
 * only the shape of CandidatesFor and creates nothing.
 */
namespace CalleVel.Hardware;

/// <summary>
/// 一个强化后端候选：种类 + 创建委托（返回 null 表示该后端不可用）。
/// </summary>
internal readonly struct WelvolinBackendProbe
{
    internal WelvolinBackendProbe(WelvolinBackendKind kind, Func<object?> tryCreate)
    {
        Kind = kind;
        TryCreate = tryCreate;
    }

    internal WelvolinBackendKind Kind { get; }
    internal Func<object?> TryCreate { get; }
}

/// <summary>
/// 强化机型后端按路由声明选出候选并依次尝试创建；
/// 最终实际后端与声明不一致时记带声明的一行错误日志。
/// </summary>
internal static class WelvolinBackendOrder
{
    /// <summary>
    /// 内建候选表：带白名单门控的 GCU、宝龙达、Legacy Mifs、无条件 GCU 兜底。
    /// </summary>
    internal static readonly WelvolinBackendProbe[] Candidates = new[]
    {
        new WelvolinBackendProbe(WelvolinBackendKind.Gcu, () =>
        {
            // GCU 服务在位且机型不在宝龙达白名单 ⇒ 走 GCU；否则返回 null 交给后续候选。
            if (WelvolinHw.IsGcuServiceInstalled
                && !ObtazaBackend.IsObtazaModelWhitelisted(out _))
                return WelvolinHw.GcuBackendMarker;
            // Returning null rather than throwing lets Probe move on to the next candidate.
            return null;
        }),
        new WelvolinBackendProbe(WelvolinBackendKind.Obtaza, () =>
            ObtazaBackend.TryCreate()),
        new WelvolinBackendProbe(WelvolinBackendKind.LegacyMifs, () => LegacyMifsWmi.TryCreate()),
        new WelvolinBackendProbe(WelvolinBackendKind.Gcu, () => WelvolinHw.GcuBackendMarker),
    };

    /// <summary>候选表自测：逐个声明核对 <see cref="CandidatesFor"/> 的候选数与种类。</summary>
    internal static string RunProbeSelfTest()
    {
        // Expected shapes: Obtaza and LegacyMifs give one candidate each, while any other
        // declaration gives two Gcu entries.
        var lines = new List<string>();
        CheckCandidates(lines, WelvolinBackendKind.Obtaza, WelvolinBackendKind.Obtaza, 1);
        CheckCandidates(lines, WelvolinBackendKind.LegacyMifs, WelvolinBackendKind.LegacyMifs, 1);
        CheckCandidates(lines, WelvolinBackendKind.Gcu, WelvolinBackendKind.Gcu, 2);
        // A line counts as failed by its FAIL prefix, so PASS is the total line count minus
        // failures.
        var failed = lines.Count(l => l.StartsWith("FAIL", StringComparison.Ordinal));
        return $"[候选表自测] PASS={lines.Count - failed} FAIL={failed}"
            + Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    private static void CheckCandidates(List<string> lines, WelvolinBackendKind preferred,
        WelvolinBackendKind expectedKind, int expectedCount)
    {
        var candidates = CandidatesFor(preferred);
        var ok = candidates.Length == expectedCount;
        // The loop stops at the first kind mismatch, and a count mismatch skips it entirely.
        for (var i = 0; ok && i < candidates.Length; i++)
            ok = candidates[i].Kind == expectedKind;
        lines.Add((ok ? "PASS " : "FAIL ") + preferred + " ⇒ count=" + candidates.Length
            + " · kinds=" + string.Join(",", Array.ConvertAll(candidates, p => p.Kind.ToString())));
    }

    /// <summary>
    /// 按声明选出候选：
    ///   Obtaza 声明 → 仅宝龙达
    ///   Legacy    声明 → 仅 Legacy Mifs
    ///   其他      声明 → 带白名单门控的 GCU，再接无条件 GCU 兜底
    /// </summary>
    internal static WelvolinBackendProbe[] CandidatesFor(WelvolinBackendKind preferred)
        => preferred switch
        {
            WelvolinBackendKind.Obtaza => new[] { Candidates[1] },
            WelvolinBackendKind.LegacyMifs => new[] { Candidates[2] },
            _ => new[] { Candidates[0], Candidates[3] },
        };

    /// <summary>最近一次路由决策记录的**实际**后端。</summary>
    internal static WelvolinBackendKind LastActualKind => (WelvolinBackendKind)Volatile.Read(ref _lastActualKind);
    /// <summary>最近一次实际后端是否与所声明后端不一致（fallback 触发过）。</summary>
    internal static bool LastFallbackUsed => Volatile.Read(ref _lastFallbackUsed) != 0;
    /// <summary>是否曾跑过探测（<see cref="Probe"/> 被调用过）。</summary>
    internal static bool LastProbeAttempted => Volatile.Read(ref _lastProbeAttempted) != 0;
    /// <summary>
    /// Kept as int so Volatile.Read and Write apply; LastActualKind casts the value back to the
    /// enum.
    /// </summary>
    private static int _lastActualKind;
    private static int _lastFallbackUsed;
    private static int _lastProbeAttempted;

    /// <summary>
    /// 按声明先行编排并返回实际创建的后端（无一成功 ⇒ Kind=None, Service=null）。
    ///
    /// • 声明取自 <see cref="BackendRouter.DecideAndLog"/>（返回 <see cref="BackendRouteDecision"/>
    ///   记录裸偏好 + rule 命中序号 + 机器身份证据）；
    /// </summary>
    internal static (WelvolinBackendKind Kind, object? Service) Probe()
    {
        // Set before routing, so LastProbeAttempted is true even if DecideAndLog throws.
        Volatile.Write(ref _lastProbeAttempted, 1);
        var decision = BackendRouter.DecideAndLog();
        var candidates = CandidatesFor(decision.Backend);
        var order = new System.Text.StringBuilder();
        // Builds the arrow-joined order text, e.g. "Gcu -> Gcu" for any declaration other than
        // Obtaza or LegacyMifs.
        for (var i = 0; i < candidates.Length; i++)
        {
            if (i > 0) order.Append(" -> ");
            order.Append(candidates[i].Kind);
        }

        Logger.WriteLine(
            $"[强化机型分流] 候选顺序={order}" +
            $"（declared={decision.Backend} · rule=#{decision.RuleIndex}）");

        var attempts = new List<string>(candidates.Length);
        foreach (var candidate in candidates)
        {
            try
            {
                // A null result is noted and the next candidate tried. An exception is logged and
                // handled the same way, so one failing backend does not end the probe.
                var svc = candidate.TryCreate();
                if (svc != null)
                {
                    LogDeclaredVsActual(decision, candidate.Kind, attempts);
                    return (candidate.Kind, svc);
                }
                attempts.Add($"{candidate.Kind}=null");
            }
            catch (Exception ex)
            {
                attempts.Add($"{candidate.Kind}=throw");
                Logger.WriteLine($"Backend probe failed ({candidate.Kind}): {ex.Message}");
            }
        }
        // Reached only when every candidate returned null or threw.
        LogDeclaredVsActual(decision, WelvolinBackendKind.None, attempts);
        return (WelvolinBackendKind.None, null);
    }

    // 日志：
    //   • 实际后端与所声明后端一致 ⇒ 普通日志；
    //   • 不一致 ⇒ 错误日志，并附 fallback / probe_failed 的尝试记录。
    private static void LogDeclaredVsActual(BackendRouteDecision decision, WelvolinBackendKind actual,
        IReadOnlyList<string>? attempts = null)
    {
        // Written on every outcome, None included, so LastActualKind always reflects the latest
        // probe.
        Volatile.Write(ref _lastActualKind, (int)actual);
        var declaredRoute = BackendRouter.ToRoute(decision.Backend);
        var actualRoute = BackendRouter.ToRoute(actual);
        // Compares routes from BackendRouter.ToRoute, not raw kinds, so two kinds sharing a route
        // count as consistent.
        var consistent = declaredRoute == actualRoute;
        // Fallback is flagged only when a backend on a different route was actually created; total
        // failure leaves it 0.
        Volatile.Write(ref _lastFallbackUsed, consistent || actual == WelvolinBackendKind.None ? 0 : 1);
        // Attempt notes are appended only when the routes differ and notes exist. They appear as
        // fallback when another backend was created, and as probe_failed when none was.
        var tail = !consistent && actual != WelvolinBackendKind.None && attempts != null && attempts.Count > 0
            ? " · fallback=" + string.Join("; ", attempts)
            : !consistent && actual == WelvolinBackendKind.None && attempts != null && attempts.Count > 0
                ? " · probe_failed=" + string.Join("; ", attempts)
                : "";
        var msg = $"[强化机型分流] declared={decision.Backend}(rule=#{decision.RuleIndex}) · actual={actual} · 一致={consistent}{tail} · machine={decision.Identity.Summary}";
        // Consistent results go to the normal log. Any mismatch, including one where nothing was
        // created, goes to the error log with a warning prefix.
        if (consistent) Logger.WriteLine(msg);
        else Logger.WriteError("[强化机型分流] ⚠️ 路由声明与实际后端不一致 ⇒ 已按实际后端运行（不静默换后端，诊断包会记录）：" + msg);
    }
}
