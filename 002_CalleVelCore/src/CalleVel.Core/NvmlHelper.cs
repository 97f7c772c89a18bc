/*
 * Reads NVIDIA GPU telemetry by running nvidia-smi.exe as a child process and parsing the first
 * non-empty CSV line of its output into a cached snapshot. Every getter takes the same lock and
 * calls RefreshLocked, which re-queries at most once per SnapshotTtlMs. It does not query at all
 * while disabled, display-suspended or quarantined. After FailureThreshold consecutive failed
 * queries the tool is marked unavailable for 60 seconds, and the next successful parse clears that
 * state. TrySetPowerLimitWatts runs nvidia-smi with -pl, drops the snapshot, and rereads the
 * bounds to confirm the applied limit.
 */
namespace CalleVel;

using System.Diagnostics;
using System.Globalization;

public static class NvmlHelper
{
    internal const string SmiExeName = "nvidia-smi.exe";
    /// <summary>
    /// Serves two purposes: it is how long a successful snapshot stays fresh, and the minimum gap
    /// between query attempts, whether or not the earlier attempt succeeded.
    /// </summary>
    internal const int SnapshotTtlMs = 1500;
    /// <summary>
    /// On the fourth consecutive failed query, NoteFailureLocked starts a 60-second quarantine.
    /// </summary>
    internal const int FailureThreshold = 4;

    private static readonly object _lock = new();
    /// <summary>
    /// Checked in this order before any PATH directory; the first file that exists wins.
    /// </summary>
    private static readonly string[] CandidatePaths =
    [
        @"C:\Windows\System32\nvidia-smi.exe",
        @"C:\Program Files\NVIDIA Corporation\NVSMI\nvidia-smi.exe",
        @"C:\Program Files (x86)\NVIDIA Corporation\NVSMI\nvidia-smi.exe"
    ];

    private static string? _smiPath;
    /// <summary>
    /// Makes the lookup one-time, including a null result, so ResolveSmi returns the cached answer
    /// for the rest of the process; Reset does not clear it.
    /// </summary>
    private static bool _smiPathResolved;
    private static string _disabledReason = "";
    /// <summary>
    /// Nothing in this class sets _disabled back to false once it is set.
    /// </summary>
    private static bool _disabled;
    private static bool _notApplicable;
    private static bool _unavailable;
    /// <summary>
    /// Zero means no quarantine deadline; otherwise it is a TickCount64 value 60 s after the
    /// quarantine started.
    /// </summary>
    private static long _unavailableUntilTicks;

    private static int _consecutiveFailures;
    /// <summary>
    /// Error fields use 0 for success and -1 for failure or no data; _lastTempError also uses -2
    /// for a successful query with no usable temperature.
    /// </summary>
    private static int _lastError = -1;
    private static int _lastTempError = -1;
    private static int _lastUtilizationError = -1;
    private static bool _deviceAlive;

    /// <summary>
    /// Holds the TickCount64 of the last successful parse, or -1 when there is no snapshot.
    /// </summary>
    private static long _snapshotTicks = -1;
    /// <summary>
    /// Holds the time of the last attempt, set before the tool runs, so failed attempts are
    /// throttled too.
    /// </summary>
    private static long _lastQueryTicks = -1;
    private static int? _snapshotTempCelsius;
    private static float? _snapshotPower;
    private static long? _snapshotUsedMb;
    private static long? _snapshotTotalMb;
    private static float? _snapshotCoreClockMhz;
    private static float? _snapshotMemoryClockMhz;
    private static int? _snapshotGpuUtilization;
    private static int? _snapshotPowerLimitW;
    private static int? _snapshotPowerMinW;
    private static int? _snapshotPowerMaxW;
    private static int? _snapshotPowerDefaultW;
    private static bool _displaySuspended;
    /// <summary>
    /// Declared as an int so it can be used with Volatile.Read and Interlocked.Exchange.
    /// </summary>
    private static int _nvidiaCapabilityChecked;

    /// <summary>
    /// True when disabled, or when quarantined and either no deadline is set or the deadline has
    /// not passed yet.
    /// </summary>
    internal static bool Unavailable
    {
        get
        {
            lock (_lock)
            {
                if (_disabled) return true;
                long until = _unavailableUntilTicks;
                return _unavailable && (until == 0 || Environment.TickCount64 < until);
            }
        }
    }

