using System;
using System.Linq;
using System.Threading;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// EC-only 模式的按键探针：开了按键上报后，每 300 ms 读一次 EC 里跟键盘热键相关的字节
    /// （1987/1904/1977/2000/1958/1990，与 [ec-modespy] 同一组），有变化就记日志，便于在真机上对出哪个键动了哪个字节。
    /// </summary>
    internal static class KeyboardKeyProbe
    {
        private static readonly int[] Registers = { 1987, 1904, 1977, 2000, 1958, 1990 };
        private static readonly object Gate = new object();
        private static Timer? _timer;
        private static string _last = "";

        internal static void Start()
        {
            lock (Gate)
            {
                if (_timer != null) return;
                _last = "";
                _timer = new Timer(_ => Poll(), null, 0, 300);
            }
            Logger.WriteLine("[keyprobe] EC 按键探针已启动");
        }

        internal static void Stop()
        {
            lock (Gate)
            {
                if (_timer == null) return;
                _timer.Dispose();
                _timer = null;
            }
            Logger.WriteLine("[keyprobe] EC 按键探针已停止");
        }

        private static void Poll()
        {
            var snap = string.Join(" ", Registers.Select(a => AcpiDriverEc.TryReadByte(a, out byte v) ? $"k{a}=0x{v:X2}" : $"k{a}=--"));
            if (snap == _last) return;
            Logger.WriteLine("[keyprobe] " + snap);
            _last = snap;
        }
    }
}
