/*
 * Stores which tray menu sections are shown, as a comma list under one config key, plus a 0/1 flag
 * for whether the custom section is expanded. Load falls back to every catalog key when the
 * setting is null. Save writes keys back in catalog order, which drops unknown keys and fixes
 * their order. Each setter flushes the config right away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalleVel;

namespace L_Welvolin.WpfP0
{
    /// <summary>Tray menu sections (config: tray_menu_items, comma list of keys).</summary>
    internal static class TrayMenuConfig
    {
        internal static readonly string[] CatalogKeys = { "performance", "custom", "gpu", "keyboard", "overlay", "main", "diagnostics", "exit" };

        internal static IEnumerable<(string Key, string Label)> Catalog => CatalogKeys.Select(key => (key, Label(key)));

        /// <summary>
        /// A key with no label resource is shown as the key itself.
        /// </summary>
        private static string Label(string key) => key switch
        {
            "performance" => WpfP0.Resources.WpfStrings.TrayPerformance,
            "custom" => WpfP0.Resources.WpfStrings.TrayCustom,
            "gpu" => WpfP0.Resources.WpfStrings.TrayGpu,
            "keyboard" => WpfP0.Resources.WpfStrings.TrayKeyboard,
            "overlay" => WpfP0.Resources.WpfStrings.TrayOverlay,
            "main" => WpfP0.Resources.WpfStrings.TrayMain,
            "diagnostics" => WpfP0.Resources.WpfStrings.TrayDiagnostics,
            "exit" => WpfP0.Resources.WpfStrings.TrayExit,
            _ => key
        };

        private const string CustomExpandedKey = "tray_custom_expanded";

        /// <summary>
        /// Any nonzero stored value counts as expanded, and the default is 0.
        /// </summary>
        internal static bool ExpandCustom => AppConfig.Get(CustomExpandedKey, 0) != 0;

        internal static void SetExpandCustom(bool expanded)
        {
            AppConfig.Set(CustomExpandedKey, expanded ? 1 : 0);
            AppConfig.Flush();
        }
        private const string ConfigKey = "tray_menu_items";

        internal static HashSet<string> Load()
        {
            var raw = AppConfig.GetString(ConfigKey, null);
            // Only null falls back to all sections, so a stored empty string gives an empty set
            // and hides every section.
            return raw == null
                ? new HashSet<string>(CatalogKeys, StringComparer.OrdinalIgnoreCase)
                : raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads and parses the config on each call.
        /// </summary>
        internal static bool IsEnabled(string key) => Load().Contains(key);

        internal static void Save(IEnumerable<string> keys)
        {
            // Matching ignores case, so the keys EXIT, gpu and foo are saved as "gpu,exit".
            var value = string.Join(",", CatalogKeys.Where(key => keys.Contains(key, StringComparer.OrdinalIgnoreCase)));
            AppConfig.Set(ConfigKey, value);
            AppConfig.Flush();
        }
    }
}
