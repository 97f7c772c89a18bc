/*
 * Reads and writes three power-limit byte registers through EcChargeLimit's byte accessors.
 * Register addresses, the floor and the per-register caps come from the "plCustom" declaration
 * section, with built-in fallbacks. TrySet clamps each request, refuses to write unless the
 * current values read back, writes all three, then rereads to confirm before logging the
 * old-to-new change.
 */
namespace CalleVel.Hardware;

/// <summary>
/// 自定义功耗组 —— PL1/PL2/PL4 三个寄存器（默认 1923/1924/1925）。
/// 上限由声明的 plCustom.* 给出（每机款不同），缺省 85 W；下限缺省 5 W。
///
/// 声明全缺时 <see cref="InUse"/> 为 false，调用方跳过 —— 不写任何寄存器。
/// </summary>
internal static class EcPlCustom
{
    /// <summary>
    /// Only the pl1 parameter is checked here, so declaring pl2 or pl4 alone leaves the group
    /// unused.
    /// </summary>
    internal static bool InUse
        => !string.IsNullOrWhiteSpace(DeclarationRuntime.Param("plCustom", "pl1"));

    internal static int RegisterPl1 => DeclarationRuntime.RegisterAddress("plCustom", "pl1", 1923);
    internal static int RegisterPl2 => DeclarationRuntime.RegisterAddress("plCustom", "pl2", 1924);
    internal static int RegisterPl4 => DeclarationRuntime.RegisterAddress("plCustom", "pl4", 1925);

    internal static int Minimum => Number("min", 5);
    internal static int MaxPl1 => Number("maxPl1", 85);
    internal static int MaxPl2 => Number("maxPl2", 85);
    internal static int MaxPl4 => Number("maxPl4", 85);

    /// <summary>三组一起读；任一读取失败都返 false。</summary>
    internal static bool TryRead(out int pl1, out int pl2, out int pl4)
    {
        // On an early return, the outputs not yet read stay at -1.
        pl1 = pl2 = pl4 = -1;
        // A negative byte is treated the same as a failed read.
        if (!EcChargeLimit.TryReadByteAt(RegisterPl1, out pl1) || pl1 < 0) return false;
        if (!EcChargeLimit.TryReadByteAt(RegisterPl2, out pl2) || pl2 < 0) return false;
        if (!EcChargeLimit.TryReadByteAt(RegisterPl4, out pl4) || pl4 < 0) return false;
        return true;
    }

    /// <summary>写三组，回读确认。值各自夹到 [min, maxPlx]。</summary>
    internal static bool TrySet(int pl1, int pl2, int pl4, out string detail)
    {
        // With the defaults, a request of 120 becomes 85 and a request of 2 becomes 5.
        var targetPl1 = Clamp(pl1, Minimum, MaxPl1);
        var targetPl2 = Clamp(pl2, Minimum, MaxPl2);
        var targetPl4 = Clamp(pl4, Minimum, MaxPl4);

        // This pre-read supplies the old values for the detail text.
        if (!TryRead(out var oldPl1, out var oldPl2, out var oldPl4))
        {
            detail = "读不到当前功耗设定值，未写入";
            return false;
        }

        // The writes short-circuit, so if PL2 fails, PL1 is already changed and PL4 is left
        // untouched, with nothing restored.
        if (!EcChargeLimit.TryWriteByteAt(RegisterPl1, targetPl1)
            || !EcChargeLimit.TryWriteByteAt(RegisterPl2, targetPl2)
            || !EcChargeLimit.TryWriteByteAt(RegisterPl4, targetPl4))
        {
            detail = $"写入失败（目标 {targetPl1}/{targetPl2}/{targetPl4} W）";
            return false;
        }

        if (!TryRead(out var readPl1, out var readPl2, out var readPl4))
        {
            detail = "写后回读失败，无法确认";
            return false;
        }
        if (readPl1 != targetPl1 || readPl2 != targetPl2 || readPl4 != targetPl4)
        {
            detail = $"回读不一致（写 {targetPl1}/{targetPl2}/{targetPl4}，读回 {readPl1}/{readPl2}/{readPl4}）";
            Logger.WriteErrorIfChanged("pl-custom-set", "[pl-custom] " + detail);
            return false;
        }

        detail = $"PL1 {oldPl1}→{readPl1} W，PL2 {oldPl2}→{readPl2} W，PL4 {oldPl4}→{readPl4} W";
        Logger.WriteErrorIfChanged("pl-custom-set", "[pl-custom] 已写入：" + detail);
        return true;
    }

    private static int Clamp(int value, int min, int max)
        => value < min ? min : value > max ? max : value;

    private static int Number(string key, int fallback)
    {
        var raw = DeclarationRuntime.Param("plCustom", key);
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        // The accepted range 0–255 matches what a single byte register can hold.
        if (!int.TryParse(raw.Trim(), out var value) || value < 0 || value > 255)
        {
            Logger.WriteLineIfChanged($"pl-custom-number-{key}",
                $"自定义档：声明 plCustom.{key}=\"{raw}\" 不是 0-255 的整数 ⇒ 用默认 {fallback}");
            return fallback;
        }
        return value;
    }
}
