namespace CalleVel.Hardware;

/// <summary>
/// 灯光兼容开关：环境变量（进程/用户）优先，其次 config.json；启动时各记一行日志。
/// KeyboardKindModelEnabled = 按型号键库判断键盘分区（默认开，置 0 回落旧的 1/2 单区判据）。
/// </summary>
internal static class LightCompatibilitySwitches
{
    internal static bool KeyboardKindModelEnabled => Read("LWELVOLIN_KBD_KIND_MODEL", "keyboard_kind_model", true);

    internal static void LogStartupState() => Log(nameof(KeyboardKindModelEnabled), "LWELVOLIN_KBD_KIND_MODEL", "keyboard_kind_model", true);

    internal static bool Read(string env, string configKey, bool defaultOn)
    {
        var raw = (Environment.GetEnvironmentVariable(env) ?? Environment.GetEnvironmentVariable(env, EnvironmentVariableTarget.User) ?? "").Trim();
        if (raw.Length > 0) return raw is "1" or "true" or "on";
        return AppConfig.Get(configKey, defaultOn ? 1 : 0) == 1;
    }

    internal static void Log(string name, string env, string configKey, bool defaultOn)
        => Logger.WriteLine($"[switch] {name} = {(Read(env, configKey, defaultOn) ? "ON" : "OFF")} | {env}={Environment.GetEnvironmentVariable(env) ?? "(unset)"} | config {configKey}={AppConfig.GetString(configKey) ?? "(unset)"} | 默认={(defaultOn ? "ON" : "OFF")}");
}

/// <summary>强制 30 系性能档路径（默认关）。</summary>
internal static class Force30Perf
{
    internal static void LogStartupState() => LightCompatibilitySwitches.Log(nameof(Force30Perf), "LWELVOLIN_FORCE_30_PERF", "force_30_perf", false);
}

/// <summary>键盘 Keyboard/Ctrl 报文发布开关（默认开）。</summary>
internal static class KeyboardCtrlPublishSwitch
{
    internal static void LogStartupState() => LightCompatibilitySwitches.Log(nameof(KeyboardCtrlPublishSwitch), "LWELVOLIN_KBD_CTRL_PUBLISH", "keyboard_ctrl_publish", true);
}

/// <summary>键盘 Keyboard/Ctrl 分块计数开关（默认开）。</summary>
internal static class KeyboardCtrlBlockCountSwitch
{
    internal static void LogStartupState() => LightCompatibilitySwitches.Log(nameof(KeyboardCtrlBlockCountSwitch), "LWELVOLIN_KBD_CTRL_BLOCK_COUNT", "keyboard_ctrl_block_count", true);
}
