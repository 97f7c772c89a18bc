using System.Reflection;
using System.Text.RegularExpressions;
using CalleVel;
using CalleVel.Display;
using CalleVel.Hardware;
using CalleVel.Mode;
using L_Welvolin.WpfP0;
using L_Welvolin.WpfP0.Services;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>Start-up recovery after an EC-only start: the offline backend carries the machine identity and is Program.hw,
/// every step runs once, in order, the saved charge threshold is written back, the saved calibration is applied and the EC fan
/// curve replay keeps the saved temperature axis; the liquid cooler has a route without the GCU service and gets its saved
/// levels once the saved device connects.</summary>
[Collection("backend")]
public class StartupRecoveryTests
{
    [Fact]
    public async Task EcOnlyStart_RunsEveryStepInOrder_AndRestoresChargeThreshold()
    {
        var writes = new List<int>();
        AppConfig.Set("ec_charge_limit", "1");
        // The override records each written percentage instead of writing to the EC. Only the
        // upper threshold, 75, may be written, and only once.
        EcChargeLimit.TrySetOverride = p => { lock (writes) writes.Add(p); return (true, p); };
        BatteryLimitRestore.SaveConfig(true, 60, 75);
        Directory.CreateDirectory(IccHelper.CustomIccDir);
        // A 2048-byte file in the custom ICC folder is what calib_custom_icc names. Mode 999 must
        // be reported with this file in the log.
        File.WriteAllBytes(Path.Combine(IccHelper.CustomIccDir, "startup-panel.icm"), new byte[2048]);
        foreach (var (key, value) in new[] { ("calib_apply_on_startup", "1"), ("calib_enabled", "1"), ("calib_mode", "999"), ("calib_custom_icc", "startup-panel.icm") })
            AppConfig.Set(key, value);
        string mode = PerfModeStore.ActiveModeId;
        // Temperatures run 33, 37 … 93 and duties 20, 25 … 95, both with 16 points.
        byte[] savedTemps = Enumerable.Range(0, 16).Select(i => (byte)(33 + i * 4)).ToArray();
        int[] duties = Enumerable.Range(0, 16).Select(i => 20 + i * 5).ToArray();
        PerfModeStore.SaveSettings(mode, new PerfModeSettings { FanCurveOn = true, CpuFanDuty = duties, GpuFanDuty = duties, CpuCurveTemps = savedTemps });
        // EC mode is marked before the offline backend is attached, which makes this an EC-only
        // start.
        WpfBackend.EcMarkActive();
        var offline = WpfBackend.CreateOfflineHw();
        WpfBackend.AttachOfflineHw(offline);
        try
        {
            Assert.Same(offline, Program.hw);
            Assert.NotNull(offline.Identity);
            StartupRecoveryService.Schedule();
            string log = "";
            // Polls up to 200 × 50 ms = 10 s, flushing the logger each time so both end lines can
            // appear in the file.
            for (int i = 0; i < 200 && !(log.Contains("[startup-recovery] 启动恢复调度结束") && log.Contains("[fan] 开机曲线重放（Ec）")); i++)
            {
                await Task.Delay(50);
                Logger.Flush();
                log = File.ReadAllText(Logger.LogFile);
            }
            // Only text from the first "backend connected" line onward is searched.
            log = log[log.IndexOf("[startup-recovery] 后端已连接", StringComparison.Ordinal)..];

            // A step counts whether it ran or failed, so a failing step keeps its place. The list
            // must match exactly: every step once, in this order.
            var steps = Regex.Matches(log, @"\[startup-recovery\] ([\w.]+) (?:⇒ 已执行|失败)").Select(m => m.Groups[1].Value);
            Assert.Equal(new[]
            {
                "OfficialConsoleIsolation.AlignBeforeReady", "PerfModeService.EnsureCreated", "ChargeGateKeepAlive.ResumeIfPinned",
                "BatteryLimitRestore.RunOnce", "RunDeferredFanStartupCleanup", "RuntimeCpuTuning.ApplySavedOnStartup",
                "WujieFanCurveAutoApply.Schedule", "EcFanCurveAutoApply.Schedule", "DisplayToggleRestore.RunOnceAsync",
                "CalibrationMode.ApplyOnStartup", "LightingStartupRestore.RunOnce", "PowerWallRestore.RunOnce", "WaterCoolerRestore.RunOnce",
                "Pl4UnitAutoApply.ApplyIfNeeded", "OfficialConsoleIsolation.SyncServicesForMode",
            }, steps);
            lock (writes) Assert.Equal(new[] { 75 }, writes);
            Assert.Contains("[calib] 本机校色 档位=999 文件=startup-panel.icm", log);
            Assert.Equal(savedTemps, PerfModeStore.LoadSettings(mode).CpuCurveTemps);  // EC 曲线重放用保存的温度轴，不被现读的覆盖
        }
        finally
        {
            // These are static hooks and shared config. They must be restored, or later tests see
            // the override, the backend and the saved curve.
            EcChargeLimit.TrySetOverride = null!;
            WpfBackend.Attach(null, null);
            foreach (var key in new[] { "ec_charge_limit", "charge_threshold_on", "charge_threshold_low", "charge_threshold_high",
                         "calib_apply_on_startup", "calib_enabled", "calib_mode", "calib_custom_icc", "ec_fan_cputemps_" + mode, "ec_fan_gputemps_" + mode })
                AppConfig.Remove(key);
            ModeSettings.Reset(mode);
            File.Delete(Path.Combine(IccHelper.CustomIccDir, "startup-panel.icm"));
        }
    }

