using System.Text.Json;
using CalleVel.Contracts;

namespace CalleVel.Hardware.Architecture;

/// <summary>灯光通道设置的本地持久化：每个通道（MQTT topic）一份 JSON，存 AppConfig 键 light_channel_&lt;topic&gt;。</summary>
internal static class LightingSettingsStore
{
    private const string KeyPrefix = "light_channel_";

    internal static bool TryLoad(string topic, out LightChannelSettings settings)
    {
        settings = default;
        var json = AppConfig.GetString(KeyPrefix + topic);
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            settings = JsonSerializer.Deserialize<LightChannelSettings>(json);
            return settings.Effect != null;
        }
        catch (JsonException ex)
        {
            Logger.WriteLineIfChanged("light-store-bad:" + topic, $"[light-store] {topic} 保存值无法解析，按未保存处理：{ex.Message}");
            return false;
        }
    }

    /// <summary>读保存值；从未保存过则给默认（效果=defaultEffect，亮度 4、速度 1、白色，电源未显式指定）。</summary>
    internal static LightChannelSettings Load(string topic, string defaultEffect)
        => TryLoad(topic, out var settings) ? settings : new LightChannelSettings(defaultEffect, 4, 1, -1, false);

    internal static void Save(string topic, LightChannelSettings settings)
        => AppConfig.Set(KeyPrefix + topic, JsonSerializer.Serialize(settings));

    /// <summary>只改开关并标为显式指定，其余字段保留。</summary>
    internal static void SavePower(string topic, bool powerOn, string trigger)
    {
        Save(topic, Load(topic, "Single") with { PowerOn = powerOn, PowerExplicit = true });
        Logger.WriteLine($"[light-store] {topic} 电源={(powerOn ? "开" : "关")}（触发={trigger}）");
    }

    /// <summary>用户明确开/关过某个通道。</summary>
    internal static bool HasUserLightingIntent() => Saved().Any(s => s.Settings.PowerExplicit);

    /// <summary>保存过任一通道的设置。</summary>
    internal static bool HasPersistedLightingIntent() => Saved().Any();

    internal static string DescribeForDiagnostics()
    {
        var parts = Saved().Select(s => $"{s.Topic}={s.Settings.Effect} 亮度={s.Settings.Light} 电源={(s.Settings.PowerOn ? "开" : "关")}{(s.Settings.PowerExplicit ? "(显式)" : "")}").ToList();
        return parts.Count == 0 ? "(未保存任何灯光设置)" : string.Join(" · ", parts);
    }

    private static IEnumerable<(string Topic, LightChannelSettings Settings)> Saved()
    {
        foreach (var key in AppConfig.Snapshot().Keys.Where(k => k.StartsWith(KeyPrefix, StringComparison.Ordinal)).Order(StringComparer.Ordinal))
        {
            var topic = key[KeyPrefix.Length..];
            if (TryLoad(topic, out var settings)) yield return (topic, settings);
        }
    }
}
