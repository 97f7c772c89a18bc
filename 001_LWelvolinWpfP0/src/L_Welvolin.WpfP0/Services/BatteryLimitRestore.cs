using System.Threading;
using CalleVel;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 记忆用户最后一次保存的充电阈值（开关 + 起充/停充），启动后按当前后端写回一次。
/// 关闭时只记开关，阈值保留给界面回显。
/// </summary>
internal static class BatteryLimitRestore
{
    private const string EnabledKey = "charge_threshold_on";
    private const string LowKey = "charge_threshold_low";
    private const string HighKey = "charge_threshold_high";

    private static int _ran;

    /// <summary>
    /// When disabled, only the switch is written. The previous low and high stay stored for the UI
    /// to show.
    /// </summary>
    internal static void SaveConfig(bool enabled, int low, int high)
    {
        AppConfig.Set(EnabledKey, enabled ? 1 : 0);
        if (enabled)
        {
            AppConfig.Set(LowKey, low);
            AppConfig.Set(HighKey, high);
        }
        AppConfig.Flush();
        Logger.WriteLine("[battery-limit] 记忆阈值：" + (enabled ? $"开 · 起充 {low}% · 停充 {high}%" : "关"));
    }

    /// <summary>
    /// Returns true for any stored pair with 0 &lt; low &lt; high, even when the switch is off, so
    /// callers must check enabled. For example, 60/80 is valid; 80/80 or a missing high is not.
    /// </summary>
    internal static bool TryLoad(out bool enabled, out int low, out int high)
    {
        enabled = AppConfig.Is(EnabledKey);
        low = AppConfig.Get(LowKey, 0);
        high = AppConfig.Get(HighKey, 0);
        return AppConfig.Exists(HighKey) && low > 0 && low < high;
    }

    /// <summary>启动后执行一次：记忆为开启时经充电限制服务写回；失败只记日志，不重试。</summary>
    internal static void RunOnce(string reason)
    {
        // The flag is set before any check, so a skip or a failed write is never retried in this
        // process, even with concurrent callers.
        if (Interlocked.Exchange(ref _ran, 1) != 0) return;
        if (!TryLoad(out bool enabled, out int low, out int high) || !enabled)
        {
            Logger.WriteLine($"[battery-limit] {reason}：没有开启的阈值记忆 ⇒ 跳过");
            return;
        }
        // 借用当前后端的 hw，不释放（hw 归 WpfBackend 所有）。
        var backend = new BackendAccessor();
        // With no hardware, the accessor stays empty, Supported is false, and the run is skipped.
        if (WpfBackend.HwOrProgram is { } hw) backend.Attach(new BackendProbe(hw, WpfBackend.Service));
        var service = new ChargeLimitService(backend);
        if (!service.Supported)
        {
            Logger.WriteLine($"[battery-limit] {reason}：本机不支持充电阈值 ⇒ 跳过");
            return;
        }
        // The stored thresholds go to hardware as-is, without SaveThreshold's 1..99 validation.
        var result = service.EnableThresholdRaw(low, high);
        Logger.WriteLine($"[battery-limit] {reason}：写回 起充 {low}% · 停充 {high}% ⇒ {(result.Ok ? "OK" : "FAIL")} {result.Detail}");
    }
}
