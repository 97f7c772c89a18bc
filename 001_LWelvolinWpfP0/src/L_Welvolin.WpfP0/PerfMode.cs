namespace L_Welvolin.WpfP0;

/// <summary>视觉档位号（与 GCU / EC 的视觉档一致）；按 int 比较，平衡..静音是连续区间。</summary>
internal static class PerfMode
{
    /// <summary>
    /// Compared as ints. Balanced..Silent must stay 0..2 for range checks to hold.
    /// </summary>
    internal const int Balanced = 0;
    internal const int Turbo = 1;
    internal const int Silent = 2;
    internal const int Custom = 3;
    /// <summary>NUC 极限档：EC 里按狂暴写，另记标记。</summary>
    internal const int NucExtremeTurbo = 5;
}
