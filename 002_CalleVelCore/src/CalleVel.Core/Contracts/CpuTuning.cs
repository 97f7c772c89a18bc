using System.Collections.Generic;

namespace CalleVel.Contracts;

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
