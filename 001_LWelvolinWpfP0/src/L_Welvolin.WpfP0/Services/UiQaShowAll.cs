/*
 * Decides once per process whether the UI QA show-all switch is on and caches the answer in
 * _enabled the first time Enabled is read. It checks the process-level environment variable, then
 * the user-level one, then the config key. LogStartupState writes a single line with the resolved
 * state and the raw value from each source, and any failure reading a source counts as empty or
 * off.
 */
using System;
using CalleVel;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// UI QA：全控件共存检查（纯显示开关，不改变任何行为/取值/命令）。
///
/// 开关来源：环境变量 LWELVOLIN_UI_QA（进程级 → 用户级，取值 1/true/yes/on）| config ui_qa=1，
/// 首次读取后缓存。
/// </summary>
internal static class UiQaShowAll
{
    internal const string EnvironmentVariable = "LWELVOLIN_UI_QA";
    internal const string ConfigKey = "ui_qa";

    /// <summary>
    /// Stays null until Enabled is first read; later changes to the variables or the config are not
    /// picked up, and concurrent first reads may each call Read.
    /// </summary>
    private static bool? _enabled;
    /// <summary>
    /// A plain bool with no interlock, so the once-only log is not guarded against concurrent
    /// callers.
    /// </summary>
    private static bool _startupLogged;

    internal static bool Enabled => _enabled ??= Read();

    /// <summary>
    /// 首次调用时把开关状态及各来源的原始值写一行日志。
    /// </summary>
    internal static void LogStartupState()
    {
        if (_startupLogged)
        {
            return;
        }
        _startupLogged = true;
        var processRaw = ReadRaw(EnvironmentVariable, EnvironmentVariableTarget.Process);
        var userRaw = ReadRaw(EnvironmentVariable, EnvironmentVariableTarget.User);
        Logger.WriteLine(
            $"[qa] UI QA show-all = {(Enabled ? "ON" : "OFF")} | {EnvironmentVariable}: " +
            $"process={(processRaw.Length == 0 ? "(unset)" : processRaw)} " +
            $"user={(userRaw.Length == 0 ? "(unset)" : userRaw)} | " +
            $"config {ConfigKey}={AppConfig.Get(ConfigKey, 0)} | 仅影响显示，不改任何行为/取值/命令");
    }

    private static string ReadRaw(string name, EnvironmentVariableTarget target)
    {
        try
        {
            return Environment.GetEnvironmentVariable(name, target) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool Read()
    {
        if (IsOn(ReadRaw(EnvironmentVariable, EnvironmentVariableTarget.Process)))
        {
            return true;
        }
        if (IsOn(ReadRaw(EnvironmentVariable, EnvironmentVariableTarget.User)))
        {
            return true;
        }
        try
        {
            // Only the exact value 1 turns the switch on from config; the environment strings also
            // accept true, yes and on.
            return AppConfig.Get(ConfigKey, 0) == 1;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsOn(string raw)
    {
        // Example: " TRUE " trims to "TRUE" and matches case-insensitively, while "2" is off.
        var v = (raw ?? string.Empty).Trim();
        if (v.Length == 0)
        {
            return false;
        }
        return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("yes", StringComparison.OrdinalIgnoreCase) || v.Equals("on", StringComparison.OrdinalIgnoreCase);
    }
}
