using CalleVel;
using CalleVel.Hardware;
using PawnIO;
using Xunit;

namespace LWelvolin.Tests.Cpu;

public class CpuTuningTests
{
    [Fact]
    public void ProbeWithoutDriverOffersNothing()
    {
        // Tests run without the driver, so no options are offered. Intel reports CpuTuneDisabled;
        // others report CpuTuneDriverMissing.
        var probe = RuntimeCpuTuning.Instance.Probe();
        Assert.Empty(probe.Options);
        Assert.Equal(CpuVendor.IsIntel ? "CpuTuneDisabled" : "CpuTuneDriverMissing", probe.StatusKey);
    }

    [Theory]
    [InlineData("Raphael", -50, 30)]
    [InlineData("StrixPoint", -50, 30)]
    [InlineData("Unsupported", -30, 0)]
    public void CoRangeFollowsCodename(string codeName, int minimum, int maximum)
        => Assert.Equal((minimum, maximum), CpuCoRange.ForCode(Enum.Parse<CpuCodeName>(codeName)));

    [Theory]
    [InlineData(5, 5)]    // 学到的下限在范围内 ⇒ 收窄
    [InlineData(-5, 0)]   // 比原下限更低 ⇒ 忽略
    [InlineData(100, 0)]  // 超过上限 ⇒ 忽略
    public void LearnedFloorOnlyNarrowsTheRange(int learnedOffset, int expectedOffset)
    {
        // The range comes from the detected codename, so expectations match whichever machine runs
        // the tests.
        var (min, max) = CpuCoRange.ForCode(CpuInfo.DetectedAmdCodeName);
        // For a range of (-50,30), a learned -45 narrows it to (-45,30). A learned -55 or 50 lies
        // outside and is ignored.
        AppConfig.Set("cpu_co_min_learned", min + learnedOffset);
        try { Assert.Equal((min + expectedOffset, max), RuntimeCpuTuning.CoRange()); }
        finally { AppConfig.Remove("cpu_co_min_learned"); }
    }

    [Theory]
    [InlineData("-40,-40", "-30,-35", -50, -30)]  // 读回比请求大 ⇒ 取最大的读回
    [InlineData("-40,-20", "-40,-20", -50, null)] // 吻合
    [InlineData("-60,-40", "-20,-40", -50, null)] // 越界请求不算
    [InlineData("-40", "-30,-30", -50, null)]     // 长度不同
    public void ClampedMinimumIsDetected(string requested, string readback, int codeMinimum, int? expected)
    {
        static int[] Parse(string s) => s.Split(',').Select(int.Parse).ToArray();
        // Readback -30,-35 for requested -40,-40 gives -30, the largest readback. A request below
        // the code minimum, or arrays of different length, give null.
        Assert.Equal(expected, CpuCoRange.DetectClampedMinimum(Parse(requested), Parse(readback), codeMinimum));
    }

    [Theory]
    [InlineData(-1, false)]
    [InlineData(10_001, false)]
    [InlineData(4_500, true)]
    public void SavedFMaxMustBeInRange(int mhz, bool saved)
    {
        // Clearing the key first means the load reflects only this save. Rejected values (-1,
        // 10001) store nothing.
        AppConfig.Remove(RuntimeCpuTuning.FMaxSavedKey);
        Assert.Equal(saved, RuntimeCpuTuning.SaveFMax(mhz));
        Assert.Equal(saved ? mhz : null, RuntimeCpuTuning.LoadSavedFMax());
    }

    [Fact]
    public void ShutdownGuardTracksCleanExits()
    {
        // With all four guard keys cleared, the first evaluation is FirstRun.
        foreach (var key in new[] { CpuCoAutoApplyGuard.ArmedKey, CpuCoAutoApplyGuard.CleanExitKey, CpuCoAutoApplyGuard.BootKey, CpuCoAutoApplyGuard.VerdictKey })
            AppConfig.Remove(key);
        Assert.Equal(CpuCoShutdownVerdict.FirstRun, CpuCoAutoApplyGuard.EvaluateForThisBoot());
        // The verdict is cached for the boot, so the clean-exit mark is not read until BootKey
        // changes.
        CpuCoAutoApplyGuard.MarkCleanExit("test");
        // 同一 boot 不重读标记
        Assert.Equal(CpuCoShutdownVerdict.FirstRun, CpuCoAutoApplyGuard.EvaluateForThisBoot());
        // Removing BootKey makes the next evaluation a new boot, which sees the clean-exit mark.
        // The boot after that has no new mark and is Abnormal.
        AppConfig.Remove(CpuCoAutoApplyGuard.BootKey);
        Assert.Equal(CpuCoShutdownVerdict.Clean, CpuCoAutoApplyGuard.EvaluateForThisBoot());
        AppConfig.Remove(CpuCoAutoApplyGuard.BootKey);
        Assert.Equal(CpuCoShutdownVerdict.Abnormal, CpuCoAutoApplyGuard.EvaluateForThisBoot());
        Assert.Equal(CpuCoShutdownVerdict.Abnormal, CpuCoAutoApplyGuard.UiVerdict);
    }

    [Fact]
    public void StartupAutoApplyIsSkippedAndSwitchedOffAfterAnAbnormalShutdown()
    {
        RuntimeCpuTuning.SetAutoApply(true);
        // The override is static, so it is cleared in finally.
        CpuCoAutoApplyGuard.VerdictOverride = CpuCoShutdownVerdict.Abnormal;
        try
        {
            var result = RuntimeCpuTuning.ApplySavedOnStartup();
            Assert.False(result.Success);
            Assert.True(RuntimeCpuTuning.SkippedByGuard);
            // An abnormal verdict skips this start and also turns per-core auto-apply off.
            Assert.False(RuntimeCpuTuning.PerCoreAutoApplyEnabled);
        }
        finally { CpuCoAutoApplyGuard.VerdictOverride = null; }
    }

    [Theory]
    [InlineData(0, -10, 0x0000FFF6u)]
    [InlineData(3, 5, 0x00300005u)]
    [InlineData(9, -30, 0x1010FFE2u)] // 第二组 8 核 ⇒ bit28
    public void PerCoreCurveArgumentRoundTrips(int core, int margin, uint expected)
    {
        // The margin sits in the low 16 bits as two's complement (-10 → 0xFFF6) and the core in
        // bits 20 and up (core 3 → 0x00300000). Core 9 is core 1 of the second group: bit 28 plus
        // 0x00100000 plus 0xFFE2 gives 0x1010FFE2.
        var arg = RyzenSmuService.EncodePerCoreCurveArg(core, margin);
        Assert.Equal(expected, arg);
        Assert.Equal(margin, RyzenSmuService.DecodeCurveMargin(arg));
    }
}
