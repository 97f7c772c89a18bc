using System.Runtime.InteropServices;
using static CalleVel.Display.DisplayNative;

namespace CalleVel.Display;

/// <summary>内屏识别与刷新率（EnumDisplaySettings / ChangeDisplaySettingsEx）。screen 为 null 时取内屏，认不出内屏时交给系统默认屏。</summary>
internal static class ScreenNative
{
    internal enum InternalScreenConfidence
    {
        /// <summary>没有认出 eDP / 内部输出的活动路径（或查询失败）。</summary>
        None,
        /// <summary>输出技术为 INTERNAL 或 DISPLAYPORT_EMBEDDED。</summary>
        Embedded,
    }

    private const int EnumCurrentSettings = -1;
    private const int DispChangeSuccessful = 0;
    private const int DispChangeRestart = 1;
    private const int CdsUpdateRegistry = 0x01;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsExW", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string? deviceName, ref DEVMODE devMode, IntPtr hwnd, int flags, IntPtr param);

    internal static string? FindLaptopScreen(bool log = false) => FindLaptopScreen(out _, out _, log);

    /// <summary>
    /// 活动路径里输出技术为 INTERNAL / DISPLAYPORT_EMBEDDED 的那块屏（\\.\DISPLAYn）；认不出返回 null。
    /// 认出时把友好名记入 config internal_display。
    /// </summary>
    internal static string? FindLaptopScreen(out InternalScreenConfidence confidence, out DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY tech, bool log = false)
    {
        confidence = InternalScreenConfidence.None;
        tech = default;
        try
        {
            var flags = QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS;
            if (GetDisplayConfigBufferSizes(flags, out var pathCount, out var modeCount) != 0)
            {
                return null;
            }

            var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
            var modes = new DISPLAYCONFIG_MODE_INFO[modeCount];
            if (QueryDisplayConfig(flags, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0)
            {
                return null;
            }

            for (var i = 0; i < pathCount; i++)
            {
                var target = new DISPLAYCONFIG_TARGET_DEVICE_NAME
                {
                    header =
                    {
                        type = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME,
                        size = (uint)Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>(),
                        adapterId = paths[i].targetInfo.adapterId,
                        id = paths[i].targetInfo.id
                    }
                };
                var hasName = DisplayConfigGetDeviceInfo(ref target) == 0;
                var pathTech = hasName ? target.outputTechnology : paths[i].targetInfo.outputTechnology;
                if (log)
                {
                    Logger.WriteLine($"[screen] 路径#{i} 输出技术={pathTech} 友好名={target.monitorFriendlyDeviceName}");
                }

                if (pathTech != DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL
                    && pathTech != DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED)
                {
                    continue;
                }

                var source = new DISPLAYCONFIG_SOURCE_DEVICE_NAME
                {
                    header =
                    {
                        type = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME,
                        size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                        adapterId = paths[i].sourceInfo.adapterId,
                        id = paths[i].sourceInfo.id
                    }
                };
                if (DisplayConfigGetDeviceInfo(ref source) != 0)
                {
                    continue;
                }

                confidence = InternalScreenConfidence.Embedded;
                tech = pathTech;
                if (hasName && !string.IsNullOrWhiteSpace(target.monitorFriendlyDeviceName)
                    && target.monitorFriendlyDeviceName != AppConfig.GetString("internal_display", null))
                {
                    AppConfig.Set("internal_display", target.monitorFriendlyDeviceName);
                }

                return source.viewGdiDeviceName;
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("screen-find-internal", "[screen] 内屏识别失败：" + ex.Message);
        }

        return null;
    }

    /// <summary>当前刷新率（Hz）；读不到返回 -1。</summary>
    internal static int GetRefreshRate(string? screen)
    {
        var mode = NewDevMode();
        return EnumDisplaySettings(screen ?? FindLaptopScreen(), EnumCurrentSettings, ref mode) ? mode.dmDisplayFrequency : -1;
    }

    /// <summary>显示模式表里出现过的刷新率（升序去重）；currentResolutionOnly 时只取与当前分辨率相同的模式。</summary>
    internal static int[] GetAvailableRefreshRates(string? screen, bool currentResolutionOnly = false)
    {
        screen ??= FindLaptopScreen();
        var current = NewDevMode();
        if (!EnumDisplaySettings(screen, EnumCurrentSettings, ref current))
        {
            return Array.Empty<int>();
        }

        var rates = new SortedSet<int>();
        var mode = NewDevMode();
        for (var i = 0; EnumDisplaySettings(screen, i, ref mode); i++)
        {
            if (mode.dmDisplayFrequency > 1
                && (!currentResolutionOnly || (mode.dmPelsWidth == current.dmPelsWidth && mode.dmPelsHeight == current.dmPelsHeight)))
            {
                rates.Add(mode.dmDisplayFrequency);
            }
        }

        return rates.ToArray();
    }

    /// <summary>系统侧可设的最高刷新率；读不到返回 -1。</summary>
    internal static int MeasureMaxRefreshRate(string? screen)
        => GetAvailableRefreshRates(screen).DefaultIfEmpty(-1).Max();

    /// <summary>写入刷新率（保持当前分辨率），返回 ChangeDisplaySettingsEx 的 DISP_CHANGE_* 码；读不到当前模式返回 -1。</summary>
    internal static int SetRefreshRate(string? screen, int hertz)
    {
        screen ??= FindLaptopScreen();
        var mode = NewDevMode();
        if (!EnumDisplaySettings(screen, EnumCurrentSettings, ref mode))
        {
            return -1;
        }

        mode.dmDisplayFrequency = hertz;
        var rc = ChangeDisplaySettingsEx(screen, ref mode, IntPtr.Zero, CdsUpdateRegistry, IntPtr.Zero);
        Logger.WriteLine($"[screen] {screen ?? "(默认屏)"} 刷新率 → {hertz}Hz rc={rc}");
        return rc;
    }

    /// <summary>DISP_CHANGE_SUCCESSFUL 或 DISP_CHANGE_RESTART（重启后生效）都算写入成功。</summary>
    internal static bool IsDisplayChangeSuccess(int rc) => rc is DispChangeSuccessful or DispChangeRestart;

    private static DEVMODE NewDevMode() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
}
