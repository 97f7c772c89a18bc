using System;
using System.Text.Json;
using System.Threading.Tasks;
using CalleVel;
using CalleVel.Contracts;
using CalleVel.Display;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;

namespace L_Welvolin.WpfP0.Services;

internal static partial class WpfBackend
{
    /// <summary>面板开关（分区控光 / LCD Overdrive）：GCU 在线写显示主题，否则写声明表登记的 EC 地址；开关意图记在 AppConfig 供开机重放。</summary>
    private sealed class DisplayToggle(string feature, string gcuField, string configKey, Func<WelvolinHw, bool> gcuState,
        Func<bool?> cached, Action<bool?> cache)
    {
        /// <summary>
        /// Set only after a confirmed switch in this session, unlike On, which reflects the GCU or
        /// the remembered intent.
        /// </summary>
        internal bool AppliedOn;

        /// <summary>
        /// With the GCU connected this is the live hardware state; otherwise it is the last
        /// successfully applied intent from AppConfig.
        /// </summary>
        internal bool On => HwOrProgram is { IsGcuConnected: true } hw ? gcuState(hw) : AppConfig.Is(configKey);

        internal bool? ChannelState => cached();

        /// <summary>探测本地 EC 通道：声明表有地址且读得通 ⇒ 有；未声明 ⇒ 无。结果写入支持缓存。</summary>
        internal bool QueryLocal()
        {
            int address = DeclarationRuntime.RegisterAddress(feature, "address", -1);
            // An address of -1 means not declared, so the feature is reported absent without
            // touching the EC.
            bool present = address >= 0 && AcpiDriverEc.TryReadByte(address, out _);
            cache(present);
            return present;
        }

        internal async Task<bool> SwitchAsync(bool on)
        {
            bool ok;
            if (HwOrProgram is { IsGcuConnected: true } hw)
                ok = await hw.SetAndConfirm(WelvolinHw.ControlTopicOf(WelvolinHw.DisplayTopic),
                    new() { [gcuField] = on ? 1 : 0 }, () => gcuState(hw) == on).ConfigureAwait(false);
            else
            {
                int address = DeclarationRuntime.RegisterAddress(feature, "address", -1);
                // The byte is read back and must equal the written 1 or 0; a write the EC ignores
                // counts as a failure.
                ok = address >= 0 && AcpiDriverEc.TryWriteByte(address, on ? 1 : 0)
                     && AcpiDriverEc.TryReadByte(address, out byte back) && back == (on ? 1 : 0);
            }
            // The intent is stored only on success, so a failed switch is never replayed at boot.
            if (ok)
            {
                AppliedOn = on;
                AppConfig.Set(configKey, on ? 1 : 0);
                AppConfig.Flush();
            }
            Logger.WriteLine($"[display] {feature} ⇒ {(on ? "开" : "关")} {(ok ? "成功" : "失败")}");
            return ok;
        }
    }

    /// <summary>
    /// Each toggle pairs a declaration feature name, a GCU display field and an AppConfig key; all
    /// three must refer to the same feature.
    /// </summary>
    private static readonly DisplayToggle LocalDimming = new("localDimming", "LocalDimming", "local_dimming", hw => hw.LocalDimming,
        () => AcpiDisplaySwitch.LocalDimmingSupportCached, v => AcpiDisplaySwitch.LocalDimmingSupportCached = v);

    private static readonly DisplayToggle LcdOverdrive = new("lcdOverdrive", "LcdOverdrive", "lcd_overdrive", hw => hw.LcdOverdrive,
        () => AcpiDisplaySwitch.LcdOverdriveSupportCached, v => AcpiDisplaySwitch.LcdOverdriveSupportCached = v);

    /// <summary>开机按记忆重放面板开关已做完（重放后仍没生效的，界面提示用户再点一次）。</summary>
    internal static bool DisplayToggleReplayDone { get; set; }

