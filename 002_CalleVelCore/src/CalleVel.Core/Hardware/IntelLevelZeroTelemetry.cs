/*
 * Reads GPU frequency, temperature and power through the Level Zero Sysman loader, which is found
 * and bound at run time instead of being linked statically. The first call to TryRead runs
 * EnsureInitialized under a lock. It loads the loader library, calls zesInit, takes the first
 * driver and then that driver's first device, and stores one frequency handle, one power handle
 * and one temperature handle, each with its getter delegate. Each later TryRead reads whichever
 * handles were found and rejects readings outside a plausible range. Power is worked out from the
 * change between two successive energy-counter samples, so the static baseline fields carry state
 * from one call to the next.
 */
using System.Runtime.InteropServices;

namespace CalleVel.Hardware;

/// <summary>Intel Level Zero（Sysman）统一显存 GPU 遥测：频率/温度/功耗。</summary>
/// <remarks>
/// 驱动内置 ze_loader.dll（Intel Driver Package），无需 SDK。
/// 结构偏移未逐机型验证，已加内部一致性守门（拒绝范围外读数）。
/// </remarks>
internal static class IntelLevelZeroTelemetry
{
    /// <summary>
    /// Guards the one-time initialization; once _resolved is set, every later call returns the
    /// cached _available and _detail without touching the loader again.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _resolved;
    private static bool _available;
    private static string _detail = "(未初始化)";

    /// <summary>
    /// Holds the status text from the last initialization attempt, whether it succeeded or which
    /// step failed.
    /// </summary>
    internal static string Detail => _detail;

    private static nint _loader;
    private static ZesFrequencyGetStateDelegate? _freqGetState;
    private static ZesPowerGetEnergyCounterDelegate? _powerGetEnergy;
    private static ZesTemperatureGetStateDelegate? _tempGetState;
    /// <summary>
    /// A zero handle means that domain or sensor was not found; TryRead then skips that reading.
    /// </summary>
    private static nint _frequency;
    private static nint _power;
    private static nint _temperature;
    /// <summary>
    /// Baseline from the previous energy sample; _lastEnergyTimestamp stays 0 until the first
    /// successful read, so the first call only seeds it.
    /// </summary>
    private static ulong _lastEnergy;
    private static ulong _lastEnergyTimestamp;
    private static long _lastEnergyTick;

