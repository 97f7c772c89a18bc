using System.Text.RegularExpressions;

namespace CalleVel.Gpu;

/// <summary>按 Windows 登记的 NVIDIA 显卡市场名判定独显代际。</summary>
internal static class GpuGenerationProvider
{
    /// <param name="Generation">判定出的代际；没有 NVIDIA 显卡或认不出为 Unknown。</param>
    /// <param name="MarketingName">NVIDIA 显卡的市场名；没有为 null。</param>
    internal sealed record Detection(DgpuGenerationKind Generation, string? MarketingName);

    internal static Detection Current()
    {
        string? name = GpuAdapterReader.ReadFromRegistry(out _).FirstOrDefault(a => a.IsNvidia)?.Name;
        return new Detection(Classify(name), name);
    }

    /// <summary>"RTX 4060 Laptop GPU" → Gen40；不带 Laptop 的 RTX 为台式卡。</summary>
    internal static DgpuGenerationKind Classify(string? marketingName)
    {
        var m = Regex.Match(marketingName ?? "", @"RTX\s*(\d{2})\d{2}", RegexOptions.IgnoreCase);
        if (!m.Success)
        {
            return DgpuGenerationKind.Unknown;
        }

        if (!marketingName!.Contains("Laptop", StringComparison.OrdinalIgnoreCase))
        {
            return DgpuGenerationKind.RtxXxxxDesktop;
        }

        return m.Groups[1].Value switch
        {
            "30" => DgpuGenerationKind.Gen30,
            "40" => DgpuGenerationKind.Gen40,
            "50" => DgpuGenerationKind.Gen50,
            _ => DgpuGenerationKind.Unknown,
        };
    }
}
