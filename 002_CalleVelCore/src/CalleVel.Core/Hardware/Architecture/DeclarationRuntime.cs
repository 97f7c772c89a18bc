/*
 * Gates backend feature declarations against the device manifest. Wrap reads the current manifest
 * from DeclarationRuntime and hands the feature map to the dictionary Apply, which rebuilds it
 * entry by entry. The per-feature Apply uses Describe to find the manifest key and media, then
 * asks Manifest.Decide. A Supported declaration becomes Unsupported only when that decision
 * blocks. Every other outcome, and any exception caught in Wrap, leaves the backend's declaration
 * as it was.
 */
using System.Collections.Generic;

namespace CalleVel.Hardware.Architecture;

/// <summary>
/// 把 <see cref="FeatureId"/> 映射到设备声明表的 <c>features</c> 章节。
/// <para>
/// 未登记的功能会被 <see cref="DeclarationGate.Apply(FeatureId, FeatureDeclaration, MachineManifest)"/>
/// 原样放过；判据来自声明表给出的 ChannelDecision。
/// </para>
/// </summary>
internal static class DeclarationGate
{
    /// <summary>
    /// Each entry pairs a feature with its manifest key and the evidence media passed to Decide. A
    /// feature with no entry here, such as ControlModeSwitch, is never gated.
    /// </summary>
    private static readonly (FeatureId Feature, string Key, string[] Media)[] Map =
    {
        (FeatureId.ChargeLimit, "chargeLimit", new[] { "ec" }),
        (FeatureId.KeyboardLight, "keyboardBacklight", new[] { "ec", "ec-white", "gcu" }),
        (FeatureId.FanCurve, "fanCurve", new[] { "ec", "gcu" }),
        (FeatureId.FanBoost, "fanBoost", new[] { "ec", "gcu" }),
        (FeatureId.LogoLight, "logoLight", new[] { "ec", "hid", "mqtt" }),
        (FeatureId.Lightbar, "lightbar", new[] { "umi-hdram", "hid", "ec" }),
        (FeatureId.PerformanceMode, "performanceMode", new[] { "wujie-smu", "wmi-umi", "ec", "gcu" }),
        (FeatureId.HingeLight, "hingeLight", new[] { "ec", "hid", "local" }),
        (FeatureId.SyncLight, "syncLight", new[] { "ec", "hid", "local" }),
        (FeatureId.LocalDimming, "localDimming", new[] { "ec", "hid", "local" }),
        (FeatureId.LcdOverdrive, "lcdOverdrive", new[] { "ec", "hid", "local" }),
        (FeatureId.DisplayEffect, "displayEffect", new[] { "ec", "hid", "local" }),
        (FeatureId.ColorCalibration, "colorCalibration", new[] { "ec", "hid", "local" }),
        (FeatureId.RefreshRate, "refreshRate", new[] { "local", "wmi", "ec" }),
        (FeatureId.GpuModeSwitch, "gpuModeSwitch", new[] { "local", "wmi", "ec" }),
        (FeatureId.GpuHotSwap, "gpuHotSwap", new[] { "local", "wmi", "ec" }),
        (FeatureId.IgpuOnly, "igpuOnly", new[] { "local", "wmi", "ec" }),
        (FeatureId.PerformanceProfile, "performanceProfile", new[] { "local", "ec", "gcu" }),
        (FeatureId.TurboMode, "turboMode", new[] { "local", "ec", "gcu" }),
        (FeatureId.SilentTurbo, "silentTurbo", new[] { "local", "ec", "gcu" }),
        (FeatureId.PerfTuning, "perfTuning", new[] { "local", "ec", "gcu" })
    };

    /// <summary>把机器可读的声明键与证据源一起返回；登记表里没有就是 (null, null)。</summary>
    internal static (string Key, string[] Media) Describe(FeatureId feature)
    {
        // Linear scan where the first matching entry wins, if a feature were ever listed twice.
        for (var i = 0; i < Map.Length; i++)
        {
            if (Map[i].Feature == feature)
            {
                return (Map[i].Key, Map[i].Media);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// 纯函数形态，直接吃声明表，便于脱离宿主验证。
    /// 只有声明表判定阻断时才把 Supported 降为 Unsupported，其余声明原样保留。
    /// </summary>
    internal static Dictionary<FeatureId, FeatureDeclaration> Apply(
        IReadOnlyDictionary<FeatureId, FeatureDeclaration> features, MachineManifest manifest)
    {
        // Builds a new dictionary with the same keys and leaves the caller's map untouched.
        var result = new Dictionary<FeatureId, FeatureDeclaration>(features.Count);
        foreach (var kv in features)
        {
            result[kv.Key] = Apply(kv.Key, kv.Value, manifest);
        }

        return result;
    }

    /// <summary>逐功能门控；非 Supported / 表为空 / 未登记的功能直接原样返回。</summary>
    internal static FeatureDeclaration Apply(
        FeatureId feature, FeatureDeclaration declaration, MachineManifest manifest)
    {
        // Unknown and Unsupported declarations pass through even when the manifest would block, so
        // the gate can only downgrade Supported, never upgrade anything.
        if (manifest == null || declaration == null ||
            declaration.State != FeatureAvailability.Supported)
        {
            return declaration;
        }

        var (key, media) = Describe(feature);
        if (key == null)
        {
            return declaration;
        }

        var decision = manifest.Decide(key, media);
        if (!decision.Blocks)
        {
            return declaration;
        }

        // The source tag is "declaration:" followed by the lowercased name of decision.Kind. The
        // reason text embeds the decision's own ToString, and the channel drops to None.
        var source = "declaration:" + decision.Kind.ToString().ToLowerInvariant();
        return new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None,
            "声明表判定本机型无此功能（" + decision + "）", new[] { source });
    }

    /// <summary>套到后端声明上，返回门控过的新 record；declaration 为 null 时原样返回。</summary>
    internal static BackendFeatureDeclaration Wrap(BackendFeatureDeclaration declaration)
    {
        if (declaration == null)
        {
            return null;
        }

        // The manifest read and the gating both sit inside the try. A failure in either, including
        // a null Features map reaching features.Count, returns the backend's original record.
        try
        {
            var manifest = DeclarationRuntime.Manifest;
            if (manifest == null)
            {
                return declaration;
            }

            // The with-expression copies the record, keeps Kind, and replaces only Features with
            // the gated map.
            return declaration with { Features = Apply(declaration.Features, manifest) };
        }
        catch (System.Exception ex)
        {
            // 任何意外异常都退回原声明，绝不阻断既有行为。
            Logger.WriteLine("[model-manifest] 门控覆盖失败，保持后端原声明：" + ex.Message);
            return declaration;
        }
    }
}
