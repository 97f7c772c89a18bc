/*
 * Builds the feature table for NUC and UMI machines from the machine facts and the probe results,
 * with one FeatureDeclaration per feature id. Logo, lightbar and keyboard light are checked
 * against evidence in a fixed order of strength. Panel features are always declared Unsupported.
 * Display colour, calibration, fan, charge, performance mode and refresh rate are always Supported
 * on the Local channel. GPU and performance entries follow their capability bits, and each falls
 * back to Unknown when its bit is off. Nothing is kept between calls: each call builds fresh
 * declarations and returns whatever DeclarationGate.Wrap makes of the table.
 */
namespace CalleVel.Hardware.Architecture;

/// <summary>
/// <para>
///   NUC/UMI 机型的本地后端（Kind = <c>NucUmiLocal</c>）：灯光走本地 HID，
///   风扇表、强冷、限充与性能档走本地通道，不提供 OEM 面板能力（分区背光 / LCD Overdrive）。
/// </para>
/// <para>
///   证据不足的能力一律声明为 UNKNOWN。
/// </para>
/// </summary>
internal sealed class NucUmiLocalBackend : IBackendModule
{
    /// <summary>
    /// The same Kind value is passed into the returned BackendFeatureDeclaration, so the table is
    /// tagged with this backend.
    /// </summary>
    public BackendKind Kind => BackendKind.NucUmiLocal;

    public string DisplayName => "NucUmiLocal";

