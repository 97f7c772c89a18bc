namespace CalleVel.Hardware;

/// <summary>限充写入后是否经实测确认生效（AppConfig ec_charge_limit_verdict）。</summary>
internal enum ChargeLimitVerdict
{
    Pending,
    Verified,
    Ineffective,
}

/// <summary>
/// 分档限充：充电模式位 bits[5:4]（默认 0x4AC）只认三档 —— 0 ⇒ 100%、16 ⇒ 80%、32 ⇒ 60%，
/// 档位由 <see cref="ChargeModePolicy.ComputeModeBits"/> 决定，其余位原样保留。
/// 声明 chargeLimit.bitPair 缺省时 <see cref="InUse"/> 为 false，走上限寄存器 0x7B9。
/// </summary>
internal static class EcChargeLimitBitPair
{
    private const int ModeMask = 0x30;

    internal static bool InUse
        => !string.IsNullOrWhiteSpace(DeclarationRuntime.Param("chargeLimit", "bitPair"));

    internal static int Register => DeclarationRuntime.RegisterAddress("chargeLimit", "bitPair", 0x4AC);

    /// <summary>模式位 → 百分比；0x30（两位都置）不是已知档 ⇒ -1。</summary>
    internal static int PercentFor(int modeBits) => (modeBits & ModeMask) switch
    {
        ChargeModePolicy.ModeBitsOff => 100,
        ChargeModePolicy.ModeBitsBalanced => 80,
        ChargeModePolicy.ModeBitsWorkstation => 60,
        _ => -1,
    };

    internal static bool IsSupported() => AcpiDriverEc.TryReadByte(Register, out _);

    internal static int ReadPercent()
        => AcpiDriverEc.TryReadByte(Register, out byte value) ? PercentFor(value) : -1;

    /// <summary>写模式位并回读；写成但回读未变 ⇒ 固件拒绝。</summary>
    internal static bool TrySet(int percent, out int appliedPercent, out bool refusedByFirmware)
    {
        appliedPercent = -1;
        refusedByFirmware = false;
        if (!AcpiDriverEc.TryReadByte(Register, out byte old)) return false;
        int bits = ChargeModePolicy.ComputeModeBits(percent);
        byte next = (byte)((old & ~ModeMask) | bits);
        if (!AcpiDriverEc.TryWriteByte(Register, next) || !AcpiDriverEc.TryReadByte(Register, out byte back))
        {
            Logger.WriteLine($"[charge-limit] 分档写 0x{Register:X3}={next:X2} 失败（请求 {percent}%）");
            return false;
        }
        appliedPercent = PercentFor(back);
        refusedByFirmware = (back & ModeMask) != bits;
        Logger.WriteLine($"[charge-limit] 分档 {percent}% ⇒ 0x{Register:X3} 0x{old:X2} → 0x{next:X2}，回读 0x{back:X2}（{appliedPercent}%）");
        return !refusedByFirmware;
    }
}
