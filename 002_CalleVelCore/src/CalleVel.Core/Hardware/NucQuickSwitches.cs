namespace CalleVel.Hardware;

/// <summary>
/// NUC / 同方 EC 的快捷开关：每个开关是一个寄存器位，写后回读确认（地址可由声明 quickSwitch.* 覆盖）。
///   Fn 锁 0x74E bit4 · 触摸板 0x7A6 bit6（置位 = 关）· 来电自启 0x726 bit3 · Copilot 键锁 0x728 bit2 · 强冷 0x751 bit6；
///   Win 键锁只能经触发字节 bit0 翻转，状态读 0x768 bit0；USB 关机充电把触发字节 bit4 当电平保持；摄像头走 PnP。
/// </summary>
internal static class NucQuickSwitches
{
    private static readonly (string Key, string Name, int Address, byte Mask, bool Inverted)[] Bits =
    [
        ("fnkey", "fnLock", 0x74E, 0x10, false),
        ("touchpad", "touchpad", 0x7A6, 0x40, true),
        ("acrecovery", "acRecovery", 0x726, 0x08, false),
        ("copilot", "copilot", 0x728, 0x04, false),
        ("fanboost", "fanBoost", 0x751, 0x40, false),
    ];

    private const int WinKeyStatus = 0x768;

    internal static bool TrySetFnLock(bool on, out bool confirmed) => TrySetBit("fnkey", on, out confirmed);
    internal static bool TrySetTouchpad(bool on, out bool confirmed) => TrySetBit("touchpad", on, out confirmed);
    internal static bool TrySetAcRecovery(bool on, out bool confirmed) => TrySetBit("acrecovery", on, out confirmed);
    internal static bool TrySetCopilot(bool on, out bool confirmed) => TrySetBit("copilot", on, out confirmed);
    internal static bool TrySetFanBoost(bool on, out bool confirmed) => TrySetBit("fanboost", on, out confirmed);

    internal static bool TrySetCamera(bool on, out bool confirmed)
    {
        var ok = CameraPnpControl.TrySetEnabled(on, out confirmed, out var detail);
        Logger.WriteError($"[quick] 摄像头={(on ? "开" : "关")} ⇒ {detail}");
        return ok;
    }

    internal static bool TryReadWinKeyLock(out bool locked)
    {
        bool ok = AcpiDriverEc.TryReadByte(Address("winKey", WinKeyStatus), out byte v);
        locked = ok && (v & 0x01) != 0;
        return ok;
    }

    /// <summary>Win 键锁：状态不同才翻转一次触发位，再读状态确认。</summary>
    internal static bool TrySetWinKeyLock(bool on, out bool confirmed)
    {
        confirmed = false;
        if (!TryReadWinKeyLock(out var now)) return false;
        if (now != on && !EcTriggerByte.TryApply(EcTriggerByte.QuickSwitchLatch, 0, ownQuickSwitch: true)) return false;
        Thread.Sleep(50);
        confirmed = TryReadWinKeyLock(out var after) && after == on;
        Logger.WriteError($"[quick] Win 键锁 {now} → {on} ⇒ 回读 {after}");
        return true;
    }

    /// <summary>USB 关机充电：触发字节 bit4 按电平置 / 清。</summary>
    internal static bool TrySetUsbChargingLevel(bool on, out bool confirmed)
    {
        var ok = EcTriggerByte.TryApply(on ? EcTriggerByte.UsbPulse : (byte)0, on ? (byte)0 : EcTriggerByte.UsbPulse, ownUsbPulse: true);
        confirmed = ok && EcTriggerByte.TryRead(out byte v) && ((v & EcTriggerByte.UsbPulse) != 0) == on;
        return ok;
    }

    /// <summary>从 EC 读回各开关，对齐 <see cref="WelvolinHw.QuickSwitches"/>；读不到的键保持原值。</summary>
    internal static void Sync(WelvolinHw? hw)
    {
        if (hw == null) return;
        foreach (var bit in Bits)
        {
            if (bit.Key != "fanboost" && TryRead(bit, out var on)) hw.QuickSwitches[bit.Key] = on;
        }
        if (TryReadWinKeyLock(out var winKey)) hw.QuickSwitches["winkey"] = winKey;
    }

    private static int Address(string name, int fallback) => DeclarationRuntime.RegisterAddress("quickSwitch", name, fallback);

    private static bool TryRead((string Key, string Name, int Address, byte Mask, bool Inverted) bit, out bool on)
    {
        on = false;
        if (!AcpiDriverEc.TryReadByte(Address(bit.Name, bit.Address), out byte v)) return false;
        on = ((v & bit.Mask) != 0) != bit.Inverted;
        return true;
    }

    private static bool TrySetBit(string key, bool on, out bool confirmed)
    {
        confirmed = false;
        var bit = Array.Find(Bits, b => b.Key == key);
        int address = Address(bit.Name, bit.Address);
        if (!AcpiDriverEc.TryReadByte(address, out byte old)) return false;
        bool set = on != bit.Inverted;
        byte next = (byte)(set ? old | bit.Mask : old & ~bit.Mask);
        if (next != old && !AcpiDriverEc.TryWriteByte(address, next)) return false;
        confirmed = TryRead(bit, out var back) && back == on;
        Logger.WriteError($"[quick] {key}={(on ? "开" : "关")}：0x{address:X3} 0x{old:X2} → 0x{next:X2} ⇒ {(confirmed ? "回读一致" : "未确认")}");
        return true;
    }
}
