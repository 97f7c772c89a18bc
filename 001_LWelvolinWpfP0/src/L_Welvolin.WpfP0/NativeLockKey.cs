using System.Runtime.InteropServices;

namespace L_Welvolin.WpfP0;

/// <summary>大写 / 数字锁定：GetKeyState 读开关位，SendInput 模拟按一次键来切换。</summary>
internal static class NativeLockKey
{
    /// <summary>
    /// Windows virtual-key codes for Caps Lock and Num Lock.
    /// </summary>
    private const int VkCapital = 0x14, VkNumLock = 0x90;
    private const uint InputKeyboard = 1, KeyEventExtendedKey = 0x1, KeyEventKeyUp = 0x2;

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    /// <summary>INPUT：type + 联合体（按最大的 MOUSEINPUT 补齐）。</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        /// <summary>
        /// Padding1 and Padding2 stand in for the space MOUSEINPUT needs in the INPUT union.
        /// Marshal.SizeOf must equal the size SendInput expects, or the call fails.
        /// </summary>
        public uint Type;
        public KeybdInput Key;
        public int Padding1, Padding2;
    }

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>
    /// Bit 0 of GetKeyState is the toggle state, not whether the key is held down.
    /// </summary>
    internal static bool IsCapsLockOn() => (GetKeyState(VkCapital) & 1) != 0;

    internal static bool IsNumLockOn() => (GetKeyState(VkNumLock) & 1) != 0;

    internal static bool TrySetCapsLock(bool on, out string detail) => TrySet(VkCapital, 0x3A, 0, on, IsCapsLockOn, out detail);

    /// <summary>
    /// Num Lock is sent with the extended-key flag; Caps Lock with no flag.
    /// </summary>
    internal static bool TrySetNumLock(bool on, out string detail) => TrySet(VkNumLock, 0x45, KeyEventExtendedKey, on, IsNumLockOn, out detail);

    /// <summary>
    /// Returns true without sending anything if the key is already in the wanted state. Otherwise
    /// it sends one key-down and key-up pair. Success means both events were accepted; the state is
    /// not read back.
    /// </summary>
    private static bool TrySet(int vk, ushort scan, uint flags, bool on, Func<bool> read, out string detail)
    {
        try
        {
            if (read() == on)
            {
                detail = "已是" + (on ? "开" : "关");
                return true;
            }
            Input Key(uint extra) => new() { Type = InputKeyboard, Key = new KeybdInput { Vk = (ushort)vk, Scan = scan, Flags = flags | extra } };
            var inputs = new[] { Key(0), Key(KeyEventKeyUp) };
            uint sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
            bool ok = sent == inputs.Length;
            detail = ok ? "SendInput 已按键" : "SendInput 被拦截 err=" + Marshal.GetLastWin32Error();
            return ok;
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            return false;
        }
    }
}
