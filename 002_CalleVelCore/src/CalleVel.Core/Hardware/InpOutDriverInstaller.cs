using System.Diagnostics;
using System.IO;

namespace CalleVel.Hardware;

/// <summary>
/// 无界机型自动安装 inpoutx64 内核驱动（端口 I/O 访问 EC 的前提）。
/// <para>
/// 来源：随包的 <c>{app}\inpoutx64\inpoutx64.sys</c>（或 <c>{app}\inpoutx64.sys</c>），复制到
/// System32\drivers 后用 <c>sc create type= kernel start= demand</c> 注册并 <c>sc start</c> 试启。
/// </para>
/// <para>
/// 幂等：服务已存在 → 只刷新路径并试启。安装需管理员权限。
/// </para>
/// </summary>
internal static class InpOutDriverInstaller
{
    /// <summary>
    /// The name also serves as the subfolder searched under the application directory.
    /// </summary>
    private const string ServiceName = "inpoutx64";

    /// <summary>inpoutx64 已可用 → 直接返回 true；非无界机型 → 不安装、返回 false；否则从随包副本安装并试启，返回是否可用。</summary>
    internal static bool TryEnsureInstalled(out string detail)
    {
        // IsAvailable also counts the ACPI channel, so a working ACPI channel skips installation
        // entirely.
        if (I2ecInpOut.IsAvailable)
        {
            detail = "inpoutx64 已可用";
            return true;
        }
        if (!IsWujieMachine())
        {
            detail = "非无界机型 ⇒ 不安装 inpoutx64 驱动";
            return false;
        }
        try
        {
            string src = FindDriverSource();
            if (string.IsNullOrEmpty(src))
            {
                detail = "随包缺少 inpoutx64.sys（应在 {app}\\inpoutx64\\inpoutx64.sys）";
                return false;
            }
            string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "inpoutx64.sys");
            RunSc("query inpoutx64", out string query);
            // Only output containing 1060 counts as absent. Any other output, including an error
            // text from failing to run sc, is treated as an existing service.
            bool serviceExists = query.IndexOf("1060", StringComparison.Ordinal) < 0; // 1060=服务不存在

            // 服务不存在时才复制驱动文件；服务已存在时文件可能正被占用。
            if (!serviceExists)
                File.Copy(src, target, overwrite: true);

            // sc requires a space after each "=". A failed create, error 1056, or "already exists"
            // all fall through to config to refresh binPath.
            if (!RunSc("create inpoutx64 type= kernel start= demand binPath= " + target, out string created)
                || created.IndexOf("1056", StringComparison.Ordinal) >= 0
                || created.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                RunSc("config inpoutx64 binPath= " + target, out _); // 已存在 → 刷新路径
            }
            RunSc("start inpoutx64", out string started);
            // 等驱动加载后重新初始化并复查
            Thread.Sleep(400);
            // The initialization result is cached, so it must be reset here or the pre-install
            // failure would be returned again.
            I2ecInpOut.ResetInitialization();
            bool ok = I2ecInpOut.IsAvailable;
            // Rollback removes only what this call created. A service that existed beforehand is
            // left in place.
            if (!ok && !serviceExists)
            {
                // 试启失败 → 删掉刚装的服务和文件
                RunSc("stop inpoutx64", out _);
                RunSc("delete inpoutx64", out _);
                try
                {
                    if (File.Exists(target))
                        File.Delete(target);
                }
                catch
                {
                    /* 文件被占时下次再装即可 */
                }
            }
            detail = ok ? "驱动已安装并可用" : "驱动安装后仍不可用（start: " + started.Trim() + "）";
            Logger.WriteLine("[inpout] 自动安装驱动：" + detail + " · sys=" + src);
            return ok;
        }
        catch (Exception ex)
        {
            detail = "驱动安装异常：" + ex.GetType().Name + " " + ex.Message;
            Logger.WriteLine("[inpout] " + detail);
            return false;
        }
    }

    private static bool IsWujieMachine()
    {
        try
        {
            if (Program.hw?.WujieSmuApu == true)
                return true;
            // A null model is treated as empty, and the match ignores case.
            string model = CalleVel.Contracts.WelvolinDeviceCapabilities.Current.Model ?? "";
            return model.IndexOf("WUJIE", StringComparison.OrdinalIgnoreCase) >= 0
                || model.IndexOf("无界", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }

    private static string FindDriverSource()
    {
        // 先找 {app}\inpoutx64\inpoutx64.sys，再找 {app}\inpoutx64.sys。
        foreach (string cand in new[]
        {
            Path.Combine(AppContext.BaseDirectory, ServiceName, "inpoutx64.sys"),
            Path.Combine(AppContext.BaseDirectory, "inpoutx64.sys"),
        })
        {
            if (File.Exists(cand))
                return cand;
        }
        // An empty string means not found. The caller checks it with IsNullOrEmpty.
        return "";
    }

    internal static bool RunSc(string arguments, out string output)
    {
        output = "";
        try
        {
            using var proc = new Process();
            proc.StartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"),
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            proc.Start();
            output = proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd();
            // If sc still runs after 5000 ms, reading ExitCode throws InvalidOperationException.
            // The catch turns that into false.
            proc.WaitForExit(5000);
            return proc.ExitCode == 0;
        }
        catch (Exception ex)
        {
            output = ex.GetType().Name + " " + ex.Message;
            return false;
        }
    }
}
