using System.Collections.Concurrent;
using System.Text.Json;
using CalleVel.Contracts;

namespace CalleVel.Hardware;

/// <summary>GCU 状态主题与字段：每个属性读对应 <c>xxx/Status</c> 主题最近一次上报的字段；未上报给 -1 / false / null。</summary>
internal sealed partial class WelvolinHw
{
    internal const string FanTopic = "Fan/Status";
    internal const string PerfTopic = "Performance/Status";
    internal const string GpuTopic = "GPU/Status";
    internal const string BatteryTopic = "Battery/Status";
    internal const string DisplayTopic = "Display/Status";
    internal const string QuickTopic = "QuickSwitch/Status";
    internal const string SystemTopic = "SystemInfo/Status";
    internal const string LiquidTopic = "LiquidCooling/Status";
    internal const string KeyboardTopic = "Keyboard/Status";
    internal const string LightbarTopic = "HidLightbar/Status";
    internal const string LogoTopic = "HidLightbar_Logo/Status";
    internal const string HingeTopic = "HidLightbar_Hinge/Status";
    internal const string SyncTopic = "HidLightbar_Sync/Status";

    internal static readonly string[] StatusTopics =
    [
        SystemTopic, FanTopic, PerfTopic, GpuTopic, BatteryTopic, DisplayTopic, QuickTopic, LiquidTopic,
        KeyboardTopic, LightbarTopic, LogoTopic, HingeTopic, SyncTopic,
    ];

    private readonly Lazy<Gpu.DgpuGenerationKind> _dgpuGeneration = new(() =>
    {
        try { return Gpu.GpuGenerationProvider.Current().Generation; }
        catch { return Gpu.DgpuGenerationKind.Unknown; }
    });

    // ── 后端 / 平台 ──
    internal bool UsesObtaza { get; private set; }
    internal bool UsesLegacyMifs { get; private set; }
    internal ObtazaWmi? ObtazaWmi { get; private set; }
    internal bool NucLocalReady { get; private set; }
    internal bool XingyaoLocalReady { get; private set; }

    internal void MarkNucLocalReady()
    {
        if (NucLocalReady) return;
        NucLocalReady = true;
        Interlocked.Increment(ref _generation);
        Logger.WriteLine("[gcu] NUC/UMI 本地后端就绪");
    }

    internal void MarkXingyaoLocalReady()
    {
        XingyaoLocalReady = true;
        Interlocked.Increment(ref _generation);
        Logger.WriteLine("[gcu] 星耀 WMAA 本地后端就绪");
    }

    internal WelvolinBackendKind ActiveBackend =>
        IsGcuConnected ? WelvolinBackendKind.WelvolinGcuMqtt
        : UsesObtaza ? WelvolinBackendKind.Obtaza
        : NucLocalReady ? WelvolinBackendKind.NucUmiLocal
        : XingyaoLocalReady ? WelvolinBackendKind.XingyaoPmc
        : GcuEcMode.IsEcMode ? WelvolinBackendKind.TongfangEc
        : UsesLegacyMifs ? WelvolinBackendKind.LegacyMifs
        : WelvolinBackendKind.None;

    internal bool IsNucUmiFamily => Identity?.IsIntelNuc == true;
    internal bool IsUmiMachine => Identity?.IsUmi == true;
    internal bool IsNucOnly => IsNucUmiFamily && !IsUmiMachine;
    internal bool IsIntelNucMachine => IsNucOnly;
    internal bool IsTongfangFamily => Identity?.TongfangFamily == true;
    internal bool WujieSmuApu => Identity?.WujieApu == true;
    internal bool SmuCustomApu => !WujieSmuApu && IsAmdPlatformForLimits && !HasDiscreteGpu;
    internal Gpu.DgpuGenerationKind DgpuGeneration => _dgpuGeneration.Value;
    internal bool IsObtaza30Series => UsesObtaza && DgpuGeneration == Gpu.DgpuGenerationKind.Gen30;
    internal bool IsAmdPlatformForLimits => AmdPlatformReported ?? Capabilities.AmdPlatform;
    internal bool UsesAmdPowerFields => IsAmdPlatformForLimits;

