/*
 * Drives a firmware WMI method that takes and returns fixed 32-byte buffers, and exposes typed
 * reads and writes for performance mode, fans, GPU mode, CPU power limits, temperature and
 * keyboard lighting. TryCreate is the only way to obtain an instance: it locates the WMI instance
 * path, reads the class GUID, accepts the machine if the board whitelist matches or a read-only
 * probe answers, and then infers fan and mode counts. Every request goes through Invoke, which
 * builds the buffer under one lock, so calls on one instance are serialized and fail once Dispose
 * has run. Most Try methods catch exceptions, log them and return false, while ReadMode and
 * SwitchModeAsync throw instead.
 */
using System.Management;
using System.Runtime.InteropServices;

namespace CalleVel.Hardware;

/// <summary>宝龙达（JiaoLong，JHINNO）旧型号的风扇 / 性能模式控制。</summary>
/// 通过 <c>root\WMI:MICommonInterface</c> 的 <c>MiInterface</c> 方法收发 32 字节命令：
/// <c>InData[1]</c>=方法（250 Get / 251 Set），<c>InData[3]</c>=功能号，载荷从 <c>InData[4]</c> 起；
/// 回应里 <c>OutData[3]</c> 回显功能号，取值从 <c>OutData[4]</c> 起。
///
/// | 功能 | byte[4] | byte[5..] |
/// |---|---|---|
/// | 性能模式 | raw `0`/`1`/`2`/`3` | 无 |
/// | 风扇转速 | CPU `[4..5]` LE | GPU `[6..7]` LE、第三风扇 `[10..11]` LE |
/// | 显卡模式 | `0=混合 / 1=独显直连` | 无 |
/// | 静音亮灯 | `1开/0关` | 无 |
/// | 手动最大风扇转速开关 | `0=CPU / 1=GPU` | `[5]`=`1` 开、`0` 关 |
/// | 最大风扇转速 | `0=CPU / 1=GPU` | `[5]`=转速（100 RPM 为单位） |
/// | CPU 功耗 | `2`=长时间功率 / `3`=短时间功率 / `4`=温控墙 | `[5]`=瓦数/温度 |
/// | CPU 温度 | °C 整数（`0`/`255` 视为不支持） | 无 |
internal sealed class ObtazaWmi : IDisposable
{
    /// <summary>
    /// These three names are combined into WMI paths in FindInstancePath, ProbeClassGuid and
    /// Invoke.
    /// </summary>
    private const string WmiNamespace = "root\\WMI";
    private const string WmiClass = "MICommonInterface";
    private const string WmiMethodName = "MiInterface";

    /// <summary>宝龙达真实本体路径。</summary>
    internal const string PreferredInstanceName = "ACPI\\PNP0C14\\MIFS_0";

    /// <summary>兜底候选：规范路径失效时依次尝试。</summary>
    internal static readonly string[] PreferredInstanceNames =
    [
        PreferredInstanceName,
        "ACPI\\PNP0C14\\MIFS",
    ];

    /// <summary>固定 32B 命令头。</summary>
    internal const int BufferLength = 32;

    /// <summary>
    /// Invoke writes one of these into InData[1] to select a read or a write.
    /// </summary>
    private const byte MethodGet = 250;
    private const byte MethodSet = 251;

    /// <summary>显卡模式：混合。</summary>
    internal const int GpuModeHybrid = 0;

    /// <summary>显卡模式：独显直连。</summary>
    internal const int GpuModeDiscrete = 1;

    /// <summary>
    /// Relative WMI path found by FindInstancePath; Invoke binds a new ManagementObject to it on
    /// every call.
    /// </summary>
    private readonly string _instancePath;
    /// <summary>
    /// Guards every WMI call and the disposed flag. ReadMode takes it and then calls Invoke, which
    /// takes it again; this works because a C# lock is re-entrant on the same thread.
    /// </summary>
    private readonly object _gate = new();
    private bool _disposed;
    /// <summary>
    /// Incremented only by a successful ReadMode, so each returned snapshot carries a larger number
    /// than any earlier one.
    /// </summary>
    private long _version;

    /// <summary>宝龙达 OutData 命令号。</summary>
    internal enum Function : byte
    {
        /// <summary>性能模式。</summary>
        SystemPerMode = 8,

        /// <summary>显卡模式。</summary>
        GpuMode = 9,

        /// <summary>RGB 键盘状态。</summary>
        RgbKeyboardStatus = 10,

        /// <summary>Fn 锁。</summary>
        FnLock = 11,

        /// <summary>触摸板锁。</summary>
        TPLock = 12,

        /// <summary>CPU/GPU 风扇转速。</summary>
        CpuGpuFanSpeed = 13,

        GpuFanSpeedNotUse = 14,

        /// <summary>静音亮灯。</summary>
        AmbientLight = 15,

        /// <summary>RGB 键盘灯模式。</summary>
        RgbKeyboardMode = 16,

        /// <summary>RGB 键盘灯颜色。</summary>
        RgbKeyboardColor = 17,

        /// <summary>
        /// Written by TrySetKeyboardBrightness after the level is clamped to at most 4.
        /// </summary>
        RgbKeyboardBrightness = 18,

        /// <summary>系统平台状态。</summary>
        SystemAcType = 19,

        /// <summary>最大风扇转速模式开关。</summary>
        MaxFanSpeedSwitch = 20,

