using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

internal static partial class WpfBackend
{
    /// <summary>\\.\ACPIDriver 能打开（EC 本地模式的读写通道就绪）。</summary>
    internal static bool AcpiDriverAvailable => AcpiDriverEc.IsAvailable();

    /// <summary>快捷开关的后端状态表（GCU 上报 / 本机同步）中的当前值；没有后端或没有该项时为 false。</summary>
    internal static bool TryGetQuickSwitch(string key, out bool on)
    {
        on = false;
        // `on` stays false when the lookup fails. `== true` turns a null table into false.
        return HwOrProgram?.QuickSwitches?.TryGetValue(key, out on) == true;
    }

    /// <summary>系统侧已切换（麦克风静音、触控板…）后把结果同步进快捷开关状态表。</summary>
    internal static bool TrySetQuickSwitch(string key, bool on)
    {
        var switches = HwOrProgram?.QuickSwitches;
        if (switches == null) return false;
        // Writes straight into the backend's table, adding the key if it is absent.
        switches[key] = on;
        return true;
    }

    private static readonly object WaterCoolerGate = new();
    private static WaterCoolerRoutingService? _waterCoolerRouting;

    /// <summary>水冷路由（BLE 优先，其次 GCU；EC 直控没有服务时只走 BLE）：窗口与启动重放共用一个；后端未连接时为 null。</summary>
    internal static WaterCoolerRoutingService? CreateWaterCoolerRouting()
    {
        // Checks Hw only, not the process-level fallback.
        if (Hw is not { } hw) return null;
        // Created once under the lock. Later calls return the cached instance regardless of which
        // backend is attached then.
        lock (WaterCoolerGate) return _waterCoolerRouting ??= new WaterCoolerRoutingService(hw, Service!);
    }
}
