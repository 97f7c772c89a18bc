using System.Diagnostics;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace CalleVel;

/// <summary>
/// 开机自启：计划任务「L-Welvolin」在登录时以最高权限运行「程序 startup」（静默驻留托盘）。
/// 程序换了位置后旧任务会指向不存在的文件，<see cref="StartupCheck"/> 按当前路径重建。
/// </summary>
internal static class Startup
{
    internal const string TaskName = "L-Welvolin";

    internal static readonly StartupTaskPlan Plan = new(TimeSpan.FromSeconds(10), 3, TimeSpan.FromMinutes(1));

    private static string ExePath => Environment.ProcessPath ?? "";

    internal static bool IsScheduled() => RunSchtasks($"/Query /TN \"{TaskName}\"", out _);

    internal static bool Schedule()
    {
        string file = Path.Combine(Path.GetTempPath(), TaskName + "-task.xml");
        try
        {
            File.WriteAllText(file, BuildTaskXml(ExePath, Plan), Encoding.Unicode);
            bool ok = RunSchtasks($"/Create /TN \"{TaskName}\" /XML \"{file}\" /F", out string output);
            Logger.WriteLine($"[startup] 创建自启任务 ⇒ {(ok ? "OK" : "失败")} {output.Trim()}");
            return ok;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[startup] 创建自启任务失败：" + ex.Message);
            return false;
        }
        finally
        {
            try { File.Delete(file); } catch { }
        }
    }

    internal static bool UnSchedule()
    {
        bool ok = RunSchtasks($"/Delete /TN \"{TaskName}\" /F", out string output);
        Logger.WriteLine($"[startup] 删除自启任务 ⇒ {(ok ? "OK" : "失败")} {output.Trim()}");
        return ok;
    }

    /// <summary>已有自启任务且它启动的不是当前程序 ⇒ 按当前路径重建。</summary>
    internal static void StartupCheck()
    {
        if (!RunSchtasks($"/Query /TN \"{TaskName}\" /XML", out string xml)) return;
        string command = TaskCommand(xml);
        if (string.Equals(command, ExePath, StringComparison.OrdinalIgnoreCase)) return;
        Logger.WriteLine($"[startup] 自启任务指向 {command}，当前程序在 {ExePath} ⇒ 重建");
        Schedule();
    }

    /// <summary>任务 XML 里的启动程序（去掉引号）。</summary>
    internal static string TaskCommand(string taskXml)
    {
        var match = Regex.Match(taskXml, "<Command>(.*?)</Command>", RegexOptions.Singleline);
        return match.Success ? System.Net.WebUtility.HtmlDecode(match.Groups[1].Value).Trim().Trim('"') : "";
    }

    internal static string BuildTaskXml(string exePath, StartupTaskPlan plan) =>
        $"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <Triggers><LogonTrigger><Enabled>true</Enabled><Delay>{XmlConvert.ToString(plan.TriggerDelay)}</Delay></LogonTrigger></Triggers>
          <Principals><Principal id="Author"><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
          <Settings>
            <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
            <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
            <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
            <RestartOnFailure><Interval>{XmlConvert.ToString(plan.RestartInterval)}</Interval><Count>{plan.RestartCount}</Count></RestartOnFailure>
          </Settings>
          <Actions Context="Author"><Exec><Command>"{SecurityElement.Escape(exePath)}"</Command><Arguments>startup</Arguments></Exec></Actions>
        </Task>
        """;

    private static bool RunSchtasks(string arguments, out string output)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("schtasks.exe", arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit(10000);
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            output = ex.Message;
            return false;
        }
    }
}
