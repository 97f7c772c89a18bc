using System.Text.RegularExpressions;
using CalleVel;
using CalleVel.Hardware;
using CalleVel.Mode;
using L_Welvolin.WpfP0;
using L_Welvolin.WpfP0.Services;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>Start-up recovery after an EC-only start: every step runs once, in order, the saved charge threshold is written back and the EC fan curve replay keeps the saved temperature axis.</summary>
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
        string mode = PerfModeStore.ActiveModeId;
        byte[] savedTemps = Enumerable.Range(0, 16).Select(i => (byte)(33 + i * 4)).ToArray();
        int[] duties = Enumerable.Range(0, 16).Select(i => 20 + i * 5).ToArray();
        PerfModeStore.SaveSettings(mode, new PerfModeSettings { FanCurveOn = true, CpuFanDuty = duties, GpuFanDuty = duties, CpuCurveTemps = savedTemps });
        WpfBackend.EcMarkActive();
        WpfBackend.AttachOfflineHw(WpfBackend.CreateOfflineHw());
        try
        {
            StartupRecoveryService.Schedule();
            string log = "";
            for (int i = 0; i < 200 && !(log.Contains("[startup-recovery] 启动恢复调度结束") && log.Contains("[fan] 开机曲线重放（Ec）")); i++)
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
            Assert.Equal(savedTemps, PerfModeStore.LoadSettings(mode).CpuCurveTemps);  // EC 曲线重放用保存的温度轴，不被现读的覆盖
        }
        finally
        {
            EcChargeLimit.TrySetOverride = null!;
            WpfBackend.Attach(null, null);
            foreach (var key in new[] { "ec_charge_limit", "charge_threshold_on", "charge_threshold_low", "charge_threshold_high", "ec_fan_cputemps_" + mode, "ec_fan_gputemps_" + mode })
                AppConfig.Remove(key);
            ModeSettings.Reset(mode);
        }
    }
}