    /// <summary>
    /// True only for an explicit DisableNativeForProcess; the no-adapter and no-executable paths
    /// also set _notApplicable.
    /// </summary>
    internal static bool ModuleGone => _disabled && !_notApplicable;
    internal static bool NotApplicable => _notApplicable;
    internal static bool TransitionGuarded => false;

    internal static int ConsecutiveFailures { get { lock (_lock) return _consecutiveFailures; } }
    internal static int LastError { get { lock (_lock) return _lastError; } }
    internal static int LastTempError { get { lock (_lock) return _lastTempError; } }
    internal static int LastUtilizationError { get { lock (_lock) return _lastUtilizationError; } }
    internal static bool DeviceHandleAlive { get { lock (_lock) return _deviceAlive; } }
    /// <summary>
    /// True when power or used memory parsed in the last snapshot but the temperature was missing
    /// or out of range.
    /// </summary>
    internal static bool TempUnavailableWhileDeviceAlive
    {
        get
        {
            lock (_lock)
                return _deviceAlive && !_snapshotTempCelsius.HasValue;
        }
    }

    /// <summary>
    /// Returns -1 with no snapshot; otherwise the elapsed milliseconds, clamped at 0.
    /// </summary>
    internal static long SnapshotAgeMs
    {
        get
        {
            lock (_lock)
                return _snapshotTicks < 0 ? -1 : Math.Max(0, Environment.TickCount64 - _snapshotTicks);
        }
    }

    internal static string DisabledReason => _disabledReason;

    public static void Init()
    {
    }

    /// <summary>
    /// Clears only the readings; the failure count, quarantine, cached path and _lastQueryTicks are
    /// kept.
    /// </summary>
    public static void Shutdown()
    {
        lock (_lock)
        {
            ClearSnapshotLocked();
        }
    }

    /// <summary>
    /// Clears readings and failure/quarantine state, but not _disabled, _notApplicable, the cached
    /// executable path or _lastQueryTicks.
    /// </summary>
    internal static void Reset()
    {
        lock (_lock)
        {
            ClearSnapshotLocked();
            _unavailable = false;
            _unavailableUntilTicks = 0;
            _consecutiveFailures = 0;
            _lastError = -1;
            _lastTempError = -1;
            _lastUtilizationError = -1;
            _deviceAlive = false;
        }
    }

    public static void DisableNativeForProcess(string reason)
    {
        lock (_lock)
        {
            _disabled = true;
            _disabledReason = reason ?? "";
            ClearSnapshotLocked();
        }
    }

    /// <summary>
    /// Leaves the current snapshot in place, so getters keep returning its values while
    /// RefreshLocked skips querying for 60 s.
    /// </summary>
    internal static void QuarantineAfterNativeHang(string reason)
    {
        lock (_lock)
        {
            _unavailable = true;
            _unavailableUntilTicks = Environment.TickCount64 + 60 * 1000;
            _lastError = -1;
        }
    }

    /// <summary>
    /// While suspended, RefreshLocked returns at once, so getters return whatever the snapshot
    /// already holds.
    /// </summary>
    internal static void SuspendForDisplayOff()
    {
        lock (_lock)
            _displaySuspended = true;
    }

    internal static void ResumeForDisplayOn()
    {
        lock (_lock)
            _displaySuspended = false;
    }

    /// <summary>
    /// The snapshot stores whole degrees, so the float result never has a fractional part.
    /// </summary>
    public static float? GetGpuTemperature(uint gpuIndex = 0)
    {
        lock (_lock)
        {
            RefreshLocked();
            return _snapshotTempCelsius.HasValue ? _snapshotTempCelsius.Value : null;
        }
    }

    public static float? GetGpuPower(uint gpuIndex = 0)
    {
        lock (_lock)
        {
            RefreshLocked();
            return _snapshotPower;
        }
    }

    /// <summary>
    /// Returns a value only when both used and total memory parsed.
    /// </summary>
    public static (long UsedMb, long TotalMb)? GetMemoryInfo(uint gpuIndex = 0)
    {
        lock (_lock)
        {
            RefreshLocked();
            if (!_snapshotUsedMb.HasValue || !_snapshotTotalMb.HasValue) return null;
            return (_snapshotUsedMb.Value, _snapshotTotalMb.Value);
        }
    }

    public static float? GetGpuClockMhz(uint gpuIndex = 0)
    {
        lock (_lock)
        {
            RefreshLocked();
            return _snapshotCoreClockMhz;
        }
    }

    public static float? GetGpuMemoryClockMhz()
    {
        lock (_lock)
        {
            RefreshLocked();
            return _snapshotMemoryClockMhz;
        }
    }

