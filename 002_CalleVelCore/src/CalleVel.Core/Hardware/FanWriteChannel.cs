/*
 * Declares a record pairing a feature bit with its key and missing-input policy, and the fan
 * write-channel enum.
 */
namespace CalleVel.Hardware;

/// <summary>功能位定义：功能位、配置键与缺失时的处理策略。</summary>
public sealed record FeatureBitDefinition(
    FeatureBit Bit,
    string Key,
    FeatureMissingPolicy Missing);

/// <summary>风扇目标 / 接管掩码的写入通道（见 FanWriter 的候选顺序）。</summary>
internal enum FanWriteChannel
{
    None,
    AcpiEc,
    SmuEcLpc,
    VendorEc,
}
