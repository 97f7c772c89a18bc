using System.Threading;
using System.Windows.Forms;
using CalleVel.Hardware;

namespace CalleVel.Battery;

/// <summary>
/// 无极限充滑块与电池档位的充电上限：经 <see cref="EcChargeLimit"/> 写 EC（0x7B9，或分档位 0x4AC）。
/// 只有用户手势之后才放行写入；上限记在 charge_limit，满充记在 charge_full，档位百分比记在 charge_mode_percent。
/// </summary>
internal static class BatteryControl
{
    private const string LimitKey = "charge_limit";
    private const string FullKey = "charge_full";
    private const string ModePercentKey = "charge_mode_percent";
    private const int GestureWindowMs = 3000;

    private static long _gestureTick;

    /// <summary>已写回 100%（不限充）。</summary>
    internal static bool chargeFull
    {
        get => AppConfig.Is(FullKey);
        set
        {
            AppConfig.Set(FullKey, value ? 1 : 0);
            AppConfig.Flush();
        }
    }

    /// <summary>登记一次用户手势；本机不允许 EC 直写限充时不登记，返回 false。</summary>
    internal static bool CaptureChargeLimitGesture()
    {
        if (!EcChargeLimit.IsEcDirectWriteAllowed())
        {
            Logger.WriteLine("[charge-limit] 本机不允许 EC 直写限充 ⇒ 手势不登记");
            return false;
        }
        Interlocked.Exchange(ref _gestureTick, Environment.TickCount64);
        return true;
    }

    /// <summary>手势登记后 3 秒内写一次上限；一次手势只放行一次写入。</summary>
    internal static bool ApplyChargeLimitFromUserGesture(int percent)
    {
        long tick = Interlocked.Exchange(ref _gestureTick, 0);
        if (tick == 0 || Environment.TickCount64 - tick > GestureWindowMs)
        {
            Logger.WriteLine($"[charge-limit] 没有有效的用户手势 ⇒ 拒绝写入 {percent}%");
            return false;
        }
        return Apply(percent, "用户操作");
    }

    /// <summary>电源变化 / 关机时按记忆的上限自检：EC 已被改回才重写；desired=true 时无条件重写。</summary>
    internal static void AutoBattery(bool desired)
    {
        int limit = AppConfig.Get(LimitKey, EcChargeLimit.MaximumPercent);
        if (chargeFull || limit >= EcChargeLimit.MaximumPercent || !EcChargeLimit.IsSupportedLimit(limit)
            || !EcChargeLimit.IsEcDirectWriteAllowed())
            return;
        if (!desired && EcChargeLimit.ReadPercent() == limit) return;
        Apply(limit, "自动校正");
    }

    /// <summary>界面显示的上限：满充为 100，否则为记忆的上限（40–100）。</summary>
    internal static int ResolveDisplayLimitPercent()
        => chargeFull
            ? EcChargeLimit.MaximumPercent
            : Math.Clamp(AppConfig.Get(LimitKey, EcChargeLimit.MaximumPercent), EcChargeLimit.MinimumPercent, EcChargeLimit.MaximumPercent);

    /// <summary>电池档位对应的百分比；没选过档位时取当前显示的上限。</summary>
    internal static int SelectedModePercent() => AppConfig.Get(ModePercentKey, ResolveDisplayLimitPercent());

    internal static void SetSelectedModePercent(int percent)
    {
        AppConfig.Set(ModePercentKey, percent);
        AppConfig.Flush();
    }

    private static bool Apply(int percent, string reason)
    {
        bool ok = EcChargeLimit.TrySet(percent, out int applied);
        Logger.WriteLine($"[charge-limit] {reason}：上限 {percent}% ⇒ {(ok ? "OK" : "FAIL")}（回读 {applied}%）");
        if (!ok) return false;
        AppConfig.Set(LimitKey, percent);
        chargeFull = percent >= EcChargeLimit.MaximumPercent;
        ChargeLimitMonitor.Arm(percent);
        return true;
    }
}

/// <summary>
/// 限充生效核验：写入后等 <see cref="EcChargeLimit.EffectCheckDelayMs"/>，之后接着外接电源且电量到上限时看生效位（0x742 bit2）：
/// 置位 ⇒ 已确认；电量超过上限仍在充 ⇒ 无效；其余继续等。结论记入 <see cref="EcChargeLimit.Verdict"/>。
/// </summary>
internal static class ChargeLimitMonitor
{
    private static int _target = -1;
    private static DateTime _armedAt;

    internal static void Arm(int percent)
    {
        _armedAt = DateTime.Now;
        Volatile.Write(ref _target, percent < EcChargeLimit.MaximumPercent ? percent : -1);
        if (percent < EcChargeLimit.MaximumPercent) EcChargeLimit.RecordVerdict(ChargeLimitVerdict.Pending);
    }

    internal static void Tick(DateTime now)
    {
        int target = Volatile.Read(ref _target);
        if (target < 0 || (now - _armedAt).TotalMilliseconds < EcChargeLimit.EffectCheckDelayMs) return;
        var power = SystemInformation.PowerStatus;
        int battery = (int)Math.Round(power.BatteryLifePercent * 100);
        if (power.PowerLineStatus != PowerLineStatus.Online || power.BatteryLifePercent > 1 || battery < target) return;
        if (!EcChargeLimit.TryReadByteAt(EcChargeLimit.EffectRegister, out int effect)) return;
        bool charging = power.BatteryChargeStatus.HasFlag(BatteryChargeStatus.Charging);
        var verdict = (effect & EcChargeLimit.EffectBitMask) != 0 ? ChargeLimitVerdict.Verified
            : charging && battery >= target + EcChargeLimit.RechargeHysteresis ? ChargeLimitVerdict.Ineffective
            : ChargeLimitVerdict.Pending;
        if (verdict == ChargeLimitVerdict.Pending) return;
        EcChargeLimit.RecordVerdict(verdict);
        Volatile.Write(ref _target, -1);
        Logger.WriteLine($"[charge-limit] 生效核验：上限 {target}% · 电量 {battery}% · 0x{EcChargeLimit.EffectRegister:X3}=0x{effect:X2} · 充电中={charging} ⇒ {verdict}");
    }
}
