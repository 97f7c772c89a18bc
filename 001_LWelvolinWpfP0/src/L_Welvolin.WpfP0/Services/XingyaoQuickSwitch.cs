using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 星耀 14（P916F）的键盘类快捷开关（Win 键锁 / Fn 锁 / Copilot 键锁 / 触控板）：经本地 WMAA（PMC2）读写。
/// 状态字按位：bit0 Win 键锁、bit1 Fn 锁、bit2 Copilot 键锁、bit3 触控板开；写入参数为（位号 &lt;&lt; 8）| 开关。
/// </summary>
internal static class XingyaoQuickSwitch
{
    private const uint PmcQuickRead = 0x0401;
    private const uint PmcQuickWrite = 0x0402;
    private static readonly string[] Keys = ["winkey", "fnkey", "copilot", "touchpad"];

    internal static bool IsApplicable(WelvolinHw? hw) => XingyaoPerformanceMode.IsApplicable(hw);

    internal static bool TryGet(string key, out bool on, out string detail)
    {
        on = false;
        int bit = Bit(key, out detail);
        if (bit < 0 || !WpfBackend.XingyaoPmc(PmcQuickRead, 0, out uint state, out detail)) return false;
        on = (state & (1u << bit)) != 0;
        return true;
    }

    internal static bool TrySet(string key, bool on, out string detail)
    {
        int bit = Bit(key, out detail);
        return bit >= 0 && WpfBackend.XingyaoPmc(PmcQuickWrite, ((uint)bit << 8) | (on ? 1u : 0u), out _, out detail);
    }

    private static int Bit(string key, out string detail)
    {
        int bit = Array.FindIndex(Keys, k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        detail = bit < 0 ? "星耀没有快捷开关 " + key : "";
        return bit;
    }
}