    /// <summary>
    /// Returns true when at least one of the three readings passed its range check; detail then
    /// lists each value or "-". Returns false with the cached init message when Sysman is not
    /// available, or with the exception text if a native call throws.
    /// </summary>
    internal static bool TryRead(out double? frequencyMhz, out double? powerWatts, out double? temperatureC, out string detail)
    {
        frequencyMhz = null; powerWatts = null; temperatureC = null; detail = "";
        if (!EnsureInitialized(out detail)) return false;

        try
        {
            if (_frequency != nint.Zero && _freqGetState is not null)
            {
                // The state struct is written into a zeroed 512-byte scratch buffer, so any bytes
                // the driver does not fill read as 0.0 and fail PickDouble's range test.
                var buf = Marshal.AllocHGlobal(512);
                try
                {
                    for (var i = 0; i < 512; i++) Marshal.WriteByte(buf, i, 0);
                    var rc = _freqGetState(_frequency, buf);
                    if (rc == 0)
                    {
                        // Candidate offsets are tried in this order, and the first double in the
                        // 100–5000 range wins.
                        frequencyMhz = PickDouble(buf, 48, 40, 56, 24, 32);
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }

            if (_temperature != nint.Zero && _tempGetState is not null)
            {
                var rc = _tempGetState(_temperature, out var temp);
                // Both bounds are exclusive, so 0 °C and 150 °C are both discarded.
                if (rc == 0 && temp > 0 && temp < 150)
                    temperatureC = temp;
            }

            if (_power != nint.Zero && _powerGetEnergy is not null)
            {
                var buf = Marshal.AllocHGlobal(128);
                try
                {
                    for (var i = 0; i < 128; i++) Marshal.WriteByte(buf, i, 0);
                    var rc = _powerGetEnergy(_power, buf);
                    if (rc == 0)
                    {
                        // 常见布局：energy(ulong, uJ) → offset 0；timeStamp(ulong, us) → offset 8
                        var energy = unchecked((ulong)Marshal.ReadInt64(buf, 0));
                        var timestamp = unchecked((ulong)Marshal.ReadInt64(buf, 8));
                        var now = Environment.TickCount64;

                        // A delta is only formed when a baseline exists, time has moved forward
                        // and the counter has not gone backwards; if the counter was reset, this
                        // sample just becomes the new baseline.
                        if (_lastEnergyTimestamp > 0 && timestamp > _lastEnergyTimestamp && energy >= _lastEnergy)
                        {
                            var deltaE = energy - _lastEnergy;
                            var deltaT = timestamp - _lastEnergyTimestamp;
                            if (deltaT > 0 && deltaE > 0)
                            {
                                // Example: the counter rises by 15,000,000 uJ over 1,000,000 us,
                                // so 15,000,000 / 1,000,000 = 15 W, which falls inside the
                                // accepted 0–200 W range.
                                var watts = (double)deltaE / deltaT; // uJ/us == W
                                if (watts >= 0 && watts < 200) powerWatts = watts;
                            }
                        }

                        // The baseline moves forward even when the computed wattage was rejected,
                        // so each reading covers only the interval since the previous successful
                        // counter read.
                        _lastEnergy = energy;
                        _lastEnergyTimestamp = timestamp;
                        _lastEnergyTick = now;
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading discards the whole call, including readings already
            // obtained earlier in it.
            detail = $"读取异常：{ex.GetType().Name} {ex.Message}";
            return false;
        }

        detail = $"freq={(frequencyMhz.HasValue ? $"{frequencyMhz.Value:0}MHz" : "-")} temp={(temperatureC.HasValue ? $"{temperatureC.Value:0.0}C" : "-")} power={(powerWatts.HasValue ? $"{powerWatts.Value:0.0}W" : "-")}";
        return frequencyMhz.HasValue || temperatureC.HasValue || powerWatts.HasValue;
    }

    /// <summary>
    /// Reads each offset as a raw 64-bit double and returns the first value strictly between 100
    /// and 5000; it returns null if none qualify, including when all bytes are zero.
    /// </summary>
    private static double? PickDouble(nint buffer, params int[] offsets)
    {
        foreach (var offset in offsets)
        {
            var bits = Marshal.ReadInt64(buffer, offset);
            var value = BitConverter.Int64BitsToDouble(bits);
            if (value > 100.0 && value < 5000.0)
                return value;
        }
        return null;
    }

    /// <summary>
    /// Runs the loader → zesInit → driver → device → domain chain once; each failing step records
    /// its own message and returns false.
    /// </summary>
    private static bool EnsureInitialized(out string detail)
    {
        lock (Gate)
        {
            if (_resolved)
            {
                detail = _detail;
                return _available;
            }
            // Set before any work is done, so a failed or throwing initialization is never retried
            // in this process.
            _resolved = true;
            try
            {
                if (!TryLoadLoader(out _loader, out var loaderDetail))
                {
                    _detail = $"ze_loader.dll 未找到：{loaderDetail}";
                    detail = _detail;
                    Logger.WriteLineThrottled("intel-l0-loader", $"[intel-l0] {_detail}", 60_000);
                    return false;
                }

                if (!TryGetExport(_loader, "zesInit", out var pInit, out _) ||
                    !TryGetExport(_loader, "zesDriverGet", out var pDriverGet, out _) ||
                    !TryGetExport(_loader, "zesDeviceGet", out var pDeviceGet, out _))
                {
                    _detail = "ze_loader.dll 缺少 Sysman 导出（zesInit/zesDriverGet/zesDeviceGet）";
                    detail = _detail;
                    Logger.WriteLineThrottled("intel-l0-exports", $"[intel-l0] {_detail}", 60_000);
                    return false;
                }

                var init = Marshal.GetDelegateForFunctionPointer<ZesInitDelegate>(pInit);
                var driverGet = Marshal.GetDelegateForFunctionPointer<ZesDriverGetDelegate>(pDriverGet);
                var deviceGet = Marshal.GetDelegateForFunctionPointer<ZesDeviceGetDelegate>(pDeviceGet);

                // Flags value 0 is passed; any nonzero result code is reported in hex and ends
                // initialization.
                var rc = init(0);
                if (rc != 0)
                {
                    _detail = $"zesInit 返回 0x{rc:X8}";
                    detail = _detail;
                    Logger.WriteLineThrottled("intel-l0-init", $"[intel-l0] {_detail}", 60_000);
                    return false;
                }

                // Only the first driver is used, and only the first device of that driver.
                var driver = FirstHandle((countPtr, array) => driverGet(countPtr, array), out var nDrivers);
                if (driver == nint.Zero)
                {
                    _detail = $"zesDriverGet 没有驱动（count={nDrivers}）";
                    detail = _detail;
                    Logger.WriteLineThrottled("intel-l0-driver", $"[intel-l0] {_detail}", 60_000);
                    return false;
                }
                var device = FirstHandle((countPtr, array) => deviceGet(driver, countPtr, array), out var nDevices);
                if (device == nint.Zero)
                {
                    _detail = $"zesDeviceGet 没有设备（count={nDevices}）";
                    detail = _detail;
                    Logger.WriteLineThrottled("intel-l0-device", $"[intel-l0] {_detail}", 60_000);
                    return false;
                }

                // These three run independently; a missing export or an empty enumeration leaves
                // just that handle at zero.
                ResolveFrequency(device);
                ResolvePower(device);
                ResolveTemperature(device);

                // Sysman counts as available if any one of the three handles was found.
                _available = _frequency != nint.Zero || _power != nint.Zero || _temperature != nint.Zero;
                _detail = $"Level Zero Sysman 可用：freq={_frequency != nint.Zero} power={_power != nint.Zero} temp={_temperature != nint.Zero}";
                detail = _detail;
                Logger.WriteError($"[intel-l0] {_detail}");
                return _available;
            }
            catch (Exception ex)
            {
                _detail = $"初始化异常：{ex.GetType().Name} {ex.Message}";
                detail = _detail;
                Logger.WriteLineThrottled("intel-l0-ex", $"[intel-l0] {_detail}", 60_000);
                return false;
            }
        }
    }

    /// <summary>
    /// The getter delegate is bound only when the export exists, and it is cleared again if no
    /// domain is enumerated, so TryRead's null check matches the handle.
    /// </summary>
    private static void ResolveFrequency(nint device)
    {
        if (!TryGetExport(_loader, "zesDeviceEnumFrequencyDomains", out var pEnum, out _) ||
            !TryGetExport(_loader, "zesFrequencyGetState", out var pState, out _))
            return;

        var enumerate = Marshal.GetDelegateForFunctionPointer<ZesDeviceEnumFrequencyDelegate>(pEnum);
        _freqGetState = Marshal.GetDelegateForFunctionPointer<ZesFrequencyGetStateDelegate>(pState);
        _frequency = FirstHandle((countPtr, array) => enumerate(device, countPtr, array), out _);
        if (_frequency == nint.Zero)
            _freqGetState = null;
    }

    private static void ResolvePower(nint device)
    {
        if (!TryGetExport(_loader, "zesDeviceEnumPowerDomains", out var pEnum, out _) ||
            !TryGetExport(_loader, "zesPowerGetEnergyCounter", out var pGet, out _))
            return;

        var enumerate = Marshal.GetDelegateForFunctionPointer<ZesDeviceEnumPowerDelegate>(pEnum);
        _powerGetEnergy = Marshal.GetDelegateForFunctionPointer<ZesPowerGetEnergyCounterDelegate>(pGet);
        _power = FirstHandle((countPtr, array) => enumerate(device, countPtr, array), out _);
        if (_power == nint.Zero)
            _powerGetEnergy = null;
    }

    private static void ResolveTemperature(nint device)
    {
        if (!TryGetExport(_loader, "zesDeviceEnumTemperatureSensors", out var pEnum, out _) ||
            !TryGetExport(_loader, "zesTemperatureGetState", out var pGet, out _))
            return;

        var enumerate = Marshal.GetDelegateForFunctionPointer<ZesDeviceEnumTemperatureDelegate>(pEnum);
        _tempGetState = Marshal.GetDelegateForFunctionPointer<ZesTemperatureGetStateDelegate>(pGet);
        _temperature = FirstHandle((countPtr, array) => enumerate(device, countPtr, array), out _);
        if (_temperature == nint.Zero)
            _tempGetState = null;
    }

    /// <summary>
    /// Uses the two-call enumeration pattern: the first call, with a null array, fills in the
    /// count; the second fills an array of that many handles. Only element 0 is returned. Example:
    /// with count=2 on a 64-bit process, a 16-byte array is zeroed and filled.
    /// </summary>
    private static nint FirstHandle(Func<nint, nint, int> enumerate, out int count)
    {
        count = 0;
        var countPtr = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            Marshal.WriteInt32(countPtr, 0);
            // The count slot starts at 0 so the first call reports how many handles exist; that
            // same slot is passed unchanged to the second call.
            var rc0 = enumerate(countPtr, nint.Zero);
            count = Marshal.ReadInt32(countPtr);
            if (rc0 != 0 || count <= 0) return nint.Zero;

            var array = Marshal.AllocHGlobal(nint.Size * count);
            try
            {
                for (var i = 0; i < nint.Size * count; i++) Marshal.WriteByte(array, i, 0);
                var rc1 = enumerate(countPtr, array);
                if (rc1 != 0) return nint.Zero;
                return Marshal.ReadIntPtr(array, 0 * nint.Size);
            }
            finally { Marshal.FreeHGlobal(array); }
        }
        finally { Marshal.FreeHGlobal(countPtr); }
    }

    /// <summary>
    /// Tries bare library names through the default search first, then explicit paths in the
    /// application folder and the system folder; each path is checked with File.Exists before
    /// loading.
    /// </summary>
    private static bool TryLoadLoader(out nint handle, out string detail)
    {
        handle = nint.Zero;
        foreach (var candidate in new[] { "ze_loader.dll", "ze_loader64.dll" })
        {
            if (NativeLibrary.TryLoad(candidate, out handle))
            {
                detail = candidate;
                return true;
            }
        }

        var appDir = AppContext.BaseDirectory;
        foreach (var candidate in new[] { Path.Combine(appDir, "ze_loader.dll"), Path.Combine(appDir, "ze_intel_gpu.dll"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ze_loader.dll") })
        {
            try
            {
                if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out handle))
                {
                    detail = candidate;
                    return true;
                }
            }
            catch { }
        }

        detail = "系统/应用目录均未找到 ze_loader.dll";
        return false;
    }

    /// <summary>
    /// Turns both a missing export and an exception into false, with a zero address and a "missing
    /// export" message.
    /// </summary>
    private static bool TryGetExport(nint handle, string name, out nint address, out string detail)
    {
        try
        {
            if (NativeLibrary.TryGetExport(handle, name, out address))
            {
                detail = name;
                return true;
            }
        }
        catch { }
        address = nint.Zero;
        detail = $"缺少导出：{name}";
        return false;
    }

    /// <summary>
    /// The count and array arguments are raw unmanaged pointers that FirstHandle allocates and
    /// frees.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ZesInitDelegate(uint flags);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ZesDriverGetDelegate(nint count, nint drivers);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ZesDeviceGetDelegate(nint driver, nint count, nint devices);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ZesDeviceEnumFrequencyDelegate(nint device, nint count, nint domains);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ZesDeviceEnumPowerDelegate(nint device, nint count, nint domains);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ZesDeviceEnumTemperatureDelegate(nint device, nint count, nint sensors);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ZesFrequencyGetStateDelegate(nint frequency, nint state);
    /// <summary>
    /// The temperature is returned directly as a double through the out parameter, so no buffer is
    /// needed, unlike the frequency and power calls.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ZesTemperatureGetStateDelegate(nint sensor, out double temperature);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ZesPowerGetEnergyCounterDelegate(nint power, nint counter);
}
