using System.Management;

namespace CalleVel.Hardware;

/// <summary>一次档位读数：档位原始值 + 单调递增的版本号。</summary>
internal sealed record LegacyMifsSnapshot(int OperatingMode, long Version);

/// <summary>
/// 老同方 root\WMI:MICommonInterface（类 Guid = legacy GUID）：不装 GCU 时的内置性能档后端。
/// 只有类的 Guid 限定符与 legacy GUID 一致且能找到实例时才创建。
/// </summary>
internal sealed class LegacyMifsWmi
{
    internal const string LegacyGuid = "B60BFB48-3E5B-49E4-A0E9-8CFFE1B3434B";

    private LegacyMifsWmi(string instancePath) => InstancePath = instancePath;

    internal string InstancePath { get; }

    internal static LegacyMifsWmi? TryCreate()
    {
        try
        {
            using var cls = new ManagementClass(@"root\WMI:MICommonInterface");
            cls.Get();
            var guid = (cls.Qualifiers["Guid"]?.Value?.ToString() ?? "").Trim().Trim('{', '}');
            if (!string.Equals(guid, LegacyGuid, StringComparison.OrdinalIgnoreCase))
            {
                Logger.WriteLine($"Legacy MIFS：类 Guid={(guid.Length == 0 ? "无" : guid)} ≠ legacy ⇒ 不接管");
                return null;
            }
            using var instances = cls.GetInstances();
            var path = instances.OfType<ManagementObject>().Select(o => o.Path.RelativePath).FirstOrDefault(p => p.Length > 0);
            Logger.WriteLine("Legacy MIFS 探测：" + (path == null ? "类在但没有实例 ⇒ 不接管" : "实例=\"" + path + "\""));
            return path == null ? null : new LegacyMifsWmi(path);
        }
        catch (Exception ex)
        {
            Logger.WriteLine("Legacy MIFS 探测失败（已忽略）：" + ex.Message);
            return null;
        }
    }
}
