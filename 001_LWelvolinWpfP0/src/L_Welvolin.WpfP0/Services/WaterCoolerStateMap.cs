namespace L_Welvolin.WpfP0.Services;

/// <summary>水冷的控制路线：GCU（MI_MtFan）受控、厂商 BLE 直连、系统蓝牙已连但只观察、无。</summary>
internal enum LiquidCoolingControlRoute
{
    /// <summary>
    /// None is the default value (0) for an uninitialised route.
    /// </summary>
    None,
    LegacyWmiMtFan,
    ManufacturerBle,
    SystemBluetoothObserved,
}

/// <summary>
/// 水冷档位 ↔ 设备状态：泵 0/1/2 = 静音/平衡/极速（占空比 45/60/90%，泵电压 7V/8V/11V），
/// 风扇 0..3 = 40/50/60/90%；曲线模式占固定档之后的那一格。
/// </summary>
internal static class WaterCoolerStateMap
{
    /// <summary>泵电压码（帧里的字节）：11V=0，12V=1，7V=2，8V=3。</summary>
    internal static readonly (int Duty, int Voltage)[] Pump = { (45, 2), (60, 3), (90, 0) };

    /// <summary>
    /// This table is indexed by fan profile 0..3.
    /// </summary>
    internal static readonly int[] FanDuties = { 40, 50, 60, 90 };

    /// <summary>曲线控制中的风扇档（UI 锁在「自定义曲线」）。</summary>
    internal const int CurveFanProfile = 4;
}
