namespace CalleVel.Hardware;

/// <summary>SMU-EC(LPC) 风扇通道：经 <see cref="EcLpcIo"/> 写 EC 并回读核实。</summary>
internal static class SmuEcAccess
{
    internal static bool TryWriteEc(int address, byte value, out string detail)
        => Describe(EcLpcIo.TryWriteByte(address, value, out var readBack), readBack, out detail);

    internal static bool TryWriteManualMask(bool fan1Manual, bool fan2Manual, out string detail)
        => Describe(EcLpcIo.TryWriteFanManualMask(fan1Manual, fan2Manual, out var readBack), readBack, out detail);

    private static bool Describe(bool ok, int readBack, out string detail)
    {
        detail = ok ? $"回读=0x{readBack:X2}" : $"失败（{EcLpcIo.LastReadFailure}）";
        return ok;
    }
}
