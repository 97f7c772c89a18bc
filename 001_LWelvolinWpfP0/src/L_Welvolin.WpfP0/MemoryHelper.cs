using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace L_Welvolin.WpfP0;

/// <summary>窗口都收起后收缩本进程内存：延迟到点时（界面线程上）条件仍成立，回收托管堆并把工作集交还系统。</summary>
internal static class MemoryHelper
{
    private static DispatcherTimer? _timer;

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(IntPtr process);

    /// <summary>在调用线程（界面线程）上计时；再次调用会重新计时。</summary>
    internal static void TrimLater(TimeSpan delay, Func<bool> stillIdle)
    {
        _timer?.Stop();
        var timer = _timer = new DispatcherTimer { Interval = delay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (stillIdle()) _ = Task.Run(Trim);
        };
        timer.Start();
    }

    private static void Trim()
    {
        try
        {
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            using var self = Process.GetCurrentProcess();
            long before = self.WorkingSet64;
            EmptyWorkingSet(self.Handle);
            self.Refresh();
            Logger.WriteLine($"[memory] 空闲收缩工作集 {before >> 20} MB ⇒ {self.WorkingSet64 >> 20} MB");
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[memory] 收缩工作集失败：" + ex.Message);
        }
    }
}
