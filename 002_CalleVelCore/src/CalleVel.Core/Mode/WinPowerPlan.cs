using System.Runtime.InteropServices;

namespace CalleVel.Mode;

/// <summary>Windows 电源计划：当前计划、切换、枚举，以及计划里的处理器性能提升模式（睿频模式）。</summary>
internal static class WinPowerPlan
{
    private const uint AccessScheme = 16;

    [DllImport("powrprof.dll")]
    private static extern uint PowerEnumerate(IntPtr root, IntPtr scheme, IntPtr sub, uint accessFlags, uint index, byte[]? buffer, ref uint size);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadFriendlyName(IntPtr root, ref Guid scheme, IntPtr sub, IntPtr setting, byte[]? buffer, ref uint size);

    /// <summary>当前计划 GUID（小写 D 格式）；读不到返回 null。</summary>
    internal static string? GetActivePlan() => PowerNative.ActiveScheme()?.ToString("D");

    internal static bool SetActive(string guid)
    {
        bool ok = Guid.TryParse(guid, out Guid scheme) && PowerNative.SetActiveScheme(scheme);
        Logger.WriteLine("[power] 切换电源计划 " + guid + " ⇒ " + (ok ? "成功" : "失败"));
        return ok;
    }

    /// <summary>本机全部电源计划（GUID, 名称）。</summary>
    internal static IReadOnlyList<(string Guid, string Name)> Plans()
    {
        var plans = new List<(string Guid, string Name)>();
        try
        {
            for (uint i = 0; ; i++)
            {
                byte[] buffer = new byte[16];
                uint size = (uint)buffer.Length;
                if (PowerEnumerate(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, AccessScheme, i, buffer, ref size) != 0) break;
                var scheme = new Guid(buffer);
                uint nameSize = 0;
                PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, null, ref nameSize);
                var name = new byte[nameSize];
                string text = nameSize > 0 && PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, name, ref nameSize) == 0
                    ? System.Text.Encoding.Unicode.GetString(name).TrimEnd('\0')
                    : scheme.ToString("D");
                plans.Add((scheme.ToString("D"), text));
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("power-plan-enum", "[power] 枚举电源计划失败：" + ex.Message);
        }
        return plans;
    }

    /// <summary>处理器性能提升模式（0 禁用 / 1 启用 / 2 高效…）：插电 / 电池。</summary>
    internal static bool TryGetBoost(out int ac, out int dc) => PowerNative.TryReadValue(PowerNative.SubProcessor, PowerNative.PerfBoostMode, out ac, out dc);

    /// <summary>插电与电池同时写同一个睿频模式。</summary>
    internal static bool TrySetBoost(int value) => PowerNative.TryWriteValue(PowerNative.SubProcessor, PowerNative.PerfBoostMode, value, value);
}