    // ── GCU 上报的身份与能力位（null = GCU 尚未给出该字段）──
    internal string? BiosProjectId => Field(SystemTopic, "BiosProjectId") is null ? null : Str(SystemTopic, "BiosProjectId");
    internal bool? OverclockMenuSupport => Tri(SystemTopic, "OverclockMenuSupport");
    internal bool? WhisperModeSupport => Tri(SystemTopic, "WhisperModeSupport");
    internal bool? LchwocSupportReported => Tri(SystemTopic, "LchwocSupport");
    internal bool? DgpuDirectStatusSupport => Tri(SystemTopic, "DgpuDirectStatusSupport");
    internal bool? IgpuOnlyStatusSupport => Tri(SystemTopic, "IgpuOnlyStatusSupport");

    /// <summary>仅集显能力有 GCU 实时上报作证（注册表能力位只说明厂商自报过）。</summary>
    internal bool HasReliableIgpuOnlyCapability => IgpuOnlyStatusSupport == true;
    internal bool? IgpuSwitchBlocked => Tri(SystemTopic, "IgpuSwitchBlocked");
    internal bool? LightbarLogoSupport => Tri(SystemTopic, "LightbarLogoSupport");
    internal bool? LightbarBaseSupport => Tri(SystemTopic, "LightbarBaseSupport");
    internal bool? LightbarNewLogoSupport => Tri(SystemTopic, "LightbarNewLogoSupport");
    internal bool? LightbarMbLogoSupport => Tri(SystemTopic, "LightbarMbLogoSupport");
    internal bool? LightbarHingeSupport => Tri(SystemTopic, "LightbarHingeSupport");
    internal bool? MbaLogoSupport => Tri(SystemTopic, "MbaLogoSupport");
    internal bool? LocalDimmingSupport => Tri(SystemTopic, "LocalDimmingSupport");
    internal bool? LcdOverdriveSupport => Tri(SystemTopic, "LcdOverdriveSupport");
    internal bool? AmdPlatformReported => Tri(SystemTopic, "AmdPlatform");

    // ── 风扇 ──
    internal int CpuTemp => Int(FanTopic, "CpuTemp");
    internal int GpuTemp => Int(FanTopic, "GpuTemp");
    internal int CpuFanRpm => Int(FanTopic, "CpuFanSpeed");
    internal int GpuFanRpm => Int(FanTopic, "GpuFanSpeed");
    internal int CpuFanDuty => Int(FanTopic, "CpuFanDuty");
    internal int GpuFanDuty => Int(FanTopic, "GpuFanDuty");
    internal bool FanBoost => Bool(FanTopic, "FanBoost");
    internal bool FanRespective => Bool(FanTopic, "FanRespective");
    internal bool SupportsFanRespective => Field(FanTopic, "FanRespective") != null;
    internal byte[] CpuCurveDuty => Bytes(FanTopic, "CpuCurveDuty");
    internal byte[] CpuCurveUpT => Bytes(FanTopic, "CpuCurveUpT");
    internal byte[] GpuCurveDuty => Bytes(FanTopic, "GpuCurveDuty");
    internal byte[] GpuCurveUpT => Bytes(FanTopic, "GpuCurveUpT");
    internal bool FanStatusSeen => Seen(FanTopic);
    /// <summary>宝龙达 EC 风扇写入已实测通过（fan_ec_verified.cfg）。</summary>
    internal bool FanCurveVerified => UsesObtaza && FanEcVerifyStore.Load(IsObtaza30Series);
    internal bool FanCurveSeen => Field(FanTopic, "CpuCurveDuty") != null;
    /// <summary>只有 GCU 报了 CPU 曲线却没报 GPU 曲线时才是 false。</summary>
    internal bool SupportsGpuFanCurve => !FanCurveSeen || Field(FanTopic, "GpuCurveDuty") != null;
    internal int FanRpmPercentDisplayMax => UsesObtaza
        ? ObtazaProfile.FanPercentDenominatorRpmFor(DgpuGeneration)
        : Int(FanTopic, "FanMaxSpeed", 0);
    internal bool IsFanInfoFresh(long maxAgeMs) => AgeMs(FanTopic) <= maxAgeMs;

