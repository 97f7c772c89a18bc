using Microsoft.Win32;

namespace CalleVel.Hardware;

/// <summary>GCU 载荷探测：已登记服务的 ImagePath 指向的程序文件是否真的在盘上。</summary>
internal static class GcuPayloadProbe
{
    internal static bool TryDetect(out bool present, out string source)
    {
        present = false;
        source = "";
        foreach (var name in WelvolinHw.GcuServiceNames)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name, writable: false);
                var image = key?.GetValue("ImagePath") as string;
                if (string.IsNullOrWhiteSpace(image)) continue;
                var path = Environment.ExpandEnvironmentVariables(image.Trim());
                path = path.StartsWith('"') ? path[1..path.IndexOf('"', 1)] : path.Split(" -", 2)[0];
                source = name + ":" + path;
                present = File.Exists(path);
                if (present) return true;
            }
            catch (Exception ex)
            {
                source = name + ":" + ex.GetType().Name;
            }
        }
        return source.Length > 0;
    }
}
