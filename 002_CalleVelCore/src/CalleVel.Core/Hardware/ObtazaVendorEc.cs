using System.Runtime.InteropServices;

namespace CalleVel.Hardware;

/// <summary>
/// 宝龙达旧版固件 EC 原生通道（JiaoLongDriver64.dll）。
///
/// 通过厂商驱动 DLL 的端口读写导出，经 EC 的 index 端口（46/47）窗口
/// 访问 EC 字节；所有事务都持有全局 Mutex（Access_EC）。
///
/// 安全说明：
///   读写均只允许白名单地址；写保护解锁仅在 EC 身份字节符合预期时执行。
/// </summary>
internal static class ObtazaVendorEc
{
    // x64 厂商 DLL 名有新旧两种（Bldring64.dll / JiaoLongDriver64.dll），故双名 + 双服务尝试。
    private const string DllName = "JiaoLongDriver64.dll";
    /// <summary>
    /// The embedded copy is extracted under this legacy name, so the embedded directory can only
    /// match the legacy pair.
    /// </summary>
    private const string LegacyDllName = "Bldring64.dll";
    private const string ServiceName = "JiaoLongDriver64";
    private const string LegacyServiceName = "Bldring64";
    private const int ScManagerAllAccess = 983103; // SC_MANAGER_ALL_ACCESS
    private const int ServiceAllAccess = 983551;   // SERVICE_ALL_ACCESS
    private const uint ServiceKernelDriver = 1;    // SERVICE_KERNEL_DRIVER
    private const uint ServiceDemandStart = 3;
    private const uint ServiceErrorNormal = 1;
    /// <summary>
    /// 0xFFFFFFFF (SERVICE_NO_CHANGE) leaves that service setting as it is.
    /// </summary>
    private const uint ServiceNoChange = unchecked((uint)-1);
    private const int ServiceControlStop = 1;

    // index 端口窗口
    private const int EcIndexHighPort = 46;  // 0x2E：命令/选址通道
    private const int EcIndexLowPort = 47;   // 0x2F：数据通道
    private const int EcWindowSelectHigh = 0x11;   // 17：先写高位
    private const int EcWindowSelectLow = 0x10;    // 16：再写低位
    private const int EcWindowAccess = 0x12;       // 18：窗口访问模式

    // EC RAM 写保护解锁：读 0x1060 的 bit7，未置位则置位；仅在 EC 身份字节为 0x55 时执行。
    private const int EcChipIdAddress = 0x2000;   // 8192：EC 身份（0x55）
    private const int EcUnlockAddress = 0x1060;   // 4192：写保护窗口字节
    private const byte EcChipIdExpected = 0x55;

    // 与厂商 SDK 同名的 Global Mutex（Access_EC）。
    private const string EcMutexName = "Global\\Access_EC";

    /// <summary>
    /// Serialises all in-process channel state and every EC transaction. The named mutex covers
    /// other processes.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// TryWriteByte accepts only these addresses. They are also readable.
    /// </summary>
    private static readonly int[] AllowedAddresses =
    {
        0x0B20,    // 2848
        0xC83C,    // 51260
        0xC83D     // 51261
    };

    /// <summary>
    /// Read-only entries that TryWriteByte rejects. For that reason the unlock write in
    /// TryUnlockEcRam issues its own port sequence.
    /// </summary>
    private static readonly int[] AllowedReadOnlyAddresses =
    {
        EcChipIdAddress,    // 8192：EC 身份识别
        EcUnlockAddress     // 4192：EC RAM 写保护解锁窗口（写路径由 TryUnlockEcRam 专用）
    };

