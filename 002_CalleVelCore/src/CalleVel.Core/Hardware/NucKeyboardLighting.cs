using CalleVel.Contracts;

namespace CalleVel.Hardware;

/// <summary>
/// 单区 RGB 键盘（NUC / 同方 EC）：
///   0x78C bits[7:5] 亮度档 0–4、bit1 关电源、bit4 软件控制；
///   颜色写 0x769–0x76B（0–50 档）后置触发字节 Latch 生效；Rainbow 交给固件（触发字节 Rainbow 位）；
///   Manual 由本程序按间隔轮播预设色（<see cref="StopCarousel"/> 停）。
/// </summary>
internal static class NucKeyboardLighting
{
    private const int Register = EcKeyboardLight.Register;
    private const byte PowerDisableBit = 0x02;
    private const byte SoftwareTakeoverBit = 0x10;
    private const int BrightnessShift = 5;

    private static readonly object Gate = new();
    private static System.Threading.Timer? _carousel;
    private static int _carouselStep;

    /// <summary>当前键盘是否单区 RGB（按机型的键盘类型判定）。</summary>
    internal static bool IsSingleZone() => KeyboardFirmwareEffects.IsSingleZoneRgb(0);

    internal static bool TryReadBrightness(out int level)
    {
        level = -1;
        if (!AcpiDriverEc.TryReadByte(Register, out byte raw)) return false;
        level = (raw & PowerDisableBit) != 0 ? 0 : Math.Min((raw >> BrightnessShift) & 0x07, 4);
        return true;
    }

    internal static void Apply(string effect, bool on, int level, int speed = 1, int colorArgb = -1)
    {
        StopCarousel();
        level = on ? Math.Clamp(level, 0, 4) : 0;
        if (!AcpiDriverEc.TryReadByte(Register, out byte raw))
        {
            Logger.WriteError("[kbd-nuc] 读 0x78C 失败，未写入");
            return;
        }
        byte next = level == 0
            ? (byte)(raw | PowerDisableBit)
            : (byte)((raw & 0x0D) | SoftwareTakeoverBit | (level << BrightnessShift));
        bool ok = AcpiDriverEc.TryWriteByte(Register, next);
        if (level > 0)
        {
            if (string.Equals(effect, "Rainbow", StringComparison.OrdinalIgnoreCase))
                ok &= EcTriggerByte.TryApply((byte)(EcTriggerByte.Rainbow | EcTriggerByte.Latch), 0);
            else if (string.Equals(effect, "Manual", StringComparison.OrdinalIgnoreCase))
                StartCarousel(Math.Clamp(speed, 1, 10));
            else
                ok &= WriteColor(colorArgb);
        }
        Logger.WriteError($"[kbd-nuc] {effect} 亮度 {level}：0x78C 0x{raw:X2} → 0x{next:X2} ⇒ {(ok ? "已写入" : "写入失败")}");
    }

    internal static void StopCarousel()
    {
        lock (Gate)
        {
            _carousel?.Dispose();
            _carousel = null;
        }
    }

    private static void StartCarousel(int seconds)
    {
        lock (Gate)
        {
            _carousel = new System.Threading.Timer(_ =>
            {
                var indexes = LightChannelSettings.DefaultManualIndexes;
                int index = indexes[Interlocked.Increment(ref _carouselStep) % indexes.Length];
                WriteColor(LightChannelSettings.ManualPalette[index - 1]);
            }, null, 0, seconds * 1000);
        }
    }

    /// <summary>写 RGB（-1 = 保持当前颜色）并置 Latch、清 Rainbow。</summary>
    private static bool WriteColor(int colorArgb)
    {
        bool ok = true;
        if (colorArgb != -1)
        {
            var c = System.Drawing.Color.FromArgb(colorArgb);
            ok = AcpiDriverEc.TryWriteByte(EcLogoLight.RgbRedAddress, (byte)(c.R * 50 / 255))
                 & AcpiDriverEc.TryWriteByte(EcLogoLight.RgbGreenAddress, (byte)(c.G * 50 / 255))
                 & AcpiDriverEc.TryWriteByte(EcLogoLight.RgbBlueAddress, (byte)(c.B * 50 / 255));
        }
        return ok & EcTriggerByte.TryApply(EcTriggerByte.Latch, EcTriggerByte.Rainbow);
    }
}
