/*
 * Gives the allowed CO offset range for each CPU code name and checks single values against a
 * range. DetectClampedMinimum pairs requested offsets with readback values to find a readback
 * floor that sits above the code-name minimum.
 */
using PawnIO;

namespace CalleVel.Hardware;

/// <summary>
///   AMD CO 偏移范围：较新代号允许 -50..30，其余按默认 -30..0。
///   范围按代号区分，不能用机器名直接当放宽授权。
/// </summary>
internal static class CpuCoRange {
    internal const int DefaultMinimum = -30;
    internal const int DefaultMaximum = 0;
    internal const int NewerMinimum = -50;
    internal const int NewerMaximum = 30;

    /// <summary>按 CPU 代号返回 (minimum,maximum)；未知代号保守回退默认。</summary>
    internal static (int Minimum, int Maximum) ForCode(CpuCodeName codeName)
        => codeName switch {
            CpuCodeName.Rembrandt or CpuCodeName.Raphael or CpuCodeName.GraniteRidge or CpuCodeName.Phoenix or CpuCodeName.Phoenix2 or
            CpuCodeName.Mendocino or CpuCodeName.Genoa or CpuCodeName.StormPeak or CpuCodeName.DragonRange or CpuCodeName.HawkPoint or
            CpuCodeName.StrixPoint or CpuCodeName.StrixHalo or CpuCodeName.KrackanPoint or CpuCodeName.KrackanPoint2 or CpuCodeName.Turin or
            CpuCodeName.TurinD or CpuCodeName.Bergamo or CpuCodeName.ShimadaPeak
                => (NewerMinimum, NewerMaximum),
            _ => (DefaultMinimum, DefaultMaximum),
        };

    /// <summary>
    ///   钳位嫌疑：范围内（≥ codeMinimum）的请求读回却大于请求值 ⇒ 返回这些读回里最大的那个；
    ///   该值不大于 codeMinimum 或没有嫌疑时返回 null。长度不同或为空视为无法关联 ⇒ null。
    /// </summary>
    internal static int? DetectClampedMinimum(IReadOnlyList<int> requested, IReadOnlyList<int> readback, int codeMinimum) {
        // Lists of different lengths, or empty lists, cannot be paired element by element.
        if (requested.Count != readback.Count || requested.Count == 0) return null;
        int found = int.MinValue;
        for (int i = 0; i < requested.Count; i++) {
            if (requested[i] < codeMinimum) continue;      // 越界的请求：守门不在这层查
            if (readback[i] <= requested[i]) continue;     // 吻合：没嫌疑
            if (readback[i] > found) found = readback[i];  // 读回比请求大 ⇒ 新的钳位嫌疑
        }
        // Example with codeMinimum -50, requested [-50,-20,-40] and readback [-30,-20,-30]: the
        // first and third entries read back higher, found becomes -30, and -30 > -50, so -30 is
        // returned.
        return found == int.MinValue || found <= codeMinimum ? null : found;   // 没找到嫌疑 ⇒ null
    }

    /// <summary>单值范围校验。</summary>
    internal static bool IsValid(int margin, int minimum, int maximum) => margin >= minimum && margin <= maximum;

    /// <summary>
    /// This overload always uses the default -30..0 range, whatever the code name.
    /// </summary>
    internal static bool IsValid(int margin) => IsValid(margin, DefaultMinimum, DefaultMaximum);
}
