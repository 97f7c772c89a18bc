using Microsoft.Win32;

namespace L_Welvolin.WpfP0.Services
{
    internal static class NvmlSafetyPolicy
    {
        internal static void Apply()
        {
        }

        private static string ReadBiosValue(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
            {
                return key?.GetValue(name) as string ?? "";
            }
        }
    }
}
