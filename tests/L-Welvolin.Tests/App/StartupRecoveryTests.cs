using System.Text.RegularExpressions;
using CalleVel;
using CalleVel.Hardware;
using L_Welvolin.WpfP0;
using L_Welvolin.WpfP0.Services;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>Start-up recovery after an EC-only start: the offline backend carries the machine identity and is Program.hw,
/// every step runs once, in order, and the saved charge threshold is written back.</summary>
[Collection("backend")]
public class StartupRecoveryTests
{
    [Fact]
    public async Task EcOnlyStart_RunsEveryStepInOrder_AndRestoresChargeThreshold()
    {
        var writes = new List<int>();
        AppConfig.Set("ec_charge_limit", "1");
        EcChargeLimit.TrySetOverride = p => { lock (writes) writes.Add(p); return (true, p); };
        BatteryLimitRestore.SaveConfig(true, 60, 75);
        WpfBackend.EcMarkActive();
        var offline = WpfBackend.CreateOfflineHw();
        WpfBackend.AttachOfflineHw(offline);
        try
        {
            Assert.Same(offline, Program.hw);
            Assert.NotNull(offline.Identity);
            StartupRecoveryService.Schedule();
            string log = "";
            for (int i = 0; i < 200 && !log.Contains("[startup-recovery] 启动恢复调度结束"); i++)
            {
                await Task.Delay(50);
                Logger.Flush();
                log = File.ReadAllText(Logger.LogFile);
            }
            log = log[log.IndexOf("[startup-recovery] 后端已连接", StringComparison.Ordinal)..];

            var steps = Regex.Matches(log, @"\[startup-recovery\] ([\w.]+) (?:⇒ 已执行|失败)").Select(m => m.Groups[1].Value);
            Assert.Equal(new[]
            {
                "OfficialConsoleIsolation.AlignBeforeReady", "PerfModeService.EnsureCreated", "ChargeGateKeepAlive.ResumeIfPinned",
                "BatteryLimitRestore.RunOnce", "RunDeferredFanStartupCleanup", "RuntimeCpuTuning.ApplySavedOnStartup",
                "WujieFanCurveAutoApply.Schedule", "EcFanCurveAutoApply.Schedule", "DisplayToggleRestore.RunOnceAsync",
                "LightingStartupRestore.RunOnce", "PowerWallRestore.RunOnce", "WaterCoolerRestore.RunOnce",
                "Pl4UnitAutoApply.ApplyIfNeeded", "OfficialConsoleIsolation.SyncServicesForMode",
            }, steps);
            lock (writes) Assert.Equal(new[] { 75 }, writes);
        }
        finally
        {
            EcChargeLimit.TrySetOverride = null!;
            WpfBackend.Attach(null, null);
            foreach (var key in new[] { "ec_charge_limit", "charge_threshold_on", "charge_threshold_low", "charge_threshold_high" })
                AppConfig.Remove(key);
        }
    }
}
