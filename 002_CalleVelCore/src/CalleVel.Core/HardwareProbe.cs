using CalleVel.Mode;

namespace CalleVel;

/// <summary>硬件能力探测的前置条件。</summary>
internal static class HardwareProbe
{
    /// <summary>
    /// 正在往 OEM 档位（固件自定义槽）写入档位参数：切档持有性能档闸门期间为 true，
    /// 能力预热先等它写完，免得读到切档途中的中间状态。
    /// </summary>
    internal static bool OemTierSeedBusy
        => PerfModeService.Instance is { } perf && !perf.WaitForActivationIdleAsync(TimeSpan.Zero).GetAwaiter().GetResult();
}
