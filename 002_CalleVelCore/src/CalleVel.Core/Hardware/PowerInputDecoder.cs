namespace CalleVel.Hardware;

/// <summary>外接电源类型。</summary>
internal enum PowerInputKind
{
    Unknown,
    Battery,
    Barrel,
    Dc,
    TypeC,
}

internal static class PowerInputDecoder
{
    /// <summary>适配器功率的显示值：按 5 W 取整（EC 报的瓦数带抖动，额定值都是 5 的倍数）。</summary>
    internal static int DisplayAdapterWatts(int watts) => watts <= 0 ? 0 : (watts + 2) / 5 * 5;
}
