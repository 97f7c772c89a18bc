using System.Text.Json;
using CalleVel.Hardware;
using CalleVel.Mode;

namespace CalleVel;

/// <summary>
/// 应用键值设置：%AppData%\CalleVel\config.json。
/// 保存前把上一份留作 config.json.bak，并同步一份到 %ProgramData%\CalleVel\config.json（兜底副本）；
/// 读取按 config.json → config.json.bak → ProgramData 副本的顺序取第一份可解析的。
/// 值只有整数和字符串两种；Set 只改内存并在 2 秒后落盘，Flush 立即落盘。
/// </summary>
internal static class AppConfig
{
    private const string FileName = "config.json";
    private const int SaveDelayMs = 2000;

    private static readonly object Gate = new();
    private static readonly object FileGate = new();
    private static Dictionary<string, object>? _values;
    private static bool _dirty;
    private static Timer? _saveTimer;
    private static string? _model;

    private static string RoamingFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalleVel", FileName);

    private static string ProgramDataFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalleVel", FileName);

    private static Dictionary<string, object> Values => _values ??= Load();

    internal static bool Exists(string key)
    {
        lock (Gate) return Values.ContainsKey(key);
    }

    internal static int Get(string key, int empty = -1)
    {
        lock (Gate)
        {
            if (!Values.TryGetValue(key, out var value)) return empty;
            return value switch
            {
                int i => i,
                string s when int.TryParse(s, out var parsed) => parsed,
                _ => empty,
            };
        }
    }

    internal static string? GetString(string key, string? empty = null)
    {
        lock (Gate)
        {
            return Values.TryGetValue(key, out var value) ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : empty;
        }
    }

    /// <summary>开关型设置：值为 1 才算开。</summary>
    internal static bool Is(string key) => Get(key, 0) == 1;

    /// <summary>默认开的设置：没存过或不为 0 都算开。</summary>
    internal static bool IsNotFalse(string key) => Get(key, 1) != 0;

    /// <summary>按当前性能档位分别保存的设置（键名 = name_档位 id）。</summary>
    internal static int GetMode(string name, int empty = -1) => Get(name + "_" + PerfModeStore.ActiveModeId, empty);

    /// <summary>是否开启了 CPU 降压/温度墙自动应用。</summary>
    internal static bool IsApplyUV() => Is("apply_uv");

    /// <summary>机型名：WMI Win32_ComputerSystem.Model，拿不到时取注册表 SystemProductName。</summary>
    internal static string GetModel()
    {
        if (_model != null) return _model;
        var evidence = BoardWhitelist.GetBoardProductEvidence();
        return _model = (string.IsNullOrWhiteSpace(evidence.WmiModel) ? evidence.RegSystemProduct : evidence.WmiModel) ?? "";
    }

    internal static void Set(string key, int value) => Put(key, value);

    internal static void Set(string key, string? value)
    {
        if (value == null) Remove(key);
        else Put(key, value);
    }

    internal static void Remove(string key)
    {
        lock (Gate)
        {
            if (Values.Remove(key)) ScheduleSave();
        }
    }

    internal static IReadOnlyDictionary<string, object> Snapshot()
    {
        lock (Gate) return new Dictionary<string, object>(Values, StringComparer.Ordinal);
    }

    /// <summary>设置文件被外部整体替换后（设置导入）：丢掉内存里的值与未保存的改动，下次读取时从磁盘重新加载。</summary>
    internal static void Reload()
    {
        lock (FileGate)
        lock (Gate)
        {
            _values = null;
            _dirty = false;
        }
    }

    /// <summary>立即把未保存的改动写盘。</summary>
    internal static void Flush()
    {
        lock (FileGate) FlushLocked();
    }

    private static void FlushLocked()
    {
        string json;
        lock (Gate)
        {
            if (!_dirty) return;
            _dirty = false;
            json = JsonSerializer.Serialize(Values, new JsonSerializerOptions { WriteIndented = true });
        }
        try
        {
            var file = RoamingFile;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            if (File.Exists(file)) Replace(file + ".bak", temp => File.Copy(file, temp, overwrite: true));
            Replace(file, temp => File.WriteAllText(temp, json));
        }
        catch (Exception ex)
        {
            Logger.WriteError("[config] 保存 config.json 失败：" + ex.Message);
            lock (Gate) _dirty = true;
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProgramDataFile)!);
            Replace(ProgramDataFile, temp => File.WriteAllText(temp, json));
        }
        catch (Exception ex)
        {
            Logger.WriteLineThrottled("config-programdata", "[config] ProgramData 兜底副本写入失败：" + ex.Message, 60000);
        }
    }

    /// <summary>先写临时文件再整体替换：读者（设置导出等）只会看到旧版或新版，不会撞上写到一半的文件。</summary>
    private static void Replace(string path, Action<string> writeTemp)
    {
        var temp = path + ".tmp";
        writeTemp(temp);
        File.Move(temp, path, overwrite: true);
    }

    private static void Put(string key, object value)
    {
        lock (Gate)
        {
            if (Values.TryGetValue(key, out var old) && Equals(old, value)) return;
            Values[key] = value;
            ScheduleSave();
        }
    }

    private static void ScheduleSave()
    {
        _dirty = true;
        _saveTimer ??= new Timer(_ => Flush());
        _saveTimer.Change(SaveDelayMs, Timeout.Infinite);
    }

    private static Dictionary<string, object> Load()
    {
        foreach (var file in new[] { RoamingFile, RoamingFile + ".bak", ProgramDataFile })
        {
            try
            {
                if (!File.Exists(file)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var values = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    var element = property.Value;
                    if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number))
                        values[property.Name] = number;
                    else if (element.ValueKind == JsonValueKind.String)
                        values[property.Name] = element.GetString()!;
                    else if (element.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        values[property.Name] = element.GetBoolean() ? 1 : 0;
                    else if (element.ValueKind != JsonValueKind.Null)
                        values[property.Name] = element.ToString();
                }
                if (file != RoamingFile) Logger.WriteError("[config] config.json 不可用，已从 " + file + " 恢复");
                return values;
            }
            catch (Exception ex)
            {
                Logger.WriteError("[config] 读取 " + file + " 失败：" + ex.Message);
            }
        }
        return new Dictionary<string, object>(StringComparer.Ordinal);
    }
}
