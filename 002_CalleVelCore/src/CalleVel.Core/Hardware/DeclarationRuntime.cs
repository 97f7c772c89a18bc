using System.Collections.ObjectModel;
using System.Text.Json;

namespace CalleVel.Hardware;

/// <summary>
/// 设备声明表运行期：读程序目录下 model-manifest.json，按板型/型号/平台码取本机条目，
/// 供各功能查询通道决策、地址参数与开关。表缺失或本机未登记时一律按“未声明”处理，调用方走内置默认。
/// 格式：{"profiles":{"名":{"功能":"ec:0x7B9"|"none"|{"channel":"ec","参数":"值"}}},
///        "models":[{"id":"…","profile":"名","match":{"platformCodes":[],"boardPrefixes":[],"modelKeywords":[]},"features":{…}}]}
/// </summary>
internal static class DeclarationRuntime
{
    private static readonly Lazy<MachineManifest?> Current = new(LoadForThisMachine);

    internal static string ManifestFile => Path.Combine(AppContext.BaseDirectory, "model-manifest.json");

    private static MachineManifest? _manifest;

    /// <summary>本机命中的声明表条目；没有表或未命中为 null。可换成指定条目（如测试），置 null 回到本机条目。</summary>
    internal static MachineManifest? Manifest { get => _manifest ?? Current.Value; set => _manifest = value; }

    internal static ChannelDecision Decide(string feature, params string[] media)
        => Manifest?.Decide(feature, media) ?? new ChannelDecision(ChannelDecisionKind.NotDeclared, "");

    /// <summary>声明表明确判定本机无此功能（声明为 none 或通道不在支持列表里）。</summary>
    internal static bool FeatureBlocked(string feature, params string[] media) => Decide(feature, media).Blocks;

    internal static string? Param(string feature, string key)
        => Manifest != null && Manifest.TryGetChannel(feature, out var binding) ? binding.Param(key) : null;

    internal static bool Flag(string feature, string key)
        => (Param(feature, key) ?? "").Trim().ToLowerInvariant() is "1" or "true" or "yes" or "on";

    internal static int RegisterAddress(string feature, string key, int fallback)
        => Manifest != null && Manifest.TryGetChannel(feature, out var binding) ? binding.Address(key, fallback) : fallback;

    private static MachineManifest? LoadForThisMachine()
    {
        try
        {
            if (!File.Exists(ManifestFile))
            {
                Logger.WriteLine("[model-manifest] 声明表缺失（" + ManifestFile + "）⇒ 各功能按内置默认");
                return null;
            }
            var evidence = BoardWhitelist.GetBoardProductEvidence();
            var model = AppConfig.GetModel().Trim();
            var platformCode = model.Length > 1 && char.IsLetter(model[0]) ? model[1..] : model;
            var manifest = Match(Parse(File.ReadAllText(ManifestFile)), evidence.Product, model, platformCode, out var hit);
            Logger.WriteLine(manifest == null
                ? $"[model-manifest] 本机未登记（board={evidence.Product} · model={model}）⇒ 各功能按内置默认"
                : $"[model-manifest] 命中 {hit} ⇒ {manifest}");
            return manifest;
        }
        catch (Exception ex)
        {
            Logger.WriteError("[model-manifest] 声明表读取失败，按内置默认：" + ex.Message);
            return null;
        }
    }

    internal static MachineManifest? Match(IReadOnlyList<MachineManifest> manifests, string? board, string? model, string? platformCode, out string? hit)
    {
        foreach (var m in manifests)
            if ((hit = m.Match.Hit(board, model, platformCode)) != null) return m;
        hit = null;
        return null;
    }

    internal static IReadOnlyList<MachineManifest> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var profiles = new Dictionary<string, Dictionary<string, ChannelBinding>>(StringComparer.Ordinal);
        if (root.TryGetProperty("profiles", out var ps))
            foreach (var p in ps.EnumerateObject()) profiles[p.Name] = Bindings(p.Value);
        var result = new List<MachineManifest>();
        if (!root.TryGetProperty("models", out var models)) return result;
        foreach (var m in models.EnumerateArray())
        {
            string? profile = m.TryGetProperty("profile", out var pv) ? pv.GetString() : null;
            var overrides = m.TryGetProperty("features", out var fv) ? Bindings(fv) : new(StringComparer.Ordinal);
            var channels = new Dictionary<string, ChannelBinding>(StringComparer.Ordinal);
            if (profile != null && profiles.TryGetValue(profile, out var baseline))
                foreach (var kv in baseline) channels[kv.Key] = kv.Value;
            foreach (var kv in overrides)
                channels[kv.Key] = MachineManifest.Merge(channels.GetValueOrDefault(kv.Key), kv.Value)!;
            m.TryGetProperty("match", out var match);
            result.Add(new MachineManifest(m.TryGetProperty("id", out var id) ? id.GetString() ?? "?" : "?", profile,
                new ManifestMatch(List(match, "platformCodes"), List(match, "boardPrefixes"), List(match, "modelKeywords")),
                new ReadOnlyDictionary<string, ChannelBinding>(overrides), new ReadOnlyDictionary<string, ChannelBinding>(channels)));
        }
        return result;
    }

    private static Dictionary<string, ChannelBinding> Bindings(JsonElement features)
    {
        var result = new Dictionary<string, ChannelBinding>(StringComparer.Ordinal);
        foreach (var f in features.EnumerateObject())
        {
            if (f.Value.ValueKind == JsonValueKind.String)
            {
                // 字符串形："none" / "ec" / "ec:0x7B9"（冒号后为 address 参数）
                var text = f.Value.GetString() ?? ChannelBinding.NoneChannel;
                int colon = text.IndexOf(':');
                var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
                if (colon > 0) parameters["address"] = text[(colon + 1)..];
                result[f.Name] = new ChannelBinding(colon > 0 ? text[..colon] : text, parameters, declaredAsString: true);
                continue;
            }
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            string channel = ChannelBinding.NoneChannel;
            foreach (var p in f.Value.EnumerateObject())
            {
                var value = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
                if (p.NameEquals("channel")) channel = value;
                else values[p.Name] = value;
            }
            result[f.Name] = new ChannelBinding(channel, values);
        }
        return result;
    }

    private static string[]? List(JsonElement match, string name)
        => match.ValueKind == JsonValueKind.Object && match.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToArray()
            : null;
}
