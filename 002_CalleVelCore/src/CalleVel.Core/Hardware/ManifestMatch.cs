/*
 * Matches a machine against three lists in fixed order: platform codes, then board prefixes, then
 * model keywords. It returns text naming the first hit, or null if nothing hits. A list passed as
 * null becomes the shared empty array and so never matches.
 */
namespace CalleVel.Hardware;

/// <summary>
/// ManifestMatch 匹配条件，按顺序比对：
/// <see cref="PlatformCodes"/>（平台码全等，大小写不敏感）、
/// <see cref="BoardPrefixes"/>（板型 = WMI baseBoardProduct 的前缀，大小写不敏感）、
/// <see cref="ModelKeywords"/>（整机型号包含关键字，大小写不敏感）。
/// 留空字段表示不参与匹配；返回首个命中项。
/// </summary>
public sealed class ManifestMatch
{
    public ManifestMatch(IReadOnlyList<string>? platformCodes = null, IReadOnlyList<string>? boardPrefixes = null,
        IReadOnlyList<string>? modelKeywords = null)
    {
        PlatformCodes = platformCodes ?? Empty;
        BoardPrefixes = boardPrefixes ?? Empty;
        ModelKeywords = modelKeywords ?? Empty;
    }

    public IReadOnlyList<string> PlatformCodes { get; }
    public IReadOnlyList<string> BoardPrefixes { get; }
    public IReadOnlyList<string> ModelKeywords { get; }

    /// <summary>三项匹配条件是否全为空。</summary>
    public bool IsEmpty => PlatformCodes.Count == 0 && BoardPrefixes.Count == 0 && ModelKeywords.Count == 0;

    /// <summary>命中返回命中说明（如 `platformCode=L140CU`），否则 null。</summary>
    public string? Hit(string? board, string? model, string? platformCode)
    {
        // Null inputs become empty strings, and an empty input never matches, so a blank platform
        // code cannot equal a blank list entry.
        var pc = platformCode ?? "";
        foreach (var v in PlatformCodes)
            if (pc.Length > 0 && string.Equals(pc, v, StringComparison.OrdinalIgnoreCase)) return $"platformCode={v}";
        var b = board ?? "";
        // Example: board "ABC123" with prefix "abc" returns "board=abc", but only if no platform
        // code matched first.
        foreach (var p in BoardPrefixes)
            if (b.Length > 0 && b.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return $"board={p}";
        var m = model ?? "";
        foreach (var k in ModelKeywords)
            if (m.Length > 0 && m.Contains(k, StringComparison.OrdinalIgnoreCase)) return $"model={k}";
        return null;
    }

    private static readonly IReadOnlyList<string> Empty = Array.Empty<string>();
}
