/*
 * Builds and drives the wide main window: the constructor parses the home view, builds the CPU/GPU
 * sensor cards and other home sections, hooks owner and display events, and starts three
 * dispatcher timers. The 2 s sensor timer runs RefreshSensors, which reads a snapshot from the
 * owner's services and refreshes the perf card, backend gating, status label and home extras, but
 * only while no move, resize or wheel interaction is in progress. The 250 ms background timer
 * pushes only the CPU/GPU card, and only when the snapshot changed or 3 s have passed.
 * BuildCpuGpuCard records each card's ring, duty text and metric rows in lists that
 * RefreshPerfCard then addresses by fixed index.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CalleVel;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

public partial class MainWindow : Window
{
    /// <summary>
    /// UpdateWideBackendStatus compares the newly chosen text, colour and tip against these three
    /// values and writes to the label only when one of them differs.
    /// </summary>
    private string _lastStatusText = string.Empty;
    private string _lastStatusColor = string.Empty;
    private string _lastStatusTip = string.Empty;
    private readonly DispatcherTimer _sensorTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Debounce timer for window interaction: NoteWindowInteraction restarts it on every move,
    /// resize or wheel event, so it fires 350 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _interactionTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Background priority places perf-card pushes below input and rendering in the dispatcher
    /// queue.
    /// </summary>
    private readonly DispatcherTimer _perfTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Holds the snapshot from PumpPerfCard's last push; comparing against it with Equals lets
    /// unchanged readings skip the UI update.
    /// </summary>
    private SensorSnapshot _lastPerfSnapshot = SensorSnapshot.Empty;
    private bool _dark = true;
    /// <summary>
    /// Rows are added in the order of BuildCpuGpuCard's defs, so the index is the meaning: CPU 0
    /// temperature, 1 usage, 2 power, 3 frequency; GPU uses the same order plus 4 for VRAM clock.
    /// </summary>
    private readonly List<(RoundedBar Bar, TextBlock Value, string Template)> _cpuMetrics = new();
    private readonly List<(RoundedBar Bar, TextBlock Value, string Template)> _gpuMetrics = new();
    private readonly List<System.Windows.Controls.Primitives.ToggleButton> _calibrationOptionButtons = new();
    private string _calibrationOptionSignature = "";
    private readonly List<System.Windows.Controls.Primitives.ToggleButton> _effectOptionButtons = new();
    private readonly List<System.Windows.Controls.Primitives.ToggleButton> _lightingIdleButtons = new();
    private readonly Dictionary<string, System.Windows.Controls.Slider> _effectSliders = new();
    private readonly Dictionary<string, TextBlock> _effectValues = new();
    private string _currentEffectMode = "";
    private readonly List<(System.Windows.Controls.Primitives.ToggleButton Button, Func<bool> Get, Action<bool> Set)> _screenFeatures = new();
    private string _activePage = "home";
    /// <summary>
    /// Seeded with the home page at the tick when the window is constructed.
    /// </summary>
    private readonly Dictionary<string, long> _pageLastAccess = new() { ["home"] = Environment.TickCount64 };
    private readonly DispatcherTimer _pageEvictionTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly Dictionary<string, System.Windows.Controls.Primitives.ToggleButton> _moreSwitchTiles = new();
    private readonly List<System.Windows.Controls.Primitives.ToggleButton> _igpuSavingButtons = new();
    private readonly List<(System.Windows.Controls.Primitives.ToggleButton Button, int Hz)> _displayRefreshButtons = new();
    private string _refreshRatesSignature = "";
    private readonly List<System.Windows.Controls.Primitives.ToggleButton> _batteryModeButtons = new();
    private readonly List<(string Id, System.Windows.Controls.Button Button, TextBlock Label, string Key)> _quickTileButtons = new();
    private readonly Dictionary<string, bool> _quickTilePending = new();
    private readonly Dictionary<string, long> _quickTilePendingTick = new();
    private readonly List<DispatcherTimer> _lightCardApplyTimers = new();
    private readonly List<LightEditorWindow> _inlineLightEditors = new();

    internal MainWindow(OriginalStyleWindow? owner = null, BackendProbe? probe = null)
    {
        InitializeComponent();
        WindowWorkAreaPolicy.ClampOnLoaded(this, 360, 320);
        // Parse the home XAML once at startup.
        EnsureHomeView();
        _owner = owner;
        _probe = probe;
        // Without an owner, the theme comes from the ui_dark_theme setting, which defaults to 1,
        // so the window is dark unless 0 is stored.
        _dark = owner?.IsDark ?? AppConfig.Get("ui_dark_theme", 1) != 0;
        // The window chrome, backdrop and message hook need the native window handle, which exists
        // only from SourceInitialized on, so these steps are deferred until then.
        SourceInitialized += (_, _) =>
        {
            ApplyRoundedWindowChrome(false);
            WindowBackdrop.Apply(this);
            ReloadWideBackground();
            if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource src)
                src.AddHook(WideWndProc);
        };
        // Never dim the wide window.
        RootContent.Opacity = 1;
        AppTheme.Apply(_dark);
        ApplyDarkTitleBar(_dark);
        ThemeButton.Content = _dark ? WpfStrings.ToggleLightTheme : WpfStrings.ToggleDarkTheme;
        ReloadWideBackground();
        // These builders fill _cpuMetrics, _gpuMetrics and the fan rings before the first
        // RefreshSensors below; SetMetric ignores indexes past the list end, so a refresh before
        // this point would write nothing.
        BuildSensorBlocks();
        BuildQuickTiles();
        BuildHomeExtras();
        BuildLiquidCard();
        BuildIgpuSavingControls();
        // Keep the hidden prebuilt window tracking the live backend and visibility state.
        if (_owner != null)
        {
            _owner.BackendReady += OnBackendReady;
            _owner.WideUiVisibilityChanged += ApplyWideUiVisibilityFromOwner;
        }
        // SystemEvents is static and keeps its handlers, and through them this window, reachable;
        // the Closed handler removes the subscription.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        Closed += (_, _) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        ApplyPage("home");
        _sensorTimer.Tick += (_, _) => RefreshSensors();
        _sensorTimer.Start();
        _perfTimer.Tick += (_, _) => PumpPerfCard();
        _perfTimer.Start();
        // Acts as a one-shot timer: it stops itself, clears the interaction flag, and then runs
        // the refresh that RefreshSensors skipped while the flag was set.
        _interactionTimer.Tick += (_, _) =>
        {
            _interactionTimer.Stop();
            WindowInteractionState.Clear();
        RefreshSensors();
        };
        LocationChanged += (_, _) => NoteWindowInteraction();
        SizeChanged += (_, _) => NoteWindowInteraction();
        PreviewMouseWheel += (_, _) => NoteWindowInteraction();
        // Mouse capture is released when the window is minimized or deactivated, so a drag started
        // in the window does not keep the pointer captured.
        StateChanged += (_, _) =>
        {
            OnWideStateChanged();
            if (WindowState == WindowState.Minimized)
                ReleaseWideMouseCapture();
        };
        Deactivated += (_, _) => ReleaseWideMouseCapture();
        // On close, all three timers are stopped. Unless the close is a switch to the mini window,
        // the wide mode is saved and flushed and the owner is hidden fully, with zero opacity and
        // no taskbar entry; exceptions during this are swallowed.
        Closed += (_, _) =>
        {
            _sensorTimer.Stop();
            _perfTimer.Stop();
            _pageEvictionTimer.Stop();
            if (!_switchingToMini && _owner != null)
            {
                try
                {
                    AppConfig.Set("last_window_mode", "wide");
                    AppConfig.Flush();
                    _owner.Opacity = 0;
                    _owner.ShowInTaskbar = false;
                    _owner.Hide();
                }
                catch { /* shutdown */ }
            }
        };
        // This initial pass fills the cards and status before the first 2 s tick.
        ApplyHomeCapabilities();
        RefreshSensors();
        UpdateWideBackendStatus();
        // The status tag is the text after the last '-', for example "x-beta3" gives "beta3". With
        // no dash, or a dash as the final character as in "1.0-", the whole version string is
        // used.
        var ver = WpfBackend.ReleaseVersion;
        var di = ver.LastIndexOf('-');
        var tag = di >= 0 && di + 1 < ver.Length ? ver[(di + 1)..] : ver;
        StatusText.Text = $"L-Welvolin {tag}";
    }
    /// <summary>
    /// The title bar is set again here, after the native window exists; the constructor's call runs
    /// before SourceInitialized.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ApplyDarkTitleBar(_dark);
    }
    private void UpdateWideBackendStatus()
    {
        if (WideBackendStatus == null)
            return;
        // The probe takes precedence over the owner's current backend. With neither, every flag
        // reads false and the label shows the disconnected state.
        var backend = _probe ?? _owner?.CurrentBackend;
        bool gcu = backend?.IsGcuConnected ?? false;
        bool connected = backend?.Connected ?? false;
        bool reconnecting = backend?.IsReconnecting ?? false;
        bool nonGcu = backend?.IsNonGcuBackend ?? false;
        string text;
        string color;
        string tip;
        // States are checked in priority order: GCU connected, reconnecting, connected or local
        // non-GCU backend, then disconnected. The third state splits on whether the ACPI driver is
        // available, which gives amber "not ready" or green "ready".
        if (gcu)
        {
            text = WpfStrings.BackendGcuConnected;
            color = "#4ADE80";
            tip = WpfStrings.BackendGcuConnectedTip;
        }
        else if (reconnecting)
        {
            text = WpfStrings.BackendGcuConnecting;
            color = "#F59E0B";
            tip = WpfStrings.BackendGcuConnectingTip;
        }
        else if (connected || nonGcu)
        {
            if (!WpfBackend.AcpiDriverAvailable)
            {
                text = WpfStrings.BackendNonGcuNotReady;
                color = "#F59E0B";
                tip = WpfStrings.L(
                    "EC 通道不可用：ACPIDriver（UWACPIDriver）未安装或未加载；安装目录已带驱动，程序会尝试自动安装",
                    "EC channel unavailable: ACPIDriver missing; the app will retry installation");
            }
            else
            {
                text = WpfStrings.BackendNonGcuReady;
                color = "#4ADE80";
                tip = WpfStrings.L("本机后端已就绪（GCU 未连接）", "Local backend ready (GCU not connected)");
            }
        }
        else
        {
            text = WpfStrings.BackendGcuDisconnected;
            color = "#EF4444";
            tip = WpfStrings.BackendGcuDisconnectedTip;
        }
        // Dedup: only touch the XAML/Freezable pipeline on a real status change,
        // not on every SensorTimer tick.
        if (string.Equals(_lastStatusText, text, StringComparison.Ordinal) &&
            string.Equals(_lastStatusColor, color, StringComparison.Ordinal) &&
            string.Equals(_lastStatusTip, tip, StringComparison.Ordinal))
            return;
        _lastStatusText = text;
        _lastStatusColor = color;
        _lastStatusTip = tip;
        WideBackendStatus.Text = text;
        WideBackendStatus.Foreground = StatusBrush(color);
        WideBackendStatus.ToolTip = tip;
    }
    /// <summary>
    /// Brushes are cached per hex string under a lock and frozen. A frozen Freezable carries no
    /// change tracking and can be shared across threads, so every label using the same colour
    /// reuses one instance.
    /// </summary>
    private static SolidColorBrush StatusBrush(string hex)
    {
        lock (StatusBrushes)
        {
            if (StatusBrushes.TryGetValue(hex, out var cached)) return cached;
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            StatusBrushes[hex] = b;
            return b;
        }
    }
    private void NoteWindowInteraction()
    {
        WindowInteractionState.Note();
        // Stop followed by Start restarts the 350 ms countdown, so the state clears only after
        // interaction has paused that long.
        _interactionTimer.Stop();
        _interactionTimer.Start();
    }
    private void RefreshSensors()
    {
        using var __ph = UiTrace.Phase("wide-tick");
        // Nothing refreshes without an owner, or while a move, resize or wheel interaction is
        // active. The interaction timer's tick calls this method again once the interaction ends.
        if (_owner == null || WindowInteractionState.Active)
            return;
        SensorSnapshot snapshot;
        // If the owner has no services yet, an empty snapshot is used, so the cards still update.
        using (UiTrace.Phase("wide-snapshot")) snapshot = _owner.Services?.Sensors.Read() ?? SensorSnapshot.Empty;
        RefreshPerfCard(snapshot);
        using (UiTrace.Phase("wide-gating")) UpdateScreenBackendGating();
        using (UiTrace.Phase("wide-status")) UpdateWideBackendStatus();
        using (UiTrace.Phase("wide-home")) RefreshHomeExtras();
    }

    // ---- 性能概览的短节奏推送 ----
    // 读数与上次相同且 3s 内已推送过就直接跳过，否则刷新性能概览。
    private void PumpPerfCard()
    {
        var snapshot = _owner?.Services?.Sensors.Read() ?? SensorSnapshot.Empty;
        var pushNow = Environment.TickCount64;
        // Save UI work as much as possible: values unchanged and we pushed recently → no animation ticks.
        if (snapshot.Equals(_lastPerfSnapshot)
            && unchecked(pushNow - _perfLastPushTick) < 3000)
            return;
        _lastPerfSnapshot = snapshot;
        _perfLastPushTick = pushNow;
        RefreshPerfCard(snapshot);
    }

    // 性能概览 = CPU/GPU 卡片那一块（2 个风扇环 + 数值柱）。只动这 2 个环和它们
    // 上面的数值条，其余卡片一概不碰。
    private void RefreshPerfCard(SensorSnapshot snapshot)
    {
        // A hidden window is not updated. PumpPerfCard has already recorded the snapshot and push
        // time before calling this, so an unchanged reading is pushed again only after the 3 s
        // window.
        if (_owner == null || !IsVisible)
            return;
        // Scale the fan ring against this machine's own max rpm when known;
        // fall back to a fixed max otherwise.
        var sensedMax = snapshot.FanRpmMaxForPercent;
        // For example, a FanRpmMaxForPercent of 0 or 1 falls back to a 5000 rpm scale for the
        // ring's rpm text.
        var fanScaleMaxRpm = sensedMax > 1 ? sensedMax : 5000.0;
        // The ring's fill comes from the duty percentage, while the rpm figure is passed
        // separately along with the scale maximum.
        var cpuRing = L_Welvolin.WpfP0.Services.WpfBackend.FanRingFractionFromDuty(snapshot.CpuFanDutyPercent);
        var gpuRing = L_Welvolin.WpfP0.Services.WpfBackend.FanRingFractionFromDuty(snapshot.GpuFanDutyPercent);

        SetMetric(_cpuMetrics, 0, snapshot.CpuTempC, "℃");
        SetMetric(_cpuMetrics, 1, snapshot.CpuUsagePercent, "%");
        // A missing power reading becomes NaN, which SetMetric shows as "--". A missing VRAM clock
        // becomes 0 instead, which shows as "0 MHz" with an empty bar.
        SetMetric(_cpuMetrics, 2, snapshot.CpuPowerWatts ?? double.NaN, "W");
        SetMetric(_cpuMetrics, 3, snapshot.CpuFrequencyMhz, "MHz");
        SetMetric(_gpuMetrics, 0, snapshot.GpuTempC, "℃");
        SetMetric(_gpuMetrics, 1, snapshot.GpuUsagePercent, "%");
        SetMetric(_gpuMetrics, 2, snapshot.GpuPowerWatts ?? double.NaN, "W");
        SetMetric(_gpuMetrics, 3, snapshot.GpuCoreFrequencyMhz, "MHz");
        SetMetric(_gpuMetrics, 4, snapshot.GpuMemoryClockMhz ?? 0, "MHz");

        _cpuFanRing?.SetValue(snapshot.CpuFanRpm, fanScaleMaxRpm, "rpm", cpuRing);
        _gpuFanRing?.SetValue(snapshot.GpuFanRpm, fanScaleMaxRpm, "rpm", gpuRing);
        // Duty % is shown only when the backend allows it; the rpm reading always stays.
        var showDuty = L_Welvolin.WpfP0.Services.WpfBackend.FanDutyVisible();
        // When duty is hidden the text is set to empty rather than collapsed, so the fan panel
        // keeps its layout.
        if (_cpuDutyText != null) _cpuDutyText.Text = showDuty ? $"{WpfStrings.MainWindow_xaml_Text_2}{snapshot.CpuFanDutyPercent}%" : "";
        if (_gpuDutyText != null) _gpuDutyText.Text = showDuty ? $"{WpfStrings.MainWindow_xaml_Text_2}{snapshot.GpuFanDutyPercent}%" : "";
    }

    private static void SetMetric(List<(RoundedBar Bar, TextBlock Value, string Template)> metrics, int index, double value, string unit)
    {
        // Out-of-range indexes are ignored. This covers the case where BuildSensorBlocks found no
        // grid and the lists are empty.
        if (index < 0 || index >= metrics.Count)
            return;
        var metric = metrics[index];
        // 数字已经把真实值说清楚了，所以柱子每次只平滑滑到新位置，
        // 不再做「刚出现那一下从 0 长到终点、同时数字滚动」的装入动画 —— 那是双重动画，
        // 读数一多就显得乱。平滑追赶仍保留，读数变化悄悄跟上。
        metric.Bar.Animate = true;
        // A NaN reading empties the bar and shows "--" instead of a number.
        if (double.IsNaN(value))
        {
            metric.Bar.SetValue(0, metric.Bar.Maximum);
            metric.Value.Text = "--";
            return;
        }

        metric.Bar.SetValue(value, metric.Bar.Maximum);
        // Watts keep one decimal, so 45.67 shows as "45.7 W". Other units are rounded with
        // Math.Round's default to-even rule, so 3512.6 shows as "3513 MHz" and 62.5 shows as "62
        // %".
        metric.Value.Text = unit == "W" ? $"{value:0.0} W" : $"{Math.Round(value)} {unit}";
    }

    private static double ParseNumber(string text)
    {
        // Takes the first signed integer or decimal in the text, so "CPU 65.5°C" gives 65.5. No
        // match, or a failed parse, gives 0.
        var match = System.Text.RegularExpressions.Regex.Match(text, @"[-+]?\d+(?:\.\d+)?");
        return match.Success && double.TryParse(match.Value, out var value) ? value : 0;
    }

    private static string ResolveCpuModel()
    {
        try
        {
            // A blank name or any exception from the CPU info call falls back to the literal
            // "CPU".
            var cpuName = (PawnIO.CpuInfo.Name ?? "").Trim();
            return cpuName.Length == 0 ? "CPU" : cpuName;
        }
        catch
        {
            return "CPU";
        }
    }

    private static string ResolveGpuModel()
    {
        try
        {
            // 优先用 Windows 的市场名，而不是 GCU 私有 GPU 通道
            var marketing = CalleVel.Gpu.GpuGenerationProvider.Current().MarketingName?.Trim() ?? "";
            if (marketing.Length > 0) return marketing;

            // Registry adapters are tried in this order: NVIDIA, then Radeon, then Intel, then any
            // adapter with a vendor id. Each candidate must also pass IsUsableGpuAdapter, and an
            // empty result falls back to "GPU".
            var adapters = CalleVel.Gpu.GpuAdapterReader.ReadFromRegistry(out _);
            var adapter = adapters.FirstOrDefault(a => a.IsNvidia && IsUsableGpuAdapter(a))
                          ?? adapters.FirstOrDefault(a => IsUsableGpuAdapter(a) && a.Name.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
                          ?? adapters.FirstOrDefault(a => IsUsableGpuAdapter(a) && a.Name.Contains("Intel", StringComparison.OrdinalIgnoreCase))
                          ?? adapters.FirstOrDefault(a => IsUsableGpuAdapter(a) && !string.IsNullOrWhiteSpace(a.VendorId));
            // Only trust the OS adapter list; never surface GCU-private GPU profile names.
            var osName = adapter?.Name?.Trim() ?? "";
            return osName.Length == 0 ? "GPU" : osName;
        }
        catch
        {
            return "GPU";
        }
    }

    /// <summary>Virtual / indirect displays.</summary>
    private static bool IsVirtualDisplayName(string name)
    {
        // Matching uses lowercase substrings, so short hints such as "idd" or "rdp" match inside
        // any longer name that contains those letters, for example "middle".
        var n = name.ToLowerInvariant();
        string[] hints = { "virtual", "usbmmidd", "indirect", "displaylink", "idd",
            "parsec", "sunshine", "spacedesk", "duet", "twomon", "air display",
            "remote", "rdp", "vmware", "virtualbox", "hyper-v", "citrix",
            "splashtop", "basic display" };
        foreach (var h in hints)
            if (n.Contains(h, StringComparison.Ordinal))
                return true;
        return false;
    }

    private void BuildSensorBlocks()
    {
        // Without the grid no cards are built, and the metric lists stay empty.
        if (SensorBlocksGrid == null)
            return;
        SensorBlocksGrid.Children.Add(BuildCpuGpuCard("CPU", true));
        SensorBlocksGrid.Children.Add(BuildCpuGpuCard("GPU", false));
    }

    // CPU/GPU 合并卡：左侧大风扇环（%+rpm）+ 右侧参数柱。
    private Border BuildCpuGpuCard(string title, bool cpu)
    {
        var modelName = cpu ? ResolveCpuModel() : ResolveGpuModel();
        var header = new TextBlock { Text = title, Style = (Style)FindResource("CardTitle"), VerticalAlignment = VerticalAlignment.Center };
        // 芯片型号作为标题行的副标题（避免 CPU 卡里重复显示 "CPU"）；被空间挤掉时截断但不丢信息（ToolTip 完整型号）
        var modelText = new TextBlock
        {
            Text = modelName,
            Style = (Style)FindResource("MutedText"),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = modelName
        };
        var headerRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(header, 0); Grid.SetColumn(modelText, 1);
        headerRow.Children.Add(header); headerRow.Children.Add(modelText);

        var fanPanel = new StackPanel { Width = 140, VerticalAlignment = VerticalAlignment.Center };
        var fanRing = new RingGauge { Width = 116, Height = 116, HorizontalAlignment = HorizontalAlignment.Center, Animate = true };
        var dutyText = new TextBlock { Text = WpfStrings.MainWindow_xaml_Text_3, Style = (Style)FindResource("MutedText"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        fanPanel.Children.Add(fanRing);
        fanPanel.Children.Add(dutyText);
        // Each card stores its own ring and duty text. Clearing the metric list first ensures that
        // rebuilding a card restarts its indexes at 0 instead of appending after stale rows.
        if (cpu)
        {
            _cpuFanRing = fanRing;
            _cpuDutyText = dutyText;
            _cpuMetrics.Clear();
        }
        else
        {
            _gpuFanRing = fanRing;
            _gpuDutyText = dutyText;
            _gpuMetrics.Clear();
        }

        var metricsPanel = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        // Each tuple gives a label and the bar's full-scale value: CPU power is scaled to 100 W
        // and frequency to 6000 MHz; GPU power to 200 W, core clock to 3000 MHz and VRAM clock to
        // 12000 MHz. The order must match the indexes used in RefreshPerfCard.
        var defs = cpu
            ? new[] { (WpfStrings.SensorTemp, 100.0), (WpfStrings.SensorUsage, 100.0), (WpfStrings.SensorPower, 100.0), (WpfStrings.SensorFrequency, 6000.0) }
            : new[] { (WpfStrings.SensorTemp, 100.0), (WpfStrings.SensorUsage, 100.0), (WpfStrings.SensorPower, 200.0), (WpfStrings.SensorCoreFrequency, 3000.0), (WpfStrings.SensorVramFrequency, 12000.0) };
        var metrics = cpu ? _cpuMetrics : _gpuMetrics;
        foreach (var (label, max) in defs)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = new TextBlock { Text = label, Style = (Style)FindResource("MutedText") };
            var value = new TextBlock { Text = "--", Style = (Style)FindResource("MutedText"), TextAlignment = TextAlignment.Right };
            Grid.SetColumn(name, 0);
            Grid.SetColumn(value, 1);
            top.Children.Add(name);
            top.Children.Add(value);
            // The bar's Maximum is set from the defs entry, and SetMetric passes this Maximum back
            // when setting a value.
            var bar = new RoundedBar { Maximum = max, Height = 9, Margin = new Thickness(0, 5, 0, 0) };
            row.Children.Add(top);
            row.Children.Add(bar);
            metricsPanel.Children.Add(row);
            metrics.Add((bar, value, ""));
        }

        var grid = new Grid();
        // The fixed 140 px column matches fanPanel's width, so the ring column does not resize
        // with the card.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(fanPanel, 0);
        Grid.SetColumn(metricsPanel, 1);
        grid.Children.Add(fanPanel);
        grid.Children.Add(metricsPanel);

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(headerRow, 0);
        Grid.SetRow(grid, 1);
        layout.Children.Add(headerRow);
        layout.Children.Add(grid);

        return new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(5, 0, 5, 14), MinHeight = 260, Child = layout };
    }
}
