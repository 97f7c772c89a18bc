namespace CalleVel.Hardware.Architecture;

/// <summary>功能门判定的功能项。</summary>
internal enum FeatureId
{
    ChargeLimit,
    KeyboardLight,
    FanCurve,
    FanBoost,
    LogoLight,
    Lightbar,
    PerformanceMode,
    HingeLight,
    SyncLight,
    LocalDimming,
    LcdOverdrive,
    DisplayEffect,
    ColorCalibration,
    RefreshRate,
    GpuModeSwitch,
    GpuHotSwap,
    IgpuOnly,
    PerformanceProfile,
    TurboMode,
    SilentTurbo,
    PerfTuning,
    ControlModeSwitch,
}

/// <summary>实际承载功能的后端模块。</summary>
internal enum BackendKind { None, TongfangGcu, TongfangEc, TongfangMifs, ObtazaWmi, NucUmiLocal, XingyaoPmc }

/// <summary>功能下发走的通道。</summary>
internal enum BackendChannel { None, Gcu, Ec, EcWmi, AcpiWmi, WmiMailbox, Local, LocalEc, LocalHid, IteRgb }

/// <summary>后端模块：按机型事实与探针给出各功能的声明。</summary>
internal interface IBackendModule
{
    BackendKind Kind { get; }
    string DisplayName { get; }
    BackendFeatureDeclaration Declare(MachineFacts facts, FeatureProbe probe);
}
