/*
 * Builds the compact main window: it loads theme and saved layout, connects to the hardware
 * backend, and drives periodic refreshes from dispatcher timers. The tray icon and global hotkeys
 * send requests into the same handlers as the on-screen buttons. Mode requests go through
 * RequestMode or SwitchModeAsync, and most of those paths record _pendingMode and _pendingModeTick
 * first. Setup is split across SourceInitialized (needs a window handle) and Loaded, with the
 * backend connection queued at Background priority so the window shows first. Several Closed
 * handlers stop timers and dispose the services that the constructor created, and the Wide*
 * members expose mode state to the wide window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using Microsoft.Win32;
using CalleVel;
using CalleVel.Helpers;
using CalleVel.Hardware;
using CalleVel.Hardware.DrivenMiao;
using CalleVel.Hardware.Nuc;
using CalleVel.Lighting;

namespace L_Welvolin.WpfP0;

public partial class OriginalStyleWindow : Window
{
    /// <summary>
    /// Closed, SourceInitialized and Loaded each get several handlers here, and those handlers run
    /// in the order they were added.
    /// </summary>
    public OriginalStyleWindow()
    {
        InitializeComponent();
        UiTrace.Start(Dispatcher);
        // Collapsed rather than hidden, so an unsupported auto-refresh switch takes no layout
        // space.
        AutoRefreshSwitch.Visibility = SupportsAutoRefresh ? Visibility.Visible : Visibility.Collapsed;
        // 显示器上下线 / 分辨率变更会触发 WM_DISPLAYCHANGE → SystemEvents.DisplaySettingsChanged，
        // 此前没订阅 → 窗口停在旧屏幕坐标 → 用户看不到窗口。
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        // SystemEvents is static, so without this unsubscribe its handler list would keep a
        // reference to this window after it closes.
        Closed += (_, _) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        // Runs on the thread pool so the constructor is not blocked; the task is discarded, so
        // nothing here observes its failure.
        _ = Task.Run(WpfBackend.LogMachineProbeOnce);
        Closed += (_, _) => L_Welvolin.WpfP0.Services.KeyboardKeyProbe.Stop();
        MainScroll.PreviewMouseWheel += MainScroll_PreviewMouseWheel;
        // 跨显示器拖到边缘时把主窗留在小屏工作区内（小窗再小也不能拖出屏幕）
        L_Welvolin.WpfP0.Services.WindowWorkAreaPolicy.ClampOnLoaded(this, 360, 320);
        RestoreSavedMiniHeight();
        // The tick stops the timer before saving, so each time a save is scheduled the height is
        // written at most once.
        _miniHeightSaveTimer.Tick += (_, _) =>
        {
            _miniHeightSaveTimer.Stop();
            SaveMiniHeight();
        };
        SizeChanged += (_, _) =>
        {
            WindowInteractionState.Note();
            ScheduleMiniHeightSave();
        };
        LocationChanged += (_, _) => WindowInteractionState.Note();
        PreviewMouseWheel += (_, _) => WindowInteractionState.Note();
        // One-shot reset that puts the status line back to _statusResetText after a delay.
        _statusResetTimer.Tick += (_, _) =>
        {
            _statusResetTimer.Stop();
            if (StatusText != null)
            {
                StatusText.Text = _statusResetText;
            }
        };
        // Any change to StatusText's text restarts the reset delay, so every new status message
        // stays visible for the full interval.
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock))
            ?.AddValueChanged(StatusText, (_, _) => ScheduleStatusReset());
        Loaded += (_, _) => ScheduleStatusReset();
        // The height is written directly on close instead of waiting for the debounce timer.
        Closed += (_, _) =>
        {
            _statusResetTimer.Stop();
            SaveMiniHeight();
        };
        // The theme is resolved once up front so that AppTheme, the title bar, the theme button
        // and the tray icon all use the same _dark value.
        _dark = ResolveStartupDarkTheme();
        AppTheme.Apply(_dark);
        ApplySavedAccent();
        // The button shows the theme it will switch to, which is the opposite of the current one.
        ThemeButton.Content = (_dark ? WpfStrings.LightTheme : WpfStrings.DarkTheme);
        FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["AppFontFamily"];
        InitializeQuickTileDrag();
        HookPowerSessionEvents();
        InitializeLidSwitchMonitor();
        // Removes the power hook, disposes the lid monitor and detaches hardware state callbacks;
        // the fields are nulled so that later code sees them as gone.
        Closed += (_, _) =>
        {
            _powerBroadcastSource?.RemoveHook(PowerBroadcastHook);
            _lidSwitch?.Dispose();
            _lidSwitch = null;
            UnhookPowerSessionEvents();
            MarkCleanExitForShutdown("窗口 Closed");
            if (_stateHookedHw != null)
            {
                WpfBackend.UnhookHwStateChanged(_stateHookedHw, OnHardwareLightingStateChanged, OnHardwareModeChanged);
                _stateHookedHw = null;
            }
        };
        // Hiding the min/max buttons and shaping the frame need the native window handle, which
        // exists only from SourceInitialized on; the dark title bar is also applied again at
        // Loaded.
        SourceInitialized += (_, _) =>
        {
            HideMinMaxButtons();
            ApplyDarkTitleBar(_dark);
            ApplyRoundedCorners();
        };
        ApplyDarkTitleBar(_dark);
        UpdateTitleIcon();
        ApplyDockOpacity();
        MigrateButtonOpacityDefault();
        ApplyButtonOpacity();
        // This poll runs on every tick whether or not the backend is connected.
        _gcuModeOsdTimer.Tick += (_, _) => PollGcuModeOsd();
        _gcuModeOsdTimer.Start();
        LockKeyOsdService.Changed += OnLockKeyChanged;
        RadioSwitch.StateChanged += OnRadioStateChanged;
        // Each tick does nothing until a backend probe exists. When no visible consumer needs
        // sensor data, it only resets the tooltip and trims memory, and it skips the refresh.
        _backendTimer.Tick += (_, _) =>
        {
            if (_backendProbe == null) return;
            ApplyPerfBatteryLock();
            bool sensorsVisible = HasVisibleSensorConsumer();
            ApplySensorDemandState(sensorsVisible);
            if (!sensorsVisible)
            {
                _trayIcon?.SetTooltip("L-Welvolin");
                MemoryTrimService.TrimIfIdle(true);
                return;
            }
            // 周期决策：只拉小窗可见所必需的状态
            using (UiTrace.Phase("mini-tick"))
                RefreshFromBackend();
        };
        _lightingIdleTimer.Tick += (_, _) => CheckLightingIdle();
        _lightingIdleTimer.Start();
        // While not connected, each tick awaits a connection attempt and leaves the timer running,
        // so the next tick retries if _backendProbe is still null. Once connected, or once retries
        // are suppressed, the timer stops.
        _backendRetryTimer.Tick += async (_, _) =>
        {
            if (GcuEcMode.ConnectRetrySuppressed)
            {
                // EC 资源反复失败，已停重试：停定时器。
                _backendRetryTimer.Stop();
            }
            else if (_backendProbe == null)
            {
                await ConnectBackendAsync();
            }
            else
            {
                _backendRetryTimer.Stop();
            }
        };
        // Deferred to Background priority so the sensor-demand check runs after the current
        // visibility change has been processed.
        IsVisibleChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            bool visible = HasVisibleSensorConsumer();
            ApplySensorDemandState(visible);
            if (!visible) MemoryTrimService.TrimIfIdle(true);
        }), DispatcherPriority.Background);
        Closed += (_, _) =>
        {
            // Timers are stopped before the probe is disposed and nulled, so no backend tick runs
            // against a disposed probe.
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
        };
        // Error toasts are dropped in two cases, both logged instead: a startup launch, and the
        // warmup period while already connected.
        ToastBridge.FailureCallback = message =>
        {
            if (StartupPopupGate.SuppressAutomaticPopup)
            {
                Logger.WriteLine("[startup] startup 参数：抑制错误 Toast：" + message);
                return;
            }
            if (WpfBackend.GcuWarmupActive && WpfBackend.GcuConnectedNow)
            {
                Logger.WriteLine("[gcu-warmup] 预热期抑制错误 Toast（" +
                    WpfBackend.GcuWarmupReason + "）：" + message);
                return;
            }
            ToastService.Show(message, isError: true);
        };
        // Notice toasts are suppressed only by the startup gate, not by warmup.
        ToastBridge.NoticeCallback = message =>
        {
            if (StartupPopupGate.SuppressAutomaticPopup)
            {
                Logger.WriteLine("[startup] startup 参数：抑制通知 Toast：" + message);
                return;
            }
            ToastService.Show(message, isError: false);
        };
        _trayIcon = new TrayIconService();
        _trayIcon.SetTheme(_dark);
        _trayIcon.ShowRequested += ShowFromTray;
        _trayIcon.SettingsRequested += () => new SettingsWindow(this).ShowDialog();
        _trayIcon.OverlayRequested += ToggleTrayOverlay;
        _trayIcon.OverlayLockRequested += ToggleTrayOverlayLock;
        // Close runs first, so the Closed teardown above completes before the application shuts
        // down.
        _trayIcon.ExitRequested += () =>
        {
            Close();
            System.Windows.Application.Current.Shutdown();
        };
        _trayIcon.ModeRequested += RequestMode;
        // Does the same bookkeeping as RequestMode but passes the tray's silent-turbo flag
        // through.
        _trayIcon.ModeRequestedEx += (mode, silentTurbo) =>
        {
            if (_backendProbe == null) return;
            _pendingMode = mode;
            _pendingModeTick = Environment.TickCount64;
            SwitchModeAsync(mode, silentTurbo);
        };
        _trayIcon.StateProvider = BuildTrayMenuState;
        // Reads the current quick state and requests its opposite. It uses the Performance service
        // when _services exists and the raw probe call otherwise; the returned task is discarded.
        _trayIcon.FanBoostRequested += () =>
        {
            if (_backendProbe?.Hw == null) return;
            // 往返 + 托盘改 UI 都后台化（原为 UI 线程同步往返）
            bool current = _backendProbe.QuickState("fanboost");
            if (_services == null)
                _ = _backendProbe.SwitchQuickAsync("fanboost", !current);
            else
                _ = _services.Performance.SwitchFanBoostRawAsync(!current);
        };
        _trayIcon.KeyboardLightingRequested += () => KeyboardLightEdit_Click(this, new RoutedEventArgs());
        _trayIcon.DiagnosticsRequested += () => ExportDiagnosticPackAsync();
        _trayIcon.GpuModeRequested += mode =>
        {
            // Tray index 0, 1 and 2 maps to the Eco, Hybrid and Direct buttons, and any other
            // value is ignored. The click handler is reused, so the tray takes the same path as a
            // button press.
            var item = mode == 0 ? GpuEcoButton : mode == 1 ? GpuHybridButton : mode == 2 ? GpuDirectButton : null;
            if (item != null) GpuMode_Click(item, new RoutedEventArgs());
        };
        _trayIcon.CustomModeRequested += id => ActivateTrayCustomAsync(id);
        _trayIcon.SilentTurboRequested += () => TraySilentTurboAsync();
        base.Loaded += (_, _) => RestoreOverlayVisible();
        // Releasing capture when focus is lost or the window is minimized keeps an interrupted
        // drag from holding the mouse.
        Deactivated += (_, _) => ReleaseAllMouseCapture();
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
            {
                ReleaseAllMouseCapture();
                ScheduleIdleMemoryTrim();
            }
        };
        // The key-state provider and the hotkey service both need the HwndSource. A failure is
        // shown in the status line instead of escaping from window initialization.
        SourceInitialized += (_, _) =>
        {
            try
            {
                if (PresentationSource.FromVisual(this) is HwndSource src)
                {
                    BuiltInKeyboardInput.Initialize(src);
                    WpfBackend.SetPerKeyKeyDownProvider(k => BuiltInKeyboardInput.IsKeyDown(k));
                }
                _hotkeyService = new HotkeyService(this);
                _hotkeyService.ModeRequested += RequestMode;
                _hotkeyService.OverlayRequested += ToggleTrayOverlay;
                _hotkeyService.SettingsRequested += () => new SettingsWindow(this).ShowDialog();
                _hotkeyService.ShowRequested += ShowFromTray;
            }
            catch (Exception ex) { StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text + ex.Message; }
        };
        // Seeds a visible default selection (second mode tile, GPU direct, long-battery segment)
        // before the backend reports the real state.
        if (ModeGrid != null && ModeGrid.Children.Count > 1 && ModeGrid.Children[1] is ToggleButton defaultMode)
        {
            defaultMode.IsChecked = true;
            UpdateModeBorders(defaultMode);
            HighlightSegment(GpuDirectButton);
            HighlightSegment(BatteryLongButton);
        }
        MainScroll.SizeChanged += (_, _) =>
        {
            UpdateContentWidth();
            SyncMainScrollBar();
        };
        MainScroll.ScrollChanged += (_, _) => SyncMainScrollBar();
        SourceInitialized += (_, _) =>
        {
            // 三材质行为与选型见 WindowBackdrop.Apply
            WindowBackdrop.Apply(this);
            // The power-broadcast hook is added once the handle exists; the Closed handler removes
            // it.
            ApplyBackdropBackgroundState();
            // 注册电源广播的消息钩子。
            _powerBroadcastSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _powerBroadcastSource?.AddHook(PowerBroadcastHook);
        };
        Loaded += (_, _) =>
        {
            // UpdateContentWidth is deferred to Loaded priority so it measures after layout has
            // run.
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
            // The background image is loaded only when the saved setting enables it.
            bool bg = CalleVel.AppConfig.Is("ui_bg_enabled");
            BackgroundToggle.IsChecked = bg;
            UpdateBackgroundVisibility();
            if (bg) ReloadBackgroundImage();
            // Queued at Background priority so the first frame renders before the backend
            // connects.
            Dispatcher.BeginInvoke(new Action(() => _ = ConnectBackendAsync()), DispatcherPriority.Background);
            _ = RestoreFanBoostQuickOnStartupAsync();
            _miniSensorTimer.Tick += (_, _) => PumpMiniSensorLines();
            _miniSensorTimer.Start();
            // 宽屏视图持久化：上次就在宽屏时静默拉起宽屏。
            if (!StartupPopupGate.IsStartupLaunch
                && string.Equals(CalleVel.AppConfig.GetString("last_window_mode", null), "wide", StringComparison.OrdinalIgnoreCase))
            {
                // Opened at ApplicationIdle, after the main window's startup work. A missing
                // config key returns null, and the case-insensitive compare then fails, so no wide
                // window opens.
                Dispatcher.BeginInvoke(new Action(ShowWideWindow), DispatcherPriority.ApplicationIdle);
            }
        };
    }

    /// <summary>
    /// Hides instead of closing: the window stays alive behind the tray icon and none of the Closed
    /// teardown runs.
    /// </summary>
    private void TitleClose_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        ScheduleIdleMemoryTrim();
    }

    /// <summary>
    /// Rate-limited to one trim request per 5 minutes (300000 ms). For example, after a trim at
    /// tick 0, hiding again at 120000 returns early. The trim itself waits 60 s and proceeds only
    /// if no sensor consumer is visible by then.
    /// </summary>
    private void ScheduleIdleMemoryTrim()
    {
        long now = Environment.TickCount64;
        if (now - _lastIdleMemoryTrimMs < 5L * 60L * 1000L) return;
        _lastIdleMemoryTrimMs = now;
        MemoryHelper.TrimLater(TimeSpan.FromSeconds(60), () => !HasVisibleSensorConsumer());
    }

    private async Task CycleCustomModeFromHotkeyAsync()
    {
        // The busy flag drops hotkey presses that arrive while an activation is still in flight.
        if (_customModeCycleBusy) return;
        var service = CalleVel.Mode.PerfModeService.Instance;
        if (service == null) return;

        var items = service.Modes.Where(m => m.IsCustom).ToList();
        // With no custom modes defined, this falls back to the plain mode-3 request.
        if (items.Count == 0)
        {
            RequestMode(3);
            return;
        }

        string currentId = service.DisplayedModeId;
        // FindIndex returns -1 when the displayed mode is not custom, so (current + 1) % Count
        // picks the first item. With 3 items and current = 2, the index wraps to 0.
        int current = items.FindIndex(m => string.Equals(m.Id, currentId, StringComparison.Ordinal));
        var target = items[(current + 1) % items.Count];
        _customModeCycleBusy = true;
        try
        {
            var outcome = await service.ActivateAsync(target.Id, "hotkey custom cycle", true);
            // A null outcome counts as failure and shows the target id in the status line; a
            // non-null outcome refreshes and shows the OSD.
            if (outcome != null)
            {
                _pendingMode = 3;
                _pendingModeTick = Environment.TickCount64;
                RefreshFromBackend();
                OsdService.Show(string.Empty, WpfStrings.OsdPerformance, CalleVel.Mode.PerfModeText.Name(target));
            }
            else
            {
                StatusText.Text = WpfStrings.MainWindow_xaml_Text_20 + target.Id;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = WpfStrings.MainWindow_xaml_Text_20 + ex.Message;
        }
        finally
        {
            _customModeCycleBusy = false;
        }
    }

    /// <summary>
    /// Ignored until the backend is connected. A null silent-turbo argument leaves that choice to
    /// SwitchModeAsync.
    /// </summary>
    private void RequestMode(int mode)
    {
        if (_backendProbe == null) return;
        _pendingMode = mode;
        _pendingModeTick = Environment.TickCount64;
        SwitchModeAsync(mode, null);
    }

    /// <summary>静音超频是否可用；不受「当前模式」影响。</summary>
    internal bool WideSilentTurboVisible
    {
        // Depends only on capabilities and machine state, not on the current mode.
        get
        {
            var caps = _backendProbe?.Capabilities;
            return ShouldShowSilentTurbo(caps);
        }
    }

    /// <summary>Turbo「有设备」侧，不看当前模式。</summary>
    internal bool WideTurboVisible
    {
        get
        {
            var caps = _backendProbe?.Capabilities;
            return ShouldShowTurboMode(caps);
        }
    }

    /// <summary>
    /// Nearly every branch returns true. It returns false only when no earlier check passes,
    /// capabilities are known, PerformanceProfile is supported, TurboMode is not, and the machine
    /// is not Obtaza.
    /// </summary>
    private static bool ShouldShowTurboMode(CalleVel.Contracts.WelvolinDeviceCapabilities caps)
    {
        var hw = WpfBackend.HwOrProgram;
        if (UiQaShowAll.Enabled) return true;
        if (WpfBackend.GcuActive && hw != null && !WpfBackend.MachineIsWujieSmuApu && !WpfBackend.MachineIsSmuCustomApu && !WpfBackend.MachineIsObtaza && !XingyaoPerfApplicable()
            && EcClampEvidence())
            return true;
        // The config flag shows turbo whenever the power line is not Online, which covers both
        // Offline and Unknown.
        if (CalleVel.AppConfig.Is("perf_allow_on_battery")
            && System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus != System.Windows.Forms.PowerLineStatus.Online)
            return true;
        if (XingyaoPerfApplicable())
            return true;
        if (caps == null) return true;
        if (!WpfBackend.SupportsFeatureWithCapability("PerformanceProfile", "ProfileAvailable"))
            return true;
        return WpfBackend.SupportsFeatureWithCapability("TurboMode", "TurboMode") ||
               WpfBackend.MachineIsObtaza;
    }

    /// <summary>
    /// A read that throws is treated as no evidence.
    /// </summary>
    private static bool EcClampEvidence()
    {
        try
        {
            return WpfBackend.GcuTryReadVisualMode(out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// QA mode and the desktop-generation check while GcuActive are tried first; with no
    /// capabilities, the desktop-generation test alone decides.
    /// </summary>
    private static bool ShouldShowSilentTurbo(CalleVel.Contracts.WelvolinDeviceCapabilities caps)
    {
        _ = WpfBackend.HwOrProgram;
        if (UiQaShowAll.Enabled) return true;
        if (WpfBackend.GcuActive && WpfBackend.DgpuGeneration == CalleVel.Gpu.DgpuGenerationKind.RtxXxxxDesktop)
            return true;
        if (caps == null) return WpfBackend.DgpuGeneration == CalleVel.Gpu.DgpuGenerationKind.RtxXxxxDesktop;
        bool desktopGeneration = WpfBackend.DgpuGeneration == CalleVel.Gpu.DgpuGenerationKind.RtxXxxxDesktop;
        bool supportsSilentTurbo = WpfBackend.SupportsFeatureWithCapability("SilentTurbo", "SilentTurboAvailability");
        // State 0 always hides, state 1 defers to the SilentTurbo feature capability, and any
        // other value falls back to the desktop-generation test.
        return WpfBackend.SilentTurboState switch
        {
            0 => false,
            1 => supportsSilentTurbo,
            _ => desktopGeneration,
        };
    }

    /// <summary>当前档位。</summary>
    internal int WideCurrentMode => _backendProbe == null
        ? VisualModeForId(CalleVel.Mode.ModeSettings.ActiveModeId)
        : ResolveDisplayMode(_backendProbe);

    /// <summary>是否处于静音超频态（性能=1 且记忆的超频子模式开启）。</summary>
    internal bool WideSilentTurboActive => WideCurrentMode == 1 && WideSilentTurboVisible
                                           && ReadRememberedTurboSubMode();

    /// <summary>切到档位 1 的静音超频。</summary>
    internal void WideSetSilentTurbo() => SwitchModeAsync(1, true);

    /// <summary>宽窗当前生效的自定义性能档位 id。</summary>
    internal string WideCustomModeId => ResolveCustomModeId();

    /// <summary>激活当前页签的自定义性能档位。</summary>
    internal void WideActivateCustomMode() => _ = WideActivateCustomModeAsync();
}
