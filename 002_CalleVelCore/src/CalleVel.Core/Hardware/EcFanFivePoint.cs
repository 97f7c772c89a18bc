namespace CalleVel.Hardware;

/// <summary>
/// 五点风扇协议 —— 固定温度轴上的 5 个占空比寄存器（默认 0x743 起，字节值 = 占空比% × 2）。
/// 声明 fanCurve.fivePoint 缺省时 <see cref="InUse"/> 为 false，调用方走风扇表 —— 不写任何寄存器。
/// </summary>
internal static class EcFanFivePoint
{
    internal const int Count = 5;

    /// <summary>五个点对应的 CPU 温度（℃）。</summary>
    internal static readonly int[] Temperatures = [50, 60, 70, 80, 90];

    internal static bool InUse
        => !string.IsNullOrWhiteSpace(DeclarationRuntime.Param("fanCurve", "fivePoint"));

    internal static int RegisterBase => DeclarationRuntime.RegisterAddress("fanCurve", "fivePoint", 0x743);

    /// <summary>把编辑器曲线（温度轴遇 0xFF 结束）在五个温度上插值，得到五点占空比（0–100）。</summary>
    internal static int[] Sample(byte[] temps, int[] duties)
    {
        int n = 0;
        while (n < temps.Length && n < duties.Length && temps[n] != 0xFF) n++;
        var points = FanCurveEngine.BuildPoints(temps.Take(n).Select(t => (int)t).ToArray(), duties.Take(n).ToArray());
        return Temperatures.Select(t => FanCurveEngine.ResolveRpm(points, t, 0, 100)).ToArray();
    }

    /// <summary>读五点占空比（%）；任一点读不到返 false。</summary>
    internal static bool TryRead(out int[] duties)
    {
        duties = new int[Count];
        for (int i = 0; i < Count; i++)
        {
            if (!AcpiDriverEc.TryReadByte(RegisterBase + i, out byte raw)) return false;
            duties[i] = Math.Clamp(raw / 2, 0, 100);
        }
        return true;
    }

    /// <summary>写五点并回读确认。</summary>
    internal static bool TrySet(int[] duties, out string detail)
    {
        if (duties is not { Length: Count })
        {
            detail = "五点数据不完整，未写入";
            return false;
        }
        for (int i = 0; i < Count; i++)
        {
            if (!AcpiDriverEc.TryWriteByte(RegisterBase + i, (byte)(Math.Clamp(duties[i], 0, 100) * 2)))
            {
                detail = $"写 0x{RegisterBase + i:X3} 失败（第 {i + 1} 点）";
                return false;
            }
        }
        if (!TryRead(out var back))
        {
            detail = "写后回读失败，无法确认";
            return false;
        }
        bool same = back.SequenceEqual(duties.Select(d => Math.Clamp(d, 0, 100)));
        detail = (same ? "" : "回读不一致：") + string.Join("/", back) + " %";
        return same;
    }
}
