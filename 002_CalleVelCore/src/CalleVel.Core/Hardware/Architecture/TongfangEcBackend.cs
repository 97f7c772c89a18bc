/*
 * Builds the feature table for Tongfang EC machines from probe results alone; the facts argument
 * is never read. Lighting features follow a layered precedence. First comes a user-chosen logo
 * channel (logo only), then a connected GCU, which forces Unknown, then the ITE capability bytes,
 * then local EC evidence. Last come registry or GCU hints, which can only yield Unknown.
 * Unsupported is reached when local evidence is explicitly false and no hints remain. Panel
 * features map the EC tri-state evidence directly. Colour, fan, charge, performance mode and
 * refresh are always Supported. The profile slot also depends on GcuEcExperimental.Enabled, so two
 * values outside probe can change the result for the same probe.
 */
namespace CalleVel.Hardware.Architecture;

/// <summary>
/// <para>
///   Tongfang EC 机型后端（Kind = <c>TongfangEc</c>）：灯光优先依据 ITE 能力字节，
///   GCU 已连接时灯光能力一律 UNKNOWN；显示、风扇、电池与性能档走 EC/本地通道。
/// </para>
/// <para>
///   证据不足的能力一律声明为 UNKNOWN。
/// </para>
/// </summary>
internal sealed class TongfangEcBackend : IBackendModule
{
    /// <summary>
    /// This Kind tags the returned table.
    /// </summary>
    public BackendKind Kind => BackendKind.TongfangEc;

    public string DisplayName => "TongfangEC";

