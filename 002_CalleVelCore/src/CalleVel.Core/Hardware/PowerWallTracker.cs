namespace CalleVel.Hardware;

/// <summary>电源输入：类型与适配器功率（W，未知为 null）。</summary>
internal sealed record PowerInputSample(PowerInputKind Kind, int? AdapterWatts);

internal enum PowerWallVerdict { Unknown, Below, ClimbingToPl1, ClimbingToPl2, AtPl2 }

/// <summary>
/// 功耗墙判定：保留最近 10 秒的 CPU 封装功耗采样，对照后端的 PL1/PL2，
/// 判断功耗是正在爬向 PL1、越过 PL1 爬向 PL2，还是已顶到 PL2。
/// </summary>
internal sealed class PowerWallTracker
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(10);
    private readonly Queue<(DateTime At, double Watts)> _samples = new();
    private readonly Func<(int Pl1, int Pl2)> _limits;

    internal PowerWallTracker(Func<(int Pl1, int Pl2)>? limits = null)
        => _limits = limits ?? (() => (Program.hw?.Pl1 ?? 0, Program.hw?.Pl2 ?? 0));

    internal void Add(DateTime at, double watts)
    {
        lock (_samples)
        {
            _samples.Enqueue((at, watts));
            while (_samples.Count > 0 && at - _samples.Peek().At > Window) _samples.Dequeue();
        }
    }

    internal PowerWallVerdict Evaluate(DateTime now) => Evaluate(now, out _, out _);

    internal string Describe(DateTime now)
    {
        var verdict = Evaluate(now, out double watts, out int limit);
        return verdict switch
        {
            PowerWallVerdict.ClimbingToPl1 => $"CPU 功耗 {watts:0}W，正爬向 PL1 {limit}W",
            PowerWallVerdict.ClimbingToPl2 => $"CPU 功耗 {watts:0}W，已过 PL1，正爬向 PL2 {limit}W",
            PowerWallVerdict.AtPl2 => $"CPU 功耗 {watts:0}W，已顶到 PL2 {limit}W",
            _ => "",
        };
    }

    private PowerWallVerdict Evaluate(DateTime now, out double watts, out int limit)
    {
        watts = 0;
        limit = 0;
        (DateTime At, double Watts)[] recent;
        lock (_samples) recent = _samples.Where(s => now - s.At <= Window).ToArray();
        var (pl1, pl2) = _limits();
        if (recent.Length < 2 || pl1 <= 0) return PowerWallVerdict.Unknown;
        watts = recent[^1].Watts;
        bool rising = watts > recent[0].Watts + 1;
        if (pl2 > pl1 && watts >= pl2 * 0.95) { limit = pl2; return PowerWallVerdict.AtPl2; }
        if (pl2 > pl1 && watts >= pl1 * 0.95 && rising) { limit = pl2; return PowerWallVerdict.ClimbingToPl2; }
        if (rising && watts >= pl1 * 0.5 && watts < pl1 * 0.95) { limit = pl1; return PowerWallVerdict.ClimbingToPl1; }
        return PowerWallVerdict.Below;
    }
}
