namespace CalleVel.Hardware;

/// <summary>
///   无界 SMU 门：型号/系列/SKU 含「无界」或「WUJIE」、或板型以 WJ 开头即为无界机型；
///   无界 APU（AMD、无 NVIDIA 独显）的判定见 <see cref="MachineIdentity.WujieApu"/>。
/// </summary>
internal static class WujieSmuGate
{
    private static readonly string[] Keywords = ["无界", "WUJIE"];
    private static readonly Lazy<bool> Apu = new(() => MachineIdentity.Collect().WujieApu);

    internal static bool IsWujieApu() => Apu.Value;

    /// <summary>命中时 token = 命中的关键字，arg = 命中它的字段值。</summary>
    internal static bool IsWujieMachine(string model, string family, string sku, string board, out string token, out string arg)
    {
        foreach (var text in new[] { model, family, sku })
            foreach (var keyword in Keywords)
                if ((text ?? "").Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    (token, arg) = (keyword, text!.Trim());
                    return true;
                }
        if ((board ?? "").Trim().StartsWith("WJ", StringComparison.OrdinalIgnoreCase))
        {
            (token, arg) = ("WJ", board!.Trim());
            return true;
        }
        (token, arg) = ("", "");
        return false;
    }
}
