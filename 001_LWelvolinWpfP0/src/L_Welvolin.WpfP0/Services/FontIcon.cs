#nullable enable

using System.Windows;
using System.Windows.Media;

namespace L_Welvolin.WpfP0.Services;
/// <summary>
/// 单个图标 glyph 的渲染规则：多字文字走系统 <c>AppFontFamily</c>，
/// 其余按单图形符号走 <c>Segoe MDL2 Assets</c>。
/// </summary>
internal static class QuickGlyphs
{
    /// <summary>true = 多字文字图标（首字符为字母/数字或 '+'），走系统 <c>AppFontFamily</c>；
    /// false = 单图形符号。</summary>
    internal static bool IsText(string? glyph)
    {
        // A single character is always a symbol, even a letter or digit, so "A" uses the icon
        // font. Text needs at least two characters.
        if (string.IsNullOrEmpty(glyph) || glyph.Length <= 1)
            return false;
        var first = glyph[0];
        return char.IsLetterOrDigit(first) || first == '+';
    }

    /// <summary>按 glyph 语义调整字号：短文字 12.5px，较长文字 10.5px，图形符号 16px。</summary>
    internal static double Size(string? glyph)
    {
        // IsText true means length ≥ 2, so only two-character text gets 12.5: "+1" → 12.5, "CPU" →
        // 10.5.
        return IsText(glyph)
            ? glyph?.Length < 3 ? 12.5 /* 短多字:易读 */ : 10.5 /* 较长多字:小一号装进按钮 */
            : 16;
    }

    /// <summary>按 glyph 语义选 <b>FontFamily</b>：文字 → 系统 <c>AppFontFamily</c>（缺省 Segoe UI）；
    /// 单图形符号 → <c>Segoe MDL2 Assets</c> 图标字体。</summary>
    internal static FontFamily Font(string? glyph)
    {
        // Segoe UI is used when there is no Application, the resource is missing, or it is not a
        // FontFamily.
        return IsText(glyph)
            ? Application.Current?.TryFindResource("AppFontFamily") as FontFamily ?? new("Segoe UI")
            : new FontFamily("Segoe MDL2 Assets");
    }

    /// <summary>按 glyph 语义选字重：<code>IsText(glyph)</code> = true→<b>SemiBold</b>，false→<b>Normal</b>。</summary>
    internal static FontWeight Weight(string? glyph)
    {
        return IsText(glyph) ? FontWeights.SemiBold : FontWeights.Normal;
    }
}