    internal static int? GetGpuUtilization(uint gpuIndex = 0)
    {
        lock (_lock)
        {
            RefreshLocked();
            return _snapshotGpuUtilization;
        }
    }

    internal static int? GetGpuMemoryUtilizationForDiagnostics(uint gpuIndex = 0) => null;

    /// <summary>
    /// Missing values become 0. Example: min 100, max 450, current 350 gives true; with no max (0)
    /// it gives false.
    /// </summary>
    internal static bool TryGetPowerLimitBounds(out int minW, out int maxW, out int currentW)
    {
        lock (_lock)
        {
            RefreshLocked();
            minW = _snapshotPowerMinW ?? 0;
            maxW = _snapshotPowerMaxW ?? 0;
            currentW = _snapshotPowerLimitW ?? 0;
            return maxW > 0 && maxW >= minW;
        }
    }

    internal static bool TryGetDefaultPowerLimitWatts(out int watts)
    {
        lock (_lock)
        {
            RefreshLocked();
            watts = _snapshotPowerDefaultW ?? 0;
            return watts > 0;
        }
    }

    /// <summary>
    /// Example: a request for 500 W with bounds 100–450 is clamped to 450, and the tool runs with
    /// "-i 0 -pl 450" and a 3 s timeout.
    /// </summary>
    internal static bool TrySetPowerLimitWatts(int watts, out int appliedW)
    {
        appliedW = 0;
        if (!TryGetPowerLimitBounds(out int minW, out int maxW, out _))
            return false;

        int clamped = Math.Clamp(watts, minW, maxW);
        string? exe = ResolveSmi();
        if (exe == null)
            return false;

        string args = "-i 0 -pl " + clamped.ToString(CultureInfo.InvariantCulture);
        if (!RunSmi(exe, args, 3000, out _))
            return false;

        lock (_lock)
        {
            // Clearing the snapshot and _lastQueryTicks makes the following TryGetPowerLimitBounds
            // run a fresh query instead of waiting out the TTL.
            ClearSnapshotLocked();
            _lastQueryTicks = -1;
        }

        // A tolerance of 1 W covers rounding in ParseWatts; for example, a reported 449.6 becomes
        // 450 and matches the requested 450.
        return TryGetPowerLimitBounds(out _, out _, out appliedW) && Math.Abs(appliedW - clamped) <= 1;
    }

