using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CalleVel;
using CalleVel.Display;
using CalleVel.Gpu;
using CalleVel.Hardware;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

public partial class OriginalStyleWindow
{
    // ===== 代码里建的控件 =====
    private ToggleButton? SilentTurboModeButton;
    private Grid? IgpuSavingPreviewRow;
    private ToggleButton? IgpuSavingOffPreview, IgpuSavingOnPreview, IgpuSavingAutoPreview;
    private TextBlock? IgpuSavingPreviewStatus;

    /// <summary>强制切换时结束的独显进程：pid → 重新启动它的动作。</summary>
    private readonly Dictionary<int, Action> TerminatedProcessActions = new();

    /// <summary>电池档位高亮锁定到期时刻（点按后硬件回读追上来之前不被刷新覆盖）。</summary>
    private long _batteryModeLockedUntil;

    /// <summary>
    /// The order here is the channel index shared with LightSwitches, the row array in
    /// ApplyCapabilities and its legacy flags; reordering one list without the others pairs a
    /// switch with the wrong topic.
    /// </summary>
    private static readonly string[] LightTopics =
        ["Keyboard/Ctrl", "HidLightbar/Ctrl", "HidLightbar_Logo/Ctrl", "HidLightbar_Hinge/Ctrl", "HidLightbar_Sync/Ctrl"];

    /// <summary>
    /// A new array is built on every read. Its index must line up with LightTopics, because callers
    /// map between the two lists with Array.IndexOf.
    /// </summary>
    private CheckBox[] LightSwitches => [KeyboardLightSwitch, LightStripSwitch, LogoLightSwitch, LightHingeSwitch, LightSyncSwitch];

