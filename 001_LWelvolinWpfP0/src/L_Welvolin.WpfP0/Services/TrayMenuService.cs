/*
 * Adapts the static TrayMenuConfig to the ITrayMenuService interface and turns its exceptions into
 * fallback values. A failed load gives an empty case-insensitive set, a failed lookup gives false,
 * and a failed save gives a Fail result that carries only the exception type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using L_Welvolin.WpfP0.Resources;
using CalleVel;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 托盘菜单开关持久化，委托给 <see cref="TrayMenuConfig"/>。
/// </summary>
internal sealed class TrayMenuService : ITrayMenuService
{
    /// <summary>
    /// Builds a new array on every read, so each caller gets a fresh snapshot of the catalog.
    /// </summary>
    public IReadOnlyList<TrayMenuItem> Catalog =>
        TrayMenuConfig.Catalog.Select(item => new TrayMenuItem(item.Key, item.Label)).ToArray();

    public HashSet<string> LoadEnabled()
    {
        try { return TrayMenuConfig.Load(); }
        catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }

    public bool IsEnabled(string key)
    {
        try { return TrayMenuConfig.IsEnabled(key); }
        catch { return false; }
    }

    /// <summary>保存开关集合；异常吞掉成 Fail。</summary>
    public ServiceResult SaveEnabled(IEnumerable<string> keys)
    {
        try
        {
            TrayMenuConfig.Save(keys);
            return ServiceResult.Success(WpfStrings.L("托盘菜单已保存", "Tray menu saved"));
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail(WpfStrings.L("托盘菜单保存异常：", "Failed to save tray menu: ") + ex.GetType().Name);
        }
    }
}