    /// <summary>
    /// Caller must hold _lock; this method reads and writes all snapshot and failure fields.
    /// </summary>
    private static void RefreshLocked()
    {
        if (_disabled)
            return;
        if (_displaySuspended)
            return;

        // The adapter check runs only until it passes; a failed check disables telemetry for the
        // process before any executable lookup.
        if (Volatile.Read(ref _nvidiaCapabilityChecked) == 0)
        {
            if (!HasNvidiaAdapter())
            {
                _disabled = true;
                _notApplicable = true;
                _disabledReason = "本机没有 NVIDIA 独显：不启动 nvidia-smi";
                ClearSnapshotLocked();
                return;
            }

            Interlocked.Exchange(ref _nvidiaCapabilityChecked, 1);
        }

        long now = Environment.TickCount64;
        // The checks run in order: fresh snapshot, active quarantine, then the attempt throttle.
        // Example: after a failure at t=1000 ms, a call at 2000 returns without running the tool,
        // and a call at 2600 tries again.
        if (_snapshotTicks >= 0 && now - _snapshotTicks < SnapshotTtlMs)
            return;
        if (_unavailable && _unavailableUntilTicks != 0 && now < _unavailableUntilTicks)
            return;
        if (_lastQueryTicks >= 0 && now - _lastQueryTicks < SnapshotTtlMs)
            return;

        _lastQueryTicks = now;
        string? exe = ResolveSmi();
        if (exe == null)
        {
            _disabled = true;
            _notApplicable = true;
            _disabledReason = "未找到 nvidia-smi.exe：停用 NVIDIA 遥测";
            ClearSnapshotLocked();
            return;
        }

        string query = "--query-gpu=index,temperature.gpu,power.draw,memory.used,memory.total,clocks.gr,clocks.mem,utilization.gpu,power.limit,power.min_limit,power.max_limit,power.default_limit --format=csv,noheader,nounits";
        // The full query adds min, max and default power limits. If it fails, the shorter
        // nine-field query is tried; fields 9–11 are then absent, so their parsers return null.
        // Each run can take up to 2 s while the lock is held.
        if (!RunSmi(exe, query, 2000, out string output))
        {
            string fallbackQuery = "--query-gpu=index,temperature.gpu,power.draw,memory.used,memory.total,clocks.gr,clocks.mem,utilization.gpu,power.limit --format=csv,noheader,nounits";
            if (!RunSmi(exe, fallbackQuery, 2000, out output))
            {
                NoteFailureLocked("nvidia-smi 查询失败/超时");
                return;
            }
        }

        // Only the first non-empty line is used, so with several GPUs the later lines are ignored.
        string? line = null;
        foreach (string raw in output.Split('\n'))
        {
            string t = raw.Trim();
            if (t.Length == 0) continue;
            line = t;
            break;
        }

        if (line == null)
        {
            NoteFailureLocked("nvidia-smi 无输出");
            return;
        }

        string[] parts = line.Split(',');
        for (int i = 0; i < parts.Length; i++)
            parts[i] = parts[i].Trim();

        // The first field must be a non-negative integer, or the whole line counts as a failed
        // query.
        if (!int.TryParse(parts.Length > 0 ? parts[0] : "", NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) || index < 0)
        {
            NoteFailureLocked("nvidia-smi index 解析失败");
            return;
        }

        float? temp = ParseFloat(parts, 1);
        float? power = ParseFloat(parts, 2);
        long? usedMb = ParseLong(parts, 3);
        long? totalMb = ParseLong(parts, 4);
        float? coreClock = ParseFloat(parts, 5);
        float? memClock = ParseFloat(parts, 6);
        int? utilization = ParseInt(parts, 7);
        int? powerLimit = ParseWatts(parts, 8);
        int? pwrMin = ParseWatts(parts, 9);
        int? pwrMax = ParseWatts(parts, 10);
        int? pwrDefault = ParseWatts(parts, 11);

        // Readings outside plausible ranges become null: temperature (0,150], power (0,300], core
        // clock (0,5000], memory clock (0,30000], utilization 0–100. A temperature of 64.5 rounds
        // to 65. Memory and power-limit fields are stored unchecked.
        _snapshotTempCelsius = temp.HasValue && temp.Value > 0f && temp.Value <= 150f
            ? (int)Math.Round(temp.Value, MidpointRounding.AwayFromZero)
            : null;
        _snapshotPower = power.HasValue && power.Value > 0f && power.Value <= 300f ? power : null;
        _snapshotUsedMb = usedMb;
        _snapshotTotalMb = totalMb;
        _snapshotCoreClockMhz = coreClock.HasValue && coreClock.Value > 0f && coreClock.Value <= 5000f ? coreClock : null;
        _snapshotMemoryClockMhz = memClock.HasValue && memClock.Value > 0f && memClock.Value <= 30000f ? memClock : null;
        _snapshotGpuUtilization = utilization.HasValue && utilization.Value >= 0 && utilization.Value <= 100
            ? utilization
            : null;
        _snapshotPowerLimitW = powerLimit;
        _snapshotPowerMinW = pwrMin;
        _snapshotPowerMaxW = pwrMax;
        _snapshotPowerDefaultW = pwrDefault;
        _lastTempError = _snapshotTempCelsius.HasValue ? 0 : -2;
        _lastUtilizationError = _snapshotGpuUtilization.HasValue ? 0 : -1;
        // The device counts as alive if at least one of temperature, power draw or used memory
        // parsed.
        _deviceAlive = _snapshotTempCelsius.HasValue || _snapshotPower.HasValue || _snapshotUsedMb.HasValue;
        _snapshotTicks = now;
        // A successful parse resets the failure counter and ends any quarantine, including one
        // from QuarantineAfterNativeHang.
        _consecutiveFailures = 0;
        _lastError = 0;
        _unavailable = false;
        _unavailableUntilTicks = 0;
    }

    /// <summary>
    /// Clears the readings but keeps the power-limit fields from the last success, so
    /// TryGetPowerLimitBounds can still return old bounds. The counter is not reset when quarantine
    /// starts, so after a quarantine expires, each further failure starts a new one.
    /// </summary>
    private static void NoteFailureLocked(string reason)
    {
        _ = reason;
        _consecutiveFailures++;
        _lastError = -1;
        _lastTempError = -1;
        _lastUtilizationError = -1;
        _deviceAlive = false;
        _snapshotTempCelsius = null;
        _snapshotPower = null;
        _snapshotUsedMb = null;
        _snapshotTotalMb = null;
        _snapshotCoreClockMhz = null;
        _snapshotMemoryClockMhz = null;
        _snapshotGpuUtilization = null;
        _snapshotTicks = -1;
        if (_consecutiveFailures >= FailureThreshold)
        {
            _unavailable = true;
            _unavailableUntilTicks = Environment.TickCount64 + 60 * 1000;
        }
    }

