/*
 * Shrinks the process's memory while idle, at most once per 30 seconds. It forces full garbage
 * collections, then asks Windows to trim the working set, throttled by one shared timestamp.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace L_Welvolin.WpfP0.Services
{
    internal static class MemoryTrimService
    {
        private const long TrimInterval = 30000L;

        private static long _lastTrimTick;

        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimum, IntPtr maximum);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        // 空闲时最多每 30s 做一次完整 GC 并收缩工作集。
        internal static void TrimIfIdle(bool idle)
        {
            if (!idle)
            {
                return;
            }

            // TickCount64 counts milliseconds: a call 29999 ms after the last trim returns, one at
            // 30000 ms goes on.
            long now = Environment.TickCount64;
            if (now - Volatile.Read(ref _lastTrimTick) < TrimInterval)
            {
                return;
            }

            if (Interlocked.Exchange(ref _lastTrimTick, now) == now)
            {
                return;
            }

            try
            {
                // The second collection reclaims objects released by finalizers. Passing -1 for
                // both sizes asks Windows to trim the working set. Failures are swallowed, and the
                // timestamp has already moved, so the next try waits a full interval.
                GC.Collect(2, GCCollectionMode.Forced, true, false);
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Forced, true, false);
                SetProcessWorkingSetSize(GetCurrentProcess(), new IntPtr(-1), new IntPtr(-1));
            }
            catch
            {
            }
        }
    }
}
