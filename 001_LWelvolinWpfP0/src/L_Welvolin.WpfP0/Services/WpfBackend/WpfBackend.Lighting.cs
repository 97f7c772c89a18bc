using System;
using CalleVel;
using CalleVel.Contracts;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;

namespace L_Welvolin.WpfP0.Services;

internal static partial class WpfBackend
{
    /// <summary>
    /// Serializes creation so concurrent callers share a single engine.
    /// </summary>
    private static readonly object PerKeyRgbGate = new();

    /// <summary>进程内唯一的逐键 RGB 引擎（HID 键盘）；未建立时为 null。</summary>
    internal static KeyboardRgb? rgb;

    /// <summary>内置键盘按键状态（虚拟键码 → 是否按下），供逐键 RGB 的按键响应效果使用。</summary>
    internal static Func<int, bool>? PerKeyKeyDown { get; private set; }

    /// <summary>空闲关灯挂起中（由窗口的空闲计时器置位/清除）。</summary>
    internal static bool LightingIdleSuspended { get; set; }

    internal static bool IsLightingTemporarilySuspended => LightingIdleSuspended;

    internal static KeyboardRgb CreatePerKeyRgb() => new();

    /// <summary>确保逐键 RGB 引擎存在并已读入保存的配置；连接由调用方按需完成。创建失败返回 null。</summary>
    internal static KeyboardRgb? EnsurePerKeyRgb()
    {
        lock (PerKeyRgbGate)
        {
            // Once created, the engine is returned as is; LoadConfig runs only at creation.
            if (rgb != null) return rgb;
            try
            {
                var created = CreatePerKeyRgb();
                created.LoadConfig();
                // Assigned only after LoadConfig succeeds, so a failed load leaves rgb null and
                // the next call retries.
                return rgb = created;
            }
            catch (Exception ex)
            {
                Logger.WriteError("[hid-fx] 创建逐键 RGB 引擎失败：" + ex.Message);
                return null;
            }
        }
    }

    /// <summary>列出 HID 灯效前确保引擎已载入保存的模式。</summary>
    internal static void EnsurePerKeyRgbConfig() => EnsurePerKeyRgb();

    internal static void SetPerKeyKeyDownProvider(Func<int, bool> isKeyDown) => PerKeyKeyDown = isKeyDown;

    /// <summary>启动重放：按保存的电源/效果/亮度（百分比；未存则按档位×25）写回 HID 键盘。</summary>
    internal static bool ReapplySavedKeyboardRgb(bool powerOn, string effect, int light, int brightnessPct)
    {
        var kb = EnsurePerKeyRgb();
        // Connects on demand; with no engine or a failed connect it returns false without changing
        // the saved config.
        if (kb == null || (!kb.IsConnected && !kb.Connect())) return false;
        kb.KbPowerOn = powerOn;
        if (!powerOn)
        {
            // Power off only stops the effect and saves, leaving brightness and mode untouched.
            kb.StopCurrentEffect();
            kb.SaveConfig();
            return true;
        }
        // A saved percentage wins; a negative one falls back to level times 25 (level 3 gives 75).
        // The result is clamped to 1..100, so a lit keyboard never gets 0.
        kb.Brightness = Math.Clamp(brightnessPct >= 0 ? brightnessPct : Math.Clamp(light, 0, 4) * 25, 1, 100);
        // "hid:7" selects mode 7; any other tag keeps the current mode.
        if (effect.StartsWith("hid:", StringComparison.Ordinal) && int.TryParse(effect.AsSpan(4), out int mode))
            kb.KbHidMode = mode;
        kb.StartMode(kb.KbHidMode);
        bool ok = kb.ApplyBrightnessToDevice();
        kb.SaveConfig();
        return ok;
    }

    /// <summary>唤醒后 HID 句柄已失效：重新打开键盘。</summary>
    internal static bool ReconnectHidKeyboardForResume() => rgb?.Connect() == true;

