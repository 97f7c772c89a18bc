using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using CalleVel;
using L_Welvolin.WpfP0.Resources;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 传感器悬浮窗：置顶小窗，按间隔读取主窗给的快照。未锁定时可拖动（位置保存），
/// 锁定后鼠标穿透、不可拖动。外观（不透明度/显示内容/刷新间隔）存 AppConfig。
/// </summary>
public partial class OverlayWindow : Window
{
    /// <summary>
    /// Win32 extended-style index and the transparent bit; setting that bit makes the window pass
    /// mouse clicks through while it is locked.
    /// </summary>
    private const int GwlExStyle = -20, WsExTransparent = 0x20;
    private readonly Func<OverlaySnapshot> _snapshot;
    private readonly DispatcherTimer _timer = new();
    private int _mode;

    internal OverlayWindow(Func<OverlaySnapshot> snapshot)
    {
        InitializeComponent();
        _snapshot = snapshot;
        // Lock state and appearance are read before the window is shown. Click-through waits for
        // SourceInitialized because no window handle exists yet.
        IsLocked = ReadSavedLocked();
        var (opacity, mode, intervalMs) = ReadSavedAppearance();
        Opacity = opacity;
        _mode = mode;
        _timer.Interval = TimeSpan.FromMilliseconds(intervalMs);
        _timer.Tick += (_, _) => Refresh();
        // The timer runs only while the window is visible. Refreshing at once on show keeps the
        // text from being empty or stale for a whole interval.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) { _timer.Stop(); return; }
            Refresh();
            _timer.Start();
        };
        SourceInitialized += (_, _) => ApplyClickThrough();
        MouseLeftButtonDown += OnDrag;
        Closed += (_, _) => _timer.Stop();
        PlaceWindow();
    }

    internal bool IsLocked { get; private set; }

    internal static bool ReadSavedLocked() => AppConfig.Is("overlay_locked");

    /// <summary>
    /// Stored values are clamped on every read: opacity 90 gives 0.9 and 5 gives 0.2, an interval
    /// of 100 ms becomes 250 ms, and mode is forced into 0..1.
    /// </summary>
    internal static (double Opacity, int Mode, int IntervalMs) ReadSavedAppearance() =>
        (Math.Clamp(AppConfig.Get("overlay_opacity", 90), 20, 100) / 100.0,
         Math.Clamp(AppConfig.Get("overlay_mode", 0), 0, 1),
         Math.Clamp(AppConfig.Get("overlay_interval_ms", 1000), 250, 10000));

    internal void SetLocked(bool locked)
    {
        IsLocked = locked;
        AppConfig.Set("overlay_locked", locked ? 1 : 0);
        AppConfig.Flush();
        // Safe to call before SourceInitialized. With no handle it returns early, and the
        // SourceInitialized handler applies the saved state later.
        ApplyClickThrough();
    }

    internal void ApplyAppearance(double opacity, int mode, int intervalMs, bool resetPosition)
    {
        // Raw values are stored and then read back through ReadSavedAppearance, so the window uses
        // the clamped values. Opacity 0.1 is stored as 10 but applied as 0.2.
        AppConfig.Set("overlay_opacity", (int)Math.Round(opacity * 100));
        AppConfig.Set("overlay_mode", mode);
        AppConfig.Set("overlay_interval_ms", intervalMs);
        if (resetPosition)
        {
            // With no saved coordinates, PlaceWindow uses 16 px in from the work area's top-left
            // corner.
            AppConfig.Remove("overlay_left");
            AppConfig.Remove("overlay_top");
        }
        AppConfig.Flush();
        (Opacity, _mode, var ms) = ReadSavedAppearance();
        _timer.Interval = TimeSpan.FromMilliseconds(ms);
        if (resetPosition) PlaceWindow();
        if (IsVisible) Refresh();
    }

    private void PlaceWindow()
    {
        var area = SystemParameters.WorkArea;
        Left = AppConfig.Exists("overlay_left") ? AppConfig.Get("overlay_left", 0) : area.Left + 16;
        Top = AppConfig.Exists("overlay_top") ? AppConfig.Get("overlay_top", 0) : area.Top + 16;
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (IsLocked) return;
        // DragMove returns only after the mouse button is released, so Left and Top below hold the
        // final position.
        DragMove();
        AppConfig.Set("overlay_left", (int)Math.Round(Left));
        AppConfig.Set("overlay_top", (int)Math.Round(Top));
        AppConfig.Flush();
    }

    private void ApplyClickThrough()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // The handle is zero until the native window exists.
        if (hwnd == IntPtr.Zero) return;
        int style = GetWindowLong(hwnd, GwlExStyle);
        SetWindowLong(hwnd, GwlExStyle, IsLocked ? style | WsExTransparent : style & ~WsExTransparent);
    }

    private void Refresh()
    {
        OverlaySnapshot s;
        try { s = _snapshot(); }
        catch (Exception ex)
        {
            // Logged at most once per 60 s under this key. The previous text stays on screen.
            Logger.WriteLineThrottled("overlay-snapshot", "[overlay] 读取传感器快照失败：" + ex.Message, 60000);
            return;
        }
        string power = s.AcOnline ? WpfStrings.OverlayExternalPower : WpfStrings.OverlayBatteryPower;
        // Mode 1 is one compact line; mode 0 is the five-line detail view.
        SensorText.Text = _mode == 1
            ? $"CPU {FormatValue(s.CpuTemp, "℃")}  GPU {FormatValue(s.GpuTemp, "℃")}  {FormatValue(s.BatteryPercent, "%")}"
            : string.Join("\n",
                $"CPU  {FormatValue(s.CpuTemp, "℃")}  {FormatValue(s.CpuUsage, "%")}  {s.CpuPower:0.0}W  {FormatValue(s.CpuFrequency, "MHz")}",
                $"GPU  {FormatValue(s.GpuTemp, "℃")}  {FormatValue(s.GpuUsage, "%")}  {s.GpuPower:0.0}W  {FormatValue(s.GpuCoreFreq, "MHz")}  显存 {FormatValue(s.GpuVramUsedMb, "MB")}",
                $"风扇 {FormatValue(s.CpuFanRpm, "")} / {FormatValue(s.GpuFanRpm, " rpm")}",
                $"内存 {FormatValue(s.RamUsage, "%")}  {s.RamUsedGb:0.0}GB",
                $"电池 {FormatValue(s.BatteryPercent, "%")}  {power}" + (s.BatteryRateWatts is { } w ? $"  {w:0.0}W" : ""));
    }

    /// <summary>
    /// Negative readings mean unavailable: -1 shows "--", and 65 with "℃" shows "65℃".
    /// </summary>
    private static string FormatValue(int value, string unit) => value < 0 ? "--" : value + unit;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
