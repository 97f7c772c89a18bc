/*
 * Positional records that carry CPU tuning data: a probe holds the CPU name, a status key, and the
 * adjustable options with their ranges and current values, plus an optional FMax probe. A result
 * records whether a write succeeded and whether it was verified.
 */
using System.Collections.Generic;
using PawnIO;

namespace CalleVel.Contracts;

/// <summary>
/// Current is null when no value is available. CoreReadback, ReadbackNoteKey and Note default to
/// null, and PerCoreWrite defaults to false, so callers can omit them.
/// </summary>
internal sealed record CpuTuningOption(
    string Id,
    string LabelKey,
    decimal Minimum,
    decimal Maximum,
    string Unit,
    decimal? Current,
    bool CanWrite,
    IReadOnlyList<int> CoreReadback = null,
    string ReadbackNoteKey = null,
    bool PerCoreWrite = false,
    string Note = null);

internal sealed record CpuTuningProbe(
    string Cpu,
    string StatusKey,
    string Detail,
    IReadOnlyList<CpuTuningOption> Options,
    CpuFMaxProbe FMax = null);

internal sealed record CpuTuningResult(
    bool Success,
    bool Verified,
    string Detail);

/// <summary>FMax 探测结果：能力、读回值（0xFFFFF 掩码后的 MHz，读不到为 null）、SMU 原始响应与说明。</summary>
internal sealed record CpuFMaxProbe(
    FMaxCapability Capability,
    decimal? Current,
    uint Raw,
    string Detail);
