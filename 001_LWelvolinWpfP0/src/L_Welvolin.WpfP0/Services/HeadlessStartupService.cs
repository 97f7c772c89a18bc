namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 无界面的开机自启入口：--startup-task on|off 创建 / 删除登录自启计划任务（<see cref="CalleVel.Startup"/>），处理完退出。
/// 供安装器或提权后的自身调用；退出码 0 成功、1 失败、2 参数错误。
/// </summary>
internal static class HeadlessStartupService
{
    internal const string Argument = "--startup-task";

    internal static bool TryHandle(string[] args, out int exitCode)
    {
        exitCode = 0;
        int index = Array.FindIndex(args, a => string.Equals(a, Argument, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return false;
        string action = index + 1 < args.Length ? args[index + 1].ToLowerInvariant() : "";
        bool? ok = action switch
        {
            "on" => CalleVel.Startup.Schedule(),
            "off" => CalleVel.Startup.UnSchedule(),
            _ => null,
        };
        exitCode = ok switch { true => 0, false => 1, null => 2 };
        if (ok == null) Logger.WriteLine($"[startup] {Argument} 只接受 on / off：{action}");
        Logger.Flush();
        return true;
    }
}
