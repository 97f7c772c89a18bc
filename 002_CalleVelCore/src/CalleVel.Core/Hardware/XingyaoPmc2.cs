namespace CalleVel.Hardware;

/// <summary>星耀 14（P916F）平台：本地 WMAA（PMC2）通道，不走同方 EC 地址。判据为板型 P916F。</summary>
internal static class XingyaoPmc2
{
    private const string Board = "P916F";

    private static readonly Lazy<bool> Platform = new(() =>
    {
        // Evaluated once per process. A missing product or any exception counts as not this board.
        try { return BoardWhitelist.GetBoardProductEvidence().Product?.StartsWith(Board, StringComparison.OrdinalIgnoreCase) == true; }
        catch { return false; }
    });

    internal static bool IsXingyaoPlatform() => Platform.Value;
}
