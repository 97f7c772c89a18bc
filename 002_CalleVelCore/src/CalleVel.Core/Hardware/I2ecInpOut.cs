using System.IO;
using System.Runtime.InteropServices;

namespace CalleVel.Hardware;

/// <summary>经 inpoutx64 端口 I/O（0x681/0x682 选址、0x683 数据）或 ACPI 驱动通道访问 EC。</summary>
internal static class I2ecInpOut
{
    /// <summary>
    /// Gate serializes initialization and every port access within this process. The lock file
    /// below covers other processes.
    /// </summary>
    private static readonly object Gate = new();
    // inpoutx64.dll 搜索目录：程序目录、System32。
    private static readonly string[] DllSearchDirs =
    [
        AppContext.BaseDirectory,
        Environment.GetFolderPath(Environment.SpecialFolder.System)
    ];
    private static string _initDetail = "(未初始化)";
    private static string _dllPath = string.Empty;
    private const short PortAddrHigh = 0x681;
    private const short PortAddrLow = 0x682;
    private const short PortData = 0x683;
    /// <summary>
    /// Holds the open lock file for one EC access. It is non-null only between TryEnterEcMutex and
    /// ExitEcMutex.
    /// </summary>
    private static FileStream? _ecLockStream;
    private static bool? _acpiAvailable;

    /// <summary>I2EC 初始化/驱动探测诊断。</summary>
    internal static string InitDetail => _initDetail;

    /// <summary>端口 I/O 是否可用（inpoutx64 已加载且驱动已打开）；未初始化时会尝试初始化。</summary>
    internal static bool CanUsePortIo(out string detail) => EnsureInitialized(out detail);

    /// <summary>ACPI 驱动通道是否可用（试读一次，结果缓存）。</summary>
    internal static bool AcpiDriverAvailable()
    {
        // The first probe result is kept for the life of the process. ResetInitialization does not
        // clear it.
        if (_acpiAvailable is bool cached)
            return cached;
        // Probes two addresses. Either read succeeding marks the channel available.
        bool available = AcpiDriverEc.TryReadByte(0x683, out _) || AcpiDriverEc.TryReadByte(0xF20, out _);
        _acpiAvailable = available;
        return available;
    }

    /// <summary>直接读 I/O 端口。</summary>
    internal static bool TryReadPort(short port, out byte value)
    {
        value = 0;
        try
        {
            if (!EnsureInitialized(out _))
                return false;
            // Only the low byte of the int that Inp32 returns is kept.
            value = (byte)(_inp32!(port) & 0xFF);
            return true;
        }
        catch { return false; }
    }

    /// <summary>直接写 I/O 端口。</summary>
    internal static bool TryWritePort(short port, byte value)
    {
        try
        {
            if (!EnsureInitialized(out _))
                return false;
            _out32!(port, value);
            return true;
        }
        catch { return false; }
    }


