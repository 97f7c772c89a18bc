/*
 * Reads AMD GPU power, load, clocks, temperature and memory use through read-only ADL2 PMLog
 * queries, with a result that lets callers fall back to other sources. EnsureInitialized creates
 * one shared ADL2 context and adapter count under a lock, and both readers call it before querying
 * each adapter in turn. TryRead picks one power sensor by a fixed rank, converts the raw value to
 * watts, and updates static freeze-detection state that persists between calls. TryReadTelemetry
 * keeps the first positive value of each metric and stops at the first adapter that yields
 * anything. Two records describing backend routing decisions and declarations follow the reader.
 */
using System.Runtime.InteropServices;

namespace CalleVel.Hardware;

/// <summary>
/// 经 AMD ADL2 的 PMLog 只读读取 AMD 核显的 GPU 功耗瞬时值（W）及负载/频率/温度/显存占用。
///
/// 用 ADL2_New_QueryPMLogData_Get 查询 PMLog 传感器（GPU_POWER / ASIC_POWER / SOC_POWER / GFX_POWER 等），
/// 只读查询，不做任何写入。库里没有匹配传感器或 atiadlxx.dll 不存在时返回 false，
/// 让调用方回落到其他数据源。
/// </summary>
internal static class AdlPowerReader
{
    /// <summary>
    /// If this library cannot be loaded, the first native call throws DllNotFoundException, which
    /// EnsureInitialized catches and turns into "unavailable".
    /// </summary>
    private const string Dll = "atiadlxx.dll";

    /// <summary>
    /// Used both as the managed buffer length and as the marshalled SizeConst, so the two stay
    /// equal; the array index of each slot is the sensor id (0..255).
    /// </summary>
    private const int MaxPmLogSensors = 256;

    /// <summary>ADL2_Main_Control_Create 的回调委托：ADL 调这个回调分配内存。</summary>
    private delegate nint AllocCallback(int size);

    private static readonly object Gate = new();

    // ADL2 上下文句柄（ADL2_Main_Control_Create 返回的 context 指针）
    private static nint _context = nint.Zero;
    /// <summary>
    /// _initialized is set before any native call, so a failed or throwing initialization is never
    /// retried; _available caches the outcome for every later call.
    /// </summary>
    private static bool _initialized;
    private static bool _available;
    /// <summary>
    /// After a successful initialization this is at least 1, because a failed count query or a
    /// non-positive count is replaced by 1.
    /// </summary>
    private static int _adapterCount;
    /// <summary>
    /// Only ids listed here can carry a name containing POWER; unknown ids become "PM" plus the
    /// number and therefore never become power candidates.
    /// </summary>
    private static readonly Dictionary<int, string> SensorNames = new()
    {
        [1] = "CORE_CLOCK",
        [2] = "MEMORY_CLOCK",
        [3] = "ASIC_POWER",
        [4] = "GPU_TEMPERATURE",
        [5] = "FAN_SPEED",
        [6] = "GPU_LOAD",
        [7] = "GPU_LOAD_ALT",
        [8] = "GPU_VOLTAGE",
        [9] = "ASIC_POWER_ALT",
        [10] = "MEMORY_USAGE",
        [11] = "GPU_POWER",
        [12] = "SOC_POWER",
        [13] = "GFX_POWER",
        [14] = "GPU_CLOCK",
        [15] = "MEMORY_CLOCK_ALT"
    };

    // 回调委托放在静态字段里，保证 ADL 持有期间不被 GC 回收
    private static readonly AllocCallback Alloc = size => Marshal.AllocHGlobal(size);

    // _context 是 init-once 后只读的（_initialized 守卫下写一次、之后只读），不必加 volatile
    // （避免 .NET 10 的 CS0420）

    // ── 冻结检测状态 ──
    private static float? _lastValue;
    /// <summary>
    /// Counts consecutive readings that match _lastValue within 0.05; _changeCount counts readings
    /// that differed and is used only in the log line.
    /// </summary>
    private static int _stableCount;
    private static bool _frozen;
    private static int _changeCount;
    /// <summary>
    /// Stays true until a later TryRead sees a reading that differs from the frozen value.
    /// </summary>
    internal static bool Frozen => _frozen;

    /// <summary>ADL 是否可用（库存在 + ADL2 初始化成功）。首次调用时做一次惰性初始化。</summary>
    internal static bool Available => EnsureInitialized();

