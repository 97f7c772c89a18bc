using System.IO.Compression;
using System.Security.Cryptography;
using CalleVel;
using CalleVel.Update;
using Xunit;

namespace LWelvolin.Tests.App;

public class UpdateTests
{
    /// <summary>
    /// The setup exe carries a "sha256:" digest, the zip has none, and GCU.7z is the external GCU
    /// package.
    /// </summary>
    private const string Release = """
        {"tag_name":"v2.1.0","prerelease":false,"published_at":"2026-03-01T08:00:00Z","body":"notes","html_url":"https://example.invalid/r",
         "assets":[{"name":"L-Welvolin-2.1.0-setup.exe","browser_download_url":"https://example.invalid/s","size":20,"digest":"sha256:AB"},
                   {"name":"L-Welvolin-2.1.0.zip","browser_download_url":"https://example.invalid/z","size":10},
                   {"name":"GCU.7z","browser_download_url":"https://example.invalid/g","size":30}]}
        """;

    /// <summary>检查更新：新版本可用，默认下载免安装包，安装包与外置 GCU 包各自就位。</summary>
    [Fact]
    public void Parse_PicksPackagesAndComparesWithCurrent()
    {
        var info = UpdateChecker.Parse(Release, "2.0.9");
        Assert.True(info.UpdateAvailable);
        Assert.Equal(("2.1.0", "正式版"), (info.LatestVersion, info.Channel));
        // The zip is the default download. It has no digest, so Sha256 is null, while the setup
        // digest loses its "sha256:" prefix.
        Assert.Equal(("L-Welvolin-2.1.0.zip", 10L, (string?)null), (info.FileName, info.Size, info.Sha256));
        Assert.Equal(("https://example.invalid/s", "AB"), (info.SetupDownloadUrl, info.SetupSha256));
        Assert.Equal("https://example.invalid/g", info.ExternalGcuUrl);
        Assert.True(info.HasInstallerChoice);
        Assert.True(UpdateInstaller.IsDllUpdatePackage(info));
        // The same version as current is not an update.
        Assert.False(UpdateChecker.Parse(Release, "2.1.0").UpdateAvailable);
    }

    /// <summary>
    /// Parts compare numerically (10 &gt; 9) and missing parts count as 0. A prerelease sorts below
    /// its release, "+build" is ignored, and an empty string sorts below any version.
    /// </summary>
    [Theory]
    [InlineData("1.2.10", "1.2.9", 1)]
    [InlineData("v1.2", "1.2.0", 0)]
    [InlineData("1.3.0-beta.2", "1.3.0", -1)]
    [InlineData("1.3.0+build7", "1.3.0", 0)]
    [InlineData("", "0.0.1", -1)]
    public void CompareVersions(string left, string right, int sign)
        => Assert.Equal(sign, Math.Sign(UpdateChecker.CompareVersions(left, right)));

    [Theory]
    [InlineData(5L, null, true)]
    [InlineData(6L, null, false)]
    [InlineData(0L, "00", false)]
    public void Verify_ChecksSizeAndSha256(long size, string? sha, bool ok)
    {
        // "hello" is 5 bytes, so size 6 fails, and a hash that does not match the file fails.
        string file = Path.Combine(TestEnvironment.Root, "pkg.bin");
        File.WriteAllText(file, "hello");
        Assert.Equal(ok, UpdateInstaller.Verify(file, new UpdateInfo { Size = size, Sha256 = sha }).Ok);
        // The expected hash is uppercase hex from Convert.ToHexString.
        Assert.True(UpdateInstaller.VerifyExternalArchive(file, Convert.ToHexString(SHA256.HashData("hello"u8)), 5, out _));
    }

    [Theory]
    [InlineData(new[] { "L-Welvolin.exe", "L-Welvolin.dll" }, true)]
    [InlineData(new[] { "L-Welvolin.exe" }, false)]
    [InlineData(new[] { "L-Welvolin.exe", "L-Welvolin.dll", "../evil.dll" }, false)]
    public void VerifyDllPackage(string[] entries, bool ok)
    {
        // Each case gets its own name. The delete is needed because ZipFile.Open in Create mode
        // throws when the file exists.
        string zip = Path.Combine(TestEnvironment.Root, $"pkg-{entries.Length}-{ok}.zip");
        File.Delete(zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var entry in entries) archive.CreateEntry(entry);
        // Both the exe and the dll are required, and an entry with "../" rejects the package.
        // failure is empty exactly when it passes.
        Assert.Equal(ok, UpdateInstaller.VerifyDllPackage(zip, out string failure));
        Assert.Equal(ok, failure.Length == 0);
    }

    /// <summary>开机自启检查：任务里登记的程序路径能原样读回（含要转义的字符），路径一致才不重建。</summary>
    [Fact]
    public void StartupTask_CommandRoundTrips()
    {
        // The space and "&" must survive XML escaping. The task also carries a 10 s start delay
        // (ISO 8601 PT10S).
        const string exe = @"C:\Program Files\L & W\L-Welvolin.exe";
        Assert.Equal(exe, Startup.TaskCommand(Startup.BuildTaskXml(exe, Startup.Plan)));
        Assert.Contains("<Delay>PT10S</Delay>", Startup.BuildTaskXml(exe, Startup.Plan));
    }
}
