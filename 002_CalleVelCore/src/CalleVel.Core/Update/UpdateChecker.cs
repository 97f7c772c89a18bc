using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace CalleVel.Update;

/// <summary>
/// 检查更新：读 GitHub 最新发布（地址可用 update_url 改），与本机版本比较，
/// 从发布附件里挑出免安装更新包（.zip）、安装包（.exe）与外置 GCU 包（GCU*.7z）。
/// </summary>
internal static class UpdateChecker
{
    internal const string DefaultReleaseUrl = "https://api.github.com/repos/L-Welvolin/L-Welvolin/releases/latest";

    internal static readonly HttpClient Http = CreateClient();

    /// <summary>启动后静默检查（update_auto_check，默认开）。</summary>
    internal static bool AutoCheckEnabled => AppConfig.IsNotFalse("update_auto_check");

    internal static string ReleaseUrl => AppConfig.GetString("update_url") is { Length: > 0 } url ? url : DefaultReleaseUrl;

    /// <summary>读最新发布；网络或解析失败返回 null（manual 只影响日志措辞）。</summary>
    internal static async Task<UpdateInfo?> CheckGitHubAsync(bool manual)
    {
        string source = manual ? "手动" : "静默";
        try
        {
            string json = await Http.GetStringAsync(ReleaseUrl).ConfigureAwait(false);
            var info = Parse(json, Program.ReleaseVersion);
            Logger.WriteLine($"[update] {source}检查：当前 {info.CurrentVersion} · 最新 {info.LatestVersion} · {(info.UpdateAvailable ? "有新版本" : "已是最新")}");
            return info;
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[update] {source}检查更新失败：{ex.Message}");
            return null;
        }
    }

    /// <summary>解析 GitHub releases/latest 的 JSON。</summary>
    internal static UpdateInfo Parse(string json, string currentVersion)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string latest = (Text(root, "tag_name") ?? "").Trim().TrimStart('v', 'V');
        var assets = root.TryGetProperty("assets", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(a => (Name: Text(a, "name") ?? "", Url: Text(a, "browser_download_url"),
                Size: a.TryGetProperty("size", out var s) && s.TryGetInt64(out long n) ? n : 0,
                Sha256: Text(a, "digest") is { } d && d.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? d[7..] : null)).ToList()
            : [];
        var zip = assets.FirstOrDefault(a => a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
        var setup = assets.FirstOrDefault(a => a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        var gcu = assets.FirstOrDefault(a => a.Name.StartsWith("GCU", StringComparison.OrdinalIgnoreCase) && a.Name.EndsWith(".7z", StringComparison.OrdinalIgnoreCase));
        var main = zip.Url != null ? zip : setup;
        return new UpdateInfo
        {
            CurrentVersion = currentVersion,
            LatestVersion = latest.Length > 0 ? latest : null,
            UpdateAvailable = latest.Length > 0 && CompareVersions(latest, currentVersion) > 0,
            Channel = root.TryGetProperty("prerelease", out var pre) && pre.ValueKind == JsonValueKind.True ? "预览版" : "正式版",
            ReleaseDate = DateTime.TryParse(Text(root, "published_at"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var published)
                ? published.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
            Notes = Text(root, "body"),
            DownloadPage = Text(root, "html_url"),
            FileName = main.Url != null ? main.Name : null,
            DownloadUrl = main.Url,
            Size = main.Size,
            Sha256 = main.Sha256,
            SetupFileName = setup.Url != null ? setup.Name : null,
            SetupDownloadUrl = setup.Url,
            SetupSize = setup.Size,
            SetupSha256 = setup.Sha256,
            ExternalGcuName = gcu.Url != null ? gcu.Name : null,
            ExternalGcuUrl = gcu.Url,
            ExternalGcuSize = gcu.Size,
            ExternalGcuSha256 = gcu.Sha256,
        };
    }

    /// <summary>
    /// 比较版本号（可带 v 前缀与 -预发布后缀）：数字段逐段比较，缺的段按 0；
    /// 数字段相同时，带预发布后缀的比正式版旧。读不出数字的一方算最旧。
    /// </summary>
    internal static int CompareVersions(string? left, string? right)
    {
        var (a, aPre) = Split(left);
        var (b, bPre) = Split(right);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int c = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (c != 0) return c;
        }
        return aPre == bPre ? 0 : aPre ? -1 : 1;
    }

    private static (long[] Parts, bool Prerelease) Split(string? version)
    {
        string v = (version ?? "").Trim().TrimStart('v', 'V');
        int dash = v.IndexOfAny(['-', '+']);
        string core = dash >= 0 ? v[..dash] : v;
        var parts = core.Split('.').Select(p => long.TryParse(p, out long n) ? n : -1).ToArray();
        return parts.Any(p => p < 0) || core.Length == 0 ? ([-1], false) : (parts, dash >= 0 && v[dash] == '-');
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("L-Welvolin", Program.ReleaseVersion.Length > 0 ? Program.ReleaseVersion : "0"));
        return client;
    }
}