    /// <summary>
    /// 枚举所有适配器的全部受支持 PMLog 传感器，从名字含 POWER 的传感器里按
    /// GPU_POWER → ASIC_POWER → ASIC_POWER_ALT → SOC_POWER → GFX_POWER → 其他 的顺序选一个正值，返回功耗（W）。
    /// 无可用传感器或读数疑似冻结 ⇒ false。
    ///
    /// 诊断：把适配器支持的传感器 id→名字（含原始 value，未知 id 记作 PMn）写进日志，仅在内容变化时记录。
    /// </summary>
    internal static bool TryRead(out float watts, out string source)
    {
        // Out values are reset first, so every early false return reports 0 W and an empty source.
        watts = 0f;
        source = "";
        if (!EnsureInitialized()) return false;

        // One buffer is reused for all adapters, and each query overwrites it.
        var output = new PmLogOutput
        {
            Size = Marshal.SizeOf<PmLogOutput>(),
            Sensors = new PmLogSensor[MaxPmLogSensors]
        };

        int adapters = Math.Max(1, _adapterCount);
        for (int t = 0; t < adapters; t++)
        {
            int hr = ADL2_New_QueryPMLogData_Get(_context, t, ref output);
            // A failing query only skips this adapter; the loop goes on to the next index.
            if (hr != 0) continue;

            // ── 诊断：把这台适配器支持的传感器和原始 value 全打出来 ──
            var diag = new System.Collections.Generic.List<string>();
            var powerSensors = new System.Collections.Generic.List<(int Id, int Raw, string Name)>();
            for (int i = 0; i < MaxPmLogSensors; i++)
            {
                var s = output.Sensors[i];
                if (s.Supported == 0) continue;
                string name = SensorNames.TryGetValue(i, out var hit) ? hit : "PM" + i;
                diag.Add(name + "(0x" + i.ToString("X2") + ")=" + s.Value);
                if (name.IndexOf("POWER", StringComparison.OrdinalIgnoreCase) >= 0)
                    powerSensors.Add((i, s.Value, name));
            }

            // 守卫型日志：枚举结果只变化时才记，避免每秒刷屏。
            if (diag.Count > 0)
            {
                string enumLine = "[adl-power] adapter=" + t + " PMLog 传感器：" + string.Join(" · ", diag);
                // The key includes the adapter index, so each adapter's sensor list is logged only
                // when its own text changes.
                if (Logger.TryMarkChanged("adl-power-sensors-" + t, enumLine)) Logger.WriteError(enumLine);
            }
            // An adapter with no supported POWER sensor is skipped, and no freeze state is touched
            // for it.
            if (powerSensors.Count == 0) continue;

            // 选择顺序：GPU_POWER(0x0B) 优先，其次 ASIC_POWER(0x03)、ASIC_POWER_ALT(0x09)、
            // SOC_POWER(0x0C)、GFX_POWER(0x0D)，其余含 POWER 的传感器最后；只取正值。
            int chosenId = -1;
            int chosenRaw = 0;
            string chosenName = "";
            int chosenRank = int.MaxValue;
            foreach (var candidate in powerSensors)
            {
                int rank = candidate.Name switch
                {
                    "GPU_POWER" => 0,
                    "ASIC_POWER" => 1,
                    "ASIC_POWER_ALT" => 2,
                    "SOC_POWER" => 3,
                    "GFX_POWER" => 4,
                    _ => 9
                };
                // The strict comparison keeps the earliest candidate within a rank, so among
                // unranked sensors (rank 9) the lowest id wins; zero or negative readings are
                // never chosen.
                if (candidate.Raw > 0 && rank < chosenRank)
                {
                    chosenRank = rank;
                    chosenId = candidate.Id;
                    chosenRaw = candidate.Raw;
                    chosenName = candidate.Name;
                }
            }
            if (chosenId < 0) continue;

            // 原始值按 W 处理；大于 1000 视为 mW 换算成 W。
            float raw = chosenRaw;
            // For example, raw 15 gives 15 W and raw 15000 gives 15 W, while raw 1000 is not above
            // the threshold and stays 1000 W.
            float w = raw > 1000f ? raw / 1000f : raw;

            watts = w;
            source = "ADL PMLog " + chosenName + "(0x" + chosenId.ToString("X2") + ")";

            // ── 冻结检测：连续 6 次读数（保留 1 位小数）不变即视为冻结 ──
            float r1 = (float)Math.Round(w, 1);
            // The first reading always counts as a change. The freeze flag is raised on the sixth
            // consecutive match, so seven equal readings are needed (for example 12.3 seven
            // times); a reading of 12.4 resets the count.
            if (_lastValue is null || Math.Abs(_lastValue.Value - r1) > 0.05f)
            {
                _changeCount++;
                _stableCount = 0;
                _frozen = false;
                _lastValue = r1;
            }
            else
            {
                _stableCount++;
                // The !_frozen check makes the warning log once per frozen stretch, not on every
                // later call.
                if (_stableCount >= 6 && !_frozen)
                {
                    _frozen = true;
                    Logger.WriteError($"[gpu-power] ⚠️ ADL 读数疑似冻结（恒 {r1:F1}W）⇒ 悬浮窗显示「—」");
                }
            }
            // ── 诊断：选中的传感器 + 换算过程 + 变化次数 ──
            string line =
                $"[adl-power] 选中源={source} ⇒ 原始={chosenRaw} · 换算={w:F1}W" +
                $"（变化次数={_changeCount}）";
            // Logged only when the text differs from the last logged one; because the change count
            // is part of the text, each new value produces a new line.
            if (Logger.TryMarkChanged("adl-power-selected", line)) Logger.WriteError(line);
            // While frozen, watts and source are still filled in but false is returned. In both
            // cases the method returns after the first adapter that yields a positive power value,
            // so later adapters are not queried.
            if (_frozen) return false;
            return true;
        }

        // Reached when no adapter gave a positive reading from a POWER-named sensor.
        return false;
    }
    /// <summary>
    /// 读 AMD 核显的负载/频率/温度/显存占用（ADL2 PMLog）：
    /// 温度 GPU_TEMPERATURE(0x04，只取 0~150 之间的值)；负载 GPU_LOAD(0x06)/GPU_LOAD_ALT(0x07)，
    /// 大于 100 的按百分之一换算；核心频率 CORE_CLOCK(0x01)/GPU_CLOCK(0x0E)；
    /// 显存频率 MEMORY_CLOCK(0x02)/MEMORY_CLOCK_ALT(0x0F)；显存已用 MEMORY_USAGE(0x0A, MB，超过 1000000 按字节换算)。
    /// 每项取第一个正值；任一适配器读出任一项即停止。只读查询，失败返回 false。
    /// </summary>
    internal static bool TryReadTelemetry(out int loadPercent, out int coreMhz, out int memoryMhz, out int memoryUsedMb, out int temperatureC)
    {
        // -1 marks a metric that was not found; it is what the caller sees for any item missing
        // from the adapter that ended the loop.
        loadPercent = -1;
        coreMhz = -1;
        memoryMhz = -1;
        memoryUsedMb = -1;
        temperatureC = -1;
        if (!EnsureInitialized()) return false;

        var output = new PmLogOutput
        {
            Size = Marshal.SizeOf<PmLogOutput>(),
            Sensors = new PmLogSensor[MaxPmLogSensors]
        };

        int adapters = Math.Max(1, _adapterCount);
        bool any = false;
        for (int t = 0; t < adapters; t++)
        {
            int hr = ADL2_New_QueryPMLogData_Get(_context, t, ref output);
            if (hr != 0) continue;
            for (int i = 0; i < MaxPmLogSensors; i++)
            {
                var s = output.Sensors[i];
                // Zero readings are skipped together with unsupported slots, so an idle 0% load or
                // a 0 MHz clock comes back as -1.
                if (s.Supported == 0 || s.Value <= 0) continue;
                switch (i)
                {
                    case 0x04: // GPU_TEMPERATURE
                        // The first positive temperature below 150 is kept; later temperature
                        // slots are ignored.
                        if (temperatureC >= 0 || s.Value >= 150) break;
                        temperatureC = s.Value;
                        any = true;
                        break;
                    case 0x06:
                    case 0x07:
                    {
                        // GPU 负载：GPU_LOAD / GPU_LOAD_ALT
                        if (loadPercent >= 0) break;
                        // Values above 100 are divided by 100 and rounded, so 4520 becomes 45,
                        // while 100 stays 100.
                        int p = s.Value > 100 ? (int)Math.Round(s.Value / 100.0) : s.Value;
                        if (p < 0 || p > 100) break;
                        loadPercent = p;
                        any = true;
                        break;
                    }
                    case 0x01:
                    // Sensors are scanned in ascending id order, so when both are positive
                    // CORE_CLOCK (0x01) wins over GPU_CLOCK (0x0E); the same holds for 0x02 over
                    // 0x0F.
                    case 0x0E: // CORE_CLOCK / GPU_CLOCK
                        if (coreMhz >= 0) break;
                        coreMhz = s.Value;
                        any = true;
                        break;
                    case 0x02:
                    case 0x0F: // MEMORY_CLOCK / MEMORY_CLOCK_ALT
                        if (memoryMhz >= 0) break;
                        memoryMhz = s.Value;
                        any = true;
                        break;
                    case 0x0A: // MEMORY_USAGE
                        if (memoryUsedMb >= 0) break;
                        // For example, 536870912 is above the threshold and becomes 512 MB, while
                        // 8192 is taken as 8192 MB.
                        memoryUsedMb = s.Value > 1000000 ? (int)Math.Round(s.Value / 1024.0 / 1024.0) : s.Value;
                        any = true;
                        break;
                    default:
                        // Any other sensor id is skipped; continue and break have the same effect
                        // here because nothing follows the switch inside the loop.
                        continue;
                }
            }
            // 任一适配器读出可用 PMLog 值即停。
            if (any)
                break;
        }
        return any;
    }
    // ADL2 PM 日志接口
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Main_Control_Create(AllocCallback callback, int enumConnectedAdapters, out nint context);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Main_Control_Destroy(nint context);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Adapter_NumberOfAdapters_Get(nint context, out int numAdapters);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_New_QueryPMLogData_Get(nint context, int adapterIndex, ref PmLogOutput data);

