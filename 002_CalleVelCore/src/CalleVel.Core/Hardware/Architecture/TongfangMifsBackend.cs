/*
 * Declares features for the older MIFS backend, which has no GCU connection check and routes
 * vendor features through ACPI/WMI. Logo, local dimming, LCD overdrive, fan boost, fan curve and
 * charge limit are fixed as Unsupported, and display effect, colour calibration, refresh rate and
 * performance mode use local channels. The remaining lighting and GPU/performance features depend
 * on single probe flags, with local USB/EC evidence preferred for the lightbar and keyboard. The
 * finished map is passed through DeclarationGate.Wrap before it is returned.
 */
using System.Collections.Generic;
using CalleVel.Hardware;

namespace CalleVel.Hardware.Architecture;

internal sealed class TongfangMifsBackend : IBackendModule
{
    public BackendKind Kind => BackendKind.TongfangMifs;
    public string DisplayName => "TongfangMIFS";

    /// <summary>
    /// Builds the same 21 feature ids as the GCU backend so callers see one key set from either
    /// backend. The facts argument is not read here.
    /// </summary>
    public BackendFeatureDeclaration Declare(MachineFacts facts, FeatureProbe probe)
    {
        // The logo light is Unsupported whatever the probe or the user logo-channel setting says.
        var logoLight = new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None, "老 MIFS 后端没有 Logo 下发路径");

        // Local EC lightbar evidence wins and selects LocalHid. Otherwise any one of the
        // capability flag, the seen status or LightbarMbLogoSupport == true selects AcpiWmi, and
        // the evidence array holds the same two keys whichever flag matched.
        var lightbar = probe.EcLightbarEvidence == true
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid, "本地灯带证据", ["usb:IteLightingLocal.HasLightbar"])
            : probe.LightbarCapability || probe.LightbarSeen || probe.LightbarMbLogoSupport == true
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "能力位或状态上报灯带", ["registry:Capabilities.Lightbar", "gcu:LightbarStatusSeen"])
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "灯带证据未采集，回退旧判据");


        // This one instance is also stored under LcdOverdrive, so both features report the same
        // reason text.
        var localDimming = new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None, "老 MIFS 后端没有 OEM 显示能力通道");
        var displayEffect = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local, "本地软件色彩增强（Win32 gamma/矩阵）", ["win32:gamma"]);
        var colorCalibration = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local, "本地 ICC 校色（Windows 颜色管理）", ["win:icc"]);
        // Fan curve and charge limit reuse this exact declaration object, so all three share one
        // reason and availability.
        var fanBoost = new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None, "老 MIFS 没有该下发通道");
        var fanCurve = fanBoost;
        var chargeLimit = fanBoost;
        // Performance mode is always Supported here, but on the Local channel, whereas the GCU
        // backend puts it on Gcu.
        var performanceMode = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local, "老 MIFS 内置性能档", ["wmi:MICommonInterface.Mode"]);
        var refreshRate = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local, "Windows 显示通道", ["win32:EnumDisplaySettings"]);
        // Same flag checks as the GCU backend, but positive results name AcpiWmi as the channel.
        var gpuModeSwitch = probe.GpuModeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "能力位上报显卡模式", ["registry:Capabilities.DgpuDirect"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报显卡模式");
        var gpuHotSwap = probe.GpuHotSwapCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "能力位上报免重启热切换", ["registry:Capabilities.GpuHotSwap"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报免重启热切换");
        var igpuOnly = probe.IgpuOnlyCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "能力位上报仅集显输出", ["registry:Capabilities.IgpuOnly"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报仅集显输出");
        var performanceProfile = probe.ProfileAvailableCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "能力位上报自定义档", ["registry:Capabilities.ProfileAvailable"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报自定义档");
        var turboMode = probe.TurboModeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "能力位上报涡轮档", ["registry:Capabilities.TurboMode"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报涡轮档");
        var silentTurbo = probe.SilentTurboAvailability switch
        {
            FeatureAvailability.Supported => new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "能力位三态=支持", ["registry:Capabilities.SilentTurboAvailability"]),
            FeatureAvailability.Unsupported => new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None, "能力位三态=不支持"),
            _ => new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位三态未采集"),
        };
        // Local USB/EC keyboard evidence takes priority. Otherwise the registry Keyboard flag
        // alone decides, since there is no GCU connection to check.
        var keyboardLight = probe.EcKeyboardEvidence == true
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid, "本地 USB/EC 键盘灯证据", ["usb:IteLightingLocal.HasKeyboard"])
            : probe.KeyboardCapability
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "能力位上报键盘灯", ["registry:Capabilities.Keyboard"])
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "键盘灯证据未采集");
        // Hinge and sync lights depend only on their capability flags, and their evidence keys
        // come from the registry rather than the GCU keys used by the other backend.
        var hingeLight = probe.HingeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "能力位上报铰链灯", ["registry:Capabilities.HingeLight"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报铰链灯");
        var syncLight = probe.SyncCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "能力位上报同步灯", ["registry:Capabilities.SyncLight"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报同步灯");
        var perfTuning = probe.PerfTuningCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "能力位上报 CPU 调优/风扇设置", ["registry:Capabilities.CpuPerformanceTuning+FanSettings"])
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报 CPU 调优/风扇设置");

        // LcdOverdrive is mapped to the localDimming declaration rather than to a separate one.
        return DeclarationGate.Wrap(new BackendFeatureDeclaration(Kind,new Dictionary<FeatureId, FeatureDeclaration>
        {
            [FeatureId.LogoLight] = logoLight,
            [FeatureId.Lightbar] = lightbar,
            [FeatureId.LocalDimming] = localDimming,
            [FeatureId.LcdOverdrive] = localDimming,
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
            [FeatureId.KeyboardLight] = keyboardLight,
            [FeatureId.HingeLight] = hingeLight,
            [FeatureId.SyncLight] = syncLight,
        }));
    }
}
