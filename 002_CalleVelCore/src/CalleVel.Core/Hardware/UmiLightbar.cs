/*
 * Drives a lightbar through an ACPI driver device by reading and writing single
 * embedded-controller bytes with DeviceIoControl. Each public method opens its own handle with
 * Open, does its reads and writes through Read and Write, and closes the handle in a finally
 * block, so no state is kept between calls. Power and effect changes read the current AC and DC
 * control bytes, keep some bits, set others, and write both banks. Colors are scaled into channel
 * values of 0..200 and written identically to both banks.
 */
using System;
using System.Runtime.InteropServices;

namespace CalleVel.Hardware
{
    // 悟空的灯条：AC 用 EC 0x748 / 0x749 / 0x74A / 0x74B，DC 用 0x7E2 / 0x7E3 / 0x7E4 / 0x7E5（通道值 = 档位*2）
    internal static class UmiLightbar
    {
        private const string DevicePath = @"\\.\ACPIDriver";
        private const uint IoctlEcRead = 0x9C40A488;
        private const uint IoctlEcWrite = 0x9C40A48C;
        private const ushort AcCtrl = 0x748;
        private const ushort AcR = 0x749;
        private const ushort AcG = 0x74A;
        private const ushort AcB = 0x74B;
        private const ushort DcCtrl = 0x7E2;
        private const ushort DcR = 0x7E3;
        private const ushort DcG = 0x7E4;
        private const ushort DcB = 0x7E5;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr CreateFile(string name, uint access, uint share,
            IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr handle, uint code, IntPtr inBuffer,
            int inSize, IntPtr outBuffer, int outSize, out int returned, IntPtr overlapped);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        // 读当前状态：返回灯条是否开启及当前 RGB（取 0..100 档）；读取失败返回 false。
        internal static bool TryReadStatus(out bool on, out int red, out int green, out int blue)
        {
            // Outputs are preset so the early return on a failed open leaves on=false and every
            // color at -1.
            on = false; red = green = blue = -1;
            IntPtr handle = Open();
            if (handle == IntPtr.Zero) return false;
            try
            {
                int rawCtrl = Read(handle, AcCtrl);
                // A failed control read (-1) is treated as 0, so the bit test below reports off,
                // while the raw value still decides the return value.
                int ctrl = Math.Max(rawCtrl, 0);
                // Channel bytes hold level*2, so halving gives the 0..100 level; a failed read of
                // -1 becomes 0 under integer division.
                red = Read(handle, AcR) / 2;
                green = Read(handle, AcG) / 2;
                blue = Read(handle, AcB) / 2;
                // On means bit 0 set and bit 2 clear, which matches what SetPower writes: 0x01 for
                // on, 0x05 for off.
                on = (ctrl & 0x04) == 0 && (ctrl & 0x01) != 0;
                // Only the control read decides success; failed color reads are not reported.
                return rawCtrl >= 0;
            }
            finally { CloseHandle(handle); }
        }

        internal static bool SetPower(bool on)
        {
            IntPtr handle = Open();
            if (handle == IntPtr.Zero) return false;
            try
            {
                int acOld = Read(handle, AcCtrl), dcOld = Read(handle, DcCtrl);
                // Mask 0xFA clears bits 0 and 2 and keeps the rest, so an old value of 0x8B
                // becomes 0x8B when on and 0x8F when off.
                byte acNew = (byte)((((acOld < 0 ? 0 : acOld) & 0xFA) | (on ? 0x01 : 0x05)));
                byte dcNew = (byte)((((dcOld < 0 ? 0 : dcOld) & 0xFA) | (on ? 0x01 : 0x05)));
                bool wroteAc = Write(handle, AcCtrl, acNew);
                bool wroteDc = Write(handle, DcCtrl, dcNew);
                // The read-back values only feed the log line.
                int acBack = Read(handle, AcCtrl), dcBack = Read(handle, DcCtrl);
                Logger.WriteError($"[umi-lightbar] 电源={(on ? "开" : "关")} · AC={wroteAc} DC={wroteDc} · 回读AC=0x{(acBack < 0 ? "??" : acBack.ToString("X2"))} DC=0x{(dcBack < 0 ? "??" : dcBack.ToString("X2"))}");
                // Success means at least one bank accepted its write.
                return wroteAc || wroteDc;
            }
            finally { CloseHandle(handle); }
        }

