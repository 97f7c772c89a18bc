/*
 * Reads and writes the P0 graphics and memory clock offsets of the first enumerated NVIDIA GPU,
 * and lists the processes the driver reports as active on it. NVAPI entry points are resolved
 * through nvapi_QueryInterface. Each internal operation takes the Gate lock, opens the API with
 * TryOpen (resolve delegates, initialize once, enumerate GPUs), does its work and calls Close in a
 * finally block. Reads go through TryReadP0, which fills a fully preallocated marshaling struct
 * and locates P0 and its two clock-domain indices. Writes build a one-pstate, two-clock request
 * from those entries and then poll until the readback matches. Each operation reports failure by
 * returning false and leaving a message in the per-thread LastError.
 */
using System.Runtime.InteropServices;

namespace CalleVel.Gpu;

/// <summary>
/// 通过 NVAPI GetPstates20/SetPstates20 读写 NVIDIA GPU 的 P0 核心/显存时钟偏移。
/// 仅处理 Core=0 / Memory=4 / P0=0 的读改写路径；驱动表中的偏移值单位为 kHz。
/// </summary>
internal static class NvapiPStates
{
	internal const int UiOffsetMinimumMhz = -900;
	internal const int UiOffsetMaximumMhz = 2000;

    /// <summary>
    /// These sizes become the SizeConst of the marshaled arrays, so they fix Marshal.SizeOf of the
    /// info struct and therefore the version word sent to the driver; changing one changes the
    /// layout the driver receives.
    /// </summary>
    private const int MaxPstates = 16;
    private const int MaxClocks = 8;
    private const int MaxBaseVoltages = 4;
    private const uint ClockDomainGraphics = 0;
    private const uint ClockDomainMemory = 4;
    private const uint PstateIdP0 = 0;
    private const int NvapiMaxPhysicalGpus = 64;
    /// <summary>
    /// Function identifiers handed to nvapi_QueryInterface to obtain raw function pointers; they
    /// are resolved again on every Load rather than cached.
    /// </summary>
    private const uint FunctionIdInitialize = 0x0150E828;
    private const uint FunctionIdGetErrorMessage = 0x6C2D048C;
    private const uint FunctionIdEnumPhysicalGpus = 0xE5AC921F;
    private const uint FunctionIdGpuGetPstates20 = 0x6FF81213;
    private const uint FunctionIdGpuSetPstates20 = 0x0F4DAE6B;
    private const uint FunctionIdGpuQueryActiveApps = 0x65B1C5F5;
    private const int MaxActiveApps = 128;
    private const int ActiveAppSize = 8 + 256;  // NV_ACTIVE_APP_V2：version + PID + NvAPI_LongString（256 字节）

    /// <summary>
    /// Serializes every internal operation, so only one open/read/write sequence runs at a time and
    /// the check-then-set on _initialized cannot interleave between these methods.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Low 16 bits carry the marshaled byte size of the info struct and the upper bits carry
    /// version 1 (0x10000 is 1 &lt;&lt; 16).
    /// </summary>
    private static readonly uint PstatesInfoVersion = (uint)(Marshal.SizeOf<NvapiPstatesInfo>() | 0x10000);
    /// <summary>
    /// Stays 0 until NvAPI_Initialize has succeeded once, then becomes 1 and is never reset, so
    /// later opens skip initialization.
    /// </summary>
    private static int _initialized;

    /// <summary>
    /// Each thread sees only the message from its own latest call; a thread that never called reads
    /// an empty string through LastError.
    /// </summary>
    [ThreadStatic]
    private static string? _lastError;

    /// <summary>
    /// The only static import; every other NVAPI function is called through a delegate built from a
    /// pointer this returns.
    /// </summary>
    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint NvapiQueryInterface(uint functionId);

    internal static string LastError => _lastError ?? string.Empty;

