/*
 * Drives the main window's lifecycle. SourceInitialized handlers apply the window chrome and
 * backdrop, hook power broadcasts and start hotkeys, and the Loaded handler restores saved UI
 * state before connecting the backend at background priority. Timers then poll the backend, retry
 * the connection, debounce saving the mini height and reset the status text. _backendProbe is the
 * shared gate: while it is null, ticks and mode requests do nothing and the retry timer keeps
 * trying to connect. Closed handlers unhook events and dispose services, and small helpers route
 * tray and hotkey commands into existing click handlers or fire-and-forget tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.Gpu;
using CalleVel.Hardware;
using CalleVel.Mode;
using WpfApplication = System.Windows.Application;

namespace L_Welvolin.WpfP0;

public partial class OriginalStyleWindow : Window
{
     private static int _customEnterRawMode = -2;
     /// <summary>
     /// Every key here also appears in QuickTileCatalog, so each default tile resolves to a catalog
     /// entry.
     /// </summary>
     private static readonly string[] DefaultQuickTileKeys = ["fanboost", "webcam", "micmute", "winkey", "monitoroff"];
     /// <summary>
     /// Static readonly, so each label is taken from QuickSwitchService.Label once, when the type
     /// initializes, with the Chinese text or WpfStrings value as the fallback. Icon is either a
     /// single glyph character or a short plain word such as "Num", "Fn" or "winlogo".
     /// </summary>
     private static readonly (string Key, string Label, string Icon)[] QuickTileCatalog =
     [
         ("touchpad", QuickSwitchService.Label("touchpad", "触摸板"), "\uE7C9"),
         ("touchpadtoggle", QuickSwitchService.Label("touchpadtoggle", "触摸板切换键"), "\uE7C9"),
         ("wifi", "WiFi", "\uE701"),
         ("bt", QuickSwitchService.Label("bt", "蓝牙"), "\uE702"),
         ("webcam", QuickSwitchService.Label("webcam", "摄像头"), "\uE722"),
         ("micmute", QuickSwitchService.Label("micmute", "麦克风"), "\uE720"),
         ("numpad", QuickSwitchService.Label("numpad", "小键盘锁"), "Num"),
         ("winkey", QuickSwitchService.Label("winkey", "禁用Win键"), "winlogo"),
         ("fnkey", QuickSwitchService.Label("fnkey", "Fn键锁"), "Fn"),
         ("capslock", QuickSwitchService.Label("capslock", "大小写锁定"), "Aa"),
         ("osd", QuickSwitchService.Label("osd", "OSD提示"), "\uE7F4"),
         ("gcuosd", "GCU-OSD", "\uE7F4"),
         ("copilot", QuickSwitchService.Label("copilot", "Copilot键锁"), "copilot"),
         ("usb", QuickSwitchService.Label("usb", "关机USB供电"), "\uE88E"),
         ("acrecovery", QuickSwitchService.Label("acrecovery", "来电自启"), "\uE7E8"),
         ("highperf", QuickSwitchService.Label("highperf", "高性能电源"), "\uE945"),
         ("apuboost", QuickSwitchService.Label("apuboost", WpfStrings.QuickApuBoost), "\uE9D9"),
         ("fanboost", QuickSwitchService.Label("fanboost", "强冷"), "fanboost"),
         ("deepsleep", QuickSwitchService.Label("deepsleep", "深度睡眠"), "\uE708"),
         ("gamewhitelist", QuickSwitchService.Label("gamewhitelist", "游戏白名单"), "\uE7FC"),
         ("cpuadvperf", QuickSwitchService.Label("cpuadvperf", "解锁BIOS菜单"), "\uE7EF"),
         ("transparency", QuickSwitchService.Label("transparency", "系统透明效果"), "\uE790"),
         ("darktheme", QuickSwitchService.Label("darktheme", "系统深色主题"), "\uE793"),
         ("monitoroff", QuickSwitchService.Label("monitoroff", "息屏"), "\uE7F4"),
         ("winupdate", QuickSwitchService.Label("winupdate", "禁用Win更新"), "\uE895"),
     ];

     /// <summary>
     /// Null gives false; otherwise the id must match a mode flagged IsCustom exactly, with an
     /// ordinal case-sensitive comparison, so "Custom1" does not match "custom1".
     /// </summary>
     internal static bool IsCustomId(string? id) =>
         id is not null && ModeSettings.Modes.Any(m => m.IsCustom && string.Equals(m.Id, id, StringComparison.Ordinal));

     /// <summary>
     /// Keys are compared ignoring case, and the dictionary is static, so it is shared by every
     /// window instance.
     /// </summary>
     private static readonly Dictionary<string, System.Windows.Media.SolidColorBrush> StatusBrushes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// SystemEvents is static and holds its subscribers, so this handler must be removed on close
    /// or the closed window stays referenced.
    /// </summary>
    private void OnClosedUnhookDisplaySettings(object a, EventArgs b)
    {
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
    }

    /// <summary>
    /// Stopping first makes the timer one-shot, so each scheduled save writes the height once.
    /// </summary>
    private void OnMiniHeightSaveTimerTick(object? a, EventArgs b)
    {
        _miniHeightSaveTimer.Stop();
        SaveMiniHeight();
    }

    /// <summary>
    /// Size events fire repeatedly while dragging, so the save is scheduled through the timer
    /// rather than written each time.
    /// </summary>
    private void OnMiniSizeChanged(object a, SizeChangedEventArgs b)
    {
        WindowInteractionState.Note();
        ScheduleMiniHeightSave();
    }

    /// <summary>
    /// The timer is stopped so the reset happens once; the null check covers a tick arriving when
    /// StatusText is not available.
    /// </summary>
    private void OnStatusResetTimerTick(object? sender, EventArgs e)
    {
        _statusResetTimer.Stop();
        if (this.StatusText is not null)
            this.StatusText.Text = _statusResetText;
    }

    private void OnStatusTextChanged(object? sender, EventArgs e) => ScheduleStatusReset();

    private void OnStatusRoutedChanged(object sender, RoutedEventArgs e) => ScheduleStatusReset();

    /// <summary>
    /// Cancels any pending status reset and saves the height directly instead of waiting for the
    /// debounce timer.
    /// </summary>
    private void OnStopStatusAndSaveMiniHeight(object a, EventArgs b)
    {
        _statusResetTimer.Stop();
        SaveMiniHeight();
    }

    /// <summary>
    /// Undoes what SourceInitialized and the hardware hookup added: the power hook, the lid switch,
    /// the power session events and the hardware state handlers. Fields are nulled so a second run
    /// skips them.
    /// </summary>
    private void OnWindowClosedCleanup(object? sender, EventArgs e)
    {
        _powerBroadcastSource?.RemoveHook(PowerBroadcastHook);
        _lidSwitch?.Dispose();
        _lidSwitch = null;
        UnhookPowerSessionEvents();
        MarkCleanExitForShutdown("窗口 Closed");
        if (_stateHookedHw is not null)
        {
            WpfBackend.UnhookHwStateChanged(_stateHookedHw, OnHardwareLightingStateChanged, OnHardwareModeChanged);
            _stateHookedHw = null;
        }
    }

    private void OnSourceInitializedApplyChrome(object? sender, EventArgs e)
    {
        HideMinMaxButtons();
        ApplyDarkTitleBar(_dark);
        ApplyRoundedCorners();
    }

    private void OnGcuOsdPollTick(object a, EventArgs b)
    {
        PollGcuModeOsd();
    }

    /// <summary>
    /// Skips everything until the backend is connected. When no visible control needs sensor data,
    /// the tooltip falls back to the plain app name, idle memory is trimmed, and the costly backend
    /// refresh is skipped.
    /// </summary>
    private void OnBackendTimerTick(object a, EventArgs b)
    {
        if (_backendProbe is null)
            return;
        ApplyPerfBatteryLock();
        bool sensors = HasVisibleSensorConsumer();
        ApplySensorDemandState(sensors);
        if (!sensors)
        {
            _trayIcon?.SetTooltip("L-Welvolin");
            MemoryTrimService.TrimIfIdle(true);
            return;
        }
        using (UiTrace.Phase("mini-tick"))
        {
            RefreshFromBackend();
        }
    }

    private void OnLightingIdleTimerTick(object a, EventArgs b)
    {
        CheckLightingIdle();
    }

    /// <summary>
    /// Async void because it is an event handler. The timer stops when retries are suppressed or
    /// once a probe exists, so a successful connect is followed by one more tick that stops it.
    /// </summary>
    private async void OnBackendRetryTimerTick(object a, EventArgs b)
    {
        if (GcuEcMode.ConnectRetrySuppressed)
        {
            _backendRetryTimer.Stop();
            return;
        }
        if (_backendProbe is null)
            await ConnectBackendAsync();
        else
            _backendRetryTimer.Stop();
    }

    private void OnVisibilityChanged(object a, DependencyPropertyChangedEventArgs b)
    {
        // Deferred to Background priority so it runs after higher-priority layout work and reads
        // visibility after the change has settled.
        Dispatcher.BeginInvoke(new Action(() =>
            {
                bool visible = HasVisibleSensorConsumer();
                ApplySensorDemandState(visible);
                if (!visible)
                    MemoryTrimService.TrimIfIdle(true);
            }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The poll timer is stopped before sensor demand is switched off so a tick cannot turn it back
    /// on. The probe is disposed before the host it came from.
    /// </summary>
    private void OnWindowClosedDisposeServices(object? sender, EventArgs e)
    {
        _backendTimer.Stop();
        ApplySensorDemandState(false);
        _backendRetryTimer.Stop();
        _lightingIdleTimer.Stop();
        _waterCoolerRouting?.Dispose();
        _waterCoolerRouting = null;
        _backendProbe?.Dispose();
        _backendProbe = null;
        _backendHost.Dispose();
        _trayIcon?.Dispose();
        _trayIcon = null;
        _hotkeyService?.Dispose();
        _hotkeyService = null;
    }

    private void ShowSettingsDialog()
    {
        new SettingsWindow(this).ShowDialog();
    }

    private void ExitApplication()
    {
        // Close first lets the Closed handlers run their cleanup before the application shuts
        // down.
        Close();
        WpfApplication.Current.Shutdown();
    }

    private void RequestModeSwitch(int mode, bool? silentTurbo)
    {
        // Without a backend the request is dropped. The pending mode and its tick time are
        // recorded before the switch starts, and the switch task is not awaited.
        if (_backendProbe is null)
            return;
        _pendingMode = mode;
        _pendingModeTick = Environment.TickCount64;
        _ = SwitchModeAsync(mode, silentTurbo);
    }

    private void ToggleFanBoost()
    {
        if (_backendProbe?.Hw is null)
            return;
        // Reads the current quick state and asks for its inverse. The performance service is used
        // when present, and the probe's generic quick switch otherwise.
        bool on = _backendProbe.QuickState("fanboost");
        if (_services is not null)
            _ = _services.Performance.SwitchFanBoostRawAsync(!on);
        else
            _ = _backendProbe.SwitchQuickAsync("fanboost", !on);
    }

    private void OpenKeyboardLightEditor()
    {
        KeyboardLightEdit_Click(this, new RoutedEventArgs());
    }

    private void StartDiagnosticExport() => _ = ExportDiagnosticPackAsync();

    private void SelectGpuMode(int mode)
    {
        // 0, 1 and 2 map to the eco, hybrid and direct buttons; any other value gives null and is
        // ignored, so the existing click handler does the actual switching.
        var button = mode switch
        {
            0 => GpuEcoButton,
            1 => GpuHybridButton,
            2 => GpuDirectButton,
            _ => (ToggleButton?)null,
        };
        if (button is not null)
            GpuMode_Click(button, new RoutedEventArgs());
    }

    private void ActivateTrayCustom(string id) => _ = ActivateTrayCustomAsync(id);

    private void StartTraySilentTurbo() => _ = TraySilentTurboAsync();

    private void OnOverlayRestoreRequested(object? sender, RoutedEventArgs e) => RestoreOverlayVisible();

    private void OnWindowStateChanged(object a, EventArgs b)
    {
        // Only minimizing triggers this: mouse capture is released and an idle memory trim is
        // scheduled.
        if (WindowState != WindowState.Minimized)
            return;
        ReleaseAllMouseCapture();
        ScheduleIdleMemoryTrim();
    }

    private void OnSourceInitializedHotkeys(object? sender, EventArgs e)
    {
        try
        {
            // Per-key input needs the window's HwndSource, so it is set up only when one is
            // available; hotkeys are registered either way.
            if (PresentationSource.FromVisual(this) is HwndSource hs)
            {
                BuiltInKeyboardInput.Initialize(hs);
                WpfBackend.SetPerKeyKeyDownProvider(BuiltInKeyboardInput.IsKeyDown);
            }

            _hotkeyService = new HotkeyService(this);
            _hotkeyService.ModeRequested += RequestMode;
            _hotkeyService.OverlayRequested += ToggleTrayOverlay;
            _hotkeyService.SettingsRequested += () =>
            {
                new SettingsWindow(this).ShowDialog();
            };
            _hotkeyService.ShowRequested += ShowFromTray;
        }
        catch (Exception ex)
        {
            // Any failure during setup is shown in the status bar instead of being thrown out of
            // the event.
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text + ex.Message;
        }
    }

    private void OnContentSizeChanged(object a, SizeChangedEventArgs b)
    {
        UpdateContentWidth();
        SyncMainScrollBar();
    }

    private void OnMainScrollChanged(object? sender, ScrollChangedEventArgs e) => SyncMainScrollBar();

    private void OnSourceInitializedBackdrop(object a, EventArgs b)
    {
        WindowBackdrop.Apply(this);
        ApplyBackdropBackgroundState();
        // The window handle exists by SourceInitialized, so the power broadcast hook can be
        // attached here; the null-conditional covers no HwndSource being found.
        _powerBroadcastSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _powerBroadcastSource?.AddHook(PowerBroadcastHook);
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Queued at Loaded priority so the width is computed after the first layout pass.
        Dispatcher.BeginInvoke(new Action(UpdateContentWidth), System.Windows.Threading.DispatcherPriority.Loaded);
        ApplySavedQuickTiles();
        ApplyMoreSectionState();
        ApplySectionCollapseStates();
        RefreshBrightness();
        InitBatteryControls();
        InitLightingControls();
        NormalizeSegmentDefaults();
        ApplyDarkTitleBar(_dark);
        ApplyRoundedCorners();
        // The background image is loaded only when the saved setting enables it; otherwise only
        // its visibility is updated.
        bool bgOn = AppConfig.Is("ui_bg_enabled");
        BackgroundToggle.IsChecked = bgOn;
        UpdateBackgroundVisibility();
        if (bgOn)
            ReloadBackgroundImage();
        // The backend connects at Background priority so the window can render first;
        // OnBackendRetryTimerTick covers a failed attempt.
        _ = Dispatcher.BeginInvoke(new Action(() => _ = ConnectBackendAsync()), System.Windows.Threading.DispatcherPriority.Background);
        _ = RestoreFanBoostQuickOnStartupAsync();
        _miniSensorTimer.Tick += (_, _) => PumpMiniSensorLines();
        _miniSensorTimer.Start();
        // The wide window is reopened only on a normal (non-startup) launch whose last saved mode
        // was "wide", compared ignoring case.
        if (!StartupPopupGate.IsStartupLaunch && string.Equals(AppConfig.GetString("last_window_mode"), "wide", StringComparison.OrdinalIgnoreCase))
            _ = Dispatcher.BeginInvoke(new Action(ShowWideWindow), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Wraps a WPF window as a WinForms IWin32Window so WinForms APIs can take it as owner. Handle
    /// is read from the helper on each access, and Dispose releases nothing.
    /// </summary>
    private sealed class GcuOwnerWindow : System.Windows.Forms.IWin32Window, IDisposable
    {
        private readonly WindowInteropHelper _helper;

        public GcuOwnerWindow(Window window) => _helper = new WindowInteropHelper(window);

        public nint Handle => _helper.Handle;

        public void Dispose()
        {
        }
    }

    private ToggleButton CreateIgpuSavingSegment(Panel buttons, string content, string tag, string width = "76")
    {
        // Builds a GpuSegment-styled toggle wired to IgpuSavingPreview_Click, appends it to the
        // panel after any existing buttons, and returns it so the caller can keep a reference.
        ToggleButton b = new()
        {
            Content = content,
            Tag = tag,
            Style = (System.Windows.Style)FindResource("GpuSegment"),
            Width = 76,
            Margin = new Thickness(0, 0, 6, 0),
        };
        b.Click += IgpuSavingPreview_Click;
        buttons.Children.Add(b);
        return b;
    }

    private void StartLightingRestore() => _ = RestoreLightingOnStartupAsync();
}
