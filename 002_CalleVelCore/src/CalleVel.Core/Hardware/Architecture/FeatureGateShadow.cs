using System.Collections.Concurrent;

namespace CalleVel.Hardware.Architecture;

/// <summary>门控影子：消费点把旧判据与功能门判定并排记下（按调用点保留最后一次），不同则留日志，供诊断对比。</summary>
internal static class FeatureGateShadow
{
    private static readonly ConcurrentDictionary<string, string> Last = new(StringComparer.Ordinal);

    internal static void LogFeature(FeatureId feature, WelvolinHw? hw, bool legacySupport, string callSite, string kind)
    {
        try
        {
            var decision = FeatureGate.Get(feature, hw!);
            bool routed = FeatureGate.Resolve(decision, legacySupport);
            var key = callSite + "/" + kind + "/" + feature;
            var text = $"旧判据={legacySupport} · 门={decision.State}/{decision.Channel} ⇒ {routed}" + (routed == legacySupport ? "" : " ⚠️ 不一致");
            Last[key] = text;
            Logger.WriteLineIfChanged("gate-shadow:" + key, "[gate-shadow] " + key + "：" + text + " · " + decision.Reason);
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("gate-shadow-error", "[gate-shadow] 影子对比失败：" + ex.Message);
        }
    }

    internal static void LogKeyboardLight(WelvolinHw? hw, bool legacySupport, string callSite, string kind)
        => LogFeature(FeatureId.KeyboardLight, hw, legacySupport, callSite, kind);

    internal static void LogLogoLight(WelvolinHw? hw, bool legacySupport, string callSite, string kind)
        => LogFeature(FeatureId.LogoLight, hw, legacySupport, callSite, kind);

    internal static string Describe(WelvolinHw? hw)
    {
        if (Last.IsEmpty) return hw == null ? "(诊断进程未挂载硬件，无运行期记录)" : "(本次运行尚无记录)";
        return string.Join(" | ", Last.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "：" + kv.Value));
    }
}
