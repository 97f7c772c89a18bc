using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace L_Welvolin.WpfP0;

/// <summary>
/// Closed is true for a closed lid and false for an open one.
/// </summary>
internal sealed class LidStateChangedEventArgs(bool closed) : EventArgs
{
    internal bool Closed { get; } = closed;
}

/// <summary>
/// 合盖 / 开盖：隐藏的消息窗口注册 GUID_LIDSWITCH_STATE_CHANGE，
/// WM_POWERBROADCAST / PBT_POWERSETTINGCHANGE 里读值（0 = 合盖，1 = 开盖）。
/// 注册后系统先报一次当前状态，只记作基准；之后状态变了才发 <see cref="LidStateChanged"/>。
/// </summary>
internal sealed class LidSwitchService : IDisposable
{
    private static readonly Guid LidSwitchStateChange = new("BA3E0F4D-B817-4094-A2D1-D56379E6A0F3");
    private const int WmPowerBroadcast = 0x0218, PbtPowerSettingChange = 0x8013;
    /// <summary>
    /// CallNtPowerInformation reads into a 76-byte buffer, and LidPresent is the byte at offset 2.
    /// </summary>
    private const int SystemPowerCapabilities = 4, PowerCapabilitiesSize = 76, LidPresentOffset = 2;

    private HwndSource? _window;
    private IntPtr _notify;
    /// <summary>
    /// Null until the first notification arrives. That first value is only stored as the baseline.
    /// </summary>
    private bool? _closed;

    internal event EventHandler<LidStateChangedEventArgs>? LidStateChanged;

    /// <summary>
    /// Stays empty unless Start fails.
    /// </summary>
    internal string LastError { get; private set; } = "";

    internal bool Start()
    {
        try
        {
            // A parent of -3 (HWND_MESSAGE) makes this a message-only window. It is never shown
            // but still receives the power broadcasts.
            _window = new HwndSource(new HwndSourceParameters("L-Welvolin.Lid") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
            _window.AddHook(WndProc);
            var guid = LidSwitchStateChange;
            // Flags 0 delivers the notifications as WM_POWERBROADCAST to this window's handle.
            _notify = RegisterPowerSettingNotification(_window.Handle, ref guid, 0);
            // Read the error right away, while the last-error value set by the call is still
            // current.
            if (_notify == IntPtr.Zero) LastError = "RegisterPowerSettingNotification 失败 err=" + Marshal.GetLastWin32Error();
            return _notify != IntPtr.Zero;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    /// <summary>本机是否报告有盖子（CallNtPowerInformation / SYSTEM_POWER_CAPABILITIES.LidPresent）。</summary>
    internal static bool RunSelfCheck(out string detail)
    {
        try
        {
            var caps = new byte[PowerCapabilitiesSize];
            int status = CallNtPowerInformation(SystemPowerCapabilities, IntPtr.Zero, 0, caps, caps.Length);
            // A non-zero status is an NTSTATUS, logged in hex, and counts as no lid.
            if (status != 0)
            {
                detail = $"CallNtPowerInformation 0x{status:X8}";
                return false;
            }
            bool lid = caps[LidPresentOffset] != 0;
            detail = "LidPresent=" + lid;
            return lid;
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            return false;
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // POWERBROADCAST_SETTING：Guid(16) + DataLength(4) + Data
        if (msg == WmPowerBroadcast && wParam.ToInt32() == PbtPowerSettingChange && lParam != IntPtr.Zero
            && Marshal.PtrToStructure<Guid>(lParam) == LidSwitchStateChange)
        {
            // Offset 20 skips the 16-byte Guid and the 4-byte DataLength, so this reads the first
            // four bytes of Data. 0 means closed.
            bool closed = Marshal.ReadInt32(lParam, 20) == 0;
            bool? was = _closed;
            _closed = closed;
            // The event fires only on a real change. The initial report and repeats of the same
            // value are ignored.
            if (was != null && was != closed)
            {
                Logger.WriteLine("[lid] " + (closed ? "合盖" : "开盖"));
                LidStateChanged?.Invoke(this, new LidStateChangedEventArgs(closed));
            }
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // Unregister before the window that receives the notifications is destroyed.
        if (_notify != IntPtr.Zero) UnregisterPowerSettingNotification(_notify);
        _notify = IntPtr.Zero;
        _window?.Dispose();
        _window = null;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid powerSetting, int flags);

    [DllImport("user32.dll")]
    private static extern bool UnregisterPowerSettingNotification(IntPtr handle);

    [DllImport("powrprof.dll")]
    private static extern int CallNtPowerInformation(int level, IntPtr input, int inputLength, byte[] output, int outputLength);
}
