using System.Text;

namespace CalleVel.Hardware;

/// <summary>
/// 宝龙达旧版笔记本状态快照（只读，不含任何写操作）。
///
/// 用途：
///   1. 诊断报告 / 诊断包里列出“哪些功能号真的能读到”，给后续兼容决策用。
///   2. 让用户一眼看懂当前 WMI 指示灯与实机状态是否一致。
///
/// 只做 TryReadByteChecked / TryReadFanSpeeds 这类只读调用。
/// </summary>
internal sealed class ObtazaStateSnapshot
{
    /// <summary>采样时间（本地）。</summary>
    internal DateTime CapturedAt { get; private set; } = DateTime.MinValue;

    // —— 以下每项读不到时保留 null ——

    /// <summary>功能号 8：系统性能模式。</summary>
    internal int? SystemPerMode { get; private set; }

    /// <summary>功能号 9：显卡模式（0 = 混合 / 1 = 独显直连）。</summary>
    internal int? GpuMode { get; private set; }

    /// <summary>功能号 10：键盘灯状态。</summary>
    internal int? KeyboardStatus { get; private set; }

    /// <summary>功能号 11：Fn 锁。</summary>
    internal int? FnLock { get; private set; }

    /// <summary>功能号 12：触摸板锁。</summary>
    internal int? TouchpadLock { get; private set; }

    /// <summary>功能号 13：风扇 1 转速（RPM）。</summary>
    internal int? FanFirstRpm { get; private set; }

    /// <summary>功能号 13：风扇 2 转速（RPM）。</summary>
    internal int? FanSecondRpm { get; private set; }

    /// <summary>功能号 15：LOGO 灯。</summary>
    internal int? LogoLight { get; private set; }

    /// <summary>功能号 16：键盘灯模式。</summary>
    internal int? KeyboardMode { get; private set; }

    /// <summary>功能号 17：键盘灯单色 RGB（只读，三字节）。</summary>
    internal byte[]? KeyboardColorRgb { get; private set; }

    /// <summary>功能号 18：键盘灯亮度。</summary>
    internal int? KeyboardBrightness { get; private set; }

    /// <summary>功能号 19：当前交流类型。</summary>
    internal int? SystemAcType { get; private set; }

    /// <summary>功能号 20：风扇手动/自动切换（通道 0）。</summary>
    internal int? FanManualSwitch { get; private set; }

    /// <summary>功能号 20：风扇手动/自动切换（通道 1）。</summary>
    internal int? FanManualSwitchSecond { get; private set; }

    /// <summary>功能号 22：CPU 温度（°C）。</summary>
    internal int? CpuTemperature { get; private set; }

    /// <summary>功能号 23：CPU 功率墙自定义开关。</summary>
    internal int? CpuCustomEnabled { get; private set; }

    /// <summary>
    /// 读当前状态（只读）。任何一个功能号读不到都只会留 null，不抛异常。
    /// </summary>
    internal static ObtazaStateSnapshot Capture(ObtazaWmi wmi)
    {
        var snapshot = new ObtazaStateSnapshot
        {
            CapturedAt = DateTime.Now
        };

        // A null wmi yields a snapshot with only CapturedAt set. Every field then reads as
        // unavailable in Describe and DescribeSupportList.
        if (wmi is null)
        {
            return snapshot;
        }

        snapshot.SystemPerMode = ReadByteSafe(wmi, ObtazaWmi.Function.SystemPerMode);
        snapshot.KeyboardStatus = ReadByteSafe(wmi, ObtazaWmi.Function.RgbKeyboardStatus);
        snapshot.FnLock = ReadByteSafe(wmi, ObtazaWmi.Function.FnLock);
        snapshot.TouchpadLock = ReadByteSafe(wmi, ObtazaWmi.Function.TPLock);
        snapshot.LogoLight = ReadByteSafe(wmi, ObtazaWmi.Function.AmbientLight);
        snapshot.KeyboardMode = ReadByteSafe(wmi, ObtazaWmi.Function.RgbKeyboardMode);
        snapshot.KeyboardBrightness = ReadByteSafe(wmi, ObtazaWmi.Function.RgbKeyboardBrightness);
        snapshot.SystemAcType = ReadByteSafe(wmi, ObtazaWmi.Function.SystemAcType);

        // 手动开关（双通道）——只做只读。
        try
        {
            // Both channels come from one call and are set together, so they are either both 1/0
            // or both null.
            if (wmi.TryReadFanManualSwitches(out var switch0, out var switch1))
            {
                snapshot.FanManualSwitch = switch0 ? 1 : 0;
                snapshot.FanManualSwitchSecond = switch1 ? 1 : 0;
            }
        }
        catch
        {
            // 保持 null。
        }

        // When the vendor temperature source is flagged unsupported, function 22 is never queried.
        // It stays null and is listed as unreadable.
        snapshot.CpuTemperature = ObtazaWmi.VendorTemperatureUnsupported
            ? null
            : ReadByteSafe(wmi, ObtazaWmi.Function.CpuThermometer);
        snapshot.CpuCustomEnabled = ReadByteSafe(wmi, ObtazaWmi.Function.CpuPower);

        try
        {
            if (wmi.TryReadGpuMode(out var gpuMode))
            {
                snapshot.GpuMode = gpuMode;
            }
        }
        catch
        {
            // 保持 null。
        }

        try
        {
            // Exactly three bytes are requested. On any failure the array stays null.
            if (wmi.TryReadBytesChecked(ObtazaWmi.Function.RgbKeyboardColor, 3, out var rgb))
            {
                snapshot.KeyboardColorRgb = rgb;
            }
        }
        catch
        {
            // 保持 null。
        }

        try
        {
            // Both RPM fields come from one call, so they are either both set or both null.
            if (wmi.TryReadFanSpeeds(out var speeds))
            {
                snapshot.FanFirstRpm = speeds.First;
                snapshot.FanSecondRpm = speeds.Second;
            }
        }
        catch
        {
            // 保持 null。
        }

        return snapshot;
    }

