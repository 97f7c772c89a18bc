namespace CalleVel.Hardware;

/// <summary>本机 GCU 载荷身份：注册表 HKLM\SOFTWARE\L-Welvolin\GcuVariant 的字面值（读一次缓存）。</summary>
internal static class GcuIdentity
{
    private static readonly Lazy<string> VariantValue = new(MachineIdentity.ReadGcuVariant);

    /// <summary>GCU 变体字面值；没有/读不到为空串。</summary>
    internal static string Variant => VariantValue.Value;

    /// <summary>连接 GCU 前在后台先读好变体，后续门控不再等注册表。</summary>
    internal static void Prewarm() => _ = Task.Run(() => Variant);
}

/// <summary>GCU 变体归族：20 以前的老载荷（10/16/20/1020）归 "1020"，30/40/50 各自成族，星耀 WJ/WJXY 归 "WJ"；未识别为空串。</summary>
internal static class GcuVariantFamily
{
    internal static string Resolve(string? variant) => (variant ?? "").Trim().ToUpperInvariant() switch
    {
        "10" or "16" or "20" or "1020" => "1020",
        "30" => "30",
        "40" => "40",
        "50" => "50",
        "WJ" or "WJXY" => "WJ",
        _ => "",
    };
}

/// <summary>同方 EC 存在性证据：经 ACPIDriver 读 EC 项目码 0x740，读得到且不是空值（0x00/0xFF）即视为同方 EC。</summary>
internal static class TongfangEcEvidence
{
    private const int ProjectIdAddress = 0x0740;
    private static readonly Lazy<bool> Present = new(() =>
        AcpiDriverEc.TryReadByte(ProjectIdAddress, out byte id) && id is not 0x00 and not 0xFF);

    internal static bool IsPresent => Present.Value;
}
