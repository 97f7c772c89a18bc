using System.Threading.Tasks;
using CalleVel.Hardware;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

/// <summary>后端能力预热：GCU 状态主题会陆续到达，能力位随之变化。</summary>
internal static class BackendService
{
    /// <summary>
    /// 按给定秒数节点逐次回调界面按最新能力重排；回调返回 true ⇒ 本轮已作废，立即停止。
    /// 返回最后的后端 hw；后端不在或已作废时为 null。
    /// </summary>
    internal static async Task<WelvolinHw?> RefreshCapabilitiesAsync(int[] delaysSeconds, Func<bool> onCheckpoint)
    {
        int waited = 0;
        foreach (int at in delaysSeconds)
        {
            // Offsets are absolute from the start, so only the gap is waited: [2, 5, 10] waits 2,
            // 3, then 5 s. An out-of-order entry waits zero.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, at - waited))).ConfigureAwait(false);
            waited = at;
            if (WpfBackend.Hw == null || onCheckpoint()) return null;
        }
        Logger.WriteLine($"[capability] 能力预热结束（{waited}s）");
        return WpfBackend.Hw;
    }
}