    /// <summary>
    /// Any exception counts as a failed read, so one bad function number cannot make Capture throw.
    /// </summary>
    private static int? ReadByteSafe(ObtazaWmi wmi, ObtazaWmi.Function function)
    {
        try
        {
            if (wmi.TryReadByteChecked(function, out var value))
            {
                return value;
            }
        }
        catch
        {
            // 宝龙达 DLL 缺失 / 设备不支持等都视为“读不到”。
        }
        return null;
    }

    /// <summary>把关键字段压成一行文本，方便诊断列表/诊断包摘要里直接引用。</summary>
    internal string Describe()
    {
        // Fields appear in a fixed order, separated by spaces. Unreadable values print as "—",
        // e.g. "风扇RPM=2400/—" when only the first channel reads.
        var sb = new StringBuilder();
        sb.Append("宝龙达状态：");
        sb.Append("性能档=").Append(Show(SystemPerMode)).Append(' ');
        sb.Append("显卡=").Append(DescribeGpuMode(GpuMode)).Append(' ');
        sb.Append("键盘灯=").Append(Show(KeyboardStatus)).Append(' ');
        sb.Append("Fn锁=").Append(Show(FnLock)).Append(' ');
        sb.Append("触摸板=").Append(Show(TouchpadLock)).Append(' ');
        sb.Append("LOGO=").Append(Show(LogoLight)).Append(' ');
        sb.Append("键盘模式=").Append(Show(KeyboardMode)).Append(' ');
        sb.Append("键盘色=").Append(DescribeColor()).Append(' ');
        sb.Append("键盘亮度=").Append(Show(KeyboardBrightness)).Append(' ');
        sb.Append("交流=").Append(Show(SystemAcType)).Append(' ');
        sb.Append("风扇手动=").Append(DescribeFanManualSwitches()).Append(' ');
        sb.Append("CPU=").Append(Show(CpuTemperature)).Append(' ');
        sb.Append("功耗墙自定义=").Append(Show(CpuCustomEnabled)).Append(' ');
        sb.Append("风扇RPM=").Append(Show(FanFirstRpm)).Append('/').Append(Show(FanSecondRpm));
        return sb.ToString();
    }

    internal List<string> DescribeSupportList()
    {
        var list = new List<string>();

        Add(list, 8, "系统性能模式", SystemPerMode);
        Add(list, 9, "显卡模式", GpuMode);
        Add(list, 10, "键盘灯状态", KeyboardStatus);
        Add(list, 11, "Fn 锁", FnLock);
        Add(list, 12, "触摸板锁", TouchpadLock);
        Add(list, 13, "风扇转速（第一通道）", FanFirstRpm);
        Add(list, 13, "风扇转速（第二通道）", FanSecondRpm);
        Add(list, 15, "LOGO 灯", LogoLight);
        Add(list, 16, "键盘灯模式", KeyboardMode);
        // Only whether the colour can be read is reported. A readable colour shows as value 1, not
        // its bytes.
        Add(list, 17, "键盘灯颜色", KeyboardColorRgb is null ? (int?)null : 1);
        Add(list, 18, "键盘灯亮度", KeyboardBrightness);
        Add(list, 19, "交流类型", SystemAcType);
        Add(list, 20, "风扇手动开关（通道0）", FanManualSwitch);
        Add(list, 20, "风扇手动开关（通道1）", FanManualSwitchSecond);
        Add(list, 22, "CPU 温度", CpuTemperature);
        Add(list, 23, "功耗墙自定义开关", CpuCustomEnabled);

        return list;
    }

    private static void Add(List<string> list, int function, string name, int? value)
    {
        // {0,2} right-aligns the function number to two columns and {1,-20} pads the name to 20
        // characters, so rows line up, e.g. "功能号  8 · 系统性能模式…".
        list.Add(string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "功能号 {0,2} · {1,-20} · {2}",
            function,
            name,
            value.HasValue ? ("✅ 可读（值 " + value.Value.ToString() + "）") : "⚠️ 读不到"));
    }

    private static string Show(int? value) => value.HasValue
        ? value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : "—";

    private static string DescribeGpuMode(int? value)
    {
        if (!value.HasValue) return "—";
        // Codes other than 0 and 1 print as the bare number.
        return value.Value switch
        {
            0 => "混合(0)",
            1 => "独显直连(1)",
            _ => value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    private static string DescribeColor()
    {
        // Always returns this fixed pointer to the detail list, so the RGB bytes never appear in
        // the one-line summary.
        return "见诊断明细";
    }

    private string DescribeFanManualSwitches()
    {
        // Returns "—" only when both channels are null. One missing channel prints as e.g. "1/—".
        if (!FanManualSwitch.HasValue && !FanManualSwitchSecond.HasValue)
        {
            return "—";
        }
        return Show(FanManualSwitch) + "/" + Show(FanManualSwitchSecond);
    }

}
