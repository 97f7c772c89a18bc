namespace L_Welvolin.WpfP0;

/// <summary>核心库回报的细节可能是资源键：能查到就换成当前语言的文字，否则原样显示。</summary>
internal static class Localization
{
    internal static string DisplayMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return "";
        try { return CalleVel.Properties.Strings.ResourceManager.GetString(message) ?? message; }
        catch { return message; }
    }
}
