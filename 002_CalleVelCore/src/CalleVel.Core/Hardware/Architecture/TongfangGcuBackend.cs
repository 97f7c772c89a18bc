/*
 * Turns the results of a hardware probe into a fixed table of feature declarations for machines
 * whose features are driven through the GCU channel. Each feature records whether it is supported,
 * which channel would carry it, a short reason, and the evidence keys behind the choice. Most
 * features depend on whether the GCU is connected plus one or more capability or status flags from
 * the probe. A few use a local channel whatever the GCU state. The logo light also honours a user
 * setting read from the local ITE lighting state before any probe flag is consulted.
 */
using System.Collections.Generic;
using CalleVel.Hardware;

namespace CalleVel.Hardware.Architecture;

/// <summary>
/// Stateless backend module: every call to Declare builds fresh declarations from its arguments and
/// the logo override, so it can be called again after a new probe.
/// </summary>
internal sealed class TongfangGcuBackend : IBackendModule
{
    public BackendKind Kind => BackendKind.TongfangGcu;
    public string DisplayName => "TongfangGCU";

    /// <summary>
    /// Builds each of the 21 feature declarations in turn and then collects them into one map keyed
    /// by feature id. Several features share the same pattern: a disconnected GCU gives Unknown on
    /// channel None, a positive signal gives Supported on Gcu, and no signal gives Unknown again
    /// with a different reason.
    /// </summary>
    public BackendFeatureDeclaration Declare(MachineFacts facts, FeatureProbe probe)
    {
        // The user override is checked before GcuConnected, so a value of 1 (LocalHid) or 2 (Ec)
        // yields Supported even with no GCU attached. Any other value falls through to the
        // probe-based branches below.
        var logoLightOverride = IteLightingLocal.LogoChannelOverride;
        FeatureDeclaration logoLight;
        if (logoLightOverride == 1)
        {
            logoLight = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid, "用户指定 USB Logo 通道", ["settings:logo_channel=usb"]);
        }
        else if (logoLightOverride == 2)
        {
            logoLight = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Ec, "用户指定 A 面 EC Logo", ["settings:logo_channel=ec"]);
        }
        else if (!probe.GcuConnected)
        {
            logoLight = new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "GCU 未连接");
        }
        else if (probe.IteCapability is { } ite && (ite.LetteringLogo || ite.Logo))
        {
            logoLight = ite.LetteringLogo
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid, "独立 USB Logo（字母形）", ["usb:IteCapability.LetteringLogo"])
                : new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid, "独立 USB Logo（旧通道）", ["usb:IteCapability.Logo"]);
        }
        else if (probe.MbaLogoSupport == true)
        {
            logoLight = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "A 面 EC Logo（与灯带同一路）", ["registry:OEM.GamingCenter2.Support.MBALogo"]);
        }
        else
        {
            // Collects whatever GCU or registry hints exist. With only LogoLightSeen set, the
            // result is Supported on Gcu with the single key gcu:LogoLightStatusSeen, and the
            // standalone-logo reason is used because LightbarMbLogoSupport is not true.
            var logoLightEvidence = new List<string>();
            if (probe.LogoLightCapability) logoLightEvidence.Add("registry:Capabilities.LogoLight");
            if (probe.LogoLightSeen) logoLightEvidence.Add("gcu:LogoLightStatusSeen");
            if (probe.LightbarMbLogoSupport == true) logoLightEvidence.Add("gcu:LightbarMbLogoSupport");
            logoLight = logoLightEvidence.Count == 0
                ? new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "GCU 已连接但未上报 Logo 证据")
                : new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu,
                    probe.LightbarMbLogoSupport == true ? "与灯带同一路的 Logo" : "独立 Logo（GCU 上报）",
                    logoLightEvidence.ToArray());
        }

        FeatureDeclaration lightbar;
        // Either the registry capability or an observed lightbar status is enough to mark the
        // lightbar as Supported, and both keys are listed when both are present.
        if (!probe.GcuConnected)
        {
            lightbar = new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "GCU 未连接");
        }
        else
        {
            var evidence = new List<string>();
            if (probe.LightbarCapability) evidence.Add("registry:Capabilities.Lightbar");
            if (probe.LightbarSeen) evidence.Add("gcu:LightbarStatusSeen");
            lightbar = evidence.Count > 0
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "GCU 上报灯带证据", evidence.ToArray())
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "GCU 已连接但未上报灯带证据");
        }
        // Hinge and sync lights need both a connected GCU and the capability flag. The Unknown
        // reason tells the two failure cases apart by the connection state alone.
        var hingeLight = probe.GcuConnected && probe.HingeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "GCU 上报铰链灯能力", ["gcu:HingeSupport", "gcu:LightbarStatusType", "bios:ProjectId"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, probe.GcuConnected ? "GCU 未上报铰链灯能力" : "GCU 未连接");
        var syncLight = probe.GcuConnected && probe.SyncCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "GCU 上报同步灯带能力", ["gcu:SyncStatusType", "gcu:LightbarStatusType", "bios:ProjectId"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, probe.GcuConnected ? "GCU 未上报同步灯带能力" : "GCU 未连接");
        // Local USB/EC keyboard evidence is tested first and wins over the GCU path even when the
        // GCU is disconnected. Only without it do the connection and the Keyboard capability
        // decide.
        var keyboardLight = probe.EcKeyboardEvidence == true
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid, "本地 USB/EC 键盘灯证据", ["usb:IteLightingLocal.HasKeyboard"])
            : probe.GcuConnected && probe.KeyboardCapability
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "GCU 键盘通道可用", ["registry:Capabilities.Keyboard"])
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, probe.GcuConnected ? "GCU 未上报键盘能力" : "GCU 未连接");

        FeatureDeclaration localDimming;
        if (!probe.GcuConnected)
        {
            localDimming = new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "GCU 未连接");
        }
        else if (probe.LocalDimmingSupport is false && !probe.LocalDimmingCapability)
        {
            localDimming = new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None, "GCU 明确不支持分区背光");
        }
        else
        {
            var evidence = new List<string>();
            if (probe.LocalDimmingSupport == true) evidence.Add("gcu:LocalDimmingSupport");
            // A registry capability counts as evidence only when the GCU has not explicitly denied
            // the feature; a null support value still lets it count.
            if (probe.LocalDimmingCapability && probe.LocalDimmingSupport != false) evidence.Add("registry:Capabilities.LocalDimming");
            localDimming = evidence.Count > 0
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "GCU 上报分区背光能力", evidence.ToArray())
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "GCU 未上报分区背光能力");
        }

        FeatureDeclaration lcdOverdrive;
        if (!probe.GcuConnected)
        {
            lcdOverdrive = new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "GCU 未连接");
        }
        else if (probe.LcdOverdriveSupport is false)
        {
            lcdOverdrive = new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None, "GCU 明确不支持 LCD Overdrive");
        }
        else
        {
            var evidence = new List<string>();
            if (probe.LcdOverdriveSupport == true) evidence.Add("gcu:LcdOverdriveSupport");
            if (probe.LcdOverdriveCapability) evidence.Add("registry:Capabilities.LcdOverdrive");
            if (probe.LcdOverdriveSeen) evidence.Add("gcu:LcdOverdriveStatusSeen");
            lcdOverdrive = evidence.Count > 0
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "GCU 上报 LCD Overdrive 能力", evidence.ToArray())
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "GCU 未上报 LCD Overdrive 能力");
        }

        // 未上报档位表则走本地软件色彩增强
        var displayEffect = probe.GcuConnected && probe.DisplayEffectProfile
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "GCU 提供显示效果 Profile", ["gcu:DisplayEffectProfiles"])
            : new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local, probe.GcuConnected ? "GCU 未提供档位表，走本地软件色彩增强" : "GCU 未连接，走本地软件色彩增强", ["win32:gamma"]);
        // With no GCU, colour calibration falls back to local ICC and stays Supported. With a GCU
        // connected but no capability or seen flag it becomes Unknown instead, so connecting the
        // GCU can lower the result.
        FeatureDeclaration colorCalibration;
        if (!probe.GcuConnected)
        {
            colorCalibration = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local, "GCU 未连接，走本地 ICC 校色", ["win:icc"]);
        }
        else
        {
            var evidence = new List<string>();
            if (probe.ColorCalibrationCapability) evidence.Add("registry:Capabilities.ColorCalibration");
            if (probe.ColorCalibrationSeen) evidence.Add("gcu:ColorCalibrationSeen");
            colorCalibration = evidence.Count > 0
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "GCU 上报校色能力", evidence.ToArray())
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "GCU 未上报校色能力");
        }
        // Refresh rate never depends on the probe and always uses the local Windows display
        // channel.
        var refreshRate = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local, "Windows 显示通道", ["win32:EnumDisplaySettings"]);
        // Fan curve, fan boost and charge limit are gated only on the GCU connection, with no
        // capability flag consulted.
        var fanCurve = probe.GcuConnected
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "GCU 风扇曲线通道", ["gcu:FanCurve"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "GCU 未连接");
        var fanBoost = probe.GcuConnected
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "GCU 强冷通道", ["gcu:FanBoost"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "GCU 未连接");
        var chargeLimit = probe.GcuConnected
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "GCU 限充通道", ["gcu:ChargeLimit"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "GCU 未连接");
        // Performance mode is declared Supported on Gcu unconditionally, including when
        // GcuConnected is false.
        var performanceMode = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "GCU 性能档通道", ["gcu:OperatingMode"]);

        // These capability-bit features read only their registry flag and are not gated on
        // GcuConnected, so they can be Supported on Gcu while the GCU is disconnected.
        var gpuModeSwitch = probe.GpuModeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "能力位上报显卡模式", ["registry:Capabilities.DgpuDirect"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报显卡模式");
        var gpuHotSwap = probe.GpuHotSwapCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "能力位上报免重启热切换", ["registry:Capabilities.GpuHotSwap"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报免重启热切换");
        var igpuOnly = probe.IgpuOnlyCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "能力位上报仅集显输出", ["registry:Capabilities.IgpuOnly"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报仅集显输出");
        var performanceProfile = probe.ProfileAvailableCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "能力位上报自定义档", ["registry:Capabilities.ProfileAvailable"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报自定义档");
        var turboMode = probe.TurboModeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "能力位上报涡轮档", ["registry:Capabilities.TurboMode"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报涡轮档");
        // Passes the probe's tri-state through. Supported and Unsupported map directly, and any
        // other value is reported as Unknown.
        var silentTurbo = probe.SilentTurboAvailability switch
        {
            FeatureAvailability.Supported => new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "能力位三态=支持", ["registry:Capabilities.SilentTurboAvailability"]),
            FeatureAvailability.Unsupported => new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None, "能力位三态=不支持"),
            _ => new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位三态未采集"),
        };
        var perfTuning = probe.PerfTuningCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Gcu, "能力位上报 CPU 调优/风扇设置", ["registry:Capabilities.CpuPerformanceTuning+FanSettings"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报 CPU 调优/风扇设置");
        // The indexer initializer assigns each key in turn, so a repeated key would overwrite the
        // earlier entry instead of throwing.
        var declarations = new Dictionary<FeatureId, FeatureDeclaration>
        {
            [FeatureId.LogoLight] = logoLight,
            [FeatureId.Lightbar] = lightbar,
            [FeatureId.HingeLight] = hingeLight,
            [FeatureId.SyncLight] = syncLight,
            [FeatureId.KeyboardLight] = keyboardLight,
            [FeatureId.LocalDimming] = localDimming,
            [FeatureId.LcdOverdrive] = lcdOverdrive,
            [FeatureId.DisplayEffect] = displayEffect,
            [FeatureId.ColorCalibration] = colorCalibration,
            [FeatureId.FanCurve] = fanCurve,
            [FeatureId.FanBoost] = fanBoost,
            [FeatureId.ChargeLimit] = chargeLimit,
            [FeatureId.PerformanceMode] = performanceMode,
            [FeatureId.RefreshRate] = refreshRate,
            [FeatureId.GpuModeSwitch] = gpuModeSwitch,
            [FeatureId.GpuHotSwap] = gpuHotSwap,
            [FeatureId.IgpuOnly] = igpuOnly,
            [FeatureId.PerformanceProfile] = performanceProfile,
            [FeatureId.TurboMode] = turboMode,
            [FeatureId.SilentTurbo] = silentTurbo,
            [FeatureId.PerfTuning] = perfTuning,
        };

        // The map is returned as built, without going through DeclarationGate.Wrap.
        return new BackendFeatureDeclaration(Kind,declarations);
    }
}
