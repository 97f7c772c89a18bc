namespace CalleVel.Hardware;

/// <summary>
/// 安装/拉起 UWACPIDriver 内核驱动（<see cref="AcpiDriverEc"/> 的 <c>\\.\ACPIDriver</c> 通道）。
/// 来源：随包的 <c>{app}\UWACPIDriver\UWACPIDriver.sys</c> 或 <c>%ProgramFiles%\L-Welvolin\UWACPIDriver\UWACPIDriver.sys</c>；
/// 服务已存在只试启，不存在则 <c>sc create type= kernel start= auto</c> 注册后试启。需管理员权限。
/// </summary>
internal static class AcpiDriverInstaller
{
    private const string ServiceName = "UWACPIDriver";

    /// <summary>驱动可用返回 true；force=true 时即使已可用也重新注册路径并试启。</summary>
    internal static bool EnsureInstalled(bool force, out string detail)
    {
        if (!force && AcpiDriverEc.IsAvailable())
        {
            detail = "ACPIDriver 已可用";
            return true;
        }
        try
        {
            InpOutDriverInstaller.RunSc("query " + ServiceName, out string query);
            bool serviceExists = query.IndexOf("1060", StringComparison.Ordinal) < 0; // 1060=服务不存在
            string source = FindDriverSource();
            if (!serviceExists || force)
            {
                if (source.Length == 0)
                {
                    detail = "随包缺少 UWACPIDriver.sys（应在 {app}\\UWACPIDriver\\UWACPIDriver.sys）";
                    Logger.WriteLineIfChanged("acpi-driver-install", "[acpi-driver] " + detail);
                    return false;
                }
                if (!InpOutDriverInstaller.RunSc($"create {ServiceName} type= kernel start= auto binPath= \"{source}\"", out _))
                    InpOutDriverInstaller.RunSc($"config {ServiceName} binPath= \"{source}\"", out _);
            }
            InpOutDriverInstaller.RunSc("start " + ServiceName, out string started);
            Thread.Sleep(400);
            bool ok = AcpiDriverEc.IsAvailable();
            detail = ok ? "驱动已就绪" : "驱动试启后仍不可用（start: " + started.Trim() + "）";
            Logger.WriteLineIfChanged("acpi-driver-install", "[acpi-driver] " + detail);
            return ok;
        }
        catch (Exception ex)
        {
            detail = "驱动安装异常：" + ex.GetType().Name + " " + ex.Message;
            Logger.WriteLine("[acpi-driver] " + detail);
            return false;
        }
    }

    private static string FindDriverSource()
    {
        foreach (string candidate in new[]
        {
            Path.Combine(AppContext.BaseDirectory, ServiceName, ServiceName + ".sys"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "L-Welvolin", ServiceName, ServiceName + ".sys"),
        })
        {
            if (File.Exists(candidate)) return candidate;
        }
        return "";
    }
}
