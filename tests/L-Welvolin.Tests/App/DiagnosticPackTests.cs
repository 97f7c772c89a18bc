using System.IO.Compression;
using CalleVel.Diagnostics;
using L_Welvolin.WpfP0;
using Xunit;

namespace LWelvolin.Tests.App;

[Collection("roaming")]
public class DiagnosticPackTests
{
    /// <summary>诊断按钮的 zip：没有硬件也能生成，带四节报告、日志与设置，登记过的敏感值一律打码。</summary>
    [Fact]
    public async Task Export_BuildsReportsLogAndSettings_Redacted()
    {
        // Registered before the log line is written, so the exported log masks it: "SN-SECRET-42"
        // becomes "SN********42", two characters kept at each end.
        DiagnosticGcuEvidenceInfo.SensitiveValues.Register("SN-SECRET-42", "测试序列号");
        Logger.WriteLine("[test] 序列号 SN-SECRET-42");
        // A fresh value on each run, so the exported settings hold something written by this run.
        CalleVel.AppConfig.Set("diag_pack_test", Guid.NewGuid().ToString());
        // The '/' in the version becomes '_' and the time is stamped as yyyyMMdd-HHmmss.
        string zipPath = Path.Combine(TestEnvironment.Root, "diag", DiagnosticPackExporter.BuildFileName("2.0/rc", new DateTime(2026, 1, 2, 3, 4, 5)));

        var result = await DiagnosticPackRunner.ExportAsync(zipPath, DiagnosticPackCapture.Capture());

        Assert.EndsWith("L-Welvolin-诊断包-2.0_rc-20260102-030405.zip", result.ZipPath);
        using var zip = ZipFile.OpenRead(result.ZipPath);
        // The reported entry list must match the zip exactly, order aside.
        Assert.Equal(result.Entries.OrderBy(e => e), zip.Entries.Select(e => e.FullName).OrderBy(e => e));
        Assert.Contains("报告/显示配置.txt", result.Entries);
        Assert.Contains("配置/config.json", result.Entries);
        using var log = new StreamReader(zip.GetEntry("日志/log.txt")!.Open());
        string text = log.ReadToEnd();
        Assert.Contains("SN********42", text);
        Assert.DoesNotContain("SN-SECRET-42", text);
    }
}
