using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CalleVel.Gpu;

/// <summary>从注册表显示适配器类（{4d36e968-…}）读取显卡清单；只读，不起进程、不做 WMI。</summary>
internal static class GpuAdapterReader
{
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <param name="registryReadable">显示适配器类键能否打开；false 时清单为空且不代表"没有显卡"。</param>
    internal static List<GpuAdapter> ReadFromRegistry(out bool registryReadable)
    {
        var adapters = new List<GpuAdapter>();
        registryReadable = false;
        try
        {
            using var classKey = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            if (classKey == null)
            {
                return adapters;
            }

            registryReadable = true;
            foreach (string sub in classKey.GetSubKeyNames())
            {
                // 实例子键为 0000、0001…；Properties 等子键无权限也无关
                if (sub.Length != 4 || !sub.All(char.IsDigit))
                {
                    continue;
                }

                using var key = classKey.OpenSubKey(sub);
                string name = (key?.GetValue("DriverDesc") as string ?? "").Trim();
                if (name.Length == 0)
                {
                    continue;
                }

                var vendor = Regex.Match(key!.GetValue("MatchingDeviceId") as string ?? "", @"VEN_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                adapters.Add(new GpuAdapter(name, vendor.Success ? vendor.Groups[1].Value.ToUpperInvariant() : ""));
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("gpu-adapter-registry", "[gpu] 读取显示适配器注册表失败：" + ex.Message);
        }

        return adapters;
    }
}
