namespace CalleVel.Usage;

/// <summary>匿名使用统计的用户同意（usage_telemetry，默认不参与）；首次引导与设置页读写同一个键。</summary>
internal static class UsageTelemetry
{
    private const string Key = "usage_telemetry";

    internal static bool Enabled => AppConfig.Is(Key);

    internal static void SetEnabled(bool on) => AppConfig.Set(Key, on ? 1 : 0);
}