    private static nint _dll;
    private static bool _serviceCreated;
    private static bool _ready;
    /// <summary>
    /// Set after any failed load. EnsureReady then returns false without retrying until
    /// ResetAvailability clears it.
    /// </summary>
    private static bool _unavailable;
    private static string _loadedService = string.Empty;
    /// <summary>
    /// Never reset, so the "unavailable" reason is logged at most once per process.
    /// </summary>
    private static bool _logged;
    /// <summary>
    /// Set only once bit 7 of 0x1060 has been seen set. After that, TryUnlockEcRam returns the
    /// cached note without touching the EC.
    /// </summary>
    private static bool _unlockDone;
    private static string _unlockNote = "未尝试";

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern nint OpenSCManager(string? machineName, string? databaseName, int access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern nint OpenService(nint scm, string serviceName, int access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern nint CreateService(
        nint scm,
        string serviceName,
        string displayName,
        int access,
        uint serviceType,
        uint startType,
        uint errorControl,
        string binaryPath,
        string? loadOrderGroup,
        nint tagId,
        string? dependencies,
        string? serviceStartName,
        string? password,
        string? displayName2);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool StartService(nint service, int argCount, nint argPointers);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ChangeServiceConfig(
        nint service,
        uint serviceType,
        uint startType,
        uint errorControl,
        string? binaryPath,
        string? loadOrderGroup,
        nint tagId,
        string? dependencies,
        string? serviceStartName,
        string? password,
        string? displayName);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint service, int control, ref ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(nint service);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern nint LoadLibrary(string path);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(nint module);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern nint GetProcAddress(nint module, string name);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool InitializeBldringDelegate();

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ShutdownBldringDelegate();

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool GetPortValDelegate(ushort port, ref byte value, byte size);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool SetPortValDelegate(ushort port, byte value, byte size);

    private static bool IsAllowed(int address)
    {
        return Array.IndexOf(AllowedAddresses, address) >= 0;
    }

    private static bool IsReadAllowed(int address)
    {
        return IsAllowed(address) || Array.IndexOf(AllowedReadOnlyAddresses, address) >= 0;
    }

    /// <summary>通道是否已就绪（已安装驱动 + 初始化成功）。</summary>
    internal static bool IsReady => _ready;

    private static InitializeBldringDelegate? _initialize;
    private static ShutdownBldringDelegate? _shutdown;
    private static GetPortValDelegate? _getPort;
    private static SetPortValDelegate? _setPort;

    /// <summary>确保通道就绪：安装驱动服务（可重复调用）+ InitializeBldring。</summary>
    internal static bool EnsureReady()
    {
        // Gate is a re-entrant Monitor lock, so TryLoadDriver can call Shutdown on init failure
        // while this lock is held.
        lock (Gate)
        {
            if (_ready)
            {
                return true;
            }
            if (_unavailable)
            {
                return false;
            }
            try
            {
                if (!TryLoadDriver(out var detail))
                {
                    _unavailable = true;
                    if (!_logged)
                    {
                        _logged = true;
                        Logger.WriteLine("[fan] 厂商 EC 通道不可用：" + detail);
                    }
                    return false;
                }
                _ready = true;
                Logger.WriteLine("[fan] 厂商 EC 通道已就绪（服务=" + _loadedService + "）");
                return true;
            }
            catch (Exception ex)
            {
                // An exception marks the channel unavailable, the same as a plain failure.
                _unavailable = true;
                Logger.WriteLine("[fan] 厂商 EC 通道初始化异常：" + ex.GetType().Name + " " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>只读：经厂商驱动 index 窗口读一个 EC 字节（仅白名单地址 + EC 事务互斥）。</summary>
    internal static bool TryReadByte(int address, out byte value)
    {
        value = 0;
        // The address check runs before EnsureReady, so a rejected address never causes the driver
        // to load.
        if (!IsReadAllowed(address))
        {
            return false;
        }
        if (!EnsureReady())
        {
            return false;
        }
        byte result = 0;
        // Order inside the transaction: select the window address, switch to access mode (0x12 on
        // 0x2E), then move the data byte on 0x2F.
        bool ok = WithEcTransaction(() =>
        {
            if (!SelectWindow(address))
            {
                return false;
            }
            if (!WritePort(EcIndexHighPort, EcWindowAccess))
            {
                return false;
            }
            if (!ReadPort(EcIndexLowPort, out var read))
            {
                return false;
            }
            result = read;
            return true;
        });
        // Stays 0 when any step fails.
        value = result;
        return ok;
    }

    /// <summary>写一个 EC 字节（仅白名单地址 + EC 事务互斥）。</summary>
    internal static bool TryWriteByte(int address, byte value)
    {
        if (!IsAllowed(address))
        {
            return false;
        }
        if (!EnsureReady())
        {
            return false;
        }
        return WithEcTransaction(() => SelectWindow(address)
            && WritePort(EcIndexHighPort, EcWindowAccess)
            && WritePort(EcIndexLowPort, value));
    }

    /// <summary>
    /// EC RAM 写保护解锁：置位 0x1060 bit7。门禁 = EC 身份字节 0x2000 == 0x55。
    /// 返回 true 表示 0x1060 已处于解锁（bit7=1）态，false 表示跳过/失败。
    /// 解锁成功后不再重复写。
    /// </summary>
    internal static bool TryUnlockEcRam(out string note)
    {
        if (_unlockDone)
        {
            note = _unlockNote;
            return true;
        }
        // The identity byte gates the write: only 0x55 proceeds.
        if (!TryReadByte(EcChipIdAddress, out var chipId))
        {
            note = _unlockNote = "读 0x" + EcChipIdAddress.ToString("X4") + " 失败";
            return false;
        }
        if (chipId != EcChipIdExpected)
        {
            note = _unlockNote = "EC 身份=0x" + chipId.ToString("X2") + "（≠0x55）⇒ 不解锁";
            return false;
        }
        if (!TryReadByte(EcUnlockAddress, out var before))
        {
            note = _unlockNote = "读 0x" + EcUnlockAddress.ToString("X4") + " 失败";
            return false;
        }
        // Bit 7 is already set, so nothing is written and the result is cached.
        if ((before & 0x80) != 0)
        {
            _unlockDone = true;
            note = _unlockNote = "0x1060=0x" + before.ToString("X2") + " ⇒ 已解锁，无需写";
            return true;
        }
        // Only bit 7 is added and the other bits are kept, e.g. 0x20 becomes 0xA0.
        var want = (byte)(before | 0x80);
        var wrote = WithEcTransaction(() => SelectWindow(EcUnlockAddress)
            && WritePort(EcIndexHighPort, EcWindowAccess)
            && WritePort(EcIndexLowPort, want));
        // Success needs a fresh read-back with bit 7 set. A write that reports ok but does not
        // stick returns false and is tried again on the next call.
        var success = wrote
            && TryReadByte(EcUnlockAddress, out var after)
            && (after & 0x80) != 0;
        _unlockDone = success;
        note = _unlockNote = "0x1060 0x" + before.ToString("X2") + " → 0x" + want.ToString("X2") + "（写=" + (wrote ? "ok" : "失败") + " · 回读bit7=" + (success ? "1" : "0") + "）";
        return success;
    }

    /// <summary>
    /// EC index 事务使用与厂商 SDK 同名的 Global\Access_EC 互斥量，
    /// 避免选址序列与其它程序的 EC 访问交叉。取锁超时即跳过本次事务。
    /// </summary>
    private static bool WithEcTransaction(Func<bool> body)
    {
        lock (Gate)
        {
            Mutex? mutex = null;
            bool held = false;
            try
            {
                // Opening by this global name shares the mutex with other programs, so their EC
                // sequences cannot interleave with a window selection here.
                mutex = new Mutex(false, EcMutexName);
                try
                {
                    // Waits at most 500 ms. On timeout the transaction is skipped and surfaces as
                    // a failed read or write.
                    held = mutex.WaitOne(500);
                }
                catch (AbandonedMutexException)
                {
                    // AbandonedMutexException means this thread now owns the mutex, so it counts
                    // as acquired.
                    held = true;
                }
                if (!held)
                {
                    Logger.WriteLineIfChanged(
                        "vendor-ec-busy",
                        "[fan] 厂商EC 通道忙（未取到 EC 事务锁），本次跳过");
                    return false;
                }
                return body();
            }
            catch (Exception ex)
            {
                Logger.WriteLineIfChanged("vendor-ec-mutex", "[fan] 厂商EC 事务失败：" + ex.GetType().Name + " " + ex.Message);
                return false;
            }
            finally
            {
                // Released only when owned, because releasing an unowned mutex throws. Disposed in
                // every case.
                if (held && mutex is not null)
                {
                    try { mutex.ReleaseMutex(); }
                    catch { /* 忽略 */ }
                }
                mutex?.Dispose();
            }
        }
    }

    /// <summary>供上层重置不可用标记，以便再次尝试加载。</summary>
    internal static void ResetAvailability()
    {
        lock (Gate)
        {
            _unavailable = false;
        }
    }

    /// <summary>卸载驱动、停止服务（应用退出时调用，避免残留内核服务）。</summary>
    internal static void Shutdown()
    {
        lock (Gate)
        {
            try
            {
                // The shutdown export is optional, so this may be null.
                _shutdown?.Invoke();
            }
            catch
            {
                // 已关闭/未初始化
            }
            _ready = false;
            _initialize = null;
            _shutdown = null;
            _getPort = null;
            _setPort = null;
            if (_dll != nint.Zero)
            {
                try
                {
                    FreeLibrary(_dll);
                }
                catch
                {
                    // ignore
                }
                _dll = nint.Zero;
            }
            // The service is stopped and deleted only if this process created it. A pre-existing
            // service stays installed.
            if (_loadedService.Length > 0 && _serviceCreated)
            {
                try
                {
                    UnloadService(_loadedService);
                }
                catch
                {
                    // ignore
                }
                _loadedService = string.Empty;
            }
        }
    }

    /// <summary>只读探针：读 0xB20（2848）等白名单寄存器，验证端口序列通道。</summary>
    internal static string RunReadOnlyProbe()
    {
        var sb = new System.Text.StringBuilder();
        var ready = EnsureReady();
        sb.Append("厂商EC通道=").Append(ready ? "可用" : "不可用");
        if (ready)
        {
            var b20 = TryReadByte(0x0B20, out var v0);
            sb.Append(" · 0xB20=").Append(Format(b20, v0));
            var c83c = TryReadByte(0xC83C, out var v1);
            sb.Append(" · 0xC83C=").Append(Format(c83c, v1));
            var c83d = TryReadByte(0xC83D, out var v2);
            sb.Append(" · 0xC83D=").Append(Format(c83d, v2));
        }
        // Always ends with Shutdown, so IsReady is false afterwards and the next access loads the
        // driver again.
        Shutdown();
        return sb.ToString();
    }

    private static string Format(bool read, byte value)
    {
        return read ? ("0x" + value.ToString("X2")) : "读不到";
    }

    private static bool SelectWindow(int address)
    {
        // e.g. 0xC83C: selector 0x11 then high byte 0xC8, then selector 0x10 then low byte 0x3C,
        // with selectors on 0x2E and data on 0x2F.
        var high = (byte)((address >> 8) & 0xFF);
        var low = (byte)(address & 0xFF);
        return WritePort(EcIndexHighPort, EcWindowSelectHigh)
            && WritePort(EcIndexLowPort, high)
            && WritePort(EcIndexHighPort, EcWindowSelectLow)
            && WritePort(EcIndexLowPort, low);
    }

    private static bool ReadPort(int port, out byte value)
    {
        byte buffer = 0;
        // Fails without calling into the DLL when the export is not bound.
        var ok = _getPort is not null && _getPort((ushort)port, ref buffer, 1);
        value = buffer;
        return ok;
    }

    private static bool WritePort(int port, byte value)
    {
        return _setPort is not null && _setPort((ushort)port, value, 1);
    }

    /// <summary>把嵌入的驱动释放到 ProgramData 下的目录。</summary>
    private static string? ExtractEmbeddedDriver()
    {
        try
        {
            var baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "CalleVel", "driver", "bld");
            Directory.CreateDirectory(baseDir);
            // The embedded pair is always written under the legacy file names.
            var sys = Path.Combine(baseDir, "bldring64.sys");
            var dll = Path.Combine(baseDir, LegacyDllName);
            if (!ExtractResource("Drivers.bldring64.sys", sys)
                || !ExtractResource("Drivers.Bldring64.dll", dll))
            {
                return null;
            }
            return baseDir;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[fan] 驱动释放失败：" + ex.GetType().Name + " " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 把嵌入资源释放到 targetPath。已存在且 SHA256 一致则跳过；
    /// 不一致则先写 .tmp 再 Move 覆盖。
    /// </summary>
    private static bool ExtractResource(string resourceName, string targetPath)
    {
        using var stream = typeof(ObtazaVendorEc).Assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            return false;
        }
        // Hashing consumes the stream, so it is rewound before the copy below.
        var expected = System.Security.Cryptography.SHA256.HashData(stream);
        stream.Position = 0;
        if (File.Exists(targetPath))
        {
            try
            {
                using var existing = File.OpenRead(targetPath);
                var actual = System.Security.Cryptography.SHA256.HashData(existing);
                if (expected.SequenceEqual(actual))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("[fan] 驱动指纹校验失败（将重新释放）：" + ex.GetType().Name);
            }
        }
        // Copying to .tmp and then moving over the target means an interrupted copy leaves only
        // the .tmp file, never a partial target.
        var tmp = targetPath + ".tmp";
        using (var fs = File.Create(tmp))
        {
            stream.CopyTo(fs);
        }
        File.Move(tmp, targetPath, overwrite: true);
        return true;
    }

    private static bool TryLoadDriver(out string detail)
    {
        detail = string.Empty;
        var myDir = AppContext.BaseDirectory;
        var embeddedDir = ExtractEmbeddedDriver();
        // Search order: the extracted embedded driver first, then the bundled folders. An empty
        // entry (extraction failed) is skipped.
        var searchDirs = new[]
        {
            embeddedDir ?? string.Empty,
            Path.Combine(myDir, "Drivers", "Blding"),
            myDir,
            Path.Combine(myDir, "GCU", "payload", "1020", "UniwillService", "MyControlCenter")
        };

        string? dllPath = null;
        string? sysPath = null;
        var dllName = DllName;
        foreach (var dir in searchDirs)
        {
            if (string.IsNullOrEmpty(dir))
            {
                continue;
            }
            var candidateDll = Path.Combine(dir, DllName);
            var candidateSys = Path.Combine(dir, "JiaoLongDriver64.sys");
            // Within each directory the new-name pair wins over the legacy pair. The embedded
            // directory is checked only for the legacy pair.
            if (dir != embeddedDir && File.Exists(candidateDll) && File.Exists(candidateSys))
            {
                dllPath = candidateDll;
                sysPath = candidateSys;
                break;
            }
            var legacyDll = Path.Combine(dir, LegacyDllName);
            var legacySys = Path.Combine(dir, "bldring64.sys");
            if (File.Exists(legacyDll) && File.Exists(legacySys))
            {
                dllPath = legacyDll;
                sysPath = legacySys;
                dllName = LegacyDllName;
                break;
            }
        }
        if (dllPath is null || sysPath is null)
        {
            detail = "未找到厂商驱动文件（JiaoLongDriver64.dll/.sys 或 Bldring64.dll/bldring64.sys）";
            return false;
        }

        // The service name follows whichever DLL name matched.
        var service = dllName == DllName ? ServiceName : LegacyServiceName;
        if (!LoadService(service, sysPath, out var serviceDetail, out var created))
        {
            detail = "驱动服务启动失败：" + serviceDetail;
            return false;
        }
        // Recorded before LoadLibrary so Shutdown can remove the service. Every later failure path
        // below clears the name again.
        _loadedService = service;
        _serviceCreated = created;

        _dll = LoadLibrary(dllPath);
        if (_dll == nint.Zero)
        {
            detail = "驱动 DLL 加载失败（错误码 " + Marshal.GetLastWin32Error().ToString() + "）";
            if (created)
            {
                UnloadService(service);
            }
            _loadedService = string.Empty;
            return false;
        }

        var initPtr = GetProcAddress(_dll, "InitializeBldring");
        var shutPtr = GetProcAddress(_dll, "ShutdownBldring"); // 可选：部分版本无此导出
        var getPtr = GetProcAddress(_dll, "GetBLDPortVal");
        var setPtr = GetProcAddress(_dll, "SetBLDPortVal");
        // The shutdown export is not required. The other three are.
        if (initPtr == nint.Zero || getPtr == nint.Zero || setPtr == nint.Zero)
        {
            detail = "驱动 DLL 缺少导出函数（InitializeBldring/GetBLDPortVal/SetBLDPortVal）";
            FreeLibrary(_dll);
            _dll = nint.Zero;
            if (created)
            {
                UnloadService(service);
            }
            _loadedService = string.Empty;
            return false;
        }

        _initialize = Marshal.GetDelegateForFunctionPointer<InitializeBldringDelegate>(initPtr);
        _getPort = Marshal.GetDelegateForFunctionPointer<GetPortValDelegate>(getPtr);
        _setPort = Marshal.GetDelegateForFunctionPointer<SetPortValDelegate>(setPtr);
        if (shutPtr != nint.Zero)
        {
            _shutdown = Marshal.GetDelegateForFunctionPointer<ShutdownBldringDelegate>(shutPtr);
        }

        // On init failure, Shutdown frees the DLL and removes the service if it was created here.
        if (!_initialize())
        {
            detail = "驱动 DLL 初始化返回失败";
            Shutdown();
            return false;
        }

        return true;
    }

    /// <summary>把驱动 .sys 注册为内核驱动服务并启动（等价 sc create + sc start）。</summary>
    private static bool LoadService(string serviceName, string sysPath, out string detail, out bool created)
    {
        detail = string.Empty;
        created = false;
        var scm = OpenSCManager(null, null, ScManagerAllAccess);
        if (scm == nint.Zero)
        {
            detail = "打开服务管理器失败（需要管理员权限）";
            return false;
        }
        try
        {
            // For an existing service only the start type changes, and that result is ignored. Its
            // binary path is left as it is, so sysPath is used only when creating.
            var svc = OpenService(scm, serviceName, ServiceAllAccess);
            if (svc != nint.Zero)
            {
                // 服务已存在：改为按需启动，其余配置不变，避免残留标 disabled。
                ChangeServiceConfig(svc, ServiceNoChange, ServiceDemandStart, ServiceNoChange,
                    null, null, nint.Zero, null, null, null, null);
            }
            else
            {
                svc = CreateService(scm, serviceName, serviceName, ServiceAllAccess,
                    ServiceKernelDriver, ServiceDemandStart, ServiceErrorNormal,
                    sysPath, null, nint.Zero, null, null, null, null);
                if (svc == nint.Zero)
                {
                    detail = "创建设备服务失败（错误码 " + Marshal.GetLastWin32Error().ToString() + "）";
                    return false;
                }
                // Only a service created here is later deleted by Shutdown.
                created = true;
            }
            try
            {
                if (StartService(svc, 0, nint.Zero))
                {
                    return true;
                }
                var err = Marshal.GetLastWin32Error();
                // A service that is already running counts as started.
                if (err == 1056) // ERROR_SERVICE_ALREADY_RUNNING
                {
                    return true;
                }
                if (err == 1275) // ERROR_DRIVER_BLOCKED
                {
                    detail = "驱动签名被拦截（Windows 内存完整性/驱动签名策略），需先关闭该项或改用其它通道";
                    return false;
                }
                if (err == 577) // ERROR_INVALID_IMAGE_HASH
                {
                    detail = "驱动签名无效或已被系统撤销（关闭内存完整性后再试，或改用 PawnIO）";
                    return false;
                }
                if (err == 5) // ERROR_ACCESS_DENIED
                {
                    detail = "启动驱动服务被拒绝访问（需要管理员权限）";
                    return false;
                }
                if (err == 1073) // ERROR_SERVICE_EXISTS
                {
                    detail = "驱动服务已存在但无法启动（可能被其它程序占用）";
                    return false;
                }
                if (err == 1058) // ERROR_SERVICE_DISABLED
                {
                    detail = "驱动服务被系统禁用";
                    return false;
                }
                detail = "启动驱动服务失败（错误码 " + err.ToString() + "）";
                return false;
            }
            finally
            {
                CloseServiceHandle(svc);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    /// <summary>停止并删除驱动服务。</summary>
    private static void UnloadService(string serviceName)
    {
        var scm = OpenSCManager(null, null, ScManagerAllAccess);
        if (scm == nint.Zero)
        {
            return;
        }
        try
        {
            var svc = OpenService(scm, serviceName, ServiceAllAccess);
            if (svc == nint.Zero)
            {
                return;
            }
            try
            {
                ServiceStatus status = default;
                // Stop and delete results are ignored. Deletion is attempted even when the stop
                // fails.
                ControlService(svc, ServiceControlStop, ref status);
                DeleteService(svc);
            }
            finally
            {
                CloseServiceHandle(svc);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }
}
