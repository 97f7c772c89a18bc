/*
 * Sorts a hardware object into one of five fan families and sends fan reads and boost writes to
 * the backend for that family. FamilyOf is the only place that decides; NameOf, TryReadSpeeds,
 * TryReadDuty and ApplyBoost all call it, so changing its check order changes routing everywhere.
 * When a read fails, its outputs stay at -1 and it returns false rather than a guessed value. Each
 * dispatch catches exceptions, logs them with the family's display name and reports failure. Boost
 * results come back as a BoostOutcome, whose Route tells the caller whether to go on to its own
 * GCU path.
 */
using System;

namespace CalleVel.Hardware;

/// <summary>风扇的 <b>channel（写入链路）</b>：按这台机**真正绑了哪条链路**选读/写路径。</summary>
internal static class FanChannel
{
    internal enum Family
    {
        /// <summary>同方系 + GCU：风扇挂在 EC 的 GCU 链路上。</summary>
        Gcu,
        /// <summary>同方系但**不带 GCU**：风扇直挂 EC。</summary>
        TongfangEc,
        /// <summary>无界 SMU APU 机型：风扇走 EC 表。</summary>
        WujieTable,
        /// <summary>NUC/UMI 系：本机 EC 协议。</summary>
        NucUmiLocal,
        /// <summary>宝龙达系：EC 本机自闭环。</summary>
        ObtazaLocal,
    }

    /// <summary>
    /// The first matching flag wins. For example, hardware with both UsesObtaza and WujieSmuApu set
    /// becomes ObtazaLocal, and a WujieSmuApu machine becomes WujieTable whether or not
    /// IsGcuConnected is set.
    /// </summary>
    internal static Family FamilyOf(WelvolinHw hw)
    {
        // A null hardware object maps to Gcu, so NameOf(null) returns the GCU label.
        if (hw is null) return Family.Gcu;
        if (hw.UsesObtaza) return Family.ObtazaLocal;
        if (hw.WujieSmuApu) return Family.WujieTable;
        if (hw.IsNucUmiFamily) return Family.NucUmiLocal;
        if (!hw.IsGcuConnected) return Family.TongfangEc;
        return Family.Gcu;
    }

    /// <summary>
    /// The fallback arm covers Family.Gcu, the only value without its own arm.
    /// </summary>
    internal static string NameOf(WelvolinHw hw) => FamilyOf(hw) switch
    {
        // 面向用户的可见文案：写人话，别写 EC 地址 / 探针代号。
        Family.ObtazaLocal => "宝龙达本机",
        Family.WujieTable => "无界 EC 表",
        Family.NucUmiLocal => "NUC/UMI 本机",
        Family.TongfangEc => "同方 EC",
        _ => "同方 GCU",
    };

