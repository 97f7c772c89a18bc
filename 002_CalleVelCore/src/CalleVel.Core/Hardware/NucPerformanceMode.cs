namespace CalleVel.Hardware;

/// <summary>
/// NUC/UMI 家族本地性能档：直写 EC 档位寄存器（与同方 30 系同一布局）。
///   0x7AB 档位索引：bit4 = 狂暴
///   0x767 OEM 档触发：0x28 = 静音，0x20 = 其它（bit4 保留）
///   0x751 强冷摘要：高半字节 0xA0 = 静音，0x10 = 狂暴，0x00 = 平衡（bit6 强冷钳制保留）
/// 视觉档：0 = 平衡，1 = 狂暴，2 = 静音。自定义档的功耗组走 <see cref="EcPlCustom"/> 三个寄存器。
/// </summary>
internal static class NucPerformanceMode
{
    private const int ModeIndexAddress = 0x7AB;
    private const int TriggerAddress = 0x767;
    private const int ClampAddress = 0x751;

    /// <summary>
    /// The clamp nibble takes priority. The 0xB0 mask leaves out bit 6, so the preserved clamp bit
    /// never changes the result. A clamp of 0x00 falls back to bit 4 of the mode index.
    /// </summary>
    internal static bool TryReadVisualMode(out int visualMode)
    {
        visualMode = -1;
        if (!AcpiDriverEc.TryReadByte(ModeIndexAddress, out byte mode) || !AcpiDriverEc.TryReadByte(ClampAddress, out byte clamp))
            return false;
        visualMode = (clamp & 0xB0) switch
        {
            0xA0 => 2,
            0x10 => 1,
            _ => (mode & 0x10) != 0 ? 1 : 0,
        };
        return true;
    }

    internal static bool TryApplyMode(int visualMode, out string detail)
    {
        if (visualMode is < 0 or > 2) { detail = "NUC 本地档只处理平衡/狂暴/静音"; return false; }
        if (!AcpiDriverEc.TryReadByte(ModeIndexAddress, out byte idx) || !AcpiDriverEc.TryReadByte(TriggerAddress, out byte trigger)
            || !AcpiDriverEc.TryReadByte(ClampAddress, out byte clamp))
        {
            detail = "读取档位寄存器失败";
            return false;
        }
        // Only the mode bits change. The index keeps everything except bit 4, the trigger keeps
        // only bit 4, and the clamp keeps only bit 6.
        byte idxNext = (byte)((idx & ~0x10) | (visualMode == 1 ? 0x10 : 0));
        byte triggerNext = (byte)((trigger & 0x10) | (visualMode == 2 ? 0x28 : 0x20));
        byte clampNext = (byte)((clamp & 0x40) | (visualMode switch { 2 => 0xA0, 1 => 0x10, _ => 0x00 }));
        // The non-short-circuit & tries all three writes. The clamp is written first and the
        // trigger last. Success also requires the mode to read back as requested.
        bool ok = AcpiDriverEc.TryWriteByte(ClampAddress, clampNext)
            & AcpiDriverEc.TryWriteByte(ModeIndexAddress, idxNext)
            & AcpiDriverEc.TryWriteByte(TriggerAddress, triggerNext);
        ok &= TryReadVisualMode(out int back) && back == visualMode;
        detail = $"0x7AB=0x{idxNext:X2} 0x767=0x{triggerNext:X2} 0x751=0x{clampNext:X2} ⇒ {(ok ? "回读一致" : "写入或回读失败")}";
        return ok;
    }

    /// <summary>自定义档功耗：PL1/PL2/PL4 写入自定义功耗组；温度墙无本地寄存器，留给 BIOS。</summary>
    internal static bool TryApplyCustom(int? pl1, int? pl2, int? pl4, int? tccTarget, out string detail)
    {
        if (pl1 is null && pl2 is null && pl4 is null)
        {
            detail = "无 CPU 功耗参数";
            return true;
        }
        if (!EcPlCustom.TryRead(out int cur1, out int cur2, out int cur4))
        {
            detail = "读不到当前功耗组";
            return false;
        }
        // Missing values come from the current group, so one limit can change on its own.
        // tccTarget is only reported.
        bool ok = EcPlCustom.TrySet(pl1 ?? cur1, pl2 ?? cur2, pl4 ?? cur4, out detail);
        if (tccTarget is not null) detail += $"（温度墙 {tccTarget}℃ 由 BIOS 管理，未写 EC）";
        return ok;
    }
}
