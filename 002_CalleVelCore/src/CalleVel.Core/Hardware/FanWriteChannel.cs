namespace CalleVel.Hardware;

/// <summary>功能位定义：功能位、配置键与缺失时的处理策略。</summary>
public sealed record FeatureBitDefinition(
    FeatureBit Bit,
    string Key,
    FeatureMissingPolicy Missing);
