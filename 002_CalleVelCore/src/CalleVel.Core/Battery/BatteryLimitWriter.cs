using CalleVel.Hardware;

namespace CalleVel.Battery;

/// <summary>
/// 宝龙达板载桥（EC 电池命令邮箱）写充电阈值：0x814F=停充、0x8150=起充，0x8149 命令（15 自定义 / 13 充满），
/// 再写 0x8148 触发脉冲让固件执行。板号不在白名单时不碰 EC（0 读 0 写）。
/// </summary>
internal static class BatteryLimitWriter
{
    private const byte CommandFull = 13;
    private const byte CommandCustom = 15;

    internal static bool TryEnable(int low, int high, bool allowBridge, out string detail)
    {
        if (low < 1 || high > 100 || low >= high)
        {
            detail = $"充电阈值无效（起充 {low}% · 停充 {high}%）";
            return false;
        }
        if (!BridgeAllowed(allowBridge, "battery-limit", out detail)) return false;
        bool ok = EcPortIo.TryWriteBatteryByte(EcPortIo.BatteryHighParamRegister, (byte)high, out int highBack)
                  & EcPortIo.TryWriteBatteryByte(EcPortIo.BatteryLowParamRegister, (byte)low, out int lowBack);
        detail = $"板载桥 停充 {high}%（回读 {highBack}）· 起充 {low}%（回读 {lowBack}）" + (ok ? "" : " ⇒ 写入失败");
        return ok && Send(CommandCustom, ref detail);
    }

    internal static bool TryDisable(out string detail)
    {
        if (!BridgeAllowed(true, "battery-limit", out detail)) return false;
        detail = "板载桥 恢复充满";
        return Send(CommandFull, ref detail);
    }

    /// <summary>读板载桥现值：停充、起充与模式寄存器 0x83C0（0x48 = 阈值生效）；非白名单板子直接返回 false。</summary>
    internal static bool TryReadState(out int high, out int low, out int mode, out string detail)
    {
        high = low = mode = -1;
        if (!BatteryLimitPlatform.IsObtazaMachine())
        {
            detail = "非宝龙达板号，未读取";
            return false;
        }
        bool ok = EcPortIo.TryReadByteStable(EcPortIo.BatteryHighParamRegister, out high, out string highNote)
                  & EcPortIo.TryReadByteStable(EcPortIo.BatteryLowParamRegister, out low, out string lowNote)
                  & EcPortIo.TryReadByteStable(EcPortIo.BatteryModeRegister, out mode, out string modeNote);
        detail = $"停充 {highNote} · 起充 {lowNote} · 模式 {modeNote}";
        return ok;
    }

    private static bool BridgeAllowed(bool allowBridge, string command, out string detail)
    {
        detail = "";
        if (!allowBridge)
        {
            detail = "调用方未允许走板载桥";
            return false;
        }
        if (BatteryLimitPlatform.IsObtazaMachine()) return true;
        BatteryLimitPlatform.LogRejected(command);
        detail = "非宝龙达板号，板载桥未写入";
        return false;
    }

    private static bool Send(byte command, ref string detail)
    {
        bool ok = EcPortIo.TryWriteBatteryByte(EcPortIo.BatteryCommandRegister, command, out int commandBack)
                  && EcPortIo.TryWriteBatteryTriggerPulse(out _);
        detail += $" · 命令 {command}（回读 {commandBack}）" + (ok ? "" : " ⇒ 写入失败");
        Logger.WriteLine("[battery-limit] " + detail);
        return ok;
    }
}

/// <summary>充电阈值面板（起充/停充两格）只在板级白名单机型上出现。</summary>
internal static class BatteryLimitPanel
{
    internal static bool IsSupportedBoard(WelvolinHw? hw) => hw?.UsesObtaza == true || BatteryLimitPlatform.IsObtazaMachine();
}
