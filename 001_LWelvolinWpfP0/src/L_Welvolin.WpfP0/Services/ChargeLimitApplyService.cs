/*
 * Picks a charge-limit write backend for each request and turns that backend's boolean outcome
 * into a ServiceResult or ChargeSliderOutcome for the caller to show, with no UI code here. The
 * threshold methods use EC direct write when EcChargeLimit allows it and otherwise
 * BatteryLimitWriter. The slider path sends NUC UMI family hardware to NucBatteryMode and
 * everything else through BatteryControl's gesture capture. The full-charge write-back tries NUC,
 * then EC, then the connected hardware's battery protection, and every success path ends in
 * MarkFullCharge, which persists the 100% limit.
 */
using System;
using System.Threading.Tasks;
using L_Welvolin.WpfP0.Resources;
using CalleVel;
using CalleVel.Battery;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>滑块应用的结构化结果：Ok=会话有效；失败时 RollbackPercent 为可回退的显示值。</summary>
    internal readonly record struct ChargeSliderOutcome(bool Ok, string Detail, int? RollbackPercent);

    /// <summary>
    /// 限充写入编排：EC 直写、BatteryLimitWriter、NUC 电池模式三路后端。
    /// 无控件逻辑，结果以 ServiceResult / ChargeSliderOutcome 返回。
    /// </summary>
    internal static class ChargeLimitApplyService
    {
        /// <summary>低/高充电范围应用。Ok=写入成功，Detail 为人可读（含回读）。</summary>
        internal static ServiceResult ApplyThreshold(int lowPercent, int highPercent)
        {
            // The EC branch passes only highPercent to the hardware; lowPercent is used only on
            // the BatteryLimitWriter path.
            if (EcChargeLimit.IsEcDirectWriteAllowed())
            {
                int confirmed;
                bool ok = EcChargeLimit.TrySet(highPercent, out confirmed);
                // The same detail text serves success and failure, and the readback is added only
                // when confirmed > 0. For example, high=80 with confirmed=80 gives "high=80%
                // 回读=80%", while confirmed=0 leaves only the request.
                string d = "EC 限充 high=" + highPercent + "%" + (confirmed > 0 ? " 回读=" + confirmed + "%" : "");
                return ok ? ServiceResult.Success(d) : ServiceResult.Fail(d);
            }
            string detail;
            bool ok2 = BatteryLimitWriter.TryEnable(lowPercent, highPercent, allowBridge: true, out detail);
            return ok2 ? ServiceResult.Success(detail) : ServiceResult.Fail(detail);
        }

        /// <summary>禁用限充（恢复 100%）。</summary>
        internal static ServiceResult DisableThreshold()
        {
            if (EcChargeLimit.IsEcDirectWriteAllowed())
            {
                int confirmed;
                // On EC, disabling means writing a 100% limit, not sending a separate off command.
                bool ok = EcChargeLimit.TrySet(100, out confirmed);
                string d = "EC 限充恢复 100%" + (confirmed > 0 ? " 回读=" + confirmed + "%" : "");
                return ok ? ServiceResult.Success(d) : ServiceResult.Fail(d);
            }
            string detail;
            bool ok2 = BatteryLimitWriter.TryDisable(out detail);
            return ok2 ? ServiceResult.Success(detail) : ServiceResult.Fail(detail);
        }

        /// <summary>
        /// 滑块单次百分比应用。返回 ChargeSliderOutcome（Ok=会话有效），
        /// 不弹 MessageBox——结果由调用方展示。
        /// </summary>
        internal static ChargeSliderOutcome ApplySliderPercent(WelvolinHw? hw, int percent)
        {
            // The "== true" comparison sends a null hw to the BatteryControl branch below.
            if (hw?.IsNucUmiFamily == true)
            {
                if (!NucBatteryMode.TrySetPercent(percent, out string error))
                {
                    Logger.WriteLine("[nuc-battery] 滑块 EC 0x07B9 失败：" + error);
                    int? back;
                    // After a failed write, the current EC value is read so the caller can move
                    // the slider back. If that read also fails, RollbackPercent is null.
                    if (NucBatteryMode.TryReadPercent(out int bp)) back = bp; else back = null;
                    return new ChargeSliderOutcome(false, WpfStrings.OriginalStyleWindow_xaml_Text_28, back);
                }
                // The selected mode percent is recorded only after the hardware write has
                // succeeded.
                BatteryControl.SetSelectedModePercent(percent);
                Logger.WriteLine("[nuc-battery] 滑块 EC 0x07B9 = " + percent + "%");
                return new ChargeSliderOutcome(true, WpfStrings.OriginalStyleWindow_xaml_Text_29 + percent + "%", null);
            }
            // Because of short-circuit evaluation, the limit is not applied when gesture capture
            // fails. Either failure reports the session's display limit as the rollback value.
            if (!BatteryControl.CaptureChargeLimitGesture() || !BatteryControl.ApplyChargeLimitFromUserGesture(percent))
                return new ChargeSliderOutcome(false, WpfStrings.OriginalStyleWindow_xaml_Text_28, BatteryControl.ResolveDisplayLimitPercent());
            BatteryControl.SetSelectedModePercent(percent);
            return new ChargeSliderOutcome(true, WpfStrings.OriginalStyleWindow_xaml_Text_29 + percent + "%", null);
        }

        /// <summary>写回 100%（仅持久化，无弹窗）；NUC/EC 读写在后台线程执行。</summary>
        internal static async Task<ServiceResult> WriteBackFullChargeAsync(WelvolinHw? hw)
        {
            // Every exception becomes a Fail result, so callers awaiting this task never see it
            // fault.
            try
            {
                if (hw?.IsNucUmiFamily == true)
                {
                    // Hardware access runs on the thread pool through Task.Run, and the error text
                    // from TrySetPercent is discarded.
                    bool ok = await Task.Run(() => NucBatteryMode.TrySetPercent(100, out _));
                    if (ok)
                    {
                        MarkFullCharge();
                        return ServiceResult.Success(WpfStrings.OriginalStyleWindow_xaml_Text_30);
                    }
                    return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_31);
                }
                if (EcChargeLimit.IsEcDirectWriteAllowed())
                {
                    // If the EC already reads 100, the write is skipped and the method returns
                    // Success with an empty detail.
                    int already = await Task.Run(() => EcChargeLimit.ReadPercent());
                    if (already == 100)
                    {
                        MarkFullCharge();
                        return ServiceResult.Success("");
                    }
                    var (applied, back) = await Task.Run(() =>
                    {
                        // Success is judged by the readback, not by TrySet's return value;
                        // "applied" appears only in the failure text. For example, TrySet
                        // returning true with a readback of 90 still fails, and the message shows
                        // True and 90%.
                        bool a = EcChargeLimit.TrySet(100, out _, out _);
                        return (a, EcChargeLimit.ReadPercent());
                    });
                    if (back == 100)
                    {
                        MarkFullCharge();
                        return ServiceResult.Success(WpfStrings.OriginalStyleWindow_xaml_Text_10);
                    }
                    return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_11 + applied + WpfStrings.StatusReadbackSuffix + back + "%" + WpfStrings.ClosingParen);
                }
                // The property pattern also excludes a null hw.
                if (hw is { IsConnected: true })
                {
                    // On this path, a BatteryProtection value of 0 is what counts as full charge.
                    if (hw.BatteryProtection == 0)
                    {
                        MarkFullCharge();
                        return ServiceResult.Success("");
                    }
                    // Success needs both the awaited set call and the property reading 0
                    // afterwards.
                    if (await hw.SetBatteryProtection(0) && hw.BatteryProtection == 0)
                    {
                        MarkFullCharge();
                        return ServiceResult.Success(WpfStrings.OriginalStyleWindow_xaml_Text_12);
                    }
                    return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_13);
                }
                return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_14);
            }
            catch (Exception ex)
            {
                return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_15 + ex.Message);
            }
        }

        /// <summary>
        /// Writes charge_limit=100, flushes it so it is stored at once, then raises
        /// BatteryControl.chargeFull. Every successful branch of WriteBackFullChargeAsync calls
        /// this method.
        /// </summary>
        private static void MarkFullCharge()
        {
            AppConfig.Set("charge_limit", 100);
            AppConfig.Flush();
            BatteryControl.chargeFull = true;
        }
    }
}