    /// <summary>读取 P0 状态的核心/显存时钟偏移（MHz；显存为 NVAPI 表值，无倍率转换）。</summary>
    internal static bool TryGetP0Offsets(out int coreMhz, out int memMhz)
    {
        // Zeroed first so every failure path hands back 0 MHz.
        coreMhz = 0;
        memMhz = 0;
        lock (Gate)
        {
            _lastError = string.Empty;
            NvapiApi? api = null;
            try
            {
                if (!TryOpen(out api, out var gpu, out var error))
                {
                    _lastError = error;
                    return false;
                }

				// The full info table is discarded here; only the P0 copy and the two domain
				// indices are needed.
				if (!TryReadP0(api!, gpu, out _, out var p0, out var coreIndex, out var memIndex, out error))
                {
                    _lastError = error;
                    return false;
                }

                // Driver deltas are in kHz and ToMhz rounds half away from zero, e.g. 1500 kHz
                // gives 2 MHz and -1500 kHz gives -2 MHz.
                coreMhz = ToMhz(p0.Clocks[coreIndex].FreqDelta.DeltaValue);
                memMhz = ToMhz(p0.Clocks[memIndex].FreqDelta.DeltaValue);
				return true;
            }
            catch (Exception ex)
            {
                _lastError = $"NVAPI 读取 P0 偏移异常: {ex.GetType().Name}: {ex.Message}";
                return false;
            }
            finally
            {
                Close(api);
            }
        }
    }