        // 写入灯效控制位；给了颜色时同时按亮度写入 RGB
        internal static bool SetEffect(string effect, System.Drawing.Color? color, int lightLevel)
        {
            IntPtr handle = Open();
            if (handle == IntPtr.Zero) return false;
            try
            {
                int acOld = Read(handle, AcCtrl), dcOld = Read(handle, DcCtrl);
                // These names must match exactly, including case, unlike Breathing and Off, which
                // ignore case.
                bool colorful = effect is "Colorful" or "Rainbow" or "ColorMarquee" or "Welcome" or "ColorfulMode" or "Mix";
                bool breathing = string.Equals(effect, "Breathing", StringComparison.OrdinalIgnoreCase);
                bool off = string.Equals(effect, "Off", StringComparison.OrdinalIgnoreCase);
                // Off keeps every bit except 0 and 2 and sets 0x05, as SetPower does. The other
                // effects keep only the bits in 0x72 and set 0x89 (colorful), 0x09 (breathing) or
                // 0x01. For an old value of 0xFF, that gives 0xFB, 0x7B or 0x73.
                byte acNew = (byte)(off ? (acOld & 0xFA) | 0x05 : colorful ? (acOld & 0x72) | 0x89 : breathing ? (acOld & 0x72) | 0x09 : (acOld & 0x72) | 0x01);
                byte dcNew = (byte)(off ? (dcOld & 0xFA) | 0x05 : colorful ? (dcOld & 0x72) | 0x89 : breathing ? (dcOld & 0x72) | 0x09 : (dcOld & 0x72) | 0x01);
                Write(handle, AcCtrl, acNew);
                Write(handle, DcCtrl, dcNew);
                if (color != null)
                {
                    // 亮度：0 及以下=全灭，1..4=四档，5..100=百分比，更大=满亮
                    float bright = lightLevel switch { <= 0 => 0f, <= 4 => lightLevel / 4f, <= 100 => lightLevel / 100f, _ => 1f };
                    // Maps 0..255 to the 0..100 level, doubles it to the stored channel value and
                    // scales by brightness; R=255 at level 2 gives 255*100/255*2*0.5 = 100.
                    int ledR = Math.Clamp((int)Math.Round(color.Value.R * 100.0 / 255.0 * 2.0 * bright), 0, 255);
                    int ledG = Math.Clamp((int)Math.Round(color.Value.G * 100.0 / 255.0 * 2.0 * bright), 0, 255);
                    int ledB = Math.Clamp((int)Math.Round(color.Value.B * 100.0 / 255.0 * 2.0 * bright), 0, 255);
                    Write(handle, AcR, (byte)ledR);
                    Write(handle, AcG, (byte)ledG);
                    Write(handle, AcB, (byte)ledB);
                    // The DC bank gets the same channel values as the AC bank.
                    Write(handle, DcR, (byte)ledR);
                    Write(handle, DcG, (byte)ledG);
                    Write(handle, DcB, (byte)ledB);
                }
                Logger.WriteLine($"[umi-lightbar] 灯效={effect} · AC控制=0x{acNew:X2} · DC控制=0x{dcNew:X2} · 亮度档={lightLevel}");
                // Returns true once the handle opened, whatever the individual writes returned.
                return true;
            }
            finally { CloseHandle(handle); }
        }

        private static IntPtr Open()
        {
            // Asks for read and write access, shares read and write, and opens only an existing
            // device.
            IntPtr handle = CreateFile(DevicePath, 0xC0000000, 0x3, IntPtr.Zero, 0x3, 0, IntPtr.Zero);
            // INVALID_HANDLE_VALUE (-1) is turned into IntPtr.Zero, which every caller checks for.
            if (handle != new IntPtr(-1)) return handle;
            return IntPtr.Zero;
        }

        private static int Read(IntPtr handle, int address)
        {
            IntPtr input = Marshal.AllocHGlobal(4), output = Marshal.AllocHGlobal(0x10);
            try
            {
                Marshal.WriteInt32(input, 0, address);
                // The 4-byte input carries the address. Only the first output byte is used, and -1
                // signals a failed call or an empty reply.
                return DeviceIoControl(handle, IoctlEcRead, input, 4, output, 0x10, out int returned, IntPtr.Zero) && returned > 0
                    ? Marshal.ReadByte(output) : -1;
            }
            finally { Marshal.FreeHGlobal(input); Marshal.FreeHGlobal(output); }
        }

        private static bool Write(IntPtr handle, int address, byte value)
        {
            IntPtr input = Marshal.AllocHGlobal(8), output = Marshal.AllocHGlobal(0x10);
            try
            {
                Marshal.WriteInt32(input, 0, address);
                // The layout is the 4-byte address followed by the value byte, and only these 5
                // bytes are sent.
                Marshal.WriteByte(input, 4, value);
                return DeviceIoControl(handle, IoctlEcWrite, input, 5, output, 0x10, out int returned, IntPtr.Zero) && returned > 0;
            }
            finally { Marshal.FreeHGlobal(input); Marshal.FreeHGlobal(output); }
        }
    }
}
