using System.Management;

namespace CalleVel.Hardware.Architecture;

/// <summary>
/// GCU 不在场（EC 模式）时的本机键盘灯：先判键盘类型——ITE 单键 HID（PID 6000~600B）/ EC 单区 RGB / EC 白光，
/// 白光走 <see cref="EcKeyboardLight"/>（0x78C），单区走 <see cref="NucKeyboardLighting"/>；单键 HID 由界面侧 KeyboardRgb 下发。
/// </summary>
internal static class GcuEcKeyboard
{
    internal enum KeyboardKind { None, EcWhite, EcSingleZone, HidPerKey }

    private const string KeyboardTopic = "Keyboard/Ctrl";
    private static readonly object Gate = new();
    private static KeyboardKind? _kind;
    private static volatile bool _active;

    /// <summary>EC 键盘路已接管（EC 模式启动或单区键盘恢复时标记）。</summary>
    internal static bool Active => _active;

    internal static void MarkActive()
    {
        _active = true;
        Logger.WriteLineIfChanged("gcu-ec-kbd-active", "[gcu-ec-kbd] EC 键盘路接管 · 类型=" + Kind);
    }

    /// <summary>已有一次确定的类型探测结果。</summary>
    internal static bool KindProbed => _kind.HasValue;

    internal static KeyboardKind Kind
    {
        get
        {
            lock (Gate) return (_kind ??= Probe()) ?? KeyboardKind.None;
        }
    }

    internal static bool ControllableProbed => _kind is { } k && k != KeyboardKind.None;

    internal static bool IsHid => Kind == KeyboardKind.HidPerKey;

    /// <summary>按类型探测；EC 读不通又没找到 HID 键盘时返回 null（不下定论，下次再探）。</summary>
    private static KeyboardKind? Probe()
    {
        if (HasPerKeyHid()) return KeyboardKind.HidPerKey;
        if (NucKeyboardLighting.IsSingleZone()) return KeyboardKind.EcSingleZone;
        if (EcKeyboardLight.IsWhiteOnly) return KeyboardKind.EcWhite;
        if (!AcpiDriverEc.TryReadByte(EcKeyboardLight.Register, out byte backlight)) return null;
        return (backlight & 0x01) != 0 ? KeyboardKind.EcWhite : KeyboardKind.None;
    }

    private static bool HasPerKeyHid()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'HID\\\\VID_048D&PID_60%'");
            foreach (var device in searcher.Get())
            {
                var id = device["DeviceID"]?.ToString() ?? "";
                int at = id.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
                if (at >= 0 && id.Length >= at + 8
                    && ushort.TryParse(id.AsSpan(at + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out var pid)
                    && HidKeyboardScoring.IsPerKeyKeyboard(pid))
                    return true;
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("gcu-ec-kbd-hid", "[gcu-ec-kbd] HID 键盘枚举失败：" + ex.Message);
        }
        return false;
    }

    /// <summary>按保存设置补齐缺省的效果/亮度后下发；单键 HID 不走这里。</summary>
    internal static bool ApplyFromSettings(string? effect, bool on, int? level = null)
    {
        var saved = LightingSettingsStore.Load(KeyboardTopic, "Single");
        int lv = level ?? saved.Light;
        switch (Kind)
        {
            case KeyboardKind.EcWhite:
                return ApplyWhite(on, lv);
            case KeyboardKind.EcSingleZone:
                NucKeyboardLighting.Apply(effect ?? saved.Effect, on, on ? Math.Max(lv, 1) : 0);
                return true;
            default:
                Logger.WriteLineIfChanged("gcu-ec-kbd-apply", "[gcu-ec-kbd] 键盘类型=" + Kind + " ⇒ EC 路不下发");
                return false;
        }
    }

    /// <summary>白光键盘：档位 1~2，关灯置电源位。</summary>
    internal static bool ApplyWhite(bool on, int level)
        => EcKeyboardLight.TryApply(on, on ? Math.Clamp(level, 1, EcKeyboardLight.MaxBrightnessLevel) : 0);

    /// <summary>快捷键亮度：固件自己处理热键时不抢写。</summary>
    internal static bool ApplyHotkeyBrightness(int level)
        => !EcKeyboardLight.HotkeyByFirmware && ApplyFromSettings(null, level > 0, level);

    internal static bool TryReadPower(out bool on)
    {
        on = false;
        switch (Kind)
        {
            case KeyboardKind.EcWhite:
                return EcKeyboardLight.TryGet(out on, out _);
            case KeyboardKind.EcSingleZone:
                if (!NucKeyboardLighting.TryReadBrightness(out var brightness)) return false;
                on = brightness > 0;
                return true;
            default:
                return false;
        }
    }
}
