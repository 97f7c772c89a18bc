using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CalleVel.Hardware;

/// <summary>PnP（即插即用）摄像头控制：走 SetupAPI.DIF_PROPERTYCHANGE + CM_Get_DevNode_Status，
/// 在硬件层启用/禁用摄像头；以 Global 范围写入的切换是持久的，重启后保持用户上一次的意图。
///
/// 本类只暴露「枚举」「启用」「禁用」三个能力，不负责 UI；
/// 所有 Win32 错误码、设备名字都会在 `detail` 字段里返回给调用方，方便上层把失败原因
/// 写进诊断日志而不丢原始信号。</summary>
internal static class CameraPnpControl
{
    /// <summary>ERROR_ACCESS_DENIED：非管理员调用 SetupAPI 写操作时返回的错误码</summary>
    private const int ErrorAccessDenied = 5;

    /// <summary>CR_SUCCESS：CM_Get_DevNode_Status 的成功返回码，非 0 时不读取 problem code</summary>
    private const int CrSuccess = 0;

    /// <summary>DIGCF_PRESENT：只列真正插着的设备</summary>
    private const uint DigcfPresent = 2;
    /// <summary>SPDRP_DEVICEDESC：硬件原始描述（例如 "Integrated Camera"）</summary>
    private const uint SpdrpDeviceDesc = 0;
    /// <summary>SPDRP_CLASS：SetupAPI 归类标签</summary>
    private const uint SpdrpClass = 7;
    /// <summary>SPDRP_CONFIGFLAGS：第 0 位（CONFIGFLAG_DISABLED）就是禁用位，叠加在 problem code 上</summary>
    private const uint SpdrpConfigFlags = 10;
    /// <summary>SPDRP_FRIENDLYNAME：用户可见名字（"Camera" / "Intel(R) RealSense(TM) Depth Camera"）</summary>
    private const uint SpdrpFriendlyName = 12;
    /// <summary>CONFIGFLAG_DISABLED：SPDRP_CONFIGFLAGS 里的禁用位，值 0x1</summary>
    private const uint ConfigFlagDisabled = 0x00000001;

    /// <summary>DIF_PROPERTYCHANGE：请求更改设备状态（启用/禁用）</summary>
    private const uint DifPropertyChange = 0x00000012;
    /// <summary>DICS_ENABLE：激活设备</summary>
    private const uint DicsEnable = 0x00000001;
    /// <summary>DICS_DISABLE：停用设备</summary>
    private const uint DicsDisable = 0x00000002;
    /// <summary>DICS_FLAG_GLOBAL：对整台机器的所有配置文件生效（持久化）</summary>
    private const uint DicsFlagGlobal = 0x00000001;
    /// <summary>DICS_FLAG_CONFIGSPECIFIC：只对当前硬件配置文件生效</summary>
    private const uint DicsFlagConfigSpecific = 0x00000002;

    /// <summary>CM_PROB_DISABLED：设备被禁用时的 problem code</summary>
    private const uint CmProbDisabled = 0x00000016;

    /// <summary>读取缓存的有效期：15s 内的非强制读取直接复用上次枚举结果。</summary>
    private const int CacheTtlMs = 15000;

    /// <summary>Camera 类 + Image 类（它们的 Win32 GUID 是两条明确的公开常量）</summary>
    private static readonly Guid CameraClassGuid = new("ca3e7ab9-b4c3-4ae6-8251-579ef933890f");
    private static readonly Guid ImageClassGuid = new("6bdd1fc6-810f-11d0-bec7-08002be2092f");

    /// <summary>要枚举的设备类 GUID 及其对应的类名，设备自身类名为空时用后者兜底</summary>
    private static readonly Guid[] DeviceClassGuids = new[] { CameraClassGuid, ImageClassGuid };
    private static readonly string[] DeviceClassNames = new[] { "Camera", "Image" };

    /// <summary>就算落到 Image 类下也应当放行的**扫描/打印/传真**关键词（同时比对小写和原文）</summary>
    private static readonly string[] ScannerPrinterKeywords = new[]
    {
        "scanner", "scan ", "扫描", "扫描仪",
        "printer", "打印机", "fax", "传真",
        "adf", "imaging",
    };

