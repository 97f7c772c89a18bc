namespace CalleVel.Hardware;

/// <summary>GCU 缺席时的 EC 直控模式（AppConfig gcu_ec_direct / 环境变量 LM_GCU_EC_DIRECT）与本次运行的重连抑制。</summary>
internal static class GcuEcMode
{
    private static volatile string? _retrySuppressedReason;

    internal static bool IsEcMode => GcuEcExperimental.DirectMode;

    /// <summary>用户在本次运行里选择保持 GCU 模式：不再弹「GCU 连不上」的重连提示。</summary>
    internal static bool ConnectRetrySuppressed => _retrySuppressedReason != null;

    internal static void AutoEnterEcModeWhenGcuMissing(string reason)
    {
        AppConfig.Set("gcu_ec_direct", 1);
        AppConfig.Flush();
        Logger.WriteLine("[gcu-ec] 进入 EC 直控模式：" + reason);
    }

    internal static void SuppressConnectRetryForRun(string reason)
    {
        _retrySuppressedReason = reason;
        Logger.WriteLine("[gcu-ec] 本次运行不再提示 GCU 重连：" + reason);
    }
}
