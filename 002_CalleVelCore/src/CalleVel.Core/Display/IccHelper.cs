using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CalleVel.Display;

/// <summary>
/// 本机 ICC 校色文件：官方目录（云端 / 程序目录 / Windows 颜色目录导入的原厂档）与自定义目录（用户导入，随设置备份）。
/// 应用 = 经 Windows 颜色管理（mscms）把档关联到内屏监视器（当前用户范围）并设为默认。
/// 配置：calib_factory_icc（原厂首选档名）、calib_factory_files（原厂档全集，| 分隔）。
/// </summary>
internal static class IccHelper
{
    private const string ColorDir = @"C:\Windows\System32\spool\drivers\color";
    private const string AssociationsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ICM\ProfileAssociations\Display\{4d36e96e-e325-11ce-bfc1-08002be10318}";
    private const int ScopeCurrentUser = 1;
    private const uint ClassMonitor = 0x6D6E7472; // 'mntr'
    private const int CptIcc = 0;
    private const int CpstNone = 4;

    [DllImport("mscms.dll", EntryPoint = "InstallColorProfileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool InstallColorProfile(string? machineName, string profileName);

    [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WcsAssociateColorProfileWithDevice(int scope, string profileName, string deviceName);

    [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WcsDisassociateColorProfileFromDevice(int scope, string profileName, string deviceName);

    [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WcsSetUsePerUserProfiles(string deviceName, uint deviceClass, bool usePerUserProfiles);

    [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WcsSetDefaultColorProfile(int scope, string deviceName, int profileType, int profileSubType, uint profileId, string profileName);

    /// <summary>最近一次校色导入的结果（成功与否 + 说明）。</summary>
    internal sealed record ImportOutcome(bool Success, string Detail);

    internal static string OfficialIccDir => Path.Combine(SettingsBackup.RoamingDirectory, "officialICC");

    internal static string CustomIccDir => Path.Combine(SettingsBackup.RoamingDirectory, "customICC");

    internal static List<string> ListOfficialIccFiles() => ListIccFiles(OfficialIccDir);

    internal static List<string> ListCustomIccFiles() => ListIccFiles(CustomIccDir);

    /// <summary>厂商包里的默认档（文件名含 default）。</summary>
    internal static bool IsDefaultIccName(string file)
        => Path.GetFileNameWithoutExtension(file).Contains("default", StringComparison.OrdinalIgnoreCase);

    /// <summary>标准色域档位：2 = sRGB，3 = P3，4 = AdobeRGB；不是标准档为 0。</summary>
    internal static int StandardLevelFor(string file)
    {
        string stem = Path.GetFileNameWithoutExtension(file).ToUpperInvariant();
        if (stem.Contains("ADOBE"))
        {
            return 4;
        }

        if (Regex.IsMatch(stem, @"DCI-?P3|DISPLAYP3|(?<![A-Z0-9])P3(?![A-Z0-9])"))
        {
            return 3;
        }

        return stem.Contains("SRGB") ? 2 : 0;
    }

    /// <summary>官方目录里对应档位的文件名；没有返回 null。</summary>
    internal static string? FindStandardIcc(int level)
        => ListOfficialIccFiles().FirstOrDefault(file => StandardLevelFor(file) == level);

    /// <summary>官方目录里最高的标准档位；没有标准档为 0。</summary>
    internal static int HighestStandardLevel()
        => ListOfficialIccFiles().Select(StandardLevelFor).DefaultIfEmpty(0).Max();

    /// <summary>是否属于原厂档（calib_factory_icc / calib_factory_files 登记过的文件名）。</summary>
    internal static bool IsFactoryIcc(string file)
    {
        string name = Path.GetFileName(file);
        return string.Equals(AppConfig.GetString("calib_factory_icc", null), name, StringComparison.OrdinalIgnoreCase)
               || (AppConfig.GetString("calib_factory_files", null) ?? "").Split('|').Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>原厂首选档（官方目录内的文件名）：已登记且仍在的优先，否则按云端取档的首选规则挑；没有返回空串。</summary>
    internal static string ResolveDefaultIccFile()
    {
        var official = ListOfficialIccFiles();
        string saved = AppConfig.GetString("calib_factory_icc", null) ?? "";
        if (official.Contains(saved, StringComparer.OrdinalIgnoreCase))
        {
            return saved;
        }

        return official.Count == 0 ? "" : CloudIccFetcher.PickPrimary(official);
    }

    internal static bool HasFactoryIccFile() => ResolveDefaultIccFile().Length > 0;

    /// <summary>把原厂首选档登记进配置（登记缺失或已失效时），返回其文件名；官方目录为空返回空串。</summary>
    internal static string EnsureFactoryIccBound()
    {
        string file = ResolveDefaultIccFile();
        if (file.Length > 0 && !string.Equals(AppConfig.GetString("calib_factory_icc", null), file, StringComparison.OrdinalIgnoreCase))
        {
            AppConfig.Set("calib_factory_icc", file);
            AppConfig.Set("calib_factory_files", string.Join("|", ListOfficialIccFiles()));
            AppConfig.Flush();
            Logger.WriteLine("[icc] 已补绑原厂校色档：" + file);
        }

        return file;
    }

    /// <summary>导入用户 ICC 到自定义目录，返回文件名；不是 ICC 或复制失败返回空串。</summary>
    internal static string ImportIcc(string sourcePath) => Import(sourcePath, CustomIccDir);

    /// <summary>导入原厂 ICC 到官方目录，返回文件名；不是 ICC 或复制失败返回空串。</summary>
    internal static string ImportOfficialIcc(string sourcePath) => Import(sourcePath, OfficialIccDir);

    /// <summary>删除自定义目录里的一个档。</summary>
    internal static bool DeleteIcc(string file)
    {
        try
        {
            string path = Path.Combine(CustomIccDir, Path.GetFileName(file));
            if (!File.Exists(path))
            {
                return false;
            }

            File.Delete(path);
            Logger.WriteLine("[icc] 已删除自定义校色档：" + file);
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[icc] 删除校色档失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>官方目录只保留这一组文件（新取到的原厂包），其余旧档删除。</summary>
    internal static void ReplaceOfficialIccSet(IReadOnlyList<string> fileNames)
    {
        foreach (string file in ListOfficialIccFiles().Where(f => !fileNames.Contains(f, StringComparer.OrdinalIgnoreCase)))
        {
            try { File.Delete(Path.Combine(OfficialIccDir, file)); }
            catch (Exception ex) { Logger.WriteLine("[icc] 清理旧原厂档失败 " + file + "：" + ex.Message); }
        }
    }

    internal static bool PathEquals(string? a, string? b)
        => string.Equals(a?.Trim().Replace('/', '\\'), b?.Trim().Replace('/', '\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>导入结果的一句话摘要；没有导入或导入失败（失败由调用方单独提示）为空串。</summary>
    internal static string BuildCalibrationImportSummary(ImportOutcome? outcome)
        => outcome is { Success: true } ? outcome.Detail : "";

    /// <summary>安装到 Windows 颜色目录，关联到内屏监视器并设为默认（当前用户范围）。</summary>
    internal static bool ApplyIcc(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                Logger.WriteLine("[icc] 应用失败：文件不存在 " + path);
                return false;
            }

            string name = Path.GetFileName(path);
            if (!InstallColorProfile(null, path) && !File.Exists(Path.Combine(ColorDir, name)))
            {
                Logger.WriteLine("[icc] InstallColorProfile 失败 err=" + Marshal.GetLastWin32Error() + " " + path);
                return false;
            }

            string? device = LaptopMonitorKey();
            if (device == null)
            {
                Logger.WriteLine("[icc] 应用失败：未识别到内屏监视器");
                return false;
            }

            bool ok = WcsAssociateColorProfileWithDevice(ScopeCurrentUser, name, device)
                      && WcsSetUsePerUserProfiles(device, ClassMonitor, true)
                      && WcsSetDefaultColorProfile(ScopeCurrentUser, device, CptIcc, CpstNone, 0, name);
            Logger.WriteLine("[icc] 应用 " + name + " → " + device + (ok ? " 成功" : " 失败 err=" + Marshal.GetLastWin32Error()));
            return ok;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[icc] 应用失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>解除内屏监视器上当前用户关联的全部 ICC（回到不校色）。</summary>
    internal static void ClearAllIcc()
    {
        try
        {
            string? device = LaptopMonitorKey();
            if (device == null)
            {
                Logger.WriteLine("[icc] 清除失败：未识别到内屏监视器");
                return;
            }

            using var slot = Registry.CurrentUser.OpenSubKey(AssociationsKey + "\\" + device[(device.LastIndexOf('\\') + 1)..]);
            var profiles = slot?.GetValue("ICMProfile") as string[] ?? [];
            foreach (string profile in profiles)
            {
                WcsDisassociateColorProfileFromDevice(ScopeCurrentUser, profile, device);
            }

            Logger.WriteLine("[icc] 已清除内屏关联的 ICC：" + (profiles.Length == 0 ? "(无)" : string.Join(",", profiles)));
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[icc] 清除失败：" + ex.Message);
        }
    }

    /// <summary>内屏监视器（EnumDisplayDevices(\\.\DISPLAYn, 0)）的 DeviceKey：mscms Wcs* 的设备名，末段即 ICM 关联槽号。</summary>
    private static string? LaptopMonitorKey()
    {
        string? screen = ScreenNative.FindLaptopScreen();
        var monitor = new VirtualDisplayBlank.DISPLAY_DEVICE { cb = Marshal.SizeOf<VirtualDisplayBlank.DISPLAY_DEVICE>() };
        return screen != null && VirtualDisplayBlank.EnumDisplayDevices(screen, 0, ref monitor, 0) && !string.IsNullOrEmpty(monitor.DeviceKey)
            ? monitor.DeviceKey
            : null;
    }

    private static List<string> ListIccFiles(string dir)
    {
        try
        {
            return Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir).Where(SettingsBackup.IsIccFile).Select(Path.GetFileName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()!
                : new List<string>();
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[icc] 列目录失败 " + dir + "：" + ex.Message);
            return new List<string>();
        }
    }

    private static string Import(string sourcePath, string dir)
    {
        try
        {
            if (!SettingsBackup.IsIccFile(sourcePath) || !CloudIccFetcher.IsIcc(File.ReadAllBytes(sourcePath)))
            {
                Logger.WriteLine("[icc] 导入被拒：不是 ICC 文件 " + sourcePath);
                return "";
            }

            Directory.CreateDirectory(dir);
            string name = Path.GetFileName(sourcePath);
            string target = Path.Combine(dir, name);
            if (!PathEquals(Path.GetFullPath(sourcePath), target))
            {
                File.Copy(sourcePath, target, overwrite: true);
            }

            Logger.WriteLine("[icc] 已导入 " + name + " → " + dir);
            return name;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[icc] 导入失败 " + sourcePath + "：" + ex.Message);
            return "";
        }
    }
}
