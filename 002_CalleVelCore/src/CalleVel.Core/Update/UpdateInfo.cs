namespace CalleVel.Update;

/// <summary>一次检查更新的结果：最新发布的版本、说明与各下载包（免安装更新包 / 安装包 / 外置 GCU 包）。</summary>
internal sealed record UpdateInfo
{
    internal string? CurrentVersion { get; init; }
    internal string? LatestVersion { get; init; }
    internal bool UpdateAvailable { get; init; }
    /// <summary>正式版 / 预览版。</summary>
    internal string? Channel { get; init; }
    internal string? ReleaseDate { get; init; }
    internal string? Notes { get; init; }
    /// <summary>发布页（没有可下载的包时打开它）。</summary>
    internal string? DownloadPage { get; init; }

    // 默认下载的包：有免安装更新包时是它，否则是安装包。
    internal string? FileName { get; init; }
    internal string? DownloadUrl { get; init; }
    internal long Size { get; init; }
    internal string? Sha256 { get; init; }

    internal string? SetupFileName { get; init; }
    internal string? SetupDownloadUrl { get; init; }
    internal long SetupSize { get; init; }
    internal string? SetupSha256 { get; init; }

    /// <summary>同时有免安装更新包和安装包，界面让用户选。</summary>
    internal bool HasInstallerChoice => !string.IsNullOrWhiteSpace(SetupDownloadUrl) && !string.Equals(DownloadUrl, SetupDownloadUrl, StringComparison.Ordinal);

    internal string? ExternalGcuName { get; init; }
    internal string? ExternalGcuUrl { get; init; }
    internal long ExternalGcuSize { get; init; }
    internal string? ExternalGcuSha256 { get; init; }
}

/// <summary>下载结果：成功时 Path 是已校验的本地文件，失败时 Path 为 null、Reason 说明原因。</summary>
internal sealed record DownloadResult(string? Path, string? Reason);
