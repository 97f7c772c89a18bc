namespace CalleVel.Hardware.Architecture;

/// <summary>
/// 星耀后端（Kind = <c>XingyaoPmc</c>）：性能档与限充走本地 WMAA（ACPI WMI）PMC2，
/// 灯光与显卡类仅凭能力位/状态上报声明；证据不足的能力一律 UNKNOWN 或不声明。
/// </summary>
internal sealed class XingyaoPmcBackend : IBackendModule
{
    public BackendKind Kind => BackendKind.XingyaoPmc;
    public string DisplayName => "XingyaoPMC";

    public BackendFeatureDeclaration Declare(MachineFacts facts, FeatureProbe probe)
    {
        static FeatureDeclaration ByCapability(bool reported, string what, string source) => reported
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "能力位上报" + what, source)
            : new FeatureDeclaration(FeatureAvailability.Unknown, BackendChannel.None, "能力位未上报" + what);

        var keyboard = probe.EcKeyboardEvidence == true
            ? new FeatureDeclaration(FeatureAvailability.Supported, BackendChannel.LocalHid, "本地 USB/EC 键盘灯证据", "usb:IteLightingLocal.HasKeyboard")
            : ByCapability(probe.KeyboardCapability, "键盘灯", "registry:Capabilities.Keyboard");

        return DeclarationGate.Wrap(new BackendFeatureDeclaration(Kind, new Dictionary<FeatureId, FeatureDeclaration>
        {
            [FeatureId.LogoLight] = ByCapability(probe.LogoLightCapability || probe.LogoLightSeen, " Logo 灯", "registry:Capabilities.LogoLight"),
            [FeatureId.Lightbar] = ByCapability(probe.LightbarCapability || probe.LightbarSeen, "灯带", "registry:Capabilities.Lightbar"),
            [FeatureId.KeyboardLight] = keyboard,
            [FeatureId.HingeLight] = ByCapability(probe.HingeCapability, "铰链灯", "registry:Capabilities.HingeLight"),
            [FeatureId.SyncLight] = ByCapability(probe.SyncCapability, "同步灯", "registry:Capabilities.SyncLight"),
            [FeatureId.DisplayEffect] = new(FeatureAvailability.Supported, BackendChannel.Local, "本地软件色彩增强（Win32 gamma/矩阵）", "win32:gamma"),
            [FeatureId.ColorCalibration] = new(FeatureAvailability.Supported, BackendChannel.Local, "本地 ICC 校色（Windows 颜色管理）", "win:icc"),
            [FeatureId.RefreshRate] = new(FeatureAvailability.Supported, BackendChannel.Local, "Windows 显示通道", "win32:EnumDisplaySettings"),
            [FeatureId.PerformanceMode] = new(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "星耀 WMAA 性能档", "wmi:WMAA.VisualMode"),
            [FeatureId.ChargeLimit] = new(FeatureAvailability.Supported, BackendChannel.AcpiWmi, "星耀 PMC2 限充", "wmi:WMAA.PMC2"),
            [FeatureId.ControlModeSwitch] = new(FeatureAvailability.Unsupported, BackendChannel.None, "星耀不走 GCU 服务"),
            [FeatureId.GpuModeSwitch] = ByCapability(probe.GpuModeCapability, "显卡模式", "registry:Capabilities.DgpuDirect"),
            [FeatureId.GpuHotSwap] = ByCapability(probe.GpuHotSwapCapability, "免重启热切换", "registry:Capabilities.GpuHotSwap"),
            [FeatureId.IgpuOnly] = ByCapability(probe.IgpuOnlyCapability, "仅集显输出", "registry:Capabilities.IgpuOnly"),
            [FeatureId.PerfTuning] = ByCapability(probe.PerfTuningCapability, " CPU 调优/风扇设置", "registry:Capabilities.CpuPerformanceTuning+FanSettings"),
            [FeatureId.PerformanceProfile] = ByCapability(probe.ProfileAvailableCapability, "自定义档", "registry:Capabilities.ProfileAvailable"),
            [FeatureId.TurboMode] = ByCapability(probe.TurboModeCapability, "涡轮档", "registry:Capabilities.TurboMode"),
        }));
    }
}
