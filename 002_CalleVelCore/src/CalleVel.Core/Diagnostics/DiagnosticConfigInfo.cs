/*
 * Builds the read-only "[配置与注册表]" text block of a diagnostics bundle by running five sections in a
 * fixed order and then appending WujieFanEc.Describe(). The five sections cover the config
 * snapshot, stored performance modes, registry keys, fields already held in Program.hw, and
 * service, process and port state. Each section catches its own exceptions and writes a failure
 * line, so one broken source leaves the rest of the text intact; Build adds an outer catch for
 * anything that escapes. Values from every source pass through the shared FormatValue and Truncate
 * helpers so they look alike. Native calls only read the TCP table and query service status, and
 * no state is kept between calls apart from constants and two static regexes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using CalleVel.Contracts;
using CalleVel.Hardware;
using CalleVel.Mode;

namespace CalleVel.Diagnostics;

/// <summary>
/// 诊断包「配置与注册表」一节：只读汇总本地配置、已保存的性能档位、相关注册表键、
/// GCU 上报的身份与能力位、GCU 服务/进程状态以及 13688 端口的本机 TCP 连接表。
/// 单项失败只写「该项读取失败」，整体照常产出。
/// </summary>
internal static class DiagnosticConfigInfo
{
    /// <summary>
    /// Only used to filter rows of the local TCP table in AppendPortPeers; nothing here opens a
    /// socket to this port.
    /// </summary>
    private const int MqttPort = 13688;
    /// <summary>
    /// Width cap given to Truncate for config and registry values, e.g. a 200-character value
    /// prints as its first 160 characters followed by a note carrying the original length 200.
    /// </summary>
    private const int MaxValueChars = 160;
    /// <summary>
    /// Shared cap: the item limit for string arrays in FormatValue, the registry value limit for
    /// the keyboard and ItemSupport keys, and the truncation width for firmware signatures.
    /// </summary>
    private const int MaxListItems = 60;
    /// <summary>
    /// Caps only the printed perf_* lines in section ② [B]; the printed count still covers every
    /// perf_* key.
    /// </summary>
    private const int MaxPerfKeys = 120;

    // ------------------------------------------------------------------
    // ⑤ 运行环境快照：只用「查询」类 Win32 调用，绝不启停/改配置服务，
    //    OpenService 仅申请 QUERY_STATUS。
    // ------------------------------------------------------------------
    private const int AfInet = 2;
    /// <summary>
    /// Class 5 asks for rows that carry the owning PID, which is the layout MibTcpRowOwnerPid
    /// mirrors.
    /// </summary>
    private const int TcpTableOwnerPidAll = 5; // TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL
    private const uint ScManagerConnect = 0x0001; // SC_MANAGER_CONNECT：只看不改
    private const uint ServiceQueryStatus = 0x0004; // SERVICE_QUERY_STATUS
    /// <summary>
    /// Info level 0 selects the SERVICE_STATUS_PROCESS layout that ServiceStatusProcess mirrors.
    /// </summary>
    private const int ScStatusProcessInfo = 0;
    private const uint TcpStateListen = 2; // MIB_TCP_STATE_LISTEN
    private const uint TcpStateEstablished = 5; // MIB_TCP_STATE_ESTAB

    /// <summary>
    /// Six 32-bit fields (24 bytes per row) in MIB_TCPROW_OWNER_PID order. Addresses are raw
    /// network-order values, and ports sit in network byte order in the low 16 bits. FormatIpv4 and
    /// DecodePort undo that.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MibTcpRowOwnerPid
    {
        public uint State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
        public uint OwningPid;
    }

    /// <summary>
    /// Nine uint fields in SERVICE_STATUS_PROCESS order; its marshalled size is the exact buffer
    /// handed to QueryServiceStatusEx. Only CurrentState and ProcessId are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    /// <summary>
    /// Already decoded copy of one native row. State stays numeric so it can be compared with
    /// TcpStateListen and TcpStateEstablished.
    /// </summary>
    private readonly struct TcpRow
    {
        internal readonly uint State;
        internal readonly string LocalAddress;
        internal readonly int LocalPort;
        internal readonly string RemoteAddress;
        internal readonly int RemotePort;
        internal readonly int OwningPid;

        internal TcpRow(uint state, string localAddress, int localPort,
            string remoteAddress, int remotePort, int owningPid)
        {
            State = state;
            LocalAddress = localAddress;
            LocalPort = localPort;
            RemoteAddress = remoteAddress;
            RemotePort = remotePort;
            OwningPid = owningPid;
        }
    }

    // IP Helper：返回「TCP 四元组 + 持有 PID」合一张表。先查询大小再分配+填充。
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(nint tcpTable, ref int size, bool order,
        int addressFamily, int tableClass, int reserved);

    // Advapi32 只查询入口：连接 SCM + 打开已有服务只申请 QUERY_STATUS。
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    /// <summary>
    /// Returns a zero handle on failure; because SetLastError is true, the caller can read the
    /// error code with Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenService(nint scManager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(nint service, int infoLevel, nint buffer,
        int bufferSize, out int bytesNeeded);

    /// <summary>
    /// Called from finally blocks with the result ignored, so a failed close never replaces the
    /// exception already in flight.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    /// 产出「[配置与注册表]」整节（含分隔头）。整体 try 兜底：任何小节崩掉都写失败说明，
    /// 绝不抛出。
    /// </summary>
    public static string Build()
    {
        var sb = new StringBuilder();
        sb.AppendLine("[配置与注册表]");
        try
        {
            sb.AppendLine("（只读采集：不写配置/注册表/EC、不发 MQTT 请求、不连 13688；单项失败只写「该项读取失败」）");
            // Sections run ① to ⑤ and each catches its own failures, so the outer catch below
            // mostly sees errors from WujieFanEc.Describe. Text appended before such an error
            // stays in sb, and the failure line follows it.
            AppendAppConfig(sb);
            AppendPerfStored(sb);
            AppendRegistry(sb);
            AppendGcuReported(sb);
            AppendRuntime(sb);
            sb.Append(WujieFanEc.Describe());
        }
        catch (Exception ex)
        {
            sb.AppendLine("配置与注册表采集整体失败（其余各节不受影响）：" + ex.Message);
        }
        // The blank separator line is written even after a failure, so the next bundle section
        // always starts on its own line.
        sb.AppendLine();
        return sb.ToString();
    }

    // 配置键关键字过滤：按键名前缀挑出硬件/性能/灯效/校色/限充/启动/显示相关的键。
    private static readonly Regex InterestingKey = new(
        "^(mode_tune_|performance|custom|direct_gpu_oc|gpu|lighting|light|lightbar|rgb|logo|aura|keyboard|hinge|sync|dynamic_lighting|calib|color|gamut|icc|dimming|overdrive|oled|miniled|charge|battery|startup|tray|screen|max_frequency|min_frequency|frequency|hz|refresh|internal_display|dgpu|ec|fan|tcc|pl1|pl2|pl4|tgp|smu|co_|curve|power|skip_powermode|model_override|log_level)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // 凭据/密钥/口令类键（pwd/pass/secret/token/cred/auth/apikey/license/privatekey）一律不写值。
    private static readonly Regex SecretishKey = new(
        "(pwd|pass|secret|token|cred|auth|apikey|api_key|license|privatekey)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Walks the config snapshot in case-insensitive key order so output is stable. perf_* keys are
    /// only counted here. Other keys are kept only when InterestingKey matches at the start of the
    /// name. Kept keys whose name contains a SecretishKey fragment anywhere get a mask instead of
    /// their value. Example: "battery_auth_mode" matches via "battery" and is masked via "auth",
    /// while "fan_curve" prints its value truncated to 160 characters.
    /// </summary>
    private static void AppendAppConfig(StringBuilder sb)
    {
        sb.AppendLine("--- ① LM 关键配置（应用内存快照；完整文件见包内 配置\\config.json）---");
        try
        {
            IReadOnlyDictionary<string, object> snapshot = AppConfig.Snapshot();
            var matched = new List<string>();
            int secretishCount = 0;
            int perfSlotCount = 0;
            foreach (var kv in snapshot.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                // This test runs before the keyword filter, so perf_* keys never appear in this
                // list whatever else they match.
                if (kv.Key.StartsWith("perf_", StringComparison.OrdinalIgnoreCase))
                {
                    // ② 会单列逐键输出，这里不重复（只计数）。
                    perfSlotCount++;
                    continue;
                }
                if (!InterestingKey.IsMatch(kv.Key))
                {
                    continue;
                }
                // Only keys that already passed InterestingKey reach this test, so a
                // credential-like key without an interesting prefix is skipped and not counted.
                if (SecretishKey.IsMatch(kv.Key))
                {
                    matched.Add("  " + kv.Key + " = (已打码：疑似凭据字段)");
                    secretishCount++;
                    continue;
                }
                matched.Add("  " + kv.Key + " = " + Truncate(FormatValue(kv.Value), MaxValueChars));
            }

            // snapshot.Count covers every key, including perf_* and unlisted ones; matched.Count
            // includes the masked lines.
            sb.AppendLine($"  配置键总数 {snapshot.Count}；下列 {matched.Count} 项为硬件/性能/灯效/校色/限充/启动/显示相关项：");
            foreach (string line in matched)
            {
                sb.AppendLine(line);
            }
            if (secretishCount > 0)
            {
                sb.AppendLine($"  （其中 {secretishCount} 项疑似凭据，已打码）");
            }
            if (perfSlotCount > 0)
            {
                sb.AppendLine($"  （另有 perf_* 键 {perfSlotCount} 个，已在下一节「档位已保存值」逐字列出，此处不重复）");
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("  该项读取失败（" + ex.Message + "）");
        }
    }

    /// <summary>
    /// Three independent try blocks ([A] parsed modes, firmware slots, [B] raw keys), so a failure
    /// in one still lets the other two print.
    /// </summary>
    private static void AppendPerfStored(StringBuilder sb)
    {
        // ② PerfModeStore 解析后的档位。
        sb.AppendLine("--- ② 档位已保存值（PerfModeStore 内存态 + config.json 原始持久化键；不猜键名）---");
        try
        {
            // Each getter is wrapped so that one failing property becomes inline text instead of
            // aborting the line. SafeBool turns a failure into false, so "否" can also mean the
            // read failed. -1 is the default argument passed for a missing perf_schema.
            sb.AppendLine(
                $"  [A] PerfModeStore 解析后的档位（null/- = 该键未持久化） active={SafeString(() => PerfModeStore.ActiveModeId)} " +
                $"HasStoredActive={YesNo(SafeBool(() => PerfModeStore.HasStoredActive))} lastCustom={SafeString(() => PerfModeStore.LastCustomId)} " +
                $"schema={AppConfig.Get("perf_schema", -1)} 自定义档序={string.Join(",", SafeCustomOrdinals())}");
            // Load() itself is not wrapped: if it throws, the rest of [A] is skipped and the catch
            // below writes one failure line.
            foreach (var m in PerfModeStore.Load())
            {
                string typeTag = m.IsCustom ? "自定义" : "内置";
                // The name tag is added only for a non-blank UserName, so unnamed modes print
                // without an empty name="" field.
                string nameTag = string.IsNullOrWhiteSpace(m.UserName) ? "" : " 名称=\"" + m.UserName + "\"";
                sb.AppendLine(
                    $"    [{typeTag}] {m.Id}{nameTag} route={m.Route} 固件签名={Truncate(m.Settings.FirmwareSignature(), MaxListItems)}");
                sb.AppendLine("      " + DescribeSettings(m.Settings));
                if (m.IsCustom)
                {
                    sb.AppendLine($"      持久化键前缀 perf_{m.Id}_（plan/pl1/pl2/pl4/tgp/dbon/db/fancpu/fangpu/tccon/tcc/ocon/occore/ocmem/fanboost/fsson/fss/power/boost/hz）");
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("  [A] 该项读取失败（" + ex.Message + "）");
        }

        // ② 固件槽位（owner/sig/lastUsed）。
        try
        {
            sb.AppendLine("    固件槽位（perf_slot_owner_* / perf_slot_sig_* / perf_slot_used_*）：");
            // Blank owners print as "(空)", a null signature prints as empty, and signatures are
            // cut to 40 characters.
            foreach (var slot in PerfModeStore.LoadSlots(5))
            {
                sb.AppendLine($"      slot{slot.Index}: owner={(string.IsNullOrWhiteSpace(slot.OwnerModeId) ? "(空)" : slot.OwnerModeId)} sig={Truncate(slot.Signature ?? "", 40)} lastUsed={slot.LastUsedTicks}（-1=<未使用>）");
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("    固件槽位：该项读取失败（" + ex.Message + "）");
        }

        // ② 原始持久化键：config.json 里以 perf_ 开头的键，逐字列出（不映射、不猜；值照原样）。
        try
        {
            var perfLines = new List<string>();
            int count = 0;
            // Takes a fresh snapshot instead of reusing section ①, so this block stands on its own
            // if the earlier one failed.
            foreach (var kv in AppConfig.Snapshot().OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (!kv.Key.StartsWith("perf_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                count++;
                // Counting continues past the cap. Example: with 150 perf_* keys, 120 lines are
                // kept, count reaches 150, and the trailer reports 30 not listed.
                if (perfLines.Count < MaxPerfKeys)
                {
                    perfLines.Add("    " + kv.Key + " = " + Truncate(FormatValue(kv.Value), MaxValueChars));
                }
            }
            sb.AppendLine($"  [B] 原始持久化键（config.json 快照中的 perf_* 共 {count} 个，逐字列出）：");
            foreach (string line in perfLines)
            {
                sb.AppendLine(line);
            }
            if (count > perfLines.Count)
            {
                sb.AppendLine($"    …（还有 {count - perfLines.Count} 个未列出，已限量）");
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("  [B] 该项读取失败（" + ex.Message + "）");
        }
    }

    /// <summary>把一条 <see cref="PerfModeSettings"/> 摊成「字段=值」便于比对（null 写 -）。</summary>
    private static string DescribeSettings(PerfModeSettings s)
    {
        // Every field is written as "key=value " with a trailing space. Nullable ints use
        // invariant formatting, nullable bools become 1/0, and null becomes "-" so missing fields
        // still line up for comparison.
        var sb = new StringBuilder();
        void Add(string key, int? value)
        {
            sb.Append(key).Append('=').Append(value?.ToString(CultureInfo.InvariantCulture) ?? "-").Append(' ');
        }
        void AddBool(string key, bool? value)
        {
            sb.Append(key).Append('=').Append(value.HasValue ? (value.Value ? "1" : "0") : "-").Append(' ');
        }
        Add("pl1", s.Pl1);
        Add("pl2", s.Pl2);
        Add("pl4", s.Pl4);
        Add("tgp", s.GpuTgp);
        AddBool("dbon", s.GpuDynamicBoostOn);
        Add("db", s.GpuDynamicBoost);
        AddBool("tccon", s.TccOn);
        Add("tcc", s.TccTarget);
        AddBool("ocon", s.GpuOverclockOn);
        Add("occore", s.GpuCoreOffset);
        Add("ocmem", s.GpuMemoryOffset);
        AddBool("fanboost", s.FanBoost);
        AddBool("fsson", s.FanSwitchSpeedOn);
        Add("fss", s.FanSwitchSpeedMs);
        Add("power", s.WindowsPowerMode);
        Add("boost", s.CpuBoost);
        Add("hz", s.RefreshHz);
        sb.Append("plan=").Append(string.IsNullOrWhiteSpace(s.PowerPlanGuid) ? "-" : s.PowerPlanGuid).Append(' ');
        sb.Append("fancpu=").Append(FormatInts(s.CpuFanDuty)).Append(' ');
        sb.Append("fangpu=").Append(FormatInts(s.GpuFanDuty)).Append(' ');
        // GetValueOrDefault treats a null offset as 0. Example: ocon=1 with occore=null and
        // ocmem=0 adds the warning, while occore=50 does not.
        if (s.GpuOverclockOn == true && s.GpuCoreOffset.GetValueOrDefault() == 0 && s.GpuMemoryOffset.GetValueOrDefault() == 0)
        {
            sb.Append("⚠️ ocon=1 且 occore=ocmem=0：已保存「开超频」但两偏移皆为 0（结构性假阴性的典型形态，GPU 超频会表现为假失败）");
        }
        // TrimEnd drops the space left after the last field when no warning was appended.
        return sb.ToString().TrimEnd();
    }

    // 把整数数组摊成 [a,b,c]，空值返回 "-"。
    internal static string FormatInts(int[]? values)
    {
        // Shared helper: null and empty arrays both give "-", and {40,55} gives "[40,55]".
        return values == null || values.Length == 0 ? "-" : "[" + string.Join(",", values) + "]";
    }

    /// <summary>
    /// Each key is dumped through DumpRegistryKey with its own value limit. A null name list means
    /// all values; a name array restricts output to those values.
    /// </summary>
    private static void AppendRegistry(StringBuilder sb)
    {
        sb.AppendLine("--- ③ 注册表（只读；以本仓库代码实际读取的键为准，长值/长列表截断）---");
        // L-Welvolin：GCU 变体/载荷/安装器登记。
        DumpRegistryKey(sb, "HKLM\\SOFTWARE\\L-Welvolin（GCU 变体/载荷/安装器登记）",
            "SOFTWARE\\L-Welvolin", null, 80);

        // 灯效——WelvolinDeviceCapabilities.RgbKeyboardPaths 三根键。
        string[] rgbKeyboardPaths =
        [
            "SOFTWARE\\OEM\\GamingCenter2\\RGBKeyboard",
            "SOFTWARE\\OEM\\GamingCenter\\RGBKeyboard",
            "SOFTWARE\\OEM\\ControlCenter\\RGBKeyboard",
        ];
        // The three keyboard paths are dumped separately, each capped at MaxListItems values.
        foreach (string path in rgbKeyboardPaths)
        {
            DumpRegistryKey(sb, $"HKLM\\{path}（灯效 · WelvolinDeviceCapabilities.RgbKeyboardPaths）",
                path, null, MaxListItems);
        }
        // 能力位——WelvolinDeviceCapabilities.ItemSupportPaths 三根键。
        string[] itemSupportPaths =
        [
            "SOFTWARE\\OEM\\GamingCenter2\\ItemSupport",
            "SOFTWARE\\OEM\\GamingCenter\\ItemSupport",
            "SOFTWARE\\OEM\\ControlCenter\\ItemSupport",
        ];
        foreach (string path in itemSupportPaths)
        {
            DumpRegistryKey(sb, $"HKLM\\{path}（能力位 · WelvolinDeviceCapabilities.ItemSupportPaths）",
                path, null, MaxListItems);
        }

        // 服务 ImagePath / Start —— GcuCoexistence.ReadServiceImagePath。
        string[] serviceValues = ["DisplayName", "ImagePath", "ObjectName", "Start", "Type", "DependOnService"];
        // Both service keys use the same six-name filter and a limit of 20.
        DumpRegistryKey(sb, "HKLM\\SYSTEM\\CurrentControlSet\\Services\\GCUBridge（GcuCoexistence.ReadServiceImagePath）",
            "SYSTEM\\CurrentControlSet\\Services\\GCUBridge", serviceValues, 20);
        DumpRegistryKey(sb, @"HKLM\SYSTEM\CurrentControlSet\Services\GCUService",
            "SYSTEM\\CurrentControlSet\\Services\\GCUService", serviceValues, 20);

        // ReadMachineIdentity 读的 8 项（DMI 机器身份）。
        string[] biosValues = ["SystemManufacturer", "SystemProductName", "SystemFamily", "SystemSKU",
            "BaseBoardManufacturer", "BaseBoardProduct", "BIOSVendor", "BIOSVersion"];
        DumpRegistryKey(sb, @"HKLM\HARDWARE\DESCRIPTION\System\BIOS（ReadMachineIdentity 读的 8 项）",
            @"HARDWARE\DESCRIPTION\System\BIOS", biosValues, 20);

        // 官方控制台卸载登记（检测用），只读。
        DumpRegistryKey(sb, "HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{8714A8D1-0F08-4681-9DF6-A8C4607A58B4}（官方控制台卸载登记 · ScreenControl.cs）",
            "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{8714A8D1-0F08-4681-9DF6-A8C4607A58B4}", null, 30);
    }

    /// <summary>
    /// 以 64/32 位双视图读取同一 HKLM 子键；双视图内容相同就只打印 1 次。
    /// 单项失败只写「该项读取失败」/「不存在」，绝不抛出。
    /// </summary>
    private static void DumpRegistryKey(StringBuilder sb, string displayPath, string subKey,
        string[]? onlyNames, int limit)
    {
        // Reads the same subkey through the 64-bit and 32-bit views. Keys the OS shares between
        // views (such as SYSTEM or HARDWARE) usually match and print once. Redirected SOFTWARE
        // keys can differ and then print per view. Any exception outside ReadRegistryView becomes
        // one failure line for this key.
        try
        {
            List<string> lines64 = ReadRegistryView(subKey, RegistryView.Registry64, onlyNames, limit,
                out int total64, out string? err64);
            List<string> lines32 = ReadRegistryView(subKey, RegistryView.Registry32, onlyNames, limit,
                out int total32, out string? err32);

            // A null error means the key opened but produced no lines, so the text shows "无值" for
            // that view instead of an error.
            if (lines64.Count == 0 && lines32.Count == 0)
            {
                sb.AppendLine($"  {displayPath}：不存在或读不到值（64 位视图：{err64 ?? "无值"}；32 位视图：{err32 ?? "无值"}）");
                return;
            }
            // Ordinal SequenceEqual needs the same lines in the same order; ReadRegistryView sorts
            // names, so identical contents compare equal. The header then uses the 64-bit total.
            if (lines64.SequenceEqual(lines32, StringComparer.Ordinal))
            {
                sb.AppendLine($"  {displayPath}（64 位与 32 位视图相同，共 {total64} 个值）：");
                foreach (string line in lines64)
                {
                    sb.AppendLine(line);
                }
                return;
            }
            // When the views differ, each non-empty view is printed under its own header.
            if (lines64.Count > 0)
            {
                sb.AppendLine($"  {displayPath}（64 位视图，共 {total64} 个值）：");
                foreach (string line in lines64)
                {
                    sb.AppendLine(line);
                }
            }
            if (lines32.Count > 0)
            {
                sb.AppendLine($"  {displayPath}（32 位视图 = WOW6432Node，共 {total32} 个值）：");
                foreach (string line in lines32)
                {
                    sb.AppendLine(line);
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  {displayPath}：该项读取失败（{ex.Message}）");
        }
    }

    /// <summary>
    /// Opens HKLM for the given view and lists values in sorted order. A missing key sets error to
    /// "键不存在" with an empty list, a failure to open sets error to the exception message, and a
    /// failure on a single value becomes its own line while the rest continue.
    /// </summary>
    private static List<string> ReadRegistryView(string subKey, RegistryView view, string[]? onlyNames,
        int limit, out int total, out string? error)
    {
        var lines = new List<string>();
        total = 0;
        error = null;
        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using RegistryKey? key = baseKey.OpenSubKey(subKey);
            if (key is null)
            {
                error = "键不存在";
                return lines;
            }
            string[] names = key.GetValueNames();
            // Case-insensitive sorting fixes the order, so lines from the two views can be
            // compared line by line in DumpRegistryKey.
            Array.Sort(names, StringComparer.OrdinalIgnoreCase);
            // total is the count of every value name under the key, taken before the onlyNames
            // filter.
            total = names.Length;
            // 中文注：注册表值本身常带 REG_EXPAND_SZ 占位符（如 ImagePath 的 %windir%\system32\...）。
            // DoNotExpandEnvironmentNames 原样取值、从不改写注册表，保证证据可对照本机。
            int shown = 0;
            foreach (string name in names)
            {
                // The filter runs before the limit check, so the limit counts only values that
                // pass it, e.g. up to 20 of the eight BIOS names.
                if (onlyNames is not null && !onlyNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (shown >= limit)
                {
                    break;
                }
                shown++;
                try
                {
                    object? raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    string kind = KindName(key.GetValueKind(name));
                    // An empty value name is the key's default value, so it is given a visible
                    // label.
                    string shownName = string.IsNullOrEmpty(name) ? "(默认值)" : name;
                    lines.Add("    " + shownName + " (" + kind + ") = " + Truncate(FormatValue(raw), MaxValueChars));
                }
                catch (Exception ex)
                {
                    lines.Add("    " + name + " = 该项读取失败（" + ex.Message + "）");
                }
            }
            // Because total counts all names, this line also appears when onlyNames left some
            // values out, not only when the limit was reached.
            if (total > shown)
            {
                lines.Add($"    …（共 {total} 个值，已限量列前 {shown} 个）");
            }
        }
        catch (Exception ex)
        {
            // error is set only when opening the key failed; lines may still be empty when it
            // stays null.
            error = ex.Message;
        }
        return lines;
    }

    /// <summary>把注册表值类型映射成 REG_ 类型名。</summary>
    private static string KindName(RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.String => "REG_SZ",
        RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
        RegistryValueKind.MultiString => "REG_MULTI_SZ",
        RegistryValueKind.DWord => "REG_DWORD",
        RegistryValueKind.QWord => "REG_QWORD",
        RegistryValueKind.Binary => "REG_BINARY",
        RegistryValueKind.None => "REG_NONE",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Reads only fields already held in Program.hw and sends no request. A null hw means the
    /// object does not exist yet; that case is written as a failure line and the section returns
    /// early.
    /// </summary>
    private static void AppendGcuReported(StringBuilder sb)
    {
        sb.AppendLine("--- ④ GCU 已上报/已解析的身份与能力（只读 Program.hw 内存态；不新增任何 MQTT GET/订阅）---");
        try
        {
            WelvolinHw? hw = Program.hw;
            if (hw is null)
            {
                sb.AppendLine("  Program.hw 尚未创建（应用还没完成 GCU 初始化）：该项读取失败。");
                return;
            }
            WelvolinDeviceCapabilities caps = hw.Capabilities;
            sb.AppendLine($"  连接={YesNo(hw.IsGcuConnected)} KeyboardStatusSeen={YesNo(hw.KeyboardStatusSeen)}");
            sb.AppendLine($"  键盘分流：solution=\"{hw.KeyboardSolution}\" KeyboardType={caps.KeyboardType} " +
                          $"effect=\"{hw.KeyboardEffect}\" light={hw.KeyboardLight} brightness={hw.KeyboardBrightness} " +
                          $"speed={hw.KeyboardSpeed} direction=\"{hw.KeyboardDirection}\" power={YesNo(hw.KeyboardPower)}");
            sb.AppendLine($"  机型码：ProjectId=\"{caps.ProjectId}\" BiosProjectId=\"{hw.BiosProjectId ?? "(未收到)"}\" " +
                          $"Manufacturer=\"{caps.Manufacturer}\" Model=\"{caps.Model}\" SystemSKU=\"{caps.SystemSku}\"");
            // The nullable level prints in invariant culture, or as "(未收到)" when absent, next to
            // the ItemSupport value so the two can be compared.
            sb.AppendLine($"  校色档位：GCU 实时上报 MqttColorCalibrationLevel={(hw.MqttColorCalibrationLevel.HasValue ? hw.MqttColorCalibrationLevel.Value.ToString(CultureInfo.InvariantCulture) : "(未收到)")} " +
                          $"注册表 ItemSupport ColorCalibrationLevel={caps.ColorCalibrationLevel}");
            sb.AppendLine("  GCU 上报的能力位（(未收到) = 该字段 GCU 尚未给出，不是 false）：");
            // Tri keeps three states for nullable fields; YesNo is used only for plain bools,
            // which cannot be absent.
            sb.AppendLine($"    OverclockMenuSupport={Tri(hw.OverclockMenuSupport)} WhisperModeSupport={Tri(hw.WhisperModeSupport)} " +
                          $"LchwocSupportReported={Tri(hw.LchwocSupportReported)} DgpuDirectStatusSupport={Tri(hw.DgpuDirectStatusSupport)} " +
                          $"IgpuOnlyStatusSupport={Tri(hw.IgpuOnlyStatusSupport)} IgpuSwitchBlocked={Tri(hw.IgpuSwitchBlocked)}");
            sb.AppendLine($"    LightbarLogoSupport={Tri(hw.LightbarLogoSupport)} LightbarBaseSupport={Tri(hw.LightbarBaseSupport)} " +
                          $"LightbarNewLogoSupport={Tri(hw.LightbarNewLogoSupport)} LightbarMbLogoSupport={Tri(hw.LightbarMbLogoSupport)} " +
                          $"LightbarHingeSupport={Tri(hw.LightbarHingeSupport)}");
            sb.AppendLine($"    LocalDimmingSupport={Tri(hw.LocalDimmingSupport)} LcdOverdriveSupport={Tri(hw.LcdOverdriveSupport)} " +
                          $"AmdPlatformReported={Tri(hw.AmdPlatformReported)} LcActionSupported={YesNo(hw.LcActionSupported)}");
            sb.AppendLine($"  当前运行态：OperatingMode={hw.OperatingMode} GpuMode={hw.GpuMode} CustomProfileIndex={hw.CustomProfileIndex} " +
                          $"ProfileName=\"{hw.ProfileName}\" LchwocEnable={YesNo(hw.LchwocEnable)} OcSwitch={YesNo(hw.OcSwitch)}");
            sb.AppendLine($"  档位实时值：Pl1={hw.Pl1} Pl2={hw.Pl2} Pl4={hw.Pl4} GpuTgp={hw.GpuTgp} TccOffset={hw.TccOffset} " +
                          $"TccTarget={hw.TccTarget} GpuCoreClockOffset={hw.GpuCoreClockOffset} GpuMemClockOffset={hw.GpuMemClockOffset}");
            sb.AppendLine($"  限充/电池：BatteryProtection={hw.BatteryProtection}（-1=未上报）BatteryPercent={hw.BatteryPercent} IsAC={YesNo(hw.IsAC)}");
            sb.AppendLine("  说明：GCU 版本见上方「[液冷 / GCU]」一节（同一值，不重复打印）；HzList/CurrentHz 见「[显示配置]」一节。");
        }
        catch (Exception ex)
        {
            sb.AppendLine("  该项读取失败（" + ex.Message + "）");
        }
    }

    /// <summary>
    /// The same two names are used first as service names for the SCM and registry lookups, then as
    /// process names for enumeration, and the port table comes last.
    /// </summary>
    private static void AppendRuntime(StringBuilder sb)
    {
        sb.AppendLine("--- ⑤ 运行环境快照（只读：SCM 状态查询 + 注册表 + 本机 TCP 连接表；不启停服务、不连 13688）---");
        // GCU 的两个服务名，同时用作进程名。
        string[] serviceNames = ["GCUBridge", "GCUService"];
        foreach (string serviceName in serviceNames)
        {
            AppendService(sb, serviceName);
        }
        foreach (string processName in serviceNames)
        {
            AppendProcesses(sb, processName);
        }
        AppendPortPeers(sb);
    }

    /// <summary>
    /// The registry read and the SCM query each have their own try. A registry failure is stored as
    /// the ImagePath text and leaves start null; an SCM failure becomes the status text. Either way
    /// one line is still written.
    /// </summary>
    private static void AppendService(StringBuilder sb, string serviceName)
    {
        string key = "SYSTEM\\CurrentControlSet\\Services\\" + serviceName;
        try
        {
            string? imagePath = null;
            object? start = null;
            try
            {
                using RegistryKey? regKey = Registry.LocalMachine.OpenSubKey(key);
                // GetValue without options expands environment placeholders, so unlike section ③
                // this ImagePath can show the expanded path.
                imagePath = regKey?.GetValue("ImagePath")?.ToString();
                start = regKey?.GetValue("Start");
            }
            catch (Exception ex)
            {
                imagePath = "该项读取失败（" + ex.Message + "）";
            }

            string statusText;
            try
            {
                QueryServiceState(serviceName, out uint state, out uint pid);
                // Example: state 4 with pid 1234 gives "Running(4) PID=1234"; pid 0 is written as
                // "(无进程)".
                statusText = StateName(state) + "(" + state + ") PID=" + (pid == 0 ? "(无进程)" : pid.ToString(CultureInfo.InvariantCulture));
                // SCM 给出的 PID 若已查无此进程，单独标注，与下方进程枚举一起看。
                if (pid != 0 && !IsProcessAlive((int)pid))
                {
                    statusText += "（该 PID 已不存在：服务可能刚重启或进程名与映像名不同，见下一行进程枚举）";
                }
            }
            catch (System.ComponentModel.Win32Exception wx) when (wx.NativeErrorCode == 1060) // ERROR_SERVICE_DOES_NOT_EXIST
            {
                // Code 1060 comes from OpenService in QueryServiceState when no service has this
                // name.
                statusText = "未安装（SCM 里没有该服务，错误 1060）";
            }
            catch (System.ComponentModel.Win32Exception wx) when (wx.NativeErrorCode == 5) // ERROR_ACCESS_DENIED
            {
                statusText = "需要管理员（SCM 查询被拒绝，错误 5）";
            }
            catch (Exception ex)
            {
                statusText = "该项读取失败（" + ex.Message + "）";
            }

            // 中文注：Start 是 REG_DWORD（0=Boot/1=System/2=Automatic/3=Manual/4=Disabled）。
            string startText = start is null
                ? "(未读到)"
                : FormatValue(start) + "(" + StartTypeName(start) + ")";

            // ImagePath gets a wider 200-character cap than other values.
            sb.AppendLine($"  {serviceName}：Status={statusText} StartType={startText} ImagePath={Truncate(imagePath ?? "(未读到)", 200)}");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  {serviceName}：该项读取失败（{ex.Message}）");
        }
    }

    /// <summary>
    /// Lists every process with this name. The finally block disposes every Process in the array,
    /// including on the early return when none are found.
    /// </summary>
    private static void AppendProcesses(StringBuilder sb, string processName)
    {
        try
        {
            Process[] procs = Process.GetProcessesByName(processName);
            try
            {
                if (procs.Length == 0)
                {
                    sb.AppendLine($"  {processName} 进程：无（当前未运行）");
                    return;
                }
                foreach (Process process in procs)
                {
                    // Each field goes through SafeProcessText because StartTime and MainModule can
                    // throw for processes owned by other accounts; one denied field does not drop
                    // the PID line.
                    sb.AppendLine(
                        $"  {processName} 进程 PID={process.Id} " +
                        $"启动时间={SafeProcessText(() => process.StartTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))} " +
                        $"路径={SafeProcessText(() => process.MainModule?.FileName ?? "(空)")} " +
                        $"文件版本={SafeProcessText(() => FileVersionOf(process.MainModule?.FileName))}");
                }
            }
            finally
            {
                // 中文注：Process.GetProcessesByName 每个进程都持有句柄，快照用完即释。
                foreach (Process process in procs)
                {
                    process.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  {processName} 进程：该项读取失败（{ex.Message}）");
        }
    }

    /// <summary>
    /// Reads the IPv4 TCP table once and makes three passes over it: listeners, established
    /// sessions, then the owner PIDs of both.
    /// </summary>
    private static void AppendPortPeers(StringBuilder sb)
    {
        sb.AppendLine("  13688 端口（只读本机 TCP 连接表，不发起任何连接）：");
        try
        {
            List<TcpRow> rows = ReadTcpRows();
            int listenCount = 0;
            var listenPids = new List<int>();
            // Listeners are matched on the local port only, since a LISTEN row has no remote end.
            foreach (TcpRow row in rows.Where(r => r.LocalPort == MqttPort && r.State == TcpStateListen))
            {
                listenCount++;
                listenPids.Add(row.OwningPid);
                sb.AppendLine($"    监听 {row.LocalAddress}:{MqttPort} PID={row.OwningPid}");
            }
            if (listenCount == 0)
            {
                sb.AppendLine("    无人监听 13688（当前没有任何进程 LISTEN 13688）。");
            }

            int establishedCount = 0;
            const int maxEstablished = 20;
            foreach (TcpRow row in rows.Where(r => r.State == TcpStateEstablished
                                                   && (r.LocalPort == MqttPort || r.RemotePort == MqttPort)))
            {
                // The check runs before counting, so at most 20 rows print and the total below
                // never exceeds 20, even when more rows exist.
                if (establishedCount >= maxEstablished)
                {
                    sb.AppendLine($"    …（ESTABLISHED 已限量，前 {maxEstablished} 条）");
                    break;
                }
                establishedCount++;
                sb.AppendLine($"    ESTABLISHED {row.LocalAddress}:{row.LocalPort} -> {row.RemoteAddress}:{row.RemotePort} PID={row.OwningPid}");
            }
            if (establishedCount == 0)
            {
                sb.AppendLine("    无 ESTABLISHED 会话（若故障当时也如此，说明后端没接上或对端已退场）。");
            }
            sb.AppendLine($"    合计：LISTEN={listenCount} ESTABLISHED={establishedCount}");

            // 每个相关 PID 的进程名。
            foreach (int pid in listenPids
                         .Concat(rows.Where(r => r.State == TcpStateEstablished
                                                 && (r.LocalPort == MqttPort || r.RemotePort == MqttPort))
                                       .Select(r => r.OwningPid))
                         .Distinct()
                         .OrderBy(p => p))
            {
                // The PID list comes from every listener and every established row on the port,
                // not only the 20 printed, and is deduplicated and sorted ascending.
                sb.AppendLine($"    持有者 PID={pid} 进程={DescribeProcessName(pid)}");
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("    该项读取失败（" + ex.Message + "）（简化版：只查本机 IPv4 TCP 表）");
        }
    }

    /// <summary>
    /// A PID whose process has already exited makes GetProcessById throw, and that case returns the
    /// failure text instead of a name.
    /// </summary>
    private static string DescribeProcessName(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName
                   + " 路径=" + SafeProcessText(() => process.MainModule?.FileName ?? "(空)")
                   + " 启动=" + SafeProcessText(() => process.StartTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            return "(该项读取失败：" + ex.Message + ")";
        }
    }

    /// <summary>
    /// 按 PID 查进程是否存活。查不到或权限不足返回 false，不抛。
    /// </summary>
    private static bool IsProcessAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // Lookup failures and access errors from HasExited all fall into the catch and read as
            // not alive.
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    // 中文注：需要管理员权限才能读的进程字段（路径/启动时间）不让权限拒绝抹掉整项——
    // 单项失败降级为标记串，绝不让一个 Win32Exception 冒泡进采集任务。
    private static string SafeProcessText(Func<string> read)
    {
        // Blank results become "(空)". A Win32Exception returns its native code inside a permission
        // marker, and any other exception returns its message.
        try
        {
            string text = read();
            return string.IsNullOrWhiteSpace(text) ? "(空)" : text;
        }
        catch (System.ComponentModel.Win32Exception wx)
        {
            return "(需要管理员权限才能读取：" + wx.NativeErrorCode + ")";
        }
        catch (Exception ex)
        {
            return "(该项读取失败：" + ex.Message + ")";
        }
    }

    private static string FileVersionOf(string? path)
    {
        // A null path (MainModule gave none) or a file that no longer exists gives "(无)" without
        // reading version info.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return "(无)";
        }
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        // ProductVersion is preferred, then FileVersion.
        return info.ProductVersion ?? info.FileVersion ?? "(无)";
    }

    /// <summary>只读本机 IPv4 TCP 连接表（查询大小 → 分配 → 填充；无连接断开/发起）。</summary>
    private static List<TcpRow> ReadTcpRows()
    {
        var rows = new List<TcpRow>();
        int size = 0;
        // The first call passes no buffer only to learn the required size;
        // ERROR_INSUFFICIENT_BUFFER (122) is the expected result, and 0 is also accepted.
        uint rc = GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
        if (rc != 122 /*ERROR_INSUFFICIENT_BUFFER*/ && rc != 0)
        {
            throw new System.ComponentModel.Win32Exception((int)rc, "GetExtendedTcpTable(查询大小)");
        }
        // The table starts with a 4-byte entry count, so a size of 4 or less holds no rows.
        if (size <= 4)
        {
            return rows;
        }
        nint buffer = Marshal.AllocHGlobal(size);
        try
        {
            // If the table grows between the two calls, this call returns a nonzero code and the
            // exception reaches the catch in AppendPortPeers.
            rc = GetExtendedTcpTable(buffer, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
            if (rc != 0)
            {
                throw new System.ComponentModel.Win32Exception((int)rc, "GetExtendedTcpTable");
            }
            // The row count is the first 4 bytes and rows follow directly, so row i starts at
            // offset 4 + i * 24.
            int count = Marshal.ReadInt32(buffer);
            int rowSize = Marshal.SizeOf<MibTcpRowOwnerPid>();
            nint rowBase = IntPtr.Add(buffer, 4);
            for (int i = 0; i < count; i++)
            {
                nint rowPtr = IntPtr.Add(rowBase, i * rowSize);
                var row = Marshal.PtrToStructure<MibTcpRowOwnerPid>(rowPtr);
                rows.Add(new TcpRow(row.State, FormatIpv4(row.LocalAddr), DecodePort(row.LocalPort),
                    FormatIpv4(row.RemoteAddr), DecodePort(row.RemotePort), (int)row.OwningPid));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
        return rows;
    }

    private static string FormatIpv4(uint address)
    {
        // IPv4 地址按网络字节序存放：低字节即第一段。
        return $"{address & 0xFF}.{(address >> 8) & 0xFF}.{(address >> 16) & 0xFF}.{(address >> 24) & 0xFF}";
    }

    /// <summary>
    /// The port is in network byte order in the low 16 bits, so the two bytes are swapped. Example:
    /// raw 0x7835 becomes 0x3578 = 13688.
    /// </summary>
    private static int DecodePort(uint raw)
    {
        uint masked = raw & 0xFFFFu;
        return (int)(((masked & 0xFF) << 8) | ((masked >> 8) & 0xFF));
    }

    /// <summary>
    /// Connects to the local SCM with connect-only access, opens the service for status query only,
    /// and reads SERVICE_STATUS_PROCESS. Handles are released in reverse order by nested finally
    /// blocks. Each failing step throws a Win32Exception carrying the last Win32 error code, which
    /// AppendService maps to text.
    /// </summary>
    private static void QueryServiceState(string serviceName, out uint state, out uint processId)
    {
        state = 0;
        processId = 0;
        nint scm = OpenSCManager(null, null, ScManagerConnect);
        if (scm == IntPtr.Zero)
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "OpenSCManager");
        }
        try
        {
            nint service = OpenService(scm, serviceName, ServiceQueryStatus);
            if (service == IntPtr.Zero)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "OpenService " + serviceName);
            }
            try
            {
                // The buffer is sized exactly to the struct, so the bytes-needed output is not
                // needed and is discarded.
                int bufferSize = Marshal.SizeOf<ServiceStatusProcess>();
                nint buffer = Marshal.AllocHGlobal(bufferSize);
                try
                {
                    if (!QueryServiceStatusEx(service, ScStatusProcessInfo, buffer, bufferSize, out _))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "QueryServiceStatusEx " + serviceName);
                    }
                    var status = Marshal.PtrToStructure<ServiceStatusProcess>(buffer);
                    state = status.CurrentState;
                    processId = status.ProcessId;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    /// <summary>
    /// Maps the SCM CurrentState numbers 1–7; any other value prints as unknown, and the raw number
    /// is still shown next to it by the caller.
    /// </summary>
    private static string StateName(uint state) => state switch
    {
        1 => "Stopped",
        2 => "StartPending",
        3 => "StopPending",
        4 => "Running",
        5 => "ContinuePending",
        6 => "PausePending",
        7 => "Paused",
        _ => "未知状态",
    };

    /// <summary>
    /// Convert.ToInt32 handles the boxed DWORD. A value that cannot be converted, or one outside
    /// 0–4, reads as "未知".
    /// </summary>
    private static string StartTypeName(object? start)
    {
        if (start is null)
        {
            return "未读到";
        }
        try
        {
            int value = Convert.ToInt32(start, CultureInfo.InvariantCulture);
            return value switch
            {
                0 => "Boot",
                1 => "System",
                2 => "Automatic",
                3 => "Manual",
                4 => "Disabled",
                _ => "未知",
            };
        }
        catch
        {
            return "未知";
        }
    }

    // ------------------------------------------------------------------
    // 值格式化：二进制(byte[] 按长度截断) / DWORD(原样含负数) / 多值(REG_MULTI_SZ 逗号分隔)。
    // ------------------------------------------------------------------
    private static string FormatValue(object? value)
    {
        // A null value (missing registry value or config entry) prints as "(无)".
        if (value is null)
        {
            return "(无)";
        }
        try
        {
            switch (value)
            {
                // Example: a 40-byte value prints "0x" plus 64 hex digits from the first 32 bytes,
                // followed by "...(共 40 字节)".
                case byte[] bytes:
                {
                    int shown = Math.Min(bytes.Length, 32); // 二进制只截前 32 字节，避免长值淹没包（长度保留）
                    string hex = Convert.ToHexString(bytes[..shown]);
                    return "0x" + hex + (bytes.Length > shown ? $"...(共 {bytes.Length} 字节)" : "");
                }
                // Example: a 75-item array prints its first 60 items followed by ", ...(共 75 项)".
                case string[] multi: // REG_MULTI_SZ
                {
                    return "[" + string.Join(", ", multi.Take(MaxListItems))
                           + (multi.Length > MaxListItems ? $", ...(共 {multi.Length} 项)" : "") + "]";
                }
                case string s:
                    return s;
                // Spelled out because the default bool text would be capitalized.
                case bool b:
                    return b ? "true" : "false";
                // Numbers use invariant culture. A REG_DWORD comes back as Int32, so 0xFFFFFFFF
                // prints as -1.
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture) ?? "(无)"; // 含负数 DWORD 原样
                default:
                    return value.ToString() ?? "(无)";
            }
        }
        catch
        {
            // Any formatting exception becomes a marker, so one odd value cannot fail a whole
            // section.
            return "(格式化失败)";
        }
    }

    /// <summary>
    /// Null gives "" and empty passes through. Example: max 40 on a 50-character string gives the
    /// first 40 characters plus "…(已截断，原长 50)".
    /// </summary>
    private static string Truncate(string? text, int max)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= max)
        {
            return text ?? "";
        }
        return text[..max] + $"…(已截断，原长 {text.Length})";
    }

    private static string YesNo(bool value) => value ? "是" : "否";

    // 中文注：GCU 没上报的字段在 Program.hw 里是 null，原样写「(未收到)」而不是显示成 否——null ≠ false。
    private static string Tri(bool? value) => value is null ? "(未收到)" : (value.Value ? "是" : "否");

    /// <summary>
    /// A null result becomes "(未设置)", and an exception becomes inline failure text with its
    /// message.
    /// </summary>
    private static string SafeString(Func<string?> read)
    {
        try
        {
            return read() ?? "(未设置)";
        }
        catch (Exception ex)
        {
            return "(该项读取失败：" + ex.Message + ")";
        }
    }

    /// <summary>
    /// Any exception yields false, which cannot be told apart from a genuine false in the output.
    /// </summary>
    private static bool SafeBool(Func<bool> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// On failure this returns an empty list, so the custom order prints as empty instead of
    /// stopping line [A].
    /// </summary>
    private static IReadOnlyList<int> SafeCustomOrdinals()
    {
        try
        {
            return PerfModeStore.LoadCustomOrdinals();
        }
        catch
        {
            return Array.Empty<int>();
        }
    }
}
