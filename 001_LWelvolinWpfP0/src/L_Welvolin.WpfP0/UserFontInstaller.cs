/*
 * Makes the HarmonyOS Sans SC family usable for the current user when it is not already listed
 * among system fonts. It copies the regular and bold files into the per-user Fonts folder and
 * writes their registry values under HKCU. It then loads them into the session with
 * AddFontResource and broadcasts WM_FONTCHANGE. The result is whether WPF can now build the
 * family. Any exception yields false. Files that already exist and registry values that already
 * match are left alone, so repeat calls change little.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace L_Welvolin.WpfP0;

internal static class UserFontInstaller
{
    private const string FontFamilyName = "HarmonyOS Sans SC";
    private const string RegularFileName = "HarmonyOS_Sans_SC_Regular.ttf";
    private const string BoldFileName = "HarmonyOS_Sans_SC_Bold.ttf";
    private const string FontsKeyPath = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";
    private const uint WM_FONTCHANGE = 0x001D;
    private const uint HWND_BROADCAST = 0xffff;
    private const uint SMTO_ABORTIFHUNG = 0x0002;

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int AddFontResource(string file);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr hWnd,
        uint msg,
        IntPtr wParam,
        IntPtr lParam,
        uint flags,
        uint timeout,
        out IntPtr result);

    internal static bool EnsureInstalled(string sourceRegular, string sourceBold)
    {
        try
        {
            // A case-insensitive substring match, so any family whose Source contains the name
            // counts as installed.
            if (IsFamilyAvailable()) return true;
            // Both source files must exist; with either one missing, nothing is copied or
            // registered.
            if (!File.Exists(sourceRegular) || !File.Exists(sourceBold)) return false;

            var userFonts = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Windows", "Fonts");
            Directory.CreateDirectory(userFonts);

            var targetRegular = Path.Combine(userFonts, RegularFileName);
            var targetBold = Path.Combine(userFonts, BoldFileName);
            CopyIfNeeded(sourceRegular, targetRegular);
            CopyIfNeeded(sourceBold, targetBold);

            using var key = Registry.CurrentUser.CreateSubKey(FontsKeyPath);
            RegisterValue(key, "HarmonyOS Sans SC Regular (TrueType)", targetRegular);
            RegisterValue(key, "HarmonyOS Sans SC Bold (TrueType)", targetBold);
            AddFontResource(targetRegular);
            AddFontResource(targetBold);
            // SMTO_ABORTIFHUNG with a 2000 ms timeout keeps a hung top-level window from holding
            // up the broadcast.
            SendMessageTimeout((IntPtr)HWND_BROADCAST, WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero,
                SMTO_ABORTIFHUNG, 2000, out _);
            // The final check builds a FontFamily in this process rather than re-reading
            // SystemFontFamilies, and counts the family as available when it has at least one
            // typeface.
            return IsFamilyAvailableInCurrentProcess();
        }
        catch { return false; }
    }

    private static bool IsFamilyAvailable()
    {
        foreach (var family in System.Windows.Media.Fonts.SystemFontFamilies)
        {
            if (family.Source.IndexOf(FontFamilyName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    private static bool IsFamilyAvailableInCurrentProcess()
    {
        try
        {
            var family = new System.Windows.Media.FontFamily(FontFamilyName);
            return family.GetTypefaces().Count > 0;
        }
        catch { return false; }
    }

    private static void CopyIfNeeded(string source, string target)
    {
        // An existing target is kept even if its contents differ from the source.
        if (File.Exists(target)) return;
        File.Copy(source, target, overwrite: false);
    }

    private static void RegisterValue(RegistryKey key, string name, string path)
    {
        var current = key.GetValue(name) as string;
        // Paths are compared ignoring case, so the value is written only when it is missing or
        // points somewhere else.
        if (current is not null && string.Equals(current, path, StringComparison.OrdinalIgnoreCase)) return;
        key.SetValue(name, path, RegistryValueKind.String);
    }
}