    // ── 性能档 ──
    internal int OperatingMode => Int(PerfTopic, "OperatingMode");
    internal int CustomProfileIndex => Int(PerfTopic, "CustomProfileIndex");
    internal string ProfileName => Str(PerfTopic, "ProfileName");
    internal int Pl1 => Int(PerfTopic, "PL1");
    internal int Pl2 => Int(PerfTopic, "PL2");
    internal int Pl4 => Int(PerfTopic, "PL4");
    internal int TccOffset => Int(PerfTopic, "CpuTccOffset");
    internal int TccTarget => Int(PerfTopic, "CpuTccOffset");
    internal int GpuTgp => Int(PerfTopic, "GpuConfigurableTGPTarget");
    internal int GpuTgpMinimum => Int(PerfTopic, "GpuConfigurableTGPMin", 0);
    internal int GpuTgpMaximum => Int(PerfTopic, "GpuConfigurableTGPMax", 0);
    internal bool GpuTgpAdjustable => GpuTgpMaximum > GpuTgpMinimum;
    internal bool LchwocEnable => Bool(PerfTopic, "LchwocEnable");
    internal bool OcSwitch => Bool(PerfTopic, "OverClockingSwitch");
    internal int GpuCoreClockOffset => Int(PerfTopic, "GpuCoreClockOffsetOC", 0);
    internal int GpuMemClockOffset => Int(PerfTopic, "GpuMemoryClockOffsetOC", 0);
    internal int GpuCoreOffsetMinimum => Int(PerfTopic, "GpuCoreClockOffsetMin", 0);
    internal int GpuCoreOffsetMaximum => Int(PerfTopic, "GpuCoreClockOffsetMax", 0);
    internal int GpuMemoryOffsetMinimum => Int(PerfTopic, "GpuMemoryClockOffsetMin", 0);
    internal int GpuMemoryOffsetMaximum => Int(PerfTopic, "GpuMemoryClockOffsetMax", 0);
    internal int EffectiveGpuCoreClockOffset => OcSwitch ? GpuCoreClockOffset : 0;
    internal int EffectiveGpuMemoryClockOffset => OcSwitch ? GpuMemClockOffset : 0;
    internal bool GcuGpuOverclockAvailable => IsGcuConnected && Field(PerfTopic, "OverClockingSwitch") != null;
    internal bool SupportsGpuOverclock => OverclockMenuSupport ?? Capabilities.OverclockSettings;

    // ── 显卡 ──
    internal int GpuMode => Int(GpuTopic, "GpuMode");
    /// <summary>集显直连省电模式：0=开，1=关，3=自动，-1=未知（同 <see cref="IgpuOnlySaveModeDecision"/>）。</summary>
    internal int IgpuOnlySaveMode => Int(GpuTopic, "IGpuOnlySaveMode");
    internal bool DgpuEverPresent { get; private set; }
    internal bool HasDiscreteGpu => Capabilities.NvidiaGpu || DgpuEverPresent;
    /// <summary>GCU 报过显卡状态、却从没见过独显在位 ⇒ 隐藏 GPU 读数行。</summary>
    internal bool GpuRowHiddenByGcuReports => IsGcuConnected && Seen(GpuTopic) && !HasDiscreteGpu;
    internal bool CanOfferGpuModeSwitch =>
        Capabilities.DgpuDirect || Capabilities.IgpuOnly || DgpuDirectStatusSupport == true || IgpuOnlyStatusSupport == true;

