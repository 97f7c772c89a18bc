namespace CalleVel.Hardware;

/// <summary>
/// 候选 HID 接口打分：决定灯效写入走哪个接口。纯数值计算，不碰 HID/文件系统。
/// </summary>
internal static class HidKeyboardScoring
{
    // PID 0x6000~0x600B 为逐键矩阵键盘。
    internal const ushort PerKeyKeyboardFirstProductId = 0x6000;
    internal const ushort PerKeyKeyboardLastProductId = 0x600B;
    // PID 0x7000~0x7002 为灯效副接口/电池图标端点，不作为灯效写端点。
    internal static bool IsLightingAuxiliary(ushort productId) =>
        productId is 0x7000 or 0x7001 or 0x7002;
    internal static bool IsPerKeyKeyboard(ushort productId) =>
        productId is >= PerKeyKeyboardFirstProductId and <= PerKeyKeyboardLastProductId;
    /// <summary>
    /// 候选 HID 接口的打分：越高越优先当灯效写端点。
    /// 灯效副接口/电池图标端点（PID 0x7000~0x7002）打 0 分；厂商页（FF03）30 分，否则接口号 1 为 20 分，
    /// 其余 0 分；PID 属逐键范围（6000~600B）再加 10 分；输出报告 65 字节、特性报告 9 字节各加 2 分。
    /// </summary>
    internal static int Score(
        ushort productId,
        ushort usagePage,
        int interfaceNumber,
        ushort outputReportLength,
        ushort featureReportLength)
    {
        if (IsLightingAuxiliary(productId))
            return 0; // 灯效副接口/电池图标端点永远不是灯效写端点
        // The vendor page FF03 outranks interface 1. Anything else scores 0 and returns before the
        // bonuses, so a per-key PID or matching report sizes never lift a non-candidate above
        // zero.
        int score = usagePage == 0xFF03 ? 30 : interfaceNumber == 1 ? 20 : 0;
        if (score == 0)
            return 0;
        // Example: FF03 on PID 0x6005 with a 65-byte output report and a 9-byte feature report
        // scores 30+10+2+2 = 44. Interface 1 on the same device scores 34.
        if (IsPerKeyKeyboard(productId))
            score += 10;
        if (outputReportLength == 65)
            score += 2;
        if (featureReportLength == 9)
            score += 2;
        return score;
    }
}
