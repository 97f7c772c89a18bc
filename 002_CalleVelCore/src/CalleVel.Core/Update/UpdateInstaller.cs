using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

namespace CalleVel.Update;

/// <summary>
/// 下载并安装更新：下载到 %TEMP%\L-Welvolin-update 并按发布附件的大小 / SHA256 校验；
/// 安装包直接启动；免安装更新包解压到暂存目录，由新版程序以 <see cref="DllUpdateArgument"/> 模式在主程序退出后覆盖安装目录。
/// </summary>
internal static class UpdateInstaller
{
    /// <summary>更新辅助模式参数：--dll-update &lt;暂存目录&gt; &lt;安装目录&gt; &lt;主程序 pid&gt;。</summary>
    internal const string DllUpdateArgument = "--dll-update";

    private const string AppExe = "L-Welvolin.exe";
    private const string AppDll = "L-Welvolin.dll";

    internal static string DownloadDirectory => Path.Combine(Path.GetTempPath(), "L-Welvolin-update");

    internal static bool IsDllUpdatePackage(UpdateInfo info) => HasExtension(info.FileName, ".zip");

    internal static bool LooksLikeInstallerPackage(UpdateInfo info) => HasExtension(info.FileName, ".exe");

    internal static async Task<DownloadResult> DownloadAsync(UpdateInfo info, IProgress<int>? progress)
    {
        if (string.IsNullOrWhiteSpace(info.DownloadUrl)) return new(null, "发布里没有可下载的文件");
        string path = Path.Combine(DownloadDirectory, Path.GetFileName(info.FileName ?? "") is { Length: > 0 } name ? name : "update.bin");
        try
        {
            Directory.CreateDirectory(DownloadDirectory);
            using var response = await UpdateChecker.Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? info.Size;
            await using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read, last = -1;
                while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    done += read;
                    int percent = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
                    if (percent != last) progress?.Report(last = percent);
                }
            }
            var (ok, reason) = Verify(path, info);
            Logger.WriteLine($"[update] 下载 {info.DownloadUrl} ⇒ {path} {(ok ? "校验通过" : reason)}");
            return ok ? new(path, null) : new(null, reason);
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[update] 下载失败：" + ex.Message);
            return new(null, ex.Message);
        }
    }

    internal static (bool Ok, string Reason) Verify(string path, UpdateInfo info) => CheckFile(path, info.Size, info.Sha256);

    internal static bool VerifyExternalArchive(string path, string? sha256, long size, out string failure)
    {
        (bool ok, failure) = CheckFile(path, size, sha256);
        return ok;
    }

    /// <summary>免安装更新包：能打开、含主程序（exe + dll），且没有跳出解压目录的条目。</summary>
    internal static bool VerifyDllPackage(string zipPath, out string failure)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            if (zip.Entries.Any(e => Path.IsPathRooted(e.FullName) || e.FullName.Split('/', '\\').Contains("..")))
                failure = "更新包含有非法路径";
            else if (!zip.Entries.Any(e => e.Name.Equals(AppExe, StringComparison.OrdinalIgnoreCase))
                     || !zip.Entries.Any(e => e.Name.Equals(AppDll, StringComparison.OrdinalIgnoreCase)))
                failure = "更新包里没有 " + AppExe + " / " + AppDll;
            else
                failure = "";
        }
        catch (Exception ex)
        {
            failure = "更新包无法打开：" + ex.Message;
        }
        return failure.Length == 0;
    }

    /// <summary>解压到暂存目录并启动其中的新版程序做更新辅助（等本进程退出后覆盖 installDirectory 并重启）。</summary>
    internal static bool PrepareDllUpdater(string zipPath, string installDirectory, out string failure)
    {
        try
        {
            string staging = Path.Combine(DownloadDirectory, "staging");
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            ZipFile.ExtractToDirectory(zipPath, staging);
            string? updater = Directory.EnumerateFiles(staging, AppExe, SearchOption.AllDirectories).FirstOrDefault();
            if (updater == null)
            {
                failure = "更新包里没有 " + AppExe;
                return false;
            }
            string root = Path.GetDirectoryName(updater)!;
            var start = new ProcessStartInfo(updater) { UseShellExecute = false, WorkingDirectory = root };
            foreach (var arg in new[] { DllUpdateArgument, root, installDirectory, Environment.ProcessId.ToString() })
                start.ArgumentList.Add(arg);
            Process.Start(start);
            Logger.WriteLine($"[update] 更新辅助已启动：{root} ⇒ {installDirectory}");
            failure = "";
            return true;
        }
        catch (Exception ex)
        {
            failure = "更新辅助启动失败：" + ex.Message;
            Logger.WriteLine("[update] " + failure);
            return false;
        }
    }

    internal static bool StartInstaller(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Logger.WriteLine("[update] 安装器已启动：" + path);
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[update] 安装器启动失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>大小与 SHA256 校验；发布里没给的项不校验。</summary>
    private static (bool Ok, string Reason) CheckFile(string path, long size, string? sha256)
    {
        var file = new FileInfo(path);
        if (!file.Exists) return (false, "文件不存在：" + path);
        if (size > 0 && file.Length != size) return (false, $"文件大小不符（{file.Length} ≠ {size}）");
        if (string.IsNullOrWhiteSpace(sha256)) return (true, "");
        using var stream = file.OpenRead();
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase)
            ? (true, "")
            : (false, "SHA256 校验失败");
    }

    private static bool HasExtension(string? fileName, string extension)
        => string.Equals(Path.GetExtension(fileName), extension, StringComparison.OrdinalIgnoreCase);
}
