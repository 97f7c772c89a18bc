using L_Welvolin.WpfP0.Services;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>WpfBackend rules the app leans on: crash-log folding and rotation, wake-message debounce, EC-only start-up, NUC extreme marker.</summary>
public class WpfBackendTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(0, true)]      // 首次出现
    [InlineData(5, false)]     // 窗口内重复：只计数
    [InlineData(60, true)]     // 窗口结束：再写完整记录
    public void Crash_RepeatedSignatureIsFoldedWithinWindow(int secondsSinceLast, bool writeFull)
    {
        // A default lastSeen means the signature was never seen, so the first crash is written in
        // full.
        var lastSeen = secondsSinceLast == 0 ? default : T0;
        // 5 s after the last write only counts; 60 s later the window has closed and a full record
        // is written again.
        Assert.Equal(writeFull, WpfBackend.CrashShouldWriteFull(T0.AddSeconds(secondsSinceLast), lastSeen));
    }

    [Fact]
    public void Crash_SignatureKeysOnFirstFrame_AndLogRotatesAtOneMegabyte()
    {
        const string stack = "   at A.B.C() in x.cs:line 1\n   at D.E.F()";
        // The first frame is trimmed of leading spaces, and null gives "". Signatures with a
        // different first frame must differ.
        Assert.Equal("at A.B.C() in x.cs:line 1", WpfBackend.CrashFirstFrame(stack));
        Assert.Equal("", WpfBackend.CrashFirstFrame(null));
        Assert.NotEqual(WpfBackend.CrashSignature("Task", "System.X", WpfBackend.CrashFirstFrame(stack)),
            WpfBackend.CrashSignature("Task", "System.X", WpfBackend.CrashFirstFrame("   at D.E.F()")));
        // Rotation starts at exactly 1 MiB (1048576 bytes), not one byte before.
        Assert.False(WpfBackend.CrashShouldRotate(1024 * 1024 - 1));
        Assert.True(WpfBackend.CrashShouldRotate(1024 * 1024));
    }

    [Theory]
    [InlineData(0x0218, 0x12, true)]   // PBT_APMRESUMEAUTOMATIC
    [InlineData(0x0218, 0x07, true)]   // PBT_APMRESUMESUSPEND
    [InlineData(0x0218, 0x04, false)]  // PBT_APMSUSPEND
    [InlineData(0x0010, 0x12, false)]
    public void Resume_OnlyPowerBroadcastResumeCounts(int msg, long wParam, bool resume) =>
        Assert.Equal(resume, WpfBackend.IsResumeMessage(msg, wParam));

    [Fact]
    public void Resume_SecondWakeWithinGapIsIgnored()
    {
        // With a 5000 ms gap, a wake 4000 ms after the last handled one is dropped. One exactly
        // 5000 ms after is handled.
        Assert.True(WpfBackend.ShouldHandleResume(100_000, 0, 5000));
        Assert.False(WpfBackend.ShouldHandleResume(104_000, 100_000, 5000));
        Assert.True(WpfBackend.ShouldHandleResume(105_000, 100_000, 5000));
    }

    [Fact]
    public void EcOnlyStart_MarksEcModeActive()
    {
        WpfBackend.EcMarkActive();
        Assert.True(WpfBackend.EcModeActive);
    }

    [Fact]
    public void NucExtremeMarker_IsClearedOutsideExtreme()
    {
        // The marker lives in shared config. The test sets it and must clear it, or later tests
        // see extreme mode active.
        CalleVel.AppConfig.Set("nuc_extreme_turbo", 1);
        Assert.True(WpfBackend.NucExtremeActive);
        WpfBackend.NucClearExtremeMarker();
        Assert.False(WpfBackend.NucExtremeActive);
    }
}
