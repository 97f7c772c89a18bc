namespace CalleVel.Hardware;

/// <summary>无界机型的板型分类。</summary>
internal enum WujieBoardKind
{
    None,
    /// <summary>无界 14X/15X：同方 WJ* 板。</summary>
    XSeries,
    /// <summary>IP3* 板。</summary>
    Ip3,
    /// <summary>宝龙达代工板（BLD* / MRID*）。</summary>
    Bld,
}

/// <summary>按板号前缀与型号关键字给无界机型分板型；型号不像无界且板号也不是无界板 ⇒ None。</summary>
internal static class WujieBoardProbe
{
    internal static WujieBoardKind Classify(string board, string? model)
    {
        var b = (board ?? "").Trim().ToUpperInvariant();
        var m = model ?? "";
        if (b.StartsWith("WJ", StringComparison.Ordinal)
            || m.Contains("无界14X", StringComparison.OrdinalIgnoreCase) || m.Contains("无界15X", StringComparison.OrdinalIgnoreCase)
            || m.Contains("WUJIE14X", StringComparison.OrdinalIgnoreCase) || m.Contains("WUJIE15X", StringComparison.OrdinalIgnoreCase))
            return WujieBoardKind.XSeries;
        if (!m.Contains("无界", StringComparison.OrdinalIgnoreCase) && !m.Contains("WUJIE", StringComparison.OrdinalIgnoreCase))
            return WujieBoardKind.None;
        if (b.StartsWith("IP3", StringComparison.Ordinal)) return WujieBoardKind.Ip3;
        if (b.StartsWith("BLD", StringComparison.Ordinal) || b.StartsWith("MRID", StringComparison.Ordinal)) return WujieBoardKind.Bld;
        return WujieBoardKind.None;
    }

    internal static string RunSelfTest()
    {
        (string Board, string Model, WujieBoardKind Expected)[] cases =
        [
            ("WJ5X0", "", WujieBoardKind.XSeries),
            ("GM5HG0A", "无界15X Pro", WujieBoardKind.XSeries),
            ("IP3A1", "无界14 Pro", WujieBoardKind.Ip3),
            ("MRID6-23", "WUJIE 16", WujieBoardKind.Bld),
            ("IP3A1", "蛟龙 16", WujieBoardKind.None),
            ("GM6IX8B", "", WujieBoardKind.None),
        ];
        int fail = cases.Count(c => Classify(c.Board, c.Model) != c.Expected);
        return $"[无界板号探针自测] PASS={cases.Length - fail} FAIL={fail}";
    }
}