    private static Visibility VisibleIf(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    // ===== 后端路由 =====
    private bool IsEcModeActive => WpfBackend.EcModeActive;

    /// <summary>本次连接走的是 EC-only 本地后台。</summary>
    private bool IsEcLocalRoute => _backendRoute == BackendRoute.Ec;

    /// <summary>EC 模式且 GCU 不在线：性能档由本机 EC 直写。</summary>
    private static bool EcLocalControl => WpfBackend.GcuActive && !WpfBackend.MachineGcuConnected;

    private static bool IsXingyaoPlatform => WpfBackend.IsXingyaoPlatform;

    private static bool XingyaoPerfApplicable() => XingyaoPerformanceMode.IsApplicable(WpfBackend.HwOrProgram);

    private bool XingyaoQuickApplicable() => XingyaoQuickSwitch.IsApplicable(_backendProbe?.Hw ?? WpfBackend.HwOrProgram);

    /// <summary>SMU 机型的自定义档只在本机生效（固件没有自定义档）。</summary>
    private static bool LocalOnlyCustomMachine => WpfBackend.MachineIsWujieSmuApu || WpfBackend.MachineIsSmuCustomApu;

    private bool ChargeLimitUsesSteppedLevels => EcChargeLimit.UsesSteppedLevels;

    /// <summary>设置里的「控制模式」卡片只给同方系机型（后端身份或机型指纹）。</summary>
    internal bool IsTongfangFamilyForSettings => _backendProbe?.Hw?.IsTongfangFamily == true || WpfBackend.IsTongfangFamily;

    internal string ControlModeCardReason => _backendProbe?.Hw?.IsTongfangFamily == true ? "后端身份=同方"
        : WpfBackend.IsTongfangFamily ? "机型指纹=同方" : "非同方机型";

    /// <summary>开机自启且 GCU 已在线：GCU 开机时会重置自动关灯计时器。</summary>
    private bool IsGcuSustainedBoot() => IsStartupLaunch() && WpfBackend.MachineGcuConnected;

    /// <summary>按后端能力显隐性能档按钮、显卡区与各路灯光行。</summary>
    private void ApplyCapabilities()
    {
        // Takes one snapshot of the probe. Without hardware info the visibility of every control
        // is left exactly as it was.
        var probe = _backendProbe;
        var hw = probe?.Hw;
        if (hw == null) return;
        TurboModeButton.Visibility = VisibleIf(WideTurboVisible);
        CustomModeButton.Visibility = VisibleIf(FeatureVisibility.CustomMode(hw, WpfBackend.EcModeActive, WpfBackend.MachineGcuConnected));
        EnsureSilentTurboButton(WideSilentTurboVisible);
        // && binds tighter than ||, so the QA flag alone shows the section, while Intel NUC
        // machines otherwise never show it.
        GpuSection.Visibility = VisibleIf(UiQaShowAll.Enabled
            || !WpfBackend.MachineIsIntelNuc && (hw.CanOfferGpuModeSwitch || WpfBackend.SupportsGpuHotSwap));
        // A capability that is not known (null) counts as supported. A hidden button's column
        // drops to zero width, so the remaining button takes the full row.
        bool igpu = WpfBackend.CanOfferIgpuOnlyIfKnown ?? true, dgpu = WpfBackend.SupportsDgpuDirectIfKnown ?? true;
        GpuEcoButton.Visibility = VisibleIf(igpu);
        GpuEcoColumn.Width = igpu ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        GpuDirectButton.Visibility = VisibleIf(dgpu);
        GpuDirectColumn.Width = dgpu ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // Same order as LightTopics. probe is non-null here because hw was read from it.
        bool[] legacy =
        [
            hw.SupportsKeyboard || EcKeyboardActive, probe!.SupportsLightbar,
            hw.SupportsLogoLight || WpfBackend.LocalLogoSupported, probe.SupportsHingeLight, probe.SupportsSyncLight,
        ];
        FrameworkElement[] rows = [KeyboardLightRow, LightStripRow, LogoLightRow, LightHingeRow, LightSyncRow];
        bool anyLight = false;
        for (int i = 0; i < rows.Length; i++)
        {
            // The channel gate may override the legacy flag. When services are absent, the legacy
            // flag decides on its own.
            bool on = ResolveLightChannelForMini(LightTopics[i], legacy[i]);
            rows[i].Visibility = VisibleIf(on);
            anyLight |= on;
        }
        // The whole lighting section collapses when no channel survives the gate.
        LightingSection.Visibility = VisibleIf(anyLight);
        RefreshMiniledSwitch();
        RefreshLiquidCoolingUi();
        ApplyModeSegmentDensity();
        ApplyBatteryLimitVisibility();
        InitScreenColorControls();
        InitPerfConfigRow();
        InitLightingControls();
    }

    /// <summary>预热期能力变化：重算显隐并通知宽屏跟随。</summary>
    private void ApplyBackendCapabilityChange(BackendProbe probe)
    {
        // Drops updates from a probe that has since been replaced, so a late callback cannot
        // repaint with stale capabilities.
        if (!ReferenceEquals(probe, _backendProbe)) return;
        ApplyCapabilities();
        RefreshFromBackend();
        WideUiVisibilityChanged?.Invoke();
    }

    // ===== 性能档 =====
    private static bool ReadRememberedTurboSubMode() => AppConfig.Is("turbo_submode_silent");

    /// <summary>EC 通道直写性能档；结果说明留给日志。</summary>
    private async Task<bool> ApplyEcLocalModeAsync(int mode)
    {
        // The blocking EC write runs on the thread pool. The out detail is packed into a tuple
        // because a lambda cannot pass out parameters back.
        var (ok, detail) = await Task.Run(() => (WpfBackend.GcuTryApplyMode(mode, out var d), d));
        _ecLocalModeDetail = detail;
        if (!ok) Logger.WriteError($"[gcu-ec] EC 通道切模式 {mode} 失败：{detail}");
        return ok;
    }

    // ===== 电池 =====
    /// <summary>充电上限百分比 → 电池档位：100 长效、80 平衡、60 工作站。</summary>
    private static int ModeForPercent(int percent) => percent <= 0 ? -1 : percent >= 90 ? 0 : percent >= 70 ? 1 : 2;

    /// <summary>
    /// TickCount64 is monotonic milliseconds, so clock changes cannot extend or cut the lock.
    /// </summary>
    private bool BatteryModeLocked => Environment.TickCount64 < _batteryModeLockedUntil;

    private void LockBatteryMode(int mode, string reason)
    {
        _batteryModeLockedMode = mode;
        // Until this deadline, refreshes must not replace the highlight the user just chose.
        _batteryModeLockedUntil = Environment.TickCount64 + BatteryModeLockMs;
        LogBatteryHighlight(mode, reason);
    }

    private static void LogBatteryHighlight(int mode, string reason)
        => Logger.WriteLineIfChanged("battery-highlight", $"[battery-ui] 电池档位高亮={mode}（{reason}）");

    private void ApplyBatteryModeHighlight(int mode)
    {
        // The button index equals the mode number, so mode -1 unchecks all three.
        ToggleButton[] buttons = [BatteryLongButton, BatteryBalancedButton, BatteryWorkButton];
        for (int i = 0; i < buttons.Length; i++)
            buttons[i].IsChecked = i == mode;
        HighlightChecked(buttons);
        LogBatteryHighlight(mode, "应用");
    }

    private void ApplyBatterySliderHighlight(int percent) => ApplyBatteryModeHighlight(ModeForPercent(percent));

    private void SetBatteryLimitTexts(int low, int high, bool enabled)
    {
        ChargeLimitSwitch.IsChecked = enabled;
        ChargeLimitLowBox.Text = low.ToString();
        ChargeLimitHighBox.Text = high.ToString();
    }

    // ===== 显卡 / 核显省电 =====
    /// <summary>面板已按回读显示过确定的核显省电档位。</summary>
    private bool IgpuSavingVisualConfirmed => IgpuSavingPreviewStatus?.Text is { } t
        && (t == WpfStrings.IgpuSavingCurrentOn || t == WpfStrings.IgpuSavingCurrentOff || t == WpfStrings.IgpuSavingCurrentAuto);

    /// <summary>核显省电面板：撤防时回到「关」，布防时按回读显示。</summary>
    private void IgpuOnlySaveArmPanel(bool armed)
    {
        // When armed, or when the preview row was never built, the display follows the readback.
        // The ! below relies on the preview buttons and status being created together with the
        // row.
        if (armed || IgpuSavingPreviewRow == null)
        {
            VisualiseIgpuSaving();
            return;
        }
        IgpuSavingOffPreview!.IsChecked = true;
        IgpuSavingOnPreview!.IsChecked = IgpuSavingAutoPreview!.IsChecked = false;
        IgpuSavingPreviewStatus!.Text = WpfStrings.IgpuSavingCurrentOff;
    }

    private GpuOccupancyInfo CloseAllDiscreteGpuApps() => CloseAllDiscreteGpuApps(true);

    /// <summary>清点独显上需要关闭的占用；句柄锁常在进程退出后才释放，retryHandleLocks 时再等两轮。</summary>
    private GpuOccupancyInfo CloseAllDiscreteGpuApps(bool retryHandleLocks)
    {
        int mode = _backendProbe?.CurrentGpuMode ?? BackendProbe.GcuModeAuto;
        var occupancy = GpuOccupancyProbe.EvaluateOnly(mode);
        // This only retries when a device handle is still locked with no app holding it. It makes
        // at most two extra probes one second apart and blocks the calling thread for up to about
        // 2 seconds.
        for (int i = 0; retryHandleLocks && i < 2 && occupancy.HasLockedDiscreteDevice && !occupancy.HasDiscreteApp; i++)
        {
            Thread.Sleep(1000);
            occupancy = GpuOccupancyProbe.EvaluateOnly(mode);
        }
        return occupancy;
    }

    /// <summary>结束占用独显的进程（受保护进程不动），记下程序路径供切换后重开；全部结束返回 true。</summary>
    private static bool CloseDiscreteApps(GpuOccupancyInfo occupancy, out List<(string FileName, string ExecutablePath)> reopen)
    {
        reopen = new();
        // Any application filtered out here makes the result false even if every kill succeeds.
        var closable = DgpuApplicationSafety.FilterClosable(occupancy.Applications, Environment.ProcessId, Process.GetCurrentProcess().SessionId);
        bool allEnded = closable.Count == occupancy.Applications.Count;
        foreach (var application in closable)
        {
            try
            {
                using var process = Process.GetProcessById(application.ProcessId);
                string? path = null;
                // MainModule can throw for processes this one cannot inspect. The path then stays
                // null and that program is not queued for reopening.
                try { path = process.MainModule?.FileName; } catch { }
                process.Kill();
                // A 5-second exit timeout counts as not ended, but the program is still queued for
                // reopening.
                allEnded &= process.WaitForExit(5000);
                if (!string.IsNullOrEmpty(path)) reopen.Add((Path.GetFileName(path), path));
                Logger.WriteLine($"[igpu-saving] 已结束独显进程 {application.ProcessName}（{application.ProcessId}）");
            }
            catch (ArgumentException) { }
            catch (Exception ex)
            {
                allEnded = false;
                Logger.WriteLine($"[igpu-saving] 结束 {application.ProcessName} 失败：{ex.Message}");
            }
        }
        return allEnded;
    }

    /// <summary>同名进程里有这个程序路径在跑（路径读不到时同名即算）。</summary>
    private static bool ProcessIsRunning(string fileName, string executablePath)
    {
        // GetProcessesByName expects the name without the extension.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fileName)))
        {
            using (process)
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, executablePath, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { return true; }
            }
        }
        return false;
    }

