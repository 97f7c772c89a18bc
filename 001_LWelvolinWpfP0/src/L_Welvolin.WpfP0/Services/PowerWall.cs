/*
 * Persists the last manually saved pl1/pl2/pl4 power limits and writes them back once at startup.
 * Save stores the three absolute values and flushes. RunOnce checks that something was saved and
 * non-zero, adjusts pl4 for the EC unit, and applies the limits through WpfBackend. Both Save and
 * RunOnce record their outcome in LastDetail.
 */
#nullable enable

using System;
using CalleVel;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 开机自动恢复功耗墙：把用户最后一次手动保存的 pl1/pl2/pl4 落盘，并在启动后自动写回。
/// </summary>
internal static class PowerWallRestore
{
    const string KeyPl1 = "custom_pl1";
    const string KeyPl2 = "custom_pl2";
    const string KeyPl4 = "custom_pl4";

    /// <summary>
    /// Overwritten by Save and by each RunOnce exit path; a failed Save leaves the previous text in
    /// place.
    /// </summary>
    internal static string LastDetail { get; private set; } = "";

    /// <summary>把最后一次保存的功耗墙绝对值写进 AppConfig（内存缓存 + 刷盘）。</summary>
    internal static void Save(int pl1, int pl2, int pl4)
    {
        try
        {
            AppConfig.Set(KeyPl1, pl1);
            AppConfig.Set(KeyPl2, pl2);
            AppConfig.Set(KeyPl4, pl4);
            AppConfig.Flush();
            LastDetail = $"saved pl1={pl1} pl2={pl2} pl4={pl4}";
            Logger.WriteLine("[power-wall] saved: " + LastDetail);
        }
        catch (Exception e)
        {
            Logger.WriteError("[power-wall] save failed: " + e.GetType().Name + " " + e.Message);
        }
    }

    /// <summary>是否存过需要恢复的功耗墙。</summary>
    internal static bool HasSaved()
    {
        try
        {
            // Any one of the three keys counts as saved.
            return AppConfig.Exists(KeyPl1) || AppConfig.Exists(KeyPl2) || AppConfig.Exists(KeyPl4);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>启动后执行一次；失败不重试、不回滚，只把结果写进 LastDetail 和日志。</summary>
    internal static bool RunOnce()
    {
        try
        {
            if (!HasSaved())
            {
                LastDetail = "no saved power walls";
                Logger.WriteLine("[power-wall] startup restore skipped: " + LastDetail);
                return false;
            }

            // A missing key reads as 0, which below means that limit is not sent.
            var pl1 = AppConfig.Get(KeyPl1, 0);
            var pl2 = AppConfig.Get(KeyPl2, 0);
            var pl4 = AppConfig.Get(KeyPl4, 0);
            // Keys may exist but all hold 0 or less; that is reported separately from having no
            // keys.
            if (pl1 <= 0 && pl2 <= 0 && pl4 <= 0)
            {
                LastDetail = "saved values are empty";
                Logger.WriteLine("[power-wall] startup restore skipped: " + LastDetail);
                return false;
            }

            // pl4 is saved as an absolute value; when the EC reports double units it is halved, so
            // 120 is sent as 60 and 121 also as 60 by integer division. If the EC read fails, pl4
            // is sent unchanged.
            var pl4Arg = pl4;
            if (pl4 > 0 && WpfBackend.EcPl4TryRead(out var unitDouble) && unitDouble)
                pl4Arg = Math.Max(0, pl4 / 2);

            // Each limit of 0 or less becomes null and is left out of the call; the fourth
            // argument is always null.
            var ok = WpfBackend.NucPerformanceModeTryApplyCustom(
                pl1 > 0 ? pl1 : null,
                pl2 > 0 ? pl2 : null,
                pl4 > 0 ? pl4Arg : null,
                null,
                out var detail);
            // The detail text shows the saved pl4, not the halved value that was actually sent.
            LastDetail = $"restore {(ok ? "ok" : "failed")}: pl1={pl1} pl2={pl2} pl4={pl4} ({detail})";
            if (ok)
                Logger.WriteLine("[power-wall] startup restore: " + LastDetail);
            else
                Logger.WriteError("[power-wall] startup restore failed: " + LastDetail);
            return ok;
        }
        catch (Exception ex)
        {
            LastDetail = "restore exception: " + ex.GetType().Name + " " + ex.Message;
            Logger.WriteError("[power-wall] " + LastDetail);
            return false;
        }
    }
}
