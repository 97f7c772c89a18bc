using CalleVel.Hardware;
using Microsoft.Win32;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 「禁用 Win 更新」快捷开关：组策略 NoAutoUpdate + Windows Update 服务（wuauserv）禁用并停止；恢复时撤销两者、服务改回手动。
/// 状态以服务启动类型为准。需要管理员权限。
/// </summary>
internal static class WindowsUpdateGuard
{
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\wuauserv";
    private const int StartDisabled = 4;

    internal readonly record struct Result(bool Ok, string Detail)
    {
        internal string UserDetail() => Ok ? Detail : "未完成：" + Detail;
    }

    /// <summary>服务已禁用；读不到返回 null。</summary>
    internal static bool? IsDisabled()
    {
        try
        {
            using var service = Registry.LocalMachine.OpenSubKey(ServiceKey);
            return service?.GetValue("Start") is int start ? start == StartDisabled : null;
        }
        catch
        {
            return null;
        }
    }

    internal static Result SetDisabled(bool disabled)
    {
        try
        {
            using (var policy = Registry.LocalMachine.CreateSubKey(PolicyKey))
            {
                if (disabled) policy.SetValue("NoAutoUpdate", 1, RegistryValueKind.DWord);
                else policy.DeleteValue("NoAutoUpdate", false);
            }
            InpOutDriverInstaller.RunSc($"config wuauserv start= {(disabled ? "disabled" : "demand")}", out string output);
            if (disabled) InpOutDriverInstaller.RunSc("stop wuauserv", out _);
            bool ok = IsDisabled() == disabled;
            return new(ok, ok ? (disabled ? "已禁用自动更新并停止 Windows Update 服务" : "已恢复 Windows Update") : output.Trim());
        }
        catch (Exception ex)
        {
            return new(false, ex.Message);
        }
    }
}