    /// <summary>
    /// Either the capability bit or the backend's support report is enough; with no backend, it is
    /// unsupported.
    /// </summary>
    internal static bool SupportsLocalDimming => HwOrProgram is { } hw
        && (hw.Capabilities?.LocalDimming == true || hw.LocalDimmingSupport == true);
    internal static bool LocalDimmingOn => LocalDimming.On;
    internal static bool LocalDimmingAppliedOn => LocalDimming.AppliedOn;
    internal static bool? LocalDimmingChannelState => LocalDimming.ChannelState;
    /// <summary>
    /// A positive backend report skips the EC probe, so the local support cache is updated only
    /// when the backend does not confirm.
    /// </summary>
    internal static bool QueryLocalDimmingSupport() => HwOrProgram?.LocalDimmingSupport == true || LocalDimming.QueryLocal();
    internal static Task<bool> SwitchLocalDimmingAsync(bool on) => LocalDimming.SwitchAsync(on);

    internal static bool LcdOverdriveOn => LcdOverdrive.On;
    internal static bool LcdOverdriveAppliedOn => LcdOverdrive.AppliedOn;
    internal static bool? LcdOverdriveChannelState => LcdOverdrive.ChannelState;
    internal static bool QueryLcdOverdriveSupport() => HwOrProgram?.LcdOverdriveSupport == true || LcdOverdrive.QueryLocal();
    internal static Task<bool> SwitchLcdOverdriveAsync(bool on) => LcdOverdrive.SwitchAsync(on);

    /// <summary>GCU 未报校色档位时：按能力位，否则按已装的官方 ICC 档。</summary>
    internal static int ColorCalibrationLevel()
        => HwOrProgram?.Capabilities is { } caps ? caps.ColorCalibrationLevel : IccHelper.HighestStandardLevel();

    private static string LocalColorProfileKey(string mode) => "display_effect_local_" + mode;

    /// <summary>本工具自己的屏幕效果参数：用户调过的按保存值，否则为中性默认值。</summary>
    internal static DisplayEffectProfile DefaultColorEffectProfile(string mode)
    {
        var json = AppConfig.GetString(LocalColorProfileKey(mode));
        try
        {
            // Missing, blank, malformed or literal-null JSON falls through to the neutral
            // defaults.
            if (!string.IsNullOrWhiteSpace(json) && JsonSerializer.Deserialize<DisplayEffectProfile>(json) is { } saved)
                return saved;
        }
        catch (JsonException) { }
        // Neutral profile: 6500 K, full RGB gains, unity vibrance, contrast and gamma, and
        // brightness 50.
        return new DisplayEffectProfile
        {
            Name = mode, Brightness = 50, ColorTemp = 6500, ColorR = 255, ColorG = 255, ColorB = 255,
            VibrantValue = 1f, Constrast = 1f, Gamma = 1f,
        };
    }

    /// <summary>保存本工具的屏幕效果参数并用软件色彩增强套用。</summary>
    internal static void ApplyLocalColorProfile(string name, int brightness, int colorTemp,
        float r, float g, float b, float vibrant, float contrast, float gamma)
    {
        var profile = new DisplayEffectProfile
        {
            Name = name, Brightness = brightness, ColorTemp = colorTemp, ColorR = r, ColorG = g, ColorB = b,
            VibrantValue = vibrant, Constrast = contrast, Gamma = gamma,
        };
        // Stored per mode, e.g. mode "game" under "display_effect_local_game".
        AppConfig.Set(LocalColorProfileKey(name), JsonSerializer.Serialize(profile));
        AppConfig.Flush();
        Logger.WriteLine($"[display-effect] 本地效果 {name} 已保存 ⇒ 套用={SoftwareColorEnhancement.Apply(name)}");
    }

    /// <summary>本工具的屏幕效果恢复默认参数；效果开着时立即重新套用。</summary>
    internal static void ApplyLocalColorEffect(string mode)
    {
        // With the key gone, DefaultColorEffectProfile returns the neutral defaults for this mode.
        AppConfig.Remove(LocalColorProfileKey(mode));
        AppConfig.Flush();
        // Re-applied only while the display effect is on; otherwise the defaults are used the next
        // time it is turned on.
        if (AppConfig.Is("display_effect"))
            Logger.WriteLine($"[display-effect] 本地效果 {mode} 恢复默认 ⇒ 套用={SoftwareColorEnhancement.Apply(mode)}");
    }
}
