using System;

namespace CalleVel.Gpu;

/// <summary>
/// "iGPU-only"重启项的 UI 显示模式。
/// <para>
/// 该项仅改启动项并重启，"实际是否实现 iGPU-only 运行态"未经独立验证，
/// 因此默认跟随推荐，由用户或研究员显式设置时才强制展示或隐藏。
/// </para>
/// <para>
/// AppConfig key <c>igpu_only_ui</c>（不存在按 auto）：
/// <list type="bullet">
///   <item><description><b>show</b>：强制展示（须带迁移标记，否则按 auto）</description></item>
///   <item><description><b>hide</b>：强制隐藏</description></item>
///   <item><description>其它 / 缺失：auto</description></item>
/// </list>
/// </para>
/// </summary>
internal static class IgpuOnlyUiMode
{
    /// <summary>AppConfig key。</summary>
    internal const string Key = "igpu_only_ui";

    /// <summary>"跟随推荐"的明文值（缺失同效）。</summary>
    internal const string Auto = "auto";

    /// <summary>显式展示值。</summary>
    internal const string Show = "show";

    /// <summary>显式隐藏值。</summary>
    internal const string Hide = "hide";

    /// <summary>
    /// 一次性迁移标记：未标记时遗留的 show 会被迁回 auto；
    /// 标记之后仍是 show = 明确设置 = 永远尊重。
    /// </summary>
    internal const string MarkerKey = "igpu_only_ui_v2";

    /// <summary>
    /// This is per process. It is set on the first Current() call, so migration is attempted at
    /// most once per run, including when that attempt returned early.
    /// </summary>
    private static bool _legacyChecked;

    /// <summary>当前生效模式（必要时惰性迁移一次）。</summary>
    internal static string Current()
    {
        EnsureLegacyMigrated();
        return Normalize(AppConfig.GetString(Key) ?? string.Empty);
    }

    /// <summary>真实取值是否为显式 show（区分"跟随推荐"与"显式 show"）。</summary>
    internal static bool IsForcedShow =>
        string.Equals(Current(), Show, StringComparison.OrdinalIgnoreCase);

    /// <summary>真实取值是否为显式 hide。</summary>
    internal static bool IsForcedHide =>
        string.Equals(Current(), Hide, StringComparison.OrdinalIgnoreCase);

    /// <summary>用户回滚点击 / 研究员开关统一走这个入口(只接受 auto/show/hide)；
    /// 写入 v2 标记 = 今后的 show 不再属于可清理的遗留值。</summary>
    internal static void Set(string mode)
    {
        // Unrecognised modes are stored as auto. The marker is written on every Set so that a
        // stored show is treated as explicit from then on.
        AppConfig.Set(Key, NormalizeForWrite(mode));
        AppConfig.Set(MarkerKey, 1);
        AppConfig.Flush();
    }

    private static string NormalizeForWrite(string mode)
    {
        if (string.Equals(mode, Show, StringComparison.OrdinalIgnoreCase))
        {
            return Show;
        }
        if (string.Equals(mode, Hide, StringComparison.OrdinalIgnoreCase))
        {
            return Hide;
        }
        return Auto;
    }

    private static string Normalize(string raw)
    {
        // The read side trims because stored text may be hand-edited. The write side stores only
        // the canonical constants.
        string value = (raw ?? string.Empty).Trim();
        if (string.Equals(value, Hide, StringComparison.OrdinalIgnoreCase))
        {
            return Hide;
        }
        if (string.Equals(value, Auto, StringComparison.OrdinalIgnoreCase))
        {
            return Auto;
        }
        if (string.Equals(value, Show, StringComparison.OrdinalIgnoreCase))
        {
            // v2 标记 = 研究员/用户明确设置；未标记的 show 可能是遗留值，仍判 auto
            if (AppConfig.Get(MarkerKey, 0) != 1)
            {
                return Auto;
            }
            return Show;
        }
        return Auto;
    }

    private static void EnsureLegacyMigrated()
    {
        if (_legacyChecked)
        {
            return;
        }
        // The flag is set before the early return, so in UI audit mode migration is skipped for
        // the rest of the process, not retried.
        _legacyChecked = true;
        // UI 审计模式的"原样读回"值不得在此被改写;标记位一旦被 v2 写入即视为已迁移
        if (AppConfig.Get(MarkerKey, 0) == 1 || Program.UiAuditMode)
        {
            return;
        }
        // The value is trimmed as in Normalize, so a padded " show " is migrated too. Hide and
        // other values are left alone.
        bool wasForcedShow = string.Equals(
            (AppConfig.GetString(Key) ?? string.Empty).Trim(),
            Show, StringComparison.OrdinalIgnoreCase);
        // 未标记的旧 show 视为遗留值，可安全清理回 auto
        if (wasForcedShow)
        {
            AppConfig.Set(Key, Auto);
        }
        // The marker is written even when nothing changed. From then on, any show value is
        // honoured as an explicit choice.
        AppConfig.Set(MarkerKey, 1);
        AppConfig.Flush();
        if (wasForcedShow)
        {
            // 事后可诊断：记录谁被迁移了什么
            Logger.WriteLine("[igpu-ui] igpu_only_ui 迁移：show -> auto（机型=" + AppConfig.GetModel()
                + "；旧的 show 是「放行值」，auto 才按硬件判据；hide 保持不变）");
        }
    }
}