    private void RefreshQuickChips() => UpdateQuickTileStates();

    // ===== 屏幕 / 快捷 / 水冷 / 更新 =====
    private Task ApplySelectedDisplayEffectModeAsync() => ToggleDisplayEffectAsync();

    /// <summary>最近一次校色导入：记忆的自定义 ICC 是否已在自定义目录就位。</summary>
    internal IccHelper.ImportOutcome? LastCalibrationImport
    {
        get
        {
            var icc = AppConfig.GetString("calib_custom_icc");
            if (string.IsNullOrWhiteSpace(icc)) return null;
            return File.Exists(Path.Combine(IccHelper.CustomIccDir, icc))
                ? new(true, WpfStrings.L("已导入 ", "Imported ") + icc)
                : new(false, WpfStrings.L("自定义校色文件不存在：", "Custom ICC not found: ") + icc);
        }
    }

    /// <summary>
    /// The key lookup ignores case.
    /// </summary>
    internal static string QuickGlyph(string key)
        => QuickTileCatalog.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase)).Icon ?? string.Empty;

    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        // The start node itself is returned if it already matches. Visuals walk the visual tree
        // and other nodes the logical tree; the result is null at the root.
        while (node != null && node is not T)
            node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        return node as T;
    }

    private WaterCoolerRoutingService? EnsureWaterCoolerRouting()
    {
        // The service is created lazily. If the factory returns null, the next call tries again,
        // and handlers are attached once per created instance.
        if (_waterCoolerRouting == null && (_waterCoolerRouting = WpfBackend.CreateWaterCoolerRouting()) != null)
        {
            // Route changes are marshalled to the dispatcher before any UI is touched, and the
            // wide window is refreshed as well.
            _waterCoolerRouting.RouteChanged += () => Dispatcher.BeginInvoke(new Action(() => { RefreshLiquidCoolingUi(); _wideWindow?.RefreshLiquidCooling(); }));
            // Initialization is started without awaiting it.
            _ = _waterCoolerRouting.InitializeAsync();
        }
        return _waterCoolerRouting;
    }

    /// <summary>手动检查更新：有新版本弹出更新窗口；返回状态文字。</summary>
    private async Task<string> CheckForUpdatesAsync()
    {
        // This is set before the await, so the text shows while the request runs.
        StatusText.Text = WpfStrings.UpdateChecking;
        string text;
        try
        {
            var info = await CalleVel.Update.UpdateChecker.CheckGitHubAsync(true);
            text = info == null ? WpfStrings.L("检查更新失败，请稍后重试", "Update check failed, try again later")
                : info.UpdateAvailable ? WpfStrings.UpdateAvailablePrefix + info.LatestVersion
                : WpfStrings.L("已是最新版本", "Already up to date");
            // The update dialog is modal; the final status text appears only after it closes.
            if (info?.UpdateAvailable == true)
                new UpdateWindow(info) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            text = WpfStrings.L("检查更新失败：", "Update check failed: ") + ex.Message;
        }
        StatusText.Text = text;
        return text;
    }

    // ===== 灯光 =====
    private string StateEnglishOff => WpfStrings.L(WpfStrings.StateOff, "Off");

    /// <summary>恢复时宿主保持了原来的颜色（没有可显示的色值）。</summary>
    private string LightColorSustained => WpfStrings.L("保持原色", "Color kept");

    /// <summary>
    /// For example " #ff8800 " → "#FF8800"; a missing '#' is added.
    /// </summary>
    private static string FormatColor(string hex) => "#" + hex.Trim().TrimStart('#').ToUpperInvariant();

    internal static void SuppressKeyboardBrightnessOsd(int milliseconds)
        => _keyboardBrightnessOsdSuppressUntil = Environment.TickCount64 + milliseconds;

    /// <summary>宽屏问小窗：该灯光通道是否显示（经通道门禁与影子日志）。</summary>
    internal bool ResolveLightChannelForMini(string topic, bool legacySupport)
        => _services?.Lighting.ResolveChannelSupport(topic, legacySupport, "mini") ?? legacySupport;

    private bool ChannelEffectIs(string topic, string effect)
        => _services?.Lighting.ChannelEffectIs(topic, effect)
           ?? string.Equals(WpfBackend.LoadLightChannelSettings(topic, effect).Effect, effect, StringComparison.OrdinalIgnoreCase);

    /// <summary>通道保存的灯效（窗口视图）：效果、HID 模式号、自动关灯秒数；副色与波浪参数本机不存。</summary>
    private (string Effect, string? EffectCode, string? SecondaryHexColor, string? WaveHex, int? LightIdle) LoadLightChannelSettings(string topic)
    {
        var saved = _services?.Lighting.LoadChannel(topic, "Single") ?? WpfBackend.LoadLightChannelSettings(topic, null);
        // For example "hid:12" → "12"; any effect without the prefix gives null.
        string? code = saved.Effect?.StartsWith("hid:", StringComparison.Ordinal) == true ? saved.Effect[4..] : null;
        // The idle seconds are null unless the key exists in config at all, which is distinct from
        // a stored 0.
        int? idle = AppConfig.Exists("lighting_idle_seconds")
            ? _services?.Lighting.LightIdleSeconds ?? AppConfig.Get("lighting_idle_seconds", 0)
            : null;
        // Secondary colour and wave are always null here.
        return (saved.Effect, code, null, null, idle);
    }

    private SetLightPowerIntent LightChannelIntentForSave(CheckBox powerSwitch)
        => new(LightTopics[Array.IndexOf(LightSwitches, powerSwitch)], powerSwitch.IsChecked == true);

    private void SyncLightChannelUi(string topic, bool on)
    {
        // Topics not in LightTopics are ignored.
        int index = Array.IndexOf(LightTopics, topic);
        if (index < 0) return;
        // The flag is raised only while IsChecked is set programmatically.
        _syncingLighting = true;
        LightSwitches[index].IsChecked = on;
        _syncingLighting = false;
    }

    /// <summary>宿主已在点亮该通道（不必再单独开电源）。</summary>
    private static bool DoesChannelAgentOwn(string topic)
        => WpfBackend.HwOrProgram?.LightPower(WelvolinHw.StatusTopicOf(topic)) == true;

    /// <summary>
    /// Any topic not listed, including unknown ones, goes to the sync channel.
    /// </summary>
    private Task<bool> SetChannelEffectServiceAsync(string topic, string effect) => topic switch
    {
        "Keyboard/Ctrl" => SetKeyboardEffectServiceAsync(effect),
        "HidLightbar/Ctrl" => SetLightbarEffectServiceAsync(effect),
        "HidLightbar_Logo/Ctrl" => SetLogoEffectServiceAsync(effect),
        "HidLightbar_Hinge/Ctrl" => SetHingeEffectServiceAsync(effect),
        _ => SetSyncEffectServiceAsync(effect),
    };

    private Task<bool> SetChannelPowerByNameAsync(string topic, bool on)
        => topic == "Keyboard/Ctrl" ? SetKeyboardPowerServiceAsync(on) : SetLightPowerServiceAsync(topic, on);

    /// <summary>HID 键盘副色（按键响应色）写入逐键引擎并重启当前模式。</summary>
    private Task<bool> SetKeyboardColor2ServiceAsync(string hex)
        => UpdateHidKeyboardAsync(kb => kb.ReactiveColor = System.Drawing.ColorTranslator.FromHtml(FormatColor(hex)));

    /// <summary>HID 键盘波浪参数（十六进制：角度、速度）写入逐键引擎并重启当前模式。</summary>
    private Task<bool> SetKeyboardWaveServiceAsync(string hex) => UpdateHidKeyboardAsync(kb =>
    {
        // For example "#2D05" → angle 45, speed 5. A single byte leaves speed unchanged. Bad hex
        // or an empty string throws inside the try of UpdateHidKeyboardAsync and yields false.
        var bytes = Convert.FromHexString(hex.Trim().TrimStart('#'));
        kb.WaveAngle = bytes[0];
        if (bytes.Length > 1) kb.WaveSpeed = bytes[1];
    });

    private static async Task<bool> UpdateHidKeyboardAsync(Action<KeyboardRgb> update)
    {
        var kb = WpfBackend.EnsurePerKeyRgb();
        // Tries in order: already connected, HID readiness, then a plain connect. Only if all fail
        // is false returned without touching the keyboard.
        if (kb == null || !kb.IsConnected && !await kb.EnsureHidReadyAsync() && !kb.Connect()) return false;
        try
        {
            update(kb);
            // The current mode is restarted so the new parameter takes effect, and only then
            // saved.
            kb.StartMode(kb.KbHidMode);
            kb.SaveConfig();
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[hid-fx] 键盘参数下发失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>彩虹续播：按宿主当前亮度重发彩虹（亮度读不到按保存值）。</summary>
    private void RestoreRainbowWithHardwareBrightness(string topic, string reason)
    {
        var saved = _services?.Lighting.LoadChannel(topic, "Rainbow") ?? WpfBackend.LoadLightChannelSettings(topic, "Rainbow");
        // Only the keyboard uses the hardware brightness, and only when it is above 0.
        int light = topic == "Keyboard/Ctrl" && _backendProbe?.Hw?.KeyboardLight is > 0 and var hwLight ? hwLight : saved.Light;
        Logger.WriteError($"[light] {reason}：{topic} 彩虹续播（亮度={light}）");
        _ = WideApplyLightAsync(topic, "Rainbow", light, saved.Speed, saved.ColorArgb, true);
    }

    /// <summary>开机 GCU 会把自动关灯计时器复位：稍候按保存的秒数补发一次。</summary>
    private async Task RestoreGcuBootIdleTimerAsync(int seconds)
    {
        // Waits 3 s, then checks again that GCU is still connected before pushing.
        await Task.Delay(3000);
        if (_backendProbe?.Service is not { } service || !WpfBackend.MachineGcuConnected) return;
        service.PublishKeyboardCloseTimerSeconds(seconds);
        _gcuIdleTimerPushedThisRun = true;
        Logger.WriteError($"[light-idle] 开机补发 GCU 自动关灯计时器：{seconds} 秒");
    }

    /// <summary>
    /// A fresh wrapper on every read; null when the probe lacks the channel.
    /// </summary>
    private LightRainbow? LightBar => _backendProbe?.SupportsLightbar == true ? new(this, "HidLightbar/Ctrl") : null;
    private LightRainbow? LightHinge => _backendProbe?.SupportsHingeLight == true ? new(this, "HidLightbar_Hinge/Ctrl") : null;
    private LightRainbow? LightSync => _backendProbe?.SupportsSyncLight == true ? new(this, "HidLightbar_Sync/Ctrl") : null;

    /// <summary>灯条/铰链/同步通道的彩虹续播：宿主亮着却没在跑保存的彩虹时，按保存的设置重发彩虹。</summary>
    private sealed class LightRainbow(OriginalStyleWindow owner, string channel)
    {
        internal string Channel => channel;

        /// <summary>宿主当前上报的灯效类型。</summary>
        internal string RainbowFormat => WpfBackend.HwOrProgram?.LightEffect(WelvolinHw.StatusTopicOf(channel)) ?? "";

        /// <summary>按格式首字母：'F' = 固件自己在跑彩虹（软件不接管）。</summary>
        internal IReadOnlyDictionary<char, bool> RainbowEncrypted => new Dictionary<char, bool>
        {
            ['F'] = string.Equals(RainbowFormat, "Rainbow", StringComparison.OrdinalIgnoreCase),
        };

        /// <summary>保存的亮度超出 EC 档位（0–4），软件重发会被截断。</summary>
        internal bool RainbowProBeyondEc()
            => (owner._services?.Lighting.LoadChannel(channel, "Rainbow") ?? WpfBackend.LoadLightChannelSettings(channel, "Rainbow")).Light > 4;

        internal Task<bool> StartLightRainbow() => owner.SetChannelEffectServiceAsync(channel, "Rainbow");
    }
}
