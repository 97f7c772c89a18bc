/*
 * Builds the display-configuration section of a diagnostics text report. Build writes a header and
 * then calls seven section writers in a fixed order, all appending to one shared StringBuilder.
 * Each writer catches its own exceptions and writes a failure line in place of its data, so one
 * failing source does not stop the next section. The data comes from QueryDisplayConfig active
 * paths, the WinForms Screen list, WMI Win32_VideoController, root\wmi monitor ID and connection
 * parameters, Program.hw and AppConfig values, and the brightness readers. The EDID serial is
 * registered as a sensitive value and printed only through DiagnosticGcuEvidenceInfo.Mask.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using CalleVel.Display;

namespace CalleVel.Diagnostics;

/// <summary>
/// 诊断包「显示配置」；实测值必须带口径，不把平台常量说成当前事实，也不裸露显示型号 / 链路 ID。
/// 所有 API 都是只读查询。
/// </summary>
internal static class DiagnosticDisplayInfo
{
    /// <summary>
    /// Returns the whole section as one string. The order of the calls below is the order in which
    /// the sections appear in the report.
    /// </summary>
    public static string Build()
    {
        var sb = new StringBuilder();
        sb.AppendLine("[显示配置]");
        try
        {
            AppendInternalVerdict(sb);
            AppendActivePaths(sb);
            AppendGdiScreens(sb);
            AppendVideoControllers(sb);
            AppendMonitorEdid(sb);
            AppendGcuRefresh(sb);
            AppendBrightnessState(sb);
        }
        catch (Exception e)
        {
            // Text appended before the exception stays in the builder, so partial output from
            // earlier sections is still returned.
            sb.AppendLine("显示配置采集整体失败（其余各节不受影响）：" + e.Message);
        }

        // The trailing blank line separates this section from whatever the caller appends after
        // it.
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>内屏识别的最终判定（复用写盘口径的同一函数，保证与诊断表现一致）。</summary>
    private static void AppendInternalVerdict(StringBuilder sb)
    {
        try
        {
            // The literal false is passed as the third argument. Only the returned confidence
            // decides which of the two verdict lines below is printed.
            var name = ScreenNative.FindLaptopScreen(out var confidence, out var tech, false);
            sb.AppendLine($"内屏识别：device={name ?? "(null)"} tech={tech} confidence={confidence}");
            // Only InternalScreenConfidence.Embedded yields the eDP line; every other confidence
            // value prints the not-confirmed line.
            sb.AppendLine(confidence == ScreenNative.InternalScreenConfidence.Embedded
                ? "  ⇒ 判定为 eDP/内屏（INTERNAL 或 DISPLAYPORT_EMBEDDED）：刷新率校正/落盘口径以这块屏为准。"
                : "  ⇒ 未能确认为 eDP 内屏：按既有硬口径，不应据此校正刷新率、也不应把实测值写进 config。");
        }
        catch (Exception e)
        {
            sb.AppendLine("内屏识别：该项读取失败（" + e.Message + "）");
        }
    }

    /// <summary>QueryDisplayConfig：当前活动路径、友好名、输出技术、每条路径真实生效的分辨率/刷新率。</summary>
    private static void AppendActivePaths(StringBuilder sb)
    {
        sb.AppendLine("活动路径（QueryDisplayConfig · QDC_ONLY_ACTIVE_PATHS）：");
        try
        {
            // QueryActivePaths throws InvalidOperationException on a nonzero Win32 return code,
            // and the catch below turns that into a failure line.
            var paths = QueryActivePaths();
            if (paths.Count == 0)
            {
                sb.AppendLine("  未枚举到活动路径（该项读取失败或当前无活动屏）。");
                return;
            }

            // Paths are numbered from 1 in the order QueryDisplayConfig returned them.
            var index = 0;
            foreach (var p in paths)
            {
                index++;
                sb.AppendLine($"  #{index} {p}");
            }
        }
        catch (Exception e)
        {
            sb.AppendLine("  该项读取失败（" + e.Message + "）");
        }
    }

    /// <summary>
    /// Follows the usual two-call pattern: size the buffers, then fill them. For each active path
    /// it makes two device-info queries and scans the mode array, producing one formatted line per
    /// path.
    /// </summary>
    private static List<string> QueryActivePaths()
    {
        var result = new List<string>();
        uint pathCount = 0;
        uint modeCount = 0;
        var flags = DisplayNative.QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS;
        // The path and mode arrays must be allocated at these sizes before QueryDisplayConfig can
        // fill them. A nonzero return code is a Win32 error and aborts the whole query.
        var rc = DisplayNative.GetDisplayConfigBufferSizes(flags, out pathCount, out modeCount);
        if (rc != 0)
        {
            throw new InvalidOperationException("GetDisplayConfigBufferSizes rc=" + rc);
        }

        var paths = new DisplayNative.DISPLAYCONFIG_PATH_INFO[pathCount];
        var modes = new DisplayNative.DISPLAYCONFIG_MODE_INFO[modeCount];
        // pathCount and modeCount are passed by ref and come back as the counts actually written.
        // The loops below use these updated values rather than the array lengths.
        rc = DisplayNative.QueryDisplayConfig(flags, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);
        if (rc != 0)
        {
            throw new InvalidOperationException("QueryDisplayConfig rc=" + rc);
        }

        for (var i = 0; i < pathCount; i++)
        {
            var path = paths[i];

            // 友好名 + 输出技术 + 设备路径来自两条 device-info 查询：
            //  ① DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME：monitorFriendlyDeviceName / outputTechnology / monitorDevicePath
            //    （「友好名 + 输出技术」的主来源，也是分类内屏的直接依据）
            var targetName = new DisplayNative.DISPLAYCONFIG_TARGET_DEVICE_NAME
            {
                header =
                {
                    type = DisplayNative.DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME,
                    size = (uint)Marshal.SizeOf<DisplayNative.DISPLAYCONFIG_TARGET_DEVICE_NAME>(),
                    adapterId = path.targetInfo.adapterId,
                    id = path.targetInfo.id
                }
            };
            // These defaults remain if the target-name query fails. In that case tech keeps the
            // value from path.targetInfo rather than the richer device-info reply.
            var friendly = "(target name 读取失败)";
            var devicePath = "";
            var tech = path.targetInfo.outputTechnology;
            if (DisplayNative.DisplayConfigGetDeviceInfo(ref targetName) == 0)
            {
                friendly = string.IsNullOrWhiteSpace(targetName.monitorFriendlyDeviceName) ? "(无友好名)" : targetName.monitorFriendlyDeviceName;
                devicePath = targetName.monitorDevicePath ?? "";
                // On success the outputTechnology from the target-name reply replaces the one
                // taken from the path.
                tech = targetName.outputTechnology;
            }

            //  ② DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME：viewGdiDeviceName ⇒ \\.\DISPLAYn
            var sourceName = new DisplayNative.DISPLAYCONFIG_SOURCE_DEVICE_NAME
            {
                header =
                {
                    type = DisplayNative.DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME,
                    size = (uint)Marshal.SizeOf<DisplayNative.DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                    adapterId = path.sourceInfo.adapterId,
                    id = path.sourceInfo.id
                }
            };
            // The source-name query is keyed by the path's sourceInfo adapter and id, not its
            // targetInfo. On failure a placeholder text is printed instead of the GDI device name.
            var gdi = DisplayNative.DisplayConfigGetDeviceInfo(ref sourceName) == 0 ? sourceName.viewGdiDeviceName : "(source name 读取失败)";

            //  ③ 同一条路径的真实分辨率 / 刷新率：SOURCE 模式给 width/height，TARGET 模式给
            //    targetVideoSignalInfo.vSyncFreq（这是“当前设置”口径，不冒充实测）。
            var width = 0;
            // Width, height and refresh stay 0 when no matching mode entry is found, so a printed
            // 0x0 or 0Hz means no match rather than a real mode.
            var height = 0;
            var hz = 0;
            // Every mode entry is checked against both the source key and the target key. A match
            // needs the same infoType, the same adapter LUID and the same id; if several entries
            // match, the last one wins.
            for (var j = 0; j < modeCount; j++)
            {
                var mode = modes[j];
                if (mode.infoType == DisplayNative.DISPLAYCONFIG_MODE_INFO_TYPE.DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE
                    && SameLuid(mode.adapterId, path.sourceInfo.adapterId)
                    && mode.id == path.sourceInfo.id)
                {
                    width = (int)mode.modeInfo.sourceMode.width;
                    height = (int)mode.modeInfo.sourceMode.height;
                }

                if (mode.infoType == DisplayNative.DISPLAYCONFIG_MODE_INFO_TYPE.DISPLAYCONFIG_MODE_INFO_TYPE_TARGET
                    && SameLuid(mode.adapterId, path.targetInfo.adapterId)
                    && mode.id == path.targetInfo.id)
                {
                    var vsync = mode.modeInfo.targetMode.targetVideoSignalInfo.vSyncFreq;
                    // A zero denominator would divide by zero, so hz is left at 0 for that entry.
                    if (vsync.Denominator != 0)
                    {
                        // The rational frequency is rounded to the nearest integer: for example,
                        // 59940/1000 gives 59.94, which prints as 60.
                        hz = (int)Math.Round((double)vsync.Numerator / vsync.Denominator);
                    }
                }
            }

            // Only INTERNAL and DISPLAYPORT_EMBEDDED count as internal. Any other technology
            // value, including unknown ones, is labelled external or virtual.
            var isInternalTech = tech == DisplayNative.DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL
                                 || tech == DisplayNative.DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED;
            var verdict = isInternalTech ? "内屏" : "外接/虚拟屏";
            // The technology is printed twice, as the enum's ToString and as the 8-digit hex of
            // its uint value, so undefined values are still readable.
            result.Add($"友好名={friendly} 输出技术={tech}(0x{(uint)tech:X8}) GDI={gdi} 分辨率={width}x{height} 刷新率={hz}Hz 分类={verdict} 设备路径={devicePath}");
        }

        return result;
    }

    private static bool SameLuid(DisplayNative.LUID a, DisplayNative.LUID b)
    {
        // A LUID is equal only when both its low and high halves match.
        return a.LowPart == b.LowPart && a.HighPart == b.HighPart;
    }

    /// <summary>System.Windows.Forms.Screen：GDI 视角的屏幕列表。</summary>
    private static void AppendGdiScreens(StringBuilder sb)
    {
        sb.AppendLine("GDI 屏（System.Windows.Forms.Screen，含 SystemInformation 兜底）：");
        try
        {
            var screens = Screen.AllScreens;
            // The method does not return here, so the loop simply does nothing and the DPI line is
            // still attempted.
            if (screens.Length == 0)
            {
                sb.AppendLine("  未枚举到任何屏（该项读取失败）。");
            }

            foreach (var screen in screens)
            {
                // Each screen is looked up three times by its GDI device name. The current rate,
                // the system-side maximum and the list of available rates are printed exactly as
                // returned.
                var current = ScreenNative.GetRefreshRate(screen.DeviceName);
                var measured = ScreenNative.MeasureMaxRefreshRate(screen.DeviceName);
                var available = ScreenNative.GetAvailableRefreshRates(screen.DeviceName);
                sb.AppendLine($"  {screen.DeviceName} 主屏={(screen.Primary ? "是" : "否")} 分辨率={screen.Bounds.Width}x{screen.Bounds.Height} 当前刷新率={current}Hz 系统侧最大={measured}Hz 可用档位=[{string.Join(",", available)}]");
            }

            // ReportDpiScale returns an empty string on any failure, and in that case no scale
            // line is written.
            var scale = ReportDpiScale();
            if (scale.Length > 0)
            {
                sb.AppendLine("  缩放：" + scale);
            }
        }
        catch (Exception e)
        {
            sb.AppendLine("  该项读取失败（" + e.Message + "）");
        }
    }

    private static string ReportDpiScale()
    {
        // 系统 DPI 缩放只需一次 GDI 查询，不参与主链；读取失败时整行省略而非报错。
        try
        {
            // FromHwnd(IntPtr.Zero) gives a Graphics for the whole screen, and the using block
            // disposes it. Any exception is swallowed so that only the DPI line is lost.
            using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                return g is null ? "" : $"主屏 DPI={g.DpiX}x{g.DpiY}";
            }
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Win32_VideoController：CurrentRefreshRate / MaxRefreshRate / MinRefreshRate。</summary>
    private static void AppendVideoControllers(StringBuilder sb)
    {
        sb.AppendLine("显示适配器（Win32_VideoController · CurrentRefreshRate/MaxRefreshRate）：");
        try
        {
            // Only the listed Win32_VideoController properties are requested, and the searcher is
            // disposed when the block ends.
            using (var searcher = new ManagementObjectSearcher("SELECT Name, CurrentRefreshRate, MaxRefreshRate, MinRefreshRate, CurrentHorizontalResolution, CurrentVerticalResolution, DriverVersion, VideoModeDescription, PNPDeviceID, Status FROM Win32_VideoController"))
            {
                var index = 0;
                // index both numbers the adapters from 1 and, after the loop, shows whether the
                // query returned any rows at all.
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    index++;
                    var name = obj["Name"]?.ToString()?.Trim() ?? "未知";
                    sb.AppendLine($"  #{index} {name}");
                    // All property values go through Fmt, so a null property prints as "(无)" and
                    // numbers use invariant formatting.
                    sb.AppendLine($"      CurrentRefreshRate={Fmt(obj["CurrentRefreshRate"])} MaxRefreshRate={Fmt(obj["MaxRefreshRate"])} MinRefreshRate={Fmt(obj["MinRefreshRate"])}");
                    sb.AppendLine($"      CurrentResolution={Fmt(obj["CurrentHorizontalResolution"])}x{Fmt(obj["CurrentVerticalResolution"])} VideoMode={Fmt(obj["VideoModeDescription"])}");
                    sb.AppendLine($"      Driver={Fmt(obj["DriverVersion"])} Status={Fmt(obj["Status"])} PNPDeviceID={Fmt(obj["PNPDeviceID"])}");
                }

                if (index == 0)
                {
                    sb.AppendLine("  未枚举到显示适配器（该项读取失败）。");
                }
            }
        }
        catch (Exception e)
        {
            sb.AppendLine("  该项读取失败（" + e.Message + "）");
        }
    }

    /// <summary>
    /// WMI root\wmi：WmiMonitorID（友好名 / 厂商 / 序列号，按 ushort 数组解码）
    /// + WmiMonitorConnectionParams.VideoOutputTechnology（判定 eDP/内屏 的第二证据链）。
    /// </summary>
    private static void AppendMonitorEdid(StringBuilder sb)
    {
        sb.AppendLine("显示器 EDID 标识（root\\wmi · WmiMonitorID / WmiMonitorConnectionParams）：");
        try
        {
            // Maps InstanceName to the technology value as text, ignoring case. It is filled
            // before WmiMonitorID is read so each monitor row can be joined to its connection
            // type.
            var techByInstance = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // This query has its own try, so if it fails the map stays empty and the monitor ID
            // query still runs. Every monitor then shows "(无)".
            try
            {
                using (var cp = new ManagementObjectSearcher("root\\wmi", "SELECT InstanceName, VideoOutputTechnology FROM WmiMonitorConnectionParams"))
                {
                    foreach (ManagementBaseObject obj in cp.Get())
                    {
                        var instance = obj["InstanceName"]?.ToString() ?? "";
                        // A missing InstanceName becomes the key "". A repeated instance name
                        // overwrites the earlier entry.
                        techByInstance[instance] = Fmt(obj["VideoOutputTechnology"]);
                    }
                }
            }
            catch (Exception e) { sb.AppendLine("  WmiMonitorConnectionParams：该项读取失败（" + e.Message + "）"); }

            // An entry whose technology cannot be classified adds to total but to neither
            // internalCount nor externalCount.
            var total = 0;
            var internalCount = 0;
            var externalCount = 0;
            try
            {
                using (var id = new ManagementObjectSearcher("root\\wmi", "SELECT InstanceName, ManufacturerName, ProductCodeID, UserFriendlyName, SerialNumberID, YearOfManufacture, WeekOfManufacture FROM WmiMonitorID"))
                {
                    foreach (ManagementBaseObject obj in id.Get())
                    {
                        total++;
                        var instance = obj["InstanceName"]?.ToString() ?? "";
                        var friendly = DecodeUshortString(obj["UserFriendlyName"]);
                        var vendor = DecodeUshortString(obj["ManufacturerName"]);
                        var serial = DecodeUshortString(obj["SerialNumberID"]);
                        // The serial is registered together with its label before any line is
                        // written. The line below prints it only through Mask, or "(空)" when it is
                        // empty.
                        DiagnosticGcuEvidenceInfo.SensitiveValues.Register(serial, "序列号（显示器 EDID SerialNumberID）");
                        var productCode = Fmt(obj["ProductCodeID"]);
                        var year = Fmt(obj["YearOfManufacture"]);
                        var week = Fmt(obj["WeekOfManufacture"]);
                        // A monitor with no matching connection row gets "(无)", which
                        // IsInternalOutputTechnology treats as unknown.
                        var techRaw = techByInstance.TryGetValue(instance, out var t) ? t : "(无)";
                        // A nullable result: true is counted as internal, false as external, and
                        // null is left out of both counts.
                        var internalOutput = IsInternalOutputTechnology(techRaw);
                        if (internalOutput == true)
                        {
                            internalCount++;
                        }
                        else if (internalOutput == false)
                        {
                            externalCount++;
                        }
                        sb.AppendLine($"  #{total} 友好名={(string.IsNullOrWhiteSpace(friendly) ? "(空)" : friendly)} 厂商={(string.IsNullOrWhiteSpace(vendor) ? "(空)" : vendor)} ProductCodeID={productCode} Serial={(serial.Length > 0 ? DiagnosticGcuEvidenceInfo.Mask(serial) : "(空)")} 年份={year} 周={week}");
                        sb.AppendLine($"      输出技术={techRaw}{(internalOutput == true ? " (内屏/eDP)" : "")} InstanceName={instance}");
                    }
                }
            }
            catch (Exception e) { sb.AppendLine("  WmiMonitorID：该项读取失败（" + e.Message + "）"); }

            // Screen.AllScreens is enumerated again here, so the GDI count comes from a separate
            // query from the one in the GDI section.
            sb.AppendLine($"  分类结论：EDID 条目={total}，其中判为内屏/eDP={internalCount}，判为外接/虚拟屏={externalCount}；共枚举到 {Screen.AllScreens.Length} 块活动 GDI 屏。");
        }
        catch (Exception e)
        {
            sb.AppendLine("  该项读取失败（" + e.Message + "）");
        }
    }

    /// <summary>VideoOutputTechnology 整数：11（DisplayPort 嵌入）或 2147483648(0x80000000，INTERNAL) 判为内屏；无法解析时不下结论。</summary>
    private static bool? IsInternalOutputTechnology(string raw)
    {
        // "(无)" is the text Fmt and the join lookup produce for a missing value, so it is treated
        // the same as blank input.
        if (string.IsNullOrWhiteSpace(raw) || raw == "(无)")
        {
            return null;
        }

        var head = raw.Trim();
        // Text that is not an unsigned integer returns null rather than false. For example,
        // "2147483648" returns true, "11" returns true, "10" returns false and "abc" returns null.
        if (!uint.TryParse(head, out var value))
        {
            return null;
        }

        if (value == 0x80000000)
        {
            return true;
        }

        return value == 11u;
    }

    /// <summary>GCU 上报刷新率档位 + Program.hw.CurrentHz，供与上面系统侧实测对照。</summary>
    private static void AppendGcuRefresh(StringBuilder sb)
    {
        sb.AppendLine("GCU 刷新率（Program.hw 当前值，对照系统侧实测）：");
        try
        {
            // Program.hw can be null before the hardware object is created, and that case is
            // reported instead of being dereferenced.
            var hw = Program.hw;
            if (hw is null)
            {
                sb.AppendLine("  Program.hw 尚未创建（该项读取失败）。");
                return;
            }

            // DcHz is printed only when DcHzSeen is set; otherwise the field shows "?".
            sb.AppendLine($"  已连接={(hw.IsGcuConnected ? "是" : "否")} HzList=[{string.Join(",", hw.HzList)}] CurrentHz={hw.CurrentHz} SupportsDisplayRefresh={(hw.SupportsDisplayRefresh ? "是" : "否")} DC_HZ={(hw.DcHzSeen ? hw.DcHz.ToString() : "?")}");
            // -1 and null are the defaults passed to AppConfig, so they appear in the output when
            // the config read falls back to them.
            sb.AppendLine($"  已落盘 config（写入侧 eDP 门槛）：screen_max={AppConfig.Get("screen_max", -1)} max_frequency={AppConfig.Get("max_frequency", -1)} frequency={AppConfig.Get("frequency", -1)} internal_display=\"{AppConfig.GetString("internal_display", null)}\"");
        }
        catch (Exception e)
        {
            sb.AppendLine("  该项读取失败（" + e.Message + "）");
        }
    }

    /// <summary>
    /// 「当前亮度」是只读状态：WMI 本次可读 → 取它；WMI 本次读不到 → 回落
    /// dxva2 GetMonitorBrightness；都读不到才显示”读不到，并说明原因”。绝不把
    /// 读取失败显示成确定的 100%。
    /// 诊断附带“软件调亮度支持”口径（WMI 本次可读 或 探测缓存可读 ⇒ 可写入；否则置灰）
    /// 与“最近一次只读同步/写”时间点、成功位、来源、原因（<see cref="BrightnessDiagnosticsState"/>）。
    /// </summary>
    private static void AppendBrightnessState(StringBuilder sb)
    {
        sb.AppendLine("屏幕亮度（只读 · WMI 优先 / dxva2 备选）：");
        try
        {
            // All three readers run on every call, whatever the earlier results. This lets the
            // support line report each source's readability on its own.
            var wmiOk = ScreenBrightness.TryGet(out var wmiPercent);
            var wmiProbe = ScreenGateProbe.WmiBrightnessReadable();
            var dxvaOk = MonitorBrightness.TryGet(out var dxvaPercent, out var dxvaError);

            string shown;
            string source;
            // Priority is the WMI value, then the dxva2 value. Only when both fail does it print
            // "读不到", together with the dxva2 error text.
            if (wmiOk)
            {
                shown = wmiPercent + "%";
                source = "WMI WmiMonitorBrightness";
            }
            else if (dxvaOk)
            {
                shown = dxvaPercent + "%";
                source = "Win32 dxva2 GetMonitorBrightness";
            }
            else
            {
                shown = "读不到";
                source = "无（WMI 读不到、dxva2：" + dxvaError + "）";
            }

            sb.AppendLine("  当前亮度=" + shown + "（来源=" + source + "）");
            // Software brightness support counts as yes when WMI is readable now or the probe
            // cache says it is; dxva2 readability alone never makes it yes.
            sb.AppendLine("  软件调亮度支持=" + ((wmiOk || wmiProbe) ? "是（WMI WmiMonitorBrightnessMethods 写入可用）" : "否（WmiMonitorBrightness 读不到 ⇒ 设置页滑块置灰并标注）")
                          + " · WMI 本次可读=" + (wmiOk ? "是" : "否") + " · WMI 探测缓存可读=" + (wmiProbe ? "是" : "否")
                          + " · dxva2 可读=" + (dxvaOk ? "是" : "否"));
            // These values come from the shared BrightnessDiagnosticsState, so they describe the
            // last recorded sync rather than the reads just made above.
            sb.AppendLine("  最近一次只读同步：" + FmtBrightnessTime(BrightnessDiagnosticsState.LastReadUtc)
                          + " · 成功=" + (BrightnessDiagnosticsState.LastReadOk ? "是" : "否")
                          + " · 来源=" + EmptyDash(BrightnessDiagnosticsState.LastReadSource)
                          + " · 原因=" + EmptyDash(BrightnessDiagnosticsState.LastReadReason));
            // Negative requested or applied values mean nothing was recorded. For example,
            // requested 70 and applied -1 prints "70% ⇒ 回读=读不到/未发生".
            sb.AppendLine("  最近一次写：" + FmtBrightnessTime(BrightnessDiagnosticsState.LastWriteUtc)
                          + " · 写成功=" + (BrightnessDiagnosticsState.LastWriteOk ? "是" : "否")
                          + " · 请求=" + (BrightnessDiagnosticsState.LastWriteRequested >= 0 ? BrightnessDiagnosticsState.LastWriteRequested + "%" : "—")
                          + " ⇒ 回读=" + (BrightnessDiagnosticsState.LastWriteApplied >= 0 ? BrightnessDiagnosticsState.LastWriteApplied + "%" : "读不到/未发生"));
        }
        catch (Exception e)
        {
            sb.AppendLine("  该项读取失败（" + e.Message + "）");
        }
    }

    private static string FmtBrightnessTime(DateTime utc)
    {
        // DateTime.MinValue marks an event that has not happened in this process. Any other value
        // is shown in local time with a fixed, culture-independent pattern.
        return utc == DateTime.MinValue ? "—（本次进程尚未发生）" : utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    private static string EmptyDash(string text)
    {
        return string.IsNullOrWhiteSpace(text) ? "—" : text;
    }

    /// <summary>
    /// WMI ACCESS=String 属性是 ushort[]，末尾补 0；
    /// 这里同时兼容 WMI 把字段提升为 string 的情况。
    /// </summary>
    private static string DecodeUshortString(object? value)
    {
        try
        {
            // Each ushort becomes one char, and copying stops at the first 0, which drops the zero
            // padding. For example, [65,66,0,0] gives "AB".
            if (value is ushort[] codes)
            {
                var sb = new StringBuilder();
                foreach (var c in codes)
                {
                    if (c == 0)
                    {
                        break;
                    }
                    sb.Append((char)c);
                }

                return sb.ToString().Trim();
            }

            // Values of any other type, and any exception, end in the empty string below.
            if (value is string text)
            {
                return text.Trim();
            }
        }
        catch
        {
        }

        return "";
    }

    private static string Fmt(object? value)
    {
        if (value is null)
        {
            return "(无)";
        }

        try
        {
            // IFormattable values are formatted with InvariantCulture so numbers do not depend on
            // the machine's locale. A null from ToString still maps to "(无)".
            return value is IFormattable formattable
                ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? "(无)"
                : value.ToString() ?? "(无)";
        }
        catch
        {
            return "(无)";
        }
    }
}
