/*
 * Imports a GCU service package, either one the user picks or one found beside the executable, and
 * installs it through a PowerShell script. OfferAsync picks a source and copies or extracts it
 * into a fresh temp staging folder, whose payload subfolder must end up holding variant archives
 * named as in VariantArchives. It then decides which variant to pass to Install-Gcu.ps1. Archives
 * with other names are unpacked with 7-Zip and searched first for nested variant archives, then
 * for an unpacked service tree, which RepackTree turns back into a variant archive after
 * DetectVariant reads its version and size. External tools run through RunProcess with a
 * five-minute limit, and temp folders are removed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalleVel.Properties;

namespace CalleVel;

internal static class GcuPackageImport
{
    // Obtaza / Legacy MIFS 后端下不提供 GCU 导入。
    internal static bool ShouldOffer()
    {
        // When Program.hw is null the import is offered without checking anything else.
        var hw = Program.hw;
        if (hw == null)
        {
            return true;
        }

        if (hw.ActiveBackend == CalleVel.Hardware.WelvolinBackendKind.Obtaza ||
            hw.ActiveBackend == CalleVel.Hardware.WelvolinBackendKind.LegacyMifs)
        {
            return false;
        }

        // Past the backend check, the offer is made when not connected or when WelvolinHw reports
        // the GCU service is not installed; a connected machine with the service present gets
        // false.
        return !hw.IsConnected || !CalleVel.Hardware.WelvolinHw.IsGcuServiceInstalled;
    }

    internal static async Task OfferAsync(IWin32Window owner, bool askConfirm = true)
    {
        // A GCU.7z beside the executable wins over a GCU folder there, and the folder only counts
        // if HasUsablePayload finds something stageable in it.
        var baseDir = AppContext.BaseDirectory;
        var localArchive = Path.Combine(baseDir, "GCU.7z");
        var localFolder = Path.Combine(baseDir, "GCU");

        string? source = null;
        if (File.Exists(localArchive))
        {
            source = localArchive;
        }
        else if (Directory.Exists(localFolder) && HasUsablePayload(localFolder))
        {
            source = localFolder;
        }

        // confirmed records that the same question was already answered yes, so the manually
        // picked source is not confirmed a second time.
        bool confirmed = false;
        if (source != null && askConfirm)
        {
            var result = MessageBox.Show(
                owner,
                NormalizeNewlines(Strings.GcuImportAsk) + Environment.NewLine + Environment.NewLine + source,
                Strings.GcuImportTitle,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            // Declining the local source does not cancel the import; it falls through to the
            // manual picker below.
            if (result != DialogResult.Yes)
            {
                source = null;
            }
            else
            {
                confirmed = true;
            }
        }

        if (source == null)
        {
            // Yes picks an archive file, No picks a folder, and Cancel ends the import with
            // nothing staged.
            var choice = MessageBox.Show(
                owner,
                "请选择 GCU 包的形式：" + Environment.NewLine + Environment.NewLine +
                "「是」= 选择压缩包文件（.7z / .zip，支持改过名字的）" + Environment.NewLine +
                "「否」= 选择 GCU 文件夹（已解压目录，或把包放在名为 GCU 的文件夹里）" + Environment.NewLine +
                "「取消」= 放弃导入",
                Strings.GcuImportTitle,
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);

            if (choice == DialogResult.Cancel)
            {
                return;
            }

            if (choice == DialogResult.Yes)
            {
                using var dialog = new OpenFileDialog
                {
                    Title = "选择 GCU 压缩包",
                    Filter = "GCU 包 (*.7z;*.zip)|*.7z;*.zip|所有文件 (*.*)|*.*",
                    CheckFileExists = true,
                };

                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return;
                }

                // Any file may be chosen through the all-files filter; StageFromFile later decides
                // whether it is a variant archive or something 7-Zip must unpack.
                source = dialog.FileName;
            }
            else
            {
                // 只认名为 GCU 的文件夹，避免扫描下载目录这类文件夹时误识别无关压缩包。
                MessageBox.Show(
                    owner,
                    "请把 GCU 包（.7z/.zip）或已解压的 GCU 目录放进一个名为「GCU」的文件夹，" + Environment.NewLine +
                    "然后在下一步选择该文件夹。",
                    Strings.GcuImportTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // The browser starts at the GCU folder beside the executable.
                using var folderDialog = new FolderBrowserDialog
                {
                    Description = "选择 GCU 文件夹",
                    ShowNewFolderButton = false,
                    SelectedPath = localFolder,
                };

                if (folderDialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return;
                }

                // 只认名为 GCU 的选中项本身，或选中项下的 GCU 子目录。
                var pick = folderDialog.SelectedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Trailing separators are trimmed so Path.GetFileName returns the last folder
                // name: C:\x\GCU\ gives GCU and is used as is, while C:\x with a GCU child uses
                // C:\x\GCU.
                var nested = Path.Combine(pick, "GCU");
                if (string.Equals(Path.GetFileName(pick), "GCU", StringComparison.OrdinalIgnoreCase))
                {
                    source = pick;
                }
                else if (Directory.Exists(nested))
                {
                    source = nested;
                }
                else
                {
                    // source stays null here, so after this warning the method ends at the null
                    // check further down.
                    MessageBox.Show(
                        owner,
                        "请把 GCU 包或已解压的 GCU 目录放进一个名为「GCU」的文件夹后再选它。" + Environment.NewLine + Environment.NewLine +
                        "（直接选下载目录这类文件夹不会被扫描，避免误识别无关压缩包）",
                        Strings.GcuImportTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }

        // A manually picked source gets the same confirmation as the local one; askConfirm false
        // skips both prompts.
        if (askConfirm && !confirmed && source != null)
        {
            var confirm = MessageBox.Show(
                owner,
                NormalizeNewlines(Strings.GcuImportAsk) + Environment.NewLine + Environment.NewLine + source,
                Strings.GcuImportTitle,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }
        }

        if (source == null)
        {
            return;
        }

        // A GUID-named folder keeps separate imports apart, and everything under it is deleted in
        // the finally block.
        var staging = Path.Combine(Path.GetTempPath(), "lm-gcu-import-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.Combine(staging, "payload"));
            // Throws FileNotFoundException when no 7-Zip is found, which the outer catch turns
            // into the failure message.
            var sevenZip = ResolveSevenZip();

            // found counts archives written into payload; zero means the source held nothing
            // usable.
            int found = Directory.Exists(source)
                ? StageFromFolder(source, sevenZip, staging)
                : StageFromFile(source, sevenZip, staging);

            if (found == 0)
            {
                MessageBox.Show(owner, Strings.GcuImportNoPackage, Strings.GcuImportTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Logging the staged names is best effort, and a failure there must not stop the
            // install.
            try
            {
                var names = string.Join(", ", Directory.EnumerateFiles(Path.Combine(staging, "payload")).Select(Path.GetFileName));
                Logger.WriteError($"[gcu-import] source={source} found={found} payload=[{names}]");
            }
            catch { }

            // The install script gets its own 7za.exe inside the staging root.
            File.Copy(sevenZip, Path.Combine(staging, "7za.exe"), true);

            // 多变体包交给安装脚本按机型（Auto）选择；单变体包直接安装该变体。
            var staged = Directory.EnumerateFiles(Path.Combine(staging, "payload"))
                .Select(Path.GetFileNameWithoutExtension)
                .Where(v => VariantArchives.Contains(v + ".7z", StringComparer.OrdinalIgnoreCase))
                .ToArray();
            string installVariant = staged.Length == 1 ? staged[0] : "Auto";
            if (staged.Length == 1)
            {
                // With a single variant, a mismatch with the expected variant asks before
                // installing. A 40 machine given only a 50 package proceeds with just a log line,
                // and a null expected variant skips the check.
                var expected = ExpectedVariant();
                // 40 系机器只有 50 包时退回 50 包，DB 由 GpuDbControl 补齐。
                if (expected == "40" && string.Equals(installVariant, "50", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.WriteError("[gcu-import] 40 系未提供 40 包 ⇒ 退回 50 包（DB 由 GpuDbControl 补）");
                }
                else if (expected != null && !string.Equals(expected, installVariant, StringComparison.OrdinalIgnoreCase))
                {
                    var go = MessageBox.Show(
                        owner,
                        "本机需要 " + expected + " 系 GCU，实际提供：" + installVariant + " 系 GCU" + Environment.NewLine + Environment.NewLine +
                        "仍要安装手动选择的 " + installVariant + " 系 GCU 吗？",
                        Strings.GcuImportTitle,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);
                    if (go != DialogResult.Yes)
                    {
                        return;
                    }
                    Logger.WriteError("[gcu-import] 用户确认：按手动选择的变体安装 " + installVariant + "（本机需要 " + expected + "）");
                }

                Logger.WriteError("[gcu-import] 单变体包 ⇒ 直接安装变体 " + installVariant + "（不按硬件 Auto 选择）");
            }
            else
            {
                // With several variants, only a missing expected archive matters. A 40 machine
                // switches from Auto to an explicit 50 when 50.7z exists; any other gap asks the
                // user; null skips all checks.
                var expected = ExpectedVariant();
                if (expected != null && !File.Exists(Path.Combine(staging, "payload", expected + ".7z")))
                {
                    if (string.Equals(expected, "40", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(staging, "payload", "50.7z")))
                    {
                        installVariant = "50";
                        Logger.WriteError("[gcu-import] 40 系未提供 40 包 ⇒ 自动退回 50 包（DB 由 GpuDbControl 补）");
                    }
                    else
                    {
                        // For staged 40 and 50 the message lists both variants, each with the
                        // series suffix, joined by the ideographic comma.
                        var offered = string.Join("、", staged.Select(v => v + " 系 GCU"));
                        var go = MessageBox.Show(
                            owner,
                            "本机需要 " + expected + " 系 GCU，实际提供：" + offered + Environment.NewLine + Environment.NewLine +
                            "仍然继续尝试安装吗？",
                            Strings.GcuImportTitle,
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning);
                        if (go != DialogResult.Yes)
                        {
                            return;
                        }
                    }
                }
            }

            // The script comes from the application's GCU folder, not from the imported package,
            // and without it the import ends before anything is installed.
            var script = Path.Combine(baseDir, "GCU", "Install-Gcu.ps1");
            if (!File.Exists(script))
            {
                MessageBox.Show(
                    owner,
                    "找不到 GCU 安装脚本（{app}\\GCU\\Install-Gcu.ps1）。" + Environment.NewLine +
                    "请使用完整安装包安装一次，或把 GCU\\Install-Gcu.ps1 放回应用目录。",
                    Strings.GcuImportTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Task.Run keeps the wait, up to five minutes, off the calling thread. The negative
            // codes from RunProcess also arrive here and are shown as the exit value.
            int exit = await Task.Run(() => RunInstallScript(script, staging, Path.Combine(baseDir, "GCU"), installVariant));
            Logger.WriteError($"[gcu-import] source={source} variants={found} exit={exit}");

            if (exit == 0)
            {
                MessageBox.Show(owner, Strings.GcuImportDone, Strings.GcuImportTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(owner, string.Format(Strings.GcuImportFailed, exit), Strings.GcuImportTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            Logger.WriteError("[gcu-import] 导入失败：" + ex);
            MessageBox.Show(owner, string.Format(Strings.GcuImportFailed, ex.Message), Strings.GcuImportTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on every exit path, including the early returns after declined prompts.
            TryDeleteDirectory(staging);
        }
    }

    /// <summary>
    /// Copies variant archives found anywhere under root into payload, searching by exact known
    /// name. The first match per name wins; later duplicates and names already staged are skipped,
    /// so the count is the number of new files.
    /// </summary>
    private static int StageNestedArchives(string root, string staging)
    {
        var staged = 0;
        foreach (var name in VariantArchives)
        {
            foreach (var file in Directory.EnumerateFiles(root, name, SearchOption.AllDirectories))
            {
                var target = Path.Combine(staging, "payload", name);
                if (!File.Exists(target))
                {
                    File.Copy(file, target, false);
                    staged++;
                }
            }
        }
        return staged;
    }

    /// <summary>
    /// Returns 50, 40 or 30 from the discrete GPU generation when that is known, otherwise whatever
    /// the selector script writes, upper-cased; null when neither gives an answer.
    /// </summary>
    private static string? ExpectedVariant()
    {
        var hw = Program.hw;
        if (hw != null)
        {
            // 优先按独显代际判断；判不出时再调用选择脚本。
            var byGen = hw.DgpuGeneration switch
            {
                CalleVel.Gpu.DgpuGenerationKind.Gen50 => "50",
                CalleVel.Gpu.DgpuGenerationKind.Gen40 => "40",
                CalleVel.Gpu.DgpuGenerationKind.Gen30 => "30",
                _ => null,
            };
            if (byGen != null)
            {
                return byGen;
            }
        }

        try
        {
            var selector = Path.Combine(AppContext.BaseDirectory, "GCU", "Select-GcuPayload.ps1");
            if (File.Exists(selector))
            {
                // The selector writes its choice to a temp file. The text is trimmed and
                // upper-cased, so wj followed by a newline becomes WJ; a nonzero exit, a missing
                // file or an empty result all fall through to null.
                var tempOut = Path.Combine(Path.GetTempPath(), "lm-gcu-variant-" + Guid.NewGuid().ToString("N") + ".txt");
                try
                {
                    var powershell = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.System),
                        "WindowsPowerShell", "v1.0", "powershell.exe");
                    var args = $"-NoProfile -ExecutionPolicy Bypass -File \"{selector}\" -Variant Auto -OutputFile \"{tempOut}\"";
                    if (RunProcess(powershell, args, null) == 0 && File.Exists(tempOut))
                    {
                        var v = File.ReadAllText(tempOut).Trim().ToUpperInvariant();
                        if (v.Length != 0)
                        {
                            Logger.WriteError("[gcu-import] 本机所需变体（选择脚本判定）=" + v);
                            return v;
                        }
                    }
                }
                finally
                {
                    // The temp file is deleted whether or not the script created it.
                    try { File.Delete(tempOut); } catch { }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.WriteError("[gcu-import] 变体选择脚本失败：" + ex.Message);
        }

        return null;
    }

    // 取最新安装日志末尾 40 行中的 FATAL 行，供失败提示显示。
    private static string ReadInstallLogTail()
    {
        try
        {
            // Only the newest gcu-install log by write time is read. For a 100-line log the loop
            // checks indexes 99 down to 60 and returns the last FATAL line, trimmed. A missing
            // logs folder throws into the catch and yields an empty string.
            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var logsDir = Path.Combine(commonAppData, "L-Welvolin", "logs");
            FileInfo? newest = null;
            foreach (var file in Directory.EnumerateFiles(logsDir, "gcu-install-*.log"))
            {
                var fi = new FileInfo(file);
                if (newest == null || fi.LastWriteTimeUtc > newest.LastWriteTimeUtc)
                {
                    newest = fi;
                }
            }
            if (newest == null)
            {
                return string.Empty;
            }
            var lines = File.ReadAllLines(newest.FullName);
            for (var k = lines.Length - 1; k >= Math.Max(0, lines.Length - 40); k--)
            {
                if (lines[k].Contains("FATAL", StringComparison.Ordinal))
                {
                    return lines[k].Trim();
                }
            }
        }
        catch (Exception ex)
        {
            Logger.WriteError("[gcu-import] 读取安装日志失败：" + ex.Message);
        }
        return string.Empty;
    }

    // 用已安装的 GCU 服务目录重打包，再走同一个安装脚本重新注册。
    private static async Task RepairFromInstalledAsync(IWin32Window owner, string baseDir, string serviceDir)
    {
        // Uses the same staging layout as an import, but the payload comes only from RepackTree on
        // serviceDir, which must hold MyControlCenter\GCUService.exe.
        var staging = Path.Combine(Path.GetTempPath(), "lm-gcu-repair-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.Combine(staging, "payload"));
            var sevenZip = ResolveSevenZip();
            if (RepackTree(sevenZip, serviceDir, staging) == 0)
            {
                MessageBox.Show(owner, "用现有 GCU 文件重打包失败，无法重新注册。", Strings.GcuImportTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // After a successful repack, payload holds exactly one archive, so its name, such as
            // 50 from 50.7z, becomes the variant passed to the script; Auto is only a fallback.
            var variant = Directory.EnumerateFiles(Path.Combine(staging, "payload"))
                .Select(Path.GetFileNameWithoutExtension)
                .FirstOrDefault() ?? "Auto";
            File.Copy(sevenZip, Path.Combine(staging, "7za.exe"), true);
            var script = Path.Combine(baseDir, "GCU", "Install-Gcu.ps1");
            if (!File.Exists(script))
            {
                MessageBox.Show(owner, "找不到 GCU 安装脚本（{app}\\GCU\\Install-Gcu.ps1）。", Strings.GcuImportTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            int exit = await Task.Run(() => RunInstallScript(script, staging, Path.Combine(baseDir, "GCU"), variant));
            Logger.WriteError($"[gcu-import] 用现有文件重新注册：variant={variant} exit={exit}");
            if (exit == 0)
            {
                MessageBox.Show(owner, Strings.GcuImportDone, Strings.GcuImportTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // On failure, the last FATAL line of the newest install log is appended to the
                // message when there is one.
                var tail = ReadInstallLogTail();
                MessageBox.Show(
                    owner,
                    string.Format(Strings.GcuImportFailed, exit) + (string.IsNullOrEmpty(tail) ? string.Empty : Environment.NewLine + Environment.NewLine + tail),
                    Strings.GcuImportTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            Logger.WriteError("[gcu-import] 用现有文件重新注册失败：" + ex);
            MessageBox.Show(owner, string.Format(Strings.GcuImportFailed, ex.Message), Strings.GcuImportTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            TryDeleteDirectory(staging);
        }
    }

    // 依次在程序目录、安装目录、7-Zip 和 PATH 中查找 7z。
    private static string ResolveSevenZip()
    {
        var baseDir = AppContext.BaseDirectory;
        var tried = new List<string>();
        // Candidates are checked in list order and the first existing file wins. PATH entries come
        // last, each trying 7za.exe before 7z.exe.
        var candidates = new List<string>
        {
            Path.Combine(baseDir, "7za.exe"),
            Path.Combine(baseDir, "GCU", "7za.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "L-Welvolin", "7za.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "7-Zip", "7z.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "7-Zip", "7z.exe"),
        };

        foreach (var path in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Path.Combine can throw on a PATH entry with invalid characters; such entries are
                // skipped.
                candidates.Add(Path.Combine(path.Trim(), "7za.exe"));
                candidates.Add(Path.Combine(path.Trim(), "7z.exe"));
            }
            catch
            {
            }
        }

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }
            try
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
                tried.Add(candidate);
            }
            catch
            {
            }
        }

        // Every entry in tried was missing, since the loop returns on the first hit. At most five
        // are logged, but the count covers all of them.
        var triedShort = string.Join("；", tried.GetRange(0, Math.Min(5, tried.Count)));
        Logger.WriteError("[gcu-import] 找不到 7z：baseDir=" + baseDir + " 已试=" + tried.Count + " 处，例如 " + triedShort);
        throw new FileNotFoundException(
            "缺少 7za.exe（应随安装器装到软件根目录）。当前程序目录：" + baseDir +
            "；也找过安装目录、7-Zip 与 PATH（共 " + tried.Count + " 处）。请重新运行安装器，或把 7za.exe 放到应用目录。");
    }

    /// <summary>
    /// Only decides whether the local GCU folder is offered. It accepts a known variant archive in
    /// the folder or its payload or GCU child, any .7z or .zip directly in the folder, or an
    /// unpacked service tree anywhere below. Passing does not mean staging will find a GCU inside
    /// an arbitrary archive.
    /// </summary>
    private static bool HasUsablePayload(string directory)
    {
        foreach (var candidate in new[] { directory, Path.Combine(directory, "payload"), Path.Combine(directory, "GCU") })
        {
            foreach (var name in VariantArchives)
            {
                if (File.Exists(Path.Combine(candidate, name)))
                {
                    return true;
                }
            }
        }

        // 目录里直接有任意 .7z/.zip 也算。
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".7z" || ext == ".zip")
            {
                return true;
            }
        }

        return FindServiceTree(directory) != null;
    }

    private static string NormalizeNewlines(string? text)
    {
        // Turns the two characters backslash and n in resource text into real line breaks, so a\nb
        // becomes a, a newline, then b; null gives an empty string.
        return text?.Replace("\\n", Environment.NewLine) ?? string.Empty;
    }

    private static int StageFromFolder(string sourceDir, string sevenZip, string staging)
    {
        // Tries three strategies in order and stops at the first that stages anything. First come
        // known archive names in the folder or its payload or GCU child; then every .7z or .zip
        // directly in the folder through StageFromFile; then an unpacked service tree below,
        // repacked by RepackTree.
        int found = StageKnownNames(new[] { sourceDir, Path.Combine(sourceDir, "payload"), Path.Combine(sourceDir, "GCU") }, staging);
        if (found > 0)
        {
            return found;
        }

        // 直属只有压缩包：任意名字都试。
        foreach (var file in Directory.EnumerateFiles(sourceDir))
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".7z" || ext == ".zip")
            {
                found += StageFromFile(file, sevenZip, staging);
            }
        }

        if (found > 0)
        {
            return found;
        }

        // 最后兜底：目录里直接摆着解压出来的 GCU 文件树。
        var serviceDir = FindServiceTree(sourceDir);
        if (serviceDir != null)
        {
            found += RepackTree(sevenZip, serviceDir, staging);
        }

        return found;
    }

    private static int StageFromFile(string file, string sevenZip, string staging)
    {
        var name = Path.GetFileName(file);
        // A file already named like a variant archive, compared without case, is copied as is and
        // overwrites an earlier copy. Any other file is unpacked by 7-Zip into a private folder
        // under staging.
        if (VariantArchives.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            File.Copy(file, Path.Combine(staging, "payload", name), true);
            return 1;
        }

        var extractDir = Path.Combine(staging, "_extract_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(extractDir);
            // x keeps folder paths, -y answers every prompt with yes, and -o sets the output
            // folder. A nonzero code, such as for a file that is not an archive, stages nothing.
            var args = $"x -y -o\"{extractDir}\" \"{file}\"";
            int code = RunProcess(sevenZip, args, null);
            if (code != 0)
            {
                Logger.WriteError("[gcu-import] 解包失败（不是有效压缩包？）：" + file);
                return 0;
            }

            // An archive holding variant archives, such as a bundle with 40.7z and 50.7z, stages
            // those. Only when there are none is the content treated as one unpacked service tree.
            int nested = StageNestedArchives(extractDir, staging);
            if (nested > 0)
            {
                Logger.WriteError($"[gcu-import] 识别到整包内的 {nested} 个 GCU 变体：{file}");
                return nested;
            }

            var serviceDir = FindServiceTree(extractDir);
            if (serviceDir == null)
            {
                Logger.WriteError("[gcu-import] 压缩包内没找到 GCU 服务目录：" + file);
                return 0;
            }

            return RepackTree(sevenZip, serviceDir, staging);
        }
        finally
        {
            // The extraction folder is removed before returning, while copies already placed in
            // payload stay.
            TryDeleteDirectory(extractDir);
        }
    }

    private static int StageKnownNames(string[] directories, string staging)
    {
        // Folders are checked in order for every known name. The first folder holding a name wins
        // and later copies are skipped because the target exists, so found counts distinct names,
        // at most five.
        int found = 0;
        foreach (var directory in directories)
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }
            foreach (var name in VariantArchives)
            {
                var src = Path.Combine(directory, name);
                var dst = Path.Combine(staging, "payload", name);
                if (File.Exists(src) && !File.Exists(dst))
                {
                    File.Copy(src, dst, false);
                    found++;
                }
            }
        }
        return found;
    }

    // 递归查找 GCUService.exe，要求它位于 MyControlCenter 下、再上一级为
    // AiStoneService 或 UniwillService，返回该上级目录。
    private static string? FindServiceTree(string root)
    {
        try
        {
            // The first GCUService.exe under the expected parents wins, and an access error
            // anywhere in the recursive scan aborts it with null. For
            // root\pkg\AiStoneService\MyControlCenter\GCUService.exe the result is
            // root\pkg\AiStoneService.
            foreach (var exe in Directory.EnumerateFiles(root, "GCUService.exe", SearchOption.AllDirectories))
            {
                var myCc = Directory.GetParent(exe);
                if (myCc == null || !string.Equals(myCc.Name, "MyControlCenter", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var variantParent = myCc.Parent;
                if (variantParent == null)
                {
                    continue;
                }
                if (string.Equals(variantParent.Name, "AiStoneService", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(variantParent.Name, "UniwillService", StringComparison.OrdinalIgnoreCase))
                {
                    return variantParent.FullName;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.WriteError("[gcu-import] 扫描 GCU 服务目录失败：" + ex.Message);
        }
        return null;
    }

    private static int RepackTree(string sevenZip, string serviceDir, string staging)
    {
        // The exe must sit exactly in MyControlCenter under serviceDir; otherwise nothing is
        // staged and zero is returned.
        var exePath = Path.Combine(serviceDir, "MyControlCenter", "GCUService.exe");
        if (!File.Exists(exePath))
        {
            return 0;
        }

        var detected = DetectVariant(exePath);
        if (detected == null)
        {
            Logger.WriteError("[gcu-import] 无法从 GCUService.exe 判断变体：" + exePath);
            return 0;
        }

        // The detected variant sets the folder names inside the new archive, while the archive
        // keeps the detected name. 1020 gives 20\UniwillService in 1020.7z, 30 gives
        // 30\UniwillService, and 50 gives 50\AiStoneService. The family comes from this table, not
        // from serviceDir's own name.
        var (payloadName, treeFamily) = detected switch
        {
            "1020" => ("20", "UniwillService"),
            "30" => ("30", "UniwillService"),
            "WJ" => ("WJXY", "AiStoneService"),
            _ => (detected, "AiStoneService"),
        };

        var bundleName = payloadName;
        var treeName = treeFamily;

        var stagingTree = Path.Combine(staging, "_pkg_" + Guid.NewGuid().ToString("N"));
        var treeHost = Path.Combine(stagingTree, bundleName, treeName);
        try
        {
            Directory.CreateDirectory(Path.Combine(stagingTree, bundleName));
            CopyDirectory(serviceDir, treeHost);

            var outArchive = Path.Combine(staging, "payload", detected + ".7z");
            // Running 7-Zip from stagingTree with the relative .\bundle path makes the bundle
            // folder the archive's top entry, for example 50\AiStoneService\..., at compression
            // level 5.
            var args = $"a -t7z -mx=5 \"{outArchive}\" \".\\{bundleName}\"";
            int code = RunProcess(sevenZip, args, stagingTree);
            if (code != 0)
            {
                Logger.WriteError($"[gcu-import] 重打包失败 exit={code}：{serviceDir}");
                return 0;
            }

            Logger.WriteError($"[gcu-import] 内容识别：{Path.GetFileName(serviceDir)} ⇒ {detected}.7z（{bundleName}\\{treeName}）");
            return 1;
        }
        finally
        {
            TryDeleteDirectory(stagingTree);
        }
    }

    /// <summary>
    /// Recursive copy that overwrites existing files. Empty subfolders are created too, because
    /// each call creates its destination first.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        }
        foreach (var dir in Directory.EnumerateDirectories(source))
        {
            CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)));
        }
    }

    // 按文件版本与大小判断变体：1.2.x ⇒ 50；大于 5 MB ⇒ 40；1.0.2.70 ⇒ 30；其余 ⇒ 1020。
    private static string? DetectVariant(string exePath)
    {
        try
        {
            var version = (FileVersionInfo.GetVersionInfo(exePath).FileVersion ?? string.Empty).Trim();
            var size = new FileInfo(exePath).Length;
            if (version.StartsWith("1.2.", StringComparison.Ordinal))
            {
                return "50";
            }
            if (size > (long)(5 * 1024 * 1024))
            {
                return "40";
            }
            return version.StartsWith("1.0.2.70", StringComparison.Ordinal) ? "30" : "1020";
        }
        catch (Exception ex)
        {
            Logger.WriteError("[gcu-import] 读取 GCUService.exe 版本失败：" + ex.Message);
            return null;
        }
    }

    private static int RunInstallScript(string script, string staging, string targetDir, string variant)
    {
        // Auto or an empty variant omits -Variant so the script chooses for itself; 50 adds
        // -Variant 50.
        var variantArg = string.IsNullOrEmpty(variant) || string.Equals(variant, "Auto", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : " -Variant " + variant;
        var args = $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\" -StagingRoot \"{staging}\" -TargetDir \"{targetDir}\"{variantArg}";
        // powershell.exe is taken from the system folder rather than found through PATH.
        var powershell = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");
        return RunProcess(powershell, args, null);
    }

    /// <summary>
    /// Returns the exit code, -1 when no process was started, -2 after a 300,000 ms wait that ends
    /// with the whole process tree killed, and -3 when starting throws. Callers treat any nonzero
    /// value as failure.
    /// </summary>
    private static int RunProcess(string fileName, string arguments, string? workingDirectory)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
            };
            // An empty working directory leaves the child in the current directory.
            psi.WorkingDirectory = workingDirectory ?? string.Empty;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            using var process = Process.Start(psi);
            if (process == null)
            {
                return -1;
            }

            if (!process.WaitForExit(300_000))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return -2;
            }

            return process.ExitCode;
        }
        catch (Exception ex)
        {
            Logger.WriteError("[gcu-import] 进程启动失败：" + fileName + " · " + ex.Message);
            return -3;
        }
    }

    /// <summary>
    /// Cleanup is best effort: a locked file leaves the folder behind without raising an error.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The order sets the search order in StageNestedArchives and StageKnownNames. These are also
    /// the only payload names OfferAsync counts as variants.
    /// </summary>
    private static readonly string[] VariantArchives = new[]
    {
        "1020.7z",
        "30.7z",
        "40.7z",
        "50.7z",
        "WJ.7z",
    };
}
