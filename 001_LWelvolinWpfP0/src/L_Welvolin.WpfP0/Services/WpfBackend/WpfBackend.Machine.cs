using System.Reflection;
using System.Runtime.InteropServices;
using CalleVel;
using CalleVel.Contracts;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;
using CalleVel.Mode;

namespace L_Welvolin.WpfP0.Services;

/// <summary>机型事实、能力位与功能门。</summary>
internal static partial class WpfBackend
{
    /// <summary>
    /// Built at most once per process, and only when the router has no decision to supply an
    /// identity.
    /// </summary>
    private static readonly Lazy<MachineIdentity> Identity = new(MachineIdentity.Collect);

    /// <summary>
    /// Only the init result is cached. Non-AMD machines get false without touching the SMU, and the
    /// service is disposed right after the attempt.
    /// </summary>
    private static readonly Lazy<bool> SmuInitialized = new(() =>
    {
        if (!CpuVendor.IsAmd) return false;
        using var smu = new RyzenSmuService();
        return smu.Initialize(typeof(RyzenSmuService).Assembly);
    });

    /// <summary>机型身份：路由已采集的优先，否则本进程采集一次。</summary>
    private static MachineIdentity Machine => BackendRouter.LastDecision?.Identity ?? Identity.Value;

    /// <summary>
    /// With no backend attached, every machine predicate here reads as false.
    /// </summary>
    internal static bool MachineConnected => HwOrProgram?.IsConnected == true;
    internal static bool MachineGcuConnected => HwOrProgram?.IsGcuConnected == true;
    internal static bool MachineIsGcu => HwOrProgram?.ActiveBackend == WelvolinBackendKind.WelvolinGcuMqtt;
    internal static bool MachineIsObtaza => HwOrProgram?.UsesObtaza == true;
    internal static bool MachineIsObtaza30 => HwOrProgram?.IsObtaza30Series == true;
    internal static bool MachineIsNucUmiFamily => HwOrProgram?.IsNucUmiFamily == true;
    internal static bool MachineIsIntelNuc => HwOrProgram?.IsIntelNucMachine == true;
    internal static bool MachineIsUmi => HwOrProgram?.IsUmiMachine == true;
    internal static bool MachineIsSmuCustomApu => HwOrProgram?.SmuCustomApu == true;
    internal static bool MachineIsWujieSmuApu => HwOrProgram?.WujieSmuApu == true;

    internal static bool IsTongfangFamily => Machine.TongfangFamily;
    internal static bool TongfangFamily() => Machine.TongfangFamily;
    internal static bool IsXingyaoPlatform => XingyaoPmc2.IsXingyaoPlatform();
    internal static bool IsAmdCpu() => CpuVendor.IsAmd;
    internal static bool IsIntelCpu() => CpuVendor.IsIntel;
    internal static string BoardProduct() => BatteryLimitPlatform.BoardProduct();
    internal static bool RuntimeModelSupported => RuntimeModelSupport.Current().IsSupported;

    /// <summary>声明表：性能档命令用双字节定点布局。</summary>
    internal static bool TwoByteFixedpointLayout => DeclarationRuntime.Flag("performanceMode", "twoByteFixedpoint");

    internal static bool UefiMuxVariablePresent => UefiGpuMux.HasMuxVariable;