    /// <summary>
    /// Unlike NoteFailureLocked, this clears the power-limit fields too, and it leaves the failure
    /// counter and quarantine state alone.
    /// </summary>
    private static void ClearSnapshotLocked()
    {
        _snapshotTicks = -1;
        _snapshotTempCelsius = null;
        _snapshotPower = null;
        _snapshotUsedMb = null;
        _snapshotTotalMb = null;
        _snapshotCoreClockMhz = null;
        _snapshotMemoryClockMhz = null;
        _snapshotGpuUtilization = null;
        _snapshotPowerLimitW = null;
        _snapshotPowerMinW = null;
        _snapshotPowerMaxW = null;
        _snapshotPowerDefaultW = null;
        _deviceAlive = false;
        _lastTempError = -1;
        _lastUtilizationError = -1;
    }

    /// <summary>
    /// If the registry cannot be read, finding nvidia-smi counts as having an adapter. Any
    /// exception returns true, which leaves the decision to the query path.
    /// </summary>
    private static bool HasNvidiaAdapter()
    {
        try
        {
            var adapters = CalleVel.Gpu.GpuAdapterReader.ReadFromRegistry(out bool registryReadable);
            if (!registryReadable)
                return adapters.Any(adapter => adapter.IsNvidia) || ResolveSmi() != null;

            return adapters.Any(adapter => adapter.IsNvidia);
        }
        catch
        {
            return true;
        }
    }

    private static string? ResolveSmi()
    {
        if (_smiPathResolved)
            return _smiPath;

        _smiPathResolved = true;
        foreach (string c in CandidatePaths)
        {
            if (File.Exists(c))
            {
                _smiPath = c;
                return _smiPath;
            }
        }

        // Each PATH entry is trimmed and combined with the executable name; entries that make
        // Path.Combine or File.Exists throw are skipped.
        string? path = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrWhiteSpace(path))
        {
            foreach (string dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    string candidate = Path.Combine(dir.Trim(), SmiExeName);
                    if (File.Exists(candidate))
                    {
                        _smiPath = candidate;
                        return _smiPath;
                    }
                }
                catch
                {
                }
            }
        }

        _smiPath = null;
        return null;
    }

    private static bool RunSmi(string executable, string arguments, int timeoutMs, out string output)
    {
        output = "";
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            if (!process.Start())
                return false;

            // Both streams are read asynchronously before waiting, so the child cannot block on a
            // full pipe while this method waits for it to exit.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // On timeout, the whole process tree is killed and the call reports failure with empty
            // output.
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return false;
            }

            output = stdout.GetAwaiter().GetResult();
            _ = stderr.GetAwaiter().GetResult();
            // Succeeds only on exit code 0; any exception also gives false with empty output.
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Empty text, "N/A" and "[Not Supported]" give null. Invariant culture makes "1.5" parse the
    /// same way in every locale.
    /// </summary>
    private static float? ParseFloat(string[] parts, int index)
    {
        if (index >= parts.Length) return null;
        string s = parts[index].Trim();
        if (s.Length == 0 || s.Contains("N/A", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("[Not Supported]", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
            ? v
            : null;
    }

    private static int? ParseInt(string[] parts, int index)
    {
        if (index >= parts.Length) return null;
        string s = parts[index].Trim();
        if (s.Length == 0 || s.Contains("N/A", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("[Not Supported]", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
            ? v
            : null;
    }

    /// <summary>
    /// Rounds away from zero: "250.00" gives 250, and "149.5" gives 150.
    /// </summary>
    private static int? ParseWatts(string[] parts, int index)
    {
        float? v = ParseFloat(parts, index);
        return v.HasValue ? (int)Math.Round(v.Value, MidpointRounding.AwayFromZero) : null;
    }

    private static long? ParseLong(string[] parts, int index)
    {
        if (index >= parts.Length) return null;
        string s = parts[index].Trim();
        // Unlike the other parsers, this does not test for "[Not Supported]", but long.TryParse
        // fails on that text, so the result is still null.
        if (s.Length == 0 || s.Contains("N/A", StringComparison.OrdinalIgnoreCase)) return null;
        return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v)
            ? v
            : null;
    }
}
