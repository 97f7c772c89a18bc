/*
 * Wraps the blanking calls in VirtualDisplayBlank with exception handling and logging, and ties
 * them to system power events: suspend aborts the blank and resume restores the display.
 * TryHandleQuickSwitch handles the "monitoroff" key; it first checks that there is a single
 * internal screen, then calls StartBlank and records the result in LastError. Shutdown restores
 * the display and detaches the power handler once. The static flags are plain bools with no
 * locking around them.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using CalleVel;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 息屏（不睡眠）的 WPF 侧封装，实际工作委托给 CalleVel.Display.VirtualDisplayBlank。
/// - 启动时清理一次可能残留的息屏状态；
/// - 睡眠前 AbortOnSuspend，唤醒后 RestoreImmediate；
/// - 仅在只有内屏时可用（内屏由 CalleVel.Display.ScreenNative.FindLaptopScreen 判定）。
/// </summary>
internal static class VirtualDisplayBlankService
{
    /// <summary>
    /// Set before subscribing, so a failed subscription is not retried and Shutdown will still try
    /// to unsubscribe.
    /// </summary>
    private static bool _powerEventsAttached;
    /// <summary>
    /// Makes Shutdown run at most once for callers that run one after another.
    /// </summary>
    private static bool _shutdown;

    internal static bool IsActive => CalleVel.Display.VirtualDisplayBlank.IsActive;

    internal static string LastError { get; private set; } = "";

    /// <summary>后台清理上次异常退出残留的息屏状态。</summary>
    internal static void InitializeStartupCleanup()
    {
        // Fire-and-forget: the caller does not wait for the cleanup, and this class does not order
        // StartBlank after it.
        _ = Task.Run(() =>
        {
            try
            {
                CalleVel.Display.VirtualDisplayBlank.CleanupResidualOnStartup();
            }
            catch (Exception ex)
            {
                Logger.WriteLine("[blank] 启动残留清理失败（不影响启动）：" + ex.GetType().Name + " " + ex.Message);
            }
        });
    }

    internal static void AttachPowerEvents()
    {
        if (_powerEventsAttached)
        {
            return;
        }
        _powerEventsAttached = true;
        try
        {
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            Logger.WriteLine("[blank] 已挂电源事件（Suspend→AbortOnSuspend / Resume→RestoreImmediate）");
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[blank] 挂电源事件失败（不影响启动）：" + ex.GetType().Name + " " + ex.Message);
        }
    }

    private static void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        try
        {
            // Other power modes, such as StatusChange, are ignored.
            if (e.Mode == PowerModes.Suspend)
            {
                CalleVel.Display.VirtualDisplayBlank.AbortOnSuspend();
                Logger.WriteLine("[blank] 睡眠前清理息屏状态（等价旧 PBT_APMSUSPEND → AbortOnSuspend）");
            }
            else if (e.Mode == PowerModes.Resume)
            {
                CalleVel.Display.VirtualDisplayBlank.RestoreImmediate();
                Logger.WriteLine("[blank] 唤醒后恢复显示（等价旧 PBT_APMRESUMEAUTOMATIC → RestoreImmediate）");
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[blank] 电源事件处理失败：" + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>是否只有一块屏且它是内屏；否则给出原因。</summary>
    internal static bool IsSingleInternalDisplay(out string reason)
    {
        reason = "";
        try
        {
            var screens = System.Windows.Forms.Screen.AllScreens;
            // Two or more screens fail at once, before any lookup of which screen is internal.
            if (screens.Length != 1)
            {
                reason = "外接显示器时“息屏（不睡眠）”不可用（仅内屏可用）";
                return false;
            }
            // The result is compared case-insensitively with the device name of the single
            // WinForms screen.
            var laptopScreen = CalleVel.Display.ScreenNative.FindLaptopScreen(false);
            if (string.IsNullOrWhiteSpace(laptopScreen))
            {
                reason = "未识别到内屏，已取消息屏";
                return false;
            }
            if (!string.Equals(screens[0].DeviceName, laptopScreen, StringComparison.OrdinalIgnoreCase))
            {
                reason = "当前不是内屏，“息屏（不睡眠）”不可用（仅内屏可用）";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            reason = "显示拓扑检测失败：" + ex.GetType().Name;
            return false;
        }
    }

    /// <summary>处理快捷开关 monitoroff；不是该键时返回 false。</summary>
    internal static bool TryHandleQuickSwitch(string key, bool on, out bool confirmed)
    {
        confirmed = false;
        if (!string.Equals(key, "monitoroff", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Turning the switch off counts as handled but does nothing here, and confirmed stays
        // false.
        if (!on)
        {
            return true;
        }
        if (!IsSingleInternalDisplay(out var reason))
        {
            // A refusal is reported three ways (LastError, an error log line and a toast), and the
            // method still returns true because the key was handled.
            LastError = reason;
            Logger.WriteError("[blank] " + reason);
            try { ToastService.Show(reason, true); } catch { }
            return true;
        }
        var error = StartBlank();
        // A success clears LastError to an empty string.
        LastError = error ?? "";
        if (error is not null)
        {
            // An OSD is shown only on failure; a failure to show it is ignored.
            try { OsdService.Show("\uE7F4", "息屏", error); } catch { }
        }
        // confirmed is true only when Start returned null.
        confirmed = error is null;
        return true;
    }

    /// <summary>开始息屏；成功返回 null，失败返回原因。</summary>
    internal static string? StartBlank()
    {
        try
        {
            // Start reports failure by returning a reason instead of throwing; both that reason
            // and an exception message are returned to the caller.
            var error = CalleVel.Display.VirtualDisplayBlank.Start();
            if (error is not null)
            {
                Logger.WriteLine("SCREEN_BLANK_FAILED: " + error);
            }
            return error;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("Screen blank failed: " + ex.Message);
            return ex.Message;
        }
    }

    internal static void RestoreImmediate()
    {
        try
        {
            CalleVel.Display.VirtualDisplayBlank.RestoreImmediate();
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[blank] RestoreImmediate 失败：" + ex.GetType().Name + " " + ex.Message);
        }
    }

    internal static void Shutdown()
    {
        if (_shutdown)
        {
            return;
        }
        _shutdown = true;
        // The display is restored before the handler is detached, so a blanked screen comes back
        // on exit.
        RestoreImmediate();
        if (_powerEventsAttached)
        {
            // The flag is cleared before unsubscribing, and a failed unsubscribe is only logged.
            _powerEventsAttached = false;
            try
            {
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("[blank] 解挂电源事件失败：" + ex.GetType().Name + " " + ex.Message);
            }
        }
    }
}
