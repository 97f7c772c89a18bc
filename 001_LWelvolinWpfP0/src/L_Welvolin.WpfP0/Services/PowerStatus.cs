/*
 * Collects battery and power-input readings into one immutable snapshot for the UI, and provides a
 * power-wall status string. Read gets values from HardwareControl statics and the WinForms system
 * power status. With sample true it samples local power first; otherwise it refreshes the battery
 * rate and, at most every 4 s, starts a PowerInput refresh in the background. Each entry point
 * swallows exceptions and returns a fallback value.
 */
using System;
using System.Threading.Tasks;
using CalleVel;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

/// <summary>电源实时状态快照。</summary>
internal sealed record PowerStatusSnapshot(
    PowerInputSample Input,
    decimal? BatteryRateWatts,
    int Percent,
    bool AcOnline,
    bool Charging,
    bool LocalSamplingUnavailable);

internal static class PowerStatusService
{
    /// <summary>
    /// TickCount64 of the last background PowerInput request; it starts at 0, so the first
    /// non-sampling call normally fires one.
    /// </summary>
    static long _lastPowerInputKick;

    internal static PowerStatusSnapshot Read(bool sample = false)
    {
        try
        {
            if (sample)
            {
                HardwareControl.SampleLocalPower();
            }
            else
            {
                try { HardwareControl.RefreshBatteryRate(false); } catch { }
                // 每 4 秒最多在后台请求一次 PowerInput 刷新。
                if (Environment.TickCount64 - System.Threading.Volatile.Read(ref _lastPowerInputKick) >= 4000)
                {
                    System.Threading.Interlocked.Exchange(ref _lastPowerInputKick, Environment.TickCount64);
                    // Fire-and-forget: the snapshot built below uses PowerInput as it stands now,
                    // not the value this task will fetch.
                    try { _ = Task.Run(() => { try { HardwareControl.RefreshPowerInput(false); } catch { } }); }
                    catch { }
                }
            }
            var pct = HardwareControl.GetBatteryChargePercentage();
            // A result of 0 or less falls back to the OS figure; for example 0.87 becomes 87.
            if (pct <= 0)
            {
                try { pct = (int)Math.Round(System.Windows.Forms.SystemInformation.PowerStatus.BatteryLifePercent * 100); }
                catch { }
            }
            return new PowerStatusSnapshot(
                HardwareControl.PowerInput,
                HardwareControl.batteryRate,
                pct,
                System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online,
                System.Windows.Forms.SystemInformation.PowerStatus.BatteryChargeStatus.HasFlag(System.Windows.Forms.BatteryChargeStatus.Charging),
                HardwareControl.LocalPowerSamplingUnavailable);
        }
        catch { return new PowerStatusSnapshot(null, null, -1, false, false, true); }
    }

    internal static void ReadOverlay()
    {
        try { HardwareControl.ReadSensorsOverlay(); } catch { }
    }

    internal static void SampleLocalPower()
    {
        try { HardwareControl.SampleLocalPower(); } catch { }
    }

    internal static string ReadPowerWallText()
    {
        string text;
        try
        {
            // While sampling is off a fixed message is returned instead of a verdict.
            if (HardwareControl.LocalPowerSamplingUnavailable)
            {
                text = "功耗墙判定不可用（本地功耗采样已停用，稍后自动重试）";
            }
            else
            {
                var verdict = HardwareControl.powerWall.Evaluate(DateTime.Now);
                // Only the two climbing verdicts produce text; any other verdict gives an empty
                // string, which means there is nothing to show.
                text = verdict is PowerWallVerdict.ClimbingToPl1 or PowerWallVerdict.ClimbingToPl2
                    ? HardwareControl.powerWall.Describe(DateTime.Now)
                    : "";
            }
        }
        catch
        {
            text = "";
        }
        return text;
    }
}
