namespace CalleVel.Hardware;

/// <summary>宝龙达后端入口：白名单门控（<see cref="BoardWhitelist"/>）+ 环境变量总闸 + WMI 探测。</summary>
internal static class ObtazaBackend
{
    /// <summary>LM_DISABLE_OBTAZA=1 时整条宝龙达后端停用（排障用）。</summary>
    internal static bool IsDisabledByEnv
        => string.Equals(Environment.GetEnvironmentVariable("LM_DISABLE_OBTAZA"), "1", StringComparison.Ordinal);

    /// <summary>板号命中宝龙达白名单；<paramref name="board"/> 为取证得到的板号。</summary>
    internal static bool IsObtazaModelWhitelisted(out string board)
    {
        var evidence = BoardWhitelist.GetBoardProductEvidence();
        board = evidence.Product;
        bool hit = BoardWhitelist.Matches(board);
        BoardWhitelist.LogEvidence(evidence, hit);
        return hit;
    }

    /// <summary>创建宝龙达 WMI 后端；被环境变量停用或探测失败返 null。</summary>
    internal static ObtazaWmi? TryCreate()
    {
        if (!IsDisabledByEnv) return ObtazaWmi.TryCreate();
        Logger.WriteLine("宝龙达后端：LM_DISABLE_OBTAZA=1 ⇒ 跳过探测");
        return null;
    }
}
