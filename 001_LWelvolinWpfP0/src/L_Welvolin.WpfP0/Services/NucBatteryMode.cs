using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// NUC/UMI 充电上限：EC 0x07B9 直接存百分比（0 = 不限，即 100%）。
/// 电池档位 0/1/2 = 长效 100% / 平衡 80% / 工作站 60%。
/// </summary>
internal static class NucBatteryMode
{
    internal static bool TryReadPercent(out int percent)
    {
        // -1 means no reading when the EC byte cannot be read.
        percent = -1;
        if (!AcpiDriverEc.TryReadByte(EcChargeLimit.UpperRegister, out byte raw)) return false;
        percent = EcChargeLimit.PercentFor(raw);
        return true;
    }

    internal static bool TrySetPercent(int percent, out string detail)
    {
        if (!EcChargeLimit.IsSupportedLimit(percent))
        {
            detail = $"不支持的充电上限 {percent}%";
            return false;
        }
        bool wrote = AcpiDriverEc.TryWriteByte(EcChargeLimit.UpperRegister, (byte)EcChargeLimit.ValueFor(percent));
        bool read = TryReadPercent(out int back);
        detail = $"EC 0x{EcChargeLimit.UpperRegister:X4} = {percent}%（写{(wrote ? "成功" : "失败")} · 回读 {(read ? back + "%" : "失败")}）";
        // Success needs the write, a read-back, and a read-back percent equal to the request. A
        // write that reports success but reads back differently still fails.
        return wrote && read && back == percent;
    }

    internal static bool TryReadMode(out int mode)
    {
        mode = -1;
        if (!TryReadPercent(out int percent)) return false;
        // Drops the low four bits of ComputeModeBits to get the battery mode number.
        mode = ChargeModePolicy.ComputeModeBits(percent) >> 4;
        return true;
    }

    internal static bool TrySet(int mode, out string message)
        => TrySetPercent(mode switch { 1 => 80, 2 => 60, _ => 100 }, out message);
}
