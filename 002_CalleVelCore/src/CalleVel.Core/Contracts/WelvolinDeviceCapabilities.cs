using CalleVel.Hardware;
using Microsoft.Win32;

namespace CalleVel.Contracts;

/// <summary>
/// 机型能力位：HKLM 下官方控制台登记的 ItemSupport / RGBKeyboard 键 + DMI 机器身份。
/// 读不到的项保持 false / 0 / 空串。
/// </summary>
internal sealed class WelvolinDeviceCapabilities
{
    internal static readonly string[] ItemSupportPaths =
    [
        @"SOFTWARE\OEM\GamingCenter2\ItemSupport",
        @"SOFTWARE\OEM\GamingCenter\ItemSupport",
        @"SOFTWARE\OEM\ControlCenter\ItemSupport",
    ];

    internal static readonly string[] RgbKeyboardPaths =
    [
        @"SOFTWARE\OEM\GamingCenter2\RGBKeyboard",
        @"SOFTWARE\OEM\GamingCenter\RGBKeyboard",
        @"SOFTWARE\OEM\ControlCenter\RGBKeyboard",
    ];

    private static readonly Lazy<WelvolinDeviceCapabilities> _current = new(Load);

    /// <summary>本机能力位（首次访问时读注册表，之后缓存）。</summary>
    internal static WelvolinDeviceCapabilities Current => _current.Value;

    public string ProjectId { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
    public string SystemSku { get; init; } = "";
    public string BaseboardProduct { get; init; } = "";
    public string BiosVersion { get; init; } = "";
    public bool IsWelvolin { get; init; }
    public bool IsOldType { get; init; }
    public bool ProfileAvailable { get; init; }
    public bool Keyboard { get; init; }
    public int KeyboardType { get; init; }
    public bool Numpad { get; init; }
    public bool Lightbar { get; init; }
    public bool RgbLightbar { get; init; }
    public bool LogoLight { get; init; }
    public bool HingeLight { get; init; }
    public bool SyncLight { get; init; }
    public bool DisplayRefresh { get; init; }
    public bool ColorCalibration { get; init; }
    public int ColorCalibrationLevel { get; init; }
    public bool LcdOverdrive { get; init; }
    public bool LocalDimming { get; init; }
    public bool DgpuDirect { get; init; }
    public bool IgpuOnly { get; init; }
    public bool GpuHotSwap { get; init; }
    public bool NvidiaGpu { get; init; }
    public bool AmdPlatform { get; init; }
    public bool FanBoost { get; init; }
    public bool FanSettings { get; init; }
    public bool RamFan15 { get; init; }
    public bool OverclockSettings { get; init; }
    public bool CpuPerformanceTuning { get; init; }
    public bool TurboMode { get; init; }
    public bool TurboSubMode { get; init; }
    public bool SmartBalance { get; init; }
    public bool LiquidCooling { get; init; }
    public bool LiquidCoolingAutoMode { get; init; }
    public bool AcRecovery { get; init; }
    public bool? AcRecoveryOn { get; init; }

    /// <summary>静音狂暴子模式：ItemSupport 里有 TurboSubMode 值 ⇒ 支持/不支持；没有该值 ⇒ 未知。</summary>
    public FeatureAvailability SilentTurboAvailability { get; init; } = FeatureAvailability.Unknown;

    private static WelvolinDeviceCapabilities Load()
    {
        var items = ReadFirst(ItemSupportPaths);
        var rgb = ReadFirst(RgbKeyboardPaths);
        var bios = ReadValues(@"HARDWARE\DESCRIPTION\System\BIOS");
        bool B(string name) => items.TryGetValue(name, out var v) && v is int i && i != 0;
        int I(Dictionary<string, object> src, string name) => src.TryGetValue(name, out var v) && v is int i ? i : 0;
        string S(string name) => bios.TryGetValue(name, out var v) ? (v?.ToString() ?? "").Trim() : "";
        string projectId = "";
        try { projectId = MachineIdentity.ReadProjectId(out _); } catch { }
        return new WelvolinDeviceCapabilities
        {
            ProjectId = projectId,
            Manufacturer = S("SystemManufacturer"),
            Model = S("SystemProductName"),
            SystemSku = S("SystemSKU"),
            BaseboardProduct = S("BaseBoardProduct"),
            BiosVersion = S("BIOSVersion"),
            IsWelvolin = items.Count > 0,
            IsOldType = B("IsOldType"),
            ProfileAvailable = B("ProfileAvailable"),
            Keyboard = B("Keyboard") || rgb.Count > 0,
            KeyboardType = I(rgb, "KeyboardType") is > 0 and var kt ? kt : I(items, "KeyboardType"),
            Numpad = B("Numpad"),
            Lightbar = B("Lightbar"),
            RgbLightbar = B("RgbLightbar"),
            LogoLight = B("LogoLight"),
            HingeLight = B("HingeLight"),
            SyncLight = B("SyncLight"),
            DisplayRefresh = B("DisplayRefresh"),
            ColorCalibration = B("ColorCalibration"),
            ColorCalibrationLevel = I(items, "ColorCalibrationLevel"),
            LcdOverdrive = B("LcdOverdrive"),
            LocalDimming = B("LocalDimming"),
            DgpuDirect = B("DgpuDirect"),
            IgpuOnly = B("IgpuOnly"),
            GpuHotSwap = B("GpuHotSwap"),
            NvidiaGpu = B("NvidiaGpu"),
            AmdPlatform = B("AmdPlatform"),
            FanBoost = B("FanBoost"),
            FanSettings = B("FanSettings"),
            RamFan15 = B("RamFan15"),
            OverclockSettings = B("OverclockSettings"),
            CpuPerformanceTuning = B("CpuPerformanceTuning"),
            TurboMode = B("TurboMode"),
            TurboSubMode = B("TurboSubMode"),
            SmartBalance = B("SmartBalance"),
            LiquidCooling = B("LiquidCooling"),
            LiquidCoolingAutoMode = B("LiquidCoolingAutoMode"),
            AcRecovery = B("AcRecovery"),
            AcRecoveryOn = items.TryGetValue("AcRecoveryOn", out var ar) && ar is int arv ? arv != 0 : null,
            SilentTurboAvailability = !items.ContainsKey("TurboSubMode") ? FeatureAvailability.Unknown
                : B("TurboSubMode") ? FeatureAvailability.Supported : FeatureAvailability.Unsupported,
        };
    }

    private static Dictionary<string, object> ReadFirst(string[] paths)
    {
        foreach (var path in paths)
        {
            var values = ReadValues(path);
            if (values.Count > 0) return values;
        }
        return new(StringComparer.OrdinalIgnoreCase);
    }

    private static Dictionary<string, object> ReadValues(string path)
    {
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path, writable: false);
            if (key == null) return values;
            foreach (var name in key.GetValueNames())
                if (key.GetValue(name) is { } v) values[name] = v;
        }
        catch (Exception ex)
        {
            Logger.WriteLineThrottled("caps-reg-" + path, $"[caps] 读注册表 HKLM\\{path} 失败：{ex.GetType().Name}", 60_000);
        }
        return values;
    }
}
