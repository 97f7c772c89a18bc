/*
 * Turns a requested logo-light state into register values and writes them through the EC. TryApply
 * reads the current mode, white and control bytes, and Compose merges the request into them as a
 * Plan without touching hardware. TryApply then writes the Plan in an order that depends on on or
 * off, and Verify reads back the mode and white bytes to check them. A dry run stops after Compose
 * and reports the Plan without writing.
 */
using System;
using System.Drawing;

namespace CalleVel.Hardware;

// Logo bar light through the EC interface.
//
// Register map:
//   0x7AB  mode/index  bit0 set puts the firmware in manual mode
//                      upper bits brightness 0x20/0x40/0x60/0x80 = 25/50/75/100%
//   0x78C  white       0x10 is the commit bit
//                      0x02 is the power rail bit
//   0x7C5  control     bits[2:0] select the palette entry

internal static class EcLogoLight
{
    internal const int RgbRedAddress = 1897;
    internal const int RgbGreenAddress = 1898;
    internal const int RgbBlueAddress = 1899;
    internal const byte CommitBit = 0x10;
    internal const byte PowerRailBit = 0x02;

    /// <summary>
    /// These are properties, so each access calls DeclarationRuntime.RegisterAddress again rather
    /// than caching one address.
    /// </summary>
    internal static int ModeIndexAddress => DeclarationRuntime.RegisterAddress("logoLight", "modeIndex", 0x7AB);
    internal static int BacklightWhiteAddress => DeclarationRuntime.RegisterAddress("logoLight", "white", 0x78C);
    internal static int RgbControlAddress => DeclarationRuntime.RegisterAddress("logoLight", "rgbControl", 0x7C5);

    /// <summary>
    /// Indexed by the clamped level 0..4. Level 0 takes the off path in Compose, so its 0x00 entry
    /// is never ORed in.
    /// </summary>
    private static readonly byte[] BrightnessMap = [0x00, 0x20, 0x40, 0x60, 0x80];

    // Palette entries the firmware can show by index.
    private static readonly (byte Index, int R, int G, int B)[] Palette =
    [
        (1, 255, 255, 255), (2, 255, 0, 0), (3, 0, 255, 0), (4, 0, 0, 255),
        (5, 255, 255, 0), (6, 136, 0, 255), (7, 0, 255, 255)
    ];

    /// <summary>
    /// Immutable result of Compose. TriggerSet and TriggerClear are handed unchanged to
    /// EcTriggerByte.TryApply.
    /// </summary>
    internal readonly struct Plan(byte modeIndex, byte backlightWhite, byte rgbControl,
        int red, int green, int blue, byte triggerSet, byte triggerClear)
    {
        internal byte ModeIndex { get; } = modeIndex;
        internal byte BacklightWhite { get; } = backlightWhite;
        internal byte RgbControl { get; } = rgbControl;
        internal int Red { get; } = red;
        internal int Green { get; } = green;
        internal int Blue { get; } = blue;
        internal byte TriggerSet { get; } = triggerSet;
        internal byte TriggerClear { get; } = triggerClear;

        public override string ToString() =>
            $"0x7AB={ModeIndex:X2} 0x78C={BacklightWhite:X2} 0x7C5={RgbControl:X2} rgb=({Red},{Green},{Blue}) 0x767+={TriggerSet:X2} -={TriggerClear:X2}";
    }

    /// Pure. Everything caller-specific is a parameter.
    internal static Plan Compose(byte mode, byte white, byte rgbControl,
        string effect, bool on, int level, int colorArgb)
    {
        // Out-of-range levels are clamped rather than rejected, so 9 becomes 4 and -3 becomes 0,
        // which turns the light off.
        int brightness = Math.Clamp(level, 0, BrightnessMap.Length - 1);
        if (!on || brightness <= 0)
        {
            // Hand the light back to the firmware; the power rail bit is left as it is.
            return new Plan((byte)((mode & 0x1F) | 0x01), (byte)(white | CommitBit), (byte)(rgbControl & 0xF8), 0, 0, 0, 0x60, 0x80);
        }

        // The on path clears the power rail bit and sets the commit bit, so a white byte of 0x03
        // becomes 0x11.
        byte whiteOn = (byte)((white & ~PowerRailBit) | CommitBit);
        // Keeps the low five bits of the current mode and adds brightness and bit0. For example,
        // mode 0x9A at level 2 gives 0x1A | 0x40 | 0x01 = 0x5B.
        byte index = (byte)((mode & 0x1F) | BrightnessMap[brightness] | 0x01);
        int style = StyleOf(effect);

        if (style == 2)
        {
            // Breathing: one of the firmware's own palette entries.
            byte palette = NearestPalette(colorArgb);
            return new Plan(index, whiteOn, (byte)((rgbControl & 0xF8) | palette), 0, 0, 0, 0x60, 0x80);
        }

        if (style == 0)
        {
            // Rainbow: firmware-generated.
            return new Plan(index, whiteOn, (byte)(rgbControl & 0xF8), 0, 0, 0, 0xE0, 0x00);
        }

        // Register colour scales each 0..255 channel to 0..50 with integer division. For example,
        // 128 becomes 6400 / 255 = 25, and 255 becomes 50. Alpha is ignored.
        Color color = Color.FromArgb(colorArgb);
        return new Plan(index, whiteOn, (byte)(rgbControl & 0xF8),
            color.R * 50 / 255, color.G * 50 / 255, color.B * 50 / 255, 0x60, 0x80);
    }