    /// <summary>同界面编号：0 = 核显直连（省电），1 = 混合，2 = 独显直连；宝龙达经 VDisplay 切混合/独显。</summary>
    internal bool CanSwitchGpuMode(int mode) => mode switch
    {
        0 => (IgpuOnlyStatusSupport ?? Capabilities.IgpuOnly) && IgpuSwitchBlocked != true,
        1 => UsesObtaza || CanOfferGpuModeSwitch,
        2 => UsesObtaza || (DgpuDirectStatusSupport ?? Capabilities.DgpuDirect),
        _ => false,
    };

    // ── 电池 / USB 充电 ──
    internal int BatteryProtection => Int(BatteryTopic, "BatteryProtection");
    internal int BatteryPercent => Int(BatteryTopic, "BatteryPercent");
    internal bool IsAC => Bool(BatteryTopic, "IsAC");
    internal int BatteryCycleCount => Int(BatteryTopic, "CycleCount");
    internal string BatteryCapacityText => Str(BatteryTopic, "Capacity");
    internal bool BatteryAbnormal => Bool(BatteryTopic, "Abnormal");
    internal bool UsbCharger => Bool(BatteryTopic, "UsbCharger");
    internal bool UsbChargerSeen => Field(BatteryTopic, "UsbCharger") != null;

    // ── 屏幕 ──
    internal int[] HzList => Ints(DisplayTopic, "HzList");
    internal int CurrentHz => Int(DisplayTopic, "CurrentHz");
    internal int DcHz => Int(DisplayTopic, "DC_HZ");
    internal bool DcHzSeen => Field(DisplayTopic, "DC_HZ") != null;
    internal bool SupportsDisplayRefresh => Capabilities.DisplayRefresh || HzList.Length > 1;
    internal bool LocalDimmingSeen => Field(DisplayTopic, "LocalDimming") != null;
    internal bool LcdOverdrive => Bool(DisplayTopic, "LcdOverdrive");
    internal bool LcdOverdriveSeen => Field(DisplayTopic, "LcdOverdrive") != null;
    internal bool SupportsLcdOverdrive => LcdOverdriveSupport ?? Capabilities.LcdOverdrive;
    internal int? MqttColorCalibrationLevel => Field(DisplayTopic, "ColorCalibrationLevel") is null ? null : Int(DisplayTopic, "ColorCalibrationLevel");
    internal bool ColorCalibrationSeen => MqttColorCalibrationLevel.HasValue;
    internal bool ColorCalibrationModeSeen => Field(DisplayTopic, "ColorCalibrationMode") != null;
    /// <summary>GCU 上报的当前校色档（ColorCalibrationLevel 是面板支持的最高档）。</summary>
    internal int ColorCalibrationMode => Int(DisplayTopic, "ColorCalibrationMode");
    internal bool SupportsColorCalibration => Capabilities.ColorCalibration || ColorCalibrationSeen;
    internal string DisplayEffectMode => Str(DisplayTopic, "DisplayEffectMode");
    internal bool DisplayEffectOn => Bool(DisplayTopic, "DisplayEffectSwitch");
    internal bool AutoRefreshRate => Bool(DisplayTopic, "AutoRefreshRate");

    /// <summary>GCU 上报的屏幕效果档位表（档位名 ⇒ 参数）。</summary>
    internal Dictionary<string, DisplayEffectProfile> DisplayEffectProfiles
    {
        get
        {
            var result = new Dictionary<string, DisplayEffectProfile>(StringComparer.OrdinalIgnoreCase);
            if (Field(DisplayTopic, "DisplayEffectProfiles") is not { ValueKind: JsonValueKind.Array } list) return result;
            foreach (var item in list.EnumerateArray())
                if (item.Deserialize<DisplayEffectProfile>() is { Name.Length: > 0 } p) result[p.Name] = p;
            return result;
        }
    }

