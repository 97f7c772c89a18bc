/*
 * Keeps one stored choice between single and double pl4 units and pushes it to the EC when needed.
 * Record stores and flushes the choice, Reset deletes it, and TryGetDesired reads it back.
 * ApplyIfNeeded gets its target from TryGetDesired and then passes several gates in order before
 * writing. Each method catches its own exceptions, so none of them throws to the caller.
 */
#nullable enable

using System;
using CalleVel;

namespace L_Welvolin.WpfP0.Services;
/// <summary>
/// 专业手动调速中 pl4 倍数档（单倍/双倍）的自动下发服务。
/// 用户的选择保存在 AppConfig 中，仅保存**一份**；由 <see cref="ApplyIfNeeded"/> 在需要时自动下发，
/// 就不必每次重新选一遍。
/// </summary>
internal static class Pl4UnitAutoApply
{
    /// <summary>
    /// Holds an int in the config; any nonzero value reads back as double.
    /// </summary>
    internal const string DesiredKey = "pl4_unit_desired";   // 用户想要的倍数档：0 = 单倍；1 = 双倍
    /// <summary>
    /// Must both exist and be true for ApplyIfNeeded to write anything.
    /// </summary>
    const string OpenKey     = "pl4_edit_open";              // 实验开关：未打开时不自动下发

    /// <summary>读取用户想要的倍数档。
    /// 返回 true=该键存在，<paramref name="doubleUnit"/> 即用户最后一次选择；false=用户从未调过。</summary>
    internal static bool TryGetDesired(out bool doubleUnit)
    {
        // Assigned before the try so the out value is defined on every path, including an
        // exception.
        doubleUnit = false;
        try
        {
            if (!AppConfig.Exists(DesiredKey))
                return false;
            // Nonzero means double; for example a stored 2 reads as true, exactly like 1.
            doubleUnit = AppConfig.Get(DesiredKey, 0) != 0;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>记录用户每一次手动选择。只存这一份，下次自动下发用它。</summary>
    internal static void Record(bool doubleUnit)
    {
        try
        {
            AppConfig.Set(DesiredKey, doubleUnit ? 1 : 0);
            // Flushed immediately so the choice survives a restart even if the app exits soon
            // after.
            AppConfig.Flush();
            Logger.WriteError($"[pl4-unit] 已记录用户设置={(doubleUnit ? "双倍" : "单倍")}");
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[pl4-unit] 记录失败：" + ex.Message);
        }
    }

    /// <summary>复位用户设置：删除已保存的 DesiredKey ⇒ 之后不再自动下发。</summary>
    internal static void Reset()
    {
        try
        {
            // A missing key makes this a no-op, with no flush and no log line.
            if (!AppConfig.Exists(DesiredKey))
                return;
            AppConfig.Remove(DesiredKey);
            AppConfig.Flush();
            Logger.WriteError("[pl4-unit] 已复位用户设置 ⇒ 之后不再自动下发");
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[pl4-unit] 复位失败：" + ex.Message);
        }
    }


    /// <summary>把用户保存的倍数档应用到 EC（受 <see cref="OpenKey"/> 闸门）。
    /// 任一前置不满足（无记录/实验开关未打开/不支持写/EC 读取失败/EC 已是目标）即返回 false，不写 EC。</summary>
    internal static bool ApplyIfNeeded(string trigger)
    {
        try
        {
            if (!TryGetDesired(out var doubleUnit))
                return false;                                   // 无记录=不下发
            // A missing flag is treated the same as a false one.
            if (!AppConfig.Exists(OpenKey) || !AppConfig.Is(OpenKey))
            {
                // All three skip reasons share one log key, while the already-at-target case uses
                // a separate key.
                Logger.WriteErrorIfChanged("pl4-unit-auto-skip",
                    "[pl4-unit] " + trigger + " 跳过：实验开关未打开");    // 不开实验开关=不下发（安全闸门）
                return false;
            }
            if (!WpfBackend.EcPl4Supported())
            {
                Logger.WriteErrorIfChanged("pl4-unit-auto-skip",
                    "[pl4-unit] " + trigger + " 跳过：本机不可写");
                return false;
            }
            if (!WpfBackend.EcPl4TryRead(out var ec))
            {
                Logger.WriteErrorIfChanged("pl4-unit-auto-skip",
                    "[pl4-unit] " + trigger + " 跳过：EC 读取失败"); // EC 读不到=不盲写
                return false;
            }
            // The EC value is compared as a bool; a match means nothing is written at all.
            if (ec == doubleUnit)
            {
                Logger.WriteErrorIfChanged("pl4-unit-auto-same",
                    "[pl4-unit] " + trigger + " 跳过：EC 已是" + (doubleUnit ? "双倍" : "单倍")); // 已是目标，不重写 EC
                return false;
            }
            var ok = WpfBackend.EcPl4TrySetDouble(doubleUnit, out var msg);
            Logger.WriteError("[pl4-unit] " + trigger + " 自动下发 "
                + (doubleUnit ? "双倍" : "单倍") + " ⇒ " + (ok ? "OK" : "FAIL") + " · " + msg);
            // The program-side state is updated only after the EC write succeeds, and is skipped
            // when HwOrProgram is null.
            if (ok)
                WpfBackend.HwOrProgram?.SetPl4UnitDouble(doubleUnit);
            return ok;
        }
        catch (Exception ex)
        {
            // Exceptions from any step, including the EC write, end here as a logged false.
            Logger.WriteLine("[pl4-unit] " + trigger + " 自动下发异常：" + ex.Message);
            return false;
        }
    }
}
