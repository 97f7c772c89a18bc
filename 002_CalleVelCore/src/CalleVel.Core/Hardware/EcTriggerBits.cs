using System;

namespace CalleVel.Hardware;

/// <summary>
/// 灯光触发寄存器在 bit5 / bit6 / bit7 上承载灯光输出的开关，它们是**同一个字节**里的 3 个不同位。
///
/// 这个类把这条“读—改—写”收口成 <b>整字读改写</b>：
///  1. **调用方只声明自己**要**置位**的位 / 要**清零**的位；
///  2. **读、算、写在一把锁里**，消除错位丢失；
///  3. **返回成败**，把“端口没打开”从“已经执行成功”里区分开。
/// </summary>
internal static class EcTriggerByte
{
    /// <summary>
    /// Bits 0x20, 0x40 and 0x80 lie outside SharedCommandBits, so a caller's set and clear requests
    /// for them always take effect.
    /// </summary>
    internal const byte Latch = 0x20;
    internal const byte Logo = 0x40;
    internal const byte Rainbow = 0x80;

    /// <summary>后台 USB 脉冲会话拥有的位。</summary>
    internal const byte UsbPulse = 0x10;
    internal const byte QuickSwitchLatch = 0x01;
    /// <summary>
    /// Covers bits 0x01, 0x02, 0x04 and 0x10. Compose keeps these as read from the register unless
    /// the caller claims ownership.
    /// </summary>
    private const byte SharedCommandBits = 0x17;

    private static readonly object Gate = new();

    /// <summary>当前机型的触发寄存器地址；触发寄存器被标成 <c>0</c> 时返回 0。</summary>
    internal static int Address
    {
        get
        {
            if (!Enabled) return 0;
            // The keyboard-backlight trigger is used first, then the logo-light trigger, then
            // 0x767 when neither declares one.
            return DeclarationRuntime.RegisterAddress("keyboardBacklight", "trigger", DeclarationRuntime.RegisterAddress("logoLight", "trigger", 0x767));
        }
    }

    /// <summary>机型在表里把触发寄存器标成 <c>0</c> 即为关停行为，执行器必须退化为 no-op。</summary>
    internal static bool Enabled
    {
        get
        {
            var hex = DeclarationRuntime.Param("keyboardBacklight", "trigger");
            if (string.IsNullOrWhiteSpace(hex)) hex = DeclarationRuntime.Param("logoLight", "trigger");
            // Only a literal "0" after trimming disables the register. A missing or blank entry in
            // both places leaves it enabled.
            return !string.Equals(hex?.Trim(), "0", StringComparison.Ordinal);
        }
    }

    /// <summary>纯函数：<see cref="SharedCommandBits"/> 内的位从 <paramref name="current"/> 原样保留，其余位按
    /// <paramref name="setBits"/> / <paramref name="clearBits"/> 置位/清零。
    /// <paramref name="ownUsbPulse"/> / <paramref name="ownQuickSwitch"/> 为 true 时，对应位不再保留，同样按调用方的声明处理。</summary>
    internal static byte Compose(byte current, byte setBits, byte clearBits,
        bool ownUsbPulse, bool ownQuickSwitch)
    {
        byte owned = 0;
        if (ownUsbPulse) owned |= UsbPulse;
        if (ownQuickSwitch) owned |= QuickSwitchLatch;
        byte preserved = (byte)(current & (SharedCommandBits & ~owned));
        // With current 0x00 and set 0x30, an unowned 0x10 is dropped and the result is 0x20. With
        // ownUsbPulse the result is 0x30.
        byte commanded = (byte)((current | setBits) & ~clearBits & ~(SharedCommandBits & ~owned));
        return (byte)(preserved | commanded);
    }

    /// <summary>把 <paramref name="setBits"/> 置位、把 <paramref name="clearBits"/> 清零并写回。</summary>
    /// <returns>读、整字写成功才返回 true；端口没打开（<see cref="AcpiDriverEc.TryReadByte"/> 失败）返回 false。</returns>
    internal static bool TryApply(byte setBits, byte clearBits,
        bool ownUsbPulse = false, bool ownQuickSwitch = false)
    {
        // A disabled register counts as success, so callers need no model-specific branch.
        if (!Enabled) return true;
        lock (Gate)
        {
            if (!AcpiDriverEc.TryReadByte(Address, out byte current)) return false;
            byte updated = Compose(current, setBits, clearBits, ownUsbPulse, ownQuickSwitch);
            // An unchanged value is not written back, so the EC is touched only when a bit
            // actually differs.
            if (updated == current) return true;
            return AcpiDriverEc.TryWriteByte(Address, updated);
        }
    }

    /// <summary>只读当前值，不写。</summary>
    internal static bool TryRead(out byte value) => AcpiDriverEc.TryReadByte(Address, out value);
}
