using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CalleVel.Hardware;

/// <summary>
/// UEFI NVRAM 里的 GPU-MUX 显示模式变量（老双模模具：显卡模式存固件变量、重启后由固件切换）。只读。
/// 按变量名查找（NtEnumerateSystemEnvironmentValuesEx 枚举全部变量），需要 SeSystemEnvironmentPrivilege（管理员）。
/// </summary>
internal static class UefiGpuMux
{
    private static readonly string[] VariableNames = ["OemDisplayMode", "DisplayMode", "GpuMode", "MuxMode"];
    private const uint SystemEnvironmentValueInformation = 2;
    private const uint StatusBufferTooSmall = 0xC0000023;
    private const int NameOffset = 32;

    private static readonly Lazy<bool> MuxVariablePresent = new(() => TryRead(out _, out _, out _));

    [DllImport("ntdll.dll")]
    private static extern uint NtEnumerateSystemEnvironmentValuesEx(uint informationClass, [Out] byte[]? buffer, ref uint bufferLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivilege newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivilege
    {
        public int Count;
        public long Luid;
        public int Attributes;
    }

    /// <summary>本机存在 GPU-MUX 变量（进程内只探测一次）。</summary>
    internal static bool HasMuxVariable => MuxVariablePresent.Value;

    /// <summary>老双模模具已确认：固件里存在 GPU-MUX 显示模式变量。</summary>
    internal static bool IsLegacyDualModeConfirmed => HasMuxVariable;

    /// <summary>读取 GPU-MUX 变量：首字节为显示模式编码，name 为变量名，vendor 为其厂商 GUID。</summary>
    internal static bool TryRead(out int value, out string name, out Guid vendor)
    {
        value = 0;
        name = "";
        vendor = Guid.Empty;
        try
        {
            EnableSystemEnvironmentPrivilege();
            uint length = 0;
            uint status = NtEnumerateSystemEnvironmentValuesEx(SystemEnvironmentValueInformation, null, ref length);
            if (status != StatusBufferTooSmall || length == 0)
            {
                return false;
            }

            var buffer = new byte[length];
            if (NtEnumerateSystemEnvironmentValuesEx(SystemEnvironmentValueInformation, buffer, ref length) != 0)
            {
                return false;
            }

            // VARIABLE_NAME_AND_VALUE：NextEntryOffset, ValueOffset, ValueLength, Attributes, VendorGuid, Name[]
            for (int offset = 0; offset + NameOffset <= buffer.Length;)
            {
                int next = BitConverter.ToInt32(buffer, offset);
                int valueOffset = BitConverter.ToInt32(buffer, offset + 4);
                int valueLength = BitConverter.ToInt32(buffer, offset + 8);
                var raw = buffer.AsSpan(offset + NameOffset, Math.Max(0, valueOffset - NameOffset));
                string entryName = System.Text.Encoding.Unicode.GetString(raw).Split('\0')[0];
                if (valueLength > 0 && VariableNames.Contains(entryName, StringComparer.OrdinalIgnoreCase))
                {
                    value = buffer[offset + valueOffset];
                    name = entryName;
                    vendor = new Guid(buffer.AsSpan(offset + 16, 16));
                    return true;
                }

                if (next == 0)
                {
                    break;
                }

                offset += next;
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("uefi-gpu-mux", "[uefi-mux] 读取 NVRAM 失败：" + ex.Message);
        }

        return false;
    }

    private static void EnableSystemEnvironmentPrivilege()
    {
        if (!OpenProcessToken(Process.GetCurrentProcess().Handle, 0x0020 | 0x0008, out var token)) // ADJUST_PRIVILEGES | QUERY
        {
            return;
        }

        try
        {
            if (LookupPrivilegeValue(null, "SeSystemEnvironmentPrivilege", out var luid))
            {
                var privilege = new TokenPrivilege { Count = 1, Luid = luid, Attributes = 0x2 }; // SE_PRIVILEGE_ENABLED
                AdjustTokenPrivileges(token, false, ref privilege, 0, IntPtr.Zero, IntPtr.Zero);
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }
}
