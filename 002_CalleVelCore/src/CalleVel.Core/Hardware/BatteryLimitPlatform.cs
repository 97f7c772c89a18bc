/*
 * Wraps the board whitelist check used to gate hardware commands. One helper returns the board
 * product string. Another reads the product evidence, tests it against the whitelist and logs the
 * verdict. A third writes one uniform rejection line when a command is refused.
 */
namespace CalleVel.Hardware;

/// <summary>platform 探测：板级白名单 + 统一日志口径。</summary>
internal static class BatteryLimitPlatform
{
    /// <summary>系统板产品字符串。</summary>
    internal static string BoardProduct()
    {
        return BoardWhitelist.ReadBoardProduct();
    }

    /// <summary>板号命中宝龙达白名单 → true，并记录证据。</summary>
    internal static bool IsObtazaMachine()
    {
        var evidence = BoardWhitelist.GetBoardProductEvidence();
        var matches = BoardWhitelist.Matches(evidence.Product);
        BoardWhitelist.LogEvidence(evidence, matches);
        return matches;
    }

    /// <summary>门控拦截 ⇒ 统一日志（同时写控制台与日志）。</summary>
    internal static void LogRejected(string command)
    {
        var evidence = BoardWhitelist.GetBoardProductEvidence();
        var product = evidence.Product;
        var source = evidence.Source;
        // Empty product or source fields are replaced by placeholders, so the logged line never
        // shows a blank value.
        var line =
            $"[{command}] ⛔ 非宝龙达（board={(product.Length == 0 ? "(读不到)" : product)} · " +
            $"src={(source.Length == 0 ? "(无)" : source)}）⇒ **未做任何操作**（0 读 0 写；不碰 EC/PawnIO/驱动）";
        try { Console.WriteLine(line); } catch { /* GUI 无控制台 ⇒ 吞没 */ }
        try { Logger.WriteLine(line); } catch { }
    }
}
