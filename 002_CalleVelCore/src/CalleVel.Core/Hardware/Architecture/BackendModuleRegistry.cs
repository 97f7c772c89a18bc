/*
 * Keeps a fixed, ordered set of backend module instances, finds one by its Kind, and exposes the
 * same array read-only through All.
 */
using System.Collections.Generic;

namespace CalleVel.Hardware.Architecture;

/// <summary>
/// 后端模块登记表：从 MachineFacts 到后端模块。
/// 新增后端只需在这里登记，上层通过 IBackendModule 读声明。
/// 顺序即解析优先级。
/// </summary>
internal static class BackendModuleRegistry
{
    private static readonly IBackendModule[] Modules =
    {
        new TongfangGcuBackend(),
        new TongfangEcBackend(),
        new TongfangMifsBackend(),
        new ObtazaWmiBackend(),
        new NucUmiLocalBackend(),
        new XingyaoPmcBackend()
    };

    internal static IBackendModule Resolve(BackendKind kind)
    {
        // Scans the array in order, so if two modules shared a Kind the earlier one would win;
        // returns null when nothing matches, so callers must check for it.
        for (var i = 0; i < Modules.Length; i++)
        {
            if (Modules[i].Kind == kind)
            {
                return Modules[i];
            }
        }

        return null;
    }

    internal static IReadOnlyList<IBackendModule> All => Modules;
}