    /// <summary>
    /// 读取当前 P0 偏移的驱动合法范围。返回 MHz；不会写入 GPU。
    /// </summary>
    internal static bool TryGetP0OffsetRange(out int coreMinMhz, out int coreMaxMhz, out int memMinMhz, out int memMaxMhz)
    {
        coreMinMhz = 0;
        coreMaxMhz = 0;
        memMinMhz = 0;
        memMaxMhz = 0;
        lock (Gate)
        {
            _lastError = string.Empty;
            NvapiApi? api = null;
            try
            {
                if (!TryOpen(out api, out var gpu, out var error))
                {
                    _lastError = error;
                    return false;
                }

                if (!TryReadP0(api!, gpu, out _, out var p0, out var coreIndex, out var memIndex, out error))
                {
                    _lastError = error;
                    return false;
                }

                var coreDelta = p0.Clocks[coreIndex].FreqDelta;
                var memDelta = p0.Clocks[memIndex].FreqDelta;
                // The minimum is rounded up and the maximum down so the MHz range stays inside the
                // kHz range, e.g. -900500..999999 kHz becomes -900..999 MHz.
                coreMinMhz = ToMhzCeiling(coreDelta.RangeMinimum);
                coreMaxMhz = ToMhzFloor(coreDelta.RangeMaximum);
                memMinMhz = ToMhzCeiling(memDelta.RangeMinimum);
                memMaxMhz = ToMhzFloor(memDelta.RangeMaximum);
                // Fails only when both domains have an empty range; one usable domain is enough to
                // return true.
                if (coreMaxMhz <= coreMinMhz && memMaxMhz <= memMinMhz)
                {
                    _lastError = $"P0 偏移范围无效: core={coreMinMhz}..{coreMaxMhz} mem={memMinMhz}..{memMaxMhz}";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _lastError = $"NVAPI 读取 P0 范围异常: {ex.GetType().Name}: {ex.Message}";
                return false;
            }
            finally
            {
                Close(api);
            }
        }
    }

    /// <summary>
    /// 写入 P0 偏移（Graphics + Memory，单位 MHz），写入前按驱动范围校验，写入后回读确认。
    /// </summary>
    internal static bool TrySetP0Offsets(int coreMhz, int memMhz, out int appliedCoreMhz, out int appliedMemMhz)
    {
        appliedCoreMhz = 0;
        appliedMemMhz = 0;
        lock (Gate)
        {
            _lastError = string.Empty;
            NvapiApi? api = null;
            try
            {
                if (!TryOpen(out api, out var gpu, out var error))
                {
                    _lastError = error;
                    return false;
                }

				if (!TryReadP0(api!, gpu, out var original, out var p0, out var coreIndex, out var memIndex, out error))
                {
                    _lastError = error;
                    return false;
                }

                // Struct copies of the driver's entries; they are reused in the write request so
                // every field except DeltaValue is sent back as read.
                var coreEntry = p0.Clocks[coreIndex];
                var memEntry = p0.Clocks[memIndex];
                var currentCoreMhz = ToMhz(coreEntry.FreqDelta.DeltaValue);
                var currentMemMhz = ToMhz(memEntry.FreqDelta.DeltaValue);
                // Seeded with the current values so that early failures still report what is in
                // effect.
                appliedCoreMhz = currentCoreMhz;
                appliedMemMhz = currentMemMhz;

                // P0 或任一时钟域不可编辑时不写入。
                if (p0.IsEditable == 0 || coreEntry.IsEditable == 0 || memEntry.IsEditable == 0)
                {
                    _lastError = $"P0 不可编辑: pstateEditable={p0.IsEditable} coreEditable={coreEntry.IsEditable} memEditable={memEntry.IsEditable}";
                    return false;
                }

                // TryCheckRange accepts 0 without looking at the range, so clearing an offset
                // passes even when the driver reports an empty range.
                if (!TryCheckRange("核心", coreMhz, coreEntry.FreqDelta, out error) ||
                    !TryCheckRange("显存", memMhz, memEntry.FreqDelta, out error))
                {
                    _lastError = error;
                    return false;
                }

                // Skips the driver call when nothing would change; the applied outputs already
                // hold the requested values.
                if (coreMhz == currentCoreMhz && memMhz == currentMemMhz)
                {
                    return true;
                }

                // The request lists only P0 with two clocks and no base voltages; Clocks[0] must
                // be the graphics entry and Clocks[1] the memory entry, matching NumClocks = 2.
                var source = NewInfo();
                source.IsEditable = original.IsEditable;
                source.NumPstates = 1;
                source.NumClocks = 2;
                source.NumBaseVoltages = 0;
                source.Pstates[0].PstateId = PstateIdP0;
                source.Pstates[0].IsEditable = p0.IsEditable;
                source.Pstates[0].Clocks[0] = coreEntry;
                source.Pstates[0].Clocks[0].FreqDelta.DeltaValue = ToKhz(coreMhz);
                source.Pstates[0].Clocks[1] = memEntry;
                source.Pstates[0].Clocks[1].FreqDelta.DeltaValue = ToKhz(memMhz);

                var status = api.SetPstates20(gpu, ref source);
                if (status != 0)
                {
                    _lastError = $"NvAPI_GPU_SetPstates20 返回 {api.Error(status)}";
                    return false;
                }

                // NvAPI 接受写入不等于驱动状态立即生效。
                // 设置成功的语义是：随后能回读到请求值。
                for (var attempt = 0; attempt < 6; attempt++)
                {
                    Thread.Sleep(attempt == 0 ? 80 : 250);
                    if (!TryReadP0(api, gpu, out var _, out var after, out var afterCoreIndex, out var afterMemIndex, out error))
                    {
                        _lastError = $"写入后回读失败: {error}";
                        continue;
                    }

                    // Domain indices are taken from each fresh readback instead of reusing the
                    // ones found before the write.
                    appliedCoreMhz = ToMhz(after.Clocks[afterCoreIndex].FreqDelta.DeltaValue);
                    appliedMemMhz = ToMhz(after.Clocks[afterMemIndex].FreqDelta.DeltaValue);
                    if (appliedCoreMhz == coreMhz && appliedMemMhz == memMhz)
                    {
                        _lastError = string.Empty;
                        return true;
                    }
                }

                // Reached after all six readbacks; the applied outputs hold the last successful
                // readback, or the pre-write values if no readback succeeded.
                _lastError = $"写入已被驱动接受，但回读不一致：请求 core={coreMhz} mem={memMhz} MHz，回读 core={appliedCoreMhz} mem={appliedMemMhz} MHz";
                return false;
            }
            catch (Exception ex)
            {
                _lastError = $"NVAPI 写 P0 偏移异常: {ex.GetType().Name}: {ex.Message}";
                return false;
            }
            finally
            {
                Close(api);
            }
        }
    }

    /// <summary>NvAPI_GPU_QueryActiveApps：正在使用独显的进程（PID + 进程名），即驱动"GPU 活动"列表。</summary>
    internal static bool TryQueryActiveApps(out List<(int Pid, string Name)> apps)
    {
        apps = new List<(int Pid, string Name)>();
        lock (Gate)
        {
            _lastError = string.Empty;
            NvapiApi? api = null;
            try
            {
                if (!TryOpen(out api, out var gpu, out var error))
                {
                    _lastError = error;
                    return false;
                }

                // One flat buffer of MaxActiveApps entries of ActiveAppSize bytes; each entry's
                // first uint is stamped with the entry size | (2 << 16), i.e. version 2, before
                // the call.
                var buffer = new byte[ActiveAppSize * MaxActiveApps];
                for (var i = 0; i < MaxActiveApps; i++)
                {
                    BitConverter.TryWriteBytes(buffer.AsSpan(i * ActiveAppSize), (uint)ActiveAppSize | (2u << 16));
                }

                // On input the buffer capacity, on output the number of entries filled; it is
                // clamped again when iterating.
                uint count = MaxActiveApps;
                // Resolved on each call rather than held in NvapiApi, so a missing entry point
                // throws here and lands in the catch.
                var status = GetDelegate<NvapiGpuQueryActiveAppsDelegate>(FunctionIdGpuQueryActiveApps)(gpu, buffer, ref count);
                if (status != 0)
                {
                    _lastError = $"NvAPI_GPU_QueryActiveApps 返回 {api!.Error(status)}";
                    return false;
                }

                for (var i = 0; i < Math.Min(count, MaxActiveApps); i++)
                {
                    var entry = buffer.AsSpan(i * ActiveAppSize, ActiveAppSize);
                    // Entry layout: version at byte 0, PID at byte 4, name from byte 8; the name
                    // ends at the first zero byte, or spans all 256 bytes if none is found.
                    var name = entry.Slice(8);
                    var end = name.IndexOf((byte)0);
                    apps.Add((BitConverter.ToInt32(entry.Slice(4)), System.Text.Encoding.Default.GetString(end < 0 ? name : name.Slice(0, end))));
                }

                return true;
            }
            catch (Exception ex)
            {
                _lastError = $"NVAPI 查询独显占用进程异常: {ex.GetType().Name}: {ex.Message}";
                return false;
            }
            finally
            {
                Close(api);
            }
        }
    }

    /// <summary>
    /// On every failure path api is disposed and set to null, so the caller's Close has nothing to
    /// release; on success only the first GPU handle is returned.
    /// </summary>
    private static bool TryOpen(out NvapiApi? api, out nint gpu, out string? error)
    {
        api = null;
        gpu = nint.Zero;
        error = null;
        try
        {
            api = NvapiApi.Load();
            if (!EnsureInitialized(api, out error))
            {
                api.Dispose();
                api = null;
                return false;
            }

            var handles = new nint[NvapiMaxPhysicalGpus];
            var status = api.EnumPhysicalGPUs(handles, out var count);
            if (status != 0)
            {
                error = $"NvAPI_EnumPhysicalGPUs 返回 {api.Error(status)}";
                api.Dispose();
                api = null;
                return false;
            }

            // Only handles[0] is used; any further GPUs are ignored by every operation here.
            if (count == 0 || handles[0] == nint.Zero)
            {
                error = "NVAPI 没有枚举到物理 GPU";
                api.Dispose();
                api = null;
                return false;
            }

            gpu = handles[0];
            return true;
        }
        catch (Exception ex)
        {
            error = $"加载 NVAPI 失败: {ex.GetType().Name}: {ex.Message}";
            api?.Dispose();
            api = null;
            return false;
        }
    }

    /// <summary>
    /// Always reached under Gate, so two threads cannot both call Initialize; Volatile.Read and
    /// Interlocked.Exchange make the flag visible across threads.
    /// </summary>
    private static bool EnsureInitialized(NvapiApi api, out string? error)
    {
        error = null;
        if (Volatile.Read(ref _initialized) != 0)
        {
            return true;
        }

        var status = api.Initialize();
        if (status != 0)
        {
            error = $"NvAPI_Initialize 返回 {api.Error(status)}";
            return false;
        }

        Interlocked.Exchange(ref _initialized, 1);
        return true;
    }

    private static void Close(NvapiApi? api) => api?.Dispose();

    /// <summary>
    /// Scans the first min(NumPstates, 16) pstates for PstateId 0 and, within it, the first
    /// min(NumClocks, 8) clocks. If a domain appears twice, the later index wins. Fails when P0 is
    /// absent or either domain is missing. The full table is returned as info so a writer can reuse
    /// its header fields.
    /// </summary>
    private static bool TryReadP0(
        NvapiApi api,
        nint gpu,
        out NvapiPstatesInfo info,
        out NvapiPstate p0,
        out int coreIndex,
        out int memIndex,
        out string? error)
    {
        info = NewInfo();
        p0 = default;
        coreIndex = -1;
        memIndex = -1;
        var status = api.GetPstates20(gpu, ref info);
        if (status != 0)
        {
            error = $"NvAPI_GPU_GetPstates20 返回 {api.Error(status)}";
            return false;
        }

        var pstateCount = (int)Math.Min(info.NumPstates, MaxPstates);
        var clockCount = (int)Math.Min(info.NumClocks, MaxClocks);
        for (var i = 0; i < pstateCount; i++)
        {
            if (info.Pstates[i].PstateId != PstateIdP0)
            {
                continue;
            }

            p0 = info.Pstates[i];
            for (var c = 0; c < clockCount; c++)
            {
                var domain = p0.Clocks[c].DomainId;
                if (domain == ClockDomainGraphics)
                {
                    coreIndex = c;
                }
                else if (domain == ClockDomainMemory)
                {
                    memIndex = c;
                }
            }

            if (coreIndex < 0 || memIndex < 0) { error = $"P0 时钟域不完整: numClocks={info.NumClocks} coreIndex={coreIndex} memIndex={memIndex}"; return false; }
            error = null;
            return true;
        }

        error = $"NVAPI 未返回 P0（numPstates={info.NumPstates}）";
        return false;
    }

    /// <summary>
    /// Zero is always accepted. Otherwise the driver's kHz range is narrowed to whole MHz with
    /// ceiling and floor, and an empty result such as 500..900 kHz, which becomes 1..0 MHz, is
    /// rejected before the bounds check.
    /// </summary>
    private static bool TryCheckRange(string label, int mhz, NvapiParamDelta delta, out string? error)
    {
        if (mhz == 0)
        {
            error = null;
            return true;
        }

        var minimumMhz = ToMhzCeiling(delta.RangeMinimum);
        var maximumMhz = ToMhzFloor(delta.RangeMaximum);
        if (maximumMhz <= minimumMhz)
        {
            error = $"{label}偏移范围不可用（驱动返回 {delta.RangeMinimum}..{delta.RangeMaximum} kHz）";
            return false;
        }

        if (mhz < minimumMhz || mhz > maximumMhz)
        {
            error = $"{label}偏移 {mhz} MHz 超出驱动范围 {minimumMhz}..{maximumMhz} MHz";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Every nested array is allocated at its exact SizeConst length, since the marshaler copies
    /// these fixed-length arrays in and out; Data gets five elements to match its SizeConst.
    /// </summary>
    private static NvapiPstatesInfo NewInfo()
    {
        var info = new NvapiPstatesInfo { Version = PstatesInfoVersion, Pstates = new NvapiPstate[MaxPstates] };
        for (var i = 0; i < MaxPstates; i++)
        {
            info.Pstates[i].Clocks = new NvapiClockEntry[MaxClocks];
            info.Pstates[i].BaseVoltages = new NvapiBaseVoltageEntry[MaxBaseVoltages];
            for (var j = 0; j < MaxClocks; j++)
            {
                info.Pstates[i].Clocks[j].Data = new uint[5];
            }
        }

        return info;
    }

    /// <summary>
    /// Examples: ToMhz(2500) = 3, ToMhzFloor(-1500) = -2, ToMhzCeiling(-1500) = -1.
    /// </summary>
    private static int ToMhz(int khz) => (int)Math.Round(khz / 1_000.0, MidpointRounding.AwayFromZero);
    private static int ToMhzFloor(int khz) => (int)Math.Floor(khz / 1_000.0);
    private static int ToMhzCeiling(int khz) => (int)Math.Ceiling(khz / 1_000.0);
    /// <summary>
    /// Checked, so a value beyond about ±2,147,483 MHz throws OverflowException instead of
    /// wrapping; the callers' catch turns that into a false result.
    /// </summary>
    private static int ToKhz(int mhz) => checked(mhz * 1_000);

    /// <summary>
    /// A zero pointer becomes EntryPointNotFoundException, which TryOpen or the calling operation's
    /// catch turns into a false result with a message.
    /// </summary>
    private static T GetDelegate<T>(uint functionId) where T : Delegate
    {
        var pointer = NvapiQueryInterface(functionId);
        if (pointer == nint.Zero)
        {
            throw new EntryPointNotFoundException($"nvapi_QueryInterface(0x{functionId:X8}) 返回空指针");
        }

        return Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }

    /// <summary>
    /// Holds the five delegates needed by every operation; Load resolves all of them, so one
    /// missing entry point fails the whole open.
    /// </summary>
    private sealed class NvapiApi : IDisposable
    {
        internal NvapiInitializeDelegate Initialize = null!;
        internal NvapiGetErrorMessageDelegate GetErrorMessage = null!;
        internal NvapiEnumPhysicalGpusDelegate EnumPhysicalGPUs = null!;
        internal NvapiGpuGetPstates20Delegate GetPstates20 = null!;
        internal NvapiGpuSetPstates20Delegate SetPstates20 = null!;

        internal static NvapiApi Load() => new()
        {
            Initialize = GetDelegate<NvapiInitializeDelegate>(FunctionIdInitialize),
            GetErrorMessage = GetDelegate<NvapiGetErrorMessageDelegate>(FunctionIdGetErrorMessage),
            EnumPhysicalGPUs = GetDelegate<NvapiEnumPhysicalGpusDelegate>(FunctionIdEnumPhysicalGpus),
            GetPstates20 = GetDelegate<NvapiGpuGetPstates20Delegate>(FunctionIdGpuGetPstates20),
            SetPstates20 = GetDelegate<NvapiGpuSetPstates20Delegate>(FunctionIdGpuSetPstates20)
        };

        /// <summary>
        /// Formats the status as signed decimal and hex, e.g. -5 gives "-5 (0xFFFFFFFB)", and
        /// appends the driver text only when GetErrorMessage returns 0 and fills the builder; any
        /// exception falls back to the numbers alone.
        /// </summary>
        internal string Error(int status)
        {
            try
            {
                var message = new System.Text.StringBuilder(128);
                if (GetErrorMessage(status, message) == 0 && message.Length > 0)
                {
                    return $"{status} (0x{(uint)status:X8}) {message}";
                }
            }
            catch
            {
            }

            return $"{status} (0x{(uint)status:X8})";
        }

        public void Dispose()
        {
            // nvapi64.dll 视为进程生命周期内常驻。
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvapiInitializeDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvapiGetErrorMessageDelegate(int status, System.Text.StringBuilder message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvapiEnumPhysicalGpusDelegate([Out] nint[] handles, out uint count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvapiGpuGetPstates20Delegate(nint gpu, ref NvapiPstatesInfo info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvapiGpuSetPstates20Delegate(nint gpu, ref NvapiPstatesInfo info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvapiGpuQueryActiveAppsDelegate(nint gpu, [In, Out] byte[] apps, ref uint count);

    /// <summary>
    /// Sequential layouts that must match the driver's binary structures field for field;
    /// reordering fields or changing SizeConst values changes the byte size and hence
    /// PstatesInfoVersion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct NvapiParamDelta
    {
        public int DeltaValue;
        public int RangeMinimum;
        public int RangeMaximum;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct NvapiClockEntry
    {
        public uint DomainId;
        public uint ClockType;
        public uint IsEditable;
        /// <summary>
        /// Holds the current delta and its allowed range, all in kHz, which the ToMhz helpers
        /// convert.
        /// </summary>
        public NvapiParamDelta FreqDelta;
        /// <summary>
        /// Fixed five-element tail of each clock entry; NewInfo allocates it for every slot so
        /// marshaling has an array of the declared length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public uint[] Data;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct NvapiBaseVoltageEntry
    {
        public uint DomainId;
        public uint IsEditable;
        public uint Value;
        public NvapiParamDelta ValueDelta;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct NvapiPstate
    {
        public uint PstateId;
        public uint IsEditable;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxClocks)]
        public NvapiClockEntry[] Clocks;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxBaseVoltages)]
        public NvapiBaseVoltageEntry[] BaseVoltages;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct NvapiPstatesInfo
    {
        public uint Version;
        public uint IsEditable;
        public uint NumPstates;
        public uint NumClocks;
        public uint NumBaseVoltages;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxPstates)]
        public NvapiPstate[] Pstates;
    }
}