    internal static bool IsHidKeyboardNow() => KeyboardChannelPolicy.IsHidKeyboard(HwOrProgram);

    /// <summary>灯光模式标签是键盘 MCU 固件 RGB（"mcu:" 前缀，与 HID 模式的 "hid:" 同一约定）。</summary>
    internal static bool IsMcuRgbState(string? lightingMode)
        => lightingMode?.StartsWith("mcu:", StringComparison.OrdinalIgnoreCase) == true;

    internal static bool IsNucSingleZoneKeyboard() => NucKeyboardLighting.IsSingleZone();

    internal static bool IsSingleZoneRgbKeyboard()
        => EcKbdIsSingleZone || KeyboardFirmwareEffects.IsSingleZoneRgb(HwOrProgram?.Capabilities?.KeyboardType ?? 0);

    internal static bool IteHasLightbar => IteLightingLocal.HasLightbar;
    internal static bool IteHasUsbLogo => IteLightingLocal.HasLogoChannel;
    internal static bool IteHasHinge => IteLightingLocal.HasHinge;

    internal static bool LocalLightbarSupported => GcuEcExperimental.LocalLightbar;
    internal static bool LocalLogoSupported => GcuEcExperimental.LocalLogoLight;
    internal static bool LocalHingeSupported => GcuEcExperimental.LocalHingeLight;

    /// <summary>灯条与 Logo 状态指纹相同即按同一条物理灯条处理（默认开，config lightbar_dedup=0 关闭）。</summary>
    internal static bool LightbarDedupEnabled => AppConfig.IsNotFalse("lightbar_dedup");

    /// <summary>开关显示态：硬件开着且灯光没被临时挂起。</summary>
    internal static bool LightSwitchOn(bool on, bool suspended) => on && !suspended;

    /// <summary>宝龙达键盘亮度上限：校准后的安全上限，未校准按机型声明；无后端为 0（调用方按 1 兜底）。</summary>
    internal static int KeyboardBrightnessMax()
    {
        var hw = HwOrProgram;
        if (hw == null) return 0;
        // Calibration is ensured before the cap is read; without one, the model's declared maximum
        // applies.
        hw.EnsureKeyboardLightingCalibration();
        return hw.KeyboardCalibration?.BrightnessMax ?? ObtazaProfile.BrightnessMax(hw.DgpuGeneration);
    }

    /// <summary>30 系 EC 键盘亮度档（0x1807）。</summary>
    internal static bool ReadEcKeyboardBrightness(out int level) => KeyboardEcBrightness.TryReadCurrentLevel(out level);

    /// <summary>亮度百分比 → 档位 0..4：0% 关，其余向上取整到至少 1 档（25% 一档）。</summary>
    internal static int MapPercentToLevel(int percent)
        => percent <= 0 ? 0 : Math.Clamp((percent * 4 + 99) / 100, 1, 4);

    internal static LightChannelSettings LoadLightChannelSettings(string topic, string? defaultEffect)
        => LightingSettingsStore.Load(topic, defaultEffect ?? "Single");

    internal static void SaveLightChannelSettings(string topic, LightChannelSettings settings)
        => LightingSettingsStore.Save(topic, settings);

    internal static void SaveLightChannelPower(string topic, bool powerOn, string trigger)
        => LightingSettingsStore.SavePower(topic, powerOn, trigger);

    /// <summary>逐键自定义模式刚重建：向 GCU 重新要一份键盘状态，让缓存的键盘状态以此刻为基线。</summary>
    internal static void MarkKeyboardCustomStatusBaseline() => Service?.RequestLightStatus("Keyboard/Ctrl");

    /// <summary>用户亲手改了灯光：解除空闲挂起，后续自动恢复以用户设置为准。</summary>
    internal static void NotifyLightingUserIntent()
    {
        // Only the first user change during a suspension clears it and logs.
        if (!LightingIdleSuspended) return;
        LightingIdleSuspended = false;
        Logger.WriteLine("[light] 用户操作灯光 ⇒ 解除空闲挂起");
    }
}
