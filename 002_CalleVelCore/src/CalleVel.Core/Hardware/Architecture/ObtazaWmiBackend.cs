/*
 * Builds this backend's declaration for 22 features from the FeatureProbe snapshot. Ten features
 * get fixed declarations without consulting the probe. The rest take the strongest evidence in a
 * fixed order: local USB/EC evidence first, then WMI mailbox capability bits or observed status.
 * They fall back to Unknown rather than Unsupported when nothing was collected; SilentTurbo alone
 * can be probe-declared Unsupported. Declare applies no manifest gating itself;
 * DeclarationGate.Wrap does that on a returned record.
 */
using System.Collections.Generic;

namespace CalleVel.Hardware.Architecture;

/// <summary>
/// 宝龙达模具后端：按探针与能力位给出各功能的声明。
/// </summary>
internal sealed class ObtazaWmiBackend : IBackendModule
{
    public BackendKind Kind => BackendKind.ObtazaWmi;
    public string DisplayName => "ObtazaWMI";

    public BackendFeatureDeclaration Declare(MachineFacts facts, FeatureProbe probe)
    {
        // Evidence is checked in priority order: local USB logo evidence, then the lightbar's MB
        // logo flag, then the capability bit or seen status. The "== true" tests make null (not
        // collected) behave like false. For example, EcLogoEvidence null with
        // LightbarMbLogoSupport true gives Supported over WmiMailbox with source
        // "gcu:MBlogoSupport".
        var logo = probe.EcLogoEvidence == true
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "本地独立 Logo 证据", new[] { "usb:IteLightingLocal.HasUsbLogo" })
            : probe.LightbarMbLogoSupport == true
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.WmiMailbox,
                    "与灯带同一路的 Logo", new[] { "gcu:MBlogoSupport" })
                : (probe.LogoLightCapability || probe.LogoLightSeen)
                    ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.WmiMailbox,
                        "独立 Logo（能力位或状态上报）",
                        new[] { "registry:Capabilities.LogoLight", "gcu:LogoLightStatusSeen" })
                    : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                        "Logo 证据未采集", new string[0]);

        // Local lightbar evidence wins. Otherwise the capability bit, seen status or MB logo flag
        // each yield WmiMailbox, so one true MB logo flag is enough to mark both Logo and Lightbar
        // Supported.
        var lightbar = probe.EcLightbarEvidence == true
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "本地灯带证据", new[] { "usb:IteLightingLocal.HasLightbar" })
            : (probe.LightbarCapability || probe.LightbarSeen || probe.LightbarMbLogoSupport == true)
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.WmiMailbox,
                    "能力位或状态上报灯带",
                    new[] { "registry:Capabilities.Lightbar", "gcu:LightbarStatusSeen" })
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                    "灯带证据未采集，回退旧判据", new string[0]);

        // The four display features ignore the probe. Only DisplayEffect is Supported, on the
        // Local channel with a Win32 gamma source.
        var localDimming = new FeatureDeclaration(FeatureAvailability.Unsupported,
            BackendChannel.None, "协议没有分区背光功能号", new string[0]);
        var lcdOverdrive = new FeatureDeclaration(FeatureAvailability.Unsupported,
            BackendChannel.None, "协议没有 LCD Overdrive 功能号", new string[0]);
        var displayEffect = new FeatureDeclaration(FeatureAvailability.Supported,
            BackendChannel.Local, "本地软件色彩增强（Win32 gamma/矩阵）",
            new[] { "win32:gamma" });
        var colorCalibration = new FeatureDeclaration(FeatureAvailability.Unsupported,
            BackendChannel.None, "宝龙达无联网校色通道", new string[0]);

        // Fan curve, fan boost, charge limit, performance mode and refresh rate are always
        // Supported here. Fan boost uses the Ec channel and refresh rate uses Local; the rest go
        // through the WMI mailbox.
        var fanCurve = new FeatureDeclaration(FeatureAvailability.Supported,
            BackendChannel.WmiMailbox, "宝龙达软件闭环风扇曲线",
            new[] { "wmi:Obtaza.FanCurve" });
        var fanBoost = new FeatureDeclaration(FeatureAvailability.Supported,
            BackendChannel.Ec, "宝龙达本地 EC 强冷（目标 + 掩码）",
            new[] { "ec:FanTargets+0xB20" });
        var chargeLimit = new FeatureDeclaration(FeatureAvailability.Supported,
            BackendChannel.WmiMailbox, "宝龙达限充通道",
            new[] { "wmi:Obtaza.ChargeLimit" });
        var performanceMode = new FeatureDeclaration(FeatureAvailability.Supported,
            BackendChannel.WmiMailbox, "宝龙达性能档通道",
            new[] { "wmi:Obtaza.OperatingMode" });
        var refreshRate = new FeatureDeclaration(FeatureAvailability.Supported,
            BackendChannel.Local, "Windows 显示通道",
            new[] { "win32:EnumDisplaySettings" });
        // The control-mode switch is always Unsupported. It has no entry in DeclarationGate's map,
        // so the gate never alters it.
        var controlMode = new FeatureDeclaration(FeatureAvailability.Unsupported,
            BackendChannel.None, "宝龙达模具没有 GCU 服务",
            new[] { "wmi:Obtaza.NoGcu" });
        // Each of the three GPU features follows a single capability bit: true gives Supported
        // over WmiMailbox, and false gives Unknown, never Unsupported.
        var gpuMode = probe.GpuModeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.WmiMailbox,
                "能力位上报显卡模式", new[] { "registry:Capabilities.DgpuDirect" })
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "能力位未上报显卡模式", new string[0]);
        var gpuHotSwap = probe.GpuHotSwapCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.WmiMailbox,
                "能力位上报免重启热切换", new[] { "registry:Capabilities.GpuHotSwap" })
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "能力位未上报免重启热切换", new string[0]);
        var igpuOnly = probe.IgpuOnlyCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.WmiMailbox,
                "能力位上报仅集显输出", new[] { "registry:Capabilities.IgpuOnly" })
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "能力位未上报仅集显输出", new string[0]);

        // 以下五项只来自能力位，不由观察字节生成支持声明。
        var perfTuning = probe.PerfTuningCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.WmiMailbox,
                "能力位上报 CPU 调优/风扇设置",
                new[] { "registry:Capabilities.CpuPerformanceTuning+FanSettings" })
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "能力位未上报 CPU 调优/风扇设置", new string[0]);
        // As with perfTuning, a missing bit leaves the custom profile Unknown instead of treating
        // it as proven absent.
        var profile = probe.ProfileAvailableCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.WmiMailbox,
                "能力位上报自定义档", new[] { "registry:Capabilities.ProfileAvailable" })
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "能力位未上报自定义档", new string[0]);
        var turboMode = probe.TurboModeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.WmiMailbox,
                "能力位上报涡轮档", new[] { "registry:Capabilities.TurboMode" })
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "能力位未上报涡轮档", new string[0]);
        // The tri-state maps Unsupported and Supported directly. Any other value, including
        // Unknown, becomes Unknown with no sources.
        var silentTurbo = probe.SilentTurboAvailability switch
        {
            FeatureAvailability.Unsupported => new FeatureDeclaration(FeatureAvailability.Unsupported,
                BackendChannel.None, "能力位三态=不支持", new string[0]),
            FeatureAvailability.Supported => new FeatureDeclaration(FeatureAvailability.Supported,
                BackendChannel.WmiMailbox, "能力位三态=支持",
                new[] { "registry:Capabilities.SilentTurboAvailability" }),
            _ => new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "能力位三态未采集", new string[0])
        };

        // Local keyboard evidence outranks the capability bit. When EcKeyboardEvidence is true the
        // channel is LocalHid even if the Keyboard bit is also set.
        var keyboard = probe.EcKeyboardEvidence == true
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "本地 USB/EC 键盘灯证据", new[] { "usb:IteLightingLocal.HasKeyboard" })
            : probe.KeyboardCapability
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.WmiMailbox,
                    "能力位上报键盘灯", new[] { "registry:Capabilities.Keyboard" })
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                    "键盘灯证据未采集", new string[0]);
        // Hinge and sync lights depend only on their capability bits, with Unknown as the
        // fallback.
        var hinge = probe.HingeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.WmiMailbox,
                "能力位上报铰链灯", new[] { "registry:Capabilities.HingeLight" })
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "能力位未上报铰链灯", new string[0]);
        var sync = probe.SyncCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.WmiMailbox,
                "能力位上报同步灯", new[] { "registry:Capabilities.SyncLight" })
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "能力位未上报同步灯", new string[0]);

        // Returns a new map of all 22 declarations keyed by FeatureId; the dictionary Apply in
        // DeclarationGate keeps exactly these keys when gating.
        return new BackendFeatureDeclaration(Kind, new Dictionary<FeatureId, FeatureDeclaration>
        {
            [FeatureId.LogoLight] = logo,
            [FeatureId.Lightbar] = lightbar,
            [FeatureId.LocalDimming] = localDimming,
            [FeatureId.LcdOverdrive] = lcdOverdrive,
            [FeatureId.DisplayEffect] = displayEffect,
            [FeatureId.ColorCalibration] = colorCalibration,
            [FeatureId.FanCurve] = fanCurve,
            [FeatureId.FanBoost] = fanBoost,
            [FeatureId.ChargeLimit] = chargeLimit,
            [FeatureId.PerformanceMode] = performanceMode,
            [FeatureId.RefreshRate] = refreshRate,
            [FeatureId.ControlModeSwitch] = controlMode,
            [FeatureId.GpuModeSwitch] = gpuMode,
            [FeatureId.GpuHotSwap] = gpuHotSwap,
            [FeatureId.IgpuOnly] = igpuOnly,
            [FeatureId.PerformanceProfile] = profile,
            [FeatureId.TurboMode] = turboMode,
            [FeatureId.SilentTurbo] = silentTurbo,
            [FeatureId.PerfTuning] = perfTuning,
            [FeatureId.KeyboardLight] = keyboard,
            [FeatureId.HingeLight] = hinge,
            [FeatureId.SyncLight] = sync
        });
    }
}
