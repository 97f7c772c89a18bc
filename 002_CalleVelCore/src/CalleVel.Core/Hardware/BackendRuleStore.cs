using System.Text.Json;
using static CalleVel.Hardware.BackendRouter;

namespace CalleVel.Hardware;

/// <summary>
/// 机型分流规则表：%AppData%\CalleVel\backend-rules.json 存在且合法时用文件，否则用内置规则。
/// 文件格式 {"version":1,"rules":[{"index":1,"backend":"Gcu","description":"…","conditions":[{"fact":"TongfangFamily","expected":true}]}]}；
/// 任何一处不合法整表回退内置，错误如实留在 <see cref="RuleTable.Error"/>。
/// </summary>
internal static class BackendRuleStore
{
    internal sealed record RuleTable(RuleSpec[] Rules, string Source, string Path, string Error, WelvolinBackendKind Fallback, DateTime StampUtc);

    internal static string RulesFile => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalleVel", "backend-rules.json");

    internal static RuleTable Load(RuleSpec[] builtIn, WelvolinBackendKind fallback)
    {
        var path = RulesFile;
        var stamp = Stamp(path);
        if (stamp == DateTime.MinValue) return new RuleTable(builtIn, "built-in", "", "", fallback, stamp);
        try
        {
            return Parse(File.ReadAllText(path), builtIn, fallback, path) with { StampUtc = stamp };
        }
        catch (Exception ex)
        {
            return new RuleTable(builtIn, "built-in", path, "读取失败：" + ex.Message, fallback, stamp);
        }
    }

    /// <summary>规则文件自上次加载后出现、消失或被改写。</summary>
    internal static bool HasChanged(RuleTable table) => Stamp(RulesFile) != table.StampUtc;

    internal static RuleTable Parse(string json, RuleSpec[] builtIn, WelvolinBackendKind fallback, string path)
    {
        RuleTable BuiltIn(string error) => new(builtIn, "built-in", path, error, fallback, DateTime.MinValue);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            int version = root.TryGetProperty("version", out var v) && v.TryGetInt32(out var n) ? n : 0;
            if (version != 1) return BuiltIn("version=" + version + " 不支持（只认 1）");
            if (!root.TryGetProperty("rules", out var rulesEl) || rulesEl.ValueKind != JsonValueKind.Array || rulesEl.GetArrayLength() == 0)
                return BuiltIn("rules 为空");
            var rules = new List<RuleSpec>();
            foreach (var r in rulesEl.EnumerateArray())
            {
                int index = r.TryGetProperty("index", out var i) && i.TryGetInt32(out var idx) ? idx : rules.Count + 1;
                var backendText = r.TryGetProperty("backend", out var b) ? b.GetString() : null;
                if (!Enum.TryParse(backendText, false, out WelvolinBackendKind backend) || !Enum.IsDefined(backend))
                    return BuiltIn($"规则 #{index} backend 非法：{backendText}");
                var conditions = new List<RuleCondition>();
                if (r.TryGetProperty("conditions", out var cs) && cs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var c in cs.EnumerateArray())
                    {
                        var factText = c.TryGetProperty("fact", out var f) ? f.GetString() : null;
                        if (!Enum.TryParse(factText, false, out RouteFact fact) || !Enum.IsDefined(fact))
                            return BuiltIn($"规则 #{index} fact 非法：{factText}");
                        bool expected = !c.TryGetProperty("expected", out var e) || e.ValueKind != JsonValueKind.False;
                        conditions.Add(new RuleCondition(fact, expected));
                    }
                }
                var description = r.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "";
                rules.Add(new RuleSpec(index, description, backend, conditions.ToArray()));
            }
            return new RuleTable(rules.ToArray(), "file", path, "", fallback, DateTime.MinValue);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return BuiltIn("JSON 解析失败：" + ex.Message);
        }
    }

    private static DateTime Stamp(string path)
    {
        try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
        catch { return DateTime.MinValue; }
    }
}
