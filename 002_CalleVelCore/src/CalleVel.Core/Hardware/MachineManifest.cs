/*
 * Holds one machine's manifest: id, optional profile name, match criteria, override bindings and
 * the feature-to-binding table. Lookups go through TryGetChannel, and both IsNone and Decide build
 * on it, so a feature missing from Channels and one declared as none give different answers. Merge
 * is static and combines a profile binding with an override parameter by parameter, with the
 * override winning.
 */
using System.Collections.ObjectModel;

namespace CalleVel.Hardware;

/// <summary>
/// 单机 hardware manifest：匹配条件 + profile 继承
/// + 对 profile 基线的覆盖 <see cref="Overrides"/> + 实际款式键 <see cref="Channels"/>。
/// </summary>
public sealed class MachineManifest
{
    /// <summary>
    /// Shared read-only empty table used when no overrides are passed, so Overrides is never null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ChannelBinding> EmptyChannels =
        new ReadOnlyDictionary<string, ChannelBinding>(new Dictionary<string, ChannelBinding>(StringComparer.Ordinal));

    public MachineManifest(string id, string? profile, ManifestMatch match,
        IReadOnlyDictionary<string, ChannelBinding>? overrides,
        IReadOnlyDictionary<string, ChannelBinding> channels)
    {
        Id = id;
        Profile = profile;
        Match = match;
        Overrides = overrides ?? EmptyChannels;
        Channels = channels;
    }

    public string Id { get; }
    public string? Profile { get; }
    public ManifestMatch Match { get; }

    /// <summary>该机型对 profile 基线的款式键覆盖（delta），可为空字典。</summary>
    public IReadOnlyDictionary<string, ChannelBinding> Overrides { get; }

    /// <summary>该机型的款式键表（可为 overlay 合并后结果）。</summary>
    public IReadOnlyDictionary<string, ChannelBinding> Channels { get; }

    /// <summary>机型是否显式声明了某款式键（区分"未声明"与"声明为 none"，后者按硬件无效处理）。</summary>
    public bool TryGetChannel(string feature, out ChannelBinding binding)
    {
        // Assigned first because an out parameter must be set before the null-feature early
        // return.
        binding = null!;
        if (feature == null) return false;
        return Channels.TryGetValue(feature, out binding!);
    }

    /// <summary>机型将某款式键声明为 none ⇒ 该硬件在本机无效。</summary>
    public bool IsNone(string feature) => TryGetChannel(feature, out var b) && b.IsNone;

    /// <summary>overlay 合并：override 未显式声明的参数落回 profile 基线。</summary>
    public static ChannelBinding? Merge(ChannelBinding? profileBinding, ChannelBinding? overridden)
    {
        // There is nothing to overlay when either side is null, the override is none, or
        // DeclaredAsString is set. In those cases the override comes back unchanged, and it is
        // null when it was null.
        if (profileBinding == null || overridden == null || overridden.IsNone || overridden.DeclaredAsString) return overridden;
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in profileBinding.Parameters) p[kv.Key] = kv.Value;
        // Example: profile {a=1, b=2} and override {b=3} yield {a=1, b=3}, bound to the override's
        // channel.
        foreach (var kv in overridden.Parameters) p[kv.Key] = kv.Value;   // override 的声明优先
        return new ChannelBinding(overridden.Channel, new ReadOnlyDictionary<string, string>(p), false);
    }

    /// <summary>
    /// 按 manifest 的声明给出某项能力的执行决策：
    /// 未声明 ⇒ NotDeclared；声明为 none ⇒ Absent（fail-safe，绝不假装生效）；
    /// 声明的通道在支持列表中 ⇒ Supported，否则 UnsupportedChannel。
    /// </summary>
    public ChannelDecision Decide(string feature, params string[] supportedChannels)
    {
        if (!TryGetChannel(feature, out var b)) return new ChannelDecision(ChannelDecisionKind.NotDeclared, Id);
        if (b.IsNone) return new ChannelDecision(ChannelDecisionKind.Absent, Id);
        // Channel names compare case-insensitively, and a null list means no channel counts as
        // supported.
        if (supportedChannels != null)
            foreach (var c in supportedChannels)
                if (string.Equals(b.Channel, c, StringComparison.OrdinalIgnoreCase))
                    return new ChannelDecision(ChannelDecisionKind.Supported, $"{Id}:{b.Channel}");
        return new ChannelDecision(ChannelDecisionKind.UnsupportedChannel, $"{Id}:{b.Channel}");
    }

    /// <summary>诊断投影：Id[profile] 后按键排序列出全部款式键绑定。</summary>
    public override string ToString()
    {
        // Sorting the rendered key=value strings makes the text independent of dictionary order.
        var ch = Channels.Select(kv => kv.Key + "=" + kv.Value).ToList();
        ch.Sort(StringComparer.Ordinal);
        return Id + "[" + (Profile ?? "-") + "] " + string.Join(" ", ch);
    }
}
