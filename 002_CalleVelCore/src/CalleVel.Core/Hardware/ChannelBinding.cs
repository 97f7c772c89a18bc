/*
 * Holds a channel name with its string parameters and turns parameter values into bounded integer
 * addresses. A binding built without parameters shares one empty read-only dictionary, and
 * Disabled is the "none" binding. Address parses a "0x"-prefixed hex value or an invariant decimal
 * value, and falls back with a log line on a parse error or a value outside 0..0xFFF. ToString
 * prints the channel and the parameter keys, never the values.
 */
using System.Collections.ObjectModel;

namespace CalleVel.Hardware;

/// <summary>
///   一条通道绑定：通道名 + 该通道自己的地址参数。
///   "ec:0x420" ⇒ Channel="ec", Params[...]。
///   "jsonrpc:55387:/dev:0x12:0x23" ⇒ Channel="jsonrpc", Params["host"]="55387", Params["path"]="/dev", ...
/// </summary>
public sealed class ChannelBinding
{
    public const string NoneChannel = "none";

    /// <summary>
    /// Shared by every binding built without parameters, so Parameters is never null and lookups on
    /// it simply miss.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyParameters =
        new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(StringComparer.Ordinal));

    public ChannelBinding(string channel,
                          IReadOnlyDictionary<string, string>? parameters = null,
                          bool declaredAsString = false)
    {
        Channel = channel;
        Parameters = parameters ?? EmptyParameters;
        DeclaredAsString = declaredAsString;
    }

    public static ChannelBinding Disabled { get; } =
        new ChannelBinding(NoneChannel);

    /// <summary>
    ///   来自 model-manifest 的声明是否写成了字符串形式（"ec:0x41"／"none"），
    ///   而不是对象：与 ToString() 对齐，方便抽取块往返还原。
    /// </summary>
    public bool DeclaredAsString { get; }

    public string Channel { get; }

    public IReadOnlyDictionary<string, string> Parameters { get; }

    /// <summary>
    /// The comparison ignores case, so "None" and "NONE" also count as disabled, and ToString then
    /// prints them as "none".
    /// </summary>
    public bool IsNone => string.Equals(Channel, NoneChannel, StringComparison.OrdinalIgnoreCase);

    public string? Param(string key) => Parameters.TryGetValue(key, out string? v) ? v : null;

    /// <summary>读成 int；解析失败不抛异常，返回 fallback——不准因为配置步笔误把整个硬件块拖死。</summary>
    public int Address(string key, int fallback)
    {
        string? raw = Param(key);
        if (string.IsNullOrWhiteSpace(raw)) return fallback;

        raw = raw.Trim();
        int value;
        try
        {
            // Examples: "0x420" is parsed as hex "420", giving 1056, and "1056" is parsed as
            // decimal, giving 1056. "0xZZ" throws, and the catch returns fallback.
            value = raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToInt32(raw[2..], 16)
                : Convert.ToInt32(raw, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            Logger.WriteLine($"[model-manifest] 地址参数 {key}={raw} 无法解析 ⇒ 用默认 0x{fallback:X3}");
            return fallback;
        }

        // This keeps addresses within 12 bits: "0x1000" (4096) is rejected. Base-16 Convert also
        // accepts up to eight hex digits, so "0xFFFFFFFF" becomes -1 and is rejected here as well.
        if (value is < 0 or > 0xfff)
        {
            // 地址限定在 12 位以内；超范围的多半是配置步填错了块，值得看见。
            Logger.WriteLine($"[model-manifest] 地址参数 {key}={raw} 超出范围 ⇒ 用默认 0x{fallback:X3}");
            return fallback;
        }
        return value;
    }

    public override string ToString()
    {
        if (IsNone) return NoneChannel;
        if (Parameters.Count == 0) return Channel;
        // Example: a jsonrpc binding with host and path keys gives "jsonrpc{host,path}", with the
        // keys in the dictionary's own order.
        return Channel + "{" + string.Join(",", Parameters.Keys) + "}";
    }
}
