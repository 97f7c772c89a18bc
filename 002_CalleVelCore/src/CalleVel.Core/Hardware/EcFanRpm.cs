namespace CalleVel.Hardware;

/// <summary>
/// EC 风扇转速探针：高位在前的 16 位转速（主扇默认 0x464/0x465，副扇 0x46C/0x46D）。
/// 只有声明表给出 fanCurve.rpm 时才读；未声明 ⇒ false，交给机型自己的链路。
/// </summary>
internal static class EcFanRpm
{
    internal const int MainHigh = 0x464;
    internal const int SecondaryHigh = 0x46C;

    internal static bool TryRead(out int mainRpm, out int secondaryRpm)
    {
        mainRpm = secondaryRpm = -1;
        return !string.IsNullOrWhiteSpace(DeclarationRuntime.Param("fanCurve", "rpm"))
            && TryReadPair(DeclarationRuntime.RegisterAddress("fanCurve", "rpm", MainHigh),
                DeclarationRuntime.RegisterAddress("fanCurve", "rpm2", SecondaryHigh), out mainRpm, out secondaryRpm);
    }

    /// <summary>经 ACPIDriver 读两路转速；任一路读不到或为 0xFFFF（未接风扇）返 false。</summary>
    internal static bool TryReadPair(int mainHigh, int secondaryHigh, out int mainRpm, out int secondaryRpm)
    {
        secondaryRpm = -1;
        return TryReadWord(mainHigh, out mainRpm) && TryReadWord(secondaryHigh, out secondaryRpm);
    }

    private static bool TryReadWord(int high, out int value)
    {
        value = -1;
        if (!AcpiDriverEc.TryReadByte(high, out byte hi) || !AcpiDriverEc.TryReadByte(high + 1, out byte lo)) return false;
        value = (hi << 8) | lo;
        return value != 0xFFFF;
    }
}

/// <summary>NUC/UMI 本机风扇读数：转速走 <see cref="EcFanRpm"/> 的默认地址，占空比读 0x75B/0x75C（原始值 0..200）。</summary>
internal static class UmiFanReader
{
    private const int Duty1 = 0x75B;
    private const int Duty2 = 0x75C;

    internal static bool TryReadFanRpm(out int mainRpm, out int secondaryRpm)
        => EcFanRpm.TryReadPair(EcFanRpm.MainHigh, EcFanRpm.SecondaryHigh, out mainRpm, out secondaryRpm);

    /// <summary>读当前占空比（0..100）；0xFF 或超过 200 的原始值不是有效占空比 ⇒ false。</summary>
    internal static bool TryReadFanDuty(out int mainPercent, out int secondaryPercent)
    {
        mainPercent = secondaryPercent = -1;
        if (!AcpiDriverEc.TryReadByte(Duty1, out byte d1) || !AcpiDriverEc.TryReadByte(Duty2, out byte d2)
            || d1 > 200 || d2 > 200) return false;
        mainPercent = d1 / 2;
        secondaryPercent = d2 / 2;
        return true;
    }
}