        /// <summary>最大风扇转速值。</summary>
        MaxFanSpeed = 21,

        /// <summary>CPU 温度。</summary>
        CpuThermometer = 22,

        /// <summary>CPU 功耗/温度退化键。</summary>
        CpuPower = 23,
    }

    /// <summary>功能号 <c>0x17</c>（<see cref="Function.CpuPower"/>）的 <c>byte[4]</c> 子功能。</summary>
    internal enum CpuPowerSub : byte
    {
        /// <summary>关闭自定义 CPU 功耗。</summary>
        CloseState = 0x00,

        /// <summary>打开自定义 CPU 功耗。</summary>
        OpenState = 0x01,

        /// <summary>长时间功率墙。</summary>
        LongPower = 0x02,

        /// <summary>瞬时/短时间功率墙。</summary>
        ShortPower = 0x03,

        /// <summary>CPU 温度墙。</summary>
        CpuTempWallState = 0x04,
    }

    /// <summary>三路风扇转速（RPM）；读不到的一路为 -1。</summary>
    internal readonly struct FanSpeeds
    {
        /// <summary>
        /// TryReadFanSpeeds starts from (-1, -1, -1) and replaces it only after a long enough
        /// response, so -1 in a slot means that fan was not read.
        /// </summary>
        internal FanSpeeds(int first, int second, int third)
        {
            First = first;
            Second = second;
            Third = third;
        }

        internal int First { get; }

        internal int Second { get; }

        internal int Third { get; }
    }

    /// <summary>WMI 实例的相对路径。</summary>
    internal string InstancePath => _instancePath;

    /// <summary>
    /// ProbeClassGuid fills this with the class's Guid qualifier minus braces; it stays empty if
    /// the qualifier is missing or reading it fails.
    /// </summary>
    internal string ClassGuid { get; private set; } = string.Empty;

    /// <summary>风扇个数（0=没有探到）。</summary>
    internal int FanCount { get; private set; }

    /// <summary>性能模式档数（0=没有探到）。</summary>
    internal int ModeCount { get; private set; }

    /// <summary>CPU 温度（C）。实测读到才成立。</summary>
    internal bool CpuTempAvailable { get; private set; }

    /// <summary>
    /// Set together with CpuTempAvailable, and only when the first liveness probe succeeds; later
    /// calls to TryReadCpuTemperature do not update it.
    /// </summary>
    internal int CpuTempCelsius { get; private set; }

    /// <summary>活体判据命中的证据（拼进日志）。</summary>
    internal string LivenessEvidence { get; private set; } = string.Empty;

    /// <summary>
    /// The constructor only stores the path; TryCreate runs all probing afterwards.
    /// </summary>
    private ObtazaWmi(string instancePath)
    {
        _instancePath = instancePath;
    }

