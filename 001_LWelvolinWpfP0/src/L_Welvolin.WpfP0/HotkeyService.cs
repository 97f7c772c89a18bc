using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 全局快捷键（RegisterHotKey，挂在主窗口句柄上）：Ctrl+Shift+F1/F2/F3 切静音 / 均衡 / 狂暴，
/// Ctrl+Shift+F10 悬浮窗，F11 设置，F12 显示主窗口。被别的程序占用的键跳过并记日志。
/// </summary>
internal sealed class HotkeyService : IDisposable
{
    /// <summary>
    /// The modifier flags are OR-ed in the constructor. ModNoRepeat stops a held key combination
    /// from firing WM_HOTKEY over and over.
    /// </summary>
    private const int WmHotkey = 0x0312;
    private const uint ModControl = 0x2, ModShift = 0x4, ModNoRepeat = 0x4000;

    /// <summary>热键 id = 下标 + 1；前三个是模式（与托盘同值：静音 2，均衡 0，狂暴 1）。</summary>
    private static readonly (uint Vk, string Name)[] Keys =
    {
        (0x70, "F1"), (0x71, "F2"), (0x72, "F3"), (0x79, "F10"), (0x7A, "F11"), (0x7B, "F12"),
    };

    /// <summary>
    /// Indexed by hotkey id − 1, so F1 → 2, F2 → 0 and F3 → 1. Keep this in the same order as the
    /// first three entries of Keys.
    /// </summary>
    private static readonly int[] Modes = { 2, 0, 1 };

    private readonly IntPtr _hwnd;
    private readonly HwndSource? _source;
    private readonly List<int> _registered = new();

    internal event Action<int>? ModeRequested;
    internal event Action? OverlayRequested;
    internal event Action? SettingsRequested;
    internal event Action? ShowRequested;

    internal HotkeyService(Window window)
    {
        // The window's handle must already exist. Before that, Handle is zero and no hook is
        // attached.
        _hwnd = new WindowInteropHelper(window).Handle;
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);
        for (int i = 0; i < Keys.Length; i++)
        {
            // Ids are index + 1. Only ids that registered are kept, so Dispose never unregisters a
            // key another program owns.
            if (RegisterHotKey(_hwnd, i + 1, ModControl | ModShift | ModNoRepeat, Keys[i].Vk)) _registered.Add(i + 1);
            else Logger.WriteLine($"[hotkey] Ctrl+Shift+{Keys[i].Name} 注册失败（可能已被占用）err={Marshal.GetLastWin32Error()}");
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmHotkey) return IntPtr.Zero;
        // wParam carries the hotkey id. Ids this class did not map leave handled false, so other
        // hooks still see the message.
        int index = wParam.ToInt32() - 1;
        handled = true;
        if (index >= 0 && index < Modes.Length) ModeRequested?.Invoke(Modes[index]);
        else if (index == 3) OverlayRequested?.Invoke();
        else if (index == 4) SettingsRequested?.Invoke();
        else if (index == 5) ShowRequested?.Invoke();
        else handled = false;
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // Clearing the list makes a second Dispose call unregister nothing.
        foreach (int id in _registered) UnregisterHotKey(_hwnd, id);
        _registered.Clear();
        _source?.RemoveHook(WndProc);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
}