    // ── 快捷开关（可被本机 EC 路径改写，GCU 推送时覆盖）──
    internal ConcurrentDictionary<string, bool> QuickSwitches { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal bool SupportsQuickSwitch(string key) => Field(QuickTopic, key) != null;

    // ── 键盘 / 灯条 ──
    internal bool KeyboardStatusSeen => Seen(KeyboardTopic);
    internal string KeyboardEffect => LightEffect(KeyboardTopic);
    internal bool KeyboardPower => LightPower(KeyboardTopic);
    internal int KeyboardLight => Int(KeyboardTopic, "light");
    internal int KeyboardBrightness => Int(KeyboardTopic, "brightNess");
    internal int KeyboardSpeed => Int(KeyboardTopic, "speed");
    internal string KeyboardDirection => Str(KeyboardTopic, "direction");
    internal string KeyboardSolution => Str(KeyboardTopic, "solution");
    internal int KbHidMode => Int(KeyboardTopic, "hidMode");
    internal int CloseTimerMinutes => Int(KeyboardTopic, "closeTimer");
    internal int CustomizeKeyboardType => Int(KeyboardTopic, "customizeKeyboardType", 0);
    internal bool LightPower(string statusTopic) => Bool(statusTopic, "power");
    internal string LightEffect(string statusTopic) => Str(statusTopic, "type");
    internal bool LightbarStatusSeen => Seen(LightbarTopic);
    internal bool LogoLightStatusSeen => Seen(LogoTopic);
    internal bool SupportsKeyboard => Capabilities.Keyboard || KeyboardStatusSeen;
    internal bool SupportsLightbar => Capabilities.Lightbar || Capabilities.RgbLightbar || LightbarBaseSupport == true || LightbarStatusSeen;
    internal bool SupportsLogoLight => Capabilities.LogoLight || LightbarLogoSupport == true || LightbarNewLogoSupport == true || LogoLightStatusSeen;
    internal bool SupportsHingeLight => Capabilities.HingeLight || LightbarHingeSupport == true || Seen(HingeTopic);
    internal bool SupportsSyncLight => Capabilities.SyncLight || Seen(SyncTopic);

    /// <summary>灯条状态指纹（type/powerStatus/power/light/brightNess，缺项写 -）；该主题从未上报 ⇒ null。</summary>
    internal string? LightbarStatusFingerprint(string statusTopic)
    {
        if (!Seen(statusTopic)) return null;
        string V(string key) => Field(statusTopic, key) is null ? "-" : Str(statusTopic, key);
        return $"type={V("type")}|powerStatus={V("powerStatus")}|power={V("power")}|light={V("light")}|brightNess={V("brightNess")}";
    }

    // ── 液冷 ──
    internal bool SupportsLiquidCooling => Capabilities.LiquidCooling || Seen(LiquidTopic);
    internal bool LcReportedConnected => Bool(LiquidTopic, "Connected");
    internal bool LcGcuControllable => IsGcuConnected && LcReportedConnected;
    internal bool LcActionSupported => Bool(LiquidTopic, "ActionSupport");
    internal bool LcFanLightingSupported => Bool(LiquidTopic, "FanLightingSupport");
    internal int LcFanControl => Int(LiquidTopic, "FanControl");
    internal int LcPumpControl => Int(LiquidTopic, "PumpControl");
    internal bool LcAutoMode => Bool(LiquidTopic, "AutoMode");
    internal int LcHeadLightMode => Int(LiquidTopic, "HeadLightMode");
    internal int LcFanLightMode => Int(LiquidTopic, "FanLightMode");
    internal int LcLedRed => Int(LiquidTopic, "LedRed");
    internal int LcLedGreen => Int(LiquidTopic, "LedGreen");
    internal int LcLedBlue => Int(LiquidTopic, "LedBlue");
    internal bool LcLightingStatusSeen => Field(LiquidTopic, "HeadLightMode") != null;
    internal string[] LcDeviceMacs => Field(LiquidTopic, "DeviceMacs") is { ValueKind: JsonValueKind.Array } macs
        ? macs.EnumerateArray().Select(m => m.ToString()).ToArray()
        : [];
    internal bool IsLcStatusFresh(TimeSpan maxAge) => AgeMs(LiquidTopic) <= maxAge.TotalMilliseconds;
}
