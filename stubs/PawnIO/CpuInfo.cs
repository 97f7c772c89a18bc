// Stand-in for the CPU facts that come with PawnIO's wrapper: the processor's name and vendor, read
// with CPUID (and the registry name on Windows), and the thermal-limit range the AMD SMU accepts.
using System.Runtime.Intrinsics.X86;
using System.Text;
using Microsoft.Win32;

namespace PawnIO;

public static partial class CpuInfo
{
    /// <summary>Lowest CPU thermal limit (°C) the SMU accepts.</summary>
    public const int MinTemp = 75;

    /// <summary>The CPU's stock thermal limit (°C); higher values are not written.</summary>
    public const int DefaultTemp = 95;

    public static string? Name { get; } = ReadName();

    public static bool IsAMD { get; } = Vendor() == "AuthenticAMD"
        || (Name ?? "").Contains("AMD", StringComparison.OrdinalIgnoreCase);

    private static string Vendor()
    {
        if (!X86Base.IsSupported) return "";
        var (_, ebx, ecx, edx) = X86Base.CpuId(0, 0);
        var bytes = new byte[12];
        BitConverter.TryWriteBytes(bytes.AsSpan(0), ebx);
        BitConverter.TryWriteBytes(bytes.AsSpan(4), edx);
        BitConverter.TryWriteBytes(bytes.AsSpan(8), ecx);
        return Encoding.ASCII.GetString(bytes);
    }

    private static string? ReadName()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                if (key?.GetValue("ProcessorNameString") is string name && name.Trim().Length > 0) return name.Trim();
            }
            if (!X86Base.IsSupported || (uint)X86Base.CpuId(unchecked((int)0x80000000), 0).Eax < 0x80000004) return null;
            var brand = new StringBuilder();
            for (int leaf = 0; leaf < 3; leaf++)
            {
                var (a, b, c, d) = X86Base.CpuId(unchecked((int)0x80000002) + leaf, 0);
                foreach (var reg in new[] { a, b, c, d })
                    brand.Append(Encoding.ASCII.GetString(BitConverter.GetBytes(reg)));
            }
            return brand.ToString().TrimEnd('\0').Trim();
        }
        catch
        {
            return null;
        }
    }
}
