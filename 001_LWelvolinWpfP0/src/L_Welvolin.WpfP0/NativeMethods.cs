using System.Runtime.InteropServices;

namespace L_Welvolin.WpfP0;

internal static class NativeMethods
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>距最后一次键鼠输入的时长（GetLastInputInfo）；读不到为 0。</summary>
    internal static TimeSpan GetIdleTime()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // The subtraction is done in uint so it survives the 32-bit tick rollover. A current tick
        // of 5 and a last input of 0xFFFFFFFB gives 10 ms.
        return GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time))
            : TimeSpan.Zero;
    }
}