    /// <summary>虚拟或第三方摄像头：它们没有物理硬件，禁用它们对用户无意义，
    /// 这里直接跳过，免得关掉正在使用的 OBS / virtual cam。</summary>
    private static readonly string[] VirtualCameraKeywords = new[]
    {
        "virtual", "虚拟", "obs", "snap camera", "manycam",
        "nvidia broadcast", "e2esoft", "vcam", "droidcam",
    };

    /// <summary>Windows Hello / 红外摄像头：这些设备承载生物识别链路，PnP 切停它们可能会
    /// 让整台机器的登录/锁屏解锁失效。</summary>
    private static readonly string[] IrHelloKeywords = new[]
    {
        "infrared", "红外", "ir camera", "ir webcam",
        "windows hello", "hello face",
    };

    /// <summary>INVALID_HANDLE_VALUE（-1）：SetupDiGetClassDevs 失败时的返回值</summary>
    private static readonly IntPtr InvalidHandleValue = new(-1);

    /// <summary>枚举与启用/禁用必须保持互斥，硬件状态切换不支持以并发方式制造竞态。</summary>
    private static readonly object Gate = new();
    private static List<CameraDeviceInfo>? _cache;
    private static long _cacheAtMs;
    private static int _hasCameraProbed;
    private static bool _hasCameraCached;
    private static string _cacheDetail = string.Empty;