    /// <summary>
    /// The only inputs are probe, IteLightingLocal.LogoChannelOverride and
    /// GcuEcExperimental.Enabled; facts is unused.
    /// </summary>
    public BackendFeatureDeclaration Declare(MachineFacts facts, FeatureProbe probe)
    {
        // Logo：用户指定通道 > GCU 已连接（UNKNOWN）> ITE 能力字节 > MBALogo > 其余证据
        FeatureDeclaration logo;
        // The override is read once and checked before everything else, including GcuConnected. A
        // value of 1 selects USB over LocalHid and 2 selects EC. Any other value, such as 0 or 3,
        // falls through to the probe-based checks.
        int logoOverride = IteLightingLocal.LogoChannelOverride;
        if (logoOverride == 1)
            logo = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "用户指定 USB Logo 通道", "settings:logo_channel=usb");
        else if (logoOverride == 2)
            logo = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Ec,
                "用户指定 A 面 EC Logo", "settings:logo_channel=ec");
        else if (probe.GcuConnected)
            logo = new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "GCU 已连接，EC 路未接管");
        else if (probe.IteCapability is { } logoCap && (logoCap.LetteringLogo || logoCap.Logo))
        {
            // LetteringLogo is tested first, so when both bits are set the lettering label and
            // evidence win over the older Logo bit.
            if (logoCap.LetteringLogo)
                logo = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                    "独立 USB Logo（字母形）", "usb:IteCapability.LetteringLogo");
            else
                logo = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                    "独立 USB Logo（旧通道）", "usb:IteCapability.Logo");
        }
        else if (probe.MbaLogoSupport == true)
            logo = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Ec,
                "A 面 EC Logo（与灯带同一路）", "registry:OEM.GamingCenter2.Support.MBALogo");
        else
        {
            // 本地证据明确为 false 且没有其他报文时按不支持判
            var reasons = new System.Collections.Generic.List<string>();
            // These hints were enough for Supported in the NUC backend, but here they only ever
            // lead to Unknown, because none of them is a local confirmation.
            if (probe.LogoLightSeen) reasons.Add("gcu:LogoLightStatusSeen");
            if (probe.LightbarMbLogoSupport == true) reasons.Add("gcu:LightbarMbLogoSupport");
            if (probe.LogoLightCapability) reasons.Add("registry:Capabilities.LogoLight");
            // Unsupported needs EcLogoEvidence to be exactly false and no hints at all. For
            // example, false with LogoLightSeen true gives Unknown with one reason, and null with
            // no hints gives Unknown with no reasons.
            if (probe.EcLogoEvidence == false && reasons.Count == 0)
                logo = new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None,
                    "本地无 Logo 灯通道", "usb:IteLightingLocal.HasUsbLogo");
            else
                logo = reasons.Count > 0
                    ? new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                        "仅有能力位/GCU 报文，未本地确认", reasons.ToArray())
                    : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                        "本地 EC 证据未采集或无证据");
        }

        // 灯带：GCU 已连接（UNKNOWN）> ITE 能力字节 > 本地证据 > 其余证据
        FeatureDeclaration lightbar;
        // A connected GCU outranks the ITE bytes, so the lightbar is Unknown even when capability
        // bytes are present. When the ITE bytes exist, their Lightbar bit alone decides between
        // Supported and Unsupported, and EC evidence is never consulted.
        if (probe.GcuConnected)
            lightbar = new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "GCU 已连接，EC 路未接管");
        else if (probe.IteCapability is { } lcap)
            lightbar = lcap.Lightbar
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                    "ITE 能力字节有灯带通道", "usb:IteCapability")
                : new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None,
                    "ITE 能力字节无灯带通道", "usb:IteCapability");
        else if (probe.EcLightbarEvidence == true)
            lightbar = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "本地 EC 有灯带证据", "usb:IteLightingLocal.HasLightbar");
        else
        {
            var reasons = new System.Collections.Generic.List<string>();
            if (probe.LightbarSeen) reasons.Add("gcu:LightbarStatusSeen");
            if (probe.LightbarCapability) reasons.Add("registry:Capabilities.Lightbar");
            // This is the same rule as for the logo: explicit false local evidence with no hints
            // gives Unsupported, while null evidence or any hint gives Unknown.
            if (probe.EcLightbarEvidence == false && reasons.Count == 0)
                lightbar = new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None,
                    "本地无灯带通道", "usb:IteLightingLocal.HasLightbar");
            else
                lightbar = reasons.Count > 0
                    ? new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                        "仅有能力位/GCU 报文，未本地确认", reasons.ToArray())
                    : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                        "本地 EC 灯带证据未采集或无证据");
        }

        // The keyboard does not check GcuConnected or the ITE bytes. EcKeyboardEvidence is read as
        // a tri-state: true gives Supported, false gives Unsupported, and null defers to the
        // capability bit.
        FeatureDeclaration keyboard;
        if (probe.EcKeyboardEvidence == true)
        {
            // Only the exact string "HidPerKey" selects LocalHid. Every other kind, including
            // null, goes to the Ec channel, and one the switch does not name gets the generic
            // label from the discard arm.
            bool perKey = probe.EcKeyboardKind == "HidPerKey";
            string kbLabel = probe.EcKeyboardKind switch
            {
                "HidPerKey" => "本地单键 RGB 键盘灯通道",
                "EcSingleZone" => "EC 单区键盘灯通道",
                "EcWhite" => "EC 白光键盘灯通道",
                _ => "本地键盘灯通道",
            };
            // The collection expressions pick a one-element evidence array that matches the chosen
            // channel.
            keyboard = new FeatureDeclaration(FeatureAvailability.Supported,
                perKey ? BackendChannel.LocalHid : BackendChannel.Ec,
                kbLabel,
                perKey ? ["usb:IteKeyboard"] : ["ec:0x766"]);
        }
        else if (probe.EcKeyboardEvidence == false)
            keyboard = new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None,
                "EC 无可用键盘灯通道", "ec:0x766");
        else
            keyboard = probe.KeyboardCapability
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                    "EC 本地键盘通道可用", "registry:Capabilities.Keyboard")
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                    "EC 未上报键盘能力");

        // 铰链灯：GCU 已连接（UNKNOWN）> ITE 能力字节 > 能力位
        FeatureDeclaration hinge;
        // Unlike the logo and lightbar, the hinge falls to Unsupported rather than Unknown when
        // there is no evidence. ITE bytes that are present but lack the Hinge bit also give
        // Unsupported, and the capability bit is then ignored.
        if (probe.GcuConnected)
            hinge = new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "GCU 已连接，EC 路未接管");
        else if (probe.IteCapability is { } hcap)
            hinge = hcap.Hinge
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                    "ITE 能力字节有铰链灯通道", "usb:IteCapability")
                : new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None,
                    "ITE 能力字节无铰链灯通道", "usb:IteCapability");
        else if (probe.HingeCapability)
            hinge = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "EC 本地铰链灯通道", "usb:IteLightingLocal.HasHinge");
        else
            hinge = new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None,
                "EC 没有铰链灯通道");

        // Sync skips the ITE bytes. Once GCU is not connected, only the capability bit decides,
        // and a missing bit gives Unsupported.
        FeatureDeclaration sync = probe.GcuConnected
            ? new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "GCU 已连接，EC 路未接管")
            : (probe.SyncCapability
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                    "EC 本地同步灯带通道", "usb:IteLightingLocal.HasHinge")
                : new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None,
                    "EC 没有同步灯带通道"));

        // 面板功能：EC 三态证据直接决定
        FeatureDeclaration localDimming;
        // The nullable EC flag maps one-to-one: true gives Supported over AcpiWmi, false gives
        // Unsupported, and null gives Unknown.
        if (probe.EcLocalDimmingSupport == true)
            localDimming = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi,
                "EC 本地分区背光通道可用", "ec:LocalDimmingSupport");
        else if (probe.EcLocalDimmingSupport == false)
            localDimming = new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None,
                "EC 明确不支持分区背光");
        else
            localDimming = new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "EC 分区背光证据未采集");
        // This uses the same three-way mapping as local dimming, with its own EC flag.
        FeatureDeclaration lcdOverdrive;
        if (probe.EcLcdOverdriveSupport == true)
            lcdOverdrive = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi,
                "EC 本地 LCD Overdrive 通道可用", "ec:LcdOverdriveSupport");
        else if (probe.EcLcdOverdriveSupport == false)
            lcdOverdrive = new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None,
                "EC 明确不支持 LCD Overdrive");
        else
            lcdOverdrive = new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "EC LCD Overdrive 证据未采集");

        // 色彩：Win32 层独立可用
        var displayEffect = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
            "EC 本地软件色彩增强（Win32 gamma/矩阵）",
            "win32:gamma");
        // The colour and calibration entries do not depend on probe and are always Supported on
        // Local.
        var colorCalibration = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
            "EC 本地 ICC 校色（Windows 颜色管理）", "win:icc");
        // 风扇/电池/性能档：EC 本地通道
        var fanCurve = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
            "EC 本地风扇曲线", "ec:FanCurve");
        // Fan boost, charge limit, performance mode and refresh are also unconditional Supported
        // declarations on the Local channel.
        var fanBoost = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
            "EC 本地强冷", "ec:0x751");
        var chargeLimit = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
            "EC 本地限充", "ec:ChargeLimit");
        var perfMode = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
            "EC 本地性能档", "ec:OperatingMode");
        var refresh = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
            "Windows 显示通道", "win32:EnumDisplaySettings");

        // 显卡类：仅凭能力位声明
        FeatureDeclaration gpuMode = probe.GpuModeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
                "能力位上报显卡模式", "registry:Capabilities.DgpuDirect")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报显卡模式");
        // The GPU capability bits follow the same rule as in the NUC backend, but Supported
        // entries here use BackendChannel.Local rather than LocalHid.
        FeatureDeclaration gpuHotSwap = probe.GpuHotSwapCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
                "能力位上报免重启热切换", "registry:Capabilities.GpuHotSwap")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报免重启热切换");
        FeatureDeclaration igpuOnly = probe.IgpuOnlyCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
                "能力位上报仅集显输出", "registry:Capabilities.IgpuOnly")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报仅集显输出");

        // 性能类能力位就是声明本身；自定义档另受 EC 实验门控制
        FeatureDeclaration perfTuning = probe.PerfTuningCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
                "能力位上报 CPU 调优/风扇设置", "registry:Capabilities.CpuPerformanceTuning+FanSettings")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报 CPU 调优/风扇设置");
        // The capability bit is checked first. Without it, GcuEcExperimental.Enabled still gives
        // Supported with "ec:CustomModeFlag" as evidence, and only when both are off is the slot
        // Unknown.
        FeatureDeclaration profileSlot = probe.ProfileAvailableCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
                "能力位上报自定义档",
                "registry:Capabilities.ProfileAvailable")
            : (GcuEcExperimental.Enabled
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
                    "EC 本地自定义槽位", "ec:CustomModeFlag")
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报自定义档"));
        FeatureDeclaration turbo = probe.TurboModeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
                "能力位上报涡轮档", "registry:Capabilities.TurboMode")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报涡轮档");
        // This is the same three-way mapping as the NUC backend, except that Supported uses the
        // Local channel.
        FeatureDeclaration silentTurbo = probe.SilentTurboAvailability == FeatureAvailability.Unsupported
            ? new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None, "能力位三态=不支持")
            : (probe.SilentTurboAvailability == FeatureAvailability.Supported
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
                    "能力位三态=支持", "registry:Capabilities.SilentTurboAvailability")
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位三态未采集"));

        // The table fills the same 21 feature ids as the NUC backend. The indexer initializer
        // means a repeated key would overwrite the earlier entry, and the finished table is passed
        // to DeclarationGate.Wrap, whose result is returned.
        return DeclarationGate.Wrap(new BackendFeatureDeclaration(Kind,
            new Dictionary<FeatureId, FeatureDeclaration>
            {
                [FeatureId.LogoLight] = logo, [FeatureId.Lightbar] = lightbar,
                [FeatureId.KeyboardLight] = keyboard, [FeatureId.HingeLight] = hinge,
                [FeatureId.SyncLight] = sync,
                [FeatureId.LocalDimming] = localDimming, [FeatureId.LcdOverdrive] = lcdOverdrive,
                [FeatureId.DisplayEffect] = displayEffect, [FeatureId.ColorCalibration] = colorCalibration,
                [FeatureId.FanCurve] = fanCurve, [FeatureId.FanBoost] = fanBoost,
                [FeatureId.ChargeLimit] = chargeLimit, [FeatureId.PerformanceMode] = perfMode,
                [FeatureId.RefreshRate] = refresh,
                [FeatureId.GpuModeSwitch] = gpuMode, [FeatureId.GpuHotSwap] = gpuHotSwap,
                [FeatureId.IgpuOnly] = igpuOnly,
                [FeatureId.PerformanceProfile] = profileSlot, [FeatureId.TurboMode] = turbo,
                [FeatureId.SilentTurbo] = silentTurbo, [FeatureId.PerfTuning] = perfTuning,
            }));
    }
}