    /// <summary>
    /// Only facts.Identity and fields of probe are read. Every entry that does not depend on them
    /// is a constant declaration, rebuilt on each call.
    /// </summary>
    public BackendFeatureDeclaration Declare(MachineFacts facts, FeatureProbe probe)
    {
        // Logo：本地证据优先；其次 MBlogoSupport（与灯带同一路）；再次能力位或状态上报
        FeatureDeclaration logo;
        // The comparisons with == true treat null (evidence not collected) the same as false. For
        // example, EcLogoEvidence null with LightbarMbLogoSupport true gives Supported with the
        // "gcu:MBlogoSupport" reason. Only the first matching branch counts, so a weaker source is
        // never listed once a stronger one has matched.
        if (probe.EcLogoEvidence == true)
            logo = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "本地独立 Logo 证据", "usb:IteLightingLocal.HasUsbLogo");
        else if (probe.LightbarMbLogoSupport == true)
            logo = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "与灯带同一路的 Logo", "gcu:MBlogoSupport");
        else if (probe.LogoLightCapability || probe.LogoLightSeen)
            logo = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "独立 Logo（能力位或状态上报）",
                "registry:Capabilities.LogoLight", "gcu:LogoLightStatusSeen");
        else
            logo = new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "Logo 证据未采集");

        // 灯带：能力位、状态上报或机型身份任一成立即走本地 HID
        FeatureDeclaration lightbar;
        // Unlike the logo chain, every source that holds is recorded rather than only the first.
        // For example, a capability bit and a seen status together give two reasons on one
        // Supported declaration.
        var lbReasons = new List<string>();
        if (probe.LightbarCapability) lbReasons.Add("registry:Capabilities.Lightbar");
        if (probe.LightbarSeen) lbReasons.Add("gcu:LightbarStatusSeen");
        // The null-conditional makes a missing Identity count as neither NUC nor UMI. In that case
        // the lightbar depends only on the two probe flags.
        if (facts.Identity?.IsIntelNuc == true || facts.Identity?.IsUmi == true) lbReasons.Add("identity:NucUmiLocal");
        // The lightbar is Unknown only when none of the three sources holds, so an identity match
        // by itself is enough for Supported.
        lightbar = lbReasons.Count > 0
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "NUC/UMI 灯带走本地 HID",
                lbReasons.ToArray())
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None,
                "NUC/UMI 灯带证据未采集，回退旧判据");

        // 面板功能：NUC/UMI 后端无此通道
        var panelUnsupported = new FeatureDeclaration(FeatureAvailability.Unsupported,
            BackendChannel.None, "NUC/UMI 没有 OEM 显示能力通道");
        // From here through refresh, the declarations ignore probe and facts entirely and are
        // always Supported.
        var displayEffect = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
            "本地软件色彩增强（Win32 gamma/矩阵）",
            "win32:gamma");
        var colorCalibration = new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.Local,
            "本地 ICC 校色（Windows 颜色管理）", "win:icc");
        // The evidence strings on these entries are labels that are passed into each declaration
        // as given; nothing here reads the hardware.
        var fanCurve = new FeatureDeclaration(FeatureAvailability.Supported,
            BackendChannel.Local, "NUC/UMI 本地风扇表",
            "ec:FanTable");
        var fanBoost = new FeatureDeclaration(FeatureAvailability.Supported,
            BackendChannel.Local, "NUC/UMI 本地强冷",
            "ec:0x751");
        var chargeLimit = new FeatureDeclaration(FeatureAvailability.Supported,
            BackendChannel.Local, "NUC/UMI 本地限充",
            "acpi:NucBatteryMode");
        var perfMode = new FeatureDeclaration(FeatureAvailability.Supported,
            BackendChannel.Local,
            "NUC/UMI 本地性能档",
            "acpi:NucPerformanceMode");
        var refresh = new FeatureDeclaration(FeatureAvailability.Supported,
            BackendChannel.Local, "Windows 显示通道",
            "win32:EnumDisplaySettings");

        // 显卡类：仅凭能力位声明
        FeatureDeclaration gpuMode = probe.GpuModeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "能力位上报显卡模式",
                "registry:Capabilities.DgpuDirect")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报显卡模式");
        FeatureDeclaration gpuHotSwap = probe.GpuHotSwapCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "能力位上报免重启热切换",
                "registry:Capabilities.GpuHotSwap")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报免重启热切换");
        FeatureDeclaration igpuOnly = probe.IgpuOnlyCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "能力位上报仅集显输出",
                "registry:Capabilities.IgpuOnly")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报仅集显输出");

        // 性能类能力位就是声明本身：本后端无 EC 证据源
        FeatureDeclaration perfTuning = probe.PerfTuningCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "能力位上报 CPU 调优/风扇设置",
                "registry:Capabilities.CpuPerformanceTuning+FanSettings")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报 CPU 调优/风扇设置");
        FeatureDeclaration profileSlot = probe.ProfileAvailableCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "能力位上报自定义档",
                "registry:Capabilities.ProfileAvailable")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报自定义档");
        FeatureDeclaration turbo = probe.TurboModeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "能力位上报涡轮档",
                "registry:Capabilities.TurboMode")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报涡轮档");
        // This is a three-way mapping of the probe's own availability. Unsupported and Supported
        // carry over, and any other value, such as Unknown, becomes Unknown with channel None.
        FeatureDeclaration silentTurbo = probe.SilentTurboAvailability == FeatureAvailability.Unsupported
            ? new FeatureDeclaration(FeatureAvailability.Unsupported, BackendChannel.None, "能力位三态=不支持")
            : (probe.SilentTurboAvailability == FeatureAvailability.Supported
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                    "能力位三态=支持",
                    "registry:Capabilities.SilentTurboAvailability")
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位三态未采集"));

        // 键盘灯：本地证据优先，其次能力位；铰链/同步灯只看能力位
        FeatureDeclaration keyboard = probe.EcKeyboardEvidence == true
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "本地 USB/EC 键盘灯证据",
                "usb:IteLightingLocal.HasKeyboard")
            : (probe.KeyboardCapability
                ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                    "能力位上报键盘灯",
                    "registry:Capabilities.Keyboard")
                : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "键盘灯证据未采集"));
        // The keyboard entry above checks local USB/EC evidence before the capability bit. Hinge
        // and sync look at their capability bit alone, so with the bit off they stay Unknown
        // rather than Unsupported.
        FeatureDeclaration hinge = probe.HingeCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid, "能力位上报铰链灯",
                "registry:Capabilities.HingeLight")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报铰链灯");
        FeatureDeclaration sync = probe.SyncCapability
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid,
                "能力位上报同步灯",
                "registry:Capabilities.SyncLight")
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报同步灯");

        // The index initializer sets entries through the dictionary indexer, so a repeated key
        // would silently overwrite the earlier one instead of throwing. LocalDimming and
        // LcdOverdrive share the same panelUnsupported instance. The table holds 21 keys, the same
        // set that the Tongfang backend fills.
        return DeclarationGate.Wrap(new BackendFeatureDeclaration(Kind,
            new Dictionary<FeatureId, FeatureDeclaration>
            {
                [FeatureId.LogoLight] = logo,
                [FeatureId.Lightbar] = lightbar,
                [FeatureId.LocalDimming] = panelUnsupported,
                [FeatureId.LcdOverdrive] = panelUnsupported,
                [FeatureId.DisplayEffect] = displayEffect,
                [FeatureId.ColorCalibration] = colorCalibration,
                [FeatureId.FanCurve] = fanCurve, [FeatureId.FanBoost] = fanBoost,
                [FeatureId.ChargeLimit] = chargeLimit,
                [FeatureId.PerformanceMode] = perfMode,
                [FeatureId.RefreshRate] = refresh,
                [FeatureId.GpuModeSwitch] = gpuMode,
                [FeatureId.GpuHotSwap] = gpuHotSwap,
                [FeatureId.IgpuOnly] = igpuOnly,
                [FeatureId.PerformanceProfile] = profileSlot,
                [FeatureId.TurboMode] = turbo,
                [FeatureId.SilentTurbo] = silentTurbo,
                [FeatureId.PerfTuning] = perfTuning,
                [FeatureId.KeyboardLight] = keyboard,
                [FeatureId.HingeLight] = hinge,
                [FeatureId.SyncLight] = sync,
            }));
    }
}
