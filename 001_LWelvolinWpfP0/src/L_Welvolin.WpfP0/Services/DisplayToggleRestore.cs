using System.Threading.Tasks;

namespace L_Welvolin.WpfP0.Services;

/// <summary>屏幕开关（LCD Overdrive / MiniLED 局部调光）按记忆重放：启动恢复与唤醒后各跑一次。</summary>
internal static class DisplayToggleRestore
{
    internal static async Task RunOnceAsync()
    {
        if (WpfBackend.LcdOverdriveOn && WpfBackend.QueryLcdOverdriveSupport())
            Logger.WriteLine("[display-restore] Overdrive 重放 ⇒ " + await WpfBackend.SwitchLcdOverdriveAsync(true).ConfigureAwait(false));
        if (WpfBackend.LocalDimmingOn && WpfBackend.QueryLocalDimmingSupport())
            Logger.WriteLine("[display-restore] MiniLED 重放 ⇒ " + await WpfBackend.SwitchLocalDimmingAsync(true).ConfigureAwait(false));
        // This is set after the attempts whatever their outcome, including when neither toggle was
        // replayed.
        WpfBackend.DisplayToggleReplayDone = true;
    }
}