    /// <summary>探测宝龙达接口；成功才返回实例。</summary>
    /// <remarks>
    /// 板号和活体判据按 OR 成立；失败返回 <see langword="null"/>，不影响其余能力。
    /// </remarks>
    internal static ObtazaWmi? TryCreate()
    {
        // Declared outside the try so the catch can dispose an instance that failed partway
        // through probing.
        ObtazaWmi? probe = null;
        try
        {
            var instancePath = FindInstancePath();
            if (string.IsNullOrEmpty(instancePath))
            {
                return null;
            }

            probe = new ObtazaWmi(instancePath);
            // Failures here are only logged, so a missing GUID never rejects the machine.
            probe.ProbeClassGuid();

            // Liveness is probed even when the board matches, because it also sets
            // CpuTempAvailable and the evidence string used in the logs below.
            var boardCandidate = IsObtazaBoardCandidate();
            var liveness = probe.ProbeLiveness();
            probe.LivenessEvidence = liveness ?? string.Empty;
            if (!boardCandidate && liveness == null)
            {
                Logger.WriteLine("宝龙达 WMI 探测：类存在但**所有**活体判据都不成立 ⇒ 判为不可用（⛔ 不接管）");
                probe.Dispose();
                return null;
            }

            if (boardCandidate)
            {
                Logger.WriteError($"宝龙达 WMI 探测：⭐ 主板型号命中宝龙达白名单 ⇒ ⭐ **接管**（静态证据优先 ✅）" +
                    $" · ⭐ 活体证据={liveness ?? "⚠️ 无（所有只读功能号都没读通，仍按白名单接管 ⚠️）"}" +
                    $" · 类GUID={probe.ClassGuid} · 实例=\"{instancePath}\"");
                // Temperature availability comes only from liveness step one, so this warning
                // appears whenever the board matched but that step did not succeed.
                if (!probe.CpuTempAvailable)
                {
                    Logger.WriteError(
                        "宝龙达 WMI：⭐ 功能号 22（CPU 温度）**读不到** ⇒ ⭐ CPU 温度能力=**不可用**（⭐ 由 LM 自带 LHM 兜底显示，⛔ **不会显示成 0℃** ✅）" +
                        " ⚠️ 这是 **30 系宝龙达** 的已确认现象（官方 30 系控制台也不使用功能号 22）" +
                        " ⭐ **不影响其余宝龙达能力**（⭐ 探测已与能力位解耦 ✅）");
                }
            }
            else
            {
                Logger.WriteLine($"宝龙达 WMI 探测：板号未命中白名单，但活体证据成立 ⇒ 接管（证据={liveness}）");
            }

            // Runs only after the machine is accepted; a failure inside leaves FanCount or
            // ModeCount at 0 and does not reject the instance.
            probe.ProbeCapabilities();

            Logger.WriteLine($"宝龙达 WMI 探测成功：⭐ 实例=\"{probe._instancePath}\" · " +
                $"⭐ 类GUID={probe.ClassGuid} · " +
                $"⭐ 风扇={probe.FanCount} 个 · ⭐ 模式={probe.ModeCount} 档 · " +
                $"⭐ CPU温度={(probe.CpuTempAvailable ? $"{probe.CpuTempCelsius}℃" : "⚠️功能号22不可用")} · " +
                $"⭐ 活体证据={probe.LivenessEvidence}");
            return probe;
        }
        catch (Exception ex)
        {
            // Any exception from the steps above, including a WMI error, becomes a null result
            // after the half-built instance is disposed.
            Logger.WriteLine($"宝龙达 WMI 探测失败（已忽略）：{ex.Message}");
            probe?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// 板级活体判据。命中返回采到的第一条证据（拼进日志）；全部失败返回 <see langword="null"/>。
    /// </summary>
    private string? ProbeLiveness()
    {
        // ① CPU 温度（功能号 22）：0 / 255 视为不支持。
        if (TryReadCpuTemperature(out var celsius))
        {
            // Only this branch sets the temperature capability. A machine accepted through a later
            // probe, or through the whitelist alone, reports CPU temperature as unavailable.
            CpuTempAvailable = true;
            CpuTempCelsius = celsius;
            return $"功能号22(CPU温度)={celsius}℃";
        }

        // ② 性能模式（功能号 8）：raw<=3 时确认到达命令层。
        if (TryReadByte(Function.SystemPerMode, out var mode) && mode <= 3)
        {
            // Raw values above 3 fall through to the next probe, matching the 0..3 range that
            // TryReadOperatingMode can map.
            return $"功能号8(性能模式)=raw{mode}";
        }
        // ③ Fn 锁（功能号 11）：要求回显通过。
        if (TryReadByteChecked(Function.FnLock, out var fnLock))
        {
            return $"功能号11(Fn锁)={fnLock}（回显校验通过）";
        }

        // ④ 触摸板锁（功能号 12）：要求回显通过。
        if (TryReadByteChecked(Function.TPLock, out var tpLock))
        {
            return $"功能号12(触摸板锁)={tpLock}（回显校验通过）";
        }

        // ⑤ 风扇转速（功能号 13）：两路转速都在 [0,20000)。
        if (TryReadFanSpeeds(out var fans))
        {
            // Only the first and second readings are range-checked; the third is ignored. For
            // example, 3600/0 passes, while 0xFFFF (65535) in either slot fails.
            var first = fans.First;
            if (first >= 0 && first < 20_000)
            {
                var second = fans.Second;
                if (second >= 0 && second < 20_000)
                {
                    return $"功能号13(风扇)={fans.First}/{fans.Second} RPM";
                }
            }
        }

        // No probe gave a plausible answer; TryCreate then keeps the instance only if the board
        // whitelist matched.
        return null;
    }

    /// <summary>确认类存在并找到实例路径；找不到返回 <see langword="null"/>。</summary>
    private static string? FindInstancePath()
    {
        try
        {
            // A missing class shows up as NotFound or InvalidClass and ends the search at once,
            // with an extra error line when the board is a whitelist candidate.
            using var managementClass = new ManagementClass($"{WmiNamespace}:{WmiClass}");
            managementClass.Get();
        }
        catch (ManagementException ex) when (ex.ErrorCode is ManagementStatus.NotFound or ManagementStatus.InvalidClass)
        {
            if (IsObtazaBoardCandidate())
            {
                Logger.WriteError(
                    "宝龙达 WMI 探测失败：⭐ 主板型号是宝龙达候选（`MRID6` / `MRID6-*`）但 `root\\WMI:MICommonInterface` **这个类不存在** ⇒ ⭐ 本机认不出宝龙达 ❌。" +
                    "⚠️ 已知成因：⭐ **卸载官方控制台（JiaoLong Control）后可能出现此现象** ⚠️；" +
                    "⭐ 请随诊断包一起反馈（⭐ 宝龙达诊断段会打印该类与 `PNP0C14` 设备的存在性 ✅）");
            }

            return null;
        }
        catch (Exception ex)
        {
            // Any other failure while checking the class is treated as the class not existing.
            Logger.WriteLine("宝龙达 WMI：确认类是否存在时失败（按「没有」处理）：" + ex.Message);
            return null;
        }

        // Stage two tries each known instance name in order before falling back to enumeration.
        foreach (var name in PreferredInstanceNames)
        {
            try
            {
                using var instance = new ManagementObject(WmiNamespace, $"{WmiClass}.InstanceName='{name}'", null);
                instance.Get();
                return instance.Path.RelativePath;
            }
            catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.AccessDenied)
            {
                // AccessDenied means the instance exists but this process lacks rights, so the
                // method returns null without trying other names or enumerating.
                Logger.WriteLine(
                    $"宝龙达 WMI：⭐ 访问被拒（AccessDenied）—— 实例 \"{name}\" **存在但我们权限不够** ⇒ ⚠️ 本进程可能没有以管理员运行；" +
                    "⭐ 这也说明这台机器**很可能就是宝龙达机型** ✅");
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure on this name moves on to the next candidate.
                Logger.WriteLine($"宝龙达 WMI：实例名候选 \"{name}\" 未命中（试下一个）：{ex.Message}");
            }
        }

        try
        {
            // Last resort: enumerate the class and take the first instance with a non-empty
            // relative path, logging it for later reference.
            using var managementClass = new ManagementClass($"{WmiNamespace}:{WmiClass}");
            managementClass.Get();
            using var instances = managementClass.GetInstances();
            foreach (ManagementBaseObject item in instances)
            {
                var path = (item as ManagementObject)?.Path?.RelativePath;
                if (!string.IsNullOrEmpty(path))
                {
                    Logger.WriteLine($"宝龙达 WMI：枚举到实例 \"{path}\"（⭐ 请把这一行发回，⭐ 我们要确认实例名规律）");
                    return path;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达 WMI：枚举实例失败：" + ex.Message);
        }

        // Reached when no named instance resolved and enumeration found nothing usable or threw.
        return null;
    }

    /// <summary>
    /// Any exception from the whitelist check counts as not a candidate, so callers in the probe
    /// path never see it.
    /// </summary>
    private static bool IsObtazaBoardCandidate()
    {
        try
        {
            return ObtazaBackend.IsObtazaModelWhitelisted(out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the class's Guid qualifier for ClassGuid and the logs; every failure is logged and
    /// swallowed, so TryCreate continues.
    /// </summary>
    private void ProbeClassGuid()
    {
        try
        {
            using var managementClass = new ManagementClass($"{WmiNamespace}:{WmiClass}");
            managementClass.Get();
            var guid = managementClass.Qualifiers["Guid"]?.Value;
            // Braces are trimmed, so "{A-B}" is stored as "A-B"; a null qualifier value leaves an
            // empty string.
            ClassGuid = guid?.ToString()?.Trim('{', '}') ?? string.Empty;
            if (ClassGuid.Length == 0)
            {
                Logger.WriteLine("宝龙达 WMI：⚠️ 该类**没有** GUID 限定符（⭐ 这正是 LegacyMifsWmi 可能探不到的原因之一）");
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达 WMI：读类 GUID 失败（不影响使用）：" + ex.Message);
        }
    }

    /// <summary>
    /// Infers fan and mode counts from two independent reads; each has its own try, so one failing
    /// does not skip the other.
    /// </summary>
    private void ProbeCapabilities()
    {
        try
        {
            var outData = Invoke(MethodGet, Function.CpuGpuFanSpeed);
            if (outData is not null)
            {
                // A third fan is assumed only when the response has at least 12 bytes and bytes
                // 10..11 are not both zero. A null response leaves FanCount at 0; otherwise it
                // becomes 2 or 3.
                var hasThirdFan = outData.Length >= 12 && (outData[10] != 0 || outData[11] != 0);
                FanCount = hasThirdFan ? 3 : 2;
                Logger.WriteLine(
                    $"宝龙达 WMI：风扇探测 ⇒ OutData 长度={outData.Length} · [10..11]={(outData.Length >= 12 ? $"0x{outData[10]:X2}{outData[11]:X2}" : "n/a")} ⇒ 判为 {FanCount} 个");
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达 WMI：风扇个数探测失败（保持 0）：" + ex.Message);
        }

        try
        {
            var outData = Invoke(MethodGet, Function.SystemPerMode);
            if (outData is not null && outData.Length > 4)
            {
                var raw = outData[4];
                // The count is guessed from the current raw value: raw 3 gives 4 modes, and any
                // other value, such as 0, 1, 2 or an unknown 7, gives 3.
                ModeCount = raw == 3 ? 4 : 3;
                Logger.WriteLine($"宝龙达 WMI：模式探测 ⇒ 当前 raw={raw} ⇒ 判为最多 {ModeCount} 档（⭐ raw==3 才算 4 档）");
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达 WMI：模式档数探测失败（保持 0）：" + ex.Message);
        }
    }

    /// <summary>组 32 字节命令头并调用 <c>MiInterface</c>，返回 <c>OutData</c>。</summary>
    private byte[]? Invoke(byte methodType, Function function, byte[]? payload = null)
    {
        lock (_gate)
        {
            // Checked under the lock so a concurrent Dispose cannot slip in between the check and
            // the WMI call.
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Bytes 0 and 2 stay zero; byte 1 holds the method and byte 3 the function number.
            var inData = new byte[BufferLength];
            inData[1] = methodType;
            inData[3] = (byte)function;
            if (payload is { Length: > 0 })
            {
                // The payload lands from byte 4 and is cut to 28 bytes; for example, a 30-byte
                // payload keeps only its first 28.
                Array.Copy(payload, 0, inData, 4, Math.Min(payload.Length, BufferLength - 4));
            }

            // A fresh ManagementObject is created for each call and disposed on exit, so no WMI
            // object outlives the lock.
            using var instance = new ManagementObject(WmiNamespace, _instancePath, null);
            var inParams = instance.GetMethodParameters(WmiMethodName);
            inParams["InData"] = inData;
            using var outParams = instance.InvokeMethod(WmiMethodName, inParams, null);
            // Returns null when the method yields no result or OutData is not a byte array; every
            // caller treats null as a failed read.
            return outParams?["OutData"] as byte[];
        }
    }

    /// <summary>raw 读取整块 OutData；只读，不改变协议语义。</summary>
    internal bool TryReadRawOutData(Function function, out byte[]? outData)
    {
        outData = null;
        try
        {
            outData = Invoke(MethodGet, function);
            // Succeeds for any non-empty response; no length or echo check is made against a
            // layout.
            return outData is { Length: > 0 };
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"宝龙达 WMI：raw 读功能号 {(byte)function} 失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns OutData[4] without checking the echoed function number, and needs at least 5 bytes.
    /// </summary>
    internal bool TryReadByte(Function function, out byte value)
    {
        value = 0;
        try
        {
            var outData = Invoke(MethodGet, function);
            if (outData is null || outData.Length <= 4)
            {
                return false;
            }

            value = outData[4];
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"宝龙达 WMI：读功能号 {(byte)function} 失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>⭐ 带 OutData 回显校验的单字节读；⛔ 不改 <see cref="TryReadByte"/>。</summary>
    /// <remarks>
    /// 回应里 <c>OutData[3]</c> 必须等于本次请求的功能号；对不上 ⇒ <b>本次读数作废</b>
    /// （返回 <c>false</c>，<paramref name="value"/> 恒 0，调用方按「读不到」处理）。</remarks>
    internal bool TryReadByteChecked(Function function, out byte value)
    {
        value = 0;
        try
        {
            var outData = Invoke(MethodGet, function);
            if (outData is null || outData.Length <= 4)
            {
                return false;
            }

            if (outData[3] != (byte)function)
            {
                Logger.WriteLine(
                    $"宝龙达 WMI：⚠️ 回显不符 —— 读功能号 {(byte)function}，但回应里是 {outData[3]}（⭐ OutData[3]）⇒ ⭐ **本次读数作废**（⛔ 不当有效值 ✅）");
                return false;
            }

            value = outData[4];
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged(
                "obtaza-readchecked",
                $"宝龙达 WMI：回读功能号 {(byte)function} 失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>⭐ 带 OutData 回显校验的<b>多字节</b>读；⛔ 不改 <see cref="TryReadByte"/> / <see cref="TryReadByteChecked"/>。</summary>
    /// <remarks>
    /// 回显判据同 <see cref="TryReadByteChecked"/>。回显对不上 ⇒ <b>整块作废</b>
    /// （返回 <c>false</c>，<paramref name="values"/> 保持 <see langword="null"/>）。
    /// 取值来自 <c>OutData[4..]</c>，长度不足 <c>4+count</c> 一律返回 <c>false</c> ⇒ <b>不越界读</b>。
    /// <paramref name="count"/> 只接受 1..8。</remarks>
    internal bool TryReadBytesChecked(Function function, int count, out byte[]? values)
    {
        values = null;
        if (count is <= 0 or > 8)
        {
            return false;
        }

        try
        {
            var outData = Invoke(MethodGet, function);
            // Example: count 2 needs at least 6 bytes, so that OutData[4] and OutData[5] both
            // exist before the copy.
            if (outData is null || outData.Length < 4 + count)
            {
                return false;
            }

            if (outData[3] != (byte)function)
            {
                Logger.WriteLine(
                    $"宝龙达 WMI：⚠️ 回显不符 —— 读功能号 {(byte)function}，但回应里是 {outData[3]}（⭐ OutData[3]）⇒ ⭐ **本次读数作废**（⛔ 不当有效值 ✅）");
                return false;
            }

            var fetched = new byte[count];
            Array.Copy(outData, 4, fetched, 0, count);
            values = fetched;
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged(
                "obtaza-readbyteschecked",
                $"宝龙达 WMI：回读功能号 {(byte)function}（{count} 字节）失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reports success whenever Invoke does not throw; the response content is not inspected.
    /// </summary>
    internal bool TryWriteByte(Function function, byte value)
    {
        try
        {
            _ = Invoke(MethodSet, function, [value]);
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"宝龙达 WMI：写功能号 {(byte)function} = {value} 失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Unlike TrySetKeyboardColor, success here also needs a response longer than 4 bytes.
    /// </summary>
    internal bool TryWriteColor(byte red, byte green, byte blue)
    {
        try
        {
            var outData = Invoke(MethodSet, Function.RgbKeyboardColor, [red, green, blue]);
            return outData is { Length: > 4 };
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达 WMI：写颜色失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The two bytes go to InData[4] and InData[5]; as with TryWriteByte, success only means no
    /// exception was thrown.
    /// </summary>
    internal bool TryWriteTwo(Function function, byte first, byte second)
    {
        try
        {
            _ = Invoke(MethodSet, function, [first, second]);
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"宝龙达 WMI：写功能号 {(byte)function} = ({first}, {second}) 失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Set true by a successful ReadMode and false by a failed one; it stays false until ReadMode
    /// first runs.
    /// </summary>
    internal bool Available { get; private set; }

    /// <summary>
    /// Throws IOException when the mode cannot be read or mapped, after clearing Available. The
    /// nested Invoke re-enters the same lock.
    /// </summary>
    internal LegacyMifsSnapshot ReadMode()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            try
            {
                if (!TryReadOperatingMode(out var mode))
                {
                    throw new IOException("宝龙达 MIFS 读档位失败（详见上一行日志）。");
                }

                Available = true;
                return new LegacyMifsSnapshot(mode, ++_version);
            }
            catch
            {
                Available = false;
                throw;
            }
        }
    }

    /// <summary>
    /// Writes on a worker thread and then polls ReadMode; false means only that no readback
    /// matched. A write failure, an exception thrown by ReadMode, or cancellation propagates to the
    /// caller instead.
    /// </summary>
    internal async Task<bool> SwitchModeAsync(int operatingMode, CancellationToken ct)
    {
        await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            if (!TrySetOperatingMode(operatingMode))
            {
                throw new IOException("宝龙达 MIFS 写档位失败（详见上一行日志）。");
            }
        }, ct).ConfigureAwait(false);

        // 写入后 EC 可能有结算延迟：最多回读 5 次，每次间隔 150ms。
        // 写失败会在上面抛出，不会走到这里。
        var lastSeen = -1;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var snapshot = await Task.Run(ReadMode, ct).ConfigureAwait(false);
            // Example: writing internal 2 sends raw 1, and a readback of raw 1 or raw 3 maps back
            // to 2 and confirms the switch.
            lastSeen = snapshot.OperatingMode;
            if (lastSeen == operatingMode)
            {
                return true;
            }
            // The delay also follows the fifth mismatch, so an unconfirmed switch spends about 750
            // ms waiting before it returns false.
            await Task.Delay(150, ct).ConfigureAwait(false);
        }
        Logger.WriteError(
            $"宝龙达 WMI：写档位内部值 {operatingMode} ⇒ 5 次回读仍是 {lastSeen}（每次间隔 150ms）" +
            " ⇒ ⭐ 如实判为【未确认】（⚠️ 不是「写失败」：⛔ 本判据只证明回读不一致 ⚠️）");
        return false;
    }

    /// <summary>读模式；成功返回内部值。</summary>
    /// EC 原始值只按已知映射换算，未知值返回 false。
    internal bool TryReadOperatingMode(out int operatingMode)
    {
        operatingMode = -1;
        try
        {
            var outData = Invoke(MethodGet, Function.SystemPerMode);
            if (outData is null || outData.Length <= 4)
            {
                return false;
            }

            // Raw to internal mapping: 0 → 1, 1 and 3 → 2, 2 → 0. Because raw 1 and raw 3 share a
            // result, the internal value cannot tell them apart.
            switch (outData[4])
            {
                case 0:
                    operatingMode = 1;
                    return true;
                case 1 or 3:
                    operatingMode = 2;
                    return true;
                case 2:
                    operatingMode = 0;
                    return true;
                default:
                    Logger.WriteError(
                        $"宝龙达 WMI：**未知的性能模式原始值 {outData[4]}**" +
                        $"（⭐ 响应长度={outData.Length} · 取值下标=4 ⇒ ⭐ 已知映射只覆盖原始 0/1/2/3" +
                        " ⇒ ⭐ 该机型映射可能与 40 系不同 ⚠️）请把这一行发回");
                    return false;
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达 WMI：读性能模式失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>按控制中心映射写模式：内部 0 → raw 2；1 → raw 0；2 → raw 1。</summary>
    internal bool TrySetOperatingMode(int operatingMode)
    {
        // Only internal 0..2 can be written, so raw 3 is never sent even though it reads back as
        // 2.
        byte rawMode;
        switch (operatingMode)
        {
            case 0:
                rawMode = 0x02;
                break;
            case 1:
                rawMode = 0x00;
                break;
            case 2:
                rawMode = 0x01;
                break;
            default:
                Logger.WriteLine($"宝龙达 WMI：拒绝写不支持的口径值 {operatingMode}（⭐ 只接受 0/1/2）");
                return false;
        }

        return TryWriteByte(Function.SystemPerMode, rawMode);
    }

    /// <summary>读风扇转速：<c>byte[4..5]</c> 是 CPU，<c>byte[6..7]</c> 是 GPU，<c>byte[10..11]</c> 是第三风扇（均为小端）；第三风扇读不到时为 -1。</summary>
    internal bool TryReadFanSpeeds(out FanSpeeds speeds)
    {
        speeds = new FanSpeeds(-1, -1, -1);
        try
        {
            var outData = Invoke(MethodGet, Function.CpuGpuFanSpeed);
            // Fewer than 8 bytes means even the first two fans cannot be decoded.
            if (outData is null || outData.Length < 8)
            {
                return false;
            }

            // Little-endian: with OutData[4]=0x10 and OutData[5]=0x0E, (0x0E << 8) + 0x10 = 3600
            // RPM.
            var first = (outData[5] << 8) + outData[4];
            var second = (outData[7] << 8) + outData[6];
            // A response shorter than 12 bytes leaves the third fan at -1, while the call still
            // succeeds.
            var third = outData.Length >= 12
                ? (outData[11] << 8) + outData[10]
                : -1;
            speeds = new FanSpeeds(first, second, third);
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达 WMI：读风扇转速失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>按控制中心口径设置最大风扇开关：<c>0</c>=CPU、<c>1</c>=GPU；值 <c>1</c>=开、<c>0</c>=关。</summary>
    internal bool TrySetFanManualSwitch(byte fanType, bool on)
    {
        // Channels other than 0 and 1 are rejected before any WMI call.
        if (fanType > 1)
        {
            return false;
        }

        return TryWriteTwo(Function.MaxFanSpeedSwitch, fanType, on ? (byte)1 : (byte)0);
    }

    /// <summary>按控制中心口径读最大风扇开关，<c>1</c> 视为开启、<c>0</c> 视为关闭。</summary>
    internal bool TryReadFanManualSwitch(byte fanType, out bool on)
    {
        on = false;
        if (fanType > 1)
        {
            return false;
        }

        try
        {
            // ⭐ 回显校验读：回应里 OutData[3] 必须是功能号 20，回显不符 ⇒ 整次读数作废。
            var outData = Invoke(MethodGet, Function.MaxFanSpeedSwitch, [fanType]);
            if (outData is null || outData.Length <= 4)
            {
                return false;
            }

            if (outData[3] != (byte)Function.MaxFanSpeedSwitch)
            {
                Logger.WriteLineIfChanged(
                    "obtaza-fanswitch-echo",
                    $"宝龙达 WMI：⚠️ 读功能号 20 回显不符（OutData[3]={outData[3]}）⇒ 本次读数作废（⛔ 不当有效值）");
                return false;
            }

            // A sixth byte is preferred when present; a 5-byte response falls back to OutData[4].
            var raw = outData.Length > 5 ? outData[5] : outData[4];
            if (raw is not (0 or 1))
            {
                // 已知取值只有 0/1，其余一律当作读不到。
                var raw5 = outData.Length > 5 ? outData[5].ToString() : "无";
                Logger.WriteLineIfChanged(
                    "obtaza-fanswitch-unknown",
                    $"宝龙达 WMI：⚠️ 功能号 20 读到未知取值 {raw}（OutData[4]={outData[4]} · OutData[5]={raw5}）⇒ 当作读不到 ✅");
                return false;
            }

            // Only 0 or 1 reach this line, so on reflects the read exactly.
            on = raw == 1;
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("obtaza-fanswitch-read", "宝龙达 WMI：读功能号 20 失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>并列读双通道最大风扇开关；两路都读到才返回 true。</summary>
    internal bool TryReadFanManualSwitches(out bool firstChannelOn, out bool secondChannelOn)
    {
        firstChannelOn = false;
        secondChannelOn = false;
        // Both channels are always read, even when the first fails, so each out value reflects its
        // own read.
        var readFirst = TryReadFanManualSwitch(0, out firstChannelOn);
        var readSecond = TryReadFanManualSwitch(1, out secondChannelOn);
        return readFirst && readSecond;
    }

    /// <summary>设置最大风扇目标值（单位 100 RPM）。</summary>
    internal bool TrySetMaxFanSpeed(byte fanType, byte speedUnits100Rpm)
    {
        if (fanType > 1)
        {
            return false;
        }

        // Example: speedUnits100Rpm = 45 requests 4500 RPM on the chosen channel.
        return TryWriteTwo(Function.MaxFanSpeed, fanType, speedUnits100Rpm);
    }

    /// <summary>读最大风扇目标值（单位 100 RPM）。</summary>
    internal bool TryReadMaxFanSpeed(byte fanType, out byte speedUnits100Rpm)
    {
        speedUnits100Rpm = 0;
        if (fanType > 1)
        {
            return false;
        }

        try
        {
            // fanType is sent in InData[4] and the value is taken from OutData[5], so at least 6
            // bytes are required.
            var outData = Invoke(MethodGet, Function.MaxFanSpeed, [fanType]);
            if (outData is null || outData.Length <= 5)
            {
                return false;
            }

            speedUnits100Rpm = outData[5];
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("obtaza-fanspeed-read", "宝龙达 WMI：读功能号 21 失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>发送原始 Get 载荷，不复用内部读包装。</summary>
    internal bool TryInvokeRawGet(
        Function function,
        byte[]? payload,
        out byte[]? outData)
    {
        outData = null;
        try
        {
            outData = Invoke(MethodGet, function, payload);
            // Success needs only a non-null response, even an empty one; a null payload sends the
            // header alone.
            return outData is not null;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达 WMI：原始 Get 失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>发送原始 Set 载荷（载荷最多 28 字节），不复用内部写包装。</summary>
    internal bool TryInvokeRawSet(
        Function function,
        byte[]? payload,
        out byte[]? outData)
    {
        outData = null;
        try
        {
            outData = Invoke(MethodSet, function, payload);
            // Payload bytes beyond 28 are dropped by Invoke; success needs only a non-null
            // response.
            return outData is not null;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达 WMI：原始 Set 失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>置位后不再读功能号 22 的厂商温度。</summary>
    /// <remarks>
    /// 此时温度来自 LibreHardwareMonitor 的 CPU Package 传感器。
    /// </remarks>
    internal static bool VendorTemperatureUnsupported { get; set; }

    /// <summary>读 CPU 温度（C）——实测有效才给值，不有效返回 false。</summary>
    internal bool TryReadCpuTemperature(out int celsius)
    {
        celsius = -1;
        // Checked before any WMI call, so no request is sent while the flag is set.
        if (VendorTemperatureUnsupported)
        {
            return false;
        }

        try
        {
            var outData = Invoke(MethodGet, Function.CpuThermometer);
            if (outData is null || outData.Length <= 4)
            {
                return false;
            }

            // 0 或 255 视为「不支持/未知」。
            var raw = outData[4];
            if (raw == 0 || raw == 255)
            {
                return false;
            }
            celsius = raw;
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达 WMI：读 CPU 温度失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>读自定义 CPU 功耗开关状态。</summary>
    internal bool TryReadCpuCustomEnabled(out bool enabled)
    {
        enabled = false;
        // Any state other than 0x01 reads as disabled while the method still returns true.
        if (!TryReadByte(Function.CpuPower, out var state))
        {
            return false;
        }

        enabled = state == 0x01;
        return true;
    }

    /// <summary>开关自定义 CPU 功耗。</summary>
    internal bool TrySetCpuCustomEnabled(bool enabled)
    {
        // Writes 1 or 0, the same bytes as CpuPowerSub.OpenState and CpuPowerSub.CloseState.
        return TryWriteByte(Function.CpuPower, enabled ? (byte)1 : (byte)0);
    }

    /// <summary>写 CPU 长时间功率上限（单位 W）。</summary>
    internal bool TrySetCpuLongPower(byte watts)
    {
        // Sends the sub-function and then the value in InData[4..5]; for example, 45 W becomes the
        // payload [0x02, 45].
        return TryWriteTwo(Function.CpuPower, (byte)CpuPowerSub.LongPower, watts);
    }

    /// <summary>写 CPU 短时间（瞬时火力）功率上限（单位 W）。</summary>
    internal bool TrySetCpuShortPower(byte watts)
    {
        return TryWriteTwo(Function.CpuPower, (byte)CpuPowerSub.ShortPower, watts);
    }

    /// <summary>写 CPU 温度墙上限（单位 ℃）。</summary>
    internal bool TrySetCpuTempWall(byte celsius)
    {
        return TryWriteTwo(Function.CpuPower, (byte)CpuPowerSub.CpuTempWallState, celsius);
    }

    /// <summary>读显卡模式：<see cref="GpuModeHybrid"/> / <see cref="GpuModeDiscrete"/>；带回显校验，未知取值当作读不到。</summary>
    internal bool TryReadGpuMode(out int mode)
    {
        mode = -1;
        if (!TryReadByteChecked(Function.GpuMode, out var raw))
        {
            return false;
        }

        // Any echoed read other than 0 or 1 is refused, leaving mode at -1.
        if (raw != GpuModeHybrid && raw != GpuModeDiscrete)
        {
            Logger.WriteLineIfChanged(
                "obtaza-gpumode-unknown",
                $"宝龙达 显卡模式：⚠️ 读到**未知取值** {raw}（⭐ 已知只有 0=混合 / 1=独显直连 ⚠️）⇒ ⭐ 当作读不到 ✅");
            return false;
        }

        mode = raw;
        return true;
    }

    /// <summary>写显卡模式：先读当前值，读不到就不写；已是目标值则不写。</summary>
    internal bool TrySetGpuMode(int mode)
    {
        if (mode != GpuModeHybrid && mode != GpuModeDiscrete)
        {
            Logger.WriteLine($"宝龙达 显卡模式：⭐ 拒绝写入不支持的值 {mode}（⭐ 只接受 0=混合 / 1=独显直连 ✅）");
            return false;
        }

        // The current mode must be readable before anything is written; if it cannot be read, the
        // method returns false without sending a Set.
        if (!TryReadGpuMode(out var current))
        {
            Logger.WriteLine("宝龙达 显卡模式：⚠️ **读不到当前模式** ⇒ ⭐ 拒绝盲写（⭐ 功能号 9 真机未验证 ⚠️） ⇒ ⭐ 本次不动，⛔ 一个字节都不写 ✅");
            return false;
        }

        // Returns true without a write when the value already matches, so repeated calls send
        // nothing.
        if (current == mode)
        {
            Logger.WriteLine($"宝龙达 显卡模式：⭐ 已经是目标值 {mode} ⇒ ⛔ 无需写入 ✅");
            return true;
        }

        return TryWriteByte(Function.GpuMode, (byte)mode);
    }

    /// <summary>开关静音亮灯。</summary>
    internal bool TrySetLogoLight(bool on)
    {
        return TryWriteByte(Function.AmbientLight, on ? (byte)1 : (byte)0);
    }

    /// <summary>读静音亮灯状态。</summary>
    internal bool TryReadLogoLight(out bool on)
    {
        on = false;
        if (!TryReadByte(Function.AmbientLight, out var state))
        {
            return false;
        }

        // Only a state of 1 counts as on; any other value reads as off, yet the method returns
        // true.
        on = state == 1;
        return true;
    }

    /// <summary>写键盘灯颜色；调用不抛异常即视为成功。</summary>
    internal bool TrySetKeyboardColor(byte r, byte g, byte b)
    {
        try
        {
            // Success only means Invoke did not throw; the response is discarded.
            _ = Invoke(MethodSet, Function.RgbKeyboardColor, [r, g, b]);
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达 WMI：写键盘灯颜色失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>写键盘灯亮度（0..4，超出按 4 写）。</summary>
    internal bool TrySetKeyboardBrightness(byte level0to4)
    {
        // Example: a level of 7 is written as 4, while 0..4 pass through unchanged.
        return TryWriteByte(Function.RgbKeyboardBrightness, level0to4 > 4 ? (byte)4 : level0to4);
    }

    /// <summary>写键盘灯模式。</summary>
    internal bool TrySetKeyboardMode(byte mode)
    {
        return TryWriteByte(Function.RgbKeyboardMode, mode);
    }

    /// <summary>
    /// Only sets the flag under the lock; a call already holding the lock finishes first, and later
    /// Invoke or ReadMode calls throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }
    }
}
