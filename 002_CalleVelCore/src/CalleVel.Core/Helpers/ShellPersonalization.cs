using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CalleVel.Helpers;

/// <summary>
/// 系统个性化快捷开关：透明效果与深色主题（HKCU\…\Themes\Personalize），写入后广播 ImmersiveColorSet 让资源管理器即时刷新。
/// 由快捷开关经反射调用（BackendProbe），方法须为 public static。
/// </summary>
internal static class ShellPersonalization
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const int HwndBroadcast = 0xFFFF;
    private const int WmSettingChange = 0x001A;
    private const int SmtoAbortIfHung = 0x0002;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, string lParam, int flags, int timeout, out IntPtr result);

    public static bool IsTransparencyEnabled() => Read("EnableTransparency") != 0;

    public static bool SetTransparencyEnabled(bool on) => Write(on ? 1 : 0, "EnableTransparency");

    /// <summary>应用与系统都用深色（值 0 = 深色）。</summary>
    public static bool IsDarkTheme() => Read("AppsUseLightTheme") == 0;

    public static bool SetDarkTheme(bool on) => Write(on ? 0 : 1, "AppsUseLightTheme", "SystemUsesLightTheme");

    /// <summary>读不到按 Windows 默认（透明开、浅色）返回 1。</summary>
    private static int Read(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue(name) is int value ? value : 1;
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("shell-personalize-read", "[shell] 读取个性化设置失败：" + ex.Message);
            return 1;
        }
    }

    private static bool Write(int value, params string[] names)
    {
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(PersonalizeKey))
            {
                foreach (var name in names) key.SetValue(name, value, RegistryValueKind.DWord);
            }
            SendMessageTimeout((IntPtr)HwndBroadcast, WmSettingChange, IntPtr.Zero, "ImmersiveColorSet", SmtoAbortIfHung, 1000, out _);
            Logger.WriteLine($"[shell] {string.Join("/", names)} ⇒ {value}");
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[shell] 写入 {string.Join("/", names)} 失败：{ex.Message}");
            return false;
        }
    }
}