    [Fact]
    public async Task EcOnlyStart_CoolerRestoreRunsOnceSavedDeviceConnects()
    {
        // Pump 1 and fan 2 are saved before the offline start.
        WaterCoolerRestore.Save(pump: 1, fanProfile: 2);
        WpfBackend.AttachOfflineHw(WpfBackend.CreateOfflineHw());
        try
        {
            var routing = WpfBackend.CreateWaterCoolerRouting();
            Assert.NotNull(routing);
            // Routing is created once; a second call returns the same instance.
            Assert.Same(routing, WpfBackend.CreateWaterCoolerRouting());
            await routing.InitializeAsync();
            // This first restore runs while there is still no route.
            await WaterCoolerRestore.RunOnce(routing);

            // 已保存的 BLE 水冷在后台连上：链路由设备给出，这里直接置路由并发路由变化事件
            Logger.Flush();
            // Only log text written after this point is searched.
            int before = File.ReadAllText(Logger.LogFile).Length;
            const BindingFlags member = BindingFlags.NonPublic | BindingFlags.Instance;
            // Route's setter and the RouteChanged backing field are non-public. Reflection
            // simulates the saved BLE device connecting.
            typeof(WaterCoolerRoutingService).GetProperty(nameof(routing.Route), member)!.SetValue(routing, LiquidCoolingControlRoute.ManufacturerBle);
            ((Action?)typeof(WaterCoolerRoutingService).GetField("RouteChanged", member)!.GetValue(routing))?.Invoke();
            string log = "";
            for (int i = 0; i < 100 && !log.Contains("[water-cooler] startup restore"); i++)
            {
                await Task.Delay(50);
                Logger.Flush();
                log = File.ReadAllText(Logger.LogFile)[before..];
            }
            // The restore must fire on the route change and send the saved pump and fan levels
            // over BLE.
            Assert.Contains("[water-ble] 泵档=1", log);
            Assert.Contains("[water-ble] 风扇档=2", log);
        }
        finally
        {
            WpfBackend.Attach(null, null);
            AppConfig.Remove(WaterCoolerRestore.PumpKey);
            AppConfig.Remove(WaterCoolerRestore.FanKey);
        }
    }
}