    /// Write through the EC path and verify on readback.
    internal static bool TryApply(string effect, bool on, int brightness, int speed, int colorArgb, out string detail, bool dryRun = false)
    {
        if (DeclarationRuntime.FeatureBlocked("logoLight", "ec", "hid", "mqtt"))
        {
            detail = "声明表判定本机无 Logo 灯，未写任何寄存器";
            return false;
        }

        // The reads short-circuit, so the first failed read ends the call before Compose runs and
        // before anything is written.
        if (!AcpiDriverEc.TryReadByte(ModeIndexAddress, out byte mode)
            || !AcpiDriverEc.TryReadByte(BacklightWhiteAddress, out byte white)
            || !AcpiDriverEc.TryReadByte(RgbControlAddress, out byte rgbControl))
        {
            detail = "EC Logo 寄存器读不到（0x7AB/0x78C/0x7C5）";
            Logger.WriteLine("[ec-logo] " + detail);
            return false;
        }

        Plan plan = Compose(mode, white, rgbControl, effect, on, brightness, colorArgb);
        if (dryRun)
        {
            detail = "EC Logo 试运行（未写入）：" + plan;
            Logger.WriteLine("[ec-logo] " + detail);
            return true;
        }

        bool ok;
        if (!on || brightness <= 0)
        {
            // The single & evaluates every write even after one fails, and ok is true only if all
            // succeed. Off writes the mode byte first and the control byte last.
            ok = AcpiDriverEc.TryWriteByte(ModeIndexAddress, plan.ModeIndex)
                 & AcpiDriverEc.TryWriteByte(BacklightWhiteAddress, plan.BacklightWhite)
                 & AcpiDriverEc.TryWriteByte(RgbRedAddress, 0) & AcpiDriverEc.TryWriteByte(RgbGreenAddress, 0)
                 & AcpiDriverEc.TryWriteByte(RgbBlueAddress, 0)
                 & EcTriggerByte.TryApply(plan.TriggerSet, plan.TriggerClear, false, false)
                 & AcpiDriverEc.TryWriteByte(RgbControlAddress, plan.RgbControl);
        }
        else
        {
            // The on path writes white and control before the colour bytes, then the trigger and
            // mode, and writes white a second time at the end. Colour values are clamped again to
            // 0..50 here.
            ok = AcpiDriverEc.TryWriteByte(BacklightWhiteAddress, plan.BacklightWhite)
                 & AcpiDriverEc.TryWriteByte(RgbControlAddress, plan.RgbControl)
                 & AcpiDriverEc.TryWriteByte(RgbRedAddress, Math.Clamp(plan.Red, 0, 50))
                 & AcpiDriverEc.TryWriteByte(RgbGreenAddress, Math.Clamp(plan.Green, 0, 50))
                 & AcpiDriverEc.TryWriteByte(RgbBlueAddress, Math.Clamp(plan.Blue, 0, 50))
                 & EcTriggerByte.TryApply(plan.TriggerSet, plan.TriggerClear, false, false)
                 & AcpiDriverEc.TryWriteByte(ModeIndexAddress, plan.ModeIndex) & AcpiDriverEc.TryWriteByte(BacklightWhiteAddress, plan.BacklightWhite);
        }

        // A readback mismatch turns a successful write sequence into a failure. An empty string
        // means the readback matched.
        string verify = Verify(plan, on && brightness > 0);
        if (verify.Length > 0)
        {
            ok = false;
        }

        detail = "EC Logo " + (on && brightness > 0 ? "ON" : "OFF") + " ⇒ " + (ok ? "OK" : "FAIL") + (verify.Length > 0 ? " · " + verify : string.Empty) + "（" + plan + "）";
        Logger.WriteLine("[ec-logo] " + detail);
        return ok;
    }

    private static string Verify(Plan plan, bool expectOn)
    {
        if (!AcpiDriverEc.TryReadByte(ModeIndexAddress, out byte mode)
            || !AcpiDriverEc.TryReadByte(BacklightWhiteAddress, out byte white))
        {
            return "回读失败";
        }

        // Only bit0 and bits 5-7 of the mode are compared, and only the low two bits of white,
        // which include the power rail bit. The commit bit is not checked. For example, an
        // expected 0x5B is compared as 0x41.
        bool modeOk = (mode & 0xE1) == (plan.ModeIndex & 0xE1);
        bool whiteOk = (white & 0x03) == (plan.BacklightWhite & 0x03);
        if (modeOk && whiteOk)
        {
            return string.Empty;
        }

        return "回读不符（期望 0x7AB=" + (plan.ModeIndex & 0xE1).ToString("X2") + " 0x78C=" + (plan.BacklightWhite & 0x03).ToString("X2")
            + "，实际 0x7AB=" + mode.ToString("X2") + " 0x78C=" + white.ToString("X2") + (expectOn ? "）" : "）");
    }

    /// 0 = firmware rainbow, 1 = register colour, 2 = firmware breathing.
    private static int StyleOf(string effect)
    {
        // Matching ignores case. Any other string, including null, falls through to register
        // colour (1).
        if (string.Equals(effect, "Breathing", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        if (string.Equals(effect, "Rainbow", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        return 1;
    }

    private static byte NearestPalette(int colorArgb)
    {
        Color wanted = Color.FromArgb(colorArgb);
        byte best = 1;
        int bestDistance = int.MaxValue;
        // Picks the entry with the smallest squared RGB distance. For (200,30,30), red gives
        // 55²+30²+30² = 4825, far below white's 104275, so index 2 wins. Because the test is a
        // strict <, a tie keeps the earlier entry.
        foreach ((byte index, int red, int green, int blue) in Palette)
        {
            int dr = wanted.R - red;
            int dg = wanted.G - green;
            int db = wanted.B - blue;
            // The largest possible sum is 3 × 255² = 195075, which fits in an int.
            int distance = (dr * dr) + (dg * dg) + (db * db);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = index;
            }
        }

        return best;
    }
}
