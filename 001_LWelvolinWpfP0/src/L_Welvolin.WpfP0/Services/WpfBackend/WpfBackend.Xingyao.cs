using System.Management;
using CalleVel;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 星耀 14（P916F）本地通道：PMC2 命令经 ACPI WMAA（root\WMI:AcpiTest_MULong.GetSetULong）下发，不走同方 EC 地址。
/// Data 高 16 位为命令号、低 16 位为参数；返回值低 16 位为结果，0xFFFF 表示固件拒绝。
/// </summary>
internal static partial class WpfBackend
{
    private const uint PmcChargeRead = 0x0101;
    private const uint PmcChargeWrite = 0x0102;
    private const uint PmcChargeRestore = 0x0103;
    private const uint PmcPerfModeWrite = 0x0201;
    private const uint PmcKeyboardSleep = 0x0301;
    private const uint PmcRejected = 0xFFFF;
    private const uint KeyboardSleepAlwaysOn = 0;
    private const uint KeyboardSleepSeconds = 10;

    internal static bool XingyaoPmc(uint command, uint argument, out uint result, out string detail)
    {
        // `result` stays 0 on every failure path.
        result = 0;
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM AcpiTest_MULong");
            using var instances = searcher.Get();
            // Only the first instance is used. The return inside the loop ends after one call.
            foreach (ManagementObject instance in instances)
            {
                using (instance)
                using (var inParams = instance.GetMethodParameters("GetSetULong"))
                {
                    // Command in the high 16 bits, argument in the low 16. For example 0x0201 with
                    // argument 1 gives 0x02010001.
                    inParams["Data"] = (command << 16) | (argument & 0xFFFF);
                    using var outParams = instance.InvokeMethod("GetSetULong", inParams, null);
                    // Only the low 16 bits are kept. 0xFFFF means the firmware refused.
                    result = Convert.ToUInt32(outParams["Return"]) & 0xFFFF;
                    detail = $"PMC2 0x{command:X4}(0x{argument:X4}) ⇒ 0x{result:X4}";
                    return result != PmcRejected;
                }
            }
            // Reached only when the query returned no instances.
            detail = "AcpiTest_MULong 无实例（WMAA 不可用）";
        }
        catch (Exception ex) { detail = "WMAA 调用失败：" + ex.Message; }
        return false;
    }

    /// <summary>读充电阈值：bit15 启用，bit14-8 上限，bit6-0 下限。</summary>
    internal static bool XingyaoReadChargeLimit(out bool enabled, out int low, out int high, out string detail)
    {
        bool ok = XingyaoPmc(PmcChargeRead, 0, out uint raw, out detail);
        // On failure all outputs are false/0. For example raw 0xD032 gives enabled, high 0x50 =
        // 80, low 0x32 = 50.
        enabled = ok && (raw & 0x8000) != 0;
        high = ok ? (int)((raw >> 8) & 0x7F) : 0;
        low = ok ? (int)(raw & 0x7F) : 0;
        if (ok) detail = $"星耀限充：{(enabled ? "已启用" : "未启用")} · {low}%–{high}% · " + detail;
        return ok;
    }

    internal static bool XingyaoApplyChargeLimit(bool enabled, int low, int high, out string detail)
    {
        // Same layout as the read. Enabled with 50–80 packs to 0xD032. Clamping to 0–100 keeps
        // each value within 7 bits.
        uint arg = (enabled ? 0x8000u : 0) | ((uint)Math.Clamp(high, 0, 100) << 8) | (uint)Math.Clamp(low, 0, 100);
        bool ok = XingyaoPmc(PmcChargeWrite, arg, out _, out detail);
        detail = (ok ? $"星耀限充已写入：{(enabled ? $"{low}%–{high}%" : "关闭")} · " : "星耀限充写入失败 · ") + detail;
        return ok;
    }

    internal static bool XingyaoRestoreChargeLimit(out string detail)
    {
        bool ok = XingyaoPmc(PmcChargeRestore, 0, out _, out detail);
        detail = (ok ? "星耀限充已恢复默认 · " : "星耀限充恢复失败 · ") + detail;
        return ok;
    }

    internal static bool XingyaoReadVisualMode(out int visualMode, out string detail) =>
        XingyaoPerformanceMode.TryReadVisualMode(out visualMode, out detail);

    /// <summary>切星耀性能档（视觉档 0 平衡 / 1 狂暴 / 2 静音）。</summary>
    internal static bool XingyaoApplyVisualMode(int visualMode, out string detail)
    {
        // Out-of-range modes are rejected before any WMI call.
        if (visualMode is < 0 or > 2)
        {
            detail = "星耀只支持平衡/狂暴/静音";
            return false;
        }
        return XingyaoPmc(PmcPerfModeWrite, (uint)visualMode, out _, out detail);
    }

    /// <summary>键盘灯睡眠：常亮或 10 秒无操作后关闭。</summary>
    internal static bool XingyaoSetKeyboardSleepTimeout(bool keepOn, out string detail) =>
        XingyaoPmc(PmcKeyboardSleep, keepOn ? KeyboardSleepAlwaysOn : KeyboardSleepSeconds, out _, out detail);
}
