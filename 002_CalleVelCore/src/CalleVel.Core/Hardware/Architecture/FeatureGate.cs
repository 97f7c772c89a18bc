/*
 * Decides whether a hardware feature is usable by asking the registered backend module for its
 * declaration and turning that claim into a FeatureDecision. Get picks the backend, resolves its
 * module, reads the feature's claim and may raise Unknown to Supported through the optional
 * evidence hook. Resolve then reduces the decision to a bool, using the caller's legacy value
 * whenever the backend says nothing decisive. ResolveSupportOrLegacy chains the two and returns
 * the legacy value on any exception.
 */
using CalleVel.Cli;

namespace CalleVel.Hardware.Architecture;

/// <summary>功能门（单轨）：后端显式声明 ± 证据矛盾提示。零隐式能力分类。</summary>
internal static partial class FeatureGate
{
    /// <summary>本地 Native probe 证据钩子（默认 null；自动化测试可注入）。非 true 即 false（不反向降级）。</summary>
    internal static Func<FeatureId, bool?>? LocalChannelEvidenceProvider { get; set; }

    /// <summary>
    /// Facts and probe are both derived from the same hw snapshot, so the declaration sees one
    /// consistent view.
    /// </summary>
    internal static FeatureDecision Get(FeatureId feature, WelvolinHw hw)
        => Get(feature, MachineFacts.From(hw), FeatureProbe.From(hw));

    /// <summary>
    /// 消费闭合入口（2026-07-18）：返回功能门在消费面真正**用于判定**的 bool。
    ///   - 新后端 Supported → true（已受证据核查）
    ///   - 新后端 Unsupported → false
    ///   - Unknown 且无 sources（后端未覆盖该功能）→ 回落 legacy（wire 事实）
    ///   - Unknown 且 sources 仅 registry:/gcu:/bios:（厂商自报未经验证）→ false
    /// 任何异常 → legacy（fail-safe 保守）。
    /// 2026-07-19 保守化：厂商自报（OmenCmd / TccBiosReader）只证明"曾报告过"，不再作为功能存在的充分条件。
    /// 纯读、无副作用。
    /// </summary>
    internal static bool ResolveSupportOrLegacy(FeatureId feature, WelvolinHw hw, bool legacySupport)
    {
        // Get catches only failures inside module.Declare; this catch also covers building the
        // facts and probe and the module lookup.
        try { return Resolve(Get(feature, hw), legacySupport); }
        catch (Exception ex) { Logger.WriteLine("[gate] ResolveSupportOrLegacy failed: " + ex.Message); return legacySupport; }
    }

    /// <summary>纯函数，供单测与外部审计。</summary>
    internal static bool Resolve(FeatureDecision decision, bool legacySupport)
    {
        // Supported without a channel is not accepted here; it matches neither later test and so
        // returns legacySupport.
        if (decision.State == FeatureAvailability.Supported && decision.Channel != BackendChannel.None) return true;
        if (decision.State == FeatureAvailability.Unsupported) return false;
        // The Length check matters because IsReportedOnly returns true for an empty array, which
        // would otherwise turn every uncovered feature into false.
        if (decision.State == FeatureAvailability.Unknown && decision.Channel == BackendChannel.None
            && decision.Sources.Length > 0 && IsReportedOnly(decision.Sources))
        {
            return false;
        }
        return legacySupport;
    }

    /// <summary>
    /// Ordinal, case-sensitive prefix test: ["registry:a","bios:b"] gives true, while
    /// ["registry:a","local:probe"] gives false.
    /// </summary>
    private static bool IsReportedOnly(string[] sources)
    {
        foreach (var s in sources)
        {
            if (!s.StartsWith("registry:", StringComparison.Ordinal)
                && !s.StartsWith("gcu:", StringComparison.Ordinal)
                && !s.StartsWith("bios:", StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    internal static FeatureDecision Get(FeatureId feature, MachineFacts facts, FeatureProbe probe)
    {
        // The declared backend is used only when no actual backend has been chosen.
        var backend = facts.Backend == BackendKind.None && facts.DeclaredBackend != BackendKind.None
            ? facts.DeclaredBackend : facts.Backend;
        if (backend == BackendKind.None)
            return new FeatureDecision(feature, FeatureAvailability.Unknown, BackendKind.None, BackendChannel.None,
                "尚未选定实际后端", System.Array.Empty<string>());
        var module = BackendModuleRegistry.Resolve(backend);
        if (module is null)
            return new FeatureDecision(feature, FeatureAvailability.Unknown, backend, BackendChannel.None,
                "后端模块未登记", System.Array.Empty<string>());
        try
        {
            var declaration = module.Declare(facts, probe);
            if (!declaration.Features.TryGetValue(feature, out var claim))
                return new FeatureDecision(feature, FeatureAvailability.Unknown, backend, BackendChannel.None,
                    "该功能尚未纳入后端声明", System.Array.Empty<string>());
            var decision = new FeatureDecision(feature, claim.State, backend, claim.Channel, claim.Reason, claim.Sources);
            // 2026-07-19 保守化：Local probe 已改为真实 Native 协议探测，不再使用 LocalHid inference
            // （旧 inference 会使诊断按钮和终端 native 降级不一致）。仅保留 LocalChannelEvidenceProvider 钩子
            // 供测试证明 product 侧已读取真实 probe；非 true 即 false（不反向降级）。
            if (decision.State == FeatureAvailability.Unknown && (LocalChannelEvidenceProvider?.Invoke(feature) == true))
                return new FeatureDecision(feature, FeatureAvailability.Supported, backend, BackendChannel.LocalHid,
                    "本地通道探测可用", new[] { "local:probe" });
            return decision;
        }
        catch (Exception ex)
        {
            // A declaration failure yields Unknown with no sources, so Resolve falls back to
            // legacySupport.
            return new FeatureDecision(feature, FeatureAvailability.Unknown, backend, BackendChannel.None,
                "后端声明异常: " + ex.Message, System.Array.Empty<string>());
        }
    }
}