    private static string EcLockPath()
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "L-Welvolin");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "i2ec.lock");
    }

    /// <summary>
    /// Cross-process lock: opening the file with FileShare.None throws IOException while another
    /// holder has it open. Retries every 1 ms for up to 500 ms. Access denied fails at once.
    /// </summary>
    private static bool TryEnterEcMutex(out bool held)
    {
        held = false;
        try
        {
            string path = EcLockPath();
            // TickCount64 is monotonic and does not wrap, so the 500 ms deadline holds across
            // clock changes.
            long deadline = Environment.TickCount64 + 500;
            while (true)
            {
                try
                {
                    // The stream stays open until ExitEcMutex disposes it, and closing it releases
                    // the lock.
                    _ecLockStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    held = true;
                    return true;
                }
                catch (IOException)
                {
                    if (Environment.TickCount64 >= deadline)
                        return false;
                    Thread.Sleep(1);
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }
        catch
        {
            return false;
        }
    }

    private static void ExitEcMutex(bool held)
    {
        // When held is false this caller never opened the stream, so there is nothing to release.
        if (!held) return;
        try { _ecLockStream?.Dispose(); } catch { }
        _ecLockStream = null;
    }

    /// <summary>
    /// DelayAfterMs is capped at 200 ms when TryWriteEcSequence applies it.
    /// </summary>
    internal readonly record struct I2ecWriteStep(int Address, int Value, int DelayAfterMs = 0);
    internal readonly record struct I2ecVerifyStep(int Address, int Expected);


    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int Inp32Delegate(short port);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void Out32Delegate(short port, int value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int IsInpOutDriverOpenDelegate();

    private static bool _initialized;
    private static bool _available;
    private static IntPtr _dll;
    private static Inp32Delegate? _inp32;
    private static Out32Delegate? _out32;
    private static IsInpOutDriverOpenDelegate? _isOpen;

    /// <summary>
    /// 试加载 inpoutx64.dll 并解析 Inp32/Out32：先按库名加载，再查 <see cref="DllSearchDirs"/>。
    /// 只尝试一次，结果被缓存（<see cref="ResetInitialization"/> 可重置）。
    /// </summary>
    private static bool EnsureInitialized(out string detail)
    {
        lock (Gate)
        {
            if (_initialized)
            {
                detail = _initDetail;
                return _available;
            }
            // This is set before the attempt, so a failed load is not retried until
            // ResetInitialization. Later calls return the cached _available and _initDetail.
            _initialized = true;

            try
            {
                if (!TryLoadDll(out _dll, out string loadDetail))
                {
                    _initDetail = "inpoutx64.dll 未找到/未安装：" + loadDetail;
                    detail = _initDetail;
                    return false;
                }

                if (!TryGetExport(_dll, "Inp32", out _inp32)
                    || !TryGetExport(_dll, "Out32", out _out32))
                {
                    _initDetail = "inpoutx64.dll 缺少 Inp32/Out32 导出";
                    detail = _initDetail;
                    return false;
                }

                // IsInpOutDriverOpen is optional. When the export is absent, the driver is assumed
                // open.
                TryGetExport(_dll, "IsInpOutDriverOpen", out _isOpen);

                if (_isOpen is not null)
                {
                    int open = 0;
                    // A throwing check counts as driver not open.
                    try { open = _isOpen(); } catch { open = 0; }
                    if (open == 0)
                    {
                        _initDetail = "inpoutx64 驱动未安装/未加载（IsInpOutDriverOpen=0；需先安装 inpoutx64 签名驱动）";
                        detail = _initDetail;
                        return false;
                    }
                }

                _available = true;
                _initDetail = "inpoutx64 可用（" + _dllPath + "）";
                detail = _initDetail;
                Logger.WriteLine("[i2ec] " + _initDetail);
                return true;
            }
            catch (Exception ex)
            {
                _initDetail = "初始化异常：" + ex.GetType().Name + " " + ex.Message;
                detail = _initDetail;
                return false;
            }
        }
    }

    /// <summary>
    /// Only the port I/O state is cleared. The cached ACPI probe result stays, and _dll and the
    /// delegates are overwritten on the next initialization.
    /// </summary>
    internal static void ResetInitialization()
    {
        lock (Gate)
        {
            _initialized = false;
            _available = false;
            _initDetail = "(重新初始化)";
        }
    }

    private static bool TryLoadDll(out IntPtr handle, out string detail)
    {
        // Bare names come first so the loader's default search order is tried before the explicit
        // directories.
        foreach (string c in new[] { "inpoutx64.dll", "inpoutx64" })
        {
            if (NativeLibrary.TryLoad(c, out handle))
            {
                detail = c;
                _dllPath = c;
                return true;
            }
        }

        // 程序目录、System32。
        foreach (string dir in DllSearchDirs)
        {
            try
            {
                // GetFolderPath can return an empty string, which would make Path.Combine yield a
                // relative path.
                if (string.IsNullOrWhiteSpace(dir)) continue;
                string full = Path.Combine(dir, "inpoutx64.dll");
                if (!File.Exists(full)) continue;
                if (NativeLibrary.TryLoad(full, out handle))
                {
                    detail = full;
                    _dllPath = full;
                    return true;
                }
            }
            catch { continue; }
        }

        handle = IntPtr.Zero;
        detail = "尝试系统目录/程序目录均失败（Windows 不自带该驱动，需要安装 inpoutx64）";
        return false;
    }

    private static bool TryGetExport<T>(IntPtr dll, string name, out T? del)
        where T : Delegate
    {
        del = null;
        try
        {
            if (!NativeLibrary.TryGetExport(dll, name, out IntPtr p) || p == IntPtr.Zero)
                return false;

            del = Marshal.GetDelegateForFunctionPointer<T>(p);
            return true;
        }
        catch { return false; }
    }

    /// <summary>把 EC 地址的高、低字节分别写入地址端口。</summary>
    private static bool SelectAddress(int address)
    {
        // Example: address 0x0F20 writes 0x0F to 0x681 and 0x20 to 0x682, then the byte moves
        // through 0x683.
        _out32(PortAddrHigh, (address >> 8) & 0xFF);
        _out32(PortAddrLow, address & 0xFF);
        return true;
    }

    private static int ReadByte(int address)
    {
        if (_out32 is null || _inp32 is null)
            throw new InvalidOperationException("端口读通道未初始化（inpoutx64.dll 不可用）");
        SelectAddress(address);
        // The address is selected anew on every access, so selection and data transfer must stay
        // inside the same lock.
        return _inp32(PortData) & 0xFF;
    }

    private static void WriteByte(int address, int value)
    {
        if (_out32 is null)
            throw new InvalidOperationException("端口写通道未初始化（inpoutx64.dll 不可用）");
        SelectAddress(address);
        _out32(PortData, value & 0xFF);
    }

    /// <summary>端口 I/O 或 ACPI 驱动通道任一可用即为可用。</summary>
    internal static bool IsAvailable
    {
        get
        {
            return EnsureInitialized(out _) || AcpiDriverAvailable();
        }
    }

    /// <summary>
    /// 读 EC 单字节。ACPI 驱动通道可用 → ACPI 直读；否则走端口 I/O。
    /// </summary>
    internal static bool TryReadEcByte(int address, out int value, out string detail)
    {
        value = -1;
        // ACPI wins whenever its probe succeeded. This path takes neither Gate nor the lock file.
        if (AcpiDriverAvailable())
        {
            if (AcpiDriverEc.TryReadByte(address, out byte acpisByte))
            {
                value = acpisByte;
                detail = "ACPI 驱动直读（EC RAM 地址）";
                return true;
            }
            detail = "ACPI 驱动读失败（EC RAM 地址 0x" + address.ToString("X") + "）";
            return false;
        }
        // ACPI 不可用 → 端口 I/O 通道（EC 互斥锁只用于端口路径）
        if (!EnsureInitialized(out detail) && !AcpiDriverAvailable())
            return false;
        lock (Gate)
        {
            // Gate is held while waiting for the file lock, so other threads here block for up to
            // the same 500 ms.
            if (!TryEnterEcMutex(out bool held))
            {
                detail = "I2EC 忙（等待全局互斥体超时）";
                return false;
            }
            try
            {
                value = ReadByte(address);
                detail = "ok";
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + " " + ex.Message;
                return false;
            }
            finally
            {
                ExitEcMutex(held);
            }
        }
    }

    /// <summary>
    /// 按地址写入 EC 单字节。ACPI 可用 → ACPI 直写；否则端口 I/O 经 EC 互斥锁写入并回读校验。
    /// </summary>
    internal static bool TryWriteEcByte(int address, int value, out string detail)
    {
        detail = "";
        if (AcpiDriverAvailable())
        {
            if (AcpiDriverEc.TryWriteByte(address, value))
            {
                detail = "ACPI 驱动直写（EC RAM 地址）";
                return true;
            }
            detail = "ACPI 驱动写失败（EC RAM 地址 0x" + address.ToString("X") + "）";
            return false;
        }
        if (!EnsureInitialized(out detail) && !AcpiDriverAvailable())
            return false;
        lock (Gate)
        {
            if (!TryEnterEcMutex(out bool held))
            {
                detail = "I2EC 忙（等待全局互斥体超时）";
                return false;
            }
            try
            {
                // The read-back runs under the same locks, so no other writer can interleave. A
                // mismatch reports failure, but the written byte is not undone.
                WriteByte(address, value & 0xFF);
                int read = ReadByte(address);
                if (read != (value & 0xFF))
                {
                    detail = "回读不一致：写 0x" + (value & 0xFF).ToString("X2") + " / 读 0x" + read.ToString("X2");
                    return false;
                }
                detail = "ok";
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + " " + ex.Message;
                return false;
            }
            finally
            {
                ExitEcMutex(held);
            }
        }
    }

    /// <summary>
    /// 在一次持锁内按序写入多个 EC 字节，之后按 <paramref name="verifySteps"/> 回读验证。
    /// 端口 I/O 不可用时改走 ACPI 驱动通道。<paramref name="verifySteps"/> 为空则跳过回读验证。
    /// </summary>
    internal static bool TryWriteEcSequence(
        IReadOnlyList<I2ecWriteStep> steps,
        IReadOnlyList<I2ecVerifyStep>? verifySteps,
        out string detail)
    {
        detail = "";
        if (steps is null || steps.Count == 0)
        {
            detail = "空写序列";
            return false;
        }
        // The priority is the reverse of the single-byte calls: port I/O is preferred, and ACPI is
        // used only when port initialization fails. The lock file is taken on both paths.
        bool useAcpi = false;
        if (!EnsureInitialized(out detail))
        {
            if (!AcpiDriverAvailable())
                return false;
            useAcpi = true;
        }
        lock (Gate)
        {
            if (!TryEnterEcMutex(out bool held))
            {
                detail = "I2EC 忙（等待全局互斥体超时）";
                return false;
            }
            try
            {
                // Steps run in list order. A failure stops the sequence and leaves earlier writes
                // applied.
                foreach (I2ecWriteStep step in steps)
                {
                    if (useAcpi)
                    {
                        if (!AcpiDriverEc.TryWriteByte(step.Address, step.Value & 0xFF))
                        {
                            detail = "ACPI 驱动写失败（EC RAM 地址 0x" + step.Address.ToString("X") + "）";
                            return false;
                        }
                    }
                    else
                    {
                        WriteByte(step.Address, step.Value & 0xFF);
                    }
                    // 写后延时（上限 200ms）。
                    if (step.DelayAfterMs > 0)
                        Thread.Sleep(Math.Min(step.DelayAfterMs, 200));
                }

                // Verification runs only after all writes and delays have finished.
                if (verifySteps is not null)
                {
                    foreach (I2ecVerifyStep v in verifySteps)
                    {
                        int read;
                        if (useAcpi)
                        {
                            if (!AcpiDriverEc.TryReadByte(v.Address, out byte b))
                            { detail = "回读失败（ACPI 通道 0x" + v.Address.ToString("X4") + "）"; return false; }
                            read = b;
                        }
                        else
                        {
                            read = ReadByte(v.Address);
                        }
                        // Only the low byte of Expected is compared. Example: Expected 0x1A5 is
                        // checked against 0xA5.
                        if (read != (v.Expected & 0xFF))
                        {
                            detail = "回读不一致 0x" + v.Address.ToString("X4")
                                + "：写 0x" + (v.Expected & 0xFF).ToString("X2")
                                + " / 读 0x" + read.ToString("X2");
                            return false;
                        }
                    }
                }

                detail = "ok";
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + " " + ex.Message;
                return false;
            }
            finally
            {
                ExitEcMutex(held);
            }
        }
    }
}
