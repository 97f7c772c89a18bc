/*
 * Exports user settings to a zip and imports them back. Export walks the plan from BuildExportPlan
 * (fixed file lists, fan-curve wildcard files and ICC files in customICC), copies each existing
 * file into the archive, records missing fixed files as skipped, and adds a readme last. Import
 * reads and checks every zip entry in memory first: it rejects traversal names and oversize
 * entries and maps names to canonical whitelist form. Only then does it copy the current files
 * into a timestamped backup folder and write each entry to its resolved target. The same static
 * lists drive export, import validation and the pre-import backup, so changing one list changes
 * all three.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace CalleVel;

/// <summary>
/// EntryName is the zip-relative name with forward slashes; Bytes is the source file length taken
/// right after the copy.
/// </summary>
internal sealed record SettingsBackupEntry(string EntryName, long Bytes);

internal sealed record SettingsBackupExportResult(
    string ZipPath,
    long SizeBytes,
    IReadOnlyList<SettingsBackupEntry> Included,
    IReadOnlyList<string> Skipped);

/// <summary>
/// 一键导出 / 一键导入用户设置（机型无关请求的落地）。
/// 设计原则：
/// 1) 只打包用户显式设置；不打日志（log.txt / crash.txt）、不打缓存、不打 last-known-good；
/// 2) 包内自带 README-restore.txt 告诉用户"东西放哪、怎么手动恢复"；导入时跳过该文件；
/// 3) 导入先把现有设置各做一份带时间戳的副本（备份文件夹名带时间戳，可回退）；
/// 4) 导入不会自动触发重启，只提示用户手动重启。
/// </summary>
internal static class SettingsBackup
{
    /// <summary>说明文件名。放在 zip 根目录，便于系统"打开方式->压缩文件查看器"第一眼看到。</summary>
    internal const string ReadmeEntryName = "README-restore.txt";

    /// <summary>用户数据落在 %AppData%\MechrevoLite 下，打包时对应的子目录名（导出包内用这个名字）。</summary>
    internal const string RoamingEntryFolder = "Roaming";

    /// <summary>%ProgramData%\MechrevoLite 下的子目录名（导出包内用这个名字）。</summary>
    internal const string ProgramDataEntryFolder = "ProgramData";

    /// <summary>导入时写入现有副本的子目录前缀。</summary>
    internal const string BackupFolderPrefix = "userdata-backup-";

    /// <summary>对单个条目的长度上限，防止 zip bomb 撑爆内存（正常设置文件不过几十 KB）。</summary>
    private const long MaxImportEntryBytes = 4 * 1024 * 1024;

    /// <summary>整体已解压（按声明长度估算）上限，再加一层防护。</summary>
    private const long MaxImportTotalBytes = 16 * 1024 * 1024;

    /// <summary>
    /// The true flag makes StreamWriter emit the UTF-8 byte order mark at the start of the readme.
    /// </summary>
    private static readonly UTF8Encoding Utf8Bom = new UTF8Encoding(true);

    /// <summary>
    /// Compares the extension case-insensitively, so "profile.ICM" yields ".ICM", which matches
    /// ".icm"; a name with no extension yields an empty string and fails.
    /// </summary>
    internal static bool IsIccFile(string path)
    {
        var extension = Path.GetExtension(path);
        foreach (var candidate in IccExtensions)
        {
            if (string.Equals(extension, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>%AppData% 下的 CalleVel 用户数据目录（config.json、rgb.cfg 等）。</summary>
    internal static string RoamingDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CalleVel");

    /// <summary>%ProgramData% 下的 CalleVel 目录（config.json.bak 兜底副本等）。</summary>
    internal static string ProgramDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CalleVel");

    /// <summary>备份文件名：LM-设置备份-yyyyMMdd-HHmmss.zip</summary>
    internal static string BuildFileName(DateTime timestamp) =>
        "LM-设置备份"
        + "-" + timestamp.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
        + ".zip";

    /// <summary>导出默认落地目录：桌面优先；拿不到桌面就落回 %USERPROFILE%\Downloads，再拿不到就用 %MyDocuments%。</summary>
    internal static string ResolveDefaultDirectory()
    {
        // Each candidate is checked for existence in turn; if none of the three exists, the app
        // base directory is returned without a check.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrWhiteSpace(desktop) && Directory.Exists(desktop))
        {
            return desktop;
        }

        var downloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
        if (Directory.Exists(downloads))
        {
            return downloads;
        }

        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(documents) && Directory.Exists(documents))
        {
            return documents;
        }

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// 导出到 zipPath。缺失文件只记入 Skipped，不算错误。
    /// </summary>
    internal static SettingsBackupExportResult Export(string zipPath, DateTime timestamp)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPath);
        var fullZipPath = Path.GetFullPath(zipPath);
        var parent = Path.GetDirectoryName(fullZipPath);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // The existing file is deleted because FileMode.CreateNew below throws when the path
        // already exists.
        if (File.Exists(fullZipPath))
        {
            File.Delete(fullZipPath);
        }

        var included = new List<SettingsBackupEntry>();
        var skipped = new List<string>();

        // The using blocks close the archive before FileInfo reads the length at 245, so the
        // reported size includes the central directory written on dispose.
        using (var stream = new FileStream(fullZipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (entryName, sourcePath) in BuildExportPlan())
            {
                // Only the fixed-list entries can be missing here, because wildcard and customICC
                // entries are yielded only for files found on disk; so Skipped lists names from
                // the fixed lists alone.
                if (!File.Exists(sourcePath))
                {
                    skipped.Add(entryName);
                    continue;
                }

                // The wide sharing lets a settings file that another handle holds open for writing
                // or deleting still be read.
                using var source = new FileStream(
                    sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                using var destination = entry.Open();
                source.CopyTo(destination);
                included.Add(new SettingsBackupEntry(entryName, source.Length));
            }

            // The readme goes last so it can list the final included and skipped sets.
            WriteReadme(archive, timestamp, included, skipped);
        }

        return new SettingsBackupExportResult(
            fullZipPath,
            new FileInfo(fullZipPath).Length,
            included,
            skipped);
    }

    /// <summary>
    /// 从 zipPath 导入。先把现有设置复制到 %AppData%\MechrevoLite\userdata-backup-yyyyMMdd-HHmmss\，
    /// 然后按 zip 里的清单覆盖写回。只接受显式白名单里的条目名，其余一律跳过。
    /// </summary>
    internal static SettingsBackupImportResult Import(string zipPath, DateTime timestamp)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPath);
        var fullZipPath = Path.GetFullPath(zipPath);
        if (!File.Exists(fullZipPath))
        {
            throw new FileNotFoundException("找不到备份文件：" + fullZipPath, fullZipPath);
        }

        // All validation and reading happen here, before any directory is created. A traversal
        // name, an oversize entry or a bad zip throws now and leaves the disk untouched.
        var entries = ReadAndValidate(fullZipPath, out var ignored);
        // A zip holding only the readme, or only names off the whitelist, counts as empty and
        // throws before anything is backed up.
        if (entries.Count == 0)
        {
            throw new InvalidDataException("压缩包里没有任何 L-Welvolin 设置文件（期望 "
                + RoamingEntryFolder + "\\config.json、" + RoamingEntryFolder + "\\rgb.cfg、"
                + ProgramDataEntryFolder + "\\config.json 之类）。");
        }

        // The folder name has one-second resolution, so two imports in the same second share a
        // folder, and the second overwrites the first copies.
        var backupDirectory = Path.Combine(
            RoamingDirectory,
            BackupFolderPrefix + timestamp.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(backupDirectory);

        // The backup covers every existing whitelisted file, not only the names found in the zip.
        var backedUp = BackupExisting(backupDirectory);
        // Written holds canonical names, so the ordinal Contains check for "Roaming/config.json"
        // matches even when the zip spelled it "roaming/CONFIG.JSON".
        var written = new List<string>();
        var failed = new List<string>();

        // Each entry is written on its own, and a failure is recorded without stopping the loop. A
        // partial import can leave some files new and some old, with the old copies in the backup
        // folder.
        foreach (var pair in entries)
        {
            if (!TryResolveTargetPath(pair.Key, out var targetPath))
            {
                failed.Add(pair.Key + "：无法解析目标路径");
                continue;
            }

            try
            {
                var parent = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // The whole file is replaced; settings files that are absent from the zip are left
                // as they are.
                File.WriteAllBytes(targetPath, pair.Value);
                written.Add(pair.Key);
            }
            catch (Exception ex)
            {
                failed.Add(pair.Key + "：" + ex.Message);
                Logger.WriteLine("Settings backup import failed for " + pair.Key + ": " + ex.Message);
            }
        }

        // 导入了 config.json：正在运行的程序按导入的文件重新读取设置，之后的 Set/Flush 不会把旧值写回去。
        if (written.Contains(RoamingEntryFolder + "/config.json")) AppConfig.Reload();
        return new SettingsBackupImportResult(
            fullZipPath,
            backupDirectory,
            backedUp,
            written,
            failed,
            ignored);
    }

    /// <summary>导出计划：固定白名单（config.json 等）+ obtaza_fancurve_*.cfg + customICC 下的 ICC 文件。</summary>
    private static IEnumerable<(string EntryName, string SourcePath)> BuildExportPlan()
    {
        // Runs lazily, so directories are enumerated only as Export consumes the plan; fixed names
        // are yielded whether or not the file exists.
        foreach (var file in RoamingFiles)
        {
            yield return (RoamingEntryFolder + "/" + file, Path.Combine(RoamingDirectory, file));
        }

        foreach (var file in ProgramDataFiles)
        {
            yield return (ProgramDataEntryFolder + "/" + file, Path.Combine(ProgramDataDirectory, file));
        }

        // 通配：rgb.cfg 显式列在 RoamingFiles 里；这里只扫真正的"*.cfg 模式"。
        foreach (var pattern in RoamingPatterns)
        {
            if (!Directory.Exists(RoamingDirectory))
            {
                // Ends the whole plan, including the customICC scan, because that folder lies
                // under the same missing directory.
                yield break;
            }

            // EnumerateFiles applies Windows wildcard rules to the pattern, while import matches
            // names with MatchFilePattern; the two agree for patterns with a single '*' and no
            // '?'.
            foreach (var path in Directory.EnumerateFiles(RoamingDirectory, pattern))
            {
                yield return (RoamingEntryFolder + "/" + Path.GetFileName(path), path);
            }
        }

        // 扫描 Roaming 的受控子目录（customICC）：只打包 ICC 文件。
        foreach (var subdir in RoamingSubdirs)
        {
            var subdirPath = Path.Combine(RoamingDirectory, subdir);
            if (!Directory.Exists(subdirPath))
            {
                continue;
            }

            // Only files directly in the subfolder are scanned; nested folders are not.
            foreach (var path in Directory.EnumerateFiles(subdirPath))
            {
                if (!IsIccFile(path))
                {
                    continue;
                }

                yield return (
                    RoamingEntryFolder + "/" + subdir + "/" + Path.GetFileName(path),
                    path);
            }
        }
    }

    /// <summary>简易 Unix 风格文件名匹配：只支持单段 "*"。本项目只用它兜底 obtaza_fancurve_*.cfg 这一类。</summary>
    private static bool MatchFilePattern(string name, string pattern)
    {
        // Only the first '*' is a wildcard. For "obtaza_fancurve_*.cfg", the prefix is
        // "obtaza_fancurve_" and the suffix is ".cfg", so "obtaza_fancurve_2.cfg" matches. The
        // length check stops prefix and suffix from overlapping: with pattern "a*a", the name "a"
        // passes StartsWith and EndsWith but fails 1 >= 2.
        var star = pattern.IndexOf('*');
        if (star < 0)
        {
            return string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);
        }

        var prefix = pattern[..star];
        var suffix = pattern[(star + 1)..];
        return name.Length >= prefix.Length + suffix.Length
               && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
               && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 读取 zip 全部条目，按白名单筛出合法条目；非法条目计入 ignored，不会被写回磁盘。
    /// 同名条目（理论上不会有，但防御）后写覆盖先写。
    /// </summary>
    private static Dictionary<string, byte[]> ReadAndValidate(string zipPath, out List<string> ignored)
    {
        // Keys are canonical names compared without case, so "Roaming/RGB.cfg" and
        // "roaming/rgb.cfg" collapse into one key, and the later entry's bytes win.
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        ignored = new List<string>();
        long totalRead = 0;

        using var stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

        foreach (var entry in archive.Entries)
        {
            // 统一掉所有前导 / 与 \；目录条目（末尾是 / 或 FullName 为空）一律跳过。
            var normalized = entry.FullName.Replace('\\', '/').TrimStart('/');
            // Example: "\Roaming\rgb.cfg" becomes "Roaming/rgb.cfg"; "Roaming/" ends with a slash
            // and is skipped as a directory entry.
            if (normalized.Length == 0 || normalized.EndsWith("/", StringComparison.Ordinal))
            {
                continue;
            }

            // 路径穿越防护（即便白名单也要先拦一道）。
            if (normalized.IndexOf("..", StringComparison.Ordinal) >= 0
                || Path.IsPathRooted(normalized))
            {
                // Any ".." substring, even inside a name like "a..b.cfg", aborts the whole import
                // instead of skipping that entry. The rooted check catches drive-qualified names
                // such as "C:/x", because the leading slashes are already trimmed.
                throw new InvalidDataException("压缩包里存在非法条目名（路径穿越）：" + entry.FullName);
            }

            // README-restore.txt 直接忽略，不参与导入。
            if (string.Equals(normalized, ReadmeEntryName, StringComparison.OrdinalIgnoreCase))
            {
                // The readme is skipped without being added to ignored.
                continue;
            }

            // Entries off the whitelist are listed in ignored and never opened, so their size does
            // not count toward the caps.
            if (!TryCanonicalize(normalized, out var canonical))
            {
                ignored.Add(normalized);
                continue;
            }

            // 长度上限：先看单个条目的声明长度，再累计声明长度。
            if (entry.Length > MaxImportEntryBytes)
            {
                // The per-entry cap is 4 * 1024 * 1024 = 4,194,304 bytes, checked before the entry
                // is opened.
                throw new InvalidDataException("条目过大，拒绝导入：" + normalized);
            }

            // Example: four entries of 4 MiB each bring the total to exactly 16 MiB, which passes
            // because the test is strictly greater; a fifth entry of any size above zero throws.
            totalRead += entry.Length;
            if (totalRead > MaxImportTotalBytes)
            {
                throw new InvalidDataException("备份包解压后超过 16 MB，拒绝导入。");
            }

            // Each accepted entry is buffered whole, and all of them stay in memory until Import
            // writes them out.
            using var source = entry.Open();
            using var buffer = new MemoryStream();
            source.CopyTo(buffer);
            entries[canonical] = buffer.ToArray();
        }

        return entries;
    }

    /// <summary>
    /// Import calls this to check a name that TryCanonicalize already produced; canonical names map
    /// to themselves, so it holds for them.
    /// </summary>
    private static bool IsKnownEntry(string entryName) => TryCanonicalize(entryName, out _);

    /// <summary>白名单匹配；命中时把 canonicalEntryName 改写成内部规范形式（Roaming/&lt;file&gt;、ProgramData/&lt;file&gt;、Roaming/customICC/&lt;file&gt;）。</summary>
    private static bool TryCanonicalize(string entryName, out string canonicalEntryName)
    {
        canonicalEntryName = "";
        // "Roaming/customICC/x.icm" splits into 3 segments and "Roaming/rgb.cfg" into 2; any other
        // count is rejected.
        var segments = entryName.Replace('\\', '/').TrimStart('/').Split('/');

        string[] allowed;
        string canonicalFolder;
        if (segments.Length == 3)
        {
            // 受控子目录：Roaming\customICC\<file>；只接受 ICC 文件。
            if (!string.Equals(segments[0], RoamingEntryFolder, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var isAllowedSubdir = false;
            foreach (var subdir in RoamingSubdirs)
            {
                if (string.Equals(segments[1], subdir, StringComparison.OrdinalIgnoreCase))
                {
                    isAllowedSubdir = true;
                    break;
                }
            }

            if (!isAllowedSubdir)
            {
                return false;
            }

            var isIccFile = IsIccFile(segments[2]);
            // Backslashes were already turned into separators, so the colon is the character this
            // test can still find; names containing one are refused.
            if (!isIccFile
                || segments[2].IndexOfAny(['\\', ':']) >= 0)
            {
                return false;
            }

            // Three-segment names keep the zip's spelling, so "roaming/CUSTOMICC/A.ICC" stays as
            // it is, unlike fixed-list names, which take the list's spelling.
            canonicalEntryName = segments[0] + "/" + segments[1] + "/" + segments[2];
            return true;
        }

        if (segments.Length != 2)
        {
            return false;
        }

        if (string.Equals(segments[0], RoamingEntryFolder, StringComparison.OrdinalIgnoreCase))
        {
            allowed = RoamingFiles;
            canonicalFolder = RoamingEntryFolder;
        }
        else if (string.Equals(segments[0], ProgramDataEntryFolder, StringComparison.OrdinalIgnoreCase))
        {
            allowed = ProgramDataFiles;
            canonicalFolder = ProgramDataEntryFolder;
        }
        else
        {
            return false;
        }

        foreach (var file in allowed)
        {
            if (string.Equals(file, segments[1], StringComparison.OrdinalIgnoreCase))
            {
                // The list spelling replaces the zip's spelling, so "ROAMING/RGB.CFG" becomes
                // "Roaming/rgb.cfg".
                canonicalEntryName = canonicalFolder + "/" + file;
                return true;
            }
        }

        // Roaming 下额外允许与 *.cfg 模式匹配的文件（obtaza_fancurve_*.cfg）。
        if (string.Equals(canonicalFolder, RoamingEntryFolder, StringComparison.Ordinal)
            && segments[1].IndexOfAny(['/', '\\']) < 0)
        {
            // Wildcard names are allowed only under Roaming; a ProgramData name outside its fixed
            // list falls through to false. The folder is canonical, but the file name keeps the
            // zip's spelling.
            foreach (var pattern in RoamingPatterns)
            {
                if (MatchFilePattern(segments[1], pattern))
                {
                    canonicalEntryName = canonicalFolder + "/" + segments[1];
                    return true;
                }
            }
        }

        return false;
    }

    private static bool TryResolveTargetPath(string canonicalEntryName, out string targetPath)
    {
        targetPath = "";
        var segments = canonicalEntryName.Split('/');
        // The name is checked again, so a caller cannot reach a target outside the whitelist
        // through this method alone.
        if (!IsKnownEntry(canonicalEntryName))
        {
            return false;
        }

        if (segments.Length == 3)
        {
            // Only Roaming allows three segments, so subfolder entries always resolve under
            // RoamingDirectory.
            targetPath = Path.Combine(RoamingDirectory, segments[1], segments[2]);
            return true;
        }

        if (segments.Length != 2)
        {
            return false;
        }

        // Any first segment other than Roaming goes to ProgramData; this is correct only because
        // IsKnownEntry limited the first segment to the two folder names.
        var baseDir = string.Equals(segments[0], RoamingEntryFolder, StringComparison.OrdinalIgnoreCase)
            ? RoamingDirectory
            : ProgramDataDirectory;
        targetPath = Path.Combine(baseDir, segments[1]);
        return true;
    }

    /// <summary>把"现有会被覆盖或可能被覆盖的"文件复制一份到 backupDirectory，确保导入失败/反悔可恢复。</summary>
    private static List<string> BackupExisting(string backupDirectory)
    {
        // The backup mirrors the zip layout (Roaming/..., Roaming/customICC/..., ProgramData/...),
        // so it can be restored by hand the same way; the returned list names only the files
        // actually copied.
        var copied = new List<string>();

        foreach (var file in RoamingFiles)
        {
            if (CopyIfExists(Path.Combine(RoamingDirectory, file),
                    Path.Combine(backupDirectory, RoamingEntryFolder, file)))
            {
                copied.Add(RoamingEntryFolder + "/" + file);
            }
        }

        foreach (var file in ProgramDataFiles)
        {
            if (CopyIfExists(Path.Combine(ProgramDataDirectory, file),
                    Path.Combine(backupDirectory, ProgramDataEntryFolder, file)))
            {
                copied.Add(ProgramDataEntryFolder + "/" + file);
            }
        }

        // 通配兜底：把现有 obtaza_fancurve_*.cfg 全部一并备份。
        if (Directory.Exists(RoamingDirectory))
        {
            foreach (var pattern in RoamingPatterns)
            {
                foreach (var path in Directory.EnumerateFiles(RoamingDirectory, pattern))
                {
                    var name = Path.GetFileName(path);
                    if (CopyIfExists(path, Path.Combine(backupDirectory, RoamingEntryFolder, name)))
                    {
                        copied.Add(RoamingEntryFolder + "/" + name);
                    }
                }
            }

            // 受控子目录（customICC）里的 ICC 文件也一并备份。
            foreach (var subdir in RoamingSubdirs)
            {
                var subdirPath = Path.Combine(RoamingDirectory, subdir);
                if (!Directory.Exists(subdirPath))
                {
                    continue;
                }

                foreach (var path in Directory.EnumerateFiles(subdirPath))
                {
                    if (!IsIccFile(path))
                    {
                        continue;
                    }

                    var name = Path.GetFileName(path);
                    if (CopyIfExists(path, Path.Combine(backupDirectory, RoamingEntryFolder, subdir, name)))
                    {
                        copied.Add(RoamingEntryFolder + "/" + subdir + "/" + name);
                    }
                }
            }
        }

        return copied;
    }

    private static bool CopyIfExists(string source, string destination)
    {
        try
        {
            // Exceptions are logged and reported as false, so a locked or unreadable file is left
            // out of the backup list and the import still goes ahead.
            if (!File.Exists(source))
            {
                return false;
            }

            var parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Overwriting is needed when a second import in the same second reuses the backup
            // folder.
            File.Copy(source, destination, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("Settings backup pre-import copy failed for " + source + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 把说明文件写进 zip 根目录。内容是普通 UTF-8 文本（带 BOM），方便中文资源管理器预览。
    /// </summary>
    private static void WriteReadme(
        ZipArchive archive,
        DateTime timestamp,
        List<SettingsBackupEntry> included,
        List<string> skipped)
    {
        var builder = new StringBuilder();
        builder.AppendLine("L-Welvolin 设置备份（一键导出）");
        builder.AppendLine("==============================");
        builder.AppendLine("生成时间：" + timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // Dates and counts use the invariant culture, so the readme text does not depend on the
        // user's regional settings.
        builder.AppendLine("应用版本：" + Program.ReleaseVersion);
        builder.AppendLine("来源：%APPDATA%\\CalleVel 与 %ProgramData%\\CalleVel");
        builder.AppendLine();
        builder.AppendLine("包内是什么");
        builder.AppendLine("----------");
        builder.AppendLine("只包含用户设置，不含日志（log.txt / crash.txt）与缓存、不含诊断产物。");
        builder.AppendLine("  " + RoamingEntryFolder + "/<文件名>      → 恢复目标 %APPDATA%\\CalleVel\\<文件名>");
        builder.AppendLine("  " + ProgramDataEntryFolder + "/<文件名>  → 恢复目标 %ProgramData%\\CalleVel\\<文件名>");
        builder.AppendLine();
        builder.AppendLine($"本次包含（{included.Count.ToString(CultureInfo.InvariantCulture)} 个文件）：");
        if (included.Count == 0)
        {
            // This line is printed only when included is empty; each fixed file then appears in
            // the missing list below.
            builder.AppendLine("  （无：导出时两处目录里都没有可打包的设置文件）");
        }

        foreach (var item in included)
        {
            builder.AppendLine("  " + item.EntryName + "（" + item.Bytes.ToString(CultureInfo.InvariantCulture) + " 字节）");
        }

        if (skipped.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("本次缺失（导出时文件不存在，未打包）：");
            foreach (var name in skipped)
            {
                builder.AppendLine("  " + name);
            }
        }

        builder.AppendLine();
        builder.AppendLine("怎么恢复");
        builder.AppendLine("--------");
        builder.AppendLine("方法一（推荐）：打开 L-Welvolin →【设置】→「设置备份」→「导入设置…」，选中本 zip。");
        builder.AppendLine("  导入会先把现有设置备份到 %APPDATA%\\CalleVel\\userdata-backup-<时间戳>\\，再覆盖写回两处；");
        builder.AppendLine("  完成后请立即重启 L-Welvolin（重启前，正在运行的实例可能把内存里的设置再写回去）。");
        builder.AppendLine("方法二（手动）：把 " + RoamingEntryFolder + "/ 里的文件复制回 %APPDATA%\\CalleVel\\；");
        builder.AppendLine("  把 " + ProgramDataEntryFolder + "/ 里的文件复制回 %ProgramData%\\CalleVel\\（该处写入通常需要管理员权限），然后重启 L-Welvolin。");
        builder.AppendLine();
        builder.AppendLine("注意");
        builder.AppendLine("----");
        builder.AppendLine("- 导入是按文件整体覆盖，不做逐键合并，也不会删除包里没有的文件。");
        builder.AppendLine("- 本文件（" + ReadmeEntryName + "）只是说明，导入时不会被写回磁盘。");
        builder.AppendLine("- 换机型后请不要直接套用旧机的机型作用域设置；导入后建议核对一遍性能/显卡/灯效各项。");

        // The readme is written with the BOM encoding so that viewers which assume a local code
        // page still detect UTF-8.
        var entry = archive.CreateEntry(ReadmeEntryName, CompressionLevel.Optimal);
        using var entryStream = entry.Open();
        using var writer = new StreamWriter(entryStream, Utf8Bom);
        writer.Write(builder.ToString());
    }

    /// <summary>固定白名单清单（明说"定列表，不做通配"）。任何不在这里的文件名一律忽略。</summary>
    private static readonly string[] RoamingFiles =
    [
        "config.json",
        "config.json.bak",
        "rgb.cfg",
        "lightbar.cfg",
        "logolight.cfg",
        "keyboard.cfg",
        "lighting.user-configured",
        "fan_curve_bd.cfg",
        "lhm_sensors.txt"
    ];

    /// <summary>*.cfg 通配兜底，目前只吃 obtaza_fancurve_*.cfg。</summary>
    private static readonly string[] RoamingPatterns =
    [
        "obtaza_fancurve_*.cfg"
    ];

    /// <summary>Roaming 下需扫描的子目录：用户自定义 ICC 文件。</summary>
    private static readonly string[] RoamingSubdirs = ["customICC"];

    // 受控子目录中允许打包与导入的 ICC 文件扩展名。
    private static readonly string[] IccExtensions = [".icc", ".icm"];

    /// <summary>
    /// ProgramDataDirectory 下的兜底文件名。
    /// </summary>
    private static readonly string[] ProgramDataFiles =
    [
        "config.json",
        "config.json.bak"
    ];
}
