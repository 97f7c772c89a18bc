namespace CalleVel.Hardware;

/// <summary>机型风扇口径拆分分组。</summary>
public sealed record FanTableGrouping(
    string Id,
    IReadOnlyList<string> Keys,
    IReadOnlyList<string> Models);
