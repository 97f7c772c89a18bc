using System.Diagnostics;
using System.Management;

namespace CalleVel.Helpers;

/// <summary>
/// 官方控制台隔离：GCU 模式只关掉官方界面（服务照常给本程序用）；
/// EC 模式本程序直写 EC，官方界面与 GCU 服务（GCUService / GCUBridge）都要停，否则双方抢写。
/// 服务经 WMI Win32_Service 停 / 启。
/// </summary>
internal static class OfficialConsoleIsolation
{
    private static readonly string[] ServiceNames = ["GCUService", "GCUBridge"];
    private static readonly string[] UiProcessNames = ["ControlCenter", "GamingCenter", "GamingCenter2", "MyControlCenter"];

    internal static (bool Launched, string Detail) EnsureEcModeIsolation()
    {
        var (uiOk, ui) = EnsureGcuModeUiIsolation();
        var (svcOk, svc) = PauseGcuServicesForEcMode();
        return (uiOk && svcOk, ui + " · " + svc);
    }

    internal static (bool Ok, string Detail) EnsureGcuModeUiIsolation()
    {
        int closed = CloseOfficialUi(out int left);
        return (left == 0, $"官方界面：关闭 {closed} 个{(left > 0 ? $"，{left} 个未能关闭" : "")}");
    }

    /// <summary>守卫：只在发现官方界面 / 服务又起来时动手；没事返回空串。</summary>
    internal static string GuardEcModeIsolation()
    {
        var ui = GuardGcuModeUiIsolation();
        if (!ServiceNames.Any(n => ServiceState(n) == "Running")) return ui;
        return (ui.Length > 0 ? ui + " · " : "") + PauseGcuServicesForEcMode().Detail;
    }

    internal static string GuardGcuModeUiIsolation()
        => UiProcessNames.Any(n => Process.GetProcessesByName(n).Length > 0) ? EnsureGcuModeUiIsolation().Detail : "";

    internal static (bool Ok, string Detail) PauseGcuServicesForEcMode() => SetServices(false);

    internal static (bool Ok, string Detail) ResumeGcuServicesForEcMode() => SetServices(true);

    private static int CloseOfficialUi(out int left)
    {
        int closed = 0;
        left = 0;
        foreach (var p in UiProcessNames.SelectMany(Process.GetProcessesByName))
        {
            using (p)
            {
                try { p.Kill(); p.WaitForExit(2000); closed++; }
                catch (Exception ex) { left++; Logger.WriteLine($"[official-console] 关闭 {p.ProcessName} 失败：{ex.Message}"); }
            }
        }
        return closed;
    }

    private static (bool Ok, string Detail) SetServices(bool run)
    {
        bool ok = true;
        var parts = new List<string>();
        foreach (var name in ServiceNames)
        {
            var state = ServiceState(name);
            if (state == null) { parts.Add(name + " 未安装"); continue; }
            if ((state == "Running") == run) { parts.Add($"{name} 已是 {state}"); continue; }
            try
            {
                using var service = new ManagementObject($"Win32_Service.Name='{name}'");
                var code = Convert.ToUInt32(service.InvokeMethod(run ? "StartService" : "StopService", null));
                ok &= code == 0;
                parts.Add($"{name} {(run ? "启动" : "停止")} ⇒ {(code == 0 ? "OK" : "返回码 " + code)}");
            }
            catch (Exception ex) { ok = false; parts.Add($"{name} {(run ? "启动" : "停止")}失败：{ex.Message}"); }
        }
        return (ok, "GCU 服务：" + string.Join("，", parts));
    }

    /// <summary>服务状态（Running / Stopped …）；未安装或查不到返 null。</summary>
    private static string? ServiceState(string name)
    {
        try
        {
            using var service = new ManagementObject($"Win32_Service.Name='{name}'");
            service.Get();
            return service["State"]?.ToString();
        }
        catch { return null; }
    }
}
