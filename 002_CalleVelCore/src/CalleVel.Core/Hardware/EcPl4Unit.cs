/*
 * Reads and changes bit 7 of EC register 0x0727, which selects whether the PL4 byte at 0x0785
 * counts 1 or 2 watts per unit, and converts that byte to watts. All access goes through
 * AcpiDriverEc rather than the port-based EcLpcIo. IsSupported combines CPU and platform checks
 * with a test read of 0x0727.
 */
using System.Runtime.Versioning;
using CalleVel.Hardware;

namespace CalleVel.Hardware;

/// <summary>EC 0x0727 PL4 watt unit. Bit7: 0 = 1 W/LSB, 1 = 2 W/LSB.</summary>
[SupportedOSPlatform("windows")]
internal static class EcPl4Unit
{
    internal const int Register = 0x0727;
    /// <summary>0x0785 ｜ PL4 current-wattage readback, using the same watt-based unit.</summary>
    internal const int Pl4Register = 0x0785;
    internal const byte Bit7 = 0x80;

    /// <summary>
    /// Any exception from these checks counts as unsupported.
    /// </summary>
    internal static bool IsSupported
    {
        get
        {
            try
            {
                return CpuVendor.IsIntel
                    && !XingyaoPmc2.IsXingyaoPlatform()
                    && !WujieSmuGate.IsWujieApu()
                    && WelvolinHw.IsGcuServiceInstalled
                    && AcpiDriverEc.TryReadByte(Register, out _);
            }
            catch { return false; }
        }
    }

    internal static bool TryRead(out bool doubleUnit, out byte raw)
    {
        doubleUnit = false;
        raw = 0;
        if (!AcpiDriverEc.TryReadByte(Register, out raw)) return false;
        doubleUnit = (raw & Bit7) != 0;
        return true;
    }

    /// <summary>
    /// Reads the unit bit first, then the PL4 byte, and scales it: raw 45 with bit 7 set gives 90
    /// W, and with bit 7 clear gives 45 W. raw returns the 0x0785 byte, not the 0x0727 byte.
    /// </summary>
    internal static bool TryReadPl4(out int watts, out byte raw, out bool doubleUnit)
    {
        watts = 0;
        raw = 0;
        doubleUnit = false;
        if (!TryRead(out doubleUnit, out _)) return false;
        if (!AcpiDriverEc.TryReadByte(Pl4Register, out raw)) return false;
        watts = raw * (doubleUnit ? 2 : 1);
        return true;
    }

    /// <summary>
    /// Read-modify-write that changes only bit 7: 0x15 becomes 0x95 for 2 W, and 0x95 becomes 0x15
    /// for 1 W. If the bit already matches, nothing is written and it returns true. After a write,
    /// success depends on the read-back bit, and the detail is logged through Logger.WriteError.
    /// </summary>
    internal static bool TrySetDouble(bool doubleUnit, out string detail)
    {
        detail = "";
        if (!AcpiDriverEc.TryReadByte(Register, out byte current))
        {
            detail = $"0x{Register:X4} 读取失败";
            return false;
        }
        bool current2W = (current & Bit7) != 0;
        if (current2W == doubleUnit)
        {
            detail = $"已是{(doubleUnit ? "2W/LSB" : "1W/LSB")}，未写入";
            return true;
        }

        byte desired = doubleUnit ? (byte)(current | Bit7) : (byte)(current & ~Bit7);
        if (!AcpiDriverEc.TryWriteByte(Register, desired))
        {
            detail = $"0x{Register:X4} 写入失败";
            return false;
        }
        if (!AcpiDriverEc.TryReadByte(Register, out byte readBack))
        {
            detail = $"0x{Register:X4} 写后读取失败";
            return false;
        }

        bool actual2W = (readBack & Bit7) != 0;
        bool ok = actual2W == doubleUnit;
        detail = $"0x{Register:X4} {current:X2}→{readBack:X2} · PL4单位={(ok ? (doubleUnit ? "2W/LSB" : "1W/LSB") : "回读不一致")}";
        Logger.WriteError("[pl4-unit] " + detail);
        return ok;
    }
}
