namespace CalleVel.Hardware;

/// <summary>本机型是否在运行期支持名单里：以设备声明表是否登记本机为准。</summary>
internal sealed record SupportDecision(bool IsSupported, string Reason);

internal static class RuntimeModelSupport
{
    internal static SupportDecision Current()
    {
        var manifest = DeclarationRuntime.Manifest;
        return manifest == null
            ? new SupportDecision(false, "声明表未登记本机")
            : new SupportDecision(true, "声明表命中 " + manifest.Id);
    }
}

/// <summary>本机的功能声明矩阵（声明表条目的款式键表；未登记为空）。</summary>
internal sealed record FeatureMatrix(IReadOnlyDictionary<string, ChannelBinding> Features)
{
    internal static FeatureMatrix Current()
        => new(DeclarationRuntime.Manifest?.Channels ?? new Dictionary<string, ChannelBinding>());
}
