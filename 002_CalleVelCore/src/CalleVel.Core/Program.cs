using System.Reflection;
using CalleVel.Hardware;

namespace CalleVel;

/// <summary>进程级共享状态：GCU 后端实例与界面审计开关。</summary>
internal static class Program
{
    /// <summary>当前 GCU 后端；应用完成 GCU 初始化前为 null。</summary>
    internal static WelvolinHw? hw;

    /// <summary>后端连接完成，数据条控件可以开始读数。</summary>
    internal static bool HwReady;

    /// <summary>界面审计模式（--ui-probe）：只展示，不落地任何硬件/设置写入。</summary>
    internal static bool UiAuditMode;

    /// <summary>发布版本号（入口程序集的 InformationalVersion，去掉 +构建后缀）。</summary>
    internal static string ReleaseVersion { get; } = ResolveReleaseVersion();

    private static string ResolveReleaseVersion()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(Program).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(info)) return asm.GetName().Version?.ToString() ?? "";
        var plus = info.IndexOf('+');
        return (plus > 0 ? info[..plus] : info).Trim();
    }
}
