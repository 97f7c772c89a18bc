using System.Threading.Tasks;
using System.Windows;
using CalleVel;
using L_Welvolin.WpfP0.Resources;

namespace L_Welvolin.WpfP0;

/// <summary>一次性提示的记录：用户确认过的提示记入 AppConfig（tip_seen_&lt;id&gt;），之后不再询问。</summary>
internal static class AppStore
{
    private const string Prefix = "tip_seen_";

    internal static bool ShouldShowToolTip(string id, out TipPrompt? prompt)
    {
        // A prompt object is returned only while "tip_seen_" plus the id, used as given, is unset.
        prompt = AppConfig.Is(Prefix + id) ? null : new TipPrompt();
        return prompt != null;
    }

    internal static void RecordTip(string id)
    {
        // Flushed at once, so the flag survives an immediate exit.
        AppConfig.Set(Prefix + id, 1);
        AppConfig.Flush();
    }

    /// <summary>首次提示：问一次是否继续，答案由 <see cref="WaitAsync"/> 取回。</summary>
    internal sealed class TipPrompt
    {
        private readonly TaskCompletionSource<bool> _answer = new();

        /// <summary>
        /// TrySetResult keeps the first answer, so a second Show cannot change it. WaitAsync
        /// completes only after Show has run.
        /// </summary>
        internal void Show() => _answer.TrySetResult(MessageBox.Show(
            WpfStrings.L("首次提示：点「是」继续（以后不再询问），点「否」本次取消。",
                "First-time tip: Yes to continue (won't ask again), No to cancel this time."),
            "L-Welvolin", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes);

        internal Task<bool> WaitAsync() => _answer.Task;
    }
}