    /// <summary>
    /// 读风扇转速。**先试探针**：探针读到就直接返回；否则按这台机的链路走对应后端。
    /// </summary>
    internal static bool TryReadSpeeds(WelvolinHw hw, out int mainRpm, out int secondaryRpm)
    {
        // Both outputs are set to -1 before any early return, so every false result leaves them at
        // -1.
        mainRpm = secondaryRpm = -1;
        if (hw is null) return false;
        try
        {
            // 探针。
            if (EcFanRpm.TryRead(out int pm, out int se))
            {
                // A successful probe read wins for every family; the family backends below are
                // reached only when the probe returns false.
                mainRpm = pm;
                secondaryRpm = se;
                return true;
            }

            switch (FamilyOf(hw))
            {
                case Family.ObtazaLocal:
                    // 宝龙达走**本机**读转速，不走 GCU。
                    return hw.TryReadFanSpeedsViaBackend(out mainRpm, out secondaryRpm);
                case Family.WujieTable:
                    // 无界 EC 表读后端，不依赖 GCU。
                    return hw.TryReadWujieEcFanSpeeds(out mainRpm, out secondaryRpm);
                case Family.NucUmiLocal:
                    return UmiFanReader.TryReadFanRpm(out mainRpm, out secondaryRpm);
                // Covers Gcu and TongfangEc, which share one hardware method.
                default:
                    // 同方 GCU、同方 EC → 走机型自己的那条 GCU/EC 路径。
                    return hw.TryReadGcuEcFanSpeeds(out mainRpm, out secondaryRpm);
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[fan] 通道读转速异常（{NameOf(hw)}）：{ex.GetType().Name} {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 读**当前实际占空比**（0..100，芯片原始值 <c>raw/2</c>）。
    /// 读不到给 <c>false</c> 不给假数。
    /// </summary>
    internal static bool TryReadDuty(WelvolinHw hw, out int mainPercent, out int secondaryPercent)
    {
        mainPercent = secondaryPercent = -1;
        if (hw is null) return false;
        try
        {
            switch (FamilyOf(hw))
            {
                case Family.WujieTable:
                    // The two bytes are the main and secondary raw duty values; if either read
                    // fails, the method returns false with both outputs still -1.
                    if (!AcpiDriverEc.TryReadByte(1883, out byte wj1)
                        || !AcpiDriverEc.TryReadByte(1884, out byte wj2))
                        return false;
                    // 0xFF 或超过 200 的原始值不是有效占空比，绝不能报出超过 100%。
                    if (wj1 == 0xFF || wj2 == 0xFF || wj1 > 200 || wj2 > 200) return false;
                    // Integer halving maps raw 0..200 onto 0..100, for example raw 150 gives 75,
                    // raw 200 gives 100 and raw 1 gives 0; raw 201 and above were already
                    // rejected.
                    mainPercent = Math.Clamp(wj1 / 2, 0, 100);
                    secondaryPercent = Math.Clamp(wj2 / 2, 0, 100);
                    return true;
                case Family.NucUmiLocal:
                    return UmiFanReader.TryReadFanDuty(out mainPercent, out secondaryPercent);
                // Covers ObtazaLocal, TongfangEc and Gcu.
                default:
                    // GCU / EC / 宝龙达：当前没有占空比读源，返回 false。
                    return false;
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[fan] 通道读占空比异常（{NameOf(hw)}）：{ex.GetType().Name} {ex.Message}");
            return false;
        }
    }

    /// <summary>强冷开/关。<see cref="BoostRoute.Handled"/> = 本通道写入成功；<see cref="BoostRoute.NotHandled"/> =
    /// 本通道不适用（同方 GCU 或 EC 写入未成），由调用方继续走 GCU；<see cref="BoostRoute.Failed"/> = 写入失败。</summary>
    internal static FanChannel.BoostOutcome ApplyBoost(WelvolinHw hw, bool on)
    {
        // NotHandled rather than Failed, so a caller holding null can still try its own path.
        if (hw is null) return new(FanChannel.BoostRoute.NotHandled, false, "无后端");
        string name = NameOf(hw);
        try
        {
            // A write failure maps to Failed for ObtazaLocal and NucUmiLocal, but to NotHandled
            // for WujieTable and TongfangEc, which lets the caller still try GCU. A WujieTable
            // machine with IsGcuConnected set fails the guard and falls through to the last arm.
            // The backend's out flag becomes Confirmed whether or not the write succeeded.
            return FamilyOf(hw) switch
            {
                // 宝龙达：经本机后端写强冷，这台机物理上没有 GCU。
                Family.ObtazaLocal => hw.TrySetFanBoostViaBackend(on, out var bHandled) ? new FanChannel.BoostOutcome(FanChannel.BoostRoute.Handled, bHandled, name) : new FanChannel.BoostOutcome(FanChannel.BoostRoute.Failed, bHandled, name),
                // NUC/UMI：走快速开关。
                Family.NucUmiLocal => NucQuickSwitches.TrySetFanBoost(on, out var nucHandled) ? new FanChannel.BoostOutcome(FanChannel.BoostRoute.Handled, nucHandled, name) : new FanChannel.BoostOutcome(FanChannel.BoostRoute.Failed, nucHandled, name),
                // 无界 SMU APU：未连 GCU 时走 EC 表。
                Family.WujieTable when !hw.IsGcuConnected => hw.TrySetEcFanBoost(on, out bool wjHandled) ? new FanChannel.BoostOutcome(FanChannel.BoostRoute.Handled, wjHandled, name) : new FanChannel.BoostOutcome(FanChannel.BoostRoute.NotHandled, wjHandled, name),
                // 同方系 EC。
                Family.TongfangEc => hw.TrySetEcFanBoost(on, out var ecHandled) ? new FanChannel.BoostOutcome(FanChannel.BoostRoute.Handled, ecHandled, name) : new FanChannel.BoostOutcome(FanChannel.BoostRoute.NotHandled, ecHandled, name),
                // 同方 GCU → 让调用方继续做 GCU 读回确证。
                _ => new FanChannel.BoostOutcome(FanChannel.BoostRoute.NotHandled, false, name),
            };
        }
        catch (Exception ex)
        {
            // An exception always yields Failed, never NotHandled, so the caller does not go on to
            // the GCU path.
            Logger.WriteLine($"[fan] 强冷通道异常（{name}）：{ex.GetType().Name} {ex.Message}");
            return new(FanChannel.BoostRoute.Failed, false, name);
        }
    }

    internal enum BoostRoute
    {
        Handled,
        NotHandled,
        Failed,
    }

    /// <param name="Route">写入结果：已处理（再看 <paramref name="Confirmed"/>）/ 路径不适用 / 写入失败。</param>
    /// <param name="Confirmed">后端报告的写入结果；GCU 路径恒 <c>false</c>，确证由外部回读。</param>
    internal readonly record struct BoostOutcome(BoostRoute Route, bool Confirmed, string ChannelName);
}
