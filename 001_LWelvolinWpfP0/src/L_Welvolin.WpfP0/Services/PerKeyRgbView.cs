/*
 * Gives the window one narrow handle onto the shared per-key keyboard RGB object. Attach asks
 * WpfBackend for that object and wraps it, or logs the failure and returns null. Each property,
 * and each method except Attach, reads, writes or calls straight through to the wrapped
 * KeyboardRgb with no caching or checks of its own. A value read here is therefore whatever the
 * shared object holds at that moment. A value set here lands on the same object that other code
 * using it will see. Persisting settings is left to an explicit SaveConfig call.
 */
using System.Drawing;
using CalleVel.Hardware;
using System.Threading.Tasks;

namespace L_Welvolin.WpfP0.Services;

/// <summary>新版窗口对 <see cref="KeyboardRgb"/> 的边界。窗口只允许通过这里观察和改变全局逐键 RGB。</summary>
public sealed class PerKeyRgbView
{
    /// <summary>
    /// The single shared RGB object that every member forwards to; it is set once in the
    /// constructor and never replaced.
    /// </summary>
    readonly KeyboardRgb _rgb;
    /// <summary>
    /// Private, so Attach is the only way to get a view, and a view never exists without an RGB
    /// object behind it.
    /// </summary>
    PerKeyRgbView(KeyboardRgb rgb) { _rgb = rgb; }
    /// <summary>确保全局逐键 RGB 对象可用；连接由页面初始化异步/事件驱动完成。</summary>
    public static PerKeyRgbView Attach()
    {
        // Any exception from the backend is logged with the "[hid-fx]" prefix and turned into a
        // null result, so callers must handle null either way.
        try
        {
            var rgb = WpfBackend.EnsurePerKeyRgb();
            // A null from the backend also yields null rather than a view around nothing.
            return rgb is null ? null : new PerKeyRgbView(rgb);
        }
        catch (System.Exception e) { Logger.WriteError("[hid-fx] 打开单键灯效窗口失败：" + e.Message); return null; }
    }
    /// <summary>
    /// Connection state and the last error are read live from the RGB object, so they can change
    /// between two reads.
    /// </summary>
    public bool IsConnected => _rgb.IsConnected;
    public string LastError => _rgb.LastError;
    public bool KbPowerOn { get => _rgb.KbPowerOn; set => _rgb.KbPowerOn = value; }
    public bool UseGlobalInput { get => _rgb.UseGlobalInput; set => _rgb.UseGlobalInput = value; }
    public int Brightness { get => _rgb.Brightness; set => _rgb.Brightness = value; }
    public int KbHidMode { get => _rgb.KbHidMode; set => _rgb.KbHidMode = value; }
    public int TargetFps { get => _rgb.TargetFps; set => _rgb.TargetFps = value; }
    public int WaveAngle { get => _rgb.WaveAngle; set => _rgb.WaveAngle = value; }
    public int WaveSpeed { get => _rgb.WaveSpeed; set => _rgb.WaveSpeed = value; }
    public Color BreathColor { get => _rgb.BreathColor; set => _rgb.BreathColor = value; }
    public int BreathSpeed { get => _rgb.BreathSpeed; set => _rgb.BreathSpeed = value; }
    public int BreathSmooth { get => _rgb.BreathSmooth; set => _rgb.BreathSmooth = value; }
    public int SparkleDensity { get => _rgb.SparkleDensity; set => _rgb.SparkleDensity = value; }
    public int SparkleSpeed { get => _rgb.SparkleSpeed; set => _rgb.SparkleSpeed = value; }
    public bool WheelReverse { get => _rgb.WheelReverse; set => _rgb.WheelReverse = value; }
    public int WheelSpeed { get => _rgb.WheelSpeed; set => _rgb.WheelSpeed = value; }
    public int LightningWidth { get => _rgb.LightningWidth; set => _rgb.LightningWidth = value; }
    public int LightningSpeed { get => _rgb.LightningSpeed; set => _rgb.LightningSpeed = value; }
    public int LightningSmooth { get => _rgb.LightningSmooth; set => _rgb.LightningSmooth = value; }
    public int LightningConcurrent { get => _rgb.LightningConcurrent; set => _rgb.LightningConcurrent = value; }
    public int FlameSpeed { get => _rgb.FlameSpeed; set => _rgb.FlameSpeed = value; }
    public int FlameSmooth { get => _rgb.FlameSmooth; set => _rgb.FlameSmooth = value; }
    public int RainDensity { get => _rgb.RainDensity; set => _rgb.RainDensity = value; }
    public int RainSpeed { get => _rgb.RainSpeed; set => _rgb.RainSpeed = value; }
    public int RainColorCount { get => _rgb.RainColorCount; set => _rgb.RainColorCount = value; }
    /// <summary>
    /// Only the array reference is exposed, with no setter, so the array itself cannot be swapped
    /// through this view.
    /// </summary>
    public Color[] RainColors => _rgb.RainColors;
    public int MatrixDensity { get => _rgb.MatrixDensity; set => _rgb.MatrixDensity = value; }
    public int MatrixSpeed { get => _rgb.MatrixSpeed; set => _rgb.MatrixSpeed = value; }
    public int MatrixStyle { get => _rgb.MatrixStyle; set => _rgb.MatrixStyle = value; }
    public int MatrixColorCount { get => _rgb.MatrixColorCount; set => _rgb.MatrixColorCount = value; }
    public Color[] MatrixColors => _rgb.MatrixColors;
    public Color ReactiveColor { get => _rgb.ReactiveColor; set => _rgb.ReactiveColor = value; }
    public int ReactiveDuration { get => _rgb.ReactiveDuration; set => _rgb.ReactiveDuration = value; }
    public bool ReactiveRandom { get => _rgb.ReactiveRandom; set => _rgb.ReactiveRandom = value; }
    public Color StaticColor { get => _rgb.StaticColor; set => _rgb.StaticColor = value; }
    public Color[] StaticColors => _rgb.StaticColors;
    public int StaticLayout { get => _rgb.StaticLayout; set => _rgb.StaticLayout = value; }
    public int StaticZones { get => _rgb.StaticZones; set => _rgb.StaticZones = value; }
    /// <summary>
    /// Setters above only change the object; nothing here persists them until this is called.
    /// </summary>
    public void SaveConfig() => _rgb.SaveConfig();
    /// <summary>
    /// The mode number is passed through unchanged; its meaning and range are decided by
    /// KeyboardRgb.
    /// </summary>
    public void StartMode(int mode) => _rgb.StartMode(mode);
    public void StopCurrentEffect() => _rgb.StopCurrentEffect();
    public bool ApplyBrightnessToDevice() => _rgb.ApplyBrightnessToDevice();
    /// <summary>
    /// Connect is the synchronous path and EnsureHidReadyAsync the awaitable one; both report
    /// success as a bool.
    /// </summary>
    public bool Connect() => _rgb.Connect();
    public Task<bool> EnsureHidReadyAsync() => _rgb.EnsureHidReadyAsync();
}
