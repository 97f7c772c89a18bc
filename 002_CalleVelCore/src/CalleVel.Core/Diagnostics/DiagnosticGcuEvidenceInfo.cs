using System.Collections.Concurrent;

namespace CalleVel.Diagnostics;

/// <summary>诊断包里的敏感值（序列号等）：登记后由打包方统一打码，行内展示用 <see cref="Mask"/>。</summary>
internal static class DiagnosticGcuEvidenceInfo
{
    internal static readonly SensitiveValueRegistry SensitiveValues = new();

    /// <summary>保留首尾各 2 个字符，其余替换为 *；不足 5 个字符全部打码。</summary>
    internal static string Mask(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        return value.Length <= 4
            ? new string('*', value.Length)
            : value[..2] + new string('*', value.Length - 4) + value[^2..];
    }

    internal sealed class SensitiveValueRegistry
    {
        private readonly ConcurrentDictionary<string, string> _values = new(StringComparer.Ordinal);

        /// <summary>登记一个敏感值及其说明（空值忽略）。</summary>
        internal void Register(string value, string label)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                _values[value] = label;
            }
        }

        /// <summary>把报告文本里所有已登记的敏感值换成打码形式（诊断包导出前调用）。</summary>
        internal string Redact(string text)
            => _values.Keys.Aggregate(text, (current, value) => current.Replace(value, Mask(value), StringComparison.Ordinal));
    }
}
