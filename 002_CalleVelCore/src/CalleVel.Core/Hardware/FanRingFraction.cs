namespace CalleVel.Hardware;

/// <summary>
/// 风扇环/条的物理映射：**0% 就是 0%，不留垫底**。
/// </summary>
internal static class FanRingFraction
{
    /// <param name="dutyPercent">风扇 Duty%（0～100）。</param>
    /// <returns>占圆环的比例；0%（含无效值）返回 null。</returns>
    internal static double? FromDuty(int dutyPercent)
    {
        if (dutyPercent <= 0) return null;          // 未知/真停：不画
        // Anything at or above 100 fills the whole ring; for example, 45 gives 0.45.
        return dutyPercent >= 100 ? 1.0 : dutyPercent / 100.0;
    }
}
