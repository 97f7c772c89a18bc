/*
 * Persists the charge-pin switch and the pin state in AppConfig, and undoes a pin. Each getter
 * swallows config exceptions and returns its default (false, 7 or -1). MarkPinned writes the
 * original, the target and the marker, then flushes once. ClearPinned stops the keep-alive timer
 * and removes the three keys. TryReleaseNow writes the stored original back to the gate register
 * and clears the state only if that write succeeded, so a failed release leaves the marker in
 * place for another attempt.
 */
namespace CalleVel.Hardware;

/// <summary>
///   充电钉住开关的跨进程状态。
///   钉住状态记录在配置里，下次启动时可据此续钉，关闭开关时据此还原门控寄存器。
/// </summary>
internal static class ChargeGatePin
{
    /// <summary>总开关，默认关闭。</summary>
    internal const string ConfigKey = "charge_gate_pin";

    // 下面三个是「上次钉住时的状态」，还原或清除时一并删掉：
    private const string PinnedMarkerKey = "charge_gate_pinned_by_lm";  // 1 = 当前 EC 处于钉住状态
    /// <summary>
    /// Both the getter and MarkPinned use 7 in place of a missing or negative original.
    /// </summary>
    private const string PinnedOriginalKey = "charge_gate_pinned_original";  // 钉住前门控寄存器的原值，还原时写回
    /// <summary>
    /// When the key is missing the getter returns -1, which the keep-alive treats as not pinned
    /// because it lies outside 40..99.
    /// </summary>
    private const string PinnedTargetKey = "charge_gate_pinned_target"; // 钉住目标百分比

    /// <summary>当前是否开启钉住策略。默认关闭。</summary>
    internal static bool Enabled
    {
        get
        {
            try { return AppConfig.Get(ConfigKey, 0) != 0; } catch { return false; }
        }
    }

    /// <summary>当前 EC 是否处于由本程序钉住的状态。</summary>
    internal static bool IsPinnedByUs
    {
        get
        {
            try { return AppConfig.Get(PinnedMarkerKey, 0) != 0; } catch { return false; }
        }
    }

    internal static int PinnedOriginal
    {
        get
        {
            try { return AppConfig.Get(PinnedOriginalKey, 7); } catch { return 7; }
        }
    }

    internal static int PinnedTarget
    {
        get
        {
            try { return AppConfig.Get(PinnedTargetKey, -1); } catch { return -1; }
        }
    }

    internal static void MarkPinned(int originalValue, int targetPercent)
    {
        try
        {
            AppConfig.Set(PinnedOriginalKey, originalValue >= 0 ? originalValue : 7);
            AppConfig.Set(PinnedTargetKey, targetPercent);
            // All three values reach storage together through the single Flush that follows.
            AppConfig.Set(PinnedMarkerKey, 1);
            AppConfig.Flush();
        }
        catch (Exception ex) { Logger.WriteLine("[charge-gate] 记录钉住状态失败：" + ex.Message); }
    }

    internal static void ClearPinned()
    {
        // The keep-alive also re-checks the marker on each tick, but stopping it here ends it
        // without waiting for the next tick.
        ChargeGateKeepAlive.Stop();  // 归还门控时一并停掉心跳
        try
        {
            AppConfig.Remove(PinnedMarkerKey);
            AppConfig.Remove(PinnedOriginalKey);
            AppConfig.Remove(PinnedTargetKey);
            AppConfig.Flush();
        }
        catch (Exception ex) { Logger.WriteLine("[charge-gate] 清除钉住状态失败：" + ex.Message); }
    }

    /// <summary>关闭开关时的即时还原：当前若是钉住状态 ⇒ 把门控寄存器还原为钉住前的值并清标记。
    ///   注意：百分比寄存器（0x720）本来就是用户自选的系统充电上限，不动它——只还原门控。</summary>
    internal static bool TryReleaseNow()
    {
        try
        {
            // Not being pinned counts as success, and nothing is written to the EC.
            if (!IsPinnedByUs)
            {
                ChargeGateKeepAlive.Stop();  // 非钉住态也确保心跳已停
                return true;
            }

            int original = PinnedOriginal;
            // The cast keeps only the low 8 bits of the stored int.
            if (!AcpiDriverEc.TryWriteByte(EcChargeLimit.GateRegister, (byte)original))
            {
                Logger.WriteLine("[charge-gate] 还原门控失败：写 0x" + EcChargeLimit.GateRegister.ToString("X3")
                                 + "=0x" + original.ToString("X2") + " 不成功");
                // Returns false with the marker, the stored original and the keep-alive timer all
                // left as they were.
                return false;
            }
            ClearPinned();
            Logger.WriteLine("[charge-gate] 开关已关闭，门控 0x" + EcChargeLimit.GateRegister.ToString("X3")
                             + " 还原为 0x" + original.ToString("X2"));
            return true;
        }
        catch (Exception ex) { Logger.WriteLine("[charge-gate] 还原门控异常：" + ex.Message); return false; }
    }
}