    /// <summary>SetupDiGetClassDevs：gets a DevInfo handle for every device installed of the specified class (and enumerator).
    /// MSDN: https://learn.microsoft.com/en-us/windows-hardware/drivers/install/setupdigetclassdevsa</summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(
        ref Guid classGuid,
        string? enumerator,
        IntPtr hwndParent,
        uint flags);

    /// <summary>SetupDiEnumDeviceInfo：enumerates the DevInfo set of devices for a given class.
    /// MSDN: https://learn.microsoft.com/en-us/windows-hardware/drivers/install/setupdienumdeviceinfo</summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        IntPtr deviceInfoSet,
        uint memberIndex,
        ref SpDevinfoData deviceInfoData);

    /// <summary>SetupDiGetDeviceRegistryProperty：retrieves the value of a device property from the registry.
    /// MSDN: https://learn.microsoft.com/en-us/windows-hardware/drivers/install/setupdigetdeviceregistrypropertyw</summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryProperty(
        IntPtr deviceInfoSet,
        ref SpDevinfoData deviceInfoData,
        uint property,
        out uint propertyRegDataType,
        byte[]? propertyBuffer,
        uint propertyBufferSize,
        out uint requiredSize);

    /// <summary>SetupDiSetClassInstallParams：sets the class install params (DevInfo Set + DevInfo Data + ClassInstallParams（Header + union）) of a device.
    /// MSDN: https://learn.microsoft.com/en-us/windows-hardware/drivers/install/setupdisetclassinstallparamsw</summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiSetClassInstallParamsW", SetLastError = true)]
    private static extern bool SetupDiSetClassInstallParams(
        IntPtr deviceInfoSet,
        ref SpDevinfoData deviceInfoData,
        ref SpPropChangeParams classInstallParams,
        uint classInstallParamsSize);

    /// <summary>SetupDiChangeState：调用已安装的类或设备协议会话所对应的 DIF_PROPERTYCHANGE 处理程序。
    /// MSDN: https://learn.microsoft.com/en-us/windows-hardware/drivers/install/setupdichangestate</summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiChangeState(
        IntPtr deviceInfoSet,
        ref SpDevinfoData deviceInfoData);

    /// <summary>SetupDiDestroyDeviceInfoList：deletes a DevInfo Set and frees all associated memory.
    /// MSDN: https://learn.microsoft.com/en-us/windows-hardware/drivers/install/setupdidestroydeviceinfolist</summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    /// <summary>CM_Get_DevNode_Status：reads the status of a device node and its associated problem code.
    /// MSDN: https://learn.microsoft.com/en-us/windows/win32/api/cfgmgr32/nf-cfgmgr32-cm_get_devnode_status</summary>
    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_DevNode_Status(
        out uint status,
        out uint problemNumber,
        uint devInst,
        uint flags);

    internal static void InvalidateCache()
    {
        try
        {
            _cache = null;
            _cacheAtMs = 0;
            _cacheDetail = string.Empty;
        }
        catch
        {
        }
    }

    internal static bool HasCamera
    {
        get
        {
            if (Volatile.Read(ref _hasCameraProbed) != 1)
            {
                return ProbeHasCamera();
            }

            return _hasCameraCached;
        }
    }

    internal static bool HasCameraCached
    {
        get
        {
            return Volatile.Read(ref _hasCameraProbed) == 1 && _hasCameraCached;
        }
    }

    internal static bool ProbeHasCamera()
    {
        try
        {
            var ok = TryReadDevices(forceRefresh: true, out var devices, out _) && devices.Count > 0;
            _hasCameraCached = ok;
            return ok;
        }
        catch (Exception)
        {
            _hasCameraCached = false;
            return false;
        }
        finally
        {
            Volatile.Write(ref _hasCameraProbed, 1);
        }
    }

    /// <summary>返回任意一个 Camera/Image 设备处于启用状态就算"启用"，和前端"隐私开关是否关掉摄像头"语义一致。</summary>
    internal static bool TryGetEnabled(out bool enabled, out string detail)
    {
        enabled = false;
        detail = string.Empty;
        try
        {
            if (!TryReadDevices(forceRefresh: false, out var devices, out var readDetail))
            {
                detail = readDetail;
                return false;
            }

            if (devices.Count == 0)
            {
                detail = "未找到可控制的摄像头设备";
                return false;
            }

            enabled = AnyEnabled(devices);
            detail = Describe(devices);
            return true;
        }
        catch (Exception ex)
        {
            detail = $"{ex.GetType().Name} {ex.Message}";
            return false;
        }
    }

    /// <summary>启用（true）或禁用（false）所有识别出的摄像头设备。写后回读确认时 `confirmed=true`，失败时
    /// `detail` 会把每个设备自己的 Win32 错误码也拼回来，方便直接诊断为什么没生效。</summary>
    internal static bool TrySetEnabled(bool enable, out bool confirmed, out string detail)
    {
        confirmed = false;
        detail = string.Empty;
        var action = enable ? "启用" : "禁用";
        try
        {
            if (!EnumerateRaw(
                applyChange: true, enableTarget: enable,
                devices: out var enumerated,
                changed: out var changed,
                applyErrors: out var applyErrors,
                accessDenied: out var accessDenied,
                detail: out var enumerateDetail))
            {
                detail = $"枚举失败：{enumerateDetail}";
                Logger.WriteLine($"[camera] ⚠️ 失败：PnP {action} 未执行 · {detail}");
                return false;
            }

            if (enumerated.Count == 0)
            {
                detail = "未找到可控制的摄像头设备";
                Logger.WriteLine($"[camera] ⚠️ 失败：PnP {action} 未执行 · {detail}");
                return false;
            }

            IReadOnlyList<CameraDeviceInfo> confirmedDevices = enumerated;
            var readBackDetail = Describe(enumerated);
            var readBackOk = false;
            for (var attempt = 0; attempt < 3; attempt++)
            {
                readBackOk = TryReadDevices(forceRefresh: true, out confirmedDevices, out readBackDetail);
                confirmed = readBackOk && MatchesTarget(enable, confirmedDevices);
                if (confirmed)
                {
                    break;
                }

                Thread.Sleep(150);
            }

            var applyDetail = applyErrors.Count > 0 ? $" · 写入失败={string.Join("；", applyErrors)}" : string.Empty;
            var accessDeniedTip = accessDenied ? " · 需要管理员（ERROR_ACCESS_DENIED=5）" : string.Empty;
            var readBackNote = readBackOk ? string.Empty : $" · 回读失败：{readBackDetail}";
            detail = $"changed={changed} 台 · 设备={Describe(confirmedDevices)}{applyDetail}{accessDeniedTip}{readBackNote}";
            Logger.WriteLine($"[camera] PnP {action} ⇒ ok={confirmed} · {detail}");
            if (!confirmed)
            {
                Logger.WriteLine($"[camera] ⚠️ 失败：PnP {action} 写后回读不一致（期望{(enable ? "至少一台启用" : "全部禁用")}）⇒ 界面将按真实状态回滚");
            }
            return confirmed;
        }
        catch (Exception ex)
        {
            detail = $"{ex.GetType().Name} {ex.Message}";
            Logger.WriteLine($"[camera] ⚠️ 失败：PnP {action} 异常 · {detail}");
            return false;
        }
    }

    /// <summary>给前端读取状态和写后回读用的统一入口：优先走 15s 缓存，forceRefresh 时读 fresh。</summary>
    private static bool TryReadDevices(
        bool forceRefresh,
        out IReadOnlyList<CameraDeviceInfo> devices,
        out string detail)
    {
        lock (Gate)
        {
            var now = Environment.TickCount64;
            if (!forceRefresh && _cache != null && now - _cacheAtMs <= CacheTtlMs)
            {
                devices = _cache;
                detail = _cacheDetail;
                return true;
            }

            var readOk = EnumerateRaw(
                applyChange: false, enableTarget: false,
                devices: out var raw,
                changed: out _,
                applyErrors: out _,
                accessDenied: out _,
                detail: out var readSummary);
            devices = raw;
            detail = readSummary;
            if (readOk)
            {
                _cache = raw;
                _cacheAtMs = now;
                _cacheDetail = readSummary;
            }
            else
            {
                _cache = null;
                _cacheDetail = readSummary;
            }
            return readOk;
        }
    }

    /// <summary>一次 SetupAPI 枚举：写请求（DIF_PROPERTYCHANGE）时 applyChange=true，
    /// changed 记录成功切换状态的设备数（已处于目标态的设备直接跳过不算数），applyErrors/ accessDenied 收集
    /// 每台设备落败的 Win32 错误码和是否需要管理员权限（这些是线上排障最关心的信号）。</summary>
    private static bool EnumerateRaw(
        bool applyChange,
        bool enableTarget,
        out List<CameraDeviceInfo> devices,
        out int changed,
        out List<string> applyErrors,
        out bool accessDenied,
        out string detail)
    {
        devices = new List<CameraDeviceInfo>();
        changed = 0;
        applyErrors = new List<string>();
        accessDenied = false;
        detail = string.Empty;
        var skipped = new List<string>();
        var queriedClasses = new List<string>();
        var classReadOk = 0;

        for (var i = 0; i < DeviceClassGuids.Length; i++)
        {
            var classGuid = DeviceClassGuids[i];
            var enumClassName = DeviceClassNames[i];
            var infoSet = SetupDiGetClassDevs(ref classGuid, null, IntPtr.Zero, DigcfPresent);
            if (infoSet == IntPtr.Zero || infoSet == InvalidHandleValue)
            {
                queriedClasses.Add($"{enumClassName} 类枚举失败（err={Marshal.GetLastWin32Error()}）");
                continue;
            }

            classReadOk++;
            try
            {
                uint member = 0;
                while (true)
                {
                    var deviceData = new SpDevinfoData
                    {
                        cbSize = (uint)Marshal.SizeOf<SpDevinfoData>()
                    };
                    if (!SetupDiEnumDeviceInfo(infoSet, member, ref deviceData))
                    {
                        break;
                    }

                    var friendly = ReadStringProperty(infoSet, ref deviceData, SpdrpFriendlyName);
                    var description = ReadStringProperty(infoSet, ref deviceData, SpdrpDeviceDesc);
                    var deviceClass = ReadStringProperty(infoSet, ref deviceData, SpdrpClass);
                    var name = friendly.Length == 0 ? description : friendly;
                    if (IsCameraDevice(enumClassName, deviceClass, name, description, skipped))
                    {
                        var disabled = IsDeviceDisabled(infoSet, ref deviceData, out var problemCode);
                        devices.Add(new CameraDeviceInfo(name, enumClassName, disabled, problemCode));

                        if (applyChange && disabled != !enableTarget)
                        {
                            // 设备当前状态已是目标态则跳过，保持幂等。
                            if (SetOneDeviceState(infoSet, ref deviceData, enableTarget, out var error, out var denied))
                            {
                                changed++;
                            }
                            else
                            {
                                applyErrors.Add($"{name}：{error}");
                                accessDenied = accessDenied || denied;
                            }
                        }
                    }
                    member++;
                }
            }
            catch (Exception ex)
            {
                queriedClasses.Add($"{enumClassName} 类枚举异常（{ex.GetType().Name}:{ex.Message}）");
            }
            finally
            {
                if (infoSet != IntPtr.Zero && infoSet != InvalidHandleValue)
                {
                    SetupDiDestroyDeviceInfoList(infoSet);
                }
            }
        }

        if (classReadOk == 0)
        {
            detail = string.Join("；", queriedClasses);
            return false;
        }

        var deviceSummary = devices.Count > 0 ? Describe(devices) : "未找到摄像头设备";
        var skippedNote = skipped.Count > 0 ? $" · 已跳过：{string.Join("；", skipped)}" : string.Empty;
        var queryNote = queriedClasses.Count > 0 ? $" · {string.Join("；", queriedClasses)}" : string.Empty;
        detail = deviceSummary + skippedNote + queryNote;
        return true;
    }

    /// <summary>识别一台 PnP 设备是不是真正的"摄像头"：收 Camera 类设备以及名字/描述像摄像头的设备，
    /// 并**拒掉**扫描/打印/传真/虚拟摄像头/Windows Hello 红外 这几类即使也在 Image 类下、但绝不能被关掉的设备。
    /// 这里用字符串匹配而不是 VID/PID 枚举，原因是 PnP ID 在不同 OEM 镜像之间没有统一规范。</summary>
    private static bool IsCameraDevice(string enumClassName, string deviceClass, string name, string desc, List<string> skipped)
    {
        var effectiveClass = deviceClass.Length > 0 ? deviceClass : enumClassName;
        var aggregated = (name.Length > 0 ? name : desc).Trim();
        if (aggregated.Length == 0)
        {
            return false;
        }

        var lower = aggregated.ToLowerInvariant();
        var looksLikeCamera = lower.Contains("camera") || lower.Contains("webcam")
            || aggregated.Contains("摄像头") || aggregated.Contains("摄像");
        if (!string.Equals(effectiveClass, "Camera", StringComparison.OrdinalIgnoreCase) && !looksLikeCamera)
        {
            return false;
        }

        var exclusion = ExclusionReason(lower, aggregated);
        if (exclusion is not null)
        {
            skipped.Add($"{aggregated}（{exclusion}）");
            return false;
        }

        return true;
    }

    /// <summary>用小写 + 原文双通道比对返回本台设备的排除原因（供 skipped 诊断），不需要排除的设备返回 null</summary>
    private static string? ExclusionReason(string lower, string original)
    {
        for (var i = 0; i < ScannerPrinterKeywords.Length; i++)
        {
            var keyword = ScannerPrinterKeywords[i];
            if (lower.Contains(keyword) || original.Contains(keyword))
            {
                return "扫描/打印设备";
            }
        }

        for (var i = 0; i < VirtualCameraKeywords.Length; i++)
        {
            if (lower.Contains(VirtualCameraKeywords[i]))
            {
                return "虚拟摄像头";
            }
        }

        for (var i = 0; i < IrHelloKeywords.Length; i++)
        {
            var keyword = IrHelloKeywords[i];
            if (lower.Contains(keyword) || original.Contains(keyword))
            {
                return "Windows Hello/红外相机（不碰，免得影响人脸登录）";
            }
        }

        return null;
    }

    /// <summary>CM_Get_DevNode_Status 成功且 problem code 为 CM_PROB_DISABLED 的设备视为被禁用。
    /// 加上 SPDRP_CONFIGFLAGS 第 0 位的兜底，确保 problem code 没跟着落下来的设备依然被正确识别。</summary>
    private static bool IsDeviceDisabled(IntPtr deviceInfoSet, ref SpDevinfoData deviceInfo, out uint problemCode)
    {
        problemCode = 0;
        var disabled = false;

        try
        {
            if (CM_Get_DevNode_Status(out _, out var problemNumber, deviceInfo.DevInst, 0) == CrSuccess)
            {
                problemCode = problemNumber;
                disabled = problemNumber == CmProbDisabled;
            }
        }
        catch
        {
        }

        if (TryReadUIntProperty(deviceInfoSet, ref deviceInfo, SpdrpConfigFlags, out var flags) && (flags & ConfigFlagDisabled) != 0)
        {
            disabled = true;
        }

        return disabled;
    }

    /// <summary>对单台设备执行一次"启用或禁用"：先以 Global 范围发一轮目标方向的 DIF_PROPERTYCHANGE；
    /// 若设备仍未到目标态再补调一次，启用时最后再追加一次 Global 启用。</summary>
    private static bool SetOneDeviceState(IntPtr deviceInfoSet, ref SpDevinfoData deviceInfo, bool enable, out string error, out bool accessDenied)
    {
        error = string.Empty;
        accessDenied = false;
        uint stateChange = enable ? DicsEnable : DicsDisable;
        if (!ApplyPropertyChange(deviceInfoSet, ref deviceInfo, stateChange, DicsFlagGlobal, out var firstWin32))
        {
            accessDenied = firstWin32 == ErrorAccessDenied;
            error = $"SetupAPI 调用失败 err={firstWin32}{(accessDenied ? "（需要管理员/提权）" : string.Empty)}";
            return false;
        }

        if (IsDeviceDisabled(deviceInfoSet, ref deviceInfo, out _) == !enable)
        {
            return true;
        }

        var revertScope = enable ? DicsDisable : DicsEnable;
        if (!ApplyPropertyChange(deviceInfoSet, ref deviceInfo, stateChange, revertScope, out var secondWin32))
        {
            accessDenied = secondWin32 == ErrorAccessDenied;
            error = $"SetupAPI 补调失败 err={secondWin32}{(accessDenied ? "（需要管理员/提权）" : string.Empty)}";
            return false;
        }

        if (enable && !ApplyPropertyChange(deviceInfoSet, ref deviceInfo, DicsEnable, DicsEnable, out var thirdWin32))
        {
            accessDenied = thirdWin32 == ErrorAccessDenied;
            error = $"SetupAPI 两段式启用失败 err={thirdWin32}{(accessDenied ? "（需要管理员/提权）" : string.Empty)}";
            return false;
        }

        return true;
    }

    /// <summary>对单台设备发起一次 DIF_PROPERTYCHANGE + SetupDiChangeState。SetupAPI 对 DIF_PROPERTYCHANGE
    /// 要求显式给 ClassInstallParams（Scope + StateChange），这里统一走两段式调用，与设备管理器
    /// "启用/禁用"走的是同一条路径。</summary>
    private static bool ApplyPropertyChange(IntPtr deviceInfoSet, ref SpDevinfoData deviceInfo, uint stateChange, uint scope, out int win32Error)
    {
        win32Error = 0;
        var installParams = new SpPropChangeParams
        {
            ClassInstallHeader = new SpClassInstallHeader
            {
                cbSize = (uint)Marshal.SizeOf<SpClassInstallHeader>(),
                InstallFunction = DifPropertyChange,
            },
            StateChange = stateChange,
            Scope = scope,
            HwProfile = 0,
        };

        if (!SetupDiSetClassInstallParams(deviceInfoSet, ref deviceInfo, ref installParams, (uint)Marshal.SizeOf<SpPropChangeParams>()))
        {
            win32Error = Marshal.GetLastWin32Error();
            return false;
        }

        if (!SetupDiChangeState(deviceInfoSet, ref deviceInfo))
        {
            win32Error = Marshal.GetLastWin32Error();
            return false;
        }

        return true;
    }

    /// <summary>读取一个注册表字符串属性：两段式调用先拿 required_size 再读内容。
    /// 失败（权限/字段为空）时返回空串，不影响其它设备的枚举。</summary>
    private static string ReadStringProperty(IntPtr deviceInfoSet, ref SpDevinfoData deviceInfo, uint property)
    {
        try
        {
            SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfo, property, out _, null, 0, out var requiredSize);
            if (requiredSize == 0 || requiredSize > 64 * 1024)
            {
                return string.Empty;
            }

            var buffer = new byte[(int)requiredSize];
            if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfo, property, out _, buffer, (uint)buffer.Length, out var bytesRead))
            {
                return string.Empty;
            }

            if (bytesRead < sizeof(char))
            {
                return string.Empty;
            }

            var text = Encoding.Unicode.GetString(buffer, 0, (int)(bytesRead - (bytesRead % 2)));
            var nul = text.IndexOf('\0');
            return nul >= 0 ? text[..nul] : text;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>读取一个 uint 属性；失败返回 false，不参与禁用判断</summary>
    private static bool TryReadUIntProperty(IntPtr deviceInfoSet, ref SpDevinfoData deviceInfo, uint property, out uint value)
    {
        value = 0;
        try
        {
            var buffer = new byte[8];
            if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfo, property, out _, buffer, (uint)buffer.Length, out var bytesRead))
            {
                return false;
            }
            if (bytesRead < sizeof(uint))
            {
                return false;
            }
            value = BitConverter.ToUInt32(buffer, 0);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>有任何一台识别出的摄像头处于启用状态，就认为整个系统摄像头是启用的</summary>
    private static bool AnyEnabled(IReadOnlyList<CameraDeviceInfo> devices)
    {
        for (var i = 0; i < devices.Count; i++)
        {
            if (!devices[i].Disabled)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>启用请求按"至少一台启用"计算，禁用请求按"全部禁用"计算</summary>
    private static bool MatchesTarget(bool enable, IReadOnlyList<CameraDeviceInfo> devices)
    {
        if (devices.Count == 0)
        {
            return false;
        }

        if (!enable)
        {
            return !AnyEnabled(devices);
        }

        return AnyEnabled(devices);
    }

    private static string Describe(IReadOnlyList<CameraDeviceInfo> devices)
    {
        if (devices.Count == 0)
        {
            return "（无摄像头设备）";
        }

        var parts = new string[devices.Count];
        for (var i = 0; i < devices.Count; i++)
        {
            var device = devices[i];
            var problem = device.ProblemCode != 0 ? $" · problem={device.ProblemCode}" : string.Empty;
            parts[i] = $"{device.Name}（status={(device.Disabled ? "Disabled" : "Enabled")}{problem}）";
        }

        return string.Join(" / ", parts);
    }

    /// <summary>单台摄像头设备的一次枚举结果</summary>
    internal readonly record struct CameraDeviceInfo(
        string Name,
        string ClassName,
        bool Disabled,
        uint ProblemCode);

    /// <summary>SP_DEVINFO_DATA：一台设备的 SetupAPI 信息（cbSize / ClassGuid / DevInst / Reserved）</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevinfoData
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    /// <summary>SP_CLASSINSTALL_HEADER：所有 Class Install Params 必须以它为头部，cbSize 等于
    /// Marshal.SizeOf(SpClassInstallHeader)，InstallFunction 由调用方指定。</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpClassInstallHeader
    {
        public uint cbSize;
        public uint InstallFunction;
    }

    /// <summary>SP_PROPCHANGE_PARAMS：DIF_PROPERTYCHANGE 的具体载荷。ClassInstallHeader 必须先于 StateChange /
    /// Scope / HwProfile 排列，传给 SetupAPI 的大小为 Marshal.SizeOf<SpPropChangeParams>()。</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpPropChangeParams
    {
        public SpClassInstallHeader ClassInstallHeader;
        public uint StateChange;
        public uint Scope;
        public uint HwProfile;
    }
}