    /// <summary>
    /// 惰性初始化 ADL2 上下文（线程安全）：Create 一次，存句柄；
    /// 取适配器数作为 PMLog 查询的适配器上限（取不到时按 1）。
    /// </summary>
    private static bool EnsureInitialized()
    {
        lock (Gate)
        {
            if (_initialized) return _available;
            // The flag is set before the native calls, so an exception or failure leaves the
            // cached false in place for every later caller.
            _initialized = true;
            try
            {
                // 用 Alloc 回调创建上下文，只枚举已连接的适配器；适配器数取不到时按 1 算。
                int hr = ADL2_Main_Control_Create(Alloc, 1, out _context);
                if (hr != 0 || _context == nint.Zero)
                {
                    Logger.WriteLine($"[adl-power] ADL2 初始化失败 hr=0x{hr:X8}（AMD 核显功耗不可用）");
                    return _available = false;
                }
                // A failed count query is not treated as a failure; PMLog queries then go to
                // adapter 0 only.
                if (ADL2_Adapter_NumberOfAdapters_Get(_context, out _adapterCount) != 0 || _adapterCount <= 0) _adapterCount = 1;
                Logger.WriteError($"[adl-power] ADL2 初始化成功 · adapterCount={_adapterCount}（只读 PMLog 查询）");
                return _available = true;
            }
            catch (DllNotFoundException)
            {
                Logger.WriteLine("[adl-power] atiadlxx.dll 不存在 ⇒ ADL 核显功耗不可用");
                return _available = false;
            }
            catch (EntryPointNotFoundException)
            {
                Logger.WriteLine("[adl-power] atiadlxx.dll 缺 ADL2 PMLog 入口 ⇒ ADL 核显功耗不可用");
                return _available = false;
            }
            catch (Exception ex)
            {
                // Every other exception is also absorbed and logged with its message, so
                // initialization never throws to callers of Available, TryRead or
                // TryReadTelemetry.
                Logger.WriteLine($"[adl-power] ADL 初始化异常（已吞掉）：{ex.Message}");
                return _available = false;
            }
        }
    }

    /// <summary>
    /// The layout is sequential: an int Size followed by 256 inline (Supported, Value) int pairs,
    /// which is the size that Size is given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct PmLogOutput
    {
        public int Size;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxPmLogSensors)]
        public PmLogSensor[] Sensors;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct PmLogSensor
    {
        public int Supported;
        public int Value;
    }
}

/// <summary>
/// Records which rule index and rule text selected a backend kind for a machine identity, and
/// whether that backend's declaration check passed.
/// </summary>
internal sealed record BackendRouteDecision(
    int RuleIndex,
    string Rule,
    WelvolinBackendKind Backend,
    MachineIdentity Identity,
    bool DeclarationPassed);

/// <summary>单个厂商后端的声明。</summary>
internal sealed record BackendDeclaration(
    WelvolinBackendKind Kind,
    string DisplayName,
    string[] RequiresFacts,
    Func<MachineIdentity, bool> Supports,
    string Note);