    [DllImport("kernel32.dll", EntryPoint = "GetFirmwareEnvironmentVariableExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFirmwareEnvironmentVariableEx(string name, string guid, byte[] buffer, uint size, out uint attributes);

    [DllImport("kernel32.dll", EntryPoint = "SetFirmwareEnvironmentVariableExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetFirmwareEnvironmentVariableEx(string name, string guid, byte[] value, uint size, uint attributes);

    /// <summary>写 UEFI NVRAM 显卡模式变量（冷切换，重启后由固件生效）：只改首字节的显示模式编码。</summary>
    internal static bool UefiWriteColdMode(int mode, out string detail)
    {
        // The variable must already exist. `current` is only used for the detail text.
        if (!UefiGpuMux.TryRead(out int current, out string name, out Guid vendor))
        {
            detail = "NVRAM 中没有显卡模式变量";
            return false;
        }
        // Selects the AMD or non-AMD decoding of the OEM display-mode byte. Either the backend
        // flag or the CPU vendor is enough.
        bool amd = HwOrProgram?.IsAmdPlatformForLimits == true || CpuVendor.IsAmd;
        // Tries every byte value 0–255 and keeps the first whose decoded mode maps to the
        // requested GPU mode. The default is -1 because 0 is a valid code. If 0x02 and 0x05 both
        // match, 0x02 is used.
        int code = Enumerable.Range(0, 256).FirstOrDefault(b =>
            GpuRouteInference.DecodeOemDisplayMode((byte)b, amd) is { } decoded && GpuRouteInference.ToGpuMode(decoded) == mode, -1);
        if (code < 0)
        {
            detail = $"模式 {mode} 没有对应的 {name} 编码";
            return false;
        }
        string guid = vendor.ToString("B");
        var buffer = new byte[256];
        // The whole variable is read first so the write keeps every byte after the first, its
        // length and its attributes. A return of 0 means the read failed.
        uint length = GetFirmwareEnvironmentVariableEx(name, guid, buffer, (uint)buffer.Length, out uint attributes);
        if (length == 0)
        {
            detail = $"读取 {name} 失败（Win32 错误 {Marshal.GetLastWin32Error()}）";
            return false;
        }
        // Only the first byte changes. The rest is written back as read.
        buffer[0] = (byte)code;
        bool ok = SetFirmwareEnvironmentVariableEx(name, guid, buffer, length, attributes);
        detail = ok ? $"{name} 0x{current:X2} → 0x{code:X2}" : $"写入 {name} 失败（Win32 错误 {Marshal.GetLastWin32Error()}）";
        return ok;
    }

    // ---- 能力位与功能门 ----

    /// <summary>读后端能力对象上与 name 同名的能力位（bool，或 1 表示有的整数）。</summary>
    internal static bool CapabilityFlag(WelvolinDeviceCapabilities? caps, string name) =>
        caps?.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(caps) switch
        {
            bool b => b,
            int i => i == 1,
            _ => false,
        };

    /// <summary>
    /// Reads from the currently attached backend. No backend or a missing property gives false.
    /// </summary>
    internal static bool CapabilityFlag(string name) => CapabilityFlag(HwOrProgram?.Capabilities, name);

    /// <summary>
    /// Null when there is no backend or the name is not a FeatureId member. Enum.TryParse is
    /// case-sensitive here and also accepts numeric strings.
    /// </summary>
    private static FeatureDecision? Decision(string feature) =>
        HwOrProgram is { } hw && Enum.TryParse(feature, out FeatureId id) ? FeatureGate.Get(id, hw) : null;

    /// <summary>功能门三态：1 支持，0 不支持，-1 未知。</summary>
    internal static int FeatureState(string feature) => Decision(feature)?.State switch
    {
        FeatureAvailability.Supported => 1,
        FeatureAvailability.Unsupported => 0,
        _ => -1,
    };

    /// <summary>功能门判定；门未覆盖时回落到 legacy 判据。</summary>
    internal static bool SupportsFeature(string feature, bool legacySupport) =>
        HwOrProgram is { } hw && Enum.TryParse(feature, out FeatureId id)
            ? FeatureGate.ResolveSupportOrLegacy(id, hw, legacySupport)
            : legacySupport;

    /// <summary>
    /// The backend capability flag of the same name serves as the legacy answer when the gate has
    /// no verdict.
    /// </summary>
    internal static bool SupportsFeatureWithCapability(string feature, string capability) =>
        SupportsFeature(feature, CapabilityFlag(capability));

    /// <summary>功能门判定支持，或硬件自报支持。</summary>
    internal static bool FeatureOrHardware(string feature, bool hardware) =>
        Decision(feature)?.IsSupported == true || hardware;

    // ---- 静音狂暴 ----

    /// <summary>静音狂暴能力三态：1 有，0 无，-1 能力未上报。</summary>
    internal static int SilentTurboStateOf(WelvolinDeviceCapabilities? caps) =>
        caps == null ? -1 : CapabilityFlag(caps, "TurboSubMode") ? 1 : 0;

    internal static int SilentTurboState => SilentTurboStateOf(HwOrProgram?.Capabilities);

    /// <summary>当前处于狂暴档且记忆的子模式是静音狂暴。</summary>
    internal static bool SilentTurboActive =>
        AppConfig.Is("turbo_submode_silent")
        && (GcuTryReadVisualMode(out int visual) ? visual : Service?.CurrentMode ?? -1) == 1;

    internal static bool TurboSubModeSupported() => TurboSubModeWmi.IsSupported();

    // ---- SMU / 宝龙达功耗墙 ----

    internal static bool SmuReady() => SmuInitialized.Value;

    /// <summary>SMU 自定义功耗范围：(功耗下限, 功耗上限, 温度墙下限, 温度墙上限)。</summary>
    internal static (int, int, int, int) SmuLimits() =>
        (ObtazaProfile.PlMinWatts, ObtazaProfile.Pl2MaxWatts, ObtazaProfile.TccMinCelsius, ObtazaProfile.TccMaxCelsius);

    internal static bool ObtazaPl1Unset => HwOrProgram?.Pl1 == ObtazaProfile.Unset;
    internal static bool ObtazaPl2Unset => HwOrProgram?.Pl2 == ObtazaProfile.Unset;
    internal static bool ObtazaTempWallUnset => HwOrProgram?.TccTarget == ObtazaProfile.Unset;

    // ---- Windows 电源计划 ----

    internal static IReadOnlyList<(string Guid, string Name)> WinPowerPlanPlans() => WinPowerPlan.Plans();

    internal static bool WinPowerPlanSetActive(string guid) => WinPowerPlan.SetActive(guid);
}
